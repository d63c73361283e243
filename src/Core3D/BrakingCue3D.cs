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
        // the same cue as the 2D game's, for the site
        BrakingCue cue = BrakingCue.From(sim.EngineOn, code, err, fuelLeft, horizontal);
        return new BrakingCue3D { Text = cue.Text, Now = cue.Now, Err = cue.Err, T = cue.T };
    }
}
