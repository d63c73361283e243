namespace LunarLander.Core3D;

using LunarLander.Core;
using M = LunarLander.Core.M;

// The plan, walked through the way a pilot reads it, as lines of plain words with no escape codes
// in them (ReviewLine): the UI colours them, a test checks the facts without a terminal.
//
// It is one story: first the orbit the new plan leaves you in (the trip part), then what flying
// the landing takes from the orbit you will be in: plane first if it does not pass over the site.
// A spot is named the way a place is found: a catalogue name (Place), then "N km NE of Tycho",
// then a latitude and longitude.
public static class PlanReview
{
    private const double Deg = Math.PI / 180;

    public static List<ReviewLine> Build(Sim3D sim, TargetOrbit tg, TransferPlan plan,
        FeatureCatalog? catalog = null)
    {
        var lines = new List<ReviewLine>();
        // Each heading after the first gets a blank line before it. The review never starts with
        // an empty line.
        void head(string s) { if (lines.Count > 0) lines.Add(new ReviewLine("", ReviewTone.Text, 0)); lines.Add(new ReviewLine(s, ReviewTone.Head, 0)); }
        void line(string s, ReviewTone t = ReviewTone.Text, int indent = 0) => lines.Add(new ReviewLine(s, t, indent));

        Craft3D c = sim.Craft;
        double t0 = sim.Time, mu = sim.Mu;
        double rM = MoonFrame.Radius;
        double ve = c.Params.ExhaustVelocity;
        OrbitElements3D now = Orbit3D.Elements(c.Pos, c.Vel, mu);
        // Delta-v left in the tanks (Tsiolkovsky: dv = ve ln(m / dry)).
        double dvTank(double m) => ve * Math.Log(m / Math.Max(1, m - c.Fuel));

        // --- the sentence at the top: where you are, what the orbit is, what the tanks say.
        head("WHERE YOU ARE");
        // "a hill" means nothing at this body's scale: where you are is a height and where you are over.
        var craftFixed = sim.ToFixed(c.Pos);
        line($"Mission time {Fmt.Time(t0)}. You are {Fmt.Dist(c.R - rM)} up, {Over(craftFixed, catalog)}.");
        if (now.E >= 1)
            line("You are on an escape path: no orbit to plan from.", ReviewTone.Warn);
        else
            line($"Orbit: {Shape(now)}, {Plane(now)}; one lap takes {Duration(now.Period)}.");
        line($"Fuel: {Fmt.N(c.Fuel, 0)} kg, good for about {Fmt.N(dvTank(c.Mass), 0)}"
           + " m/s of burns." + (sim.ExtraFuel > 0
                ? $" Fuel override: the LM carries more than the standard tanks ({Fmt.N(sim.StartFuel, 0)} kg at the start)."
                : ""));

        // --- the orbit the box shape means.
        head("THE NEW ORBIT");
        // This is the Kepler period of the circular target orbit, 2π√(r³/μ).
        double T = 2 * Math.PI * Math.Sqrt(Math.Pow(tg.Radius, 3) / mu);
        line($"{Cap(tg.Describe())}: {Fmt.N(Orbit3D.CircularSpeed(tg.Radius, mu), 0)}"
           + $" m/s, one lap every {Duration(T)}.", ReviewTone.Target);
        // The node is stored in the inertial frame. Subtracting the current spin angle gives the
        // longitude on the ground where the orbit crosses northward.
        line($"It crosses the equator going north at {Lon(M.Wrap(tg.Node - sim.SpinAngle))} "
           + $"and reaches {Fmt.F(TargetOrbit.Tilt(tg.Inclination) / Deg, 0)}° north and south.");
        // This warns only when the sense of travel differs and the target is not within 0.5° of
        // polar. Near 90° the east/west sense flips on a tiny tilt change and means nothing.
        if (now.E < 1 && TargetOrbit.Westward(tg.Inclination) != now.H.Y < 0
            && TargetOrbit.Tilt(tg.Inclination) < Math.PI / 2 - 0.5 * Deg)
            line("It goes round the other way from the orbit you are in: reversing costs about"
               + " twice your speed.", ReviewTone.Warn);

        // --- the burns, end to end.
        head("THE BURNS");
        // These start as the present state, so the landing section works from the current orbit
        // when there is no flyable plan.
        Vec3d here = c.Pos, hereV = c.Vel;
        double tEnd = t0, fuel = c.Fuel;
        if (plan == null)
            line("No plan.", ReviewTone.Warn);
        else if (plan.Problem != null)
            line("No plan: " + plan.Problem + ".", ReviewTone.Warn);
        else if (plan.Done)
            line("None: you are in this orbit already.", ReviewTone.Good);
        else
        {
            var steps = plan.Steps;
            line($"{steps.Count} burn{(steps.Count == 1 ? "" : "s")},"
               + $" {Fmt.N(plan.TotalDv, 0)} m/s in all, finished in {Duration(plan.TEnd - t0)}.");
            double m = c.Mass;
            for (int k = 0; k < steps.Count; k++)
            {
                TransferStep s = steps[k];
                double tn = s.Node.Time;
                var tone = s.Kind == TransferKind.Plane ? ReviewTone.Plane
                    : s.Kind == TransferKind.Circularize ? ReviewTone.Target : ReviewTone.Burn;
                lines.Add(new ReviewLine("", ReviewTone.Text, 0));
                line($"Burn {k + 1} of {steps.Count}: {s.Title}", tone);
                Vec3d ground = MoonSpin.ToFixed(s.R, sim.SpinAngleAt(tn));
                line($"When: in {Duration(tn - t0)} (mission time {Fmt.Time(tn)}), "
                   + $"{Fmt.Dist(s.R.Length - rM)} up, {Over(ground, catalog)}.", ReviewTone.Text, 1);
                line("Where in the orbit: " + s.How + ".", ReviewTone.Text, 1);
                line($"Point {Direction(s.Node)} and burn {Fmt.N(s.Dv, 1)} m/s: about {Fmt.N(s.BurnTime, 0)} s"
                   + $" at full throttle, starting {Fmt.N(0.5 * s.BurnTime, 0)} s before the mark.", ReviewTone.Text, 1);
                OrbitElements3D after = Orbit3D.Elements(s.R, s.VAfter, mu);
                // Mass after the burn comes from the rocket equation. For example, 100 m/s at ve =
                // 3000 m/s leaves m·e^(-1/30), about 96.7% of m, and the difference is fuel
                // burned.
                double m2 = m * Math.Exp(-s.Dv / ve);
                fuel -= m - m2;
                m = m2;
                // The running fuel can go below zero when the plan overspends, so it is shown
                // clamped at 0 kg; the FuelOk line below carries the warning.
                line($"Leaves you in: {Shape(after)}, {Plane(after)}. Fuel then: {Fmt.N(Math.Max(0, fuel), 0)} kg.", ReviewTone.Dim, 1);
                if (k + 1 < steps.Count)
                {
                    // This is the time between this burn's mark and the next one's.
                    double gap = plan.Steps[k + 1].Node.Time - tn;
                    // An escape orbit has no finite period, so the lap count is dropped rather
                    // than printed as NaN.
                    string laps = double.IsFinite(after.Period) ? Laps(gap / after.Period) : "";
                    line($"Coast {Duration(gap)}{laps} to burn {k + 2}.", ReviewTone.Dim, 1);
                }
            }
            lines.Add(new ReviewLine("", ReviewTone.Text, 0));
            double used = c.Fuel - fuel;
            line($"You arrive at mission time {Fmt.Time(plan.TEnd)}, having used {Fmt.N(used, 0)} kg "
               + $"({Fmt.N(100 * used / Math.Max(1, c.Fuel), 0)}% of the fuel).",
                plan.FuelOk ? ReviewTone.Good : ReviewTone.Warn);
            if (!plan.FuelOk) line("NOT ENOUGH FUEL for this change.", ReviewTone.Warn);
            // The orbit must clear the highest terrain by 1 km. Anything lower is flagged even if
            // it never meets the ground on this track.
            double aboveGround = sim.Heights.MaxHeight + 1000;
            if (plan.LowestAltitude < aboveGround)
                line($"On the way the orbit dips to {Fmt.Dist(plan.LowestAltitude)}, below the highest"
                   + " mountains: check the track before you go.", ReviewTone.Warn);

            // The landing is then planned from where the plan finishes, not from where the craft
            // is now.
            here = plan.REnd;
            hereV = plan.VEnd;
            tEnd = plan.TEnd;
        }

        // --- the landing, from the orbit you will be in when the plan is flown (or the one you are in).
        head("THE LANDING");
        if (!sim.HasSite)
        {
            line("No landing site set: you can land anywhere, without an accuracy score.", ReviewTone.Dim);
            // Off the site, the whole-mission figure: what it costs to come out of the orbit this
            // plan leaves you in, compared with the fuel there will be left to spend.
            bool newOrbit = plan is { Problem: null, Done: false };
            if (plan == null || plan.Problem == null)
            {
                LandingBudget? anySite = LandingBudget.From(sim, here, hereV, tEnd);
                if (anySite != null)
                {
                    // newOrbit is true only when plan is non-null with no problem and not done, so
                    // the dereference is covered. The fuel for the orbit change is taken off what
                    // remains for the landing.
                    double fuelDv = dvTank(c.Mass) - (newOrbit ? plan!.TotalDv : 0);
                    line($"Coming down from {(newOrbit ? "the new orbit" : "your orbit")} costs about"
                       + $" {Fmt.N(anySite.Total, 0)} m/s ({Fmt.N(anySite.DeorbitDv, 0)} to drop the far"
                       + $" side to {Fmt.Dist(anySite.PeriapsisAlt)}, {Fmt.N(anySite.DescentDv, 0)} for"
                       + $" the descent); you would have {Fmt.N(fuelDv, 0)} m/s.",
                        fuelDv >= anySite.Total ? ReviewTone.Text : ReviewTone.Warn);
                }
            }
            line("To pick one: the Landing site row (left / right for the Apollo sites), L or X for the"
               + " point under the crosshair, or click the globe.", ReviewTone.Dim);
            return lines;
        }

        var (lat, lon) = MoonFrame.LatLon(sim.SiteDir);
        // Slope limits: above 12° is a warning, and above 12 × 0.6 = 7.2° is marked steep.
        double slope = sim.GroundSlopeAt(sim.SiteDir, 8);
        line($"Site: {sim.SiteName}, {LatLon(lat, lon)}.", ReviewTone.Target);
        line($"The ground there is {Fmt.Dist(Math.Abs(sim.SiteHeight))} {(sim.SiteHeight >= 0 ? "above" : "below")} the mean radius"
           + $" and slopes {Fmt.F(slope, 1)}°" + (slope > Sim3D.MaxGroundSlopeDeg
               ? ": too steep to stand on (over " + Fmt.G(Sim3D.MaxGroundSlopeDeg) + "°), pick a flatter spot."
               : slope > Sim3D.MaxGroundSlopeDeg * 0.6 ? ": steep, aim for the flattest patch." : "."),
            slope > Sim3D.MaxGroundSlopeDeg ? ReviewTone.Warn : ReviewTone.Text);
        // Boulders, judged the way the footprint sees them: the footpads are wide apart, so a stone is
        // a hazard only when it stands in the shadow between two of them. AUTO-LAND does not fly down
        // onto one either: it lands just to the side of it.
        if (sim.Rocks != null)
        {
            var rocks = sim.RocksNear(sim.SiteDir, 130, 0);
            int cleared = 0;
            foreach (Rock r in rocks)
                if (r.DistanceTo(sim.SiteDir) < 30 && r.Visible > Sim3D.HazardRockHeight) cleared++;
            double tallest = Boulders.TallestWithin(rocks, sim.SiteDir, Sim3D.FootprintRadius);
            if (sim.ClearToLand(sim.SiteDir, rocks))
                line($"{(cleared == 0 ? "No boulders worth the name within 30 m: clear ground."
                    : $"Clear under the LM's footprint; {cleared} boulder{(cleared == 1 ? "" : "s")}"
                      + $" over {Fmt.F(Sim3D.HazardRockHeight, 1)} m tall within 30 m.")}",
                    ReviewTone.Text);
            else
            {
                // This is exactly the spot the autopilot's own pad search starts from: when it prints
                // no spot, AUTO-LAND has no clear pad to offer either, and the distance it would fly is
                // the real one.
                Vec3d? spot = sim.ClearSpotNear(sim.SiteDir, 100, 3);
                // Without a boulder over 0.3 m in the 5.5 m footprint radius, the refusal can only
                // be the slope.
                string why = tallest > Sim3D.HazardRockHeight
                    ? "a boulder " + Fmt.F(tallest, 1) + " m tall under the footprint"
                    : "the ground is too steep for a safe stance";
                line(spot == null
                        ? $"Not a safe spot ({why}), and no clear ground within 100 m: pick another site."
                        : $"Not a safe spot itself ({why}). AUTO-LAND will set down on clear ground "
                          + $"{Fmt.Dist(((Vec3d)spot - sim.SiteDir).Length * MoonFrame.Radius)} away; flying it yourself, look for a clear patch.",
                    ReviewTone.Warn);
            }
        }

        // The landing costs what its final descent costs, starting from the orbit the plan leaves
        // you in (or the one you are in). A pass over the site is sought before the deorbit burn.
        bool intoNew = plan is { Problem: null, Done: false };
        // A plan with a problem has no end state to start from, so no budget is made. A null plan,
        // or one already done, falls back to the current orbit held in here/hereV/tEnd.
        LandingBudget? b = plan is { Problem: not null }
            ? null : LandingBudget.From(sim, here, hereV, tEnd);
        if (b == null) { line("No landing can be planned from an escape path.", ReviewTone.Warn); return lines; }
        string origin = intoNew ? "the new orbit" : "your orbit";
        string lap = b.PassOrbit == 0 ? "on the first lap" : $"on lap {b.PassOrbit + 1}";
        if (b.OverSite)
            line($"{Cap(origin)} passes over the site {lap}, at mission time {Fmt.Time(b.Pass.Time)}"
               + $" ({Fmt.Dist(Math.Abs(b.Pass.Crossrange))} to the side).", ReviewTone.Good);
        else
        {
            line($"{Cap(origin)} does not pass over the site: the closest pass in the next day is"
               + $" {Fmt.Dist(Math.Abs(b.Pass.Crossrange))} to the {(b.Pass.Crossrange > 0 ? "left" : "right")}, {lap}.", ReviewTone.Warn);
            // A site the orbit does not reach at all needs the plane rotated first, and that is the
            // one thing the alignment cannot do: it turns the plane round a line through the pass,
            // and a tilt above that is unreachable by any aim.
            double reach = TargetOrbit.Tilt(TargetOrbit.Angles(
                Orbit3D.Elements(here, hereV, mu).Normal).Item1);
            // The 0.5° slack keeps a site right at the orbit's reach from triggering the tilt
            // advice because of rounding.
            if (Math.Abs(lat) > reach + 0.5 * Deg)
                line($"The site is at {Fmt.F(Math.Abs(lat / Deg), 0)}°{(lat >= 0 ? "N" : "S")}, but this orbit only"
                   + $" reaches {Fmt.F(reach / Deg, 0)}° north and south: tilt it to at least {Fmt.F(Math.Ceiling(Math.Abs(lat / Deg)), 0)}°.", ReviewTone.Warn, 1);
            line($"Swinging the orbit over it costs about {Fmt.N(b.AlignDv, 0)} m/s: ALIGN PLANE (program 8)"
               + " a quarter lap before the pass, or set the new orbit with Quick set: over the landing site.", ReviewTone.Text, 1);
        }

        lines.Add(new ReviewLine("", ReviewTone.Text, 0));
        int n = 1;
        if (!b.OverSite)
            line($"{n++}. Plane: about {Fmt.N(b.AlignDv, 0)} m/s sideways, a quarter lap before the pass.",
                ReviewTone.Plane);
        if (b.NoDeorbit)
            line($"{n++}. No deorbit burn: the orbit already comes down to {Fmt.Dist(b.PeriapsisAlt)}.", ReviewTone.Burn);
        else
        {
            // Feature name when the catalogue has one here, else latitude-longitude (Where).
            var burnAt = Orbit3D.Kepler(here, hereV, b.DeorbitTime - tEnd, mu, 1e-10, 60).Item1;
            Vec3d burnFixed = MoonSpin.ToFixed(burnAt, sim.SpinAngleAt(b.DeorbitTime));
            // mission time, never "in 202 min" (Duration is for gaps between two instants).
            line($"{n++}. Deorbit: {Fmt.N(b.DeorbitDv, 1)} m/s retrograde"
               + $" at mission time {Fmt.Time(b.DeorbitTime)}, {Over(burnFixed, catalog)}, half a"
               + $" lap before the site. It drops the far side to {Fmt.Dist(C.DeorbitPeriapsisAlt)}"
               + $" above the site, {Fmt.Dist(C.DeorbitPeriapsisLead)}"
               + $" before it. DEORBIT (program 5) plans and flies it.", ReviewTone.Burn);
        }
        line($"{n++}. Powered descent: about {Fmt.N(b.DescentDv, 0)} m/s, from the low point down to the ground"
           + " (braking, approach, the last hover). AUTO-LAND (program 1) flies all of it, or TOUCHDOWN (2) just the end.", ReviewTone.Burn);
        line($"{n}. Touchdown around mission time {Fmt.Time(b.TouchdownTime)}, {Duration(b.TouchdownTime - t0)} from now.", ReviewTone.Target);

        lines.Add(new ReviewLine("", ReviewTone.Text, 0));
        // The plan's delta-v counts only when the landing starts from the new orbit.
        double planDv = intoNew ? plan!.TotalDv : 0;
        // The spare is what the tanks give, less the orbit change (counted only when a new orbit
        // is flown) and the landing. Negative means short.
        double spare = dvTank(c.Mass) - planDv - b.Total;
        line($"Fuel: {Fmt.N(planDv, 0)} m/s for the orbit change and about {Fmt.N(b.Total, 0)} m/s"
           + $" for the landing, out of {Fmt.N(dvTank(c.Mass), 0)} m/s.");
        // The 150 m/s margin is treated as room for hovering and corrections. Below it, the review
        // still counts a landing as possible but tight.
        if (spare >= 150) line($"Enough, with about {Fmt.N(spare, 0)} m/s to spare for hovering and corrections.", ReviewTone.Good);
        else if (spare >= 0) line($"Tight: only about {Fmt.N(spare, 0)} m/s to spare. Fly the descent cleanly.", ReviewTone.Warn);
        else
        {
            line($"NOT ENOUGH: about {Fmt.N(-spare, 0)} m/s short. Choose a lower orbit, or one that"
               + " already passes over the site.", ReviewTone.Warn);
            var choice = FuelOverride.ForPlan(sim, intoNew ? tg : null);
            if (choice.CanLoad)
                line($"Or the fuel override (F): load {Fmt.N(choice.Extra, 0)} kg more, beyond the standard"
                   + $" tanks. The LM is that much heavier: thrust {Fmt.F(choice.DescentTwr, 2)} x its weight when"
                   + " the descent starts.", ReviewTone.Warn);
            else
                line("The fuel override can't help: " + choice.Problem + ".", ReviewTone.Warn);
        }
        // When a tanker is present, the whole-mission line is left to TankerSection, which plans
        // around the refuel stop.
        if (spare >= 0 && sim.Tanker == null)
        {
            lines.Add(new ReviewLine("", ReviewTone.Text, 0));
            line($"Whole mission (M, pad Start; autopilot program 11) flies all of this: {(intoNew ? "the orbit change, " : "")}the wait for the pass, the deorbit and the landing.", ReviewTone.Good);
        }
        else if (sim.Tanker == null)
            line("Or send a refuel tanker into the new orbit (T): the mission stops there to dock and fill up first.", ReviewTone.Warn);

        // A tanker already here is part of the story, and already carries its own plan of attack.
        TankerSection(sim, line, head);
        return lines;
    }

    // The refuel: where the tanker is, how the LM gets there and docks, and the fuel and landing
    // it would start from afterwards. Shown while flying with a tanker present.
    private static void TankerSection(Sim3D sim, Action<string, ReviewTone, int> line, Action<string> head)
    {
        Tanker3D? tk = sim.Tanker;
        // The refuel plan is shown only while in flight. On the ground or after landing there is
        // nothing to rendezvous from.
        if (tk == null || sim.Status != FlightStatus.Flying) return;
        head("THE TANKER");
        line("A tanker with " + Fmt.N(tk.Fuel, 0) + " kg of fuel, in a round orbit at "
             + Fmt.Dist(tk.Elements.A - MoonFrame.Radius) + (tk.Here(sim.Time) ? "."
                 : "; it drops in at mission time " + Fmt.Time(tk.ArriveTime) + "."), ReviewTone.Target, 0);
        if (sim.Docked)
        {
            line($"Docked: {Fmt.N(sim.Craft.Fuel, 0)} of {Fmt.N(sim.FuelFull, 0)} kg on board.", ReviewTone.Good, 0);
            return;
        }
        TankerStop stop = Mission3D.PlanTankerStop(sim);
        RendezvousPlan? rp = stop.Rendezvous;
        // Without a rendezvous there is nothing to list, so only the stop's problem is shown.
        if (rp == null) { line(stop.Problem!, ReviewTone.Warn, 0); return; }

        int n = 1;
        if (!rp.Transfer.Done)
            line($"{n++}. Orbit change into its orbit: {rp.Transfer.Steps.Count} burn"
                 + $"{(rp.Transfer.Steps.Count == 1 ? "" : "s")}, {Fmt.N(rp.Transfer.TotalDv, 0)} m/s, matched closely (to "
                 + $"{Fmt.Dist(Transfer3D.HeightTolerance(null, OrbitFit.Precise))} in height): any difference is drift every lap.", ReviewTone.Burn, 0);
        TransferStep? ph = rp.Phase;
        if (ph != null)
        {
            // A negative prograde component means the phasing burn slows the LM. That lowers the
            // far side and shortens the lap so it gains on a tanker ahead.
            bool brake = ph.Node.Prograde < 0;
            line($"{n++}. Phasing: the tanker is ahead (or behind) along the orbit. A {Fmt.N(ph.Dv, 1)} m/s"
                 + $" {(brake ? "retrograde" : "prograde")} burn at mission time {Fmt.Time(ph.Node.Time)}"
                 + $" {(brake ? "drops" : "raises")} the far side by {Fmt.Dist(ph.Amount)}: a {(brake ? "shorter" : "longer")} lap,"
                 + $" so after {(int)ph.Laps} lap{(ph.Laps == 1 ? "" : "s")} the LM is back where it started, {Fmt.Dist(Rendezvous3D.Standoff)} behind the tanker."
                 + " To catch up with something ahead, you first slow down.", ReviewTone.Burn, 0);
            line($"{n++}. Phasing end: {Fmt.N(rp.PhaseEnd!.Dv, 1)} m/s at mission time {Fmt.Time(rp.PhaseEnd.Node.Time)},"
                 + " back into the tanker's orbit (the same size of orbit: no more drift).", ReviewTone.Burn, 0);
        }
        line($"{n++}. Approach on the RCS jets along its docking axis, slowing to under 0.1 m/s at contact;"
             + $" docked around mission time {Fmt.Time(rp.DockTime)}. About {Fmt.N(Rendezvous3D.ApproachBudget, 0)} m/s is kept for it.", ReviewTone.Burn, 0);
        line($"{n}. Fuel transfer at {Fmt.N(Sim3D.TransferRate, 0)} kg/s, then undock and back off.", ReviewTone.Burn, 0);
        line($"Getting there: {Fmt.N(rp.TotalDv, 0)} of {Fmt.N(rp.DvAvailable, 0)} m/s on board. "
             + $"Afterwards {Fmt.N(stop.FuelAfter, 0)} kg: {Fmt.N(stop.DvAfter, 0)} m/s, "
             + (stop.Landing != null ? "and the landing from its orbit needs about " + Fmt.N(stop.Landing.Total, 0) + "."
                                     : "but no landing from its orbit."),
            stop.Problem == null ? ReviewTone.Good : ReviewTone.Warn, 0);
        if (stop.Problem != null) line("Not flyable: " + stop.Problem + ".", ReviewTone.Warn, 0);
        else line("Whole mission (M) flies all of it: the rendezvous, the refuelling, then the wait for the"
                  + " pass and the landing. RENDEZVOUS (program 12, in the Back menu) flies just the trip to the tanker.", ReviewTone.Good, 0);
    }

    /// <summary>Indented monospace text for console tests and any other caller.</summary>
    public static string Text(List<ReviewLine> lines)
    {
        var b = new System.Text.StringBuilder();
        // Each indent level is four spaces.
        foreach (ReviewLine l in lines) b.Append(new string(' ', 4 * l.Indent)).AppendLine(l.Text);
        return b.ToString();
    }

    // --- where, said the way a pilot says it: the feature under the craft, else the nearest named
    //     feature to one side, else a latitude-longitude pair.

    /// <summary>THE SPOT: the smallest named feature the point lies in, or the nearest named feature
    /// with its distance and which way it lies. Null when there is nothing to name.</summary>
    public static string? Place(Vec3d dirFixed, FeatureCatalog? catalog)
    {
        if (catalog == null || catalog.All.Count == 0) return null;
        Vec3d dir = dirFixed.Normalized();
        // Kilometres here, unlike the metres used elsewhere, because feature diameters are in km.
        double rM = 1737.4;
        LunarFeature? under = null;            // the craft's own named formation (smallest that contains it)
        LunarFeature? next = null;             // else the nearest named one, measured from its rim
        double nextMiss = double.MaxValue;
        foreach (LunarFeature f in catalog.All)
        {
            if (f.DiameterKm < 15) continue;                                 // unnamed rilles, dells, craterlets
            if (f.Kind is FeatureKind.Satellite or FeatureKind.Albedo) continue; // a map does not build on them
            // Great-circle distance: the angle between the unit directions times the radius in km.
            double km = Math.Acos(Math.Clamp(dir.Dot(f.Dir), -1, 1)) * rM;
            double half = 0.5 * f.DiameterKm;
            if (km < half)
            {
                // SMALLEST formation containing the point: the most specific thing the pilot is on.
                if (under == null || f.DiameterKm < under.DiameterKm) under = f;
                // A feature the point lies inside is never also considered as a neighbour to one
                // side.
                continue;
            }
            // Only mid-size walled plains serve as reference points. Small craters are too many,
            // and huge basins too vague.
            if (f.DiameterKm < 40 || f.DiameterKm > 400) continue;           // "N km N of Tycho" is written only off a walled plain
            double miss = km - half;                                          // from the rim, so a huge plain is not "several hundred km away"
            // A walled plain counts as a neighbour only within max(3 × half, half + 250) km of its
            // centre, and only the one with the smallest rim distance wins. For example, a 100 km
            // plain is considered up to 300 km from its centre.
            if (km >= Math.Max(3 * half, half + 250) || miss >= nextMiss) continue;
            nextMiss = miss;
            next = f;
        }
        if (under != null) return under.Name;
        if (next == null) return null;
        // The direction as the pilot reads it, off the map's tangent frame, in eight points.
        double dist = Math.Acos(Math.Clamp(dir.Dot(next.Dir), -1, 1)) * rM - 0.5 * next.DiameterKm;
        return $"{Fmt.N(dist, 0)} km {Compass(next.Dir, dir)} of {next.Name}";
    }

    /// <summary>THE SPOT: "3 km NW of Tycho (lat lon)" as it stands, otherwise "over" the name or the
    /// ground coordinates.</summary>
    public static string Over(Vec3d dirFixed, FeatureCatalog? catalog)
    {
        string at = Where(dirFixed, catalog);
        // A relative phrase such as "12 km NE of Tycho (...)" reads on its own. A bare name or
        // coordinates need "over" in front.
        return char.IsDigit(at[0]) && at.Contains(" of ") ? at : "over " + at;
    }

    /// <summary>THE SPOT: a name or "3 km NW of X" when known, with the ground coordinates.</summary>
    public static string Where(Vec3d dirFixed, FeatureCatalog? catalog)
    {
        var (lat, lon) = MoonFrame.LatLon(dirFixed);
        string? feature = Place(dirFixed, catalog);
        return feature == null ? LatLon(lat, lon) : feature + " (" + LatLon(lat, lon) + ")";
    }

    /// <summary>Eight-point way from a point to another, as the pilot reads it off the rock (the map's
    /// own tangent frame, so N is north the way it is printed everywhere): 3 km NW of Tycho.</summary>
    private static string Compass(Vec3d from, Vec3d to)
    {
        var (east, north) = MoonFrame.Tangents(from);
        var v = to - from;
        double bearing = M.Mod(Math.Atan2(v.Dot(east), v.Dot(north)) / Deg, 360);
        string[] points = ["N", "NE", "E", "SE", "S", "SW", "W", "NW"];
        // The bearing is rounded to the nearest 45° sector, and % 8 folds the top sector back onto
        // N. For example, 350° gives 7.78, which rounds to 8 and becomes index 0, "N".
        return points[(int)Math.Round(bearing / 45) % 8];
    }

    // One decimal of a degree, both axes the same width.
    public static string LatLon(double lat, double lon)
    {
        // Rounding before taking the sign means a value like -0.04° prints as 0.0°N rather than
        // 0.0°S.
        double latD = Math.Round(lat / Deg, 1);
        double lonD = Math.Round(lon / Deg, 1);
        return $"{Fmt.F(Math.Abs(latD), 1)}°{(latD >= 0 ? "N" : "S")} {Fmt.F(Math.Abs(lonD), 1)}°{(lonD >= 0 ? "E" : "W")}";
    }
    private static string Lon(double lon) => $"{Fmt.F(Math.Abs(lon / Deg), 0)}°{(lon >= 0 ? "E" : "W")}";

    public static string Shape(OrbitElements3D el)
    {
        double rM = MoonFrame.Radius;
        if (el.E >= 1) return "an escape path";
        double peri = el.Periapsis - rM, apo = el.Apoapsis - rM;
        // An orbit counts as round when apoapsis and periapsis differ by less than 1 km or 2% of
        // the apoapsis height. For example, 99 x 100 km differs by 1 km, under the 2 km limit, so
        // it reads "round at 99.5 km".
        if (apo - peri < Math.Max(1000, 0.02 * apo)) return "round at " + Fmt.Dist(0.5 * (peri + apo));
        // A negative periapsis is not a mistake: the orbit's low point may lie below the mean radius.
        return Fmt.Dist(peri) + " x " + Fmt.Dist(apo) + (peri < 0 ? " (into the ground)" : "");
    }

    /// <summary>Which way an orbit's plane leans: its tilt and whether it runs westward.</summary>
    private static string Plane(OrbitElements3D el)
    {
        var (incl, _) = TargetOrbit.Angles(el.Normal);
        return "tilt " + Fmt.F(TargetOrbit.Tilt(incl) / Deg, 1) + "° "
               + (TargetOrbit.Westward(incl) ? "westward" : "eastward");
    }

    /// <summary>A burn in plain words: the split into prograde / normal / radial, each named with its
    /// own signed size. A part that is nearly the whole burn is named without a number.</summary>
    public static string Direction(ManeuverNode3D n)
    {
        // This floor avoids a zero total. With it, a zero-size node has every component below the
        // 8% cut, so it reads "anywhere".
        double dv = Math.Max(n.Dv, 1e-9);
        var parts = new List<string>();
        void part(double v, string pos, string neg)
        {
            // A component under 8% of the total is left out as noise. One over 92% is named
            // without a number, since it is effectively the whole burn.
            if (Math.Abs(v) >= 0.08 * dv)
                parts.Add((v >= 0 ? pos : neg) + (Math.Abs(v) < 0.92 * dv ? " " + Fmt.N(Math.Abs(v), 0) + " m/s" : ""));
        }
        part(n.Prograde, "prograde (along the motion)", "retrograde (against the motion)");
        part(n.Normal, "normal (left of the track)", "anti-normal (right of the track)");
        part(n.Radial, "radial out (up)", "radial in (down)");
        return parts.Count == 0 ? "anywhere" : string.Join(" + ", parts);
    }

    /// <summary>A span of time in whole hours and minutes where that is the right scale ("14 min",
    /// "6 h 3 min"): Fmt.Time is a clock reading, this is the gap between two instants.</summary>
    public static string Duration(double s)
    {
        if (!double.IsFinite(s)) return "--";
        // Negative gaps, such as an instant already passed, show as 0 s.
        s = Math.Max(0, s);
        if (s < 90) return Fmt.N(s, 0) + " s";
        if (s < 3600) return Fmt.N(s / 60, 0) + " min";
        int h = (int)(s / 3600);
        int min = (int)Math.Round((s - 3600 * h) / 60);
        // Rounding the minutes can reach 60. For example, 7170 s gives h = 1 and 59.5 min, which
        // rounds to 60 and becomes "2 h" rather than "1 h 60 min".
        if (min == 60) { h++; min = 0; }
        return min == 0 ? $"{h} h" : $"{h} h {min} min";
    }

    /// <summary>
    /// Fractions within 0.04 of a quarter, half or one lap get words. Below 0.1 lap nothing is
    /// added.
    /// </summary>
    private static string Laps(double f) => Math.Abs(f - 0.5) < 0.04 ? " (half a lap)"
        : Math.Abs(f - 0.25) < 0.04 ? " (a quarter lap)" : Math.Abs(f - 1) < 0.04 ? " (one lap)"
        : f > 0.1 ? " (" + Fmt.F(f, 1) + " laps)" : "";

    /// <summary>
    /// An empty string is returned as is, since s[0] would throw.
    /// </summary>
    private static string Cap(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);
}
