/*
 * Runs a free-flying camera over the Moon: each frame it turns latitude, longitude, altitude,
 * heading and pitch into a Moon-frame position above the sampled ground, then passes that position
 * to the terrain, rock and label views. Each frame the camera is driven by exactly one of three
 * sources: the fly-down ladder, the single-screenshot wait, or held keyboard and gamepad input,
 * with mouse and key events handled separately. Command-line options read once in _Ready set the
 * start site, position, altitude and view angles. Both scripted modes wait until terrain and rocks
 * report nothing pending for several consecutive frames before saving an image, then quit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Godot;
using LunarLander.Core3D;

namespace LunarLander.Moon3D;

/// <summary>
/// Free flight above the lunar surface: terrain detail follows the camera down as it descends,
/// so any part on screen can be inspected at metre resolution. <c>--fly-down</c> descends a fixed
/// height ladder (with <c>--shots DIR</c> writing one screenshot per height); <c>--screenshot FILE</c>
/// saves a single frame once loading has settled.
/// </summary>
public partial class Explorer3D : Node3D
{
    IHeightSource _heights = null!;
    bool _realData;
    TerrainView _terrain = null!;
    RockView _rocks = null!;
    Camera3D _camera = null!;
    DirectionalLight3D _sun = null!;
    Label _hud = null!;
    FeatureLabels _labels = null!;
    bool _labelsOn = true;
    /// <summary>
    /// Altitudes in metres visited in order by FlyDownStep; the head is the current target, it is
    /// dequeued once its level settles, and an empty queue ends the run.
    /// </summary>
    readonly Queue<double> _shotAlts = new([100000, 10000, 1000, 100, 10, 1]);

    /// <summary>
    /// Angles are radians and altitude is metres above the sampled ground; heading 0 faces north
    /// and grows toward east, so the default 1.5π faces west, pitched 25 degrees down.
    /// </summary>
    double _lat, _lon, _alt = 100000, _heading = 1.5 * Math.PI, _pitch = -25.0 * Math.PI / 180;
    string _site = "";
    Vec3d _camPos;
    bool _dragging, _flyDown;
    string? _shotDir, _shotPath;
    /// <summary>
    /// Counts consecutive frames with no pending terrain or rock work; any frame with pending work
    /// resets it.
    /// </summary>
    int _settle;
    double _fpsAccum;
    int _fpsFrames;

    static Godot.Vector3 V(Vec3d v) => MoonScene.V(v);

    public override void _Ready()
    {
        DisplayServer.WindowSetTitle("Lunar Lander - Moon explorer");
        string[] args = OS.GetCmdlineUserArgs();
        // Returns the argument after a flag, or null when the flag is absent or is the last
        // argument.
        string? Opt(string name) { int k = Array.IndexOf(args, name); return k < 0 || k + 1 >= args.Length ? null : args[k + 1]; }
        _flyDown = Array.IndexOf(args, "--fly-down") >= 0;
        int si = Array.IndexOf(args, "--shots");
        if (si >= 0 && si + 1 < args.Length) _shotDir = args[si + 1];
        _shotPath = Opt("--screenshot");
        // Scripted runs uncap the frame rate and turn off vsync so measured fps and settle time
        // are not tied to the display refresh.
        if (_flyDown || _shotPath != null) { Engine.MaxFps = 0; DisplayServer.WindowSetVsyncMode(DisplayServer.VSyncMode.Disabled); }
        _heights = MoonScene.LoadHeights(out _realData);
        _sun = MoonScene.AddEnvironment(this);
        _terrain = new TerrainView { Heights = _heights, Material = MoonScene.TerrainMaterial() };
        AddChild(_terrain);
        // Rocks exist only when the height source is a LayeredHeight; otherwise the rock view gets
        // null.
        _rocks = new RockView { Rocks = (_heights as LayeredHeight)?.Rocks, Heights = _heights, Terrain = _terrain };
        AddChild(_rocks);
        _labels = new FeatureLabels { Catalog = MoonScene.LoadFeatures(), Heights = _heights };
        AddChild(_labels);
        if (Array.IndexOf(args, "--no-labels") >= 0) { _labelsOn = false; }
        // Clip planes are reset every frame by MoonScene.SetClip from the altitude.
        _camera = new Camera3D { Near = 10f, Far = 1e7f, Fov = 60f, Current = true };
        AddChild(_camera);
        var hudLayer = new CanvasLayer(); AddChild(hudLayer);
        _hud = new Label { Position = new Godot.Vector2(12, 10) };
        _hud.AddThemeFontSizeOverride("font_size", 15);
        _hud.AddThemeColorOverride("font_shadow_color", Colors.Black);
        hudLayer.AddChild(_hud);
        // Site 0 is the default; the options below run afterwards so they override it, and --at
        // clears the site name because the position no longer matches it.
        GoToSite(0);
        // Invariant culture makes "12.5" parse the same under any system locale; --site is 1-based
        // and clamped into the site table.
        var inv = CultureInfo.InvariantCulture;
        { string? o = Opt("--site"); if (o != null) GoToSite(Math.Clamp(int.Parse(o) - 1, 0, LandingSites.Apollo.Length - 1)); }
        { string? o = Opt("--at"); if (o != null) { string[] p = o.Split(','); _lat = double.Parse(p[0], inv) * MoonFrame.Deg; _lon = double.Parse(p[1], inv) * MoonFrame.Deg; _site = ""; } }
        { string? o = Opt("--alt"); if (o != null) _alt = double.Parse(o, inv); }
        { string? o = Opt("--heading"); if (o != null) _heading = double.Parse(o, inv) * MoonFrame.Deg; }
        { string? o = Opt("--pitch"); if (o != null) _pitch = double.Parse(o, inv) * MoonFrame.Deg; }
    }

    /// <summary>Sun direction fixed relative to the first landing site: 12 degrees above its
    /// eastern horizon. It does not follow the camera, so flying across patches keeps the
    /// same fixed-world sunlight as the other Moon views.</summary>
    Vec3d SunDirection()
    {
        var (_, la, lo) = LandingSites.Apollo[0];
        var dir = MoonFrame.DirectionDeg(la, lo);
        var east = MoonFrame.Tangents(dir).Item1;
        // π/15 is 12 degrees; weighting east by its cosine and local up by its sine gives a
        // direction 12 degrees above that site's eastern horizon.
        const double tilt = Math.PI / 15;
        return (east * Math.Cos(tilt) + dir * Math.Sin(tilt)).Normalized();
    }

    void GoToSite(int i)
    {
        var (name, la, lo) = LandingSites.Apollo[i];
        _lat = la * MoonFrame.Deg; _lon = lo * MoonFrame.Deg; _site = name;
    }

    public override void _UnhandledInput(InputEvent ev)
    {
        if (ev is InputEventKey k && k.Pressed && !k.Echo)
        {
            if (k.Keycode == Key.Escape) { GetTree().ChangeSceneToFile("res://Launcher.tscn"); return; }
            if (k.Keycode == Key.K) { _labelsOn = !_labelsOn; return; }
            // Keys 1 to 6 map to site indices 0 to 5.
            if (k.Keycode >= Key.Key1 && k.Keycode <= Key.Key6) { GoToSite((int)(k.Keycode - Key.Key1)); return; }
        }
        else if (ev is InputEventJoypadButton jb && jb.Pressed && jb.ButtonIndex == JoyButton.Back)
            { GetTree().ChangeSceneToFile("res://Launcher.tscn"); return; }
        else if (ev is InputEventMouseButton mb)
        {
            // Dragging lasts while either mouse button is held.
            if (mb.ButtonIndex is MouseButton.Left or MouseButton.Right) _dragging = mb.Pressed;
            // The wheel factors 0.8 and 1.25 are reciprocals, so one notch up then one down
            // returns to the same altitude.
            if (mb.Pressed && mb.ButtonIndex == MouseButton.WheelUp) _alt *= 0.8;
            if (mb.Pressed && mb.ButtonIndex == MouseButton.WheelDown) _alt *= 1.25;
        }
        else if (ev is InputEventMouseMotion mm && _dragging)
        {
            _heading += mm.Relative.X * 0.004;
            // Pitch stays within ±1.5 rad (about 86 degrees) so the view never lines up with the
            // up vector given to Basis.LookingAt.
            _pitch = Math.Clamp(_pitch - mm.Relative.Y * 0.004, -1.5, 1.5);
        }
    }

    /// <summary>
    /// Yields 0 or 1, so subtracting an opposing pair gives -1, 0 or 1.
    /// </summary>
    static double EitherHeld(Key a, Key b) => (Input.IsKeyPressed(a) || Input.IsKeyPressed(b)) ? 1 : 0;

    // Keyboard hold (W/S/A/D, arrows, R/F or Shift/Ctrl) plus gamepad sticks + triggers, polled each frame.
    void ApplyHeldInput(double dt)
    {
        double fwd = EitherHeld(Key.W, Key.Up) - EitherHeld(Key.S, Key.Down);
        double right = EitherHeld(Key.D, Key.Right) - EitherHeld(Key.A, Key.Left);
        double climb = EitherHeld(Key.R, Key.Shift) - EitherHeld(Key.F, Key.Ctrl);
        double look = 0, pitchAx = 0;
        // Stick values from every known pad add onto the keyboard values, so an axis can exceed 1.
        foreach (int p in Input.GetConnectedJoypads())
        {
            if (!Input.IsJoyKnown(p)) continue;
            fwd -= DeadZone(Input.GetJoyAxis(p, JoyAxis.LeftY));
            right += DeadZone(Input.GetJoyAxis(p, JoyAxis.LeftX));
            look += DeadZone(Input.GetJoyAxis(p, JoyAxis.RightX));
            pitchAx += DeadZone(Input.GetJoyAxis(p, JoyAxis.RightY));
            climb += Input.GetJoyAxis(p, JoyAxis.TriggerRight) - Input.GetJoyAxis(p, JoyAxis.TriggerLeft);
        }
        _heading += look * 1.8 * dt;
        _pitch = Math.Clamp(_pitch - pitchAx * 1.2 * dt, -1.5, 1.5);
        // Climb is exponential: a full climb held for one second multiplies altitude by e^1.5 ≈
        // 4.5, bounded to 0.5 m to 3000 km.
        _alt = Math.Clamp(_alt * Math.Exp(1.5 * climb * dt), 0.5, 3.0e6);
        // Ground speed scales with altitude, 0.8 altitudes per second: 800 m/s at 1000 m, never
        // below 4 m/s.
        double speed = Math.Max(_alt, 5) * 0.8;
        // Rotates forward/right input by the heading into north and east metres for this frame.
        double dNorth = (fwd * Math.Cos(_heading) - right * Math.Sin(_heading)) * speed * dt;
        double dEast = (fwd * Math.Sin(_heading) + right * Math.Cos(_heading)) * speed * dt;
        // Latitude stays within ±1.55 rad so cos(lat) in the longitude step below never reaches
        // zero.
        _lat = Math.Clamp(_lat + dNorth / MoonFrame.Radius, -1.55, 1.55);
        _lon += dEast / (MoonFrame.Radius * Math.Cos(_lat));
    }

    /// <summary>
    /// Inputs under 0.2 read as 0; above that the range is rescaled to start at 0, so 0.6 gives
    /// (0.6 - 0.2) / 0.8 = 0.5.
    /// </summary>
    static double DeadZone(float v) => Math.Abs(v) < 0.2 ? 0 : (v - Math.Sign(v) * 0.2) / 0.8;

    public override void _Process(double delta)
    {
        if (_flyDown) FlyDownStep(delta); else if (_shotPath != null) ShotStep(); else ApplyHeldInput(delta);
        var n = MoonFrame.Direction(_lat, _lon);
        double ground = _heights.Height(_lat, _lon);
        // Altitude is added on top of the local ground height, so the camera keeps its height
        // above terrain while moving.
        _camPos = n * (MoonFrame.Radius + ground + _alt);
        var (east, north) = MoonFrame.Tangents(n);
        var dir = ((north * Math.Cos(_heading) + east * Math.Sin(_heading)) * Math.Cos(_pitch)
            + n * Math.Sin(_pitch));
        // The camera node stays at the scene origin and only rotates; the Moon-frame position
        // reaches the views through UpdateView.
        _camera.Position = Godot.Vector3.Zero;
        _camera.Basis = Basis.LookingAt(V(dir).Normalized(), V(n).Normalized());
        MoonScene.SetClip(_camera, _alt, 0, double.MaxValue, 0);
        _terrain.UpdateView(_camPos);
        _rocks.UpdateView(_camPos);
        if (_labelsOn) _labels.UpdateView(_camPos, _camera, delta); else _labels.HideAll();
        MoonScene.PointSun(_sun, SunDirection());
        // Shadow range is 30 times altitude within 300 m to 40 km, so 100 m altitude gives 3000 m.
        _sun.DirectionalShadowMaxDistance = (float)Math.Clamp(_alt * 30, 300, 40_000);
        _fpsAccum += delta; _fpsFrames++;
        UpdateHud(ground);
    }

    void UpdateHud(double ground)
    {
        string data = _realData
            ? "LRO LOLA + SLDEM2015 elevation (NASA, PDS), procedural detail"
            : MoonScene.NoDataText;
        _hud.Text =
            $"MOON EXPLORER - free camera\n{_site}\n" +
            $"lat {_lat / MoonFrame.Deg:+0.000;-0.000} deg   lon {_lon / MoonFrame.Deg:+0.000;-0.000} deg\n" +
            $"altitude {FmtAlt(_alt)}   ground {ground:N0} m (vs 1737.4 km)\n" +
            $"chunks {_terrain.DrawnCount} drawn / {_terrain.CachedCount} cached / {_terrain.Pending} pending   {Godot.Engine.GetFramesPerSecond():0} fps\n{data}\n\n" +
            "W/S A/D move   drag look   wheel or R/F climb/descend   1-6 Apollo sites   K names   Esc menu\n" +
            "gamepad: left stick move, right stick look, RT/LT climb/descend, Back menu";
    }

    /// <summary>
    /// 12345 shows as "12.3 km", 250 as "250 m" and 0.5 as "0.50 m".
    /// </summary>
    static string FmtAlt(double m) => m >= 10000 ? $"{m / 1000:N1} km" : m >= 100 ? $"{m:N0} m" : $"{m:N2} m";

    // Fly-down benchmark: descend exponentially through a height ladder; each level holds until
    // terrain and rocks have finished loading, then `--shots DIR` saves a screenshot (when DIR
    // is set) and moves on.
    void FlyDownStep(double delta)
    {
        if (_shotAlts.Count == 0)
        {
            // Average fps is total frames over total seconds; the tiny floor avoids division by
            // zero.
            GD.Print($"fly-down done, average {_fpsFrames / Math.Max(_fpsAccum, 1e-9):0} fps over {_fpsFrames} frames");
            GetTree().Quit();
            return;
        }
        double target = _shotAlts.Peek();
        // Altitude shrinks by e^(-2.5·dt) per frame with dt capped at 0.05 s, so a slow frame
        // cannot overshoot; Max lands exactly on the target, and settling restarts.
        if (_alt > target)
        {
            _alt = Math.Max(target, _alt * Math.Exp(-2.5 * Math.Min(delta, 0.05)));
            _settle = 0;
            return;
        }
        // Five consecutive frames with nothing pending count as loaded.
        _settle = _terrain.Pending <= 0 && _rocks.Pending <= 0 ? _settle + 1 : 0;
        if (_settle >= 5)
        {
            if (!string.IsNullOrEmpty(_shotDir))
            {
                Directory.CreateDirectory(_shotDir);
                // Target 1000 formats to "alt_0001000.0m.png" and the replace trims it to
                // "alt_0001000m.png".
                string path = Path.Combine(_shotDir, FormattableString.Invariant($"alt_{target:0000000.0}m.png").Replace(".0m", "m"));
                GetViewport().GetTexture().GetImage().SavePng(path);
                GD.Print($"shot {path}: {_terrain.DrawnCount} chunks drawn, {_terrain.CachedCount} cached");
            }
            // After the 1 m level the queue is empty and the next frame prints the average and
            // quits.
            _shotAlts.Dequeue();
            _settle = 0;
        }
    }

    void ShotStep()
    {
        // Unlike fly-down, this mode leaves the camera still and waits ten settled frames.
        _settle = _terrain.Pending <= 0 && _rocks.Pending <= 0 ? _settle + 1 : 0;
        if (_settle >= 10)
        {
            // Only called when _shotPath is set, so the path is non-null here.
            GetViewport().GetTexture().GetImage().SavePng(_shotPath!);
            GetTree().Quit();
        }
    }
}
