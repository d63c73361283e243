using System;
using System.Collections.Generic;

namespace LunarLander.Core;

/// Bolt-on automation over the assisted-manual controls: a Program steers
/// (via AutopilotUtil) and optionally drives the throttle, and this layer
/// handles engage/disengage, reason-attributed refusals and time-warp
/// awareness. Engaging an autopilot turns SAS off.
public sealed class Autopilot : IController
{
    public Program? Program;
    /// Human message when a program couldn't engage
    public string Message = "";

    public bool Active => Program != null;
    public bool ControlsThrottle => Program is { UsesThrottle: true };
    public string Name() => Program != null
        ? AutopilotUtil.ProgramNames.GetValueOrDefault(Program.Number, "") : "OFF";

    public bool Engage(Simulation sim, int number)
    {
        Program program;
        try
        {
            program = number switch
            {
                1 => new AutoLand(sim),
                2 => new Touchdown(sim, speedFix: true),
                3 => sim.Node is null ? throw new ProgramRefused("no maneuver node planned (N or click the orbit)") : new ExecuteNode(sim),
                4 => new Circularize(sim),
                5 => new Deorbit(sim),
                6 => new HoldAttitude(6, AutopilotUtil.RetrogradeAngle, "holding retrograde"),
                7 => new HoldAttitude(7, AutopilotUtil.UprightAngle, "holding upright"),
                _ => null!,
            };
            if (program == null) return false;
        }
        catch (ProgramRefused e)
        {
            Message = AutopilotUtil.ProgramNames.GetValueOrDefault(number, "Autopilot") + ": " + e.Message;
            sim.Message = Message;
            return false;
        }
        Program = program;
        sim.Controller = this;
        // an engaged autopilot disengages the SAS itself: leaving it on only
        // masks tuning and the cockpit switch stops meaning anything (it can
        // be turned on again afterwards to damp a touchdown)
        sim.Sas = false;
        sim.ZeroingRotation = false;
        // Indexed directly: only numbers that built a program reach here.
        sim.Message = "Autopilot: " + AutopilotUtil.ProgramNames[number];
        return true;
    }

    /// Pilot takeover or engine died; back to manual
    public void Disengage(Simulation sim, string reason = "")
    {
        if (Program == null) return;
        var name = Name();
        Program = null;
        sim.RotateCmd = 0;
        sim.ApTarget = null;
        // Only clears the controller slot if this autopilot still owns it, leaving any other
        // controller in place.
        if (ReferenceEquals(sim.Controller, this)) sim.Controller = null;
        sim.Message = "Autopilot off (" + name + (reason.Length > 0 ? ": " + reason : "") + ")";
    }

    public string Status(Simulation sim) => Program?.Status(sim) ?? "";

    public void Step(Simulation sim, double dt)
    {
        var program = Program;
        if (program == null) return;
        // a throttling program near the ground flies with assist on
        if (program.UsesThrottle && sim.AltitudeMean() < sim.Terrain.MaxHeight + C.AssistAltitude && sim.AltitudeTerrain() < C.AssistAltitude)
            sim.Assisted = true;
        if (program.Step(this, sim, dt)) Disengage(sim, "complete");
    }

    /// Active-assist warp policy: cruise warp toward the program's wait target;
    /// zero when the program is throttling or the craft is spinning.
    public void FrameUpdate(Simulation sim)
    {
        var program = Program;
        if (program == null) return;
        if (sim.Status != FlightStatus.Flying)
        {
            // Once the craft has landed or crashed the program is dropped silently, without a
            // message.
            Program = null;
            sim.ApTarget = null;
            return;
        }
        var wait = program.WaitUntil(sim);
        if (wait == null)
        {
            // A program that waits for nothing but throttles must fly at real time; non-throttling
            // holds keep whatever warp the pilot chose.
            if (sim.WarpIndex != 0 && program.UsesThrottle) sim.WarpIndex = 0;
            return;
        }
        if (Math.Abs(sim.Craft.Omega) > M.Radians(0.5))
        {
            sim.WarpIndex = 0;          // something's wrong; don't skip through a spin
            return;
        }
        var delta = wait.Value - sim.Time;
        var index = 0;
        for (var i = 0; i < C.TimeWarpLevels.Length; i++)
        {
            // Picks the highest level that still leaves at least five real seconds before the
            // target; levels are assumed ascending.
            if (delta / C.TimeWarpLevels[i] >= C.ApWarpMinRealTime) index = i;
        }
        // Any warp above zero also requires the quick altitude check to pass.
        if (index != 0 && !sim.QuickAltitudeAboveLimit()) index = 0;    // physics insurance
        sim.WarpIndex = index;
    }
}
