using System;
using System.Collections.Generic;
using Godot;
using LunarLander.Core;
using LunarLander.Core3D;
using LunarLander.Game;
using static LunarLander.Game.Gfx;

namespace LunarLander.Moon3D;

// A second, separate screen alongside the 3D world: the lunar globe itself
// with the orbit you can build on it (height, tilt, direction, crossing
// node), and the burns that take you from the orbit you are in to that one.
//
// Nothing here flies the ship; the actions hand the chosen orbit on to
// whoever flies it.
public partial class OrbitPlannerView : GlobeView
{
    public Action<TargetOrbit> FlyIt;
    // Set the burns up as maneuver nodes for you to fly yourself.
    public Action<TargetOrbit> GuideMe;
    // Fly the whole trip: the change above, then down to the landing site.
    public Action<TargetOrbit> FlyMission;
    public Action<TargetOrbit> LoadFuel;
    public Action<TargetOrbit> SendTanker;
    public Action Close;
    public Action<string, Vec3d> SetSite;
    public Action ClearSite;

    public TargetOrbit Target;
    public TransferPlan Plan;
    public int Row;
    int _preset;
    static readonly string[] Presets = { "same plane as now", "over the landing site",
        "over the flyby target", "equatorial", "polar" };
    // Rows 0..3 are the orbit's own settings (height, tilt, direction, node);
    // the rest follow in the order the panel draws them.
    const int RowPreset = 4, RowSite = 5, RowFly = 6, RowMission = 7, RowGuide = 8,
              RowTanker = 9, RowFuel = 10, RowReview = 11, RowClose = 12;
    static readonly string[] RowNames = { "height", "tilt", "direction", "node",
        "preset", "site", "fly", "mission", "guide", "tanker", "fuel", "review", "close" };
    static readonly Color TankerCol = Gfx.Rgb(255, 220, 120);

    string _missionWhy;
    FuelNeed _fuel;
    TankerStop _stop;
    string _tankerWhy;
    List<ReviewLine> _review;
    float _reviewScroll, _reviewMax;
    double _repeat;
    LandingBudget _landing;

    public void Open()
    {
        var sim = Info.Sim;
        var craft = sim.Craft;
        var cur = Orbit3D.Elements(craft.Pos, craft.Vel, sim.Mu);
        if (Target == null)
        {
            // An open orbit has no finite high point, so only the low point is used; otherwise the
            // mean of the two radii seeds the target height.
            double alt = double.IsFinite(cur.Apoapsis) ? 0.5 * (cur.Periapsis + cur.Apoapsis) : cur.Periapsis;
            // The seed height is snapped to the nearest height the transfer planner offers, and
            // the plane starts as the current one.
            Target = new TargetOrbit(Nearest(alt - MoonFrame.Radius), 0, 0).WithNormal(cur.Normal);
        }
        (double lat, double lon) = MoonFrame.LatLon(sim.ToFixed(craft.Pos));
        Row = 0;
        Replan();
        ShowGlobe(lat, lon);
        // The pad state is read on opening so a button still held from before does not count as a
        // fresh press here.
        _padPrev = Pads.Read();
    }

    public void Shut()
    {
        _review = null;
        HideGlobe();
    }

    static double Nearest(double alt)
    {
        double best = Transfer3D.Heights[0];
        foreach (double h in Transfer3D.Heights)
            if (Math.Abs(h - alt) < Math.Abs(best - alt)) best = h;
        return best;
    }

    public void Replan()
    {
        // Plan is null whenever there is no sim or no target; everything drawn below treats a null
        // plan as "no plan".
        Plan = Info?.Sim == null || Target == null ? null : Transfer3D.Plan(Info.Sim, Target);
        _landing = null;

        // What the mission can and cannot do right now; the mission row shows the reason
        // before you commit, and starting it anyway says the same sentence.
        _missionWhy = Info?.Sim == null ? "not flying" : Autopilot3D.Unavailable(Info.Sim, 11, null, Target);

        // Whether the autopilot still has a job with the tanks it has, and where it
        // would have to stop for the tanker: recomputed whenever the plan changes.
        _fuel = Info?.Sim == null || Target == null ? default : FuelOverride.ForPlan(Info.Sim, Target);
        // A tanker stop is planned only while flying, undocked, with a tanker out.
        _stop = Info?.Sim?.Tanker != null && !Info.Sim.Docked
            && Info.Sim.Status == FlightStatus.Flying ? Mission3D.PlanTankerStop(Info.Sim) : null;
        _tankerWhy = Info?.Sim == null || Target == null ? "not flying"
            : Info.Sim.TankerProblem() ?? (Target.Radius < Rendezvous3D.Floor(Info.Sim) ? "too low for a tanker ("
                + Fmt.Dist(Rendezvous3D.Floor(Info.Sim) - MoonFrame.Radius) + " or more)" : null);

        if (Plan is { Problem: null })
        {
            var craft = Info.Sim.Craft;
            // When the plan is already done the landing budget starts from the craft as it is now,
            // else from where and when the last burn ends.
            _landing = Plan.Done
                ? LandingBudget.From(Info.Sim, craft.Pos, craft.Vel, Info.Sim.Time)
                : LandingBudget.From(Info.Sim, Plan.REnd, Plan.VEnd, Plan.TEnd);
        }

        // An open review is rebuilt with the new plan so it follows every change.
        if (_review != null) _review = PlanReview.Build(Info.Sim, Target, Plan, Info.Catalog);
    }

    // The full readout, opened by its own row, the key, or the button, and kept
    // open while you change the orbit above it so you can watch the text follow.
    public bool ReviewOpen => _review != null;

    public void OpenReview()
    {
        if (Info?.Sim == null || Target == null) return;
        _review = PlanReview.Build(Info.Sim, Target, Plan, Info.Catalog);
        _reviewScroll = 0;
    }

    void Scroll(float d)
        => _reviewScroll = Math.Clamp(_reviewScroll + d, 0, Math.Max(0, _reviewMax));

    // The landing-site rows. null is no site; the rest are the Apollo sites and
    // the flyby target, if one is chosen.
    List<(string, Vec3d)> SiteChoices()
    {
        var l = new List<(string, Vec3d)> { (null, default) };
        foreach (var (name, lat, lon) in LandingSites.Apollo)
            l.Add((name, MoonFrame.DirectionDeg(lat, lon)));
        var fly = Info.Flyby;
        if (fly != null) l.Add((fly.Name, fly.Dir));
        return l;
    }

    void StepSite(int d)
    {
        var sim = Info.Sim;
        var opts = SiteChoices();
        // With no site set the walk starts from index 0, the "no site" entry.
        int i = sim.HasSite ? opts.FindIndex(x => x.Item1 == sim.SiteName) : 0;
        // A site name not among the choices (one picked on the globe) steps to the first Apollo
        // site going forward and to the last choice going back; otherwise the index wraps both
        // ways.
        i = i < 0 ? (d > 0 ? 1 : opts.Count - 1) : (i + d + opts.Count) % opts.Count;
        if (opts[i].Item1 == null) ClearSite?.Invoke();
        else SetSite?.Invoke(opts[i].Item1, opts[i].Item2);
        Replan();
    }

    // Land the arrow's own place, whatever it is called once named: a known
    // place, or nothing but latitude and longitude. The panel shows only the
    // part of the name before the dash.
    public void PickSite(Vec3d dir)
    {
        dir = dir.Normalized();
        var (lat, lon) = MoonFrame.LatLon(dir);
        string at = PlanReview.LatLon(lat, lon);
        string place = PlanReview.Place(dir, Info.Catalog);
        SetSite?.Invoke(place == null ? "Site " + at : place + " - " + at, dir);
        Replan();
    }

    void DropSite() => PickSite(Crosshair);

    void UnSite()
    {
        if (!Info.Sim.HasSite) return;
        ClearSite?.Invoke();
        Replan();
    }

    // A click on the globe puts the landing site there; a click that misses
    // the globe does nothing.
    public void ClickAt(Vector2 screen)
    {
        PlaceCamera();
        Vec3d? d = GlobeAt(screen);
        if (d is Vec3d dir) PickSite(dir);
    }

    double NodeLonFixed => M.Wrap(Target.Node - Info.Sim.SpinAngle);

    void Adjust(int d, bool big)
    {
        var sim = Info.Sim;
        switch (Row)
        {
            case 0:
            {
                // The height is snapped to the list before stepping, so a height off the list
                // still moves by whole list entries; Shift steps three at a time.
                int i = Array.IndexOf(Transfer3D.Heights, Nearest(Target.Altitude));
                Target.Altitude = Transfer3D.Heights[Math.Clamp(i + d * (big ? 3 : 1), 0,
                    Transfer3D.Heights.Length - 1)];
                break;
            }
            case 1:
            {
                bool westward = Westward(Target.Inclination);
                // The tilt is rounded to whole degrees and clamped to 0..90, then mirrored past
                // 90° again if the orbit runs westward, so the direction survives the change.
                double tilt = Math.Clamp(Math.Round(Tilt(Target.Inclination) / MoonFrame.Deg)
                    + d * (big ? 10 : 1), 0, 90) * MoonFrame.Deg;
                Target.Inclination = westward ? Math.PI - tilt : tilt;
                break;
            }
            case 2:
                // Flipping the plane's normal reverses the direction of travel while keeping tilt
                // and node.
                Target = Target.WithNormal(-Target.Normal);
                break;
            case 3:
                // The node is edited as a moon-fixed longitude rounded to whole degrees, then the
                // spin angle is added back to store it in inertial terms, wrapped into 0..2π.
                Target.Node = M.Mod(Math.Round(NodeLonFixed / MoonFrame.Deg) * MoonFrame.Deg
                    + d * (big ? 10 : 1) * MoonFrame.Deg + sim.SpinAngle, M.TwoPi);
                break;
            case RowPreset:
                _preset = (_preset + d + Presets.Length) % Presets.Length;
                ApplyPreset();
                break;
            case RowSite:
                StepSite(d);
                // The site step replans by itself, so the Replan below is skipped.
                return;
            default:
                // Rows past the site are buttons; left and right move the selection instead.
                MoveRow(d);
                return;
        }
        Replan();
    }

    // Why a quick-set choice cannot apply right now, or null when it can.
    string PresetProblem(int p) => p switch
    {
        1 when !Info.Sim.HasSite => "no landing site",
        2 when Info.Flyby == null => "no flyby target chosen (Y)",
        _ => null,
    };

    void ApplyPreset()
    {
        var sim = Info.Sim;
        var craft = sim.Craft;
        Vec3d n0 = craft.Pos.Cross(craft.Vel).Normalized();

        // The plane through a given direction that is nearest the current plane.
        Vec3d Through(Vec3d dir)
        {
            // Removing the part of the current normal along dir gives the plane through dir that
            // turns least from the current one.
            Vec3d n = n0 - dir * n0.Dot(dir);
            // When dir is along the current normal no such plane stands out, so one through dir
            // and the Y axis is used instead.
            return n.LengthSquared < 1e-12 ? dir.Cross(Vec3d.UnitY).Normalized() : n.Normalized();
        }

        // An unavailable preset leaves the target as it is; the panel shows it dimmed with the
        // reason.
        if (PresetProblem(_preset) != null) return;
        switch (_preset)
        {
            case 0:
                Target = Target.WithNormal(n0);
                break;
            // Aim at where the site will be one target-orbit period from now, since
            // the moon turns under the orbit meanwhile.
            case 1:
                // Kepler's period for a round orbit: 2π·sqrt(r³/μ).
                double period = 2 * Math.PI * Math.Sqrt(Math.Pow(Target.Radius, 3) / sim.Mu);
                Target = Target.WithNormal(Through(sim.SiteInertialAt(sim.Time + period)));
                break;
            case 2:
                if (Info.Flyby != null)
                    Target = Target.WithNormal(Through(Info.Flyby.InertialAt(sim)(sim.Time)));
                break;
            case 3:
                // An equatorial preset keeps the direction: a westward tilt becomes π, an eastward
                // one 0.
                Target.Inclination = Target.Inclination > Math.PI / 2 ? Math.PI : 0;
                break;
            case 4:
                Target.Inclination = Math.PI / 2;
                break;
        }
    }

    void Activate()
    {
        switch (Row)
        {
            case RowSite:
                DropSite();
                break;
            case RowFly:
                FlyIt?.Invoke(Target.Copy());
                break;
            case RowMission:
                StartMission();
                break;
            case RowGuide:
                GuideMe?.Invoke(Target.Copy());
                break;
            case RowTanker:
                SendTankerNow();
                break;
            case RowFuel:
                LoadFuelNow();
                break;
            case RowReview:
                OpenReview();
                break;
            // Enter on a setting jumps to the orbit-change button.
            case < RowSite:
                Row = RowFly;
                break;
            default:
                Close?.Invoke();
                break;
        }
    }

    // One entry point for the button, the M key and the gamepad, so the rule that an
    // impossible mission will not start is in one place and says why.
    void StartMission()
    {
        // The reason was worked out in Replan, so the message here matches what the mission row
        // already shows.
        if (_missionWhy != null) { Info.Sim.Message = "Mission: " + _missionWhy; return; }
        FlyMission?.Invoke(Target.Copy());
    }

    // The tanker row, T, and the button: the gate in one place so they cannot drift apart.
    void SendTankerNow()
    {
        if (_tankerWhy != null) { Info.Sim.Message = "Tanker: " + _tankerWhy; return; }
        SendTanker?.Invoke(Target.Copy());
        // Replan follows a launched tanker so the gates and the tanker stop reflect it at once.
        Replan();
    }

    void LoadFuelNow()
    {
        if (!_fuel.CanLoad) { Info.Sim.Message = "Fuel override: " + (_fuel.Problem ?? "enough fuel for this plan already"); return; }
        LoadFuel?.Invoke(Target.Copy());
        Replan();
    }

    void MoveRow(int d) => Row = Math.Clamp(Row + d, 0, RowNames.Length - 1);

    public void Key(InputEventKey k)
    {
        bool big = k.ShiftPressed;

        // While the review is open it takes every key, so the planner's keys cannot change the
        // orbit behind it.
        if (_review != null)
        {
            switch (k.Keycode)
            {
                case Godot.Key.Space:
                case Godot.Key.Pagedown:
                    // A page is the window height less 160 px, about the visible text band.
                    Scroll(Size.Y - 160f); break;
                case Godot.Key.Pageup:
                    Scroll(-(Size.Y - 160f)); break;
                case Godot.Key.Up:
                    Scroll(-40); break;
                case Godot.Key.Down:
                    Scroll(40); break;
                case Godot.Key.Home:
                    _reviewScroll = 0; break;
                case Godot.Key.End:
                    Scroll(1e6f); break;
                case Godot.Key.C:
                    // The whole review goes to the clipboard as text.
                    if (!k.Echo) { DisplayServer.ClipboardSet(PlanReview.Text(_review)); Info.Sim.Message = "Plan review copied to the clipboard"; }
                    break;
                case Godot.Key.Escape:
                case Godot.Key.R:
                case Godot.Key.Backspace:
                case Godot.Key.Enter:
                case Godot.Key.KpEnter:
                    // Echo is ignored so holding a key does not close the review and then act on
                    // the planner at once.
                    if (!k.Echo) _review = null;
                    break;
                case Godot.Key.U:
                    if (!k.Echo) Close?.Invoke();
                    break;
            }
            return;
        }

        switch (k.Keycode)
        {
            case Godot.Key.Up:
                MoveRow(-1); break;
            case Godot.Key.Down:
                MoveRow(1); break;
            case Godot.Key.Left:
                Adjust(-1, big); break;
            case Godot.Key.Right:
                Adjust(1, big); break;
            case Godot.Key.G:
                if (!k.Echo) GuideMe?.Invoke(Target.Copy()); break;
            case Godot.Key.U:
            case Godot.Key.Escape:
                if (!k.Echo) Close?.Invoke(); break;
            case Godot.Key.Enter:
            case Godot.Key.KpEnter:
                if (!k.Echo) Activate(); break;
            case Godot.Key.L:
                if (!k.Echo) DropSite(); break;
            // M starts the whole mission and Del or Backspace unsets the landing site.
            case Godot.Key.M:
                if (!k.Echo) StartMission(); break;
            // F loads the fuel the chosen plan needs and leaves the LM heavier.
            case Godot.Key.F:
                if (!k.Echo) LoadFuelNow(); break;
            case Godot.Key.T:
                if (!k.Echo) SendTankerNow(); break;
            case Godot.Key.Delete:
            case Godot.Key.Backspace:
                if (!k.Echo) UnSite(); break;
            case Godot.Key.R:
                if (!k.Echo) OpenReview(); break;
            default:
                GlobeKey(k.Keycode); break;
        }
    }

    public override void _GuiInput(InputEvent ev)
    {
        if (_review != null)
        {
            if (ev is InputEventMouseButton { Pressed: true } b)
            {
                if (b.ButtonIndex == MouseButton.WheelUp) Scroll(-60);
                else if (b.ButtonIndex == MouseButton.WheelDown) Scroll(60);
            }
            // Every event is taken while the review is up, so drags do not turn the globe
            // underneath.
            AcceptEvent();
            return;
        }

        // With no review the mouse goes to the globe, and a returned direction is a click on it.
        if (GlobeMouse(ev) is Vec3d d) PickSite(d);
    }

    // Xbox: A on the row selects, the sticks fly the globe, LT and RT zoom,
    // and B leaves the planner as the key does.
    public void PadInput(PadState pad, double dt)
    {
        bool Pressed(PadButton b) => pad[b] && !_padPrev[b];

        if (_review != null)
        {
            Scroll((float)((GamepadMapper.Axis(pad.LY) + GamepadMapper.Axis(pad.RY)) * 900 * dt));
            if (pad[PadButton.DDown]) Scroll((float)(700 * dt));
            if (pad[PadButton.DUp]) Scroll(-(float)(700 * dt));
            if (Pressed(PadButton.RB)) Scroll(Size.Y - 160f);
            if (Pressed(PadButton.LB)) Scroll(-(Size.Y - 160f));
            if (Pressed(PadButton.A) || Pressed(PadButton.B) || Pressed(PadButton.Back)) _review = null;
            // The previous state must be stored on this path too, or a press that closed the
            // review would count again next frame.
            _padPrev = pad;
            return;
        }

        PadGlobe(pad, dt);

        if (Pressed(PadButton.DUp)) MoveRow(-1);
        if (Pressed(PadButton.DDown)) MoveRow(1);

        // Right gives +1, left −1, both or neither 0.
        int dir = (pad[PadButton.DRight] ? 1 : 0) - (pad[PadButton.DLeft] ? 1 : 0);
        if (dir == 0) _repeat = 0;
        else if (Pressed(PadButton.DRight) || Pressed(PadButton.DLeft))
        {
            Adjust(dir, false);
            // After the first step there is a 0.35 s pause, then a step every 0.07 s while the
            // D-pad is held.
            _repeat = -0.35;
        }
        else if ((_repeat += dt) > 0.07)
        {
            _repeat = 0;
            Adjust(dir, false);
        }

        if (Pressed(PadButton.RB)) Adjust(1, true);
        if (Pressed(PadButton.LB)) Adjust(-1, true);

        if (Pressed(PadButton.A)) Activate();
        if (Pressed(PadButton.Y)) GuideMe?.Invoke(Target.Copy());
        if (Pressed(PadButton.X)) DropSite();
        if (Pressed(PadButton.Start)) StartMission();
        if (Pressed(PadButton.B) || Pressed(PadButton.Back)) Close?.Invoke();

        _padPrev = pad;
    }

    PadState _padPrev = new();

    // ----- drawing -----

    protected override void DrawOverlay()
    {
        var sim = Info?.Sim;
        if (sim == null || !Visible || Target == null) return;

        double spin = sim.SpinAngle;
        Vec3d to(Vec3d inertial) => MoonSpin.ToFixed(inertial, spin);

        var craft = sim.Craft;
        DrawGrid();

        if (sim.HasSite)
            Marker(sim.SiteDir * (MoonFrame.Radius + sim.SiteHeight), SiteCol, 5,
                "site: " + sim.SiteName.Split(" - ")[0]);

        if (Info.Flyby != null)
        {
            var fly = Info.Flyby;
            Marker(fly.Dir * (MoonFrame.Radius + fly.Ground),
                Gfx.Rgb(110, 230, 255), 4, fly.Name);
        }

        var path = new List<Vec3d>();
        // 241 points, so the first and last meet and the ring closes.
        for (int i = 0; i <= 240; i++) path.Add(to(Target.PointAt(i * M.TwoPi / 240)));
        Curve(path, TargetCol, 2.5f);

        var ours = Path(craft.Pos, craft.Vel, sim.Mu);
        Curve(ours.ConvertAll(to), CurrentCol, 2.5f);

        if (Plan != null)
        {
            for (int i = 0; i < Plan.Steps.Count; i++)
            {
                var s = Plan.Steps[i];
                // Only steps with a following step get a coasting arc, drawn up to that step's
                // time; the last burn has none.
                double? next = i + 1 < Plan.Steps.Count ? Plan.Steps[i + 1].Node.Time - s.Node.Time : null;
                if (next != null)
                    Curve(Path(s.R, s.VAfter, sim.Mu, next).ConvertAll(to),
                        TransferCol, 2.5f);
            }
            for (int i = 0; i < Plan.Steps.Count; i++)
            {
                var s = Plan.Steps[i];
                Color col = s.Kind == TransferKind.Plane ? PlaneCol
                          : s.Kind == TransferKind.Circularize ? TargetCol : TransferCol;
                Marker(to(s.R), col, 8, null, true);
                var sp = Screen(to(s.R));
                Label((i + 1).ToString(), sp - new Vector2(4, 8), 14,
                    Behind(to(s.R)) ? new Color(col, 0.4f) : col);
            }
        }

        var lm = to(craft.Pos);
        // The velocity arrow's tip is where the craft would be in 60 s on a straight line.
        var tip = to(craft.Pos + craft.Vel * 60.0);
        _overlay.DrawLine(Screen(lm), Screen(tip), Behind(lm) ? new Color(1, 1, 1, 0.3f) : Colors.White, 2, true);
        Marker(lm, Colors.White, 5, "LM");

        var tanker = sim.Tanker;
        if (tanker != null)
        {
            // Before it arrives the tanker is shown where it will be at arrival.
            var (p, _) = tanker.StateAt(Math.Max(sim.Time, tanker.ArriveTime));
            var tp = to(p);
            Marker(tp, TankerCol, 6, tanker.Here(sim.Time) ? "TANKER" : "TANKER (drops in here)");
        }

        // Landing site is set here, not typed: the crosshair is over the globe.
        if (Row == RowSite && _review == null) DrawCrosshair("L / X: land here");

        DrawPanel(sim);
        if (_review != null) DrawReview();
    }

    // The readout over the globe: beside the planner so it still reads,
    // scrolled with sticks, wheel, PageUp/PageDown or the D-pad, and dismissed by
    // its own key or button; C copies the whole text.
    void DrawReview()
    {
        // The review box never shrinks below 300 px wide, even if the panel leaves less room.
        float w = Math.Max(300, Size.X - PanelW - 48), h = Size.Y - 48;
        var box = new Rect2(24, 24, w, h);
        _overlay.DrawRect(box, new Color(0.03f, 0.04f, 0.08f, 0.95f), true);
        _overlay.DrawRect(box, Edge, false, 1.5f);

        float left = box.Position.X + 20, top = box.Position.Y + 52,
              bottom = box.End.Y - 34, text = w - 40;
        Text(_overlay, "PLAN REVIEW", left, box.Position.Y + 14, 20, Edge);
        Text(_overlay, Target.Describe() + "  -  " + (Info.Sim.HasSite
            ? "landing at " + Info.Sim.SiteName.Split(" - ")[0] : "no landing site"),
            left + 170, box.Position.Y + 20, 12, Dim);

        // One pass lays it out and paints what falls inside the box, with the
        // band reserved for the hint so scrolled lines never run under it.
        float y = top - _reviewScroll;
        float content = 0;
        foreach (var line in _review)
        {
            int size = line.Tone == ReviewTone.Head ? 17 : 14;
            float step = size + 8, indent = 28 * line.Indent;
            var col = line.Tone switch
            {
                ReviewTone.Head => Edge, ReviewTone.Dim => Dim, ReviewTone.Good => TargetCol,
                ReviewTone.Warn => Warn, ReviewTone.Burn => TransferCol,
                ReviewTone.Plane => PlaneCol, ReviewTone.Target => TargetCol, _ => TextCol,
            };

            // An empty line adds half a line of space.
            if (line.Text.Length == 0) { y += step * 0.5f; content += step * 0.5f; continue; }
            foreach (string part in Wrap(line.Text, text - indent, size))
            {
                // A line is painted only when it lies wholly inside the band, with 2 px slack, but
                // still counts toward the content height.
                if (y >= top - 2 && y + step <= bottom + 2) Text(_overlay, part, left + indent, y, size, col);
                y += step;
                content += step;
                indent = 28 * line.Indent + 16;   // wrapped tails tuck under the text
            }
            if (line.Tone == ReviewTone.Head) { y += 2; content += 2; }
        }

        // The scroll limit comes from this frame's layout, so Scroll uses the height of the last
        // drawn review.
        _reviewMax = content - (bottom - top);
        _reviewScroll = Math.Clamp(_reviewScroll, 0, Math.Max(0, _reviewMax));
        if (_reviewMax > 0)
        {
            // One slim thumb for what is off-screen, so it reads as scrollable.
            float thumb = (bottom - top) / content, at = _reviewScroll / content;
            var bar = new Rect2(box.End.X - 10, top + at * (bottom - top), 4, thumb * (bottom - top));
            _overlay.DrawRect(bar, Edge with { A = 0.5f }, true);
        }

        string hint = Info.Pad.Connected
            ? "sticks / D-pad scroll   LB RB page   A or B back to the planner"
            : "Up / Down / wheel scroll   PgUp PgDn page   C copy the text   R / Esc back to the planner";
        Text(_overlay, hint, left, box.End.Y - 24, 12, Dim);
    }

    // Break a line into the words that fit, greedily.
    static IEnumerable<string> Wrap(string text, float width, int size)
    {
        string[] words = text.Split(' ');
        string acc = "";
        foreach (string word in words)
        {
            string next = acc.Length == 0 ? word : acc + " " + word;
            // A word that alone exceeds the width still gets its own line, since only a non-empty
            // line is ever broken.
            if (acc.Length > 0 && TextWidth(next, size) > width) { yield return acc; acc = word; }
            else acc = next;
        }
        if (acc.Length > 0) yield return acc;
    }

    void DrawPanel(Sim3D sim)
    {
        var view = Size;
        var rect = new Rect2(view.X - PanelW, 0, PanelW, view.Y);
        _overlay.DrawRect(rect, PanelFill, true);
        _overlay.DrawLine(rect.Position, rect.Position + new Vector2(0, rect.Size.Y), Edge, 1.5f);

        float x = rect.Position.X + 16, xr = rect.End.X - 16, y = 14;
        Text(_overlay, "ORBIT PLANNER", x, y, 20, Edge);
        Text(_overlay, "flight paused", xr - TextWidth("flight paused", 12), y + 6, 12, Dim);
        y += 36;

        var craft = sim.Craft;
        var now = Orbit3D.Elements(craft.Pos, craft.Vel, sim.Mu);
        Text(_overlay, "NOW", x, y, 12, CurrentCol);
        y += 18;
        string hi = double.IsFinite(now.Apoapsis) ? Fmt.Dist(now.Apoapsis - MoonFrame.Radius) : "escape";
        Row2("low / high point", Fmt.Dist(now.Periapsis - MoonFrame.Radius) + " / " + hi, TextCol, CurrentCol);
        var (curTilt, curNode) = TargetOrbit.Angles(now.Normal);
        Row2("tilt, direction",
            Fmt.F(Tilt(curTilt) / MoonFrame.Deg, 1) + "° " + (Westward(curTilt) ? "westward" : "eastward"),
            TextCol, CurrentCol);
        Row2("crosses equator northbound", Lon(M.Wrap(curNode - sim.SpinAngle)), TextCol, CurrentCol);
        y += 8;

        Text(_overlay, "TARGET  (up / down to choose, left / right to change)", x, y, 12, TargetCol);
        y += 20;

        string[] labels = { "Height (round orbit)", "Tilt to the equator", "Direction",
            "Crosses equator northbound", "Quick set" };
        double tilt = Tilt(Target.Inclination) / MoonFrame.Deg;
        string[] vals = { Fmt.Dist(Target.Altitude),
            Fmt.F(tilt, 0) + "°" + (tilt < 0.5 ? "  (equatorial)" : tilt > 89.5 ? "  (polar)" : ""),
            Westward(Target.Inclination) ? "westward" : "eastward",
            Lon(NodeLonFixed),
            Presets[_preset] + (PresetProblem(_preset) is string ph ? " (" + ph + ")" : "") };
        for (int i = 0; i < labels.Length; i++)
        {
            if (Row == i)
                _overlay.DrawRect(new Rect2(x - 8, y - 4, 454, 26), Sel, true);
            Text(_overlay, labels[i], x, y, 14, TextCol);
            string val = Row == i ? "<  " + vals[i] + "  >" : vals[i];
            var col = i == RowPreset && PresetProblem(_preset) != null ? Dim : TargetCol;
            // The direction turns to a warning colour when the target runs opposite to the current
            // orbit.
            if (i == 2 && Westward(Target.Inclination) != Westward(curTilt)) col = Warn;
            // Long preset texts drop to the smaller size to fit.
            int fs = i == RowPreset && val.Length > 30 ? 12 : 14;
            Text(_overlay, val, xr - TextWidth(val, fs), y, fs, col);
            y += 26;
        }

        y += 6;
        Text(_overlay, "LANDING", x, y, 12, SiteCol);
        y += 20;
        bool onSite = Row == RowSite;
        if (onSite) _overlay.DrawRect(new Rect2(x - 8, y - 4, 454, 26), Sel, true);
        Text(_overlay, "Landing site", x, y, 14, TextCol);
        string site = sim.HasSite ? sim.SiteName.Split(" - ")[0] : "none";
        if (onSite) site = "<  " + site + "  >";
        int sitefs = TextWidth(site, 14) > 320 ? 12 : 14;
        Text(_overlay, site, xr - TextWidth(site, sitefs), y,
            sitefs, sim.HasSite ? SiteCol : Dim);
        y += 26;
        // Landing is picked on the globe: the site row steps through the
        // Apollo sites, and the crosshair is where L would land.
        if (onSite)
        {
            string how = Info.Pad.Connected
                ? "X or A: land at the crosshair    left / right: Apollo sites, none"
                : "L / Enter: at the crosshair   click the globe   Del: clear";
            Text(_overlay, how, x, y - 2, 12, Dim);
            y += 18;
        }
        // What the plan pays to set the descent up over the site, and how far
        // to the side the orbit passes otherwise.
        var lb = _landing;
        if (lb is { HasSite: true })
        {
            string align = lb.OverSite ? "orbit passes over it in " + Fmt.Time(lb.Pass.Time - sim.Time)
                : $"passes {Fmt.Dist(Math.Abs(lb.Pass.Crossrange))} to the side: +{Fmt.N(lb.AlignDv, 0)} m/s to fix";
            Text(_overlay, align, x, y, 12, lb.OverSite ? Dim : Warn);
            y += 18;
        }
        y += 8;

        Text(_overlay, "BURNS", x, y, 12, TransferCol);
        y += 20;
        var p = Plan;
        if (p == null || p.Problem != null)
            Row2(p != null ? p.Problem : "no plan", "", Warn, Warn);
        else if (p.Done)
            Row2("You are in this orbit already.", "", TargetCol, TargetCol);
        else
        {
            for (int i = 0; i < p.Steps.Count; i++)
            {
                var s = p.Steps[i];
                Color col = s.Kind == TransferKind.Plane ? PlaneCol
                          : s.Kind == TransferKind.Circularize ? TargetCol : TransferCol;
                Text(_overlay, $"{i + 1}  {s.Title}", x, y, 14, col);
                string dv = Fmt.N(s.Dv, 0) + " m/s";
                Text(_overlay, dv, xr - TextWidth(dv, 14), y, 14, TextCol);
                y += 18;
                Text(_overlay, "    " + s.How + ", in " + Fmt.Time(s.Node.Time - sim.Time),
                    x, y, 12, Dim);
                y += 20;
            }
            // Without a tanker, say what turning the plane costs per degree at the
            // speed of its burn.
            if (sim.Tanker == null && p.Steps.Find(s => s.Kind == TransferKind.Plane) is { } turn)
            {
                // Turning a velocity v by one degree costs about v·π/180, the small-angle rate.
                double ms = turn.VBefore.Length * MoonFrame.Deg;
                Text(_overlay, "    (turning the plane costs about " + Fmt.N(ms, 0)
                    + " m/s per degree at that speed)", x, y, 12, Dim);
                y += 18;
            }
            y += 4;
            double spare = p.DvAvailable - p.TotalDv;
            Row2("total", Fmt.N(p.TotalDv, 0) + " m/s  over " + Fmt.Time(p.TEnd - sim.Time),
                TextCol, TextCol);
            Row2("fuel for", Fmt.N(p.DvAvailable, 0) + " m/s", Dim, Dim, 12);
            if (!p.FuelOk)
                Row2("NOT ENOUGH FUEL for this change", "", Warn, Warn);
            else
            {
                // With no landing budget 1900 m/s is the reference for a landing.
                double need = _landing?.Total ?? 1900;
                string left = _landing != null
                    ? Fmt.N(spare, 0) + " m/s, landing needs ~" + Fmt.N(need, 0)
                    : Fmt.N(spare, 0) + " m/s";
                if (_landing is { HasSite: false }) left += " (anywhere)";
                // Less spare than the landing needs shows in the warning colour.
                Color cc = spare < need ? Warn : Dim;
                Row2("left for the landing", left, cc, cc, 12);
            }
            // Fuel beyond the standard tanks makes a heavier LM, so the override
            // is shown with the extra mass it carries.
            if (_fuel.Extra > 0 && sim.Tanker == null)
                Row2("fuel override (F)", _fuel.Problem != null ? "no: see Load fuel"
                    : "+" + Fmt.N(_fuel.Extra, 0) + " kg", Warn, Warn, 12);

            // A transfer that dips below the highest terrain is flagged.
            double clear = sim.Heights.MaxHeight + 1000;
            if (p.LowestAltitude < clear)
                Row2("dips to " + Fmt.Dist(p.LowestAltitude) + ": below the highest mountains",
                    "", Warn, Warn, 12);
        }

        y += 8;
        var tanker = sim.Tanker;
        if (tanker != null && sim.Status == FlightStatus.Flying)
        {
            string extra = !sim.Docked
                ? $"in {Fmt.Dist(tanker.Elements.A - MoonFrame.Radius)}, {Fmt.N(tanker.Fuel, 0)} kg"
                    + (_stop?.Rendezvous?.Phase is { } phase ? $", catch up in {(int)phase.Laps} lap{(phase.Laps == 1 ? "" : "s")}" : "")
                : $"docked: {Fmt.N(sim.Craft.Fuel, 0)} of {Fmt.N(sim.FuelFull, 0)} kg";
            Text(_overlay, "TANKER", x, y, 12, TankerCol);
            Text(_overlay, extra, xr - TextWidth(extra, 12), y, 12, Dim);
            y += 20;
            // What reaching the tanker costs, and what is left for the change and
            // the landing after it.
            if (!sim.Docked && _stop is { } st && st.Rendezvous is { } rv)
            {
                bool ok = st.Problem == null;
                string note = st.Landing == null ? st.Problem
                    : $"to it {Fmt.N(rv.TotalDv, 0)} of {Fmt.N(rv.DvAvailable, 0)} m/s, docked ~{Fmt.Time(rv.DockTime - sim.Time)}; "
                    + $"then {Fmt.N(st.DvAfter, 0)}, landing ~{Fmt.N(st.Landing.Total, 0)}";
                Row2(note, "", ok ? TextCol : Warn, ok ? TextCol : Warn, 12);
            }
        }

        // The action buttons: three wide ones on the first line, the rest narrow below.
        string flyWhy = p == null || p.Problem != null || p.Done ? "nothing to fly"
            : !p.FuelOk ? "not enough fuel" : null;
        string[] act = { "Orbit change", "Whole mission (M)", "Guide me (G)", "Tanker (T)", "Load fuel (F)", "Review (R)", "Back" };
        // Three wide buttons and four narrow ones, with 8 px gaps, fill the same row width.
        float wide = 143.33333f, narrow = 105.5f;
        for (int i = 0; i < act.Length; i++)
        {
            // Button i maps to row RowFly + i, so the order of act must match the row constants
            // from RowFly to RowClose.
            int row = RowFly + i;
            var r = i < 3 ? new Rect2(x - 4 + i * (wide + 8), y, wide, 30)
                          : new Rect2(x - 4 + (i - 3) * (narrow + 8), y + 34, narrow, 30);
            // Buttons are dimmed by the same gates the actions check: orbit change and guide need
            // a flyable plan, mission, tanker and fuel have their own reasons.
            bool blocked = (i is 0 or 2) && flyWhy != null || i == 1 && _missionWhy != null
                || i == 3 && _tankerWhy != null || i == 4 && !_fuel.CanLoad;
            bool sel = Row == row;
            var fill = i == 1 && !blocked ? Gfx.Rgb(20, 44, 34) : Gfx.Rgb(20, 26, 44);
            _overlay.DrawRect(r, sel ? Sel : fill, true);
            _overlay.DrawRect(r, sel ? Edge : i == 1 && !blocked
                ? new Color(TargetCol, 0.7f) : Gfx.Rgb(60, 72, 96), false, 1.2f);
            int fs = TextWidth(act[i], 14) > r.Size.X - 8 ? 12 : 14;   // labels too long for their slot drop to the small size
            float lx = r.Position.X + (r.Size.X - TextWidth(act[i], fs)) / 2;
            Text(_overlay, act[i], lx, r.Position.Y + (fs == 14 ? 7 : 9), fs,
                blocked ? Dim : TextCol);
        }
        y += 70;
        // The hint line under the buttons explains the selected row; on any other row it shows the
        // M shortcut only while the mission is possible.
        string why = Row switch
        {
            RowFly => flyWhy != null ? "orbit change: " + flyWhy : "autopilot flies the burns to the new orbit, then hands back",
            RowMission => _missionWhy == null && _stop != null
                ? "autopilot: to the tanker, refuel, then land at " + sim.SiteName.Split(" - ")[0]
                : _missionWhy != null ? "whole mission: " + _missionWhy
                : "autopilot: " + (p is { Done: false } ? "orbit change, " : "")
                  + "wait for the pass, deorbit, land at " + sim.SiteName.Split(" - ")[0],
            RowGuide => flyWhy != null ? "guide me: " + flyWhy : "you fly the burns, one maneuver node at a time",
            RowTanker => _tankerWhy != null ? "tanker: " + _tankerWhy
                : "a tanker drops into this orbit " + Fmt.F(20, 0) + "° ahead; the mission stops to refuel",
            RowFuel => _fuel.Problem != null ? "fuel override: " + _fuel.Problem
                : _fuel.Enough ? "fuel override: not needed, the fuel on board is enough for this plan"
                : "fuel override: +" + Fmt.N(_fuel.Extra, 0) + " kg beyond the standard tanks (a heavier LM)",
            _ => _missionWhy == null ? "M: the autopilot flies the whole mission" : null,
        };
        if (why != null)
            Text(_overlay, why, x, y, 12, (Row == RowMission && _missionWhy != null)
                || ((Row is RowFly or RowGuide) && flyWhy != null)
                || (Row is RowFuel && _fuel.Problem != null) || (Row is RowTanker && _tankerWhy != null) ? Warn : Dim);
        // The colour key sits 88 px above the bottom edge, with the control hints under it.
        float by = view.Y - 88;
        Key(CurrentCol, "now", x);
        Key(TargetCol, "target", x + 80);
        Key(TransferCol, "transfer", x + 175);
        Key(PlaneCol, "plane change", x + 280);
        by += 24;
        // With a pad the hints name it, and drop the key text the keys show.
        bool gamepad = Info.Pad.Connected;
        string globeHint = gamepad ? "sticks turn the globe, triggers zoom, D-pad chooses and changes"
                            : "drag / WASD turn the globe, wheel / + - zoom, Shift = big steps";
        string keyHint = gamepad ? "A select   X land at crosshair   Start whole mission   Y guide me   B back"
                            : "Enter select  L land  M mission  T tanker  F fuel  R review  G guide  Esc";
        Text(_overlay, globeHint, x, by, 12, Dim);
        Text(_overlay, keyHint, x, by + 20, 12, Dim);

        // Two labelled values, with the value flush right, and the line height the
        // callers always push the cursor down by.
        void Row2(string a, string b, Color ca, Color cb, int size = 14)
        {
            Text(_overlay, a, x, y, size, ca);
            Text(_overlay, b, xr - TextWidth(b, size), y, size, cb);
            y += size + 8;
        }

        void Key(Color col, string s, float kx)
        {
            _overlay.DrawLine(new Vector2(kx, by + 7), new Vector2(kx + 18, by + 7), col, 3);
            Text(_overlay, s, kx + 24, by, 12, Dim);
        }
    }
}
