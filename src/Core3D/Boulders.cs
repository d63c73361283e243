namespace LunarLander.Core3D;

/// <summary>A boulder, Moon-fixed. Heights are metres above the mean radius.</summary>
public struct Rock
{
    public Vec3d Dir;          // unit direction of its centre
    public double Ground;      // terrain height under it
    public double Base;        // height of its centre
    public double Radius;      // horizontal half-size, m
    public double Tall;        // vertical half-size, m
    public double Yaw;         // turn about the local up, rad
    public int Shape;          // which rock mesh draws it
    public double Visible;     // how far its top stands above the ground, m

    /// <summary>Ground metres from its centre to a Moon-fixed unit direction.</summary>
    public double DistanceTo(Vec3d dirFixed) => (Dir - dirFixed).Length * MoonFrame.Radius;
}

/// <summary>
/// The boulder field: rocks scattered over a Moon-fixed grid of 10 m cells, the same on every load, since each
/// cell's hash decides its rocks. Fresh craters (<see cref="SurfaceDetail.Blockiness"/>) make them more and bigger.
/// </summary>
public sealed class Boulders
{
    private const double Cell = 10;
    private const int Salt = 60;                  // a hash level apart from the detail's craters and noise
    private const int MaxPerCell = 16;
    private const double MinRadius = 0.08, MaxRadius = 4;

    private readonly SurfaceDetail _detail;
    private readonly Func<Vec3d, double> _ground, _dataPx;

    public Boulders(SurfaceDetail detail, Func<Vec3d, double> ground, Func<Vec3d, double> dataPx)
    {
        _detail = detail;
        _ground = ground;
        _dataPx = dataPx;
    }

    /// <summary>Rocks reaching within <paramref name="radius"/> ground metres of a Moon-fixed direction, at least
    /// <paramref name="minSize"/> across.</summary>
    public void Near(Vec3d dirFixed, double radius, List<Rock> into, double minSize = 0)
    {
        var d = dirFixed.Normalized();
        var p = d * MoonFrame.Radius;
        double reach = radius + MaxRadius;
        long Lo(double v) => (long)Math.Floor((v - reach) / Cell);
        long Hi(double v) => (long)Math.Floor((v + reach) / Cell);
        var found = new List<Rock>();
        for (long i = Lo(p.X); i <= Hi(p.X); i++)
            for (long j = Lo(p.Y); j <= Hi(p.Y); j++)
                for (long k = Lo(p.Z); k <= Hi(p.Z); k++)
                    CellRocks(i, j, k, found, minSize);
        foreach (var r in found)
            if (r.DistanceTo(d) <= radius + r.Radius) into.Add(r);
    }

    /// <summary>Every rock of the cells [x0, x0 + cells) × [y0, …) × [z0, …).</summary>
    public void InBlock(long x0, long y0, long z0, int cells, List<Rock> into, double minSize)
    {
        for (long i = x0; i < x0 + cells; i++)
            for (long j = y0; j < y0 + cells; j++)
                for (long k = z0; k < z0 + cells; k++)
                    CellRocks(i, j, k, into, minSize);
    }

    private void CellRocks(long i, long j, long k, List<Rock> into, double minSize)
    {
        // Points are kept within half a cell of the mean sphere, as the detail keeps its craters, so a cell whose
        // centre is farther than that plus its half-diagonal holds none.
        var centre = new Vec3d((i + 0.5) * Cell, (j + 0.5) * Cell, (k + 0.5) * Cell);
        if (Math.Abs(centre.Length - MoonFrame.Radius) > 1.37 * Cell) return;
        ulong h = SurfaceDetail.Hash(i, j, k, Salt);
        var up = centre.Normalized();
        var (add, rough) = _detail.Blockiness(up * MoonFrame.Radius, _dataPx(up));
        // About two stones a cell on old ground, up to a dozen on a fresh crater's rough ejecta.
        int n = Math.Min(MaxPerCell, (int)(2 + rough + 0.1 * add + SurfaceDetail.U(h, 0)));
        // Sizes follow a power law: on old ground one stone in a hundred is over 0.7 m across; rough ground has a
        // flatter tail and bigger blocks.
        double tail = 3 - 0.15 * rough, cap = Math.Min(MaxRadius, 1 + 0.3 * rough);
        for (int s = 0; s < n; s++)
        {
            int u = 1 + 8 * s;
            var at = new Vec3d((i + SurfaceDetail.U(h, u)) * Cell, (j + SurfaceDetail.U(h, u + 1)) * Cell,
                (k + SurfaceDetail.U(h, u + 2)) * Cell);
            double len = at.Length;
            if (Math.Abs(len - MoonFrame.Radius) > 0.5 * Cell) continue;
            double radius = Math.Min(cap, MinRadius * Math.Pow(1 - SurfaceDetail.U(h, u + 3), -1 / tail));
            if (2 * radius < minSize) continue;
            var dir = at / len;
            double ground = _ground(dir);
            double tall = radius * (0.45 + 0.4 * SurfaceDetail.U(h, u + 4));
            // A fifth to a half of its height is sunk in the regolith.
            double sunk = 0.2 + 0.3 * SurfaceDetail.U(h, u + 5);
            into.Add(new Rock
            {
                Dir = dir,
                Ground = ground,
                Base = ground + tall * (1 - 2 * sunk),
                Radius = radius,
                Tall = tall,
                Yaw = 2 * Math.PI * SurfaceDetail.U(h, u + 6),
                Shape = (int)(3 * SurfaceDetail.U(h, u + 7)),
                Visible = 2 * tall * (1 - sunk),
            });
        }
    }

    /// <summary>The tallest <see cref="Rock.Visible"/> of the rocks reaching within radius, 0 when none does.</summary>
    public static double TallestWithin(List<Rock> rocks, Vec3d dir, double radius)
    {
        double tallest = 0;
        foreach (var r in rocks)
            if (r.DistanceTo(dir) <= radius + r.Radius) tallest = Math.Max(tallest, r.Visible);
        return tallest;
    }

    /// <summary>The height of the rock tops over a Moon-fixed unit direction; -∞ where no rock is.</summary>
    public static double SurfaceOver(List<Rock> rocks, Vec3d dir)
    {
        double top = double.NegativeInfinity;
        foreach (var r in rocks)
        {
            double q = r.DistanceTo(dir) / r.Radius;
            if (q < 1) top = Math.Max(top, r.Base + r.Tall * Math.Sqrt(1 - q * q));
        }
        return top;
    }
}
