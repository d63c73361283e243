using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;
using LunarLander.Core;
using LunarLander.Core3D;

namespace LunarLander.Moon3D;

/// <summary>
/// The lunar descent over real terrain with Apollo-style instruments.
/// Main scene: navball + HUD + map.
/// </summary>
public partial class Flight3D : Node3D
{
	IHeightSource _heights;
	bool _realData;
	int _site = 2, _settle;
	// a launcher site below zero picks one at random
	bool _randomSite;
	// kilograms over the default propellant
	double _extraFuel;
	string _scenario = "pdi";
	static readonly string[] Scenarios = { "pdi", "orbit", "final" };
	public enum Lighting { Realistic, FollowSun, FullBright }
	Lighting _lighting = Lighting.FollowSun;
	static readonly string[] LightingNames = { "realistic", "sun follows you", "full bright" };
	string _shotPath;
	double _shotWait;
	ulong _startMs;
	double _predMs, _passMs, _terrainMs;
	Sim3D _sim;
	TerrainView _terrain;
	RockView _rocks;
	Camera3D _camera;
	DirectionalLight3D _sun, _earthshine, _fill;
	Godot.Environment _env;
	LmModel _lm;
	DustView _dust;
	FeatureLabels _labels;
	static readonly string[] MapNames = { "orbit map", "ground track (regional)", "ground track (whole Moon)", "no map" };
	ImmediateMesh _orbitMesh;
	ShaderMaterial _orbitMat;
	double _ribbonReach;
	readonly List<(Vec3d Pos, Color Col)> _ribbon = new();
	MeshInstance3D _beacon, _impact;
	Label3D _targetLabel, _impactLabel;
	Hud3DView _hud;
	ApMenuView _menuView;
	NavballView _navball;
	CockpitView _cockpitView;
	FlybyPickerView _picker;
	OrbitPlannerView _planner;
	OrbitSetupView _setup;
	bool _setupAtStart;
	string _setupOpts;   // setup, burn, row, go
	StartOrbit _customStart;
	(string Name, Vec3d Pos)? _customSite;
	bool _customNoSite;
	TransferPanelView _transferView;
	/// <summary>
	/// The ages start at 1e9 so they read as "long ago" and no recent flash shows at launch.
	/// </summary>
	double _transferAge = 1e9, _flybyAge = 1e9;
	bool _plannerWasPaused;
	string _plannerAtStart;
	ManeuverNode3D _guideNode;   // the launch correction, kept while the craft waits
	HelpView _help;
	MeshInstance3D _flybyMarker;
	Label3D _flybyLabel;
	bool _trackView;
	GroundTrackView _track;
	Task<RgbPixels> _mapJob;
	Guide3DView _guideView;
	Autopilot3D _ap = new();
	double _infoAge = 1e9;       // since the last extra info line (NAV/MAN)
	double _menuAge;
	double _cueAge = 1e9;        // since the braking cue was last computed
	/// <summary>
	/// Keyed by the node-editing key; a key's clock runs while it is held and is dropped on release.
	/// </summary>
	readonly Dictionary<string, double> _nodeHold = new(); // seconds each node key has been held
	readonly NodeAim _nodeAim = new();         // the node display's ON TARGET memory
	bool _rateMode = true;       // the stick commands a turn rate and holds the attitude on release
	MeshInstance3D _nodeMarker;
	MeshInstance3D _arrow;
	StandardMaterial3D _arrowMat;
	Label3D _nodeLabel;
	// cockpit view and its head look
	bool _cockpit;
	double _headYaw, _headPitch, _cockpitFov = 70;   // C: the cockpit's field of view; dragging turns the head
	const double CockpitLookDown = 0.3490658503988659;   // rad below level — see the HUD
	TankerModel _tankerModel;
	Label3D _tankerLabel;
	// The optional verbs are troubleshooting, not cockpit bumps — nothing on until asked.
	bool _dockView;
	bool _padTranslate;
	Minimap3DView _minimap;
	Closeup3DView _closeup;
	ForcesView _forces;
	ForceArrows _forceArrows;
	AxisGauges _axisGauges;
	bool _axesOn;
	static readonly string[] ForcesNames = { "off", "panel", "panel + arrows on the LM" };
	bool _camLock;
	bool _lookAround, _lookAroundOpt;
	CanvasLayer _ui, _lookUi;
	Label _lookHint;
	/// <summary>
	/// The index matches ForcesNames, so the order of both must stay in step.
	/// </summary>
	int _forcesMode; // 0 off, 1 panel, 2 panel + arrows ON the craft
	readonly Flight3DInfo _info = new();
	readonly CabinMonitor _cabin = new();
	CabinSound _sound;
	Program3D _lastProgram;   // edge-detect the warning tones
	static readonly string[] CamFrameNames = { "follows your track", "behind the LM", "locked to the ground" };
	ChaseCamera.Frame _camFrame;  // O: Track / Ship / Locked
	double _camYaw;  // radians, screen-left positive
	/// <summary>
	/// The default pitch is 15° in radians.
	/// </summary>
	double _camPitch = 0.2617993877991494, _camDist = 40; // rad / m
	Vec3d _heading;   // the cruise nose direction on screen (tangent, E/N of the site)
	Vec3d _camFixed;
	bool _dragging;
	Prediction3D _pred;
	SitePass? _pass;
	double _predAge = 1e9;   // since the last trajectory prediction (15 a second)
	double _passAge = 1e9;   // since the last search for the next pass over the site (2 a second)
	string _plannerSite;   // --plan-site: fixed handle, display ids vary with refinement
	const string SettingsPath = "user://settings.cfg";
	bool _invertPitch;
	PadState _padPrev = new();
	double _shotAt = -1;
	int _maxFrames = -1;
	// the outcome already entered on the high-score board
	Outcome3D _scored;
	int _frame;
	const string RibbonShader = "\n"
		+ "shader_type spatial;\n"
		+ "render_mode unshaded, blend_mix, depth_draw_never, cull_disabled, shadows_disabled, fog_disabled;\n"
		+ "void fragment() {\n"
		+ "    float d = abs(UV.y * 2.0 - 1.0);\n"
		+ "    float aa = max(fwidth(d), 1e-4);\n"
		+ "    ALBEDO = COLOR.rgb;\n"
		+ "    ALPHA = COLOR.a * (1.0 - smoothstep(1.0 - 1.5 * aa, 1.0, d));\n"
		+ "}";
	void LoadSettings()
	{
		var file = new ConfigFile();
		if (file.Load(SettingsPath) != Error.Ok) return;
		_invertPitch = (bool)file.GetValue("controls_3d", "invert_pitch", false);
		_lighting = (Lighting)Math.Clamp((int)file.GetValue("display_3d", "lighting", 1), 0, 2);
		_info.MapMode = Math.Clamp((int)file.GetValue("display_3d", "map", 0), 0, 3);
		_info.NavballEnabled = (bool)file.GetValue("display_3d", "navball", true);
		_info.LabelsEnabled = (bool)file.GetValue("display_3d", "labels", false);
		_camFrame = (ChaseCamera.Frame)Math.Clamp((int)file.GetValue("display_3d", "camera", 0), 0, 2);
		_forcesMode = Math.Clamp((int)file.GetValue("display_3d", "forces", 0), 0, 2);
		_axesOn = (bool)file.GetValue("display_3d", "axes", false);
		// Rotation is a control: anything but "accel" means rate.
		_rateMode = (string)file.GetValue("controls_3d", "rotation", "rate") != "accel";
	}
	// Writes one display feature back into the shared config for next launch.
	void SaveDisplay(string key, Variant value)
	{
		var file = new ConfigFile();
		file.Load(SettingsPath);
		file.SetValue("display_3d", key, value);
		file.Save(SettingsPath);
	}
	void CycleMap() { _info.MapMode = (_info.MapMode + 1) % 4; SaveDisplay("map", _info.MapMode); _sim.Message = "Map: " + MapNames[_info.MapMode]; }
	void ToggleLabels()
	{
		_info.LabelsEnabled = !_info.LabelsEnabled;
		SaveDisplay("labels", _info.LabelsEnabled);
		_sim.Message = _info.Catalog == null && _info.LabelsEnabled ? "Feature names: no name list installed - run tools/fetch_moon_data.py" : "Feature names " + (_info.LabelsEnabled ? "on" : "off");
	}
	void CycleCamFrame() { _camFrame = (ChaseCamera.Frame)(((int)_camFrame + 1) % 3); SaveDisplay("camera", (int)_camFrame); _sim.Message = "Camera: " + CamFrameNames[(int)_camFrame]; }
	void RecordScore(Sim3D sim)
	{
		var o = sim.Outcome;
		if (o == null) { _scored = null; _info.ScoreResult = null; return; }
		if (ReferenceEquals(o, _scored)) return;
		_scored = o;
		if (!HighScores.Counts(o, sim.HasSite) || !HighScores.Listed(sim.SiteName)) return;
		var board = HighScoreFile.Load();
		var best = board.Best(sim.SiteName, sim.Scenario);
		int slot = board.Add(sim.SiteName, sim.Scenario, ScoreEntry.From(o, DateTime.Now));
		if (_shotPath == null && slot > 0) HighScoreFile.Save(board);   // --shot never writes the real board
		_info.ScoreResult = (slot, best, sim.Scenario);
	}
	void ToggleAxes() { _axesOn = !_axesOn; SaveDisplay("axes", _axesOn); _sim.Message = _axesOn ? "Axis gauges on: velocity and push along the LM's own axes" : "Axis gauges off"; }
	void ToggleCamLock() { _camLock = !_camLock; _sim.Message = _camLock ? "Camera locked: it keeps this view (zoom still works)" : "Camera unlocked"; }
	void ToggleRateMode()
	{
		_rateMode = !_rateMode;
		var f = new ConfigFile(); f.Load(SettingsPath);
		f.SetValue("controls_3d", "rotation", _rateMode ? "rate" : "accel");
		f.Save(SettingsPath);
		_sim.RateCmd = null; _sim.RotateCmd = Vec3d.Zero;   // no rate left to coast on
		_sim.Message = _rateMode ? "Stick turns at a rate and holds the attitude when you let go"
			: "Stick speeds up the spin (let go and it keeps turning; T / Y: SAS damps it)";
	}
	void CycleForces() { _forcesMode = (_forcesMode + 1) % 3; SaveDisplay("forces", _forcesMode); _sim.Message = "Force display: " + ForcesNames[_forcesMode]; }
	void ToggleNavball() { _info.NavballEnabled = !_info.NavballEnabled; SaveDisplay("navball", _info.NavballEnabled); }
	void CycleLighting()
	{
		_lighting = (Lighting)(((int)_lighting + 1) % 3);
		var f = new ConfigFile();
		f.Load(SettingsPath);
		f.SetValue("display_3d", "lighting", (int)_lighting);
		f.Save(SettingsPath);
		_sim.Message = "Lighting: " + LightingNames[(int)_lighting];
	}
	void ToggleInvertPitch()
	{
		_invertPitch = !_invertPitch;
		var f = new ConfigFile();
		f.Load(SettingsPath);
		f.SetValue("controls_3d", "invert_pitch", _invertPitch);
		f.Save(SettingsPath);
		_sim.Message = _invertPitch ? "Pitch inverted: W / stick forward = nose up" : "Pitch normal: W / stick forward = nose down";
	}
	static Vector3 V(Vec3d v) => MoonScene.V(v);
	public override void _Ready()
	{
		DisplayServer.WindowSetTitle("Lunar Lander 3D");
		string[] args = OS.GetCmdlineUserArgs();
		string Arg(string name)
		{
			int at = Array.IndexOf(args, name);
			return at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
		}
		var inv = System.Globalization.CultureInfo.InvariantCulture;
		_randomSite = LunarLander.Game.Launcher.Site3D < 0;
		_site = LandingSites.Pick(LunarLander.Game.Launcher.Site3D, null);
		_scenario = LunarLander.Game.Launcher.Scenario3D;
		string siteArg = Arg("--site");
		if (siteArg != null)
		{
			_site = Math.Clamp(int.Parse(siteArg) - 1, 0, LandingSites.Apollo.Length - 1);
			_randomSite = false;
		}
		string scenarioArg = Arg("--scenario");
		// `custom` comes from the setup page, never the title screen's globals
		if (scenarioArg != null && (Array.IndexOf(Scenarios, scenarioArg) >= 0 || scenarioArg == "custom"))
			_scenario = scenarioArg;
		string fuelArg = Arg("--fuel-load");
		if (fuelArg != null) _extraFuel = Math.Max(0, double.Parse(fuelArg, inv));
		bool plannerFromLauncher = LunarLander.Game.Launcher.Planner3D;
		LunarLander.Game.Launcher.Planner3D = false;
		if (plannerFromLauncher) _scenario = "orbit";
		if (LunarLander.Game.Launcher.Setup3D || Array.IndexOf(args, "--setup") >= 0)
			_scenario = "custom";   // consumed below, next to SetStart, with --setup itself
		LunarLander.Game.Launcher.Setup3D = false;
		if (Array.IndexOf(args, "--setup") >= 0)
		{
			// the setup page's rows, semicolon-joined: setup, burn, row, go
			_setupOpts = string.Join(";", Arg("--setup") is var sb && sb is not null && !sb.StartsWith("--") ? sb : "",
				Arg("--setup-burn") ?? "", Arg("--setup-row") ?? "", Arg("--setup-go") ?? "");
		}
		_shotPath = Arg("--screenshot");
		string framesArg = Arg("--frames");
		if (framesArg != null) _maxFrames = int.Parse(framesArg);
		string shotAtArg = Arg("--shot-at");
		if (shotAtArg != null) _shotAt = double.Parse(shotAtArg, inv);
		LoadSettings();
		_heights = MoonScene.LoadHeights(out _realData);
		var mapHeights = _heights;
		_mapJob = Task.Run(() => MoonScene.ShadedRelief(mapHeights, 2048));
		_sun = MoonScene.AddEnvironment(this, out _env);
		_earthshine = MoonScene.AddEarthshine(this);
		_fill = new DirectionalLight3D { LightEnergy = 0, ShadowEnabled = false };
		AddChild(_fill);
		string lightArg = Arg("--lighting");
		if (lightArg != null)
			_lighting = lightArg switch { "realistic" => Lighting.Realistic, "bright" => Lighting.FullBright, _ => Lighting.FollowSun };
		_terrain = new TerrainView { Heights = _heights, Material = MoonScene.TerrainMaterial() };
		AddChild(_terrain);
		_rocks = new RockView { Rocks = (_heights as LayeredHeight)?.Rocks, Heights = _heights, Terrain = _terrain };
		AddChild(_rocks);
		_camera = new Camera3D { Near = 1f, Far = 1e6f, Fov = 60f, Current = true };
		AddChild(_camera);
		_lm = new LmModel();
		AddChild(_lm);
		_dust = new DustView();
		AddChild(_dust);
		_info.Catalog = MoonScene.LoadFeatures();
		_labels = new FeatureLabels { Catalog = _info.Catalog, Heights = _heights };
		AddChild(_labels);
		BuildMarkers();
		BuildHud();
		if (_shotPath == null && Array.IndexOf(args, "--mute") < 0)
		{
			_sound = new CabinSound();
			AddChild(_sound);
		}
		NewFlight();
		string coast = Arg("--coast");
		if (coast != null)
		{
			double secs = double.Parse(coast, inv);
			var (p, v) = Orbit3D.Kepler(_sim.Craft.Pos, _sim.Craft.Vel, secs, _sim.Mu);
			_sim.Craft.Pos = p; _sim.Craft.Vel = v; _sim.Craft.RefreshGravity(); _sim.Time += secs;
			ResetHeading();
		}
		string camDistArg = Arg("--cam-dist");
		if (camDistArg != null) _camDist = double.Parse(camDistArg, inv);
		string yaw = Arg("--cam-yaw");
		if (yaw != null) _camYaw = double.Parse(yaw, inv) * (Math.PI / 180);
		string cp = Arg("--cam-pitch");
		if (cp != null) _camPitch = double.Parse(cp, inv) * (Math.PI / 180);
		string th = Arg("--throttle");
		if (th != null) _sim.Throttle = double.Parse(th, inv);
		if (Array.IndexOf(args, "--guide") >= 0) _info.Guide.Toggle(_sim);
		if (Array.IndexOf(args, "--node") >= 0) _sim.Node = Maneuver3D.PlanDeorbit(_sim);
		string flybyArg = Arg("--flyby");
		if (flybyArg != null)
		{
			var f = _info.Catalog?.Find(flybyArg);
			if (f != null)
			{
				string altArg = Arg("--flyby-alt");
				double alt = altArg != null ? double.Parse(altArg, inv) : 2e4;
				SetFlyby(new FlybyTarget(f.Name, f.Dir, _heights.Height(f.Dir), alt));
			}
		}
		string fuel = Arg("--fuel");
		if (fuel != null) _sim.Craft.Fuel = Math.Clamp(double.Parse(fuel, inv), 0, _sim.Craft.Fuel);
		string tanker = Arg("--tanker");
		if (tanker != null)
		{
			var why = _sim.CallTanker(double.Parse(tanker, inv));
			if (why != null) GD.Print("tanker: " + why);
		}
		string ap = Arg("--autopilot");
		if (ap != null) _ap.Engage(_sim, int.Parse(ap));
		if (Array.IndexOf(args, "--menu") >= 0) OpenMenu();
		string menuRow = Arg("--menu-row");
		if (menuRow != null && _info.MenuOpen) _info.MenuIndex = Math.Clamp(int.Parse(menuRow), 0, _info.Menu.Count - 1);
		if (Array.IndexOf(args, "--cockpit") >= 0) { _cockpit = true; _info.Cockpit = true; }
		if (Array.IndexOf(args, "--dock-view") >= 0 && _sim.Tanker != null) { _dockView = true; _info.DockView = true; }
		if (Array.IndexOf(args, "--labels") >= 0) _info.LabelsEnabled = true;
		if (Array.IndexOf(args, "--picker") >= 0) OpenPicker();
		if (Array.IndexOf(args, "--planner") >= 0) _plannerAtStart = Arg("--target") ?? "";
		else if (plannerFromLauncher) _plannerAtStart = "";
		_plannerSite = Arg("--plan-site");
		if (Array.IndexOf(args, "--help-screen") >= 0) _info.HelpOpen = true;
		if (Array.IndexOf(args, "--track") >= 0 && _info.Flyby != null) _trackView = true;
		string hp = Arg("--head-pitch");
		if (hp != null) _headPitch = double.Parse(hp, inv) * (Math.PI / 180);
		string hy = Arg("--head-yaw");
		if (hy != null) _headYaw = double.Parse(hy, inv) * (Math.PI / 180);
		string map = Arg("--map");
		if (map != null) _info.MapMode = Math.Clamp(int.Parse(map), 0, 3);
		string fo = Arg("--forces");
		if (fo != null) _forcesMode = Math.Clamp(int.Parse(fo), 0, 2);
		if (Array.IndexOf(args, "--axes") >= 0) _axesOn = true;
		_lookAroundOpt = Array.IndexOf(args, "--look-around") >= 0;
		string stick = Arg("--translate");
		if (stick != null) { var pc = stick.Split(','); _sim.TranslateCmd = new Vec3d(double.Parse(pc[0], inv), double.Parse(pc[1], inv), double.Parse(pc[2], inv)); }
		string camFrameArg = Arg("--camera");
		if (camFrameArg != null) _camFrame = camFrameArg switch { "ship" => ChaseCamera.Frame.Ship, "locked" => ChaseCamera.Frame.Locked, _ => ChaseCamera.Frame.Track };
	}
	void NewFlight()
	{
		if (_lookAround) ToggleLookAround();   // the sim is about to reset; drop the detour
		_sim = new Sim3D(_heights, _site, _scenario, true, C.MoonGM, _extraFuel);
		if (_scenario == "custom")
		{
			// a site the setup page could actually see (or none), then the orbit
			if (_customSite is { } sit) _sim.SetSite(sit.Name, sit.Pos);
			else if (_customNoSite) _sim.ClearSite();
			if (_customStart != null) _sim.SetStart(_customStart);
			_setupAtStart = true;   // each (try again) walks the same lead in
		}
		_predAge = _passAge = _infoAge = _cueAge = 1e9;
		_pass = null;
		_info.Reset();
		_ap = new Autopilot3D { Flyby = _info.Flyby };   // the flyby target outlives a restart
		_info.Sim = _sim;
		_info.Autopilot = _ap;
		_cabin.Reset();   // an outage under way would stay with the new sim otherwise
		_sound?.Synth?.Silence();
		_lastProgram = null;
		// Steer mode is sim state (like Node), so restarting mid-steer must drop the request too.
		if (_info.Guide.Enabled) _info.Guide.Restart(_sim);
		if (_info.PlannerOpen) ClosePlanner();
		_info.Transfer = null; _info.TransferPlan = null; _info.TransferGuide = false;
		_guideNode = null;
		if (_planner != null) _planner.Target = null;
		ResetHeading();
		_sim.Message = "Landing zone: " + _sim.SiteName
			+ (_randomSite && _scenario != "custom" ? "  (random pick)" : "")
			+ (_extraFuel > 0 ? "   Fuel override: +" + Fmt.N(_extraFuel, 0) + " kg" : "");
		GD.Print(_sim.Message + ", " + _scenario + " start");
	}
	// The cruise nose direction: along the horizontal velocity, or north of
	// the craft where there is none
	void ResetHeading()
	{
		var h = _sim.ToFixed(_sim.HorizontalVelocity);
		_heading = h.LengthSquared > 1e-6 ? h.Normalized() : MoonFrame.Tangents(_sim.ToFixed(_sim.Craft.Pos)).North;
	}
	static StandardMaterial3D Glow(Color c, bool depthTest = true) => new()
	{
		ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
		AlbedoColor = c,
		Transparency = c.A < 1 ? BaseMaterial3D.TransparencyEnum.Alpha : BaseMaterial3D.TransparencyEnum.Disabled,
		NoDepthTest = !depthTest,
	};
	Label3D MakeLabel(Color c)
	{
		var l = new Label3D
		{
			Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
			FixedSize = true, PixelSize = 0.0009f,
			FontSize = 26, OutlineSize = 6, Modulate = c, NoDepthTest = true,
			Offset = new Vector2(0, 30),   // a row above the point it names
		};
		AddChild(l);
		return l;
	}
	// Orbit ribbon mesh and the markers.
	void BuildMarkers()
	{
		// Ribbon renderer: one ImmediateMesh.  Its shader draws unshaded,
		// alpha-blended (blend_mix), depth_draw_never and double-sided
		// (cull_disabled), with an anti-aliased edge across the ribbon.
		_orbitMesh = new ImmediateMesh();
		_orbitMat = new ShaderMaterial { Shader = new Shader { Code = RibbonShader } };
		var ribbon = new MeshInstance3D { Mesh = _orbitMesh, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
		AddChild(ribbon);
		// The target beacon: a unit cylinder, scaled where it is placed.
		_beacon = new MeshInstance3D
		{
			Mesh = new CylinderMesh { TopRadius = 1f, BottomRadius = 1f, Height = 1f, RadialSegments = 12, Rings = 1 },
			MaterialOverride = Glow(new Color(0.3f, 1, 0.45f, 0.55f)),
			CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
		};
		AddChild(_beacon);
		// Landing-point marker: a glowing sphere, readouts as Label3Ds.
		_impact = new MeshInstance3D
		{
			Mesh = new SphereMesh { Radius = 1f, Height = 2f, RadialSegments = 16, Rings = 8 },
			MaterialOverride = Glow(new Color(1, 0.55f, 0.15f, 0.9f)),
			CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
		};
		AddChild(_impact);
		_targetLabel = MakeLabel(new Color(0.55f, 1, 0.6f));
		_nodeMarker = new MeshInstance3D
		{
			Mesh = new SphereMesh { Radius = 1f, Height = 2f, RadialSegments = 16, Rings = 8 },
			MaterialOverride = Glow(new Color(1, 0.65f, 0.2f, 0.95f)),
			CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, Visible = false,
		};
		AddChild(_nodeMarker);
		_nodeLabel = MakeLabel(new Color(1, 0.75f, 0.35f));   // node name + clock over its marker
		_flybyMarker = new MeshInstance3D
		{
			Mesh = new SphereMesh { Radius = 1f, Height = 2f, RadialSegments = 16, Rings = 8 },
			MaterialOverride = Glow(new Color(0.35f, 0.95f, 1, 0.9f)),
			CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, Visible = false,
		};
		AddChild(_flybyMarker);
		_flybyLabel = MakeLabel(new Color(0.45f, 0.95f, 1));
		_tankerModel = new TankerModel { Visible = false };
		AddChild(_tankerModel);
		_tankerLabel = MakeLabel(new Color(1, 0.9f, 0.55f));
		_tankerLabel.Visible = false;
		// Drawn without the depth test, so the arrow stays visible through the terrain.
		_arrowMat = Glow(new Color(1, 0.35f, 0.9f, 0.9f), depthTest: false);
		_arrow = new MeshInstance3D
		{
			Mesh = new CylinderMesh { TopRadius = 0f, BottomRadius = 1f, Height = 1f, RadialSegments = 10, Rings = 1 },
			MaterialOverride = _arrowMat, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, Visible = false,
		};
		AddChild(_arrow);
		_forceArrows = new ForceArrows { Visible = false };
		AddChild(_forceArrows);
		_axisGauges = new AxisGauges { Visible = false };
		AddChild(_axisGauges);
		_impactLabel = MakeLabel(new Color(1, 0.7f, 0.35f));
	}

	// The stretch of orbit the ribbon is drawn for: its start time and span, the craft and the camera in the fixed frame, the colour.
	struct RibbonSpan
	{
		public double t0, span;
		public Vec3d craftF, camF;
		public Color col;
	}

	// One ribbon vertex, camera-relative: fades along the span and close to the craft.
	void AddRibbonPoint(Vec3d fixedP, double t, ref RibbonSpan s)
	{
		// Fraction of the span already covered, clamped to 0..1. At the span's start the alpha is
		// 0.95, at its end 0.30; a zero span divides to infinity or NaN before the clamp.
		float along = (float)Math.Clamp((t - s.t0) / s.span, 0.0, 1.0);
		// Hides the ribbon right at the craft: points within 6 m are fully transparent, points 25
		// m or more away are full strength. Example: 15.5 m away gives (15.5 − 6) / 19 = 0.5.
		float near = (float)Math.Clamp((fixedP.DistanceTo(s.craftF) - 6.0) / 19.0, 0.0, 1.0);
		// Stored relative to the camera, so the vertices stay small numbers when they become
		// floats; the stored camF must match the camera used at draw time. Alpha is the along fade
		// times the near fade.
		_ribbon.Add((fixedP - s.camF, new Color(s.col.R, s.col.G, s.col.B, (0.95f - 0.65f * along) * near)));
	}
}
