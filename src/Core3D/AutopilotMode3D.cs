namespace LunarLander.Core3D;

/// <summary>The 3D autopilot modes; each value is the program's <see cref="Program3D.Number"/>.</summary>
public enum AutopilotMode3D
{
    AutoLand = 1,
    LandSoft = 2,
    ManeuverLift = 3,
    ReachCircularOrbit = 4,
    LowerPeriapsis = 5,
    HoldRetrograde = 6,
    HoldUpright = 7,
    AlignPlane = 8,
    FlyBy = 9,
    LowerApoapsis = 10,
    Mission = 11,
    Tanker = 12,
}
