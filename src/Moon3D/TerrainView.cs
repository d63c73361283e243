using Godot;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using LunarLander.Core3D;

namespace LunarLander.Moon3D;

/// <summary>
/// Shows the cube-sphere terrain around the camera: chunks are built on a
/// background thread and uploaded to the GPU a limited number per frame. Each
/// chunk node is placed at its center relative to the camera, so rendered
/// coordinates stay near the float origin.
/// </summary>
public partial class TerrainView : Node3D
{
    /// <summary>Max simultaneous background chunk builds.</summary>
    public int MaxConcurrentBuilds = 24;
    public int MaxUploadsPerFrame = 48;
    /// <summary>Cap on resident chunk nodes. Beyond it, the least-recently-used
    /// nodes that are not drawn this frame (level 0 excepted) are freed until
    /// the count is down to 80% of the cap.</summary>
    public int MaxChunks = 6000;
    public Material Material; // material applied to every chunk

    readonly Dictionary<ChunkKey, Entry> _chunks = new();
    readonly HashSet<ChunkKey> _building = new();
    readonly ConcurrentQueue<ChunkMesh> _done = new();
    readonly ConcurrentQueue<ChunkKey> _failed = new();

    public IHeightSource Heights;
    public int DrawnCount => _draw.Count;

    /// <summary>The drawn chunk that covers direction dirFixed, searched from
    /// the coarsest level up, or null if none does.</summary>
    public static ChunkKey? DrawnAt(HashSet<ChunkKey> drawn, Vec3d dirFixed)
    {
        for (var lv = 0; lv <= 20; lv++)
        {
            var key = CubeSphere.KeyAt(dirFixed, lv);
            if (drawn.Contains(key)) return key;
        }
        return null;
    }

    public static double Resolution(ChunkKey k) => CubeSphere.ChunkSize(k) / 32.0;

    // reused per-frame lists
    readonly List<ChunkKey> _draw = new();
    readonly List<ChunkKey> _wanted = new();
    readonly HashSet<ChunkKey> _visible = new();
    /// <summary>The drawn set as of the last UpdateView.</summary>
    public HashSet<ChunkKey> DrawnSnapshot { get; private set; } = new();

    public int Pending => _building.Count + _wanted.Count;
    public int CachedCount => _chunks.Count;

    static Vector3 V(Vec3d v) => new((float)v.X, (float)v.Y, (float)v.Z);

    /// <summary>LRU clock: bumped on every UpdateView; each drawn chunk is
    /// stamped with it.</summary>
    ulong _frame;

    public void UpdateView(Vec3d camera)
    {
        _frame++;
        // frame budget: upload a limited number of finished chunks per frame
        var uploaded = 0;
        // A failed build frees its slot here, so the chunk is asked for again.
        while (_failed.TryDequeue(out var failedKey)) _building.Remove(failedKey);
        // Capping uploads per call spreads GPU mesh creation over frames; leftovers wait in the
        // queue for the next call.
        while (uploaded < MaxUploadsPerFrame && _done.TryDequeue(out var cm))
        {
            // Removing from _building frees a build slot, so the cap counts only builds not yet
            // dequeued.
            _building.Remove(cm.Key);
            var mi = new MeshInstance3D { Mesh = MakeMesh(cm), MaterialOverride = Material, Visible = false };
            AddChild(mi);
            // Stamped with the current frame so a freshly uploaded chunk is not first in line for
            // eviction.
            _chunks[cm.Key] = new Entry { Data = cm, Node = mi, LastUsed = _frame };
            uploaded++;
        }

        _draw.Clear();
        _wanted.Clear();
        // Select fills _draw with resident chunks only and _wanted with keys still to be built;
        // the predicate tells it what is resident.
        CubeSphere.Select(camera, k => _chunks.ContainsKey(k), _draw, _wanted, 2.5, 16);
        // nearest first, so the closest surface appears first
        _wanted.Sort((a, b) =>
            camera.DistanceTo(CubeSphere.ChunkCenterDir(a) * MoonFrame.Radius)
            .CompareTo(camera.DistanceTo(CubeSphere.ChunkCenterDir(b) * MoonFrame.Radius)));
        foreach (var k in _wanted)
        {
            // Stops once the concurrent-build cap is hit; the remaining keys are reconsidered next
            // call since _wanted is rebuilt.
            if (_building.Count >= MaxConcurrentBuilds) break;
            if (_building.Contains(k) || _chunks.ContainsKey(k)) continue;
            _building.Add(k);
            // The delegate captures a local copy, so a later change of Heights does not affect a
            // build already started.
            var heights = Heights;
            // The background task only enqueues; all node and dictionary changes stay on the
            // calling thread via _done and _failed.
            _ = Task.Run(() =>
            {
                try { _done.Enqueue(CubeSphere.Build(k, heights)); }
                catch (System.Exception e) { GD.PrintErr($"terrain chunk {k}: {e}"); _failed.Enqueue(k); }
            });
        }

        // show/hide
        var drawSet = new HashSet<ChunkKey>(_draw);
        // Hides chunks drawn last call but not now; evicted keys are skipped since their node is
        // gone.
        foreach (var k in _visible)
            if (!drawSet.Contains(k) && _chunks.TryGetValue(k, out var old)) old.Node.Visible = false;
        foreach (var k in _draw)
        {
            var e = _chunks[k];
            // floating origin: place the node at its center relative to the camera
            e.Node.Position = V(e.Data.Center - camera);
            e.Node.Visible = true;
            e.LastUsed = _frame;
        }
        // A new set is made only when the drawn set changes, so readers holding the old snapshot
        // never see it mutate.
        if (!drawSet.SetEquals(_visible)) DrawnSnapshot = new HashSet<ChunkKey>(drawSet);
        _visible.Clear();
        _visible.UnionWith(drawSet);

        // soft LRU cap on resident chunks; the drawn set is never evicted
        if (_chunks.Count > MaxChunks)
        {
            var evictable = new List<(ulong used, ChunkKey key)>();
            foreach (var (key, e) in _chunks)
                if (key.Level > 0 && !drawSet.Contains(key)) // keep the planet base layer resident
                    evictable.Add((e.LastUsed, key));
            evictable.Sort((a, b) => a.used.CompareTo(b.used));
            // Evicts oldest first until at most 80% of the cap, so eviction is not re-triggered
            // every frame; it may stop short if too few chunks are evictable.
            for (var i = 0; i < evictable.Count && _chunks.Count > MaxChunks * 0.8; i++)
            {
                var key = evictable[i].key;
                _chunks[key].Node.QueueFree();
                _chunks.Remove(key);
            }
        }
    }

    static ArrayMesh MakeMesh(ChunkMesh cm)
    {
        // Positions and normals are flat xyz triples and UVs xy pairs, so all three arrays must
        // describe the same vertex count.
        var n = cm.Positions.Length / 3;
        var verts = new Vector3[n];
        var normals = new Vector3[n];
        var uvs = new Vector2[n];
        for (var i = 0; i < n; i++)
        {
            verts[i] = new Vector3(cm.Positions[3 * i], cm.Positions[3 * i + 1], cm.Positions[3 * i + 2]);
            normals[i] = new Vector3(cm.Normals[3 * i], cm.Normals[3 * i + 1], cm.Normals[3 * i + 2]);
            uvs[i] = new Vector2(cm.Uvs[2 * i], cm.Uvs[2 * i + 1]);
        }
        var arr = new Godot.Collections.Array();
        // Godot expects an array sized to ArrayType.Max, with unused slots left null.
        arr.Resize((int)Mesh.ArrayType.Max);
        arr[(int)Mesh.ArrayType.Vertex] = verts;
        arr[(int)Mesh.ArrayType.Normal] = normals;
        arr[(int)Mesh.ArrayType.TexUV] = uvs;
        arr[(int)Mesh.ArrayType.Index] = cm.Indices;
        var m = new ArrayMesh();
        m.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arr);
        return m;
    }

    sealed class Entry
    {
        public ChunkMesh Data;
        public MeshInstance3D Node;
        public ulong LastUsed;
    }
}
