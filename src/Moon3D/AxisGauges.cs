using System;
using Godot;
using LunarLander.Core;
using LunarLander.Core3D;
using LunarLander.Game;

namespace LunarLander.Moon3D;

/// The per-axis gauges: the craft's three body axes through the hull, each with the arrow of
/// that axis' own velocity component, and the push acting along that axis drawn off to its
/// side. A handful of instances moved each frame, nothing instantiated per draw. At zero push
/// no arrow is shown.
public partial class AxisGauges : Node3D
{
    public static readonly Color[] AxisCols = { Gfx.Rgb(255, 90, 90), Gfx.Rgb(110, 230, 110), Gfx.Rgb(100, 160, 255) };
    const float Gap = 4.5f;             // clearance around the craft's centre
    readonly Arrow3D[] _line = new Arrow3D[3], _vel = new Arrow3D[3], _push = new Arrow3D[3];
    readonly Label3D[] _velLabel = new Label3D[3], _pushLabel = new Label3D[3];

    public override void _Ready()
    {
        for (int a = 0; a < 3; a++)
        {
            _line[a] = new Arrow3D(this, new Color(AxisCols[a], 0.45f), false);
            _vel[a] = new Arrow3D(this, new Color(AxisCols[a], 0.95f));
            _push[a] = new Arrow3D(this, new Color(ForcesView.ThrustCol, 0.95f));
            _velLabel[a] = Label(AxisCols[a]);
            _pushLabel[a] = Label(ForcesView.ThrustCol);
        }
    }

    Label3D Label(Color c)
    {
        var l = new Label3D { Billboard = BaseMaterial3D.BillboardModeEnum.Enabled, FixedSize = true, PixelSize = 0.0008f,
            FontSize = 22, OutlineSize = 6, Modulate = c, NoDepthTest = true, RenderPriority = 6, OutlineRenderPriority = 5 };
        AddChild(l);
        return l;
    }

    static string From(string side) => side switch { "down" => "below", "up" => "above", "forward" => "the front", "back" => "behind", _ => "the " + side,
    };

    /// dirs[a] is the world direction of axes[a]'s plus side; origin is where the axes cross.
    public void Show(Vector3 origin, Vector3[] dirs, BodyAxis[] axes, double maxThrust, float reach)
    {
        // The clamp keeps lines visible at small reach and stops them swelling at large reach.
        float thick = Mathf.Clamp(reach * 0.012f, 0.05f, 2f);   // keep the lines thin
        for (int a = 0; a < 3; a++)
        {
            var d = dirs[a];
            var ax = axes[a];
            float arm = Gap + reach;
            // The line starts arm behind origin and spans 2*arm, so it is centred on the crossing
            // point and passes Gap beyond reach on both sides.
            _line[a].Place(origin - d * arm, d * (2 * arm), thick * 0.5f);

            // The axis' own velocity component, compressed so fast speeds stay within reach.
            double v = ax.Velocity;
            double vav = Math.Abs(v);
            string vs = v >= 0 ? ax.Plus : ax.Minus;
            // Saturating curve: 4 m/s gives half of reach, 12 m/s three quarters, and no speed
            // reaches the full reach.
            float vlen = (float)(reach * vav / (vav + 4));
            var vd = v >= 0 ? d : -d;
            // Below this length the arrow is hidden but the label still shows; the 0.05 m/s label
            // cutoff is separate.
            bool hasVel = vlen > 0.15f;
            _vel[a].Visible = hasVel;
            if (hasVel) _vel[a].Place(origin, vd * vlen, thick * 1.6f);
            _velLabel[a].Text = vav < 0.05 ? ax.Plus + "/" + ax.Minus + " 0.0 m/s" : vs + " " + Fmt.N(vav, vav < 100 ? 1 : 0) + " m/s";
            // Max with Gap keeps the label clear of the hull when the arrow is short or hidden.
            _velLabel[a].Position = origin + vd * (Math.Max(vlen, Gap) + reach * 0.08f);

            // The push along the axis, drawn coming in from the side it acts from, lifted off the
            // axis line so the two don't overlap. Its length is sqrt-compressed against maxThrust.
            double force = ax.Push;
            double mag = Math.Abs(force);
            // Pushes of 1 N or less count as none.
            bool any = mag > 1;
            _push[a].Visible = any;
            _pushLabel[a].Visible = any;
            if (any)
            {
                // Sqrt spreads small thrusts out; 25% of maxThrust draws at half reach. Min(1,
                // ...) caps overload, and the 12% floor keeps a faint push visible.
                float len = Math.Max(reach * 0.12f, (float)(reach * Math.Sqrt(Math.Min(1, mag / maxThrust))));
                // A positive push acts from the minus side, so the arrow is laid on the minus side
                // pointing inward toward the craft.
                var push = force >= 0 ? -d : d;
                // The lift direction is taken perpendicular to both the axis and the line from the
                // world origin to the craft; Forward stands in when the craft sits at the world
                // origin.
                var outward = origin.LengthSquared() > 1e-6f ? origin.Normalized() : Vector3.Forward;
                var ortho = d.Cross(outward);
                // If the axis is parallel to that line the cross product vanishes and the arrow is
                // not lifted.
                var lift = ortho.LengthSquared() > 1e-6f ? ortho.Normalized() * (reach * 0.07f + 0.6f) : Vector3.Zero;
                var tip = origin + lift + push * (Gap + len);
                // Tail is at the outer end, so the head lands near the craft, Gap away from the
                // centre.
                _push[a].Place(tip, -push * len, thick * 2);
                string side = force >= 0 ? ax.Minus : ax.Plus;
                _pushLabel[a].Text = "push from " + From(side) + " " + Fmt.F(mag / 1000, mag < 10000 ? 2 : 1) + " kN";
                _pushLabel[a].Position = tip + push * (reach * 0.06f);
            }
        }
    }
}

/// One arrow on the flight display: a cylinder shaft with an optional cone head at its far end.
/// Created once in AxisGauges' _Ready and moved from then on.
public sealed class Arrow3D
{
    readonly MeshInstance3D _shaft, _head;
    bool _visible = true;

    /// The head is optional: the bare axis lines have none.
    public Arrow3D(Node3D parent, Color col, bool head = true)
    {
        var m = new Godot.StandardMaterial3D { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, AlbedoColor = col, Transparency = BaseMaterial3D.TransparencyEnum.Alpha, NoDepthTest = true, RenderPriority = 5 };
        _shaft = new MeshInstance3D { Mesh = new CylinderMesh { TopRadius = 1, BottomRadius = 1, Height = 1, RadialSegments = 8, Rings = 1 }, MaterialOverride = m, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
        parent.AddChild(_shaft);
        if (head)
        {
            _head = new MeshInstance3D { Mesh = new CylinderMesh { TopRadius = 0, BottomRadius = 1, Height = 1, RadialSegments = 12, Rings = 1 }, MaterialOverride = m, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
            parent.AddChild(_head);
        }
    }

    public bool Visible
    {
        get => _visible;
        set { _visible = value; _shaft.Visible = value; if (_head != null) _head.Visible = value; }
    }

    /// Lays the arrow from tail along v with shaft radius r. The unit cylinder's height runs
    /// along its Y axis, so the basis puts v's direction there, scaled to the shaft length.
    /// A near-zero v hides the arrow.
    public void Place(Vector3 tail, Vector3 v, float r)
    {
        float len = v.Length();
        // Zero length would divide by zero when normalising, so the arrow is hidden instead.
        if (len < 1e-4f) { Visible = false; return; }
        Visible = true;
        var dir = v / len;
        // The helper axis is swapped when dir is near vertical so the cross product never
        // degenerates.
        var perp = dir.Cross(Math.Abs(dir.Y) < 0.9f ? Vector3.Up : Vector3.Right).Normalized();
        var side = perp.Cross(dir);
        // The head takes at most 40% of the length, so a short arrow keeps some shaft.
        float head = _head == null ? 0 : Math.Min(len * 0.4f, r * 7);
        float shaftLen = len - head;
        // Basis columns scale the unit cylinder: radius r across, shaftLen along dir.
        _shaft.Basis = new Basis(perp * r, dir * shaftLen, side * r);
        // The cylinder mesh is centred on its origin, hence the half-length offset.
        _shaft.Position = tail + dir * (shaftLen / 2);
        if (_head == null) return;
        _head.Basis = new Basis(perp * (r * 2.6f), dir * head, side * (r * 2.6f));
        _head.Position = tail + dir * (shaftLen + head / 2);
    }
}
