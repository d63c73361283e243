using System;
using Godot;
using LunarLander.Core;
using LunarLander.Core3D;

namespace LunarLander.Moon3D;

/// <summary>3D lunar flight: the shared simulation driven by keys or autopilot, with clipmap terrain
/// streamed around the craft, camera orbit, maneuver nodes, target site and flyby beacons, minimap,
/// ground track, closeup and HUD.</summary>
public partial class Flight3D : Node3D
{
    /// <summary>Place beacon/target/impact/node/flyby markers relative to the camera.</summary>
    private void PlaceMarkers(Sim3D sim, Vec3d camF)
    {
        var siteDir = sim.SiteDir;
        var target = siteDir * (MoonFrame.Radius + sim.SiteHeight);

        // beacon: tall thin pillar at the target
        double dist = target.DistanceTo(camF);
        // The pillar grows with camera distance so it stays visible, e.g. at 10 km it is 800 m
        // tall; it is clamped to 25 m..30 km.
        double h = Math.Clamp(dist * 0.08, 25, 30000);
        // The radius keeps a minimum on-screen width: at 10 km it is max(3.2, 18) = 18 m.
        double r = Math.Max(h * 0.004, dist * 0.0018);
        Vector3 up = V(siteDir).Normalized();
        // Pick a helper axis that is far from parallel to up, so the cross product never collapses
        // to zero when the site lies near a pole.
        Vector3 side = up.Cross(Math.Abs(up.Y) < 0.9f ? Vector3.Up : Vector3.Right).Normalized();
        Vector3 side2 = side.Cross(up);
        // Basis columns carry the scale, so the unit mesh is stretched to r x h x r without a
        // separate Scale.
        _beacon.Basis = new Basis(side * (float)r, up * (float)h, side2 * (float)r);
        // Hidden only when the craft is both within 60 m of the site and below 60 m terrain
        // altitude.
        _beacon.Visible = sim.HasSite && (sim.DistanceToSite() > 60 || sim.AltitudeTerrain() > 60); // hide on top of it
        _targetLabel.Visible = sim.HasSite;
        // Mesh is centred on its origin, so shift it up by half its height to make the base sit on
        // the site.
        _beacon.Position = V(target + siteDir * (0.5 * h) - camF);
        _targetLabel.Position = V(target + siteDir * h - camF);   // label at beacon tip
        // Only the part before the first " - " is shown; a name without it is shown whole.
        _targetLabel.Text = sim.SiteName.Split(" - ")[0] + "  " + FmtDist(sim.DistanceToSite());

        // impact X (predicted watch-zone impact), sized to the camera
        bool showImpact = _pred is { Impacts: true } && sim.Status == FlightStatus.Flying;
        _impact.Visible = _impactLabel.Visible = showImpact;
        if (showImpact)
        {
            Vec3d imp = _pred.ImpactFixed;
            // Marker size tracks distance (0.4%), e.g. 2 km away gives 8 m, limited to 0.4 m..8
            // km.
            double ipr = Math.Clamp(imp.DistanceTo(camF) * 0.004, 0.4, 8000);
            _impact.Position = V(imp - camF);
            _impact.Scale = Vector3.One * (float)ipr;
            // Great-circle distance along the surface; the clamp keeps Acos defined when rounding
            // pushes the dot product just past ±1.
            double surf = Math.Acos(Math.Clamp(imp.Normalized().Dot(sim.SiteDir), -1.0, 1.0)) * MoonFrame.Radius;
            // The label sits two marker sizes above the point along the local vertical, so it
            // clears the X.
            _impactLabel.Position = V(imp + imp.Normalized() * (2 * ipr) - camF);
            _impactLabel.Text = sim.HasSite ? "impact  " + FmtDist(surf) + " from target" : "impact";
        }

        // node marker at the predicted post-burn position + Δv arrow
        var nd = sim.Node;
        bool showNode = nd != null && sim.Status == FlightStatus.Flying;
        _nodeMarker.Visible = _nodeLabel.Visible = showNode;
        Vec3d? dvWorld = null;
        var nodeCol = new Color(1f, 0.35f, 0.9f, 0.9f);
        if (showNode && nd != null)
        {
            // The node's inertial state is rotated into the Moon-fixed frame using the spin angle
            // at the burn time, not now.
            var (p, v) = Maneuver3D.StateAt(sim, nd.Time);
            Vec3d nodeFixed = MoonSpin.ToFixed(p, sim.SpinAngleAt(nd.Time));
            double nr = Math.Clamp(nodeFixed.DistanceTo(camF) * 0.006, 0.6, 12000);
            _nodeMarker.Position = V(nodeFixed - camF);
            _nodeMarker.Scale = Vector3.One * (float)nr;
            _nodeLabel.Position = V(nodeFixed + nodeFixed.Normalized() * (2 * nr) - camF);
            // Negative once the burn time has passed, shown as T+.
            double dtBurn = nd.Time - sim.Time;
            _nodeLabel.Text = $"NODE  {(dtBurn >= 0 ? "T-" : "T+")}{Fmt.Time(Math.Abs(dtBurn))}  {Fmt.F(nd.Dv, 1)} m/s {Maneuver3D.Direction(nd, false)}";
            var dv = Maneuver3D.DvVector(nd, p, v);          // inertial
            // Skip near-zero burns so Normalized is never applied to a zero-length vector.
            if (dv.Length > 0.01)
                dvWorld = sim.ToFixed(dv.Normalized());      // co-rotating, at marker
        }
        else if (_ap.Active)
        {
            var ap = sim.ApTarget;
            if (ap.HasValue && sim.Status == FlightStatus.Flying)
            {
                // Only reached when no node is shown, so a planned node always takes the arrow
                // over the autopilot.
                dvWorld = sim.ToFixed(ap.Value);             // autopilot's commanded burn — make it visible
                nodeCol = new Color(1f, 0.85f, 0.3f, 0.9f);
            }
        }

        // in-world force arrows (per-axis colors, centered on the shown axes)
        bool showForceArrows = _forcesMode == 2 && sim.Status == FlightStatus.Flying;
        _forceArrows.Visible = showForceArrows;
        if (showForceArrows)
        {
            var fr = FlightData3D.Forces(sim);
            var craft = sim.Craft;
            Vec3d anchor = _cockpit ? craft.Pos + craft.Att.Rotate(CockpitView.ForceAnchor) : craft.Pos;
            _forceArrows.Show(V(sim.ToFixed(anchor) - camF),
                sim.ToFixed(fr.Thrust), sim.ToFixed(fr.Gravity), sim.ToFixed(fr.Net),
                _cockpit ? 1.8 : Math.Max(2, _camDist * 0.12));
        }
        // body-axis gimbal gauge (assist = green, manual = blue, mark = yellow, angle arrow)
        bool showAxes = _axesOn && !_cockpit && sim.Status == FlightStatus.Flying;
        _axisGauges.Visible = showAxes;
        if (showAxes)
        {
            var axesW = new Vector3[3];
            for (int i = 0; i < 3; i++)
                axesW[i] = V(sim.ToFixed(sim.Craft.Att.Rotate(BodyAxes.Dirs[i]))).Normalized();
            _axisGauges.Show(V(sim.ToFixed(sim.Craft.Pos) - camF), axesW, BodyAxes.Read(sim),
                sim.Craft.Params.MaxThrust, (float)Math.Max(6, _camDist * 0.22));
        }
        // maneuver arrow: a long shaft along the burn direction (Basis set directly keeps its length)
        _arrow.Visible = dvWorld != null;
        if (dvWorld is Vec3d dvF)
        {
            Vec3d craftF = sim.ToFixed(sim.Craft.Pos);
            double len = Math.Max(12, _camDist * 0.15);
            Vector3 vUp = V(dvF).Normalized();
            // Same degenerate-axis guard as the beacon, applied to the burn direction.
            Vector3 vSid = vUp.Cross(Math.Abs(vUp.Y) < 0.9f ? Vector3.Up : Vector3.Right).Normalized();
            Vector3 vSid2 = vSid.Cross(vUp);
            float shaftR = (float)(len * 0.06);
            _arrow.Basis = new Basis(vSid * shaftR, vUp * (float)len, vSid2 * shaftR);
            // The shaft starts 4 m ahead of the craft and extends len along the burn, so it does
            // not overlap the craft.
            _arrow.Position = V(craftF + dvF * (0.5 * len + 4) - camF);
            _arrowMat.AlbedoColor = nodeCol;
        }

        // flyby body X
        var fl = _info.Flyby;
        _flybyMarker.Visible = _flybyLabel.Visible = fl != null;
        if (fl != null)
        {
            Vec3d bodyF = fl.Dir * (MoonFrame.Radius + fl.Ground);
            double br = Math.Clamp(bodyF.DistanceTo(camF) * 0.005, 1, 15000);
            _flybyMarker.Position = V(bodyF - camF);
            _flybyMarker.Scale = Vector3.One * (float)br;
            _flybyLabel.Position = V(bodyF + fl.Dir * (2 * br) - camF);
            _flybyLabel.Text = "FLYBY  " + fl.Name + "  " + Fmt.Dist(bodyF.DistanceTo(sim.ToFixed(sim.Craft.Pos)));
        }
    }

    /// <summary>
    /// Metres below 10 km, else km with one decimal: 9999 gives "9,999 m", 12345 gives "12.3 km".
    /// </summary>
    private static string FmtDist(double m) => m >= 10_000 ? $"{m / 1000:N1} km" : $"{m:N0} m";

    private void UpdateHud(Sim3D sim, double delta)
    {
        _info.Sim = sim;
        _info.Pred = _pred;
        _info.Pass = _pass;
        _info.Pad = _padPrev;
        _info.Fps = Engine.GetFramesPerSecond();
        _info.CamDist = _camDist;
        if (!sim.Paused) _info.UpdateGhost(delta);
        var vp = GetViewport().GetVisibleRect().Size;
        bool flying = sim.Status == FlightStatus.Flying;
        _hud.Position = Vector2.Zero; _hud.Size = vp; _hud.Dt = delta; _hud.QueueRedraw();

        // pick up the (background) projected-map texture as soon as it's ready
        if (_track.Map == null && _mapJob is { IsCompleted: true })
        {
            // A faulted or cancelled job leaves Map null, so the track draws without a texture.
            if (_mapJob.IsCompletedSuccessfully)
            {
                var img = _mapJob.Result.ToImage();
                // Mipmaps are generated because the map is drawn much smaller than its source
                // size.
                img.GenerateMipmaps(false);   // smooth downsampling
                _track.Map = ImageTexture.CreateFromImage(img);
            }
            // Cleared either way so the finished job is not inspected again each frame.
            _mapJob = null;
        }
        // map panel(s) bottom-right
        _minimap.Visible = flying && _info.MapMode == 0 && _camDist < 300000;
        bool trackOn = _info.MapMode is 1 or 2;
        _track.Visible = trackOn;
        _track.Global = _info.MapMode == 2;
        float mapW = trackOn ? 480 : 240;
        // The track panel is always 480 x 240; mapW only decides how much width the guidance
        // panels leave for it.
        _track.Position = new Vector2(vp.X - 480 - 10, vp.Y - 240 - 42);
        _track.Size = new Vector2(480, 240);
        _track.QueueRedraw();
        _minimap.Position = new Vector2(vp.X - 240 - 10, vp.Y - 240 - 42);
        _minimap.Size = new Vector2(240, 240);
        _minimap.QueueRedraw();
        _closeup.Visible = flying && _info.CloseupEnabled;
        _closeup.Position = new Vector2(10, vp.Y - 220 - 42);
        _closeup.Size = new Vector2(220, 220);
        _closeup.QueueRedraw();
        // Lower edge for the left-side panels: 8 px above the closeup, or above the bottom strip
        // when it is hidden.
        float guideBottom = (_closeup.Visible ? _closeup.Position.Y : vp.Y - 34) - 8;  // above the closeup

        // forces panel — bottom-LEFT, between the LB block and the closeup; its height
        // adapts to the space (max 162 px, shrinking when the LB block or the window is tall,
        // e.g. in the suborbital-parameters layout)
        float forcesBottom = guideBottom;
        // Fills the gap above the LB block but stays 112..162 px, e.g. a 300 px gap gives 162 and
        // a 90 px gap still gives 112.
        float forcesH = Math.Clamp(forcesBottom - (_hud.LeftBottom + 8), 112f, 162f);
        _forces.Visible = flying && _forcesMode > 0;
        _forces.Position = new Vector2(10, forcesBottom - forcesH);
        _forces.Size = new Vector2(220, forcesH);
        if (_forces.Visible) _forces.QueueRedraw();

        // Guidance panel — left of the map panel, clear of the RB stack
        _guideView.Visible = _info.Guide.Enabled;
        _guideView.Position = new Vector2(244, vp.Y - 42 - 176);
        // The width never drops below 100 px, even when the window is narrower than the side
        // panels.
        _guideView.Size = new Vector2(Math.Max(100, vp.X - 220 - mapW - 48), 176);
        _guideView.QueueRedraw();
        // Transfer panel — under the guidance panel (or where it would be)
        bool transferOn = _info.Transfer != null && flying && !_info.PlannerOpen;
        _transferView.Visible = transferOn;
        if (transferOn)
        {
            float th = TransferPanelView.HeightFor(_info);
            // With guidance on, the panel stacks above it: 176 px plus a 6 px gap.
            float ty = vp.Y - 42 - (_info.Guide.Enabled ? 182 : 0);
            _transferView.Position = new Vector2(244, ty - th);
            _transferView.Size = new Vector2(Math.Max(100, vp.X - 220 - mapW - 48), th);
            _transferView.QueueRedraw();
        }
        // orbit setup: opened at start once the map texture is ready
        if (_setupAtStart && _track.Map != null) OpenSetup();
        _setup.Position = Vector2.Zero; _setup.Size = vp;
        if (_setup.Visible) _setup.QueueRedraw();
        if (_planner.Visible && _planner.Map == null) _planner.Map = _track.Map;
        _planner.Position = Vector2.Zero; _planner.Size = vp;
        // After the size: a --plan-site click finds the globe by it.
        if (_plannerAtStart != null && _track.Map != null) PlannerAtStart();
        if (_planner.Visible) _planner.QueueRedraw();
        _cockpitView.Visible = _cockpit;
        _cockpitView.Position = Vector2.Zero; _cockpitView.Size = vp;
        _cockpitView.QueueRedraw();
        // Both map panels share the same top edge; with neither shown only the bottom strip is
        // reserved.
        float rbTop = _minimap.Visible ? vp.Y - 240 - 42 : (_track.Visible ? vp.Y - 240 - 42 : vp.Y - 42);
        float navTop = _hud.RightBottom + 8;              // below the RB stack
        // 40 px are kept for the labels under the ball, so its diameter stays 90..168 px.
        float navH = Math.Clamp(rbTop - navTop - 8 - 40, 90f, 168f);
        _navball.Diameter = navH;
        // Below 130 px of free space the clamped ball would overlap the map panel.
        _navball.Visible = _info.NavballEnabled && flying && rbTop - navTop > 130;  // hide when it would cover the map
        _navball.Position = new Vector2(vp.X - 30 * 10 - 18 + 8, navTop);
        _navball.Size = new Vector2(152 + 148, navH + 40);
        _navball.QueueRedraw();
        _help.Position = Vector2.Zero; _help.Size = vp;
        _help.QueueRedraw();
        _picker.Position = Vector2.Zero; _picker.Size = vp;
        _picker.QueueRedraw();
        _menuView.Position = Vector2.Zero; _menuView.Size = vp;
        _menuView.QueueRedraw();
    }

    // ------------------------------------------------------------------ test hooks
    private void ShotStep()
    {
        // Those start-up flows take their own screenshots.
        if (_plannerAtStart != null || _setupAtStart) return;   // those flows answer on their own
        if (_shotAt >= 0)   // wait until the scheduled shot time, freeze there
        {
            // Keeps flying until the scheduled time; a crash or landing ends the wait early.
            if (_sim.Time < _shotAt && _sim.Status == FlightStatus.Flying) return;
            _sim.Paused = true;                                 // freeze at the exact moment
            _info.ShotFreeze = true;     // freeze the HUD's Impact/Target baseline too
        }
        _shotWait += GetProcessDeltaTime();
        // Waits for streaming terrain and rocks, but no longer than 15 s of process time.
        if ((_terrain.Pending > 0 || _rocks.Pending > 0) && _shotWait < 15)
            return;
        // A further 10 frames lets the newly loaded meshes render before capture.
        if (++_settle < 10)
            return;
        // report terrain that is still loading when the shot is taken
        if (_terrain.Pending > 0)
            GD.Print($"screenshot: terrain still loading ({_terrain.Pending} chunks pending)");
        // The viewport texture holds the last rendered frame, which includes the HUD overlays.
        var img = GetViewport().GetTexture().GetImage();
        img.SavePng(_shotPath);
        GD.Print("saved " + _shotPath);
        GetTree().Quit(0);
    }
}
