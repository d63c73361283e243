namespace LunarLander.Core3D;

/// <summary>
/// Turns the chase camera's heading about the local vertical: after the ground track,
/// after the ship's facing, or not at all.
/// </summary>
public static class ChaseCamera
{
    /// <summary>Below this ground speed the track gives no heading to follow.</summary>
    public const double HoldBelow = 3;

    /// <summary>How fast the camera turns after the track, in radians a second.</summary>
    public const double TrackRate = System.Math.PI / 3;

    /// <summary>How fast the camera turns after the ship, in radians a second.</summary>
    public const double ShipRate = 2 * System.Math.PI / 3;

    /// <summary>The part of a vector level with the ground.</summary>
    private static Vec3d Level(Vec3d v, Vec3d up) => v - up * v.Dot(up);

    /// <summary>The heading after one step of turning towards what the frame follows.</summary>
    public static Vec3d Turn(Vec3d heading, Frame frame, Vec3d up, Vec3d hv, Quatd att, double dt)
    {
        // Only the level part of the old heading counts; if it has almost vanished (camera looking
        // straight along the vertical), the second ground tangent gives a fallback heading so the
        // turn never starts from a zero vector.
        Vec3d level = Level(heading, up);
        heading = level.LengthSquared > 1e-9 ? level.Normalized() : MoonFrame.Tangents(up).Item2;
        Vec3d want = Vec3d.Zero;
        double rate = 0;
        switch (frame)
        {
            case Frame.Track:
                Vec3d ground = Level(hv, up);
                double speed = ground.Length;
                if (speed > HoldBelow)
                {
                    want = ground / speed;
                    // The turn rate eases in over 10 m/s above the hold speed: 3 m/s gives 0, 8
                    // m/s gives half the track rate, and 13 m/s or faster the full rate, so a
                    // jittery slow track does not swing the camera.
                    rate = TrackRate * System.Math.Clamp((speed - HoldBelow) / 10, 0.0, 1.0);
                }
                break;
            case Frame.Ship:
                // Nose and belly directions are both levelled and added, so a ship pointing
                // straight up or down still has a heading from the other axis; below a length of
                // 0.3 neither gives a usable one and the heading holds.
                Vec3d facing = Level(att.Rotate(-Vec3d.UnitZ), up) + Level(att.Rotate(-Vec3d.UnitY), up);
                if (facing.Length > 0.3)
                {
                    want = facing.Normalized();
                    rate = ShipRate;
                }
                break;
        }
        if (rate <= 0) return heading;
        // Signed angle from the heading to the wanted direction about the vertical, in -π..π, so
        // the camera always turns the short way round.
        double angle = System.Math.Atan2(up.Dot(heading.Cross(want)), heading.Dot(want));
        double step = rate * dt;
        // The turn is capped at rate × dt a step, so it never overshoots the wanted heading.
        return Quatd.AxisAngle(up, System.Math.Clamp(angle, -step, step)).Rotate(heading).Normalized();
    }

    /// <summary>What the camera's heading follows.</summary>
    public enum Frame
    {
        Track = 0,
        Ship = 1,
        Locked = 2,
    }
}
