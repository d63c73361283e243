using System.Collections.Generic;
using Godot;

namespace LunarLander.Moon3D;

/// <summary>So the lander is a spacecraft and not a box: a gold-foil octagonal descent stage with an engine
/// bell, an aluminium cabin with two windows, an antenna, four RCS blocks, four braced legs on pads, and an
/// engine flame that scales with the throttle.</summary>
public partial class LmModel : Node3D
{
    // Cabin meshes whose shadow casting follows the cockpit view.
    private readonly List<MeshInstance3D> _cabin = [];
    private MeshInstance3D _flame;
    private StandardMaterial3D _flameMat;

    private static StandardMaterial3D Mat(Color c, float metallic, float rough)
        => new() { AlbedoColor = c, Metallic = metallic, Roughness = rough };

    private MeshInstance3D Add(Mesh mesh, Material mat, Vector3 pos)
    {
        var m = new MeshInstance3D { Mesh = mesh, MaterialOverride = mat, Position = pos };
        AddChild(m);
        return m;
    }

    /// <summary>Angled cylinder spanning two points with given radius.</summary>
    private void Strut(Vector3 a, Vector3 b, float r, Material mat)
    {
        var delta = b - a;
        Vector3 axis = delta.Normalized();
        // The helper vector must not be parallel to the axis or the cross product vanishes; fall
        // back to Right for near-vertical struts.
        var arbitrary = Mathf.Abs(axis.Y) < 0.9f ? Vector3.Up : Vector3.Right;
        var u = axis.Cross(arbitrary).Normalized();
        var v = u.Cross(axis);
        // The cylinder mesh runs along local Y, so the strut axis becomes the basis Y column. A
        // zero-length strut gives a degenerate basis.
        var basis = new Basis(u, axis, v);
        // Basis is set after Add, overwriting only rotation; Position stays at the midpoint.
        Add(new CylinderMesh { TopRadius = r, BottomRadius = r, Height = delta.Length(), RadialSegments = 8, Rings = 1 }, mat, (a + b) * 0.5f).Basis = basis;
    }

    public override void _Ready()
    {
        var gold = Mat(new Color(0.8f, 0.62f, 0.26f), 0.85f, 0.38f);
        var glass = Mat(new Color(0.08f, 0.08f, 0.09f), 0.3f, 0.6f);
        var alum = Mat(new Color(0.7f, 0.7f, 0.68f), 0.25f, 0.55f);
        var dark = Mat(new Color(0.3f, 0.3f, 0.3f), 0.4f, 0.5f);
        var rod = Mat(new Color(0.82f, 0.82f, 0.85f), 0.9f, 0.3f);
        const float LegSpread = 4.2f, FootDrop = 3.3f;

        // --- descent stage ---
        Add(new CylinderMesh { TopRadius = 2.15f, BottomRadius = 2.15f, Height = 1.7f, RadialSegments = 8, Rings = 1 }, gold, new Vector3(0, -0.35f, 0)).RotateY(Mathf.Tau / 16);
        const float EngineLen = 1.4f;
        // Centred half its length below -1.2, so the bell hangs from the stage bottom.
        Add(new CylinderMesh { TopRadius = 0.35f, BottomRadius = 0.8f, Height = EngineLen, RadialSegments = 20 }, dark, new Vector3(0, -1.2f - 0.5f * EngineLen, 0));
        Add(new BoxMesh { Size = new Vector3(3.0f, 2.2f, 2.6f) }, alum, new Vector3(0, 1.6f, 0.15f));
        _cabin.Add(Add(new BoxMesh { Size = new Vector3(2.2f, 1.6f, 0.7f) }, alum, new Vector3(0, 1.75f, -1.35f)));
        // two front windows and a square dark panel below them
        _cabin.Add(Add(new BoxMesh { Size = new Vector3(0.55f, 0.42f, 0.06f) }, glass, new Vector3(-0.55f, 2.15f, -1.72f)));
        _cabin.Add(Add(new BoxMesh { Size = new Vector3(0.55f, 0.42f, 0.06f) }, glass, new Vector3(0.55f, 2.15f, -1.72f)));
        _cabin.Add(Add(new BoxMesh { Size = new Vector3(0.8f, 0.8f, 0.06f) }, dark, new Vector3(0, 1.35f, -1.72f))); // square and flat

        // dark cylinder on top of the cabin
        Add(new CylinderMesh { TopRadius = 0.5f, BottomRadius = 0.55f, Height = 0.8f, RadialSegments = 16 }, dark, new Vector3(0, 3.1f, 0.2f));
        // antenna
        Strut(new Vector3(0.9f, 2.7f, 0.6f), new Vector3(1.0f, 3.6f, 0.7f), 0.04f, rod);
        Add(new SphereMesh { Radius = 0.35f, Height = 0.25f }, rod, new Vector3(1.0f, 3.65f, 0.7f));
        // four small RCS blocks on the cabin corners
        foreach (var qx in new[] { -1f, 1f })
            foreach (var qz in new[] { -1f, 1f })
                Add(new BoxMesh { Size = new Vector3(0.3f, 0.3f, 0.3f) }, dark, new Vector3(qx * 1.7f, 2.3f, qz * 1.45f));

        // legs: a main strut to just inside each pad, two side braces, and the pad
        foreach (var leg in new[] { Vector3.Forward, -Vector3.Forward, Vector3.Right, Vector3.Left })
        {
            // Perpendicular to the leg direction in the ground plane, so the two braces straddle
            // the main strut.
            var across = new Vector3(leg.Z, 0, -leg.X);
            // The strut ends 0.1 short of the pad centre and 0.2 above the pad bottom, so it meets
            // the top of the pad.
            var ball = leg * (LegSpread - 0.1f) + new Vector3(0, -FootDrop + 0.2f, 0);
            Strut(leg * 2.0f + new Vector3(0, 0.35f, 0), ball, 0.09f, rod);                       // main strut
            var cone = leg * 3.1f + new Vector3(0, -1.5f, 0);
            Strut(leg * 1.9f + across * 0.9f + new Vector3(0, -1.1f, 0), cone, 0.05f, rod);      // side braces
            Strut(leg * 1.9f - across * 0.9f + new Vector3(0, -1.1f, 0), cone, 0.05f, rod);
            Add(new CylinderMesh { TopRadius = 0.42f, BottomRadius = 0.47f, Height = 0.18f, RadialSegments = 16 }, gold, leg * LegSpread + new Vector3(0, -FootDrop + 0.09f, 0)); // pad
        }

        // engine flame (cone, hidden while coasting)
        _flameMat = new StandardMaterial3D { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, Transparency = BaseMaterial3D.TransparencyEnum.Alpha, BlendMode = BaseMaterial3D.BlendModeEnum.Add, AlbedoColor = new Color(1f, 0.72f, 0.42f, 0.5f), CullMode = BaseMaterial3D.CullModeEnum.Disabled };
        // The unit-height cone is stretched by Scale.Y in SetThrust. It is wide at the top and
        // narrow at the bottom, so the flame flares out of the bell.
        _flame = Add(new CylinderMesh { TopRadius = 0.72f, BottomRadius = 0.08f, Height = 1f, RadialSegments = 20, Rings = 1 }, _flameMat, Vector3.Zero);
        // A transparent glow has no solid body, so it must not darken the ground.
        _flame.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        _flame.Visible = false;
    }

    /// <summary>In cockpit view the cabin meshes only cast shadows, so they don't block the view;
    /// otherwise they render and cast shadows normally.</summary>
    public void SetCockpit(bool on)
    {
        foreach (var m in _cabin) m.CastShadow = on ? GeometryInstance3D.ShadowCastingSetting.ShadowsOnly : GeometryInstance3D.ShadowCastingSetting.On;
    }

    /// <summary>frac is throttle 0..1; the flame flickers a little even at steady output.</summary>
    public void SetThrust(double frac)
    {
        // Guards calls made before _Ready has built the flame.
        if (_flame == null) return;
        _flame.Visible = frac > 0;
        if (frac <= 0) return;
        // Full throttle gives 8.5 units and a trickle about 1.5, then a random 92–100% flicker
        // each call.
        var len = (float)(1.5 + 7.0 * frac) * (0.92f + 0.08f * GD.Randf());
        _flame.Scale = new Vector3(1f, len, 1f);
        // The cone is centred half its length below -2.3, keeping its top fixed at -2.3 as it
        // grows.
        _flame.Position = new Vector3(0, -2.3f - 0.5f * len, 0);
        // Alpha rises from 0.1 to 0.32 with throttle; additive blending makes it brighten instead
        // of cover.
        _flameMat.AlbedoColor = new Color(1f, 0.75f, 0.5f, (float)(0.1 + 0.22 * frac));
    }
}
