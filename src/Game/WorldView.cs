using System;
using System.Collections.Generic;
using Godot;
using LunarLander.Core;

namespace LunarLander.Game
{
    /// <summary>Top-down space scene in the rotating camera frame: starry background, moon, target pad,
    /// predictions and the ship. Everything is screen-culled per item.</summary>
    public partial class WorldView : Node2D
    {
        // rgb(96,96,102) / rgb(190,190,196) / rgb(60,230,120).
        public static readonly Color MoonFill = Gfx.Rgb(96, 96, 102);
        public static readonly Color MoonEdge = Gfx.Rgb(190, 190, 196);
        public static readonly Color Pad = Gfx.Rgb(60, 230, 120);
        // The predicted path, the impact X and the burn direction marker.
        public static readonly Color Traj = Gfx.Rgb(80, 200, 255);
        public static readonly Color ImpactCol = Gfx.Rgb(255, 70, 60);
        /// <summary>Prediction after a planned burn: orange, both along the path and at its impact.</summary>
        public static readonly Color NodePath = Gfx.Rgb(255, 170, 60);
        public static readonly Color BurnDir = Gfx.Rgb(255, 90, 230);

        /// <summary>Set by the driver; the draw reads the status, camera and predictions from it, so the
        /// picture is always the current simulation.</summary>
        public GameContext? Ctx;
        /// <summary>With a panel held open: a temporary node prediction and direction marker.</summary>
        public Overlay? Overlay;

        /// <summary>
        /// Unit-square positions in -1..1 plus a grey level; DrawStars scales them by half the
        /// screen diagonal, so the field still covers the corners when rotated.
        /// </summary>
        private readonly (double X, double Y, int V)[] _stars;
        private int _frame;
        /// <summary>Time step the dust advances by per drawn frame, set by the driver.</summary>
        public double Dt = 1 / 60.0;
        /// <summary>
        /// Each entry is [x, y, vx, vy, life, radius] in world units; UpdateDust and DrawDust index
        /// these slots directly.
        /// </summary>
        private readonly List<double[]> _dust = new();
        private readonly Random _rng = new();

        public WorldView()
        {
            // Fixed seed so the starfield is the same on every run and every new attempt.
            var starRng = new Random(7);  // the same starfield every run
            _stars = new (double, double, int)[450];
            var steps = new[] { 90, 140, 200, 255 };
            for (int i = 0; i < _stars.Length; i++)
                _stars[i] = (starRng.NextDouble() * 2 - 1, starRng.NextDouble() * 2 - 1, steps[starRng.Next(steps.Length)]);
        }

        /// <summary>Drop all loose dust (call on a fresh attempt).</summary>
        public void ClearDust() => _dust.Clear();

        private Vector2 Size => GetViewportRect().Size;

        private enum Vis { Full, Inside, None, Arc }

        /// <summary>The sun's unit direction: perpendicular to the target direction, tilted 20 degrees
        /// towards the target, so the lit side follows the pad.</summary>
        public static (double X, double Y) SunDirection(Terrain terrain)
        {
            // The sun is built from the target angle, so the lit side always faces the pad.
            double ta = terrain.TargetAngle;
            double sa = M.Radians(C.SunElevationAtTargetDeg);
            double tx = Math.Cos(ta), ty = Math.Sin(ta);        // unit, towards the target
            double dx = -ty, dy = tx;                           // perpendicular to the target direction
            // A unit vector mixing the perpendicular (cos 20°) with the target direction (sin
            // 20°), e.g. about 0.94 sideways and 0.34 towards the pad.
            return (Math.Cos(sa) * dx + Math.Sin(sa) * tx, Math.Cos(sa) * dy + Math.Sin(sa) * ty);
        }

        // -----------------------------------------------------------------
        // The draw function: Godot calls it when the node is invalidated. Colour channels are 0..1 (floats).

        public override void _Draw()
        {
            GameContext? ctx = Ctx;
            if (ctx is null) return;
            // The frame counter also drives the pad beacon's blink, so it must advance once per
            // draw.
            _frame++;
            Simulation sim = ctx.Sim;
            Camera cam = ctx.Cam;
            Prediction? pred = ctx.Pred;
            bool flying = sim.Status == FlightStatus.Flying;

            DrawRect(new Rect2(Vector2.Zero, Size), Gfx.Rgb(6, 7, 14));
            DrawStars(cam);

            // Paths are drawn before the moon, so the surface covers any stretch that runs
            // underground.
            if (pred is not null && flying) DrawPath(cam, pred, Traj, 1.0);
            // With a node in the planner: its path coloured, held while each panel is open.
            if (Overlay?.NodePred is { Count: > 1 } n && flying) DrawPath(cam, n, NodePath, 1.0);

            DrawMoon(cam, sim.Terrain);
            DrawTarget(cam, sim);
            DrawShadow(cam, sim);

            // The dust advances by Dt inside the draw, so its speed depends on how often the view
            // is redrawn.
            UpdateDust(sim, Dt);
            DrawDust(cam);
            DrawCraft(cam, sim);

            if (pred?.Impact is not null && flying) DrawImpact(cam, pred.Impact.X, pred.Impact.Y, ImpactCol);
            if (Overlay is not null && flying)
            {
                if (Overlay.NodePred?.Impact is not null)
                    DrawImpact(cam, Overlay.NodePred.Impact.X, Overlay.NodePred.Impact.Y, NodePath);
                if (Overlay.NodeXY is (double nx, double ny)) DrawNode(cam, nx, ny);
                if (Overlay.BurnDir is double ba) DrawBurnDir(cam, sim, ba);
            }
        }

        /// <summary>The predicted path: one line per visible run of the polyline, so off-screen stretches
        /// are never even converted to screen space.</summary>
        private void DrawPath(Camera cam, Prediction p, Color color, double width)
        {
            // A path needs at least two points for a line; shorter predictions draw nothing.
            if (p.Count < 2) return;
            var sx = new double[p.Count];
            var sy = new double[p.Count];
            cam.WorldToScreenMany(p.Xs, p.Ys, sx, sy);
            Gfx.PolylineClipped(this, Size, color, sx, sy, p.Count, width, 50.0);
        }

        private void DrawNode(Camera cam, double x, double y)
        {
            (double nx, double ny) = cam.WorldToScreen(x, y);
            // A 20-pixel margin keeps the 7-pixel diamond drawn while partly on screen; further
            // out it is replaced by an edge arrow.
            if (nx > -20 && nx < Size.X + 20 && ny > -20 && ny < Size.Y + 20)
            {
                DrawPolyline(new[]
                {
                    Gfx.V(nx, ny - 7), Gfx.V(nx + 7, ny), Gfx.V(nx, ny + 7),
                    Gfx.V(nx - 7, ny), Gfx.V(nx, ny - 7),
                }, NodePath, 2.0f);
            }
            else EdgeArrow(nx, ny, NodePath, "NODE");
        }

        private void DrawBurnDir(Camera cam, Simulation sim, double angle)
        {
            Craft craft = sim.Craft;
            (double sx, double sy) = cam.WorldToScreen(craft.X, craft.Y);
            double dir = cam.ScreenAngle(angle);  // screen angle: +y is "up" = -sy
            // The same draw scale as the craft, times the craft's half-size of 8.4, so the marker
            // starts just outside the drawn lander at any zoom.
            double rm = 8.4 * M.Hypot(cam.Scale, C.CraftMinIconPx / 8.4);
            double startR = 0.7 * rm + 6, endR = 0.7 * rm + 26;
            Vector2 p0 = Gfx.V(sx + startR * Math.Cos(dir), sy - startR * Math.Sin(dir));
            Vector2 p1 = Gfx.V(sx + endR * Math.Cos(dir), sy - endR * Math.Sin(dir));
            DrawLine(p0, p1, BurnDir, 2.0f);
            DrawCircle(p1, 4f, BurnDir);
        }

        /// <summary>The craft's shadow on the ground: the sun ray through the craft is stepped down until it
        /// enters the terrain, the crossing is bisected, and the craft's outline projected along the ray gives
        /// the shadow's angular span. Fades as the craft rises.</summary>
        private void DrawShadow(Camera cam, Simulation sim)
        {
            Craft craft = sim.Craft;
            Terrain terrain = sim.Terrain;
            // A point counts as inside the ground when its distance from the centre is below the
            // surface radius at its angle.
            bool Below(double px, double py) => M.Hypot(px, py) < terrain.Radius + terrain.Height(Math.Atan2(py, px));

            // No shadow is drawn for a wreck.
            if (sim.Status == FlightStatus.Crashed) return;
            (double sx, double sy) = SunDirection(terrain);                      // unit, towards the sun
            double cosv = sx * (craft.X / craft.R) + sy * (craft.Y / craft.R);   // the craft's local up, toward the sun
            // A near-grazing sun would throw the shadow almost to infinity and make um tiny, so
            // below about 1.7° of elevation it is skipped.
            if (cosv < 0.03) return;                                             // sun too low: no shadow
            double height = craft.R - terrain.Radius - terrain.Height(craft.PolarAngle);
            // Above 600 m the shadow has faded completely, and at small zoom it would be under a
            // pixel.
            if (height > 600.0 || cam.Scale < 0.15) return;

            // Locate the crossing of the sun ray from the craft down: bisect across the first sample that
            // is inside the terrain.
            double lo = 0.0, hi = 0.0;
            double? found = null;
            // The slant distance to the ground is about height/cosv, so six steps reach it; 40
            // steps give room for uneven terrain, and the 1 m floor keeps the step from vanishing
            // near the ground.
            double step = Math.Max(height / cosv / 6.0, 1.0);
            for (int k = 0; k < 40; k++)
            {
                hi += step;
                if (Below(craft.X - sx * hi, craft.Y - sy * hi)) { found = hi; break; }
                lo = hi;
            }
            // The ray never reached the ground within 40 steps: no shadow.
            if (found is not double first) return;

            // Twenty halvings narrow the bracket [lo, first] by about a million times.
            for (int k = 0; k < 20; k++)
            {
                double mid = 0.5 * (lo + first);
                if (Below(craft.X - sx * mid, craft.Y - sy * mid)) first = mid; else lo = mid;
            }
            double px = craft.X - sx * first, py = craft.Y - sy * first;         // a footprint of the shadow
            double m = M.Hypot(px, py);
            double ux = px / m, uy = py / m;                                     // outward unit vector
            double um = sx * ux + sy * uy;                                       // sun . outward

            // The shadow's boundary in outward-angle coordinates.
            double ch = Math.Cos(craft.Theta), sh = Math.Sin(craft.Theta);
            double minC = double.PositiveInfinity, maxC = double.NegativeInfinity;
            // Outline points of the lander in its own frame, in metres, projected along the sun
            // ray onto the tangent plane at the footprint.
            foreach ((double ax, double ay) in new[] { (-4.2, -3.3), (4.2, -3.3), (-2.1, 0.0), (2.1, 0.0), (-1.9, 1.6), (1.9, 1.4), (0.0, 3.4) })
            {
                double cornerX = craft.X + ax * sh + ay * ch, cornerY = craft.Y - ax * ch + ay * sh;
                // The distance along the sun ray from the corner to the tangent plane; um is never
                // below 0.03 because of the early return.
                double tt = ((cornerX - px) * ux + (cornerY - py) * uy) / um;
                double gx = cornerX - sx * tt, gy = cornerY - sy * tt;
                // The sideways offset along the tangent in metres; dividing by m below turns it
                // into an angle around the centre.
                double c = (gx - px) * uy - (gy - py) * ux;
                minC = Math.Min(minC, c);
                maxC = Math.Max(maxC, c);
            }
            double c0 = Math.Atan2(py, px);   // the shadow's middle in angle

            var shsx = new double[16];
            var shsy = new double[16];
            for (int k = 0; k < 16; k++)
            {
                // The 16 samples span angles from c0 - maxC/m to c0 - minC/m inclusive, evenly
                // spaced.
                double a = c0 - maxC / m + (c0 - minC / m - (c0 - maxC / m)) * k / 15.0;
                // Lifted 5 cm so the shadow line isn't hidden by the surface edge.
                double rr = terrain.Radius + terrain.Height(a) + 0.05;
                (shsx[k], shsy[k]) = cam.WorldToScreen(rr * Math.Cos(a), rr * Math.Sin(a));
            }

            // Darkest up to 300 m, fading to the moon's own colour at 600 m.
            double shade = M.Clamp((600.0 - height) / 300.0, 0, 1);
            // At full shade the fill colour drops to 25 %; at 450 m, shade is 0.5 and the factor
            // 0.625.
            double fac = 1.0 - 0.75 * shade;
            var shCol = new Color(MoonFill.R * (float)fac, MoonFill.G * (float)fac, MoonFill.B * (float)fac, 1f);
            int shWidth = Math.Max(2, Math.Min(8, (int)(0.5 * cam.Scale) + 2));
            Gfx.PolylineClipped(this, Size, shCol, shsx, shsy, 16, shWidth, 50.0);
        }

        /// <summary>Exhaust dust: sideways sprays from the contact point, each with its own velocity and
        /// life, more of them the stronger the engine and the lower the craft.</summary>
        private void UpdateDust(Simulation sim, double dt)
        {
            Craft craft = sim.Craft;
            Terrain terrain = sim.Terrain;
            foreach (double[] p in _dust)
            {
                p[0] += p[2] * dt;   // x
                p[1] += p[3] * dt;   // y
                p[4] -= dt;          // life
            }
            // Particles are aged and pruned even with the engine off, so a cloud already thrown
            // dies away on its own.
            _dust.RemoveAll(p => p[4] <= 0);
            if (craft.Thrust <= 0 || sim.Status != FlightStatus.Flying) return;
            double a = craft.PolarAngle;
            double contact = terrain.Radius + terrain.Height(a);
            // The 3.3 is the lander's lowest outline point, so the height is measured from the
            // legs, not the centre.
            double height = craft.R - contact - C.FootpadDrop;
            if (height > C.DustMaxAlt) return;
            // Full throttle at ground contact gives 1, falling to 0 at 18 m; e.g. half throttle at
            // 9 m gives 0.25.
            double intensity = craft.Thrust / craft.Params.MaxThrust * (1 - height / C.DustMaxAlt);
            // Adding a random fraction before truncating makes the average count intensity × 14
            // even when that is under one.
            int count = (int)(intensity * 14 + _rng.NextDouble());
            double ux = Math.Cos(a), uy = Math.Sin(a);      // outward at the contact point
            double tx = uy, ty = -ux;                       // sideways
            double cx = contact * ux, cy = contact * uy;
            for (int i = 0; i < count; i++)
            {
                double side = _rng.Next(2) == 0 ? -1 : 1;
                double spd = (8 + 27 * _rng.NextDouble()) * (0.5 + intensity);
                double up = 0.2 + 2.3 * _rng.NextDouble();
                double along = _rng.NextDouble() * 2 - 1;
                _dust.Add(new[]
                {
                    cx + tx * along + ux * 0.2, cy + ty * along + uy * 0.2,
                    tx * side * spd + ux * up, ty * side * spd + uy * up,
                    0.3 + 0.6 * _rng.NextDouble(),
                    0.15 + 0.35 * _rng.NextDouble(),
                });
            }
            // Capped at 600 particles by dropping the oldest, which sit at the front of the list.
            if (_dust.Count > 600) _dust.RemoveRange(0, _dust.Count - 600);
        }

        private void DrawDust(Camera cam)
        {
            // Below a scale of 0.5 the grains would be under a pixel, so they are skipped.
            if (_dust.Count == 0 || cam.Scale < 0.5) return;
            foreach (double[] p in _dust)
            {
                (double sx, double sy) = cam.WorldToScreen(p[0], p[1]);
                int r = Math.Max(1, (int)(p[5] * cam.Scale));
                // Grains grey from 210 towards 120 during their last second of life.
                int c = (int)(120 + 90 * Math.Min(p[4], 1.0));
                DrawCircle(Gfx.V(sx, sy), r, Gfx.Rgb(c, c, c - 8));
            }
        }

        private void DrawStars(Camera cam)
        {
            Vector2 s = Size;
            double rot = -cam.Rot;                              // unrotate the field when we rotate the camera
            double half = 0.5 * M.Hypot(s.X, s.Y);
            double cr = Math.Cos(rot), sr = Math.Sin(rot);
            foreach ((double ux, double uy, int v) in _stars)
            {
                // rotate with the camera, then scale onto the screen.
                double rx = ux * cr - uy * sr, ry = ux * sr + uy * cr;
                double x = rx * half + s.X * 0.5;
                double y = -ry * half + s.Y * 0.5;
                // Pixels are snapped to whole coordinates so each star stays a single crisp pixel.
                if (x >= 0 && x < s.X && y >= 0 && y < s.Y)
                    DrawRect(new Rect2((int)x, (int)y, 1f, 1f), Gfx.Rgb(v, v, v));
            }
        }

        // ---- terrain: one polygon per angular chunk at the display's detail ----

        /// <summary>How much of the planet fills the screen; Inside means the screen lies within the ground
        /// (and for Arc, ArcEnd = 1.1 × the limb extent).</summary>
        private (Vis Vis, double ArcCentre, double ArcEnd) VisibleArc(Camera cam, Terrain terrain)
        {
            double dist = M.Hypot(cam.Cx, cam.Cy);
            // A 5 % margin so terrain just past the screen corners is still counted as visible.
            double reach = cam.HalfDiagonalM() * 1.05;
            double rHi = terrain.Radius + terrain.MaxHeight;
            double rLo = terrain.Radius + terrain.MinHeight;
            if (dist + rHi <= reach) return (Vis.Full, 0, 0);
            // The whole view lies below the lowest ground, so the fill covers the screen.
            if (rLo - dist > reach) return (Vis.Inside, 0, 0);
            if (dist - rHi > reach) return (Vis.None, 0, 0);
            // The limb of the terrain's base circle and its maximum extent, both seen at the same 1.1 margin
            double half = 0;
            foreach (double r in new[] { rLo, rHi })
            {
                // The law of cosines: the half-angle at the centre at which a circle of radius r
                // meets the reach circle around the camera.
                double q = (r * r + dist * dist - reach * reach) / (2 * r * dist);
                half = Math.Max(half, Math.Acos(M.Clamp(q, -1.0, 1.0)));
            }
            // Close to the surface the chord can be smaller than the screen's own angular width,
            // so reach / rLo sets a floor.
            half = Math.Max(half, Math.Min(Math.PI, reach / rLo));
            // An arc covering more than a half-turn each way is simply drawn as the full outline.
            if (half * 1.1 >= Math.PI) return (Vis.Full, 0, 0);
            return (Vis.Arc, Math.Atan2(cam.Cy, cam.Cx), half * 1.1 + 1e-7);
        }

        private void DrawMoon(Camera cam, Terrain terrain)
        {
            Vector2 s = Size;
            (Vis vis, double c, double end) = VisibleArc(cam, terrain);
            if (vis == Vis.None) return;
            if (vis == Vis.Inside) { DrawRect(new Rect2(Vector2.Zero, s), MoonFill); return; }

            double radius = terrain.Radius;
            if (vis == Vis.Full)
            {
                // Fixed fine chunks: the outline stays smooth when zoomed out.
                const int chunks = 1440;
                var rim = new Vector2[chunks];
                for (int i = 0; i < chunks; i++)
                {
                    double a = 2 * Math.PI * i / chunks;
                    double rr = radius + terrain.Height(a);
                    (double sx, double sy) = cam.WorldToScreen(rr * Math.Cos(a), rr * Math.Sin(a));
                    rim[i] = Gfx.V(sx, sy);
                }
                (double ox, double oy) = cam.WorldToScreen(0, 0);
                Gfx.FillFan(this, Gfx.V(ox, oy), rim, MoonFill, true);
                var edge = new Vector2[chunks + 1];
                Array.Copy(rim, edge, chunks);
                edge[chunks] = rim[0];
                DrawPolyline(edge, MoonEdge, 1.2f, true);
                return;
            }
            // The planet spans the horizon. The angular arc, about 1.3 samples per pixel of width.
            int n = (int)(s.X * 1.3);
            var surface = new Vector2[n];
            var sampleAngle = new double[n];
            double hMin = double.PositiveInfinity;
            for (int i = 0; i < n; i++)
            {
                double a = c - end + 2 * end * i / (n - 1);
                sampleAngle[i] = a;
                double rr = radius + terrain.Height(a);
                hMin = Math.Min(hMin, rr);
                (double sx, double sy) = cam.WorldToScreen(rr * Math.Cos(a), rr * Math.Sin(a));
                surface[i] = Gfx.V(sx, sy);
            }
            // Fill between the surface and a radius well below the view; when that radius gets close to
            // the centre, fan from the centre instead.
            double inner = hMin - 2.5 * cam.HalfDiagonalM();
            // Below 2 % of the radius the strip's inner edge would fold near the centre, so a fan
            // is used instead.
            if (inner > 0.02 * radius)
            {
                var innerEdge = new Vector2[n];
                for (int i = 0; i < n; i++)
                {
                    (double sx, double sy) = cam.WorldToScreen(inner * Math.Cos(sampleAngle[i]), inner * Math.Sin(sampleAngle[i]));
                    innerEdge[i] = Gfx.V(sx, sy);
                }
                Gfx.FillStrip(this, surface, innerEdge, MoonFill);
            }
            else
            {
                (double cx0, double cy0) = cam.WorldToScreen(0, 0);
                Gfx.FillFan(this, Gfx.V(cx0, cy0), surface, MoonFill, false);
            }
            DrawPolyline(surface, MoonEdge, 1.2f, true);
        }

        // ---- target and craft, with an edge arrow when off screen ----

        private void DrawTarget(Camera cam, Simulation sim)
        {
            Terrain terrain = sim.Terrain;
            double padR = terrain.Radius + terrain.TargetHeight;
            double padAngle = terrain.TargetAngle;

            int n = 40;
            var padX = new double[n];
            var padY = new double[n];
            // Half the pad's angular width: the flat stretch in metres divided by its radius.
            double padArc = terrain.FlatRadius / padR;
            for (int i = 0; i < n; i++)
            {
                double a = padAngle - padArc + 2 * padArc * i / (n - 1);
                (padX[i], padY[i]) = cam.WorldToScreen(padR * Math.Cos(a), padR * Math.Sin(a));
            }
            int padWidth = Math.Max(2, (int)(0.6 * cam.Scale));
            Gfx.PolylineClipped(this, Size, Pad, padX, padY, n, Math.Min(padWidth, 6), 50.0);

            (double cx, double cy) = cam.WorldToScreen(padR * Math.Cos(padAngle), padR * Math.Sin(padAngle));
            double polePx = 6.0 * cam.Scale;
            // Beacon pole and blinking light only once the 6 m pole is over 12 pixels tall;
            // otherwise a fixed diamond marker.
            if (polePx > 12)
            {
                double ox = Math.Cos(padAngle), oy = Math.Sin(padAngle);
                (double ax, double ay) = cam.WorldToScreen(padR * ox + 6.0 * ox, padR * oy + 6.0 * oy);
                DrawLine(Gfx.V(cx, cy), Gfx.V(ax, ay), Gfx.Rgb(220, 220, 220), Gfx.Width(Math.Max(1, (int)(0.12 * cam.Scale))));
                // Toggles every 30 drawn frames.
                if (_frame / 30 % 2 == 0) DrawCircle(Gfx.V(ax, ay), Math.Max(3, (int)(0.3 * cam.Scale)), Pad);
            }
            else DrawColoredPolygon(new[] { Gfx.V(cx, cy - 12), Gfx.V(cx + 6, cy - 6), Gfx.V(cx, cy), Gfx.V(cx - 6, cy - 6) }, Pad);
            if (!(cx >= 0 && cx < Size.X && cy >= 0 && cy < Size.Y)) EdgeArrow(cx, cy, Pad, "TARGET");
        }

        /// <summary>An arrowhead at the edge of the screen towards off-screen (x, y), and its label next to it.</summary>
        private void EdgeArrow(double x, double y, Color color, string label)
        {
            Vector2 s = Size;
            double dx0 = x - 0.5 * s.X, dy0 = y - 0.5 * s.Y;
            // A point exactly at the centre has no direction.
            if (dx0 == 0 && dy0 == 0) return;
            // Scales the offset so the arrow lands 40 pixels inside whichever edge it reaches
            // first.
            double t = Math.Min(dx0 != 0 ? (0.5 * s.X - 40) / Math.Abs(dx0) : 1e9,
                                dy0 != 0 ? (0.5 * s.Y - 40) / Math.Abs(dy0) : 1e9);
            double ex = 0.5 * s.X + dx0 * t, ey = 0.5 * s.Y + dy0 * t;
            double a = Math.Atan2(dy0, dx0);
            DrawColoredPolygon(new[]
            {
                Gfx.V(ex + 14 * Math.Cos(a), ey + 14 * Math.Sin(a)),
                Gfx.V(ex + 8 * Math.Cos(a + 2.5), ey + 8 * Math.Sin(a + 2.5)),
                Gfx.V(ex + 8 * Math.Cos(a - 2.5), ey + 8 * Math.Sin(a - 2.5)),
            }, color);
            // The label a little inside the arrowhead, so it doesn't run off the screen.
            float w = Gfx.TextWidth(label, 12), h = Gfx.TextHeight(12);
            double lx = ex - Math.Cos(a) * (w / 2 + 12), ly = ey - Math.Sin(a) * (h / 2 + 12);
            Gfx.Text(this, label, lx - w / 2, ly - h / 2, 12, color);
        }

        private void DrawImpact(Camera cam, double wx, double wy, Color color)
        {
            (double x, double y) = cam.WorldToScreen(wx, wy);
            if (x > -50 && x < Size.X + 50 && y > -50 && y < Size.Y + 50)
            {
                DrawLine(Gfx.V(x - 7, y - 7), Gfx.V(x + 7, y + 7), color, 3.0f);
                DrawLine(Gfx.V(x - 7, y + 7), Gfx.V(x + 7, y - 7), color, 3.0f);
            }
        }

        private void DrawCraft(Camera cam, Simulation sim)
        {
            Craft craft = sim.Craft;
            (double sx, double sy) = cam.WorldToScreen(craft.X, craft.Y);
            Vector2 s = Size;
            // Far outside the view: an arrowhead at the screen edge instead.
            if (!(sx > -200 && sx < s.X + 200 && sy > -200 && sy < s.Y + 200))
            {
                EdgeArrow(sx, sy, LmArt.Silver, "LM");
                return;
            }
            // Draw scale follows the camera, with a floor so the craft stays visible when zoomed out.
            double rm = M.Hypot(cam.Scale, C.CraftMinIconPx / 8.4);
            LmArt.Draw(this, sx, sy, cam.ScreenAngle(craft.Theta), rm,
                       craft.Thrust / craft.Params.MaxThrust, sim.Status == FlightStatus.Flying ? sim.RotateCmd : 0.0,
                       sim.Status == FlightStatus.Crashed, _frame, _rng);
        }
    }
}
