/*
 * Draws the cockpit window overlay. Window corners, given as eye-relative angles, are placed on a
 * glass plane ahead of the eye and projected through the camera. Everything outside the resulting
 * outline is filled with panel colour. Depression ticks, the landing-site diamond, the
 * predicted-impact cross and the LPD text are then drawn over the glass. Nothing is drawn until
 * Camera, Info.Sim and BodyToRender are set.
 */
using Godot;
using System;
using LunarLander.Core;
using LunarLander.Core3D;
using LunarLander.Game;

namespace LunarLander.Moon3D;

/// <summary>Cockpit window overlay: the panel frame around the window
/// outline, depression-angle ticks etched on the glass, the landing-site
/// and predicted-impact markers and the LPD readout.</summary>
public partial class CockpitView : Control
{
    /// <summary>Distance of the glass plane ahead of the commander's eye.</summary>
    public const double GlassDistance = 0.4;
    public const double ForceScale = 1.8;
    private const double Deg = Math.PI / 180.0;

    public Camera3D Camera;
    public Flight3DInfo Info;
    public Func<Vec3d, Vec3d> BodyToRender, WorldToRender;
    // Window outline corners as (horizontal, vertical) angles in degrees
    // seen from the commander's eye.
    private static readonly (double a, double b)[] Corners =
        { (-40, 14), (16, 14), (26, -8), (8, -60), (-40, -60) };
    /// <summary>
    /// Each corner (a, b) becomes an offset of GlassDistance·tan(angle) on the plane 0.4 ahead of
    /// the eye. For example, (-40, 14) gives x ≈ -0.336 and y ≈ 0.100 at z = -0.4.
    /// </summary>
    public static readonly Vec3d[] Window = Array.ConvertAll(Corners,
        c => FlightData3D.CommanderEye + new Vec3d(
            GlassDistance * Math.Tan(c.a * Deg), GlassDistance * Math.Tan(c.b * Deg), -GlassDistance));
    /// <summary>Anchor point 14 ahead of the eye, 8° to the left and
    /// 22° down.</summary>
    public static readonly Vec3d ForceAnchor = FlightData3D.CommanderEye +
        new Vec3d(-14 * Math.Tan(8 * Deg), -14 * Math.Tan(22 * Deg), -14);

    private static readonly Color Frame = Gfx.Rgb(16, 17, 20), FrameEdge = Gfx.Rgb(70, 72, 78),
        Etch = Gfx.Rgb(255, 230, 160, 200), SiteCol = Gfx.Rgb(60, 230, 120), ImpactCol = Gfx.Rgb(255, 150, 60);

    /// <summary>
    /// Returns null for points whose direction from the render origin is behind, or almost
    /// perpendicular to, the camera's forward axis (cosine below 0.001).
    /// </summary>
    private Vector2? Screen(Vec3d render)
    {
        Vector3 p = MoonScene.V(render);
        Vector3 fwd = -Camera.GlobalTransform.Basis.Z;
        if (p.Dot(fwd) < 0.001f * p.Length()) return null;
        return Camera.UnprojectPosition(p);
    }

    public override void _Draw()
    {
        // Frame around the window outline; everything outside it is panel.
        if (Camera == null || Info?.Sim == null || BodyToRender == null) return;
        Sim3D sim = Info.Sim;
        Craft3D cr = sim.Craft;
        Vec3d eye = FlightData3D.CommanderEye;
        var pts = new Vector2[Window.Length];
        for (int i = 0; i < Window.Length; i++)
        {
            var s = Screen(BodyToRender(Window[i]));
            // If any corner cannot be projected, the outline is undefined. The whole control is
            // then covered in panel colour and the overlay stops there.
            if (s == null) { DrawRect(new Rect2(Vector2.Zero, Size), Frame); return; }
            pts[i] = s.Value;
        }
        Vector2 cen = Vector2.Zero; foreach (var p in pts) cen += p; cen /= pts.Length;
        // The centroid is the mean of the projected corners. d is several times the control's
        // size, so the pushed-out edges reach past the screen.
        float d = (Size.X + Size.Y) * 4;
        var band = new[] { Frame, Frame, Frame };
        for (int i = 0; i < pts.Length; i++)
        {
            var a = pts[i]; var b = pts[(i + 1) % pts.Length];
            // Both ends of each edge are pushed away from the centroid by d. The two triangles
            // fill the strip between the edge and its pushed-out copy with panel colour.
            var a2 = a + (a - cen).Normalized() * d;
            var b2 = b + (b - cen).Normalized() * d;
            DrawPrimitive(new[] { a, b, b2 }, band, null);
            DrawPrimitive(new[] { a, b2, a2 }, band, null);
        }
        var poly = new Vector2[pts.Length + 1];
        // The first corner is repeated at the end so the polyline also draws the closing edge.
        System.Array.Copy(pts, poly, pts.Length); poly[^1] = pts[0];
        DrawPolyline(poly, FrameEdge, 3f, true);

        for (int a = 0; a <= 55; a += 5)
        {
            // The tick at depression a lies on the ray a° below straight ahead. dist = 0.4/cos(a)
            // puts it on the glass plane. For a = 30 this gives dist ≈ 0.462 and y ≈ -0.231.
            double ang = a * Deg, dist = GlassDistance / Math.Cos(ang);
            var p = eye + new Vec3d(0, -Math.Sin(ang), -Math.Cos(ang)) * dist;
            var s = Screen(BodyToRender(p));
            if (s == null) continue;
            // Ticks every 10° are twice as long and carry a label.
            float len = a % 10 == 0 ? 14 : 7;
            DrawLine(s.Value + new Vector2(-len, 0), s.Value + new Vector2(len, 0), Etch, 1.5f);
            if (a % 10 == 0) Gfx.Text(this, a.ToString(), s.Value.X + 18, s.Value.Y - 8, 12, Etch);
        }

        // Computed even without a site, because LpdAngles below uses it.
        Vec3d sitePos = sim.SiteInertialAt(sim.Time) * (MoonFrame.Radius + sim.SiteHeight);
        if (sim.HasSite) { var s = Screen(WorldToRender(sitePos)); if (s != null) { Vector2 q = s.Value;
            DrawColoredPolygon(new[] { q + new Vector2(0, -7), q + new Vector2(6, 0), q + new Vector2(0, 7), q + new Vector2(-6, 0) }, SiteCol); } }
        var pr = Info.Pred;
        if (pr != null && pr.Impacts && sim.Status == FlightStatus.Flying)
        {
            Vec3d ips = MoonSpin.ToInertial(pr.ImpactFixed, sim.SpinAngle);
            var s = Screen(WorldToRender(ips));
            if (s != null) { Vector2 q = s.Value;
                DrawLine(q + new Vector2(-6, -6), q + new Vector2(6, 6), ImpactCol, 2); DrawLine(q + new Vector2(-6, 6), q + new Vector2(6, -6), ImpactCol, 2); }
        }
        // LPD readout beside the centre of the glass.
        var la = FlightData3D.LpdAngles(cr, sitePos);
        double lpd = la.Down, lat = la.Right;
        string latStr = Math.Abs(lat) < 0.5 ? "" : "  " + Fmt.F(Math.Abs(lat), 0) + (lat > 0 ? " R" : " L");
        // An angle is shown only if Down lies strictly between -5 and 75 and |Right| is under 60.
        // A lateral value under 0.5 adds no side suffix.
        string lpdS = lpd > -5 && lpd < 75 && Math.Abs(lat) < 60 ? "LPD " + Fmt.F(lpd, 0) + latStr : "LPD --  (site not in view)";
        // The text is anchored at the glass point straight ahead, falling back to the first window
        // corner.
        Vector2 at0 = Screen(BodyToRender(eye + new Vec3d(0, 0, -GlassDistance))) ?? pts[0];
        float xa = at0.X - Gfx.TextWidth(lpdS, 20) - 24;
        // Max is applied after Min, so on a small control the lower bounds of 250 and 120 win.
        Gfx.Text(this, lpdS, Math.Max(Math.Min(xa, Size.X - 260), 250), Math.Max(Math.Min(at0.Y - 12, Size.Y - 80), 120), 20, Etch);
    }
}
