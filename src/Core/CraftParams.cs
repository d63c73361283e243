namespace LunarLander.Core;

/// <summary>
/// Fixed engine/mass parameters of the craft.
/// </summary>
public sealed class CraftParams
{
    public double DryMass = C.DryMass;
    public double FuelCapacity = C.FuelMass;
    public double MaxThrust = C.MaxThrust;
    public double Isp = C.Isp;
    /// <summary>
    /// The angular acceleration is converted from degrees to radians, about 0.349 rad/s².
    /// </summary>
    public double RcsAccel = C.RcsAngularAccelDeg * C.Deg;     // rad/s^2

    /// <summary>Rocket exhaust velocity Ve = Isp*g0, m/s.</summary>
    public double ExhaustVelocity => Isp * C.G0;

    /// <summary>
    /// Thrust (N) and fuel used (kg) over dt at a throttle, limited by the fuel left: in the final
    /// partial step, thrust is scaled to the fuel actually left. For example, with half the needed
    /// fuel the craft gets half thrust.
    /// </summary>
    public (double Thrust, double FuelUsed) Burn(double throttle, double fuel, double dt)
    {
        double f = 0, fuelUsed = 0;
        if (throttle > 0 && fuel > 0)
        {
            f = throttle * MaxThrust;
            fuelUsed = f / ExhaustVelocity * dt;
            if (fuelUsed > fuel)
            {
                f *= fuel / fuelUsed;
                fuelUsed = fuel;
            }
        }
        return (f, fuelUsed);
    }

    /// <summary>
    /// One step of SAS damping on an angular rate. SAS never reverses the spin: it stops at zero when
    /// one step's decel would overshoot, or inside the deadband.
    /// </summary>
    public double SasDamp(double omega, double dt)
    {
        double dw = RcsAccel * dt;
        return Math.Abs(omega) <= dw || Math.Abs(omega) < C.SasDeadbandDeg * C.Deg ? 0 : omega - Math.CopySign(dw, omega);
    }
}
