using LunarLander.Core;

namespace LunarLander.Core3D;

/// <summary>The planned run to the tanker: the orbit change, the phasing laps if any, and what it all
/// costs in fuel.</summary>
public sealed class RendezvousPlan
{
    /// <summary>
    /// The orbit change, planned to the tanker's semi-major axis and plane; Done when no change is
    /// needed.
    /// </summary>
    public TransferPlan Transfer;

    /// <summary>The phasing laps; null when the tanker is close enough as is.</summary>
    public TransferStep Phase, PhaseEnd;

    public readonly List<TransferStep> Steps = [];

    /// <summary>
    /// TotalDv includes the approach budget; DvAvailable is the rocket equation on the fuel on
    /// board, for example 3000 m/s exhaust and half the mass in fuel gives about 2079 m/s.
    /// </summary>
    public double TotalDv, DvAvailable;

    /// <summary>Set when there is no feasible run: the one sentence the conversation says.</summary>
    public string Problem;

    /// <summary>When the run ends (the end of the phasing laps, if there are any).</summary>
    public double TEnd;

    /// <summary>
    /// Mass after every burn and the approach budget, assuming the burns are flown as planned.
    /// </summary>
    public double MassAtTanker;
    /// <summary>
    /// Infinity until a leg sets it, so that Math.Min works for every later leg.
    /// </summary>
    public double LowestAltitude = double.PositiveInfinity;

    public bool FuelOk => TotalDv <= DvAvailable;

    /// <summary>The end of the run plus the time the final approach takes.</summary>
    public double DockTime => TEnd + Rendezvous3D.ApproachTime;
}

/// <summary>Rendezvous with a tanker on its own orbit: sending one, planning the run to it (orbit change,
/// phasing laps, approach budget) and the translation commands for the final approach.</summary>
public static class Rendezvous3D
{
    /// <summary>How far behind the tanker (m along its orbit) the phasing aims to put the craft.</summary>
    public const double Standoff = 1000;

    /// <summary>How far ahead of you a sent tanker drops in: 20°.</summary>
    public const double ArrivalLead = 20 * Math.PI / 180;

    /// <summary>The Δv (m/s) set aside for the final approach.</summary>
    public const double ApproachBudget = 15;

    /// <summary>The time (s) allowed for the final approach.</summary>
    public const double ApproachTime = 900;

    /// <summary>How many phasing laps it tests before saying no.</summary>
    public const int MaxLaps = 8;

    /// <summary>The phase error (m along the orbit) under which no phasing is needed.</summary>
    public const double CloseEnough = 3000;

    /// <summary>How many phasing burns the program flies before going over to the approach.</summary>
    public const int MaxTrims = 3;

    public static TargetOrbit OrbitOf(Tanker3D t)
    {
        var el = t.Elements;
        // The target orbit takes an altitude, so the lunar radius of 1,737,400 m comes off the
        // semi-major axis.
        return new TargetOrbit(el.A - MoonFrame.Radius).WithNormal(el.Normal);
    }

    /// <summary>The lowest radius worth flying: 5 km over the highest ground, and at least 15 km up.</summary>
    public static double Floor(Sim3D sim) => MoonFrame.Radius + Math.Max(sim.Heights.MaxHeight + 5000, 15000);

    /// <summary>The angle from the craft to the tanker about the orbit normal; positive when the tanker
    /// is ahead.</summary>
    public static double AngleAhead(Vec3d rLm, Vec3d rTanker, Vec3d normal)
    {
        var a = rLm.Normalized();
        var b = rTanker.Normalized();
        // Atan2 of the signed sine about the normal and the cosine gives a result in (-π, π], so a
        // tanker just behind reads as a small negative angle, not nearly 2π.
        return Math.Atan2(a.Cross(b).Dot(normal), a.Dot(b));
    }

    /// <summary>Puts a tanker on the given orbit, <see cref="ArrivalLead"/> ahead of where you will be.
    /// Returns why it can't, or null.</summary>
    public static string SendTanker(Sim3D sim, TargetOrbit tg)
    {
        var why = sim.TankerProblem();
        if (why != null) return why;
        if (tg == null) return "no refuel orbit";
        if (tg.Radius < Floor(sim))
            return $"the refuel orbit is too low (at least {Fmt.Dist(Floor(sim) - MoonFrame.Radius)})";

        var c = sim.Craft;
        var transfer = Transfer3D.Plan(sim, tg, OrbitFit.Precise);
        if (transfer.Problem != null) return transfer.Problem;
        // If no orbit change is needed, the tanker is placed from where the craft is now;
        // otherwise from where the orbit change ends.
        var (rBase, tBase) = transfer.Done
            ? (c.Pos, sim.Time)
            : (transfer.REnd, transfer.TEnd);

        // Where you are on the refuel orbit, measured from its node.
        var dir = tg.NodeDir;
        var yAxis = tg.Normal.Cross(dir);
        var here = Math.Atan2(rBase.Dot(yAxis), rBase.Dot(dir));
        // The tanker's arrival is set up to 30 minutes before the base time, but never in the
        // past.
        var arriveTime = Math.Max(sim.Time, tBase - 1800);

        sim.Tanker = Tanker3D.OnOrbit(tg, here + ArrivalLead, tBase, sim.Mu, arriveTime);
        sim.Tanker.Update(sim.Time);
        sim.Message = $"Tanker on its way to {tg.Describe()}: it drops in {Fmt.F(20, 0)}° ahead of you"
                      + (transfer.Done ? "" : " after your orbit change");
        return null;
    }

    public static RendezvousPlan Plan(Sim3D sim, Tanker3D tk)
    {
        var c = sim.Craft;
        var plan = new RendezvousPlan();
        var vEx = c.Params.ExhaustVelocity;
        // The divisor is kept at 1 kg or more so that a craft that is all fuel still gives a
        // finite logarithm.
        plan.DvAvailable = vEx * Math.Log(c.Mass / Math.Max(1, c.Mass - c.Fuel));

        // Leg one: your orbit, changed to the tanker's. The state here is where you are after it.
        var target = OrbitOf(tk);
        var transfer = Transfer3D.Plan(sim, target, OrbitFit.Precise);
        plan.Transfer = transfer;
        if (transfer.Problem != null) { plan.Problem = transfer.Problem; return plan; }
        plan.Steps.AddRange(transfer.Steps);
        plan.LowestAltitude = transfer.LowestAltitude;

        // The mass after the orbit change, from the rocket equation on its Δv.
        double mass = c.Mass * Math.Exp(-transfer.TotalDv / vEx);
        var (r, v, t) = transfer.Done
            ? (c.Pos, c.Vel, sim.Time)
            : (transfer.REnd, transfer.VEnd, transfer.TEnd);

        // Leg two: the phasing laps, from a node a little way on.
        var tEnd = t + (transfer.Done ? 60 : 0) + 90 + 60;
        var (rBase, vBase) = Orbit3D.Kepler(r, v, tEnd - t, sim.Mu);
        var (phase, phaseEnd, problem) = Phasing(rBase, vBase, tEnd, sim.Mu, tk, Floor(sim));
        var total = transfer.TotalDv;
        plan.TEnd = tEnd;
        if (problem != null) { plan.Problem = problem; return plan; }
        if (phase != null)
        {
            plan.Phase = phase;
            plan.PhaseEnd = phaseEnd;
            plan.Steps.Add(phase);
            plan.Steps.Add(phaseEnd);
            total += phase.Dv + phaseEnd.Dv;
            plan.TEnd = phaseEnd.Node.Time;
            // The lowest point on the phasing orbit: the burn radius when it is the periapsis,
            // otherwise 2a − r.
            var reach = Math.Min(phase.R.Length, 2 * Orbit3D.Elements(phase.R, phase.VAfter, sim.Mu).A - phase.R.Length);
            plan.LowestAltitude = Math.Min(plan.LowestAltitude, reach - MoonFrame.Radius);
        }

        // Only the Δv after the orbit change is counted here, because mass already has the orbit
        // change taken off.
        plan.MassAtTanker = mass * Math.Exp(-(total - transfer.TotalDv + ApproachBudget) / vEx);
        plan.TotalDv = total + ApproachBudget;
        return plan;
    }

    /// <summary>The phasing burn and the burn that ends it, or nulls when the tanker is already close
    /// enough, or the reason there is no phasing orbit that clears the terrain.</summary>
    public static (TransferStep, TransferStep, string) Phasing(Vec3d r, Vec3d v, double t, double mu, Tanker3D tk, double floorR)
    {
        var (rt, vt) = tk.StateAt(t);
        var normal = rt.Cross(vt).Normalized();
        double tr = Orbit3D.Elements(rt, vt, mu).A;
        var period = 2 * Math.PI * Math.Sqrt(tr * tr * tr / mu);

        // How far the craft has to drop back or move up to end up Standoff behind the tanker.
        double front = AngleAhead(r, rt, normal);
        // The angle the tanker has to gain so that the craft ends up Standoff (as an arc of 1000/tr rad)
        // behind it; wrapped, so both signs stay small.
        var aheadAngle = M.Wrap(Standoff / tr - front);
        // Below 3 km of arc error no phasing is planned.
        if (Math.Abs(aheadAngle) * tr < CloseEnough) return (null, null, null);

        var rr0 = r.Length;
        (TransferStep b, TransferStep e)? best = null;
        // Both ways round are tried: gaining the angle, and losing the full turn that is left (for
        // example +0.5 rad or 0.5 − 2π).
        foreach (var turns in new[] { aheadAngle, aheadAngle - Math.CopySign(2 * Math.PI, aheadAngle) })
            for (int lap = 1; lap <= MaxLaps; lap++)
            {
                // The period that makes lap orbits end at the wanted phase: each lap takes
                // turns/lap radians off the tanker's period.
                var need = period * (1 + turns / (2 * Math.PI * lap));
                if (need <= 0) continue;
                // The semi-major axis for that period, from Kepler's third law.
                var a = Math.Cbrt(mu * Math.Pow(need / (2 * Math.PI), 2));
                // The far apsis of an orbit with the burn point as its near or far end: 2a − r.
                var rpf = 2 * a - rr0;
                // Rejected when it dips below the terrain floor or goes more than 3000 km up.
                if (rpf < floorR || rpf - MoonFrame.Radius > 3_000_000) continue;
                // The new velocity is purely horizontal at r, so r is an apsis of the phasing
                // orbit.
                var v1 = normal.Cross(r).Normalized() * Math.Sqrt(mu * (2 / rr0 - 1 / a));
                var b = Make(TransferKind.Phase, t, r, v, v1, Math.Abs(rpf - rr0), lap);

                // Back onto the tanker's orbit after the laps.
                var t0 = t + lap * need;
                var (endR, endV) = Orbit3D.Kepler(r, v1, lap * need, mu);
                var v2 = normal.Cross(endR).Normalized()
                          * Math.Sqrt(mu * (2 / endR.Length - 1 / tr));
                var e = Make(TransferKind.PhaseEnd, t0, endR, endV, v2, 0, lap);

                // The first lap count that fits is taken for each direction, and the second
                // direction replaces it only if it is cheaper.
                if (best != null && b.Dv + e.Dv >= best.Value.b.Dv + best.Value.e.Dv) break;
                best = (b, e);
                break;
            }

        return best != null ? (best.Value.b, best.Value.e, null)
                            : (null, null, $"no phasing orbit within {MaxLaps} laps clears the mountains");
    }

    internal static TransferStep Make(TransferKind kind, double time, Vec3d r, Vec3d vBefore, Vec3d vAfter, double amount, double laps)
    {
        var dvV = vAfter - vBefore;
        var (pro, normal, radial) = Maneuver3D.BurnFrame(r, vBefore);
        return new TransferStep
        {
            Kind = kind,
            Node = new ManeuverNode3D(time, dvV.Dot(pro), dvV.Dot(normal), dvV.Dot(radial)),
            Dv = dvV.Length, R = r, VBefore = vBefore, VAfter = vAfter, Amount = amount, Laps = laps,
        };
    }

    /// <summary>Translation commands for the final approach: the velocity the gap to the port asks for,
    /// then thrust on what is missing. <paramref name="holdAt"/> is the distance down the port axis to
    /// stop at.</summary>
    public static Vec3d ApproachTranslate(Sim3D sim, double holdAt = 0)
    {
        // Commands under 1.5% are dropped as dead band so the jets don't chatter.
        double Jet(double x) => Math.Abs(x) < 0.015 ? 0 : Math.Clamp(x, -1, 1);
        var c = sim.Craft;
        var tk = sim.Tanker;
        var g = sim.Dock();
        var port = tk.PortAxis;
        var p = g.Axial;
        var lat = g.Lateral;
        var dLat = lat.Length;

        Vec3d want;
        // Close in but well off the axis: move out along the port and back towards the axis first.
        if (p < 15 && dLat > 2.5)
            want = port * 0.5 - lat / dLat * 0.3;
        else
        {
            // Closing speed that grows with the distance left, and only while inside the approach cone.
            var slack = Math.Max(p - holdAt, 0);
            // For example, 100 m out gives 0.08 + 0.6 = 0.68 m/s, capped at 2.5 m/s.
            var allowed = Math.Min(0.08 + 0.006 * slack, 2.5);
            // Near the hold point the speed changes sign, so an overshoot backs out.
            if (holdAt > 0 && p <= holdAt + 0.5) allowed = (p - holdAt) * 0.1;
            // The cone widens by 0.15 m for each metre along the axis, from 0.15 m at the port.
            var inCone = dLat <= 0.15 + 0.15 * Math.Max(p, 0);
            var pen = -lat * 0.1;
            var pmax = Math.Min(1, 0.1 + 0.02 * Math.Max(p, 0));
            if (pen.Length > pmax) pen = pen.Normalized() * pmax;
            // Outside the cone only backing out is allowed, never closing.
            want = -port * (inCone ? allowed : Math.Min(allowed, 0)) + pen;
        }
        var need = (want - g.RelVel) * 0.5;

        // The translation jets' thrust is used here to scale an acceleration into a stick fraction.
        var accel = C.RcsTranslateForce / c.Mass;
        // The wanted velocity change is turned into body axes, because the translation jets are
        // fixed to the body.
        var cmd = c.Att.Conjugate.Rotate(need) / accel;
        return new Vec3d(Jet(cmd.X), Jet(cmd.Y), Jet(cmd.Z));
    }
}
