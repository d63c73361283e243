/*
 * Flies a craft to the tanker, refuels and backs away, driven by the Phase string. The flow is
 * orbit change, then phasing, then approach/docking, then refuelling, then backing off. The
 * constructor refuses bad starts and picks the first phase. Step dispatches on Phase each tick and
 * returns true when the run ends or the tanker is gone. WaitUntil tells the caller how far time
 * can jump in each phase.
 */
using LunarLander.Core;

namespace LunarLander.Core3D;

/// <summary>Rendezvous, refuel and back off: an orbit change if needed, phasing burns, the approach to
/// the tanker's port, docking, the fuel transfer and leaving the port.</summary>
public sealed class Rendezvous3DProgram : Program3D
{
    /// <summary>
    /// Set only during "orbit change"; cleared when that leg finishes.
    /// </summary>
    OrbitTransfer3D _transfer;
    ExecuteNode3D _node;
    /// <summary>
    /// The end-of-laps step still to be re-planned after the phasing burn; null once the closing
    /// burn has been queued.
    /// </summary>
    TransferStep _end;
    /// <summary>
    /// Counts phasing burns flown; capped by Rendezvous3D.MaxTrims.
    /// </summary>
    int _trims;
    double _dockedAt;

    public Rendezvous3DProgram(Sim3D sim)
    {
        Number = 12;
        var tk = sim.Tanker ?? throw new ProgramRefused("no tanker: call one (menu) or send one in the planner (T)");
        if (sim.Docked) throw new ProgramRefused("docked already");
        if (tk.Fuel <= 0) throw new ProgramRefused("the tanker is empty");
        var c = sim.Craft;
        var orb = Orbit3D.Elements(c.Pos, c.Vel, sim.Mu);
        if (orb.E >= 1) throw new ProgramRefused("orbit is unbound");
        if (orb.Periapsis - MoonFrame.Radius < 3000) throw new ProgramRefused("too low: get into orbit first");

        // Already close to the tanker: no orbit change is needed.
        if ((c.Pos - tk.Pos).Length <= 5000)
        {
            BeginPhasing(sim);
            return;
        }

        var plan = Rendezvous3D.Plan(sim, tk);
        if (plan.Problem != null) throw new ProgramRefused(plan.Problem);
        // TotalDv includes Rendezvous3D.ApproachBudget, so the approach reserve must fit too.
        if (!plan.FuelOk) throw new ProgramRefused(
            $"not enough fuel to reach the tanker ({Fmt.N(plan.TotalDv, 0)} of {Fmt.N(plan.DvAvailable, 0)} m/s)");

        if (!plan.Transfer.Done)
        {
            _transfer = new OrbitTransfer3D(sim, Rendezvous3D.OrbitOf(tk), OrbitFit.Precise);
            Phase = "orbit change";
            return;
        }
        BeginPhasing(sim);
    }

    /// <summary>Whether the craft is on its final approach to the port.</summary>
    public bool Approaching => Phase is "approach" or "docking";

    void BeginPhasing(Sim3D sim)
    {
        var c = sim.Craft;
        var tk = sim.Tanker;
        UsesThrottle = true;
        // Within 5 km, or after MaxTrims phasing burns, no more phasing is tried.
        if ((c.Pos - tk.Pos).Length < 5000 || _trims >= Rendezvous3D.MaxTrims)
        {
            BeginApproach();
            return;
        }
        // 60 s to the node and a little to burn.
        var tBurn = sim.Time + 60 + 30;
        var (r, v) = Orbit3D.Kepler(c.Pos, c.Vel, tBurn - sim.Time, sim.Mu);
        var (phase, end, problem) = Rendezvous3D.Phasing(r, v, tBurn, sim.Mu, tk, Rendezvous3D.Floor(sim));
        // Phasing returns a null burn both when the tanker is close enough and when no orbit
        // clears the terrain. The problem text is dropped, and both cases go to the approach.
        if (phase == null)
        {
            BeginApproach();
            return;
        }

        _trims++;
        _end = end;
        _node = new ExecuteNode3D(sim, phase.Node);
        Phase = "phasing";
    }

    void BeginApproach()
    {
        _node = null;
        _end = null;
        UsesThrottle = false;
        Phase = "approach";
    }

    public override bool Step(Autopilot3D ap, Sim3D sim, double dt)
    {
        var tk = sim.Tanker;
        if (tk == null)
        {
            sim.TranslateCmd = Vec3d.Zero;
            return true;
        }

        switch (Phase)
        {
        case "orbit change":
            if (!_transfer.Step(ap, sim, dt)) return false;
            _transfer = null;
            BeginPhasing(sim);
            return false;

        case "phasing":
            if (!_node.Step(ap, sim, dt)) return false;
            // With _end null, the closing burn has been flown. BeginPhasing then measures again
            // and may trim once more.
            if (_end == null) { BeginPhasing(sim); return false; }
            var c = sim.Craft;
            var tEnd = _end.Node.Time;
            // The closing burn is rebuilt from the craft's actual orbit rather than the planned
            // one, so errors from the first burn are absorbed.
            var (r, v) = Orbit3D.Kepler(c.Pos, c.Vel, tEnd - sim.Time, sim.Mu);
            var (tr, tv) = tk.StateAt(tEnd);
            // At the end of the laps, burn onto the tanker's orbit from where the craft actually is.
            var h = tr.Cross(tv);
            var pole = h.Normalized();
            var a = Orbit3D.Elements(tr, tv, sim.Mu).A;
            // Vis-viva speed for the tanker's semi-major axis at the craft's radius, directed
            // horizontally in the tanker's plane.
            var want = pole.Cross(r).Normalized() * Math.Sqrt(sim.Mu * (2 / r.Length - 1 / a));
            var (pro, normal, radial) = Maneuver3D.BurnFrame(r, v);
            var burn = new ManeuverNode3D(tEnd, (want - v).Dot(pro), (want - v).Dot(normal), (want - v).Dot(radial));
            _node = new ExecuteNode3D(sim, burn);
            _end = null;
            return false;

        case "approach":
        case "docking":
            if (sim.Docked)
            {
                sim.TranslateCmd = Vec3d.Zero;
                sim.RotateCmd = Vec3d.Zero;
                sim.ApTarget = null;
                _dockedAt = sim.Time;
                Phase = "refuelling";
                return false;
            }
            // Until the tanker has arrived, translation is held at zero.
            if (!tk.Here(sim.Time))
            {
                sim.TranslateCmd = Vec3d.Zero;
                return false;
            }
            Autopilot3DInfo.Steer(sim, -tk.PortAxis, tk.Att.BodyZ);
            var dock = sim.Dock();
            // Only the label changes under 30 m; the translation law is the same.
            Phase = dock.Range < 30 ? "docking" : "approach";
            sim.TranslateCmd = Rendezvous3D.ApproachTranslate(sim, 0);
            return false;

        case "refuelling":
            sim.TranslateCmd = Vec3d.Zero;
            if (!sim.Docked) return true;
            // When the transfer stops, the craft undocks and starts backing off.
            if (!sim.Transferring) { sim.Undock(); Phase = "backing off"; }
            return false;

        case "backing off":
            var geometry = sim.Dock();
            // Point the port away from the tanker and only release when the separation rate dies.
            Autopilot3DInfo.Steer(sim, -tk.PortAxis, tk.Att.BodyZ);
            // Under 40 m, full -Y translation is applied while Closing is above -0.3 m/s.
            if (geometry.Range < 40) sim.TranslateCmd = new Vec3d(0, geometry.Closing > -0.3 ? -1 : 0, 0);
            else
            {
                var sep = geometry.RelVel;
                // Beyond 40 m, the relative velocity is nulled; below 0.02 m/s the program ends.
                if (sep.Length < 0.02) { sim.TranslateCmd = Vec3d.Zero; return true; }
                // Asks for an acceleration of half the relative velocity per second, in body axes,
                // then scales it by the jets' acceleration into clamped stick fractions.
                var wantAcc = sim.Craft.Att.Conjugate.Rotate(-sep * 0.5);
                var accel = C.RcsTranslateForce / sim.Craft.Mass;
                var cmd = wantAcc / accel;
                sim.TranslateCmd = new Vec3d(Math.Clamp(cmd.X, -1, 1),
                                          Math.Clamp(cmd.Y, -1, 1),
                                          Math.Clamp(cmd.Z, -1, 1));
            }
            return false;
        }

        return false;
    }

    public override string Status(Sim3D sim)
    {
        if (sim.Tanker == null) return "no tanker";
        if (Phase is "approach" or "docking")
        {
            var dock = sim.Dock();
            return $"{Phase}: {Fmt.Dist(dock.Range)}, closing {Fmt.F(dock.Closing, 2)} m/s, {Fmt.F(dock.Lateral.Length, 2)} m off the axis";
        }
        return Phase switch
        {
            "orbit change" => $"orbit change: {_transfer.Status(sim)}",
            "phasing"      => $"phasing{(_trims > 1 ? $" (trim {_trims - 1})" : "")}: {_node.Status(sim)}",
            "refuelling"   => $"refuelling: {Fmt.N(sim.Craft.Fuel, 0)} of {Fmt.N(sim.FuelFull, 0)} kg",
            _ => $"{Phase}: {Fmt.Dist(sim.Dock().Range)}",
        };
    }

    /// <summary>
    /// During the approach beyond 200 m, the jump is the time to reach 150 m at the 2.5 m/s cap:
    /// 1150 m gives 400 s. Refuelling waits for the missing fuel at TransferRate.
    /// </summary>
    public override double? WaitUntil(Sim3D sim) => Phase switch
    {
        "orbit change" => _transfer.WaitUntil(sim),
        "phasing"      => _node.WaitUntil(sim),
        "approach"     => sim.Tanker is Tanker3D tk
                            ? !tk.Here(sim.Time) ? tk.ArriveTime
                              : sim.Dock().Range is var range && range > 200 ? sim.Time + (range - 150) / 2.5
                                                                             : sim.Time
                            : null,
        "refuelling"   => sim.Transferring ? sim.Time + (sim.FuelFull - sim.Craft.Fuel) / Sim3D.TransferRate : sim.Time,
        _              => sim.Time,
    };
}

/// <summary>Where it ends up, for the end screen: how the flight ended, the touchdown, the score and
/// what fuel is still in the tank.</summary>
public sealed class Outcome3D
{
    public FlightStatus Status;
    public TouchdownResult Touchdown;
    public double Distance;
    public ScoreBreakdown Score;
    public double FuelLeft, Met;
    public bool Assisted, AutopilotUsed;

    /// <summary>Fuel taken on from a tanker, and how much was transferred.</summary>
    public double ExtraFuel, FuelTransferred;
}
