using System;
using LunarLander.Core;

namespace LunarLander.Core3D;

/// <summary>The braking cue for a hand-flown descent: when to light the engine so a full-thrust stop ends at the site.</summary>
public sealed class BrakingCue3D
{
    public string? Text;
    public bool Now;
    public double Err;
    public double? T;

    /// <summary>The cue for the ship now, or null when there is none: periapsis more than 30 km up, under 100 m/s across
    /// the ground, below 500 m, or no site</summary>
    public static BrakingCue3D? Compute(Sim3D sim)
    {
        Craft3D c = sim.Craft;
        OrbitElements3D el = Orbit3D.Elements(c.Pos, c.Vel, sim.Mu);
        double horizontal = sim.HorizontalVelocity.Length;
        if (!sim.HasSite || el.Periapsis - MoonFrame.Radius > 30e3 || horizontal < 100 || sim.AltitudeTerrain() < 500)
            return null;
        var (code, err, fuelLeft) = Guidance3D.BrakingRangeError(sim, 1.0);
        if (sim.EngineOn)
        {
            // While burning, a stop more than 1.5 km short means braking too hard for the site.
            string late = err > 1500 ? "  - ease throttle" : "";
            return new BrakingCue3D { Text = $"BRAKING: full-thrust stop {Fmt.N(Math.Abs(err) / 1000, 1)} km {(err >= 0 ? "short" : "PAST")}{late}", Err = err };
        }
        if (code == "crash")
            return new BrakingCue3D { Text = "BRAKING CUE: IGNITE NOW - braking may not stop above the ground", Now = true, Err = err };
        if (code == "fuel")
            return new BrakingCue3D { Text = "BRAKING CUE: not enough fuel to stop from here", Now = true, Err = err };
        if (err > 3000)
        {
            // The 3 km margin beyond "ignite now" in seconds at the current speed across.
            double t = (err - 3000) / Math.Max(horizontal, 1);
            return new BrakingCue3D { Text = $"BRAKING CUE: ignite in {Fmt.N(t, 0)} s  (stop now: {Fmt.N(err / 1000, 0)} km short)", Err = err, T = t };
        }
        if (err > -2000)
            return new BrakingCue3D { Text = $"BRAKING CUE: IGNITE NOW  (stop {Fmt.SN(err / 1000, 1)} km short, {Fmt.N(fuelLeft, 0)} kg left)", Now = true, Err = err };
        return new BrakingCue3D { Text = $"BRAKING CUE: late - braking now overshoots by {Fmt.N(-err / 1000, 1)} km", Now = true, Err = err };
    }
}
