namespace LunarLander.Core3D;

public sealed record StartOrbit(TargetOrbit Orbit, Vec3d Dir, double LightTime = 0)
{
    // the direction projected into the orbit's plane, or the node direction when it is normal to the plane
    public Vec3d Place
    {
        get
        {
            var n = Orbit.Normal;
            var d = Dir - n * Dir.Dot(n);
            // when Dir lies along the normal its projection is zero, so the node direction is used
            // instead
            return d.LengthSquared > 1e-12 ? d.Normalized() : Orbit.NodeDir;
        }
    }
}

public sealed class SetupPlan
{
    public const double Reserve = 100;          // [m/s] fuel kept back, on top of the budget

    public double DvOnBoard;                   // m/s the fuel gives over the rocket equation
    public ManeuverNode3D Burn;                // the planned start burn
    public Vec3d R, V;
    public double T;
    public OrbitElements3D After;
    public double DvAfter;                     // the fuel left there
    public LandingBudget Landing;
    public string Problem;                     // why the plan fails, null when it works

    public double BurnDv => Burn?.Dv ?? 0;
    public double Spare => DvAfter - (Landing?.Total ?? 0);
    // burn done and the orbit still dips into the terrain
    public bool Low(Sim3D sim) => After.Periapsis - MoonFrame.Radius < sim.Heights.MaxHeight + 1000;
    /// <summary>
    /// a plan that has a problem is never OK, whatever its spare fuel
    /// </summary>
    public bool FuelOk => Problem == null && Spare >= 0;
}
