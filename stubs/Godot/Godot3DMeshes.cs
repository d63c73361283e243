// A stand-in for the Godot engine API (meshes): the members the game calls, accepted and kept, nothing drawn.
namespace Godot;

public partial class Mesh : Resource
{
    public enum ArrayType
    {
        Vertex = 0,
        Normal = 1,
        TexUV = 4,
        Index = 12,
        Max = 13,
    }

    public enum PrimitiveType
    {
        Triangles = 3,
        TriangleStrip = 4,
    }
}

public partial class ArrayMesh : Mesh
{
    /// <summary>
    /// Ignores the arrays here; Godot adds a surface built from them.
    /// </summary>
    public void AddSurfaceFromArrays(PrimitiveType primitive, Collections.Array arrays) { }
}

public partial class ImmediateMesh : Mesh
{
    /// <summary>
    /// The surface calls below record nothing here, unlike Godot's, which build geometry.
    /// </summary>
    public void SurfaceBegin(PrimitiveType primitive, Material material = null) { }

    public void SurfaceSetColor(Color color) { }

    public void SurfaceSetUV(Vector2 uV) { }

    public void SurfaceAddVertex(Vector3 vertex) { }

    public void SurfaceEnd() { }

    public void ClearSurfaces() { }
}

public partial class PrimitiveMesh : Mesh
{
    public Material Material { get; set; }
}

public partial class BoxMesh : PrimitiveMesh
{
    public Vector3 Size { get; set; } = new Vector3(1, 1, 1);
}

public partial class CylinderMesh : PrimitiveMesh
{
    public float TopRadius { get; set; } = 0.5f;
    public float BottomRadius { get; set; } = 0.5f;
    public float Height { get; set; } = 2f;
    public int RadialSegments { get; set; } = 64;
    public int Rings { get; set; } = 4;
}

public partial class SphereMesh : PrimitiveMesh
{
    public float Radius { get; set; } = 0.5f;
    public float Height { get; set; } = 1f;
    public int RadialSegments { get; set; } = 64;
    public int Rings { get; set; } = 32;
}

public partial class QuadMesh : PrimitiveMesh
{
    public Vector2 Size { get; set; } = new Vector2(1, 1);
}

public partial class MultiMesh : Resource
{
    public enum TransformFormatEnum
    {
        Transform3D = 1,
    }

    public TransformFormatEnum TransformFormat { get; set; }

    public Mesh Mesh { get; set; }

    public int InstanceCount { get; set; }

    public int VisibleInstanceCount { get; set; } = -1;

    /// <summary>
    /// Stores no transform here, unlike Godot.
    /// </summary>
    public void SetInstanceTransform(int instance, Transform3D transform) { }
}
