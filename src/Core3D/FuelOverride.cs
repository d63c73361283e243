using LunarLander.Core;

namespace LunarLander.Core3D;

/// <summary>What a mission's fuel plan comes to, with the tanks, the ship and the descent's own need, so the pilot sees what loading covers.</summary>
public readonly record struct FuelNeed(double Dv, double DvOnBoard, double Extra, double MassAtDescent, double DescentTwr, string Problem)
{
    /// <summary>The tanks cover the plan.</summary>
    public bool Enough => Extra <= 0;
    /// <summary>The plan needs more fuel than the craft carries, and one loading can give.</summary>
    public bool CanLoad => Problem == null && Extra > 0;
}

/// <summary>
/// Fuel in addition to the lander's tanks to cover a mission's plan.  Doubling the
/// tanks is the biggest loading the craft takes, and says outright when even that does
/// not cover the plan.
/// </summary>
public static class FuelOverride
{
    /// <summary>A margin over the estimated burn.</summary>
    public const double Margin = 0.1;

    /// <summary>Loadings are rounded up to multiples of this.</summary>
    public const double Step = 50;

    /// <summary>The descent cannot begin below a thrust 1.2 times the weight at the Moon.</summary>
    public const double MinDescentTwr = 1.2;

    /// <summary>The loading caps at twice the tank size.</summary>
    public const double MaxTankFactor = 2;

    /// <summary>Surface gravity at the Moon's mean radius from the Moon's <c>GM</c>.</summary>
    public static double SurfaceGravity(double mu) => mu / (MoonFrame.Radius * MoonFrame.Radius);

    /// <summary>Fuel on top of the tanks for an added ΔV: the rocket equation over the empty mass.</summary>
    public static double FuelFor(double dv, double dryMass, double ve) => dryMass * (System.Math.Exp(dv / ve) - 1);

    /// <summary>The estimate behind the fuel plan: the ΔV before and during the descent with the margin, what the loading needs on top of the tanks, and the thrust-to-weight left for the descent.</summary>
    public static FuelNeed For(Craft3D c, double mu, double dvBefore, double dvDescent)
    {
        CraftParams p = c.Params;
        double ve = p.ExhaustVelocity;
        double need = (dvBefore + dvDescent) * (1 + Margin);
        // ΔV the tanks give now by the rocket equation over the current and dry mass.
        double onboard = ve * System.Math.Log(c.Mass / p.DryMass);
        // Fuel for the whole plan on top of the dry mass, less what is on board; never negative.
        double extra = System.Math.Max(0, FuelFor(need, p.DryMass, ve) - c.Fuel);
        // Rounded up to whole steps of 50 kg: 120 kg becomes 150.
        if (extra > 0) extra = System.Math.Ceiling(extra / Step) * Step;
        // The loaded mass after burning the pre-descent ΔV, so the thrust-to-weight is judged at
        // the start of the descent, not at loading.
        double atDescent = (c.Mass + extra) * System.Math.Exp(-dvBefore / ve);
        double twr = p.MaxThrust / (atDescent * SurfaceGravity(mu));
        string problem = null;
        double max = MaxTankFactor * p.FuelCapacity;
        // Thrust-to-weight is checked first: a loading too heavy to land is reported even when it
        // would fit in doubled tanks.
        if (extra > 0 && twr < MinDescentTwr)
            problem = $"too heavy to land: thrust {Fmt.F(twr, 2)} x weight at the descent (needs {Fmt.F(MinDescentTwr, 1)})";
        else if (extra > 0 && c.Fuel + extra > max)
            problem = $"needs {Fmt.N(c.Fuel + extra, 0)} kg; doubled tanks hold {Fmt.N(max, 0)}";
        return new FuelNeed(need, onboard, extra, atDescent, twr, problem);
    }

    /// <summary>The ΔV the rest of the plan asks for: the transfer to the target, then the de-orbit, the plane change and the descent read out of the landing budget.</summary>
    public static FuelNeed ForPlan(Sim3D sim, TargetOrbit tg)
    {
        Craft3D c = sim.Craft;
        if (sim.Status != FlightStatus.Flying) return new FuelNeed(0, 0, 0, c.Mass, 0, "not flying");
        double dvBefore = 0;
        var r = c.Pos;
        var v = c.Vel;
        double t = sim.Time;
        if (tg != null)
        {
            var plan = Transfer3D.Plan(sim, tg, false);
            if (plan.Problem != null) return new FuelNeed(0, plan.DvAvailable, 0, c.Mass, 0, plan.Problem);
            // A transfer already done adds no ΔV, and the landing budget is worked from the
            // craft's state now; otherwise from where the transfer ends.
            if (!plan.Done) { dvBefore = plan.TotalDv; r = plan.REnd; v = plan.VEnd; t = plan.TEnd; }
        }
        var budget = LandingBudget.From(sim, r, v, t);
        if (budget != null)
            return For(c, sim.Mu, dvBefore + budget.DeorbitDv + budget.AlignDv, budget.DescentDv);
        return For(c, sim.Mu, dvBefore, 0);
    }

    /// <summary>How much more fuel comes to, in the screens' words.</summary>
    public static string Describe(FuelNeed n)
    {
        if (n.Problem != null) return n.Problem;
        if (!n.Enough) return $"+{Fmt.N(n.Extra, 0)} kg for about {Fmt.N(n.Dv, 0)} m/s (with a {Fmt.N(100 * Margin, 0)} % margin)";
        return $"enough fuel: the plan needs about {Fmt.N(n.Dv, 0)} of {Fmt.N(n.DvOnBoard, 0)} m/s (with a {Fmt.N(100 * Margin, 0)} % margin)";
    }
}
