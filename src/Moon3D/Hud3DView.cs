/*
 * Draws the 3D flight's heads-up display each frame from the Flight3DInfo snapshot in Info;
 * nothing is drawn until Info and its Sim are set. _Draw draws the panels and, once the sim has an
 * outcome, the result box on top. DrawPanels picks one of three layouts: docking view, cockpit, or
 * full chase panels. Every layout ends with DrawTopAndBottom, which adds the clock line, pause
 * text, the timed message, the centred info lines and the help lines. Rows draws each panel and
 * returns its bottom edge, so panels stack by passing the previous result as the next top;
 * LeftBottom and RightBottom keep where each column ended.
 */
using System;
using System.Collections.Generic;
using Godot;
using LunarLander.Core;
using LunarLander.Core3D;
using LunarLander.Game;
using Colors = Godot.Colors;
using Font = Godot.Font;
using Math = System.Math;

namespace LunarLander.Moon3D;

// Flight panels, altitude strip, node/cue/flyby lines, help lines and the
// result screen for the 3D flight.
public partial class Hud3DView : Control
{
    static readonly Color TextCol = HudView.TextCol;
    static readonly Color Dim = HudView.Dim;
    static readonly Color Good = HudView.Good;
    static readonly Color Warn = HudView.Warn;
    static readonly Color Bad = HudView.Bad;
    static readonly Color PanelFill = Gfx.Rgb(10, 14, 24, 190);
    static readonly Color PanelBorder = Gfx.Rgb(50, 60, 80, 255);

    public static readonly string[] HelpLines =
    {
        "W/S A/D Q/E fly   Shift/Ctrl throttle   Z/X full/cut   , . warp   Space autopilot   Y flyby   C view   H guide   P pause",
        "? all controls",
    };

    public static readonly string[] PadHelpLines =
    {
        "L-stick + LB/RB fly   RT/LT throttle   A/B full/cut   D-pad < > warp   Back autopilot menu   R3 view   Start pause",
        "pause, then X: all controls",
    };

    public Flight3DInfo Info;
    /// <summary>
    /// Seconds taken off the message timer per draw, so the 3 s message lasts 3 s only when _Draw
    /// runs once per frame at this rate.
    /// </summary>
    public double Dt = 1.0 / 60.0;
    double _messageTimer;
    /// <summary>
    /// Starts empty, so an empty sim message at start counts as unchanged and starts no timer.
    /// </summary>
    string _lastMessage = "";
    /// <summary>
    /// Bottom y of the right-hand panel column; set back to 10 when the docking or cockpit layout
    /// draws no right column.
    /// </summary>
    public float RightBottom = 10;
    public float LeftBottom = 10;

    // ---- panels -----------------------------------------------------------

    public const double AltimeterTop = 2000.0;
    /// <summary>
    /// Tick heights in metres for the altitude strip; these all sit within AltimeterTop, so they
    /// land inside the bar.
    /// </summary>
    static readonly double[] AltTicks = { 0, 10, 20, 50, 100, 200, 500, 1000, 2000 };
    static readonly Color AltFill = Gfx.Rgb(80, 200, 255, 210);
    static readonly Color Gold = Gfx.Rgb(255, 215, 90, 255);

    /// <summary>
    /// Log scale mapping 0 m to 0 and AltimeterTop to 1: log(1 + h/10) / log(201). For example, 10
    /// m gives about 0.13 and 100 m about 0.45, so the low metres get most of the strip. Negative
    /// heights clamp to 0 and heights above 2000 m clamp to 1.
    /// </summary>
    public static double AltimeterFrac(double h) =>
        M.Clamp(Math.Log(1.0 + Math.Max(0.0, h) / 10.0) / Math.Log(201.0), 0.0, 1.0);

    public override void _Draw()
    {
        if (Info?.Sim == null) return;
        DrawPanels();
        if (Info.Sim.Outcome != null) DrawEnd();
    }

    /// <summary>
    /// Draws a titled panel of name/value rows and returns its bottom y (y + 28 + 20 per row),
    /// which callers use as the next panel's top. Values are right-aligned to the panel edge. A row
    /// gets a gold frame when its name is in Info.Highlight, so the match is on the exact label
    /// text.
    /// </summary>
    float Rows(float x, float y, string title, List<(string, string, Color)> rows, float width = 270)
    {
        var r = new Rect2(x, y, width, 28 + 20 * rows.Count);
        Gfx.Panel(this, r, PanelFill, PanelBorder);
        Gfx.Text(this, title, x + 8, y + 6, 12, Dim);
        float ry = y + 24;
        foreach (var (name, value, col) in rows)
        {
            if (Info.Highlight.Contains(name))
                DrawRect(new Rect2(x + 3, ry - 2, width - 6, 20), Gfx.Rgb(240, 200, 80, 255), false, 1.5f);
            Gfx.Text(this, name, x + 8, ry, 14, Dim);
            Gfx.Text(this, value, x + width - 8 - Gfx.TextWidth(value, 14), ry, 14, col);
            ry += 20;
        }
        return r.End.Y;
    }

    /// <summary>
    /// Horizontal gauge: dark track, a fill clamped to 0..1 and cut to whole pixels, an outline,
    /// then the label centred vertically in the bar.
    /// </summary>
    void Bar(float x, float y, float w, float h, double frac, Color color, string label)
    {
        DrawRect(new Rect2(x, y, w, h), Gfx.Rgb(40, 46, 60, 255), true);
        DrawRect(new Rect2(x, y, (int)(w * M.Clamp(frac, 0, 1)), h), color, true);
        DrawRect(new Rect2(x, y, w, h), Gfx.Rgb(90, 100, 120, 255), false, 1f);
        Gfx.Text(this, label, x + 4, y + (h - Gfx.TextHeight(12)) / 2, 12, TextCol);
    }

    /// <summary>
    /// Empty string within half a unit of zero, so tiny components add no word to the lean label.
    /// </summary>
    static string Side(double v, string pos, string neg) =>
        Math.Abs(v) < 0.5 ? "" : v > 0 ? pos : neg;

    /// <summary>
    /// Positive values read as left; anything under 0.5 m reads as "on track".
    /// </summary>
    static string LeftRight(double m) =>
        Math.Abs(m) < 0.5 ? "on track" : Fmt.Dist(Math.Abs(m)) + (m > 0 ? " left" : " right");

    /// <summary>
    /// Builds the FLIGHT list before choosing a layout, because the docking and cockpit layouts
    /// return early and only the chase layout shows it.
    /// </summary>
    void DrawPanels()
    {
        var s = Info.Sim;
        var craft = s.Craft;
        var size = Size;
        bool flying = s.Status == FlightStatus.Flying;
        double altT = s.AltitudeTerrain();
        double altM = s.AltitudeMean();
        double vV = s.VerticalSpeed;
        double vH = s.HorizontalVelocity.Length;
        // Tilt and angular rate come in radians and are turned into degrees for display.
        double tilt = s.Tilt() / (Math.PI / 180);
        var (fwd, side) = FlightData3D.Lean(s);
        double rate = craft.Rate.Length / (Math.PI / 180);
        // Gravity at the craft's current radius, Mu / r squared, so the TWR row uses local g
        // rather than a surface constant.
        double localG = s.Mu / craft.Pos.LengthSquared;
        double? trackDeg = FlightData3D.TrackHeading(s);

        // Green within 2 m/s vertically (or 1 m/s horizontally); above 200 m a larger speed only
        // warns, and below it turns red.
        Color vsCol = Math.Abs(vV) <= 2 ? Good : altT > 200 ? Warn : Bad;
        Color hsCol = vH <= 1 ? Good : altT > 200 ? Warn : Bad;
        Color tiltCol = tilt <= 10 ? Good : Warn;
        // Lean words are added only once tilt reaches 0.05 deg. A slash joins them when both
        // components are at least 0.5, for example " fwd/L".
        string leanWord = tilt < 0.05 ? ""
            : " " + Side(fwd, "fwd", "aft") + ((Math.Abs(fwd) >= 0.5 && Math.Abs(side) >= 0.5) ? "/" : "")
            + Side(side, "L", "R");

        var left = new List<(string, string, Color)>
        {
            ("Altitude (terrain)", Fmt.Dist(altT), TextCol),
            ("Altitude (mean R)", Fmt.Dist(altM), TextCol),
            ("Vertical speed", Fmt.SN(vV, 1) + " m/s", vsCol),
            ("Horizontal speed", Fmt.N(vH, 1) + " m/s", hsCol),
            ("Track heading", trackDeg.HasValue ? Fmt.F(trackDeg.Value, 0) + " deg" : "--", TextCol),
            ("Orbital speed", Fmt.Speed(craft.Vel.Length), TextCol),
            ("Tilt from vertical", Fmt.F(tilt, 1) + " deg" + leanWord, tiltCol),
            ("Angular rate", Fmt.F(rate, 2) + " deg/s", TextCol),
            Info.RateMode
                ? ("Stick: rate + hold", rate < 0.01 ? "HOLDING" : "turning",
                   rate < 0.01 ? Good : TextCol)
                : ("SAS hold [T] / kill rot [F]", s.Sas ? "ON" : (s.ZeroingRotation ? "ZEROING" : "off"),
                   s.Sas ? Good : (s.ZeroingRotation ? Warn : Dim)),
        };
        if (Info.CamLocked) left.Add(("Camera [;]", "LOCKED", Warn));
        // The docking view wins over cockpit mode, but only while a tanker exists; both layouts
        // skip the chase panels below.
        if (Info.DockView && s.Tanker != null)
        {
            DrawDockView(s, size);
            RightBottom = 10;
            DrawTopAndBottom(s, size);
            return;
        }
        if (Info.Cockpit)
        {
            DrawCockpitPanel(s, altT, vV, vH, tilt, flying, vsCol, hsCol, tiltCol);
            if (flying) DrawAltimeter(altT, vV, vsCol, size);
            RightBottom = 10;
            DrawTopAndBottom(s, size);
            return;
        }
        // Chase layout: the left column stacks FLIGHT, PROPULSION and two bars, each 8 px below
        // the one before.
        float yEnd = Rows(10, 10, "FLIGHT", left);

        double thr = s.Throttle;
        var prop = new List<(string, string, Color)>
        {
            ("Throttle", thr == 0 ? "CUT" : Fmt.F(thr * 100, 0) + " %", thr != 0 ? TextCol : Dim),
            ("Fuel", Fmt.N(craft.Fuel, 0) + " kg (" + Fmt.F(100 * craft.Fuel / craft.Params.FuelCapacity, 1) + " %)",
                craft.Fuel > 800 ? TextCol : (craft.Fuel > 0 ? Warn : Bad)),
            ("Mass", Fmt.N(craft.Mass, 0) + " kg", TextCol),
            ("Delta-v left", Fmt.N(FlightData3D.DeltaVLeft(craft), 0) + " m/s", TextCol),
            ("Max TWR (local g)", Fmt.F(craft.Params.MaxThrust / (craft.Mass * localG), 2), TextCol),
        };
        yEnd = Rows(10, yEnd + 8, "PROPULSION", prop);
        Bar(10, yEnd + 8, 270, 16, thr, Gfx.Rgb(255, 160, 60, 255), "THROTTLE " + Fmt.F(thr * 100, 0) + "%");
        // The bar divides by the larger of tank capacity and starting fuel, so an override start
        // fills the bar rather than overflowing it.
        Bar(10, yEnd + 28, 270, 16, craft.Fuel / Math.Max(craft.Params.FuelCapacity, s.StartFuel),
            Gfx.Rgb(80, 170, 255, 255), "FUEL " + Fmt.N(craft.Fuel, 0) + " kg" + (s.ExtraFuel > 0 ? "  (override)" : ""));
        // The second bar starts at yEnd + 28 and is 16 px tall, so the left column ends at yEnd +
        // 44.
        float leftEnd = yEnd + 44;
        LeftBottom = leftEnd;

        var pred = Info.Pred;
        var right = new List<(string, string, Color)>();
        if (flying && pred != null)
        {
            var orb = pred.Elements;
            double r = MoonFrame.Radius;
            // Apsis radii minus the mean Moon radius give heights above mean radius, not above
            // terrain.
            right.Add(("Periapsis alt", Fmt.Dist(orb.Periapsis - r), pred.Impacts ? Bad : TextCol));
            right.Add(("Apoapsis alt", double.IsInfinity(orb.Apoapsis) ? "escape" : Fmt.Dist(orb.Apoapsis - r), TextCol));
            right.Add(("Eccentricity", Fmt.F(orb.E, 4), TextCol));
            right.Add(("Inclination", Fmt.F(orb.Inclination / (Math.PI / 180), 2) + " deg", TextCol));
            right.Add(("Period", Fmt.Time(orb.Period), TextCol));
            if (pred.Impacts)
            {
                double td = pred.ImpactTime - s.Time;
                // Under 600 s the countdown shows plain seconds; longer waits use the time format.
                right.Add(("Impact in", td < 600 ? Fmt.N(td, 0) + " s" : Fmt.Time(td), Warn));
            }
            if (pred.Impacts && s.HasSite)
            {
                // Along-track miss: positive means the predicted impact lies past the site and
                // negative means short, with within 0.5 m shown as on target.
                var (along, cross) = FlightData3D.RelativeToSite(s, pred.ImpactFixed);
                string alongText = Math.Abs(along) < 0.5 ? "on target"
                    : Fmt.Dist(Math.Abs(along)) + (along > 0 ? " past" : " short");
                right.Add(("Impact vs target", alongText, Warn));
                right.Add(("Impact crossrange", LeftRight(cross), Warn));
            }
            else if (!pred.Impacts)
                right.Add(("Impact", "none (orbit clears terrain)", Dim));
        }
        else
            right.Add(("Status", s.Status.ToString().ToUpperInvariant(),
                s.Status == FlightStatus.Landed ? Good : Bad));

        // The right column is 300 px wide and starts 310 px from the right edge, leaving a 10 px
        // margin.
        float rx = size.X - 310;
        float rEnd = Rows(rx, 10, "TRAJECTORY", right, 300);

        double d = s.DistanceToSite();
        double brg = FlightData3D.SiteBearing(s);
        // Bearing to the site: under 0.5 m away reads overhead, within 2 deg ahead, beyond 178 deg
        // behind, otherwise degrees with positive as left.
        string dir = d < 0.5 ? "overhead" : Math.Abs(brg) < 2 ? "ahead"
            : Math.Abs(brg) > 178 ? "behind"
            : Fmt.F(Math.Abs(brg), 0) + " deg " + (brg > 0 ? "left" : "right");
        double el = FlightData3D.SiteElevation(s);
        var site = new List<(string, string, Color)>
        {
            ("Site", s.SiteName.Split(" - ")[0], TextCol),
            ("Distance (surface)", Fmt.Dist(d), d < 100 ? Good : TextCol),
            ("Direction", dir, TextCol),
            ("Bearing (LOS)", Fmt.F(Math.Abs(el), 1) + " deg " + (el < 0 ? "down" : "up"), TextCol),
            ("Straight-line range", Fmt.Dist(FlightData3D.SiteRange(s)), TextCol),
        };
        // Without a site, the computed rows are swapped for a prompt to pick one.
        if (!s.HasSite)
            site = new List<(string, string, Color)>
            {
                ("Site", "none: land anywhere", Dim),
                ("Set one", "planner (U)", Dim),
            };
        else if (flying)
        {
            SitePass? pass = Info.Pass;
            // The next pass is shown only when its Angle is under 0.2, it is more than 1 s away,
            // and it comes before any predicted impact.
            if (pass.HasValue && pass.Value.Angle < 0.2 && pass.Value.Time - s.Time > 1.0
                && (pred == null || !pred.Impacts || pass.Value.Time < pred.ImpactTime))
            {
                site.Add(("Next pass over site", "in " + Fmt.Time(pass.Value.Time - s.Time), TextCol));
                site.Add(("Pass crossrange", LeftRight(pass.Value.Crossrange),
                    Math.Abs(pass.Value.Crossrange) < 1000 ? Good : Warn));
            }
        }
        // RightBottom chains the site panel and the optional tanker panel, so it ends at whichever
        // was drawn last.
        RightBottom = Rows(rx, rEnd + 8, "TARGET LANDING ZONE", site, 300);
        if (s.Tanker != null && flying)
            RightBottom = Rows(rx, RightBottom + 8, "TANKER", TankerRows(s), 300);

        if (flying) DrawAltimeter(altT, vV, vsCol, size);
        DrawTopAndBottom(s, size);
    }

    /// <summary>
    /// Chooses the tanker rows by phase. Before arrival it gives a countdown, while docked it shows
    /// transfer status, beyond 300 m the tanker's offset in its orbit frame, and inside 300 m the
    /// docking-port alignment figures from sim.Dock().
    /// </summary>
    List<(string, string, Color)> TankerRows(Sim3D sim)
    {
        var t = sim.Tanker;
        var craft = sim.Craft;
        var rows = new List<(string, string, Color)>();
        if (!t.Here(sim.Time))
        {
            rows.Add(("Tanker", "arrives in " + Fmt.Time(t.ArriveTime - sim.Time), Dim));
            return rows;
        }
        if (sim.Docked)
        {
            rows.Add(("Status", sim.Transferring ? "DOCKED - transferring fuel" : "DOCKED", Good));
            rows.Add(("LM fuel", Fmt.N(craft.Fuel, 0) + " of " + Fmt.N(sim.FuelFull, 0) + " kg",
                sim.Transferring ? TextCol : Good));
            if (sim.Transferring)
                rows.Add(("Full in", Fmt.N((sim.FuelFull - craft.Fuel) / 25.0, 0) + " s", TextCol));
            rows.Add(("Left in the tanker", Fmt.N(t.Fuel, 0) + " kg", Dim));
            rows.Add(("Undock", "Alt + Q, or the menu", Dim));
            return rows;
        }
        var dk = sim.Dock();
        if (dk.Range > 300)
        {
            // Far out: where the tanker sits in its own local frame.
            var up = t.Pos.Normalized();
            // Orbit normal of the tanker (position cross velocity). North = normal cross up is the
            // tanker's horizontal direction of travel, so ahead, above and right are measured
            // along track, radially and across the orbit plane.
            var hat = t.Pos.Cross(t.Vel).Normalized();
            var north = hat.Cross(up);
            var rel = craft.Pos - t.Pos;
            var relVel = craft.Vel - t.Vel;
            // Each component is negated so it says where the tanker is relative to the craft, not
            // the other way round. Ahead is positive when the craft trails the tanker.
            double ahead = -rel.Dot(north);
            double above = -rel.Dot(up);
            double right = rel.Dot(hat);
            rows.Add(("Range", Fmt.Dist(dk.Range), TextCol));
            rows.Add(("Tanker is", Fmt.Dist(Math.Abs(ahead)) + (ahead >= 0 ? " ahead" : " behind"), TextCol));
            // Facing along track with radial up, right-hand is minus the normal. A positive dot
            // with the normal therefore puts the tanker to the craft's right.
            rows.Add(("  and", $"{Fmt.Dist(Math.Abs(above))} {(above >= 0 ? "above" : "below")}, {Fmt.Dist(Math.Abs(right))} {(right <= 0 ? "left" : "right")}", TextCol));
            // Rate at which the gap shrinks; positive means closing. The normalise is safe here
            // because this branch needs a range above 300 m.
            double closing = -relVel.Dot(rel.Normalized());
            rows.Add(("Closing", Fmt.SF(closing, 2) + " m/s", closing > 0 ? TextCol : Dim));
            return rows;
        }
        // In close.
        var local = craft.Att.Conjugate.Rotate(-dk.Lateral);
        var lateral = dk.Lateral;
        // Axes under 1 cm are left out, and a total under 2 cm reads as on the axis. For example,
        // local (0.3, 0, -0.05) gives "right 0.30, fwd 0.05 m".
        string toLine = lateral.Length < 0.02 ? "on the axis"
            : ((Math.Abs(local.X) >= 0.01 ? (local.X > 0 ? "right " : "left ") + Fmt.F(Math.Abs(local.X), 2) : "")
               + ((Math.Abs(local.X) >= 0.01 && Math.Abs(local.Z) >= 0.01) ? ", " : "")
               + (Math.Abs(local.Z) >= 0.01 ? (local.Z < 0 ? "fwd " : "back ") + Fmt.F(Math.Abs(local.Z), 2) : "") + " m");
        bool close = dk.Range < 30;
        // A failing check only turns amber once within 30 m; farther out it stays plain text.
        Color Ok(bool ok) => ok ? Good : (close ? Warn : TextCol);
        rows.Add(("Range to the port", Fmt.Dist(dk.Range), TextCol));
        // A negative closing rate means moving away, which is dimmed rather than judged.
        rows.Add(("Closing", Fmt.SF(dk.Closing, 2) + " m/s", dk.Closing < 0 ? Dim : Ok(dk.SpeedOk)));
        rows.Add(("Off the axis", Fmt.F(dk.Lateral.Length, 2) + " m", Ok(dk.LineOk)));
        rows.Add(("To line up, move", toLine, Ok(dk.LineOk)));
        rows.Add(("Sideways drift", Fmt.F(dk.LateralSpeed, 2) + " m/s", Ok(dk.LateralSpeedOk)));
        rows.Add(("Top vs. port axis", Fmt.F(dk.AngleDeg, 1) + " deg", Ok(dk.AngleOk)));
        // Axial below -0.5 m means the craft is on the wrong side of the port plane.
        if (dk.Axial < -0.5)
            rows.Add(("Behind the port!", "back away and come round", Bad));
        return rows;
    }

    // Docking view: port rings, axis lines and range ticks, with the tanker rows.
    void DrawDockView(Sim3D sim, Vector2 size)
    {
        // Reticle around the screen centre: a 42 px ring, a 4 px port dot, and cross lines inside
        // and outside the ring.
        var mid = size / 2;
        var green = new Color(0.45f, 1f, 0.55f, 0.85f);
        float half = 42f;
        DrawArc(mid, half, 0, Mathf.Tau, 64, green, 1.6f, true);
        DrawArc(mid, 4, 0, Mathf.Tau, 16, green, 1.6f, true);   // the port
        foreach (var dir in new[] { Vector2.Right, Vector2.Left, Vector2.Up, Vector2.Down })
        {
            DrawLine(mid + dir * (half + 6), mid + dir * (half + 60), green, 1.6f);
            DrawLine(mid + dir * 10, mid + dir * (half - 8), green, 1f);
        }
        // Range ticks along the horizontal axis.
        for (int i = 1; i <= 4; i++)
        {
            // Four ticks per side, 12 px apart, starting 18 px outside the ring.
            float rr = half + 6 + i * 12;
            DrawLine(mid + new Vector2(rr, -5), mid + new Vector2(rr, 5), green, 1f);
            DrawLine(mid + new Vector2(-rr, -5), mid + new Vector2(-rr, 5), green, 1f);
        }
        Gfx.TextCentered(this, "FWD", mid.X, mid.Y + half + 66, 12, green);
        Gfx.TextCentered(this, "AFT", mid.X, mid.Y - half - 84, 12, green);
        // In this layout the tanker rows sit in the left column, so LeftBottom is taken from here.
        LeftBottom = Rows(10, 10, "DOCKING   [C] next view", TankerRows(sim), 290);
    }

    // Vertical altitude strip, log-scaled up to AltimeterTop, with a readout
    // box, the vertical speed and the time to the ground.
    void DrawAltimeter(double altT, double vV, Color vsCol, Vector2 size)
    {
        // Hidden at or above 2000 m, where the scale would only peg at the top.
        if (altT >= AltimeterTop) return;
        float x = 304, barW = 30, top = 120;
        float bottom = size.Y - 150;
        // Needs at least 160 px of bar, so with top 120 and a 150 px bottom margin the window must
        // be at least 430 px tall.
        if (bottom - top < 160) return;   // no room
        float H = bottom - top;
        // Converts a height to screen y by filling from the bottom in proportion to AltimeterFrac.
        float ToY(double h) => bottom - (float)(AltimeterFrac(h) * H);
        Gfx.Panel(this, new Rect2(x - 10, top - 34, 110, H + 104), Gfx.Rgb(10, 14, 24, 150), PanelBorder);
        Gfx.Text(this, "ALTITUDE", x - 2, top - 26, 12, Dim);
        DrawRect(new Rect2(x, top, barW, H), Gfx.Rgb(40, 46, 60, 220), true);
        float fY = ToY(altT);
        DrawRect(new Rect2(x, fY, barW, bottom - fY), AltFill, true);
        DrawRect(new Rect2(x, top, barW, H), Gfx.Rgb(120, 135, 160, 255), false, 1.5f);
        foreach (double tick in AltTicks)
        {
            float yy = ToY(tick);
            DrawLine(new Vector2(x + barW, yy), new Vector2(x + barW + 8, yy), Gfx.Rgb(150, 160, 180, 255), 1.5f);
            string lab = tick >= 1000 ? (tick / 1000).ToString("0") + " km" : tick.ToString("0");
            Gfx.Text(this, lab, x + barW + 12, yy - Gfx.TextHeight(12) / 2, 12, Dim);
        }
        string rd = Fmt.Dist(altT);
        float bw = Gfx.TextWidth(rd, 20) + 14, bh = Gfx.TextHeight(20) + 6;
        float right = x + barW + 10;
        var box = new Rect2(right, fY - bh / 2, bw, bh);
        // A dark triangle points from the bar's fill level to the readout box. The box border
        // takes the vertical-speed colour.
        DrawColoredPolygon(new[] { new Vector2(x + barW - 2, fY), new Vector2(right, fY - bh / 2), new Vector2(right, fY + bh / 2) },
            Gfx.Rgb(10, 14, 24, 235));
        Gfx.Panel(this, box, Gfx.Rgb(10, 14, 24, 235), vsCol);
        DrawLine(new Vector2(x, fY), new Vector2(x + barW, fY), Colors.White, 2);
        Gfx.Text(this, rd, right + 7, fY - bh / 2 + 3, 20, TextCol);

        // v marks descending and ^ marks climbing; the small dead band keeps the arrow off near
        // zero.
        string arrow = vV < -0.05 ? "v " : vV > 0.05 ? "^ " : "";
        Gfx.Text(this, arrow + Fmt.N(Math.Abs(vV), 1) + " m/s", x - 2, bottom + 8, 20, vsCol);
        // Straight division of height by sink rate with no acceleration; for example, 150 m at -5
        // m/s gives 30 s. It is shown only when sinking faster than 0.1 m/s.
        string fall = vV < -0.1 ? "ground in " + Fmt.N(altT / -vV, 0) + " s" : "holding / climbing";
        Gfx.Text(this, fall, x - 2, bottom + 36, 12, Dim);
    }

    /// <summary>
    /// Compact left panel for cockpit mode. It reuses the colours picked in DrawPanels, and its
    /// title carries the short site name.
    /// </summary>
    void DrawCockpitPanel(Sim3D sim, double altT, double vV, double vH, double tilt,
        bool flying, Color vsCol, Color hsCol, Color tiltCol)
    {
        var craft = sim.Craft;
        double thr = sim.Throttle;
        var rows = new List<(string, string, Color)>
        {
            ("ALT", Fmt.Dist(altT), TextCol),
            ("V/S", Fmt.SN(vV, 1) + " m/s", vsCol),
            ("H/S", Fmt.N(vH, 1) + " m/s", hsCol),
            ("TILT", Fmt.F(tilt, 1) + " deg", tiltCol),
            ("FUEL", Fmt.N(craft.Fuel, 0) + " kg", craft.Fuel > 800 ? TextCol : (craft.Fuel > 0 ? Warn : Bad)),
            ("THR", thr == 0 ? "CUT" : Fmt.F(thr * 100, 0) + " %", thr != 0 ? TextCol : Dim),
            ("SITE", sim.HasSite ? Fmt.Dist(sim.DistanceToSite()) : "none",
                sim.DistanceToSite() < 100 ? Good : Dim),
        };
        if (flying)
        {
            var pred = Info.Pred;
            if (pred != null && pred.Impacts)
                rows.Add(("IMPACT", Fmt.N(pred.ImpactTime - sim.Time, 0) + " s", Warn));
        }
        // Sets LeftBottom, since this layout draws no other left-column panel.
        LeftBottom = Rows(10, 10, sim.SiteName.Split(" - ")[0].ToUpperInvariant() + "   [C] chase view", rows, 230);
    }

    void DrawTopAndBottom(Sim3D sim, Vector2 size)
    {
        Color metCol = sim.Warp > 1 ? Warn : TextCol;
        // Marks warp frames that the sim reports as stepped in its "analytic" mode.
        string analytic = sim.Warp > 1 && sim.LastFrameMode == "analytic" ? " (analytic coast)" : "";
        Gfx.TextCentered(this, $"MET {Fmt.Time(sim.Time)}    WARP {sim.Warp}x{analytic}",
            size.X / 2, 10, 20, metCol);
        Gfx.TextCentered(this, $"{sim.Scenario} start    camera {Fmt.Dist(Info.CamDist)}    light: {Info.LightingName}    {Fmt.F(Info.Fps, 0)} fps"
            + (sim.AutopilotUsed ? "    autopilot used: score halved" : ""), size.X / 2, 38, 12, Dim);
        // Pause text is held back once the flight has ended or while ShotFreeze is set. The key
        // hints follow whether a gamepad is connected.
        if (sim.Paused && sim.Outcome == null && !Info.ShotFreeze)
        {
            Gfx.TextCentered(this, "PAUSED", size.X / 2, size.Y / 2 - 120, 36, Warn);
            Gfx.TextCentered(this, Info.Pad.Connected
                ? "Start: resume    Y: lighting    X: all controls    Back: quit to menu"
                : "P: resume    L: lighting    ?: all controls", size.X / 2, size.Y / 2 - 74, 14, Warn);
        }
        // The timer restarts only when the message text changes. Repeating the same text does not
        // show it again, and a change to empty clears it at once.
        if (sim.Message != _lastMessage)
        {
            _lastMessage = sim.Message;
            _messageTimer = sim.Message.Length > 0 ? 3.0 : 0.0;
        }
        if (_messageTimer > 0)
        {
            _messageTimer -= Dt;
            Gfx.TextCentered(this, sim.Message, size.X / 2, 58, 14, Warn);
        }
        DrawInfoLines(size);
        string[] help = Info.Pad.Connected ? PadHelpLines : HelpLines;
        // Help lines are stacked 16 px apart, from 36 px above the bottom edge.
        for (int i = 0; i < help.Length; i++)
            Gfx.TextCentered(this, help[i], size.X / 2, size.Y - 36 + 16 * i, 12, Dim);
    }

    // Autopilot, node, braking cue and flyby lines, stacked under the top lines.
    void DrawInfoLines(Vector2 size)
    {
        // Rounds to 0.1 and adds 0.0, which turns a rounded negative zero into positive zero, so
        // -0.04 prints as 0.0 rather than -0.0.
        string SignedStep(double val) => Fmt.SF(Math.Round(val, 1) + 0.0, 1);
        var sim = Info.Sim;
        var lines = new List<(string Key, string Text, Color Col)>();
        var ap = Info.Autopilot;
        // Lines are collected in a fixed order (autopilot, node, cue, flyby) and then stacked from
        // y = 78, under the message line at 58.
        if (ap?.Active == true)
            lines.Add(("AUTOPILOT", $"AUTOPILOT [{ap.Program.Number}] {ap.Name()}: {ap.Status(sim)}   (0 = off)",
                Warn));
        var node = Info.Node;
        if (node != null)
        {
            // A positive TRel means the node is still ahead, shown as T-minus; past nodes show
            // T-plus.
            string when = node.TRel >= 0 ? "T-" + Fmt.Time(node.TRel) : "T+" + Fmt.Time(-node.TRel);
            string apT = double.IsInfinity(node.Ap) ? "escape" : Fmt.Dist(node.Ap);
            string tag = node.Way.Length > 0 ? " " + node.Way : "";
            string line1 = $"NODE {when}  dv {Fmt.F(node.Dv, 1)} m/s{tag} "
                + $"(pro {SignedStep(node.Prograde)}, nrm {SignedStep(node.Normal)}, "
                + $"rad {SignedStep(node.Radial)})  burn {Fmt.F(node.Burn, 0)} s";
            string line2 = "-> Pe " + Fmt.Dist(node.Pe) + " / Ap " + apT;
            if (node.PassCrossrange is double pass) line2 += ", pass " + LeftRight(pass);
            if (node.ToGo.HasValue) line2 += "   to go " + Fmt.F(node.ToGo.Value, 1) + " m/s";
            if (node.BurnNow) line2 += "   BURN";
            lines.Add(("NODE", line1, Gfx.Rgb(255, 170, 60, 255)));
            lines.Add(("NODE", line2, Gfx.Rgb(255, 170, 60, 255)));
        }
        var cue = Info.Cue;
        if (cue != null)
            lines.Add(("BRAKING CUE", cue.Text, cue.Now ? Good : Gfx.Rgb(120, 200, 255, 255)));
        var flyby = Info.Flyby;
        if (flyby != null)
        {
            string l = $"FLYBY {flyby.Name} at {Fmt.Dist(flyby.Altitude)}";
            // A flyby pass is listed only when it is valid and still in the future; otherwise the
            // line says the orbit misses it.
            if (Info.FlybyPass is FlybyPass pass && pass.Valid && pass.Time > sim.Time)
                l += $": next pass in {Fmt.Time(pass.Time - sim.Time)}, "
                    + $"{Fmt.Dist(pass.Altitude)} up, {LeftRight(pass.Crossrange)}";
            else
                l += ": not on this orbit (9 sets it up)";
            lines.Add(("FLYBY", l, Gfx.Rgb(110, 230, 255, 255)));
        }
        float y = 78;
        foreach (var (key, text, col) in lines)
        {
            float w = Gfx.TextWidth(text, 14);
            float x = size.X / 2 - w / 2;
            // Each line gets a dark backing sized to its text, framed in gold when its key is
            // highlighted.
            var bg = new Rect2(x - 6, y - 2, w + 12, 20);
            DrawRect(bg, Gfx.Rgb(10, 14, 24, 170), true);
            if (Info.Highlight.Contains(key))
                DrawRect(bg, Gfx.Rgb(240, 200, 80, 255), false, 1.5f);
            Gfx.Text(this, text, x, y, 14, col);
            y += 22;
        }
    }

    /// <summary>
    /// Rank 0 means the run missed the top five, and Prev is the best on record. Rank 1 is a new
    /// best, or the first score when Prev is null. Higher ranks print as an ordinal with the
    /// current best.
    /// </summary>
    static string ScoreLine(Sim3D sim, Outcome3D o, (int Rank, ScoreEntry Prev, string Start) sr)
    {
        string where = sim.SiteName.Split(" - ")[0] + ", " + HighScores.StartName(sr.Start) + " start";
        var prev = sr.Prev;
        return sr.Rank switch
        {
            0 => $"Best for {where}: {Fmt.N(prev.Score, 0)} - not in the top 5 this time",
            1 => prev == null ? "First score on record: " + where
                : $"NEW BEST for {where}  (was {Fmt.N(prev.Score, 0)})",
            _ => $"{HighScores.Ordinal(sr.Rank)} best for {where}  (best {Fmt.N(prev.Score, 0)})",
        };
    }

    void DrawEnd()
    {
        var sim = Info.Sim;
        var o = sim.Outcome;
        var td = o.Touchdown;
        bool ok = o.Status == FlightStatus.Landed;
        // An infinite distance marks a flight without a landing site, so no accuracy line is
        // shown.
        var lines = new List<(string, Color)>
        {
            ("Score: " + Fmt.N(o.Score.Total, 0), ok ? Good : Bad),
            (double.IsFinite(o.Distance)
                ? $"Distance to target: {Fmt.Dist(Math.Abs(o.Distance))}   ({sim.SiteName})"
                : "No landing site: no accuracy score", TextCol),
            ($"Vertical speed: {Fmt.SF(td.VerticalSpeed, 2)} m/s   Horizontal speed: {Fmt.F(td.HorizontalSpeed, 2)} m/s", TextCol),
            ($"Tilt: {Fmt.F(Math.Abs(td.TiltDeg), 1)} deg    Fuel left: {Fmt.N(o.FuelLeft, 0)} kg   MET {Fmt.Time(o.Met)}", TextCol),
        };
        var sr = Info.ScoreResult;
        // The high-score line goes straight under the score, in gold for a new best.
        if (sr != null) lines.Insert(1, (ScoreLine(sim, o, sr.Value), sr.Value.Rank == 1 ? Gold : TextCol));
        // Each touchdown reason is listed in red below the stats.
        foreach (string r in td.Reasons)
            lines.Add((r, Bad));
        // The halved-score note appears only on a landing, matching the top-line warning shown
        // during flight.
        if (o.AutopilotUsed && o.Status == FlightStatus.Landed)
            lines.Add(("Autopilot used during the flight: score halved", Warn));
        if (o.FuelTransferred > 0)
            lines.Add(("Refuelled from a tanker: " + Fmt.N(o.FuelTransferred, 0) + " kg", TextCol));
        if (o.ExtraFuel > 0)
            lines.Add(("Fuel override: started with " + Fmt.N(o.ExtraFuel, 0) + " kg more than the standard tanks", Warn));
        // An empty line spaces the stats from the key hints.
        lines.Add(("", TextCol));
        if (ok)
            lines.Add((Info.Pad.Connected ? "X  look around the site" : "Enter  look around the site", Good));
        lines.Add((Info.Pad.Connected ? "A restart    Back menu" : "R restart   F1-F6 other site   F9 scenario   Esc menu", Dim));
        // The result box is 680 px wide and centred, titled LANDED or CRASHED in the matching
        // colour.
        HudView.CenterBox(this, Size, lines, ok ? "LANDED" : "CRASHED", ok ? Good : Bad, 680);
    }
}
