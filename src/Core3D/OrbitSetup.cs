using LunarLander.Core;

namespace LunarLander.Core3D;

/// <summary>
/// What the game lets the pilot set up before a powered descent: the
/// standard parking orbit, the delta-v on board, an optional burn and
/// what it does to the orbit and the landing budget, the burn that aims
/// a pass at the site, and a map of where the spare delta-v can reach.
/// Everything is computed here so the setup mode can show the pilot the
/// whole plan before they press go.
/// </summary>
public static class OrbitSetup
{
    /// <summary>A table of heights in metres, from 20 km to 300 km.</summary>
    public static readonly double[] Heights =
    {
        20_000, 30_000, 40_000, 50_000, 60_000, 80_000,
        100_000, 120_000, 150_000, 200_000, 250_000, 300_000,
    };

    /// <summary>
    /// How much further from the site than the day's closest pass an
    /// earlier pass may come and still be the one aimed at.
    /// </summary>
    public const double AimSlack = 20_000;

    /// <summary>
    /// The standard setup: the parking orbit a fresh orbit start gives,
    /// over the same site, with the same heights, moon and spin, at noon
    /// hour zero.
    /// </summary>
    public static StartOrbit Standard(Sim3D sim)
    {
        var (lat, lon) = MoonFrame.LatLon(sim.SiteDir);
        var setup = new Sim3D(
            sim.Heights, sim.SiteName,
            lat / MoonFrame.Deg, lon / MoonFrame.Deg,
            "orbit", sim.Spin, sim.Mu, 0);
        var craft = setup.Craft;
        // The altitude is taken over the mean lunar radius of 1,737,400 m, so the target is
        // circular and keeps the current orbit's plane.
        var target = new TargetOrbit(craft.R - MoonFrame.Radius, 0, 0).WithNormal(
            craft.Pos.Cross(craft.Vel).Normalized());
        return new StartOrbit(target, craft.Pos.Normalized(), setup.PlannedArrival);
    }

    /// <summary>
    /// Delta-v the craft has on board: the exhaust velocity times the
    /// log of the mass ratio.
    /// </summary>
    public static double DvOnBoard(Craft3D c)
    {
        // The dry mass is floored at 1 kg so a craft reported as all fuel gives a finite logarithm
        // instead of dividing by zero.
        return c.Params.ExhaustVelocity *
               Math.Log(c.Mass / Math.Max(1, c.Mass - c.Fuel));
    }

    /// <summary>
    /// The plan before pressing go: the orbit the craft is on,
    /// optionally changed by a non-automatic burn, and the descent the
    /// game will fly from it. <c>Problem</c> names what stops the
    /// setup, if anything; <c>Landing</c> is null if no descent is
    /// possible from where the burn leaves the LM.
    /// </summary>
    public static SetupPlan Plan(Sim3D sim, ManeuverNode3D burn)
    {
        var c = sim.Craft;
        var plan = new SetupPlan
        {
            DvOnBoard = DvOnBoard(c), Burn = burn,
            R = c.Pos, V = c.Vel, T = sim.Time,
        };
        if (burn != null)
        {
            (plan.R, plan.V) = Maneuver3D.PostBurnState(sim, burn);
            plan.T = burn.Time;
            // A burn under 60 s ahead is flagged, but the plan still computes the orbit after it.
            if (burn.Time < sim.Time + 60)
                plan.Problem = $"the burn must be at least {Fmt.Time(60)} away";
        }

        plan.DvAfter = plan.DvOnBoard - plan.BurnDv;
        plan.After = Orbit3D.Elements(plan.R, plan.V, sim.Mu);
        // The ??= keeps the first problem found, so a too-early burn is reported before a fuel
        // shortage.
        if (plan.DvAfter < 0) plan.Problem ??= "not enough fuel for the burn";
        if (plan.After.E >= 1)
        {
            plan.Problem ??= "the burn throws the LM out of orbit";
            // An open orbit has no periapsis to descend from, so Landing stays null.
            return plan;
        }

        plan.Landing = LandingBudget.From(sim, plan.R, plan.V, plan.T);
        return plan;
    }

    /// <summary>
    /// The burn the aim button adds: an impulse three quarters of an
    /// orbit before the chosen pass of the coming day that turns the
    /// orbit's plane through the site at that pass, refined a few times
    /// as the pass moves. It is only suggested; the pilot is left to
    /// adjust it by hand. Null when there is no site, the orbit is not
    /// a closed one, or the pass already comes within 2 km of the site.
    /// </summary>
    public static ManeuverNode3D AimBurn(Sim3D sim)
    {
        if (!sim.HasSite) return null;
        var now = sim.Craft;
        var el = Orbit3D.Elements(now.Pos, now.Vel, sim.Mu);
        if (el.E >= 1 || !double.IsFinite(el.Period)) return null;

        // One pass per orbit over a day; a period longer than a day still scans one orbit.
        int n = Math.Max(1, (int)Math.Ceiling(86_400 / el.Period));
        var passes = new SitePass[n];
        double least = double.MaxValue;
        for (int k = 0; k < n; k++)
        {
            // Passes are searched from three quarters of an orbit plus 60 s ahead, so the burn
            // placed three quarters of an orbit before a pass never falls in the past.
            passes[k] = Maneuver3D.ClosestPass(sim, now.Pos, now.Vel,
                sim.Time, sim.Time + 0.75 * el.Period + 60 + k * el.Period,
                sim.Time + 0.75 * el.Period + 60 + (k + 1) * el.Period);
            least = Math.Min(least, Math.Abs(passes[k].Crossrange));
        }

        // The earliest pass within AimSlack of the day's best is chosen, so a slightly worse pass
        // that comes sooner wins over waiting orbits for a marginally better one.
        var pass = Array.Find(passes,
            p => Math.Abs(p.Crossrange) <= least + AimSlack);   // earliest near the minimum
        if (Math.Abs(pass.Crossrange) < 2000) return null;       // already over it

        var at = pass.Time;
        ManeuverNode3D node = null;
        for (int it = 0; it < 6; it++)
        {
            var t = at - 0.75 * el.Period;
            var (r0, v0) = Maneuver3D.StateAt(sim, t);
            var site = sim.SiteInertialAt(at);
            var hPlane = r0.Cross(v0).Normalized();
            var sitePlane = r0.Cross(site).Normalized();
            // The plane through the craft and the site is turned to share the orbit's sense, so
            // the burn tilts the orbit rather than reversing its direction of travel.
            if (sitePlane.Dot(hPlane) < 0) sitePlane = -sitePlane;
            var rHat = r0.Normalized();
            double vr = v0.Dot(rHat);
            double vt = (v0 - rHat * vr).Length;
            // The new velocity keeps the radial part and the horizontal speed and only turns the
            // horizontal part into the new plane, so the burn changes the plane and not the
            // orbit's size.
            var d = rHat * vr + sitePlane.Cross(rHat) * vt - v0;
            var (pro, normal, rad) = Maneuver3D.BurnFrame(r0, v0);
            node = new ManeuverNode3D(t, d.Dot(pro), d.Dot(normal), d.Dot(rad));
            var next = Maneuver3D.ClosestPass(sim, r0, v0 + d, t,
                at - 0.1 * el.Period, at + 0.1 * el.Period);
            // Iteration stops once the corrected pass moves by less than 10 ms; otherwise it runs
            // at most six times and returns the last node.
            if (Math.Abs(next.Time - at) < 0.01) break;
            at = next.Time;
        }
        return node;
    }

    /// <summary>
    /// Whether each cell of a w by h latitude-longitude grid of the moon
    /// is reachable with the spare delta-v given, for the reach map of
    /// the target mode: 2 where turning the orbit's plane over it leaves
    /// at least 100 m/s, 1 where it leaves something, 0 where it is out
    /// of reach. Over the coming day the orbit's pole is followed across
    /// the turning moon; a cell the plane sweeps over, or one within
    /// 2 km of it, costs nothing, any other the orbital speed times its
    /// angle off the plane.
    /// </summary>
    public static byte[] Reach(Sim3D sim, Vec3d r, Vec3d v, double t, double spare, int w, int h)
    {
        var grid = new byte[w * h];
        var el = Orbit3D.Elements(r, v, sim.Mu);
        if (el.E >= 1 || !double.IsFinite(el.Period) || spare < 0) return grid;
        var pole = r.Cross(v).Normalized();

        int n = Math.Max(1, (int)Math.Ceiling(86_400 / el.Period));
        double at = t + 0.5 * el.Period, last = at + n * el.Period;
        // the moon's spin rate in rad/s, sampled every half degree it turns
        int steps = Math.Max(2, (int)Math.Ceiling((last - at) * MoonSpin.Rate / (Math.PI / 360)) + 1);
        // Without spin the pole stays fixed in the moon frame, so one sample at the first pass
        // covers the whole day.
        if (!sim.Spin) steps = 1;
        var px = new double[steps]; var py = new double[steps]; var pz = new double[steps];
        for (int j = 0; j < steps; j++)
        {
            var p = MoonSpin.ToFixed(pole,
                sim.SpinAngleAt(steps == 1 ? at : at + (last - at) * j / (steps - 1)));
            (px[j], py[j], pz[j]) = (p.X, p.Y, p.Z);
        }

        double circ = v.Length;             // dv per radian of plane change
        const double limit = 2000.0 / MoonFrame.Radius;   // 2 km off the track in central angle

        for (int row = 0; row < h; row++)
        {
            double lat = Math.PI / 2 - Math.PI * (row + 0.5) / h;
            for (int col = 0; col < w; col++)
            {
                var d = MoonFrame.Direction(lat, -Math.PI + 2 * Math.PI * (col + 0.5) / w);
                double d0 = double.MaxValue, signed = 0;
                for (int j = 0; j < steps; j++)
                {
                    double dot = px[j] * d.X + py[j] * d.Y + pz[j] * d.Z;
                    // A sign change of the pole's dot product between two samples means the plane
                    // swept across this cell during the day, so it costs no plane change.
                    if (j > 0 && dot < 0 != signed < 0) { d0 = 0; break; }
                    d0 = Math.Min(d0, Math.Abs(dot));
                    signed = dot;
                }
                // The smallest |dot| is the sine of the cell's angle off the plane; clamping to 1
                // keeps Asin defined when rounding pushes it just above.
                double off = Math.Asin(Math.Min(1, d0));
                // Example: at 1,630 m/s and 0.05 rad off the plane the turn costs about 81.5 m/s,
                // so a spare of 150 leaves 68.5 and the cell reads 1.
                double dv = spare - (off < limit ? 0 : circ * off);
                grid[row * w + col] = dv >= 100 ? (byte)2 : dv >= 0 ? (byte)1 : (byte)0;
            }
        }
        return grid;
    }
}

/// <summary>
/// What the rest of the flight costs from an orbit: the deorbit burn
/// down to a periapsis 15 km above the site, the powered descent from
/// there, and the plane change that brings the best pass of the coming
/// day over the site.
/// </summary>
public sealed class LandingBudget
{
    public double DeorbitDv, DescentDv, AlignDv;
    public double PeriapsisAlt;                   // above the surface, deorbit burns
    public SitePass Pass;                         // the pass the plan lands on; default if no site
    public int PassOrbit;                         // which scanned orbit it is on, counted from the first
    public bool OverSite;                         // it is close enough not to need a burn
    public double DeorbitTime, StartTime, TouchdownTime;
    public bool NoDeorbit;                        // the periapsis is already within the standoff
    public bool HasSite;                          // a site exists at all

    public double Total => DeorbitDv + DescentDv + AlignDv;

    /// <summary>
    /// The descent's dv from the periapsis speed it starts at:
    /// 1.08 vPe + 110 m/s.
    /// </summary>
    public static double Descent(double vPe) => 1.08 * vPe + 110;

    /// <summary>
    /// The budget of a craft that will be at (<paramref name="r"/>,
    /// <paramref name="v"/>) at time <paramref name="t"/>; null when
    /// that orbit is not a closed one.
    /// </summary>
    public static LandingBudget From(Sim3D sim, Vec3d r, Vec3d v, double t)
    {
        double mu = sim.Mu, rm = MoonFrame.Radius;
        var el = Orbit3D.Elements(r, v, mu);
        var budget = new LandingBudget { StartTime = t };
        if (el.E >= 1) return null;
        budget.HasSite = sim.HasSite;
        double siteH = sim.HasSite ? sim.SiteHeight : 0;
        // The periapsis the deorbit burn aims for, 15 km above the site.
        double rPe = rm + siteH + C.DeorbitPeriapsisAlt, rApo = el.Apoapsis;
        double aT;

        // An orbit whose periapsis is already within the standoff needs
        // no deorbit burn.
        double rPeNow = el.Periapsis;
        // Within 2 km of the standoff counts as already there, which avoids a tiny deorbit burn.
        if (rPeNow <= rPe + 2000)
        {
            budget.NoDeorbit = true;
            // The periapsis used is floored at 1 km above the site so the descent speed is never
            // taken from below the surface.
            rPe = Math.Max(rPeNow, rm + siteH + 1000);
            aT = el.A;
        }
        else
        {
            // A half ellipse from apoapsis down to the standoff, burned at
            // apoapsis.
            aT = 0.5 * (rApo + rPe);
            double vApo = Math.Sqrt(mu * (2 / rApo - 1 / el.A));
            // Example: from a 100 km circular orbit the transfer down to 15 km above a zero-height
            // site costs roughly 20 m/s at apoapsis.
            budget.DeorbitDv = vApo - Math.Sqrt(mu * (2 / rApo - 1 / aT));
        }
        budget.PeriapsisAlt = rPe - rm;

        // The descent's cost is set by its periapsis speed.
        double vPe = Math.Sqrt(mu * (2 / rPe - 1 / aT));
        // An orbit whose pole points south flies against the moon's spin
        // and pays the site's surface speed on top; one with it, less.
        double spin = sim.Spin && sim.HasSite
            ? MoonSpin.Rate * rm * Math.Cos(MoonFrame.LatLon(sim.SiteDir).Item1)
            : 0;
        bool retrograde = el.H.Y < 0;
        // Example: a periapsis speed of 1,690 m/s with no spin gives 1.08 × 1,690 + 110 ≈ 1,935
        // m/s.
        budget.DescentDv = Descent(vPe + (retrograde ? spin : -spin));
        if (!sim.HasSite) return budget;

        // The passes are scanned from half a transfer orbit and the 250 km
        // lead (if there is a deorbit) plus 60 s on, one orbit at a time, over a day.
        double hoh = Math.PI * Math.Sqrt(aT * aT * aT / mu);
        double minT0 = t + (budget.NoDeorbit ? 60 : hoh + C.DeorbitPeriapsisLead / vPe + 60), per = el.Period;
        int orbits = Math.Max(1, (int)Math.Ceiling(86_400 / per));
        SitePass best = default;
        int bestOrbit = -1;
        for (int n = 0; n < orbits; n++)
        {
            var pass = Maneuver3D.ClosestPass(sim, r, v, t, minT0 + n * per, minT0 + (n + 1) * per);
            // The first pass is always taken so best is set even if every crossrange is large.
            if (bestOrbit < 0 || Math.Abs(pass.Crossrange) < Math.Abs(best.Crossrange))
            {
                best = pass;
                bestOrbit = n;
            }
            // The first orbit whose pass comes over the site is the one
            // the plan lands on.
            if (Math.Abs(pass.Crossrange) < AlignedCross) break;
        }
        budget.Pass = best;
        budget.PassOrbit = bestOrbit;
        budget.OverSite = Math.Abs(best.Crossrange) < AlignedCross;
        if (!budget.OverSite)
            budget.AlignDv = v.Length * Math.Abs(best.Crossrange) / rm;

        // The deorbit burn falls half a transfer orbit plus 250 km of
        // travel at periapsis speed before the pass; touchdown is taken
        // as 200 s after it.
        budget.DeorbitTime = budget.NoDeorbit ? best.Time : best.Time - hoh - C.DeorbitPeriapsisLead / vPe;
        budget.TouchdownTime = best.Time + 200;
        return budget;
    }

    /// <summary>How close to the site a pass must come to count as over it.</summary>
    public const double AlignedCross = 2000;
}
