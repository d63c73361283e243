// A stand-in for the Godot engine API: files (res:// and user://), config files, the OS,
// display server, engine, time and GD helpers. res:// is the folder of the game's build
// output; user:// is a per-user folder that GODOT_USER_DATA_DIR overrides.
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace Godot;

public enum Error : long
{
    Ok = 0,
    FileNotFound = 7,
    FileCantWrite = 13,
    CantOpen = 19,
    CantCreate = 20,
    ParseError = 43,
}

public static partial class ProjectSettings
{
    /// <summary>The folder behind res://: where the game was built to.</summary>
    private static readonly string ResourceDir = AppContext.BaseDirectory;

    /// <summary>The folder behind user://, made on first use.</summary>
    private static readonly Lazy<string> UserDataDir = new(() =>
    {
        string dir = System.Environment.GetEnvironmentVariable("GODOT_USER_DATA_DIR") is { Length: > 0 } fromEnv
            ? fromEnv
            : Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData, System.Environment.SpecialFolderOption.Create),
                "godot", "app_userdata", "Lunar Lander");
        Directory.CreateDirectory(dir);
        return dir;
    });

    public static string GlobalizePath(string path)
    {
        if (path.StartsWith("res://")) return Path.Combine(ResourceDir, path[6..]);
        if (path.StartsWith("user://")) return Path.Combine(UserDataDir.Value, path[7..]);
        return path;
    }
}

public partial class FileAccess : RefCounted
{
    public enum ModeFlags
    {
        Read = 1,
        Write = 2,
    }

    private FileStream _stream;

    private FileAccess(FileStream stream) => _stream = stream;

    public static bool FileExists(string path) => File.Exists(ProjectSettings.GlobalizePath(path));

    /// <summary>Opens a file; null when it can't be opened.</summary>
    public static FileAccess Open(string path, ModeFlags flags)
    {
        string disk = ProjectSettings.GlobalizePath(path);
        try
        {
            return new FileAccess(flags == ModeFlags.Read
                ? new FileStream(disk, FileMode.Open, System.IO.FileAccess.Read)
                : new FileStream(disk, FileMode.Create, System.IO.FileAccess.Write));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static byte[] GetFileAsBytes(string path)
    {
        string disk = ProjectSettings.GlobalizePath(path);
        return File.Exists(disk) ? File.ReadAllBytes(disk) : System.Array.Empty<byte>();
    }

    public static string GetFileAsString(string path)
    {
        string disk = ProjectSettings.GlobalizePath(path);
        return File.Exists(disk) ? File.ReadAllText(disk) : "";
    }

    public string GetAsText(bool skipCr = false)
    {
        _stream.Position = 0;
        string text = new StreamReader(_stream, Encoding.UTF8, true, 4096, true).ReadToEnd();
        return skipCr ? text.Replace("\r", "") : text;
    }

    public bool StoreBuffer(byte[] buffer)
    {
        _stream.Write(buffer);
        return true;
    }

    public bool StoreString(string @string) => StoreBuffer(Encoding.UTF8.GetBytes(@string));

    private void Close()
    {
        _stream?.Dispose();
        _stream = null;
    }

    protected override void Dispose(bool disposing)
    {
        Close();
        base.Dispose(disposing);
    }
}

public partial class DirAccess : RefCounted
{
    public static bool DirExistsAbsolute(string path) => Directory.Exists(ProjectSettings.GlobalizePath(path));

    public static Error MakeDirRecursiveAbsolute(string path)
    {
        try
        {
            Directory.CreateDirectory(ProjectSettings.GlobalizePath(path));
            return Error.Ok;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return Error.CantCreate;
        }
    }

    /// <summary>The names (not paths) of the files in a folder, sorted; empty when it doesn't exist.</summary>
    public static string[] GetFilesAt(string path) => Names(path, Directory.GetFiles);

    public static string[] GetDirectoriesAt(string path) => Names(path, Directory.GetDirectories);

    private static string[] Names(string path, Func<string, string[]> list)
    {
        string disk = ProjectSettings.GlobalizePath(path);
        if (!Directory.Exists(disk)) return System.Array.Empty<string>();
        return list(disk).Select(Path.GetFileName).Order(StringComparer.Ordinal).ToArray();
    }
}

/// <summary>Godot's INI-like settings file: [section] lines, then key=value with values in Godot's text form.</summary>
public partial class ConfigFile : RefCounted
{
    private readonly Dictionary<string, Dictionary<string, Variant>> _sections = new();

    public void SetValue(string section, string key, Variant value)
    {
        // Setting a null value removes the key, but here the section stays, and a new empty one is
        // even created. Godot creates no section for a null value and erases a section once its
        // last key is gone.
        if (!_sections.TryGetValue(section, out var keys)) _sections[section] = keys = new Dictionary<string, Variant>();
        if (value.Obj is null) keys.Remove(key);
        else keys[key] = value;
    }

    /// <summary>
    /// A missing section or key quietly gives the default here, even a nil one. Godot also prints
    /// an error when no default was given.
    /// </summary>
    public Variant GetValue(string section, string key, Variant @default = default) =>
        _sections.TryGetValue(section, out var keys) && keys.TryGetValue(key, out Variant v) ? v : @default;

    public Error Load(string path)
    {
        string disk = ProjectSettings.GlobalizePath(path);
        if (!File.Exists(disk)) return Error.FileNotFound;
        return Parse(File.ReadAllText(disk));
    }

    private Error Parse(string data)
    {
        _sections.Clear();
        string section = "";
        foreach (string raw in data.Split('\n'))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line[0] == ';' || line[0] == '#') continue;
            if (line[0] == '[' && line[^1] == ']')
            {
                section = line[1..^1];
                if (!_sections.ContainsKey(section)) _sections[section] = new Dictionary<string, Variant>();
                continue;
            }
            int eq = line.IndexOf('=');
            if (eq <= 0) return Error.ParseError;
            SetValue(section, line[..eq].Trim(), ParseValue(line[(eq + 1)..].Trim()));
        }
        return Error.Ok;
    }

    public Error Save(string path)
    {
        try
        {
            File.WriteAllText(ProjectSettings.GlobalizePath(path), EncodeToText());
            return Error.Ok;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return Error.FileCantWrite;
        }
    }

    private string EncodeToText()
    {
        var sb = new StringBuilder();
        foreach (var (section, keys) in _sections)
        {
            if (sb.Length > 0) sb.Append('\n');
            sb.Append('[').Append(section).Append("]\n\n");
            foreach (var (key, value) in keys) sb.Append(key).Append('=').Append(Encode(value.Obj)).Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Values other than bools, strings, integers and reals are written as their quoted ToString
    /// text, so they load back as strings. Godot writes its own constructor form, such as
    /// Vector2(1, 2).
    /// </summary>
    private static string Encode(object v) => v switch
    {
        bool b => b ? "true" : "false",
        string or StringName => "\"" + v.ToString().Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n") + "\"",
        int or long => Convert.ToString(v, CultureInfo.InvariantCulture),
        float f => Real(f),
        double d => Real(d),
        _ => "\"" + v + "\"",
    };

    private static string Real(double d)
    {
        string s = d.ToString("R", CultureInfo.InvariantCulture);
        return s.Contains('.') || s.Contains('E') || s.Contains("inf") || s.Contains("nan") ? s : s + ".0";
    }

    /// <summary>
    /// Only true, false, quoted strings, integers and reals are read here. Any other text comes
    /// back as a string of itself, where Godot's parser reads constructors such as Vector2(1, 2) or
    /// reports a parse error.
    /// </summary>
    private static Variant ParseValue(string text)
    {
        if (text == "true") return true;
        if (text == "false") return false;
        if (text.Length >= 2 && text[0] == '"' && text[^1] == '"')
        {
            var sb = new StringBuilder();
            for (int i = 1; i < text.Length - 1; i++)
            {
                char c = text[i];
                if (c == '\\' && i + 1 < text.Length - 1)
                {
                    char e = text[++i];
                    sb.Append(e switch { 'n' => '\n', 't' => '\t', _ => e });
                }
                else sb.Append(c);
            }
            return sb.ToString();
        }
        if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long l))
            return l is >= int.MinValue and <= int.MaxValue ? (int)l : Variant.From(l);
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return d;
        return text;
    }
}

public static partial class OS
{
    private static string[] _userArgs = System.Array.Empty<string>();

    /// <summary>The arguments after "--" on the command line, for the game itself.</summary>
    public static string[] GetCmdlineUserArgs() => (string[])_userArgs.Clone();

    /// <summary>Set by the program that starts the game.</summary>
    public static void SetCmdlineUserArgs(string[] args) => _userArgs = (string[])args.Clone();

    /// <summary>The game runs as from the editor, not as an exported build: "template" is not set.</summary>
    public static bool HasFeature(string tagName) => false;

    /// <summary>Nothing is opened here: the request is printed.</summary>
    public static Error ShellOpen(string uri)
    {
        GD.Print("open " + uri);
        return Error.Ok;
    }

    public static void DelayMsec(int msec) => Thread.Sleep(msec);
}

public static partial class DisplayServer
{
    public enum VSyncMode
    {
        Disabled = 0,
    }

    /// <summary>
    /// These calls do nothing in this stub: no window title or vsync mode is set, and the clipboard
    /// is left unchanged.
    /// </summary>
    public static void WindowSetTitle(string title, int windowId = 0)
    {
    }

    public static void WindowSetVsyncMode(VSyncMode vsyncMode, int windowId = 0)
    {
    }

    public static void ClipboardSet(string clipboard)
    {
    }
}

public static partial class Engine
{
    public static int MaxFps { get; set; }

    /// <summary>The frame loop runs at a fixed 60 frames a second.</summary>
    public static double GetFramesPerSecond() => 60;
}

public static partial class Time
{
    private static readonly Stopwatch Clock = Stopwatch.StartNew();

    public static ulong GetTicksMsec() => (ulong)Clock.ElapsedMilliseconds;
}

public static partial class GD
{
    private static readonly Random Random = new();

    public static void Print(string what) => Console.Out.WriteLine(what);

    public static void PrintErr(string what) => Console.Error.WriteLine(what);

    internal static void PushError(string message) => Console.Error.WriteLine("ERROR: " + message);

    /// <summary>
    /// NextSingle gives values from 0 up to but not including 1. Godot's Randf can also return 1.
    /// </summary>
    public static float Randf() => Random.NextSingle();

    /// <summary>Loads a PNG as a texture or image; other resources can't be loaded here.</summary>
    public static T Load<T>(string path) where T : class
    {
        if (!FileAccess.FileExists(path))
        {
            PrintErr($"Resource file not found: {path} (expected type: {typeof(T).Name})");
            return null;
        }
        var img = new Image();
        img.LoadPngFromBuffer(FileAccess.GetFileAsBytes(path));
        return img as T ?? ImageTexture.CreateFromImage(img) as T;
    }
}
