using LunarLander.Core;

namespace LunarLander.Core3D;

/// <summary>What a body axis does: the name of its positive and negative ends, the ship's velocity along it in
/// m/s, and the thrust currently pushing along it.</summary>
public readonly record struct BodyAxis(string Plus, string Minus, double Velocity, double Push);

/// <summary>What the three body axes do to the ship, for the HUD: which physical direction each one is, how fast
/// the ship is moving along it, and the thrust currently pushing along it.</summary>
public static class BodyAxes
{
    private static readonly (string Plus, string Minus)[] Names =
    {
        ("right", "left"), ("up", "down"), ("forward", "back"),
    };

    public static readonly Vec3d[] Dirs =
    {
        Vec3d.UnitX, Vec3d.UnitY, -Vec3d.UnitZ,
    };

    public static BodyAxis[] Read(Sim3D sim)
    {
        Craft3D ship = sim.Craft;
        // The conjugate attitude turns the world velocity into ship axes.
        Vec3d rel = ship.Att.Conjugate.Rotate(sim.RelativeVelocity); // ship frame
        // Main thrust acts along the ship's up axis.
        Vec3d force = ship.Translate * C.RcsTranslateForce + new Vec3d(0, ship.Thrust, 0);
        var axes = new BodyAxis[3];
        for (int i = 0; i < 3; i++)
            axes[i] = new BodyAxis(Names[i].Plus, Names[i].Minus,
                rel.Dot(Dirs[i]), force.Dot(Dirs[i]));
        return axes;
    }
}
