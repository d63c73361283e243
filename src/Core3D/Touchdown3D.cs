using System;
using LunarLander.Core;

namespace LunarLander.Core3D;

/// <summary>The powered descent shared by 1) AUTO-LAND (after a coast) and 2) TOUCHDOWN (wherever the ship is).
/// The guidance picks the phase and the acceleration to fly; the ship turns onto the thrust direction and the
/// throttle follows it.</summary>
public sealed class Touchdown3D : Program3D
{
    private readonly bool _holdPosition;

    // Within this distance of the site and below this height, AUTO-LAND checks the site once for rock or a slope
    // and may move the landing onto clear ground.
    public const double AimCheckDistance = 2000;
    public const double AimCheckAltitude = 2500;

    public Touchdown3D(Sim3D sim, bool holdPosition = true)
    {
        Number = 2;
        _holdPosition = holdPosition;
        Phase = holdPosition ? "terminal" : "approach";
    }

    public override bool Step(Autopilot3D ap, Sim3D sim, double dt)
    {
        Craft3D c = sim.Craft;

        // Runs once per landing: CheckAim is expected to set AimChecked, and position-hold
        // touchdown never moves the site.
        if (!_holdPosition && sim.HasSite && !sim.AimChecked
            && sim.DistanceToSite() < AimCheckDistance && sim.AltitudeTerrain() < AimCheckAltitude)
        {
            double moved = sim.CheckAim();
            // A shift of 1 m or less is treated as no move and not reported.
            if (moved > 1.0)
                sim.Message = "AUTO-LAND: rocks or a slope at the site, landing on clear ground "
                              + Fmt.Dist(moved) + " away";
        }

        Phase = Guidance3D.LandingPhase(sim, Phase, _holdPosition);
        (Vec3d accel, _) = Guidance3D.LandingAccel(sim, Phase, _holdPosition);

        (Vec3d? dir, double throttle) = Guidance3D.ThrustCommand(accel, c.Mass, c.Params.MaxThrust);
        // Past 25 degrees off the thrust direction, full throttle would push the ship sideways;
        // with no direction it turns upright.
        if (Autopilot3DInfo.Steer(sim, dir ?? Autopilot3DInfo.Upright(sim), Autopilot3DInfo.Facing(sim)) > 25 * Math.PI / 180)
            throttle = Math.Min(throttle, 0.3); // still turning onto the target: hold the throttle down
        sim.Throttle = throttle;
        return false;
    }

    public override string Status(Sim3D sim)
        => Phase + ", alt " + Fmt.N(sim.AltitudeTerrain(), 0) + " m";
}
