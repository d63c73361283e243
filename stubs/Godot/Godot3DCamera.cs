// A stand-in for the Godot engine API (Camera3D): nothing is rendered, but screen projection follows a plain
// pinhole camera (vertical Fov in degrees, looking along -Z of its global basis) over its viewport's size.
namespace Godot;

public partial class Camera3D : Node3D
{
    public Environment Environment { get; set; }

    public bool Current { get; set; }

    /// <summary>Vertical field of view in degrees.</summary>
    public float Fov { get; set; } = 75f;

    public float Near { get; set; } = 0.05f;

    public float Far { get; set; } = 4000f;

    /// <summary>Screen position (pixels from the viewport's top left) of a world point.</summary>
    public Vector2 UnprojectPosition(Vector3 worldPoint)
    {
        Vector2 size = ViewSize();
        Vector3 p = GlobalTransform.AffineInverse() * worldPoint;
        float f = 1f / MathF.Tan(Fov * MathF.PI / 360f);
        float ndcX = f * size.Y / size.X * p.X / -p.Z;
        float ndcY = f * p.Y / -p.Z;
        return new Vector2((ndcX + 1f) * 0.5f * size.X, (1f - ndcY) * 0.5f * size.Y);
    }

    /// <summary>Start of the ray through a screen point: the camera's position.</summary>
    public Vector3 ProjectRayOrigin(Vector2 screenPoint) => GlobalTransform.Origin;

    /// <summary>Whether a world point lies behind the camera's view plane (the camera looks along -Z).</summary>
    public bool IsPositionBehind(Vector3 worldPoint) =>
        (worldPoint - GlobalTransform.Origin).Dot(-GlobalTransform.Basis.Z) <= 0f;

    /// <summary>Unit world direction of the ray through a screen point.</summary>
    public Vector3 ProjectRayNormal(Vector2 screenPoint)
    {
        Vector2 size = ViewSize();
        float h = MathF.Tan(Fov * MathF.PI / 360f);
        float lx = (screenPoint.X / size.X * 2f - 1f) * h * size.X / size.Y;
        float ly = (1f - screenPoint.Y / size.Y * 2f) * h;
        return (GlobalTransform.Basis * new Vector3(lx, ly, -1f)).Normalized();
    }

    private Vector2 ViewSize() => GetViewport()?.GetVisibleRect().Size ?? Viewport.WindowSize;
}
