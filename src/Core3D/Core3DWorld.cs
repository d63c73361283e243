using System;
using System.Text.Json;
using System.Buffers.Binary;

namespace LunarLander.Core3D;

// ---- moon frame ----

public static class MoonFrame
{
    public const double Radius = 1_737_400.0;      // Re: the mean sphere (the relief is signed about it)
    public const double Deg = Math.PI / 180.0;

    // geographic up at (latitude, longitude): east-positive longitude
    public static Vec3d Direction(double lat, double lon)
    {
        double cl = Math.Cos(lat);
        // with Y as the pole, at (0, 90 deg east) this gives (0, 0, -1): east longitude runs
        // toward -Z
        return new Vec3d(cl * Math.Cos(lon), Math.Sin(lat), -cl * Math.Sin(lon));
    }

    public static Vec3d DirectionDeg(double latDeg, double lonDeg) => Direction(latDeg * Deg, lonDeg * Deg);

    // inverse: latitude and longitude (rad) of a direction
    public static (double lat, double lon) LatLon(Vec3d v)
    {
        double r = v.Length;
        // the ratio is clamped because rounding can push it just past 1, and Asin would then
        // return NaN; a zero vector is not handled
        return (Math.Asin(Math.Clamp(v.Y / r, -1, 1)), Math.Atan2(-v.Z, v.X));
    }

    // the local horizon basis at a point: east and north unit vectors
    public static (Vec3d East, Vec3d North) Tangents(Vec3d up)
    {
        var n = up.Normalized();
        var east = Vec3d.UnitY.Cross(n);
        // up along Y gives a zero cross product, so any tangent is used in its place
        if (east.LengthSquared < 1e-18) east = Vec3d.UnitX; // only at the poles: either tangent basis will do
        east = east.Normalized();
        var north = n.Cross(east).Normalized();
        return (east, north);
    }
}

// ---- constant-rate rotation ----

// The Moon's spin about its polar axis, the Y axis: inertial and body-fixed coordinates share the Y
// component and differ only in X/Z.
public static class MoonSpin
{
    public static readonly Vec3d Axis = Vec3d.UnitY;
    public const double SiderealDay = 2_360_591.5104;   // about 27.32 days
    public const double Rate = 2 * Math.PI / SiderealDay;

    // rotate a vector about the Y axis (right-handed: +z turns into +x at a quarter turn)
    public static Vec3d RotY(Vec3d v, double angle)
    {
        double c = Math.Cos(angle), s = Math.Sin(angle);
        // at a quarter turn (0,0,1) becomes (1,0,0); Y passes through unchanged
        return new Vec3d(c * v.X + s * v.Z, v.Y, -s * v.X + c * v.Z);
    }

    // body-fixed to inertial and back, for the spin angle
    public static Vec3d ToInertial(Vec3d fixedV, double angle) => RotY(fixedV, angle);
    public static Vec3d ToFixed(Vec3d inertial, double angle) => RotY(inertial, -angle);

    // the velocity of a point fixed on the surface
    public static Vec3d SurfaceVelocity(Vec3d pos) => (Axis * Rate).Cross(pos);

    public static Quatd Rotation(double angle) => Quatd.AxisAngle(Axis, angle);
}

// ---- landing sites ----

public static class LandingSites
{
    // the chosen site, or a random one when the index is not one of them (a stale saved pick)
    public static int Pick(int chosen, Random rng = null)
    {
        // an index out of range falls back to a random site rather than throwing; Random.Shared is
        // used when no generator is passed
        if (chosen < 0 || chosen >= Apollo.Length) return (rng ?? Random.Shared).Next(Apollo.Length);
        return chosen;
    }

    // the six Apollo landing sites: name, latitude and east longitude in degrees
    public static readonly (string Name, double Lat, double Lon)[] Apollo =
    {
        ("Apollo 11 - Sea of Tranquility",   latD: 0.67408,  lonE:  23.47297),
        ("Apollo 12 - Ocean of Storms",     latD: -3.01239,  lonE: -23.42157),
        ("Apollo 14 - Fra Mauro",           latD: -3.64530,  lonE: -17.47136),
        ("Apollo 15 - Hadley-Apennine",     latD: 26.13222,  lonE:   3.63386),
        ("Apollo 16 - Descartes Highlands", latD: -8.97301,  lonE:  15.50019),
        ("Apollo 17 - Taurus-Littrow",      latD: 20.19080,  lonE:  30.77168),
    };

    /// <summary>
    /// kept in the same order as Apollo, one blurb for each index
    /// </summary>
    public static readonly string[] Blurbs =
    {
        "Flat mare plain. The gentlest approach - mind the boulders of West crater.",
        "Cratered mare. Apollo 12 set down beside Surveyor 3 in Surveyor crater.",
        "Rolling highland ridges of the Fra Mauro formation, near Cone crater.",
        "Mountain valley: in over the Apennines, down beside Hadley Rille.",
        "Rugged highlands, the highest of the Apollo sites. Few flat spots.",
        "Narrow valley in the Taurus mountains. Massifs on both sides.",
    };
}

// ---- height field (LOLA topography) ----

// signed height about the Moon's mean radius (metres above Re, negative below); data in
// height16.r16 + height16.json when present, flat otherwise
public interface IHeightSource
{
    // resolution = span of the sample patch in radians; by default just the centre sample
    double Height(double lat, double lon, double resolution) => Height(lat, lon);
    double Height(double lat, double lon);   // the centre sample
    double MaxHeight { get; }              // an upper bound on the height, with a margin
}

public static class HeightSourceExt
{
    public static double Height(this IHeightSource h, Vec3d dir)
    {
        var (lat, lon) = MoonFrame.LatLon(dir);
        return h.Height(lat, lon);
    }

    public static double Height(this IHeightSource h, Vec3d dir, double resolution)
    {
        var (lat, lon) = MoonFrame.LatLon(dir);
        return h.Height(lat, lon, resolution);
    }

    public static Vec3d Surface(this IHeightSource h, Vec3d dir)
    {
        var u = dir.Normalized();
        return u * (MoonFrame.Radius + h.Height(u));
    }
}

public sealed class FlatHeight : IHeightSource
{
    public double Height(double lat, double lon) => 0;
    public double MaxHeight => 0;
}

public sealed class MoonHeightMap : IHeightSource
{
    // signed, about the mean radius
    public readonly int Width;   // columns, by longitude
    public readonly int Rows;    // row 0 at +90 deg
    readonly short[] _data;      // row-major, in units of the scale
    readonly double _scale;

    public double MaxHeight { get; }

    public MoonHeightMap(int width, int rows, short[] data, double scaleM)
    {
        if (data.Length != width * rows) throw new ArgumentException("grid size mismatch");
        Width = width; Rows = rows; _data = data; _scale = scaleM;
        // the highest and lowest sample
        short lo = short.MaxValue, hi = short.MinValue;
        foreach (var v in data) { if (v > hi) hi = v; if (v < lo) lo = v; }
        // Catmull-Rom can overshoot past the highest sample by up to 0.28125 of the sample range;
        // e.g. hi 1000, lo -1000, scale 1 gives 1000 + 562.5 + 1 = 1563.5 m
        MaxHeight = hi * scaleM + 0.28125 * (hi - lo) * scaleM + 1.0; // interpolation overshoot plus a margin
    }

    // null when the file is not there (caller falls back to FlatHeight)
    public static MoonHeightMap Load(string folder)
    {
        string jp = DataFiles.Join(folder, "height16.json"), rp = DataFiles.Join(folder, "height16.r16");
        if (!DataFiles.Exists(jp) || !DataFiles.Exists(rp)) return null;
        using var doc = JsonDocument.Parse(DataFiles.ReadText(jp));
        var root = doc.RootElement;
        int w = root.GetProperty("width").GetInt32(), h = root.GetProperty("height").GetInt32();
        double scale = root.GetProperty("scale_m").GetDouble();
        byte[] raw = DataFiles.ReadBytes(rp);
        var data = new short[w * h];
        // the copy is sized by the file, so it throws when the file is larger than width*height
        // samples, and a shorter file leaves the rest of the grid at zero
        Buffer.BlockCopy(raw, 0, data, 0, raw.Length);     // the file is little-endian
        if (!BitConverter.IsLittleEndian)
            for (int i = 0; i < data.Length; i++) data[i] = BinaryPrimitives.ReverseEndianness(data[i]);
        return new MoonHeightMap(w, h, data, scale);
    }

    double At(int row, int col)
    {
        // rows are clamped at the poles, and columns wrap modulo the width, negatives included
        row = Math.Clamp(row, 0, Rows - 1);
        col %= Width; if (col < 0) col += Width;
        return _data[row * Width + col] * _scale;
    }

    // bicubic (Catmull-Rom); columns wrap around the meridian, rows are clamped
    public double Height(double lat, double lon)
    {
        // lon -pi maps to x = -0.5, so sample centres fall at half-texel offsets
        double x = (lon / (2 * Math.PI) + 0.5) * Width - 0.5;   // texel centres
        double y = (0.5 - lat / Math.PI) * Rows - 0.5;
        int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
        double fx = x - x0, fy = y - y0;
        Span<double> wx = stackalloc double[4], wy = stackalloc double[4];
        CatmullRom(fx, wx); CatmullRom(fy, wy);
        double sum = 0;
        for (int j = 0; j < 4; j++)
        {
            double rowV = 0;
            for (int i = 0; i < 4; i++) rowV += wx[i] * At(y0 - 1 + j, x0 - 1 + i);
            sum += wy[j] * rowV;
        }
        return sum;
    }

    // Catmull-Rom weights of the four samples at the fraction t in [0,1)
    internal static void CatmullRom(double t, Span<double> w)
    {
        double t2 = t * t, t3 = t2 * t;
        // these weights always add up to 1; at t=0 they are (0,1,0,0), so the value passes exactly
        // through the samples
        w[0] = 0.5 * (-t3 + 2 * t2 - t);
        w[1] = 0.5 * (3 * t3 - 5 * t2 + 2);
        w[2] = 0.5 * (-3 * t3 + 4 * t2 + t);
        w[3] = 0.5 * (t3 - t2);
    }
}
