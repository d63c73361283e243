using LunarLander.Core;

namespace LunarLander.Core3D;

/// <summary>the moon as a continuous field for every consumer: the global relief, then the real data over any site standing on it, then fine detail over everything. a patch blends into the relief rather than cutting it off, and where nothing has real data the global relief stands with the detail and rocks put on it</summary>
public sealed class LayeredHeight : IHeightSource
{
    /// <summary>the global relief as the renderer samples it too, so the mesh and the craft stand on the same surface</summary>
    public readonly IHeightSource Global;
    /// <summary>cell size of that relief</summary>
    public readonly double GlobalPx;
    /// <summary>the site patches in order; the first one that covers a point is the one that is used</summary>
    public readonly List<SitePatch> Patches = new();
    public readonly SurfaceDetail? Detail;
    public readonly Boulders? Rocks;

    public LayeredHeight(IHeightSource global, double globalPx, IEnumerable<SitePatch>? patches, SurfaceDetail? detail)
    {
        Global = global;
        GlobalPx = globalPx;
        if (patches is not null) Patches.AddRange(patches);
        Detail = detail;
        // one extent for the renderer: the highest thing any layer can add
        double peak = global.MaxHeight;
        // A patch can reach above its own data range once blended; the bound allows 0.28125 of its
        // span plus a metre, e.g. data from -500 to 1500 m allows up to 1500 + 562.5 + 1 = 2063.5
        // m.
        foreach (var p in Patches) peak = Math.Max(peak, p.MaxValue() + 0.28125 * (p.MaxValue() - p.MinValue()) + 1);
        // Ten metres of margin is kept on top of the detail's own ceiling.
        _maxHeight = peak + (detail is not null ? SurfaceDetail.MaxHeight + 10 : 0);
        if (detail is not null)
            Rocks = new Boulders(detail,
                dir => this.Height(dir),                          // on the ground the physics and the drift stand on, detail and rocks included
                dir => { var (lat, lon) = MoonFrame.LatLon(dir); DataHeight(lat, lon, out double px); return px; });
    }
    /// <summary>
    /// Worked out once in the constructor; patches added to the list later do not raise it.
    /// </summary>
    readonly double _maxHeight;
    public double MaxHeight => _maxHeight;

    /// <summary>the height the data gives without surface detail, and how wide the pixel that says it is: the global relief, blended toward the first site patch that covers the point</summary>
    public double DataHeight(double lat, double lon, out double dataPx)
    {
        double h = Global.Height(lat, lon);
        dataPx = GlobalPx;
        if (Patches.Count == 0) return h;
        // Patches are sampled in degrees while this takes radians.
        double latD = lat / C.Deg, lonD = lon / C.Deg;
        foreach (var p in Patches)
        {
            if (p.Sample(latD, lonD, out double z, out double a))
            {
                // The weight a moves from the relief toward the patch: a = 0.25 with relief 100
                // and patch 200 gives 125.
                h += a * (z - h);
                // The pixel width blends the same way, so detail knows how coarse the data under
                // it is.
                dataPx += a * (p.PixelMetres - dataPx);
                // Only the first covering patch counts; later overlapping ones are ignored.
                break;
            }
        }
        return h;
    }

    /// <summary>the elevation at a point given in radians of latitude and longitude. everything on the surface reads the same number: the graphics meshes against it and the craft stands on it</summary>
    public double Height(double lat, double lon) => Height(lat, lon, 1.3);
    public double Height(double lat, double lon, double resolution)
    {
        double h = DataHeight(lat, lon, out double px);
        // Detail scales with the blended pixel width, adding less where the data is finer.
        if (Detail is not null) h += Detail.Height(MoonFrame.Direction(lat, lon), px, resolution);
        return h;
    }
}
