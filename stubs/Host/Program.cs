// A stand-in for the Godot editor's Run button: maps the scene files to their root classes,
// starts the launcher as the main scene and runs the frame loop (a fixed step of 1/60 s) on
// the Godot stand-in until the game quits. Input comes from standard input when it is
// redirected, one event a line, read as the frames come (a frame waits for the next line until
// a wait line or the end of the input):
//   key NAME        press and release a key (released before the next frame)
//   down NAME       press and hold a key;  up NAME  release it
//   click X Y       left mouse click at window pixel X, Y
//   wait N          let N frames pass before reading on
// Key names are Godot's (Space, Escape, Enter, P, 1, Comma, Pageup, Bracketleft, ...) or the character itself.
using System.Globalization;
using System.IO;
using Godot;

namespace LunarLander.Host;

public static class Program
{
    private const string MainScene = "res://Launcher.tscn";

    private static readonly Dictionary<string, Func<Node>> Scenes = new()
    {
        ["res://Launcher.tscn"] = () => new LunarLander.Game.Launcher(),
        ["res://Main2D.tscn"] = () => new LunarLander.Game.Main(),
        ["res://Flight3D.tscn"] = () => new LunarLander.Moon3D.Flight3D(),
        ["res://Explorer3D.tscn"] = () => new LunarLander.Moon3D.Explorer3D(),
    };

    public static int Main(string[] args) => Run(args, Console.IsInputRedirected ? Console.In : null);

    /// <summary>Runs the game with these user arguments and input lines; returns the exit code it quits with.</summary>
    public static int Run(string[] args, TextReader input)
    {
        OS.SetCmdlineUserArgs(args);
        var tree = new SceneTree();
        SceneTree.SceneLoader = path => Load(tree, path);
        Node main = Load(tree, MainScene);
        if (main is null) return 1;
        tree.CurrentScene = main;
        tree.Root.AddChild(main);

        var feed = new InputFeed(input);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        const double step = 1.0 / 60.0;
        for (long frame = 0; !tree.QuitRequested; frame++)
        {
            feed.BeforeFrame();
            tree.Iterate(step);
            // With a frame cap the loop keeps to real time; uncapped (headless runs) it goes flat out.
            if (Engine.MaxFps > 0)
            {
                double ahead = (frame + 1) * (1.0 / Engine.MaxFps) - clock.Elapsed.TotalSeconds;
                if (ahead > 0) Thread.Sleep(TimeSpan.FromSeconds(ahead));
            }
        }
        return tree.ExitCode;
    }

    /// <summary>Makes a scene's root node; an unknown scene stops the run.</summary>
    private static Node Load(SceneTree tree, string path)
    {
        if (!Scenes.TryGetValue(path, out Func<Node> make))
        {
            GD.PrintErr($"No scene is known at {path}.");
            tree.Quit(1);
            return null;
        }
        Node node = make();
        // A scene's root control fills the window.
        if (node is Control c) c.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        return node;
    }

    /// <summary>Turns input lines into events, frame by frame.</summary>
    private sealed class InputFeed
    {
        private readonly TextReader _input;
        private readonly List<InputEvent> _release = new();
        private int _wait;

        public InputFeed(TextReader input) => _input = input;

        public void BeforeFrame()
        {
            foreach (InputEvent ev in _release) Input.ParseInputEvent(ev);
            _release.Clear();
            if (_input is null) return;
            if (_wait > 0)
            {
                _wait--;
                return;
            }
            for (string line = _input.ReadLine(); line is not null; line = _input.ReadLine())
            {
                string[] w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0 || w[0].StartsWith('#')) continue;
                if (w[0] == "wait" && w.Length == 2 && int.TryParse(w[1], out int n))
                {
                    _wait = n - 1;
                    if (n > 0) return;
                }
                else if (!Apply(w)) GD.PrintErr("unknown input line: " + line);
            }
        }

        private bool Apply(string[] w)
        {
            if (w.Length == 3 && w[0] == "click"
                && float.TryParse(w[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                && float.TryParse(w[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
            {
                var at = new Vector2(x, y);
                Input.ParseInputEvent(new InputEventMouseMotion { Position = at });
                Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, Position = at });
                _release.Add(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false, Position = at });
                return true;
            }
            if (w.Length != 2 || KeyNamed(w[1]) is not Key key) return false;
            switch (w[0])
            {
                case "key":
                    // A second tap of a key still held from this frame lets it go first.
                    int held = _release.FindIndex(e => e is InputEventKey k && k.Keycode == key);
                    if (held >= 0)
                    {
                        Input.ParseInputEvent(_release[held]);
                        _release.RemoveAt(held);
                    }
                    Input.ParseInputEvent(KeyEvent(key, true));
                    _release.Add(KeyEvent(key, false));
                    return true;
                case "down":
                    Input.ParseInputEvent(KeyEvent(key, true));
                    return true;
                case "up":
                    Input.ParseInputEvent(KeyEvent(key, false));
                    return true;
                default:
                    return false;
            }
        }

        private static InputEventKey KeyEvent(Key key, bool pressed)
        {
            bool shift = Input.IsKeyPressed(Key.Shift);
            long code = (long)key;
            long unicode = code is >= 32 and < 127 ? (shift || code is < 'A' or > 'Z' ? code : char.ToLowerInvariant((char)code)) : 0;
            return new InputEventKey
            {
                Keycode = key,
                Pressed = pressed,
                Unicode = pressed ? unicode : 0,
                ShiftPressed = shift,
                AltPressed = Input.IsKeyPressed(Key.Alt),
            };
        }

        private static Key? KeyNamed(string name)
        {
            if (name.Length == 1)
            {
                var k = (Key)char.ToUpperInvariant(name[0]);
                return Enum.IsDefined(k) ? k : null;
            }
            name = name.ToLowerInvariant() switch
            {
                "esc" => "Escape",
                "return" => "Enter",
                "control" => "Ctrl",
                "del" => "Delete",
                "pgup" => "Pageup",
                "pgdn" => "Pagedown",
                _ => name,
            };
            return Enum.TryParse(name, true, out Key key) && !int.TryParse(name, out _) ? key : null;
        }
    }
}
