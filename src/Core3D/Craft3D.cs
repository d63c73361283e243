using LunarLander.Core;

namespace LunarLander.Core3D;

/// <summary>
/// Rigid-body lander state in the Moon-centred inertial frame under inverse-square gravity, with fuel
/// depletion. Body frame: +Y is the thrust axis, -Z looks out of the windows, the CoG sits 3.3 m above the pads.
/// <see cref="Step"/> advances one physics frame; <see cref="BodyToWorld"/> maps body points to world.
/// </summary>
public sealed class Craft3D
{
    public CraftParams Params;
    public double Mu;                     // gravitational parameter, m^3/s^2
    public Vec3d Pos, Vel;                // inertial position (from the Moon's centre) and velocity
    public Quatd Att;                     // attitude, body to world
    public Vec3d Rate;                    // angular rate in the body frame, rad/s
    public Vec3d Translate;               // body translation command, each axis in [-1, 1]
    public double Fuel;                   // kg
    public double Thrust;                 // actual thrust after propellant clamp, N
    public Vec3d Acc;                     // cached gravity acceleration, m/s^2

    /// <summary>Footpads: 0/1 and 2/3 are opposite pads.</summary>
    public static readonly Vec3d[] ContactPoints =
    {
        new(0, -C.FootpadDrop, -C.FootpadHalfSpan), new(0, -C.FootpadDrop, C.FootpadHalfSpan),
        new(C.FootpadHalfSpan, -C.FootpadDrop, 0), new(-C.FootpadHalfSpan, -C.FootpadDrop, 0),
    };

    /// <summary>The engine bell's bottom (the first nine points), then the descent stage's underside.</summary>
    public static readonly Vec3d[] UnderStagePoints = Ring(-2.6, 0.8, true).Concat(Ring(-1.2, 2.15, false)).ToArray();

    /// <summary>The top of the docking tunnel.</summary>
    public static readonly Vec3d DockPort = new(0, 3.5, 0.2);

    private static IEnumerable<Vec3d> Ring(double y, double r, bool centre)
    {
        if (centre) yield return new Vec3d(0, y, 0);
        for (int i = 0; i < 8; i++)
        {
            double a = i * Math.PI / 4;
            yield return new Vec3d(r * Math.Cos(a), y, r * Math.Sin(a));
        }
    }

    public Craft3D(Vec3d pos, Vec3d vel, Quatd att, double mu = C.MoonGM)
    {
        Params = new CraftParams();
        Mu = mu;
        Pos = pos; Vel = vel; Att = att;
        Fuel = Params.FuelCapacity;
        // The cached gravity must match the starting position, because Step uses it for the first half-kick.
        RefreshGravity();
    }

    public double Mass => Params.DryMass + Fuel;

    /// <summary>Distance from the Moon's centre, metres.</summary>
    public double R => Pos.Length;
    /// <summary>The thrust axis in world coordinates.</summary>
    public Vec3d Up => Att.BodyY;
    /// <summary>The window direction in world coordinates.</summary>
    public Vec3d Forward => Att.Rotate(-Vec3d.UnitZ);

    /// <summary>Recompute the cached gravity acceleration at the current position.</summary>
    public void RefreshGravity() => Acc = Orbit3D.Gravity(Pos, Mu);

    /// <summary>World position of a body-frame point.</summary>
    public Vec3d BodyToWorld(Vec3d body) => Pos + Att.Rotate(body);

    /// <summary>
    /// Advance one physics frame: rotation (RCS command per body axis or SAS damping), thrust with propellant
    /// clamp, translation jets, then a velocity-Verlet step with gravity evaluated at the new position.
    /// </summary>
    public void Step(double dt, double throttle, Vec3d rotateCmd, bool sas, Vec3d translate)
    {
        var p = Params;

        // Rotation: RCS torque acceleration, or SAS damping toward zero rate.
        if (rotateCmd != Vec3d.Zero)
            Rate += rotateCmd * (p.RcsAccel * dt);
        else if (sas && Rate != Vec3d.Zero)
            Rate = new Vec3d(p.SasDamp(Rate.X, dt), p.SasDamp(Rate.Y, dt), p.SasDamp(Rate.Z, dt));
        if (Rate != Vec3d.Zero)
            Att = (Att * Quatd.FromRotationVector(Rate * dt)).Normalized();

        // Thrust, limited by remaining fuel.
        var (f, fuelUsed) = p.Burn(throttle, Fuel, dt);
        Thrust = f;
        Translate = translate;
        // The mid-step mass approximates mass loss within the step.
        double massNow = p.DryMass + Fuel - 0.5 * fuelUsed;
        var force = Up * f + Att.Rotate(translate) * C.RcsTranslateForce;
        var thrAcc = force / massNow;

        // Velocity Verlet: half-kick with old gravity, drift, half-kick with gravity at the new position.
        double halfDt = 0.5 * dt;
        var u = Vel + (Acc + thrAcc) * halfDt;
        Pos += u * dt;
        RefreshGravity();
        Vel = u + (Acc + thrAcc) * halfDt;

        Fuel -= fuelUsed;
        // Tiny float residue is snapped to zero so Fuel > 0 does not allow a near-zero burn.
        if (Fuel < 1e-9) Fuel = 0;
    }
}
