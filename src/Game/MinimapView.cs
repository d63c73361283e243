/*
 * Draws a square radar map of the flight each frame from the shared GameContext: the Moon disc at
 * the centre, the predicted, ghost and node trajectories, the target pin, the impact cross,
 * periapsis and apoapsis labels, the craft arrow and captions. The altitude that the outer ring
 * stands for is stored in Ctx.Minimap.Fit, so it carries over between frames and eases toward what
 * the current trajectories need. Dt should be set to the frame time before each redraw, because
 * the easing depends on it.
 */
using System;
using System.Collections.Generic;
using Godot;
using LunarLander.Core;
namespace LunarLander.Game;
// Radar view centred on the Moon, which sits at world origin. World points and predictions
// are drawn in polar form:
//   radial:   r_draw = disc + band * sqrt(clamp((r - R) / fit, 0, 1.3))
//   angular:  screenAngle = atan2(y, x) - camera rotation
// Ring scale fit eases exponentially: fit += (need - fit) * (1 - exp(-3*Dt)).
public partial class MinimapView : Control
{
    /// <summary>
    /// While this is null, _Draw returns before painting anything.
    /// </summary>
    public GameContext? Ctx;
    /// <summary>
    /// Seconds per frame, used only by the Fit easing; at the default, 1 - exp(-0.05) ≈ 0.049, so
    /// Fit closes about 4.9% of the gap each frame.
    /// </summary>
    public double Dt = 1.0 / 60;

    private static readonly Color Bg = Gfx.Rgb(8, 11, 20, 245), Border = Gfx.Rgb(60, 72, 96),
                                  Moon = Gfx.Rgb(96, 96, 102), MoonEdgeCol = Gfx.Rgb(170, 170, 178),
                                  Orbit = Gfx.Rgb(80, 200, 255), Ghost = Gfx.Rgb(110, 110, 140),
                                  NodeCol = Gfx.Rgb(255, 170, 60), CraftCol = Gfx.Rgb(235, 235, 245),
                                  ThrustCol = Gfx.Rgb(255, 150, 40), Target = Gfx.Rgb(60, 230, 120),
                                  ImpactCol = Gfx.Rgb(255, 70, 60), Label = Gfx.Rgb(200, 210, 225),
                                  Dim = Gfx.Rgb(130, 140, 155);

    public override void _Draw()
    {
        if (Ctx is null) return;
        MinimapState mm = Ctx.Minimap;
        var cam = Ctx.Cam;
        Simulation sim = Ctx.Sim;
        Prediction? pred = Ctx.Pred, node = Ctx.NodePred;
        float size = C.MinimapSize;
        DrawRect(new Rect2(0, 0, size, size), Bg, true);

        double R = sim.Terrain.Radius;
        Craft c = sim.Craft;
        bool flying = sim.Status == FlightStatus.Flying;

        // Altitude the ring must fit: the craft's own plus margin, widened by every prediction.
        double needOuter = Math.Max(C.MinimapMinAltRange, (c.R - R) * 1.15);
        // Trajectories count toward the scale even when they are not drawn, for example the
        // prediction after the flight has ended.
        foreach (Prediction? p in new[] { pred, mm.Ghost, node })
        {
            if (p is null || p.Count == 0) continue;
            double maxR = 0;
            for (int i = 0; i < p.Count; i++) maxR = Math.Max(maxR, M.Hypot(p.Xs[i], p.Ys[i]));
            // A trajectory that stays below the surface gives a negative value here and leaves
            // needOuter unchanged.
            needOuter = Math.Max(needOuter, (maxR - R) * 1.1);
        }
        // Caps the scale at three Moon radii, so an escape path cannot shrink everything else;
        // points beyond the cap sit at the clamped outer edge.
        needOuter = Math.Min(needOuter, 3.0 * R);
        // On the first frame Fit is null, so the scale snaps straight to needOuter and only eases
        // afterwards.
        mm.Fit = mm.Fit is double f ? f + (needOuter - f) * (1 - Math.Exp(-3.0 * Dt)) : needOuter;

        // The band runs from the Moon disc to 8 px inside the square's edge; altitude fit/4 gives
        // sqrt(0.25) = 0.5, so it is drawn halfway across the band.
        double half = size * 0.5, disc = half * C.MinimapDiscFraction,
               band = half - 8 - disc;
        double rot = cam.Rot;
        double fit = mm.Fit.Value;
        // Points below the surface clamp to the disc edge; the square root spreads out low
        // altitudes.
        double Radial(double rr) => disc + band * Math.Sqrt(M.Clamp((rr - R) / fit, 0, 1.3));
        Vector2 Tf(double x, double y)
        {
            double hi = Radial(M.Hypot(x, y)), sa = Math.Atan2(y, x) - rot;
            // The sine is subtracted because screen y grows downward.
            return Gfx.V(half + hi * Math.Cos(sa), half - hi * Math.Sin(sa));
        }
        Vector2[] TfMany(Prediction p)
        {
            var pts = new Vector2[p.Count];
            for (int i = 0; i < p.Count; i++) pts[i] = Tf(p.Xs[i], p.Ys[i]);
            return pts;
        }

        DrawCircle(Gfx.V(half, half), (float)disc, Moon);
        DrawCircle(Gfx.V(half, half), (float)disc, MoonEdgeCol, false, 1);
        // Drawn first so the node and live predictions paint over it.
        if (mm.Ghost is { Count: > 1 })
            DrawPolyline(TfMany(mm.Ghost), Ghost);                        // grey ghost: the trek before the burn
        if (node is { Count: > 1 } && flying) DrawPolyline(TfMany(node), NodeCol); // post-node trek when planning
        if (pred is { Count: > 1 } && flying) DrawPolyline(TfMany(pred), Orbit, 2);

        // Target pin.
        Terrain terrain = sim.Terrain;
        // The target lies on the surface, TargetHeight above the base radius.
        double targetRadius = R + terrain.TargetHeight;
        Vector2 tp = Tf(targetRadius * Math.Cos(terrain.TargetAngle), targetRadius * Math.Sin(terrain.TargetAngle));
        DrawColoredPolygon(new[] { tp + Gfx.V(0, -5), tp + Gfx.V(4, 0), tp + Gfx.V(0, 5), tp + Gfx.V(-4, 0) }, Target, null);

        if (pred?.Impact is not null && flying)
        {
            Vector2 ip = Tf(pred.Impact.X, pred.Impact.Y), s = Gfx.V(4, 4);
            DrawLine(ip - s, ip + s, ImpactCol, 2);
            DrawLine(ip + Gfx.V(-4, 4), ip + Gfx.V(4, -4), ImpactCol, 2);
        }

        // Pe/Ap pins on the trek.
        if (flying)
        {
            OrbitElements e = Physics.Elements(c.X, c.Y, c.Vx, c.Vy, sim.Mu);
            // Orbits that are nearly circular get no pins, since their periapsis direction is
            // ill-defined.
            if (e.E > 0.001)
            {
                double aw = e.ArgPeriapsis;
                var pins = new List<(string Name, double Rad, double W)> { ("Pe", e.Periapsis, aw) };
                // Apoapsis exists only for bound orbits and lies opposite the periapsis.
                if (e.E < 1) pins.Add(("Ap", e.Apoapsis, aw + Math.PI));
                foreach ((string name, double rad, double w) in pins)
                {
                    // Pins below the surface or past the 1.3 × fit range that Radial can show are
                    // skipped.
                    if (rad < R || rad - R > fit * 1.3) continue;
                    Vector2 q = Tf(rad * Math.Cos(w), rad * Math.Sin(w));
                    DrawCircle(q, 3, Label);
                    string txt = $"{name} {Fmt.N((rad - R) / 1000, 1)} km";
                    float wd = Gfx.TextWidth(txt, 11), ht = Gfx.TextHeight(11);
                    // Clamping keeps the label inside the square and below the header row at the
                    // top.
                    Gfx.Text(this, txt, M.Clamp(q.X + 5, 2, size - wd - 2), M.Clamp(q.Y - 6, 14, size - ht - 2), 11, Label);
                }
            }
        }

        // Craft arrow, rotated with the ring.
        Vector2 cp = Tf(c.X, c.Y);
        double hv = cam.ScreenAngle(c.Theta);
        // The arrow is 12 px long and turns orange while thrust is above zero.
        DrawLine(cp, cp + Gfx.V(12 * Math.Cos(hv), -12 * Math.Sin(hv)), c.Thrust > 0 ? ThrustCol : CraftCol, 2);
        DrawCircle(cp, 3, CraftCol);

        Gfx.Text(this, "ORBIT  [M]", 6, 4, 11, Dim);
        string note = "alt. exaggerated";
        Gfx.Text(this, note, size - Gfx.TextWidth(note, 11) - 6, 4, 11, Dim);
        // The legend shows only while a ghost trajectory exists.
        if (mm.Ghost is not null)
        {
            string gl = "grey = before burn";
            Gfx.Text(this, gl, size - Gfx.TextWidth(gl, 11) - 6, size - Gfx.TextHeight(11) - 4, 11, Ghost);
        }
        // The border is drawn last so it frames everything on the map.
        DrawRect(new Rect2(0, 0, size, size), Border, false, 1);
    }
}
