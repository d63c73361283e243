using Godot;
using System;

namespace LunarLander.Moon3D;

/// <summary>Surface dust blown out from under the lander by the descent
/// engine: billboard puffs emitted from a ring and driven radially along
/// the surface; the amount follows the given intensity.</summary>
public partial class DustView : GpuParticles3D
{
    public override void _Ready()
    {
        // Starts idle; emission is switched on only by SetIntensity.
        Amount = 1600; Lifetime = 0.9; LocalCoords = true; Emitting = false;
        CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        // Under the module, always: huge fixed AABB, camera always inside.
        VisibilityAabb = new Aabb(new Vector3(-200, -20, -200), new Vector3(400, 60, 400));

        var grad = new Gradient();
        grad.SetColor(0, new Color(0.74f, 0.73f, 0.7f, 0.16f));
        grad.SetColor(1, new Color(0.78f, 0.77f, 0.74f, 0.0f));
        // Radial blow: from a ring near the centre, out along the surface.
        ProcessMaterial = new ParticleProcessMaterial
        {
            EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Ring,
            EmissionRingAxis = Vector3.Up,
            EmissionRingRadius = 3.0f, EmissionRingInnerRadius = 0.3f, EmissionRingHeight = 0.15f,
            Direction = new Vector3(0, 0.04f, 0), Spread = 2f,
            InitialVelocityMin = 0f, InitialVelocityMax = 0.5f,
            RadialVelocityMin = 35f, RadialVelocityMax = 80f,
            Gravity = Vector3.Zero,
            ScaleMin = 0.6f, ScaleMax = 2.2f,
            ColorRamp = new GradientTexture1D { Gradient = grad },
        };
        // Radial alpha fade makes each quad a soft round puff instead of a square.
        var fade = new Gradient();
        fade.SetColor(0, new Color(1, 1, 1, 1));
        fade.SetColor(1, new Color(1, 1, 1, 0));
        DrawPass1 = new QuadMesh
        {
            Size = new Vector2(1, 1),
            Material = new StandardMaterial3D
            {
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
                VertexColorUseAsAlbedo = true,
                AlbedoTexture = new GradientTexture2D
                {
                    Gradient = fade, Fill = GradientTexture2D.FillEnum.Radial,
                    FillFrom = new Vector2(0.5f, 0.5f), FillTo = new Vector2(1f, 0.5f),
                    Width = 64, Height = 64,
                },
            },
        };
    }

    public void SetIntensity(double k)
    {
        // Values at or below 0.02 stop emission outright, while AmountRatio scales the count for
        // values up to 1.
        Emitting = k > 0.02;
        AmountRatio = (float)Math.Clamp(k, 0, 1);
    }
}
