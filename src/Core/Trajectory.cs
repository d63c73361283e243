/*
 * Predicts where a coasting craft's path meets the terrain. Predict integrates gravity-only motion
 * with RK4 into a polyline of positions and times, then finds the first sample below the surface.
 * Refine bisects between that sample and the one before it, and the refined point replaces the
 * rest of the polyline.
 */
using System;
using System.Collections.Generic;

namespace LunarLander.Core;

public sealed class Impact
{
    public double X, Y, Time, Phi, Downrange; // Downrange: arc distance to the target, negative = uprange
}

public sealed class Prediction
{
    public double[] Xs, Ys, Ts;
    public Impact Impact; // null when clear
    public int Count => Xs.Length;
}

/// <summary>
/// Trajectory prediction: forward integration from an actual state under point-mass
/// gravity (adaptive-step RK4, gravity only), stopping at the first crossing of the
/// surface height profile, with a bisection-refined impact time, polar angle,
/// and an arc-distance “downrange” measure.
/// </summary>
public static class Trajectory
{
    public static Prediction Predict(double x, double y, double vx, double vy, Terrain terrain,
                                     double mu = C.MoonGM, int maxPoints = C.PredictMaxPoints, double maxTime = C.PredictMaxTime)
    {
        double R = terrain.Radius;
        double rTop = R + terrain.MaxHeight;
        var xs = new List<double> { x }; var ys = new List<double> { y }; var ts = new List<double> { 0 };
        double t = 0, swept = 0, lastPhi = Math.Atan2(y, x);
        double dt = C.PredictMinDt;
        for (int n = 0; n < maxPoints - 1; n++)
        {
            double r = Math.Sqrt(x * x + y * y), v = Math.Sqrt(vx * vx + vy * vy) + 0.001;
            // The step scales with altitude over speed, e.g. 100 km up at 1,600 m/s gives
            // 0.2·100000/1600 = 12.5 s before clamping; the 0.001 m/s avoids dividing by zero at
            // rest.
            double h = 0.2 * Math.Max(r - R, 50) / v;
            // The step is also capped by dt, which starts at PredictMinDt and grows 25% per step,
            // so early steps stay short.
            h = Math.Min(Math.Min(C.PredictMaxDt, Math.Max(C.PredictMinDt, h)), dt); dt *= 1.25;
            double hh = 0.5 * h;
            var (ax1, ay1) = Physics.GravityAccel(x, y, mu);
            var (ax2, ay2) = Physics.GravityAccel(x + vx * hh, y + vy * hh, mu);
            double k2x = vx + ax1 * hh, k2y = vy + ay1 * hh;
            var (ax3, ay3) = Physics.GravityAccel(x + k2x * hh, y + k2y * hh, mu);
            double k3x = vx + ax2 * hh, k3y = vy + ay2 * hh;
            var (ax4, ay4) = Physics.GravityAccel(x + k3x * h, y + k3y * h, mu);
            double k4x = vx + ax3 * h, k4y = vy + ay3 * h;
            x += h / 6 * (vx + 2 * k2x + 2 * k3x + k4x);
            y += h / 6 * (vy + 2 * k2y + 2 * k3y + k4y);
            vx += h / 6 * (ax1 + 2 * ax2 + 2 * ax3 + ax4);
            vy += h / 6 * (ay1 + 2 * ay2 + 2 * ay3 + ay4);
            double rr = x * x + y * y;
            t += h;
            xs.Add(x); ys.Add(y); ts.Add(t);
            // R² + 2R·MinHeight is (R + MinHeight)² without the small MinHeight² term, so
            // integration stops once the path is below the lowest terrain.
            if (rr < R * R + 2 * R * terrain.MinHeight) break;
            double phi = Math.Atan2(y, x);
            swept += Math.Abs(M.Wrap(phi - lastPhi));
            lastPhi = phi;
            // Integration also stops after one full revolution of swept polar angle, after
            // maxTime, or beyond 25 radii.
            if (swept > 2 * Math.PI + 0.02 || t > maxTime || rr > 25 * R * (25 * R)) break;
        }
        int hit = -1;
        for (int i = 0; i < xs.Count; i++)
        {
            double rr = M.Hypot(xs[i], ys[i]);
            // Terrain height is looked up only for points under rTop, the highest possible
            // surface.
            if (rr < rTop && rr < R + terrain.Height(Math.Atan2(ys[i], xs[i]))) { hit = i; break; }
        }
        Impact impact = null;
        // The hit sample and all later ones are replaced by the refined point. If the first sample
        // is already below ground (hit 0), only the start point is kept and Impact stays null.
        if (hit > 0)
        {
            impact = Refine(xs[hit - 1], ys[hit - 1], ts[hit - 1], xs[hit], ys[hit], ts[hit], terrain);
            xs.RemoveRange(hit, xs.Count - hit); ys.RemoveRange(hit, ys.Count - hit); ts.RemoveRange(hit, ts.Count - hit);
            xs.Add(impact.X); ys.Add(impact.Y); ts.Add(impact.Time);
        }
        else if (hit == 0)
        {
            xs.RemoveRange(1, xs.Count - 1); ys.RemoveRange(1, ys.Count - 1); ts.RemoveRange(1, ts.Count - 1);
        }
        return new Prediction { Xs = xs.ToArray(), Ys = ys.ToArray(), Ts = ts.ToArray(), Impact = impact };
    }

    /// <summary>
    /// Bisects the straight chord from an above-ground sample to a below-ground one; 30 halvings
    /// narrow the result to about a billionth of the chord.
    /// </summary>
    private static Impact Refine(double x0, double y0, double t0, double x1, double y1, double t1, Terrain terrain, int iters = 30)
    {
        double lo = 0, hi = 1, R = terrain.Radius;
        for (int i = 0; i < iters; i++)
        {
            double s = 0.5 * (lo + hi), x = x0 + (x1 - x0) * s, y = y0 + (y1 - y0) * s;
            if (M.Hypot(x, y) < R + terrain.Height(Math.Atan2(y, x))) hi = s; else lo = s;
        }
        // Uses hi, the end that tested below the surface, and interpolates the time linearly.
        double s2 = hi, x2 = x0 + (x1 - x0) * s2, y2 = y0 + (y1 - y0) * s2;
        double phi = Math.Atan2(y2, x2);
        return new Impact { X = x2, Y = y2, Time = t0 + (t1 - t0) * s2, Phi = phi, Downrange = terrain.ArcDistanceToTarget(phi) };
    }
}
