using System;
using LunarLander.Core;

namespace LunarLander.Core3D;

/// <summary>The 3D guidance laws: the attitude slew, the powered descent onto the landing aim, the throttle that
/// realises an acceleration, and the full-thrust braking stop with its range error against the site.</summary>
public static class Guidance3D
{
    /// <summary>Body rotation command in [-1, 1] per axis that turns the thrust axis (Up) onto dir, and Forward toward
    /// facing when given; each slew goes at a speed the RCS can stop within its error, capped at ApMaxRateDeg, and the
    /// turn about the thrust axis does not slow the tilt, which the thrust needs first</summary>
    public static Vec3d AttitudeCmd(Craft3D c, Vec3d dir, Vec3d? facing)
    {
        double alpha = c.Params.RcsAccel;
        Vec3d want = SlewRate(TiltError(c, dir), alpha);
        if (facing is Vec3d f)
        {
            // The facing in the body frame, flat on the plane across the thrust axis; Forward is body -Z.
            Vec3d fb = c.Att.Conjugate.Rotate(f);
            if (fb.X * fb.X + fb.Z * fb.Z > 1e-6 * fb.LengthSquared)
                want += SlewRate(Vec3d.UnitY * Math.Atan2(-fb.X, -fb.Z), alpha);
        }
        // The gain saturates on a rate error of 8% of alpha, as in 2D.
        Vec3d cmd = (want - c.Rate) / (alpha * 0.08);
        return new Vec3d(M.Clamp(cmd.X, -1, 1), M.Clamp(cmd.Y, -1, 1), M.Clamp(cmd.Z, -1, 1));
    }

    /// <summary>The body-frame rotation vector that turns Up onto dir the short way</summary>
    private static Vec3d TiltError(Craft3D c, Vec3d dir)
    {
        Vec3d d = dir.Normalized();
        Vec3d up = c.Up;
        Vec3d axis = up.Cross(d);
        double sin = axis.Length, cos = up.Dot(d);
        if (sin < 1e-9)
            return cos > 0 ? Vec3d.Zero : Vec3d.UnitX * Math.PI;   // upside down: tip over about body X
        return c.Att.Conjugate.Rotate(axis / sin) * Math.Atan2(sin, cos);
    }

    /// <summary>The rate to close a rotation error: stop within it at 60% of alpha, at most ApMaxRateDeg and 4*e rad/s
    /// near the target</summary>
    private static Vec3d SlewRate(Vec3d err, double alpha)
    {
        double e = err.Length;
        if (e < 1e-12)
            return Vec3d.Zero;
        double speed = Math.Min(Math.Min(C.ApMaxRateDeg * C.Deg, Math.Sqrt(1.2 * alpha * e)), 4 * e);
        return err * (speed / e);
    }

    /// <summary>Hysteretic handoff from the approach to terminal descent once the ship is over the landing aim</summary>
    public static string LandingPhase(Sim3D sim, string phase, bool holdPosition)
    {
        if (holdPosition)
            return "terminal";
        double d = sim.DistanceToAim();
        // Terminal is entered within 15 m of the aim and left only beyond 60 m.
        if (phase != "terminal" && d < C.TerminalRadius)
            return "terminal";
        if (phase == "terminal" && d > 60)
            return "approach";
        return phase == "approach" || phase == "terminal" ? phase : "approach";
    }

    /// <summary>Accel to fly a soft landing: approach = settle toward a hover near 120 m above the terrain (no faster
    /// than the thrust can stop) while closing on the aim (at most 20 m/s across), terminal = altitude-scaled sink with
    /// corrections toward the aim (none when holdPosition); the horizontal part is limited by a tilt of 8 deg below
    /// 30 m and 30 deg above</summary>
    public static (Vec3d Accel, double MaxTilt) LandingAccel(Sim3D sim, string phase, bool holdPosition)
    {
        Craft3D c = sim.Craft;
        Vec3d up = sim.LocalUp;
        double radial = sim.VerticalSpeed;
        Vec3d across = sim.HorizontalVelocity;
        Vec3d inertialAcross = c.Vel - up * c.Vel.Dot(up);
        double altitude = sim.AltitudeTerrain();
        double gLocal = sim.Mu / (c.R * c.R) - inertialAcross.LengthSquared / c.R;
        // The way to the aim, flat on the local horizon.
        Vec3d aim = sim.AimInertialAt(sim.Time);
        Vec3d toAim = aim - up * aim.Dot(up);
        Vec3d toAimDir = toAim.Length > 1e-12 ? toAim.Normalized() : Vec3d.Zero;
        double dist = sim.DistanceToAim();
        double cap, hSpeed;
        if (phase == "approach")
        {
            // No faster down than 60% of the spare thrust can stop by the 120 m hover.
            double spare = 0.6 * Math.Max(c.Params.MaxThrust / c.Mass - gLocal, 0.1);
            double stoppable = -Math.Sqrt(2 * spare * Math.Max(altitude - C.ApproachAlt, 0));
            cap = Math.Max(Math.Max(-25, stoppable), Math.Min(5, 0.2 * (C.ApproachAlt - altitude)));
            hSpeed = Math.Min(C.ApproachMaxSpeed, 0.05 * dist);
        }
        else
        {
            cap = -Math.Max(0.8, Math.Min(6, 0.08 * altitude));
            hSpeed = holdPosition ? 0 : 0.05 * dist;
        }
        double pCmd = gLocal + (cap - radial);
        Vec3d tCmd = (toAimDir * hSpeed - across) * 0.5;
        double maxTilt = M.Radians(altitude < C.TerminalTiltAlt ? C.TerminalMaxTiltDeg : C.ApproachMaxTiltDeg);
        // Floor on the vertical thrust so the tilt limit still allows some horizontal thrust; kept in the
        // result, so a falling ship with the engine off still points within the tilt limit.
        double pMin = Math.Max(pCmd, 0.1);
        double tMax = pMin * Math.Tan(maxTilt);
        if (tCmd.Length > tMax)
            tCmd *= tMax / tCmd.Length;
        return (up * pMin + tCmd, maxTilt);
    }

    /// <summary>(thrust direction or null to mean hold, throttle in [0,1]) to realise accel; tiny commands give zero
    /// throttle, others are kept between 0.1 and 1</summary>
    public static (Vec3d? Dir, double Throttle) ThrustCommand(Vec3d accel, double mass, double maxThrust)
    {
        double mag = accel.Length;
        Vec3d? dir = mag > 1e-9 ? accel / mag : null;
        double thr = mag * mass / maxThrust;
        thr = thr < 0.05 ? 0 : Math.Min(1, Math.Max(0.1, thr));
        return (dir, thr);
    }

    /// <summary>The height (m above the mean radius) the braking profile flies down to: the site's ground, or the ground
    /// under the ship and 30 s ahead of it when that stands higher</summary>
    public static double BrakeAltitude(Sim3D sim, Vec3d pos, Vec3d vel, double t)
    {
        double angle = sim.SpinAngleAt(t);
        // Coarse samples: the profile cares about hills, not stones.
        double under = sim.Heights.Height(MoonSpin.ToFixed(pos, angle), 200);
        double ahead = sim.Heights.Height(MoonSpin.ToFixed(pos + vel * 30, angle), 200);
        return Math.Max(sim.SiteHeight, Math.Max(under, ahead));
    }

    /// <summary>Full-thrust acceleration that holds a sink-rate profile on the local vertical and spends the rest against
    /// the ground-relative horizontal velocity, with double weight on the part that does not head for the site</summary>
    public static Vec3d BrakingAccel(Vec3d pos, Vec3d vel, Vec3d surfaceVel, double mass, double thrust, double mu,
        double refAlt, Vec3d siteDirInertial)
    {
        double r = pos.Length;
        Vec3d up = pos / r;
        Vec3d rel = vel - surfaceVel;
        double radial = rel.Dot(up);
        Vec3d across = rel - up * radial;
        Vec3d inertialAcross = vel - up * vel.Dot(up);
        double height = r - MoonFrame.Radius - refAlt;
        double tmax = thrust / mass;
        double gGrav = mu / (r * r) - inertialAcross.LengthSquared / r;
        // Sink rate: 0 below 400 m, 1 m/s more per 60 m, at most 40 m/s.
        double hCmd = -Math.Min(40, Math.Max(0, (height - C.BrakeAltFloor) / 60));
        // Vertical thrust kept in [-0.2, 0.9] of the maximum, so at least 44% always brakes.
        double pCmd = Math.Max(-0.2 * tmax, Math.Min(0.9 * tmax, gGrav + 0.3 * (hCmd - radial)));
        double t = Math.Sqrt(Math.Max(tmax * tmax - pCmd * pCmd, 0));
        Vec3d toSite = siteDirInertial - up * siteDirInertial.Dot(up);
        Vec3d offTrack = toSite.Length > 1e-12 ? across - toSite.Normalized() * across.Dot(toSite.Normalized()) : Vec3d.Zero;
        Vec3d against = across + offTrack;
        return up * pCmd - (against.Length > 1e-9 ? against.Normalized() * t : Vec3d.Zero);
    }

    /// <summary>Forward-integrate a braking stop at the given throttle; returns (code, position, velocity,
    /// time from now, fuel left) with code in ok/fuel/crash/timeout</summary>
    private static (string Code, Vec3d Pos, Vec3d Vel, double T, double Fuel) SimulateBraking(Sim3D sim, double throttle,
        double dt = C.BrakeSimDt, double maxTime = 1500)
    {
        Craft3D c = sim.Craft;
        CraftParams p = c.Params;
        Vec3d pos = c.Pos, vel = c.Vel;
        double fuel = c.Fuel, t = 0;
        double thrust = p.MaxThrust * throttle;
        double consumption = thrust / p.ExhaustVelocity;
        while (t < maxTime)
        {
            if (fuel <= 0)
                return ("fuel", pos, vel, t, 0);
            double m = p.DryMass + fuel - 0.5 * consumption * dt;
            double refAlt = BrakeAltitude(sim, pos, vel, sim.Time + t);
            Vec3d a = BrakingAccel(pos, vel, sim.SurfaceVelocity(pos), m, thrust, sim.Mu, refAlt,
                sim.SiteInertialAt(sim.Time + t));
            // kick-drift-kick, gravity re-evaluated at the drifted position
            vel += (Orbit3D.Gravity(pos, sim.Mu) + a) * (0.5 * dt);
            pos += vel * dt;
            vel += (Orbit3D.Gravity(pos, sim.Mu) + a) * (0.5 * dt);
            fuel -= consumption * dt;
            t += dt;
            if (pos.Length < MoonFrame.Radius + refAlt)
                return ("crash", pos, vel, t, fuel);
            Vec3d up = pos.Normalized();
            Vec3d rel = vel - sim.SurfaceVelocity(pos);
            if ((rel - up * rel.Dot(up)).Length < C.BrakeEndSpeed)
                return ("ok", pos, vel, t, fuel);   // under 25 m/s across: stopped
        }
        return ("timeout", pos, vel, t, fuel);
    }

    /// <summary>The braking stop at this throttle against the site: (code, err, fuelLeft), err in metres along the
    /// track, positive = the stop falls short of the site</summary>
    public static (string Code, double Err, double FuelLeft) BrakingRangeError(Sim3D sim, double throttle)
    {
        var (code, pos, vel, t, fuelLeft) = SimulateBraking(sim, throttle);
        Vec3d u = pos.Normalized();
        Vec3d site = sim.SiteInertialAt(sim.Time + t);
        Vec3d rel = vel - sim.SurfaceVelocity(pos);
        Vec3d track = rel - u * rel.Dot(u);
        Vec3d toSite = site - u * site.Dot(u);
        double arc = Math.Atan2(u.Cross(site).Length, u.Dot(site)) * MoonFrame.Radius;
        if (track.Length < 1e-9 || toSite.Length < 1e-12)
            return (code, arc, fuelLeft);
        return (code, arc * track.Normalized().Dot(toSite.Normalized()), fuelLeft);
    }
}
