namespace LunarLander.Core3D;

/// <summary>Stick to rotation rate: the wanted rate per axis, and the thruster commands that reach it.</summary>
public static class RateCommand
{
    /// <summary>The rate at full stick: 15°/s.</summary>
    public static double MaxRate => Math.PI / 12;

    public static Vec3d Wanted(Vec3d stick) => new(Shape(stick.X), Shape(stick.Y), Shape(stick.Z));

    // Squared response for fine control near the centre.
    private static double Shape(double s)
    {
        s = Math.Clamp(s, -1, 1);
        // Keeps the sign: half stick gives a quarter of MaxRate.
        return s * Math.Abs(s) * MaxRate;
    }

    public static Vec3d Cmd(Vec3d rate, Vec3d want, double accel, double dt) =>
        new(Axis(rate.X, want.X, accel, dt), Axis(rate.Y, want.Y, accel, dt), Axis(rate.Z, want.Z, accel, dt));

    /// <summary>Sets each axis that is within rounding of its wanted rate exactly to it.</summary>
    public static Vec3d Snap(Vec3d rate, Vec3d want) =>
        new(SnapAxis(rate.X, want.X), SnapAxis(rate.Y, want.Y), SnapAxis(rate.Z, want.Z));

    private static double SnapAxis(double w, double want) => Math.Abs(w - want) < 1e-9 ? want : w;

    private static double Axis(double w, double want, double accel, double dt)
    {
        var err = want - w;
        // Here the 1e-9 dead band gives zero thrust, as Snap does.
        if (Math.Abs(err) < 1e-9) return 0;
        // A proportional command that would close the error in one step, saturating at full
        // thrust.
        return Math.Clamp(err / (accel * dt), -1, 1);
    }
}
