using System;
using Godot;

namespace LunarLander.Moon3D;

/// <summary>Tightly packed 8-bit RGB pixels, row by row.</summary>
public readonly record struct RgbPixels(int W, int H, byte[] Data)
{
    /// Copies out a rectangle, clipped to the image.
    public RgbPixels Region(int x0, int y0, int w, int h)
    {
        // The part left of or above the image comes off the width and height; the origin is then
        // clamped into the image, so the width and height left over are never negative and the
        // copy stays inside Data.
        w += Math.Min(x0, 0);
        h += Math.Min(y0, 0);
        x0 = Math.Clamp(x0, 0, W);
        y0 = Math.Clamp(y0, 0, H);
        w = Math.Clamp(w, 0, W - x0);
        h = Math.Clamp(h, 0, H - y0);
        byte[] data = new byte[w * h * 3];
        for (int row = 0; row < h; row++)
            Array.Copy(Data, 3 * ((y0 + row) * W + x0), data, 3 * row * w, 3 * w);
        return new RgbPixels(w, h, data);
    }

    public Image ToImage() => Image.CreateFromData(W, H, false, Image.Format.Rgb8, Data);
}
