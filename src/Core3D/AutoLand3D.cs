/*
 * Runs the automatic landing as a chain of phases: align, deorbit, coast, braking, then approach.
 * The constructor picks the first phase from the current orbit. A bound orbit with periapsis more
 * than 30 km above the radius starts with a plane-align node (only if the next pass misses by over
 * AlignAbove and a node exists) or a deorbit node. A fast, high craft starts coasting; anything
 * else goes straight to approach. Node phases run through ExecuteNode3D, and the final descent
 * runs through Touchdown3D, whose phase is then copied here. _err and _errTime hold the latest
 * braking-miss prediction, shared by Step, WaitUntil and Status.
 */
using System;
using LunarLander.Core;

namespace LunarLander.Core3D;

/// <summary>1) AUTO-LAND: from orbit, align the plane over the site if the next pass misses it, then deorbit;
/// coast to the braking point, shed horizontal speed, then hand over to <see cref="Touchdown3D"/>.</summary>
public sealed class AutoLand3D : Program3D
{
    private ExecuteNode3D _nodeProg; // align or deorbit
    private readonly Touchdown3D _touchdown;
    private double _nextCheck;
    /// <summary>
    /// Predicted braking miss in metres from the last range check. It stays null until the first
    /// coast check, so WaitUntil holds warp down until then.
    /// </summary>
    private double? _err;
    private double _errTime;
    private string _brakeStatus = "";
    /// <summary>
    /// Throttle used while braking: C.BrakeTrimThrottle when the last check was "ok" with miss
    /// above C.BrakeTargetShort, otherwise 1.0.
    /// </summary>
    private double _trim = 1.0;

    /// <summary>
    /// Braking starts once the predicted miss is at most this many metres.
    /// </summary>
    private const double BrakeLead = 3000.0;

    public const double AlignAbove = 300.0; // crossrange miss of the next pass above which the plane is aligned first

    public AutoLand3D(Sim3D sim)
    {
        Number = 1;
        Craft3D c = sim.Craft;
        OrbitElements3D el = Orbit3D.Elements(c.Pos, c.Vel, sim.Mu);
        _touchdown = new Touchdown3D(sim, holdPosition: false);
        if (el.E < 1.0 && el.Periapsis - MoonFrame.Radius > 30000.0)
        {
            var pass = Maneuver3D.NextPass(sim, 0.25 * el.Period + 60);
            if (Math.Abs(pass.Crossrange) > AlignAbove)
            {
                ManeuverNode3D align = Maneuver3D.PlaneAlign(sim);
                if (align != null)
                {
                    _nodeProg = new ExecuteNode3D(sim, align);
                    Phase = "align";
                    return;
                }
            }
            _nodeProg = new ExecuteNode3D(sim, Maneuver3D.PlanDeorbit(sim));
            Phase = "deorbit";
        }
        else if (sim.HorizontalVelocity.Length > 75.0 && sim.AltitudeTerrain() > 1500.0)
        {
            Phase = "coast";
        }
        else Phase = "approach";
    }

    private double? TimeToIgnition(Sim3D sim)
    {
        if (_err == null) return null;
        // The speed is floored at 1 m/s so the division below never uses zero.
        double vH = Math.Max(sim.HorizontalVelocity.Length, 1.0);
        // Extrapolates the stored miss at the current speed. For example, err 30000 m, vH 1500 m/s
        // and 4 s since the check give aimed 24000, so (24000 - 3000) / 1500 = 14 s; a negative
        // result is clamped to 0.
        double aimed = _err.Value - vH * (sim.Time - _errTime);
        return Math.Max(0, (aimed - BrakeLead) / vH);
    }

    public override double? WaitUntil(Sim3D sim)
    {
        if (Phase is "align" or "deorbit") return _nodeProg.WaitUntil(sim);
        if (Phase == "coast")
        {
            double? ti = TimeToIgnition(sim);
            // Warp is aimed 20 s before the estimated ignition.
            return ti == null ? null : sim.Time + ti.Value - 20;
        }
        return null;
    }

    public override string Status(Sim3D sim)
    {
        if (Phase == "align") return "align plane: " + _nodeProg.Status(sim);
        if (Phase == "deorbit") return "deorbit: " + _nodeProg.Status(sim);
        if (Phase == "coast") return "coast to braking" + (TimeToIgnition(sim) is double ti ? ", ignition in " + Fmt.N(ti, 0) + " s" : "");
        if (Phase == "braking") return "braking " + _brakeStatus;
        return _touchdown.Status(sim);
    }

    /// <summary>The braking thrust direction for a given throttle, aimed at where the site will be.</summary>
    private Vec3d BrakeDirection(Sim3D sim, double throttle)
    {
        Craft3D c = sim.Craft;
        double dAlt = Guidance3D.BrakeAltitude(sim, c.Pos, c.Vel, sim.Time);
        return Guidance3D.BrakingAccel(c.Pos, c.Vel, sim.SurfaceVelocity(c.Pos), c.Mass, c.Params.MaxThrust * throttle,
            sim.Mu, dAlt, sim.SiteInertialAt(sim.Time));
    }

    public override bool Step(Autopilot3D ap, Sim3D sim, double dt)
    {
        if (Phase == "align")
        {
            if (_nodeProg.Step(ap, sim, dt))
            {
                _nodeProg = new ExecuteNode3D(sim, Maneuver3D.PlanDeorbit(sim));
                Phase = "deorbit";
            }
            return false;
        }
        if (Phase == "deorbit")
        {
            // Setting _nextCheck to now makes the first coast step run a range check at once.
            if (_nodeProg.Step(ap, sim, dt)) { Phase = "coast"; _nextCheck = sim.Time; }
            return false;
        }
        if (Phase == "coast")
        {
            sim.Throttle = 0;
            // The craft is pointed along the full-throttle braking direction while coasting, so
            // ignition does not wait on a turn.
            Autopilot3DInfo.Steer(sim, BrakeDirection(sim, 1.0), -sim.LocalUp);
            if (sim.Time >= _nextCheck)
            {
                (string code, double miss, _) = Guidance3D.BrakingRangeError(sim, 1.0);
                _err = miss;
                _errTime = sim.Time;
                // This is never null here, because _err was just set.
                double ti = TimeToIgnition(sim)!.Value;
                // Checks are spaced at a tenth of the time to ignition, clamped to 0.25..60 s; for
                // example, 200 s to ignition gives a recheck in 20 s.
                _nextCheck = sim.Time + Math.Max(0.25, Math.Min(60, 0.1 * ti));
                if (code == "crash" || miss <= BrakeLead) { Phase = "braking"; _nextCheck = sim.Time; }
            }
            return false;
        }
        if (Phase == "braking")
        {
            if (sim.Time >= _nextCheck)
            {
                (string code, double miss, _) = Guidance3D.BrakingRangeError(sim, 1.0);
                _err = miss;
                _errTime = sim.Time;
                _trim = code == "ok" && miss > C.BrakeTargetShort ? C.BrakeTrimThrottle : 1.0;
                _nextCheck = sim.Time + C.BrakeRecheck;
            }
            double err = Autopilot3DInfo.Steer(sim, BrakeDirection(sim, _trim), -sim.LocalUp);
            // Thrust is applied only while the craft points within 30° of the braking direction.
            sim.Throttle = err < (30 * Math.PI / 180) ? _trim : 0;
            double vH = sim.HorizontalVelocity.Length;
            _brakeStatus = Fmt.N(vH, 0) + " m/s across, stop " + Fmt.SN(_err ?? 0, 0) + " m short";
            // Braking hands over once horizontal speed falls below C.BrakeEndSpeed or terrain
            // altitude falls below 150 m.
            if (vH < C.BrakeEndSpeed || sim.AltitudeTerrain() < 150) Phase = "approach";
            return false;
        }

        _touchdown.Step(ap, sim, dt);
        // Copying the touchdown phase makes Status and WaitUntil take their default branches.
        Phase = _touchdown.Phase;
        return false;
    }
}
