using LunarLander.Core;
using LunarLander.Core3D;

namespace LunarLander.Tests;

public class Guidance3DTests
{
    // The surface the game flies over when no height data is present: flat relief with detail and boulders.
    private static readonly IHeightSource Heights = MoonTerrain.Load("no-height-data", out _);

    /// <summary>Engages the program and runs frames of 1/60 s as the 3D flight scene does (the autopilot first, then
    /// the sim) until the ship is down; the landing must be within the limits.</summary>
    private static void Land(Sim3D sim, int program, double maxTime)
    {
        var ap = new Autopilot3D();
        Assert.True(ap.Engage(sim, program));
        while (sim.Status == FlightStatus.Flying && sim.Time < maxTime)
        {
            ap.FrameUpdate(sim);
            sim.Advance(1.0 / 60);
        }
        Assert.Equal(FlightStatus.Landed, sim.Status);
        Assert.True(sim.Outcome.Touchdown.Success, string.Join("; ", sim.Outcome.Touchdown.Reasons));
    }

    [Fact]
    public void TouchdownFromFinalLandsWithinLimits()
    {
        var sim = new Sim3D(Heights, 0, "final");
        Land(sim, 2, 600);
    }

    [Fact]
    public void AutoLandFromPdiLandsNearTheSite()
    {
        var sim = new Sim3D(Heights, 2, "pdi");
        Land(sim, 1, 3000);
        // The aim may move up to 100 m to clear ground; the landing ends near it.
        Assert.InRange(sim.Outcome.Distance, 0, 150);
    }

    [Fact]
    public void AutoLandMovesTheAimOffARockAndLandsOnClearGround()
    {
        // A site whose spot sits on a boulder: the rock nearest a plain spot of the field.
        var probe = new Sim3D(Heights, 0, "final");
        Vec3d around = MoonFrame.DirectionDeg(LandingSites.Apollo[0].Lat + 0.1, LandingSites.Apollo[0].Lon);
        Rock rock = probe.RocksNear(around, 300).Where(r => r.Visible > 0.8).MinBy(r => r.DistanceTo(around));
        var (lat, lon) = MoonFrame.LatLon(rock.Dir);
        var sim = new Sim3D(Heights, "rocky", lat / MoonFrame.Deg, lon / MoonFrame.Deg, "final");
        Assert.False(sim.ClearToLand(sim.SiteDir, sim.RocksNear(sim.SiteDir, 10)));

        Land(sim, 1, 600);

        Assert.True(sim.AimChecked);
        Assert.NotEqual(sim.SiteDir, sim.AimDir);
        Vec3d landed = sim.ToFixed(sim.Craft.Pos).Normalized();
        Assert.InRange(sim.DistanceToAim(), 0, 5);
        Assert.True(sim.ClearToLand(landed, sim.RocksNear(landed, 10)));
    }

    [Fact]
    public void BrakingCueSaysIgniteNowWhenTheStopErrorCrossesZero()
    {
        // Coasting from the PDI point, a full-thrust stop still falls well short of the site.
        var sim = new Sim3D(Heights, 2, "pdi");
        BrakingCue3D first = BrakingCue3D.Compute(sim);
        Assert.NotNull(first);
        Assert.True(first.Err > 3000 && first.T > 0 && !first.Now, first.Text);

        BrakingCue3D cue = first;
        double prev = first.Err;
        while (cue != null && cue.Err > 0 && sim.Time < 300)
        {
            prev = cue.Err;
            for (int f = 0; f < 60; f++) sim.Advance(1.0 / 60);
            cue = BrakingCue3D.Compute(sim);
        }
        Assert.NotNull(cue);
        Assert.True(prev > 0 && cue.Err <= 0, $"{prev} -> {cue.Err}");
        Assert.True(cue.Now);
        Assert.Contains("IGNITE NOW", cue.Text);
    }
}
