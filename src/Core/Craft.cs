namespace LunarLander.Core;

/// <summary>
/// Planar rigid-body craft state under inverse-square lunar gravity, with fuel depletion.
/// <see cref="Step"/> advances one physics frame; <see cref="BodyToWorld"/> maps craft-frame points to world.
/// </summary>
public sealed class Craft
{
    public CraftParams Params;
    public double Mu;                     // gravitational parameter, m^3/s^2
    /// <summary>
    /// Position is measured from the Moon's center, so R is distance from the center, not altitude.
    /// </summary>
    public double X, Y;                   // position, m
    public double Vx, Vy;                 // linear velocity, m/s
    public double Theta;                  // orientation (thrust direction), rad
    public double Omega;                  // angular rate, rad/s
    public double Fuel;                   // kg
    public double Thrust;                 // actual thrust after propellant clamp, N
    public double Ax, Ay;                 // cached gravity acceleration, m/s^2

    public Craft(double x, double y, double vx, double vy,
        double theta = 0, double omega = 0, double? fuel = null,
        CraftParams? p = null, double mu = C.MoonGM)
    {
        Params = p ?? new CraftParams();
        Mu = mu;
        X = x; Y = y; Vx = vx; Vy = vy; Theta = theta; Omega = omega;
        Fuel = fuel ?? Params.FuelCapacity;
        // The cached gravity must match the starting position, because Step uses the cached Ax/Ay
        // for the first half-kick. Position must be non-zero, or r2 = 0 divides by zero.
        RefreshGravity();
    }

    public double DryMassKg => Params.DryMass;
    public double Mass => Params.DryMass + Fuel;

    /// <summary>Craft-center distance from the Moon's center, meters.</summary>
    public double R => M.Hypot(X, Y);
    /// <summary>Polar coordinate angle, atan2(y, x).</summary>
    public double PolarAngle => Math.Atan2(Y, X);

    /// <summary>Propellant flow rate for a thrust, kg/s.</summary>
    public double FuelFlow(double thrust) =>
        thrust / Params.ExhaustVelocity;

    /// <summary>
    /// Radial velocity Vr = Vx*cos(phi) + Vy*sin(phi), and tangential velocity
    /// Vt = Vx*sin(phi) - Vy*cos(phi), phi being the polar angle.
    /// </summary>
    public (double RadialVel, double TangentialVel) RadialTangentialVelocity()
    {
        double r = R, c = X / r, s = Y / r;
        double tx = s, ty = -c;
        // Vt is positive for clockwise motion, since the tangent is (sin phi, -cos phi).
        return (Vx * c + Vy * s, Vx * tx + Vy * ty);
    }

    /// <summary>
    /// Signed tilt relative to the local vertical, ((theta - polarAngle + pi) mod 2pi) - pi.
    /// </summary>
    public double Tilt() => M.Mod(Theta - PolarAngle + Math.PI, 2 * Math.PI) - Math.PI;

    /// <summary>Recompute the cached gravity acceleration at the current position.</summary>
    public void RefreshGravity()
    {
        double r2 = X * X + Y * Y;
        double scale = -Mu / (r2 * Math.Sqrt(r2));
        Ax = scale * X;
        Ay = scale * Y;
    }

    /// <summary>
    /// World position of a craft-frame point.
    /// </summary>
    public (double X, double Y) BodyToWorld(double bx, double by)
    {
        double cth = Math.Cos(Theta), sth = Math.Sin(Theta);
        // Body +y maps to the thrust direction (cos theta, sin theta) and body +x to (sin theta,
        // -cos theta), the same tangent used by RadialTangentialVelocity.
        return (X + bx * sth + by * cth, Y - bx * cth + by * sth);
    }

    /// <summary>
    /// Advance one physics frame: rotation (RCS command or SAS damping), thrust with propellant clamp,
    /// then a velocity-Verlet step with gravity evaluated at the new position.
    /// </summary>
    public void Step(double dt, double throttle, double rotateCmd = 0.0, bool sas = false)
    {
        var p = Params;

        // Rotation: RCS torque acceleration, or SAS damping toward zero rate.
        if (rotateCmd != 0)
            Omega += rotateCmd * p.RcsAccel * dt;
        else if (sas && Omega != 0)
            Omega = p.SasDamp(Omega, dt);
        Theta += Omega * dt;

        // Thrust, limited by remaining fuel.
        var (f, fuelUsed) = p.Burn(throttle, Fuel, dt);
        Thrust = f;
        double thrAx = 0, thrAy = 0;
        if (f > 0)
        {
            // Using the mid-step mass approximates mass loss within the step.
            double massMid = p.DryMass + Fuel - 0.5 * fuelUsed;  // mid-step mass
            double a = f / massMid;
            thrAx = a * Math.Cos(Theta);
            thrAy = a * Math.Sin(Theta);
        }

        // Half-step velocity, full-step position, gravity at the new position.
        double halfDt = 0.5 * dt;
        // Velocity Verlet: half-kick with old gravity, drift, then half-kick with gravity at the
        // new position. Thrust is assumed constant over dt.
        double ux = Vx + (Ax + thrAx) * halfDt;
        double uy = Vy + (Ay + thrAy) * halfDt;
        double nx = X + ux * dt, ny = Y + uy * dt;
        double r2 = nx * nx + ny * ny;
        double scale = -Mu / (r2 * Math.Sqrt(r2));
        double axNew = scale * nx, ayNew = scale * ny;

        // Second velocity half-step.
        double v2x = ux + (axNew + thrAx) * halfDt;
        double v2y = uy + (ayNew + thrAy) * halfDt;

        X = nx;
        Y = ny;
        Ax = axNew;
        Ay = ayNew;
        Fuel -= fuelUsed;
        // Tiny float residue is snapped to zero so Fuel > 0 does not allow a near-zero burn.
        if (Fuel < 1e-9) Fuel = 0;

        Vx = v2x;
        Vy = v2y;
    }
}
