namespace LunarLander.Core;

/// <summary>Display data about the maneuver node.</summary>
public sealed class NodeInfo
{
    public double TRel;                  // time until the node, s
    public double Dv;                    // burn magnitude, m/s
    public double Prograde, Radial;      // burn components, m/s
    public double Burn;                  // burn duration, s
    public double Pe, Ap;                // periapsis / apoapsis
    public double? ToGo;
    public bool BurnNow;
    public double X, Y;                  // node position
}

/// <summary>Braking hint shown to the pilot.</summary>
public sealed class BrakingCue
{
    public string? Text;
    public bool Now;
    public double Err;
    public double? T;

    /// <summary>
    /// The cue for a full-thrust stop predicted from now: <paramref name="code"/> and <paramref name="err"/>
    /// (metres short of the target, negative past it) as the braking range error gives them.
    /// </summary>
    public static BrakingCue From(bool engineOn, string code, double err, double fuelLeft, double horizontal)
    {
        if (engineOn)
        {
            // While burning, a stop more than 1.5 km short means braking too hard for the target.
            string ease = err > 1500 ? "  - ease throttle" : "";
            return new BrakingCue { Text = $"BRAKING: full-thrust stop {Fmt.N(Math.Abs(err) / 1000, 1)} km {(err >= 0 ? "short" : "PAST")}{ease}", Err = err };
        }
        if (code == "crash")
            return new BrakingCue { Text = "BRAKING CUE: IGNITE NOW - braking may not stop above the ground", Now = true, Err = err };
        if (code == "fuel")
            return new BrakingCue { Text = "BRAKING CUE: not enough fuel to stop from here", Now = true, Err = err };
        if (err > C.BrakeIgniteShort)
        {
            // The 3 km margin beyond "ignite now" is converted to seconds at the current
            // horizontal speed: 13 km short at 1000 m/s gives (13000 - 3000) / 1000 = 10 s. The
            // divisor is floored at 1 m/s.
            double t = (err - C.BrakeIgniteShort)/Math.Max(horizontal, 1);
            return new BrakingCue { Text = $"BRAKING CUE: ignite in {Fmt.N(t, 0)} s  (stop now: {Fmt.N(err / 1000, 0)} km short)", Err = err, T = t };
        }
        if (err > -2000)
            return new BrakingCue { Text = $"BRAKING CUE: IGNITE NOW  (stop {Fmt.SN(err / 1000, 1)} km short, {Fmt.N(fuelLeft, 0)} kg left)", Now = true, Err = err };
        return new BrakingCue { Text = $"BRAKING CUE: late - braking now overshoots by {Fmt.N(-err / 1000, 1)} km", Now = true, Err = err };
    }
}

/// <summary>Extra drawing for the maneuver node: its predicted path, position and burn direction.</summary>
public sealed class Overlay
{
    public Prediction? NodePred;
    public (double X, double Y)? NodeXY;
    public double? BurnDir;
}

/// <summary>
/// Minimap state: shown when enabled and zoomed in below <see cref="C.MinimapShowBelowView"/>; keeps the
/// prediction from engine ignition as a ghost that lingers <see cref="C.MinimapGhostLinger"/> s after cutoff.
/// </summary>
public sealed class MinimapState
{
    public Prediction? Ghost;
    private double _ghostTimer;
    private bool _wasBurning;
    public double? Fit;
    public bool Enabled = true;

    public void Toggle() => Enabled = !Enabled;

    public void Reset()
    {
        Ghost = null;
        _ghostTimer = 0;
        _wasBurning = false;
        Fit = null;
    }

    public bool Visible(Camera cam) => Enabled && cam.ViewHalf < C.MinimapShowBelowView;

    public void Update(double dt, Simulation sim, Prediction? pred)
    {
        bool burning = sim.EngineOn && sim.Status == FlightStatus.Flying;
        // The ghost is captured only on the rising edge of a burn, so it shows the trajectory from
        // before ignition.
        if (burning && !_wasBurning && pred != null) Ghost = pred;
        // While burning the timer is held at full, and it counts down only after cutoff.
        if (burning) _ghostTimer = C.MinimapGhostLinger;
        else if (_ghostTimer > 0)
        {
            _ghostTimer -= dt;
            if (_ghostTimer <= 0) Ghost = null;
        }
        _wasBurning = burning;
    }
}

/// <summary>Close-up view state: shown when enabled and the craft's footpad span is under <see cref="C.CloseupShowBelowPx"/> on screen.</summary>
public sealed class CloseupState
{
    public bool Enabled = true;

    public void Toggle() => Enabled = !Enabled;

    /// <summary>
    /// The close-up shows when the 8.4 m footpad span is under 60 px on screen, which is a scale
    /// below about 7.1 px per metre.
    /// </summary>
    public bool Visible(Camera cam) => Enabled && 2 * C.FootpadHalfSpan * cam.Scale < C.CloseupShowBelowPx;
}
