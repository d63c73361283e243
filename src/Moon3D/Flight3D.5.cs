using System;
using System.Collections.Generic;
using Godot;
using LunarLander.Core;
using LunarLander.Core3D;
using STM = Godot.ShaderMaterial;

namespace LunarLander.Moon3D;

/// <summary>
/// The 3D flight — the real data, scenario presets as starting points (spec Phase 2).
/// </summary>
public partial class Flight3D : Node3D
{
	bool _realData; int _site; bool _randomSite; string _scenario = "pdi"; double _extraFuel;
	static readonly string[] Scenarios = { "pdi", "orbit", "final" };
	TerrainView _terrain; RockView _rocks; Camera3D _camera;
	DirectionalLight3D _sun, _earthshine, _fill; Godot.Environment _env;
	Lighting _lighting = Lighting.FollowSun;
	static readonly string[] LightingNames = { "realistic", "sun follows you", "full bright" };
	LmModel _lm; DustView _dust; FeatureLabels _labels;
	static readonly string[] MapNames = { "orbit map", "ground track (regional)", "ground track (whole Moon)", "no map" };
	ImmediateMesh _orbitMesh; STM _orbitMat; double _ribbonReach;
	readonly List<(Vec3d Pos, Color C)> _ribbon = new();
	MeshInstance3D _beacon, _impact; Label3D _targetLabel, _impactLabel;
	Hud3DView _hud; ApMenuView _menuView; NavballView _navball; CockpitView _cockpitView; FlybyPickerView _picker; OrbitPlannerView _planner; OrbitSetupView _setup; bool _setupAtStart; string _setupOpts; bool _customNoSite;
	/// <summary>
	/// The ages start at 1e9 so they read as "long ago" and no recent flash shows at launch.
	/// </summary>
	TransferPanelView _transferView; bool _plannerWasPaused; string _plannerAtStart; double _transferAge = 1e9, _flybyAge = 1e9; HelpView _help; MeshInstance3D _flybyMarker; Label3D _flybyLabel;
	bool _trackView;
	bool _cockpit; double _headYaw, _headPitch, _cockpitFov = 70; // V: from the windows; right-drag looks
	GroundTrackView _track; Guide3DView _guideView;
	Autopilot3D _ap = new();
	double _infoAge = 1e9;       // since the last extra info line (NAV/MAN)
	double _menuAge;
	double _cueAge = 1e9;        // the ON TARGET spotlight
	/// <summary>
	/// Keyed by the key that closed a node; each keying replaces the old value, so the hysteresis
	/// follows the latest closer.
	/// </summary>
	readonly Dictionary<string, double> _nodeHold = new(); // hysteresis: which key closed a node (each re-keys)
	readonly NodeAim _nodeAim = new();         // the node display's ON TARGET memory
	bool _rateMode = true;       // held wedges absorbed as rates until the pilot takes the wheel
	MeshInstance3D _nodeMarker, _arrow; StandardMaterial3D _arrowMat; Label3D _nodeLabel;
	TankerModel _tankerModel; Label3D _tankerLabel;
	// The optional verbs are troubleshooting, not cockpit bumps — nothing on until asked.
	bool _dockView, _padTranslate;
	Minimap3DView _minimap; Closeup3DView _closeup; ForcesView _forces; ForceArrows _forceArrows; AxisGauges _axisGauges;
	bool _axesOn; static readonly string[] ForcesNames = { "off", "panel", "panel + arrows on the LM" };
	/// <summary>
	/// The index matches ForcesNames, so the order of both must stay in step.
	/// </summary>
	int _forcesMode; // 0 off, 1 panel, 2 panel + arrows ON the craft
	readonly Flight3DInfo _info = new();
	readonly CabinMonitor _cabin = new(); CabinSound _sound;
	static readonly string[] CamFrameNames = { "follows your track", "behind the LM", "locked to the ground" };
	bool _camLock, _lookAround, _lookAroundOpt; CanvasLayer _ui, _lookUi; Godot.Label _lookHint;
	ChaseCamera.Frame _camFrame;
	/// <summary>
	/// The default pitch is 15° in radians.
	/// </summary>
	double _camYaw, _camPitch = 0.2617993877991494, _camDist = 40; // rad / rad / m
	bool _dragging;
	double _predMs, _passMs, _terrainMs; ulong _startMs;
	double _predAge = 1e9; string _plannerSite;  // the fast re-predict while P is open — settled on the exact site at close
	double _passAge = 1e9;                       // the capture-flyby re-predict while the PASS flight runs
	PadState _padPrev = new();
	bool _invertPitch; string _shotPath; double _shotAt = -1, _shotWait; int _maxFrames = -1, _frame, _settle;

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
