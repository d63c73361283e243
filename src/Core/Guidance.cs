using System;

namespace LunarLander.Core;

public static class Guidance
{
    /// <summary>Orthonormal pair (radial outward, local horizontal prograde) at world position (x, y)</summary>
    public static ((double X, double Y) Rad, (double X, double Y) Pro) LocalFrame(double x, double y)
    {
        double r = M.Hypot(x, y);
        double rx = x / r, ry = y / r;
        // The prograde direction is the radial vector rotated -90 degrees, which is prograde for
        // clockwise motion. A position at the origin divides by zero.
        return ((rx, ry), (ry, -rx));
    }

    /// <summary>Rotation command to slew to thetaD at a decel-limited speed; the 4*err soft cap stops hard overshoot at the stopping distance</summary>
    public static double AttitudeRotateCmd(double theta, double omega, double thetaD, double alphaMax)
    {
        double err = M.Wrap(thetaD - theta);
        double e = Math.Abs(err);
        // Speed limit v = sqrt(2 * a * e * 0.6), which allows stopping within the error at 60
        // percent of the maximum deceleration. It is capped at 15 deg/s and at 4*e rad/s near the
        // target.
        double want = Math.CopySign(Math.Min(Math.Min(M.Radians(C.ApMaxRateDeg), Math.Sqrt(1.2 * alphaMax * e)), 4 * e), err);
        // Proportional gain that saturates on a speed error of 8% of alphaMax.
        return M.Clamp((want - omega) / (alphaMax * 0.08), -1, 1);
    }

    /// <summary>(attitude or null to mean hold, throttle in [0,1]) to realize acceleration (ax, ay); tiny commands give zero throttle, others are kept between 0.1 and 1</summary>
    public static (double? Theta, double Throttle) ThrustCommand(double ax, double ay, double mass, double maxThrust)
    {
        double mag = M.Hypot(ax, ay);
        double? theta = mag > 1e-9 ? Math.Atan2(ay, ax) : null;
        double thr = mag * mass / maxThrust;
        // Commands under 5% of thrust switch the engine off; anything else is raised to at least
        // 10%.
        thr = thr < 0.05 ? 0 : Math.Min(1, Math.Max(0.1, thr));
        return (theta, thr);
    }

    /// <summary>Full-thrust acceleration that holds a descent-rate profile on the local vertical and spends the rest of the thrust against horizontal velocity</summary>
    public static (double Ax, double Ay) BrakingAccel(double x, double y, double vx, double vy, double mass, double maxThrust, double mu, double refRadius)
    {
        var ((rx, ry), (px, py)) = LocalFrame(x, y);
        double r = M.Hypot(x, y);
        double radial = vx * rx + vy * ry;        // outward component of velocity
        double tang = vx * px + vy * py;          // horizontal component of velocity
        double height = r - refRadius;            // meters above the reference surface
        double tmax = maxThrust / mass;           // max thrust acceleration
        // Effective gravity net of centrifugal relief from horizontal speed.
        double gGrav = mu / (r * r) - tang * tang / r;
        // Target sink rate: 0 below 400 m, growing 1 m/s per 60 m, capped at 40 m/s (reached at
        // 2800 m).
        double hCmd = -Math.Min(40, Math.Max(0, (height - C.BrakeAltFloor) / 60));
        // Vertical thrust is bounded to [-0.2, 0.9] of the maximum, so at least about 44% always
        // remains for horizontal braking.
        double pCmd = Math.Max(-0.2 * tmax, Math.Min(0.9 * tmax, gGrav + 0.3 * (hCmd - radial)));
        double t = Math.Sqrt(Math.Max(tmax * tmax - pCmd * pCmd, 0));
        if (tang > 0)
            t = -t;  // moving prograde: thrust retrograde
        return (pCmd * rx + t * px, pCmd * ry + t * py);
    }

    /// <summary>Forward-integrate a full-thrust retro-grade stop from (x, y, vx, vy, fuel); returns (code, x, y, time, fuel_left) with code in ok/fuel/crash/timeout</summary>
    public static (string Code, double X, double Y, double T, double Fuel) SimulateBraking(double x, double y, double vx, double vy, double fuel, CraftParams p, double mu, double refRadius, double dt = C.BrakeSimDt, double maxTime = 1500)
    {
        double t = 0;
        double consumption = p.MaxThrust / p.ExhaustVelocity;
        while (t < maxTime)
        {
            if (fuel <= 0)
                return ("fuel", x, y, t, 0);
            // Mass is taken at the step's midpoint burn, dry mass plus fuel less half of this
            // step's consumption.
            double m = p.DryMass + fuel - 0.5 * consumption * dt;
            var (ax, ay) = BrakingAccel(x, y, vx, vy, m, p.MaxThrust, mu, refRadius);
            double r2 = x * x + y * y, gax = -mu / (r2 * Math.Sqrt(r2)) * x, gay = -mu / (r2 * Math.Sqrt(r2)) * y;
            // kick-drift-kick, gravity re-evaluated at the drifted position
            vx += (gax + ax) * 0.5 * dt;
            vy += (gay + ay) * 0.5 * dt;
            x += vx * dt;
            y += vy * dt;
            double r2New = x * x + y * y;
            double gg = -mu / (r2New * Math.Sqrt(r2New));
            vx += (gg * x + ax) * 0.5 * dt;
            vy += (gg * y + ay) * 0.5 * dt;
            fuel -= consumption * dt;
            t += dt;
            double rr = M.Hypot(x, y);
            if (rr < refRadius)
                return ("crash", x, y, t, fuel);
            // Horizontal speed computed from the angular momentum over r; the sign is dropped.
            if (Math.Abs((vx * y - vy * x) / rr) < C.BrakeEndSpeed)
                return ("ok", x, y, t, fuel);   // horizontal speed below 25 m/s: stopped
        }
        return ("timeout", x, y, t, fuel);
    }

    /// <summary>Current braking error against the target (stop simulated down to TargetHeight above the datum): (code, errArc, fuelLeft), errArc positive = stop short of the target in meters</summary>
    public static (string Code, double Err, double FuelLeft) BrakingRangeError(Simulation sim)
    {
        var c = sim.Craft;
        var t = sim.Terrain;
        double r0 = t.Radius + t.TargetHeight;
        var (code, bx, by, _, fLeft) = SimulateBraking(c.X, c.Y, c.Vx, c.Vy, c.Fuel, c.Params, sim.Mu, r0);
        double errArc = t.ArcDistanceToTarget(Math.Atan2(by, bx));
        // The sign is flipped for negative angular momentum so that positive error means short, in
        // both directions of travel.
        if (c.Vx * c.Y - c.Vy * c.X < 0)
            errArc = -errArc;
        return (code, errArc, fLeft);
    }

    /// <summary>Hysteretic handoff from the approach phase to terminal descent once the ship is over the zone</summary>
    public static string LandingPhase(Simulation sim, string phase, bool holdPosition = false)
    {
        if (holdPosition)
            return "terminal";
        double arc = Math.Abs(sim.Terrain.ArcDistanceToTarget(sim.Craft.PolarAngle));
        // Hysteresis: terminal is entered within 15 m of arc and left only beyond 60 m, so the
        // phase does not chatter near the boundary.
        if (phase != "terminal" && arc < C.TerminalRadius)
            return "terminal";
        if (phase == "terminal" && arc > 60)
            return "approach";
        // Any unknown phase string falls back to approach.
        return phase == "approach" || phase == "terminal" ? phase : "approach";
    }

    /// <summary>Accel to fly a soft-landing descent: approach = settle toward a hover near 120 m above the terrain while closing on the target (horizontal command capped at 20 m/s), terminal = altitude-scaled sink with horizontal corrections toward the target (none when holdPosition); the horizontal part is limited by a tilt of 8 deg below 30 m and 30 deg above</summary>
    public static (double Ax, double Ay, double MaxTilt) LandingAccel(Simulation sim, string phase = "approach", bool holdPosition = false)
    {
        var c = sim.Craft;
        var t = sim.Terrain;
        var ((rx, ry), (px, py)) = LocalFrame(c.X, c.Y);
        double r = c.R;
        double radial = c.Vx * rx + c.Vy * ry;
        double tang = c.Vx * px + c.Vy * py;
        double altitude = sim.AltitudeTerrain();
        double arc = t.ArcDistanceToTarget(c.PolarAngle);
        double gLocal = sim.Mu / (r * r) - tang * tang / r;
        double cap;
        double hCmd;
        if (phase == "approach")
        {
            cap = Math.Max(-25, Math.Min(5, 0.2 * (C.ApproachAlt - altitude)));  // approach: settle toward 120 m above the terrain
            hCmd = Math.Max(-C.ApproachMaxSpeed, Math.Min(C.ApproachMaxSpeed, 0.05 * arc));
        }
        else
        {
            cap = -Math.Max(C.TouchdownSpeed, Math.Min(6, 0.08 * altitude));  // terminal: sink rate scaled by altitude
            hCmd = holdPosition ? 0 : 0.05 * arc;
        }
        double pCmd = gLocal + 1.0 * (cap - radial);
        double tCmd = 0.5 * (hCmd - tang);
        double maxTilt = M.Radians(altitude < C.TerminalTiltAlt ? C.TerminalMaxTiltDeg : C.ApproachMaxTiltDeg);
        // Floor on the vertical thrust so the tilt limit still allows some horizontal thrust when
        // pCmd is zero or negative.
        double pMin = Math.Max(pCmd, 0.1);
        if (Math.Abs(tCmd) > pMin * Math.Tan(maxTilt))
            tCmd = Math.CopySign(pMin * Math.Tan(maxTilt), tCmd);
        if (pCmd < 0)
            pCmd = 0;
        return (pCmd * rx + tCmd * px, pCmd * ry + tCmd * py, maxTilt);
    }
}
