using System;
using LunarLander.Core;

namespace LunarLander.Core3D;

/// <summary>Burns a node's Δv. The burn runs symmetrically around the node time: the delta-v vector is fixed at
/// the start (patched conics assume an impulse at the node), and burning stops once the delivered velocity has
/// covered it, or when the vector swings away from the remaining one (overshoot).</summary>
public sealed class NodeBurn3D
{
    public readonly ManeuverNode3D Node;
    public readonly Vec3d DvVec;      // the required change, fixed at the start of the burn
    public readonly double Dv;
    public readonly double Tb;        // burn time
    public readonly double TStart;    // node.Time - Tb/2
    public Vec3d Delivered;           // velocity change actually produced so far
    public bool Burning, Done;

    public NodeBurn3D(Sim3D sim, ManeuverNode3D node)
    {
        Node = node;
        (Vec3d r, Vec3d v) = Maneuver3D.StateAt(sim, node.Time);
        DvVec = Maneuver3D.DvVector(node, r, v);
        Dv = DvVec.Length;
        Tb = Maneuver3D.BurnTime(sim, Dv);
        TStart = node.Time - 0.5 * Tb;
        // Below 0.05 m/s the burn counts as finished at once, the same cutoff Step uses for the
        // remaining velocity.
        Done = Dv < C.ApNodeDoneDv;
    }

    public Vec3d Remaining => DvVec - Delivered;

    public string Status(Sim3D sim) => Burning
        ? "burning, " + Fmt.F(Remaining.Length, 1) + " m/s to go"
        : "aligning, burn in " + Fmt.N(TStart - sim.Time, 0) + " s (" + Fmt.F(Dv, 1) + " m/s, " + Fmt.F(Tb, 0) + " s)";

    /// <summary>The warp to wait on: hold below TStart - 15 s so warp never decays into the burn.</summary>
    public double? WaitUntil(Sim3D sim) => !Burning && !Done ? TStart - 15.0 : null;

    /// <summary>Returns true when the burn has finished (the caller zeroes <see cref="Sim3D.ApTarget"/>).</summary>
    public bool Step(Sim3D sim, double dt)
    {
        Craft3D c = sim.Craft;
        // Only the thrust's own acceleration counts, so gravity during a long burn does not eat
        // into the remaining vector.
        if (c.Thrust > 0) Delivered += c.Up * (c.Thrust / c.Mass * dt);
        Vec3d rem = Remaining;
        double remL = rem.Length;
        // A remaining vector pointing against the planned one means the burn has passed its
        // target; stopping there keeps it from chasing back.
        if (Burning && (remL < C.ApNodeDoneDv || rem.Dot(DvVec) <= 0.0)) Done = true;
        if (Done)
        {
            sim.Throttle = 0;
            sim.RotateCmd = Vec3d.Zero;
            return true;
        }
        double err = Autopilot3DInfo.Steer(sim, rem, null);
        if (!Burning)
        {
            sim.Throttle = 0;
            // Ignition waits for both the start time and an alignment within 3 degrees, so a late
            // turn delays the burn rather than firing off-axis.
            if (sim.Time >= TStart && err < (3 * Math.PI / 180)) Burning = true;
        }
        // Throttle scales with the remaining velocity for a soft finish, floored at 10%, and cuts
        // out if the ship drifts past 10 degrees off.
        if (Burning) sim.Throttle = err > (10 * Math.PI / 180) ? 0 : Math.Min(1.0, Math.Max(0.1, remL * c.Mass / c.Params.MaxThrust));
        return false;
    }
}
