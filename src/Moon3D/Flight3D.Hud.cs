/*
 * Builds the flight screen's overlay panels and handles the actions they and the keys trigger:
 * restarts, camera views, zoom, the tanker, the orbit planner and orbit setup screens,
 * landing-site changes, orbit-change guidance and the flyby picker. Every panel gets the same
 * _info object, so open flags and targets set here are what the views draw from. The planner saves
 * the pause state on opening and restores it on closing, while the setup screen always pauses and
 * always unpauses. TakeTransfer starts an orbit change and EndTransfer clears it; in between
 * UpdateTransfer replans about every half second and, in guide mode, places the first burn as a
 * node remembered in _guideNode so only that node is ever removed again.
 */
using System;
using Godot;
using LunarLander.Core;
using LunarLander.Core3D;
using Core3D = LunarLander.Core3D;
using G = LunarLander.Game.Gfx;
using Gp = LunarLander.Game.Pads;

namespace LunarLander.Moon3D;

public partial class Flight3D
{
    /// <summary>
    /// Panels are added to _ui in drawing order, since Godot draws later siblings over earlier
    /// ones: the cockpit view lies beneath everything, and the planner and setup screen sit on top.
    /// </summary>
    private void BuildHud()
    {
        _ui = new CanvasLayer();
        AddChild(_ui);
        _lookUi = new CanvasLayer { Visible = false };
        AddChild(_lookUi);
        _lookHint = new Label { HorizontalAlignment = HorizontalAlignment.Center, Modulate = G.Rgb(220, 228, 240) };
        _lookHint.MouseFilter = Control.MouseFilterEnum.Ignore;
        // A dark chip behind the text: without it the white hints are too faint on the grey settings
        // screen to read.
        _lookHint.AddThemeStyleboxOverride("normal", new StyleBoxFlat
        {
            BgColor = G.Rgb(10, 14, 24, 170),
            ContentMarginLeft = 12, ContentMarginRight = 12, ContentMarginTop = 5, ContentMarginBottom = 5,
            CornerRadiusTopLeft = 4, CornerRadiusTopRight = 4, CornerRadiusBottomLeft = 4, CornerRadiusBottomRight = 4,
        });
        _lookHint.AddThemeFontSizeOverride("font_size", 15);
        // Centred at the bottom: growing both ways horizontally keeps the text centred as it
        // changes, growing upward keeps the bottom edge fixed, and the bottom offset lifts the
        // hint 14 px off the screen edge.
        _lookHint.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.CenterBottom, Control.LayoutPresetMode.Minsize);
        _lookHint.GrowHorizontal = Control.GrowDirection.Both;
        _lookHint.GrowVertical = Control.GrowDirection.Begin;
        _lookHint.OffsetBottom = -14;
        _lookUi.AddChild(_lookHint);
        // Panels with MouseFilter Ignore let clicks through to whatever is beneath; the guide view
        // uses Pass, so it gets mouse events and still hands the ones it does not handle to its
        // parent.
        _hud = new Hud3DView { Info = _info, MouseFilter = Control.MouseFilterEnum.Ignore };
        _minimap = new Minimap3DView { Info = _info, ClipContents = true, MouseFilter = Control.MouseFilterEnum.Ignore };
        _closeup = new Closeup3DView { Info = _info, ClipContents = true, MouseFilter = Control.MouseFilterEnum.Ignore };
        _forces = new ForcesView { Info = _info, ClipContents = true, MouseFilter = Control.MouseFilterEnum.Ignore };
        _guideView = new Guide3DView { Info = _info, MouseFilter = Control.MouseFilterEnum.Pass };
        _menuView = new ApMenuView { Info = _info, MouseFilter = Control.MouseFilterEnum.Ignore };
        _picker = new FlybyPickerView { Info = _info, MouseFilter = Control.MouseFilterEnum.Ignore };
        _help = new HelpView { Info = _info, MouseFilter = Control.MouseFilterEnum.Ignore };
        _transferView = new TransferPanelView { Info = _info, MouseFilter = Control.MouseFilterEnum.Ignore, Visible = false };
        // The planner's callbacks route its buttons back into this class's own methods: fly,
        // mission, guide, close, fuel, tanker and site changes.
        _planner = new OrbitPlannerView
        {
            Info = _info,
            FlyIt = FlyTransfer, FlyMission = FlyMission, GuideMe = GuideTransfer, Close = ClosePlanner, LoadFuel = LoadFuelFor,
            SendTanker = SendTankerTo, SetSite = MoveSite, ClearSite = ClearSite,
        };
        _navball = new NavballView { Info = _info, MouseFilter = Control.MouseFilterEnum.Ignore };
        // The cockpit view is the only panel that also gets the camera.
        _cockpitView = new CockpitView { Info = _info, Camera = _camera, MouseFilter = Control.MouseFilterEnum.Ignore };
        _ui.AddChild(_cockpitView);
        _track = new GroundTrackView { Info = _info, ClipContents = true, MouseFilter = Control.MouseFilterEnum.Ignore };
        _ui.AddChild(_hud);
        _ui.AddChild(_minimap);
        _ui.AddChild(_closeup);
        _ui.AddChild(_forces);
        _ui.AddChild(_guideView);
        _ui.AddChild(_transferView);
        _ui.AddChild(_navball);
        _ui.AddChild(_track);
        _ui.AddChild(_menuView);
        _ui.AddChild(_picker);
        _ui.AddChild(_help);
        _ui.AddChild(_planner);
        _setup = new OrbitSetupView
        {
            Info = _info,
            SetStart = SetupStart,
            SetSite = MoveSite,
            ClearSite = ClearSite,
            FlyIt = b => LaunchSetup(b, false),
            AutoFly = b => LaunchSetup(b, true),
            Back = () =>
            {
                // The flag is set before the scene change is requested.
                Game.Launcher.ReturnToZones = true;
                GetTree().ChangeSceneToFile("res://Launcher.tscn");
            },
        };
        _ui.AddChild(_setup);
    }

    /// <summary>
    /// A site of -1 keeps the current site; any site of 0 or more picks that zone and drops the
    /// random and custom site choices. A null scenario keeps the current one.
    /// </summary>
    private void Restart(int site = -1, string scenario = null)
    {
        if (site >= 0)
        {
            _site = site;
            _randomSite = false;
            _customSite = null;
            _customNoSite = false;
        }
        if (scenario != null)
            _scenario = scenario;
        NewFlight();
    }

    private void RandomSite()
    {
        int n = Core3D.LandingSites.Apollo.Length;
        // The offset 1..n-1 is added to the current index, so every zone except the current one
        // can come up; with n = 6 and _site = 2 the results are 3, 4, 5, 0 or 1.
        Restart((_site + 1 + Random.Shared.Next(n - 1)) % n);     // never the same zone twice
        // Set after Restart, because Restart clears _randomSite whenever it is given a site.
        _randomSite = true;
        _sim.Message = "Landing zone: " + _sim.SiteName + "  (random pick)";
    }

    /// <summary>
    /// If _scenario is not in the list, IndexOf returns -1 and the cycle starts again at index 0.
    /// </summary>
    private void CycleScenario()
        => Restart(scenario: Scenarios[(Array.IndexOf(Scenarios, _scenario) + 1) % Scenarios.Length]);

    /// <summary>
    /// A factor above 1 zooms out. In the cockpit the field of view is scaled by k^0.6 and kept
    /// between 25 and 95, so k = 2 widens it by about 1.52; the chase camera distance is scaled by
    /// k itself and kept between 8 and 6e6.
    /// </summary>
    private void Zoom(double k)
    {
        if (_cockpit)
            _cockpitFov = Math.Clamp(_cockpitFov * Math.Pow(k, 0.6), 25, 95);
        else
        {
            _camDist = Math.Clamp(_camDist * k, 8.0, 6e6);
        }
    }

    /// <summary>
    /// Cycles chase, cockpit, docking (only while a tanker exists), flyby track (only with a flyby
    /// target), then back to chase. Any missing step is skipped, so with neither tanker nor flyby
    /// target it just toggles chase and cockpit.
    /// </summary>
    private void ToggleView()
    {
        _headYaw = _headPitch = 0;     // a new view always starts dead ahead
        if (!_cockpit && !_trackView && !_dockView)
        {
            _cockpit = true;
            _sim.Message = "Cockpit view: drag / right stick to look around, wheel to zoom";
        }
        else if (_cockpit && _sim.Tanker != null)
        {
            _cockpit = false;
            _dockView = true;
            _sim.Message = "Docking view: up through the docking port - put the tanker's cross in the centre ring";
        }
        else if ((_cockpit || _dockView) && _info.Flyby != null)
        {
            _cockpit = _dockView = false;
            _trackView = true;
            _sim.Message = $"Flyby view: looking past the lander at {_info.Flyby.Name}";
        }
        else
        {
            _cockpit = _dockView = false;
            _trackView = false;
            ResetCamera();
            _sim.Message = "Chase view";
        }
        // The views read the cockpit and docking flags from _info.
        _info.Cockpit = _cockpit;
        _info.DockView = _dockView;
    }

    /// <summary>
    /// Hidden when there is no tanker or it is not present at the current sim time. Otherwise it is
    /// placed relative to camF in the moon-fixed frame, and its attitude is turned back by the
    /// moon's spin angle to match. The label is hidden in docking view and left empty while docked.
    /// </summary>
    private void PlaceTanker(Core3D.Sim3D sim, Core3D.Vec3d camF)
    {
        Core3D.Tanker3D t = sim.Tanker;
        bool show = t != null && t.Here(sim.Time);
        _tankerModel.Visible = show;
        _tankerLabel.Visible = show && !_dockView;
        if (!show)
            return;
        Core3D.Vec3d to = sim.ToFixed(t.Pos);
        _tankerModel.Position = V(to - camF);
        _tankerModel.Quaternion = MoonScene.Q(Core3D.MoonSpin.Rotation(-sim.SpinAngle) * t.Att);
        double d = (t.Pos - sim.Craft.Pos).Length;
        _tankerLabel.Position = V(to - camF);
        _tankerLabel.Text = sim.Docked ? "" : "TANKER  " + FmtDist(d);
    }

    private void CallTanker()
    {
        // CallTanker returns a reason when it refuses and null when it succeeds; only success
        // plays the cue.
        string no = _sim.CallTanker(1000);
        if (no != null)
            _sim.Message = "Tanker: " + no;
        else
            _sound?.Play(Cue.Engage);
    }

    private void SendTankerTo(Core3D.TargetOrbit tg)
    {
        // On refusal the autopilot's transfer target is left untouched; on success it is set to
        // the same orbit the tanker was sent to.
        string no = Core3D.Rendezvous3D.SendTanker(_sim, tg);
        if (no != null)
        {
            _sim.Message = "Tanker: " + no;
            return;
        }
        _ap.Transfer = tg;
        _sound?.Play(Cue.Engage);
    }

    private void TogglePadTranslate()
    {
        _padTranslate = !_padTranslate;
        _sim.Message = _padTranslate
            ? "Gamepad translate mode: left stick moves the LM, RT / LT up / down, right stick turns it"
            : "Gamepad translate mode off: the sticks turn the LM again";
    }

    /// <summary>
    /// Does nothing if the planner is already open, and refuses unless flying. The other pop-ups
    /// are closed first so the planner alone takes input. The planner is seeded with a copy of the
    /// active transfer only when it has no target of its own, so editing it does not change the
    /// live transfer.
    /// </summary>
    private void OpenPlanner()
    {
        if (_info.PlannerOpen)
            return;
        if (_sim.Status != FlightStatus.Flying)
        {
            _sim.Message = "Orbit planner: not flying";
            return;
        }
        _info.MenuOpen = _info.HelpOpen = _info.PickerOpen = false;
        // Saved so ClosePlanner can restore the pause exactly as it was.
        _plannerWasPaused = _sim.Paused;
        _sim.Paused = true;              // plan on a frozen moon
        if (_planner.Target == null && _info.Transfer != null)
            _planner.Target = _info.Transfer.Copy();
        _planner.Map = _track.Map;
        _planner.Open();
        _info.PlannerOpen = true;
    }

    /// <summary>
    /// Drives the planner from startup option strings. _plannerAtStart is read and cleared at once,
    /// so it runs only once.
    /// </summary>
    private void PlannerAtStart()
    {
        string s = _plannerAtStart;
        _plannerAtStart = null;
        OpenPlanner();
        // _plannerSite is "none", "click:" followed by two screen coordinates, or two degree
        // values passed to MoonFrame.DirectionDeg.
        if (_plannerSite == "none")
            ClearSite();
        else if (_plannerSite != null && _plannerSite.StartsWith("click:"))
        {
            var p = _plannerSite[6..].Split(',');
            // These coordinates are parsed with the current culture, unlike the other values,
            // which use the invariant culture.
            _planner.ClickAt(new Vector2(float.Parse(p[0]), float.Parse(p[1])));
        }
        else if (_plannerSite != null)
        {
            var p = _plannerSite.Split(',');
            var ic = System.Globalization.CultureInfo.InvariantCulture;
            _planner.PickSite(Core3D.MoonFrame.DirectionDeg(
                double.Parse(p[0], ic), double.Parse(p[1], ic)));
        }
        _planner.Replan();
        if (s.Length == 0)
            return;
        // The first value is scaled by 1000, and the second and third are turned from degrees into
        // radians; the third also gets the moon's spin angle added and is wrapped into 0..2π. For
        // example "100,90,30" gives 100000, π/2 and (0.524 + spin) mod 2π. An optional fourth
        // value picks the row and a fifth the action.
        var v = s.Split(',');
        var ic2 = System.Globalization.CultureInfo.InvariantCulture;
        _planner.Target = new Core3D.TargetOrbit(double.Parse(v[0], ic2) * 1000,
            double.Parse(v[1], ic2) * (Math.PI / 180),
            Core.M.Mod(double.Parse(v[2], ic2) * (Math.PI / 180) + _sim.SpinAngle, 2 * Math.PI));
        if (v.Length > 3)
            _planner.Row = int.Parse(v[3]);
        _planner.Replan();
        if (v.Length > 4 && v[4] == "guide")
            GuideTransfer(_planner.Target.Copy());
        if (v.Length > 4 && v[4] == "fly")
            FlyTransfer(_planner.Target.Copy());
        if (v.Length > 4 && v[4] == "review")
            _planner.OpenReview();
        if (v.Length > 4 && v[4] == "mission")
            FlyMission(_planner.Target.Copy());
        // Matches both "tanker" and "tanker-review"; the replan afterwards lets the planner show
        // the tanker just sent.
        if (v.Length > 4 && v[4].StartsWith("tanker"))
        {
            SendTankerTo(_planner.Target.Copy());
            _planner.Replan();
            if (v[4] == "tanker-review")
                _planner.OpenReview();
        }
    }

    /// <summary>
    /// An open planner is closed first, so its pause restore happens before the setup screen pauses
    /// the sim for itself.
    /// </summary>
    private void OpenSetup()
    {
        _setupAtStart = false;
        if (_info.PlannerOpen)
            ClosePlanner();
        _info.MenuOpen = _info.HelpOpen = _info.PickerOpen = false;
        _sim.Paused = true;
        _setup.Map = _track.Map;
        _setup.Open();
        _info.SetupOpen = true;
        if (_setupOpts != null)
            SetupTestOptions();
    }

    /// <summary>
    /// _setupOpts holds four ';'-separated fields (start orbit, burn, row, action), and an empty
    /// field leaves that setting alone. The site is applied only from the degree form of
    /// _plannerSite.
    /// </summary>
    private void SetupTestOptions()
    {
        string[] p = _setupOpts.Split(';');
        _setupOpts = null;
        var ic = System.Globalization.CultureInfo.InvariantCulture;
        if (_plannerSite != null && !_plannerSite.StartsWith("click:"))
        {
            var s = _plannerSite.Split(',');
            _setup.PickSite(Core3D.MoonFrame.DirectionDeg(
                double.Parse(s[0], ic), double.Parse(s[1], ic)));
        }
        if (p[0].Length > 0)
        {
            var v = p[0].Split(',');
            double ang = double.Parse(v[1], ic);
            // A negative second value is taken as retrograde: -30 becomes π - 0.524 = 2.618 rad,
            // which is 150°.
            _setup.Orbit = new Core3D.TargetOrbit(double.Parse(v[0], ic) * 1000,
                ang < 0 ? Math.PI + ang * (Math.PI / 180) : ang * (Math.PI / 180), // negative = a retrograde orbit
                Core.M.Mod(double.Parse(v[2], ic) * (Math.PI / 180) + _sim.SpinAngle, 2 * Math.PI));
            SetupStart(new Core3D.StartOrbit(_setup.Orbit.Copy(), _sim.Craft.Pos.Normalized(), 0));
        }
        // The burn field is "aim", or three numbers giving the burn time, prograde and sideways
        // parts of the player's own burn.
        if (p[1] == "aim")
            _setup.Mode = SetupBurn.Aim;
        else if (p[1].Length > 0)
        {
            var v = p[1].Split(',');
            _setup.Mode = SetupBurn.Own;
            _setup.OwnTime = double.Parse(v[0], ic);
            _setup.OwnPro = double.Parse(v[1], ic);
            _setup.OwnSide = double.Parse(v[2], ic);
        }
        if (p[2].Length > 0)
            _setup.Row = int.Parse(p[2]);
        _setup.Replan();
        if (p[3] == "fly")
            LaunchSetup(_setup.Burn, false);
        if (p[3] == "auto")
            LaunchSetup(_setup.Burn, true);
    }

    private void CloseSetup()
    {
        if (!_info.SetupOpen)
            return;
        _setup.Shut();
        _info.SetupOpen = false;
        _sim.Paused = false;
    }

    /// <summary>
    /// The setup screen gets pad input only while a pad is connected, but _padPrev always takes the
    /// latest reading.
    /// </summary>
    private void SetupPad(double dt)
    {
        PadState pad = Gp.Read();
        if (pad.Connected)
            _setup.PadInput(pad, dt);
        _padPrev = pad;
    }

    /// <summary>
    /// The very large ages make each timed recomputation count as overdue, as _transferAge is in
    /// UpdateTransfer; the cached pass is dropped because it belongs to the old start.
    /// </summary>
    private void SetupStart(Core3D.StartOrbit start)
    {
        _sim.SetStart(start);
        _sim.Paused = true;
        _predAge = _passAge = _infoAge = _cueAge = 1e9;
        _pass = null;
        ResetHeading();
    }

    /// <summary>
    /// The light time becomes the planned touchdown time when the plan lands at a site, and
    /// otherwise stays as the start's. The chosen start and site are kept in _customStart and
    /// _customSite for later restarts.
    /// </summary>
    private void LaunchSetup(Core3D.ManeuverNode3D burn, bool auto)
    {
        LunarLander.Core3D.LandingBudget land = LunarLander.Core3D.OrbitSetup.Plan(_sim, burn).Landing;
        double lightTime = (land != null && land.HasSite) ? land.TouchdownTime : _sim.Start.LightTime;
        _customStart = _sim.Start with { LightTime = lightTime };
        _customSite = _sim.HasSite ? (_sim.SiteName, _sim.SiteDir) : null;
        _customNoSite = !_sim.HasSite;
        SetupStart(_customStart);        // restart cleanly from the chosen state before the burn is added
        CloseSetup();
        // The node is a new object built from the burn's fields, not the burn object itself.
        if (burn != null)
            _sim.Node = new Core3D.ManeuverNode3D(burn.Time, burn.Prograde, burn.Normal, burn.Radial);
        // Only the text before the first " - " of the site name is shown.
        string desc = _customStart.Orbit.Describe() + ", " + (burn != null ? $"one burn of {Fmt.N(burn.Dv, 0)} m/s, " : "")
            + (_sim.HasSite ? "land at " + _sim.SiteName.Split(" - ")[0] : "land anywhere");
        if (auto)
        {
            // MissionBurn is set only for the Engage call and cleared afterwards whether or not
            // the autopilot engaged.
            _ap.MissionBurn = _sim.Node;
            if (_ap.Engage(_sim, 11))
            {
                _ap.MissionBurn = null;
                _sim.Message = "Autopilot mission: " + desc;
            }
            else { _ap.MissionBurn = null; }
        }
        else
            _sim.Message = "Your orbit: " + desc + (burn != null ? "  (the burn is the node: 3 lets the autopilot fly it)" : "");
    }

    private void MoveSite(string name, Core3D.Vec3d dir)
    {
        _sim.SetSite(name, dir);
        SiteChanged("Landing site: " + name);
    }

    private void ClearSite()
    {
        // With no site there is nothing to clear, so the autopilot and message are left alone.
        if (!_sim.HasSite)
            return;
        _sim.ClearSite();
        SiteChanged("Landing site cleared: land anywhere (no accuracy score)");
    }

    private void SiteChanged(string message)
    {
        // Only a running program that needs a site is stopped; other programs keep flying. The
        // cached pass is dropped and its age set high so it is worked out again for the new site.
        if (_ap.Program is LunarLander.Core3D.Program3D d && LunarLander.Core3D.Autopilot3D.NeedsSite(d.Number))
            _ap.Disengage(_sim, "landing site changed");
        _pass = null;
        _passAge = 1e9;
        _sim.Message = message;
    }

    private void ClosePlanner()
    {
        if (!_info.PlannerOpen)
            return;
        _planner.Shut();
        _info.PlannerOpen = false;
        // Unlike CloseSetup, this restores the pause state saved by OpenPlanner instead of always
        // unpausing.
        _sim.Paused = _plannerWasPaused;
    }

    /// <summary>
    /// Same as SetupPad, but the pad input goes to the planner.
    /// </summary>
    private void PlannerPad(double dt)
    {
        PadState pad = Gp.Read();
        if (pad.Connected)
            _planner.PadInput(pad, dt);
        _padPrev = pad;
    }

    /// <summary>
    /// The current node is removed only if it is the one guide mode placed, so a node the player
    /// set survives. Setting the age high makes the next UpdateTransfer replan at once.
    /// </summary>
    private void TakeTransfer(Core3D.TargetOrbit tg, bool guide)
    {
        ClosePlanner();
        if (ReferenceEquals(_sim.Node, _guideNode) && _guideNode != null)
            _sim.Node = null;
        _guideNode = null;
        _info.Transfer = tg;
        _info.TransferPlan = null;
        _info.TransferGuide = guide;
        _ap.Transfer = tg;
        _transferAge = 1e9;
    }

    private void FlyTransfer(Core3D.TargetOrbit tg)
    {
        if (tg == null)
            return;
        TakeTransfer(tg, false);
        // If the autopilot refuses, the displayed transfer is cleared again.
        if (!_ap.Engage(_sim, 10))
            _info.Transfer = null;
    }

    private void FlyMission(Core3D.TargetOrbit tg)
    {
        // With a plan that has no problem and is not yet done, the orbit change becomes part of
        // the mission. Otherwise any displayed transfer is ended and the target is only handed to
        // the autopilot.
        var p = tg == null ? null : Core3D.Transfer3D.Plan(_sim, tg, false);
        if (p != null && p.Problem == null && !p.Done)
        {
            TakeTransfer(tg, false);
        }
        else
        {
            ClosePlanner();
            if (_info.Transfer != null)
                EndTransfer("");
            _ap.Transfer = tg;
        }
        if (_ap.Engage(_sim, 11))
            _sim.Message = "Mission: " + (p != null && !p.Done ? tg.Describe() + ", then " : "") +
                "land at " + _sim.SiteName.Split(" - ")[0];
        else
            _info.Transfer = null;
    }

    private void LoadFuelFor(Core3D.TargetOrbit tg)
    {
        // CanLoad false means either a stated problem or, when Problem is null, that the fuel is
        // already enough.
        var need = LunarLander.Core3D.FuelOverride.ForPlan(_sim, tg);
        if (!need.CanLoad) { _sim.Message = "Fuel override: " + (need.Problem ?? "enough fuel for this plan already"); return; }
        string no = _sim.LoadFuel(need.Extra);
        if (no != null) { _sim.Message = "Fuel override: " + no; return; }
        // Kept so restarts begin with the extra fuel, as the message says.
        _extraFuel = _sim.ExtraFuel;
        _sound?.Play(Cue.Engage);
        _sim.Message = $"Fuel override: loaded {Fmt.N(need.Extra, 0)} kg; now {Fmt.N(_sim.Craft.Fuel, 0)} kg, " +
            $"mass {Fmt.N(_sim.Craft.Mass, 0)} kg (restarts start with +{Fmt.N(_extraFuel, 0)} kg)";
    }

    private void GuideTransfer(Core3D.TargetOrbit tg)
    {
        // Guide mode takes over from an engaged transfer flight.
        if (_ap.Program is LunarLander.Core3D.OrbitTransfer3D)
            _ap.Disengage(_sim, "guide mode");
        TakeTransfer(tg, true);
        _sim.Message = $"Orbit change to {tg.Describe()}: the first burn is planned as a node";
    }

    private void EndTransfer(string message)
    {
        // Stops the autopilot both for a transfer program and for a mission that is in its
        // transfer phase.
        if (_ap.Program is LunarLander.Core3D.OrbitTransfer3D || (_ap.Program is LunarLander.Core3D.Mission3D m && m.InTransfer))
            _ap.Disengage(_sim, "orbit change stopped");
        if (_guideNode != null && ReferenceEquals(_sim.Node, _guideNode))
            _sim.Node = null;
        _guideNode = null;
        _info.Transfer = null;
        _info.TransferPlan = null;
        _info.TransferGuide = false;
        _sim.Message = message;
    }

    private void UpdateTransfer(Core3D.Sim3D sim, double delta)
    {
        // While paused the age keeps growing without a reset, so the first update after unpausing
        // replans at once. Not flying or engine on does reset it, which delays the next check by
        // half a second.
        _transferAge += delta;
        Core3D.TargetOrbit tg = _info.Transfer;
        if (tg == null || _transferAge < 0.5 || sim.Paused)
            return;
        _transferAge = 0;
        if (sim.Status != FlightStatus.Flying || sim.EngineOn)
            return;
        bool apFlying = _ap.Program is LunarLander.Core3D.OrbitTransfer3D || (_ap.Program is LunarLander.Core3D.Mission3D m && m.InTransfer);
        Core3D.TransferPlan plan = Core3D.Transfer3D.Plan(sim, tg, _info.TransferGuide);
        _info.TransferPlan = plan;
        // A finished plan ends the transfer only when the autopilot is not still flying it.
        if (plan.Done && !apFlying)
        {
            EndTransfer("Orbit change complete: " + tg.Describe());
            return;
        }
        // Node placement happens only in guide mode, with the autopilot off and at least one
        // planned step.
        if (!_info.TransferGuide || _ap.Active || plan.Steps.Count == 0)
            return;
        // A node the player placed is never replaced.
        if (sim.Node != null && !ReferenceEquals(sim.Node, _guideNode))
            return;
        if (_guideNode != null && sim.Node != null)
        {
            // The guide node is frozen from 30 s plus half the burn time before its time to 20 s
            // plus half after. A 40 s burn gives a 20 s pad, so the node stays put from 50 s
            // before to 40 s after. A non-finite burn time skips the freeze.
            double burnPad = 0.5 * Core3D.Maneuver3D.BurnTime(sim, _guideNode.Dv, 1);
            if (double.IsFinite(burnPad) && sim.Time > _guideNode.Time - burnPad - 30
                                         && sim.Time < _guideNode.Time + burnPad + 20)
                return;
        }
        Core3D.ManeuverNode3D step = plan.Steps[0].Node;
        // A node already within 2 s and 0.5 m/s of the first step is kept, so small replanning
        // changes do not keep swapping nodes.
        if (sim.Node != null && Math.Abs(sim.Node.Time - step.Time) < 2 && Math.Abs(sim.Node.Dv - step.Dv) < 0.5)
            return;
        sim.Node = step;
        _guideNode = step;
    }

    private void OpenPicker()
    {
        _info.MenuOpen = false;
        if (_info.Catalog == null)
        {
            _sim.Message = "Flyby: no feature list installed - run tools/fetch_moon_data.py";
            return;
        }
        _info.PickerOpen = true;
        RefreshPicker();
    }

    /// <summary>
    /// An empty query shows the standard list, which is the listed feature kinds plus craters at
    /// least 15 km across. Any other query matches names of every kind, ignoring case. The list is
    /// sorted by name and the index clamped into it, or set to 0 when it is empty.
    /// </summary>
    private void RefreshPicker()
    {
        var list = _info.PickerList;
        list.Clear();
        string q = _info.PickerQuery.Trim();
        foreach (var f in _info.Catalog.All)
        {
            bool standard = f.Kind is Core3D.FeatureKind.Sea or Core3D.FeatureKind.Mountain
                or Core3D.FeatureKind.Rille or Core3D.FeatureKind.Valley or Core3D.FeatureKind.Scarp
                or Core3D.FeatureKind.Ridge or Core3D.FeatureKind.Cape or Core3D.FeatureKind.Apollo
                || (f.Kind == Core3D.FeatureKind.Crater && f.DiameterKm >= 15);
            bool match = q.Length == 0 ? standard : f.Name.Contains(q, StringComparison.OrdinalIgnoreCase);
            if (match)
                list.Add(f);
        }
        list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        _info.PickerIndex = Math.Clamp(_info.PickerIndex, 0, Math.Max(0, list.Count - 1));
    }

    /// <summary>
    /// Moves and clamps to the list: with 10 entries, index 8 plus a page of 5 gives 9.
    /// </summary>
    private void MovePicker(int d) => _info.PickerIndex = Math.Clamp(_info.PickerIndex + d, 0, Math.Max(0, _info.PickerList.Count - 1));

    private void ChoosePicker(bool fly)
    {
        if (_info.PickerList.Count == 0)
            return;
        var f = _info.PickerList[_info.PickerIndex];
        // The target carries the feature's ground height as well as the chosen altitude above it.
        double alt = Core3D.Flyby3D.Altitudes[_info.PickerAlt];
        SetFlyby(new Core3D.FlybyTarget(f.Name, f.Dir, _heights.Height(f.Dir), alt));
        _info.PickerOpen = false;
        if (fly)
            _ap.Engage(_sim, 9);
        else
            _sim.Message = $"Flyby target: {f.Name} at {Fmt.Dist(alt)} (9 flies it)";
    }

    /// <summary>
    /// Changing the target stops a running flyby program and drops the cached pass, with its age
    /// set high so the pass is worked out again.
    /// </summary>
    private void SetFlyby(Core3D.FlybyTarget tg)
    {
        if (_ap.Program is Core3D.FlybyProgram)
            _ap.Disengage(_sim, "flyby target changed");
        _info.Flyby = tg;
        _ap.Flyby = tg;
        _info.FlybyPass = null;
        _flybyAge = 1e9;
        if (tg == null && _trackView)      // the camera has nothing to look at any more
        {
            _trackView = false;
            ResetCamera();
        }
    }

    /// <summary>
    /// Returns true for every key. Any character from 32 up to 0xFFFF is added to the query and
    /// resets the selection to the top; Backspace trims the query but keeps the index, clamped by
    /// RefreshPicker.
    /// </summary>
    private bool PickerKey(InputEventKey k)
    {
        switch (k.Keycode)
        {
            case Key.Escape: _info.PickerOpen = false; return true;
            case Key.Down: MovePicker(+1); return true;
            case Key.Up: MovePicker(-1); return true;
            case Key.Pageup: MovePicker(-FlybyPickerView.PerPage); return true;
            case Key.Pagedown: MovePicker(+FlybyPickerView.PerPage); return true;
            case Key.Left: _info.PickerAlt = Math.Max(0, _info.PickerAlt - 1); return true;
            case Key.Right: _info.PickerAlt = Math.Min(Core3D.Flyby3D.Altitudes.Length - 1, _info.PickerAlt + 1); return true;
            case Key.Enter: case Key.KpEnter: ChoosePicker(true); return true;
            case Key.Tab: ChoosePicker(false); return true;
            case Key.Backspace:
                if (_info.PickerQuery.Length > 0)
                    _info.PickerQuery = _info.PickerQuery[..^1];
                RefreshPicker();
                return true;
        }
        if (k.Unicode >= 32 && k.Unicode < 0x10000)
        {
            _info.PickerQuery += (char)k.Unicode;
            _info.PickerIndex = 0;
            RefreshPicker();
        }
        return true;
    }

    /// <summary>
    /// Chase camera default: straight behind, pitched 15° down, at distance 40.
    /// </summary>
    private void ResetCamera()
    {
        _camYaw = 0;
        _camPitch = 15 * Math.PI / 180;
        _camDist = 40;
    }
}
