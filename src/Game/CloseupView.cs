/*
 * Draws a square close-up of the craft on each redraw, with the ship pinned at the centre 42% of
 * the way down and ground, tilt limits, burn marker and velocity arrow laid out in the ship's
 * local polar frame, where screen up is radially outward. Nothing is drawn until the owner sets
 * Ctx, and the burn marker appears only while BurnDir is non-null. The frame counter and random
 * source persist across draws and are handed to LmArt.
 */
using System;
using Godot;
using LunarLander.Core;

namespace LunarLander.Game;

/// <summary>The small overlay window: ship close-up in polar co-orbiting coordinates.</summary>
public partial class CloseupView : Control
{
    public GameContext? Ctx;
    public double? BurnDir;
    private readonly System.Random _rng = new();
    private int _frame;

    private static readonly Color Bg = Gfx.Rgb(8, 11, 20);
    private static readonly Color Border = Gfx.Rgb(60, 72, 96);
    private static readonly Color Limit = Gfx.Rgb(60, 200, 110);
    private static readonly Color Vel = Gfx.Rgb(80, 200, 255);
    private static readonly Color TextCol = Gfx.Rgb(200, 210, 225);
    private static readonly Color Dim = Gfx.Rgb(130, 140, 155);

    public override void _Draw()
    {
        if (Ctx == null) return;
        _frame++;
        var sim = Ctx.Sim;
        double side = C.CloseupSize, ppm = C.CloseupPxPerM, cx = side * 0.5, groundY = side * 0.42;
        DrawRect(new Rect2(0, 0, (float)side, (float)side), Bg);

        var craft = sim.Craft;
        double ang = craft.PolarAngle, alt = sim.AltitudeTerrain();

        // ground
        double gy = groundY + (C.FootpadDrop + Math.Max(alt, 0)) * ppm;
        // The ground sits FootpadDrop plus the terrain altitude (negative altitude counts as zero)
        // below the ship, scaled by ppm; once that would land within 18 px of the bottom edge, a
        // fixed 18 px strip stating the altitude is drawn instead.
        if (gy < side - 18)
        {
            DrawRect(new Rect2(0, (float)gy, (float)side, (float)(side - gy)), WorldView.MoonFill);
            DrawLine(Gfx.V(0, gy), Gfx.V(side, gy), Gfx.Rgb(190, 190, 196), -1);
        }
        else
        {
            float stripTop = (float)(side - 18);
            DrawRect(new Rect2(0, stripTop, (float)side, 18), WorldView.MoonFill);
            Gfx.TextCentered(this, $"ground {Fmt.N(alt, 0)} m below", cx, stripTop + 3, 11, Gfx.Rgb(20, 20, 24));
        }
        // attitude limit lines
        foreach (int side2 in new[] { -1, 1 })
        {
            // Angles run from screen-right with π/2 straight up, so these two 70 px lines mark the
            // largest landing tilt on each side of vertical.
            double ad = Math.PI / 2 + side2 * M.Radians(C.LandingMaxTiltDeg);
            DrawLine(Gfx.V(cx, groundY), Gfx.V(cx + 70 * Math.Cos(ad), groundY - 70 * Math.Sin(ad)), Limit);
        }

        // ship (nose up when tilt = 0)
        double tilt = craft.Tilt();
        if (BurnDir != null)
        {
            // BurnDir uses the same angle as PolarAngle; subtracting the ship's angle and wrapping
            // turns it into an offset from local up.
            double bd = Math.PI / 2 + M.Wrap(BurnDir.Value - ang);
            var p = Gfx.V(cx + 80 * Math.Cos(bd), groundY - 80 * Math.Sin(bd));
            DrawLine(Gfx.V(cx, groundY), p, WorldView.BurnDir, 2);
            DrawCircle(p, 4, WorldView.BurnDir);
        }
        LmArt.Draw(this, cx, groundY, Math.PI / 2 + tilt, ppm, craft.Thrust / craft.Params.MaxThrust,
            sim.Status == FlightStatus.Flying ? sim.RotateCmd : 0, sim.Status == FlightStatus.Crashed, _frame, _rng);

        // radial / tangential velocity arrows (polar coordinate rates only)
        var (vr, vt) = craft.RadialTangentialVelocity();
        double speed = M.Hypot(vr, vt);
        if (speed > 0.05)
        {
            // A logarithmic length lets slow and fast speeds both fit: 9 m/s gives 22·1+8 = 30 px,
            // and 99 m/s gives 52 px.
            double lenV = 22 * Math.Log10(1 + speed) + 8;
            double ex = cx + vt / speed * lenV, ey = groundY - vr / speed * lenV;
            DrawLine(Gfx.V(cx, groundY), Gfx.V(ex, ey), Vel, 2);
            // Screen y grows downward, so it is negated to get the arrow's angle; the two barbs
            // are swung 2.6 rad either side of it.
            double alpha = Math.Atan2(-(ey - groundY), ex - cx);
            foreach (double da in new[] { 2.6, -2.6 })
                DrawLine(Gfx.V(ex, ey), Gfx.V(ex + 7 * Math.Cos(alpha + da), ey - 7 * Math.Sin(alpha + da)), Vel, 2);
            string l = Fmt.N(speed, 1) + " m/s";
            Gfx.Text(this, l, M.Clamp(ex + 4, 2, side - Gfx.TextWidth(l, 11) - 2), M.Clamp(ey - 14, 16, side - 34), 11, Vel);
        }

        // Positive tilt reads as L and negative as R; within 0.0005 rad of zero, no side is shown.
        string tiltLabel = tilt > 0.0005 ? "L" : tilt < -0.0005 ? "R" : "";
        Gfx.Text(this, "CLOSE-UP  [V]", 6, 4, 11, Dim);
        string tl = $"tilt {Fmt.F(Math.Abs(M.Degrees(tilt)), 1)} {tiltLabel}";
        Gfx.Text(this, tl, side - Gfx.TextWidth(tl, 11) - 6, 4, 11, TextCol);
        DrawRect(new Rect2(0, 0, (float)side, (float)side), Border, false, 1.0f);
    }
}
