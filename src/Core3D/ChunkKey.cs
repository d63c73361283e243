/*
 * Addresses a chunk of the cube-sphere quadtree by face, level and cell, where each level doubles
 * the cells per side and halves a parent's cell coordinates.
 */
namespace LunarLander.Core3D;

/// <summary>Identifies a quadtree chunk on one face of the level-of-detail cube sphere.</summary>
public readonly record struct ChunkKey(int Face, int Level, int X, int Y)
{
    public int Count => 1 << Level;

    /// <summary>
    /// Bit 0 of i picks the X half and bit 1 the Y half, so i = 3 of (1,2) gives (3,5).
    /// </summary>
    public ChunkKey Child(int i) => new(Face, Level + 1, X * 2 + (i & 1), Y * 2 + (i >> 1));
    public ChunkKey Parent => new(Face, Level - 1, X >> 1, Y >> 1);

    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append("Face = ").Append(Face);
        builder.Append(", Level = ").Append(Level);
        builder.Append(", X = ").Append(X);
        builder.Append(", Y = ").Append(Y);
        builder.Append(", Count = ").Append(Count);
        return true;
    }
}
