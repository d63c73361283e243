/*
 * Provides the lunar simulation's geometry and terrain pieces. A docking geometry record turns
 * distances, speeds and angles into capture flags. A high-resolution terrain patch is sampled
 * bicubically, with a weight that fades towards its edges. Procedural crater and noise relief are
 * built from hashed lattice cells, so the same point always gives the same height. A tanker
 * follows a Kepler orbit from a fixed epoch state, and a predictor steps Kepler arcs, bisecting
 * the first one that ends underground to find the impact. Target-orbit angles and transfer-burn
 * descriptions complete the set.
 */
using System; using System.Collections.Generic; using System.Globalization;
using System.IO;
using System.Linq; using System.Text; using System.Text.Json;
using LunarLander.Core;
using Array = System.Array;

namespace LunarLander.Core3D;

/// <summary>
/// Each flag compares one field against its own Sim3D capture limit; nothing here combines them
/// into one docking verdict.
/// </summary>
public readonly record struct DockGeometry(double Range, double Axial, Vec3d Lateral, Vec3d RelVel, double Closing, double LateralSpeed, double AngleDeg, double RateDeg)
{
    public bool SpeedOk => Closing <= Sim3D.CaptureSpeed;
    public bool LateralSpeedOk => LateralSpeed <= Sim3D.CaptureLateralSpeed;
    public bool LineOk => Lateral.Length <= Sim3D.CaptureRadius;
    public bool AngleOk => AngleDeg <= Sim3D.CaptureAngleDeg;
}

public sealed class SitePatch
{
    public readonly string Name;
    public readonly int Rows, Cols;
    public readonly double LatTop, LonLeft, Ppd;
    private readonly short[] _data;
    private readonly double _scale;
    public const double BlendPx = 48;
    /// <summary>
    /// Metres per pixel: the radius times Deg (radians per degree) gives metres per degree of arc,
    /// which is then divided by pixels per degree.
    /// </summary>
    public double PixelMetres => MoonFrame.Radius * MoonFrame.Deg / Ppd;

    public SitePatch(string name, int rows, int cols, double latTop, double lonLeft,
                     double ppd, short[] data, double scale)
    {
        // Every sample index in At relies on the array holding exactly rows × cols values.
        if (data.Length != rows * cols) throw new ArgumentException("patch size mismatch");
        Name = name; Rows = rows; Cols = cols; LatTop = latTop; LonLeft = lonLeft;
        Ppd = ppd; _data = data; _scale = scale;
    }

    /// metadata <patch>.json beside a <patch>.r16 — little-endian int16 rows,
    /// row 0 at the top (north) exactly like the global map
    public static SitePatch Load(string jsonPath)
    {
        string r16 = Path.ChangeExtension(jsonPath, ".r16");
        // When the raster is missing the result is null rather than an exception, so callers must
        // test for it.
        if (!DataFiles.Exists(r16)) return null;
        using var doc = JsonDocument.Parse(DataFiles.ReadText(jsonPath));
        var root = doc.RootElement;
        int rows = root.GetProperty("rows").GetInt32(), cols = root.GetProperty("cols").GetInt32();
        byte[] raw = DataFiles.ReadBytes(r16);
        var data = new short[rows * cols];
        // Only as many bytes as both buffers hold are copied: a short file leaves the trailing
        // samples at zero, and a long one is cut off.
        Buffer.BlockCopy(raw, 0, data, 0, Math.Min(raw.Length, data.Length * 2));
        // The file is little-endian, so each sample is byte-swapped on a big-endian host.
        if (!BitConverter.IsLittleEndian)
            for (int i = 0; i < data.Length; i++) data[i] = System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(data[i]);
        return new SitePatch(root.GetProperty("name").GetString(), rows, cols,
            root.GetProperty("lat_top_deg").GetDouble(), root.GetProperty("lon_left_deg").GetDouble(),
            root.GetProperty("ppd").GetDouble(), data, root.GetProperty("scale_m").GetDouble());
    }

    /// <summary>
    /// Indices are clamped to the edge, so the outer bicubic taps near a border repeat the edge
    /// pixel instead of reading out of range.
    /// </summary>
    private double At(int row, int col) =>
        _data[Math.Clamp(row, 0, Rows - 1) * Cols + Math.Clamp(col, 0, Cols - 1)] * _scale;

    /// <summary>Radius offset (m) above the sphere, with a blend weight that fades out
    /// towards the edges. Bicubic like the global map.</summary>
    public bool Sample(double latDeg, double lonDeg, out double height, out double weight)
    {
        double lon = lonDeg - LonLeft;
        // Example: lonDeg −170 with LonLeft 170 gives −340; Floor(−160/360) = −1, so the result is
        // 20, the column span east of the left edge.
        lon -= 360 * Math.Floor((lon + 180) / 360); // wrap into [-180, 180)
        // The −0.5 places integer coordinates on pixel centres, so a point exactly at a centre
        // interpolates to that pixel's value.
        double col = lon * Ppd - 0.5, row = (LatTop - latDeg) * Ppd - 0.5; // pixel centres
        // cover is the distance in pixels to the nearest of the four edges; it is negative outside
        // the patch.
        double cover = Math.Min(Math.Min(col, Cols - 1 - col), Math.Min(row, Rows - 1 - row));
        // Within one pixel of an edge the 4×4 stencil would run off the data, so the sample is
        // refused with zero weight.
        if (cover <= 1) { height = 0; weight = 0; return false; }
        double t = Math.Clamp((cover - 1) / (BlendPx - 1), 0, 1);
        // Smoothstep from cover 1 to BlendPx. Example: cover 24.5 gives t = 23.5/47 = 0.5, so the
        // weight is 0.5.
        weight = t * t * (3 - 2 * t);
        int c0 = (int)Math.Floor(col), r0 = (int)Math.Floor(row);
        double fc = col - c0, fr = row - r0;
        Span<double> wc = stackalloc double[4], wr = stackalloc double[4];
        MoonHeightMap.CatmullRom(fc, wc); MoonHeightMap.CatmullRom(fr, wr);
        double h = 0;
        for (int j = 0; j < 4; j++)
        {
            double row4 = 0;
            // The taps run from c0−1 to c0+2 and from r0−1 to r0+2, the four Catmull-Rom
            // neighbours around the sample point.
            for (int i = 0; i < 4; i++) row4 += wc[i] * At(r0 - 1 + j, c0 - 1 + i);
            h += wr[j] * row4;
        }
        height = h; return true;
    }

    public double MaxValue() { short m = short.MinValue; foreach (short v in _data) if (v > m) m = v; return m * _scale; }
    public double MinValue() { short m = short.MaxValue; foreach (short v in _data) if (v < m) m = v; return m * _scale; }
}

public sealed class SurfaceDetail
{
    /// <summary>
    /// Pad flattening radii in metres: full flat inside FlatInner, full relief from FlatOuter
    /// outward.
    /// </summary>
    public double FlatInner = 40, FlatOuter = 150;
    private readonly List<Vec3d> _flatSpots = new();
    public SurfaceDetail(IEnumerable<Vec3d> flatSpots = null) { if (flatSpots != null) _flatSpots.AddRange(flatSpots); }
    /// <summary>
    /// Static ceiling on relief. Each crater level adds four times the largest possible rim (radius
    /// RMax·L, depth ratio 0.40, the top of 0.08 + 0.32·age³), and every octave adds its full
    /// amplitude.
    /// </summary>
    public static double MaxHeight { get { double s = 0; foreach (double L in Levels) s += 4 * Rim(RMax * L, 0.40); foreach (var (_, a) in Octaves) s += a; return s; } }

    public double Height(Vec3d dir, double dataPx, double resolution)
    {
        // Resolution is floored at FinestResolution, so the fade-in terms below never admit detail
        // finer than that.
        resolution = Math.Max(resolution, FinestResolution);
        Vec3d p = dir * MoonFrame.Radius;
        double flat = Flatness(p);
        // On a pad centre the relief is zero anyway, so the whole crater and noise scan is
        // skipped.
        if (flat <= 0) return 0;
        double height = 0;
        for (int lv = 0; lv < Levels.Length; lv++)
        {
            double L = Levels[lv], size = 0.3 * L;
            // A level fades out as its crater size nears dataPx, where the data already carries
            // it, and fades in once the size exceeds 1.5–3 × resolution. Example: dataPx 100,
            // resolution 1.3, L 256 gives size 76.8 and fade ≈ 0.26.
            double fade = (1 - Smooth(0.3 * dataPx, dataPx, size))
                        * Smooth(1.5 * resolution, 3 * resolution, size);
            if (fade <= 0) continue;
            height += fade * CraterLevel(p, L, lv);
        }
        foreach (var (L, amp) in Octaves)
        {
            // Octaves follow the same pattern using wavelength: out between dataPx and 2 × dataPx,
            // in between 3 and 6 × resolution.
            double fade = (1 - Smooth(dataPx, 2 * dataPx, L))
                        * Smooth(3 * resolution, 6 * resolution, L);
            if (fade <= 0) continue;
            // Noise in [0,1) is remapped to [−1,1), so each octave adds relief around zero.
            height += fade * amp * (2 * ValueNoise(p / L, L) - 1);
        }
        // Scaling by Flatness sends craters and noise smoothly to zero over marked pads.
        return height * flat;
    }

    /// 0 on a marked pad, back to full relief over FlatOuter. Nothing is stored: the
    /// mask is recomputed from the pad list, so a restored landing re-flattens for free.
    public double Flatness(Vec3d p)
    {
        double flat = 1;
        foreach (Vec3d pad in _flatSpots)
        {
            // Pads are unit directions, scaled to the sphere here; the distance is a straight-line
            // chord. Example: d 95 gives Smooth(40,150,95) = 0.5.
            double d = (pad * MoonFrame.Radius).DistanceTo(p);
            // With overlapping pads the flattest (lowest) value wins.
            if (d < FlatOuter) flat = Math.Min(flat, Smooth(FlatInner, FlatOuter, d));
        }
        return flat;
    }

    /// added height, and roughness in metres, from the craters largest at this point —
    /// what tells noise that rock is there
    public (double Add, double Rough) Blockiness(Vec3d p, double dataPx)
    {
        double add = 0, rough = 0;
        // Only the five coarsest levels (4000 m down to 102.4 m) can contribute blockiness.
        for (int lv = 0; lv <= 4; lv++)
        {
            double L = Levels[lv], size = 0.3 * L;
            double on = 1 - Smooth(0.3 * dataPx, dataPx, size);
            if (on <= 0) continue;
            long ci = (long)Math.Floor(p.X / L), cj = (long)Math.Floor(p.Y / L), ck = (long)Math.Floor(p.Z / L);
            for (long a = -1; a <= 1; a++) for (long b = -1; b <= 1; b++) for (long c = -1; c <= 1; c++)
            {
                long i = ci + a, j = cj + b, k = ck + c;
                ulong h = Hash(i, j, k, lv);
                // The same hash draws as CraterLevel are used, so this selects the same craters
                // the height field carves.
                if (U(h, 0) > CraterChance) continue;
                double age = U(h, 5);
                // Only craters with age at least FreshAge (0.9) count as fresh.
                if (age < FreshAge) continue;
                Vec3d centre = new((i + U(h, 1)) * L, (j + U(h, 2)) * L, (k + U(h, 3)) * L);
                double len = centre.Length;
                // A jittered centre more than half a cell off the sphere yields no crater;
                // otherwise it is projected onto the surface.
                if (Math.Abs(len - MoonFrame.Radius) > 0.5 * L) continue;
                centre *= MoonFrame.Radius / len;
                double radius = L * (RMin + (RMax - RMin) * U(h, 4));
                double u = p.DistanceTo(centre) / radius;
                if (u >= 2) continue;
                // Freshness rises linearly from 0 at age 0.9 to `on` at age 1.
                double fresh = on * (age - FreshAge) / (1 - FreshAge);
                // the dug-out bowl of a fresh crater is turned rock...
                double ejecta = u < 0.7 ? 0.25 : u < 1.2 ? 1 : 1 - Smooth(1.2, 2, u);
                add += 15 * fresh * ejecta;
                // Roughness grows with the square root of radius and is capped at 10 m. Example:
                // radius 100 and fresh 0.5 give min(10, 5) × min(1, 1) = 5 m.
                if (ejecta > 0.2) rough = Math.Max(rough, Math.Min(10, 0.5 * Math.Sqrt(radius))
                                                           * Math.Min(1, 2 * fresh));
            }
        }
        return (add, rough);
    }

    private double CraterLevel(Vec3d p, double L, int lv)
    {
        // The cell holding p and its 26 neighbours are scanned, each cell holding at most one
        // candidate crater.
        long ci = (long)Math.Floor(p.X / L), cj = (long)Math.Floor(p.Y / L), ck = (long)Math.Floor(p.Z / L);
        double d = 0;
        for (long a = -1; a <= 1; a++) for (long b = -1; b <= 1; b++) for (long c = -1; c <= 1; c++)
        {
            long i = ci + a, j = cj + b, k = ck + c;
            ulong h = Hash(i, j, k, lv);
            if (U(h, 0) > CraterChance) continue;
            Vec3d centre = new(
                (i + U(h, 1)) * L,
                (j + U(h, 2)) * L,
                (k + U(h, 3)) * L);
            double len = centre.Length;                // not moon-sized? no crater here
            if (Math.Abs(len - MoonFrame.Radius) > 0.5 * L) continue;
            centre *= MoonFrame.Radius / len;
            double radius = L * (RMin + (RMax - RMin) * U(h, 4));
            double dist = p.DistanceTo(centre);
            if (dist >= 2 * radius) continue;
            double age = U(h, 5);
            // Depth-to-radius ratio runs from 0.08 at age 0 up to 0.40 at age 1.
            double depth = 0.08 + 0.32 * age * age * age;
            double amp = depth * radius;
            double rim = Rim(radius, depth);
            double u = dist / radius;            // 0 centre, 1 the rim crest
            // Inside the rim the profile is a parabola from −amp at the centre to +rim at u 1;
            // outside, the rim decays to zero by u 2. Example: radius 100 and age 1 give −40 m at
            // the centre and +10 m at the crest.
            d += u < 1 ? amp * (u * u - 1) + rim * u * u
                       : rim * (1 - Smooth(1, 2, u));
        }
        return d;
    }

    // ---------------- noise ----------------

    private const double CraterChance = 0.32, RMin = 0.15, RMax = 0.45;
    public const double FinestResolution = 1.3;

    /// <summary>
    /// Each level is 0.4 times the one above.
    /// </summary>
    private static readonly double[] Levels = { 4000, 1600, 640, 256, 102.4, 40.96, 16.38, 6.55, 2.62 };
    private const double FreshAge = .9; // far-side craters and their ejecta
    private static readonly (double, double)[] Octaves = { (400, 2.4), (100, 0.6), (25, 0.15), (6.25, 0.04) };
    private static double Rim(double r, double ratio) => 0.25 * ratio * r;
    internal static double Smooth(double e0, double e1, double x) { double t = Math.Clamp((x-e0)/(e1-e0), 0, 1); return t*t*(3-2*t); }

    /// <summary>
    /// The MurmurHash3 64-bit finalizer, a bit mixer that spreads every input bit over the output.
    /// </summary>
    internal static ulong Mix(ulong x)
    { x ^= x >> 33; x *= 0xff51afd7ed558ccdL; x ^= x >> 33; x *= 0xc4ceb9fe1a85ec53L; x ^= x >> 33; return x; }
    /// <summary>
    /// Cell coordinates and level are folded through nested mixes, so a given cell and level always
    /// yield the same hash.
    /// </summary>
    internal static ulong Hash(long a, long b, long c, int level)
        => Mix((ulong)(a * unchecked((long)0x9E3779B97F4A7C15UL)) ^ Mix((ulong)(b * unchecked((long)0xC2B2AE3D27D4EB4FL)) ^ Mix((ulong)(c * 0x165667B19E3779F9L) + (ulong)level)));
    /// i-th random [0,1) from a hash
    internal static double U(ulong h, int k) { unchecked { return (Mix(h + (ulong)(k + 1) * 0x9E3779B97F4A7C15UL) >> 11) * (1.0 / (1UL << 53)); } }

    /// trilinear lattice noise in [0,1) — the way down, under the fields
    internal static double ValueNoise(Vec3d q, double salt)
    {
        // Quintic fade 6t⁵ − 15t⁴ + 10t³, which has zero slope and zero curvature at both lattice
        // ends.
        static double Q(double t) { return t*t*t*(t*(t*6 - 15) + 10); }
        long i = (long)Math.Floor(q.X), j = (long)Math.Floor(q.Y), k = (long)Math.Floor(q.Z);
        double u = q.X - i, v = q.Y - j, w0 = q.Z - k;
        double tu = Q(u), tv = Q(v), tw = Q(w0);
        // The salt is truncated to an int, so the 6.25 m octave uses 6. Offsetting the level by
        // 100 keeps these draws apart from crater levels 0–8.
        int s = (int)salt;
        double Vv(long a, long b, long c) { unchecked { return U(Hash(a, b, c, 100 + s), 0); } }
        double x00 = Vv(i, j, k)   + (Vv(i + 1, j, k)   - Vv(i, j, k))   * tu;
        double x10 = Vv(i, j + 1, k) + (Vv(i + 1, j + 1, k) - Vv(i, j + 1, k)) * tu;
        double x01 = Vv(i, j, k + 1) + (Vv(i + 1, j, k + 1) - Vv(i, j, k + 1)) * tu;
        double x11 = Vv(i, j + 1, k + 1) + (Vv(i + 1, j + 1, k + 1) - Vv(i, j + 1, k + 1)) * tu;
        double y0 = x00 + (x10 - x00) * tv, y1 = x01 + (x11 - x01) * tv;
        return y0 + (y1 - y0) * tw;
    }
}

public sealed class Tanker3D
{
    public const double TunnelLength = 1.5, TunnelRadius = 0.6;
    public const double TankRadius = 2.0, TankLength = 9.0;
    public const double FuelLoad = 9000;

    public readonly double Mu;
    private readonly Vec3d _r0, _v0;
    private readonly double _t0;
    public readonly double ArriveTime;
    public Vec3d Pos, Vel;
    public Quatd Att;
    public double Time, Fuel = FuelLoad;

    /// <summary>
    /// Update(t0) runs in the constructor so that Pos, Vel and Att are valid straight away.
    /// </summary>
    public Tanker3D(Vec3d r0, Vec3d v0, double t0, double mu, double arriveTime)
    { _r0 = r0; _v0 = v0; _t0 = t0; Mu = mu; ArriveTime = arriveTime; Update(t0); }

    /// <summary>
    /// Each query propagates from the stored epoch state, so repeated calls do not accumulate
    /// stepping error. At t0 itself the stored state is returned unchanged.
    /// </summary>
    public (Vec3d Pos, Vec3d Vel) StateAt(double t)
        => t == _t0 ? (_r0, _v0) : Orbit3D.Kepler(_r0, _v0, t - _t0, Mu);

    public void Update(double t)
    {
        Time = t;
        (Pos, Vel) = StateAt(t);
        Att = Attitude(Pos, Vel);
    }

    public bool Here(double t) => t >= ArriveTime;

    /// nose radial, west across the track, the ride north over the pole
    public static Quatd Attitude(Vec3d r, Vec3d v)
    {
        // h × up equals |r| times the horizontal part of v, so `west` lies along the horizontal
        // motion in the orbit plane.
        Vec3d up = r.Normalized(), h = r.Cross(v);
        Vec3d west = h.Cross(up);
        return Quatd.FromUpForward(-west.Normalized(), up);   // up = +Y port, nose = +Z
    }

    /// angular velocity of the frame (r × v / r²)
    public Vec3d FrameRate => Pos.Cross(Vel) / Pos.LengthSquared;

    /// <summary>
    /// Velocity of a point rigidly attached to a frame rotating at FrameRate about the tanker.
    /// </summary>
    public Vec3d VelocityAt(Vec3d p) => Vel + FrameRate.Cross(p - Pos);

    public Vec3d PortAxis => Att.BodyY;

    public OrbitElements3D Elements => Orbit3D.Elements(Pos, Vel, Mu);

    public static Tanker3D AheadOf(Vec3d r, Vec3d v, double t, double mu, double ahead, double arriveTime)
    {
        // ahead is a distance; dividing by the current speed gives the coast time that places the
        // tanker that far along the orbit. Its epoch is still t.
        var (p, vel) = Orbit3D.Kepler(r, v, ahead / v.Length, mu);
        return new Tanker3D(p, vel, t, mu, arriveTime);
    }

    public static Tanker3D OnOrbit(TargetOrbit tg, double u, double t, double mu, double arriveTime)
    {
        Vec3d r = tg.PointAt(u);
        // n × r is the prograde direction, consistent with PointAt, whose u increases towards n ×
        // node.
        Vec3d vel = tg.Normal.Cross(r).Normalized() * Orbit3D.CircularSpeed(tg.Radius, mu);
        return new Tanker3D(r, vel, t, mu, arriveTime);
    }

    /// inside the ride; a margin shrinks it for "can't touch a wall"
    public bool Inside(Vec3d p, double margin = 0)
    {
        // The offset is rotated into body axes, where +Y is the port axis and the hull extends
        // along −Y.
        Vec3d loc = Att.Conjugate.Rotate(p - Pos);
        double radial = Math.Sqrt(loc.X * loc.X + loc.Z * loc.Z);
        // Tunnel: from y = 0 (plus margin) down to −TunnelLength, within radius 0.6 m plus margin.
        if (loc.Y <= margin && loc.Y >= -TunnelLength && radial < TunnelRadius + margin) return true;
        // Tank: from −1.5 m down to −10.5 m (minus margin), within radius 2 m plus margin.
        return loc.Y <= -TunnelLength && loc.Y >= -TunnelLength - TankLength - margin && radial < TankRadius + margin;
    }

    public IEnumerable<Vec3d> HullPoints()
    {
        // Eight angles 45° apart on three rings (port mouth, tank top, tank bottom) give 24
        // points.
        for (int k = 0; k < 8; k++)
        {
            double th = k * Math.PI / 4;
            double cx = Math.Cos(th), sz = Math.Sin(th);
            yield return Pos + Att.Rotate(new Vec3d(TunnelRadius * cx, 0, TunnelRadius * sz));
            yield return Pos + Att.Rotate(new Vec3d(TankRadius * cx, -TunnelLength, TankRadius * sz));
            yield return Pos + Att.Rotate(new Vec3d(TankRadius * cx, -TunnelLength - TankLength, TankRadius * sz));
        }
    }
}

public sealed class Prediction3D
{
    public bool Impacts;
    public double ImpactTime;
    public Vec3d ImpactFixed;
    public OrbitElements3D Elements;     // of the osculating orbit
    /// <summary>
    /// Points and Times are parallel lists: the same index gives a position and its time.
    /// </summary>
    public readonly List<Vec3d> Points = new();
    public readonly List<double> Times = new();
}

public static class Trajectory3D
{
    public static Prediction3D Predict(Sim3D sim, int maxPoints = 720)
        => PredictFrom(sim, sim.Craft.Pos, sim.Craft.Vel, sim.Time, maxPoints);

    /// The ship's coasting path as Keplerian steps around the Moon, finer near the
    /// ground; the first step that ends below the terrain is bisected for the impact.
    public static Prediction3D PredictFrom(Sim3D sim, Vec3d pos, Vec3d vel, double time0,
                                           int maxPoints = 720)
    {
        var pred = new Prediction3D { Elements = Orbit3D.Elements(pos, vel, sim.Mu) };
        // The span is one period capped at 4 h, or 2 h when the period is not finite.
        double span = double.IsFinite(pred.Elements.Period)
            ? Math.Min(pred.Elements.Period, 4 * 3600) : 2 * 3600;
        // The base step spreads the span over maxPoints; maxPoints must exceed 1.
        double dt = span / (maxPoints - 1);
        const double R = MoonFrame.Radius;
        double top = R + sim.Heights.MaxHeight;              // outside this, the relief can't be it
        // The cheap radius test runs first, so GroundHeightAt is only called inside the relief
        // shell.
        bool Below(Vec3d p, double time) => p.Length <= top && p.Length <= R + sim.GroundHeightAt(p, time);
        Vec3d r = pos, v = vel;
        double t = time0;
        pred.Points.Add(r); pred.Times.Add(t);

        // The point cap is twice maxPoints, because near-ground refinement adds extra steps.
        int max = maxPoints * 2;
        while (t - time0 < span && pred.Points.Count < max)
        {
            double alt = r.Length - R - sim.Heights.MaxHeight;
            double radial = Math.Abs(v.Dot(r.Normalized()));
            // Steps grow with elapsed time: 0.25 s plus 0.02 s per second, so 2.25 s after 100 s.
            double stepDt = Math.Min(dt, 0.25 + 0.02 * (t - time0));
            if (alt < 50000)                   // finer steps near the ground
                stepDt = Math.Min(stepDt, Math.Max(Math.Max(alt, 200) * 0.25 / Math.Max(radial, 1), 0.05));
            var (nextPos, nextVel) = Orbit3D.Kepler(r, v, stepDt, sim.Mu);
            if (Below(nextPos, t + stepDt))
            {
                double lo = 0, hi = stepDt;
                // Forty halvings of stepDt; hi always stays at a time already found below ground.
                for (int g = 0; g < 40; g++)
                {
                    double mid = 0.5 * (lo + hi);
                    if (Below(Orbit3D.Kepler(r, v, mid, sim.Mu).Item1, t + mid)) hi = mid; else lo = mid;
                }
                Vec3d hit = Orbit3D.Kepler(r, v, hi, sim.Mu).Item1;
                pred.Impacts = true; pred.ImpactTime = t + hi;
                // The impact is stored in Moon-fixed coordinates using the spin angle at the
                // impact time.
                pred.ImpactFixed = MoonSpin.ToFixed(hit, sim.SpinAngleAt(t + hi));
                pred.Points.Add(hit); pred.Times.Add(t + hi);
                return pred;
            }
            r = nextPos; v = nextVel;
            t += stepDt;
            pred.Points.Add(r); pred.Times.Add(t);
        }
        // Reaching this point means no impact within the span or the point cap.
        return pred;
    }
}

/// A lunar orbit to get the craft onto — a free altitude and
/// an inclination/node pair, stored as angles (radians, eastward from north):
/// the N/E plan axes are singular over the poles, which is half the Moon.
public sealed class TargetOrbit
{
    public double Altitude, Inclination, Node;       // metres, radians: [0, π], [0, 2π)

    public TargetOrbit(double altitude, double inclination = 0, double node = 0)
    { Altitude = altitude; Inclination = inclination; Node = node; }

    public double Radius => MoonFrame.Radius + Altitude;

    public Vec3d Normal => NormalOf(Inclination, Node);
    public Vec3d NodeDir => MoonFrame.Direction(0, Node);     // lat 0, lon node — the ascending node

    /// <summary>
    /// Inclination 0 gives +Y, so +Y is the spin axis; the node turns the tilt around it, with sin
    /// on X and cos on Z.
    /// </summary>
    public static Vec3d NormalOf(double inc, double node)
        => new(Math.Sin(inc) * Math.Sin(node), Math.Cos(inc), Math.Sin(inc) * Math.Cos(node));

    /// angles of a normal: inclination 0…π (tilt is π minus this when retrograde),
    /// node 0…2π eastward from north — stable where the plan axes are not
    public static (double Inc, double Node) Angles(Vec3d normal)
    {
        Vec3d n = normal.Normalized();
        // This inverts NormalOf. Example: (0,0,1) gives inc π/2 and node Atan2(0,1) = 0.
        double inc = Math.Acos(Math.Clamp(n.Y, -1, 1));
        // At inclination 0 or π the node is undefined, so it is set to 0.
        double node = Math.Abs(Math.Sin(inc)) > 1e-9 ? Math.Atan2(n.X, n.Z) : 0;
        return (inc, M.Mod(node, Math.Tau));
    }

    /// same altitude, plane turned to the given normal (east component → eastward tilt)
    public TargetOrbit WithNormal(Vec3d normal)
    {
        var (inc, node) = Angles(normal);
        return new TargetOrbit(Altitude, inc, node);
    }

    public TargetOrbit Copy() => new(Altitude, Inclination, Node);

    /// tilt off the equator and whether the shell goes against the Moon's spin
    public static double Tilt(double inc) => inc <= Math.PI / 2 ? inc : Math.PI - inc;
    /// <summary>
    /// The 1e-9 tolerance keeps an exactly polar orbit counted as eastward.
    /// </summary>
    public static bool Westward(double inc) => inc > Math.PI / 2 + 1e-9;

    /// <summary>
    /// Shows the tilt from the equator in whole degrees, plus the direction, rather than the raw
    /// inclination.
    /// </summary>
    public string Describe()
        => $"{Fmt.Dist(Altitude)}, tilt {Fmt.F(Tilt(Inclination) / MoonFrame.Deg, 0)}° {(Westward(Inclination) ? "westward" : "eastward")}";

    /// point on the orbit at argument of latitude u (from the ascending node, prograde)
    public Vec3d PointAt(double u)
    {
        // Rotating node about n by u gives the point, so u 0 is at the ascending node and u π/2 at
        // n × node.
        Vec3d node = NodeDir, n = Normal, inPlane = n.Cross(node);
        return (node * Math.Cos(u) + inPlane * Math.Sin(u)) * Radius;
    }
}

/// One burn of a ground-matched transfer: WHERE along the ship's own orbit, which way.
public sealed class TransferStep
{
    /// <summary>
    /// Kind selects the wording in Title and How below.
    /// </summary>
    public TransferKind Kind;
    public ManeuverNode3D Node;
    public double Dv, BurnTime;
    public Vec3d R;                                 // where the burn happens
    public Vec3d VBefore, VAfter;                   // ship's velocity around the burn
    /// <summary>
    /// The unit of Amount depends on Kind: radians for a plane change, metres otherwise.
    /// </summary>
    public double Amount;                           // what it achieves: rad (plane) or metres
    public double Laps;                             // phase: laps of circuit per period (≥1)

    /// <summary>
    /// The wording for Phase depends on the sign of Node.Prograde: negative means drop to catch up,
    /// otherwise rise to wait.
    /// </summary>
    public string Title => Kind switch
    {
        TransferKind.Plane => $"PLANE CHANGE  {Fmt.F(Amount / MoonFrame.Deg, 1)}°",
        TransferKind.Raise => $"RAISE the far side to {Fmt.Dist(Amount)}",
        TransferKind.Lower => $"LOWER the far side to {Fmt.Dist(Amount)}",
        TransferKind.Phase => Node.Prograde < 0
            ? $"PHASE: drop {Fmt.Dist(Amount)} to catch up"
            : $"PHASE: rise {Fmt.Dist(Amount)} to wait",
        TransferKind.PhaseEnd => "PHASE END: back into the tanker's orbit",
        _ => $"CIRCULARIZE at {Fmt.Dist(Amount)}",
    };

    /// <summary>
    /// Laps is rounded for display, so 1.4 reads "1 time round" and 2 reads "2 times round".
    /// </summary>
    public string How => Kind switch
    {
        TransferKind.Plane => "sideways (normal) burn where the two orbits cross",
        TransferKind.Raise => "prograde burn at the low point",
        TransferKind.Lower => "retrograde burn at the high point",
        TransferKind.Phase => $"{(Node.Prograde < 0 ? "retrograde" : "prograde")} burn onto a "
                            + $"{(Node.Prograde < 0 ? "shorter" : "longer")} lap, "
                            + $"{(int)Math.Round(Laps)} time{(Math.Round(Laps) == 1 ? "" : "s")} round",
        TransferKind.PhaseEnd => $"{(Node.Prograde < 0 ? "retrograde" : "prograde")} burn, back where the phasing started",
        _ => Node.Prograde >= 0 ? "prograde burn at the far side" : "retrograde burn at the far side",
    };
}
