using System.Collections.Generic;
using Godot;
using LunarLander.Core3D;
using LunarLander.Game;

namespace LunarLander.Moon3D;

/// <summary>
/// Names of surface features floating over the ground, placed relative to the camera. The
/// catalogue picks the ones worth a name (apparent size, kind, above the horizon) a few times a
/// second; the labels follow the camera every frame.
/// </summary>
public partial class FeatureLabels : Node3D
{
    /// <summary>Null when there is no feature list: nothing is shown.</summary>
    public FeatureCatalog Catalog;
    public IHeightSource Heights;

    const int MaxLabels = 30;
    const double PickEvery = 0.25;   // s

    readonly List<Label3D> _pool = new();
    readonly List<(LunarFeature Feature, Vec3d Spot)> _shown = new();
    readonly Dictionary<LunarFeature, double> _ground = new();
    double _pickAge = double.PositiveInfinity;

    /// <summary>The colour a feature's name is written in, by kind.</summary>
    public static Color KindColor(FeatureKind kind) => kind switch
    {
        FeatureKind.Sea => Gfx.Rgb(140, 190, 255),
        FeatureKind.Crater => Gfx.Rgb(235, 230, 215),
        FeatureKind.Satellite => Gfx.Rgb(160, 160, 165),
        FeatureKind.Mountain or FeatureKind.Ridge or FeatureKind.Cape => Gfx.Rgb(240, 190, 120),
        FeatureKind.Rille or FeatureKind.Valley or FeatureKind.Chain or FeatureKind.Scarp => Gfx.Rgb(170, 225, 150),
        FeatureKind.Apollo => Gfx.Rgb(90, 255, 120),
        _ => Gfx.Rgb(200, 170, 235),
    };

    /// <summary>Places the names for a camera at <paramref name="camFixed"/> (Moon-fixed, m).</summary>
    public void UpdateView(Vec3d camFixed, Camera3D camera, double dt)
    {
        Visible = true;
        if (Catalog == null) return;
        _pickAge += dt;
        if (_pickAge >= PickEvery)
        {
            _pickAge = 0;
            Choose(camFixed, camera);
        }
        for (int i = 0; i < _pool.Count; i++)
        {
            var l = _pool[i];
            l.Visible = i < _shown.Count;
            if (l.Visible) l.Position = MoonScene.V(_shown[i].Spot - camFixed);
        }
    }

    /// <summary>Hides every name; the next UpdateView picks afresh.</summary>
    public void HideAll()
    {
        Visible = false;
        _pickAge = double.PositiveInfinity;
    }

    void Choose(Vec3d camFixed, Camera3D camera)
    {
        _shown.Clear();
        // Features behind the camera would only use up the label budget.
        foreach (var (f, _) in Catalog.Pick(camFixed, MaxLabels,
                     accept: f => !camera.IsPositionBehind(MoonScene.V(Spot(f) - camFixed))))
            _shown.Add((f, Spot(f)));
        while (_pool.Count < _shown.Count)
        {
            var l = new Label3D
            {
                Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
                FixedSize = true, PixelSize = 0.0009f, OutlineSize = 6, NoDepthTest = true,
            };
            AddChild(l);
            _pool.Add(l);
        }
        for (int i = 0; i < _shown.Count; i++)
        {
            var f = _shown[i].Feature;
            _pool[i].Text = f.Name;
            _pool[i].Modulate = KindColor(f.Kind);
            _pool[i].FontSize = f.Kind == FeatureKind.Sea ? 30 : 24;
        }
    }

    /// <summary>The feature's centre on the ground; heights are looked up once.</summary>
    Vec3d Spot(LunarFeature f)
    {
        if (!_ground.TryGetValue(f, out double h)) _ground[f] = h = Heights.Height(f.Dir);
        return f.Dir * (MoonFrame.Radius + h);
    }
}
