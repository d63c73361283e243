/*
 * Checks the cabin monitor's cues and callouts on three 3D flights: an autopilot descent to
 * landing, a full-throttle burn until the tank is dry, and a docking with the tanker. Each test
 * sets up a Sim3D and hands it to Fly. Fly steps the optional autopilot, the sim and the monitor
 * each frame, and gathers what the monitor raised.
 */
using LunarLander.Core;
using LunarLander.Core3D;
using LunarLander.Moon3D;

namespace LunarLander.Tests;

public class CabinMonitorTests
{
    /// <summary>
    /// Frames of 1/60 s as the 3D flight scene runs them: the autopilot, the sim, then the cabin, whose
    /// callout takes the message line. Returns every cue heard and every callout given.
    /// </summary>
    private static (List<Cue> Cues, List<string> Callouts) Fly(Sim3D sim, CabinMonitor cabin, int frames, Autopilot3D ap = null)
    {
        var cues = new List<Cue>();
        var callouts = new List<string>();
        for (int i = 0; i < frames; i++)
        {
            ap?.FrameUpdate(sim);
            sim.Advance(1.0 / 60);
            cabin.Update(sim, 1.0 / 60);
            // A callout replaces the sim's message, which is why the fuel test can read the last
            // callout back from sim.Message.
            if (cabin.Callout != null) { sim.Message = cabin.Callout; callouts.Add(cabin.Callout); }
            foreach (var ev in cabin.Cues) cues.Add(ev.Cue);
        }
        return (cues, callouts);
    }

    [Fact]
    public void DescentUnderProgram2GivesContactLightThenTouchdown()
    {
        var sim = new Sim3D(new FlatHeight(), 0, "final");
        var ap = new Autopilot3D();
        Assert.True(ap.Engage(sim, 2));
        // Fly does not stop on landing, so the exact cue lists also show that nothing more is
        // raised once the craft is down.
        var (cues, callouts) = Fly(sim, new CabinMonitor(), 600 * 60, ap);
        Assert.Equal(FlightStatus.Landed, sim.Status);
        Assert.Equal(new[] { Cue.ContactLight, Cue.Touchdown }, cues);
        Assert.Equal(new[] { "Contact light", "Touchdown: engine stop" }, callouts);
    }

    [Fact]
    public void FuelRunningOutWarnsInTurnThenSoundsTheMasterAlarm()
    {
        var sim = new Sim3D(new FlatHeight(), 0, "orbit");
        // 900 fuel at full throttle runs dry within the 70 s flown, passing each warning level
        // once on the way.
        sim.Craft.Fuel = 900;
        sim.Throttle = 1;
        var (cues, callouts) = Fly(sim, new CabinMonitor(), 70 * 60);
        Assert.Equal(new[] { Cue.LowLevel, Cue.Fuel60, Cue.Fuel30, Cue.MasterAlarm }, cues);
        Assert.Equal("Master alarm: out of fuel, the engine is out", sim.Message);
        Assert.Equal(4, callouts.Count);
    }

    [Fact]
    public void DockingWithTheTankerLatchesOnceAndRunsThePump()
    {
        var sim = new Sim3D(new FlatHeight(), 0, "orbit");
        sim.Craft.Fuel -= 1000;
        Assert.Null(sim.CallTanker(50));
        var t = sim.Tanker;
        var axis = t.PortAxis;
        var c = sim.Craft;
        // the LM's top to the port, 3 cm out, closing at 0.1 m/s
        c.Att = Quatd.FromUpForward(-axis, t.Att.Rotate(Vec3d.UnitZ));
        // The craft's dock port, not its centre, is put 0.03 m out along the axis: the port offset
        // is rotated by the new attitude and taken off.
        c.Pos = t.Pos + axis * 0.03 - c.Att.Rotate(Craft3D.DockPort);
        c.Vel = t.VelocityAt(t.Pos) - axis * 0.1;
        c.RefreshGravity();
        var cabin = new CabinMonitor();
        // 120 frames are 2 s, and at 0.1 m/s the 0.03 m gap closes in 0.3 s; a single Latch shows
        // that staying docked raises no more.
        var (cues, _) = Fly(sim, cabin, 120);
        Assert.True(sim.Docked);
        Assert.Equal(new[] { Cue.Latch }, cues);
        Assert.Equal(1, cabin.PumpLevel);
        Assert.StartsWith("DOCKED", sim.Message);
    }
}
