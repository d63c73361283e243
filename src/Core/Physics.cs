using System;

namespace LunarLander.Core;

/// <summary>
/// Point-mass gravity physics: gravity acceleration, leapfrog coasting, Kepler conic
/// propagation, orbital elements, and true-anomaly timing queries — all relative to one
/// point mass (Moon by default). Pure functions, no Godot dependency.
/// </summary>
/// <remarks>
/// All functions are stateless.
/// Units: metres, seconds, kilograms, radians.
/// </remarks>
public static class Physics
{
    /// <summary>Gravity acceleration a = −μr/|r|³ at position (x, y).</summary>
    public static (double Ax, double Ay) GravityAccel(double x, double y, double mu)
    {
        // Caller must keep (x, y) away from the origin: r = 0 divides by zero and returns NaN or
        // infinite components.
        double r2 = x * x + y * y;
        double r = Math.Sqrt(r2);
        double k = -mu / (r2 * r);
        return (k * x, k * y);
    }

    /// <summary>Local circular orbital speed √(μ/r).</summary>
    public static double CircularSpeed(double r, double mu) => Math.Sqrt(mu / r);

    /// <summary>Vis-viva specific orbital energy ε = v²/2 − μ/r. Conserved by Kepler flow.</summary>
    public static double SpecificEnergy(double x, double y, double vx, double vy, double mu)
        => 0.5 * (vx * vx + vy * vy) - mu / M.Hypot(x, y);

    /// <summary>
    /// Leapfrog (kick-drift-kick) coast of n steps of size dt under point-mass gravity
    /// parameter μ: a half-step kick, a full drift and another half-step kick per step,
    /// with one new gravity evaluation per step.
    /// </summary>
    public static State LeapfrogCoast(State s, double dt, int n, double mu)
    {
        double x = s.X, y = s.Y, vx = s.Vx, vy = s.Vy;
        double half = 0.5 * dt;
        // Gravity is evaluated once before the loop; each pass reuses the acceleration from the
        // previous drift, so a step costs one evaluation, not two.
        double r2 = x * x + y * y, r = Math.Sqrt(r2), k = -mu / (r2 * r);
        double ax = k * x, ay = k * y;
        for (int i = 0; i < n; i++)
        {
            // The opening half kick uses the acceleration at the start of the step; the closing
            // half kick uses the acceleration at the drifted position.
            vx += ax * half; vy += ay * half;
            x += vx * dt; y += vy * dt;
            r2 = x * x + y * y; r = Math.Sqrt(r2); k = -mu / (r2 * r);
            ax = k * x; ay = k * y;
            vx += ax * half; vy += ay * half;
        }
        return new State(x, y, vx, vy);
    }

    // --- Stumpff functions for Kepler propagation ----------------------------------

    private static double StumpffC(double z)
    {
        // Near z = 0 the closed forms lose precision to cancellation (1 − cos of a tiny angle), so
        // a ±1e-6 band switches to the Taylor series.
        if (z > 1e-6)
        {
            double sz = Math.Sqrt(z);
            return (1 - Math.Cos(sz)) / z;
        }
        if (z < -1e-6)
        {
            double sz = Math.Sqrt(-z);
            return (Math.Cosh(sz) - 1) / (-z);
        }
        // Series for C(z) = 1/2 − z/24 + z²/720; at z = 0 this gives 0.5 exactly.
        return 0.5 - z / 24 + z * z / 720;
    }

    private static double StumpffS(double z)
    {
        if (z > 1e-6)
        {
            double sz = Math.Sqrt(z);
            return (sz - Math.Sin(sz)) / (sz * sz * sz);
        }
        if (z < -1e-6)
        {
            double sz = Math.Sqrt(-z);
            return (Math.Sinh(sz) - sz) / (sz * sz * sz);
        }
        // Series for S(z) = 1/6 − z/120 + z²/5040; at z = 0 this gives 1/6 exactly.
        return 1.0 / 6 - z / 120 + z * z / 5040;
    }

    // --- Kepler conic propagation --------------------------------------------------

    /// <summary>
    /// Exact two-body propagation over duration dt (s). Universal-variable Kepler with
    /// Newton iteration on the universal anomaly and Stumpff-function f/g coefficients —
    /// conics of all kinds, including escape hyperbolae.
    /// </summary>
    public static State KeplerPropagate(State s, double dt, double mu, double tol = 1e-10, int maxIter = 60)
    {
        // Zero duration returns the input unchanged and skips the Newton solve.
        if (dt == 0) return s;
        double x = s.X, y = s.Y, vx = s.Vx, vy = s.Vy;
        double r = M.Hypot(x, y);
        double v2 = vx * vx + vy * vy;
        double sqrtMu = Math.Sqrt(mu);
        double vr = (x * vx + y * vy) / r; // radial velocity
        double alpha = 2 / r - v2 / mu;    // = −2ε/μ  (>0 ellipse, <0 hyperbola)
        // Bound orbits start from ψ ≈ √μ·α·dt (mean-motion scaling); near-parabolic and hyperbolic
        // orbits start from ψ ≈ √μ·dt/r.
        double psi = alpha > 1e-12 ? sqrtMu * alpha * dt : sqrtMu * dt / r; // initial guess
        double z, C, S;
        for (int iter = 0; iter < maxIter; iter++)
        {
            double psi2 = psi * psi;
            z = alpha * psi2;
            C = StumpffC(z);
            S = StumpffS(z);
            // This residual is the universal Kepler equation; its root ψ makes the flight time
            // equal dt.
            double fx = r * vr / sqrtMu * psi2 * C + (1 - alpha * r) * psi2 * psi * S + r * psi - sqrtMu * dt;
            double dfdx = r * vr / sqrtMu * psi * (1 - z * S) + (1 - alpha * r) * psi2 * C + r;
            double ratio = fx / dfdx;
            psi -= ratio;
            // The step tolerance is relative to |ψ| once |ψ| exceeds 1. If maxIter runs out the
            // last ψ is used without any error.
            if (Math.Abs(ratio) < tol * Math.Max(1, Math.Abs(psi))) break;
        }
        double psi2f = psi * psi;
        double zf = alpha * psi2f;
        double Cf = StumpffC(zf), Sf = StumpffS(zf);
        double f = 1 - psi2f / r * Cf;
        double g = dt - psi2f * psi * Sf / sqrtMu;
        double xn = f * x + g * vx, yn = f * y + g * vy;
        double rn = M.Hypot(xn, yn);
        // fd and gd use the new radius rn, so the position must be computed before the velocity.
        double fd = sqrtMu / (rn * r) * (zf * psi * Sf - psi);
        double gd = 1 - psi2f / rn * Cf;
        return new State(xn, yn, fd * x + gd * vx, fd * y + gd * vy);
    }

    /// <summary>Component overload of <see cref="KeplerPropagate(State, double, double, double, int)"/>.</summary>
    public static State KeplerPropagate(double x, double y, double vx, double vy, double dt, double mu)
    {
        return KeplerPropagate(new State(x, y, vx, vy), dt, mu);
    }

    // --- Orbital elements ----------------------------------------------------------

    /// <summary>
    /// Osculating conic elements of the two-body state relative to (x, y) with gravitational
    /// parameter μ.
    /// </summary>
    public static OrbitElements Elements(double x, double y, double vx, double vy, double mu)
    {
        double r = M.Hypot(x, y);
        double v2 = vx * vx + vy * vy;
        double energy = 0.5 * v2 - mu / r;
        double h = x * vy - y * vx;
        double rdotv = x * vx + y * vy;
        // Unnormalised eccentricity vector (v² − μ/r)·r − (r·v)·v; dividing its length by μ gives
        // e.
        double exx = (v2 - mu / r) * x - rdotv * vx;
        double exy = (v2 - mu / r) * y - rdotv * vy;
        double e = M.Hypot(exx, exy) / mu;
        double p = h * h / mu;
        var el = new OrbitElements
        {
            Energy = energy,
            H = h,
            E = e,
            Periapsis = p / (1 + e),
            ArgPeriapsis = Math.Atan2(exy, exx),
        };
        // e = 1 falls into the branch below, so a parabola gets an infinite apoapsis and period.
        if (e < 1)
        {
            el.Apoapsis = p / (1 - e);
            double a = -mu / (2 * energy);
            el.A = a;
            el.Period = 2 * Math.PI * Math.Sqrt(a * a * a / mu);
        }
        else
        {
            el.Apoapsis = double.PositiveInfinity;
            // A hyperbola (positive energy) gets a negative semi-major axis; zero energy is
            // guarded to +∞ rather than dividing by zero.
            el.A = energy != 0 ? -mu / (2 * energy) : double.PositiveInfinity; // negative for hyperbola
            el.Period = double.PositiveInfinity;
        }
        return el;
    }

    /// <summary>Orbital elements from a state (vis-viva / h / eccentricity vector chain).</summary>
    public static OrbitElements Elements(State s, double mu) => Elements(s.X, s.Y, s.Vx, s.Vy, mu);

    // --- True-anomaly timing -------------------------------------------------------

    /// <summary>
    /// Kepler mean anomaly from true anomaly for eccentricity e — the shared primitive
    /// behind <see cref="TimeToTrueAnomaly"/>.
    /// </summary>
    private static double MeanAnomaly(double nu, double e)
    {
        double halfNu = 0.5 * nu;
        // Eccentric anomaly via the half-angle form; atan2 keeps the correct quadrant over the
        // whole revolution. Valid only for e < 1.
        double eAnomaly = 2 * Math.Atan2(Math.Sqrt(1 - e) * Math.Sin(halfNu), Math.Sqrt(1 + e) * Math.Cos(halfNu));
        double meanAnomaly = eAnomaly - e * Math.Sin(eAnomaly);
        return M.Mod(meanAnomaly, 2 * Math.PI);
    }

    /// <summary>
    /// Current true anomaly ν ∈ [0, 2π) and the <see cref="OrbitElements"/>, from the
    /// eccentricity vector direction against r (prograde positive). Circular orbits are
    /// treated as ν = 0.
    /// </summary>
    public static (double Nu, OrbitElements Elements) TrueAnomaly(double x, double y, double vx, double vy, double mu)
    {
        var el = Elements(x, y, vx, vy, mu);
        double r = M.Hypot(x, y);
        double nu;
        // Below e = 1e-9 the periapsis direction is undefined, so ν is fixed at 0 and timing falls
        // back to plain angular position.
        if (el.E < 1e-9)
        {
            nu = 0;
        }
        else
        {
            double ex = el.E * Math.Cos(el.ArgPeriapsis);
            double ey = el.E * Math.Sin(el.ArgPeriapsis);
            double cosNu = (ex * x + ey * y) / (el.E * r);
            double sinNu = (ex * y - ey * x) / (el.E * r);
            // For retrograde orbits (h < 0) sinν is negated so ν still grows in the direction of
            // motion.
            nu = M.Mod(Math.Atan2(el.H >= 0 ? sinNu : -sinNu, cosNu), 2 * Math.PI);
        }
        return (nu, el);
    }

    /// <summary>Exact time (s) to advance the true anomaly from its current value to nuTarget (elliptic conics only).</summary>
    public static double TimeToTrueAnomaly(double x, double y, double vx, double vy, double mu, double nuTarget)
    {
        var (nu, el) = TrueAnomaly(x, y, vx, vy, mu);
        // Hyperbolic and parabolic states return +∞ rather than a time.
        if (el.E >= 1 || el.Energy >= 0) return double.PositiveInfinity; // only elliptic conics have finite periapsis/apoapsis timing
        double n = Math.Sqrt(mu / (el.A * el.A * el.A));
        if (el.E < 1e-9) // circular: ν is just the angular position
            return M.Mod(nuTarget - nu, 2 * Math.PI) / n;
        // The wrap makes the wait always forward: a target just behind the craft costs nearly a
        // full period, never a negative time.
        double dM = M.Mod(MeanAnomaly(nuTarget, el.E) - MeanAnomaly(nu, el.E), 2 * Math.PI); // forward-only, [0, 2π)
        return dM / n;
    }

    /// <summary>
    /// Exact time (s) for the body's polar angle to reach phiTarget: converts it to the
    /// equivalent (sign-corrected) true-anomaly target and runs the mean-anomaly solve.
    /// </summary>
    public static double TimeToPolarAngle(double x, double y, double vx, double vy, double mu, double phiTarget)
    {
        var (nu, el) = TrueAnomaly(x, y, vx, vy, mu);
        double phCur = Math.Atan2(y, x);
        // The polar-angle gap is measured in the direction of motion, so on a retrograde orbit a
        // decreasing angle counts as positive progress.
        double angle = M.Mod((el.H >= 0 ? 1 : -1) * (phiTarget - phCur), 2 * Math.PI);
        return TimeToTrueAnomaly(x, y, vx, vy, mu, nu + angle);
    }

    /// <summary>Exact time (s) to reach periapsis (ν = 0).</summary>
    public static double TimeToPeriapsis(double x, double y, double vx, double vy, double mu) => TimeToTrueAnomaly(x, y, vx, vy, mu, 0);

    /// <summary>Exact time (s) to reach apoapsis (ν = π).</summary>
    public static double TimeToApoapsis(double x, double y, double vx, double vy, double mu) => TimeToTrueAnomaly(x, y, vx, vy, mu, Math.PI);
}
