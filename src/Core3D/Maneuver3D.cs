namespace LunarLander.Core3D;

using LunarLander.Core;

/// <summary>burn in the craft's own frame: prograde, orbital normal and outward radial, units m/s and relative to the orbit rather than to any world direction</summary>
public sealed class ManeuverNode3D
{
    public ManeuverNode3D(double time, double prograde = 0, double normal = 0, double radial = 0)
    {
        Time = time; Prograde = prograde; Normal = normal; Radial = radial;
    }
    public double Time, Prograde, Normal, Radial;
    public double Dv => Math.Sqrt(Prograde * Prograde + Normal * Normal + Radial * Radial);
}

/// <summary>when the site next passes under the orbit, how far off the groundtrack that pass is, and the angle to it then</summary>
public readonly record struct SitePass(double Time, double Crossrange, double Angle);

/// <summary>plan a burn, see where it puts the orbit, see when the site comes round, fire it when the clock gets there</summary>
public static class Maneuver3D
{
    /// <summary>a burn described by its named components, empty when there is none to name.
    /// brief shortens the words; a component under a tenth of the total, and never under 0.05 m/s, is left out</summary>
    public static string Direction(ManeuverNode3D node, bool brief = false)
    {
        // eps scales with the burn: a 10 m/s burn ignores components under 1 m/s, a 0.2 m/s burn
        // those under 0.05.
        double total = node.Dv, eps = Math.Max(0.05, 0.1 * total);
        var bits = new List<string>();
        if (Math.Abs(node.Prograde) >= eps) bits.Add(node.Prograde > 0 ? (brief ? "pro" : "prograde") : (brief ? "retro" : "retrograde"));
        if (Math.Abs(node.Normal) >= eps) bits.Add(node.Normal > 0 ? "normal" : "anti-normal");
        if (Math.Abs(node.Radial) >= eps) bits.Add(node.Radial > 0 ? (brief ? "out" : "radial out") : (brief ? "in" : "radial in"));
        return string.Join(" + ", bits);
    }

    public static (Vec3d Pro, Vec3d Normal, Vec3d Radial) BurnFrame(Vec3d r, Vec3d v)
    {
        var pro = v.Normalized();
        var normal = r.Cross(v).Normalized();
        // pro × normal points outward for a prograde orbit, giving the radial axis.
        return (pro, normal, pro.Cross(normal));
    }

    /// <summary>the orbit the craft will be on at absolute time t</summary>
    public static (Vec3d Pos, Vec3d Vel) StateAt(Sim3D sim, double t)
    {
        var c = sim.Craft;
        return Orbit3D.Kepler(c.Pos, c.Vel, t - sim.Time, sim.Mu);
    }

    /// <summary>the velocity change of the node, resolved into the burn frame at the node itself</summary>
    public static Vec3d DvVector(ManeuverNode3D node, Vec3d r, Vec3d v)
    {
        var (pro, normal, radial) = BurnFrame(r, v);
        return pro * node.Prograde + normal * node.Normal + radial * node.Radial;
    }

    /// <summary>the orbit the craft will be on once the node's burn has happened: where it is then and what it is carrying</summary>
    public static (Vec3d Pos, Vec3d Vel) PostBurnState(Sim3D sim, ManeuverNode3D node)
    {
        var (r, v) = StateAt(sim, node.Time);
        return (r, v + DvVector(node, r, v));
    }

    public static double BurnTime(Sim3D sim, double dv, double throttle = 1)
    {
        var c = sim.Craft;
        var p = c.Params;
        if (dv <= 0) return 0;
        double flowRate = throttle * p.MaxThrust / p.ExhaustVelocity;
        double massAfter = c.Mass * Math.Exp(-dv / p.ExhaustVelocity);
        // The mass the rocket equation spends is checked against fuel on board; infinity means it
        // cannot be done.
        if (c.Mass - massAfter > c.Fuel) return double.PositiveInfinity;   // the burn outlasts the fuel
        return (c.Mass - massAfter) / flowRate;
    }

    public static double AngleAlong(Vec3d r, Vec3d v, Vec3d target)
    {
        var normal = r.Cross(v).Normalized();
        var outward = r.Normalized();
        var inPlane = (target - normal * target.Dot(normal)).Normalized();
        // Measured in the direction of motion, 0 to 2π, so TimeToSweep can take it directly.
        return M.Mod(Math.Atan2(outward.Cross(inPlane).Dot(normal), outward.Dot(inPlane)), M.TwoPi);
    }

    // ------------------------------------------------------------------ maneuver planner

    /// <summary>a prograde burn tRel from now that puts the opposite apsis at otherRadius</summary>
    static ManeuverNode3D ApsisNode(Sim3D sim, double tRel, double otherRadius)
    {
        var (pos, vel) = StateAt(sim, sim.Time + tRel);
        double r = pos.Length;
        // Vis-viva for an ellipse with apsides r and otherRadius, giving the speed needed at r.
        double speed = Math.Sqrt(2 * sim.Mu * otherRadius / (r * (r + otherRadius)));
        return new ManeuverNode3D(sim.Time + tRel, speed - vel.Length, 0, 0);
    }

    /// <summary>circularise at the sooner apsis, at apoapsis when periapsis comes too close to the ground.
    /// nothing when the orbit is already round or not closed</summary>
    public static ManeuverNode3D? PlanCircularize(Sim3D sim)
    {
        var c = sim.Craft;
        var el = Orbit3D.Elements(c.Pos, c.Vel, sim.Mu);
        // Hyperbolic orbits have no apoapsis, and near-circular ones need no burn.
        if (el.E >= 1 || el.E < 1e-4) return null;
        double nu = Orbit3D.TrueAnomaly(c.Pos, el);
        double tPe = Orbit3D.TimeToSweep(c.Pos, c.Vel, sim.Mu, M.Mod(-nu, M.TwoPi));
        double tAp = Orbit3D.TimeToSweep(c.Pos, c.Vel, sim.Mu, M.Mod(Math.PI - nu, M.TwoPi));
        // Two kilometres above the highest terrain anywhere, so a circularising burn at periapsis
        // never leaves the orbit touching ground.
        double rSurf = C.MoonRadius + sim.Heights.MaxHeight + 2000;
        double t = el.Periapsis > rSurf && tPe < tAp ? tPe : tAp;
        var (pos, vel) = StateAt(sim, sim.Time + t);
        return new ManeuverNode3D(sim.Time + t, Math.Sqrt(sim.Mu / pos.Length) - vel.Length, 0, 0);
    }

    /// <summary>a deorbit burn that lowers periapsis to peAlt above the site, placed lead metres of ground before it,
    /// iterated until the arrival matches the site's next pass</summary>
    public static ManeuverNode3D? PlanDeorbit(Sim3D sim, double peAlt = C.DeorbitPeriapsisAlt, double lead = C.DeorbitPeriapsisLead)
    {
        var c = sim.Craft;
        var el = Orbit3D.Elements(c.Pos, c.Vel, sim.Mu);
        if (el.E >= 1) return null;
        var normal = el.Normal;
        double rPe = C.MoonRadius + sim.SiteHeight + peAlt;
        // Looks past half an orbit plus a minute so there is time to burn before the pass.
        double tSite = NextPass(sim, 60 + 0.5 * el.Period).Time;
        ManeuverNode3D? node = null;
        for (int it = 0; it < 4; it++)
        {
            var site = sim.SiteInertialAt(tSite);
            var inPlane = (site - normal * site.Dot(normal)).Normalized();
            // The periapsis direction sits lead metres of ground arc back from the site along the
            // orbit.
            var peDir = Quatd.AxisAngle(normal, -lead / C.MoonRadius).Rotate(inPlane);
            // The burn happens opposite periapsis, half an orbit earlier.
            double tBurn = Orbit3D.TimeToSweep(c.Pos, c.Vel, sim.Mu, AngleAlong(c.Pos, c.Vel, -peDir));
            // Less than a minute away is too soon to fly, so it waits a full orbit.
            if (tBurn < 60) tBurn += el.Period;
            node = ApsisNode(sim, tBurn, rPe);
            var (pos, vel) = PostBurnState(sim, node);
            var after = Orbit3D.Elements(pos, vel, sim.Mu);
            // Half the new orbit to periapsis, then the lead distance at periapsis speed from
            // vis-viva.
            double tArrive = node.Time + 0.5 * after.Period + lead / Math.Sqrt(sim.Mu * (2 / rPe - 1 / after.A));
            // Stops once arrival is within a second of the pass; at most four rounds, keeping the
            // last node.
            if (Math.Abs(tArrive - tSite) < 1) break;
            tSite = tArrive;
        }
        return node;
    }

    public static ManeuverNode3D ApsisNodeAt(Sim3D sim, double time, double otherRadius) =>
        ApsisNode(sim, time - sim.Time, otherRadius);

    /// <summary>an empty node at the next apoapsis when that is more than a minute away, otherwise five minutes from now</summary>
    public static ManeuverNode3D PlanNewNode(Sim3D sim)
    {
        var c = sim.Craft;
        var el = Orbit3D.Elements(c.Pos, c.Vel, sim.Mu);
        if (el.E < 1 && el.E > 1e-3)
        {
            double nu = Orbit3D.TrueAnomaly(c.Pos, el);
            double tAp = Orbit3D.TimeToSweep(c.Pos, c.Vel, sim.Mu, M.Mod(Math.PI - nu, M.TwoPi));
            if (tAp > C.NodeMinLeadTime) return new ManeuverNode3D(sim.Time + tAp, 0, 0, 0);
        }
        return new ManeuverNode3D(sim.Time + C.NodeDefaultLeadTime, 0, 0, 0);
    }

    /// <summary>the closest pass over the target between tFrom and tTo on the orbit given by r0, v0 at t0.
    /// target gives the point at a given time, the craft's own site by default</summary>
    public static SitePass ClosestPass(Sim3D sim, Vec3d r0, Vec3d v0, double t0, double tFrom, double tTo, Func<double, Vec3d>? target = null)
    {
        var at = target ?? sim.SiteInertialAt;

        double Angle(double t) =>
            Math.Acos(Math.Clamp(Orbit3D.Kepler(r0, v0, t - t0, sim.Mu).r.Normalized().Dot(at(t)), -1, 1));

        const int n = 180;
        double best1 = tFrom, a1 = double.MaxValue;
        // A coarse scan of 181 samples finds the nearest sample, then a golden-section search
        // refines within one step either side.
        double step1 = (tTo - tFrom) / n;
        for (int i = 0; i <= n; i++)
        {
            double t = tFrom + i * step1, ang = Angle(t);
            if (ang < a1) { a1 = ang; best1 = t; }
        }
        double lo = Math.Max(tFrom, best1 - step1), hi = Math.Min(tTo, best1 + step1);
        const double phi = 0.6180339887498949;
        double m1 = hi - phi * (hi - lo), m2 = lo + phi * (hi - lo);
        double f1 = Angle(m1), f2 = Angle(m2);
        // Stops at a millisecond width or after 60 narrowing steps.
        for (int i = 0; i < 60 && hi - lo > 1e-3; i++)
            if (f1 < f2) { hi = m2; m2 = m1; f2 = f1; m1 = hi - phi * (hi - lo); f1 = Angle(m1); }
            else { lo = m1; m1 = m2; f1 = f2; m2 = lo + phi * (hi - lo); f2 = Angle(m2); }
        double tt = 0.5 * (lo + hi);
        var (pos, vel) = Orbit3D.Kepler(r0, v0, tt - t0, sim.Mu);
        var normal = pos.Cross(vel).Normalized();
        // Crossrange is the site's angle out of the orbit plane turned into ground metres.
        double off = Math.Asin(Math.Clamp(normal.Dot(at(tt)), -1, 1)) * C.MoonRadius;
        return new SitePass(tt, off, Angle(tt));
    }

    public static SitePass NextPass(Sim3D sim, double after = 0, Func<double, Vec3d>? target = null)
    {
        var c = sim.Craft;
        var el = Orbit3D.Elements(c.Pos, c.Vel, sim.Mu);
        // Unbound orbits search two hours ahead instead of a period.
        double span = double.IsFinite(el.Period) ? el.Period : 7200.0;
        return ClosestPass(sim, c.Pos, c.Vel, sim.Time, sim.Time + after, sim.Time + after + span, target);
    }

    /// <summary>plane change a quarter orbit before the pass over the target, turning the orbit's plane so it holds the target
    /// when the craft comes round; the pass time is refined a few times against the orbit the burn leaves</summary>
    public static ManeuverNode3D? PlaneAlign(Sim3D sim, Func<double, Vec3d>? target = null)
    {
        var at = target ?? sim.SiteInertialAt;
        var c = sim.Craft;
        var el = Orbit3D.Elements(c.Pos, c.Vel, sim.Mu);
        if (!double.IsFinite(el.Period)) return null;
        // first pass, used only to seed the search
        var first = NextPass(sim, 0.25 * el.Period + 60, at);
        double tA = first.Time;
        ManeuverNode3D? node = null;
        for (int it = 0; it < 4; it++)
        {
            // where the craft is a quarter turn before the pass, and the plane that holds the target then
            var (rW, vW) = StateAt(sim, tA);
            // Propagates backwards by flipping velocity to find where the craft was a quarter turn
            // earlier.
            double tW = tA - Orbit3D.TimeToSweep(rW, -vW, sim.Mu, Math.PI / 2);
            var (r0, v0) = StateAt(sim, tW);
            var site = at(tA);
            var nNow = r0.Cross(v0).Normalized();
            var nWant = r0.Cross(site).Normalized();
            // Keeps the orbit turning the same way instead of reversing it.
            if (nWant.Dot(nNow) < 0) nWant = -nWant;
            var outward = r0.Normalized();
            double along = v0.Dot(outward);
            double side = (v0 - outward * along).Length;
            // Keeps radial speed and horizontal speed, only turning the horizontal part into the
            // new plane.
            var v1 = outward * along + nWant.Cross(outward) * side;
            var dv = v1 - v0;
            var (pro, normal, radial) = BurnFrame(r0, v0);
            node = new ManeuverNode3D(tW, dv.Dot(pro), dv.Dot(normal), dv.Dot(radial));
            // now see where the groundtrack passes that is actually left over
            var pass = ClosestPass(sim, r0, v1, tW, tA - 0.1 * el.Period, tA + 0.1 * el.Period, at);
            // Converged when the pass shifts less than 0.01 s; otherwise at most four rounds.
            if (Math.Abs(pass.Time - tA) < 0.01) break;
            tA = pass.Time;
        }
        return node;
    }
}
