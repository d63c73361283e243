using System;
using System.Collections.Generic;
using LunarLander.Core;
using LunarLander.Core3D;

namespace LunarLander.Moon3D;

/// <summary>One lesson step: title, text, the check that completes it and an optional "show me".</summary>
public sealed class GuideStep3D
{
    public string Title = "";
    public IEnumerable<string> Text = Array.Empty<string>();
    /// <summary>Null makes an info step, passed with Next.</summary>
    public Func<IGuide3DContext, bool> Check;
    public Action<IGuide3DContext> ShowMe;
    public string ShowMeLabel = "";
    /// <summary>HUD row or line names to outline during this step.</summary>
    public string[] Highlight = Array.Empty<string>();
}

/// <summary>
/// The step-by-step lesson for the whole landing: each step's check is run while flying, and a
/// passed step moves on after a short pause. Back looks at earlier steps; while looking back no
/// check runs, and Next returns to where the lesson stood.
/// </summary>
public sealed class Guide3D
{
    public bool Enabled, Done;
    public int Index;
    double _passTimer;
    public readonly List<GuideStep3D> Steps = BuildLesson();
    // the furthest step reached, Steps.Count once the lesson is done
    int _reached;

    static double PeAlt(Sim3D sim)
    {
        var c = sim.Craft;
        return Orbit3D.Elements(c.Pos, c.Vel, sim.Mu).Periapsis - MoonFrame.Radius;
    }

    static double VH(Sim3D sim) => sim.HorizontalVelocity.Length;

    /// <summary>
    /// The node's orbit has periapsis 8-25 km up, and that periapsis lies 100-600 km of ground
    /// before the site, as step 4's text asks.
    /// </summary>
    static bool NodePeOk(IGuide3DContext ctx)
    {
        var sim = ctx.Sim;
        var node = sim.Node;
        if (node == null || !sim.HasSite) return false;
        var (r, v) = Maneuver3D.PostBurnState(sim, node);
        var el = Orbit3D.Elements(r, v, sim.Mu);
        double pe = el.Periapsis - MoonFrame.Radius;
        // The negated range test also rejects NaN.
        if (!(pe >= 8000) || !(pe <= 25000)) return false;
        var peDir = el.EVec.Normalized();
        double tPe = node.Time + Orbit3D.TimeToSweep(r, v, sim.Mu, M.Mod(-Orbit3D.TrueAnomaly(r, el), M.TwoPi));
        double d = Maneuver3D.AngleAlong(peDir, el.Normal.Cross(peDir), sim.SiteInertialAt(tPe)) * MoonFrame.Radius;
        return d >= 100000 && d <= 600000;
    }

    /// <summary>The engine is off with periapsis 5-30 km up, and the node is gone or 5 s past.</summary>
    static bool BurnDone(IGuide3DContext ctx)
    {
        var sim = ctx.Sim;
        double pe = PeAlt(sim);
        if (!(pe > 5000) || !(pe < 30000) || sim.EngineOn) return false;
        return sim.Node == null || sim.Time > sim.Node.Time + 5;
    }

    static void ShowPlanDeorbit(IGuide3DContext ctx)
    {
        var node = Maneuver3D.PlanDeorbit(ctx.Sim, 15000, 250000);
        if (node != null) ctx.Sim.Node = node;
    }

    static Action<IGuide3DContext> Engage(int n) => ctx => ctx.Autopilot.Engage(ctx.Sim, n);

    static List<GuideStep3D> BuildLesson() => new()
    {
        new GuideStep3D { Title = "1. Your orbit",
            Text = new[] { "You are in orbit 100 km up, moving at 1.63 km/s.", "Nothing holds you up: you fall around the Moon fast enough",
                "that the ground curves away beneath you. The ribbon is your", "predicted path; periapsis (Pe) is its lowest point, apoapsis",
                "(Ap) its highest. The green beacon marks the landing zone." },
            Highlight = new[] { "Periapsis alt", "Apoapsis alt", "Period" } },
        new GuideStep3D { Title = "2. Time warp",
            Text = new[] { "One lap takes about two hours. Press . to warp time faster", "and , to slow down. Warp runs more physics steps per frame,",
                "so it is exact. It drops to 1x when the engine lights or", "below 5 km. Try 10x or more." },
            Check = ctx => ctx.Sim.Warp >= 10 },
        new GuideStep3D { Title = "3. Plan a burn",
            Text = new[] { "Burns change the *opposite* side of the orbit most.", "Press N to place a maneuver node. Hold Down to add retrograde",
                "delta-v and watch the orange ribbon: the far side of the orbit", "drops toward the surface. Up adds prograde. Nothing burns yet.",
                "Goal: about -20 m/s on the node." },
            Check = ctx => ctx.Sim.Node != null && ctx.Sim.Node.Prograde < -5,
            ShowMe = ShowPlanDeorbit, ShowMeLabel = "plan it for me", Highlight = new[] { "NODE" } },
        new GuideStep3D { Title = "4. Aim the descent orbit",
            Text = new[] { "For landing, put periapsis at ~15 km, a few hundred km before", "the site: that is where braking will start. Move the node",
                "with [ and ] and trim the delta-v with Up/Down until the NODE", "line shows Pe 8-25 km and the low point sits 100-600 km",
                "before the landing zone." },
            Check = NodePeOk, ShowMe = ShowPlanDeorbit, ShowMeLabel = "plan it for me", Highlight = new[] { "NODE" } },
        new GuideStep3D { Title = "5. Fly the burn",
            Text = new[] { "Turn the LM onto the magenta arrow (W/S, A/D, Q/E; F stops", "the rotation) and warp until the countdown is near zero.",
                "Full throttle (Z) at BURN, cut (X) when the delta-v to go", "reaches 0. Big burns start half their duration early.",
                "Or press 3 to let the autopilot fly the node." },
            Check = BurnDone, ShowMe = Engage(3), ShowMeLabel = "fly the node", Highlight = new[] { "Periapsis alt", "NODE" } },
        new GuideStep3D { Title = "6. Coast to braking",
            Text = new[] { "You now fall ~85 km over half an orbit; delete the node (Del).", "Braking must kill ~1.7 km/s: about 7 minutes at full thrust",
                "over ~400 km of ground. Too late overshoots, too early runs", "out of fuel short. The BRAKING CUE predicts a full-thrust stop",
                "from now: warp until it says IGNITE, point retrograde, then Z." },
            Check = ctx => ctx.Sim.EngineOn && ctx.Sim.AltitudeMean() < 30000,
            ShowMe = Engage(1), ShowMeLabel = "auto-land from here", Highlight = new[] { "BRAKING CUE", "Horizontal speed" } },
        new GuideStep3D { Title = "7. Braking",
            Text = new[] { "Hold the thrust mostly against your motion, pitching a little", "to manage the sink (-20..-40 m/s high up, levelling off",
                "below ~1 km). Watch the impact marker walk toward the site;", "if the cue says you stop short, ease off the throttle." },
            Check = ctx => VH(ctx.Sim) < 60,
            ShowMe = Engage(1), ShowMeLabel = "auto-land from here", Highlight = new[] { "Horizontal speed", "Vertical speed", "Impact vs target" } },
        new GuideStep3D { Title = "8. Approach",
            Text = new[] { "Pitch up toward vertical and move to the pad at ~100-200 m:", "lean toward it to speed up, away from it to slow down.",
                "Hovering costs ~4 kg of fuel a second, so do not dawdle." },
            Check = ctx => ctx.Sim.DistanceToSite() < 150 && ctx.Sim.AltitudeTerrain() < 400,
            ShowMe = Engage(1), ShowMeLabel = "auto-land from here", Highlight = new[] { "Distance (surface)", "Altitude (terrain)" } },
        new GuideStep3D { Title = "9. Touchdown",
            Text = new[] { "Null the horizontal speed (< 1 m/s), stay within 10 deg of", "upright and come down at less than 2 m/s. The close-up (V)",
                "shows your tilt. Press 2 for the gentle-touchdown assist." },
            Check = ctx => ctx.Sim.Status == FlightStatus.Landed,
            ShowMe = Engage(2), ShowMeLabel = "touch down for me", Highlight = new[] { "Vertical speed", "Horizontal speed", "Tilt from vertical" } },
    };

    /// <summary>
    /// The first step that fits the flight: 0 with periapsis above 30 km, 5 (coast) when high and
    /// fast, 6 (braking) above 60 m/s across the ground, 7 (approach) otherwise.
    /// </summary>
    static int StartIndex(Sim3D sim)
    {
        if (PeAlt(sim) > 30000) return 0;
        if (sim.AltitudeTerrain() > 3000 && VH(sim) > 300) return 5;
        if (VH(sim) > 60) return 6;
        return 7;
    }

    public void Toggle(Sim3D sim)
    {
        Enabled = !Enabled;
        if (Enabled) Restart(sim);
    }

    public void Restart(Sim3D sim)
    {
        Index = _reached = StartIndex(sim);
        Done = false;
        _passTimer = 0;
    }

    /// <summary>Null once the last step has passed.</summary>
    public GuideStep3D Step => !Done ? Steps[Index] : null;
    public bool Passed => _passTimer > 0;
    /// <summary>Looking at a step before the one the lesson stands at.</summary>
    public bool Reviewing => Index < _reached && !Done;

    /// <summary>Passing the last step sets Done and leaves Index on it.</summary>
    public void Next()
    {
        if (Index + 1 >= Steps.Count) Done = true;
        else Index++;
        _reached = Math.Max(_reached, Done ? Steps.Count : Index);
        _passTimer = 0;
    }

    /// <summary>One step back; from the finished lesson, back to its last step.</summary>
    public void Back()
    {
        if (!Enabled) return;
        if (Done) Done = false;
        else if (Index > 0) Index--;
        _passTimer = 0;
    }

    public void ShowMe(IGuide3DContext ctx)
    {
        var s = Step;
        if (Enabled && s != null && s.ShowMe != null) s.ShowMe(ctx);
    }

    public void Update(IGuide3DContext ctx, double dt)
    {
        var s = Step;
        if (!Enabled || s == null || s.Check == null || Reviewing) return;
        // While the pass pause counts down the check is not run again; the step moves on when
        // it ends.
        if (_passTimer > 0)
        {
            _passTimer -= dt;
            if (_passTimer <= 0) Next();
            return;
        }
        // Arithmetic errors in a check count as not passed.
        bool ok;
        try { ok = s.Check(ctx); }
        catch (ArithmeticException) { ok = false; }
        if (ok) _passTimer = C.GuideStepPause;
    }
}
