using LunarLander.Core;

namespace LunarLander.Core3D;

/// <summary>The planned change from the orbit you are in to a target orbit: the burns in order, what
/// they cost, and where the craft is once the last one is done.</summary>
public sealed class TransferPlan
{
    /// <summary>Set when no change can be planned: the one sentence the screens show.</summary>
    public string Problem;

    /// <summary>Already in the target orbit, within the height tolerance: there is nothing to burn.</summary>
    public bool Done;

    public readonly List<TransferStep> Steps = [];

    /// <summary>
    /// TotalDv is the sum of the burns; DvAvailable is the rocket equation on the fuel on board.
    /// </summary>
    public double TotalDv, DvAvailable;

    /// <summary>
    /// The time of the last burn and the state just after it, as an impulse; the craft's state now
    /// when there is no burn.
    /// </summary>
    public double TEnd;
    public Vec3d REnd, VEnd;

    /// <summary>
    /// The lowest point of any orbit the burns leave you on, in metres above the mean radius.
    /// Infinity when there is no burn.
    /// </summary>
    public double LowestAltitude = double.PositiveInfinity;

    public bool FuelOk => TotalDv <= DvAvailable;
}

/// <summary>Plans an orbit change: a sideways burn where the two planes cross, then a burn that puts the
/// far side at the new height and one there that makes the orbit round. Each burn is an impulse; the
/// program that flies them plans again after every one.</summary>
public static class Transfer3D
{
    /// <summary>The heights the planner steps through, in metres above the mean radius.</summary>
    public static readonly double[] Heights =
    {
        15_000, 20_000, 30_000, 40_000, 50_000, 60_000, 80_000, 100_000,
        120_000, 150_000, 200_000, 250_000, 300_000, 400_000, 500_000,
    };

    /// <summary>The time (s) kept clear before a burn starts, from now or from the end of the burn
    /// before, to turn and settle.</summary>
    public const double Lead = 90;

    /// <summary>A burn under this (m/s) is not planned: the node program counts it done before it starts.</summary>
    public const double MinDv = 0.05;

    /// <summary>
    /// How far (m) the orbit may be off the target, in height or out of its plane, and still count as
    /// in it. It grows with the height; with no target the floor is given.
    /// </summary>
    public static double HeightTolerance(TargetOrbit tg, OrbitFit fit)
    {
        var (floor, share) = fit switch
        {
            OrbitFit.Precise => (500.0, 0.005),
            OrbitFit.Loose => (2000.0, 0.04),
            _ => (1000.0, 0.015),
        };
        return tg == null ? floor : Math.Max(floor, share * tg.Altitude);
    }

    /// <summary>The plan to the target orbit; the guide (a pilot flying the nodes) is held to a looser fit.</summary>
    public static TransferPlan Plan(Sim3D sim, TargetOrbit tg, bool guide = false)
        => Plan(sim, tg, guide ? OrbitFit.Loose : OrbitFit.Normal);

    public static TransferPlan Plan(Sim3D sim, TargetOrbit tg, OrbitFit fit)
    {
        var c = sim.Craft;
        double mu = sim.Mu, ve = c.Params.ExhaustVelocity;
        var plan = new TransferPlan
        {
            // The divisor is kept at 1 kg or more so that a craft that is all fuel still gives a
            // finite logarithm.
            DvAvailable = ve * Math.Log(c.Mass / Math.Max(1, c.Mass - c.Fuel)),
            TEnd = sim.Time, REnd = c.Pos, VEnd = c.Vel,
        };
        if (sim.Status != FlightStatus.Flying) { plan.Problem = "not flying"; return plan; }
        var el = Orbit3D.Elements(c.Pos, c.Vel, mu);
        if (el.E >= 1) { plan.Problem = "orbit is unbound"; return plan; }
        if (el.Periapsis - MoonFrame.Radius < 3000) { plan.Problem = "too low: get into orbit first"; return plan; }

        double tol = HeightTolerance(tg, fit), rt = tg.Radius, mass = c.Mass;
        Vec3d r = c.Pos, v = c.Vel;
        double t = sim.Time, earliest = sim.Time + Lead;

        // The burn time at full thrust, from the mass the burns before it leave.
        double BurnTime(double dv) => mass * (1 - Math.Exp(-dv / ve)) * ve / c.Params.MaxThrust;
        // Prograde along the horizon in the plane the normal gives.
        Vec3d Ahead(Vec3d pos, Vec3d normal) => normal.Cross(pos).Normalized();
        (Vec3d R, Vec3d V) At(double time) => Orbit3D.Kepler(r, v, time - t, mu);
        void Add(TransferKind kind, double time, Vec3d pos, Vec3d vBefore, Vec3d vAfter, double amount)
        {
            (r, v, t) = (pos, vAfter, time);
            var step = Rendezvous3D.Make(kind, time, pos, vBefore, vAfter, amount, 0);
            if (step.Dv < MinDv) return;
            step.BurnTime = BurnTime(step.Dv);
            plan.Steps.Add(step);
            mass *= Math.Exp(-step.Dv / ve);
            plan.LowestAltitude = Math.Min(plan.LowestAltitude, Orbit3D.Elements(pos, vAfter, mu).Periapsis - MoonFrame.Radius);
            earliest = time + 0.5 * step.BurnTime + Lead;
        }

        // --- the plane: turned where the two planes cross, keeping the speed and the climb rate.
        double turn = Math.Acos(Math.Clamp(el.Normal.Dot(tg.Normal), -1, 1));
        if (turn * rt > tol)
        {
            var line = el.Normal.Cross(tg.Normal);
            // A reversed orbit crosses the target plane everywhere, so it turns as soon as it can.
            var crossings = line.LengthSquared > 1e-12 ? new[] { line, -line } : new[] { At(earliest).R };
            // The velocity turned into the target plane at a time, keeping the climb rate and the speed.
            (double T, Vec3d R, Vec3d V, Vec3d After, double Dv) Turned(double time)
            {
                var (rn, vn) = At(time);
                var up = rn.Normalized();
                double climb = vn.Dot(up);
                var after = up * climb + Ahead(rn, tg.Normal) * (vn - up * climb).Length;
                return (time, rn, vn, after, (after - vn).Length);
            }
            (double T, Vec3d R, Vec3d V, Vec3d After, double Dv)? best = null;
            foreach (var dir in crossings)
            {
                var cand = Turned(t + Orbit3D.TimeToSweep(r, v, mu, Maneuver3D.AngleAlong(r, v, dir)));
                // Too soon to turn and start half the burn before the crossing: one lap later.
                if (cand.T - 0.5 * BurnTime(cand.Dv) < earliest) cand = Turned(cand.T + el.Period);
                // The cheaper crossing, or the sooner one when they cost within half a metre per second.
                if (best == null || cand.Dv < best.Value.Dv - 0.5 || (cand.Dv < best.Value.Dv + 0.5 && cand.T < best.Value.T))
                    best = cand;
            }
            var b = best.Value;
            Add(TransferKind.Plane, b.T, b.R, b.V, b.After, turn);
        }

        // --- the height: a horizontal burn that puts the far side at the target radius, then one there
        // that makes the orbit round; a single burn when it starts at the target height already.
        var shape = Orbit3D.Elements(r, v, mu);
        if (Math.Abs(shape.Periapsis - rt) > tol || Math.Abs(shape.Apoapsis - rt) > tol)
        {
            var n = shape.Normal;
            // The velocity the first burn leaves at radius rb, and what the whole change costs from there.
            (Vec3d After, double Dv) Burn(Vec3d rb, Vec3d vb)
            {
                double rr = rb.Length;
                if (Math.Abs(rr - rt) <= 0.5 * tol)
                {
                    var round = Ahead(rb, n) * Math.Sqrt(mu / rr);
                    return (round, (round - vb).Length);
                }
                var after = Ahead(rb, n) * Math.Sqrt(2 * mu * rt / (rr * (rr + rt)));
                double far = Math.Sqrt(2 * mu * rr / (rt * (rr + rt)));
                return (after, (after - vb).Length + Math.Abs(Math.Sqrt(mu / rt) - far));
            }

            // As soon as it can, or at either apsis, whichever costs least; the sooner on a tie.
            var (rs, vs) = At(earliest);
            double nu = Orbit3D.TrueAnomaly(rs, shape);
            double soon = earliest + 0.5 * BurnTime(Burn(rs, vs).Dv);
            var times = new[]
            {
                earliest + Orbit3D.TimeToSweep(rs, vs, mu, M.Mod(-nu, M.TwoPi)),
                earliest + Orbit3D.TimeToSweep(rs, vs, mu, M.Mod(Math.PI - nu, M.TwoPi)),
            }.Select(time => time < soon ? time + shape.Period : time).Prepend(soon).Order();
            (double T, Vec3d R, Vec3d V, Vec3d After, double Dv)? best = null;
            foreach (double tb in times)
            {
                var (rb, vb) = At(tb);
                var (after, dv) = Burn(rb, vb);
                if (best == null || dv < best.Value.Dv - 0.5) best = (tb, rb, vb, after, dv);
            }
            var b = best.Value;
            double rb1 = b.R.Length;
            if (Math.Abs(rb1 - rt) <= 0.5 * tol)
                Add(TransferKind.Circularize, b.T, b.R, b.V, b.After, rb1 - MoonFrame.Radius);
            else
            {
                Add((b.After - b.V).Dot(b.V) > 0 ? TransferKind.Raise : TransferKind.Lower,
                    b.T, b.R, b.V, b.After, rt - MoonFrame.Radius);
                // Half the transfer orbit later, at the far side.
                double a = 0.5 * (rb1 + rt), tc = t + Math.PI * Math.Sqrt(a * a * a / mu);
                var (r2, v2) = At(tc);
                Add(TransferKind.Circularize, tc, r2, v2, Ahead(r2, n) * Math.Sqrt(mu / r2.Length), r2.Length - MoonFrame.Radius);
            }
        }

        plan.Done = plan.Steps.Count == 0;
        foreach (var s in plan.Steps) plan.TotalDv += s.Dv;
        if (!plan.Done)
        {
            var last = plan.Steps[^1];
            (plan.TEnd, plan.REnd, plan.VEnd) = (last.Node.Time, last.R, last.VAfter);
        }
        return plan;
    }
}
