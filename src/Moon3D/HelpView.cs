/*
 * Draws a full-screen controls reference panel, but only while the shared Flight3DInfo is set and
 * reports HelpOpen. The content is a static two-column table in which each row is an (action,
 * keyboard, gamepad) tuple. The tuple's shape decides how the row is drawn: a null key makes a
 * section heading, an empty key makes a dimmed note, and anything else makes a three-part row. The
 * panel's height comes from the longer column. The footer hint depends on whether a gamepad is
 * connected.
 */
using Godot;
using LunarLander.Game;

namespace LunarLander.Moon3D;

/// <summary>The control sheet over the flight screen.</summary>
public partial class HelpView : Control
{
    /// <summary>
    /// Heading text and the panel border share one colour; the body and dimmed text colours come
    /// from HudView so both screens match.
    /// </summary>
    private static readonly Color Fill = Gfx.Rgb(12, 16, 30, 248), Edge = Gfx.Rgb(120, 200, 255), Head = Gfx.Rgb(120, 200, 255);
    private static readonly Color TextCol = HudView.TextCol, KeyCol = Gfx.Rgb(255, 220, 140), PadCol = Gfx.Rgb(150, 230, 160), Dim = HudView.Dim;

    /// <summary>
    /// Set from outside; while it is null, or HelpOpen is false, _Draw paints nothing.
    /// </summary>
    public Flight3DInfo? Info;

    /// <summary>
    /// Each inner array is one column, drawn 576 px to the right of the previous one. In a tuple, a
    /// null key marks a heading (or a blank spacer when the action is empty too), and an empty key
    /// marks a free-text note line.
    /// </summary>
    private static readonly (string, string?, string?)[][] Columns =
    [
        // flying
        [
            ("FLYING", null, null),
            ("Pitch", "W / S", "L-stick up / down"),
            ("Yaw", "A / D", "LB / RB"),
            ("Roll", "Q / E", "L-stick left / right"),
            ("Throttle up / down", "Shift / Ctrl", "RT / LT"),
            ("Full throttle / cut", "Z / X", "A / B"),
            ("SAS (spin-up stick mode)", "T", "Y"),
            ("Kill rotation", "F", "X"),
            ("Time warp slower / faster", ", / .", "D-pad left / right"),
            ("Warp with the engine lit", "Alt + .", "D-pad right twice"),
            ("Pause", "P", "Start"),
            ("AUTOPILOT AND PLANNING", null, null),
            ("Pop-up menu (autopilot, view...)", "Space", "Back"),
            ("Run program 1-9 / off", "1 - 9 / 0", "Back menu"),
            ("Flyby picker", "Y", "Back menu"),
            ("Orbit planner: orbit, site, mission", "U", "Back menu"),
            ("Planner: load fuel (override)", "F", "Load fuel button, A"),
            ("Planner: send a refuel tanker", "T", "Tanker button, A"),
            ("Move the LM (docking)", "Alt + W/S/A/D/E/Q", "translate mode"),
            ("Plan / delete a node", "N / Del", "Back menu"),
            ("Node prograde / retro", "Up / Down", "-"),
            ("Node radial / normal", "PgUp PgDn / Home End", "-"),
            ("Node earlier / later", "[ / ]", "-"),
            ("Guide: on / show me / next / back", "H / G / Tab / `", "Back menu"),
        ],
        // view + game
        [
            ("VIEW", null, null),
            ("Camera orbit / look", "mouse drag", "R-stick"),
            ("Zoom", "wheel  + / -", "D-pad up / down"),
            ("Chase / cockpit / docking / flyby view", "C", "R3"),
            ("Chase camera: track / LM / locked", "O", "Back menu"),
            ("Lock the camera (keep this view)", ";", "L3"),
            ("Forces: off / panel / arrows", "J", "Back menu"),
            ("Axis gauges: speed + push per LM axis", "'", "Back menu"),
            ("Map: orbit / track / off", "M", "Back menu"),
            ("Navball on / off", "B", "Back menu"),
            ("Feature names on / off", "K", "Back menu"),
            ("Sound volume 100 / 50 / 25 % / off", "F8", "Back menu"),
            ("Close-up on / off", "V", "-"),
            ("Lighting", "L", "Y while paused"),
            ("Invert pitch", "I", "Back menu"),
            ("Stick: turn rate + hold / spin up", "-", "Back menu"),
            ("GAME", null, null),
            ("Restart", "R", "A after landing"),
            ("Look around after a landing", "Enter", "X"),
            ("Apollo site 11-17 / random", "F1 - F6 / F7", "-"),
            ("Start: 15 km / orbit / final", "F9", "-"),
            ("Quit to the main menu", "Esc", "Back while paused"),
            ("This list", "?", "X paused, or Back menu"),
            ("", null, null),
            ("While the autopilot flies, any warp", "", ""),
            ("change is yours for that program;", "", ""),
            ("rotation or throttle takes over.", "", ""),
        ],
    ];

    public override void _Draw()
    {
        if (Info == null || !Info.HelpOpen) return;
        var cols = Columns;
        // The longer column sets the height. Here the second column has 27 rows against 24, so h =
        // 70 + 27 * 21 + 30 = 667, and w = 1164.
        int rows = Mathf.Max(cols[0].Length, cols[1].Length);
        float w = 576 * 2 + 12, h = 70 + rows * 21 + 30;
        // Centred on both axes, but the top is clamped to 10 px, so on a short screen the panel
        // hangs from the top and can run past the bottom.
        var panel = new Rect2(Size.X / 2 - w / 2, Mathf.Max(10, Size.Y / 2 - h / 2), w, h);
        Gfx.Panel(this, panel, Fill, Edge);
        Gfx.Text(this, "CONTROLS", panel.Position.X + 14, panel.Position.Y + 10, 20, Head);
        string cols2 = "keyboard        gamepad";
        // Right-aligned by measuring the string, keeping a 14 px margin to the panel edge.
        Gfx.Text(this, cols2, panel.End.X - 14 - Gfx.TextWidth(cols2, 12), panel.Position.Y + 16, 12, Dim);
        for (int c = 0; c < cols.Length; c++)
        {
            // Inside a column, the action text starts at x, the key at x + 230 and the pad binding
            // at x + 390.
            float x = panel.Position.X + 14 + c * 576;
            float y = panel.Position.Y + 50;
            foreach (var (action, key, pad) in cols[c])
            {
                // Headings sit 4 px lower than ordinary rows. A heading row with an empty action
                // draws nothing and acts as a spacer.
                if (key == null) { if (action.Length > 0) Gfx.Text(this, action, x, y + 4, 12, Head); }
                else if (key.Length == 0) Gfx.Text(this, action, x, y, 12, Dim);
                else
                {
                    Gfx.Text(this, action, x, y, 12, TextCol);
                    Gfx.Text(this, key, x + 230, y, 12, KeyCol);
                    Gfx.Text(this, pad, x + 390, y, 12, PadCol);
                }
                // Every row advances 21 px, spacers and headings included, which matches the rows
                // * 21 used for the panel height.
                y += 21;
            }
        }
        string footer = Info.Pad.Connected ? "B / Back / X closes" : "? or Esc closes";
        const string menuHint = "Back menu: press Back, then pick it with the D-pad and A";
        Gfx.Text(this, menuHint, panel.End.X - 14 - Gfx.TextWidth(menuHint, 12), panel.End.Y - 24, 12, PadCol);
        Gfx.Text(this, footer, panel.Position.X + 14, panel.End.Y - 24, 12, Dim);
    }
}
