/*
 * Draws the in-flight heads-up display on a Godot Control and provides static helpers for the
 * full-screen start and end boxes. Each _Draw clears RowRects and returns early when there is no
 * context or the state is "start". Otherwise DrawFlightHud reads the simulation, camera and
 * prediction from Ctx and stacks titled row panels through Rows, then draws throttle and fuel
 * bars, centered MET and warp text, a timed message, status lines, the keymap and, with a gamepad
 * connected, a layer overlay. Rows and DrawInfoLines record each row's rectangle in RowRects under
 * its label, so a click can be matched to a row after the draw.
 */
using System;
using System.Collections.Generic;
using LunarLander.Core;
using Godot;

namespace LunarLander.Game;

public partial class HudView : Control
{
    public static readonly Color TextCol = Gfx.Rgb(215, 225, 235);
    public static readonly Color Dim = Gfx.Rgb(130, 140, 155);
    /// <summary>
    /// Good, Warn and Bad colour readings against the landing limits. They are public so other code
    /// can share the palette.
    /// </summary>
    public static readonly Color Good = Gfx.Rgb(90, 230, 130);
    public static readonly Color Warn = Gfx.Rgb(255, 200, 70);
    public static readonly Color Bad = Gfx.Rgb(255, 90, 80);
    /// <summary>
    /// The fill's alpha of 190 keeps the panels translucent over the scene.
    /// </summary>
    private static readonly Color PanelFill = Gfx.Rgb(10, 14, 24, 190);
    private static readonly Color PanelBorder = Gfx.Rgb(50, 60, 80, 255);

    public static readonly string[] HelpLines =
    {
        "A/D rotate  S zero rot  T SAS  Shift/Ctrl throttle  Z full  X cut  , . warp  P pause  R restart  Esc quit",
        "drag pan  wheel zoom  F ship  L landing zone  V close-up  M map  N node  Up/Down pro/retro  PgUp/PgDn radial  [ ] node time  Del clear node  1-7 autopilot  0 off  H guide",
    };

    /// <summary>
    /// Ctx must be assigned before anything is drawn. While it is null, _Draw draws nothing.
    /// </summary>
    public GameContext Ctx;
    /// <summary>
    /// Seconds removed from the message countdown on each draw. It defaults to one 60 Hz frame, so
    /// it should track the real frame time.
    /// </summary>
    public double Dt = 1.0 / 60.0;
    public double Fps;
    public PadState Pad = new PadState();
    public PadLayer PadLayer;
    /// <summary>
    /// Rebuilt on every draw and keyed by row label or info-line key. If two rows share a label,
    /// the later rectangle replaces the earlier one.
    /// </summary>
    public readonly Dictionary<string, Rect2> RowRects = new Dictionary<string, Rect2>();

    /// <summary>
    /// Timer and last-seen text together detect a new sim.Message by inequality and keep it on
    /// screen for a fixed time.
    /// </summary>
    private double _messageTimer;
    private string _lastMessage = "";

    public override void _Draw()
    {
        // Cleared before the early return, so no stale click rectangles remain when nothing is
        // drawn.
        RowRects.Clear();
        if (Ctx == null || Ctx.State == "start") return;
        DrawFlightHud();
    }

    private void PanelRect(Rect2 r) => Gfx.Panel(this, r, PanelFill, PanelBorder);

    /// Draws a labelled block of rows; returns the y just below the panel.
    private float Rows(float x, float y, string title, List<(string Label, string Value, Color Col)> rows,
        float width = 270f)
    {
        // Height is 28 px of header plus 20 px per row, so the eight-row FLIGHT block is 188 px
        // tall.
        Rect2 panel = new Rect2(x, y, width, 28 + 20 * rows.Count);
        PanelRect(panel);
        Gfx.Text(this, title, x + 8, y + 6, 12, Dim);
        float cy = y + 24;
        foreach ((string label, string value, Color color) in rows)
        {
            // The click rectangle spans the panel width minus 4 px on each side and starts 2 px
            // above the text.
            RowRects[label] = new Rect2(x + 4, cy - 2, width - 8, 20);
            Gfx.Text(this, label, x + 8, cy, 14, Dim);
            // Values are right-aligned: the text width is subtracted from the panel's inner right
            // edge.
            Gfx.Text(this, value, x + width - 8 - Gfx.TextWidth(value, 14), cy, 14, color);
            cy += 20;
        }
        // Returns the panel bottom so the caller can stack the next block below it with a gap.
        return panel.End.Y;
    }

    private void Bar(float x, float y, float w, float h, double frac, Color color, string label)
    {
        DrawRect(new Rect2(x, y, w, h), Gfx.Rgb(40, 46, 60));
        // The fraction is clamped to 0..1 and the fill width is truncated to whole pixels. For
        // example, w 270 and frac 0.37 give 99 px, and a negative fraction gives no fill.
        DrawRect(new Rect2(x, y, (int)(w * M.Clamp(frac, 0, 1)), h), color);
        // The outline is drawn after the fill so it stays visible on top.
        DrawRect(new Rect2(x, y, w, h), Gfx.Rgb(90, 100, 120), false, 1);
        // Centers the 12 px label vertically inside the bar.
        Gfx.Text(this, label, x + 4, y + (h - Gfx.TextHeight(12)) / 2, 12, TextCol);
    }

    private void DrawFlightHud()
    {
        Simulation sim = Ctx.Sim;
        Camera cam = Ctx.Cam;
        Prediction pred = Ctx.Pred;
        Vector2 size = Size;
        Craft c = sim.Craft;
        Terrain t = sim.Terrain;

        double h = sim.AltitudeTerrain();
        double hMean = sim.AltitudeMean();
        var (vr, vt) = c.RadialTangentialVelocity();
        double tilt = M.Degrees(c.Tilt());
        double omegaDeg = M.Degrees(c.Omega);
        // Local gravity mu/r² at the craft's current radius. The thrust-to-weight figure below
        // depends on it.
        double g = sim.Mu / (c.R * c.R);

        // A speed within its landing limit is green. Over the limit it is amber while terrain
        // altitude exceeds 200, and red below that.
        Color vyCol = Math.Abs(vr) <= C.LandingMaxVerticalSpeed ? Good : (h > 200 ? Warn : Bad);
        Color vxCol = Math.Abs(vt) <= C.LandingMaxHorizontalSpeed ? Good : (h > 200 ? Warn : Bad);
        // Tilt has no red state; out-of-limit tilt is only amber.
        Color tiltCol = Math.Abs(tilt) <= C.LandingMaxTiltDeg ? Good : Warn;
        // A dead band of ±0.05 deg suppresses the L/R side letter near vertical.
        string tiltSide = tilt > 0.05 ? "L" : (tilt < -0.05 ? "R" : "");

        var flight = new List<(string, string, Color)>
        {
            ("Altitude (terrain)", Fmt.Dist(h), TextCol),
            ("Altitude (mean R)", Fmt.Dist(hMean), TextCol),
            ("Vertical speed", Fmt.SN(vr, 1) + " m/s", vyCol),
            ("Horizontal speed", Fmt.SN(vt, 1) + " m/s", vxCol),
            ("Total speed", Fmt.Speed(M.Hypot(c.Vx, c.Vy)), TextCol),
            ("Tilt from vertical", $"{Fmt.F(Math.Abs(tilt), 1),5} deg {tiltSide}", tiltCol),
            ("Angular rate", Fmt.SF(omegaDeg, 2) + " deg/s", TextCol),
            ("SAS hold [T] / zero rate [S]",
             sim.Sas ? "ON" : (sim.ZeroingRotation ? "ZEROING" : "off"),
             sim.Sas ? Good : (sim.ZeroingRotation ? Warn : Dim)),
        };
        float y = Rows(10, 10, "FLIGHT", flight);

        double thr = sim.Throttle;
        // Rocket equation using exhaust velocity and the ratio of current to dry mass. For
        // example, 3000 m/s with a ratio of 2 gives about 2079 m/s.
        double dv = c.Params.ExhaustVelocity * Math.Log(c.Mass / c.DryMassKg);
        double twr = c.Params.MaxThrust / (c.Mass * g);
        var prop = new List<(string, string, Color)>
        {
            ("Throttle", thr == 0 ? "CUT" : Fmt.F(thr * 100, 0) + " %", thr != 0 ? TextCol : Dim),
            ("Fuel", Fmt.N(c.Fuel, 0) + " kg (" + Fmt.F(100 * c.Fuel / c.Params.FuelCapacity, 1) + " %)",
             c.Fuel > 800 ? TextCol : (c.Fuel > 0 ? Warn : Bad)),
            ("Mass", Fmt.N(c.Mass, 0) + " kg", TextCol),
            ("Delta-v left", Fmt.N(dv, 0) + " m/s", TextCol),
            ("Max TWR (local g)", Fmt.F(twr, 2), TextCol),
        };
        // An 8 px gap separates the blocks. The two 16 px bars sit below the panel at y+8 and
        // y+28, leaving 4 px between them.
        y = Rows(10, y + 8, "PROPULSION", prop);
        Bar(10, y + 8, 270, 16, thr, Gfx.Rgb(255, 160, 60), "THROTTLE " + Fmt.F(thr * 100, 0) + "%");
        Bar(10, y + 28, 270, 16, c.Fuel / c.Params.FuelCapacity, Gfx.Rgb(80, 170, 255),
            "FUEL " + Fmt.N(c.Fuel, 0) + " kg");

        // Orbital elements are computed only while flying. A null result switches the trajectory
        // block to a single status row.
        OrbitElements el = sim.Status == FlightStatus.Flying
            ? Physics.Elements(c.X, c.Y, c.Vx, c.Vy, sim.Mu) : null;
        var traj = new List<(string, string, Color)>();
        if (el != null)
        {
            // Altitudes subtract the mean surface radius. A periapsis below that radius turns red
            // because the orbit intersects the body.
            traj.Add(("Periapsis alt", Fmt.Dist(el.Periapsis - t.Radius), el.Periapsis < t.Radius ? Bad : TextCol));
            // An infinite apoapsis means an unbound trajectory, shown as "escape".
            traj.Add(("Apoapsis alt", double.IsInfinity(el.Apoapsis) ? "escape" : Fmt.Dist(el.Apoapsis - t.Radius), TextCol));
            traj.Add(("Eccentricity", Fmt.F(el.E, 4), TextCol));
            traj.Add(("Period", Fmt.Time(el.Period), TextCol));
        }
        if (el == null)
            traj.Add(("Status", sim.Status.ToString().ToUpperInvariant(),
                sim.Status == FlightStatus.Landed ? Good : Bad));
        else if (pred?.Impact != null)
        {
            Impact imp = pred.Impact;
            // Times under 600 s are shown as plain seconds; longer ones use the clock format.
            traj.Add(("Impact in", imp.Time < 600 ? Fmt.N(imp.Time, 0) + " s" : Fmt.Time(imp.Time), Warn));
            // A negative downrange is labelled "past" the target; zero or positive is labelled
            // "short".
            string direction = imp.Downrange < 0 ? "past" : "short";
            traj.Add(("Impact vs target", Fmt.Dist(Math.Abs(imp.Downrange)) + " " + direction, Warn));
        }
        else traj.Add(("Impact", "none (orbit clears terrain)", Dim));
        // The right column starts 310 px from the right edge and is 300 px wide, which leaves a 10
        // px margin.
        float x = size.X - 310;
        float y2 = Rows(x, 10, "TRAJECTORY", traj, 300);

        double arc = t.ArcDistanceToTarget(c.PolarAngle);
        double ex = c.X / c.R, ey = c.Y / c.R;            // local surface normal
        double cr = t.Radius + t.TargetHeight;
        double px = cr * Math.Cos(t.TargetAngle), py = cr * Math.Sin(t.TargetAngle);
        double dx = px - c.X, dy = py - c.Y;
        // along is the line-of-sight component on the local vertical, and cross is the horizontal
        // component. atan2(along, |cross|) gives the elevation of the target below or above the
        // local horizontal, in the range -90..90 deg.
        double along = dx * ex + dy * ey, cross = dx * ey - dy * ex;
        double bearing = M.Degrees(Math.Atan2(along, Math.Abs(cross)));
        bool forward = vt >= 0;
        (string, string, Color) run;
        string where;
        // Beyond an eighth of the circumference of surface arc, the row switches to along-track
        // distance in the direction of travel.
        if (Math.Abs(arc) > 0.25 * t.Circumference / 2)
        {
            // The angle from target to craft is wrapped to 0..2π and mirrored when moving
            // backward. For example, polar 1.0 and target 0.5 give 0.5 rad forward, or about 5.78
            // rad backward, multiplied by the target's radius.
            double rd = M.Mod(c.PolarAngle - t.TargetAngle, Math.Tau);
            if (!forward) rd = Math.Tau - rd;
            run = ("Along-track to go", Fmt.Dist(rd * cr), TextCol);
            where = forward ? "ahead (right)" : "ahead (left)";
        }
        else
        {
            // Green within 100 of the target. Within 0.5 the target counts as overhead; otherwise
            // a positive arc is right and a negative arc is left.
            run = ("Distance (surface)", Fmt.Dist(Math.Abs(arc)), Math.Abs(arc) < 100 ? Good : TextCol);
            where = Math.Abs(arc) < 0.5 ? "overhead" : (arc > 0 ? "right" : "left");
        }
        var target = new List<(string, string, Color)>
        {
            run,
            ("Direction", where, TextCol),
            ("Bearing (LOS)", Fmt.F(Math.Abs(bearing), 1) + " deg " + (bearing < 0 ? "down" : "up"), TextCol),
            ("Straight-line range", Fmt.Dist(M.Hypot(dx, dy)), TextCol),
        };
        // Placed under the trajectory block; its returned bottom is not needed.
        Rows(x, y2 + 8, "TARGET LANDING ZONE", target, 300);

        Color metCol = sim.Warp > 1 ? Warn : TextCol;
        // The analytic-coast suffix appears only under warp when the last frame's mode was
        // "analytic".
        string coast = (sim.Warp > 1 && sim.LastFrameMode == "analytic") ? " (analytic coast)" : "";
        Gfx.TextCentered(this, $"MET {Fmt.Time(sim.Time)}    WARP {sim.Warp}x{coast}",
            size.X / 2, 10, 20, metCol);
        // The visible width is twice the camera's half-extent.
        Gfx.TextCentered(this, $"view {Fmt.Dist(2 * cam.ViewHalf)}  zoom {cam.ZoomLabel()}  {Fmt.F(Fps, 0)} fps",
            size.X / 2, 38, 12, Dim);
        if (sim.Paused)
        {
            Gfx.TextCentered(this, "PAUSED", size.X / 2, size.Y / 2 - 120, 36, Warn);
            if (Pad.Connected)
                Gfx.TextCentered(this, "Start: resume    Back: restart",
                    size.X / 2, size.Y / 2 - 74, 14, Warn);
        }

        // A changed message resets the countdown: 3 s for non-empty text, 0 for empty text.
        if (sim.Message != _lastMessage)
        {
            _lastMessage = sim.Message;
            _messageTimer = sim.Message.Length > 0 ? 3.0 : 0.0;
        }
        if (_messageTimer > 0)
        {
            _messageTimer -= Dt;
            Gfx.TextCentered(this, sim.Message, size.X / 2, 58, 14, Warn);
            // On expiry the text is cleared in the simulation itself. The next draw then sees ""
            // as a new, empty message and leaves the timer at 0.
            if (_messageTimer <= 0) sim.Message = "";
        }

        DrawInfoLines(size);

        // The gamepad keymap replaces the keyboard one while a pad is connected. Lines are 16 px
        // apart, starting 36 px above the bottom.
        string[] help = Pad.Connected ? GamepadMapper.HelpLines : HelpLines;
        for (int i = 0; i < help.Length; i++)
            Gfx.TextCentered(this, help[i], size.X / 2, size.Y - 36 + 16 * i, 12, Dim);

        if (Pad.Connected)
            DrawPadLayer(size);
    }

    /// Full mapping of the held layer button: the planner or the autopilot menu.
    private void DrawPadLayer(Vector2 size)
    {
        // Only the Planner and Autopilot layers have an overlay; any other value draws nothing.
        string[] lines = PadLayer switch
        {
            PadLayer.Planner => GamepadMapper.PlannerHelp,
            PadLayer.Autopilot => GamepadMapper.AutopilotHelp,
            _ => null,
        };
        if (lines == null) return;

        float width = 0;
        // The panel width fits the widest line, plus 12 px of padding on each side.
        foreach (string s in lines) width = Math.Max(width, Gfx.TextWidth(s, 14));
        width += 24;
        float height = 12 + 20 * lines.Length;
        // The panel's bottom sits 48 px above the screen bottom, clear of the keymap lines.
        Rect2 panel = new Rect2(size.X / 2 - width / 2, size.Y - 48 - height, width, height);
        Gfx.Panel(this, panel, Gfx.Rgb(14, 18, 32, 240), Gfx.Rgb(120, 200, 255));
        for (int i = 0; i < lines.Length; i++)
            Gfx.Text(this, lines[i], panel.Position.X + 12, panel.Position.Y + 6 + 20 * i, 14,
                i == 0 ? Gfx.Rgb(120, 200, 255) : TextCol);
    }

    /// Up to three status lines above the keymap: the autopilot, the active
    /// node's execution line, the braking cue. Each publishes its row rect
    /// for the click map.
    private void DrawInfoLines(Vector2 size)
    {
        var lines = new List<(string Key, string Text, Color Col)>();
        (int num, string name, string detail)? ap = Ctx.AutopilotInfo();
        if (ap != null)
            lines.Add(("AUTOPILOT",
                $"AUTOPILOT [{ap.Value.num}] {ap.Value.name}: {ap.Value.detail}   (0 = off)", Warn));
        NodeInfo node = Ctx.NodeInfo;
        if (node != null)
        {
            // Zero or positive TRel is shown as a countdown (T-). A past node shows T+ with the
            // sign flipped.
            string when = node.TRel >= 0 ? "T-" + Fmt.Time(node.TRel) : "T+" + Fmt.Time(-node.TRel);
            string line = $"NODE {when}  dv {Fmt.F(node.Dv, 1)} m/s (pro {Fmt.SF(node.Prograde, 1)}, rad {Fmt.SF(node.Radial, 1)})" +
                          $"  burn {Fmt.F(node.Burn, 0)} s  -> Pe {Fmt.Dist(node.Pe)} / Ap {Fmt.Dist(node.Ap)}";
            // The remaining-dv suffix is added only when ToGo has a value.
            if (node.ToGo != null) line += "   to go " + Fmt.F(node.ToGo.Value, 1) + " m/s";
            if (node.BurnNow) line += "   BURN";
            lines.Add(("NODE", line, Gfx.Rgb(255, 170, 60)));
        }
        BrakingCue cue = Ctx.Cue;
        if (cue != null)
            lines.Add(("BRAKING CUE", cue.Text, cue.Now ? Good : Gfx.Rgb(120, 200, 255)));

        // Lines start at y 78, below the timed message at 58, and are spaced 22 px apart.
        float yy = 78;
        foreach ((string Key, string Text, Color Col) in lines)
        {
            float wd = Gfx.TextWidth(Text, 14);
            float lx = size.X / 2 - wd / 2;
            // The 20 px backdrop hugs the text with 6 px padding. It is also the click rectangle
            // stored under the fixed key rather than the changing text.
            Rect2 bg = new Rect2(lx - 6, yy - 2, wd + 12, 20);
            DrawRect(bg, Gfx.Rgb(10, 14, 24, 170));
            Gfx.Text(this, Text, lx, yy, 14, Col);
            RowRects[Key] = bg;
            yy += 22;
        }
    }

    // ---- full-screen states ----

    public static void CenterBox(CanvasItem ci, Vector2 size, List<(string Text, Color Col)> lines,
        string title, Color titleColor, float width = 640f)
    {
        // Height is 90 px of title area plus 26 px per line, and the box is centered on the
        // screen.
        float height = 90 + 26 * lines.Count;
        var box = new Rect2(size.X / 2 - width / 2, size.Y / 2 - height / 2, width, height);
        Gfx.Panel(ci, box, PanelFill, PanelBorder);
        float cxPos = box.Position.X + width / 2;
        // The title sits 16 px below the box top; body lines begin 72 px down.
        Gfx.TextCentered(ci, title, cxPos, box.Position.Y + 16, 36, titleColor);
        float yy = box.Position.Y + 72;
        foreach ((string text, Color col) in lines)
        {
            Gfx.TextCentered(ci, text, cxPos, yy, 14, col);
            yy += 26;
        }
    }

    public static void DrawStart(CanvasItem ci, Vector2 size)
    {
        // Empty strings act as blank spacer lines, each taking a full 26 px step.
        var lines = new List<(string Text, Color Col)>
        {
            ("You are in a 100 km circular lunar orbit, engine pointed retrograde.", TextCol),
            ("Land softly on the green landing zone. Real scale, real gravity.", TextCol),
            ("", TextCol),
            ("Touchdown limits: vertical <= 2 m/s, horizontal <= 1 m/s, tilt <= 10 deg", Warn),
            ("Score = 1000 / (1 + (d / 100 m)^2)", TextCol),
            ("", TextCol),
            ("Rotate: A/D or Left/Right   Zero rotation: S   SAS hold: T", Dim),
            ("Throttle: Shift up / Ctrl down (10-100%), Z full, X cut     Time warp: . faster  , slower", Dim),
            ("View: drag to pan, wheel zoom, F ship, L landing zone, V close-up, M orbit map", Dim),
            ("Planner: N node (or click the orbit), Up/Down prograde, PgUp/PgDn radial, [ ] time, Del", Dim),
            ("Autopilot: 1 land  2 touchdown  3 node  4 circularize  5 deorbit  6 retro  7 upright  0 off", Dim),
            ("", TextCol),
            ("Gamepad: L-stick rotate, RT/LT throttle; hold LB for the planner, RB for the autopilot", Dim),
            ("New to orbits? Press H (gamepad: Back) in flight for the step-by-step GUIDE.", Good),
            ("", TextCol),
            ("Press SPACE or ENTER (gamepad: Start) to begin", Good),
        };
        CenterBox(ci, size, lines, "LUNAR LANDER 2D", TextCol, 720f);
    }

    public static void DrawEnd(CanvasItem ci, Vector2 size, Simulation sim)
    {
        Outcome o = sim.Outcome;
        // Nothing is drawn until the simulation has an outcome.
        if (o == null) return;
        TouchdownResult td = o.Touchdown;
        bool landed = o.Status == FlightStatus.Landed;
        var lines = new List<(string Text, Color Col)>
        {
            ("Score: " + Fmt.N(o.Score.Total, 0), landed ? Good : Bad),
            ("Distance to target: " + Fmt.Dist(Math.Abs(o.Distance)), TextCol),
            ($"Vertical speed: {Fmt.SF(td.VerticalSpeed, 2)} m/s   Horizontal speed: {Fmt.SF(td.HorizontalSpeed, 2)} m/s", TextCol),
            ($"Tilt: {Fmt.F(Math.Abs(td.TiltDeg), 1)} deg    Fuel left: {Fmt.N(o.FuelLeft, 0)} kg   MET {Fmt.Time(o.Met)}", TextCol),
        };
        // Each touchdown reason gets its own red line.
        foreach (string r in td.Reasons) lines.Add((r, Bad));
        if (o.Assisted)
            lines.Add(("Autopilot-assisted landing (autopilot had the throttle below 5 km)", Warn));
        lines.Add(("", TextCol));
        lines.Add(("Press R to restart, Esc to quit", Dim));
        // Both the title and its colour depend only on whether the status is Landed.
        CenterBox(ci, size, lines, landed ? "LANDED" : "CRASHED", landed ? Good : Bad, 680f);
    }
}
