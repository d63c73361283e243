using System;

namespace LunarLander.Core;

/// <summary>
/// Flying is the only state in which Advance integrates; Landed and Crashed are terminal until
/// Reset.
/// </summary>
public enum FlightStatus
{
    Flying, Landed, Crashed
}

/// <summary>Result of a finished run (landed or crashed), computed once at touchdown.</summary>
public sealed class Outcome
{
    public FlightStatus Status;
    public TouchdownResult Touchdown;   // landing verdict
    public double Distance;             // arc metres to the target
    public ScoreBreakdown Score;
    public double FuelLeft;
    public double Met;                  // mission elapsed time, s
    public bool Assisted;               // autopilot was used
}

/// <summary>
/// A simulation controller: code that commands the engine (and, if it owns the craft's
/// rotation, the RCS) each time step. The Simulation owns one optional slot for it.
/// Called with dt = one fixed step.
/// </summary>
public interface IController
{
    void Step(Simulation sim, double dt);
}

/// <summary>
/// The single owner of the simulated world. The pilot flies the craft with throttle and a
/// rotation command; an optional controller (the autopilot) can command it each step.
/// </summary>
public sealed class Simulation
{
    private const double TimeStep = C.PhysicsDt;      // s, fixed physics step
    private const double MaxFrameDt = C.MaxFrameDt;          // s, longest real frame that is simulated
    /// <summary>
    /// 2400 steps of 1/120 s covers 20 s of simulated time per frame; a larger bank either coasts
    /// analytically or is discarded.
    /// </summary>
    private const int MaxStepsPerFrame = C.MaxStepsPerFrame;
    private const double WarpAltitudeLimit = C.WarpAltitudeLimit;  // m

    public readonly double Mu;
    public readonly string Scenario;
    public readonly Terrain Terrain;
    public Craft Craft;

    public double Time;                 // MET, s
    public int WarpIndex;               // into C.TimeWarpLevels
    public double Accumulator;          // real time not yet simulated (warp bank)
    public double Throttle;             // commanded 0..1 engine demand
    public double RotateCmd;            // rotation demand -1..1
    public bool Sas;                    // hold rotational rate at zero in manual flight
    public bool ZeroingRotation;        // one-shot omega-to-zero assist for manual flight
    public ManeuverNode Node;           // planned burn
    public IController Controller;     // active controller (the autopilot), or null
    public bool Assisted;               // autopilot was used, true or false
    public double? ApTarget;           // polar-angle aim (rad), or null
    public bool Paused;
    public FlightStatus Status;
    public Outcome Outcome;
    public string Message;              // last warp/assist status message
    public string LastFrameMode;        // diagnostic: what the last Advance() did — "steps" or "analytic"
    public int LastFrameSteps;          // diagnostic: fixed steps taken (or coasted analytically) in the last Advance()

    /// <summary>
    /// The seed fixes the terrain, so runs with the same seed and scenario see identical ground.
    /// </summary>
    public Simulation(int seed = C.TerrainSeed, double mu = C.MoonGM, string scenario = "orbit")
    {
        Mu = mu;
        Scenario = scenario;
        Terrain = new Terrain(seed);
        Reset();
    }

    /// <summary>A circular orbit 100 km up, 240° ahead of the target.</summary>
    public static Craft InitialCraft(Terrain terrain, double mu = C.MoonGM)
    {
        // Adding 4π/3 places the craft 240° from the target. The velocity below is (sinθ,
        // −cosθ)·v, which makes the orbit clockwise (decreasing polar angle).
        var theta = terrain.TargetAngle + 4 * Math.PI / 3;
        double r = terrain.Radius + C.StartAltitude;
        double v = Physics.CircularSpeed(r, mu);
        double x = r * Math.Cos(theta), y = r * Math.Sin(theta);
        double vx = v * Math.Sin(theta), vy = -v * Math.Cos(theta);
        double phi = Math.Atan2(-vy, -vx); // engine along −velocity
        return new Craft(x, y, vx, vy, phi, 0, mu: mu);
    }

    /// <summary>
    /// Named starting states for spawn-and-test: "orbit" (the default, a 100 km circular
    /// orbit), "pdi" (the periapsis of a 100 × 15 km orbit, 480 km past the target), and
    /// "final" (1.5 km above the surface near the target, 30 m/s along track and
    /// 20 m/s descending).
    /// </summary>
    public static Craft ScenarioCraft(Terrain terrain, string name, double mu = C.MoonGM)
    {
        if (name == "orbit") return InitialCraft(terrain, mu);
        double R = terrain.Radius, pr;
        double vRadial, th, vTrack, heading;
        if (name == "pdi")
        {
            double a = R + 100_000, b = R + 15_000;
            pr = b;
            // Vis-viva speed at periapsis b of an ellipse with apoapsis a: v = √(2μa / (b(a+b))).
            vTrack = Math.Sqrt(mu * 2 * a / (b * (a + b)));
            // The arc offset is converted to an angle, for example 480 km / 1737.4 km ≈ 0.276 rad.
            th = terrain.TargetAngle + 480_000 / R;
            vRadial = 0;
            heading = 90;
        }
        else if (name == "final")
        {
            th = terrain.TargetAngle + 2_000 / R;
            pr = R + terrain.Height(th) + 1_500; // 1.5 km above the surface
            vTrack = 30; vRadial = -20; heading = 20;
        }
        else throw new ArgumentException($"unknown scenario '{name}'");
        double sh = Math.Sin(th), ch = Math.Cos(th);
        double px = pr * ch, py = pr * sh;
        double nx = sh, ny = -ch; // along-track direction
        // vRadial is the radial component (negative means descending); vTrack runs along the track.
        double vx = vTrack * nx + vRadial * ch, vy = vTrack * ny + vRadial * sh;
        double phi = th + heading * (Math.PI / 180); // heading: degrees past local up
        return new Craft(px, py, vx, vy, phi, 0, mu: mu);
    }

    /// <summary>Restart the mission from its opening state. Controls reset to neutral.</summary>
    public void Reset()
    {
        Craft = ScenarioCraft(Terrain, Scenario, Mu);
        Time = 0;
        WarpIndex = 0;
        Accumulator = 0;
        // Reset also clears any warp, so a restart always begins at 1x.
        Throttle = 0; RotateCmd = 0; Sas = false; ZeroingRotation = false;
        Node = null; Controller = null; Assisted = false; ApTarget = null;
        Paused = false;
        Status = FlightStatus.Flying;
        Outcome = null;
        Message = "";
        LastFrameMode = "steps";
        LastFrameSteps = 0;
    }

    public int Warp => C.TimeWarpLevels[WarpIndex];
    public bool EngineOn => Throttle > 0 && Craft.Fuel > 0;

    // --- Warp ----------------------------------------------------------------------

    /// <summary>Mean altitude above the reference sphere; fast and allowed during powered controls.</summary>
    public double AltitudeMean() => Craft.R - Terrain.Radius;

    /// <summary>
    /// Estimated clearance above the terrain directly below the craft, excluding a 3.3 m
    /// origin offset. Uses the actual deterministic surface height at the craft's current
    /// polar angle rather than mean altitude.
    /// </summary>
    public double AltitudeTerrain()
    {
        var c = Craft;
        return c.R - Terrain.Radius - Terrain.Height(c.PolarAngle) - C.FootpadDrop;
    }

    /// <summary>Quick conservative check that the craft is still above the 5 km warp limit.</summary>
    public bool QuickAltitudeAboveLimit()
    {
        // If the craft is clear even of the highest possible terrain the test passes at once and
        // skips the height lookup.
        if (Craft.R - Terrain.Radius - Terrain.MaxHeight > WarpAltitudeLimit) return true;
        return AltitudeTerrain() > WarpAltitudeLimit;
    }

    private static string BelowLimitText => $"{Fmt.G(WarpAltitudeLimit / 1000)} km";

    public void WarpUp()
    {
        if (EngineOn) { Message = "Warp unavailable: engine lit"; return; }
        if (!QuickAltitudeAboveLimit())
        {
            Message = "Warp unavailable below " + BelowLimitText;
            return;
        }
        WarpIndex = Math.Min(WarpIndex + 1, C.TimeWarpLevels.Length - 1);
    }

    public void WarpDown() => WarpIndex = Math.Max(WarpIndex - 1, 0);

    /// <summary>Arm the one-shot angular-rate ZERO assist. Press once; it counteracts until omega is zero.</summary>
    public void ZeroRotation()
    {
        if (Craft.Omega != 0) ZeroingRotation = true;
    }

    /// <summary>Reduce warp to 1x without changing controller state. Used by automatic limit enforcement.</summary>
    public void SetWarp1x(string reason = "")
    {
        if (WarpIndex == 0) return;
        WarpIndex = 0;
        // At most one step's worth of banked warp time is kept, so leftover warp time is not
        // replayed at 1x.
        Accumulator = Math.Min(Accumulator, TimeStep);
        if (reason.Length > 0) Message = reason;
    }

    private void EnforceWarpLimits()
    {
        if (WarpIndex == 0) return;
        if (EngineOn)
        {
            SetWarp1x("Warp cancelled: engine lit");
            return;
        }
        if (!QuickAltitudeAboveLimit())
            SetWarp1x("Warp cancelled: below " + BelowLimitText);
    }

    // --- The per-frame advance: integrate gently, warp hard ------------------------

    /// <summary>
    /// Convert real time into a deterministic number of fixed physics steps. Low warp steps
    /// the craft; high warp may coast analytically only when no control input or
    /// controller needs short-period simulation.
    /// </summary>
    public void Advance(double realDt)
    {
        if (Paused || Status != FlightStatus.Flying) return;
        // Negative frame times are clamped to zero and long stalls are capped at 0.1 s of real
        // time.
        realDt = Math.Min(Math.Max(realDt, 0), MaxFrameDt);

        // High warp cannot place the craft below the altitude limit.
        EnforceWarpLimits();

        Accumulator += realDt * Warp;
        // Whole steps only; the fractional remainder stays in the bank for the next frame.
        int n = (int)(Accumulator / TimeStep);
        if (n <= 0)
        {
            LastFrameSteps = 0;
            return;
        }

        // The analytic path needs a quiet craft (engine off, no controller, safely high);
        // otherwise the bank is capped and stepped.
        if (n > MaxStepsPerFrame && CanCoastAnalytically())
        {
            // Warp only needs physically faithful logical time acceleration. Consume the
            // whole bank without stringing together thousands of collision checks.
            Accumulator -= n * TimeStep;
            AnalyticCoast(n * TimeStep);
            LastFrameMode = "analytic";
            LastFrameSteps = n;
            return;
        }
        if (n > MaxStepsPerFrame)
        {
            n = MaxStepsPerFrame;
            // Overflow is dropped rather than carried, so simulated time falls behind real time
            // instead of spiralling.
            Accumulator = 0;
        }
        else
        {
            Accumulator -= n * TimeStep;
        }
        LastFrameMode = "steps";
        LastFrameSteps = n;
        RunSteps(n);
    }

    /// <summary>Run n fixed craft steps (SAS or ZERO hold attitude; controller stepping each step).</summary>
    public void RunSteps(int n)
    {
        var c = Craft;
        double dt = TimeStep;
        // The 7.6 m margin appears to cover the reach of the contact points beyond the craft's
        // origin, so no contact is possible above floorR.
        double floorR = Terrain.Radius + Terrain.MaxHeight + 7.6; // contact is only possible below this
        double transR = Terrain.Radius + Terrain.MaxHeight + WarpAltitudeLimit; // <= 5 km mean altitude

        // Any manual rotation input cancels the one-shot zero assist before stepping begins.
        if (RotateCmd != 0) ZeroingRotation = false;
        for (int k = 0; k < n; k++)
        {
            // The controller runs before the craft step, so its throttle and rotation commands
            // take effect in that same step.
            Controller?.Step(this, dt);
            c.Step(dt, Throttle, RotateCmd, Sas || ZeroingRotation);
            if (ZeroingRotation && c.Omega == 0) ZeroingRotation = false;
            Time += dt;

            double r2 = c.X * c.X + c.Y * c.Y;
            if (r2 < floorR * floorR && CheckContact()) return; // touchdown or crash

            // The cheaper squared-radius test guards the terrain lookup.
            if (WarpIndex != 0 && r2 < transR * transR && !QuickAltitudeAboveLimit())
            {
                SetWarp1x("Warp cancelled: below " + BelowLimitText);
                return;
            }
        }
    }

    /// <summary>True when the engine is off, no controller is active and the craft is above the warp limit.</summary>
    private bool CanCoastAnalytically()
    {
        if (EngineOn || Controller != null) return false;
        return Craft.R - Terrain.Radius - Terrain.MaxHeight > WarpAltitudeLimit;
    }

    /// <summary>
    /// Analytic coast: Kepler conic for translation, closed-form constant-acceleration spin
    /// for attitude. Duration is consumed in ≤2 s slices so the transition check can fire
    /// promptly.
    /// </summary>
    private void AnalyticCoast(double duration)
    {
        var c = Craft;
        var p = c.Params;
        double remaining = duration;
        while (remaining > 1e-12)
        {
            // Slices of 2 s let the altitude check stop the coast within 2 s of crossing into the
            // warp limit.
            double seg = Math.Min(C.AnalyticCoastSubstep, remaining);
            var s = Physics.KeplerPropagate(c.X, c.Y, c.Vx, c.Vy, seg, Mu);
            c.X = s.X; c.Y = s.Y; c.Vx = s.Vx; c.Vy = s.Vy;
            if (RotateCmd != 0)
            {
                // manual authority is active: spin-up/down under constant RCS demand
                double alpha = RotateCmd * p.RcsAccel;
                c.Theta += c.Omega * seg + 0.5 * alpha * seg * seg;
                c.Omega += alpha * seg;
            }
            else
            {
                // hold attitude exactly (SAS or ZERO); coast free
                if (Sas || ZeroingRotation) { c.Omega = 0; ZeroingRotation = false; }
                c.Theta += c.Omega * seg;
            }
            Time += seg;
            remaining -= seg;

            // If this coast segment crossed into the danger zone, return the
            // unconsumed remainder to the fixed-step path.
            if (c.R - Terrain.Radius - Terrain.MaxHeight <= WarpAltitudeLimit)
            {
                // remainder is an exact multiple of TimeStep by construction; move it back into
                // the bank so it re-surfaces as normal fixed steps
                long whole = (long)Math.Round(remaining / TimeStep, MidpointRounding.ToEven);
                Accumulator += whole * TimeStep;
                break;
            }
        }
        c.Thrust = 0; // engines are off in this path by construction
        c.Theta = M.Mod(c.Theta, 2 * Math.PI);
        // Position was written directly, so the cached gravity must be refreshed before the next
        // fixed step.
        c.RefreshGravity();
    }

    // --- Geometry & contact --------------------------------------------------------

    /// <summary>World positions of the craft's contact points.</summary>
    public (double X, double Y)[] ContactPointsWorld()
    {
        var c = Craft;
        double ct = Math.Cos(c.Theta), st = Math.Sin(c.Theta);
        var pts = new (double, double)[C.ContactPoints.Length];
        for (int i = 0; i < pts.Length; i++)
        {
            var (lx, ly) = C.ContactPoints[i];
            // Local offsets (lx, ly) are rotated by Theta. The same transform is repeated in
            // CheckContact and must stay in step with it.
            pts[i] = (c.X + lx * st + ly * ct, c.Y - lx * ct + ly * st);
        }
        return pts;
    }

    /// <summary>Returns true if a contact event ended the run.</summary>
    private bool CheckContact()
    {
        var c = Craft;
        double h = Terrain.Height(c.PolarAngle);
        // If the craft centre is more than 20 m above the ground under it, the per-point test is
        // skipped.
        if (c.R - Terrain.Radius - h > C.ContactCheckMargin) return false; // cheap reject

        double ct = Math.Cos(c.Theta), st = Math.Sin(c.Theta);
        foreach (var (lx, ly) in C.ContactPoints)
        {
            double x = c.X + lx * st + ly * ct, y = c.Y - lx * ct + ly * st;
            // The ground radius is sampled at each contact point's own polar angle, not at the
            // craft's.
            if (M.Hypot(x, y) <= Terrain.Radius + Terrain.Height(Math.Atan2(y, x)))
            {
                Touchdown();
                return true;
            }
        }
        return false;
    }

    /// <summary>Run the touchdown verdict (Landing.Evaluate), write the scored outcome, and stop engine, controller and warp.</summary>
    private void Touchdown()
    {
        var c = Craft;
        var (vr, vt) = c.RadialTangentialVelocity();
        double tiltDeg = M.Degrees(c.Tilt());
        var result = Landing.Evaluate(vr, vt, tiltDeg);
        double dist = Terrain.ArcDistanceToTarget(c.PolarAngle);
        var outcome = new LandingOutcome
        {
            Success = result.Success, Distance = dist,
            VerticalSpeed = vr, HorizontalSpeed = vt,
            FuelLeft = c.Fuel, FuelCapacity = c.Params.FuelCapacity,
        };
        Status = result.Success ? FlightStatus.Landed : FlightStatus.Crashed;
        Outcome = new Outcome
        {
            Status = Status, Touchdown = result, Distance = dist,
            Score = Scoring.Score(outcome),
            FuelLeft = c.Fuel, Met = Time, Assisted = Assisted,
        };
        Controller = null; Throttle = 0; WarpIndex = 0;
        c.Thrust = 0;
        // Velocity and spin are zeroed only on a successful landing, which freezes the craft on
        // the pad; a crash keeps its final motion.
        if (result.Success) { c.Vx = c.Vy = 0; c.Omega = 0; }
    }
}
