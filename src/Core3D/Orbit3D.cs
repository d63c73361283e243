/*
 * Two-body conic mechanics about a central body at the origin, with Y as the polar axis. Elements
 * turns a position and velocity into the orbit's shape and orientation, Kepler carries a state
 * forward in time with universal variables and the Stumpff functions, and TimeToSweep combines
 * Elements, TrueAnomaly and MeanAnomaly to time a stretch of arc.
 */
using System;

namespace LunarLander.Core3D;

// ---- conic mechanics ----

public sealed class OrbitElements3D
{
    public double Energy, A, E;
    public Vec3d H;            // specific angular momentum
    public Vec3d EVec;         // eccentricity vector
    /// <summary>
    /// Periapsis and Apoapsis are radii from the centre, not altitudes; for an unbound orbit
    /// Apoapsis and Period are infinite.
    /// </summary>
    public double Apoapsis, Periapsis, Period;
    public double Inclination;
    public double AscendingNode;
    public Vec3d Normal => H.Normalized();
}

public static class Orbit3D
{
    // gravitational acceleration at a point (central body at origin)
    public static Vec3d Gravity(Vec3d r, double mu)
    {
        double r2 = r.LengthSquared;
        // Equal to -mu·r/|r|³, built from the squared length so only one square root is needed.
        return r * (-mu / (r2 * Math.Sqrt(r2)));
    }

    // speed of a circular orbit of the given radius
    public static double CircularSpeed(double r, double mu) => Math.Sqrt(mu / r);

    static double StumpffC(double z)
    {
        // Near z = 0 the closed forms divide nearly zero by nearly zero, so the short Taylor
        // series below takes over.
        if (z > 1e-6) { double sz = Math.Sqrt(z); return (1 - Math.Cos(sz)) / z; }
        if (z < -1e-6) { double sz = Math.Sqrt(-z); return (Math.Cosh(sz) - 1) / -z; }
        return 0.5 - z / 24 + z * z / 720;
    }

    static double StumpffS(double z)
    {
        if (z > 1e-6) { double sz = Math.Sqrt(z); return (sz - Math.Sin(sz)) / (sz * sz * sz); }
        if (z < -1e-6) { double sz = Math.Sqrt(-z); return (Math.Sinh(sz) - sz) / (sz * sz * sz); }
        return 1.0 / 6 - z / 120 + z * z / 5040;
    }

    // universal-variable Kepler, propagate (r0, v0) by dt under mu
    public static (Vec3d r, Vec3d v) Kepler(Vec3d r0v, Vec3d v0v, double dt, double mu,
        double tol = 1e-10, int maxIter = 60)
    {
        if (dt == 0) return (r0v, v0v);
        double r0 = r0v.Length, v02 = v0v.LengthSquared;
        double vr0 = r0v.Dot(v0v) / r0;
        double alpha = 2.0 / r0 - v02 / mu;
        double sqrtMu = Math.Sqrt(mu);

        // alpha is 1/a, positive only for an ellipse; an unbound or near-parabolic state starts
        // from the plain √mu·dt/r0 guess instead.
        double chi = alpha > 1e-12 ? sqrtMu * alpha * dt : (sqrtMu * dt / r0);
        for (int i = 0; i < maxIter; i++)
        {
            double chi2 = chi * chi, z = alpha * chi2;
            double C = StumpffC(z), S = StumpffS(z);
            // Newton's method on the universal Kepler equation, whose root makes the time of
            // flight equal dt.
            double F = r0 * vr0 / sqrtMu * chi2 * C + (1 - alpha * r0) * chi2 * chi * S + r0 * chi - sqrtMu * dt;
            double Fp = r0 * vr0 / sqrtMu * chi * (1 - z * S) + (1 - alpha * r0) * chi2 * C + r0;
            double ratio = F / Fp;
            chi -= ratio;
            // The step is tested against chi's size, or against 1 when chi is small; if maxIter
            // runs out, the last chi is used unchanged.
            if (Math.Abs(ratio) < tol * Math.Max(1, Math.Abs(chi))) break;
        }
        {
            // Lagrange f and g
            double chi2 = chi * chi, z = alpha * chi2;
            double C = StumpffC(z), S = StumpffS(z);
            double f = 1 - chi2 / r0 * C;
            double g = dt - chi2 * chi * S / sqrtMu;
            Vec3d r = f * r0v + g * v0v;
            double rm = r.Length;
            // The rates of f and g give the velocity, using the propagated radius rm.
            double fd = sqrtMu / (rm * r0) * (z * chi * S - chi);
            double gd = 1 - chi2 / rm * C;
            return (r, fd * r0v + gd * v0v);
        }
    }

    public static OrbitElements3D Elements(Vec3d r, Vec3d v, double mu)
    {
        double rm = r.Length, v2 = v.LengthSquared;
        double energy = 0.5 * v2 - mu / rm;
        var h = r.Cross(v);
        // The eccentricity vector points at periapsis, and its length is the eccentricity.
        var e = ((v2 - mu / rm) * r - r.Dot(v) * v) / mu;
        double ecc = e.Length;
        double hm = h.Length;
        double p = hm * hm / mu;

        var el = new OrbitElements3D
        {
            Energy = energy,
            H = h,
            EVec = e,
            E = ecc,
            Periapsis = p / (1 + ecc),
            Inclination = hm > 0 ? Math.Acos(Math.Clamp(h.Y / hm, -1, 1)) : 0,
        };
        // node line = y_hat × h
        var nodeV = Vec3d.UnitY.Cross(h);
        // An equatorial orbit, or a zero angular momentum, has no node line, so the node is
        // reported as 0; the angle uses the same east-positive longitude sign as MoonFrame.LatLon.
        el.AscendingNode = nodeV.LengthSquared > 1e-18 * h.LengthSquared
            ? Math.Atan2(-nodeV.Z, nodeV.X) : 0;

        if (ecc < 1)
        {
            el.Apoapsis = p / (1 - ecc);
            el.A = -mu / (2 * energy);
            el.Period = 2 * Math.PI * Math.Sqrt(el.A * el.A * el.A / mu);
        }
        else
        {
            el.Apoapsis = double.PositiveInfinity;
            // An energy of exactly zero is a parabola, whose semi-major axis is infinite.
            el.A = energy != 0 ? -mu / (2 * energy) : double.PositiveInfinity;
            el.Period = double.PositiveInfinity;
        }
        return el;
    }

    // time to fly from the current point to a true anomaly `angle` further along (positive direction of motion)
    public static double TimeToSweep(Vec3d r, Vec3d v, double mu, double angle)
    {
        var el = Elements(r, v, mu);
        if (el.E >= 1 || el.Energy >= 0) return double.PositiveInfinity;
        double n = Math.Sqrt(mu / (el.A * el.A * el.A));
        double nu1 = TrueAnomaly(r, el);
        double m1 = MeanAnomaly(nu1, el.E);
        double m2 = MeanAnomaly(nu1 + angle, el.E);
        // Whole turns are counted separately, since the mean-anomaly difference is taken mod 2π;
        // for angle = 5π on a circle, wraps = 2 and the remainder is π, so the result is 5π/n.
        double wraps = Math.Floor(angle / (2 * Math.PI));
        return (Core.M.Mod(m2 - m1, 2 * Math.PI) + wraps * 2 * Math.PI) / n;
    }

    public static double TrueAnomaly(Vec3d r, OrbitElements3D el)
    {
        // A circle has no periapsis to measure from, so the angle starts at the ascending node, or
        // at X projected into the plane when the orbit is equatorial.
        if (el.E < 1e-9)
        {
            // circular: the angle from the ascending node direction in the orbital plane
            var n = el.Normal;
            var nodeDir = Vec3d.UnitY.Cross(el.H);
            if (nodeDir.LengthSquared < 1e-18) nodeDir = Vec3d.UnitX - n * n.X;
            nodeDir = nodeDir.Normalized();
            var pn = r.Normalized();
            return Core.M.Mod(Math.Atan2(n.Cross(nodeDir).Dot(pn), nodeDir.Dot(pn)), 2 * Math.PI);
        }
        var ehat = el.EVec / el.E;
        var qhat = el.Normal.Cross(ehat);
        return Core.M.Mod(Math.Atan2(qhat.Dot(r), ehat.Dot(r)), 2 * Math.PI);
    }

    static double MeanAnomaly(double nu, double e)
    {
        // The half-angle form gives the eccentric anomaly in the right quadrant, and Kepler's
        // equation then turns it into the mean anomaly.
        double E = 2 * Math.Atan2(Math.Sqrt(1 - e) * Math.Sin(nu / 2), Math.Sqrt(1 + e) * Math.Cos(nu / 2));
        return Core.M.Mod(E - e * Math.Sin(E), 2 * Math.PI);
    }
}
