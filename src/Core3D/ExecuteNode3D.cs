/*
 * Burns a maneuver node through NodeBurn3D, refusing at construction when no node exists, the node
 * is stale, or fuel is short.
 */
using LunarLander.Core;

namespace LunarLander.Core3D;

/// <summary>3) Execute the maneuver node.</summary>
public class ExecuteNode3D : Program3D
{
    public readonly NodeBurn3D Burn;

    public ExecuteNode3D(Sim3D sim, ManeuverNode3D node = null)
    {
        Number = 3;
        node ??= sim.Node;
        if (node == null) throw new ProgramRefused("no maneuver node planned");
        // A node more than 30 s in the past is refused.
        if (node.Time < sim.Time - 30.0) throw new ProgramRefused("the node is in the past");
        sim.Node = node;
        Burn = new NodeBurn3D(sim, node);
        if (!double.IsFinite(Burn.Tb)) throw new ProgramRefused("not enough fuel for this burn");
        Phase = "node";
    }

    public override bool Step(Autopilot3D ap, Sim3D sim, double dt)
    {
        bool done = Burn.Step(sim, dt);
        // The node is cleared only if it is still the same object, so a node planned meanwhile
        // survives.
        if (done && ReferenceEquals(sim.Node, Burn.Node)) sim.Node = null; // the burn is over, the node is spent
        return done;
    }
    public override string Status(Sim3D sim) => Burn.Status(sim);
    public override double? WaitUntil(Sim3D sim) => Burn.WaitUntil(sim);
}
