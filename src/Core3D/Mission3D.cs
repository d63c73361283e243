using System;
using LunarLander.Core;

namespace LunarLander.Core3D;

// A mission from the orbit you start in to the ground, on one command: a refuel at the tanker, a planned
// burn or an orbit change first when asked for, then a wait for the pass over the site and the descent.
public sealed class Mission3D : Program3D
{
    // The orbit the mission change must end in has to be at least this high.
    public const double MinAltitude = 40000;

    readonly TargetOrbit _tg;   // the orbit after the coast and the burn; null when already in it
    Rendezvous3DProgram _rendezvous;  // catching the tanker, for a mission that starts with a refuel (ViaTanker)
    OrbitTransfer3D _transfer;        // the orbit change, when there is one
    public bool InTransfer => _transfer != null;     // the orbit change is running

    public bool ViaTanker { get; }   // the mission starts with a refuel at the tanker

    // whether a stop at the tanker works: the fuel left on reaching it plus the tanker's fuel must cover
    // the landing from the tanker's orbit
    public static TankerStop PlanTankerStop(Sim3D sim)
    {
        var tk = sim.Tanker;
        if (tk == null) return new TankerStop(null, null, 0, 0, "no tanker");
        if (tk.Fuel <= 0) return new TankerStop(null, null, 0, 0, "the tanker is empty");
        // one metre of slack, so a tanker at exactly the minimum is not turned away by rounding
        if (tk.Elements.Periapsis - MoonFrame.Radius < MinAltitude - 1)
            return new TankerStop(null, null, 0, 0,
                "the tanker's orbit is too low for the mission (" + Fmt.Dist(MinAltitude) + " or more)");
        var craft = sim.Craft;
        var plan = Rendezvous3D.Plan(sim, tk);
        if (plan.Problem != null) return new TankerStop(plan, null, 0, 0, plan.Problem);
        double ve = craft.Params.ExhaustVelocity;
        // only the fuel carried past the dry mass counts, and it never goes negative: a plan that
        // arrives lighter than the dry mass leaves nothing aboard
        double aboard = Math.Max(0, plan.MassAtTanker - craft.Params.DryMass);
        // the tanks take no more than the full load, whatever the tanker has; the landing budget
        // is then worked from that mass by the rocket equation
        double full = Math.Min(sim.FuelFull, aboard + tk.Fuel);
        double available = ve * Math.Log((craft.Params.DryMass + full) / craft.Params.DryMass);
        var (tp, tv) = tk.StateAt(plan.DockTime);
        // the landing is judged from the tanker's state at docking, with 600 s added to the start
        // time for the transfer of fuel
        var budget = LandingBudget.From(sim, tp, tv, plan.DockTime + 600);
        // the checks go in order, and only the first that fails is reported: reaching the tanker,
        // then any landing at all, then the fuel for it
        string bad = !plan.FuelOk
            ? $"not enough fuel to reach the tanker ({Fmt.N(plan.TotalDv, 0)} of {Fmt.N(plan.DvAvailable, 0)} m/s)"
            : budget == null ? "no landing from the tanker's orbit"
            : budget.Total > available
                ? $"not enough fuel even on full tanks ({Fmt.N(budget.Total, 0)} of {Fmt.N(available, 0)} m/s for the landing)"
            : null;
        return new TankerStop(plan, budget, full, available, bad);
    }

    ExecuteNode3D _burn;    // the change of orbit, when there is one to plan
    AutoLand3D _land;
    LandingBudget _budget;
    double _startLanding;

    public TargetOrbit Target => _tg;    // the orbit the burn ends in and the descent is based on

    public Mission3D(Sim3D sim, TargetOrbit tg, ManeuverNode3D burn = null)
    {
        Number = 11;              // the full mission

        if (!sim.HasSite) throw new ProgramRefused("no landing site (set one in the planner, U)");
        var craft = sim.Craft;
        if (Orbit3D.Elements(craft.Pos, craft.Vel, sim.Mu).E >= 1)
            throw new ProgramRefused("orbit is unbound");
        if (sim.Docked) throw new ProgramRefused("docked: let the tanks fill, then undock");

        // a tanker with fuel comes first, then a planned burn, else the orbit change to the target orbit
        var tank = sim.Tanker;
        // an empty tanker is passed over and the mission goes on as if there were none; a tanker
        // that can't be used refuses the mission outright
        if (tank != null && tank.Fuel > 0)
        {
            var stop = PlanTankerStop(sim);
            if (stop.Problem != null) throw new ProgramRefused("via the tanker: " + stop.Problem);
            ViaTanker = true;
            // the target set here is the tanker's orbit, not the one passed in, and the tg
            // argument is left unused
            _tg = Rendezvous3D.OrbitOf(tank);   // catching it means meeting where it is, in its plane
            _rendezvous = new Rendezvous3DProgram(sim);
            Phase = "tanker";
            return;
        }
        if (burn != null)
        {
            var setup = OrbitSetup.Plan(sim, burn);
            if (setup.Problem != null) throw new ProgramRefused(setup.Problem);
            if (setup.Landing == null) throw new ProgramRefused("no landing from the orbit after the burn");
            if (!setup.FuelOk)
                throw new ProgramRefused(
                    $"not enough fuel for the burn and the landing (about {Fmt.N(setup.BurnDv + setup.Landing.Total, 0)} of {Fmt.N(setup.DvOnBoard, 0)} m/s)");
            _burn = new ExecuteNode3D(sim, burn);
            Phase = "burn";
            return;
        }

        // the fuel left, for the budget
        double avail = craft.Params.ExhaustVelocity * Math.Log(craft.Mass / Math.Max(1, craft.Mass - craft.Fuel));

        // the orbit the descent starts from, and the transfer to it when there is one
        double transfer = 0;
        Vec3d r = craft.Pos, v = craft.Vel;
        double t = sim.Time;
        if (tg != null)
        {
            // the transfer to the target orbit, unless already in it
            var tr = Transfer3D.Plan(sim, tg, false);
            if (tr.Problem != null) throw new ProgramRefused(tr.Problem);
            if (!tr.Done)
            {
                // the height floor applies only when a transfer is needed, so staying in a lower
                // orbit is still allowed
                if (tg.Altitude < MinAltitude)
                    throw new ProgramRefused("for the whole mission pick an orbit of "
                        + Fmt.Dist(MinAltitude) + " or more");
                transfer = tr.TotalDv;
                // the descent budget is worked from the state where the transfer ends, not from
                // where the craft is now
                v = tr.VEnd; r = tr.REnd; t = tr.TEnd;
            }
        }

        // what the descent needs from that orbit, and what the fuel has to cover
        var budget = LandingBudget.From(sim, r, v, t)
            ?? throw new ProgramRefused("no landing from this orbit");
        // the transfer and the landing together must fit in the fuel on board, with nothing kept
        // in reserve here
        double need = transfer + budget.Total;
        if (need > avail)
            throw new ProgramRefused(
                $"not enough fuel for the whole mission (about {Fmt.N(need, 0)} of {Fmt.N(avail, 0)} m/s); send a tanker (T in the planner) or load more with the fuel override (F)");

        _tg = tg;
        if (transfer > 0)
        {
            _transfer = new OrbitTransfer3D(sim, tg, OrbitFit.Normal);   // the wait and the descent start when the orbit change is done
            Phase = "orbit change";
            return;
        }

        BeginWait(sim);
    }

    void BeginWait(Sim3D sim)
    {
        var craft = sim.Craft;
        // worked again from the current state, since the burn, the transfer or the docking has
        // moved the craft
        _budget = LandingBudget.From(sim, craft.Pos, craft.Vel, sim.Time);
        // a low orbit starts the descent 0.3 of a period before the pass, a higher one 0.9
        var el = Orbit3D.Elements(craft.Pos, craft.Vel, sim.Mu);
        bool lowOrbit = el.Periapsis - MoonFrame.Radius <= 30000;
        // with no budget the landing starts at once; with a 7200 s period in a low orbit it starts
        // 2160 s before the pass
        _startLanding = _budget == null ? sim.Time
            : (lowOrbit ? _budget.Pass.Time - 0.3 * el.Period : _budget.Pass.Time - 0.9 * el.Period);
        Phase = "wait";
        // a start time already past, or within a second, skips the wait
        if (_startLanding <= sim.Time + 1) BeginLanding(sim);
    }

    void BeginLanding(Sim3D sim)
    {
        _land = new AutoLand3D(sim);
        Phase = "land";
    }

    // the phases in order: tanker, burn, orbit change, wait, landing
    public override bool Step(Autopilot3D ap, Sim3D sim, double dt)
    {
        if (_rendezvous != null)
        {
            if (_rendezvous.Step(ap, sim, dt))
            {
                _rendezvous = null;                      // fuelled: on to the wait
                // the rendezvous leaves a translation command set, and it is cleared so the craft
                // does not drift through the wait
                sim.TranslateCmd = Vec3d.Zero;
                BeginWait(sim);
            }
            return false;
        }
        if (_burn != null)
        {
            if (_burn.Step(ap, sim, dt))                // the burn to the orbit, then the wait and the descent
            {
                _burn = null;
                BeginWait(sim);                         // the descent's fit is measured from the burn's end
            }
            return false;
        }
        if (_transfer != null)
        {
            if (_transfer.Step(ap, sim, dt)) { _transfer = null; BeginWait(sim); }  // the wait and the descent follow the orbit change
            return false;
        }
        if (_land == null)
        {
            // during the wait the engine and the rotation are held idle, and the autopilot target
            // is cleared
            sim.Throttle = 0;
            sim.RotateCmd = Vec3d.Zero;
            sim.ApTarget = null;
            if (sim.Time >= _startLanding) BeginLanding(sim);
            return false;
        }
        return _land.Step(ap, sim, dt);
    }

    public override string Status(Sim3D sim)
    {
        if (_rendezvous != null) return "to the tanker, " + _rendezvous.Phase + ": " + _rendezvous.Status(sim);
        if (_burn != null) return "your burn, " + _burn.Status(sim);
        if (_transfer != null) return "orbit change, " + _transfer.Status(sim);
        if (_land == null)
        {
            string fit = _budget == null ? "" : (_budget.OverSite ? "over the site" : Fmt.Dist(Math.Abs(_budget.Pass.Crossrange)) + " off, plane fix");
            return "waiting for the pass (" + fit + "), landing starts in " + Fmt.Time(_startLanding - sim.Time);
        }
        return "landing, " + _land.Status(sim);
    }

    public override double? WaitUntil(Sim3D sim)
    {
        if (_rendezvous != null) return _rendezvous.WaitUntil(sim);
        if (_burn != null) return _burn.WaitUntil(sim);
        if (_transfer != null) return _transfer.WaitUntil(sim);
        // time-warp may run up to the start of the landing
        if (_land == null) return _startLanding;
        return _land.WaitUntil(sim);
    }
}
