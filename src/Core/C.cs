namespace LunarLander.Core;

/// <summary>
/// Physical and game constants: craft model, lunar model, terrain, prediction, maneuver nodes,
/// autopilot, camera and display.
/// </summary>
public static class C
{
    /// <summary>Radians per degree.</summary>
    public const double Deg = 0.017453292519943295;

    /// <summary>Moon radius, meters.</summary>
    public const double MoonRadius = 1737400;
    /// <summary>Lunar gravitational parameter μ = G·Mm, m³/s².</summary>
    public const double MoonGM = 4.9048695e12;
    /// <summary>Standard gravity for Isp, m/s².</summary>
    public const double G0 = 9.80665;

    // Craft model.
    public const double DryMass = 6800;      // kg
    /// <summary>
    /// Full tank with the dry mass gives 15000 kg at start. The fuel is a little over half of the
    /// loaded mass.
    /// </summary>
    public const double FuelMass = 8200;     // kg
    public const double MaxThrust = 45000;   // N
    public const double Isp = 311;           // s
    public const double ThrottleMin = 0.10;  // fraction
    public const double ThrottleMax = 1.00;  // fraction
    /// <summary>
    /// Held throttle input changes by half of full range per second, so going from minimum to full
    /// takes 1.8 s.
    /// </summary>
    public const double ThrottleRate = 0.50; // fraction/s

    // RCS.
    public const double RcsAngularAccelDeg = 20;   // deg/s²
    /// <summary>
    /// Below this angular rate SAS zeroes the rate instead of applying another correction.
    /// </summary>
    public const double SasDeadbandDeg = 0.05;     // deg/s
    public const double ManualRateDeg = 15;        // deg/s
    public const double RcsTranslateForce = 1780;  // N
    public const double RcsIsp = 290;              // s

    // Footpads and body, meters in the craft frame.
    public const double FootpadHalfSpan = 4.2;
    public const double FootpadDrop = 3.3;
    public const double BodyHalfWidth = 2.2;
    public const double BodyTop = 3.8;

    /// <summary>
    /// This margin in metres is applied around the contact-check region.
    /// </summary>
    public const double ContactCheckMargin = 20;

    // Session.
    public const double StartAltitude = 100000;     // m
    public const double TargetAngleDeg = 90;        // deg
    public const double StartUprangeDeg = 240;      // deg

    // Physics.
    public const double PhysicsDt = 1.0 / 120.0;
    /// <summary>
    /// At 120 Hz, 2400 substeps cover 20 s of sim time per frame, which bounds the work done under
    /// time warp.
    /// </summary>
    public const int MaxStepsPerFrame = 2400;
    /// <summary>
    /// Real frame time is capped at 100 ms so a stall does not produce one huge step.
    /// </summary>
    public const double MaxFrameDt = 0.1;

    /// <summary>Craft-frame contact points: footpads, body top corners, body bottom corners.</summary>
    public static readonly (double X, double Y)[] ContactPoints =
    {
        (-FootpadHalfSpan, -FootpadDrop), (FootpadHalfSpan, -FootpadDrop),
        (-BodyHalfWidth, BodyTop), (BodyHalfWidth, BodyTop),
        (-BodyHalfWidth, -1.2), (BodyHalfWidth, -1.2),
    };

    // Time warp.
    public static readonly int[] TimeWarpLevels = { 1, 2, 5, 10, 50, 100, 1000 };
    public const double WarpAltitudeLimit = 5000;   // m

    // Analytic coast fast-forward.
    public const double AnalyticCoastMinAltitude = 5000; // m
    public const double AnalyticCoastSubstep = 2.0; // s

    // Procedural terrain.
    public const int TerrainSeed = 1969;

    /// <summary>Hill octaves: wavelength, amplitude (m).</summary>
    public static readonly (double Wavelength, double Amplitude)[] TerrainHillOctaves =
    {
        (240000, 900),
        ( 60000, 350),
        ( 12000,  90),
        (  2500,  18),
        (   500,   3),
        (    90, 0.5),
    };

    /// <summary>
    /// Each crater level is a wavelength (m), a probability and a depth.
    /// </summary>
    public static readonly (double Wavelength, double Probability, double Depth)[] TerrainCraterLevels =
    {
        (50000, 0.30, 0.06),
        ( 8000, 0.35, 0.08),
        ( 1200, 0.40, 0.10),
        (  160, 0.40, 0.10),
        (   20, 0.35, 0.08),
    };
    /// <summary>
    /// These are crater radius bounds as fractions, and the rim width as a ratio of the radius.
    /// </summary>
    public const double CraterRadiusMin = 0.12;
    public const double CraterRadiusMax = 0.4;
    public const double CraterRimRatio = 0.35;

    // Landing zone: flat inner radius, blended out to the outer radius.
    public const double LandingZoneFlatRadius = 150;   // m
    /// <summary>
    /// Terrain is flat out to 150 m from the target and blends back to procedural heights by 800 m.
    /// </summary>
    public const double LandingZoneBlendRadius = 800;  // m

    // Landing acceptance.
    public const double LandingMaxVerticalSpeed = 2;   // m/s
    public const double LandingMaxHorizontalSpeed = 1; // m/s
    public const double LandingMaxTiltDeg = 10;        // degrees

    // Scoring.
    public const double ScoreMax = 1000;
    public const double ScoreD0 = 100;

    // Prediction.
    public const int PredictMaxPoints = 1500;
    public const double PredictMaxTime = 14400;    // s
    public const double PredictMinDt = 0.05;       // s
    public const double PredictMaxDt = 10.0;       // s
    public const double PredictRefreshHz = 15.0;

    // Maneuver nodes.
    public const double NodeMinLeadTime = 60;      // s
    /// <summary>
    /// A new node is placed this many seconds ahead. The lead time is never below NodeMinLeadTime.
    /// </summary>
    public const double NodeDefaultLeadTime = 300; // s
    public const double NodeDvRate = 2.0;          // m/s per second held
    public const double NodeTimeRate = 30;         // s per second held

    // Deorbit maneuver.
    public const double DeorbitPeriapsisAlt = 15000;   // m
    public const double DeorbitPeriapsisLead = 250000; // m

    // Autopilot.
    public const double ApMaxRateDeg = 15;
    public const double ApAttitudeGain = 4;
    public const double ApAlignToleranceDeg = 3;
    public const double ApBurnAbortDeg = 10;
    public const double ApNodeDoneDv = 0.05;        // m/s

    // Braking.
    public const double BrakeAltFloor = 400;      // m
    public const double BrakeEndSpeed = 25;       // m/s
    public const double BrakeTargetShort = 600;   // m
    public const double BrakeIgniteShort = 3000;  // m
    public const double BrakeTrimThrottle = 0.75;
    public const double BrakeRecheck = 1.0;       // s
    public const double BrakeSimDt = 0.5;         // s

    // Terminal approach.
    public const double ApproachAlt = 120;                // m
    public const double ApproachMaxSpeed = 20;            // m/s
    public const double TerminalRadius = 15;              // m
    public const double TerminalMaxTiltDeg = 8;
    public const double TerminalTiltAlt = 30;             // m
    public const double ApproachMaxTiltDeg = 30;
    public const double TouchdownSpeed = 0.8;             // m/s
    public const double ApWarpMinRealTime = 5;            // s
    public const double AssistAltitude = 5000;            // m
    public const double SunElevationAtTargetDeg = 20;

    // Screen / viewport.
    public const int ScreenWidth = 1280;
    public const int ScreenHeight = 800;
    public const int Fps = 60;
    public const double CameraZoomSmoothing = 4.0;   // log-space lerp per second
    public const double CameraMinView = 4;            // half-height m
    public const double CameraFlyTime = 1.4;          // s: angle + log-range transition
    public const double LandingZoneView = 450;        // m
    public const double CameraMaxView = 4000000;      // half-height m
    /// <summary>
    /// The whole-Moon view is 1.25 Moon radii, so the full disc plus a margin fits in the
    /// half-height.
    /// </summary>
    public const double WholeMoonView = 2171750;      // half-height m
    public const double CraftMinIconPx = 26;

    // HUD guide.
    public const int GuideHeight = 176;
    public const double GuideStepPause = 1.5;         // seconds

    // Exhaust and dust.
    public const double DustMaxAlt = 18;             // m
    public const double FlameMaxLength = 7;          // m

    // Minimap and close-up.
    public const int MinimapSize = 240;               // px
    public const int CloseupSize = 220;               // px
    public const double CloseupPxPerM = 9.0;          // px per metre
    public const double CloseupShowBelowPx = 60;      // px
    /// <summary>
    /// This limit is 0.2 Moon radii. The minimap shows only when the view half-height is below it.
    /// </summary>
    public const double MinimapShowBelowView = 347480; // m
    public const double MinimapMaxFitRadii = 4.0;
    public const double MinimapMinAltRange = 20000;   // m
    public const double MinimapDiscFraction = 0.55;
    public const double MinimapGhostLinger = 6.0;     // s

    /// <summary>Auto-zoom table: altitude (m) -> view half-height (m).</summary>
    public static readonly (double Alt, double View)[] AutoZoomTable =
    {
        (0, 18),
        (20, 40),
        (200, 360),
        (2000, 3400),
        (20000, 34000),
        (60000, 400000),
        (90000, WholeMoonView),
    };
}
