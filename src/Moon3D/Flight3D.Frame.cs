using System;
using Godot;
using LunarLander.Core;
using LunarLander.Core3D;
using LunarLander.Game;

namespace LunarLander.Moon3D;

/// <summary>
/// The main 3D flight: the simulation in real time, the craft placed on the moon, the chase, cockpit and
/// dock cameras, and the orbit ribbon: a triangle-strip mesh of constant pixel width, with the maneuver
/// node's planned orbit as a second ribbon.
/// </summary>
public partial class Flight3D : Node3D
{
    private void ApplyHeld(double dt, double camDt)
    {
        var sim = _sim;
        double pitch = Held(Key.S) - Held(Key.W), yaw = Held(Key.A) - Held(Key.D), roll = Held(Key.Q)
            - Held(Key.E);
        var pad = Pads.Read();
        // a pad button pressed this frame, not held from the last one
        bool JustPressed(PadButton b) => pad[b] && !_padPrev[b];
        // Shift/Ctrl step the throttle; Alt held turns WASD/QE into translation instead of rotation.
        double throt = Held(Key.Shift) - Held(Key.Ctrl);
        var trans = Vec3d.Zero;
        if (Input.IsKeyPressed(Key.Alt))
        {
            trans = new Vec3d(Held(Key.D) - Held(Key.A), Held(Key.E) - Held(Key.Q), Held(Key.S) - Held(Key.W));
            // Alt reuses the rotation keys for translation, so keyboard rotation is cleared.
            pitch = yaw = roll = 0;
        }
        // Typing in the flyby picker's search box doesn't fly the LM.
        if (_info.PickerOpen) { pitch = yaw = roll = throt = 0; trans = Vec3d.Zero; }

        // Any open overlay turns off translate mode for the pad, and the sticks fall back to
        // attitude and throttle.
        if (pad.Connected && _padTranslate && !_info.MenuOpen && !_info.PickerOpen && !_info.HelpOpen)
        {
            // Translate mode: the left stick and the triggers translate; the right stick pitches and rolls.
            trans += new Vec3d(GamepadMapper.Axis(pad.LX), GamepadMapper.Trigger(pad.RT) - GamepadMapper.Trigger(pad.LT),
                GamepadMapper.Axis(pad.LY));
            pitch += GamepadMapper.Axis(pad.RY);                  // right stick vertical pitches
            roll -= GamepadMapper.Axis(pad.RX);                   // right stick horizontal rolls
            yaw += (pad[PadButton.LB] ? 1 : 0) - (pad[PadButton.RB] ? 1 : 0);
        }
        else if (pad.Connected)
        {
            // The left stick pitches and rolls, the bumpers yaw.
            pitch += GamepadMapper.Axis(pad.LY);
            roll -= GamepadMapper.Axis(pad.LX);
            yaw += (pad[PadButton.LB] ? 1 : 0) - (pad[PadButton.RB] ? 1 : 0);
            // Throttle on the triggers.
            throt += GamepadMapper.Trigger(pad.RT) - GamepadMapper.Trigger(pad.LT);
        }

        if (pad.Connected)
        {
            // Camera look on the right stick while it isn't translating: the cockpit turns the head,
            // otherwise an unlocked camera (or look-around) orbits with yaw and pitch.
            if (!_padTranslate)
            {
                if (_cockpit)
                {
                    // Cockpit: both axes turn the view inside the craft (yaw stops at a crew-neck limit).
                    _headYaw = Math.Clamp(_headYaw - GamepadMapper.Axis(pad.RX) * 1.6 * camDt,
                        -Math.PI * 110 / 180, Math.PI * 110 / 180);
                    _headPitch = Math.Clamp(_headPitch - GamepadMapper.Axis(pad.RY) * 1.2 * camDt,
                        -Math.PI * 50 / 180, Math.PI * 60 / 180);
                }
                else if (!_camLock || _lookAround)
                {
                    _camYaw -= GamepadMapper.Axis(pad.RX) * 2 * camDt;
                    // Camera pitch stays between -80° and 85°, short of the vertical.
                    _camPitch = Math.Clamp(_camPitch + GamepadMapper.Axis(pad.RY) * 1.5 * camDt,
                        -Math.PI * 80 / 180, Math.PI * 85 / 180);
                }
            }
            // Look-around: its own button set; the rest of the frame's input is skipped.
            if (_lookAround)
            {
                if (JustPressed(PadButton.A) || JustPressed(PadButton.B) || JustPressed(PadButton.X))
                    ToggleLookAround();
                else if (JustPressed(PadButton.Back)) GetTree().ChangeSceneToFile("res://Launcher.tscn");
                if (JustPressed(PadButton.DUp)) Zoom(0.8);
                if (JustPressed(PadButton.DDown)) Zoom(1.25);
                if (JustPressed(PadButton.RightStick)) ToggleView();
                // _padPrev must be updated before the early return. Otherwise edge detection would
                // fire again next frame.
                _padPrev = pad;
                return;
            }
            // Menu buttons act edge-triggered: pressed this frame, not held.
            if (_info.HelpOpen)
            {
                if (JustPressed(PadButton.B) || JustPressed(PadButton.Back) || JustPressed(PadButton.X) || JustPressed(PadButton.A))
                    _info.HelpOpen = false;
            }
            else if (_info.PickerOpen)
            {
                if (JustPressed(PadButton.DUp)) MovePicker(-1);
                if (JustPressed(PadButton.DDown)) MovePicker(1);
                if (JustPressed(PadButton.LB)) MovePicker(-FlybyPickerView.PerPage);
                if (JustPressed(PadButton.RB)) MovePicker(FlybyPickerView.PerPage);
                if (JustPressed(PadButton.DLeft)) _info.PickerAlt = Math.Max(0, _info.PickerAlt - 1);
                if (JustPressed(PadButton.DRight)) _info.PickerAlt = Math.Min(Flyby3D.Altitudes.Length - 1, _info.PickerAlt + 1);
                if (JustPressed(PadButton.A)) ChoosePicker(true);
                if (JustPressed(PadButton.Y)) ChoosePicker(false);
                if (JustPressed(PadButton.B) || JustPressed(PadButton.Back)) _info.PickerOpen = false;
                // LB/RB move the picker by 14.
                yaw = 0;   // LB/RB double as picker controls — don't also yaw
            }
            else if (_info.MenuOpen)
            {
                if (JustPressed(PadButton.DUp)) MoveMenu(-1);
                if (JustPressed(PadButton.DDown)) MoveMenu(1);
                if (JustPressed(PadButton.A)) RunMenuItem(_info.MenuIndex);
                if (JustPressed(PadButton.B) || JustPressed(PadButton.Back)) _info.MenuOpen = false;
            }
            else
            {
                // Back: the menu normally; pressed again while paused, it leaves to the launcher.
                if (JustPressed(PadButton.Back))
                {
                    if (sim.Paused) GetTree().ChangeSceneToFile("res://Launcher.tscn");
                    else OpenMenu();
                }
                if (JustPressed(PadButton.Start)) { sim.Paused = !sim.Paused; _sound?.Play(Cue.Click); }
                // After landing or a crash, A restarts instead of setting the throttle.
                if (sim.Status != FlightStatus.Flying && JustPressed(PadButton.A)) { Restart(); }
                else
                {
                    if (JustPressed(PadButton.A)) ManualThrottle(1);
                    if (JustPressed(PadButton.B)) ManualThrottle(0);
                    if (JustPressed(PadButton.X))
                    {
                        if (sim.Paused) _info.HelpOpen = true;      // paused: open the help overlay
                        else if (Landed) ToggleLookAround();
                        else { ManualAttitude("manual rotation"); sim.ZeroRotation(); }
                    }
                    if (JustPressed(PadButton.Y))
                    {
                        if (sim.Paused) CycleLighting();           // paused: cycle lighting
                        else { ManualAttitude("SAS"); sim.Sas = !sim.Sas; }
                    }
                }
                if (JustPressed(PadButton.DRight)) ManualWarp(true);
                if (JustPressed(PadButton.DLeft)) ManualWarp(false);
                if (JustPressed(PadButton.DUp)) Zoom(0.8);
                if (JustPressed(PadButton.DDown)) Zoom(1.25);
            }
            // The right stick click swaps the view, in every mode.
            if (JustPressed(PadButton.RightStick)) ToggleView();
            // The left stick click toggles the camera lock.
            if (JustPressed(PadButton.LeftStick)) ToggleCamLock();
        }

        // The previous pad state is saved for next frame's edge tests of JustPressed.
        _padPrev = pad;

        // Inversion applies after keys and pad are summed, so it flips both.
        if (_invertPitch) pitch = -pitch;
        if (pitch != 0 || yaw != 0 || roll != 0) ManualAttitude("manual rotation");
        // Each axis is clamped to ±1 after keys and stick are summed.
        var rot = new Vec3d(Math.Clamp(pitch, -1, 1), Math.Clamp(yaw, -1, 1), Math.Clamp(roll, -1, 1));
        // Autopilot owns the rate loop; otherwise manual attitude splits into held velocity or held angle.
        if (_ap.Active) sim.RateCmd = null;
        else if (_rateMode) sim.RateCmd = RateCommand.Wanted(rot);
        else { sim.RateCmd = null; sim.RotateCmd = rot; }

        if (trans != Vec3d.Zero) ManualAttitude("manual translation");
        // Autopilot owns the translation channel while active.
        if (!_ap.Active) sim.TranslateCmd = new Vec3d(
            Math.Clamp(trans.X, -1, 1), Math.Clamp(trans.Y, -1, 1), Math.Clamp(trans.Z, -1, 1));
        if (throt != 0)
        {
            // Touching the throttle takes it back from the autopilot when the autopilot controls
            // it.
            if (_ap.ControlsThrottle) _ap.Disengage(sim, "manual throttle");
            // Full input moves the throttle by at most 0.5 per second of flight time.
            sim.Throttle = ControlLogic.ApplyThrottleDelta(sim.Throttle, Math.Clamp(throt, -1, 1) * 0.5 * dt);
        }

        // Maneuver-node editing.
        if (!_info.MenuOpen && !_info.PickerOpen && sim.Node != null)
        {
            var n = sim.Node;
            EditNodeKey("pro", Held(Key.Up) - Held(Key.Down), d => n.Prograde += NodeStep * 10 * d);
            EditNodeKey("rad", Held(Key.Pageup) - Held(Key.Pagedown), d => n.Radial += NodeStep * 10 * d);
            EditNodeKey("nrm", Held(Key.Home) - Held(Key.End), d => n.Normal += NodeStep * 10 * d);
            EditNodeKey("time", Held(Key.Bracketright) - Held(Key.Bracketleft), d => n.Time += NodeTimeStep * d);
        }

        // One node key, as the 2D ControlLogic.EditNode: while held, its clock runs and apply gets
        // the signed step of this frame, growing as 1 + 4·hold² (5 times after 1 s); release drops it.
        void EditNodeKey(string key, double held, Action<double> apply)
        {
            if (held == 0) { _nodeHold.Remove(key); return; }
            double hold = _nodeHold.GetValueOrDefault(key) + dt;
            _nodeHold[key] = hold;
            apply(held * (1 + 4 * hold * hold) * dt);
        }
    }

    // Held node keys, per second before the speed-up: NodeStep × 10 m/s of Δv (the 2D rate), NodeTimeStep s.
    const double NodeStep = C.NodeDvRate / 10, NodeTimeStep = C.NodeTimeRate;

    // --- frame -------------------------------------------------------------------------------------

    public override void _Process(double delta)
    {
        _frame++;
        // Runs only when a frame limit is set (negative means unlimited). The fps figure uses the
        // time since frame 1, when _startMs is set.
        if (_maxFrames >= 0 && _frame > _maxFrames)   // scripted benchmark: report and quit
        {
            GD.Print($"{_maxFrames} frames, average {_maxFrames / ((Godot.Time.GetTicksMsec() - _startMs) / 1000.0):0} fps; "
                + $"predict {_predMs:0} ms, pass {_passMs:0} ms, terrain {_terrainMs:0} ms");
            GetTree().Quit();
            return;
        }
        if (_frame == 1) _startMs = Godot.Time.GetTicksMsec();

        // A shot path with no shot time set coasts. Then the autopilot and the sim are not
        // advanced this frame.
        bool coastMode = _shotPath != null && _shotAt < 0;    // coast-to-periapsis pacing
        if (_shotPath == null)
        {
            if (_info.SetupOpen) SetupPad(delta);
            else if (_info.PlannerOpen) PlannerPad(delta);
            else ApplyHeld(_sim.Status == FlightStatus.Flying ? delta : 0, delta);   // timed only while flying
        }
        // The autopilot updates before the sim advances, so its commands apply to this step.
        if (!coastMode) { _ap.FrameUpdate(_sim); _sim.Advance(delta); }
        var sim = _sim;
        var craft = sim.Craft;
        var craftF = sim.ToFixed(craft.Pos);
        var upF = craftF.Normalized();
        // The craft attitude is turned into the moon-fixed frame by the negative spin angle, to
        // match craftF.
        var attF = MoonSpin.Rotation(-sim.SpinAngle) * craft.Att;

        UpdateHeading(sim, upF, attF, delta);
        // Without a tanker the dock view has nothing to look at, so it falls back to the chase or
        // cockpit view.
        if (_dockView && sim.Tanker == null) { _dockView = false; _info.DockView = false; }
        // Commander eye (cockpit): moves with the craft, turned by the head yaw/pitch.
        // Dock view: from just off the docking port, along its axis.
        Vec3d camFixed;
        double camR, camAlt;
        if (_dockView)
        {
            camFixed = craftF + attF.Rotate(Craft3D.DockPort + new Vec3d(0, 0.06, 0));   // just off the port
            var fwd = attF.Rotate(Vec3d.UnitY);               // LM +Y is the docking axis
            var upRef = attF.Rotate(Vec3d.UnitZ);
            camAlt = _heights.Height(camFixed);
            // Camera height above the terrain, floored at 0.3 m so the clip window never gets a
            // zero or negative near distance.
            camR = Math.Max(camFixed.Length - MoonFrame.Radius - camAlt, 0.3);
            _camera.Position = Vector3.Zero;
            _camera.Basis = Basis.LookingAt(V(fwd).Normalized(), V(upRef).Normalized());
            _camera.Fov = (float)Math.Clamp(_cockpitFov * 0.6, 15, 60);   // long telephoto on the target
        }
        else if (_cockpit)
        {
            camFixed = craftF + attF.Rotate(FlightData3D.CommanderEye);
            var look = Quatd.AxisAngle(Vec3d.UnitY, _headYaw)            // yaw about the vehicle's Y
                * Quatd.AxisAngle(Vec3d.UnitX, -(CockpitLookDown + _headPitch));
            var fwd = attF.Rotate(look.Rotate(-Vec3d.UnitZ));
            var upRef = attF.Rotate(look.Rotate(Vec3d.UnitY));
            camAlt = _heights.Height(camFixed);
            camR = Math.Max(camFixed.Length - MoonFrame.Radius - camAlt, 0.3);
            _camera.Position = Vector3.Zero;
            _camera.Basis = Basis.LookingAt(V(fwd).Normalized(), V(upRef).Normalized());
            _camera.Fov = (float)_cockpitFov;
        }
        else
        {
            // Track view looks from beside the craft at the flyby target's pass point; otherwise the
            // chase camera sits behind the heading.
            FlybyTarget? fb = _trackView ? _info.Flyby : null;
            if (fb != null)
            {
                var passPoint = fb.Dir * fb.PassRadius;                 // point on the pass track
                var toward = craftF - passPoint;                      // across the track, toward the craft
                var across = toward.Normalized();
                // camera on the craft's side of the pass point, yawed and inclined like the chase camera
                var yr = Quatd.AxisAngle(upF, _camYaw);
                var sideBase = yr.Rotate(across);
                camFixed = craftF + (sideBase * Math.Cos(_camPitch) + upF * Math.Sin(_camPitch)) * _camDist;
                camAlt = _heights.Height(camFixed);
                camR = camFixed.Length - MoonFrame.Radius - camAlt;
                var to = passPoint - camFixed;
                var fwd = to.Normalized();
                var upRef = camFixed.Normalized();
                // Near-vertical views would make LookingAt degenerate with the radial up. The
                // heading then serves as up.
                if (Math.Abs(fwd.Dot(upRef)) > 0.995) upRef = _heading;   // looking along the vertical
                _camera.Position = Vector3.Zero;
                _camera.Basis = Basis.LookingAt(V(to).Normalized(), V(upRef));
                _camera.Fov = 60;
            }
            else
            {
            var yaw = Quatd.AxisAngle(upF, _camYaw);
            var behind = yaw.Rotate(-_heading);              // behind the craft along its heading
            camFixed = craftF + (behind * Math.Cos(_camPitch) + upF * Math.Sin(_camPitch)) * _camDist;
            camAlt = _heights.Height(camFixed);
            camR = camFixed.Length - MoonFrame.Radius - camAlt;
            // The chase camera is pushed out radially to 1.5 m above the local terrain height, so
            // it never sinks into the ground.
            if (camR < 1.5)  // stay above the terrain, not just the sphere
            {
                camFixed = camFixed.Normalized() * (MoonFrame.Radius + camAlt + 1.5);
                camR = 1.5;
            }
            var to = craftF - camFixed;
            var fwd = to.Normalized();
            var upRef = camFixed.Normalized();
            if (Math.Abs(fwd.Dot(upRef)) > 0.995) upRef = _heading;   // never look straight along the vertical
            _camera.Position = Vector3.Zero;
            _camera.Basis = Basis.LookingAt(V(to).Normalized(), V(upRef));
            _camera.Fov = 60;
            }
        }
        _camFixed = camFixed;
        _lm.SetCockpit(_cockpit || _dockView);   // commander's eye: the rest of the craft leaves the frame

        // Render-space transforms the cockpit view shares, captured for this frame.
        var camNow = camFixed;
        // camNow is a local copy, so these lambdas hold this frame's camera position.
        _cockpitView.BodyToRender = b => craftF + attF.Rotate(b) - camNow;
        _cockpitView.WorldToRender = p => sim.ToFixed(p) - camNow;

        var swT = System.Diagnostics.Stopwatch.StartNew();
        _terrain.UpdateView(camFixed);
        _rocks.UpdateView(camFixed);
        _terrainMs += swT.Elapsed.TotalMilliseconds;
        _lm.Position = V(craftF - camFixed);
        _lm.Quaternion = MoonScene.Q(MoonSpin.Rotation(-sim.SpinAngle) * craft.Att);
        _lm.SetThrust(craft.Thrust / craft.Params.MaxThrust);
        PlaceTanker(sim, camFixed);
        var h = _heights.Height(craftF);
        var gp = upF * (MoonFrame.Radius + h);
        // Dust kicks up near the ground with thrust; full below 5 m, gone by 30 m.
        double nearGround = sim.AltitudeTerrain(), vert = Math.Max(0, craft.Up.Dot(sim.LocalUp));
        double dust = sim.Status == FlightStatus.Flying
            ? craft.Thrust / craft.Params.MaxThrust * Math.Clamp((30 - nearGround) / 25, 0, 1) * vert : 0;
        _dust.SetIntensity(dust);
        _dust.Position = V(gp - camFixed);
        var dn = V(upF).Normalized();
        // The helper axis is switched when the up direction nears Y, so the cross product doesn't
        // collapse.
        var ref1 = dn.Cross(Math.Abs(dn.Y) < 0.9f ? Vector3.Up : Vector3.Right).Normalized();
        _dust.Basis = new Basis(ref1, dn, ref1.Cross(dn));

        ApplyLighting(sim, upF, craftF, camFixed);

        // Shadow distance scales with the camera distance and the camera's height.
        double viewDist = _cockpit ? 25 : _camDist;   // a fixed 25 m in the cockpit
        // Example: chase distance 40 m, camera 10 m up gives max(320, 200) = 320 m. The result is
        // always kept within 150 m to 40 km.
        _sun.DirectionalShadowMaxDistance = (float)Math.Clamp(Math.Max(viewDist * 8, camR * 20), 150, 40000);

        _predAge += delta;
        _passAge += delta;
        // The trajectory is predicted at most 15 times a second, and the next pass at most twice.
        // Both stop unless flying, so the last results stay.
        if (_predAge > 1.0 / 15 && sim.Status == FlightStatus.Flying)
        {
            var pSw = System.Diagnostics.Stopwatch.StartNew();
            _pred = Trajectory3D.Predict(sim);
            _predMs += pSw.Elapsed.TotalMilliseconds;
            _predAge = 0;
        }
        if (_passAge > 0.5 && sim.Status == FlightStatus.Flying)
        {
            var pSw = System.Diagnostics.Stopwatch.StartNew();
            _pass = sim.HasSite ? Maneuver3D.NextPass(sim) : null;
            _passMs += pSw.Elapsed.TotalMilliseconds;
            _passAge = 0;
        }
        UpdateFlightInfo(sim, delta);
        UpdateSound(sim, delta);

        // Apoapsis altitude (or the current one) sizes the far clip.
        double apoAlt = _pred != null && double.IsFinite(_pred.Elements.Apoapsis)
            ? _pred.Elements.Apoapsis - MoonFrame.Radius : sim.AltitudeMean();
        DrawOrbit(sim, camFixed);

        // Clip window, after DrawOrbit has measured the ribbon's reach: the cockpit and dock views use
        // the defaults, the others reach out to the ribbon.
        if (_cockpit || _dockView)
            MoonScene.SetClip(_camera, camR, Math.Clamp(apoAlt, 0, 3_000_000));
        else
            MoonScene.SetClip(_camera, camR, Math.Clamp(apoAlt, 0, 3_000_000), _camDist * 0.2, _ribbonReach * 1.02);

        // Landmarks: floating orbs — target and burn marker.
        PlaceMarkers(sim, camFixed);

        if (_info.LabelsEnabled) _labels.UpdateView(camFixed, _camera, delta);
        else _labels.HideAll();

        UpdateHud(sim, delta);
        if (_shotPath != null) ShotStep();
    }

    /// <summary>Recompute the cockpit/HUD display data, cheap next to the heavy recomputes.</summary>
    private void UpdateFlightInfo(Sim3D sim, double delta)
    {
        _infoAge += delta; _cueAge += delta; _menuAge += delta;
        _info.RateMode = _rateMode;
        _info.CamLocked = _camLock;
        bool flying = sim.Status == FlightStatus.Flying;
        if (_infoAge > 0.25)
        {
            _infoAge = 0;
            _nodeAim.Update(sim);
            _info.Node = flying ? NodeInfo3D.Compute(sim, _ap, _nodeAim) : null;
            // The planned orbit ahead of the node, recomputed on the same throttle.
            if (flying && sim.Node != null && !_nodeAim.Burning || _info.NodePred == null && flying && sim.Node != null)
                _info.NodePred = Trajectory3D.PredictFrom(sim, _nodeAim.R, _nodeAim.V, sim.Node.Time);
            else if (!flying || sim.Node == null)
                _info.NodePred = null;
        }
        _flybyAge += delta;
        if (_flybyAge > 0.5)
        {
            _flybyAge = 0;
            _info.FlybyPass = flying && _info.Flyby != null ? Flyby3D.NextPass(sim, _info.Flyby) : null;
        }
        if (_cueAge > 1.0)
        {
            _cueAge = 0;
            _info.Cue = flying && _ap.Program is not (AutoLand3D or FlybyProgram) ? BrakingCue3D.Compute(sim) : null;
        }
        UpdateTransfer(sim, delta);
        RecordScore(sim);
        // From the start menu's Look Around option: once landed, look-around begins.
        if (_lookAroundOpt && Landed && !_lookAround)
        {
            _lookAroundOpt = false;
            ToggleLookAround();
        }
        // The mission guide steps while flying or landed.
        if (flying || sim.Status == FlightStatus.Landed) _info.Guide.Update(_info, delta);
        _info.Highlight.Clear();
        if (_info.Guide.Enabled && _info.Guide.Step is { } step)
            foreach (var cue in step.Highlight) _info.Highlight.Add(cue);
        // Rebuild the open menu periodically so live items update.
        if (_info.MenuOpen && _menuAge > 1.0)
        {
            // The menu is rebuilt and the cursor clamped, since the item count may change. An
            // empty menu would give a negative bound.
            int i = _info.MenuIndex; BuildMenu(); _info.MenuIndex = Math.Clamp(i, 0, _info.Menu.Count - 1);
        }
    }

    private void UpdateSound(Sim3D sim, double delta)
    {
        // The cabin model updates first; its callout takes the message line.
        // RCS is audible at warp 1 only, the engine fades with warp.
        _cabin.Update(sim, delta);
        if (_cabin.Callout != null)
            sim.Message = _cabin.Callout;
        var synth = _sound?.Synth;
        if (synth == null) return;
        foreach (var ev in _cabin.Cues) synth.Play(ev.Cue, ev.Strength);
        // Engine volume is full at warp ≤1, half up to 10, and silent above that.
        double warpFade = sim.Warp <= 1 ? 1.0 : sim.Warp <= 10 ? 0.5 : 0.0;
        synth.EngineLevel = _cabin.EngineLevel * warpFade;
        synth.RcsActivity = sim.Warp <= 1 ? _cabin.RcsActivity : 0;
        synth.PumpLevel = _cabin.PumpLevel * (sim.Warp <= 10 ? 1.0 : 0.5);   // above warp 10: halved
        _sound.SetView(_cockpit);

        // Cues on program engage/disengage.
        if (!ReferenceEquals(_ap.Program, _lastProgram))
        {
            if (_ap.Program != null) synth.Play(Cue.Engage);
            else if (sim.Status == FlightStatus.Flying) synth.Play(Cue.Disengage);   // not on a landing/crash
            _lastProgram = _ap.Program;
        }
    }

    /// <summary>Sound master volume cycle.</summary>
    private void CycleVolume()
    {
        if (_sound == null) return;
        _sim.Message = _sound.CycleVolume();
    }

    /// <summary>Chase-camera heading, persistent; turned in the chosen camera frame with warp-scaled time.</summary>
    private void UpdateHeading(Sim3D sim, Vec3d upF, Quatd attF, double dt)
    {
        _heading = ChaseCamera.Turn(_heading,
            _camLock ? ChaseCamera.Frame.Locked : _camFrame, upF,
            sim.ToFixed(sim.HorizontalVelocity), attF, dt * Math.Max(1, sim.Warp));
    }

    /// <summary>
    /// Scenario lighting: the real sun (point), or a sun 25° above the horizon, turned 40° from behind
    /// the heading; full-bright drops the shadows and adds a fill light.
    /// </summary>
    private void ApplyLighting(Sim3D sim, Vec3d upF, Vec3d craftF, Vec3d camF)
    {
        Vec3d sunDir;
        if (_lighting == Lighting.Realistic) sunDir = sim.ToFixed(sim.SunInertial);
        else
        {
            var horizon = upF.Cross(_heading);
            double el = Math.PI * 40 / 180;
            var d = -_heading * Math.Cos(el) + horizon * Math.Sin(el);
            // The direction is 40° off from behind, then raised 25° above the local horizon.
            d = d.Normalized() * Math.Cos(Math.PI * 25 / 180) + upF * Math.Sin(Math.PI * 25 / 180);
            sunDir = d.Normalized();
        }
        MoonScene.PointSun(_sun, sunDir);
        bool full = _lighting == Lighting.FullBright;
        _sun.ShadowEnabled = !full;
        _sun.LightEnergy = full ? 1.1f : 1.6f;
        _env.AmbientLightColor = full ? new Color(0.30f, 0.30f, 0.32f, 1) : MoonScene.AmbientDark;
        _fill.LightEnergy = full ? 0.6f : 0f;
        if (full) MoonScene.PointSun(_fill, (camF - craftF).Normalized());   // fill from the camera's side
        // Earthshine fades in over upF.X from -0.05 to 0.15 in the fixed frame.
        _earthshine.LightEnergy = full ? 0f : 0.07f * (float)Math.Clamp((upF.X + 0.05) / 0.2, 0, 1);
        _info.LightingName = LightingNames[(int)_lighting];
    }

    private void DrawOrbit(Sim3D sim, Vec3d camF)
    {
        _orbitMesh.ClearSurfaces();
        _ribbonReach = 0;
        // Without a prediction of at least two points, or while not flying, the mesh stays empty
        // and the reach is 0.
        if (_pred == null || _pred.Points.Count < 2 || sim.Status != FlightStatus.Flying) return;
        var craftF = sim.ToFixed(sim.Craft.Pos);

        // The current orbit, plus the maneuver node's planned orbit as its own ribbon.
        var orange = new Color(1.0f, 0.62f, 0.20f);
        AddPath(sim, camF, craftF, _pred, sim.Time, new Color(0.40f, 0.85f, 1.00f), startAtCraft: true);
        var np = _info.NodePred;
        if (np != null && sim.Node != null && np.Points.Count > 1)
            AddPath(sim, camF, craftF, np, sim.Node.Time, orange, startAtCraft: false);
    }

    /// <summary>Add one predicted track to the ribbon mesh in the given base colour.</summary>
    private void AddPath(Sim3D sim, Vec3d camF, Vec3d craftF, Prediction3D pred,
        double t0, Color col, bool startAtCraft)
    {
        // Span is never less than 1 s, so a track whose last time sits at or before t0 still gives
        // a positive span.
        double span = Math.Max(1, pred.Times[^1] - t0);
        double period = pred.Elements.Period;
        // Drawing stops at 97% of one period, so the ribbon doesn't overlap its own start. On an
        // escape orbit the period isn't finite and the whole prediction is drawn.
        double coverEnd = double.IsFinite(period) ? t0 + 0.97 * period : double.PositiveInfinity;
        _ribbon.Clear();
        var rs = new RibbonSpan { t0 = t0, span = span, craftF = craftF, camF = camF, col = col };
        void AddRibbon(Vec3d p, double t) => AddRibbonPoint(p, t, ref rs);
        if (startAtCraft) AddRibbon(craftF, t0);   // ribbon starts at the craft
        for (int i = 0; i < pred.Points.Count; i++)
        {
            // Points at or before t0 are skipped. A node track keeps its first point even at t0,
            // because it doesn't start at the craft.
            if (pred.Times[i] <= t0 && (startAtCraft || i > 0)) continue;   // before the plotted track
            if (pred.Times[i] > coverEnd) break;        // stop once the orbit closes
            // Each point goes to the ribbon in the rotating frame at its own time.
            AddRibbon(MoonSpin.ToFixed(pred.Points[i], sim.SpinAngleAt(pred.Times[i])), pred.Times[i]);
        }
        if (_ribbon.Count < 2) return;
        // Constant pixel width: one pixel at distance 1 spans 2 tan(fov/2) / screen height.
        double screenH = GetViewport().GetVisibleRect().Size.Y;
        // Example: with a 60° fov on a 1080-pixel viewport, 2·tan(30°)/1080 ≈ 0.00107. A point 10
        // km from the camera then gets a half width of 1.8 × 10000 × 0.00107 ≈ 19 m.
        double pixelAt1 = 2.0 * Math.Tan(0.5 * _camera.Fov * Math.PI / 180) / screenH;
        _orbitMesh.SurfaceBegin(Mesh.PrimitiveType.TriangleStrip, _orbitMat);
        var lastNormal = Vec3d.UnitY;
        for (int i = 0; i < _ribbon.Count; i++)
        {
            var pos = _ribbon[i].Pos;
            // At the ends, prev or next is the point itself, so the tangent there is one-sided.
            var prev = _ribbon[Math.Max(i - 1, 0)].Pos;
            var next = _ribbon[Math.Min(i + 1, _ribbon.Count - 1)].Pos;
            // Normal: the path's binormal (tangent × position), kept on the previous side; where the
            // path runs straight along the view line, the last normal carries over.
            var tan = next - prev;
            var cross = tan.Cross(pos);
            // The threshold is relative to |tan|²·|pos|², so it holds at any scale. A near-zero
            // cross means the path runs along the view line, and a normal from it would be noise.
            var candidate = cross.LengthSquared > 1e-12 * tan.LengthSquared * pos.LengthSquared
                ? cross.Normalized()
                : lastNormal;
            // The normal is flipped to stay on the same side as the last one, so the strip doesn't
            // twist where the binormal reverses.
            if (candidate.Dot(lastNormal) < 0 && i > 0) candidate = -candidate;
            lastNormal = candidate;
            double half = 1.8 * pos.Length * pixelAt1;
            // Only visible (non-transparent) points set the reach, because the far clip is sized
            // from it.
            if (_ribbon[i].Col.A > 0.01f) _ribbonReach = Math.Max(_ribbonReach, pos.Length);
            _orbitMesh.SurfaceSetColor(_ribbon[i].Col);
            _orbitMesh.SurfaceSetUV(new Vector2(0, 0));
            _orbitMesh.SurfaceAddVertex(V(pos + candidate * half));
            _orbitMesh.SurfaceSetColor(_ribbon[i].Col);
            _orbitMesh.SurfaceSetUV(new Vector2(0, 1));
            _orbitMesh.SurfaceAddVertex(V(pos - candidate * half));
        }
        _orbitMesh.SurfaceEnd();
    }
}
