// A stand-in for the Godot engine API: images (pixel data, PNG save) and image textures.
// A PNG is written as plain 8-bit RGB or RGBA; one that is loaded is taken undecoded, since
// nothing draws a texture here.
using System.IO;
using System.IO.Compression;

namespace Godot;

public partial class Image : Resource
{
    public enum Format
    {
        Rgb8 = 4,
        Rgba8 = 5,
    }

    private int _width;
    private int _height;
    private Format _format = Format.Rgba8;
    private byte[] _data = System.Array.Empty<byte>();

    /// <summary>For a viewport's image: the texts on screen when it was taken, printed when it is saved.</summary>
    internal List<string> ScreenTexts { get; set; }

    internal int GetWidth() => _width;

    internal int GetHeight() => _height;

    private static int Channels(Format format) => format == Format.Rgb8 ? 3 : 4;

    internal static Image CreateEmpty(int width, int height, bool useMipmaps, Format format) =>
        CreateFromData(width, height, useMipmaps, format, new byte[width * height * Channels(format)]);

    public static Image CreateFromData(int width, int height, bool useMipmaps, Format format, byte[] data)
    {
        if (data.Length != width * height * Channels(format))
            throw new ArgumentException($"Expected data size of {width * height * Channels(format)} bytes, got {data.Length}.");
        return new Image { _width = width, _height = height, _format = format, _data = (byte[])data.Clone() };
    }

    public Error GenerateMipmaps(bool renormalize = false) => Error.Ok;

    /// <summary>Takes the buffer without decoding it: nothing draws the image here.</summary>
    public Error LoadPngFromBuffer(byte[] buffer) => Error.Ok;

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

/// <summary>An 8-bit RGB or RGBA PNG writer.</summary>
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
        header[9] = (byte)(channels == 3 ? 2 : 6);
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", raw.ToArray());
        Chunk(png, "IEND", System.Array.Empty<byte>());
        return png.ToArray();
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
}
