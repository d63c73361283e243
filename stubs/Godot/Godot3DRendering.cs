// A stand-in for the Godot engine API (rendering resources and sub-viewports): accepted, nothing is drawn.
using System.Runtime.CompilerServices;

namespace Godot;

/// <summary>A handle to a server-side resource; here just a number tied to its object.</summary>
public readonly struct Rid
{
    public Rid(GodotObject from) => Id = from == null ? 0UL : (ulong)RuntimeHelpers.GetHashCode(from) + 1UL;

    public ulong Id { get; }

    public bool IsValid => Id != 0;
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
