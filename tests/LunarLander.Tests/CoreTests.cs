/*
 * Tests the 2D core through a GameContext in the flying state: autopilot programs, maneuver nodes,
 * the guide, landing limits, scoring and time warp. Start builds the context and runs one Update
 * before any frame. Frame advances the autopilot, the sim, the context and the guide in that
 * order. Fly repeats Frame until a frame bound, a status other than Flying, or the given
 * condition.
 */
using LunarLander.Core;

namespace LunarLander.Tests;

public class CoreTests
{
    private const double Dt = 1.0 / 60;

    private static GameContext Start(string scenario)
    {
        var ctx = new GameContext(new Simulation(scenario: scenario), new Camera()) { State = "flying" };
        ctx.Update(Dt);
        return ctx;
    }

    /// <summary>One frame as the 2D game runs it: autopilot warp policy, the sim's advance, then the overlays and guide.</summary>
    private static void Frame(GameContext ctx)
    {
        ctx.Autopilot.FrameUpdate(ctx.Sim);
        ctx.Sim.Advance(Dt);
        ctx.Update(Dt);
        ctx.Guide.Update(ctx, Dt);
    }

    private static void Fly(GameContext ctx, int maxFrames, Func<bool> until)
    {
        // until is checked before each frame, so a condition that is already true runs no frame at
        // all.
        for (int f = 0; f < maxFrames && ctx.Sim.Status == FlightStatus.Flying && !until(); f++) Frame(ctx);
    }

    /// <summary>
    /// Periapsis altitude is the periapsis radius minus the terrain radius, taken from a 2D state.
    /// </summary>
    private static double PeAlt(Simulation sim, State s) => Physics.Elements(s, sim.Mu).Periapsis - sim.Terrain.Radius;

    [Fact]
    public void AutoLandFromOrbitLandsOnTheTarget()
    {
        var ctx = Start("orbit");
        Assert.True(ctx.Autopilot.Engage(ctx.Sim, 1));
        // 100000 frames are about 28 minutes of sim time; the loop ends early once the craft is
        // down.
        Fly(ctx, 100_000, () => false);
        var o = ctx.Sim.Outcome;
        Assert.Equal(FlightStatus.Landed, ctx.Sim.Status);
        // Distance is compared by magnitude, so it must be within 50 m on either side.
        Assert.True(Math.Abs(o.Distance) < 50, $"landed {o.Distance:F0} m from the target");
        // Assisted marks that an autopilot flew, set here by program 1.
        Assert.True(o.Assisted);
    }

    [Fact]
    public void TouchdownFromFinalLandsGently()
    {
        var ctx = Start("final");
        Assert.True(ctx.Autopilot.Engage(ctx.Sim, 2));
        Assert.Equal("Autopilot: TOUCHDOWN", ctx.Sim.Message);
        Fly(ctx, 60_000, () => false);
        Assert.Equal(FlightStatus.Landed, ctx.Sim.Status);
        Assert.Empty(ctx.Sim.Outcome.Touchdown.Reasons);
    }

    [Fact]
    public void ExecuteNodeBurnsThePlannedDeorbit()
    {
        var ctx = Start("orbit");
        var sim = ctx.Sim;
        // The node is planned and stored on the sim, and the periapsis it should give is taken
        // from the post-burn state for the final check.
        var node = sim.Node = Maneuver.PlanDeorbit(sim, C.DeorbitPeriapsisAlt, C.DeorbitPeriapsisLead);
        double predicted = PeAlt(sim, Maneuver.PostBurnState(sim, node));
        Assert.True(ctx.Autopilot.Engage(sim, 3));
        // The cast counts on program 3 being ExecuteNode; its Burn is kept to be checked after the
        // program ends.
        var burn = ((ExecuteNode)ctx.Autopilot.Program!).Burn;
        bool sawToGo = false;
        Fly(ctx, 20_000, () =>
        {
            // Records whether the node overlay ever showed time to go above zero during the
            // flight.
            sawToGo |= ctx.NodeInfo?.ToGo is > 0;
            return !ctx.Autopilot.Active;
        });
        Assert.True(burn.Burning && sawToGo);
        // A completed node is cleared from the sim.
        Assert.Null(sim.Node);
        Assert.Equal("Autopilot off (EXECUTE NODE: complete)", sim.Message);
        var c = sim.Craft;
        // The periapsis flown must lie within 1 km of the prediction.
        Assert.InRange(PeAlt(sim, new State(c.X, c.Y, c.Vx, c.Vy)), predicted - 1000, predicted + 1000);
    }

    [Fact]
    public void ExecuteNodeWithoutNodeIsRefused()
    {
        var ctx = Start("orbit");
        // Program 3 needs a planned node, so with none it is refused and stays off.
        Assert.False(ctx.Autopilot.Engage(ctx.Sim, 3));
        Assert.False(ctx.Autopilot.Active);
        Assert.Equal("EXECUTE NODE: no maneuver node planned (N or click the orbit)", ctx.Sim.Message);
    }

    [Fact]
    public void DeorbitWhenAlreadyLowIsRefused()
    {
        var ctx = Start("pdi");
        // A pdi start is already low, so deorbit is refused with advice.
        Assert.False(ctx.Autopilot.Engage(ctx.Sim, 5));
        Assert.Equal("DEORBIT: already low: use AUTO-LAND or TOUCHDOWN", ctx.Sim.Message);
    }

    [Fact]
    public void GuideAdvancesWhenTheStepCheckPasses()
    {
        var ctx = Start("orbit");
        ctx.Guide.Toggle(ctx.Sim);
        ctx.Guide.Next();                       // 1. Your orbit: read, then Tab
        Assert.Equal(1, ctx.Guide.Index);       // 2. Time warp: check is warp >= 10
        // One frame at the starting warp fails the step's check.
        Frame(ctx);
        Assert.False(ctx.Guide.Passed);
        // Three warp steps meet the check, and flying on moves the guide to the next step.
        for (int i = 0; i < 3; i++) ctx.Sim.WarpUp();
        Fly(ctx, 200, () => ctx.Guide.Index != 1);
        Assert.Equal(2, ctx.Guide.Index);
        ctx.Guide.ShowMe(ctx);                  // 3. Plan a burn: "plan it for me"
        Fly(ctx, 200, () => ctx.Guide.Index != 2);
        Assert.Equal(3, ctx.Guide.Index);
    }

    [Fact]
    public void FreeFallFromFinalCrashesWithReasonAndNoScore()
    {
        var ctx = Start("final");
        // With no autopilot engaged the craft free-falls to the ground.
        Fly(ctx, 60_000, () => false);
        var o = ctx.Sim.Outcome;
        Assert.Equal(FlightStatus.Crashed, o.Status);
        Assert.Contains(o.Touchdown.Reasons, r => r.StartsWith("vertical speed"));
        Assert.Equal(0, o.Score.Total);
        Assert.False(o.Assisted);
    }

    [Fact]
    public void LandingLimitsAreInclusiveAndEachBreachIsNamed()
    {
        // The limits are inclusive: 2 m/s down, 1 m/s sideways and 10 degrees of tilt all pass.
        Assert.True(Landing.Evaluate(-2, 1, 10).Success);
        // Each value is just over its limit; tilt goes by magnitude, so -11 is reported as 11.0.
        var r = Landing.Evaluate(-2.01, 1.5, -11);
        Assert.False(r.Success);
        Assert.Equal(new[] { "vertical speed 2.01 m/s > 2", "horizontal speed 1.50 m/s > 1", "tilt 11.0 deg > 10" }, r.Reasons);
    }

    [Fact]
    public void ScoreFallsOffWithDistance()
    {
        var b = Scoring.Score(new LandingOutcome { Success = true, Distance = 100 });
        // A success 100 m out scores 500.
        Assert.Equal(500, b.Total, 6);
        // A failure scores 0 whatever the distance.
        Assert.Equal(0, Scoring.Score(new LandingOutcome { Success = false, Distance = 100 }).Total);
    }

    [Fact]
    public void WarpIsRefusedOrCancelledWithTheEngineLitAndLow()
    {
        var sim = new Simulation(scenario: "orbit");
        sim.WarpUp();
        Assert.Equal(2, sim.Warp);
        // With the engine lit, a further warp step is refused, and the next Advance drops warp
        // back to 1.
        sim.Throttle = 1;
        sim.WarpUp();
        Assert.Equal("Warp unavailable: engine lit", sim.Message);
        sim.Advance(Dt);
        Assert.Equal(1, sim.Warp);
        Assert.Equal("Warp cancelled: engine lit", sim.Message);

        // The final start is below 5 km, so warp stays at 1.
        var low = new Simulation(scenario: "final");
        low.WarpUp();
        Assert.Equal(1, low.Warp);
        Assert.Equal("Warp unavailable below 5 km", low.Message);
    }
}
