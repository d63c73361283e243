/*
 * Routes keyboard and mouse input for the 3D flight scene, and builds and runs the autopilot menu.
 * _UnhandledInput checks open panels in a fixed order: orbit setup, orbit planner, look-around,
 * help box, flyby picker, then menu, and only after those the flight keys. The setup panel and
 * planner swallow every event while open. OpenMenu calls BuildMenu, which fills the menu from the
 * current simulation state, so each line's label, detail and unavailable reason is a snapshot. The
 * helpers ManualWarp, ManualThrottle and ManualAttitude release or adjust the autopilot when the
 * pilot takes over a control it holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using LunarLander.Core;
using LunarLander.Core3D;

namespace LunarLander.Moon3D;

public partial class Flight3D : Node3D
{
    // keyboard
    public override void _UnhandledInput(InputEvent ev)
    {
        var s = _sim;
        // The orbit setup panel takes every key while it is open
        if (_info.SetupOpen)
        {
            // Only pressed keys reach the panel, but releases and mouse events are marked handled
            // too, so nothing underneath reacts while it is open.
            if (ev is InputEventKey ks && ks.Pressed) _setup.Key(ks);
            GetViewport().SetInputAsHandled();
            return;
        }
        // Likewise the orbit planner: only its own keys work
        if (_info.PlannerOpen)
        {
            if (ev is InputEventKey kp && kp.Pressed) _planner.Key(kp);
            GetViewport().SetInputAsHandled();
            return;
        }
        // Looking around: only the view keys work here, Esc leaves for the launcher
        if (_lookAround && ev is InputEventKey kl && kl.Pressed && !kl.Echo)
        {
            // Echo repeats are filtered out above, so holding a key toggles only once; unlisted
            // keys are ignored but still end here, so no flight key acts while looking around.
            switch (kl.Keycode)
            {
                // Leaving look-around needs no landing check; ToggleLookAround only refuses to
                // enter it.
                case Key.Space or Key.Enter or Key.KpEnter: ToggleLookAround(); break;
                case Key.Escape: GetTree().ChangeSceneToFile("res://Launcher.tscn"); break;
                case Key.C: ToggleView(); break;
                case Key.O: CycleCamFrame(); break;
                case Key.L: CycleLighting(); break;
                case Key.K: ToggleLabels(); break;
                case Key.R: Restart(); break;
                // The factors 0.8 and 1.25 are reciprocals, so one press of each cancels out.
                case Key.Equal or Key.KpAdd: Zoom(0.8); break;
                case Key.Minus or Key.KpSubtract: Zoom(1.25); break;
            }
            // Only pressed, non-repeat keys return here; releases fall through, and mouse events
            // reach the drag and zoom code below, where look-around ignores the camera lock.
            return;
        }
        if (ev is InputEventKey k && k.Pressed && !k.Echo)
        {
            // While the help box is open nothing else listens
            bool help = k.Keycode == Key.Slash || k.Unicode == '?';
            if (_info.HelpOpen)
            {
                // the keys that put it away: the help key again, Space, Esc or Enter
                if (help || k.Keycode is Key.Space or Key.Escape or Key.Enter) _info.HelpOpen = false;
                // Every other key is swallowed while the help box shows.
                return;
            }
            // Help cannot open over the picker, so these keys go on to PickerKey instead; opening
            // help closes the menu so the two never overlap.
            if (help && !_info.PickerOpen)
            {
                _info.MenuOpen = false;
                _info.HelpOpen = true;
                return;
            }
            // PickerKey reports whether it used the key; keys it leaves fall through to the flight
            // keys.
            if (_info.PickerOpen && PickerKey(k)) return;
            // MenuKey closes the menu on a digit and returns false, so the digit goes on to engage
            // a program. Below, Key3 minus Key0 and Kp3 minus Kp1 plus 1 both engage program 3.
            if (_info.MenuOpen && MenuKey(k.Keycode)) return;
            // The autopilot program keys: digits on the main keyboard, or the
            // numeric keypad
            if (k.Keycode is >= Key.Key1 and <= Key.Key9)
                _ap.Engage(s, (int)(k.Keycode - Key.Key0));
            else if (k.Keycode is >= Key.Kp1 and <= Key.Kp9)
                _ap.Engage(s, (int)(k.Keycode - Key.Kp1) + 1);
            else switch (k.Keycode)
            {
                // F1 to F6 restart with 0 to 5; F3, for example, gives Restart(2).
                case >= Key.F1 and <= Key.F6: Restart((int)(k.Keycode - Key.F1)); break;
                case Key.F7: RandomSite(); break;
                case Key.F8: CycleVolume(); break;
                case Key.F9: CycleScenario(); break;
                case Key.Escape: GetTree().ChangeSceneToFile("res://Launcher.tscn"); break;
                case Key.Space: OpenMenu(); break;
                case Key.R: Restart(); break;
                case Key.P:
                    // Pausing and resuming share one key, so the click is the only cue that it
                    // worked.
                    s.Paused = !s.Paused;
                    _sound?.Play(Cue.Click);   // tell the ear what the key did
                    break;
                // Warp: Period steps up, Comma down; holding Alt forces the step
                case Key.Period:
                    // Only stepping up takes the Alt force flag; stepping down never forces.
                    ManualWarp(up: true, force: k.AltPressed); break;
                case Key.Comma:
                    ManualWarp(up: false); break;
                // Z is the full throttle and X the cut
                case Key.Z: ManualThrottle(1); break;
                case Key.X: ManualThrottle(0); break;
                // T toggles the SAS hold, F stops the rotation: both give the
                // attitude back to you and drop whatever autopilot held it
                case Key.T: ManualAttitude("SAS"); s.Sas = !s.Sas; break;
                // ManualAttitude runs first, so any active program is dropped before the pilot's
                // change takes effect.
                case Key.F: ManualAttitude("manual rotation"); s.ZeroRotation(); break;
                // A new node replaces any planned one; the old node is not kept.
                case Key.N: s.Node = Maneuver3D.PlanNewNode(s); break;
                case Key.H: _info.Guide.Toggle(s); break;
                case Key.G: _info.Guide.ShowMe(_info); break;
                // Tab advances only with the guide on, while the backquote key calls Back
                // unconditionally.
                case Key.Tab: if (_info.Guide.Enabled) _info.Guide.Next(); break;
                case Key.Quoteleft: _info.Guide.Back(); break;
                case Key.C: ToggleView(); break;
                case Key.O: CycleCamFrame(); break;
                case Key.J: CycleForces(); break;
                case Key.Apostrophe: ToggleAxes(); break;
                case Key.Semicolon: ToggleCamLock(); break;
                case Key.M: CycleMap(); break;
                case Key.B: ToggleNavball(); break;
                case Key.K: ToggleLabels(); break;
                case Key.L: CycleLighting(); break;
                case Key.Y: OpenPicker(); break;
                case Key.U: OpenPlanner(); break;
                case Key.V: _info.CloseupEnabled = !_info.CloseupEnabled; break;
                case Key.I: ToggleInvertPitch(); break;
                // An empty reason disengages without giving a cause.
                case Key.Key0 or Key.Kp0: _ap.Disengage(s, ""); break;
                case Key.Delete or Key.Backspace: ClearNode(); break;
                // Enter only enters look-around after a landing, matching the check in
                // ToggleLookAround.
                case Key.Enter or Key.KpEnter: if (Landed) ToggleLookAround(); break;
                case Key.Equal or Key.KpAdd: Zoom(0.8); break;
                case Key.Minus or Key.KpSubtract: Zoom(1.25); break;
            }
            return;
        }
        // The menu's mouse: a click on a line runs it, a click off the panel
        // closes it; otherwise the left or right button drags the view and the
        // wheel zooms
        if (ev is InputEventMouseButton mb)
        {
            // With the menu open, a left press goes to the menu and starts no drag; the right
            // button still drags. A negative index from ItemAt means the click missed every line.
            if (_info.MenuOpen && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
            {
                int i = _menuView.ItemAt(mb.Position);
                if (i >= 0) RunMenuItem(i);
                else _info.MenuOpen = false;
            }
            else if (mb.ButtonIndex is MouseButton.Left or MouseButton.Right)
                _dragging = mb.Pressed;
            // The wheel zooms whether or not the menu is open; 1 / 0.85 undoes one 0.85 step.
            if (mb.Pressed && mb.ButtonIndex == MouseButton.WheelUp) Zoom(0.85);
            if (mb.Pressed && mb.ButtonIndex == MouseButton.WheelDown) Zoom(1 / 0.85);
        }
        else if (ev is InputEventMouseMotion mm)
        {
            if (_info.MenuOpen)
            {
                // hovering a line selects it
                int i = _menuView.ItemAt(mm.Position);
                // Hovering off the lines leaves the selection where it was.
                if (i >= 0) _info.MenuIndex = i;
            }
            // The cockpit head turn ignores the camera lock. A 100-pixel drag to the right takes
            // 0.4 from the yaw, and the yaw stops at the clamp bounds, which are the stated
            // degrees in radians.
            if (_dragging && _cockpit)
            {
                // head turn: 110 degrees either side, 50 down, 60 up
                _headYaw = Math.Clamp(_headYaw - mm.Relative.X * 0.004, -1.9198621771937625, 1.9198621771937625);
                _headPitch = Math.Clamp(_headPitch - mm.Relative.Y * 0.004, -0.8726646259971648, 1.0471975511965976);
            }
            else if (_dragging)
            {
                // With the camera locked, dragging moves nothing except while looking around.
                if (!_camLock || _lookAround)
                {
                    // orbiting camera: pitch from 80 degrees down to 85 up
                    _camYaw -= mm.Relative.X * 0.005;
                    // Yaw is left unbounded so the camera can circle freely; only pitch is
                    // clamped, and its Y sign is the opposite of the head pitch.
                    _camPitch = Math.Clamp(_camPitch + mm.Relative.Y * 0.005, -1.3962634015954636, 1.4835298641951802);
                }
            }
        }
    }

    /// <summary>Warp stepped with the keys: a change while a program runs
    /// hands the warp to you for the rest of that program, and says so.</summary>
    private void ManualWarp(bool up, bool force = false)
    {
        // Comparing before and after means a step at either end of the warp range, which changes
        // nothing, leaves warp with the autopilot.
        int before = _sim.WarpIndex;
        if (up) _sim.WarpUp(force); else _sim.WarpDown();
        // The ManualWarp flag makes this message appear once per program, not on every later step.
        if (_sim.WarpIndex != before && _ap.Active && !_ap.ManualWarp)
        {
            _ap.ManualWarp = true;
            _sim.Message = $"Warp {_sim.Warp}x - the autopilot leaves warp to you for this program";
        }
    }

    private void ManualThrottle(double value)
    {
        // Programs that do not hold the throttle keep running while the pilot sets it.
        if (_ap.ControlsThrottle) _ap.Disengage(_sim, "manual throttle");
        _sim.Throttle = value;
    }

    /// <summary>
    /// A null Outcome compares unequal to Landed, so this is false while no outcome exists.
    /// </summary>
    private bool Landed => _sim.Outcome?.Status == FlightStatus.Landed;

    /// <summary>Hides the panels to look at the site after a landing, or
    /// brings them back.</summary>
    private void ToggleLookAround()
    {
        // Entering needs a landing; leaving is always allowed.
        if (!_lookAround && !Landed) return;
        _lookAround = !_lookAround;
        // Menu and help are closed so they do not reappear when the panels come back.
        _info.MenuOpen = _info.HelpOpen = false;
        _ui.Visible = !_lookAround;
        _lookUi.Visible = _lookAround;
        if (!_lookAround) return;
        // Split keeps the text before the first " - "; a name without that separator stays whole.
        string site = _sim.SiteName.Split(" - ")[0];
        // The hint lists the gamepad controls when a pad is connected, otherwise the keyboard and
        // mouse ones.
        _lookHint.Text = _info.Pad.Connected
            ? "LOOKING AROUND " + site + "    R-stick look   D-pad zoom   R3 cockpit / chase   A / B results   Back main menu"
            : "LOOKING AROUND " + site + "    drag look   wheel zoom   C cockpit / chase   L lighting   Enter results   Esc main menu";
    }

    private void ManualAttitude(string reason)
    {
        // Any active program is dropped, whatever it controls, and the reason names the control
        // that was taken.
        if (_ap.Active) _ap.Disengage(_sim, reason);
    }

    private void ClearNode()
    {
        // Only a node-executing program is stopped; other programs keep running after the node
        // goes.
        if (_ap.Program is ExecuteNode3D) _ap.Disengage(_sim, "node deleted");
        _sim.Node = null;
    }

    /// <summary>
    /// Space opens and closes the menu with the same call; the contents are rebuilt only on
    /// opening.
    /// </summary>
    private void OpenMenu()
    {
        _sound?.Play(Cue.Click);
        if (_info.MenuOpen)
        {
            _info.MenuOpen = false;
            return;
        }
        BuildMenu();
        _info.MenuOpen = true;
        // start on the suggested line, else on the first one that is not a header
        _info.MenuIndex = _info.Menu.FindIndex(m => m.Suggested && m.Unavailable == null);
        if (_info.MenuIndex < 0) _info.MenuIndex = _info.Menu.FindIndex(m => !m.Header);
    }

    /// <summary>
    /// Rebuilds the whole list from scratch. The order of Add calls is the order on screen and the
    /// index that MenuIndex and RunMenuItem use.
    /// </summary>
    private void BuildMenu()
    {
        var s = _sim;
        var menu = _info.Menu;
        menu.Clear();
        _menuAge = 0;
        // Program 0 is never added below, so once the craft is no longer flying no program is
        // suggested. After a landing, the look-around line is therefore the first suggested line
        // and gets the selection.
        int suggest = s.Status == FlightStatus.Flying ? 1 : 0;
        // While a guide step exists, the program suggestion is dropped so the guide's own lines
        // lead.
        GuideStep3D step = _info.Guide.Enabled ? _info.Guide.Step : null;

        menu.Add(new ApMenuItem { Header = true, Label = "PROGRAMS" });
        for (int p = 1; p <= 9; p++)
        {
            // A C# for loop shares one variable across iterations, so each lambda needs its own
            // copy to engage the right program.
            int prog = p;
            menu.Add(new ApMenuItem
            {
                Key = p.ToString(),
                Label = Autopilot3DInfo.Names[p],
                Detail = Autopilot3DInfo.Descriptions[p],
                Unavailable = Autopilot3D.Unavailable(s, p, _ap.Flyby, null),
                Suggested = step == null && p == suggest,
                Run = () => _ap.Engage(_sim, prog),
            });
        }
        // Programs 10 and 11 have no key and run through FlyTransfer or FlyMission with the
        // current transfer, which their availability check also receives.
        menu.Add(new ApMenuItem
        {
            Key = "",
            Label = Autopilot3DInfo.Names[10],
            Detail = Autopilot3DInfo.Descriptions[10],
            Unavailable = Autopilot3D.Unavailable(s, 10, _ap.Flyby, _ap.Transfer),
            Run = () => FlyTransfer(_ap.Transfer),
        });
        menu.Add(new ApMenuItem
        {
            Key = "",
            Label = Autopilot3DInfo.Names[11],
            Detail = Autopilot3DInfo.Descriptions[11],
            Unavailable = Autopilot3D.Unavailable(s, 11, _ap.Flyby, _ap.Transfer),
            Run = () => FlyMission(_ap.Transfer),
        });
        menu.Add(new ApMenuItem
        {
            Key = "",
            Label = Autopilot3DInfo.Names[12],
            Detail = Autopilot3DInfo.Descriptions[12],
            Unavailable = Autopilot3D.Unavailable(s, 12, null, null),
            Run = () => _ap.Engage(_sim, 12),
        });
        menu.Add(new ApMenuItem
        {
            Key = "0",
            Label = "AUTOPILOT OFF",
            Detail = "hand the controls back",
            Unavailable = _ap.Active ? null : "not engaged",
            Run = () => _ap.Disengage(_sim, ""),
        });

        menu.Add(new ApMenuItem { Header = true, Label = "PLANNER" });
        // Planning a deorbit node uses program 5's availability check and plane-align uses program
        // 8's, so each node is offered only when that program could run. The arguments are in
        // metres, matching the detail text.
        menu.Add(new ApMenuItem
        {
            Key = "",
            Label = "Plan deorbit node",
            Detail = "periapsis 15 km, 250 km before the site",
            Unavailable = Autopilot3D.Unavailable(s, 5, null, null),
            Run = () => _sim.Node = Maneuver3D.PlanDeorbit(_sim, 15000, 250000),
        });
        menu.Add(new ApMenuItem
        {
            Key = "",
            Label = "Plan plane-align node",
            Detail = "sideways burn to pass over the site",
            Unavailable = Autopilot3D.Unavailable(s, 8, null, null),
            Run = () => _sim.Node = Maneuver3D.PlaneAlign(_sim, null),
        });
        menu.Add(new ApMenuItem
        {
            Key = "Del",
            Label = "Clear node",
            Detail = "delete the planned burn",
            Unavailable = s.Node == null ? "no node planned" : null,
            Run = ClearNode,
        });

        menu.Add(new ApMenuItem { Header = true, Label = "FLYBY" });
        menu.Add(new ApMenuItem
        {
            Key = "Y",
            Label = "Choose a flyby...",
            Detail = _info.Flyby == null
                ? "pick a feature and a height"
                : "now: " + _info.Flyby.Name + " at " + Fmt.Dist(_info.Flyby.Altitude),
            Unavailable = _info.Catalog == null ? "name list not installed (tools/fetch_moon_data.py)" : null,
            Run = OpenPicker,
        });
        menu.Add(new ApMenuItem
        {
            Key = "",
            Label = "Clear flyby target",
            Detail = "",
            Unavailable = _info.Flyby == null ? "no flyby target" : null,
            Run = () => SetFlyby(null),
        });

        menu.Add(new ApMenuItem { Header = true, Label = "ORBIT" });
        menu.Add(new ApMenuItem
        {
            Key = "U",
            Label = "Orbit planner...",
            Detail = "new orbit, landing site, burns, review",
            Unavailable = s.Status != FlightStatus.Flying ? "not flying" : null,
            Run = OpenPlanner,
        });
        menu.Add(new ApMenuItem
        {
            Key = "",
            Label = "Clear the landing site",
            Detail = s.HasSite ? "now: " + s.SiteName.Split(" - ")[0] : "",
            Unavailable = s.HasSite ? null : "no landing site (set one in the planner)",
            Run = ClearSite,
        });
        // The fuel need is worked out once per build, so detail and availability agree with each
        // other but not with later changes.
        FuelNeed need = FuelOverride.ForPlan(s, _ap.Transfer);
        // A problem takes priority; with none, the line is blocked only when fuel already
        // suffices. The extra mass is shown only when there is no problem and it is positive.
        menu.Add(new ApMenuItem
        {
            Key = "",
            Label = "Fuel override",
            Detail = need.Problem == null && need.Extra > 0
                ? "load what the plan needs: +" + Fmt.N(need.Extra, 0) + " kg beyond the tanks"
                : "",
            Unavailable = need.Problem ?? (need.Enough ? "enough fuel for the plan already" : null),
            Run = () => LoadFuelFor(_ap.Transfer),
        });
        // Clearing the override only resets the amount used at the next restart; fuel already
        // loaded stays.
        menu.Add(new ApMenuItem
        {
            Key = "",
            Label = "Standard fuel load",
            Detail = _extraFuel > 0
                ? "now +" + Fmt.N(_extraFuel, 0) + " kg; the next restart starts with the standard tanks"
                : "",
            Unavailable = _extraFuel > 0 ? null : "no fuel override",
            Run = () =>
            {
                _extraFuel = 0;
                _sim.Message = "Fuel override off: the next restart starts with the standard tanks";
            },
        });
        // This line has no unavailable reason, so it can always be run while a transfer exists.
        if (_info.Transfer != null)
        {
            menu.Add(new ApMenuItem
            {
                Key = "",
                Label = "Stop the orbit change",
                Detail = _info.TransferGuide ? "drop the guide and its node" : "autopilot off, plan dropped",
                Run = () => EndTransfer("Orbit change stopped"),
            });
        }

        menu.Add(new ApMenuItem { Header = true, Label = "VIEW" });
        menu.Add(new ApMenuItem
        {
            Key = "Ent",
            Label = "Look around",
            Detail = "hide the panels and look at the site",
            Unavailable = Landed ? null : "after a landing",
            Suggested = Landed,
            Run = ToggleLookAround,
        });
        menu.Add(new ApMenuItem
        {
            Key = "C",
            Label = _cockpit ? "Chase view" : "Cockpit view",
            Detail = "look out of the commander's window",
            Run = ToggleView,
        });
        // The name arrays are indexed by the current mode, so their order must follow the mode
        // values.
        menu.Add(new ApMenuItem
        {
            Key = "O",
            Label = "Next camera mode",
            Detail = "now: " + CamFrameNames[(int)_camFrame],
            Run = CycleCamFrame,
        });
        menu.Add(new ApMenuItem
        {
            Key = ";",
            Label = _camLock ? "Unlock camera" : "Lock camera",
            Detail = "keep this view: stick / mouse stop orbiting (gamepad: L3)",
            Run = ToggleCamLock,
        });
        menu.Add(new ApMenuItem
        {
            Key = "J",
            Label = "Next force display",
            Detail = "now: " + ForcesNames[_forcesMode],
            Run = CycleForces,
        });
        menu.Add(new ApMenuItem
        {
            Key = "'",
            Label = _axesOn ? "Axis gauges off" : "Axis gauges on",
            Detail = "speed and push along the LM's own axes",
            Run = ToggleAxes,
        });
        menu.Add(new ApMenuItem
        {
            Key = "M",
            Label = "Next map",
            Detail = "now: " + MapNames[_info.MapMode],
            Run = CycleMap,
        });
        menu.Add(new ApMenuItem
        {
            Key = "B",
            Label = _info.NavballEnabled ? "Navball off" : "Navball on",
            Detail = "attitude ball",
            Run = ToggleNavball,
        });
        menu.Add(new ApMenuItem
        {
            Key = "K",
            Label = _info.LabelsEnabled ? "Feature names off" : "Feature names on",
            Detail = "maria, craters, mountains, rilles, Apollo names",
            Unavailable = _info.Catalog == null ? "name list not installed (tools/fetch_moon_data.py)" : null,
            Run = ToggleLabels,
        });
        menu.Add(new ApMenuItem
        {
            Key = "?",
            Label = "All controls",
            Detail = "every key and gamepad button",
            Run = () => _info.HelpOpen = true,
        });

        menu.Add(new ApMenuItem { Header = true, Label = "CONTROLS" });
        menu.Add(new ApMenuItem
        {
            Key = "",
            Label = "Switch stick mode",
            Detail = _rateMode
                ? "now: turn rate + hold (let go: it stops)"
                : "now: speeds up the spin (let go: it keeps turning)",
            Run = ToggleRateMode,
        });
        menu.Add(new ApMenuItem
        {
            Key = "I",
            Label = _invertPitch ? "Pitch normal" : "Invert pitch",
            Detail = _invertPitch ? "now: stick forward = nose up" : "now: stick forward = nose down",
            Run = ToggleInvertPitch,
        });

        menu.Add(new ApMenuItem { Header = true, Label = "TANKER" });
        // The tanker is read once, so its fuel figure below is the amount at build time.
        Tanker3D tanker = s.Tanker;
        menu.Add(new ApMenuItem
        {
            Key = "",
            Label = "Call a tanker",
            Detail = "it parks " + Fmt.Dist(1000) + " ahead; dock with it to fill up",
            Unavailable = s.TankerProblem(),
            Run = CallTanker,
        });
        menu.Add(new ApMenuItem
        {
            Key = "",
            Label = "Undock",
            Detail = "let go of the tanker (or back away from it: Alt + Q)",
            Unavailable = s.Docked ? null : "not docked",
            Run = () => _sim.Undock(),
        });
        menu.Add(new ApMenuItem
        {
            Key = "",
            Label = "Send the tanker away",
            Detail = tanker == null ? "" : Fmt.N(tanker.Fuel, 0) + " kg left in it",
            Unavailable = tanker == null ? "no tanker" : null,
            Run = () =>
            {
                _sim.DismissTanker();
                _sim.Message = "Tanker sent away";
            },
        });
        menu.Add(new ApMenuItem
        {
            Key = "",
            Label = _padTranslate ? "Pad translate off" : "Pad translate on",
            Detail = "gamepad: left stick and triggers move the LM (keys: hold Alt)",
            Run = TogglePadTranslate,
        });

        menu.Add(new ApMenuItem { Header = true, Label = "SOUND" });
        menu.Add(new ApMenuItem
        {
            Key = "F8",
            Label = "Volume",
            Detail = _sound == null ? "off for this run" : "now: " + _sound.VolumeText,
            Unavailable = _sound == null ? "sound is off for this run" : null,
            Run = CycleVolume,
        });
        // Run dereferences _sound without a check; the Unavailable reason stops RunMenuItem before
        // Run when there is no sound.
        menu.Add(new ApMenuItem
        {
            Key = "",
            Label = "Sound outside the LM",
            Detail = _sound == null ? "" : "now: " + CabinSound.OutsideNames[(int)_sound.OutsideMode],
            Unavailable = _sound == null ? "sound is off for this run" : null,
            Run = () => _sim.Message = _sound.CycleOutside(),
        });

        menu.Add(new ApMenuItem { Header = true, Label = "GUIDE" });
        menu.Add(new ApMenuItem
        {
            Key = "H",
            Label = _info.Guide.Enabled ? "Guide off" : "Guide on",
            Detail = "step-by-step lesson for the whole landing",
            Run = () => _info.Guide.Toggle(_sim),
        });
        // Guide lines appear only while a guide step exists.
        if (step != null)
        {
            if (step.ShowMe != null)
            {
                menu.Add(new ApMenuItem
                {
                    Key = "G",
                    Label = "Show me",
                    Detail = step.ShowMeLabel,
                    Suggested = true,
                    Run = () => _info.Guide.ShowMe(_info),
                });
            }
            // A step with no check, or one under review, can simply be moved past; otherwise
            // moving on skips it.
            menu.Add(new ApMenuItem
            {
                Key = "Tab",
                Label = step.Check == null || _info.Guide.Reviewing ? "Next step" : "Skip step",
                Detail = step.Title,
                Run = () => _info.Guide.Next(),
            });
        }
        // When the guide is done, the previous step is the last one; otherwise Index is at least 1
        // here, so Index - 1 is in range.
        if (_info.Guide.Enabled && (_info.Guide.Index > 0 || _info.Guide.Done))
        {
            menu.Add(new ApMenuItem
            {
                Key = "`",
                Label = "Previous step",
                Detail = _info.Guide.Done
                    ? _info.Guide.Steps[_info.Guide.Steps.Count - 1].Title
                    : _info.Guide.Steps[_info.Guide.Index - 1].Title,
                Run = () => _info.Guide.Back(),
            });
        }
    }

    /// <summary>Moves the menu selection by one line, skipping headers.</summary>
    private void MoveMenu(int d)
    {
        List<ApMenuItem> menu = _info.Menu;
        int i = _info.MenuIndex;
        // At most one full lap, so a list of only headers cannot loop forever. Adding Count keeps
        // the modulo non-negative: from 0 with d = -1 in a 40-line list, i becomes 39.
        for (int n = 0; n < menu.Count; n++)
        {
            i = (i + d + menu.Count) % menu.Count;
            if (!menu[i].Header) break;
        }
        _info.MenuIndex = i;
        _sound?.Play(Cue.Click);
    }

    private void RunMenuItem(int i)
    {
        // Also guards a MenuIndex of -1 left by OpenMenu.
        if (i < 0 || i >= _info.Menu.Count) return;
        ApMenuItem item = _info.Menu[i];
        if (item.Header) return;
        _sound?.Play(Cue.Click);
        // An unavailable line leaves the menu open and shows why in the status message.
        if (item.Unavailable != null)
        {
            _sim.Message = item.Label + ": " + item.Unavailable;
            return;
        }
        // The menu closes before Run, so a line that opens another panel, such as the help box,
        // leaves that panel showing.
        _info.MenuOpen = false;
        item.Run?.Invoke();
    }

    /// <summary>The menu's own keys; true when the key was used up.</summary>
    private bool MenuKey(Key key)
    {
        switch (key)
        {
            // Space closes the menu here, just as OpenMenu would.
            case Key.Space or Key.Escape:
                _info.MenuOpen = false;
                return true;
            case Key.Enter or Key.KpEnter:
                RunMenuItem(_info.MenuIndex);
                return true;
            case Key.Up:
                MoveMenu(-1);
                return true;
            case Key.Down:
                MoveMenu(1);
                return true;
        }
        // a program digit closes the menu and goes on to engage it
        if (key is >= Key.Key0 and <= Key.Key9) _info.MenuOpen = false;
        return false;
    }

    /// <summary>
    /// Polls whether the key is held right now rather than waiting for an event, giving 1 or 0 as a
    /// number.
    /// </summary>
    private static double Held(Key key) => Input.IsKeyPressed(key) ? 1 : 0;
}
