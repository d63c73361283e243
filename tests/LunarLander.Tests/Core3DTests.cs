/*
 * Runs Sim3D scenarios headless and checks orbit keeping at warp, crash rating, the high-score
 * board, rock placement, rendezvous planning, close approach, deorbit and holding upright. Load
 * gives the relief used when no height file is found. Fly steps at 1/60 s until the status leaves
 * Flying or the time bound passes. The autopilot tests loop by hand so FrameUpdate runs before
 * each Advance.
 */
using LunarLander.Core;
using LunarLander.Core3D;

namespace LunarLander.Tests;

public class Core3DTests
{
    // The surface the game flies over when no height data is present: flat relief with detail and boulders.
    private static IHeightSource Load() => MoonTerrain.Load("no-height-data", out _);

    /// <summary>Frames of 1/60 s as the 3D flight scene advances the sim.</summary>
    private static void Fly(Sim3D sim, double maxTime)
    {
        while (sim.Status == FlightStatus.Flying && sim.Time < maxTime)
            sim.Advance(1.0 / 60);
    }

    [Fact]
    public void CoastingOrbitKeepsItsApsidesOverALap()
    {
        var sim = new Sim3D(Load(), 0, "orbit");
        var before = Orbit3D.Elements(sim.Craft.Pos, sim.Craft.Vel, sim.Mu);
        // Six warp steps reach 1000; the lap is then flown at that warp.
        for (int i = 0; i < 6; i++) sim.WarpUp();
        Assert.Equal(1000, sim.Warp);
        // After one period, an eccentricity under 1e-4 and apsides within 50 m show that a lap at
        // warp adds little drift.
        Fly(sim, before.Period);
        var after = Orbit3D.Elements(sim.Craft.Pos, sim.Craft.Vel, sim.Mu);
        Assert.Equal(FlightStatus.Flying, sim.Status);
        Assert.InRange(after.E, 0, 1e-4);
        Assert.InRange(after.Periapsis - before.Periapsis, -50, 50);
        Assert.InRange(after.Apoapsis - before.Apoapsis, -50, 50);
        // Coasting spends nothing, so the tank stays at capacity.
        Assert.Equal(sim.Craft.Params.FuelCapacity, sim.Craft.Fuel);
    }

    [Fact]
    public void FallingFromFinalWithTheEngineCutCrashesOnTheVerticalSpeedLimit()
    {
        var sim = new Sim3D(Load(), 0, "final");
        // With no program engaged nothing throttles up, so the craft falls; 300 s only bounds the
        // run.
        Fly(sim, 300);
        Assert.Equal(FlightStatus.Crashed, sim.Status);
        var o = sim.Outcome;
        Assert.Equal(FlightStatus.Crashed, o.Status);
        Assert.False(o.Touchdown.Success);
        Assert.Contains(o.Touchdown.Reasons, r => r.StartsWith("vertical speed"));
        Assert.True(o.Touchdown.VerticalSpeed < -2);
        Assert.Equal(0, o.Score.Total);
    }

    /// <summary>
    /// Builds a successful landing with only score, fuel and autopilot varied; the fixed -1.2
    /// vertical speed is read back after the save.
    /// </summary>
    private static Outcome3D Landed(double score, double fuel, bool autopilot = false) => new()
    {
        Status = FlightStatus.Landed, Touchdown = new TouchdownResult { Success = true, VerticalSpeed = -1.2 },
        Distance = 40, Score = new ScoreBreakdown { Total = score }, FuelLeft = fuel, AutopilotUsed = autopilot,
    };

    [Fact]
    public void HighScoresKeepTheBestFivePerSiteAndStartAcrossASave()
    {
        string site = LandingSites.Apollo[0].Name;
        var when = new DateTime(2026, 7, 20, 20, 17, 0);
        var board = new HighScores();
        // Add returns the new entry's rank, 1 being best, or 0 when it does not make the board.
        Assert.Equal(1, board.Add(site, "orbit", ScoreEntry.From(Landed(500, 100), when)));
        Assert.Equal(1, board.Add(site, "orbit", ScoreEntry.From(Landed(800, 50, autopilot: true), when)));
        Assert.Equal(2, board.Add(site, "orbit", ScoreEntry.From(Landed(500, 300), when)));   // fuel breaks the tie
        // 600, 601 and 602 push both 500s down; with five kept, the 500 with 100 fuel drops off
        // and the one with 300 stays fifth.
        for (int i = 0; i < 3; i++) board.Add(site, "orbit", ScoreEntry.From(Landed(600 + i, 0), when));
        Assert.Equal(0, board.Add(site, "orbit", ScoreEntry.From(Landed(100, 900), when)));
        // Another start keeps a board of its own for the same site.
        board.Add(site, "pdi", ScoreEntry.From(Landed(50, 10), when));

        var loaded = HighScores.FromJson(board.ToJson());
        var top = loaded.Top(site, "orbit");
        Assert.Equal(new[] { 800.0, 602, 601, 600, 500 }, top.Select(e => e.Score));
        Assert.Equal(300, top[4].FuelLeft);
        Assert.Equal("autopilot", top[0].Tags);
        Assert.Equal("2026-07-20", top[0].When[..10]);
        Assert.Equal(-1.2, top[0].VerticalSpeed);
        Assert.Equal(50, loaded.Best(site, "pdi")!.Score);
        Assert.Null(loaded.Best(site, "final"));

        // Broken or null JSON yields an empty board, not an exception.
        Assert.Empty(HighScores.FromJson("{\"Sites\": [broken").Sites);
        Assert.Empty(HighScores.FromJson("{\"Sites\": null}").Top(site, "orbit"));
    }

    [Fact]
    public void RocksNearASiteAreTheSameOnEveryLoadAndBlockALandingOnThem()
    {
        var sim = new Sim3D(Load(), 0, "orbit");
        var again = new Sim3D(Load(), 0, "orbit");
        // Two sims built alike give equal rock lists, so placement is repeatable across loads.
        var rocks = sim.RocksNear(sim.SiteDir, 130);
        var rocks2 = again.RocksNear(again.SiteDir, 130);
        Assert.NotEmpty(rocks);
        Assert.Equal(rocks, rocks2);

        var big = rocks.OrderByDescending(r => r.Visible).First();
        Assert.True(big.Visible > Sim3D.HazardRockHeight);
        Assert.False(sim.ClearToLand(big.Dir, rocks));
        // The contact height on the rock stands more than 0.3 m above bare ground, so touchdown
        // feels the rock.
        Assert.True(sim.ContactHeight(sim.ToInertial(big.Dir * MoonFrame.Radius)) > sim.Heights.Height(big.Dir) + 0.3);
        // ClearSpotNear may return null; here it finds a spot outside the rock's radius that is
        // clear of the rocks within 10 of it.
        var spot = sim.ClearSpotNear(big.Dir);
        Assert.NotNull(spot);
        Assert.True(sim.ClearToLand(spot.Value, sim.RocksNear(spot.Value, 10)));
        Assert.True(big.DistanceTo(spot.Value) > big.Radius);
    }

    [Fact]
    public void RendezvousPlansTheClosingBurnAfterThePhasingBurn()
    {
        // A tanker sent onto the orbit you are in drops in 20° ahead: program 12 goes straight to the phasing laps.
        var sim = new Sim3D(new FlatHeight(), 0, "orbit");
        // Position cross velocity is the orbit normal, so the target shares the craft's plane.
        var tg = new TargetOrbit(100_000).WithNormal(sim.Craft.Pos.Cross(sim.Craft.Vel));
        Assert.Null(Rendezvous3D.SendTanker(sim, tg));
        var ap = new Autopilot3D();
        Assert.True(ap.Engage(sim, 12), ap.Message);
        Assert.Equal("phasing", ap.Program.Phase);
        // The node is kept by reference so the loop can tell when the autopilot replaces it.
        var phasing = sim.Node;

        // Once the phasing burn is flown, the burn back onto the tanker's orbit is planned for the end of the laps.
        while (ReferenceEquals(sim.Node, phasing) && sim.Time < 600)
        {
            ap.FrameUpdate(sim);
            sim.Advance(1.0 / 60);
        }
        Assert.True(ap.Active);
        Assert.NotNull(sim.Node);
        // The new node lies over 1000 s out, past the phasing laps, with a dv between half and
        // twice the phasing burn's.
        Assert.True(sim.Node.Time > sim.Time + 1000);
        Assert.InRange(sim.Node.Dv, 0.5 * phasing.Dv, 2 * phasing.Dv);
    }

    [Fact]
    public void ApproachCloseInAndOffTheAxisMovesBackTowardsIt()
    {
        // The LM's port 10 m down the tanker's port axis and 5 m off it, at rest against the port.
        var sim = new Sim3D(new FlatHeight(), 0, "orbit");
        Assert.Null(sim.CallTanker(50));
        var t = sim.Tanker;
        var axis = t.PortAxis;
        var c = sim.Craft;
        c.Att = Quatd.FromUpForward(-axis, t.Att.Rotate(Vec3d.UnitZ));
        c.Rate = Vec3d.Zero;
        // The 5 m offset runs along the tanker's local Z, square to the port axis.
        c.Pos = t.Pos + axis * 10 + t.Att.Rotate(Vec3d.UnitZ) * 5 - c.Att.Rotate(Craft3D.DockPort);
        c.Vel = t.VelocityAt(t.Pos + axis * 10);
        c.RefreshGravity();
        for (int frame = 0; frame < 5 * 60; frame++)
        {
            // Only translation is commanded each frame; the attitude set above is left alone.
            sim.TranslateCmd = Rendezvous3D.ApproachTranslate(sim);
            sim.Advance(1.0 / 60);
        }
        var d = sim.Dock();
        // After 5 s the axial distance is still 10 to 15 m, while the lateral offset has fallen
        // from 5 m to under 4.5 m.
        Assert.InRange(d.Axial, 10, 15);
        Assert.InRange(d.Lateral.Length, 0, 4.5);
    }

    [Fact]
    public void DeorbitLowersThePeriapsisTo15KmOverTheSite()
    {
        var sim = new Sim3D(new FlatHeight(), 0, "orbit");
        var ap = new Autopilot3D();
        Assert.True(ap.Engage(sim, 5), ap.Message);
        while (ap.Active && sim.Time < 3000)
        {
            ap.FrameUpdate(sim);
            sim.Advance(1.0 / 60);
        }
        // The finish text tells completion apart from hitting the 3000 s bound.
        Assert.Contains("complete", sim.Message);
        var el = Orbit3D.Elements(sim.Craft.Pos, sim.Craft.Vel, sim.Mu);
        // Periapsis altitude above the mean radius must be 15 km, give or take 1 km.
        Assert.InRange(el.Periapsis - MoonFrame.Radius, 14_000, 16_000);
        // A crossrange within 2 km on the next pass shows the lowered orbit runs over the site.
        Assert.InRange(Math.Abs(Maneuver3D.NextPass(sim).Crossrange), 0, 2000);
    }

    [Fact]
    public void HoldUprightTurnsTheEngineDownAndLeavesTheThrottle()
    {
        // The orbit start flies with the engine along the track: a quarter turn to upright.
        var sim = new Sim3D(new FlatHeight(), 0, "orbit");
        var ap = new Autopilot3D();
        Assert.True(ap.Engage(sim, 7));
        // Program 7 leaves the throttle to the pilot, and the end checks it is still 0.
        Assert.False(ap.ControlsThrottle);
        for (int frame = 0; frame < 60 * 60; frame++)
        {
            ap.FrameUpdate(sim);
            sim.Advance(1.0 / 60);
        }
        Assert.True(ap.Active);
        // A dot product above cos 1° means the craft's up is within 1° of local vertical.
        Assert.InRange(sim.Craft.Up.Dot(sim.LocalUp), Math.Cos(1 * MoonFrame.Deg), 1);
        Assert.Equal(0, sim.Throttle);
    }
}
