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
}
