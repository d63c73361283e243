using System.Collections.Generic;
using LunarLander.Core;
using LunarLander.Core3D;

namespace LunarLander.Moon3D;

/// <summary>
/// The shared state of one 3D flight: Flight3D writes it, every view reads it, and the guide's
/// checks reach the simulation through it.
/// </summary>
public sealed class Flight3DInfo : IGuide3DContext
{
    public Sim3D Sim { get; set; }
    public Autopilot3D Autopilot { get; set; }
    public BrakingCue3D Cue { get; set; }
    public readonly Guide3D Guide = new();

    // the autopilot menu
    public readonly List<ApMenuItem> Menu = new();
    public bool MenuOpen;
    public int MenuIndex;

    // the panels over the flight
    public bool HelpOpen, PickerOpen, PlannerOpen, SetupOpen;

    public FlybyTarget Flyby;
    public FlybyPass? FlybyPass;
    /// <summary>Null when there is no feature list.</summary>
    public FeatureCatalog Catalog;
    public PadState Pad = new();

    // forecasts: the coast, the orbit after the node, the coast from before the burn
    public Prediction3D Pred, NodePred, Ghost;
    public NodeInfo3D Node;
    public SitePass? Pass;

    // the orbit change
    public TargetOrbit Transfer;
    public TransferPlan TransferPlan;
    public bool TransferGuide;

    /// <summary>0 minimap, 1 regional ground track, 2 whole-Moon track, 3 none.</summary>
    public int MapMode;
    public bool LabelsEnabled;
    /// <summary>On unless the settings say otherwise (no settings file leaves it on).</summary>
    public bool NavballEnabled = true;
    public bool CloseupEnabled = true;

    // the flyby picker: the typed search, the matching features, the row and the height index
    public string PickerQuery = "";
    public readonly List<LunarFeature> PickerList = new();
    public int PickerIndex;
    /// <summary>An index into <see cref="Flyby3D.Altitudes"/>; 20 km to start with.</summary>
    public int PickerAlt = 2;

    /// <summary>HUD rows and lines the guide's current step points at.</summary>
    public readonly HashSet<string> Highlight = new();
    /// <summary>The finished flight's place on the high-score board.</summary>
    public (int Rank, ScoreEntry Prev, string Start)? ScoreResult;
    public bool DockView, Cockpit, ShotFreeze, RateMode, CamLocked;
    public string LightingName = "";
    public double Fps, CamDist;

    double _ghostTimer;
    bool _wasBurning;

    /// <summary>
    /// A new flight: the forecasts, the open overlays and the result go; the planner and setup
    /// flags, the display preferences, the guide's switch, the catalog and the pad stay.
    /// </summary>
    public void Reset()
    {
        Pred = NodePred = Ghost = null;
        Node = null;
        Pass = null;
        FlybyPass = null;
        Cue = null;
        ScoreResult = null;
        MenuOpen = HelpOpen = PickerOpen = false;
        ShotFreeze = false;
        Highlight.Clear();
        _ghostTimer = 0;
        _wasBurning = false;
    }

    /// <summary>
    /// Keeps the forecast from engine ignition as a ghost, held while the engine burns and dropped
    /// <see cref="C.MinimapGhostLinger"/> s after cutoff.
    /// </summary>
    public void UpdateGhost(double dt)
    {
        bool burning = Sim.EngineOn && Sim.Status == FlightStatus.Flying;
        // Captured on the rising edge only, so the ghost is the path from before ignition.
        if (burning && !_wasBurning && Pred != null) Ghost = Pred;
        if (burning) _ghostTimer = C.MinimapGhostLinger;
        else if (_ghostTimer > 0)
        {
            _ghostTimer -= dt;
            if (_ghostTimer <= 0) Ghost = null;
        }
        _wasBurning = burning;
    }
}
