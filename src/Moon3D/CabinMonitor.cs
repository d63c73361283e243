using System;
using System.Collections.Generic;
using LunarLander.Core;
using LunarLander.Core3D;

namespace LunarLander.Moon3D;

/// <summary>
/// Watches the 3D flight for what the cabin hears: the engine, the jets and the fuel pump as levels,
/// and the one-shot cues (contact light, fuel warnings, master alarm, touchdown or crash, the tanker's
/// latch, bump and release), each once per event, with the words for the message line.
/// </summary>
public sealed class CabinMonitor
{
    /// <summary>The surface-sensing probes hang this far below the footpads (m): the contact light.</summary>
    public const double ProbeLength = 1.7;
    /// <summary>The low-level warning (kg), where the HUD's fuel readout turns to the warning colour.</summary>
    public const double LowLevelFuel = 800;

    /// <summary>This frame's callout for the message line, or null.</summary>
    public string Callout;
    /// <summary>This frame's one-shot cues.</summary>
    public readonly List<(Cue Cue, double Strength)> Cues = new();
    /// <summary>Engine thrust as a fraction of full, 0..1.</summary>
    public double EngineLevel;
    /// <summary>Jet-on fraction 0..1 from the rotation and translation commands.</summary>
    public double RcsActivity;
    /// <summary>1 while fuel flows from the tanker, else 0.</summary>
    public double PumpLevel;

    // the states whose onset gives a cue
    private bool _contact, _lowLevel, _fuel60, _fuel30, _engineOut;
    private FlightStatus _status = FlightStatus.Flying;

    /// <summary>Forget the last flight: nothing under way, nothing heard yet.</summary>
    public void Reset()
    {
        Callout = null;
        Cues.Clear();
        EngineLevel = RcsActivity = PumpLevel = 0;
        _contact = _lowLevel = _fuel60 = _fuel30 = _engineOut = false;
        _status = FlightStatus.Flying;
    }

    /// <summary>Read the flight once a frame: the levels now, and the cues and callout of what began since the last frame.</summary>
    public void Update(Sim3D sim, double dt)
    {
        Callout = null;
        Cues.Clear();
        var craft = sim.Craft;
        bool flying = sim.Status == FlightStatus.Flying;

        EngineLevel = craft.Thrust / craft.Params.MaxThrust;
        RcsActivity = flying ? Math.Min(1, Math.Max(Peak(sim.RotateCmd), Peak(craft.Translate))) : 0;
        PumpLevel = sim.Transferring ? 1 : 0;

        // The light stays on until the probes are a metre clear again.
        double alt = sim.AltitudeTerrain();
        if (Onset(ref _contact, alt <= ProbeLength || (_contact && alt < ProbeLength + 1)))
            Say(Cue.ContactLight, 1, "Contact light");

        // Seconds of fuel left at hover thrust (mass × local gravity).
        double hover = craft.Fuel * craft.Params.ExhaustVelocity / (craft.Mass * craft.Acc.Length);
        if (Onset(ref _lowLevel, craft.Fuel <= LowLevelFuel))
            Say(Cue.LowLevel, 1, $"Low level: {Fmt.N(craft.Fuel, 0)} kg of fuel left");
        if (Onset(ref _fuel60, hover <= 60))
            Say(Cue.Fuel60, 1, "Fuel: 60 seconds left at hover");
        if (Onset(ref _fuel30, hover <= 30))
            Say(Cue.Fuel30, 1, "Fuel: 30 seconds left at hover");
        if (Onset(ref _engineOut, flying && sim.Throttle > 0 && craft.Fuel <= 0))
            Say(Cue.MasterAlarm, 1, "Master alarm: out of fuel, the engine is out");

        if (sim.Status != _status)
        {
            // The touchdown thump grows with the sink rate, full at the landing limit.
            if (sim.Status == FlightStatus.Landed)
                Say(Cue.Touchdown, Math.Max(0.3, Math.Abs(sim.Outcome?.Touchdown?.VerticalSpeed ?? 0) / C.LandingMaxVerticalSpeed),
                    "Touchdown: engine stop");
            else if (sim.Status == FlightStatus.Crashed)
                Say(Cue.Crash, 1, null);
            _status = sim.Status;
        }

        // The tanker's event is taken once: the sim's own message already tells of it.
        switch (sim.TankerEvent)
        {
            case "dock": Say(Cue.Latch, 1, null); break;
            case "bump": Say(Cue.Bump, 1, null); break;
            case "undock": Say(Cue.Release, 1, null); break;
        }
        sim.TankerEvent = null;
    }

    /// <summary>The largest command on any axis.</summary>
    private static double Peak(Vec3d v) => Math.Max(Math.Abs(v.X), Math.Max(Math.Abs(v.Y), Math.Abs(v.Z)));

    /// <summary>Sets the state; true when it has just come on.</summary>
    private static bool Onset(ref bool state, bool now)
    {
        bool began = now && !state;
        state = now;
        return began;
    }

    private void Say(Cue cue, double strength, string callout)
    {
        Cues.Add((cue, strength));
        if (callout != null) Callout = callout;
    }
}
