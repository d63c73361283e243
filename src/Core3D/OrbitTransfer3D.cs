using LunarLander.Core;

namespace LunarLander.Core3D;

/// <summary>
/// 10) Fly the orbit change to the target orbit: one burn at a time through the node program, each
/// planned again from the state the burn before actually left, until the plan says there is nothing
/// left to burn.
/// </summary>
public sealed class OrbitTransfer3D : Program3D
{
    private readonly TargetOrbit _tg;
    private readonly OrbitFit _fit;
    private TransferStep _step;
    private ExecuteNode3D _node;

    public OrbitTransfer3D(Sim3D sim, TargetOrbit tg, OrbitFit fit)
    {
        Number = 10;
        _tg = tg ?? throw new ProgramRefused("no target orbit, set one in the planner");
        _fit = fit;
        var plan = Transfer3D.Plan(sim, tg, fit);
        if (plan.Problem != null) throw new ProgramRefused(plan.Problem);
        if (plan.Done) throw new ProgramRefused("already in that orbit");
        if (!plan.FuelOk) throw new ProgramRefused(
            $"not enough fuel for this change ({Fmt.N(plan.TotalDv, 0)} of {Fmt.N(plan.DvAvailable, 0)} m/s)");
        Begin(sim, plan);
    }

    /// <summary>The plan's first burn becomes the node being flown.</summary>
    private void Begin(Sim3D sim, TransferPlan plan)
    {
        _step = plan.Steps[0];
        _node = new ExecuteNode3D(sim, _step.Node);
        Phase = _step.Kind.ToString().ToLowerInvariant();
    }

    public override bool Step(Autopilot3D ap, Sim3D sim, double dt)
    {
        if (!_node.Step(ap, sim, dt)) return false;
        // The burn is over: the rest is planned from where it really left the craft.
        var plan = Transfer3D.Plan(sim, _tg, _fit);
        if (plan.Done) return true;
        try
        {
            if (plan.Problem != null) throw new ProgramRefused(plan.Problem);
            Begin(sim, plan);
        }
        catch (ProgramRefused r)
        {
            // Refused mid-way (the fuel for the next burn, an orbit gone wrong): hand back with the reason.
            ap.Disengage(sim, r.Message);
        }
        return false;
    }

    public override string Status(Sim3D sim) => _step.Title + ": " + _node.Status(sim);

    public override double? WaitUntil(Sim3D sim) => _node.WaitUntil(sim);
}
