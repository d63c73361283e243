// A stand-in for the Godot engine API (materials, shaders, environment, gradients): values are kept, nothing is drawn.
namespace Godot;

public partial class Material : Resource
{
    public int RenderPriority { get; set; }
}

public partial class BaseMaterial3D : Material
{
    public enum TransparencyEnum
    {
        Disabled = 0,
        Alpha = 1,
    }

    public enum ShadingModeEnum
    {
        Unshaded = 0,
    }

    public enum BlendModeEnum
    {
        Add = 1,
    }

    public enum CullModeEnum
    {
        Back = 0,
        Disabled = 2,
    }

    public enum BillboardModeEnum
    {
        Enabled = 1,
        Particles = 3,
    }

    public enum TextureFilterEnum
    {
        Linear = 1,
    }

    public Color AlbedoColor { get; set; } = new Color(1, 1, 1, 1);
    public Texture2D AlbedoTexture { get; set; }
    public BillboardModeEnum BillboardMode { get; set; }
    public BlendModeEnum BlendMode { get; set; }
    public CullModeEnum CullMode { get; set; }
    public Color Emission { get; set; } = new Color(0, 0, 0, 1);
    public bool EmissionEnabled { get; set; }
    public float Metallic { get; set; }
    public float MetallicSpecular { get; set; } = 0.5f;
    public bool NoDepthTest { get; set; }
    public float Roughness { get; set; } = 1f;
    public ShadingModeEnum ShadingMode { get; set; }
    public TextureFilterEnum TextureFilter { get; set; }
    public bool TextureRepeat { get; set; } = true;
    public TransparencyEnum Transparency { get; set; }
    public bool VertexColorUseAsAlbedo { get; set; }
}

public partial class StandardMaterial3D : BaseMaterial3D
{
}

public partial class Shader : Resource
{
    public string Code { get; set; } = "";
}

public partial class ShaderMaterial : Material
{
    public Shader Shader { get; set; }
}

public partial class ParticleProcessMaterial : Material
{
    public enum EmissionShapeEnum
    {
        Ring = 6,
    }

    public EmissionShapeEnum EmissionShape { get; set; }
    public Vector3 EmissionRingAxis { get; set; } = new Vector3(0, 0, 1);
    public float EmissionRingHeight { get; set; } = 1f;
    public float EmissionRingRadius { get; set; } = 1f;
    public float EmissionRingInnerRadius { get; set; }
    public Vector3 Direction { get; set; } = new Vector3(1, 0, 0);
    public float Spread { get; set; } = 45f;
    public float InitialVelocityMin { get; set; }
    public float InitialVelocityMax { get; set; }
    public float RadialVelocityMin { get; set; }
    public float RadialVelocityMax { get; set; }
    public Vector3 Gravity { get; set; } = new Vector3(0, -9.8f, 0);
    public float ScaleMin { get; set; } = 1f;
    public float ScaleMax { get; set; } = 1f;
    public Texture2D ColorRamp { get; set; }
}

public partial class Sky : Resource
{
    public Material SkyMaterial { get; set; }
}

public partial class Environment : Resource
{
    public enum BGMode
    {
        Color = 1,
        Sky = 2,
    }

    public enum AmbientSource
    {
        Color = 2,
    }

    public enum ReflectionSource
    {
        Disabled = 1,
    }

    public enum ToneMapper
    {
        Filmic = 2,
    }

    public BGMode BackgroundMode { get; set; }
    public Color BackgroundColor { get; set; } = new Color(0, 0, 0, 1);
    public Sky Sky { get; set; }
    public AmbientSource AmbientLightSource { get; set; }
    public Color AmbientLightColor { get; set; } = new Color(0, 0, 0, 1);
    public ReflectionSource ReflectedLightSource { get; set; }
    public ToneMapper TonemapMode { get; set; }
}

public partial class Gradient : Resource
{
    /// <summary>
    /// Ignores both arguments in this stub, so no point changes color; in Godot it sets the color
    /// of the gradient point at that index.
    /// </summary>
    public void SetColor(int point, Color color) { }
}

public partial class GradientTexture1D : Texture2D
{
    public Gradient Gradient { get; set; }
}

public partial class GradientTexture2D : Texture2D
{
    public enum FillEnum
    {
        Radial = 1,
    }

    public Gradient Gradient { get; set; }
    public FillEnum Fill { get; set; }
    public Vector2 FillFrom { get; set; }
    public Vector2 FillTo { get; set; } = new Vector2(1, 0);
    public int Width { get; set; } = 64;
    public int Height { get; set; } = 64;
}
