namespace LunarLander.Core3D;

/// <summary>Fly past a ground target: a named point on the Moon and an
/// approach height above it.</summary>
public sealed class FlybyTarget
{
    /// <summary>Display name, shown in the HUD and used as the feature's map key.</summary>
    public string Name;

    /// <summary>Unit vector from the Moon's centre to the point, in the Moon-fixed frame.</summary>
    public Vec3d Dir;
    public double Ground;
    public double Altitude;

    public FlybyTarget(string name, Vec3d dir, double ground, double altitude)
    {
        Name = name;
        Dir = dir.Normalized();
        Ground = ground;
        Altitude = altitude;
    }

    /// <summary>The nominal radius of the pass centre: the body, the ground and the approach.</summary>
    public double PassRadius => MoonFrame.Radius + Ground + Altitude;

    /// <summary>The point's direction, in the inertial frame, as a function of time.</summary>
    public System.Func<double, Vec3d> InertialAt(Sim3D sim) => t => MoonSpin.ToInertial(Dir, sim.SpinAngleAt(t));
}

/// <summary>The closest approach: a time, the crossrange miss, and the height above the nominal pass centre.</summary>
public readonly record struct FlybyPass(double Time, double Crossrange, double Altitude, bool Valid);

/// <summary>
/// Aiming a flyby: measuring the pass over a target, and planning the plane change and
/// the height that bring it to centre.
/// </summary>
public static class Flyby3D
{
    /// <summary>The pass is on track once its crossrange miss is within this.</summary>
    public const double AlignAbove = 500;

    /// <summary>The pass is at the wanted height once within this: a relative tolerance, so a low pass (whose relative precision is worse) is not chased hopelessly, with a 1 km floor.</summary>
    public static double AltitudeTolerance(FlybyTarget tg) => System.Math.Max(1000.0, 0.08 * tg.Altitude);

    /// <summary>The passes at a target: the crossrange miss and the height above the target's nominal radius at its point of closest approach.</summary>
    private static FlybyPass Describe(Sim3D sim, FlybyTarget tg, SitePass p, Vec3d r)
    {
        // Subtracting the pass radius and adding the approach height back gives the height above
        // body plus ground, so a pass exactly at the pass radius reads as the wanted altitude.
        double h = r.Length - tg.PassRadius + tg.Altitude;
        // A pass counts only when the closest angle to the target is under 0.35 rad; otherwise the
        // track is too far off for the crossrange to mean much.
        return new FlybyPass(p.Time, p.Crossrange, h, p.Angle < 0.35);
    }

    /// <summary>The next pass over a target after <paramref name="after"/> seconds, with its crossrange miss and how high it is.</summary>
    public static FlybyPass NextPass(Sim3D sim, FlybyTarget tg, double after = 0)
    {
        SitePass p = Maneuver3D.NextPass(sim, after, tg.InertialAt(sim));
        Vec3d r = Maneuver3D.StateAt(sim, p.Time).Item1;
        return Describe(sim, tg, p, r);
    }

    /// <summary>The pass over a target on a ballistic leg: time of closest approach after <paramref name="t0"/>, window scanned over <paramref name="tFrom"/>..<paramref name="tTo"/>.</summary>
    public static FlybyPass PassFrom(Sim3D sim, FlybyTarget tg, Vec3d r, Vec3d v, double t0, double tFrom, double tTo)
    {
        SitePass p = Maneuver3D.ClosestPass(sim, r, v, t0, tFrom, tTo, tg.InertialAt(sim));
        Vec3d rc = Orbit3D.Kepler(r, v, p.Time - t0, sim.Mu).Item1;
        return Describe(sim, tg, p, rc);
    }

    /// <summary>The burn that turns the orbit's plane so the next pass crosses the track: what the plane-align program does.</summary>
    public static ManeuverNode3D AlignNode(Sim3D sim, FlybyTarget tg) => Maneuver3D.PlaneAlign(sim, tg.InertialAt(sim));

    /// <summary>The burn that makes the next pass come in at its closest <em>nearest</em> the target's nominal radius: a move of the orbit's apsis to the target's distance.</summary>
    public static ManeuverNode3D AltitudeNode(Sim3D sim, FlybyTarget tg)
    {
        Craft3D c = sim.Craft;
        OrbitElements3D el = Orbit3D.Elements(c.Pos, c.Vel, sim.Mu);
        // An unbound orbit has no period, so no apsis burn can be planned and the caller gets
        // null.
        if (!double.IsFinite(el.Period)) return null;
        // The closest pass of a target fixed on the Moon, not in inertial space; when the spin
        // carries it off the pass's plane the nearest point is off the track too, so it is
        // relocated once the burn settles, then this runs again.
        double tPass = NextPass(sim, tg, 0.5 * el.Period + 60).Time;
        ManeuverNode3D node = null;
        for (int it = 0; it < 6; it++)
        {
            var (rP, vP) = Maneuver3D.StateAt(sim, tPass);
            // The burn goes one half-turn (π of sweep) back from the pass, so the pass lands on
            // the opposite apsis, which the burn sets to the pass radius.
            double tBurn = tPass - Orbit3D.TimeToSweep(rP, -vP, sim.Mu, System.Math.PI);
            node = Maneuver3D.ApsisNodeAt(sim, tBurn, tg.PassRadius);
            var (r2, v2) = Maneuver3D.PostBurnState(sim, node);
            // The new pass is looked for within a quarter period either side of the old one, so a
            // neighbouring lap is never taken instead.
            var p = PassFrom(sim, tg, r2, v2, tBurn, tPass - 0.25 * el.Period, tPass + 0.25 * el.Period);
            // Stops once the pass time moves less than half a second; after six rounds the last
            // node is used as it stands.
            if (System.Math.Abs(p.Time - tPass) < 0.5) break;
            tPass = p.Time;
        }
        return node;
    }

    /// <summary>The heights a fly-by can be asked for, in metres above the target.</summary>
    public static readonly double[] Altitudes = { 5000, 10000, 20000, 50000, 100000 };
}
