using System;
using LunarLander.Core3D;

namespace LunarLander.Moon3D;

/// <summary>
/// The maneuver node as the HUD shows it: when, how much, which way, and the orbit it leaves.
/// </summary>
public sealed class NodeInfo3D
{
    public double TRel;                         // time until the node, s
    public double Dv;                           // burn magnitude, m/s
    public double Prograde, Normal, Radial;     // burn components, m/s
    public double Burn;                         // burn duration, s
    public double Pe, Ap;                       // after the burn, m above the mean radius; Ap +inf on escape
    public string Way = "";                     // the burn's direction in words
    public double? PassCrossrange;              // the site pass after the burn, m off the ground track
    public double? ToGo;                        // remaining delta-v while the burn runs
    public bool BurnNow;

    /// <summary>Null when there is no node.</summary>
    public static NodeInfo3D Compute(Sim3D sim, Autopilot3D ap, NodeAim aim)
    {
        var node = sim.Node;
        if (node == null) return null;
        var el = Orbit3D.Elements(aim.R, aim.V, sim.Mu);
        double tRel = node.Time - sim.Time;
        double burn = Maneuver3D.BurnTime(sim, node.Dv);
        // Remaining delta-v: from the autopilot's burn of this very node, else from the tracked
        // manual burn against the vector frozen at its first thrust.
        double? toGo = null;
        if (ap.Program is ExecuteNode3D exec && ReferenceEquals(exec.Burn.Node, node) && exec.Burn.Burning)
            toGo = exec.Burn.Remaining.Length;
        else if (aim.Burning)
            toGo = aim.ToGo;
        double? cross = null;
        if (sim.HasSite)
        {
            double span = double.IsFinite(el.Period) ? el.Period : 7200.0;
            var pass = Maneuver3D.ClosestPass(sim, aim.R, aim.V, node.Time, node.Time, node.Time + span);
            // A pass that comes nowhere near the site has no crossrange worth showing.
            if (pass.Angle < 0.35) cross = pass.Crossrange;
        }
        // An infinite burn time (too little fuel) shows as 0 and never sets BurnNow, which holds
        // from 30 s plus half the burn before the node until half the burn after it.
        return new NodeInfo3D
        {
            TRel = tRel, Dv = node.Dv, Prograde = node.Prograde, Normal = node.Normal, Radial = node.Radial,
            Burn = double.IsInfinity(burn) ? 0 : burn,
            Pe = el.Periapsis - MoonFrame.Radius,
            Ap = double.IsInfinity(el.Apoapsis) ? double.PositiveInfinity : el.Apoapsis - MoonFrame.Radius,
            Way = Maneuver3D.Direction(node, true),
            PassCrossrange = cross, ToGo = toGo,
            BurnNow = node.Dv > 0.05 && double.IsFinite(burn) && -0.5 * burn - 30 < tRel && tRel <= 0.5 * burn,
        };
    }
}

/// <summary>
/// The node's aim: the state just after its burn, at the node time. Once thrust starts near the
/// node, the burn's delta-v vector and that state are frozen, and the delta-v delivered since is
/// added up (rocket equation on the mass drop, along the thrust axis), so the display keeps its
/// reference while the burn changes the orbit under it.
/// </summary>
public sealed class NodeAim
{
    public bool Burning;
    public Vec3d R, V;

    Sim3D _sim;
    ManeuverNode3D _node;
    Vec3d _dv, _delivered;
    double _lastMass;

    /// <summary>Remaining delta-v of a tracked burn; negative once it has overburned.</summary>
    public double? ToGo
    {
        get
        {
            if (!Burning) return null;
            var rem = _dv - _delivered;
            return Math.CopySign(rem.Length, rem.Dot(_dv));
        }
    }

    public void Update(Sim3D sim)
    {
        var c = sim.Craft;
        double m = c.Mass;
        // A new simulation (a restart) has no mass drop to count yet.
        double dm = ReferenceEquals(sim, _sim) ? _lastMass - m : 0;
        _sim = sim;
        _lastMass = m;
        var node = sim.Node;
        if (node == null)
        {
            _node = null;
            Burning = false;
            return;
        }
        bool fresh = !ReferenceEquals(node, _node);
        if (fresh)
        {
            _node = node;
            Burning = false;
            _delivered = Vec3d.Zero;
        }
        // Only thrust within the burn time plus 120 s of the node counts toward it.
        bool thrust = dm > 0 && Math.Abs(node.Time - sim.Time) < Maneuver3D.BurnTime(sim, node.Dv) + 120;
        // Before the burn the aim follows the node's edits; at the first thrust it keeps the
        // aim taken just before (unless there is none yet).
        if (!Burning && (!thrust || fresh))
        {
            var (r, v) = Maneuver3D.StateAt(sim, node.Time);
            _dv = Maneuver3D.DvVector(node, r, v);
            R = r;
            V = v + _dv;
        }
        if (thrust)
        {
            Burning = true;
            _delivered += c.Up * (c.Params.ExhaustVelocity * Math.Log((m + dm) / m));
        }
    }
}
