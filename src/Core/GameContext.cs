using System;
using System.Collections.Generic;

namespace LunarLander.Core;

/// <summary>
/// The full simulation context plus all changing overlays (trajectories, autopilot, guide) — everything the renderer and input work from that
/// is not the authoritative simulation itself.
/// </summary>
public sealed class GameContext : IGuideContext
{
    public Simulation Sim { get; }
    /// <summary>
    /// Refreshed at most 15 times a second of real time, and at once whenever it is still null,
    /// even while paused.
    /// </summary>
    public Prediction? Pred;               // current-orbit prediction
    public Prediction? NodePred { get; private set; }           // post-burn prediction
    public NodeInfo? NodeInfo;
    public BrakingCue? Cue { get; private set; }
    public Autopilot Autopilot { get; } = new();
    public readonly MinimapState Minimap = new();
    public readonly CloseupState Closeup = new();
    public readonly Camera Cam;
    public readonly Guide Guide = new();
    /// <summary>
    /// Compared against "start", "flying" and "ended" by the gamepad mapper; any other value falls
    /// through those checks.
    /// </summary>
    public string State = "start"; // mirrors Game's state machine

    private double _predTimer;
    private double _cueTimer;

    public GameContext(Simulation sim, Camera cam)
    {
        Sim = sim;
        Cam = cam;
        // Seeded so the first TrackManualBurn call sees no mass drop and counts no phantom burn.
        _lastMass = sim.Craft.Mass;
    }

    public void Reset()
    {
        Sim.Reset();
        Autopilot.Program = null;
        Minimap.Reset();
        if (Guide.Enabled)
            Guide.Restart(Sim);
        Cam.Snap = true;
        Cam.Mode = "follow";
        Pred = NodePred = null;
        NodeInfo = null;
        Cue = null;
        // Dropping the track here matters because the simulation reset restores fuel, and a stale
        // frozen vector would otherwise pair with the new node.
        _track = null;
        // Re-read after the reset so refuelling is not taken as a negative mass drop on the next
        // frame.
        _lastMass = Sim.Craft.Mass;
    }

    public void Update(double realDt)
    {
        Simulation sim = Sim;
        // Runs before the status check so the mass baseline keeps following the craft even when
        // not flying; otherwise fuel spent earlier would be counted later as one large burn.
        TrackManualBurn();
        if (sim.Status != FlightStatus.Flying)
            return;
        _predTimer -= realDt;
        // The null test forces a first prediction while paused; after that the paused prediction
        // stays frozen.
        if (Pred is null || _predTimer <= 0 && !sim.Paused)
        {
            Craft c = sim.Craft;
            Pred = Trajectory.Predict(c.X, c.Y, c.Vx, c.Vy, sim.Terrain, sim.Mu);
            UpdateNode();
            // Timer reset to 1/15 s, so the costly trajectory predictions run at about 15 Hz
            // regardless of frame rate.
            _predTimer = 1.0 / C.PredictRefreshHz;
        }
        _cueTimer -= realDt;
        // The braking cue simulates a whole stop, so it is refreshed only twice a second.
        if (_cueTimer <= 0 && !sim.Paused)
        {
            UpdateCue();
            _cueTimer = 0.5;
        }
    }

    public void UpdateNode()
    {
        Simulation sim = Sim;
        ManeuverNode? node = sim.Node;
        if (node is null)
        {
            NodePred = null;
            NodeInfo = null;
            return;
        }
        State after = Maneuver.PostBurnState(sim, node);
        NodePred = Trajectory.Predict(after.X, after.Y, after.Vx, after.Vy, sim.Terrain, sim.Mu);
        OrbitElements el = Physics.Elements(after, sim.Mu);
        double R = sim.Terrain.Radius;
        double tRel = node.Time - sim.Time;
        double burn = Maneuver.BurnTime(sim, node.Dv);
        // Remaining delta-v: from a live autopilot burn on this node, else from the manually tracked burn against the
        // node vector frozen at its first thrust
        double? toGo = null;
        // Reference equality ties the reading to this exact node object; a replaced node with
        // equal values does not match.
        if (Autopilot.Program is ExecuteNode exec && ReferenceEquals(exec.Burn.Node, node) && exec.Burn.Burning)
        {
            var (dvx, dvy) = exec.Burn.Remaining();
            toGo = M.Hypot(dvx, dvy);
        }
        else if (_track is { } tr && ReferenceEquals(tr.Node, node) && tr.Frozen is (double fx, double fy))
        {
            // Remaining vector is the frozen target minus the delta-v applied so far.
            double rx = fx - tr.Dx, ry = fy - tr.Dy;
            // The sign follows the projection onto the frozen target: if the node wanted 100 m/s
            // and 110 m/s were applied along it, the residual points backwards and ToGo reads -10,
            // meaning overburn.
            toGo = Math.CopySign(M.Hypot(rx, ry), rx * fx + ry * fy);
        }
        State pre = Maneuver.NodeState(sim, node);
        // An infinite burn time, from too little thrust or fuel, is shown as 0 and never sets
        // BurnNow. Otherwise BurnNow holds from 30 s plus half the burn before the node until half
        // the burn after it; for a 40 s burn that is TRel in (-50, 20].
        NodeInfo = new NodeInfo
        {
            TRel = tRel, Dv = node.Dv, Prograde = node.Prograde, Radial = node.Radial, Burn = double.IsInfinity(burn) ? 0 : burn,
            Pe = el.Periapsis - R, Ap = double.IsInfinity(el.Apoapsis) ? double.PositiveInfinity : el.Apoapsis - R,
            ToGo = toGo, BurnNow = node.Dv > 0.05 && double.IsFinite(burn) && -0.5 * burn - 30 < tRel && tRel <= 0.5 * burn,
            X = pre.X, Y = pre.Y,
        };
    }

    /// <summary>Accumulates the delta-v of manual burns near the node (rocket equation on the mass drop, along the craft heading) against the node's delta-v vector frozen at the first thrust, so the remaining delta-v can be shown without the autopilot</summary>
    private void TrackManualBurn()
    {
        Simulation sim = Sim;
        Craft c = sim.Craft;
        double m = c.Mass;
        double dm = _lastMass - m;
        _lastMass = m;
        ManeuverNode? node = sim.Node;
        // The autopilot reports its own remaining delta-v, so the manual track is dropped while it
        // is active; each engagement starts fresh.
        if (node is null || Autopilot.Active)
        {
            _track = null;
            return;
        }
        // A new track starts for a new node, or when the planned delta-v was edited before any
        // thrust. Edits after the freeze are ignored so the running total keeps its reference.
        if (_track is null || !ReferenceEquals(_track.Node, node) || !_track.Frozen.HasValue && Math.Abs(_track.Dv - node.Dv) > 1e-9)
            _track = new Track { Node = node, Dv = node.Dv };
        // Only thrust within the full-throttle burn time plus 120 s of the node counts toward it.
        if (dm > 0 && Math.Abs(node.Time - sim.Time) < Maneuver.BurnTime(sim, node.Dv, 1) + 120)
        {
            var t = _track;
            if (!t.Frozen.HasValue)
                t.Frozen = Maneuver.NodeDvVector(sim, node, null);
            // Rocket equation on this frame's mass drop. A 1000 kg craft burning 10 kg at 3000 m/s
            // exhaust gains about 3000 * ln(1000/990) ≈ 30.2 m/s, applied along the current
            // heading.
            double b = c.Params.ExhaustVelocity * Math.Log((m + dm) / m);
            t.Dx += b * Math.Cos(c.Theta);
            t.Dy += b * Math.Sin(c.Theta);
        }
    }

    private Track? _track;
    private double _lastMass;

    private void UpdateCue()
    {
        Simulation sim = Sim;
        Craft c = sim.Craft;
        Cue = null;
        OrbitElements el = Physics.Elements(c.X, c.Y, c.Vx, c.Vy, sim.Mu);
        var (px, py) = Guidance.LocalFrame(c.X, c.Y).Pro;
        double horizontal = Math.Abs(c.Vx * px + c.Vy * py);
        // No cue unless periapsis is within 30 km of the datum radius, horizontal speed is at
        // least 100 m/s and the craft is at least 500 m above the terrain.
        if (el.Periapsis - sim.Terrain.Radius > 30e3 || horizontal < 100 || sim.AltitudeTerrain() < 500)
            return;
        var (code, err, fuelLeft) = Guidance.BrakingRangeError(sim);
        Cue = BrakingCue.From(sim.EngineOn, code, err, fuelLeft, horizontal);
    }

    public Overlay MakeOverlay()
    {
        Simulation sim = Sim;
        var o = new Overlay { NodePred = NodePred };
        if (NodeInfo is not null)
            o.NodeXY = (NodeInfo.X, NodeInfo.Y);
        // The autopilot's attitude target takes precedence over the node direction.
        if (Autopilot.Active && sim.ApTarget.HasValue)
            o.BurnDir = sim.ApTarget;
        else if (sim.Node is not null)
        {
            if (_track is { Frozen: (double fx, double fy) })
                o.BurnDir = Math.Atan2(fy - _track.Dy, fx - _track.Dx);
            else
            {
                var (vx, vy) = Maneuver.NodeDvVector(sim, sim.Node, null);
                // A near-zero delta-v vector has no meaningful direction, so no arrow is drawn.
                if (M.Hypot(vx, vy) > 1e-6)
                    o.BurnDir = Math.Atan2(vy, vx);
            }
        }
        return o;
    }

    public (int Number, string Name, string Status)? AutopilotInfo()
    {
        var a = Autopilot;
        return a.Active ? (a.Program!.Number, a.Name(), a.Status(Sim)) : null;
    }

    private sealed class Track
    {
        public ManeuverNode? Node;
        public double Dv;
        public (double vx, double vy)? Frozen;
        public double Dx, Dy;
    }
}

/// <summary>Pad snapshot: sticks and triggers as analog values, buttons by <see cref="PadButton"/> index</summary>
public sealed class PadState
{
    public bool Connected;
    public string Name = "";
    /// <summary>
    /// Sized for the 14 PadButton values; the indexer casts the enum directly, so a button past
    /// index 13 would throw.
    /// </summary>
    public readonly bool[] Down = new bool[14];
    public double LX, LY, RX, RY, LT, RT;
    public bool this[PadButton b] { get => Down[(int)b]; set => Down[(int)b] = value; }
    public PadState Copy()
    {
        var c = new PadState { Connected = Connected, Name = Name, LX = LX, LY = LY, RX = RX, RY = RY, LT = LT, RT = RT };
        Array.Copy(Down, c.Down, Down.Length);
        return c;
    }
}

/// <summary>
/// What the held pad inputs ask of this frame: the rotation request, the throttle change, the node slider nudges
/// (planner layer) and the free map-pan request (other layers)
/// </summary>
public sealed class PadHeld
{
    public double Rotate;
    public readonly List<(string Key, NodeField Field, double Sign, double Amount)> Node = new();
    public double Throttle;
    public double PanX, PanY;     // free pan request in [-1,1] per axis
}

/// <summary>
/// Gamepad-to-action mapper for an Xbox-layout pad. Buttons act on their press edge; holding LB or RB switches layers:
/// normal — left stick rotates, triggers throttle, A full thrust, B cut, X zero rotation, Y SAS, d-pad warp and zoom,
/// Start pause, Back guide; planner (hold LB) — nodes, map, close-up, guide; autopilot (hold RB) — programs 1-7 and off
/// </summary>
public sealed class GamepadMapper
{
    public const double StickDeadzone = 0.2;
    public const double TriggerDeadzone = 0.08;
    public const double PanSpeedPx = 900;    // held-stick map pan, screen pixels per second

    public PadLayer Layer { get; private set; } = PadLayer.Normal;

    /// <summary>Normalize a stick axis through a deadzone and rescale so output ramps from 0 at the deadzone edge to ±1 at full deflection</summary>
    public static double Axis(double v, double dz = StickDeadzone)
    {
        double mag = Math.Abs(v);
        // Rescaled past the deadzone: with dz 0.2, an input of 0.6 gives (0.6 - 0.2) / 0.8 = 0.5.
        return mag < dz ? 0 : Math.CopySign(Math.Min(1, (mag - dz) / (1 - dz)), v);
    }

    public static double Trigger(double v) => v < TriggerDeadzone ? 0 : Math.Min(1, (v - TriggerDeadzone) / (1 - TriggerDeadzone));

    private static PadLayer LayerOf(PadState s) =>
        s[PadButton.LB] ? PadLayer.Planner : (s[PadButton.RB] ? PadLayer.Autopilot : PadLayer.Normal);

    /// <summary>Disengage the autopilot if it controls the throttle, so manual throttle never competes with it</summary>
    private static void ManualThrottle(GameContext ctx)
    {
        if (ctx.Autopilot.ControlsThrottle)
            ctx.Autopilot.Disengage(ctx.Sim, "manual throttle");
    }

    private PadState _prev = new();

    /// <summary>Consume one pad snapshot: discrete buttons fire on the press edge, held inputs are read through <see cref="Held"/>. Returns an app action (<see cref="InputAction.None"/> on most frames); Start or A on the start screen starts the game</summary>
    public InputAction Update(GameContext ctx, PadState s)
    {
        var prev = _prev;
        bool P(PadButton b) => s[b] && !prev[b];
        // A copy is needed because the caller may reuse the snapshot object, and the press-edge
        // test needs the previous frame's values.
        _prev = s.Copy();
        // LB is checked before RB, so holding both selects the planner layer.
        Layer = s.Connected ? LayerOf(s) : PadLayer.Normal;
        if (!s.Connected)
            return InputAction.None;
        var sim = ctx.Sim;
        var cam = ctx.Cam;
        bool flying = ctx.State == "flying", play = flying && !sim.Paused;
        // On the start screen, press edges only trigger Start; all other buttons are ignored.
        if (ctx.State == "start")
            return (P(PadButton.Start) || P(PadButton.A)) ? InputAction.Start : InputAction.None;
        switch (Layer)
        {
            case PadLayer.Normal:
                // Start = pause, or restart on the end screen; Back = restart while paused in flight, else toggles the guide
                if (P(PadButton.Start))
                {
                    if (ctx.State == "ended")
                        return InputAction.Restart;
                    sim.Paused = !sim.Paused;
                }
                if (P(PadButton.Back))
                {
                    if (flying && sim.Paused)
                        return InputAction.Restart;
                    ctx.Guide.Toggle(sim);
                }
                if (P(PadButton.DUp)) cam.Zoom(ControlLogic.ZoomStep);
                if (P(PadButton.DDown)) cam.Zoom(0.8);
                if (P(PadButton.RightStick))
                    cam.FocusShip();
                if (P(PadButton.LeftStick))
                {
                    // zone focus: the target point on the surface
                    var terrain = sim.Terrain;
                    double r = terrain.Radius + terrain.TargetHeight;
                    cam.FocusPoint(r * Math.Cos(terrain.TargetAngle), r * Math.Sin(terrain.TargetAngle), C.LandingZoneView);
                }
                if (play)
                {
                    if (P(PadButton.DLeft)) sim.WarpDown();
                    if (P(PadButton.DRight)) sim.WarpUp();
                    if (P(PadButton.A)) { ManualThrottle(ctx); sim.Throttle = 1; }
                    if (P(PadButton.B)) { ManualThrottle(ctx); sim.Throttle = 0; }
                    if (P(PadButton.X)) { ctx.Autopilot.Disengage(sim, "manual rotation"); sim.ZeroRotation(); }
                    if (P(PadButton.Y)) { ctx.Autopilot.Disengage(sim, "SAS"); sim.Sas = !sim.Sas; }
                }
                break;
            case PadLayer.Planner:
                if (P(PadButton.X)) ctx.Minimap.Toggle();
                if (P(PadButton.Y)) ctx.Closeup.Toggle();
                if (P(PadButton.Back) && ctx.Guide.Enabled) ctx.Guide.Next();
                if (P(PadButton.Start)) ctx.Guide.ShowMe(ctx);
                if (play)
                {
                    if (P(PadButton.A)) sim.Node = Maneuver.PlanNewNode(sim);
                    if (P(PadButton.B))
                    {
                        // Programs 3, 4 and 5 fly the node, so they are disengaged before it goes
                        // away.
                        if (ctx.Autopilot.Active && ctx.Autopilot.Program!.Number is 3 or 4 or 5)
                            ctx.Autopilot.Disengage(sim, "node deleted");
                        sim.Node = null;
                    }
                }
                break;
            case PadLayer.Autopilot:
                if (play)
                {
                    foreach (var (btn, slot) in new (PadButton Button, int Slot)[]
                        { (PadButton.A, 1), (PadButton.X, 2), (PadButton.Y, 3), (PadButton.DUp, 4), (PadButton.DDown, 5), (PadButton.DLeft, 6), (PadButton.DRight, 7) })
                        if (P(btn)) ctx.Autopilot.Engage(sim, slot);
                    if (P(PadButton.B)) ctx.Autopilot.Disengage(sim);
                }
                break;
        }
        return InputAction.None;
    }

    /// <summary>
    /// What this frame's held pad state asks of the spacecraft: rotation from the left stick, throttle from the triggers,
    /// node slider nudges in the planner layer and map pan from the right stick otherwise
    /// </summary>
    public PadHeld Held(PadState s)
    {
        var h = new PadHeld();
        if (!s.Connected)
            return h;
        h.Rotate = -Axis(s.LX);
        // Opposing triggers cancel each other; the result lies in [-1, 1].
        h.Throttle = Trigger(s.RT) - Trigger(s.LT);
        if (Layer == PadLayer.Planner)
        {
            // The stick is negated so pushing up, a negative RY, gives a positive radial-out
            // value.
            double y = -Axis(s.RY);
            h.Node.Add(("pad_pro", NodeField.Prograde, 1, s[PadButton.DUp] ? 1 : 0));
            h.Node.Add(("pad_retro", NodeField.Prograde, -1, s[PadButton.DDown] ? 1 : 0));
            h.Node.Add(("pad_later", NodeField.Time, 1, s[PadButton.DRight] ? 1 : 0));
            h.Node.Add(("pad_earlier", NodeField.Time, -1, s[PadButton.DLeft] ? 1 : 0));
            h.Node.Add(("pad_rad_out", NodeField.Radial, 1, Math.Max(y, 0)));
            h.Node.Add(("pad_rad_in", NodeField.Radial, -1, Math.Max(-y, 0)));
        }
        else
        {
            h.PanX = Axis(s.RX); h.PanY = Axis(s.RY);
        }
        return h;
    }

    /// <summary>Normal-layer help lines</summary>
    public static readonly string[] HelpLines =
    {
        "L-stick rotate  RT/LT throttle  A full  B cut  X zero rot  Y SAS  D-pad < > warp  ^ v zoom  R-stick pan  R3 ship  L3 zone  Start pause  Back guide",
        "hold LB: planner (nodes, map, close-up, guide)     hold RB: autopilot programs",
    };

    /// <summary>Layer 2 (hold LB) help</summary>
    public static readonly string[] PlannerHelp =
    {
        "PLANNER  (LB held)",
        "A  new node          B  delete node",
        "D-pad up / down      prograde / retrograde",
        "D-pad left / right   node earlier / later",
        "R-stick up / down    radial out / in",
        "X  orbit map         Y  close-up",
        "Back  guide: next    Start  guide: show me",
    };

    /// <summary>Layer 3 (hold RB) help</summary>
    public static readonly string[] AutopilotHelp =
    {
        "AUTOPILOT  (RB held)",
        "A  1 auto-land        X  2 touchdown",
        "Y  3 execute node     B  autopilot off",
        "D-pad up  4 circularize    down  5 deorbit",
        "D-pad left  6 hold retro   right  7 hold upright",
    };
}
