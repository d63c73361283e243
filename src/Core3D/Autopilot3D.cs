using System;
using System.Collections.Generic;
using LunarLander.Core;

namespace LunarLander.Core3D;

/// <summary>The autopilot front end: one active <see cref="Program3D"/>, its wait/warp logic, and the rule that
/// it turns off once the ship is no longer flying.</summary>
public sealed class Autopilot3D : IController3D
{
    public string Message = "";
    public Program3D Program;
    public FlybyTarget Flyby;
    public TargetOrbit Transfer;
    public ManeuverNode3D MissionBurn;
    public bool ManualWarp; // the player warped by button: stop arming warp until the program turns off

    public bool Active => Program != null;
    /// <summary>Program 6/7 hold attitude only; the burns and landers own the throttle.</summary>
    public bool ControlsThrottle => Program != null && Program.UsesThrottle;
    public string Name() => Program != null ? Autopilot3DInfo.Names.GetValueOrDefault(Program.Number, "") : "OFF";

    /// <summary>1, 5, 8, 11 work against the landing site.</summary>
    public static bool NeedsSite(int number) => number is 1 or 5 or 8 or 11;

    private static Program3D Make(Sim3D sim, int number, FlybyTarget flyby, TargetOrbit transfer, ManeuverNode3D burn = null)
    {
        if (NeedsSite(number) && !sim.HasSite)
            throw new ProgramRefused("no landing site (set one in the planner, U)");
        return number switch
        {
            1 => new AutoLand3D(sim),
            2 => new Touchdown3D(sim, true),
            3 => new ExecuteNode3D(sim),
            4 => new Circularize3D(sim),
            5 => new Deorbit3D(sim),
            6 => new HoldAttitude3D(6, Autopilot3DInfo.Retrograde, "holding retrograde"),
            7 => new HoldAttitude3D(7, Autopilot3DInfo.Upright, "holding upright"),
            8 => new AlignPlane3D(sim),
            9 => new FlybyProgram(sim, flyby),
            10 => new OrbitTransfer3D(sim, transfer, OrbitFit.Normal),
            11 => new Mission3D(sim, transfer, burn),
            12 => new Rendezvous3DProgram(sim),
            _ => throw new ProgramRefused("no such program"),
        };
    }

    /// <summary>Whether program 1-12 could start right now, without starting it: null when it could, otherwise the
    /// refusal (flying, no target, no node...).</summary>
    public static string Unavailable(Sim3D sim, int number, FlybyTarget flyby = null, TargetOrbit transfer = null)
    {
        if (sim.Status != FlightStatus.Flying) return "not flying";
        if (number == 3 && sim.Node == null) return "no node planned";
        if (number is 6 or 7) return null; // attitude holds, no inputs
        // Make plans and installs nodes as a side effect; the finally restores the player's node
        // whatever happens.
        ManeuverNode3D saved = sim.Node;   // Make() plans a node for the maneuver programs; this is only a test
        try
        {
            // The built program is thrown away; only whether it refuses matters.
            Make(sim, number, flyby, transfer);
            return null;
        }
        catch (ProgramRefused r)
        {
            return r.Message;
        }
        finally
        {
            sim.Node = saved;
        }
    }

    public bool Engage(Sim3D sim, int number)
    {
        Program3D prog;
        try
        {
            if (sim.Status != FlightStatus.Flying) throw new ProgramRefused("not flying");
            prog = Make(sim, number, Flyby, Transfer, MissionBurn);
        }
        catch (ProgramRefused r)
        {
            Message = Autopilot3DInfo.Names.GetValueOrDefault(number, "Autopilot") + ": " + r.Message;
            sim.Message = Message;
            return false;
        }
        Program = prog;
        ManualWarp = false;
        sim.Controller = this;
        sim.Sas = false; // the autopilot flies the ship
        sim.ZeroingRotation = false;
        // The score warning appears only on the first engagement of the flight.
        sim.Message = "Autopilot: " + Autopilot3DInfo.Names[number] + (sim.AutopilotUsed ? "" : "  (the landing score is halved)");
        sim.AutopilotUsed = true;
        return true;
    }

    public void Disengage(Sim3D sim, string reason = "")
    {
        if (Program == null) return;
        string name = Name();
        Program = null;
        // Rotation and translation commands are zeroed so the ship does not keep turning after the
        // autopilot lets go.
        sim.RotateCmd = Vec3d.Zero; // only autopilot-driven rotation; manual rotation keys clear themselves
        sim.TranslateCmd = Vec3d.Zero;
        sim.ApTarget = null;
        // Another controller may have taken over; only clear the slot if it is still this one.
        if (ReferenceEquals(sim.Controller, this)) sim.Controller = null;
        sim.Message = "Autopilot off (" + name + (reason.Length > 0 ? ": " + reason : "") + ")";
    }

    public string Status(Sim3D sim) => Program?.Status(sim) ?? "";

    public void Step(Sim3D sim, double dt)
    {
        Program3D prog = Program;
        if (prog == null) return;
        // Assisted is set while a throttle-owning program flies below 5 km, and never cleared
        // here.
        if (prog.UsesThrottle && sim.AltitudeTerrain() < C.AssistAltitude) sim.Assisted = true;
        if (prog.Step(this, sim, dt)) Disengage(sim, "complete");
    }

    public void FrameUpdate(Sim3D sim)
    {
        Program3D prog = Program;
        if (prog == null) return;
        // No longer flying: turn the autopilot off.
        if (sim.Status != FlightStatus.Flying)
        {
            // Not Disengage, so the message the flight ended with is kept.
            Program = null;
            sim.ApTarget = null;
            return;
        }
        if (ManualWarp) return; // the player took the warp buttons
        double? wait = prog.WaitUntil(sim);
        if (wait == null)
        {
            // Attitude holds leave the player's warp alone; programs that need the throttle force
            // normal speed.
            if (sim.WarpIndex != 0 && prog.UsesThrottle) sim.WarpIndex = 0;
            return;
        }
        // Warp waits until rotation has settled below half a degree per second.
        if (sim.Craft.Rate.Length > 0.5 * Math.PI / 180) { sim.WarpIndex = 0; return; }
        double toGo = wait.Value - sim.Time;
        int w = 0;
        for (int i = 0; i < C.TimeWarpLevels.Length; i++)
            if (toGo / C.TimeWarpLevels[i] >= 5) w = i;
        // Warp is allowed only above the altitude limit.
        if (w != 0 && !sim.QuickAltitudeAboveLimit()) w = 0;
        sim.WarpIndex = w;
    }
}
