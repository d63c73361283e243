// A stand-in for the Godot engine API: images (pixel data, PNG load and save) and image
// textures. The PNG codec is a plain 8-bit one (grey, grey+alpha, RGB, RGBA, palette).
using System.IO;
using System.IO.Compression;

namespace Godot;

public partial class Image : Resource
{
    public enum Format
    {
        L8 = 0,
        La8 = 1,
        Rgb8 = 4,
        Rgba8 = 5,
    }

    private int _width;
    private int _height;
    private Format _format = Format.Rgba8;
    private byte[] _data = System.Array.Empty<byte>();

    /// <summary>For a viewport's image: the texts on screen when it was taken, printed when it is saved.</summary>
    internal List<string> ScreenTexts { get; set; }

    public int GetWidth() => _width;

    public int GetHeight() => _height;

    private static int Channels(Format format) => format switch
    {
        Format.L8 => 1,
        Format.La8 => 2,
        Format.Rgb8 => 3,
        _ => 4,
    };

    public static Image CreateEmpty(int width, int height, bool useMipmaps, Format format) =>
        CreateFromData(width, height, useMipmaps, format, new byte[width * height * Channels(format)]);

    public static Image CreateFromData(int width, int height, bool useMipmaps, Format format, byte[] data)
    {
        if (data.Length != width * height * Channels(format))
            throw new ArgumentException($"Expected data size of {width * height * Channels(format)} bytes, got {data.Length}.");
        return new Image { _width = width, _height = height, _format = format, _data = (byte[])data.Clone() };
    }

    public Error GenerateMipmaps(bool renormalize = false) => Error.Ok;

    public Error LoadPngFromBuffer(byte[] buffer)
    {
        try
        {
            (_width, _height, _format, _data) = Png.Decode(buffer);
            return Error.Ok;
        }
        catch (InvalidDataException)
        {
            return Error.FileCorrupt;
        }
    }

    /// <summary>Writes the image as a PNG; a screenshot also prints the texts that were on screen, one a line.</summary>
    public Error SavePng(string path)
    {
        try
        {
            File.WriteAllBytes(ProjectSettings.GlobalizePath(path), Png.Encode(_width, _height, Channels(_format), _data));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            GD.PrintErr($"Can't save PNG at path: '{path}'.");
            return Error.CantOpen;
        }
        if (ScreenTexts is not null)
            foreach (string text in ScreenTexts) GD.Print(text);
        return Error.Ok;
    }
}

public partial class ImageTexture : Texture2D
{
    private Image _image;

    public static ImageTexture CreateFromImage(Image image) => new() { _image = image };

    public void Update(Image image) => _image = image;

    public override Image GetImage() => _image;

    public override int GetWidth() => _image?.GetWidth() ?? 0;

    public override int GetHeight() => _image?.GetHeight() ?? 0;
}

/// <summary>An 8-bit PNG reader and writer.</summary>
internal static class Png
{
    private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
    {
        uint c = (uint)n;
        for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    public static byte[] Encode(int width, int height, int channels, byte[] data)
    {
        var raw = new MemoryStream();
        using (var z = new ZLibStream(raw, CompressionLevel.Fastest, true))
        {
            int stride = width * channels;
            for (int y = 0; y < height; y++)
            {
                z.WriteByte(0);
                z.Write(data, y * stride, stride);
            }
        }
        var png = new MemoryStream();
        png.Write(Signature);
        var header = new byte[13];
        WriteBE(header, 0, (uint)width);
        WriteBE(header, 4, (uint)height);
        header[8] = 8;
        header[9] = channels switch { 1 => 0, 2 => 4, 3 => 2, _ => 6 };
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", raw.ToArray());
        Chunk(png, "IEND", System.Array.Empty<byte>());
        return png.ToArray();
    }

    public static (int, int, Image.Format, byte[]) Decode(byte[] png)
    {
        if (png.Length < 8 || !png.AsSpan(0, 8).SequenceEqual(Signature)) throw new InvalidDataException("not a PNG");
        int width = 0, height = 0, depth = 0, type = 0, interlace = 0;
        byte[] palette = null, alpha = null;
        var idat = new MemoryStream();
        for (int at = 8; at + 8 <= png.Length;)
        {
            int len = (int)ReadBE(png, at);
            string kind = System.Text.Encoding.ASCII.GetString(png, at + 4, 4);
            var body = png.AsSpan(at + 8, len);
            switch (kind)
            {
                case "IHDR":
                    width = (int)ReadBE(png, at + 8);
                    height = (int)ReadBE(png, at + 12);
                    depth = body[8];
                    type = body[9];
                    interlace = body[12];
                    break;
                case "PLTE": palette = body.ToArray(); break;
                case "tRNS": alpha = body.ToArray(); break;
                case "IDAT": idat.Write(body); break;
            }
            at += len + 12;
            if (kind == "IEND") break;
        }
        if (depth != 8 || interlace != 0) throw new InvalidDataException("only 8-bit, non-interlaced PNGs are read");
        int channels = type switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => throw new InvalidDataException("bad colour type") };
        int stride = width * channels;
        var pixels = new byte[stride * height];
        idat.Position = 0;
        using (var z = new ZLibStream(idat, CompressionMode.Decompress))
        {
            var prev = new byte[stride];
            var line = new byte[stride];
            for (int y = 0; y < height; y++)
            {
                int filter = z.ReadByte();
                z.ReadExactly(line);
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= channels ? line[i - channels] : 0, b = prev[i], c = i >= channels ? prev[i - channels] : 0;
                    line[i] += filter switch
                    {
                        1 => (byte)a,
                        2 => (byte)b,
                        3 => (byte)((a + b) / 2),
                        4 => (byte)Paeth(a, b, c),
                        _ => 0,
                    };
                }
                System.Array.Copy(line, 0, pixels, y * stride, stride);
                (prev, line) = (line, prev);
            }
        }
        if (type == 3)
        {
            if (palette is null) throw new InvalidDataException("missing palette");
            var rgba = new byte[width * height * 4];
            for (int i = 0; i < width * height; i++)
            {
                int p = pixels[i];
                rgba[i * 4] = palette[p * 3];
                rgba[i * 4 + 1] = palette[p * 3 + 1];
                rgba[i * 4 + 2] = palette[p * 3 + 2];
                rgba[i * 4 + 3] = alpha is not null && p < alpha.Length ? alpha[p] : (byte)255;
            }
            return (width, height, Image.Format.Rgba8, rgba);
        }
        Image.Format format = channels switch { 1 => Image.Format.L8, 2 => Image.Format.La8, 3 => Image.Format.Rgb8, _ => Image.Format.Rgba8 };
        return (width, height, format, pixels);
    }

    private static int Paeth(int a, int b, int c)
    {
        int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }

    private static void Chunk(Stream s, string kind, byte[] body)
    {
        var head = new byte[8];
        WriteBE(head, 0, (uint)body.Length);
        System.Text.Encoding.ASCII.GetBytes(kind, 0, 4, head, 4);
        s.Write(head);
        s.Write(body);
        uint crc = 0xFFFFFFFFu;
        foreach (byte b in head.AsSpan(4).ToArray().Concat(body)) crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        var tail = new byte[4];
        WriteBE(tail, 0, crc ^ 0xFFFFFFFFu);
        s.Write(tail);
    }

    private static void WriteBE(byte[] b, int at, uint v)
    {
        b[at] = (byte)(v >> 24);
        b[at + 1] = (byte)(v >> 16);
        b[at + 2] = (byte)(v >> 8);
        b[at + 3] = (byte)v;
    }

    private static uint ReadBE(byte[] b, int at) =>
        (uint)(b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3]);
}
