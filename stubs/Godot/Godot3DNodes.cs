// A stand-in for the Godot engine API (3D nodes: mesh instances, labels, particles, lights, world environment):
// properties are kept, nothing is drawn.
namespace Godot;

public partial class GeometryInstance3D : Node3D
{
    public enum ShadowCastingSetting
    {
        Off = 0,
        On = 1,
        ShadowsOnly = 3,
    }

    public ShadowCastingSetting CastShadow { get; set; } = ShadowCastingSetting.On;

    public Material MaterialOverride { get; set; }
}

public partial class MeshInstance3D : GeometryInstance3D
{
    public Mesh Mesh { get; set; }
}

public partial class MultiMeshInstance3D : GeometryInstance3D
{
    public MultiMesh Multimesh { get; set; }
}

public partial class Label3D : GeometryInstance3D
{
    public string Text { get; set; } = "";
    public BaseMaterial3D.BillboardModeEnum Billboard { get; set; }
    public bool FixedSize { get; set; }
    public int FontSize { get; set; } = 32;
    public Color Modulate { get; set; } = new Color(1, 1, 1, 1);
    public bool NoDepthTest { get; set; }
    public Vector2 Offset { get; set; }
    public int OutlineRenderPriority { get; set; } = -1;
    public int OutlineSize { get; set; } = 12;
    public float PixelSize { get; set; } = 0.005f;
    public int RenderPriority { get; set; }
}

public partial class GpuParticles3D : GeometryInstance3D
{
    public int Amount { get; set; } = 8;
    public float AmountRatio { get; set; } = 1f;
    public Mesh DrawPass1 { get; set; }
    public bool Emitting { get; set; } = true;
    public double Lifetime { get; set; } = 1.0;
    public bool LocalCoords { get; set; }
    public Material ProcessMaterial { get; set; }
    public Aabb VisibilityAabb { get; set; }
}

public partial class Light3D : Node3D
{
    public Color LightColor { get; set; } = new Color(1, 1, 1, 1);
    public float LightEnergy { get; set; } = 1f;
    public bool ShadowEnabled { get; set; }
}

public partial class DirectionalLight3D : Light3D
{
    public enum ShadowMode
    {
        Parallel4Splits = 2,
    }

    public ShadowMode DirectionalShadowMode { get; set; } = ShadowMode.Parallel4Splits;
    public float DirectionalShadowMaxDistance { get; set; } = 100f;
}

public partial class WorldEnvironment : Node
{
    public Environment Environment { get; set; }
}
