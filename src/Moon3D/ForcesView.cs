using System;
using Godot;
using LunarLander.Core;
using LunarLander.Core3D;
using LunarLander.Game;
using static LunarLander.Game.Gfx;

namespace LunarLander.Moon3D;

/// <summary>
/// "Forces" panel: thrust / gravity / net acceleration as arrows, seen from the side and from above
/// in the track frame (up, along, left):
///   thrust    = thrust acceleration
///   gravity   = local gravity
///   net       = thrust + gravity
/// Arrows are scaled so that the larger of max thrust ÷ mass and 2 m/s² fills the plot.
/// </summary>
public partial class ForcesView : Control
{
    public const int W = 220, MaxH = 162, MinH = 112;
    public static readonly Color ThrustCol = Rgb(255, 150, 50, 255);
    public static readonly Color GravityCol = Rgb(185, 120, 255, 255);
    public static readonly Color NetCol = Rgb(240, 240, 240, 255);
    private static readonly Color Bg = Rgb(8, 11, 20, 255);
    private static readonly Color Border = Rgb(60, 72, 96, 255);
    private static readonly Color Axis = Rgb(45, 55, 75, 255);
    private static readonly Color DriftCol = Rgb(80, 200, 255, 255);
    private static readonly Color TextCol = Rgb(200, 210, 225, 255);
    private static readonly Color Dim = Rgb(130, 140, 155, 255);
    private const float Gap = 12f;
    private float Plot;

    public Flight3DInfo? Info;

    public override void _Draw()
    {
        var info = Info; var sim = info?.Sim; if (sim is null) return;
        var craft = sim.Craft;
        // Plot is the side of each square panel, kept between 60 and 104 px so both panels and the
        // two text lines fit in the control height.
        float H = Size.Y; Plot = Math.Clamp(H - 50, 60, 104);
        DrawRect(new Rect2(0, 0, W, H), Bg, true); DrawRect(new Rect2(0, 0, W, H), Border, false, 1);
        Text(this, "FORCES", 6, 4, 12, Dim);

        var f = FlightData3D.Forces(sim);
        var (up, along, left) = FlightData3D.TrackFrame(sim);
        // The 2 m/s² floor keeps the scale finite and the arrows readable when max thrust ÷ mass
        // is small or the mass is large.
        double maxAccel = Math.Max(craft.Params.MaxThrust / craft.Mass, 2);
        // Half the plot minus a 6 px margin maps to maxAccel; e.g. Plot 104 and maxAccel 4 give 46
        // / 4 = 11.5 px per m/s².
        float scale = (float)((Plot / 2 - 6) / maxAccel);
        // Screen y grows downward, so the up component is negated to draw upward.
        Vector2 SideView(Vec3d a) => new((float)a.Dot(along) * scale, -(float)a.Dot(up) * scale);          // screen x ← along, screen y ↑ ← up
        // Viewed from above with along pointing up the screen, so left must be negated to land on
        // screen-left.
        Vector2 TopView(Vec3d a) => new(-(float)a.Dot(left) * scale, -(float)a.Dot(along) * scale);       // screen x ← − left, screen y ↓ ← along

        float top = 20;
        Vector2 cS = new(6 + Plot / 2, top + Plot / 2);
        Vector2 cT = new(W - 6 - Plot / 2, top + Plot / 2);
        Frame(cS, "side");
        Frame(cT, "from above");

        // Ground-frame velocity off the vertical plane: shown in the "from above" panel as a dashed
        // leader to the panel edge, pointing where it goes horizontally.
        {
            var ve = sim.RelativeVelocity;
            // Removing the vertical component leaves only horizontal drift.
            var vLat = ve - up * ve.Dot(up);
            // Below 0.05 m/s the direction is noise, and Normalized on a near-zero vector is
            // meaningless.
            if (vLat.Length > 0.05)
            {
                var d2 = new Vector2((float)-vLat.Dot(left), (float)-vLat.Dot(along));   // screen-right ← −left, screen-down ← −along
                // Only the direction is shown; the leader always runs to 4 px inside the panel
                // edge whatever the speed.
                DrawDashedLine(cT, cT + d2.Normalized() * (Plot / 2 - 4), DriftCol, 1.5f);
            }
        }

        // Both panels draw the same three vectors, each through its own projection.
        foreach (var (c, project) in new[] { (cS, (Func<Vec3d, Vector2>)SideView), (cT, (Func<Vec3d, Vector2>)TopView) })
        {
            // Net is drawn last and thinnest so it stays visible on top of the others.
            Arrow(c, project(f.Gravity), GravityCol, 2.5f);
            Arrow(c, project(f.Thrust), ThrustCol, 3f);
            Arrow(c, project(f.Net), NetCol, 2f);
        }
        double netUp = f.Net.Dot(up), netFwd = f.Net.Dot(along), netLeft = f.Net.Dot(left);
        float yt = top + Plot + 3;
        Text(this, $"thrust {f.ThrustN / 1000:0.0} kN  {f.Thrust.Length:0.00} m/s²", 6, yt, 11, ThrustCol);
        Text(this, $"net  up {S(netUp)}  fwd {S(netFwd)}  left {S(netLeft)}", 6, yt + 13, 11, NetCol);
    }

    /// <summary>
    /// Adding 0 turns a rounded -0 into +0, so a tiny negative value does not print as "-0.00".
    /// </summary>
    private static string S(double v) => Fmt.SF(Math.Round(v, 2) + 0, 2);

    private void Frame(Vector2 c, string label)
    {
        var r = new Rect2(c - new Vector2(Plot / 2, Plot / 2), new(Plot, Plot));
        DrawRect(r, Axis, false, 1);
        DrawLine(c - new Vector2(Plot / 2, 0), c + new Vector2(Plot / 2, 0), Axis, 1);
        DrawLine(c - new Vector2(0, Plot / 2), c + new Vector2(0, Plot / 2), Axis, 1);
        Text(this, label, r.Position.X + 3, r.Position.Y + 2, 11, Dim);
    }

    private void Arrow(Vector2 from, Vector2 v, Color col, float width)
    {
        float len = v.Length();
        // Arrows shorter than 1.5 px are skipped; this also avoids dividing by a zero length.
        if (len < 1.5f) return;
        var to = from + v;
        // The shaft stops partway into the head so a wide line does not poke past the tip.
        DrawLine(from, to - v / len * Math.Min(7, len * 0.5f) * 0.6f, col, width);
        // The head is 7 px long, or half the arrow when the arrow is shorter than 14 px.
        var head = to - v / len * Math.Min(7, len * 0.5f);
        var hs = new Vector2(-v.Y, v.X) / len * Math.Min(7, len * 0.5f);
        DrawColoredPolygon(new[] { to, head + hs * 0.55f, head - hs * 0.55f }, col);
    }
}
