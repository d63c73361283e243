/*
 * Tests orbit-transfer planning and autopilot program 10, starting each case from the 100 km
 * "orbit" scenario with a target orbit built from the craft's own plane. Some tests check the burn
 * list Transfer3D.Plan returns. One flies the plan through the autopilot frame by frame and checks
 * where it ends. The others check that program 10 refuses. Miss turns an orbit's error into
 * metres, so it can be compared with Transfer3D.HeightTolerance.
 */
using LunarLander.Core;
using LunarLander.Core3D;

namespace LunarLander.Tests;

public class Transfer3DTests
{
    private const double Deg = Math.PI / 180;

    /// <summary>The "orbit" start: 100 km circular, and a 60 km target with its plane turned 10°.</summary>
    private static (Sim3D Sim, TargetOrbit Tg) Start()
    {
        var sim = new Sim3D(new FlatHeight(), 0, "orbit");
        // Angles reads the current plane's inclination and node from its normal, so the target
        // keeps the node and only lowers the inclination by 10°.
        var (inc, node) = TargetOrbit.Angles(Orbit3D.Elements(sim.Craft.Pos, sim.Craft.Vel, sim.Mu).Normal);
        return (sim, new TargetOrbit(60_000, inc - 10 * Deg, node));
    }

    /// <summary>How far the orbit (r, v) is off the target: the worst of its two apsides and its plane.</summary>
    private static double Miss(Vec3d r, Vec3d v, double mu, TargetOrbit tg)
    {
        var el = Orbit3D.Elements(r, v, mu);
        // The angle between the two normals times the target radius gives the plane error in
        // metres, comparable with the apsis errors; the clamp keeps Acos defined when rounding
        // puts the dot product just past ±1.
        double plane = Math.Acos(Math.Clamp(el.Normal.Dot(tg.Normal), -1, 1)) * tg.Radius;
        return Math.Max(plane, Math.Max(Math.Abs(el.Periapsis - tg.Radius), Math.Abs(el.Apoapsis - tg.Radius)));
    }

    [Fact]
    public void Plan_ToLowerTiltedOrbit_TurnsThePlaneAndEndsInIt()
    {
        var (sim, tg) = Start();
        var plan = Transfer3D.Plan(sim, tg);

        Assert.Null(plan.Problem);
        Assert.False(plan.Done);
        Assert.True(plan.FuelOk);
        Assert.Equal(TransferKind.Plane, plan.Steps[0].Kind);
        Assert.Equal(TransferKind.Circularize, plan.Steps[^1].Kind);
        Assert.InRange(Miss(plan.REnd, plan.VEnd, sim.Mu, tg), 0, Transfer3D.HeightTolerance(tg, OrbitFit.Normal));
        // The burns follow each other in time, and the last one is when the plan ends.
        for (int i = 1; i < plan.Steps.Count; i++) Assert.True(plan.Steps[i].Node.Time > plan.Steps[i - 1].Node.Time);
        Assert.Equal(plan.Steps[^1].Node.Time, plan.TEnd);
    }

    [Fact]
    public void Program10_FliesTheChangeThroughTheAutopilot()
    {
        var (sim, tg) = Start();
        var ap = new Autopilot3D { Transfer = tg };
        Assert.True(ap.Engage(sim, 10), ap.Message);
        Assert.IsType<OrbitTransfer3D>(ap.Program);

        // As the flight scene drives it: the autopilot's frame update (warp), then the sim at 60 fps.
        for (int frame = 0; ap.Active && frame < 200_000; frame++)
        {
            ap.FrameUpdate(sim);
            sim.Advance(1.0 / 60);
        }

        Assert.False(ap.Active);
        Assert.Equal(FlightStatus.Flying, sim.Status);
        Assert.Contains("complete", sim.Message);
        Assert.True(Transfer3D.Plan(sim, tg).Done);
        Assert.InRange(Miss(sim.Craft.Pos, sim.Craft.Vel, sim.Mu, tg), 0, Transfer3D.HeightTolerance(tg, OrbitFit.Normal));
    }

    [Fact]
    public void ReversingTheOrbit_IsBeyondTheFuel_AndProgram10Refuses()
    {
        var (sim, _) = Start();
        // Negating the current angular momentum gives the same plane flown the opposite way, which
        // is a 180° plane turn.
        var back = new TargetOrbit(100_000, 0, 0).WithNormal(-sim.Craft.Pos.Cross(sim.Craft.Vel));
        var plan = Transfer3D.Plan(sim, back);

        Assert.Null(plan.Problem);
        Assert.False(plan.FuelOk);
        var ap = new Autopilot3D { Transfer = back };
        Assert.False(ap.Engage(sim, 10));
        Assert.Contains("not enough fuel", ap.Message);
        Assert.Null(ap.Program);
    }

    [Fact]
    public void AlreadyInTheOrbit_PlanIsDone_AndProgram10Refuses()
    {
        var (sim, _) = Start();
        // The test expects a target 300 m above the current radius in the same plane to fall
        // within the plan's tolerance.
        var here = new TargetOrbit(sim.Craft.R - MoonFrame.Radius + 300, 0, 0).WithNormal(sim.Craft.Pos.Cross(sim.Craft.Vel));

        Assert.True(Transfer3D.Plan(sim, here).Done);
        Assert.Empty(Transfer3D.Plan(sim, here).Steps);
        Assert.Contains("already", Autopilot3D.Unavailable(sim, 10, null, here));
    }
}
