using System;

namespace LunarLander.Core;

/// Full landing program from lunar orbit to touchdown: periapsis kill at safe
/// altitude, coast, then braking that stops horizontal motion exactly at the
/// target, then the vertical Touchdown handoff. Auto-warps to ignition.
public sealed class AutoLand : Program
{
    private readonly ExecuteNode? _nodeProg;
    private readonly Touchdown _touchdown;

    public AutoLand(Simulation sim)
    {
        Number = 1;
        var craft = sim.Craft;
        // Orbit elements decide the starting phase: a bound orbit with periapsis more than 30 km
        // above the mean radius goes through a deorbit burn first.
        var orbit = Physics.Elements(craft.X, craft.Y, craft.Vx, craft.Vy, sim.Mu);
        var (_, frame) = Guidance.LocalFrame(craft.X, craft.Y);
        // Horizontal speed is the velocity projected on the local frame axis; only its magnitude
        // matters for choosing coast versus approach.
        var vHoriz = Math.Abs(craft.Vx * frame.X + craft.Vy * frame.Y);
        _touchdown = new Touchdown(sim, speedFix: false);
        // high orbit with periapsis still well up: just drop periapsis to a safe
        // real orbit and come around; ExecuteNode owns warp control here too
        if (orbit.E < 1 && orbit.Periapsis - sim.Terrain.Radius > 30000)
        {
            _nodeProg = new Deorbit(sim);
            Phase = "deorbit";
            return;
        }
        // Fast sideways above 1500 m still needs the coast-and-brake sequence; anything slower or
        // lower goes straight to the vertical program.
        if (vHoriz > 75 && sim.AltitudeTerrain() > 1500)
        {
            Phase = "coast";
            return;
        }
        Phase = "approach";
    }

    /// Seconds until braking must start, from the completion check. Used by
    /// the coast check interval, the warp driver, and the HUD countdown.
    private double? TimeToIgnition(Simulation sim)
    {
        // Null until the first range-error check has run, so the warp driver and HUD show no
        // countdown before then.
        if (_err == null) return null;
        var craft = sim.Craft;
        var (_, frame) = Guidance.LocalFrame(craft.X, craft.Y);
        // Clamped to 1 m/s so the division below never blows up near a hover.
        var vHoriz = Math.Max(Math.Abs(craft.Vx * frame.X + craft.Vy * frame.Y), 1);
        // Extrapolates the last measured stop error by distance flown since it was taken, e.g.
        // 12000 m measured 5 s ago at 1600 m/s gives 4000 m.
        var err = _err.Value - vHoriz * (sim.Time - _errTime);
        // Braking starts at 3000 m of error, matching the coast switch; with 4000 m left at 1600
        // m/s that is 0.625 s, never negative.
        return Math.Max(0, (err - C.BrakeIgniteShort) / vHoriz);
    }

    public override double? WaitUntil(Simulation sim)
    {
        if (Phase == "deorbit") return _nodeProg!.WaitUntil(sim);
        if (Phase == "coast")
        {
            var eta = TimeToIgnition(sim);
            // Aims warp 20 s before ignition so the craft drops out of warp with time to settle
            // attitude.
            if (eta != null) return sim.Time + eta.Value - 20;
        }
        return null;
    }

    public override string Status(Simulation sim)
    {
        if (Phase == "deorbit") return "deorbit: " + _nodeProg!.Status(sim);
        if (Phase == "coast")
        {
            var eta = TimeToIgnition(sim);
            return "coast to braking" + (eta == null ? "" : ", ignition in " + Fmt.N(eta.Value, 0) + " s");
        }
        if (Phase == "braking") return "braking " + _brakeStatus;
        return _touchdown.Status(sim);
    }

    // ---- coast-and-brake ----

    private double? _err;
    private double _errTime;
    private string _brakeStatus = "";

    /// Attitude for braking: retrograde component balancing gravity (pointing
    /// along the thrust needed to cancel velocity and hold orbit-plus-drop).
    private double BrakeDirection(Simulation sim, double throttle)
    {
        var craft = sim.Craft;
        // Braking targets the radius of the landing site, not the mean surface.
        var r = sim.Terrain.Radius + sim.Terrain.TargetHeight;
        var (gx, gy) = Guidance.BrakingAccel(craft.X, craft.Y, craft.Vx, craft.Vy,
            craft.Mass, craft.Params.MaxThrust * throttle, sim.Mu, r);
        return Math.Atan2(gy, gx);
    }

    public override bool Step(Autopilot ap, Simulation sim, double dt)
    {
        var craft = sim.Craft;
        if (Phase == "deorbit")
        {
            // Checking immediately on entering coast avoids waiting a full interval with no
            // ignition estimate.
            if (_nodeProg!.Step(ap, sim, dt)) { Phase = "coast"; _nextCheck = sim.Time; }
            return false;
        }
        if (Phase == "coast")
        {
            sim.Throttle = 0;
            // Pre-points along the full-throttle braking vector while coasting so the burn starts
            // aligned.
            AutopilotUtil.Steer(sim, BrakeDirection(sim, 1));
            if (sim.Time >= _nextCheck)
            {
                var (status, err, _) = Guidance.BrakingRangeError(sim);
                _err = err; _errTime = sim.Time;
                var eta = TimeToIgnition(sim)!.Value;
                // Recheck more often as ignition nears: a tenth of the remaining time, between
                // 0.25 s and 60 s; 300 s out checks every 30 s.
                _nextCheck = sim.Time + Math.Max(0.25, Math.Min(60, 0.1 * eta));
                // A predicted crash also forces braking right away regardless of remaining range.
                if (status == "crash" || err <= C.BrakeIgniteShort)
                {
                    Phase = "braking";
                    _nextCheck = sim.Time;      // immediate, with throttle on
                }
            }
            return false;
        }
        if (Phase == "braking")
        {
            if (sim.Time >= _nextCheck)
            {
                var (status, err, _) = Guidance.BrakingRangeError(sim);
                _err = err; _errTime = sim.Time;
                // err sign: +long (overshoot), -short.
                // overshoot: trim throttle down; otherwise hold full.
                _trim = status == "ok" && err > C.BrakeTargetShort ? C.BrakeTrimThrottle : 1.0;
                _nextCheck = sim.Time + C.BrakeRecheck;
            }
            var attAngle = AutopilotUtil.Steer(sim, BrakeDirection(sim, _trim));
            // Thrust only when within 20 degrees of the commanded direction, so an off-axis burn
            // never pushes the wrong way.
            sim.Throttle = attAngle < M.Radians(20) ? _trim : 0;
            // done when horizontal speed is low or the ground is close
            var (_, frame) = Guidance.LocalFrame(craft.X, craft.Y);
            var vh = craft.Vx * frame.X + craft.Vy * frame.Y;
            _brakeStatus = Fmt.N(Math.Abs(vh), 0) + " m/s across, stop "
                + Fmt.SN(_err ?? 0, 0) + " m short";
            // Hands over below 25 m/s horizontal or 150 m above terrain, whichever comes first.
            if (Math.Abs(vh) < C.BrakeEndSpeed || sim.AltitudeTerrain() < 150) Phase = "approach";
            return false;
        }
        // approach + final: the proven vertical program, autopilot drives it
        _touchdown.Step(ap, sim, dt);
        // Phase mirrors the touchdown program so status and the HUD follow its stages.
        Phase = _touchdown.Phase;
        return false;
    }
    private double _nextCheck;
    private double _trim = 1;
}
