using System;
using LunarLander.Core;

namespace LunarLander.Core3D;

/// <summary>Node builders for the autopilot menu (4, 5, 8): refuse rather than plan nonsense.</summary>
internal static class Plans
{
    public static ManeuverNode3D Circularize(Sim3D sim)
    {
        return Maneuver3D.PlanCircularize(sim)
            ?? throw new ProgramRefused("orbit is already circular or unbound");
    }

    public static ManeuverNode3D Deorbit(Sim3D sim)
    {
        Craft3D c = sim.Craft;
        OrbitElements3D el = Orbit3D.Elements(c.Pos, c.Vel, sim.Mu);
        if (el.E >= 1.0) throw new ProgramRefused("cannot plan a deorbit from an unbound orbit");
        // Periapsis is measured from the centre, so the moon radius is taken off to compare height
        // above the mean surface.
        if (el.Periapsis - MoonFrame.Radius < 30000.0)
            throw new ProgramRefused("already low: use AUTO-LAND or TOUCHDOWN");
        return Maneuver3D.PlanDeorbit(sim);
    }
    public static ManeuverNode3D Align(Sim3D sim)
    {
        Craft3D c = sim.Craft;
        OrbitElements3D el = Orbit3D.Elements(c.Pos, c.Vel, sim.Mu);
        if (el.E >= 1.0) throw new ProgramRefused("orbit is unbound");
        // A plane change needs some room: under 5 km periapsis it is refused.
        if (el.Periapsis - MoonFrame.Radius < 5000.0) throw new ProgramRefused("too low to change the orbit plane");
        return Maneuver3D.PlaneAlign(sim) ?? throw new ProgramRefused("no pass over the target to align for");
    }
}

/// <summary>4) Circularize in space.</summary>
public sealed class Circularize3D : ExecuteNode3D
{
    /// <summary>
    /// Number is set after the base constructor, which always sets 3 first.
    /// </summary>
    public Circularize3D(Sim3D sim) : base(sim, Plans.Circularize(sim)) => Number = 4;
}

/// <summary>5) Return to the surface: plan and burn a deorbit node.</summary>
public sealed class Deorbit3D : ExecuteNode3D
{
    public Deorbit3D(Sim3D sim) : base(sim, Plans.Deorbit(sim)) => Number = 5;
}

/// <summary>8) Make the orbital plane pass over the target.</summary>
public sealed class AlignPlane3D : ExecuteNode3D
{
    public AlignPlane3D(Sim3D sim) : base(sim, Plans.Align(sim)) => Number = 8;
}

/// <summary>6/7) Hold a fixed direction with the rotation authority (retrograde / upright).</summary>
public sealed class HoldAttitude3D : Program3D
{
    private readonly Func<Sim3D, Vec3d> _target;
    public HoldAttitude3D(int number, Func<Sim3D, Vec3d> target, string label)
    { Number = number; _target = target; Phase = label; UsesThrottle = false; }
    public override bool Step(Autopilot3D ap, Sim3D sim, double dt)
    {
        Autopilot3DInfo.Steer(sim, _target(sim));
        // Never returns true, so the monitor never disengages it as complete.
        return false; // it runs until the player turns it off
    }
}
