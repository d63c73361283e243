using System;
using System.Collections.Generic;
using Godot;
using LunarLander.Core;
using LunarLander.Core3D;
using static LunarLander.Game.Gfx;
using static LunarLander.Core.Fmt;

namespace LunarLander.Moon3D;

/// <summary>The start orbit page: the player chooses it from the globe,
/// where it and the landing site both are, and gets told whether the rest
/// of the flight -their burn if they make one, the orbit change, waiting,
/// and the landing- fits the fuel they start with. "Fly it" starts the
/// flight by hand; "Autopilot" flies the same flight automatically;
/// "Back" returns to the landing-zone page.</summary>
public partial class OrbitSetupView : GlobeView
{
    /// <summary>The node as planned, to fly it or to hand to the autopilot
    /// (null without a burn).</summary>
    public Action<ManeuverNode3D> FlyIt, AutoFly;
    public Action Back;
    /// <summary>A new start orbit from the setup page.</summary>
    public Action<StartOrbit> SetStart;
    /// <summary>Choose or replace the landing site.</summary>
    public Action<string, Vec3d> SetSite;
    /// <summary>Close the site.</summary>
    public Action ClearSite;

    public TargetOrbit Orbit;
    /// <summary>Which burn, if any, comes before the landing; the player's
    /// own burn is OwnTime seconds from now.</summary>
    public SetupBurn Mode;
    public double OwnTime = 1200, OwnPro, OwnSide;
    public int Row;

    /// <summary>The open setup, its plan and burn, for the globe renderer.</summary>
    public SetupPlan Plan;
    public ManeuverNode3D Burn;

    // Quick sets: the standard start, over the landing site (when there
    // is one), equatorial and polar. Each is an edit of the orbit.
    const int RowPreset = 4, RowSite = 5, RowBurn = 6, RowWhen = 7, RowPro = 8, RowSide = 9, RowFly = 10, RowAuto = 11, RowBack = 12, Rows = 13;
    static readonly string[] Presets = { "Apollo start over the site", "over the landing site", "equatorial", "polar" };
    static readonly string[] BurnNames = { "none", "aim at the site", "your own" };
    int _preset;
    double _repeat;
    string _flyWhy, _autoWhy;
    const int ReachW = 720, ReachH = 360;
    StandardMaterial3D _reachMat;
    ImageTexture _reachTex;
    static readonly Color Room = Rgb(70, 235, 120);
    static readonly Color Tight = Rgb(255, 190, 60);
    /// <summary>The landing pass of the site, drawn on the globe.</summary>
    static readonly Color PassCol = Rgb(160, 255, 190);
    PadState _padPrev = new();

    public override void _Ready()
    {
        base._Ready();
        _reachMat = new StandardMaterial3D { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha, CullMode = BaseMaterial3D.CullModeEnum.Back,
            TextureFilter = BaseMaterial3D.TextureFilterEnum.Linear };
        // A slightly larger sphere than the globe so the reach layer draws over the ground without
        // z-fighting.
        _vp.AddChild(new MeshInstance3D { Mesh = GlobeMesh(144, 72, 1.004f), MaterialOverride = _reachMat });
    }

    public void Open()
    {
        var sim = Info.Sim;
        // Without a start orbit the standard one is set first, so the copy below always has an
        // orbit to copy.
        if (sim.Start == null) SetStart?.Invoke(OrbitSetup.Standard(sim));
        Orbit = sim.Start.Orbit.Copy();
        // The globe opens facing the site when there is one, otherwise facing the ground under the
        // craft.
        var (lat, lon) = MoonFrame.LatLon(sim.HasSite ? sim.SiteDir : sim.ToFixed(sim.Craft.Pos));
        Replan();
        ShowGlobe(lat, lon);
        // Seed the previous pad state so a button held from the last page does not count as a
        // press here.
        _padPrev = Game.Pads.Read();
    }

    public void Shut() => HideGlobe();

    void ApplyOrbit()
    {
        var sim = Info.Sim;
        // The craft's position direction and the light time are carried over, so only the orbit
        // itself changes.
        SetStart?.Invoke(new StartOrbit(Orbit.Copy(), sim.Craft.Pos.Normalized(), sim.Start?.LightTime ?? 0));
        Replan();
    }

    /// <summary>The player's node, in the order the game flies it: needed by
    /// the autopilot and by Fly it, and by the budget when it will fly.</summary>
    public void Replan()
    {
        var sim = Info?.Sim;
        if (sim == null) return;
        Burn = Mode switch
        {
            SetupBurn.Aim => OrbitSetup.AimBurn(sim),
            SetupBurn.Own => new ManeuverNode3D(sim.Time + OwnTime, OwnPro, OwnSide, 0),
            _ => null,
        };
        Plan = OrbitSetup.Plan(sim, Burn);
        /* the two buttons keep the three promises apart: a plan nothing
           can fly, with the fuel on board, says so before anyone presses;
           Fly it needs it flown by hand, Autopilot that and a site; off a
           site the panel says the autopilot needs one. */
        _flyWhy = Plan.Problem
            ?? (Plan.Landing == null ? "no orbit to land from"
                : !Plan.FuelOk ? "not enough fuel for the burn and the landing" : null);
        // The autopilot inherits every reason Fly it is blocked, and also needs a site.
        _autoWhy = _flyWhy ?? (sim.HasSite ? null : "the autopilot needs a landing site");
        UpdateReach(sim);
    }

    /// <summary>The map of where the descent could get you, from the orbit
    /// after the burn and the fuel left once its landing is budgeted.</summary>
    void UpdateReach(Sim3D sim)
    {
        // Starts all zero, fully transparent, so without a flyable plan the reach layer shows
        // nothing.
        var data = new byte[ReachW * ReachH * 4];
        if (Plan.Landing != null && Plan.Problem == null)
        {
            // The reach map gets only the delta-v left once the burn, deorbit and descent are
            // paid, so it shows spare range rather than the whole tank.
            var left = Plan.DvAfter - Plan.Landing.DeorbitDv - Plan.Landing.DescentDv;
            var grid = OrbitSetup.Reach(sim, Plan.R, Plan.V, Plan.T, left, ReachW, ReachH);
            for (int i = 0; i < grid.Length; i++)
                if (grid[i] != 0)
                {
                    // A grid value of 2 means room to spare, any other non-zero value means tight,
                    // and 0 leaves the pixel clear.
                    var c = grid[i] == 2 ? Room : Tight;
                    data[4 * i] = (byte)(c.R * 255); data[4 * i + 1] = (byte)(c.G * 255);
                    // Alpha 70 of 255 keeps the ground visible under the reach colors.
                    data[4 * i + 2] = (byte)(c.B * 255); data[4 * i + 3] = 70;
                }
        }
        var img = Image.CreateFromData(ReachW, ReachH, false, Image.Format.Rgba8, data);
        // The texture is made once and then updated in place, so the material keeps the same
        // texture.
        if (_reachTex == null)
        {
            _reachTex = ImageTexture.CreateFromImage(img);
            _reachMat.AlbedoTexture = _reachTex;
        }
        else _reachTex.Update(img);
    }

    /// <summary>The landing sites plus "none".</summary>
    List<(string Name, Vec3d Dir)> SiteChoices()
    {
        // The null name stands for "none" and comes first, so stepping from no site lands on the
        // first Apollo site.
        var list = new List<(string, Vec3d)>() { (null, default) };
        foreach (var (name, lat, lon) in LandingSites.Apollo) list.Add((name, MoonFrame.DirectionDeg(lat, lon)));
        return list;
    }

    void StepSite(int d)
    {
        var sim = Info.Sim;
        var choices = SiteChoices();
        int i = sim.HasSite ? choices.FindIndex(x => x.Name == sim.SiteName) : 0;
        // A site name not in the list (one picked on the globe) gives -1: right steps to the first
        // Apollo site, left to the last entry. Otherwise the step wraps, and adding Count keeps a
        // step of -1 from index 0 non-negative.
        i = i < 0 ? (d > 0 ? 1 : choices.Count - 1) : (i + d + choices.Count) % choices.Count;
        if (choices[i].Name == null) ClearSite?.Invoke();
        else SetSite?.Invoke(choices[i].Name, choices[i].Dir);
        Replan();
    }

    /// <summary>Choosing a point on the globe: named after a catalogued
    /// place when there is one, always with its latitude and longitude.</summary>
    public void PickSite(Vec3d dir)
    {
        dir = dir.Normalized();
        var (lat, lon) = MoonFrame.LatLon(dir);
        string where = PlanReview.LatLon(lat, lon);
        string named = PlanReview.Place(dir, Info.Catalog);
        SetSite?.Invoke(named == null ? "Site " + where : named + " - " + where, dir);
        Replan();
    }

    /// <summary>Pick the globe point under a screen position (no-op off the disc).</summary>
    public void ClickAt(Vector2 screen)
    {
        // The camera is placed first so picking uses the same view that is on screen.
        PlaceCamera();                                 // pick against the view on screen
        if (GlobeAt(screen) is { } p) PickSite(p);
    }

    /// <summary>The northbound equator crossing as a fixed longitude.</summary>
    double NodeLonFixed => M.Wrap(Orbit.Node - Info.Sim.SpinAngle);

    /// <summary>The table height nearest to the altitude.</summary>
    static double Nearest(double alt)
    {
        double best = OrbitSetup.Heights[0];
        foreach (var h in OrbitSetup.Heights)
            if (Math.Abs(h - alt) < Math.Abs(best - alt)) best = h;
        return best;
    }

    void MakeOwn()
    {
        // Once the mode is Own the player's own values stand; copying again would overwrite their
        // edits with the rounded plan.
        if (Mode == SetupBurn.Own) return;
        var sim = Info.Sim;
        if (Burn != null)
        {
            // Switching to an own burn starts from the burn shown, rounded to whole seconds and
            // m/s, so the first step edits what the player sees instead of jumping to the
            // defaults.
            OwnTime = Math.Round(Burn.Time - sim.Time);
            OwnPro = Math.Round(Burn.Prograde);
            OwnSide = Math.Round(Burn.Normal);
        }
        Mode = SetupBurn.Own;
    }

    void Adjust(int d, bool big)
    {
        switch (Row)
        {
            case 0:
                // The altitude snaps to the nearest table height first, so an orbit from a preset
                // between entries still finds an index to step from.
                int i = Array.IndexOf(OrbitSetup.Heights, Nearest(Orbit.Altitude));
                // Shift steps three table entries at a time, clamped to the ends of the table.
                Orbit.Altitude = OrbitSetup.Heights[Math.Clamp(i + d * (big ? 3 : 1), 0, OrbitSetup.Heights.Length - 1)];
                ApplyOrbit();
                return;
            case 1:
            {
                bool west = Westward(Orbit.Inclination);
                // Tilt is kept in whole degrees between 0 and 90 and the direction is kept apart;
                // a westward orbit stores inclination as π minus the tilt, so stepping the tilt
                // never flips the direction.
                double tilt = Math.Clamp(Math.Round(Tilt(Orbit.Inclination) / (Math.PI / 180)) + d * (big ? 10 : 1), 0, 90) * (Math.PI / 180);
                Orbit.Inclination = west ? Math.PI - tilt : tilt;
                ApplyOrbit();
                return;
            }
            case 2:                          // direction: turn the other way round
                Orbit = Orbit.WithNormal(-Orbit.Normal);
                ApplyOrbit();
                return;
            case 3:
                // The node is edited in the Moon-fixed frame: it is rounded to a whole degree of
                // fixed longitude, stepped, and then turned back by the spin angle into the
                // inertial node, wrapped into [0, 2π).
                Orbit.Node = M.Mod(Math.Round(NodeLonFixed / (Math.PI / 180)) * (Math.PI / 180) + d * (big ? 10 : 1) * (Math.PI / 180) + Info.Sim.SpinAngle, 2 * Math.PI);
                ApplyOrbit();
                return;
            case RowPreset:
                _preset = (_preset + d + Presets.Length) % Presets.Length;
                ApplyPreset();
                return;
            case RowSite:
                StepSite(d);
                return;
            case RowBurn:
                Mode = (SetupBurn)(((int)Mode + d + BurnNames.Length) % BurnNames.Length);
                // The burn rows break out to the replan below; the orbit rows have already
                // replanned through ApplyOrbit.
                break;
            case RowWhen:
                MakeOwn();
                // When is kept between one minute and one day ahead; Shift steps ten minutes.
                OwnTime = Math.Clamp(OwnTime + d * (big ? 600 : 60), 60, 86400);
                break;
            case RowPro:
                MakeOwn();
                OwnPro = Math.Clamp(OwnPro + d * (big ? 10 : 1), -500, 500);
                break;
            case RowSide:
                MakeOwn();
                OwnSide = Math.Clamp(OwnSide + d * (big ? 10 : 1), -500, 500);
                break;
            default:
                // On the button rows left and right move between Fly it, Autopilot and Back,
                // without a replan.
                Row = Math.Clamp(Row + d, RowFly, RowBack); return;
        }
        Replan();
    }

    /// <summary>What's still missing from a preset before it can apply, or null.</summary>
    string PresetProblem(int p) => p == 1 && !Info.Sim.HasSite ? "no landing site" : null;

    void ApplyPreset()
    {
        // Over the site needs a site; without one the preset stays shown but nothing changes.
        if (PresetProblem(_preset) != null) return;
        var sim = Info.Sim;
        switch (_preset)
        {
            case 0:
                var standard = OrbitSetup.Standard(sim);
                Orbit = standard.Orbit.Copy();
                SetStart?.Invoke(standard);      // Apollo's start
                Replan();
                return;
            case 1 when sim.HasSite:
                /* the orbit swung so its plane holds the site one orbit
                   from now: placed over its ground. */
                double period = 2 * Math.PI * Math.Sqrt(Math.Pow(Orbit.Radius, 3) / sim.Mu);
                Vec3d over = sim.SiteInertialAt(sim.Time + period), n = Orbit.Normal;
                // Removing the normal's component along the site direction leaves the nearest
                // normal whose plane holds the site, so the orbit swings as little as it can.
                Vec3d turned = n - over * n.Dot(over);
                // When the site direction lies along the old normal, projecting leaves almost
                // nothing; the fallback crosses the site with the Y axis so the new plane still
                // holds the site.
                Orbit = Orbit.WithNormal(turned.LengthSquared < 1e-12
                    ? over.Cross(Vec3d.UnitY).Normalized() : turned.Normalized());
                break;
            // Equatorial keeps the direction: a westward orbit becomes inclination π, an eastward
            // one 0.
            case 2: Orbit.Inclination = Orbit.Inclination > Math.PI / 2 ? Math.PI : 0; break;
            case 3: Orbit.Inclination = Math.PI / 2; break;
        }
        ApplyOrbit();
    }

    void Activate()
    {
        switch (Row)
        {
            case RowSite: PickSite(Crosshair); return;
            case RowFly: Go(false); return;
            case RowAuto: Go(true); return;
            case RowBack: Back?.Invoke(); return;
            // Enter on a value row jumps to Fly it.
            default: Row = RowFly; return;
        }
    }

    /// <summary>Start the flight, or leave the reason it can't start as the
    /// sim's message instead.</summary>
    void Go(bool auto)
    {
        string why = auto ? _autoWhy : _flyWhy;
        // A blocked start only leaves the reason as the sim's message; no callback runs.
        if (why != null) { Info.Sim.Message = "Can't start: " + why; return; }
        (auto ? AutoFly : FlyIt)?.Invoke(
            Burn == null ? null : new ManeuverNode3D(Burn.Time, Burn.Prograde, Burn.Normal, Burn.Radial));
    }

    void MoveRow(int d) => Row = Math.Clamp(Row + d, 0, RowBack);

    public void Key(InputEventKey k)
    {
        bool shift = k.ShiftPressed;
        switch (k.Keycode)
        {
            case Godot.Key.Enter or Godot.Key.KpEnter: if (!k.Echo) Activate(); break;
            case Godot.Key.L: if (!k.Echo) PickSite(Crosshair); break;
            case Godot.Key.Delete or Godot.Key.Backspace: if (!k.Echo && Info.Sim.HasSite) { ClearSite?.Invoke(); Replan(); } break;
            case Godot.Key.F: if (!k.Echo) Go(false); break;
            case Godot.Key.P: if (!k.Echo) Go(true); break;
            case Godot.Key.Escape: if (!k.Echo) Back?.Invoke(); break;
            case Godot.Key.Up: MoveRow(-1); break;
            case Godot.Key.Down: MoveRow(1); break;
            case Godot.Key.Left: Adjust(-1, shift); break;
            case Godot.Key.Right: Adjust(1, shift); break;
            default: GlobeKey(k.Keycode); break;
        }
    }

    public override void _GuiInput(InputEvent ev)
    {
        if (GlobeMouse(ev) is { } p) PickSite(p);
    }

    public void PadInput(PadState pad, double dt)
    {
        // True only on the frame a button goes down, so a held button acts once.
        bool Pressed(PadButton b) => pad[b] && !_padPrev[b];
        PadGlobe(pad, dt);                              // sticks turn the globe, triggers zoom
        if (Pressed(PadButton.DUp)) MoveRow(-1);
        if (Pressed(PadButton.DDown)) MoveRow(1);
        int dir = (pad[PadButton.DRight] ? 1 : 0) - (pad[PadButton.DLeft] ? 1 : 0);
        // Holding left or right: the first press acts at once, then after a 0.35 s delay it
        // repeats every 0.09 s.
        if (dir == 0) _repeat = 0;
        else if (Pressed(PadButton.DRight) || Pressed(PadButton.DLeft)) { Adjust(dir, false); _repeat = -0.35; }
        else if ((_repeat += dt) > 0.09) { _repeat = 0; Adjust(dir, false); }
        if (Pressed(PadButton.RB)) Adjust(1, true);
        if (Pressed(PadButton.LB)) Adjust(-1, true);
        if (Pressed(PadButton.A)) Activate();
        if (Pressed(PadButton.X)) PickSite(Crosshair);
        if (Pressed(PadButton.Start)) Go(true);
        if (Pressed(PadButton.B) || Pressed(PadButton.Back)) Back?.Invoke();
        // Kept for edge detection on the next frame; Open reads the pad too, so a button held
        // while the page opens does not fire.
        _padPrev = pad;
    }

    protected override void DrawOverlay()
    {
        var sim = Info?.Sim; if (sim is null || !Visible || Orbit == null || Plan == null) return;
        var craft = sim.Craft;
        Vec3d ov(Vec3d inertial) => MoonSpin.ToFixed(inertial, sim.SpinAngle);
        DrawGrid();

        // the track the craft will follow after the burn
        var budget = Plan.Landing;
        // The pass track needs a site and a finite period after the burn, since the track is
        // sampled across one period.
        if (budget is { HasSite: true } && Plan.Problem == null && double.IsFinite(Plan.After.Period))
        {
            // The track is drawn in the fixed frame as it is at the pass, so it lies over the
            // ground the craft crosses then.
            double siteSpin = sim.SpinAngleAt(budget.Pass.Time);
            double half = Plan.After.Period / 2;
            var pts = new List<Vec3d>();
            for (int i = 0; i <= 160; i++)
            {
                // 161 samples cover one period centered on the pass, each propagated from the
                // post-burn state at Plan.T.
                var r = Orbit3D.Kepler(Plan.R, Plan.V, budget.Pass.Time - half + 2 * half * i / 160.0 - Plan.T, sim.Mu, 1e-10, 60).Item1;
                // Samples are projected onto the mean lunar radius so the track lies on the
                // surface.
                pts.Add(MoonSpin.ToFixed(r.Normalized() * MoonFrame.Radius, siteSpin));
            }
            Curve(pts, PassCol with { A = 0.8f }, 1.6f);
        }

        if (sim.HasSite)
            Marker(sim.SiteDir * (MoonFrame.Radius + sim.SiteHeight), SiteCol, 5, "site: " + sim.SiteName.Split(" - ")[0]);
        Curve(Path(craft.Pos, craft.Vel, sim.Mu).ConvertAll(ov), CurrentCol, 2.5f);
        if (Burn != null && Plan.Problem == null)
        {
            Curve(Path(Plan.R, Plan.V, sim.Mu).ConvertAll(ov), TransferCol, 2.5f);
            Marker(ov(Plan.R), PlaneCol, 8, "burn", true);
        }

        // the craft, pointing along its velocity
        var at = ov(craft.Pos);
        // The heading line points where the craft will be 60 s on, and is dimmed when it is behind
        // the globe.
        var head = ov(craft.Pos + craft.Vel * 60);
        _overlay.DrawLine(Screen(at), Screen(head), Behind(at) ? new Color(1, 1, 1, 0.3f) : Colors.White, 2, true);
        Marker(at, Colors.White, 5, "LM");

        if (Row == RowSite) DrawCrosshair(Info.Pad.Connected ? "X: land here" : "L / Enter: land here");
        DrawPanel(sim);
    }

    void DrawPanel(Sim3D sim)
    {
        Vector2 ps = Size;
        var panel = new Rect2(ps.X - PanelW, 0, PanelW, ps.Y);
        _overlay.DrawRect(panel, PanelFill);
        _overlay.DrawLine(panel.Position, panel.Position + new Vector2(0, panel.Size.Y), Edge, 1.5f);
        float x = panel.Position.X + 16, xr = panel.End.X - 16, y = 14;

        Text(_overlay, "CHOOSE YOUR ORBIT", x, y, 20, Edge);
        Text(_overlay, "before the flight", xr - TextWidth("before the flight", 12), y + 6, 12, Dim);
        y += 36;
        // 1: the orbit round the Moon
        SectionTitle("1  START ORBIT", CurrentCol);
        double tilt = Tilt(Orbit.Inclination) / (Math.PI / 180);
        Num(0, "Height (round orbit)", Dist(Orbit.Altitude), CurrentCol);
        Num(1, "Tilt to the equator", F(tilt, 0) + "°" + (tilt < 0.5 ? "  (equatorial)" : tilt > 89.5 ? "  (polar)" : ""), CurrentCol);
        Num(2, "Direction", Westward(Orbit.Inclination) ? "westward" : "eastward", CurrentCol);
        Num(3, "Crosses equator northbound", Lon(NodeLonFixed), CurrentCol);
        Num(RowPreset, "Quick set", Row == RowPreset
            ? Presets[_preset] + (PresetProblem(_preset) is { } pp ? " (" + pp + ")" : "") : "left / right", Row == RowPreset && PresetProblem(_preset) == null ? CurrentCol : Dim);
        if (Row <= RowPreset) L("each change starts the flight again from the new orbit", Dim);

        // 2: where it will land
        SectionTitle("2  LANDING SITE", SiteCol);
        Num(RowSite, "Landing site", sim.HasSite ? sim.SiteName.Split(" - ")[0] : "none (anywhere)", sim.HasSite ? SiteCol : Dim);
        if (Row == RowSite)
            L(Info.Pad.Connected ? "X: at the crosshair   left / right: the Apollo sites, none"
                : "L / Enter: at the crosshair   click the globe   Del: none", Dim);

        var landing = Plan.Landing;
        if (landing is { HasSite: true } && Plan.Problem == null)
        {
            string pass = "landing pass in " + PlanReview.Duration(landing.Pass.Time - sim.Time)
                + (landing.PassOrbit > 0 ? $" (lap {landing.PassOrbit + 1})" : "");
            L(landing.OverSite ? pass + ", right over the site"
                : $"{pass}, {Dist(Math.Abs(landing.Pass.Crossrange))} to the side: " +
                  $"+{N(landing.AlignDv, 0)} m/s to swing the orbit over it",
                landing.OverSite ? TargetCol : Warn);
        }

        // 3: the burn of their own
        SectionTitle("3  ONE BURN OF YOUR OWN   (optional)", TransferCol);
        string mode = BurnNames[(int)Mode];
        // Aim with no burn means either no site to aim at or a plan that needs no burn.
        if (Mode == SetupBurn.Aim && Burn == null) mode += !sim.HasSite ? " (no site)" : " (not needed)";
        Num(RowBurn, "Burn", mode, Mode == SetupBurn.None ? Dim : TransferCol);
        var bc = Burn == null ? Dim : TextCol;
        Num(RowWhen, "When", Burn == null ? "-" : "in " + PlanReview.Duration(Burn.Time - sim.Time), bc);
        Num(RowPro, "Prograde (+) / retrograde (-)", Burn == null ? "-" : N(Burn.Prograde, 0) + " m/s", bc);
        Num(RowSide, "Sideways (+ left / - right)", Burn == null ? "-" : N(Burn.Normal, 0) + " m/s", bc);
        if (Burn != null && Plan.Problem == null)
        {
            L($"{N(Burn.Dv, 0)} m/s, leaves the orbit {PlanReview.Shape(Plan.After)}", Dim);
            if (Plan.Low(sim))
                L($"that dips to {Dist(Plan.After.Periapsis - MoonFrame.Radius)}: below the highest mountains", Warn);
        }
        else if (Row is >= RowBurn and <= RowSide && Burn == null)
            L("left / right on When, Prograde or Sideways makes your own burn", Dim);

        // the fuel the flight leaves over
        SectionTitle("FUEL   standard tanks", TextCol);
        if (Plan.Problem != null) L(Plan.Problem, Warn);
        else if (landing != null)
        {
            L("on board " + N(Plan.DvOnBoard, 0) + " m/s:  " + (Burn != null ? "burn " + N(Plan.BurnDv, 0) + " + " : "")
                + "landing " + N(landing.Total, 0), Dim);
            string left = Plan.Spare >= 0 ? N(Plan.Spare, 0) + " m/s left at touchdown" : N(-Plan.Spare, 0) + " m/s SHORT";
            // Under 100 m/s of spare delta-v is shown as tight.
            var col = Plan.Spare < 0 ? Warn : Plan.Spare < 100 ? Tight : Room;
            Text(_overlay, left, x, y, 14, col);
            y += 24;
        }

        // go
        y += 6;
        string[] goes = { "Fly it (F)", "Autopilot (P)", "Back" };
        // Three buttons with gaps of 8 fill the same 446 width as the row highlight.
        const float kw = 143.33333f;
        for (int i = 0; i < goes.Length; i++)
        {
            bool blocked = (i == 0 && _flyWhy != null) || (i == 1 && _autoWhy != null);
            Button(new Rect2(x - 4 + i * (kw + 8), y, kw, 30), goes[i], Row == RowFly + i, blocked, i == 0);
        }
        y += 38;
        string hint = Row switch
        {
            RowFly => _flyWhy != null ? "fly it: " + _flyWhy
                : Burn != null ? "you fly: the burn is planned as a node, then deorbit and land"
                : "you fly: deorbit and land",
            RowAuto => _autoWhy != null ? "autopilot: " + _autoWhy
                : "autopilot: " + (Burn != null ? "your burn, " : "") + "wait for the pass, deorbit, land",
            RowBack => "back to the landing-zone page",
            _ => null,
        };
        if (hint != null)
            L(hint, Row == RowFly && _flyWhy != null || Row == RowAuto && _autoWhy != null ? Warn : Dim);

        float by = ps.Y - 112;
        Legend(CurrentCol, "start orbit", x);
        Legend(TransferCol, "after the burn", x + 120);
        Legend(PassCol, "track at the landing", x + 255);
        by += 22;
        Legend(Room, "in reach (a day's wait at most)", x, true);
        Legend(Tight, "in reach, tight", x + 255, true);
        by += 26;
        bool pd = Info.Pad.Connected;
        Text(_overlay, pd ? "sticks turn the globe, triggers zoom, D-pad chooses and changes" : "drag / WASD turn the globe, wheel / + - zoom, Shift = big steps", x, by, 12, Dim);
        Text(_overlay, pd ? "A select   X land at crosshair   Start autopilot   B back" : "Enter select   L land here   F fly it   P autopilot   Esc back", x, by + 20, 12, Dim);

        void L(string s, Color col) { Text(_overlay, s, x, y, 12, col); y += 18; }
        void SectionTitle(string s, Color col) { y += 4; Text(_overlay, s, x, y, 12, col); y += 20; }
        void Num(int row, string label, string value, Color col)
        {
            if (Row == row) _overlay.DrawRect(new Rect2(x - 8, y - 4, 454, 26), Sel);
            Text(_overlay, label, x, y, 14, TextCol);
            string shown = Row == row ? "<  " + value + "  >" : value;
            // A value wider than 280 at size 14 drops to size 12.
            int fs = TextWidth(shown, 14) > 280 ? 12 : 14;        // the longest values fit the column at the small size
            Text(_overlay, shown, xr - TextWidth(shown, fs), y, fs, col);
            y += 26;
        }
        /* a legend entry: a rule for a track, or a box for an area. */
        void Legend(Color col, string s, float kx, bool box = false)
        {
            if (box) _overlay.DrawRect(new Rect2(kx, by + 1, 18, 12), new Color(col, 0.55f));
            else _overlay.DrawLine(new Vector2(kx, by + 7), new Vector2(kx + 18, by + 7), col, 3);
            Text(_overlay, s, kx + 24, by, 12, Dim);
        }
    }
}
