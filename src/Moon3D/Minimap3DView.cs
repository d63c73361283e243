/*
 * Draws a 240-pixel square orbit map each frame. It shows a moon disc, the forecast and earlier
 * paths, any transfer plan's legs and burns, the landing site, the apsides, the craft's heading
 * and a legend. The view is the craft's current orbit plane seen face-on, with altitude compressed
 * by a square root so that low orbits spread out. _Draw rebuilds the cached transfer arcs only
 * when the plan object changes, and eases the zoom toward a new fit using Dt. Nothing is drawn
 * until Info holds a simulation.
 */
using Godot;
using System;
using System.Collections.Generic;
using LunarLander.Core;
using LunarLander.Core3D;
using LunarLander.Game;

namespace LunarLander.Moon3D;

/// <summary>The ORBIT tile minimap: a real tilted orbit ellipse around a moon-sized disc with
/// close-in orbits magnified (sqrt radial mapping). Green = the orbit the plan ends on, orange =
/// the transfer legs and the path after the burn, grey = the path before the burn, blue = the current orbit.
/// Drawn on the Control layer so map fonts are real fonts.</summary>
public partial class Minimap3DView : Control
{
    /// <summary>
    /// Source of every drawn element; when it or its Sim is null, _Draw returns before painting
    /// anything.
    /// </summary>
    public Flight3DInfo? Info;
    /// <summary>
    /// Frame time in seconds, used only to smooth the zoom: at 1/60 the fit moves about 4.9% of the
    /// way to its target each frame (1 − e^−0.05).
    /// </summary>
    public double Dt = 1.0 / 60;

    static readonly Color Bg = Gfx.Rgb(8, 11, 20, 245), Border = Gfx.Rgb(60, 72, 96), MoonCol = Gfx.Rgb(96, 96, 102), MoonEdgeCol = Gfx.Rgb(170, 170, 178);
    static readonly Color OrbitCol = Gfx.Rgb(80, 200, 255), Ghost = Gfx.Rgb(110, 110, 140), CraftCol = Gfx.Rgb(235, 235, 245), ThrustCol = Gfx.Rgb(255, 150, 40);
    static readonly Color Target = Gfx.Rgb(60, 230, 120), ImpactCol = Gfx.Rgb(255, 70, 60), Label = Gfx.Rgb(200, 210, 225), Dim = Gfx.Rgb(130, 140, 155);
    static readonly Color PlanCol = Gfx.Rgb(255, 158, 74), NewOrbitCol = Gfx.Rgb(110, 230, 140);
    /// <summary>
    /// Smoothed altitude span in metres covered by the radial band; null until the first frame,
    /// which takes the raw fit directly.
    /// </summary>
    double? _fit;
    /// <summary>
    /// Sampled moon-centred arcs, flagged true for the final leg, plus the plan they came from,
    /// compared by reference to decide when to rebuild.
    /// </summary>
    readonly List<(Vec3d[] pts, bool toIntercept)> _arcs = new(); TransferPlan? _arcsFor;

    /// <summary>
    /// Samples each step's post-burn orbit into 96 points. A plan with a Problem yields no arcs but
    /// is still remembered, so it is not resampled every frame.
    /// </summary>
    void BuildArcs(TransferPlan? plan, double mu)
    {
        _arcsFor = plan; _arcs.Clear();
        if (plan is null || plan.Problem is not null) return;
        for (int k = 0; k < plan.Steps.Count; k++)
        {
            var s = plan.Steps[k]; bool last = k == plan.Steps.Count - 1;
            // An open orbit has no finite period, so 7200 s stands in as the cap.
            double p = Orbit3D.Elements(s.R, s.VAfter, mu).Period; double per = double.IsFinite(p) ? p : 7200;
            // A middle leg runs until the next node, at most one revolution; the final leg stops
            // at 0.995 of a period so its closed ellipse does not overlap. A non-positive span
            // skips the leg, so arcs can number fewer than steps.
            double span = last ? 0.995 * per : Math.Min(plan.Steps[k + 1].Node.Time - s.Node.Time, per); if (span <= 0) continue;
            // Dividing by 95 puts sample 0 at the burn point and sample 95 exactly at span.
            var pts = new Vec3d[96]; for (int i = 0; i < 96; i++) pts[i] = Orbit3D.Kepler(s.R, s.VAfter, span * i / 95.0, mu).r;
            _arcs.Add((pts, last));
        }
    }

    public override void _Draw()
    {
        if (Info?.Sim is not { } sim) return; var c = sim.Craft; float d = 240f;
        DrawRect(new Rect2(0, 0, d, d), Bg);
        bool onOrbit = sim.Status == FlightStatus.Flying;
        var plan = onOrbit && Info.Transfer is not null && Info.TransferPlan is { Steps.Count: > 0 } tp ? tp : null;
        if (! ReferenceEquals(plan, _arcsFor)) BuildArcs(plan, sim.Mu);
        var node = onOrbit ? sim.Node : null;
        var postNodePred = node is not null ? Info.NodePred : null;
        // The pending node counts as the plan's first burn when it is within 5 s of step one or a
        // burn is under way (ToGo set); then the separate post-node path is suppressed.
        bool nodeIsPlan = node is not null && plan is not null
            && (Math.Abs(plan.Steps[0].Node.Time - node.Time) < 5 || Info.Node?.ToGo is not null);
        double R = MoonFrame.Radius;
        // Fit starts at 20 km or 115% of the craft's altitude, grows to cover 110% of the highest
        // point of any drawn path or arc, and is capped at three moon radii.
        double fit = Math.Max(20000, (c.R - R) * 1.15);
        foreach (var o in new[] { Info.Pred, Info.Ghost, postNodePred })
            if (o is not null) { double mx = 0; foreach (var v in o.Points) mx = Math.Max(mx, v.Length); fit = Math.Max(fit, (mx - R) * 1.10); }
        foreach (var (pts, _) in _arcs) foreach (var v in pts) fit = Math.Max(fit, (v.Length - R) * 1.10);
        fit = Math.Min(fit, 3 * R);
        _fit = _fit is { } f ? f + (fit - f) * (1 - Math.Exp(-3 * Dt)) : fit;
        // With d = 240: half 120, disc radius 66, leaving a 46-pixel altitude band that ends 8
        // pixels inside the frame.
        double half = d / 2, discR = half * 0.55, band = half - 8 - discR, FIT = _fit.Value;
        // radial magnification: altitude maps to a sqrt distance outward from the disc edge
        double MapRadius(double rr) => discR + band * Math.Sqrt(M.Clamp((rr - R) / FIT, 0, 1.3));
        // The view plane is the orbit plane, normal r×v. When velocity is near zero or radial that
        // product vanishes, so the track frame's East axis stands in.
        var upAxis = c.Pos.Normalized(); var normal = c.Pos.Cross(c.Vel); if (normal.LengthSquared < 1e-6) normal = c.Pos.Cross(FlightData3D.TrackFrame(sim).East); normal = normal.Normalized();
        // The craft always plots straight above the disc centre; screen y is negated in ToMap
        // because Godot's y grows downward.
        var rightAxis = normal.Cross(upAxis);
        Vector2 ToMap(Vec3d p) { double rr = MapRadius(p.Length), ang = Math.Atan2(p.Dot(upAxis), p.Dot(rightAxis)); return Gfx.V(half + rr * Math.Cos(ang), half - rr * Math.Sin(ang)); }
        Vector2[] Path(Prediction3D p) // sample the forecast from now on, at most one revolution; the ghost keeps its past points
        {
            var pts = new List<Vector2>(p.Points.Count);
            // The one-revolution cutoff is counted from the first sample's time, not from now.
            double last = double.IsFinite(p.Elements.Period) ? p.Times[0] + 0.995 * p.Elements.Period : double.MaxValue;
            for (int i = 0; i < p.Points.Count; i++) { if (p.Times[i] < sim.Time && !ReferenceEquals(p, Info.Ghost)) continue; if (p.Times[i] > last) break; pts.Add(ToMap(p.Points[i])); }
            return pts.ToArray();
        }
        DrawCircle(Gfx.V(half, half), (float)discR, MoonCol); DrawCircle(Gfx.V(half, half), (float)discR, MoonEdgeCol, false, 1);
        if (Info.Ghost is not null) { var pts = Path(Info.Ghost); if (pts.Length > 1) DrawPolyline(pts, Ghost); }
        if (Info.Pred is { } pred && onOrbit) { var pts = Path(pred); if (pts.Length > 1) DrawPolyline(pts, OrbitCol, 2); }
        foreach (var (pts, intercept) in _arcs)
        {
            var sp = new Vector2[pts.Length]; for (int i = 0; i < pts.Length; i++) sp[i] = ToMap(pts[i]);
            // The final leg is drawn thinner in green, the other legs in orange.
            DrawPolyline(sp, intercept ? NewOrbitCol : PlanCol, intercept ? 1.5f : 2, true);
        }
        // burn markers, numbered by step
        if (plan is not null) for (int k = 0; k < plan.Steps.Count; k++)
        {
            var p2 = ToMap(plan.Steps[k].R);
            // Step one gets the filled dot, and BurnMark shows no number for it, so visible
            // numbers start at 2.
            BurnMark(p2, $"{k + 1}", k == 0);
        }
        if (postNodePred is not null && ! nodeIsPlan && postNodePred.Points.Count > 1)
        {
            var pts = new List<Vector2>(postNodePred.Points.Count);
            double last = double.IsFinite(postNodePred.Elements.Period) ? postNodePred.Times[0] + 0.995 * postNodePred.Elements.Period : double.MaxValue;
            for (int i = 0; i < postNodePred.Points.Count && postNodePred.Times[i] <= last; i++) pts.Add(ToMap(postNodePred.Points[i]));
            if (pts.Count > 1) DrawPolyline(pts.ToArray(), PlanCol, 2, true);
            // The burn marker sits on the first sample of the post-node forecast.
            BurnMark(ToMap(postNodePred.Points[0]), "", true);
        }
        if (node is not null && (postNodePred is not null || plan is not null))
        {
            var p2 = nodeIsPlan ? ToMap(plan!.Steps[0].R) : ToMap(postNodePred!.Points[0]);
            // During a burn the remaining delta-v is shown; otherwise the node's size and
            // direction, trimmed in case the direction is empty.
            string txt = Info.Node is { ToGo: { } tg } ? $"{Fmt.N(tg, 1)} m/s to go"
                : $"{Fmt.N(node.Dv, 1)} m/s {Maneuver3D.Direction(node, true)}".TrimEnd();
            var tw = Gfx.TextWidth(txt, 11); var th = Gfx.TextHeight(11);
            // The box sits left of and below the marker, clamped to stay inside the map.
            BoxText(txt, (float)M.Clamp(p2.X - tw - 9, 4, d - tw - 4), (float)M.Clamp(p2.Y + 5, 16, d - th - 2), PlanCol);
        }
        // landing site (target marker)
        var pass0 = Info.Pass; double tt = (pass0 is { } ps && onOrbit) ? ps.Time : sim.Time;
        var site = sim.SiteInertialAt(tt) * (R + sim.SiteHeight); var sp2 = ToMap(site);
        if (sim.HasSite) DrawColoredPolygon(new[] { sp2 + new Vector2(0, -5), sp2 + new Vector2(4, 0), sp2 + new Vector2(0, 5), sp2 + new Vector2(-4, 0) }, Target);
        // The impact cross marks the forecast's final point.
        if (Info.Pred is { Impacts: true } && onOrbit) { var ip = ToMap(Info.Pred.Points[^1]); DrawLine(ip + new Vector2(-4, -4), ip + new Vector2(4, 4), ImpactCol, 2); DrawLine(ip + new Vector2(-4, 4), ip + new Vector2(4, -4), ImpactCol, 2); }
        // peri/apo of the current orbit
        if (onOrbit && Info.Pred is { } pp) { var e = pp.Elements; if (e.E > 1e-3) { var pv = e.EVec / e.E; var apsides = new List<(string, double, Vec3d)> { ("Pe", e.Periapsis, pv) }; if (e.E < 1) apsides.Add(("Ap", e.Apoapsis, -pv)); foreach (var (nm, rr, dir) in apsides)
            { if (rr < R || rr - R > FIT * 1.3) continue; var sap = ToMap(dir * rr); DrawCircle(sap, 3, Label); string lb = $"{nm} {Fmt.N((rr - R) / 1000, 1)} km"; var w = Gfx.TextWidth(lb, 11); var lh2 = Gfx.TextHeight(11); Gfx.Text(this, lb, M.Clamp(sap.X + 5, 2, d - w - 2), M.Clamp(sap.Y - 6, 14, d - lh2 - 2), 11, Label); } } }
        // craft marker + heading/thrust
        var cp = ToMap(c.Pos); var h = c.Up; double hx = h.Dot(rightAxis), hy = h.Dot(upAxis);
        if (hx * hx + hy * hy > 1e-6) { double an = Math.Atan2(hy, hx); DrawLine(cp, cp + Gfx.V(12 * Math.Cos(an), -12 * Math.Sin(an)), c.Thrust > 0 ? ThrustCol : CraftCol, 2); }
        DrawCircle(cp, 3, CraftCol);
        // labels
        Gfx.Text(this, "ORBIT  [M]", 6, 4, 11, Dim);
        string sc = "alt. exaggerated"; Gfx.Text(this, sc, d - Gfx.TextWidth(sc, 11) - 6, 4, 11, Dim);
        float lineH = Gfx.TextHeight(11);
        // Crossrange text appears only when the pass Angle is under 0.2, and reads as in plane
        // below 0.5.
        if (onOrbit && pass0 is { } pass && pass.Angle < 0.2)
        {
            string plane = Math.Abs(pass.Crossrange) < 0.5 ? "target in plane" : $"target {Fmt.Dist(Math.Abs(pass.Crossrange))} {(pass.Crossrange > 0 ? "left" : "right")} of plane"; Gfx.Text(this, plane, 6, d - lineH - 4, 11, Target);
        }
        var legend = new List<(string txt, Color col)>();
        if (_arcs.Count > 0) legend.Add(("green: new orbit", NewOrbitCol));
        if (_arcs.Count > 0 || postNodePred is not null) legend.Add(("orange: after burn", PlanCol));
        if (Info.Ghost is not null) legend.Add(("grey: before burn", Ghost));
        // Entries stack upward from the bottom-right, leaving the lowest text row free for the
        // plane message.
        for (int i = 0; i < legend.Count; i++) { var (at, ac) = legend[i]; BoxText(at, d - Gfx.TextWidth(at, 11) - 6, d - (legend.Count - i + 1) * (lineH + 2) - 4, ac); }
        DrawRect(new Rect2(0, 0, d, d), Border, false, 1);
    }

    void BoxText(string txt, float x, float y, Color col)
    {
        var w = Gfx.TextWidth(txt, 11); var h = Gfx.TextHeight(11);
        // The translucent backing keeps labels readable over paths.
        DrawRect(new Rect2(x - 3, y - 1, w + 6, h + 2), new Color(Bg, 0.85f));
        Gfx.Text(this, txt, x, y, 11, col);
    }

    void BurnMark(Vector2 p, string label, bool next)
    {
        // The background-filled disc hides paths beneath the marker before the orange ring is
        // drawn.
        DrawCircle(p, 5.5f, Bg); DrawArc(p, 5, 0, Mathf.Tau, 16, PlanCol, 1.5f, true);
        if (next) DrawCircle(p, 2.5f, PlanCol);
        if (label.Length > 0 && ! next) Gfx.Text(this, label, p.X - Gfx.TextWidth(label, 11) / 2, p.Y - Gfx.TextHeight(11) / 2 - 1, 11, PlanCol);
    }
}
