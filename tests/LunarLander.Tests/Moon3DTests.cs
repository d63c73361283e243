using LunarLander.Core;
using LunarLander.Core3D;
using LunarLander.Moon3D;

namespace LunarLander.Tests;

public class Moon3DInfoTests
{
    private static Flight3DInfo Flight(string scenario) =>
        new() { Sim = new Sim3D(new FlatHeight(), 0, scenario), Autopilot = new Autopilot3D() };

    [Fact]
    public void GuideMovesOnWhenTheStepCheckPasses()
    {
        var info = Flight("orbit");
        var guide = info.Guide;
        guide.Toggle(info.Sim);
        Assert.Equal(0, guide.Index);            // 100 km up: from the first step
        guide.Update(info, 1);
        Assert.Equal(0, guide.Index);            // an info step waits for Next
        guide.Next();
        guide.Update(info, 1);
        Assert.False(guide.Passed);              // still at 1x
        while (info.Sim.Warp < 10) info.Sim.WarpUp();
        guide.Update(info, 0.1);
        Assert.True(guide.Passed);
        guide.Update(info, C.GuideStepPause);
        Assert.Equal(2, guide.Index);
        // "Plan it for me" plans the deorbit node, which passes this step and the aiming one.
        guide.ShowMe(info);
        guide.Update(info, 0.1);
        guide.Update(info, C.GuideStepPause);
        Assert.Equal(3, guide.Index);
        guide.Update(info, 0.1);
        Assert.True(guide.Passed);
        // Looking back runs no check; Next returns to where the lesson stood.
        guide.Update(info, C.GuideStepPause);
        guide.Back();
        Assert.True(guide.Reviewing);
        guide.Update(info, 0.1);
        Assert.False(guide.Passed);
        guide.Next();
        Assert.False(guide.Reviewing);
        Assert.Equal(4, guide.Index);
    }

    [Fact]
    public void NodeInfoShowsThePostBurnOrbitAndHoldsItWhileBurning()
    {
        var info = Flight("orbit");
        var sim = info.Sim;
        var node = new ManeuverNode3D(sim.Time + 30, -20);
        sim.Node = node;
        var aim = new NodeAim();
        aim.Update(sim);
        var before = NodeInfo3D.Compute(sim, info.Autopilot, aim);
        var (r, v) = Maneuver3D.PostBurnState(sim, node);
        Assert.Equal(Orbit3D.Elements(r, v, sim.Mu).Periapsis - MoonFrame.Radius, before.Pe, 3);
        Assert.InRange(before.Pe, 5_000, 15_000);
        Assert.InRange(before.Ap, 99_000, 101_000);
        Assert.Equal("retro", before.Way);
        Assert.Null(before.ToGo);

        // Two seconds at full throttle: the display keeps the orbit aimed before the thrust.
        sim.Throttle = 1;
        sim.RunSteps(240);
        aim.Update(sim);
        var during = NodeInfo3D.Compute(sim, info.Autopilot, aim);
        Assert.True(aim.Burning);
        Assert.Equal(before.Pe, during.Pe, 3);
        Assert.NotNull(during.ToGo);
        var (r2, v2) = Maneuver3D.PostBurnState(sim, node);
        Assert.True(Math.Abs(Orbit3D.Elements(r2, v2, sim.Mu).Periapsis - MoonFrame.Radius - before.Pe) > 100);

        sim.Node = null;
        aim.Update(sim);
        Assert.False(aim.Burning);
        Assert.Null(NodeInfo3D.Compute(sim, info.Autopilot, aim));
    }

    /// <summary>Heights in a V across the longitude, lowest on the prime meridian, level north to south.</summary>
    private sealed class Valley : IHeightSource
    {
        public double Height(double lat, double lon) => 50_000 * Math.Abs(lon);
        public double MaxHeight => 160_000;
    }

    [Fact]
    public void SiteMapLightsTheSlopesThatFaceWest()
    {
        // Columns 120 and 359 of the map's equator row stand at 30° W and 30° E, equally high;
        // the east one rises eastward, so it faces the light from the west.
        var map = SiteMap.Render(new Valley());
        int row = 160 * SiteMap.W;
        Assert.True(map.Data[3 * (row + 359)] > map.Data[3 * (row + 120)] + 20);
    }

    [Fact]
    public void TerrainChunksThatFailedBeforeTheHeightsCameAreBuiltOnceTheyDo()
    {
        var terrain = new TerrainView();
        var camera = new Vec3d(0, 0, MoonFrame.Radius + 100_000);
        terrain.UpdateView(camera);
        terrain.Heights = new FlatHeight();
        var until = DateTime.Now.AddSeconds(30);
        do
        {
            Thread.Sleep(10);
            terrain.UpdateView(camera);
        } while (terrain.Pending > 0 && DateTime.Now < until);
        Assert.Equal(0, terrain.Pending);
        Assert.True(terrain.DrawnCount > 0);
    }
}

/// <summary>
/// The 3D flight, the orbit planner, the Moon explorer and the high scores as a user starts them from the launcher,
/// through the host as in GameTests: the screenshot prints the texts on screen.
/// </summary>
public class Moon3DFlightTests
{
    [Theory]
    [InlineData("3d", "Altitude (terrain)")]
    [InlineData("planner", "ORBIT PLANNER")]
    [InlineData("setup", "CHOOSE YOUR ORBIT")]
    [InlineData("explore", "MOON EXPLORER")]
    [InlineData("scores", "HIGH SCORES")]
    public void EachLauncherModeOpensItsScreen(string mode, string screen)
    {
        var (code, shown) = GameTests.Run("--mode " + mode);
        Assert.Equal(0, code);
        Assert.Contains(screen, shown);
    }

    [Fact]
    public void TouchdownFromFinalApproachRecordsAHighScoreThePageLists()
    {
        // Only a run without a screenshot writes the board; TOUCHDOWN lands after about 15,240 frames.
        string user = GameTests.NewFolder();
        var (flown, _) = GameTests.Run("--mode 3d --site 1 --scenario final --autopilot 2 --frames 15400", "", user, shot: false);
        Assert.Equal(0, flown);
        var (code, shown) = GameTests.Run("--mode scores --zone 1", "", user);
        Assert.Equal(0, code);
        Assert.Matches(@"final approach start\s+1st", shown);
    }

    [Fact]
    public void SpaceOpensTheAutopilotMenu()
    {
        var (_, shown) = GameTests.Run("--mode 3d --scenario orbit", "wait 2\nkey Space\n");
        Assert.Contains("PROGRAMS", shown);
        Assert.Contains("Plan deorbit node", shown);
    }

    [Fact]
    public void TheMenuRunsTheRowItIsGiven()
    {
        // Row 15 is "Plan deorbit node": Enter plans the node and closes the menu.
        var (_, shown) = GameTests.Run("--mode 3d --scenario orbit --menu --menu-row 15", "wait 2\nkey Enter\n");
        Assert.Contains("NODE T-", shown);
        Assert.DoesNotContain("PROGRAMS", shown);
    }

    [Fact]
    public void FlybyTargetOutlivesARestart()
    {
        var (_, shown) = GameTests.Run("--mode 3d --scenario orbit --flyby Copernicus", "wait 2\nkey R\nwait 2\nkey 9\n");
        Assert.Contains("AUTOPILOT [9] FLYBY: turning the orbit over Copernicus", shown);
    }

    [Fact]
    public void PlannerTargetMakesATransferPlan()
    {
        var (_, shown) = GameTests.Run("--mode planner --site 1 --planner --target 60,20,0");
        Assert.Contains("BURNS", shown);
        Assert.Contains("CIRCULARIZE at 60.0 km", shown);
    }

    [Fact]
    public void PlannerSiteClickPutsTheSiteUnderIt()
    {
        var (_, shown) = GameTests.Run("--mode 3d --scenario orbit --site 1 --planner --plan-site click:640,360");
        // The globe opens over the craft, west of Apollo 11 (east): the site moves to the sea under
        // the click. The HUD keeps the site's name; the message with its latitude and longitude
        // fades after 3 s, which a slow terrain load can outlast before the screenshot.
        Assert.Contains("site: Oceanus Procellarum", shown);
        Assert.DoesNotContain("site: Apollo 11", shown);
    }

    [Fact]
    public void ExplorerSiteOptionPutsTheCameraOverThatSite()
    {
        var (_, shown) = GameTests.Run("--mode explore --site 3");
        Assert.Contains("Apollo 14 - Fra Mauro", shown);
        Assert.Contains("lat -3.645 deg   lon -17.471 deg", shown);
    }
}
