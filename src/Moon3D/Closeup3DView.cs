/*
 * Draws a 220-pixel square side view of the lander over the ground profile along its travel
 * direction, at 9 pixels per metre. Each _Draw reads the flight state from Info and takes the up,
 * forward and right axes from FlightData3D.TrackFrame. It samples contact heights ahead of and
 * behind the craft, then draws the lander leaning in the up–forward plane, a velocity arrow, and
 * text for tilt, side lean and sideways drift. When the ground lies too far below, a banner giving
 * the distance replaces the profile.
 */
using System;
using System.Collections.Generic;
using Godot;
using Godot.Bridge;
using LunarLander.Core;
using LunarLander.Core3D;
using LunarLander.Game;

namespace LunarLander.Moon3D
{
    /// <summary>
    /// The same close-up as in 2D: the ground at contact height in
    /// the cockpit window, the tilt across the travel direction, and
    /// the numbers that matter for touchdown.
    /// </summary>
    public partial class Closeup3DView : Control
    {
        public Flight3DInfo Info;
        private readonly Random _rng = new Random();
        /// <summary>
        /// Frame counter handed to LmArt.Draw, advanced once per draw.
        /// </summary>
        private int _frame;

        private static readonly Color Bg = Gfx.Rgb(8, 11, 20);
        private static readonly Color Border = Gfx.Rgb(60, 72, 96);
        private static readonly Color Limit = Gfx.Rgb(60, 200, 110);
        private static readonly Color Vel = Gfx.Rgb(80, 200, 255);
        private static readonly Color TextCol = Gfx.Rgb(200, 210, 225);
        private static readonly Color Dim = Gfx.Rgb(130, 140, 155);
        private static readonly Color Edge = Gfx.Rgb(190, 190, 196);

        public override void _Draw()
        {
            if (Info?.Sim == null) { return; }
            _frame++;
            Sim3D sim = Info.Sim;
            Craft3D craft = sim.Craft;
            float s = 220f;
            DrawRect(new Rect2(0f, 0f, s, s), Bg);
            double scale = 9.0;
            double wx = s * 0.5;
            // The lander is anchored at the horizontal centre, 42% of the way down (92.4 px).
            double sy = s * 0.42;
            var (up, fwd, right) = FlightData3D.TrackFrame(sim);
            double contact = sim.AltitudeTerrain();
            double ground = sim.GroundHeight(craft.Pos);
            // Screen row of the ground straight below: the contact altitude, with negative values
            // taken as zero, plus 3.3 m, scaled. For example, 5 m gives 92.4 + 8.3 × 9 = 167.1 px.
            double baseRow = sy + (3.3 + Math.Max(contact, 0.0)) * scale;
            if (baseRow < s + 60f)
            {
                // The ground profile under the window, including the
                // nearby rocks.
                List<Rock> rocks = sim.RocksNear(sim.ToFixed(craft.Pos).Normalized(),
                    14.222222222222221, 0.0);
                const int steps = 64;
                Vector2[] polyline = new Vector2[steps + 1];
                Vector2[] fill = new Vector2[steps + 3];
                for (int i = 0; i <= steps; i++)
                {
                    // Each of the 65 samples maps a pixel column to metres ahead (positive) or
                    // behind along fwd; column 0 is 110 / 9 ≈ 12.2 m behind.
                    double px = i * s / (double)steps;
                    double ahead = (px - wx) / scale;
                    // Heights are taken relative to the ground height at the craft's position, so
                    // the point under the lander sits near baseRow.
                    double h = sim.ContactHeight(craft.Pos + fwd * ahead, rocks) - ground;
                    polyline[i] = Gfx.V(px, baseRow - h * scale);
                    fill[i] = polyline[i];
                }
                // Two corners just below the bottom edge close the fill polygon beneath the
                // profile.
                fill[steps + 1] = Gfx.V(s, s + 2f);
                fill[steps + 2] = Gfx.V(0.0, s + 2f);
                // The profile is drawn only while the base row sits above the 18-pixel banner
                // strip at the bottom.
                if (baseRow < s - 18f)
                {
                    DrawColoredPolygon(fill, WorldView.MoonFill);
                    DrawPolyline(polyline, Edge);
                }
            }
            // Once the ground would fall into or below the bottom strip, the banner shows the
            // contact distance instead.
            if (baseRow >= s - 18f)
            {
                float bannerY = s - 18f;
                DrawRect(new Rect2(0f, bannerY, s, 18f), WorldView.MoonFill);
                Gfx.TextCentered(this, "ground " + Fmt.Dist(contact) + " below",
                    s * 0.5, bannerY + 3f, 11, Gfx.Rgb(20, 20, 24));
            }
            // Tilt limit: 10 degrees either side of vertical.
            foreach (int direction in new[] { -1, 1 })
            {
                // The angles are π/2 ± 10°, giving two 70-pixel lines fanning up from the lander's
                // centre.
                double angle = Math.PI * 0.5 + direction * M.Radians(10.0);
                DrawLine(Gfx.V(wx, sy),
                    Gfx.V(wx + 70.0 * Math.Cos(angle), sy - 70.0 * Math.Sin(angle)),
                    Limit);
            }
            Vec3d craftUp = craft.Up;
            // Lean is the craft's up axis measured in the up–forward plane, so an upright craft
            // gives π/2 and lines up between the limit lines.
            double lean = Math.Atan2(craftUp.Dot(up), craftUp.Dot(fwd));
            // Throttle is passed as thrust over maximum thrust, along with a flag for the Crashed
            // status.
            LmArt.Draw(this, wx, sy, lean, scale,
                craft.Thrust / craft.Params.MaxThrust, 0.0,
                sim.Status == FlightStatus.Crashed, _frame, _rng);
            Vec3d rel = sim.RelativeVelocity;
            double along = rel.Dot(fwd);
            double radial = rel.Dot(up);
            double lateral = rel.Dot(right);
            // Speed counts only the in-plane components; sideways drift is shown as text instead.
            double speed = Math.Sqrt(along * along + radial * radial);
            if (speed > 0.05)
            {
                // Arrow length grows logarithmically: 8 px plus 22·log10(1 + speed), so 9 m/s
                // gives 30 px.
                double arrow = 22.0 * Math.Log10(1.0 + speed) + 8.0;
                double ax = wx + along / speed * arrow;
                double ay = sy - radial / speed * arrow;
                DrawLine(Gfx.V(wx, sy), Gfx.V(ax, ay), Vel, 2f);
                // Screen y grows downward, so the y offset is negated; the two heads sit ±2.6 rad
                // off the shaft, pointing back toward the lander.
                double arrowAngle = Math.Atan2(-(ay - sy), ax - wx);
                foreach (double flare in new[] { 2.6, -2.6 })
                {
                    DrawLine(Gfx.V(ax, ay),
                        Gfx.V(ax + 7.0 * Math.Cos(arrowAngle + flare),
                              ay - 7.0 * Math.Sin(arrowAngle + flare)),
                        Vel, 2f);
                }
                string label = Fmt.N(speed, 1) + " m/s";
                // The label position is clamped so the text stays inside the window.
                Gfx.Text(this, label,
                    M.Clamp(ax + 4.0, 2.0, s - Gfx.TextWidth(label, 11) - 2f),
                    M.Clamp(ay - 14.0, 16.0, s - 34f), 11, Vel);
            }
            double leanAngle = FlightData3D.Lean(sim).Item2;
            float charH = Gfx.TextHeight(11);
            Gfx.Text(this, "CLOSE-UP  [V]", 6.0, 4.0, 11, Dim);
            string tilt = "tilt " + Fmt.F(sim.Tilt() / C.Deg, 1);
            Gfx.Text(this, tilt, s - Gfx.TextWidth(tilt, 11) - 6f, 4.0, 11, TextCol);
            // Within ±0.05 no side letter is added; above 10 in magnitude the line turns the
            // warning colour.
            string side = "side lean " + Fmt.F(Math.Abs(leanAngle), 1) + " "
                + (leanAngle > 0.05 ? "L" : leanAngle < -0.05 ? "R" : "");
            Gfx.Text(this, side, s - Gfx.TextWidth(side, 11) - 6f,
                6f + charH, 11, Math.Abs(leanAngle) > 10.0 ? HudView.Warn : TextCol);
            // Drift text appears only from 0.05 m/s of lateral speed, with positive values marked
            // L.
            if (Math.Abs(lateral) >= 0.05)
            {
                string drift = "drift " + Fmt.F(Math.Abs(lateral), 1) + " m/s "
                    + (lateral > 0.0 ? "L" : "R");
                Gfx.Text(this, drift, s - Gfx.TextWidth(drift, 11) - 6f,
                    8f + 2f * charH, 11, Vel);
            }
            Gfx.Text(this, "travel ->", 6.0, 6f + charH, 11, Dim);
            // The border is drawn last so it sits over the ground fill and the banner.
            DrawRect(new Rect2(0f, 0f, s, s), Border, false, 1f);
        }
    }
}
