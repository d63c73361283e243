/*
 * Shows the Moon as a textured sphere in a sub-viewport that has its own 3D world, with a 2D
 * overlay control drawn on top through the virtual DrawOverlay. The camera state (_yaw, _pitch,
 * _dist) is changed by the mouse, key and gamepad helpers, and every visible frame _Process turns
 * it into a camera position and asks the overlay to redraw. Info must be set before ShowGlobe,
 * which reads its catalog, makes the view visible, starts viewport rendering and fills the name
 * list on first use. HideGlobe stops rendering. The drawing helpers project fixed-frame points in
 * metres into overlay pixels and dim whatever the unit sphere hides.
 */
using System;
using System.Collections.Generic;
using Godot;
using LunarLander.Core;
using LunarLander.Core3D;
using LunarLander.Game;

namespace LunarLander.Moon3D;

/// <summary>Base view of the whole Moon: a textured globe rendered in a
/// sub-viewport with a 2D overlay on top. Mouse drag, keys, wheel or
/// gamepad orbit the camera around the globe and zoom it.</summary>
public partial class GlobeView : Control
{
    /// <summary>
    /// Applied to the globe material by _Process once it is non-null; until then the sphere is
    /// drawn flat grey.
    /// </summary>
    public Texture2D? Map;

    protected SubViewportContainer _box = null!;
    protected SubViewport _vp = null!;
    protected Camera3D _cam = null!;
    protected StandardMaterial3D _globeMat = null!;
    protected Control _overlay = null!;
    /// <summary>
    /// Angles are in radians and distance is in globe radii, because the mesh has radius 1. Input
    /// clamps pitch to ±1.45, ShowGlobe clamps it to ±1.3, and Zoom keeps distance within 1.25–9.
    /// </summary>
    protected double _yaw, _pitch, _dist = 3.4;
    protected bool _dragging;
    /// <summary>
    /// A press records its position here, and motion more than 5 px away from it turns the click
    /// into a drag.
    /// </summary>
    private Vector2 _pressAt;
    private bool _moved;
    /// <summary>
    /// Filled once and sorted largest first, so DrawGrid's 40-label cap and overlap test favour
    /// bigger features.
    /// </summary>
    protected readonly List<LunarFeature> _names = new();

    protected static readonly Color Bg = Gfx.Rgb(5, 7, 14, 255);
    protected static readonly Color PanelFill = Gfx.Rgb(12, 16, 30, 250);
    protected static readonly Color Edge = Gfx.Rgb(110, 230, 255, 255);
    protected static readonly Color TextCol = HudView.TextCol;
    protected static readonly Color Dim = HudView.Dim;
    protected static readonly Color Sel = Gfx.Rgb(30, 70, 100, 255);
    public static readonly Color CurrentCol = Gfx.Rgb(80, 200, 255, 255);
    public static readonly Color TargetCol = Gfx.Rgb(90, 240, 130, 255);
    public static readonly Color TransferCol = Gfx.Rgb(255, 170, 60, 255);
    public static readonly Color PlaneCol = Gfx.Rgb(255, 90, 230, 255);
    protected static readonly Color Warn = Gfx.Rgb(255, 120, 90, 255);
    protected static readonly Color GridCol = new(0.6f, 0.75f, 1f, 0.22f);
    protected static readonly Color Shadow = new(0f, 0f, 0f, 0.85f);
    protected static readonly Color SiteCol = Gfx.Rgb(60, 230, 120, 255);
    /// <summary>
    /// Width kept free at the right side; the globe box gets the rest, but never less than 100 px.
    /// </summary>
    public const float PanelW = 470f;
    public Flight3DInfo Info = null!;

    public override void _Ready()
    {
        Visible = false;
        MouseFilter = MouseFilterEnum.Stop;

        _box = new SubViewportContainer { Stretch = true, MouseFilter = MouseFilterEnum.Ignore };
        AddChild(_box);
        // The view starts with rendering disabled; ShowGlobe switches it to Always and HideGlobe
        // switches it back.
        _vp = new SubViewport { OwnWorld3D = true, Msaa3D = Viewport.Msaa.Msaa4X,
            RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled };
        _box.AddChild(_vp);

        _cam = new Camera3D { Fov = 40f, Near = 0.01f, Far = 100f,
            Environment = new Godot.Environment { BackgroundMode = Godot.Environment.BGMode.Color,
                BackgroundColor = Bg, AmbientLightSource = Godot.Environment.AmbientSource.Color,
                AmbientLightColor = new Color(0.42f, 0.43f, 0.47f, 1f) }, Current = true };
        _vp.AddChild(_cam);
        // The light is a child of the camera, so it turns with it and lights whichever side is
        // being viewed.
        _cam.AddChild(new DirectionalLight3D { LightEnergy = 0.75f, ShadowEnabled = false });

        _globeMat = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.55f, 0.55f, 0.58f, 1f),
            Roughness = 1f, MetallicSpecular = 0f,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
        };
        _vp.AddChild(new MeshInstance3D { Mesh = GlobeMesh(), MaterialOverride = _globeMat });

        _overlay = new Control { MouseFilter = MouseFilterEnum.Ignore };
        // Subclasses draw into _overlay by overriding DrawOverlay; _Process queues a redraw every
        // visible frame.
        _overlay.Draw += DrawOverlay;
        AddChild(_overlay);
    }

    protected virtual void DrawOverlay() { }

    /// <summary>Unit sphere mesh. North up (+Y, V coord 0 → image top),
    /// longitude running from −180° to +180° across U.</summary>
    protected static ArrayMesh GlobeMesh(int nLon = 144, int nLat = 72, float radius = 1f)
    {
        // The seam column is duplicated so U runs fully from 0 to 1; the defaults give 145 × 73 =
        // 10585 vertices.
        var verts = new Vector3[(nLon + 1) * (nLat + 1)];
        var norms = new Vector3[verts.Length];
        var uvs = new Vector2[verts.Length];
        for (int j = 0; j <= nLat; j++)
        {
            // Latitude falls from +π/2 at j = 0 to −π/2 at j = nLat, which puts north at V = 0.
            double lat = Math.PI / 2 - Math.PI * j / nLat;
            for (int i = 0; i <= nLon; i++)
            {
                double lon = -Math.PI + 2 * Math.PI * i / nLon;
                int k = j * (nLon + 1) + i;
                // The normal is the unit direction, and the vertex is that normal scaled by
                // radius.
                norms[k] = MoonScene.V(MoonFrame.Direction(lat, lon));
                verts[k] = norms[k] * radius;
                uvs[k] = new Vector2((float)i / nLon, (float)j / nLat);
            }
        }
        var tris = new List<int>();
        for (int j = 0; j < nLat; j++)
            for (int i = 0; i < nLon; i++)
            {
                // a and b lie on row j, c and d directly below on row j+1; each quad becomes
                // triangles a-b-c and b-d-c, so the defaults give 144 × 72 × 6 = 62208 indices.
                int a = j * (nLon + 1) + i, b = a + 1, c = a + nLon + 1, d = c + 1;
                tris.AddRange(new[] { a, b, c, b, d, c });
            }
        var arrays = new Godot.Collections.Array();
        // The array is sized to ArrayType.Max so every slot index exists; slots not set here stay
        // null.
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = verts;
        arrays[(int)Mesh.ArrayType.Normal] = norms;
        arrays[(int)Mesh.ArrayType.TexUV] = uvs;
        arrays[(int)Mesh.ArrayType.Index] = tris.ToArray();
        var mesh = new ArrayMesh();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
        return mesh;
    }

    protected void ShowGlobe(double lat, double lon)
    {
        // The camera sits 0.35 rad north of the target latitude; for example, lat 1.2 gives 1.55,
        // which is clamped to 1.3.
        _yaw = lon; _pitch = Math.Clamp(lat + 0.35, -1.3, 1.3);
        _dist = 3.4;
        // Names are built only on the first call that has a catalog, using a per-kind diameter
        // threshold; Apollo sites are always included.
        if (_names.Count == 0 && Info.Catalog != null)
        {
            foreach (var f in Info.Catalog.All)
                if (f.Kind switch
                {
                    FeatureKind.Sea => f.DiameterKm >= 150,
                    FeatureKind.Crater => f.DiameterKm >= 180,
                    FeatureKind.Apollo => true,
                    FeatureKind.Mountain => f.DiameterKm >= 400,
                    _ => false,
                })
                    _names.Add(f);
            _names.Sort((a, b) => b.DiameterKm.CompareTo(a.DiameterKm));
        }
        Visible = true;
        _vp.RenderTargetUpdateMode = SubViewport.UpdateMode.Always;
    }

    protected void HideGlobe()
    {
        Visible = false;
        _vp.RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled;
        // Clearing the drag flag stops a button release missed while hidden from leaving a drag
        // active.
        _dragging = false;
    }

    public override void _Process(double delta)
    {
        if (!Visible) return;
        var size = Size;
        _box.Position = new Vector2(0, 0);
        // For example, a width of 1280 gives an 810 px globe box, and a width of 500 gives 100 px.
        _box.Size = new Vector2(Math.Max(100, size.X - PanelW), size.Y);
        _overlay.Position = Vector2.Zero;
        _overlay.Size = size;
        // The texture is only reassigned when Map changes; the albedo turns white so the grey base
        // colour no longer tints the map.
        if (Map != null && _globeMat.AlbedoTexture != Map)
        {
            _globeMat.AlbedoTexture = Map;
            _globeMat.AlbedoColor = Colors.White;
        }
        PlaceCamera();
        _overlay.QueueRedraw();
    }

    protected void PlaceCamera()
    {
        var size = Size;
        // The box width is recomputed here as well, so calling PlaceCamera outside _Process uses
        // the same layout.
        _box.Size = new Vector2(Math.Max(100, size.X - PanelW), size.Y);
        // The camera sits at latitude _pitch, longitude _yaw and _dist radii out, looking at the
        // centre with +Y up.
        Vec3d d = MoonFrame.Direction(_pitch, _yaw) * _dist;
        _cam.LookAtFromPosition(MoonScene.V(d), Vector3.Zero, Vector3.Up);
    }

    public override void _Draw()
        => DrawRect(new Rect2(Vector2.Zero, Size), Bg);

    // ---------------- interaction & rendering helpers ----------------

    protected void Zoom(double f) => _dist = Math.Clamp(_dist * f, 1.25, 9);

    /// <summary>
    /// This is the surface direction under the box centre, because the camera looks along it at the
    /// origin.
    /// </summary>
    protected Vec3d Crosshair => MoonFrame.Direction(_pitch, _yaw);

    /// <summary>Surface direction under a screen point, null if the
    /// globe isn't there.</summary>
    protected Vec3d? GlobeAt(Vector2 screen)
    {
        // The point is converted into box-local pixels; points outside the globe box get no hit.
        var p = screen - _box.Position;
        if (p.X < 0 || p.Y < 0 || p.X > _box.Size.X || p.Y > _box.Size.Y) return null;
        var o = _cam.ProjectRayOrigin(p);
        var d = _cam.ProjectRayNormal(p);
        var oc = new Vec3d(o.X, o.Y, o.Z);
        var dd = new Vec3d(d.X, d.Y, d.Z);
        // This intersects the ray with the unit sphere using the half-b form of the quadratic, so
        // disc = b² − c. For example, a camera at (0, 0, 3.4) looking inward gives b = −3.4, c =
        // 10.56, disc = 1, t = 2.4, hitting (0, 0, 1).
        double b = oc.Dot(dd), c = oc.LengthSquared - 1.0;
        double disc = b * b - c;
        if (disc < 0) return null;
        double t = -b - Math.Sqrt(disc);
        // The nearer root must be positive, so spheres behind the ray origin are ignored.
        return t > 0 ? (oc + dd * t).Normalized() : null;
    }

    /// <summary>Shared mouse handling: left-click on the globe or drag to
    /// rotate; the wheel zooms. Returns the clicked surface direction or
    /// null.</summary>
    protected Vec3d? GlobeMouse(InputEvent ev)
    {
        if (ev is InputEventMouseButton mb)
        {
            if (mb.ButtonIndex == MouseButton.Left)
            {
                // A release with no drag counts as a click and returns the surface direction; a
                // release after a drag falls through and returns null.
                _dragging = mb.Pressed;
                if (mb.Pressed) { _pressAt = mb.Position; _moved = false; }
                else if (!_moved) return GlobeAt(mb.Position);
            }
            else if (mb.Pressed && mb.ButtonIndex == MouseButton.WheelUp) Zoom(0.9);
            else if (mb.Pressed && mb.ButtonIndex == MouseButton.WheelDown) Zoom(1.1);
            // Every mouse-button event is consumed here, including buttons this code does not
            // otherwise handle.
            AcceptEvent();
        }
        else if (ev is InputEventMouseMotion mm && _dragging)
        {
            // Once the pointer passes 5 px, the flag stays set until the next press, even if it
            // returns.
            if ((mm.Position - _pressAt).Length() > 5) _moved = true;
            if (_moved)
            {
                // Each pixel is 0.006 rad, so a 100 px drag turns 0.6 rad; yaw is not bounded.
                _yaw -= mm.Relative.X * 0.006;
                _pitch = Math.Clamp(_pitch + mm.Relative.Y * 0.006, -1.45, 1.45);
                AcceptEvent();
            }
        }
        return null;
    }

    /// <summary>Keyboard rotate/zoom (+/− and WASD). True if consumed.</summary>
    protected bool GlobeKey(Key key)
    {
        switch (key)
        {
            // The in and out factors are near inverses (0.85 × 1.18 ≈ 1.003), so one press each
            // way almost restores the distance.
            case Key.Equal or Key.KpAdd: Zoom(0.85); return true;
            case Key.Minus or Key.KpSubtract: Zoom(1.18); return true;
            case Key.W: _pitch = Math.Clamp(_pitch + 0.08, -1.45, 1.45); return true;
            case Key.S: _pitch = Math.Clamp(_pitch - 0.08, -1.45, 1.45); return true;
            case Key.A: _yaw -= 0.08; return true;
            case Key.D: _yaw += 0.08; return true;
        }
        return false;
    }

    /// <summary>Gamepad pan (either stick) + triggers to zoom.</summary>
    protected void PadGlobe(PadState pad, double dt)
    {
        // Both sticks add together; at full deflection yaw moves 1.8 rad/s and pitch 1.4 rad/s.
        _yaw -= (GamepadMapper.Axis(pad.RX) + GamepadMapper.Axis(pad.LX)) * 1.8 * dt;
        _pitch = Math.Clamp(_pitch - (GamepadMapper.Axis(pad.RY) + GamepadMapper.Axis(pad.LY)) * 1.4 * dt,
            -1.45, 1.45);
        // The left trigger gives positive z and zooms out, the right trigger zooms in. The
        // exponential makes the rate a fixed ratio: a full trigger scales distance by e^1.5 ≈ 4.5
        // per second.
        double z = GamepadMapper.Trigger(pad.LT) - GamepadMapper.Trigger(pad.RT);
        if (z != 0) Zoom(Math.Exp(z * 1.5 * dt));
    }

    /// <summary>
    /// This uses the same globe-radius units and angles as PlaceCamera.
    /// </summary>
    protected Vec3d CamPos => MoonFrame.Direction(_pitch, _yaw) * _dist;

    /// <summary>Project a fixed-frame point (m) to overlay screen space.</summary>
    protected Vector2 Screen(Vec3d fixedM)
        => _cam.UnprojectPosition(MoonScene.V(fixedM / MoonFrame.Radius))
            + _box.Position;

    /// <summary>Hidden behind the sphere from this vantage?</summary>
    protected bool Behind(Vec3d fixedM)
    {
        // The segment c + t·d runs from the camera (t = 0) to the point (t = 1), and is tested
        // against the unit sphere. The point is hidden when the first hit comes before t = 0.999;
        // the margin keeps a near-side surface point, whose own hit is at t ≈ 1, visible.
        var p = fixedM / MoonFrame.Radius;
        var c = CamPos;
        var d = p - c;
        double a = d.LengthSquared, b = 2 * c.Dot(d), q = c.LengthSquared - 1.0;
        double disc = b * b - 4 * a * q;
        if (disc <= 0) return false;
        double t = (-b - Math.Sqrt(disc)) / (2 * a);
        return t > 0 && t < 0.999;
    }

    protected void Curve(IReadOnlyList<Vec3d> pts, Color col, float width)
    {
        // Points are grouped into runs that share visibility; hidden runs are drawn 1.2 px wide at
        // 28% of the colour's alpha.
        var run = new List<Vector2>();
        bool? hiddenRun = null;
        void Flush()
        {
            if (run.Count >= 2)
                _overlay.DrawPolyline(run.ToArray(),
                    hiddenRun!.Value ? new Color(col, 0.28f * col.A) : col,
                    hiddenRun.Value ? 1.2f : width, true);
            run.Clear();
        }
        foreach (var p in pts)
        {
            bool hid = Behind(p);
            var s = Screen(p);
            // When visibility flips, the previous run's last point starts the new run, so the two
            // pieces join without a gap.
            if (hiddenRun.HasValue && hid != hiddenRun)
            {
                Vector2 last = run.Count > 0 ? run[^1] : s;
                Flush();
                run.Add(last);
            }
            hiddenRun = hid;
            run.Add(s);
        }
        // The last run is flushed here; runs with fewer than two points draw nothing.
        Flush();
    }

    /// <summary>Marker dot or ring (dimmed when behind) with label.</summary>
    protected void Marker(Vec3d fixedM, Color col, float radius, string? label = null,
        bool ring = false)
    {
        bool hid = Behind(fixedM);
        var s = Screen(fixedM);
        // Hidden markers are drawn at 35% alpha; the dot form draws a shadow disc 1.5 px larger
        // underneath.
        var c = hid ? new Color(col, 0.35f) : col;
        if (ring) _overlay.DrawArc(s, radius, 0, Mathf.Tau, 24, c, 2.5f, true);
        else { _overlay.DrawCircle(s, radius + 1.5f, Shadow); _overlay.DrawCircle(s, radius, c); }
        if (label != null)
            Label(label, s + new Vector2(radius + 4, -radius - 14), 14, c);
    }

    /// <summary>HUD-style label: dark outline + colour, native size.</summary>
    protected void Label(string s, Vector2 p, int size, Color col)
    {
        Font f = Gfx.Font;
        // p is the label's top-left corner, so the baseline is moved down by the font ascent.
        Vector2 b = p + new Vector2(0, f.GetAscent(size));
        _overlay.DrawStringOutline(f, b, s, 0, -1, size, 4, Shadow);
        _overlay.DrawString(f, b, s, fontSize: size, modulate: col);
    }

    /// <summary>Wireframe grid: equator, four meridians and the north
    /// marker, plus front-hemisphere feature names.</summary>
    protected void DrawGrid()
    {
        var ring = new List<Vec3d>();
        // The equator uses 121 samples, and the last one repeats the first to close the loop.
        for (int i = 0; i <= 120; i++)
            ring.Add(MoonFrame.Direction(0, 2 * Math.PI * i / 120) * MoonFrame.Radius);
        Curve(ring, GridCol, 1.2f);
        foreach (double lon in new[] { 0.0, Math.PI / 2, Math.PI, -Math.PI / 2 })
        {
            var m = new List<Vec3d>();
            for (int i = 0; i <= 60; i++)
                m.Add(MoonFrame.Direction(-Math.PI / 2 + i * Math.PI / 60, lon)
                    * MoonFrame.Radius);
            Curve(m, new Color(GridCol, 0.12f), 1.0f);
        }
        // The N label sits 8% of a radius above the north pole and is skipped when the globe hides
        // it.
        var n = Vec3d.UnitY * (MoonFrame.Radius * 1.08);
        if (!Behind(n))
            Label("N", Screen(n) - new Vector2(5, 8), 20, Gfx.Rgb(170, 190, 220, 255));

        // Front-hemisphere named sites (dedup'ed by screen space).
        var c = CamPos.Normalized();
        var placed = new List<Rect2>();
        int drawn = 0;
        foreach (var feature in _names)
        {
            // At most 40 names are drawn. Features whose Dir gives a dot product below 0.25 with
            // the unit camera direction are skipped.
            if (drawn >= 40) break;
            if (feature.Dir.Dot(c) < 0.25) continue;
            var s = Screen(feature.Dir * MoonFrame.Radius);
            int sz = feature.Kind == FeatureKind.Sea ? 13 : 12;
            float w = Gfx.TextWidth(feature.Name, sz);
            // The label box is padded 3 px on each side; a box that overlaps one already placed is
            // skipped, so larger features placed earlier win.
            var rect = new Rect2(s.X - w / 2 - 3, s.Y - 8, w + 6, 16);
            if (placed.Exists(t => t.Intersects(rect))) continue;
            placed.Add(rect);
            drawn++;
            var col = new Color(FeatureLabels.KindColor(feature.Kind), 0.85f);
            Label(feature.Name, new Vector2(s.X - w / 2, s.Y - 8), sz, col);
        }
    }

    protected void DrawCrosshair(string hint)
    {
        // The box centre is where Crosshair projects on screen.
        var p = _box.Position + _box.Size / 2;
        var col = new Color(SiteCol, 0.9f);
        foreach (var d in new[] { Vector2.Right, Vector2.Left, Vector2.Up, Vector2.Down })
        {
            // Each arm runs 5–16 px from the centre, with a 4 px shadow line under the 2 px
            // coloured line.
            _overlay.DrawLine(p + d * 5, p + d * 16, Shadow, 4);
            _overlay.DrawLine(p + d * 5, p + d * 16, col, 2);
        }
        var (lat, lon) = MoonFrame.LatLon(Crosshair);
        // The centre reads as a catalogued feature when one is under it,
        // with the coordinates on the second line; otherwise coordinates
        // and the hint.
        string? place = PlanReview.Place(Crosshair, Info.Catalog);
        string line1 = place ?? PlanReview.LatLon(lat, lon);
        string line2 = place != null ? PlanReview.LatLon(lat, lon) : hint;
        // The backing box fits the wider of the two lines plus 12 px.
        float w = Math.Max(Gfx.TextWidth(line1, 12), Gfx.TextWidth(line2, 12)) + 12;
        _overlay.DrawRect(new Rect2(p + new Vector2(18, 8), new Vector2(w, 38)),
            new Color(0, 0, 0, 0.7f));
        Gfx.Text(_overlay, line1, p.X + 24, p.Y + 11, 12, col);
        Gfx.Text(_overlay, line2, p.X + 24, p.Y + 27, 12, new Color(col, 0.75f));
    }

    /// <summary>Orbit polyline: ellipse sampled over one period (or a
    /// fixed span for hyperbolae), cut off where it meets the surface.</summary>
    protected static List<Vec3d> Path(Vec3d r, Vec3d v, double mu, double? span = null)
    {
        var el = Orbit3D.Elements(r, v, mu);
        // An explicit span wins; otherwise the period is used, or 7200 s when the period is not
        // finite. With 7200 s this gives 240 steps of 30 s; a 600 s span gives 20, which is raised
        // to 24.
        double T = span ?? (double.IsFinite(el.Period) ? el.Period : 7200);
        int nPts = Math.Clamp((int)(T / 30), 24, 360);
        var pts = new List<Vec3d>(nPts + 1);
        for (int i = 0; i <= nPts; i++)
        {
            var (rr, _) = Orbit3D.Kepler(r, v, T * i / nPts, mu);
            // The first sample below the surface is pulled onto the surface, and sampling stops,
            // so the path ends at the impact point.
            if (rr.Length < MoonFrame.Radius)
            {
                pts.Add(rr.Normalized() * MoonFrame.Radius);
                break;
            }
            pts.Add(rr);
        }
        return pts;
    }

    protected static double Tilt(double inc) => TargetOrbit.Tilt(inc);

    protected static bool Westward(double inc) => TargetOrbit.Westward(inc);

    protected static string Lon(double lon)
    {
        double d = lon / MoonFrame.Deg;
        // The absolute value in degrees is shown with no decimals; the suffix is E for zero or
        // positive and W otherwise.
        return $"{Fmt.F(System.Math.Abs(d), 0)}°{(d >= 0 ? "E" : "W")}";
    }

    protected void Button(Rect2 br, string text, bool selected, bool off, bool primary = false)
    {
        // An enabled primary button gets a green fill and green-tinted edge; a selected button
        // uses Sel and Edge instead.
        var fill = primary && !off ? Gfx.Rgb(20, 44, 34, 255) : Gfx.Rgb(20, 26, 44, 255);
        _overlay.DrawRect(br, selected ? Sel : fill);
        _overlay.DrawRect(br, selected ? Edge
            : (primary && !off ? new Color(TargetCol, 0.7f) : Gfx.Rgb(60, 72, 96, 255)), false, 1.2f);
        // Text wider than the button minus 8 px drops to size 12, with a 9 px instead of 7 px top
        // offset.
        int size = Gfx.TextWidth(text, 14) > br.Size.X - 8 ? 12 : 14;
        float x = br.Position.X + (br.Size.X - Gfx.TextWidth(text, size)) / 2;
        Gfx.Text(_overlay, text, x, br.Position.Y + (size == 14 ? 7 : 9), size,
            off ? Dim : TextCol);
    }
}
