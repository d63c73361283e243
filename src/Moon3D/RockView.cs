/*
 * Keeps tiles of rocks around the camera up to date, builds them on worker threads and draws each
 * tile as one multimesh per rock shape. Each UpdateView call first takes in finished and failed
 * worker results, then queues missing tiles nearest first, then places, trims, marks or frees the
 * tiles it holds. Build gathers a tile's rocks from the boulder field and moves them onto the
 * terrain height of the chunk drawn under each rock. Upload then turns the result into scene
 * nodes. Workers reach the main thread only through the two concurrent queues, and _Ready must run
 * before UpdateView does anything.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;
using LunarLander.Core3D;

namespace LunarLander.Moon3D;

/// <summary>
/// Scatters stones over the moon around the camera. The stones come from the
/// boulder field in tiles; each tile is built on a worker thread, settled onto
/// the terrain that is drawn, and shown as one multimesh per rock shape.
/// </summary>
public partial class RockView : Node3D
{
    /// <summary>
    /// UpdateView does nothing until Rocks is set; when Terrain is null, tiles are never settled
    /// and never marked stale.
    /// </summary>
    public Boulders? Rocks;
    public TerrainView? Terrain;
    /// <summary>The surface the rocks are settled on.</summary>
    public IHeightSource? Heights;
    private const int TileCells = 12;             // boulder cells per tile side
    /// <summary>
    /// Tile side length in the same units as camera positions; a coordinate of 250 falls in tile
    /// index floor(250/120) = 2.
    /// </summary>
    private const double Tile = 120;
    // Every stone up to 260 m away; out to 750 m only stones of 1.5 m across
    // or more.
    private const double NearAll = 260, FarBig = 750, BigSize = 1.5;
    private const double ShowBelow = 3000;        // no rocks above this altitude over the terrain
    private const int Shapes = 3;
    /// <summary>
    /// Results beyond this count stay queued for later calls, which spreads the scene-tree work
    /// over frames.
    /// </summary>
    private const int MaxUploadsPerFrame = 6;
    /// <summary>
    /// Caps how many tile keys can sit in _building at once.
    /// </summary>
    private const int MaxBuilds = 8;

    private Mesh[]? _shapes;
    private Material? _material;

    /// <summary>
    /// Keyed by tile index; a key is in _building from the moment its worker starts until its
    /// result or failure is taken in.
    /// </summary>
    private readonly Dictionary<(long X, long Y, long Z), Entry> _tiles = new();
    private readonly HashSet<(long, long, long)> _building = [];
    /// Tiles settled on chunks the terrain no longer draws; rebuilt behind the
    /// tiles that are missing.
    private readonly HashSet<(long, long, long)> _stale = [];
    /// <summary>
    /// The only way worker results come back; both queues are emptied at the top of UpdateView.
    /// </summary>
    private readonly ConcurrentQueue<TileData> _done = [];
    private readonly ConcurrentQueue<(long, long, long)> _failed = [];

    /// <summary>
    /// Marks a rock with no drawn chunk under it; the staleness check then rebuilds the tile
    /// whenever the drawn snapshot lacks this key.
    /// </summary>
    private static readonly ChunkKey NotDrawn = new(-1, 0, 0, 0);

    public int DrawnRocks { get; private set; }
    /// <summary>
    /// Number of tile builds still in flight.
    /// </summary>
    public int Pending => _building.Count;

    public override void _Ready()
    {
        _material = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.47f, 0.46f, 0.45f),
            Roughness = 1f,
            MetallicSpecular = 0.12f,
        };
        // Built once and shared by every tile; each shape index seeds its own generator, so the
        // three shapes differ but repeat from run to run.
        _shapes = new Mesh[Shapes];
        for (int shape = 0; shape < Shapes; shape++)
            _shapes[shape] = RockMesh(shape);
    }

    /// Refresh the rock tiles to match where <paramref name="camera"/> is.
    public void UpdateView(Vec3d camera)
    {
        if (Rocks == null || _shapes == null)
            return;
        // Floor rounds negative coordinates down, so -10 gives tile -1, not 0.
        long TileIndex(double fc) => (long)Math.Floor(fc / Tile);

        // A failed build frees its slot here, on the main thread, and its tile is asked for again.
        while (_failed.TryDequeue(out var failedKey)) _building.Remove(failedKey);
        // A finished tile replaces any tile with the same key, which is how a rebuilt stale tile
        // takes over from the old one.
        for (int uploads = 0; uploads < MaxUploadsPerFrame && _done.TryDequeue(out TileData? td); uploads++)
        {
            _building.Remove(td.Key);
            if (_tiles.Remove(td.Key, out Entry? oldTile)) oldTile.Node.QueueFree();
            _tiles[td.Key] = Upload(td);
        }

        // Altitude over the terrain, not the radius.
        double altitude = camera.Length - MoonFrame.Radius
            - (Heights == null ? 0.0 : Heights.Height(camera.Normalized()));
        bool near = altitude < ShowBelow;
        // The point on the bare sphere below the camera; tile picking and distances are measured
        // from here.
        Vec3d surface = camera.Normalized() * MoonFrame.Radius;
        // Slant range to the far edge of the big-stone ring; at altitude 400 it is sqrt(750² +
        // 400²) = 850.
        double farReach = Math.Sqrt(FarBig * FarBig + altitude * altitude);

        if (near)
        {
            // ceil(750/120) + 1 = 8 tiles each way, so up to 17³ candidate cubes are checked.
            int reach = (int)Math.Ceiling(FarBig / Tile) + 1;
            long tx = TileIndex(surface.X), ty = TileIndex(surface.Y), tz = TileIndex(surface.Z);
            var need = new List<((long X, long Y, long Z) Key, double Dist)>();
            for (long x = tx - reach; x <= tx + reach; x++)
                for (long y = ty - reach; y <= ty + reach; y++)
                    for (long z = tz - reach; z <= tz + reach; z++)
                    {
                        Vec3d centre = new((x + 0.5) * Tile, (y + 0.5) * Tile, (z + 0.5) * Tile);
                        // Keeps only cubes whose centre lies within one tile of the sphere radius,
                        // the thin shell where rocks can be.
                        if (Math.Abs(centre.Length - MoonFrame.Radius) > Tile) continue;
                        double d = centre.DistanceTo(surface);
                        if (d > FarBig + Tile) continue;
                        var key = (x, y, z);
                        // Tiles already held or being built are skipped, so no key is built twice
                        // at once.
                        if (_tiles.ContainsKey(key) || _building.Contains(key)) continue;
                        need.Add((key, d));
                    }
            // Nearest first, so the MaxBuilds cap starts the closest tiles before the rest.
            need.Sort(static (a, b) => a.Dist.CompareTo(b.Dist));
            // Stale tiles are rebuilt BEHIND the missing ones.
            foreach (var key in _stale)
                if (!_building.Contains(key))
                    need.Add((key, double.MaxValue));
            // One snapshot is handed to every worker started in this call.
            HashSet<ChunkKey>? drawnNow = Terrain?.DrawnSnapshot;
            foreach (var (key, _) in need)
            {
                // Keys left over are not in _building, so the next call asks for them again.
                if (_building.Count >= MaxBuilds) break;
                _building.Add(key);
                // If an old tile is marked stale again while its rebuild runs, the _building check
                // above keeps it from being started twice.
                _stale.Remove(key);
                // Copies the fields into locals so each worker uses the values seen at this
                // moment.
                Boulders rocks = Rocks;
                IHeightSource? heights = Heights;
                Task.Run(() =>
                {
                    try
                    {
                        _done.Enqueue(Build(key, rocks, heights, drawnNow));
                    }
                    catch (Exception e)
                    {
                        GD.PrintErr($"rock tile {key}: {e}");
                        // The key is removed from _building on the next call, which frees the slot
                        // for a retry.
                        _failed.Enqueue(key);
                    }
                });
            }
        }

        int drawn = 0;
        List<(long X, long Y, long Z)>? far = null;
        foreach (var (key, r) in _tiles)
        {
            // Distance along the surface combined with altitude as a hypotenuse gives the slant
            // distance from the camera.
            double dist = r.Data.Surface.DistanceTo(surface);
            double d = Math.Sqrt(dist * dist + altitude * altitude);
            // With altitude 0, farReach is 750: tiles show up to 834, stay hidden but kept up to
            // 1110, and are freed beyond that; tiles are built out to 870.
            if (d > farReach + 360) { far ??= []; far.Add(key); continue; }
            // Within 344 every stone shows; further out only the big prefix of each list.
            bool allShow = d < NearAll + 84;
            bool bigShow = d < farReach + 84;
            // Above ShowBelow every tile is hidden but kept.
            r.Node.Visible = near & bigShow;
            if (!r.Node.Visible) continue;
            // A tile settled on chunks the terrain no longer draws sits on old
            // ground: rebuild it.
            if (r.Data.Chunks != null && Terrain != null && !_stale.Contains(key))
            {
                // Any chunk of this tile missing from the drawn set marks it, and the next call
                // queues it behind the missing tiles.
                HashSet<ChunkKey> drawnNow = Terrain.DrawnSnapshot;
                foreach (ChunkKey chunk in r.Data.Chunks)
                    if (!drawnNow.Contains(chunk))
                    { _stale.Add(key); break; }
            }
            // Instances sit relative to the tile's Anchor and the node relative to the camera, so
            // only small offsets become floats.
            r.Node.Position = MoonScene.V(r.Data.Anchor - camera);
            for (int i = 0; i < Shapes; i++)
            {
                // Works because Build sorts each list big-first and counts that prefix.
                int count = allShow ? r.Data.ByShape[i].Count : r.Data.BigCount[i];
                r.Meshes[i].VisibleInstanceCount = count;
                drawn += count;
            }
        }
        // Removal waits until after the loop, since the dictionary can't change while it is
        // enumerated.
        if (far != null)
            foreach (var key in far)
            {
                _tiles[key].Node.QueueFree();
                _tiles.Remove(key);
                _stale.Remove(key);
            }
        DrawnRocks = drawn;
    }

    /// Gathers a tile's rocks on a worker thread and settles each one onto the
    /// chunk the terrain draws under it.
    private static TileData Build((long X, long Y, long Z) key, Boulders rocks,
        IHeightSource? heights, HashSet<ChunkKey>? drawn)
    {
        var (x, y, z) = key;
        var found = new List<Rock>();
        // Collects the rocks in the block of TileCells cells on a side that starts at the tile
        // index times TileCells.
        rocks.InBlock(x * TileCells, y * TileCells, z * TileCells, TileCells, found, 0.0);
        HashSet<ChunkKey>? chunks = null;
        if (drawn != null && heights != null)
        {
            chunks = [];
            for (int i = 0; i < found.Count; i++)
            {
                Rock rock = found[i];
                // With no chunk drawn under it, the rock keeps its unsettled height and the tile
                // records NotDrawn.
                ChunkKey? at = TerrainView.DrawnAt(drawn, rock.Dir);
                if (at is not ChunkKey chunk)
                {
                    chunks.Add(NotDrawn);
                    continue;
                }
                chunks.Add(chunk);
                // Base moves by the same amount as Ground, so the rock keeps its height over the
                // ground: Ground 5, Base 4.2 and a new ground of 5.3 give Base 4.5.
                double ground = heights.Height(rock.Dir, TerrainView.Resolution(chunk));
                Rock settled = rock;
                settled.Ground = ground;
                settled.Base = rock.Base + (ground - rock.Ground);
                found[i] = settled;
            }
        }
        var data = new TileData
        {
            Key = key,
            ByShape = new List<Rock>[Shapes],
            BigCount = new int[Shapes],
            Chunks = chunks,
        };
        for (int shape = 0; shape < Shapes; shape++)
            data.ByShape[shape] = [];
        Vec3d centre = new((x + 0.5) * Tile, (y + 0.5) * Tile, (z + 0.5) * Tile);
        // The anchor takes the first rock's ground height, or 0 for an empty tile.
        double anchorGround = found.Count > 0 ? found[0].Ground : 0.0;
        // Surface sits on the bare sphere, matching the point UpdateView measures from.
        data.Surface = centre.Normalized() * MoonFrame.Radius;
        data.Anchor = centre.Normalized() * (MoonFrame.Radius + anchorGround);
        foreach (Rock rock in found)
            data.ByShape[rock.Shape % Shapes].Add(rock);
        for (int shape = 0; shape < Shapes; shape++)
        {
            // Biggest first, so the big ones are a prefix.
            List<Rock> list = data.ByShape[shape];
            list.Sort(static (a, b) => b.Radius.CompareTo(a.Radius));
            int big = 0;
            // Counts diameters of at least 1.5; radii 1.2, 0.8 and 0.6 give diameters 2.4, 1.6 and
            // 1.2, so BigCount is 2.
            while (big < list.Count && 2.0 * list[big].Radius >= BigSize)
                big++;
            data.BigCount[shape] = big;
        }
        return data;
    }

    private Entry Upload(TileData td)
    {
        // Hidden until UpdateView decides its visibility and instance counts.
        var node = new Node3D { Visible = false };
        AddChild(node);
        var meshes = new MultiMesh[Shapes];
        for (int shape = 0; shape < Shapes; shape++)
        {
            List<Rock> list = td.ByShape[shape];
            var multi = new MultiMesh
            {
                TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                Mesh = _shapes![shape],
                InstanceCount = list.Count,
            };
            for (int i = 0; i < list.Count; i++)
            {
                Rock rock = list[i];
                Vec3d up = rock.Dir;
                var (east, north) = MoonFrame.Tangents(up);
                double cos = Math.Cos(rock.Yaw), sin = Math.Sin(rock.Yaw);
                // Turns the east axis by the rock's yaw within the tangent plane; front is
                // perpendicular to it and to up.
                Vec3d side = east * cos + north * sin;
                Vec3d front = side.Cross(up);
                // The unit mesh is stretched to Radius across and Tall upward.
                var basis = new Basis(MoonScene.V(side) * (float)rock.Radius,
                    MoonScene.V(up) * (float)rock.Tall,
                    MoonScene.V(front) * (float)rock.Radius);
                // Offset from the tile anchor, with the rock's base at its radius from the moon's
                // centre.
                Vector3 origin = MoonScene.V(rock.Dir * (MoonFrame.Radius + rock.Base) - td.Anchor);
                multi.SetInstanceTransform(i, new Transform3D(basis, origin));
            }
            meshes[shape] = multi;
            node.AddChild(new MultiMeshInstance3D { Multimesh = multi, MaterialOverride = _material });
        }
        return new Entry { Data = td, Node = node, Meshes = meshes };
    }

    /// An icosphere deformed by seven random lumps and a little noise.
    private static Mesh RockMesh(int shape)
    {
        var (verts, tris) = Icosphere(2);
        var rng = new Random(1234 + 97 * shape);
        var bumps = new List<(Vector3 Dir, float Amount)>();
        for (int i = 0; i < 7; i++)
        {
            Vector3 dir = new Vector3((float)rng.NextDouble() * 2f - 1f,
                (float)rng.NextDouble() * 2f - 1f,
                (float)rng.NextDouble() * 2f - 1f).Normalized();
            // Each lump moves the surface by between -0.12 and +0.12 of the radius.
            bumps.Add((dir, (float)(rng.NextDouble() * 0.24 - 0.12)));
        }
        for (int v = 0; v < verts.Count; v++)
        {
            Vector3 p = verts[v];
            float scale = 1f;
            foreach (var (dir, amount) in bumps)
                scale += amount * Mathf.Pow(Mathf.Max(0f, p.Dot(dir)), 3f);
            scale += (float)(rng.NextDouble() * 0.06 - 0.03);
            verts[v] = p * scale;
        }
        // Three vertices per triangle with no sharing, so every face gets its own flat normal.
        var positions = new Vector3[tris.Count * 3];
        var normals = new Vector3[tris.Count * 3];
        for (int t = 0; t < tris.Count; t++)
        {
            var (a, b, c) = tris[t];
            Vector3 normal = (verts[b] - verts[a]).Cross(verts[c] - verts[a]).Normalized();
            // Flips any triangle whose normal points toward the centre, so every normal faces
            // outward.
            if (normal.Dot(verts[a]) < 0f)
            {
                (b, c) = (c, b);
                normal = -normal;
            }
            positions[3 * t] = verts[a];
            // Written as a, c, b, the reverse of the outward counter-clockwise order, which
            // matches Godot's clockwise front faces.
            positions[3 * t + 1] = verts[c];
            positions[3 * t + 2] = verts[b];
            normals[3 * t] = normals[3 * t + 1] = normals[3 * t + 2] = normal;
        }
        var arrays = new Godot.Collections.Array();
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = positions;
        arrays[(int)Mesh.ArrayType.Normal] = normals;
        var mesh = new ArrayMesh();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
        return mesh;
    }

    private static (List<Vector3> Verts, List<(int, int, int)> Tris) Icosphere(int subdivisions)
    {
        // The golden ratio gives the twelve corners of an icosahedron, which are then pushed onto
        // the unit sphere.
        float g = (1f + Mathf.Sqrt(5f)) / 2f;
        var verts = new List<Vector3>
        {
            new(-1f, g, 0f), new(1f, g, 0f), new(-1f, -g, 0f), new(1f, -g, 0f),
            new(0f, -1f, g), new(0f, 1f, g), new(0f, -1f, -g), new(0f, 1f, -g),
            new(g, 0f, -1f), new(g, 0f, 1f), new(-g, 0f, -1f), new(-g, 0f, 1f),
        };
        for (int i = 0; i < verts.Count; i++)
            verts[i] = verts[i].Normalized();
        var tris = new List<(int, int, int)>
        {
            (0, 11, 5), (0, 5, 1), (0, 1, 7), (0, 7, 10), (0, 10, 11),
            (1, 5, 9), (5, 11, 4), (11, 10, 2), (10, 7, 6), (7, 1, 8),
            (3, 9, 4), (3, 4, 2), (3, 2, 6), (3, 6, 8), (3, 8, 9),
            (4, 9, 5), (2, 4, 11), (6, 2, 10), (8, 6, 7), (9, 8, 1),
        };
        // Each level splits every triangle into four; two levels turn 20 triangles into 320 and 12
        // vertices into 162.
        for (int level = 0; level < subdivisions; level++)
        {
            var mid = new Dictionary<(int, int), int>();
            int Mid(int a, int b)
            {
                // The edge key ignores direction, so both triangles sharing an edge reuse one
                // midpoint and no cracks open.
                var edge = a < b ? (a, b) : (b, a);
                if (mid.TryGetValue(edge, out int index))
                    return index;
                verts.Add((verts[a] + verts[b]).Normalized());
                mid[edge] = verts.Count - 1;
                return verts.Count - 1;
            }
            var next = new List<(int, int, int)>();
            foreach (var (a, b, c) in tris)
            {
                int ab = Mid(a, b), bc = Mid(b, c), ca = Mid(c, a);
                next.Add((a, ab, ca));
                next.Add((b, bc, ab));
                next.Add((c, ca, bc));
                next.Add((ab, bc, ca));
            }
            tris = next;
        }
        return (verts, tris);
    }

    private sealed class TileData
    {
        public (long X, long Y, long Z) Key;
        /// <summary>
        /// Anchor is the origin the instance offsets are taken from; Surface is the bare-sphere
        /// point used for distances.
        /// </summary>
        public Vec3d Anchor, Surface;
        public List<Rock>[] ByShape;
        /// <summary>
        /// Per shape, the number of leading rocks in ByShape that are 1.5 across or more.
        /// </summary>
        public int[] BigCount;
        /// The chunks the rocks were settled on; null when nothing was drawn
        /// to settle them on.
        public HashSet<ChunkKey>? Chunks;
    }

    private sealed class Entry
    {
        public TileData Data;
        public Node3D Node;
        public MultiMesh[] Meshes;
    }
}
