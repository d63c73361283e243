using LunarLander.Core;

namespace LunarLander.Core3D;

/// <summary>what is banked under data/terrain, one load so the sim world, the landing sim and the renderer all read the same field rather than each deciding for themselves</summary>
public static class MoonTerrain
{
    /// <summary>the global relief's cell size in metres</summary>
    public const double GlobalPx = 1895.2094015093426;

    /// <summary>the layered moon. when no height map is found the global relief is flat and no site patches are read</summary>
    public static IHeightSource Load(string folder, out bool realData, bool detail = true)
    {
        var global = MoonHeightMap.Load(folder);
        realData = global is not null;
        var patches = new List<SitePatch>();
        if (realData)
        {
            var files = DataFiles.List(DataFiles.Join(folder, "sites"), ".json");
            // Ordinal sort fixes the patch order, which decides which patch wins where they
            // overlap, whatever order the folder lists them in.
            Array.Sort(files, StringComparer.Ordinal);
            foreach (var f in files) { var p = SitePatch.Load(f); if (p is not null) patches.Add(p); }
        }
        // the catalogue's landing sites anchor the surface detail
        var flatSpots = new List<Vec3d>();
        foreach (var a in LandingSites.Apollo) flatSpots.Add(MoonFrame.DirectionDeg(a.Lat, a.Lon));
        // A flat field stands in when no height map is found, and the catalogue directions still
        // anchor detail so the surface keeps texture.
        return new LayeredHeight((IHeightSource)global ?? new FlatHeight(), GlobalPx, patches, detail ? new SurfaceDetail(flatSpots) : null);
    }
}
