// A stand-in for the Godot engine API (rendering resources and sub-viewports): accepted, nothing is drawn.
namespace Godot;

/// <summary>A handle to a server-side resource; nothing is drawn here, so it holds nothing.</summary>
public readonly struct Rid
{
    internal Rid(GodotObject from)
    {
    }
}

public static partial class RenderingServer
{
    public static void CanvasItemAddTriangleArray(Rid item, int[] indices, Vector2[] points, Color[] colors,
        Vector2[] uvs = null, int[] bones = null, float[] weights = null, Rid texture = default, int count = -1)
    {
    }
}

public partial class SubViewport : Viewport
{
    public enum UpdateMode
    {
        Disabled = 0,
        Always = 4,
    }

    public UpdateMode RenderTargetUpdateMode { get; set; }

    /// <summary>A stretched SubViewportContainer sizes its viewport to itself.</summary>
    public override Rect2 GetVisibleRect() =>
        GetParent() is SubViewportContainer { Stretch: true } box ? new Rect2(Vector2.Zero, box.Size) : base.GetVisibleRect();
}

public partial class SubViewportContainer : Container
{
    public bool Stretch { get; set; }
}
