using System;
using System.Collections.Generic;

namespace LunarLander.Core;

/// <summary>One autopilot program: a small state machine that steers the craft and commands the throttle every
/// physics step; <see cref="Step"/> returns true when the program is done (the autopilot then disengages).</summary>
public abstract class Program
{
    public int Number;
    /// <summary>
    /// Programs that do not own the throttle leave the warp and the pilot's throttle keys alone.
    /// </summary>
    public bool UsesThrottle = true;
    public string Phase = "";
    public abstract bool Step(Autopilot ap, Simulation sim, double dt);
    public virtual string Status(Simulation sim) => Phase;
    /// <summary>A sim time to warp toward (a burn minus its margin, an ignition). Null to hold warp down.</summary>
    public virtual double? WaitUntil(Simulation sim) => null;
}

/// <summary>Thrown by a program's constructor when it cannot engage; the message says why.</summary>
public sealed class ProgramRefused : Exception
{
    public ProgramRefused(string message) : base(message) { }
}

/// <summary>2) TOUCHDOWN, and the final phase of AUTO-LAND: the guidance picks the phase and the acceleration
/// to fly, the craft turns onto the thrust direction and the throttle follows it.</summary>
public sealed class Touchdown : Program
{
    /// <summary>
    /// True nulls the horizontal speed where the craft is; false flies to the target.
    /// </summary>
    private readonly bool _speedFix;

    public Touchdown(Simulation sim, bool speedFix)
    {
        Number = 2;
        _speedFix = speedFix;
        Phase = speedFix ? "terminal" : "approach";
    }

    public override bool Step(Autopilot ap, Simulation sim, double dt)
    {
        var c = sim.Craft;
        Phase = Guidance.LandingPhase(sim, Phase, _speedFix);
        var (ax, ay, _) = Guidance.LandingAccel(sim, Phase, _speedFix);
        var (theta, throttle) = Guidance.ThrustCommand(ax, ay, c.Mass, c.Params.MaxThrust);
        // Past 25 degrees off the thrust direction full throttle would push the craft sideways;
        // with no direction it turns upright.
        if (AutopilotUtil.Steer(sim, theta ?? AutopilotUtil.UprightAngle(sim)) > M.Radians(25))
            throttle = Math.Min(throttle, 0.3);
        sim.Throttle = throttle;
        return false;
    }

    public override string Status(Simulation sim) => Phase + ", alt " + Fmt.N(sim.AltitudeTerrain(), 0) + " m";
}

/// <summary>3) Execute the maneuver node.</summary>
public class ExecuteNode : Program
{
    public readonly NodeBurn Burn;

    public ExecuteNode(Simulation sim, ManeuverNode? node = null)
    {
        Number = 3;
        node ??= sim.Node;
        if (node == null) throw new ProgramRefused("no maneuver node planned");
        // A node up to 30 s past is still accepted: a centred burn starts before the node anyway.
        if (node.Time < sim.Time - 30) throw new ProgramRefused("the node is in the past");
        sim.Node = node;
        Burn = new NodeBurn(sim, node);
        if (!double.IsFinite(Burn.Tb)) throw new ProgramRefused("not enough fuel for this burn");
        Phase = "node";
    }

    public override bool Step(Autopilot ap, Simulation sim, double dt)
    {
        bool done = Burn.Step(sim, dt);
        // Only the node that was burned is spent; one planned meanwhile survives.
        if (done && ReferenceEquals(sim.Node, Burn.Node)) sim.Node = null;
        return done;
    }

    public override string Status(Simulation sim) => Burn.Status(sim);
    public override double? WaitUntil(Simulation sim) => Burn.WaitUntil(sim);
}

/// <summary>Burns a node's Δv, centred on the node time. The Δv vector is fixed at the start; burning stops once
/// the delivered thrust has covered it, or when the remaining vector turns against it (overshoot).</summary>
public sealed class NodeBurn
{
    public readonly ManeuverNode Node;
    public readonly double DvX, DvY;      // the required change, fixed at the start
    public readonly double Dv;
    public readonly double Tb;            // burn time at full throttle
    public readonly double TStart;        // Node.Time - Tb/2
    public double DeliveredX, DeliveredY;           // velocity change produced by the engine so far
    public bool Burning, Done;

    public NodeBurn(Simulation sim, ManeuverNode node)
    {
        Node = node;
        (DvX, DvY) = Maneuver.NodeDvVector(sim, node);
        Dv = M.Hypot(DvX, DvY);
        Tb = Maneuver.BurnTime(sim, Dv);
        TStart = node.Time - 0.5 * Tb;
        Done = Dv < C.ApNodeDoneDv;
    }

    /// <summary>The Δv still to go, (x, y) in m/s.</summary>
    public (double X, double Y) Remaining() => (DvX - DeliveredX, DvY - DeliveredY);

    public string Status(Simulation sim)
    {
        var (rx, ry) = Remaining();
        return Burning
            ? "burning, " + Fmt.F(M.Hypot(rx, ry), 1) + " m/s to go"
            : "aligning, burn in " + Fmt.N(TStart - sim.Time, 0) + " s (" + Fmt.F(Dv, 1) + " m/s, " + Fmt.F(Tb, 0) + " s)";
    }

    /// <summary>Warp toward 15 s before ignition, so warp never runs into the burn.</summary>
    public double? WaitUntil(Simulation sim) => !Burning && !Done ? TStart - 15 : null;

    /// <summary>Returns true when the burn has finished.</summary>
    public bool Step(Simulation sim, double dt)
    {
        var c = sim.Craft;
        // Only the engine's own acceleration counts, so gravity during a long burn does not eat
        // into the remaining vector.
        if (c.Thrust > 0)
        {
            double a = c.Thrust / c.Mass * dt;
            DeliveredX += a * Math.Cos(c.Theta);
            DeliveredY += a * Math.Sin(c.Theta);
        }
        var (rx, ry) = Remaining();
        double rem = M.Hypot(rx, ry);
        if (Burning && (rem < C.ApNodeDoneDv || rx * DvX + ry * DvY <= 0)) Done = true;
        if (Done)
        {
            sim.Throttle = 0;
            sim.RotateCmd = 0;
            return true;
        }
        double err = AutopilotUtil.Steer(sim, Math.Atan2(ry, rx));
        if (!Burning)
        {
            sim.Throttle = 0;
            // Ignition waits for both the start time and alignment, so a late turn delays the
            // burn rather than firing off-axis.
            if (sim.Time >= TStart && err < M.Radians(C.ApAlignToleranceDeg)) Burning = true;
        }
        // Throttle follows the remaining Δv for a soft finish, floored at 10%, and cuts out while
        // the craft is off by more than 10 degrees.
        if (Burning)
            sim.Throttle = err > M.Radians(C.ApBurnAbortDeg) ? 0 : M.Clamp(rem * c.Mass / c.Params.MaxThrust, 0.1, 1);
        return false;
    }
}

/// <summary>4) Circularize at the next suitable apsis.</summary>
public sealed class Circularize : ExecuteNode
{
    public Circularize(Simulation sim)
        : base(sim, Maneuver.PlanCircularize(sim) ?? throw new ProgramRefused("orbit is already circular or unbound"))
        => Number = 4;
}

/// <summary>5) Drop the periapsis to 15 km, 250 km before the target.</summary>
public sealed class Deorbit : ExecuteNode
{
    public Deorbit(Simulation sim) : base(sim, Plan(sim)) => Number = 5;

    private static ManeuverNode Plan(Simulation sim)
    {
        var c = sim.Craft;
        var el = Physics.Elements(c.X, c.Y, c.Vx, c.Vy, sim.Mu);
        if (el.E >= 1) throw new ProgramRefused("cannot plan a deorbit from an unbound orbit");
        if (el.Periapsis - sim.Terrain.Radius < 30000) throw new ProgramRefused("already low: use AUTO-LAND or TOUCHDOWN");
        return Maneuver.PlanDeorbit(sim, C.DeorbitPeriapsisAlt, C.DeorbitPeriapsisLead);
    }
}

/// <summary>6/7) Hold an attitude with the RCS (retrograde / upright); the throttle stays the pilot's.</summary>
public sealed class HoldAttitude : Program
{
    private readonly Func<Simulation, double> _target;

    public HoldAttitude(int number, Func<Simulation, double> target, string label)
    { Number = number; _target = target; Phase = label; UsesThrottle = false; }

    public override bool Step(Autopilot ap, Simulation sim, double dt)
    {
        AutopilotUtil.Steer(sim, _target(sim));
        return false; // runs until the pilot turns it off
    }
}

/// <summary>Program names and the steering shared by the programs.</summary>
public static class AutopilotUtil
{
    public static readonly Dictionary<int, string> ProgramNames = new()
    {
        [1] = "AUTO-LAND", [2] = "TOUCHDOWN", [3] = "EXECUTE NODE", [4] = "CIRCULARIZE",
        [5] = "DEORBIT", [6] = "HOLD RETROGRADE", [7] = "HOLD UPRIGHT",
    };

    /// <summary>Turn the thrust direction toward <paramref name="angle"/> (rad): sets the aim shown on the HUD and
    /// the rotation command, and returns the pointing error in rad (0..π).</summary>
    public static double Steer(Simulation sim, double angle)
    {
        var c = sim.Craft;
        sim.ApTarget = angle;
        sim.RotateCmd = Guidance.AttitudeRotateCmd(c.Theta, c.Omega, angle, c.Params.RcsAccel);
        return Math.Abs(M.Wrap(angle - c.Theta));
    }

    /// <summary>Thrust against the motion; upright when nearly at rest.</summary>
    public static double RetrogradeAngle(Simulation sim)
    {
        var c = sim.Craft;
        return M.Hypot(c.Vx, c.Vy) > 0.5 ? Math.Atan2(-c.Vy, -c.Vx) : UprightAngle(sim);
    }

    public static double UprightAngle(Simulation sim) => sim.Craft.PolarAngle;
}
