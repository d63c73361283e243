/*
 * Redraws the navball from Info.Sim on every _Draw. World directions are turned into the craft
 * body frame with FlightData3D.ToBody and projected orthographically by P, which drops body Y as
 * depth toward the viewer. Only the face with Y ≥ 0 is drawn. The centre _c and radius _r are set
 * at the start of _Draw and read by every drawing helper, so the helpers give correct positions
 * only after that setup. Markers and lines behind the ball are hidden or broken rather than drawn
 * through it.
 */
using System;
using System.Collections.Generic;
using Godot;
using LunarLander.Core;
using LunarLander.Core3D;
using LunarLander.Game;
using Vec3 = Godot.Vector3;
using Quat = Godot.Quaternion;

namespace LunarLander.Moon3D;

/// <summary>
/// Spherical attitude indicator: sky and ground hemispheres, pitch ladder and cardinals, plus
/// markers for prograde / retrograde / radial / site / manoeuvre node / flyby / autopilot target.
/// </summary>
public partial class NavballView : Control
{
    static readonly Color Sky = Gfx.Rgb(46, 98, 160);
    static readonly Color Ground = Gfx.Rgb(128, 88, 52);
    static readonly Color SkyLine = Gfx.Rgb(120, 170, 220);
    static readonly Color GroundLine = Gfx.Rgb(180, 140, 100);
    static readonly Color Horizon = Gfx.Rgb(240, 240, 240);
    static readonly Color Rim = Gfx.Rgb(60, 72, 96);
    static readonly Color Pro = Gfx.Rgb(220, 240, 90);
    static readonly Color NodeCol = Gfx.Rgb(255, 90, 230);
    static readonly Color ApCol = Gfx.Rgb(255, 210, 70);
    static readonly Color SiteCol = Gfx.Rgb(60, 230, 120);
    static readonly Color Reticle = Gfx.Rgb(255, 150, 40);
    static readonly Color TextCol = HudView.TextCol, Dim = HudView.Dim;
    public const float MaxDiameter = 168;
    public float Diameter = 168;
    public Flight3DInfo? Info;

    Vector2 _c;
    float _r;

    /// <summary>
    /// Body X maps to screen right and body Z to screen down, scaled by the ball radius.
    /// </summary>
    Vector2 P(Vec3d b) => _c + new Vector2((float)b.X, (float)b.Z) * _r;

    public override void _Draw()
    {
        var sim = Info?.Sim;
        // Nothing is drawn until Info and its Sim exist, which is also what makes the later Info!
        // dereference hold.
        if (sim is null) return;
        var craft = sim.Craft;
        var att = craft.Att;
        _r = Diameter / 2;
        // The ball is centred horizontally with a 4-pixel top margin.
        _c = new Vector2(Size.X / 2, _r + 4);

        // u is local up in body axes; the ground cap, pitch ladder and horizon are all drawn
        // around it.
        Vec3d u = FlightData3D.ToBody(att, sim.LocalUp);
        DrawSkyAndGround(u);

        // pitch ladder every 30 deg + horizon
        foreach (double deg in new double[] { -60, -30, 30, 60 })
            DrawSmallCircle(u, deg * MoonFrame.Deg, deg > 0 ? SkyLine : GroundLine, 1f);
        // The horizon is the zero-elevation small circle, drawn twice as wide as the 30° ladder
        // lines.
        DrawSmallCircle(u, 0, Horizon, 2f);

        // heading cardinals at true horizon: N along +Lat-direction of the local frame
        var (east, north) = MoonFrame.Tangents(sim.LocalUp);
        foreach (var (label, h) in new[] { ("N", north), ("E", east), ("S", -north), ("W", -east) })
        {
            Vec3d b = FlightData3D.ToBody(att, h);
            // Labels with body Y below 0.15 sit near or behind the rim and are skipped.
            if (b.Y < 0.15) continue; // only well on the visible face
            var p = P(b);
            Gfx.TextCentered(this, label, p.X, p.Y - 8, 12, Horizon);
        }

        // rim
        DrawArc(_c, _r, 0, Mathf.Tau, 64, Rim, 2f);

        // prograde/retrograde
        Vec3d v = sim.RelativeVelocity;
        // Prograde and retrograde are skipped when relative speed is 0.3 or less.
        if (v.Length > 0.3)
        {
            Vec3d prograde = FlightData3D.ToBody(att, v);
            // When prograde is on the hidden face its opposite is on the visible face, so the
            // retrograde symbol is drawn there instead.
            if (prograde.Y >= 0) DrawPrograde(P(prograde), Pro);
            else DrawRetrograde(P(-prograde), Pro);
        }
        // Radial-out and radial-in dots along local up and down.
        Marker(att, sim.LocalUp, p => DrawCircle(P(p), 3.5f, SkyLine));
        Marker(att, -sim.LocalUp, p => DrawCircle(P(p), 3.5f, GroundLine));

        // surface site
        Vec3d site = sim.SiteInertialAt(sim.Time) * (MoonFrame.Radius + sim.SiteHeight) - craft.Pos;
        // The site vector is always computed but only drawn when HasSite is set.
        if (sim.HasSite) Marker(att, site, p => Diamond(P(p), 6, SiteCol));

        // node
        var node = sim.Node;
        if (node is not null && sim.Status == FlightStatus.Flying)
        {
            // The burn direction comes from the state predicted at the node's time, and it is
            // shown only while flying and when Δv exceeds 0.01.
            var (pr, vl) = Maneuver3D.StateAt(sim, node.Time);
            Vec3d dv = Maneuver3D.DvVector(node, pr, vl);
            if (dv.Length > 0.01) Marker(att, dv, p => Cross(P(p), 7, NodeCol));
        }

        // flyby window
        var flyby = Info!.Flyby;
        if (flyby is not null)
        {
            // The flyby direction is rotated from Moon-fixed to inertial by the spin angle, scaled
            // to the pass radius and made relative to the craft.
            Vec3d dir = MoonSpin.ToInertial(flyby.Dir, sim.SpinAngle) * flyby.PassRadius - craft.Pos;
            Marker(att, dir, p => Diamond(P(p), 6, Gfx.Rgb(110, 230, 255)));
        }

        // The target ring needs both an active autopilot and a non-null ApTarget.
        if (Info.Autopilot?.Active ?? false)
        {
            var apt = sim.ApTarget;
            if (apt is not null)
                Marker(att, apt.Value,
                    p => DrawArc(P(p), 7, 0, Mathf.Tau, 16, ApCol, 2));
        }

        // nose reticle at centre + vector readout
        DrawLine(_c + new Vector2(-16, 0), _c + new Vector2(-6, 0), Reticle, 3);
        DrawLine(_c + new Vector2(6, 0), _c + new Vector2(16, 0), Reticle, 3);
        DrawLine(_c + new Vector2(-6, 0), _c + new Vector2(0, 6), Reticle, 3);
        DrawLine(_c + new Vector2(6, 0), _c + new Vector2(0, 6), Reticle, 3);
        var (pitch, heading) = FlightData3D.ThrustPitchHeading(sim);
        float below = _c.Y + _r + 6;
        Gfx.TextCentered(this, "ENGINE  " + Fmt.SF(pitch, 0) + " deg  hdg " + Fmt.F(heading, 0), _c.X, below, 12, TextCol);
        Gfx.TextCentered(this, "prograde  site  burn  autopilot", _c.X, below + 16, 11, Dim);
    }

    void Marker(Quatd att, Vec3d dir, Action<Vec3d> draw)
    {
        // Near-zero vectors have no direction and are skipped; the callback receives the
        // body-frame vector, not a screen point.
        if (dir.LengthSquared < 1e-12) return;
        Vec3d b = FlightData3D.ToBody(att, dir);
        if (b.Y >= 0) draw(b);
    }

    void DrawSkyAndGround(Vec3d u)
    {
        // The whole disc is painted sky first, then the ground cap is laid over it.
        DrawCircle(_c, _r, Sky);
        // ground: 40 triangles on the below-terminator cap
        Vec3d fwd = Vec3d.UnitY;
        // The horizon great circle meets the disc rim at ±right; a near-zero cross product means u
        // points along the viewing axis.
        Vec3d right = u.Cross(fwd);
        if (right.Length < 1e-4)
        {
            // looking straight up or down: the visible face is all sky or all ground
            if (u.Y < 0) DrawCircle(_c, _r, Ground);
            return;
        }
        right = right.Normalized();
        var up2 = u.Cross(right);
        // up2 is flipped onto the visible face so the horizon arc runs across the front of the
        // ball.
        if (up2.Y < 0) up2 = -up2;

        Vector2 Hz(int i)
        {
            double a = Math.PI * (40 - i) / 40.0;
            return P(right * Math.Cos(a) + up2 * Math.Sin(a));
        }
        // rim is -u projected onto the body Y = 0 plane: the point on the disc edge deepest into
        // the ground.
        Vec3d rim = -(u - fwd * u.Y);
        rim = rim.Normalized();
        Vector2 Rm(int i)
        {
            double a = Math.PI * i / 40.0;
            return P(-right * Math.Cos(a) + rim * Math.Sin(a));
        }
        var clr = new[] { Ground, Ground, Ground };
        for (int i = 0; i < 40; i++)
        {
            // Each step joins the horizon arc and the rim arc, both running from -right to +right,
            // with two triangles.
            DrawPrimitive(new[] { Hz(i), Hz(i + 1), Rm(i) }, clr, null);
            DrawPrimitive(new[] { Hz(i + 1), Rm(i + 1), Rm(i) }, clr, null);
        }
    }

    /// <summary>Small circle at elevation <paramref name="el"/> above the plane perpendicular to u.</summary>
    void DrawSmallCircle(Vec3d u, double el, Color col, float width)
    {
        // e1 and e2 span the plane perpendicular to u; +X stands in when u is almost along body Y.
        Vec3d e1 = Math.Abs(u.Y) < 0.999 ? u.Cross(Vec3d.UnitY).Normalized() : Vec3d.UnitX;
        Vec3d e2 = u.Cross(e1);
        var pts = new List<Vector2>();
        const int seg = 72;
        for (int i = 0; i <= seg; i++)
        {
            double w = Math.Tau * i / seg;
            // Each point sits sin(el) along u plus cos(el) around the ring; at el = 30° that is
            // 0.5·u plus 0.866 of the ring direction.
            Vec3d b = u * Math.Sin(el) + (e1 * Math.Cos(w) + e2 * Math.Sin(w)) * Math.Cos(el);
            // A point behind the ball ends the current run, so the line breaks instead of cutting
            // across the disc.
            if (b.Y >= 0) pts.Add(P(b));
            else
            {
                if (pts.Count > 1) DrawPolyline(pts.ToArray(), col, width, true);
                pts.Clear();
            }
        }
        // The last visible run is drawn after the loop.
        if (pts.Count > 1) DrawPolyline(pts.ToArray(), col, width, true);
    }

    void DrawPrograde(Vector2 p, Color col)
    {
        DrawArc(p, 7, 0, Mathf.Tau, 16, col, 2);
        DrawLine(p + new Vector2(7, 0), p + new Vector2(13, 0), col, 2);
        DrawLine(p + new Vector2(-7, 0), p + new Vector2(-13, 0), col, 2);
        DrawLine(p + new Vector2(0, -7), p + new Vector2(0, -13), col, 2);
        DrawCircle(p, 1.5f, col);
    }

    void DrawRetrograde(Vector2 p, Color col)
    {
        // The retrograde symbol is a circle crossed by an X.
        DrawArc(p, 7, 0, Mathf.Tau, 16, col, 2);
        DrawLine(p + new Vector2(-5, -5), p + new Vector2(5, 5), col, 2);
        DrawLine(p + new Vector2(-5, 5), p + new Vector2(5, -5), col, 2);
    }

    void Diamond(Vector2 p, float s, Color col) =>
        DrawColoredPolygon(new[] { p + new Vector2(0, -s), p + new Vector2(s, 0), p + new Vector2(0, s), p + new Vector2(-s, 0) }, col);

    void Cross(Vector2 p, float s, Color col)
    {
        DrawLine(p + new Vector2(-s, 0), p + new Vector2(s, 0), col, 3);
        DrawLine(p + new Vector2(0, -s), p + new Vector2(0, s), col, 3);
        DrawArc(p, s * 0.8f, 0, Mathf.Tau, 16, col, 1.5f);
    }
}
