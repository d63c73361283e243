/*
 * Draws the lander as a rotated, scaled silhouette onto a Godot CanvasItem. Fixed model-space
 * outlines in metres go through the local Tf helper in Draw, which rotates each point by upAngle
 * minus a quarter turn, scales it by pxPerM and flips y for screen coordinates. Shapes are painted
 * back to front, from flame through legs, stages and antenna to jets and the crash ring, so later
 * ones cover earlier ones.
 */
using System;
using Godot;

namespace LunarLander.Game;

// The lander in 2D.
// Model space: +x right, +y up; world is model rotated by upAngle.
public static class LmArt {
    public static readonly Color Gold = Gfx.Rgb(0xD6, 0xAA, 0x3C);
    public static readonly Color Silver = Gfx.Rgb(0xC8, 0xC8, 0xD0);
    public static readonly Color Dark = Gfx.Rgb(0x28, 0x28, 0x30);
    public static readonly Color FlameOut = Gfx.Rgb(0xFF, 0x96, 0x28);
    public static readonly Color FlameIn = Gfx.Rgb(0xFF, 0xF0, 0xB4);
    // Colour of the blinking ring drawn around a crashed lander.
    public static readonly Color ImpactRed = Gfx.Rgb(0xFF, 0x46, 0x3C);

    /// <summary>
    /// Outlines are model metres around the origin: the descent stage spans x -2.1 to 2.1 and y
    /// -1.5 to 0.3, and the ascent stage sits on its top edge.
    /// </summary>
    private static readonly (double, double)[] DescentStage = {
        (-2.1, -1.2), (-1.7, -1.5), (1.7, -1.5), (2.1, -1.2), (2.1, 0.0), (1.7, 0.3), (-1.7, 0.3), (-2.1, 0.0)
    };
    private static readonly (double, double)[] AscentStage = {
        (-1.9, 0.3), (-1.9, 1.6), (-1.3, 2.6), (-0.4, 3.0), (0.8, 3.0), (1.6, 2.4), (1.9, 1.4), (1.9, 0.3)
    };
    private static readonly (double, double)[] Window = { (-1.3, 1.9), (-0.6, 2.55), (-0.6, 1.9) };
    private static readonly (double, double)[] Hatch = { (-0.5, 3.0), (-0.5, 3.45), (0.5, 3.45), (0.5, 3.0) };
    /// <summary>
    /// The bell ends at y = -2.5, the same height the flame triangles start from.
    /// </summary>
    private static readonly (double, double)[] EngineBell = { (-0.55, -1.5), (0.55, -1.5), (0.9, -2.5), (-0.9, -2.5) };

    private static ((double, double), (double, double))[] BuildLegs() {
        var legs = new System.Collections.Generic.List<((double, double), (double, double))>();
        foreach (int d in new[] { -1, 1 }) {
            // The main strut runs from the stage's upper corner to the footpad at x = ±4.2; d = -1
            // mirrors each point to the left.
            legs.Add(((d * 2.1, 0.0), (d * 4.2, -3.15)));
            legs.Add(((d * 1.7, -1.5), (d * 3.85, -2.6999999999999997)));
        }
        return legs.ToArray();
    }
    // Two legs per side, each a main strut and a brace, mirrored left and right.
    private static readonly ((double, double), (double, double))[] Legs = BuildLegs();
    private static readonly ((double, double), (double, double)) Antenna = ((0.9, 3.0), (1.3, 3.9));

    // Draw the lander silhouette + flame into 'ci' at pixel (sx,sy) rotated so model-up points to
    // upAngle. thrustFrac in [0,1] (0 = no flame, 1 = full). rotateCmd in [-1,1]: the
    // two directional jets draw when its magnitude exceeds 0.35. rng jitters the flame.
    public static void Draw(CanvasItem ci, double sx, double sy, double upAngle, double pxPerM,
                            double thrustFrac, double rotateCmd, bool crashed, int frame, System.Random rng) {
        // Subtracting a quarter turn makes upAngle = π/2 the unrotated pose: phi = 0, ca = 1, sa =
        // 0, so model point (0, 3) lands at (sx, sy - 3·pxPerM), straight up on screen.
        double phi = upAngle - Math.PI / 2;
        double ca = Math.Cos(phi), sa = Math.Sin(phi);
        Vector2 Tf(double t, double b) {
            double rx = t * ca - b * sa, ry = t * sa + b * ca;
            return Gfx.V(sx + rx * pxPerM, sy - ry * pxPerM);
        }
        Vector2[] TfAll((double, double)[] pts) {
            var o = new Vector2[pts.Length];
            for (int i = 0; i < pts.Length; i++) o[i] = Tf(pts[i].Item1, pts[i].Item2);
            return o;
        }

        if (thrustFrac > 0) {
            // flick is uniform in [0.85, 1.15); at thrustFrac 0.5 and flick 1.0 the outer flame is
            // 3.5 m long and the inner core 0.55 of that. Flames under one pixel are skipped, e.g.
            // 3.5 m at 0.2 px/m.
            double flick = 0.85 + 0.3 * rng.NextDouble();
            double len = 7.0 * thrustFrac * flick;
            if (len * pxPerM > 1) {
                ci.DrawColoredPolygon(new[] { Tf(-0.8, -2.5), Tf(0.8, -2.5), Tf(0, -2.5 - len) },
                                      FlameOut, null, null);
                ci.DrawColoredPolygon(new[] { Tf(-0.4, -2.5), Tf(0.4, -2.5), Tf(0, -2.5 - 0.55 * len) },
                                      FlameIn, null, null);
            }
        }

        // Width scales with zoom but stays at least one pixel: pxPerM 20 gives 3 px, and anything
        // under about 11 gives 1.
        int legW = Math.Max(1, (int)(pxPerM * 0.18));
        foreach (var leg in Legs) {
            ci.DrawLine(Tf(leg.Item1.Item1, leg.Item1.Item2), Tf(leg.Item2.Item1, leg.Item2.Item2),
                        crashed ? Dark : Gold, Gfx.Width(legW));
        }
        foreach (int d in new[] { -1, 1 }) {              // footpads
            double px = d * 4.2;
            // Footpads are 1 m wide and one pixel thicker than the struts.
            ci.DrawLine(Tf(px - 0.5, -3.3), Tf(px + 0.5, -3.3), Gold, Gfx.Width(legW + 1));
        }

        ci.DrawColoredPolygon(TfAll(EngineBell), Dark, null, null);
        ci.DrawColoredPolygon(TfAll(DescentStage), crashed ? Gfx.Rgb(0x78, 0x50, 0x28) : Gold, null, null);
        ci.DrawColoredPolygon(TfAll(AscentStage), crashed ? Gfx.Rgb(0x5A, 0x5A, 0x5A) : Silver, null, null);
        ci.DrawColoredPolygon(TfAll(Window), Dark, null, null);
        ci.DrawColoredPolygon(TfAll(Hatch), Gfx.Rgb(0xA0, 0xA0, 0xA8), null, null);

        ci.DrawLine(Tf(Antenna.Item1.Item1, Antenna.Item1.Item2), Tf(Antenna.Item2.Item1, Antenna.Item2.Item2),
                    Silver, Gfx.Width(Math.Max(1, legW / 2)));

        // Jets show only for a firm rotation command and above 3 px/m. A positive command puts the
        // upper jet on the +x side and the lower jet on the -x side, each 0.9 m long and pointing
        // outward; a negative command mirrors both.
        if (Math.Abs(rotateCmd) > 0.35 && pxPerM > 3) {
            int jd = rotateCmd > 0 ? 1 : -1;
            foreach (var j in new[] { ((jd * 2.0, 2.4), (jd * 0.9, 0.0)), ((-jd * 2.0, 0.6), (-jd * 0.9, 0.0)) }) {
                (double x, double y, double dx, double dy) = (j.Item1.Item1, j.Item1.Item2, j.Item2.Item1, j.Item2.Item2);
                ci.DrawLine(Tf(x, y), Tf(x + dx, y + dy), Gfx.Rgb(0xF0, 0xF0, 0xFF), Gfx.Width(legW));
            }
        }

        // Integer division gives a 20-frame blink: frames 0–9 show the ring, 10–19 hide it. The
        // radius is 5 m in pixels, but never under 10 px.
        if (crashed && (frame / 10) % 2 == 0) {
            ci.DrawCircle(Gfx.V(sx, sy), Math.Max(10, (int)(5.0 * pxPerM)), ImpactRed, false, 2.0f, false);
        }
    }
}
