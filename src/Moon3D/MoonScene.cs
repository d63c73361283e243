/*
 * Static helpers connect the double-precision Core3D Moon model to Godot. They convert vectors and
 * quaternions to single precision, register Godot file access for Core3D, and build the terrain
 * material, the star-sky environment, the sun and earthshine lights, a hill-shaded relief image
 * and camera clip distances. The static constructor must run before any Core3D data loading, and
 * any call to a static method here triggers it first. Reading the const fields does not trigger
 * it, because constants are compiled into the caller.
 */
using System;
using System.Collections.Generic;
using Godot;
using LunarLander.Core3D;
using Vec3 = Godot.Vector3;
using Quat = Godot.Quaternion;

namespace LunarLander.Moon3D;

/// <summary>
/// Converts Core3D maths into Godot objects and sets up the Moon scene's data access, materials,
/// lighting and camera clipping.
/// </summary>
public static class MoonScene
{
    /// <summary>
    /// Each double component is cast to float, so precision beyond about seven significant digits
    /// is lost.
    /// </summary>
    public static Vec3 V(Vec3d v) => new((float)v.X, (float)v.Y, (float)v.Z);
    public static Quat Q(Quatd q) => new((float)q.X, (float)q.Y, (float)q.Z, (float)q.W);

    /// <summary>Core3D file access backed by Godot (res:// paths); registered once at static-init.</summary>
    static MoonScene()
    {
        DataFiles.Exists = p => FileAccess.FileExists(p);
        DataFiles.ReadText = p => FileAccess.GetFileAsString(p);
        DataFiles.ReadBytes = p => FileAccess.GetFileAsBytes(p);
        DataFiles.List = (dir, suffix) =>
        {
            // A missing directory yields an empty list rather than an error.
            if (!DirAccess.DirExistsAbsolute(dir)) return Array.Empty<string>();
            var names = DirAccess.GetFilesAt(dir);
            var result = new List<string>();
            // The suffix match is ordinal, so it is case-sensitive, and results are full joined
            // paths rather than bare file names.
            foreach (var n in names) if (n.EndsWith(suffix, StringComparison.Ordinal)) result.Add(DataFiles.Join(dir, n));
            return result.ToArray();
        };
    }

    public const string DataFolder = "res://data/moon";
    public const string NoDataText = "NO MOON DATA - run tools/fetch_moon_data.py (flat sphere shown)";

    public static IHeightSource LoadHeights(out bool real) => MoonTerrain.Load(DataFolder, out real, true);
    public static FeatureCatalog LoadFeatures() => FeatureCatalog.Load(DataFolder);

    public static StandardMaterial3D TerrainMaterial()
    {
        // This grey albedo is what the terrain shows when no colour image exists.
        var m = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.42f, 0.42f, 0.44f),
            Roughness = 1.0f,
            MetallicSpecular = 0.15f,
            TextureRepeat = true,
        };
        var path = DataFiles.Join(DataFolder, "color.png");
        // When color.png exists its texture replaces the grey, and the albedo colour is reset to
        // white because Godot multiplies the albedo colour into the texture.
        if (FileAccess.FileExists(path))
        {
            var img = new Image();
            img.LoadPngFromBuffer(FileAccess.GetFileAsBytes(path));
            // Mipmaps are generated on the image before the texture is created from it, so the
            // texture carries them.
            img.GenerateMipmaps();
            m.AlbedoTexture = ImageTexture.CreateFromImage(img);
            m.AlbedoColor = Colors.White;
        }
        return m;
    }

    /// <summary>Procedural star field on a black sky.</summary>
    public const string StarSky = """

        shader_type sky;
        float hash(vec3 p) { p = fract(p * 0.3183099 + 0.1); p *= 17.0; return fract(p.x * p.y * p.z * (p.x + p.y + p.z)); }
        void sky() {
            vec3 d = normalize(EYEDIR);
            vec3 col = vec3(0.0);
            for (int layer = 0; layer < 2; layer++) {
                float scale = layer == 0 ? 180.0 : 420.0;
                vec3 p = d * scale;
                vec3 cell = floor(p);
                float h = hash(cell + float(layer) * 31.7);
                if (h > (layer == 0 ? 0.985 : 0.992)) {
                    vec3 star = cell + 0.5 + (vec3(hash(cell + 1.3), hash(cell + 2.9), hash(cell + 4.1)) - 0.5) * 0.6;
                    float dist = length(p - star);
                    float b = smoothstep(0.12, 0.0, dist) * (0.35 + 0.65 * hash(cell + 7.7));
                    col += vec3(b) * (layer == 0 ? 1.0 : 0.6);
                }
            }
            COLOR = col;
        }
        """;

    public static DirectionalLight3D AddEnvironment(Node parent) => AddEnvironment(parent, out _);

    /// <summary>Adds the star sky environment and the sun light; also returns the Environment.</summary>
    public static DirectionalLight3D AddEnvironment(Node parent, out Godot.Environment environment)
    {
        // The sky shader is compiled from StarSky: two layers of hashed direction cells, each
        // lighting a star only in cells whose hash passes a threshold.
        var sky = new Sky { SkyMaterial = new ShaderMaterial { Shader = new Shader { Code = StarSky } } };
        // Ambient light is a flat dark colour and reflections are disabled, so the sun and
        // AmbientDark are the main light sources.
        environment = new Godot.Environment
        {
            BackgroundMode = Godot.Environment.BGMode.Sky,
            Sky = sky,
            AmbientLightSource = Godot.Environment.AmbientSource.Color,
            AmbientLightColor = AmbientDark,
            ReflectedLightSource = Godot.Environment.ReflectionSource.Disabled,
            TonemapMode = Godot.Environment.ToneMapper.Filmic,
        };
        parent.AddChild(new WorldEnvironment { Environment = environment });

        // Four parallel shadow splits cover up to 2000 units from the camera; the light keeps its
        // default orientation until PointSun aims it.
        var sun = new DirectionalLight3D
        {
            LightEnergy = 1.6f,
            ShadowEnabled = true,
            DirectionalShadowMode = DirectionalLight3D.ShadowMode.Parallel4Splits,
            DirectionalShadowMaxDistance = 2000f,
        };
        parent.AddChild(sun);
        return sun;
    }

    /// <summary>Adds a faint, cold, shadowless fill light for earthshine.</summary>
    public static DirectionalLight3D AddEarthshine(Node parent)
    {
        var fill = new DirectionalLight3D
        {
            LightEnergy = 0.07f,
            LightColor = new Color(0.75f, 0.85f, 1f),
            ShadowEnabled = false,
        };
        parent.AddChild(fill);
        // Earthshine is fixed to arrive from the +X direction.
        PointSun(fill, Vec3d.UnitX);
        return fill;
    }

    /// <summary>Aims the light so that it shines from the given direction.</summary>
    public static void PointSun(DirectionalLight3D sun, Vec3d towardSun)
    {
        // An up vector nearly parallel to the look direction makes LookingAt degenerate, so +X
        // replaces +Y when |Y| ≥ 0.9; for example towardSun = (0,1,0) uses +X.
        var up = Math.Abs(towardSun.Y) < 0.9 ? Vec3d.UnitY : Vec3d.UnitX;
        // Godot lights shine along their -Z axis, and LookingAt points -Z at the target, so
        // looking toward -towardSun sends light away from the sun.
        sun.Basis = Basis.LookingAt(-V(towardSun).Normalized(), V(up));
    }

    public static readonly Color AmbientDark = new(0.035f, 0.037f, 0.045f);

    // ------------------------------------------------------------------
    // Textures
    // ------------------------------------------------------------------

    /// <summary>
    /// Hill-shaded equirectangular image of the heights (width × width/2 RGB pixels), brightened
    /// with height.
    /// </summary>
    public static RgbPixels ShadedRelief(IHeightSource heights, int width)
    {
        // A layered source is unwrapped to its Global layer, so the image samples global heights
        // only.
        if (heights is LayeredHeight layered) heights = layered.Global;
        int w = width, h = width / 2;
        var raw = new float[w * h];
        for (int y = 0; y < h; y++)
        {
            // Texel centres run from +π/2 at the top row to -π/2 at the bottom; with h = 2, row 0
            // samples latitude π/4.
            double lat = (0.5 - (y + 0.5) / h) * Math.PI;
            for (int x = 0; x < w; x++)
            {
                // Longitude runs from -π at the left edge to +π at the right.
                double lon = ((x + 0.5) / w - 0.5) * 2 * Math.PI;
                raw[y * w + x] = (float)heights.Height(lat, lon);
            }
        }
        var px = new byte[w * h * 3];
        // Ground width of one texel along the equator.
        double texelMetres = 2 * Math.PI * MoonFrame.Radius / w;   // true ground metres per texel (lunar radius in m)
        for (int r = 0; r < h; r++)
        {
            // East-west ground span shrinks with cos(latitude), for example by half at 60°; the
            // 0.05 floor keeps the slope finite near the poles.
            double e = Math.Max(Math.Cos((0.5 - (r + 0.5) / h) * Math.PI), 0.05); // lon-slope span shrinks
            for (int x = 0; x < w; x++)
            {
                float c = raw[r * w + x];
                // Columns wrap because longitude is periodic, while rows are clamped at the poles.
                float left = raw[r * w + (x - 1 + w) % w], right = raw[r * w + (x + 1) % w];
                float up = raw[Math.Max(r - 1, 0) * w + x], down = raw[Math.Min(r + 1, h - 1) * w + x];
                // dHdE is positive when height falls toward the east, so -4·dHdE darkens
                // east-facing downslopes; rising north (dHdN > 0) brightens.
                double dHdE = (left - right) / (2 * e * texelMetres);
                double dHdN = (up - down) / (2 * texelMetres);
                // Slope shading is multiplied by a height factor clamped to 0.25–0.95, which is
                // how higher ground gets brighter.
                double shade = Math.Clamp(0.62 - 4 * dHdE + 1.2 * dHdN, 0, 1)
                             * Math.Clamp(0.55 + c / 16000, 0.25, 0.95);
                // With flat ground at height 0, shade = 0.62·0.55 ≈ 0.341, which gives 0.25 +
                // 0.75·0.477 ≈ 0.608 and g ≈ 155.
                double g = 255 * Math.Clamp(0.25 + 0.75 * shade * 1.4, 0, 1);
                int i = 3 * (r * w + x);
                // Red and green are scaled to 95% and blue to 102%, capped at 255, giving a faint
                // blue-grey.
                px[i] = (byte)(g * 0.95);
                px[i + 1] = (byte)(g * 0.95);
                px[i + 2] = (byte)Math.Min(255, g * 1.02);
            }
        }
        return new RgbPixels(w, h, px);
    }

    // ------------------------------------------------------------------
    // Camera helpers
    // ------------------------------------------------------------------

    /// <summary>Distance from the camera to the horizon of a perfect sphere (for the far clip).</summary>
    public static double HorizonReach(double alt) => alt > MoonFrame.Radius
        ? alt + 2.2 * MoonFrame.Radius
        : 1.15 * Math.Sqrt(2 * MoonFrame.Radius * (Math.Max(alt, 0) + 6000)) + alt;

    /// <summary>
    /// Sets the far clip to reach the horizon (plus the horizon seen from <paramref name="farAlt"/>,
    /// at least <paramref name="minFar"/>) and scales the near clip with altitude, never below 0.05
    /// or far/3,000,000 and capped by <paramref name="maxNear"/> otherwise.
    /// </summary>
    public static void SetClip(Camera3D cam, double alt, double farAlt = 0, double maxNear = double.MaxValue,
                               double minFar = 0)
    {
        // The far clip is the horizon reach at alt, plus the reach at farAlt when positive, and
        // never less than minFar.
        double far = Math.Max(HorizonReach(alt) + (farAlt > 0 ? HorizonReach(farAlt) : 0), minFar);
        cam.Far = (float)far;
        // maxNear only caps the altitude term, so the 0.05 and far/3,000,000 floors still apply;
        // at alt = 100 the near clip is 5 unless far/3,000,000 is larger.
        cam.Near = (float)Math.Max(Math.Max(0.05, far / 3_000_000), Math.Min(alt * 0.05, maxNear));
    }
}
