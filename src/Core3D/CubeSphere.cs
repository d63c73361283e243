/*
 * Builds and selects the terrain meshes of a cube-sphere Moon. Each of the six cube faces is split
 * into a quadtree of chunks. Direction maps face coordinates onto the sphere through a tangent
 * warp, and KeyAt inverts that mapping. Build samples an IHeightSource on a chunk's grid plus a
 * one-sample border and turns the samples into float vertices relative to the chunk centre, with a
 * downward skirt ring around the edge. Select walks each face's quadtree from the camera position,
 * refining only where all four children are ready and reporting the others as wanted.
 */
using System;
using System.Collections.Generic;

namespace LunarLander.Core3D;

/// <summary>
/// Mesh of one quadtree chunk of the cube sphere; positions are relative to Center.
/// </summary>
public sealed class ChunkMesh
{
    public ChunkKey Key;
    public Vec3d Center;               // world center of the chunk
    public double Size;                // metres across the central grid
    /// <summary>
    /// Lowest and highest sampled heights over the (N+1)^2 grid, with border samples and skirt
    /// excluded.
    /// </summary>
    public double MinH, MaxH;
    public float[] Positions;          // a (N+1)^2 grid, then one skirt ring
    public float[] Normals;
    public float[] Uvs;                // longitude unwrapped around the chunk centre
    public int[] Indices;
}

/// <summary>
/// A cube face spans [-1,1]² in its own (s,t); a point reaches the sphere by
/// Direction(). Chunks are a uniform quadtree grid in (s, t).
/// </summary>
public static class CubeSphere
{
    public const int FaceCount = 6;

    /// <summary>Cells per side of every chunk.</summary>
    public const int Cells = 32;

    /// <summary>
    /// For each face: o is the outward centre of the cube face, and u and v are the axes that s and
    /// t move along.
    /// </summary>
    static readonly (Vec3d o, Vec3d u, Vec3d v)[] Faces =
    {
        (new(1, 0, 0), new(0, 0, -1), new(0, 1, 0)),
        (new(-1, 0, 0), new(0, 0, 1), new(0, 1, 0)),
        (new(0, 1, 0), new(1, 0, 0), new(0, 0, -1)),
        (new(0, -1, 0), new(1, 0, 0), new(0, 0, 1)),
        (new(0, 0, 1), new(1, 0, 0), new(0, 1, 0)),
        (new(0, 0, -1), new(-1, 0, 0), new(0, 1, 0)),
    };

    /// <summary>Point on the unit sphere for face coordinates in [-1,1],
    /// using the equal-angle (tangent) mapping.</summary>
    public static Vec3d Direction(int face, double s, double t)
    {
        var (o, u, v) = Faces[face];
        // At s = 1 this gives tan(π/4) = 1, the cube edge, while s = 0.5 gives tan(π/8) ≈ 0.414
        // rather than 0.5.
        double a = Math.Tan(s * Math.PI / 4.0);
        double b = Math.Tan(t * Math.PI / 4.0);
        return (o + u * a + v * b).Normalized();
    }

    static (double S, double T) FaceCoords(ChunkKey k, double i, double j)
    {
        // i and j are fractions of one chunk; for example Level 1, X = 1, i = 0.5 gives step 1 and
        // s = -1 + 1.5 = 0.5.
        double step = 2.0 / k.Count;
        return (-1.0 + (k.X + i) * step, -1.0 + (k.Y + j) * step);
    }

    /// <summary>The chunk at the given level that contains a direction.</summary>
    public static ChunkKey KeyAt(Vec3d dir, int level)
    {
        // The face whose centre has the largest dot product with dir is the face the direction
        // passes through.
        int face = 0;
        double best = double.MinValue;
        for (int f = 0; f < FaceCount; f++)
        {
            double d = dir.Dot(Faces[f].o);
            if (d > best)
            {
                face = f;
                best = d;
            }
        }
        var (o, u, v) = Faces[face];
        double depth = dir.Dot(o);
        // Dividing by depth projects the direction onto the face plane, and atan then undoes the
        // tangent warp of Direction to give s and t in [-1,1].
        double s = Math.Atan(dir.Dot(u) / depth) * 4.0 / Math.PI;
        double t = Math.Atan(dir.Dot(v) / depth) * 4.0 / Math.PI;
        int count = 1 << level;
        // The clamp keeps edge points in range: s = 1 gives floor(count) = count, one past the
        // last chunk.
        int x = Math.Clamp((int)Math.Floor((s + 1.0) * 0.5 * count), 0, count - 1);
        int y = Math.Clamp((int)Math.Floor((t + 1.0) * 0.5 * count), 0, count - 1);
        return new ChunkKey(face, level, x, y);
    }

    public static ChunkMesh Build(ChunkKey k, IHeightSource heights) => Build(k, heights, Cells);

    public static Vec3d ChunkCenterDir(ChunkKey k)
    {
        var (s, t) = FaceCoords(k, 0.5, 0.5);
        return Direction(k.Face, s, t);
    }

    /// <summary>Metres across the chunk's middle, on the mean sphere.</summary>
    public static double ChunkSize(ChunkKey k)
    {
        var (s0, t0) = FaceCoords(k, 0.0, 0.5);
        var (s1, t1) = FaceCoords(k, 1.0, 0.5);
        // This is the chord between the midpoints of the left and right edges on the unit sphere,
        // scaled to metres, not the arc length.
        return Direction(k.Face, s0, t0).DistanceTo(Direction(k.Face, s1, t1)) * MoonFrame.Radius;
    }

    public static ChunkMesh Build(ChunkKey k, IHeightSource heights, int n)
    {
        int side = n + 3;                              // grid plus a border for normals
        double size = ChunkSize(k);
        double spacing = size / n;
        var pos = new Vec3d[side * side];
        var height = new double[side * side];
        var lonLat = new (double Lon, double Lat)[side * side];

        for (int row = 0; row < side; row++)
        {
            for (int col = 0; col < side; col++)
            {
                // Offsetting col and row by 1 places the first and last samples one cell outside
                // the chunk, so every edge vertex has neighbours on both sides.
                var (s, t) = FaceCoords(k, (double)(col - 1) / n, (double)(row - 1) / n);
                Vec3d dir = Direction(k.Face, s, t);
                // LatLon yields (lat, lon), but lonLat stores the pair as (lon, lat), which is the
                // order the later loops unpack.
                var (lat, lon) = MoonFrame.LatLon(dir);
                double h = heights.Height(lat, lon, spacing);
                int idx = row * side + col;
                height[idx] = h;
                pos[idx] = dir * (MoonFrame.Radius + h);
                lonLat[idx] = (lon, lat);
            }
        }

        Vec3d centerDir = ChunkCenterDir(k);
        double centerH = HeightSourceExt.Height(heights, centerDir, spacing);
        // Vertices are stored relative to this point, so the float arrays hold small offsets
        // instead of coordinates near the Moon's radius, where float steps are coarse.
        Vec3d center = centerDir * (MoonFrame.Radius + centerH);
        // Skirt depth grows with chunk size: a 1000 m chunk gets 0.08 * 1000 + 5 = 85 m.
        double skirt = 0.08 * size + 5.0;
        int gridCount = (n + 1) * (n + 1);
        int ringCount = 4 * n;
        var positions = new float[(gridCount + ringCount) * 3];
        var normals = new float[(gridCount + ringCount) * 3];
        var uvs = new float[(gridCount + ringCount) * 2];
        var indices = new List<int>(n * n * 6 + ringCount * 6);
        double minH = double.MaxValue, maxH = double.MinValue;
        double centerLon = MoonFrame.LatLon(centerDir).Item2;
        // This is the chunk's reference texture u; Put shifts each vertex's u by whole turns so it
        // stays within 0.5 of this value.
        double centerU = centerLon / (2.0 * Math.PI) + 0.5;

        void Put(int vi, Vec3d p, Vec3d nrm, double lon, double lat)
        {
            Vec3d rel = p - center;
            positions[vi * 3] = (float)rel.X;
            positions[vi * 3 + 1] = (float)rel.Y;
            positions[vi * 3 + 2] = (float)rel.Z;
            normals[vi * 3] = (float)nrm.X;
            normals[vi * 3 + 1] = (float)nrm.Y;
            normals[vi * 3 + 2] = (float)nrm.Z;
            double u = lon / (2.0 * Math.PI) + 0.5;
            // This removes the longitude seam inside a chunk: with centerU = 0.99 and u = 0.01,
            // Round(-0.98) = -1, so u becomes 1.01, next to its neighbours instead of a full turn
            // away.
            u -= Math.Round(u - centerU);
            uvs[vi * 2] = (float)u;
            // v is 0 at lat = π/2 and 1 at lat = -π/2.
            uvs[vi * 2 + 1] = (float)(0.5 - lat / Math.PI);
        }

        // Central differences on the bordered grid need col and row in 1..n+1 so that both
        // neighbours exist, which is why the callers add 1.
        Vec3d NormalAt(int col, int row)
        {
            Vec3d along = pos[row * side + col + 1] - pos[row * side + col - 1];
            Vec3d across = pos[(row + 1) * side + col] - pos[(row - 1) * side + col];
            Vec3d nrm = along.Cross(across).Normalized();
            // The sign check makes the normal point away from the Moon's centre, whichever way the
            // cross product came out.
            return nrm.Dot(pos[row * side + col]) < 0.0 ? -nrm : nrm;
        }

        int V(int col, int row) => row * (n + 1) + col;

        for (int row = 0; row <= n; row++)
        {
            for (int col = 0; col <= n; col++)
            {
                int idx = (row + 1) * side + (col + 1);
                minH = Math.Min(minH, height[idx]);
                maxH = Math.Max(maxH, height[idx]);
                var (lon, lat) = lonLat[idx];
                Put(row * (n + 1) + col, pos[idx], NormalAt(col + 1, row + 1), lon, lat);
            }
        }

        for (int row = 0; row < n; row++)
        {
            for (int col = 0; col < n; col++)
            {
                // Each cell becomes two triangles that share the diagonal from (col+1,row) to
                // (col,row+1).
                indices.Add(V(col, row));
                indices.Add(V(col, row + 1));
                indices.Add(V(col + 1, row));
                indices.Add(V(col + 1, row));
                indices.Add(V(col, row + 1));
                indices.Add(V(col + 1, row + 1));
            }
        }

        // skirt ring walks the grid border once
        var ring = new List<(int Col, int Row)>(ringCount);
        // Four runs of n entries give 4n in total, and each corner appears exactly once, as the
        // first entry of its run.
        for (int c = 0; c < n; c++) ring.Add((c, 0));
        for (int r = 0; r < n; r++) ring.Add((n, r));
        for (int c = n; c > 0; c--) ring.Add((c, n));
        for (int r = n; r > 0; r--) ring.Add((0, r));

        for (int i = 0; i < ringCount; i++)
        {
            var (col, row) = ring[i];
            int idx = (row + 1) * side + (col + 1);
            // Each border vertex is dropped straight toward the Moon's centre by skirt metres,
            // keeping the edge vertex's normal and texture coordinates.
            Vec3d down = pos[idx].Normalized();
            var (lon, lat) = lonLat[idx];
            Put(gridCount + i, pos[idx] - down * skirt, NormalAt(col + 1, row + 1), lon, lat);
        }

        for (int i = 0; i < ringCount; i++)
        {
            var (c0, r0) = ring[i];
            // The modulo closes the ring by joining the last entry back to (0,0).
            var (c1, r1) = ring[(i + 1) % ringCount];
            int a = V(c0, r0);
            int b = V(c1, r1);
            int sa = gridCount + i;
            int sb = gridCount + (i + 1) % ringCount;
            // both windings, so the skirt shows from either side
            indices.Add(a); indices.Add(sa); indices.Add(b);
            indices.Add(b); indices.Add(sa); indices.Add(sb);
            indices.Add(a); indices.Add(b); indices.Add(sa);
            indices.Add(b); indices.Add(sb); indices.Add(sa);
        }

        return new ChunkMesh
        {
            Key = k, Center = center, Size = size, MinH = minH, MaxH = maxH,
            Positions = positions, Normals = normals, Uvs = uvs, Indices = indices.ToArray(),
        };
    }

    /// <summary>Chooses the chunks to draw for a camera position; chunks that are
    /// needed but not yet ready are listed in <paramref name="wanted"/>.</summary>
    public static void Select(Vec3d camera, Func<ChunkKey, bool> ready, List<ChunkKey> draw,
        List<ChunkKey> wanted, double splitFactor = 2.5, int maxLevel = 16)
    {
        bool ShouldSplit(ChunkKey k)
        {
            double size = ChunkSize(k);
            Vec3d center = ChunkCenterDir(k) * MoonFrame.Radius;
            // A chunk splits when the camera is within splitFactor chunk widths of its centre on
            // the mean sphere; with size 1000 m and the default 2.5, that means closer than 2500
            // m.
            return camera.DistanceTo(center) < splitFactor * size;
        }

        void Visit(ChunkKey k)
        {
            // A chunk is refined only when all four children are ready; otherwise the chunk itself
            // is drawn and its missing children are added to wanted, which leaves no hole while
            // they load.
            if (k.Level < maxLevel && ShouldSplit(k))
            {
                bool allReady = true;
                for (int i = 0; i < 4; i++)
                {
                    ChunkKey child = k.Child(i);
                    if (!ready(child))
                    {
                        allReady = false;
                        wanted.Add(child);
                    }
                }
                if (allReady)
                {
                    for (int i = 0; i < 4; i++)
                        Visit(k.Child(i));
                    return;
                }
            }
            draw.Add(k);
        }

        for (int face = 0; face < FaceCount; face++)
        {
            var root = new ChunkKey(face, 0, 0, 0);
            // A face whose root is not ready draws nothing and only requests its root.
            if (!ready(root))
                wanted.Add(root);
            else
                Visit(root);
        }
    }
}
