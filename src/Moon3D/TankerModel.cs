using Godot;
using System.Collections.Generic;

namespace LunarLander.Moon3D;

/// <summary>
/// Simplified model of a tanker. The pivot (y=0) is at the top, where the
/// skirt, base plate and marking cross sit. Below it hangs a cylindrical hull
/// with rounded end caps and an accumulator at the bottom. Side struts carry
/// flat panels, and four pads and three flashing beacons complete it.
/// </summary>
public partial class TankerModel : Node3D
{
    static StandardMaterial3D Mat(Color c, float metallic, float rough)
    {
        return new StandardMaterial3D { AlbedoColor = c, Metallic = metallic, Roughness = rough };
    }
    MeshInstance3D Add(Mesh mesh, Material mat, Vector3 pos)
    {
        var mi = new MeshInstance3D { Mesh = mesh, MaterialOverride = mat, Position = pos };
        AddChild(mi);
        return mi;
    }

    public override void _Ready()
    {
        var white = Mat(new Color(0.88f, 0.88f, 0.86f), 0.10f, 0.6f);
        var brush = Mat(new Color(0.78f, 0.79f, 0.82f), 0.85f, 0.3f);
        var dark = Mat(new Color(0.22f, 0.22f, 0.24f), 0.4f, 0.5f);
        var marking = Mat(new Color(0.03f, 0.03f, 0.03f), 0f, 0.8f);
        var gold = Mat(new Color(0.80f, 0.62f, 0.26f), 0.85f, 0.38f);
        var glass = Mat(new Color(0.10f, 0.14f, 0.32f), 0.6f, 0.35f);
        var beaconOn = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.95f, 0.95f, 0.95f),
            EmissionEnabled = true,
            Emission = new Color(0.25f, 0.25f, 0.25f)
        };

        const float sk = 1.5f, rSkirt = 0.6f;            // skirt height and radius
        const float lg = 2.0f, R = 2.0f;                // strut length, hull radius
        const float hullLen = 9.0f;
        // skirt
        Add(new CylinderMesh { TopRadius = rSkirt, BottomRadius = rSkirt, Height = sk, RadialSegments = 24 },
            brush, new Vector3(0, -sk / 2, 0));
        // base plate
        Add(new CylinderMesh { TopRadius = rSkirt + 0.10f, BottomRadius = rSkirt + 0.10f, Height = 0.12f, RadialSegments = 24 },
            dark, new Vector3(0, -0.06f, 0));
        // glowing band at the top (thin disc)
        Add(new CylinderMesh { TopRadius = rSkirt - 0.08f, BottomRadius = rSkirt - 0.08f, Height = 0.02f, RadialSegments = 24 },
            beaconOn, new Vector3(0, 0.005f, 0));
        // marking cross across the top interface
        Add(new BoxMesh { Size = new Vector3(0.9f, 0.02f, 0.06f) }, marking, new Vector3(0, 0.02f, 0));
        Add(new BoxMesh { Size = new Vector3(0.06f, 0.02f, 0.9f) }, marking, new Vector3(0, 0.02f, 0));

        // Hull centre: the cylinder hangs from the skirt bottom, so with sk=1.5 and hullLen=9 it sits
        // at y=-6, spanning -1.5 to -10.5.
        float yc = -sk - hullLen / 2f;
        // hull cylinder
        Add(new CylinderMesh { TopRadius = R, BottomRadius = R, Height = hullLen, RadialSegments = 32 },
            white, new Vector3(0, yc, 0));
        // rounded end caps
        Add(new SphereMesh { Radius = R, Height = R * 0.8f, RadialSegments = 32, Rings = 8 },
            white, new Vector3(0, -sk, 0));
        // Flattened spheres (height 0.8R) centred on each hull end bulge 0.4R past it, giving the
        // rounded caps.
        Add(new SphereMesh { Radius = R, Height = R * 0.8f, RadialSegments = 32, Rings = 8 },
            white, new Vector3(0, -sk - hullLen, 0));
        // band around the middle of the hull
        Add(new CylinderMesh { TopRadius = R + 0.02f, BottomRadius = R + 0.02f, Height = 0.6f, RadialSegments = 32 },
            gold, new Vector3(0, yc, 0));

        // accumulator below the lower end cap
        Add(new CylinderMesh { TopRadius = 0.25f, BottomRadius = 0.7f, Height = 1.2f, RadialSegments = 20 },
            dark, new Vector3(0, -sk - hullLen - R * 0.4f - 0.5f, 0));

        // side struts, each carrying a flat panel
        foreach (var side in new[] { -1f, 1f })
        {
            // The strut's inner end sits 0.1 outside the hull: centre R+0.7 minus half length 0.7
            // gives R, so with R=2 it spans x 2.0 to 3.4.
            Add(new BoxMesh { Size = new Vector3(lg - 0.6f, 0.08f, 0.08f) }, brush,
                new Vector3(side * (R + 0.7f), yc, 0));
            // The panel centre is offset by strut length plus half its own width (5.5/2=2.75), so
            // its inner edge meets the strut's outer end at R+1.4.
            var tr = Add(new BoxMesh { Size = new Vector3(lg * 2.75f, 3f, 0.05f) }, glass,
                new Vector3(side * (R + (lg - 0.6f) + 2.75f), yc, 0));
            tr.RotateY(0);
        }
        // pads below the skirt
        foreach (var sx in new[] { -1f, 1f })
            foreach (var sz in new[] { -1f, 1f })
                Add(new BoxMesh { Size = new Vector3(0.3f, 0.3f, 0.3f) }, dark,
                    new Vector3(sx * R * 0.72f, -sk - 0.6f, sz * R * 0.72f));

        // three beacons: red and green at the lower end, white near the top.
        // Flashing is driven by _Process.
        var colors = new[] { new Color(1f, 0.15f, 0.1f), new Color(0.2f, 1f, 0.3f), new Color(1, 1, 1) };
        // Red and green sit at the lower hull end on opposite sides; white sits just below the
        // skirt on the +Z hull face.
        var ys = new[] { -sk - hullLen, -sk - hullLen, -sk - 0.3f };
        var xs = new[] { -R, R, 0f };
        for (var i = 0; i < 3; i++)
        {
            // Each beacon gets its own unshaded material so it shows full colour regardless of
            // lighting.
            var bm = new StandardMaterial3D
            { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded };
            bm.AlbedoColor = colors[i];
            _beacons.Add(Add(new SphereMesh { Radius = 0.12f, Height = 0.24f }, bm, new Vector3(xs[i], ys[i], i < 2 ? 0 : R)));
        }
    }

    /// <summary>
    /// Accumulated time drives a 1.5 s flash cycle shared by all beacons.
    /// </summary>
    double _clock;
    readonly List<MeshInstance3D> _beacons = new();
    /// <summary>
    /// Assumes _Ready has already filled _beacons with three entries.
    /// </summary>
    public override void _Process(double delta)
    {
        _clock += delta;
        var ph = _clock % 1.5;
        // Red and green are lit for 0.9 s of each 1.5 s cycle.
        _beacons[0].Visible = _beacons[1].Visible = ph < 0.9;
        // White gives a double blink: on 0-0.08 s and 0.2-0.28 s of the cycle.
        _beacons[2].Visible = ph < 0.08 || (ph > 0.2 && ph < 0.28);
    }
}
