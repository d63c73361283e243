/*
 * Builds the simulation, camera, shared GameContext and views from command-line options, then runs
 * one frame per _Process call. Each frame reads the gamepad or a fixed demo state, applies held
 * controls, the autopilot and the simulation step only while flying, updates the camera, then lays
 * out and queues a redraw for every view. Key events arrive through _UnhandledInput; both paths
 * feed Act, which changes the state string. With --frames the run uses a fixed step and quits
 * after that many frames.
 */
using System;
using Godot;
using LunarLander.Core;

namespace LunarLander.Game;

// Composition root: builds the context and the views, routes UI events. The loop:
// gamepad, input, autopilot, advance, camera, then the views.
// --frames is the headless test mode: fixed dt, optional screenshot + quit.
public partial class Main : Node {
    /// <summary>
    /// Frames 0 means a normal interactive run; Warp and Autopilot 0 leave those features off.
    /// </summary>
    private sealed class Args {
        public int Seed = C.TerrainSeed;
        public string Scenario = "orbit";
        public bool Guide, SkipStart, PlanNode;
        public int Frames, Warp, Autopilot;
        public string Screenshot, PadDemo;
    }
    private static Args ParseArgs(string[] argv) {
        var a = new Args();
        for (int i = 0; i < argv.Length; i++) {
            // Next advances the shared loop index, so a value is consumed and not reread as an
            // option; a trailing option without a value throws ArgumentException, and int.Parse
            // throws on non-numeric values.
            string Next() { if (i + 1 >= argv.Length) throw new ArgumentException(argv[i] + " needs a value"); return argv[++i]; };
            switch (argv[i]) {
                case "--seed": a.Seed = int.Parse(Next()); break;
                case "--scenario": a.Scenario = Next(); break;
                case "--guide": a.Guide = true; break;
                case "--skip-start": a.SkipStart = true; break;
                case "--frames": a.Frames = int.Parse(Next()); break;
                case "--screenshot": a.Screenshot = Next(); break;
                case "--warp": a.Warp = int.Parse(Next()); break;
                case "--autopilot": a.Autopilot = int.Parse(Next()); break;
                case "--plan-node": a.PlanNode = true; break;
                case "--pad-demo": a.PadDemo = Next(); break;
                case "--mode": Next(); break;  // accepted and ignored
                // Unknown options are reported and parsing continues.
                default: GD.PrintErr("unknown option " + argv[i]); break;
            }
        }
        return a;
    }

    private Args _args;
    private GameContext _ctx;
    private InputHandler _input;
    private readonly GamepadMapper _pad = new();
    private PadState _padState = new();
    private WorldView _world;
    private HudView _hud;
    private MinimapView _minimap;
    private CloseupView _closeup;
    private GuideView _guide;
    private ScreenView _screen;
    private int _frame;

    private T Layer<T>(CanvasLayer parent, T view) where T : Control {
        // Ignore lets mouse events pass through the overlay controls instead of being taken by
        // them.
        view.MouseFilter = Control.MouseFilterEnum.Ignore;
        parent.AddChild(view);
        return view;
    }

    public override void _Ready() {
        _args = ParseArgs(OS.GetCmdlineUserArgs());
        Controls.Register();
        Engine.MaxFps = C.Fps;
        if (_args.Frames > 0) {
            // A frame count lifts the fps cap and vsync so headless runs are not throttled.
            Engine.MaxFps = 0;
            DisplayServer.WindowSetVsyncMode(DisplayServer.VSyncMode.Disabled);
        }
        DisplayServer.WindowSetTitle("Lunar Lander 2D");

        var sim = new Simulation(_args.Seed, C.MoonGM, _args.Scenario);
        Vector2 size = GetViewport().GetVisibleRect().Size;
        var cam = new Camera(size.X, size.Y);
        _ctx = new GameContext(sim, cam) { State = _args.SkipStart ? "flying" : "start" };
        _input = new InputHandler();

        _world = new WorldView { Ctx = _ctx };
        AddChild(_world);
        // UI views sit on a CanvasLayer above the world view; later children draw on top, so the
        // screen view is uppermost.
        var ui = new CanvasLayer();
        AddChild(ui);
        _hud = Layer(ui, new HudView { Ctx = _ctx });
        _minimap = Layer(ui, new MinimapView { Ctx = _ctx, ClipContents = true });
        _closeup = Layer(ui, new CloseupView { Ctx = _ctx, ClipContents = true });
        _guide = Layer(ui, new GuideView { Ctx = _ctx, ClipContents = true });
        _screen = Layer(ui, new ScreenView { Ctx = _ctx, Hud = _hud });

        // Start options act on the freshly built simulation; warp is raised once per count.
        if (_args.Guide) _ctx.Guide.Toggle(sim);
        for (int i = 0; i < _args.Warp; i++) sim.WarpUp();
        if (_args.PlanNode) sim.Node = Maneuver.PlanDeorbit(sim, C.DeorbitPeriapsisAlt, C.DeorbitPeriapsisLead);
        if (_args.Autopilot != 0) _ctx.Autopilot.Engage(sim, _args.Autopilot);
    }

    // --pad-demo lb|rb: fixed held state for headless runs.
    private static PadState DemoPad(string held) {
        var p = new PadState { Connected = true, Name = "demo" };
        // Any other value gives a connected pad with no buttons held.
        if (held == "lb") p[PadButton.LB] = true;
        if (held == "rb") p[PadButton.RB] = true;
        return p;
    }

    public override void _UnhandledInput(InputEvent ev) {
        Act(_input.HandleEvent(ev, _ctx));
    }

    private void Act(InputAction action) {
        switch (action) {
            case InputAction.Quit: GetTree().Quit(); break;
            case InputAction.Start: _ctx.State = "flying"; break;
            // Restart also clears the world view's dust and goes straight to flying, skipping the
            // title screen.
            case InputAction.Restart:
                _ctx.Reset();
                _world.ClearDust();
                _ctx.State = "flying";
                break;
        }
    }

    public override void _Process(double delta) {
        // --frames uses a fixed dt so headless runs and screenshots are reproducible.
        double dt = _args.Frames > 0 ? 1.0 / 60.0 : delta;
        Simulation sim = _ctx.Sim;
        Camera cam = _ctx.Cam;
        Vector2 vp = GetViewport().GetVisibleRect().Size;
        // Resizing every frame keeps the camera in step with window size changes.
        cam.Resize(vp.X, vp.Y);

        _padState = _args.PadDemo != null ? DemoPad(_args.PadDemo) : Pads.Read();
        // Pad actions run before the flying check, so a start press from the pad flies this same
        // frame.
        Act(_pad.Update(_ctx, _padState));
        if (_ctx.State == "flying") {
            _input.ApplyHeld(_ctx, _pad.Held(_padState), dt);
            // A paused simulation skips the autopilot but still has Advance called.
            if (!sim.Paused) _ctx.Autopilot.FrameUpdate(sim);
            sim.Advance(dt);
            if (sim.Status != FlightStatus.Flying) {
                _ctx.State = "ended";
                _ctx.Autopilot.Program = null;  // the autopilot has no say over a finished flight
            }
        }

        _ctx.Update(dt);
        if (_ctx.State != "start") _ctx.Guide.Update(_ctx, dt);
        Craft c = sim.Craft;
        cam.Update(dt, c.X, c.Y, sim.AltitudeTerrain());
        // The overlay is built after the camera update so it matches this frame's view.
        Overlay ov = _ctx.MakeOverlay();

        bool showPanels = _ctx.State != "start";                                 // the title screen is uncluttered
        if (showPanels) _ctx.Minimap.Update(dt, sim, _ctx.Pred);

        _world.Overlay = ov;
        _world.Dt = dt;
        _world.QueueRedraw();

        _hud.Position = Vector2.Zero;
        _hud.Size = vp;
        _hud.Fps = Engine.GetFramesPerSecond();
        _hud.Dt = dt;
        _hud.Pad = _padState;
        _hud.PadLayer = _pad.Layer;
        _hud.QueueRedraw();

        const float margin = 10f, chipH = 42f;
        bool showMini = showPanels && _ctx.Minimap.Visible(cam);
        _minimap.Visible = showMini;
        // Both panels sit chipH pixels above the bottom: the minimap at the right, inset by
        // margin, and the closeup at the left.
        _minimap.Position = new Vector2(vp.X - C.MinimapSize - margin, vp.Y - C.MinimapSize - chipH);
        _minimap.Size = new Vector2(C.MinimapSize, C.MinimapSize);
        _minimap.Dt = dt;
        _minimap.QueueRedraw();

        bool showClose = showPanels && _ctx.Closeup.Visible(cam);
        _closeup.Visible = showClose;
        _closeup.Position = new Vector2(margin, vp.Y - C.CloseupSize - chipH);
        _closeup.Size = new Vector2(C.CloseupSize, C.CloseupSize);
        _closeup.BurnDir = ov.BurnDir;
        _closeup.QueueRedraw();

        bool showGuide = showPanels && _ctx.Guide.Enabled;
        _guide.Visible = showGuide;
        _guide.Position = new Vector2(244f, vp.Y - chipH - C.GuideHeight);
        // The guide fills the gap between the panels, at least 100 px: at 1280 px wide with both
        // panels 200 px it is 1280 - 200 - 200 - 48 = 832 px.
        _guide.Size = new Vector2(Math.Max(100f, vp.X - C.CloseupSize - C.MinimapSize - 48f), C.GuideHeight);
        _guide.QueueRedraw();

        _screen.Position = Vector2.Zero;
        _screen.Size = vp;
        _screen.QueueRedraw();

        _frame++;
        if (_args.Frames > 0 && _frame >= _args.Frames) {
            // At the frame count the viewport image is saved as PNG if a path was given, then the
            // app quits; --frames 1 stops after the first call.
            if (!string.IsNullOrEmpty(_args.Screenshot)) GetViewport().GetTexture().GetImage().SavePng(_args.Screenshot);
            GetTree().Quit();
        }
    }
}
