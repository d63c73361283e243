using System;

namespace LunarLander.Core;

/// <summary>
/// Procedural terrain: seeded hill octaves and craters on a deterministic hash lattice,
/// blended to a flat height around one target site. Height(phi) is the single world
/// height query.
/// </summary>
public sealed class Terrain
{
    public readonly int Seed;
    public readonly double Radius;
    public readonly double Circumference;
    public readonly double TargetAngle;      // polar angle of the landing target
    public readonly double MaxHeight, MinHeight;

    private readonly (long Wl, double A)[] _octaves;                  // shared hill octaves: (wavelength, amplitude)
    private readonly (long Wl, double Prob, double Depth)[] _craters; // wavelength, probability, depth
    public readonly double TargetHeight;         // height of the target, cached
    public readonly double FlatRadius = C.LandingZoneFlatRadius;      // m, height flat at target height within
    public readonly double BlendRadius = C.LandingZoneBlendRadius;     // m, hill terrain fades to target height by here

    public Terrain(int seed = C.TerrainSeed, double radius = C.MoonRadius, double targetAngle = Math.PI / 2)
    {
        Seed = seed;
        Radius = radius;
        Circumference = 2 * Math.PI * Radius;
        TargetAngle = M.Mod(targetAngle, 2 * Math.PI);

        _octaves = new (long, double)[C.TerrainHillOctaves.Length];
        for (int k = 0; k < _octaves.Length; k++)
        {
            var (lambda, amp) = C.TerrainHillOctaves[k];
            // Wavelengths are rounded to a whole number of cells around the circumference, so the
            // noise wraps seamlessly at 2π.
            long wl = Math.Max(1, (long)Math.Round(Circumference / lambda, MidpointRounding.ToEven));
            _octaves[k] = (wl, amp);
        }
        _craters = new (long, double, double)[C.TerrainCraterLevels.Length];
        for (int k = 0; k < _craters.Length; k++)
        {
            var (lambda, prob, depth) = C.TerrainCraterLevels[k];
            // At least 3 crater cells are kept, so the neighbour scan over c−1..c+1 never visits
            // the same index twice.
            long wl = Math.Max(3, (long)Math.Round(Circumference / lambda, MidpointRounding.ToEven));
            _craters[k] = (wl, prob, depth);
        }

        double totHill = 0, raiseMax = 0, maxCrater = 0;
        foreach (var (_, a) in _octaves) totHill += a;
        foreach (var (wl, _, depth) in _craters)
        {
            // Worst-case crater depth: sigma at most 0.4 and a size factor at most 1.4, which
            // gives the terrain height bounds.
            double bowlDepth = depth * C.CraterRadiusMax * (Circumference / wl) * 1.4;
            maxCrater += bowlDepth;
            raiseMax += bowlDepth * C.CraterRimRatio;
        }
        MaxHeight = totHill + raiseMax;
        MinHeight = -(totHill + maxCrater);
        // Raw, not Height, is cached here, because Height itself blends toward TargetHeight.
        TargetHeight = Raw(TargetAngle); // target is the flat pad: height is cached
    }

    // --- Deterministic per-node hashing: SplitMix64 of (seed, level, kind, index) ---

    private static ulong SplitMix64(ulong x)
    {
        x += 0x9E3779B97F4A7C15UL;
        x = (x ^ (x >> 30)) * 0xBF58476D1CE4E5B9UL;
        x = (x ^ (x >> 27)) * 0x94D049BB133111EBUL;
        return x ^ (x >> 31);
    }

    /// <summary>
    /// Bit fields: index in the low bits, level from bit 24, kind from bit 32, and the low 24 bits
    /// of the seed from bit 40. The top 53 hash bits map to a value in [0, 1).
    /// </summary>
    private double Rand(int level, long idx, int k) =>
        (SplitMix64((ulong)idx + ((ulong)level << 24) + ((ulong)k << 32) + ((ulong)((long)Seed & 0xFFFFFF) << 40)) >> 11) * (1.0 / (1UL << 53));

    private double Raw(double phi)
    {
        double u = M.Mod(phi, 2 * Math.PI) / (2 * Math.PI);
        double h = 0;
        for (int k = 0; k < _octaves.Length; k++)
        {
            var (wl, amp) = _octaves[k];
            double x = u * wl;
            double i = Math.Floor(x), f = x - i;
            long i0 = M.IMod((long)i, wl);
            double a = Rand(k, i0, 0) * 2 - 1, b = Rand(k, M.IMod(i0 + 1, wl), 0) * 2 - 1;
            double s = f * f * f * (f * (f * 6 - 15) + 10); // Perlin fade
            h += amp * (a + (b - a) * s);
        }
        for (int ci = 0; ci < _craters.Length; ci++)
        {
            var (wl, prob, depth) = _craters[ci];
            int level = 100 + ci;
            double q = Circumference / wl;
            double x = u * wl;
            long i0 = (long)Math.Floor(x);
            // Neighbouring cells are checked too, because a crater centred in the next cell can
            // reach up to 2σ into this one.
            for (long c = i0 - 1; c <= i0 + 1; c++)
            {
                long idx = M.IMod(c, wl);
                if (Rand(level, idx, 0) >= prob) continue; // kind gate
                double sigma = C.CraterRadiusMin + 0.28 * Rand(level, idx, 2);
                double center = c + 0.15 + 0.7 * Rand(level, idx, 1);
                double d = Math.Abs(x - center) / sigma;
                if (d >= 2) continue;
                double bowlDepth = depth * sigma * q * (0.6 + 0.8 * Rand(level, idx, 3));
                double rimTop = bowlDepth * C.CraterRimRatio;
                // Inside d < 1 the crater is a parabolic bowl down to −bowlDepth, meeting the rim
                // height rimTop at d = 1; from 1 to 2 the rim decays quadratically.
                if (d < 1) h += rimTop - (bowlDepth + rimTop) * (1 - d * d);
                else
                {
                    double g = M.Clamp(2 - d, 0, 1);
                    h += rimTop * g * g;
                }
            }
        }
        return h;
    }

    /// <summary>Surface height above the zero-height sphere at polar angle phi (radians, prograde).</summary>
    public double Height(double phi)
    {
        double s = Raw(phi);
        double da = Math.Abs(M.Wrap(phi - TargetAngle)) * Radius;
        if (da < BlendRadius)
        {
            // Full flattening within 150 m of the target, smoothstep blend out to 800 m, and
            // unblended terrain beyond.
            double t = M.Clamp((da - FlatRadius) / (BlendRadius - FlatRadius), 0, 1);
            double w = 1 - t * t * (3 - 2 * t); // 1 at centre, 0 at the blend edge
            s = w * TargetHeight + (1 - w) * s;
        }
        return s;
    }

    public double[] Heights(double[] phis)
    {
        var r = new double[phis.Length];
        for (int i = 0; i < phis.Length; i++) r[i] = Height(phis[i]);
        return r;
    }

    public double SurfaceRadius(double phi) => Radius + Height(phi);
    /// <summary>
    /// The result is signed by the wrapped angle and measured on the pad-height radius.
    /// </summary>
    public double ArcDistanceToTarget(double phi) => M.Wrap(phi - TargetAngle) * (Radius + TargetHeight);
}
