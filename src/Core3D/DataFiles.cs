using System.IO;
using System.Text.Json;

namespace LunarLander.Core3D;

/// <summary>
/// A named lunar surface feature loaded from features.json.
/// </summary>
public sealed class LunarFeature
{
    public string Name;
    public FeatureKind Kind;
    public double LatDeg, LonDeg, DiameterKm;
    public Vec3d Dir;
    public double DiameterM => DiameterKm * 1000.0;
}

/// <summary>File access through settable delegates, swappable for tests.</summary>
public static class DataFiles
{
    /// <summary>Folder plus one file, separator folded (not Path.Combine).</summary>
    public static string Join(string folder, string name) =>
        folder.TrimEnd('/', '\\') + "/" + name;

    // settable delegates, swappable for tests
    public static System.Func<string, bool> Exists = File.Exists;
    public static System.Func<string, string> ReadText = File.ReadAllText;
    public static System.Func<string, byte[]> ReadBytes = File.ReadAllBytes;
    public static System.Func<string, string, string[]> List = (dir, suffix) =>
        Directory.Exists(dir) ? Directory.GetFiles(dir, "*" + suffix) : new string[0];
}

/// <summary>
/// The catalogue of named lunar features, with the choice of which to label.
/// </summary>
public sealed class FeatureCatalog
{
    /// <summary>Kind labels used in features.json.</summary>
    static readonly System.Collections.Generic.Dictionary<string, FeatureKind> Kinds = new()
    {
        ["sea"] = FeatureKind.Sea, ["crater"] = FeatureKind.Crater,
        ["satellite"] = FeatureKind.Satellite, ["mountain"] = FeatureKind.Mountain,
        ["rille"] = FeatureKind.Rille, ["valley"] = FeatureKind.Valley,
        ["chain"] = FeatureKind.Chain, ["scarp"] = FeatureKind.Scarp,
        ["ridge"] = FeatureKind.Ridge, ["cape"] = FeatureKind.Cape,
        ["apollo"] = FeatureKind.Apollo, ["albedo"] = FeatureKind.Albedo,
    };

    public readonly System.Collections.Generic.List<LunarFeature> All = new();

    public FeatureCatalog(System.Collections.Generic.IEnumerable<LunarFeature> features) =>
        All.AddRange(features);

    /// <summary>Parses <c>features.json</c> if the asset is there; an absent
    /// file returns null.</summary>
    public static FeatureCatalog Load(string folder)
    {
        // Path is built through Join and read through the delegates so tests can serve data
        // without disk.
        string path = DataFiles.Join(folder, "features.json");
        if (!DataFiles.Exists(path)) return null;
        using var doc = JsonDocument.Parse(DataFiles.ReadText(path));
        var features = new System.Collections.Generic.List<LunarFeature>();
        foreach (var rec in doc.RootElement.GetProperty("features").EnumerateArray())
        {
            // Each record is an array: name, kind, latitude, longitude, diameter in km; latitude
            // and longitude are degrees.
            if (!Kinds.TryGetValue(rec[1].GetString() ?? "", out FeatureKind kind))
                continue;                              // unknown kind: skipped
            double lat = rec[2].GetDouble(), lon = rec[3].GetDouble();
            features.Add(new LunarFeature
            {
                Name = rec[0].GetString(), Kind = kind,
                LatDeg = lat, LonDeg = lon,
                DiameterKm = rec[4].GetDouble(),
                Dir = MoonFrame.DirectionDeg(lat, lon),
            });
        }
        return new FeatureCatalog(features);
    }

    /// <summary>First feature with this name, or null.</summary>
    public LunarFeature Find(string name) => All.Find(f => f.Name == name);

    /// <summary>
    /// Kind multipliers bias label choice: Apollo sites and seas win over craters of the same
    /// apparent size, satellites lose.
    /// </summary>
    static double Weight(FeatureKind k) => k switch
    {
        FeatureKind.Sea => 2.0, FeatureKind.Mountain => 1.6,
        FeatureKind.Rille or FeatureKind.Valley or FeatureKind.Scarp => 1.4,
        FeatureKind.Satellite => 0.25, FeatureKind.Apollo => 3.0, _ => 1.0,
    };

    /// <summary>Whether a surface direction lies within the camera's horizon,
    /// with a margin for terrain below the mean radius.</summary>
    public static bool AboveHorizon(Vec3d cam, Vec3d dir)
    {
        double camLen = cam.Length;
        // At or below 1.7344e6 m, 3 km under the mean radius, everything counts as visible.
        if (camLen <= 1.7344e6)
            return true;
        // Horizon angle from the low sphere plus the angle between low and mean spheres, so
        // features on the mean sphere just past the geometric horizon still count.
        double dip = System.Math.Acos(1.7344e6 / camLen)
                   + System.Math.Acos(System.Math.Min(1.0, 1.7344e6 / MoonFrame.Radius));
        return System.Math.Acos(System.Math.Clamp(cam.Dot(dir) / camLen, -1.0, 1.0)) < dip;
    }

    /// <summary>Features worth a screen position: projected diameter, and
    /// above the horizon.
    /// </summary>
    public System.Collections.Generic.List<(LunarFeature feature, double weight)> Pick(
        Vec3d cam, int max, double minAngle = 0.025,
        System.Func<LunarFeature, bool> accept = null)
    {
        var picked = new System.Collections.Generic.List<(LunarFeature, double)>();
        foreach (LunarFeature f in All)
        {
            Vec3d c = f.Dir * MoonFrame.Radius;
            // Floored at 1 m so a camera on the feature centre cannot divide by zero.
            double dist = System.Math.Max(cam.DistanceTo(c), 1.0);
            double angDia = f.DiameterM / dist;
            double w = angDia * Weight(f.Kind);
            // Within 25 km an Apollo site is forced to four times the threshold so it is always
            // labelled nearby.
            if (f.Kind == FeatureKind.Apollo && dist < 25000.0)
                w = System.Math.Max(w, minAngle * 4.0);
            if (w < minAngle) continue;                  // too small to label
            // Angular size over 3 means the camera is close or inside the feature; weight is
            // pinned at 1.5 times the kind weight.
            if (angDia > 3.0)
                w = 3.0 * Weight(f.Kind) * 0.5;          // too near: capped weight
            if (!AboveHorizon(cam, f.Dir)) continue;
            if (accept != null && !accept(f)) continue;
            picked.Add((f, w));
        }
        // Descending weight; the list is then cut to at most max entries.
        picked.Sort((a, b) => b.Item2.CompareTo(a.Item2));
        if (picked.Count > max) picked.RemoveRange(max, picked.Count - max);
        return picked;
    }
}
