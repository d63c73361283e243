using System;
using System.Collections.Generic;
using LunarLander.Core;

namespace LunarLander.Core3D;

/// <summary>
/// The full 3D lunar-lander flight: rigid-body dynamics over a layered surface (the DEM plus
/// boulders), on inertial axes with the surface turning under it (MoonSpin), plus a refuelling
/// tanker to dock with.
/// Timing: one fixed 120 Hz physics step, time warp and substepping, with a closed-form coast for
/// long unpowered warps.
/// </summary>
public sealed class Sim3D
{
    public readonly double Mu;
    public readonly IHeightSource Heights;      // the same thing the LM skims over
    public readonly string Scenario;
    public readonly Boulders? Rocks;            // the boulder field (null when Heights is a bare DEM)
    public readonly bool Spin;
    public double SpinAngle0;               // the body-fixed→inertial angle at t = 0
    /// <summary>The steepest ground the footpads can stand on, in degrees.</summary>
    public const double MaxGroundSlopeDeg = 12;
    public Vec3d SunInertial;               // the sun direction, inertial
    public double PlannedArrival;       // the scenario's planned arrival time over the site

    public Craft3D Craft;
    public double Time;
    public int WarpIndex;
    public double Accumulator;
    public double Throttle;             // commanded 0..1

    // manual inputs: same fields as Simulation, so the 3D flight mode can use the same input code
    public Vec3d RotateCmd;             // normalized body command, [-1,1] per axis
    public Vec3d? RateCmd;          // held body-rate target: cruise turns
    public bool Sas;                     // body rates actively damped to zero each step
    public bool ZeroingRotation;         // like a turn button released under SAS: damped to zero, then the buttons work again

    // the flight plan and the closed-loop controller, as in Simulation
    public ManeuverNode3D? Node;
    public IController3D? Controller;
    public Vec3d? ApTarget;
    public bool Assisted;                 // flown with assistance (reported in the outcome)
    public bool AutopilotUsed;
    public bool Paused;
    public FlightStatus Status;

    public Outcome3D? Outcome;
    public int LastFrameSteps;

    public const double HazardRockHeight = 0.3;   // a boulder taller than the landing gear's give
    public const double FootprintRadius = 5.5;    // rocks around the contact point that count
    public const double AimMaxSlopeDeg = 8;             // the aim check's slope limit, gentler than the footpads'
    public bool BurnWarp;                              // warping with the engine lit was confirmed
    public const int BurnWarpMax = 100;                // the highest warp while burning

    // docking
    public const double BellCrush = 0.3;
    public const double CaptureRadius = 0.3;

    public const double CaptureSpeed = 0.3;
    public const double CaptureLateralSpeed = 0.1;
    public const double CaptureAngleDeg = 6;
    public const double CaptureRateDeg = 1;
    public const double BumpSpeed = 0.6;
    public const double TransferRate = 25;                            // kg/s along the umbilical
    public const double TankerParkDistance = 1000;                      // how far ahead a called tanker appears
    public const double UndockPush = 0.1;

    // named landing sites (DEM-based): each one sets the touchdown target and rebases the ground
    // height under it.
    public double SiteHeight { get; private set; }         // DEM height at the target site
    public Tanker3D? Tanker;
    public Vec3d TranslateCmd;                  // normalized port-frame translation: the pilot's hands on the LM
    public string? TankerEvent;                 // set during a tick when something happens at the tanker (dock, bump, full, undock)
    private Quatd _dockRel;                       // tanker attitude × this = the held LM attitude while docked
    public string SiteName { get; private set; }        // e.g. "Apollo 16"; "no site" when HasSite is false
    public Vec3d SiteDir { get; private set; }          // target in the lunar-fixed frame (unit vector)
    public Vec3d AimDir { get; private set; }              // where the LM is aimed: SiteDir unless the check moved it to clear ground
    public bool AimChecked { get; private set; }           // the aim was checked since the last site change
    public StartOrbit? Start { get; private set; }          // the "Custom orbit" wizard's start, else null
    /// <summary>Fuel carried on top of the craft's tanks: the start extra plus what was loaded.</summary>
    public double ExtraFuel { get; private set; }
    public double StartMass { get; private set; }
    public double StartFuel => Craft.Params.FuelCapacity + ExtraFuel;

    /// <summary>
    /// Halves a positive score when the autopilot was used.
    /// </summary>
    private ScoreBreakdown HalvedIfAutopilot(ScoreBreakdown score)
    {
        if (!AutopilotUsed || score.Total <= 0)
        {
            return score;
        }
        // The cut is stored as its own term so that Terms still sum to Total. Zero or negative
        // totals are returned unchanged.
        double cut = -0.5 * score.Total;                      // the cut is its own term, so the terms keep summing to Total
        score.Terms["autopilot"] = cut;
        score.Total += cut;
        return score;
    }

    public Sim3D(IHeightSource heights, int site = 0, string scenario = "orbit", bool spin = true,
                 double mu = C.MoonGM, double extraFuel = 0)
        : this(heights, LandingSites.Apollo[site].Name, LandingSites.Apollo[site].Lat,
               LandingSites.Apollo[site].Lon,
               scenario: scenario, spin: spin, mu: mu, extraFuel: extraFuel)
    { }
    public bool HasSite { get; private set; } = true;  // false on a free flight: plain physics, no target

    public string Message = "";

    // the last frame's warp mode: "analytic" (closed-form coast) or "steps" (substepped sim)
    public string LastFrameMode = "steps";

    private double _burnRefusedAt = double.NegativeInfinity;                                 // last time a warp press was refused for the lit engine (a repeat within 3 s confirms)

    // named site (DEM height under it) with a reset. SiteDir is set BEFORE the first reset,
    // because Reset() places the start relative to the site.
    public Sim3D(IHeightSource heights, string siteName, double latDeg, double lonDeg,
                 string scenario = "orbit", bool spin = true, double mu = C.MoonGM,
                 double extraFuel = 0)
    {
        ExtraFuel = Math.Max(0, extraFuel);
        Heights = heights;
        Rocks = (heights as LayeredHeight)?.Rocks;
        SiteName = siteName;
        SiteDir = MoonFrame.DirectionDeg(latDeg, lonDeg);
        SiteHeight = heights.Height(SiteDir);
        AimDir = SiteDir;
        HasSite = true;
        Scenario = scenario;
        Spin = spin;
        Mu = mu;
        Reset();
    }

    /// <summary>Target a named site: rebase the ground under it.</summary>
    public void SetSite(string name, Vec3d dirFixed)
    {
        SiteName = name;
        SiteDir = dirFixed.Normalized();
        SiteHeight = Heights.Height(SiteDir);
        AimDir = SiteDir;                          // new target: previous landing check no longer applies
        AimChecked = false;
        HasSite = true;
    }

    /// <summary>
    /// Free flight: no target. The DEM supplies the surface; everything site-related disables itself.
    /// </summary>
    public void ClearSite()
    {
        HasSite = false;
        SiteName = "no site";
    }

    /// <summary>
    /// Steepest finite-difference slope of the surface around a fixed-frame direction, in degrees.
    /// </summary>
    public double GroundSlopeAt(Vec3d dirFixed, double span = 8)
    {
        var (east, north) = MoonFrame.Tangents(dirFixed);
        // Turns the span in meters into an offset on the unit sphere. Small-angle approximation.
        double d = span / MoonFrame.Radius;
        double H(Vec3d off) => Heights.Height((dirFixed + off * d).Normalized());
        // Central differences across 2·span. For example, a 1 m rise over 16 m gives a gradient of
        // 0.0625, which is about 3.6°.
        double gu = (H(east) - H(-east)) / (2 * span), gv = (H(north) - H(-north)) / (2 * span);
        return Math.Atan(Math.Sqrt(gu * gu + gv * gv)) / MoonFrame.Deg;
    }

    /// <summary>Rocks within <paramref name="radius"/> of a fixed-frame direction (empty without a rock field).</summary>
    public List<Rock> RocksNear(Vec3d dirFixed, double radius, double minSize = 0)
    {
        var rocks = new List<Rock>();
        Rocks?.Near(dirFixed, radius, rocks, minSize);
        return rocks;
    }

    /// <summary>Is this spot safe to land on: no rock taller than the pads would tolerate, gentle enough ground?</summary>
    public bool ClearToLand(Vec3d dirFixed, List<Rock> rocks) =>
        Boulders.TallestWithin(rocks, dirFixed, FootprintRadius) <= HazardRockHeight
        && GroundSlopeAt(dirFixed) <= AimMaxSlopeDeg;

    /// <summary>
    /// Nearest clear spot to a fixed-frame direction (search by distance over a grid in the local tangent plane;
    /// null when nothing clear is within <paramref name="maxDist"/>).
    /// </summary>
    public Vec3d? ClearSpotNear(Vec3d dirFixed, double maxDist = 100, double step = 3)
    {
        var d0 = dirFixed.Normalized();
        // The rock search covers maxDist plus the footprint radius, so the farthest candidates
        // still see every rock that could reach their footprint.
        var rocks = RocksNear(d0, maxDist + FootprintRadius);
        var (east, north) = MoonFrame.Tangents(d0);
        int n = (int)Math.Ceiling(maxDist / step);
        var cands = new List<(double Dist, int I, int J)>();
        for (int i = -n; i <= n; i++)
        for (int j = -n; j <= n; j++)
        {
            double dist = Math.Sqrt(i * i + j * j) * step;
            if (dist <= maxDist)
                cands.Add((dist, i, j));
        }
        // Candidates are sorted by distance, so the first clear one is the nearest on the grid.
        // With maxDist 100 and step 3, n is 34, giving about 3,600 candidates.
        cands.Sort((p, q2) => p.Dist.CompareTo(q2.Dist));
        foreach (var (_, i, j) in cands)
        {
            // Tangent-plane offset in meters divided by the radius, then normalized back onto the
            // sphere. This is accurate for offsets much smaller than the Moon.
            var p = (d0 + (east * (i * step) + north * (j * step)) / MoonFrame.Radius).Normalized();
            if (ClearToLand(p, rocks)) return p;
        }
        return null;
    }

    /// <summary>
    /// The Check action: is the site safe to land on? The aim moves to the nearest clear spot within
    /// 100 m (the site itself when it is clear). Returns the move in meters.
    /// </summary>
    public double CheckAim()
    {
        AimChecked = true;
        // The aim resets to the site first, so a failed search leaves the aim on the site rather
        // than on an old spot.
        AimDir = SiteDir;
        if (!HasSite)
        {
            return 0;
        }
        if (ClearSpotNear(SiteDir) is { } spot)
        {
            AimDir = spot;
            return (spot - SiteDir).Length * MoonFrame.Radius;
        }
        // No clear spot within range also returns 0, so a 0 does not mean the site is clear.
        return 0;
    }

    /// <summary>Ground distance from the LM to the landing aim.</summary>
    public double DistanceToAim()
    {
        if (!HasSite)
        {
            return double.NaN;
        }
        var p = ToFixed(Craft.Pos).Normalized();
        // The dot product is clamped because rounding can push it slightly past ±1, which would
        // make Acos return NaN.
        return Math.Acos(Math.Clamp(p.Dot(AimDir), -1, 1)) * MoonFrame.Radius;
    }

    /// <summary>Where the landing aim will be at an inertial time (the aim rides the turning surface).</summary>
    public Vec3d AimInertialAt(double t) => MoonSpin.ToInertial(AimDir, SpinAngleAt(t));

    /// <summary>
    /// Terrain height below an inertial point, including the given rocks (what a footpad actually meets).
    /// </summary>
    public double ContactHeight(Vec3d inertial, List<Rock>? rocks)
    {
        var p = ToFixed(inertial);
        double d = Heights.Height(p);
        if (rocks == null || rocks.Count == 0)
        {
            return d;
        }
        return Math.Max(d, Boulders.SurfaceOver(rocks, p.Normalized()));
    }

    /// <summary>Terrain height below an inertial point, including the rocks right there.</summary>
    public double ContactHeight(Vec3d inertial) =>
        ContactHeight(inertial, RocksNear(ToFixed(inertial).Normalized(), 0));

    /// <summary>The Moon's self-rotation angle at simulation time t (a pure fn of time: warp cannot drift it).</summary>
    public double SpinAngleAt(double t) => Spin ? SpinAngle0 + MoonSpin.Rate * t : SpinAngle0;

    public double SpinAngle => SpinAngleAt(Time);                       // self-rotation angle at the current sim time

    /// <summary>
    /// Inertial point → lunar-fixed direction through MoonSpin's sign conventions. One conversion for
    /// the orientation-dependent terrain tests, so its sign cannot drift between them.
    /// </summary>
    public Vec3d ToFixed(Vec3d inertial) => MoonSpin.ToFixed(inertial, SpinAngle);
    public Vec3d ToInertial(Vec3d fixedV) => MoonSpin.ToInertial(fixedV, SpinAngle);

    /// <summary>Where the site will be at an inertial time (the site rides the turning surface).</summary>
    public Vec3d SiteInertialAt(double t) => MoonSpin.ToInertial(SiteDir, SpinAngleAt(t));

    /// <summary>Surface velocity at a position (zero without a spin).</summary>
    public Vec3d SurfaceVelocity(Vec3d pos) => Spin ? MoonSpin.SurfaceVelocity(pos) : Vec3d.Zero;

    /// <summary>
    /// Terrain height below an inertial point at a given time.
    /// </summary>
    public double GroundHeightAt(Vec3d inertial, double t)
        => Heights.Height(MoonSpin.ToFixed(inertial, SpinAngleAt(t)));

    /// <summary>Ground height below an inertial point now.</summary>
    public double GroundHeight(Vec3d inertial) => GroundHeightAt(inertial, Time);

    /// <summary>
    /// Place the craft for the scenario: "orbit" (and "custom" without a start orbit) in a circular orbit
    /// 100 km up, 240° of travel before the site; "pdi" 15 km up, 480 km before the site, on the transfer
    /// ellipse from 100 km; "final" 1.5 km above the ground, 2 km before the site, descending.
    /// </summary>
    private void PlaceCraft()
    {
        if (Scenario == "custom" && Start != null)
        {
            PlaceInStartOrbit();
            return;
        }
        double groundRadius = MoonFrame.Radius;
        double startRadius = groundRadius + 100_000;

        double ang;                 // angle of travel from the start to the site (rad)
        double radius;              // the craft's distance from the center (m)
        double tangSpeed;           // its tangential speed (m/s)
        double radialSpeed;         // its outward radial speed (m/s)
        double heading;             // attitude tilt (deg)

        bool arrive = false;
        switch (Scenario)
        {
            case "orbit":
            case "custom":
                ang = 4 * Math.PI / 3;                                  // 240° before the site
                radius = startRadius;
                tangSpeed = Math.Sqrt(Mu / radius);                     // circular
                radialSpeed = 0;
                heading = 90;
                // Angle over angular rate: 240° at a circular 100 km orbit takes (4π/3) /
                // sqrt(Mu/r³) seconds, so the site has turned under the craft by the time it
                // arrives.
                PlannedArrival = ang / (tangSpeed / radius);            // time to travel ang
                break;
            case "pdi":                                                 // already at the PDI point
                ang = 480_000 / groundRadius;                           // 480 km before the site
                double pdiRadius = groundRadius + 15_000;
                radius = pdiRadius;
                // Vis-viva speed at periapsis of the ellipse from 100 km down to 15 km: v =
                // sqrt(Mu·2·ra / (rp·(ra + rp))), with rp the PDI radius and ra the 100 km radius.
                tangSpeed = Math.Sqrt(Mu * 2 * startRadius / (pdiRadius * (startRadius + pdiRadius)));
                radialSpeed = 0;
                heading = 90;
                PlannedArrival = 600;                                   // arrival in 10 min
                break;
            case "final":        // final-approach scenario: a mostly-vertical descent to near the site
                ang = 2_000 / groundRadius;                             // 2 km before the site
                radius = 0;                                             // recomputed below once the terrain is known
                tangSpeed = 30;
                radialSpeed = -20;                                      // descending
                heading = 20;
                arrive = true;
                PlannedArrival = 60;                                    // arrival in 1 min
                break;
            default:
                throw new ArgumentException($"unknown scenario '{Scenario}'");
        }
        // Must be set before SiteInertialAt is used below, since that reads SpinAngle0.
        SpinAngle0 = 0;       // the Moon has not spun yet at the scenario start

        // The start point is laid out from where the site will be at arrival, so the Moon's spin
        // during the coast is accounted for. The final approach skips this and places relative to
        // the site now.
        double tArr = arrive ? 0 : PlannedArrival;
        var siteArrInertial = SiteInertialAt(tArr);
        var siteArrEast = MoonSpin.ToInertial(
            MoonFrame.Tangents(SiteDir).East, SpinAngleAt(tArr));
        var siteArrWest = -siteArrEast;
        double groundAngle = -ang;
        // Rotating the arrival site backwards by ang in the plane of site and west gives the
        // start. The derivative of the same rotation gives the prograde direction at that point.
        var startInertial = siteArrInertial * Math.Cos(groundAngle)
                          + siteArrWest * Math.Sin(groundAngle);            // the start point, ang before the site
        var startEastInertial = siteArrWest * Math.Cos(groundAngle)
                          - siteArrInertial * Math.Sin(groundAngle);         // the direction of travel there
        // Final approach: the start radius is set from the ground under the start point.
        if (arrive)
        {
            // The final approach needs the ground under the start point, so the radius is only
            // known after the start direction is fixed.
            double groundHeight = Heights.Height(MoonSpin.ToFixed(startInertial, SpinAngleAt(0)));
            radius = groundRadius + groundHeight + 1500;
        }

        Vec3d pos = startInertial * radius;
        Vec3d vel = startEastInertial * tangSpeed + startInertial * radialSpeed;

        // the final approach's speeds are relative to the turning surface
        if (arrive)
        {
            // Tangential and radial speeds were given relative to the ground. Adding the surface
            // velocity turns them into inertial velocity.
            vel += SurfaceVelocity(pos);
        }

        // Attitude: up tilted from the radial by the heading angle; forward down (steep) or along the track.
        double h = heading * MoonFrame.Deg;
        Vec3d up = startInertial * Math.Cos(h) - startEastInertial * Math.Sin(h);
        // Headings of 45° or more point the nose at the ground; shallower ones point it along the
        // track.
        Vec3d fwd = heading >= 45 ? -startInertial : startEastInertial;
        Craft = new Craft3D(pos, vel, Quatd.FromUpForward(up, fwd), mu: Mu);
        Craft.Fuel += ExtraFuel;
        StartMass = Craft.Mass;

        // The Sun in the inertial frame: 12° from the site's east direction toward the site.
        double sunAngle = Math.PI / 15;
        SunInertial = (siteArrEast * Math.Cos(sunAngle) + siteArrInertial * Math.Sin(sunAngle)).Normalized();
    }

    /// <summary>
    /// The "Custom orbit" wizard's start: the craft is placed on the start orbit's circle, in the orbit
    /// plane nearest the requested direction, and the planned arrival is the start's LightTime.
    /// </summary>
    private void PlaceInStartOrbit()
    {
        // Must be set before SiteInertialAt is used below.
        SpinAngle0 = 0;
        var orbit = Start!.Orbit;
        var normal = orbit.Normal;
        // The requested direction is projected into the orbit plane. When it is parallel to the
        // normal the projection vanishes, so the node direction is used as the radial instead.
        var seed = Start!.Dir - normal * Start!.Dir.Dot(normal);
        var radial = seed.LengthSquared > 1e-12 ? seed.Normalized() : orbit.NodeDir;
        var along = normal.Cross(radial);          // in the plane, 90° ahead: prograde
        double r = orbit.Radius;
        Craft = new Craft3D(radial * r, along * Math.Sqrt(Mu / r),
            Quatd.FromUpForward(-along, -radial), mu: Mu);
        Craft.Fuel += ExtraFuel;
        StartMass = Craft.Mass;
        PlannedArrival = Start!.LightTime;
        var siteArrInertial = SiteInertialAt(Start!.LightTime);
        var siteArrEast = MoonSpin.ToInertial(
            MoonFrame.Tangents(SiteDir).East, SpinAngleAt(Start!.LightTime));
        double sunAngle = Math.PI / 15;
        SunInertial = (siteArrEast * Math.Cos(sunAngle) + siteArrInertial * Math.Sin(sunAngle)).Normalized();
    }

    /// <summary>
    /// The wizard's custom-orbit path: the given start orbit is taken and the flight is reset onto it.
    /// Only valid in the custom scenario.
    /// </summary>
    public void SetStart(StartOrbit start)
    {
        if (Scenario != "custom")
        {
            throw new InvalidOperationException("only the custom start takes a start orbit");
        }
        Start = start;
        Reset();
    }

    public void Reset()
    {
        Time = 0;
        PlaceCraft();
        WarpIndex = 0;
        BurnWarp = false;
        _burnRefusedAt = double.NegativeInfinity;
        Accumulator = 0;
        Throttle = 0;
        RotateCmd = Vec3d.Zero;
        RateCmd = null;
        Sas = false;
        ZeroingRotation = false;
        Node = null;
        Controller = null;
        ApTarget = null;
        Assisted = false;
        AutopilotUsed = false;
        Paused = false;
        Status = FlightStatus.Flying;
        Outcome = null;
        Message = "";
        LastFrameMode = "steps";
        LastFrameSteps = 0;
        ResetTanker();
    }

    /// <summary>Load fuel while coasting: the start figures grow along with it. Returns why not, or null.</summary>
    public string? LoadFuel(double kg)
    {
        if (Status != FlightStatus.Flying) return "not flying";
        if (EngineOn) return "the engine is burning: load fuel while coasting";
        if (!(kg > 0)) return "nothing to load";
        // The added fuel is scaled by StartMass / Mass so the start figures grow in proportion.
        // For example, at half the start mass, 100 kg loaded adds 200 kg to ExtraFuel and
        // StartMass.
        double dm = kg * StartMass / Craft.Mass;
        ExtraFuel += dm;
        StartMass += dm;
        Craft.Fuel += kg;
        return null;
    }

    public int Warp => C.TimeWarpLevels[WarpIndex];

    /// <summary>The engine is burning (throttle with fuel).</summary>
    public bool EngineOn => Throttle > 0 && Craft.Fuel > 0;

    public double AltitudeMean() => Craft.R - MoonFrame.Radius;                 // above the mean sphere
    /// <summary>Local up: along the radial.</summary>
    public Vec3d LocalUp => Craft.Pos.Normalized();

    /// <summary>
    /// Altitude above the terrain height straight below, minus the landing gear's ~3.3 m from the
    /// CoG to the footpads.
    /// </summary>
    public double AltitudeTerrain() => Craft.R - MoonFrame.Radius - GroundHeight(Craft.Pos) - C.FootpadDrop;

    /// <summary>Velocity relative to the rotating surface beneath it (the flight instruments' "surface" frame).</summary>
    public Vec3d RelativeVelocity => Craft.Vel - SurfaceVelocity(Craft.Pos);

    /// <summary>Vertical speed relative to the spinning surface: positive means climbing.</summary>
    public double VerticalSpeed => RelativeVelocity.Dot(LocalUp);

    /// <summary>Horizontal speed in the rotating surface frame.</summary>
    public Vec3d HorizontalVelocity
    {
        get
        {
            var up = LocalUp;
            var rel = RelativeVelocity;
            return rel - up * rel.Dot(up);
        }
    }

    /// <summary>Angle between the craft's up axis and local up, in radians (0 = upright).</summary>
    public double Tilt() => Math.Acos(Math.Clamp(Craft.Up.Dot(LocalUp), -1, 1));

    /// <summary>Ground distance from the LM to the intended landing site.</summary>
    public double DistanceToSite()
    {
        if (!HasSite)
        {
            return double.NaN;
        }
        var p = ToFixed(Craft.Pos).Normalized();
        return Math.Acos(Math.Clamp(p.Dot(SiteDir), -1, 1)) * MoonFrame.Radius;
    }

    /// <summary>Signed lunar latitude/longitude (degrees) of the craft's current radial sub-point.</summary>
    public (double Lat, double Lon) LatLon() => MoonFrame.LatLon(ToFixed(Craft.Pos));

    /// <summary>
    /// True while the craft is more than 5 km above the terrain. Above the surface model's highest
    /// point plus 5 km this answers without a terrain lookup.
    /// </summary>
    public bool QuickAltitudeAboveLimit()
    {
        // Cheap bound: above the highest terrain plus 5 km, no height lookup is needed.
        if (Craft.R - MoonFrame.Radius - Heights.MaxHeight > C.WarpAltitudeLimit)
        {
            return true;
        }
        return AltitudeTerrain() > C.WarpAltitudeLimit;
    }

    // warp is limited to 1x below this altitude
    private static string BelowLimitText =>
        $"{Fmt.G(5)} km";

    /// <summary>BurnWarpMax as an index into the levels.</summary>
    private static int BurnWarpMaxIndex => Array.IndexOf(C.TimeWarpLevels, BurnWarpMax);

    /// <summary>
    /// Up one warp level. With the engine lit, the first press is refused and a repeat within 3 s
    /// (or a forced press) confirms burn warp, capped at BurnWarpMax. No warp below 5 km.
    /// </summary>
    public void WarpUp(bool force = false)
    {
        if (EngineOn && !BurnWarp)
        {
            // The refused press is timestamped. A second press within 3 s of sim time confirms
            // burn warp. BurnWarp stays set until warp returns to 1x.
            if (!force
             && Time - _burnRefusedAt > 3)
            {
                _burnRefusedAt = Time;
                Message = "Warp unavailable: engine lit - press warp again (or Alt + .) to warp anyway";
                return;
            }
            BurnWarp = true;
        }
        if (!QuickAltitudeAboveLimit())
        {
            Message = "Warp unavailable below " + BelowLimitText;
            return;
        }
        // BurnWarpMaxIndex assumes BurnWarpMax is one of the levels. If it is not, IndexOf returns
        // −1.
        int cap = EngineOn ? BurnWarpMaxIndex : C.TimeWarpLevels.Length - 1;
        WarpIndex = Math.Min(WarpIndex + 1, cap);
        if (EngineOn)
        {
            Message = WarpIndex == cap
                ? $"Warp {Warp}x with the engine lit (the most while burning)"
                : $"Warp {Warp}x with the engine lit";
        }
    }
    public void WarpDown() { WarpIndex = Math.Max(WarpIndex - 1, 0); if (WarpIndex == 0) BurnWarp = false; }

    /// <summary>Damp the ongoing rotation to zero (like a turn button released under SAS). Does nothing if already at rest.</summary>
    public void ZeroRotation()
    {
        if (Craft.Rate != Vec3d.Zero) { ZeroingRotation = true; }
    }

    /// <summary>Warp back to 1x if warping, with the reason as the message; always ends burn warp.</summary>
    public void SetWarp1x(string reason = "")
    {
        BurnWarp = false;
        if (WarpIndex != 0)
        {
            WarpIndex = 0;
            // Leftover time is capped at one fixed step, so a backlog from fast warp does not run
            // at 1x.
            Accumulator = Math.Min(Accumulator, C.PhysicsDt);    // no leftover fast steps
            if (reason.Length > 0) Message = reason;
        }
    }

    private void EnforceWarpLimits()
    {
        // At 1x, burn warp is always cleared, so the next lit-engine warp needs confirming again.
        if (WarpIndex == 0) { BurnWarp = false; return; }
        if (EngineOn && !BurnWarp) { SetWarp1x("Warp cancelled: engine lit"); return; }
        // A confirmed burn warp above the burning cap is clamped down, not cancelled.
        if (EngineOn && WarpIndex > BurnWarpMaxIndex) { WarpIndex = BurnWarpMaxIndex; return; }
        if (!QuickAltitudeAboveLimit()) SetWarp1x("Warp cancelled: below " + BelowLimitText);
    }

    /// <summary>
    /// Advance simulation time by real-time dt (seconds, clamped to 0.1), scaled by the warp level, in
    /// fixed steps. More than 2400 steps in one frame coast analytically when possible; otherwise the
    /// excess is dropped.
    /// </summary>
    public void Advance(double realDt)
    {
        if (Paused || Status != FlightStatus.Flying) return;
        // Frame time is clamped to [0, 0.1] s so a stall or a negative delta cannot produce a huge
        // step count.
        realDt = Math.Min(Math.Max(realDt, 0), C.MaxFrameDt);
        EnforceWarpLimits();
        Accumulator += realDt * Warp;                                   // warp: more scaled seconds, not more steps

        int steps = (int)(Accumulator / C.PhysicsDt);
        if (steps <= 0) { LastFrameSteps = 0; return; }
        // At more than 2400 steps in a frame, the coast is propagated in closed form. If that is
        // not possible, time beyond 2400 steps is discarded.
        if (steps > C.MaxStepsPerFrame && CanCoastAnalytically())
        {
            Accumulator -= steps * C.PhysicsDt;
            AnalyticCoast(steps * C.PhysicsDt);
            LastFrameMode = "analytic";
            LastFrameSteps = steps;
            return;
        }
        if (steps > C.MaxStepsPerFrame) { steps = C.MaxStepsPerFrame; Accumulator = 0; } // the excess is dropped
        else { Accumulator -= steps * C.PhysicsDt; }
        LastFrameMode = "steps";
        LastFrameSteps = steps;
        RunSteps(steps);
    }

    /// <summary>Headless use: run exactly n substeps without a wall-clock feed.</summary>
    public void RunSteps(int n)
    {
        var craft = Craft;
        double dt = C.PhysicsDt;
        // contact checks only below the highest terrain plus a margin for the craft's size
        double checkAlt = MoonFrame.Radius + Heights.MaxHeight + 7.6;
        double warpCheckAlt = MoonFrame.Radius + Heights.MaxHeight + C.WarpAltitudeLimit; // = QuickAltitudeAboveLimit
        // Any manual turn cancels a pending zeroing before the steps run.
        if (RotateCmd != Vec3d.Zero) { ZeroingRotation = false; } // any player input cancels a pending zeroing
        for (int k = 0; k < n; k++)
        {
            // The controller runs first, so any throttle it sets is caught by the docked lockout
            // below.
            Controller?.Step(this, dt);
            // Docked means docked, in every mode: kill a leftover throttle command
            if (Docked && Throttle > 0) { Throttle = 0; Message = "Docked: the engine is locked out - back away (Alt + Ctrl) or Undock first"; }
            // a held rate target steers the rotation command when no controller flies
            if (RateCmd is Vec3d rateTarget)
            {
                if (Controller == null)
                {
                    RotateCmd = RateCommand.Cmd(craft.Rate, rateTarget, craft.Params.RcsAccel, dt);
                }
            }
            // While docked the translation command is ignored. HoldDocked in TankerStep then
            // overwrites the state anyway.
            craft.Step(dt, Throttle, RotateCmd, Sas || ZeroingRotation, Docked ? Vec3d.Zero : TranslateCmd);
            // The snap runs after the integration so the held rate is met exactly and does not
            // oscillate around the target.
            if (RateCmd is Vec3d snapRate)
            {
                if (Controller == null)
                {
                    craft.Rate = RateCommand.Snap(craft.Rate, snapRate);
                }
            }
            if (ZeroingRotation && craft.Rate == Vec3d.Zero)
            {
                ZeroingRotation = false;
            }
            Time += dt;

            if (Tanker != null)
            {
                // The tanker runs before the ground contact test, and a crash at the tanker ends
                // the steps immediately.
                TankerStep(dt);                       // might dock, transfer, or crash
                if (Status != FlightStatus.Flying)
                {
                    return;
                }
            }

            double r2 = craft.Pos.LengthSquared;
            // Comparing squared radii avoids a square root on each step.
            if (r2 < checkAlt * checkAlt && CheckContact())
            {
                return;
            }
            if (WarpIndex != 0 && r2 < warpCheckAlt * warpCheckAlt && !QuickAltitudeAboveLimit())
            {
                SetWarp1x("Warp cancelled: below " + BelowLimitText);
                return;
            }
        }
    }

    /// <summary>Unpowered, uncontrolled coasting well above the terrain and away from the tanker can be propagated in closed form.</summary>
    private bool CanCoastAnalytically()
    {
        if (EngineOn || Controller != null || TranslateCmd != Vec3d.Zero || NearTanker)
        {
            return false;
        }
        return Craft.R - MoonFrame.Radius - Heights.MaxHeight > C.WarpAltitudeLimit;
    }

    /// <summary>
    /// Analytic coasting: closed-form Kepler propagation in segments of at most 2 s, with the rotation
    /// integrated alongside. Entering the 5 km band hands the remaining time back to the accumulator.
    /// </summary>
    private void AnalyticCoast(double duration)
    {
        var craft = Craft;
        double mu = Mu;
        double rcsAccel = craft.Params.RcsAccel;

        double remaining = duration;
        while (remaining > 1e-12)
        {
            // Segments of at most 2 s keep the rotation integration and the band check
            // fine-grained.
            double dtSeg = Math.Min(C.AnalyticCoastSubstep, remaining);
            (craft.Pos, craft.Vel) = Orbit3D.Kepler(craft.Pos, craft.Vel, dtSeg, mu);

            if (RateCmd is Vec3d rateTarget && Controller == null)
            {
                // the held target rate
                craft.Rate = rateTarget;
                if (craft.Rate != Vec3d.Zero)
                {
                    craft.Att = (craft.Att * Quatd.FromRotationVector(craft.Rate * dtSeg)).Normalized();
                }
            }
            else if (RotateCmd != Vec3d.Zero)
            {
                // a turn command: constant angular acceleration over the segment
                var step = RotateCmd * rcsAccel;
                // The midpoint rate makes the attitude update exact for constant angular
                // acceleration over the segment.
                var omega = craft.Rate + step * (0.5 * dtSeg);
                craft.Att = (craft.Att * Quatd.FromRotationVector(omega * dtSeg)).Normalized();
                craft.Rate += step * dtSeg;
            }
            else
            {
                // Under SAS or zeroing, the rate goes straight to zero at the first segment
                // instead of damping.
                if (Sas || ZeroingRotation) { craft.Rate = Vec3d.Zero; ZeroingRotation = false; }
                if (craft.Rate != Vec3d.Zero)
                {
                    craft.Att = (craft.Att * Quatd.FromRotationVector(craft.Rate * dtSeg)).Normalized();
                }
            }
            Time += dtSeg;
            remaining -= dtSeg;

            if (craft.R - MoonFrame.Radius - Heights.MaxHeight <= C.WarpAltitudeLimit)                 // inside the 5 km band: hand back the rest
            {
                // The unspent time is handed back in whole fixed steps, so the next frame substeps
                // it near the ground.
                long rest = (long)Math.Round(remaining / C.PhysicsDt, MidpointRounding.ToEven);
                Accumulator += rest * C.PhysicsDt;
                break;
            }
        }

        // The engine is known to be off here, and gravity is refreshed for the new position.
        craft.Thrust = 0;
        craft.RefreshGravity();
        // While docked, the LM is re-glued to the tanker and the fuel transfer covers the time
        // coasted; any part that was handed back transfers as it is substepped.
        if (Tanker != null) { Tanker.Update(Time); if (Docked) { HoldDocked(); Transfer(duration - remaining); } }
    }

    /// <summary>
    /// Rocks under the craft: the neighbourhood within 6.2 m of its ground point (null without a rock field).
    /// </summary>
    private List<Rock>? RocksUnderCraft() =>
        Rocks == null ? null : RocksNear(ToFixed(Craft.Pos).Normalized(), 6.2);

    /// <summary>
    /// The footprint: two planes through the footpads' contact heights in the local tangent frame,
    /// sharing the pair of pads chosen by which pair stands higher; also whether a rock lifted any pad.
    /// </summary>
    private (GroundPlane Footprint, GroundPlane Rock, Vec3d U, Vec3d V, bool RocksHit) Footprint(
        List<Rock>? rocks)
    {
        var craft = Craft;
        var (u, v) = MoonFrame.Tangents(craft.Pos);
        var pt = new (double U, double V, double H)[4];
        bool rocksHit = false;
        for (int i = 0; i < 4; i++)
        {
            var p = craft.BodyToWorld(Craft3D.ContactPoints[i]);
            double ghP = GroundHeight(p);
            double h = ContactHeight(p, rocks);
            // A pad sitting more than 5 cm above the bare terrain counts as lifted by a rock.
            if (h > ghP + 0.05) rocksHit = true;
            pt[i] = ((p - craft.Pos).Dot(u), (p - craft.Pos).Dot(v), h);
        }
        // The higher pad pair is shared by both planes. Each plane takes one of the other two
        // pads, so the steeper of the two reflects a rocking stance.
        return pt[0].H + pt[1].H >= pt[2].H + pt[3].H
            ? (GroundPlane.Through(pt[0], pt[1], pt[2]), GroundPlane.Through(pt[0], pt[1], pt[3]), u, v, rocksHit)
            : (GroundPlane.Through(pt[2], pt[3], pt[0]), GroundPlane.Through(pt[2], pt[3], pt[1]), u, v, rocksHit);
    }

    /// <summary>Steeper of the two footprint planes: the ground the footpads are set on.</summary>
    public double GroundSlopeUnderCraft()
    {
        var (ground, rock, _, _, _) = Footprint(RocksUnderCraft());
        return Math.Max(ground.SlopeDeg, rock.SlopeDeg);
    }

    /// <summary>
    /// How far the ground or a boulder reaches above the descent stage's underside (and the engine bell),
    /// relative to the footprint planes; the excess height (m) and a label. 0 when the underside clears.
    /// </summary>
    public double UnderStageExcess(out string what) => UnderStageExcess(RocksUnderCraft(), out what);

    private double UnderStageExcess(List<Rock>? rocks, out string what)
    {
        what = "";
        var craft = Craft;
        var (ground, rock, u, v, _) = Footprint(rocks);
        double worst = 0;
        for (int i = 0; i < Craft3D.UnderStagePoints.Length; i++)
        {
            var a = Craft3D.UnderStagePoints[i];
            var p = craft.BodyToWorld(a);
            double pu = (p - craft.Pos).Dot(u), pv = (p - craft.Pos).Dot(v);
            bool engine = i < 9;
            // The underside's allowed height is the lower of the two footprint planes plus the
            // point's height above the pads, with the CoG 3.3 m above the pads. The first nine
            // points are the engine bell and get 0.3 m of crush allowance.
            double surf = Math.Min(ground.At(pu, pv), rock.At(pu, pv)) + (a.Y + C.FootpadDrop)
                + (engine ? BellCrush : 0);
            double gh = GroundHeight(p);
            double contact = ContactHeight(p, rocks);
            double pen = contact - surf;
            if (pen > worst)
            {
                worst = pen;
                string src = contact > gh + 0.05 ? "a rock" : "the ground";
                what = engine ? $"{src} under the descent engine" : $"{src} under the descent stage";
            }
        }
        return worst;
    }

    /// <summary>Surface contact of the landing gear or the descent stage's underside.</summary>
    private bool CheckContact()
    {
        var craft = Craft;
        // more than 20 m up nothing can touch
        if (craft.R - MoonFrame.Radius - GroundHeight(craft.Pos) > 20) return false;
        var rocks = RocksUnderCraft();
        foreach (var pts in new[] { Craft3D.ContactPoints, Craft3D.UnderStagePoints })
            foreach (var a in pts)
            {
                var p = craft.BodyToWorld(a);
                // The first point at or below the surface triggers touchdown. Pads and underside
                // share one test.
                if (p.Length <= MoonFrame.Radius + ContactHeight(p, rocks)) { Touchdown(rocks); return true; }
            }
        return false;
    }

    /// <summary>Touchdown disposition: speeds and tilt, the ground slope under the footpads, and the descent-stage clearance.</summary>
    private void Touchdown(List<Rock>? rocks)
    {
        var craft = Craft;
        // Speeds and tilt are read before anything changes the state.
        double vs = VerticalSpeed;                       // relative to the spinning surface
        double hs = HorizontalVelocity.Length;
        double tiltDeg = Tilt() / MoonFrame.Deg;

        var st = Landing.Evaluate(vs, hs, tiltDeg);

        var (ground, rock, u, v, rocksHit) = Footprint(rocks);
        double slope = Math.Max(ground.SlopeDeg, rock.SlopeDeg);
        // Either tip-over or underside damage turns a success into a crash, and each adds its
        // reason.
        if (slope > MaxGroundSlopeDeg)
        {
            string where = rocksHit ? "a footpad on a rock, tipped over" : "tipped over";
            st.Reasons.Add($"ground slope {Fmt.F(slope, 1)} deg > {Fmt.G(MaxGroundSlopeDeg)} ({where})");
            st.Success = false;
        }
        double excess = UnderStageExcess(rocks, out string what);
        if (excess > 0)
        {
            st.Reasons.Add($"{what}: {Fmt.F(excess, 1)} m too tall (stage damaged)");
            st.Success = false;
        }

        double distance = DistanceToSite();
        var outcome = new LandingOutcome
        {
            Success = st.Success,
            Distance = distance,
            VerticalSpeed = vs,
            HorizontalSpeed = hs,
            FuelLeft = craft.Fuel,
            FuelCapacity = craft.Params.FuelCapacity,
        };
        Status = st.Success ? FlightStatus.Landed : FlightStatus.Crashed;
        Outcome = new Outcome3D
        {
            Status = Status,
            Touchdown = st,
            Distance = distance,
            Score = HalvedIfAutopilot(Scoring.Score(outcome)),
            FuelLeft = craft.Fuel,
            Met = Time,
            Assisted = Assisted,
            AutopilotUsed = AutopilotUsed,
            ExtraFuel = ExtraFuel,
            FuelTransferred = FuelTransferred,
        };
        Controller = null;   // landing ends the autopilot run
        ApTarget = null;
        Throttle = 0;
        // Burn warp is not reset here. A later warp press sees Status is no longer Flying through
        // Advance.
        WarpIndex = 0;       // touchdown is a real-time event
        craft.Thrust = 0;
        if (st.Success)
        {
            // A successful landing leaves the craft moving with the surface, so it stays put while
            // the Moon turns.
            craft.Vel = SurfaceVelocity(craft.Pos);   // at rest on the surface
            craft.Rate = Vec3d.Zero;
        }
    }

    // ---- the tanker ---------------------------------------------------------------
    public bool Docked { get; private set; }         // coupled to the tanker: position and attitude held, no throttle
    public double FuelTransferred { get; private set; }  // kg along the umbilical
    public int Dockings { get; private set; }       // latches so far
    public bool Transferring { get; private set; }   // fuel is moving
    /// <summary>
    /// FuelFull covers the extra start fuel as well, so refuelling can restore a
    /// larger-than-standard load.
    /// </summary>
    public double FuelFull => Math.Max(Craft.Params.FuelCapacity, StartFuel);

    /// <summary>Back to no tanker: a fresh flight starts clear.</summary>
    private void ResetTanker()
    {
        Tanker = null;
        Docked = false;
        Transferring = false;
        TranslateCmd = Vec3d.Zero;
        FuelTransferred = 0;
        Dockings = 0;
        TankerEvent = null;
    }

    /// <summary>Why a tanker can't be called right now (null when it can): in flight, not docked, and in a safe orbit.</summary>
    public string? TankerProblem()
    {
        if (Status != FlightStatus.Flying) return "not flying";
        if (Docked) return "docked to a tanker already";
        var el = Orbit3D.Elements(Craft.Pos, Craft.Vel, Mu);
        if (el.E >= 1) return "the orbit is unbound";
        // A periapsis at least 3 km above the highest terrain is required before a tanker can be
        // called.
        if (el.Periapsis - MoonFrame.Radius - Heights.MaxHeight < 3000) return "get into a safe orbit first (clear of the mountains)";
        return null;
    }

    /// <summary>Call the tanker: it appears <paramref name="ahead"/> m down track.</summary>
    public string? CallTanker(double ahead = TankerParkDistance)
    {
        var problem = TankerProblem();
        if (problem != null) return problem;
        Tanker = Tanker3D.AheadOf(Craft.Pos, Craft.Vel, Time, Mu, ahead, Time);
        Message = $"Tanker {Fmt.Dist(ahead)} ahead: turn the LM's top to its port; Alt + W/A/S/D/E/Q move the LM";
        return null;
    }
    public void DismissTanker() { if (Docked) Undock(); Tanker = null; }

    /// <summary>
    /// How far off the capture geometry is, right now: closing speed and port-line offset come
    /// from the PORT point's relative motion (rate included), so a tumbling LM moves its port around.
    /// </summary>
    public DockGeometry Dock()
    {
        var craft = Craft;
        var tanker = Tanker!;
        Vec3d portPos = craft.Pos + craft.Att.Rotate(Craft3D.DockPort);
        Vec3d axis = tanker.PortAxis;
        Vec3d offset = portPos - tanker.Pos;
        double dist = offset.Length;
        double along = offset.Dot(axis);                                                  // distance along the axis
        Vec3d lateral = offset - axis * along;
        // Velocity of the port point includes the rotation term, so a spinning LM sweeps its port
        // even at zero centre speed.
        Vec3d relVel = craft.Vel + craft.Att.Rotate(craft.Rate.Cross(Craft3D.DockPort)) - tanker.VelocityAt(portPos);
        double closing = -relVel.Dot(axis);
        double latSpeed = (relVel - axis * relVel.Dot(axis)).Length;
        // Angle between the LM's up axis and the inverse of the port axis. 0° means the top faces
        // the port head-on.
        double angle = Math.Acos(Math.Clamp(craft.Up.Dot(-axis), -1, 1)) / MoonFrame.Deg;
        return new DockGeometry(dist, along, lateral, relVel, closing, latSpeed, angle, craft.Rate.Length / MoonFrame.Deg);
    }

    /// <summary>One tanker tick: motion always; then the docked hold, capture, or the impact test.</summary>
    private void TankerStep(double dt)
    {
        var tanker = Tanker!;
        tanker.Update(Time);
        // Once the tanker has gone, neither the docked hold nor any collision test runs.
        if (!tanker.Here(Time)) return;               // the tanker has gone: no collision tests either
        if (Docked)
        {
            // Pulling back hard on translation while docked undocks.
            if (TranslateCmd.Y < -0.5) { Undock(); return; }    // backing away undocks
            HoldDocked();
            Transfer(dt);
            return;
        }
        var craft = Craft;
        // Beyond 30 m nothing is tested.
        if ((craft.Pos - tanker.Pos).LengthSquared > 30.0 * 30) return;   // outside the coupler's reach
        var d = Dock();
        // Port-zone test: the port point is within 5 cm in front of the port down to 0.5 m past
        // it, and closing.
        if (d.Axial <= 0.05 && d.Axial > -0.5 && d.Lateral.Length <= 0.6 && d.Closing > 0)
        {
            if (d.LineOk && d.SpeedOk && d.LateralSpeedOk && d.AngleOk && d.RateDeg <= CaptureRateDeg) { Latch(); return; }
            // A closing speed too fast for a bounce is a crash even when the geometry is off.
            if (d.Closing > BumpSpeed) { Collide($"hit the tanker's docking port at {Fmt.F(d.Closing, 2)} m/s (latches take {Fmt.F(CaptureSpeed, 1)})"); return; }
            string why = !d.SpeedOk ? $"closing {Fmt.F(d.Closing, 2)} m/s, more than {Fmt.F(CaptureSpeed, 1)}"
                : !d.LineOk ? $"{Fmt.F(d.Lateral.Length, 2)} m off the port's centre"
                : !d.LateralSpeedOk ? $"sliding {Fmt.F(d.LateralSpeed, 2)} m/s sideways"
                : !d.AngleOk ? $"{Fmt.F(d.AngleDeg, 1)}° off the port's axis"
                : "still turning";
            Bounce(d.RelVel, $"Bounced off the docking port: {why}");
            return;
        }
        // the LM's footpads inside the tanker, or the tanker's hull inside the LM's box
        var invQ = craft.Att.Conjugate;
        bool hit = false;
        foreach (var a in Craft3D.ContactPoints)
            if (tanker.Inside(craft.Pos + craft.Att.Rotate(a), 0)) { hit = true; break; }
        if (!hit) foreach (var q in tanker.HullPoints())
        {
            var body = invQ.Rotate(q - craft.Pos);
            // This box approximates the LM's body extent. The hull points inside it count as
            // contact.
            if (Math.Abs(body.X) < 2.2 && Math.Abs(body.Z) < 2.2 && body.Y > -1.2 && body.Y < 2.7) { hit = true; break; }
        }
        if (!hit) return;
        var v = craft.Vel - tanker.VelocityAt(craft.Pos);
        if (v.Length > BumpSpeed) Collide($"collided with the tanker at {Fmt.F(v.Length, 2)} m/s");
        else Bounce(v, "Bumped into the tanker: back off and line up with the port");
    }

    private void Bounce(Vec3d relVel, string message)
    {
        var craft = Craft;
        var tanker = Tanker!;
        var outward = (craft.Pos - tanker.Pos).Normalized();
        var rebound = -relVel * 0.5;
        // The rebound is half the relative velocity reversed. It is topped up to at least 0.03 m/s
        // outward so the LM cannot stay stuck against the tanker.
        if (rebound.Dot(outward) < 0.03) rebound += outward * (0.03 - rebound.Dot(outward));  // a minimum outward push
        craft.Vel = tanker.VelocityAt(craft.Pos) + rebound;
        Message = message;
        TankerEvent = "bump";
    }

    private void Collide(string why)
    {
        var craft = Craft;
        var fail = new TouchdownResult { Success = false };
        fail.Reasons.Add(why);
        Status = FlightStatus.Crashed;
        Outcome = new Outcome3D
        {
            Status = Status, Touchdown = fail, Distance = DistanceToSite(), FuelLeft = craft.Fuel,
            Met = Time, Assisted = Assisted, AutopilotUsed = AutopilotUsed, ExtraFuel = ExtraFuel,
            FuelTransferred = FuelTransferred,
        };
        // A collision always scores zero, with no breakdown terms.
        Outcome.Score = new ScoreBreakdown { Total = 0 };
        Controller = null; ApTarget = null; Throttle = 0; TranslateCmd = Vec3d.Zero;
        WarpIndex = 0; craft.Thrust = 0;
        Message = $"Crashed: {why}";
    }

    /// <summary>The latch: hold a rigid relative pose to the tanker and start the transfer if there is room.</summary>
    private void Latch()
    {
        var tanker = Tanker!;
        var rel = tanker.Att.Conjugate * Craft.Att;                              // tanker body → LM body
        var zAxis = rel.Rotate(-Vec3d.UnitZ);                                   // LM's body -z (nose) seen from the tanker
        // When the nose is nearly along the tanker's y axis, the up/forward pair would be
        // degenerate, so a fixed forward is used instead.
        if (Math.Abs(zAxis.Y) > 0.99) zAxis = Vec3d.UnitZ;                       // straight up/down: pick a fixed forward
        _dockRel = Quatd.FromUpForward(-Vec3d.UnitY, zAxis);                          // port up = tanker -y
        Docked = true;
        Dockings++;
        Throttle = 0;
        TranslateCmd = Vec3d.Zero;
        Sas = false;
        ZeroingRotation = false;
        HoldDocked();
        // Transfer starts only if there is room (with a 1e-6 kg tolerance) and the tanker has
        // fuel.
        Transferring = Craft.Fuel < FuelFull - 1e-6 && tanker.Fuel > 0;
        Message = Transferring ? "DOCKED - fuel transfer started (back away or Undock to leave)"
            : "DOCKED - the tanks are full already";
        TankerEvent = "dock";
    }

    /// <summary>Glue to the tanker: position at the port, velocity of the port point, attitude in relative lockstep.</summary>
    private void HoldDocked()
    {
        var craft = Craft;
        var tanker = Tanker!;
        craft.Att = (tanker.Att * _dockRel).Normalized();
        // The position is derived from the attitude, so the attitude must be set first.
        craft.Pos = tanker.Pos - craft.Att.Rotate(Craft3D.DockPort);              // the body port point sits at the tanker's port
        craft.Vel = tanker.VelocityAt(craft.Pos);
        craft.Rate = Vec3d.Zero;
        craft.Thrust = 0;
        craft.Translate = Vec3d.Zero;                                            // nothing to push off
        craft.RefreshGravity();
    }

    /// <summary>TransferRate × dt along the umbilical, stopping at full or when the tanker is empty.</summary>
    private void Transfer(double dt)
    {
        if (!Transferring) return;
        var craft = Craft;
        var tanker = Tanker!;
        // Each tick moves the least of the rate allowance, the room left and the tanker's fuel, so
        // neither side overshoots.
        double kg = Math.Min(TransferRate * dt, Math.Min(FuelFull - craft.Fuel, tanker.Fuel));
        craft.Fuel += kg;
        tanker.Fuel -= kg;
        FuelTransferred += kg;
        if (craft.Fuel >= FuelFull - 1e-6 || tanker.Fuel <= 1e-6)
        {
            Transferring = false;
            Message = tanker.Fuel <= 1e-6
                ? $"Tanker empty: {Fmt.N(craft.Fuel, 0)} kg on board. Undock when ready"
                : $"Tanks full: {Fmt.N(craft.Fuel, 0)} kg. Undock when ready (back away, or Undock in the menu)";
            TankerEvent = "full";
        }
    }

    /// <summary>Leave the tanker: drift away at UndockPush along the port axis. Returns why not, or null.</summary>
    public string? Undock()
    {
        if (!Docked) return "not docked";
        var craft = Craft;
        var tanker = Tanker!;
        Docked = false;
        Transferring = false;
        // The LM leaves with the port point's velocity plus a push along the port axis.
        craft.Vel = tanker.VelocityAt(craft.Pos) + tanker.PortAxis * UndockPush;
        TranslateCmd = Vec3d.Zero;
        Message = $"Undocked with {Fmt.N(craft.Fuel, 0)} kg: drifting away at {Fmt.F(UndockPush, 1)} m/s";
        TankerEvent = "undock";
        return null;
    }

    /// <summary>Within 300 m of the tanker but not docked.</summary>
    private bool NearTanker => Tanker != null && !Docked && (Craft.Pos - Tanker.Pos).LengthSquared < 300.0 * 300;

    /// <summary>
    /// A ground plane z = A·u + B·v + C in local tangent coordinates (origin at the craft).
    /// </summary>
    private readonly record struct GroundPlane(double A, double B, double C)
    {
        public double At(double x, double y) => A * x + B * y + C;
        public double SlopeDeg => Math.Atan(Math.Sqrt(A * A + B * B)) / MoonFrame.Deg;

        /// <summary>
        /// The plane through three points given as (u, v, height) triples. A degenerate (collinear or
        /// coincident) triple returns the horizontal plane through their mean.
        /// </summary>
        public static GroundPlane Through((double U, double V, double H) p, (double U, double V, double H) q, (double U, double V, double H) r)
        {
            var n = new Vec3d(q.U - p.U, q.V - p.V, q.H - p.H).Cross(new Vec3d(r.U - p.U, r.V - p.V, r.H - p.H));
            // A near-zero normal Z means the three points are collinear or coincident in plan.
            // Dividing by it would blow up, so the mean height is used flat instead.
            if (Math.Abs(n.Z) < 1e-9) return new GroundPlane(0, 0, (p.H + q.H + r.H) / 3);
            double a = -n.X / n.Z, b = -n.Y / n.Z;
            return new GroundPlane(a, b, p.H - a * p.U - b * p.V);
        }
    }
}
