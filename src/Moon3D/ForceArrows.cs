/*
 * Builds three arrows in _Ready, each a cylinder shaft and a cone head sharing one unshaded
 * material with depth testing off and ForcesView's thrust, gravity or net colour, then Show
 * re-aims, stretches or hides them from the given vectors times k. Show indexes the arrays that
 * _Ready fills, so it must run after the node is ready.
 */
using System;
using Godot;
using LunarLander.Core3D;

namespace LunarLander.Moon3D;

/// <summary>3D thrust / gravity / net arrows from the craft, sized by the world scale k.</summary>
public partial class ForceArrows : Node3D
{
    /// <summary>
    /// Index 0 is thrust, 1 gravity and 2 net, the same order in _Ready and Show.
    /// </summary>
    private MeshInstance3D[] _shaft = new MeshInstance3D[3];
    private MeshInstance3D[] _head = new MeshInstance3D[3];
    public override void _Ready()
    {
        Color[] cs = { ForcesView.ThrustCol, ForcesView.GravityCol, ForcesView.NetCol };
        for (int i = 0; i < 3; i++)
        {
            var mat = new StandardMaterial3D { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, AlbedoColor = new Color(cs[i], 0.9f), Transparency = BaseMaterial3D.TransparencyEnum.Alpha, NoDepthTest = true, RenderPriority = 5 };
            _shaft[i] = new MeshInstance3D { Mesh = new CylinderMesh { TopRadius = 1, BottomRadius = 1, Height = 1, RadialSegments = 8, Rings = 1 }, MaterialOverride = mat, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
            _head[i] = new MeshInstance3D { Mesh = new CylinderMesh { TopRadius = 0, BottomRadius = 1, Height = 1, RadialSegments = 12, Rings = 1 }, MaterialOverride = mat, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
            AddChild(_shaft[i]); AddChild(_head[i]);
        }
    }
    public void Show(Vector3 origin, Vec3d thrust, Vec3d gravity, Vec3d net, double k)
    {
        Vec3d[] vs = { thrust, gravity, net };
        for (int i = 0; i < 3; i++)
        {
            var v = MoonScene.V(vs[i] * k);
            float len = v.Length();
            bool vis = len > 0.3f; _shaft[i].Visible = _head[i].Visible = vis;
            if (!vis) continue;
            var dir = v / len;
            // Near-vertical arrows cross with Right instead of Up so the side axis never
            // collapses.
            var side = dir.Cross(Math.Abs(dir.Y) < 0.9f ? Vector3.Up : Vector3.Right).Normalized();
            var nrm = side.Cross(dir);
            // Head takes 35% of the length, capped at 0.6k+0.6; with k=1 and len=2, head=0.7 and
            // shaft=1.3.
            float w = (float)(0.035 * k + 0.05), head = Math.Min(len * 0.35f, (float)(0.6 * k + 0.6)), shaft = len - head;
            // The unit mesh runs along local Y, so these basis columns point it along dir and
            // scale its radius to w.
            _shaft[i].Basis = new Basis(side * w, dir * shaft, nrm * w);
            // Mesh is centred on its origin, so the shaft sits half its length out.
            _shaft[i].Position = origin + dir * (shaft / 2);
            _head[i].Basis = new Basis(side * w * 2.6f, dir * head, nrm * w * 2.6f);
            _head[i].Position = origin + dir * (shaft + head / 2);
        }
    }
}
