/*
 * Turns Godot input into game actions and into changes to the camera, simulation, autopilot and
 * guide for the 2D game. HandleEvent takes one event at a time. The mouse wheel zooms around the
 * cursor. Mouse buttons and motion share a drag state that either pans the camera or, for a short
 * left click in flight, places a maneuver node. Remaining key presses are checked in a fixed
 * order, gated by ctx.State and by pause. ApplyHeld, called each physics tick, sums held keys with
 * the pad's values and passes them to ControlLogic.ApplyHeld along with the per-action hold timers
 * kept in this object. Only Quit, Start and Restart come back as actions; every other input acts
 * on ctx directly and returns None.
 */
using System;
using Godot;
using LunarLander.Core;

namespace LunarLander.Game
{
    /// <summary>
    /// All the Input reads of the 2D game, turned into commands. <see cref="HandleEvent"/> handles
    /// the one-shot presses; <see cref="ApplyHeld"/>, called each physics tick, handles the
    /// continuous ones. The gameplay rules behind both live in Core.ControlLogic.
    /// </summary>
    public sealed class InputHandler
    {
        /// <summary>
        /// Screen position where a left, middle or right button went down, or null when no press is
        /// being tracked, so motion pans only between a press and its release.
        /// </summary>
        private Vector2? _dragFrom;
        /// <summary>
        /// Pixels moved since the press, summed as |dx|+|dy| over motion events and compared with
        /// ControlLogic.ClickSlopPx to tell a click from a drag.
        /// </summary>
        private double _dragMoved;

        /// <summary>
        /// Hold-to-repeat timer for the held node fields, keyed by action.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, double>
            _hold = new System.Collections.Generic.Dictionary<string, double>();

        /// <summary>
        /// The first branch that matches ends the handling, so mouse button and mouse motion events
        /// never reach the key checks below.
        /// </summary>
        public InputAction HandleEvent(InputEvent ev, GameContext ctx)
        {
            InputAction HandleEventImpl()
            {
                // True when this event is a press of the named input action.
                bool P(string action) => ev.IsActionPressed(action);

                var sim = ctx.Sim;
                var cam = ctx.Cam;

                // --- Pan / zoom (mouse) ---
                if (ev is InputEventMouseButton mb && mb.Pressed)
                {
                    if (mb.ButtonIndex == MouseButton.WheelUp || mb.ButtonIndex == MouseButton.WheelDown)
                    {
                        // Zooms about the cursor, with wheel up using ControlLogic.ZoomStep and
                        // wheel down 0.8, the same factors the ZoomIn and ZoomOut keys use.
                        cam.Zoom(mb.ButtonIndex == MouseButton.WheelUp ? ControlLogic.ZoomStep : 0.8,
                                 (mb.Position.X, mb.Position.Y));
                        return InputAction.None;
                    }
                }

                // Dragging pans; a left click without a drag places the next maneuver node there.
                if (ev is InputEventMouseButton dragButton)
                {
                    // Any of the three buttons starts a drag, so each of them can pan, but only a
                    // left release can place a node.
                    bool dragKey = dragButton.ButtonIndex == MouseButton.Left
                        || dragButton.ButtonIndex == MouseButton.Middle
                        || dragButton.ButtonIndex == MouseButton.Right;
                    if (dragKey && dragButton.Pressed)
                    {
                        _dragFrom = dragButton.Position;
                        _dragMoved = 0;
                    }
                    else if (dragKey)
                    {
                        // A release counts as a click when its press was seen and the total
                        // movement stayed within ClickSlopPx. For example, if ClickSlopPx were 6,
                        // moves of (3,2) then (1,0) sum to 6 and still place the node.
                        if (_dragFrom is not null && _dragMoved <= ControlLogic.ClickSlopPx
                            && dragButton.ButtonIndex == MouseButton.Left && ctx.State == "flying")
                            ControlLogic.PlaceNodeAtScreen(ctx, dragButton.Position.X, dragButton.Position.Y);
                        // Cleared on every drag-button release, whether it was a click or a drag,
                        // so later motion no longer pans.
                        _dragFrom = null;
                    }
                    // Every mouse button event stops here, including wheel releases and other
                    // buttons.
                    return InputAction.None;
                }

                if (ev is InputEventMouseMotion mm)
                {
                    if (_dragFrom is not null)
                    {
                        // Movement adds up whatever its direction, so back-and-forth jitter also
                        // counts toward the slop.
                        _dragMoved += System.Math.Abs(mm.Relative.X) + System.Math.Abs(mm.Relative.Y);
                        // Panning starts only once the total passes the slop, and the motion
                        // before that point is never applied to the camera.
                        if (_dragMoved > ControlLogic.ClickSlopPx)
                            cam.Pan(mm.Relative.X, mm.Relative.Y);
                    }
                    return InputAction.None;
                }

                // Quit is checked before the state gates, so it works on the start screen, outside
                // flight and while paused.
                if (P(Controls.Quit)) return InputAction.Quit;

                // --- Start screen ---
                if (ctx.State == "start")
                {
                    // On the start screen only Start and Quit do anything.
                    if (P(Controls.Start)) return InputAction.Start;
                    return InputAction.None;
                }

                // --- Restart ---
                if (P(Controls.Restart)) return InputAction.Restart;

                // --- Zoom ---
                if (P(Controls.ZoomIn)) cam.Zoom(ControlLogic.ZoomStep);
                else if (P(Controls.ZoomOut)) cam.Zoom(0.8);
                else if (P(Controls.FocusShip)) cam.FocusShip();
                else if (P(Controls.FocusTarget))
                {
                    var terrain = sim.Terrain;
                    // The target sits on the terrain surface at its angle; the landing-zone view is
                    // passed to FocusPoint along with the coordinates.
                    double r = terrain.Radius + terrain.TargetHeight;
                    // The target point is polar to Cartesian: with radius 100, height 5 and angle
                    // 0, r is 105 and the point is (105, 0).
                    cam.FocusPoint(r * Math.Cos(terrain.TargetAngle),
                                   r * Math.Sin(terrain.TargetAngle),
                                   C.LandingZoneView);
                }
                else if (P(Controls.ToggleMap)) ctx.Minimap.Toggle();
                else if (P(Controls.ToggleCloseup)) ctx.Closeup.Toggle();

                // The view keys above work in every state past the start screen, while everything
                // below needs flight.
                if (ctx.State != "flying") return InputAction.None;

                // --- Pause (in flight) ---
                if (P(Controls.Pause)) { sim.Paused = !sim.Paused; return InputAction.None; }

                // While paused, only the pause toggle just above still responds among the flight
                // keys.
                if (sim.Paused) return InputAction.None;

                // --- Flight / maneuver keys, then the autopilot mode picks ---
                if (P(Controls.WarpUp)) sim.WarpUp();
                else if (P(Controls.WarpDown)) sim.WarpDown();
                else if (P(Controls.FullThrottle))
                {
                    // A throttle-holding autopilot is disengaged before the new throttle value is
                    // written.
                    ManualThrottle(ctx);
                    sim.Throttle = 1.0;
                }
                else if (P(Controls.CutThrottle))
                {
                    ManualThrottle(ctx);
                    sim.Throttle = 0.0;
                }
                else if (P(Controls.Sas))
                {
                    // Toggling SAS calls Disengage first, whether SAS is being turned on or off.
                    ctx.Autopilot.Disengage(sim, "SAS");
                    sim.Sas = !sim.Sas;
                }
                else if (P(Controls.ZeroRate))
                {
                    ctx.Autopilot.Disengage(sim, "manual rotation");
                    sim.ZeroRotation();
                }
                else if (P(Controls.NewNode)) sim.Node = Maneuver.PlanNewNode(sim);
                else if (P(Controls.DeleteNode))
                {
                    // Only autopilot programs numbered 3 to 5 are disengaged when the node is
                    // deleted; other programs keep running.
                    if (ctx.Autopilot.Active && ctx.Autopilot.Program.Number is >= 3 and <= 5)
                        ctx.Autopilot.Disengage(sim, "node deleted");
                    sim.Node = null;
                }
                else if (P(Controls.Guide)) ctx.Guide.Toggle(sim);
                else if (P(Controls.GuideShowMe)) ctx.Guide.ShowMe(ctx);
                else if (P(Controls.GuideNext))
                {
                    if (ctx.Guide.Enabled) ctx.Guide.Next();
                }
                else
                {
                    // Autopilot keys 0 to 7: key 0 disengages with an empty reason, keys 1 to 7
                    // engage that program, and the lowest pressed number wins.
                    for (int n = 0; n <= 7; n++)
                    {
                        if (!P(Controls.Autopilot(n))) continue;
                        if (n == 0) ctx.Autopilot.Disengage(sim, "");
                        else ctx.Autopilot.Engage(sim, n);
                        break;
                    }
                }

                return InputAction.None;
            }

            return HandleEventImpl();
        }

        /// <summary>
        /// A manual throttle command takes the throttle back from an autopilot that holds it.
        /// </summary>
        private static void ManualThrottle(GameContext ctx)
        {
            if (ctx.Autopilot.ControlsThrottle) ctx.Autopilot.Disengage(ctx.Sim, "manual throttle");
        }

        /// <summary>
        /// Keys held right now plus the mobile d-pad (<paramref name="pad"/>), handed on to
        /// ControlLogic together with the hold timers.
        /// </summary>
        public void ApplyHeld(GameContext ctx, PadHeld pad, double realDt)
        {
            // Gives 1 while the action is held and 0 otherwise, so opposing keys cancel in the
            // sums below.
            static double Key(StringName action) => Input.IsActionPressed(action) ? 1 : 0;

            // Keys and pad add without clamping here: holding rotate-left (1) while the pad gives
            // 0.5 yields 1.5.
            double rotate = Key(Controls.RotateLeft) - Key(Controls.RotateRight) + pad.Rotate;
            double throttle = Key(Controls.ThrottleUp) - Key(Controls.ThrottleDown) + pad.Throttle;

            // Starts from the pad's node entries, then appends one (action, field, direction,
            // held) tuple per NodeControls row, where held is 0 or 1.
            var node = new System.Collections.Generic.List<(string, NodeField, double, double)>(pad.Node);
            foreach (var (action, field, dir) in NodeControls)
                node.Add((action, field, dir, Key(action)));
            // _hold lives in this object, so each action's hold timing carries over from one tick
            // to the next.
            ControlLogic.ApplyHeld(ctx, rotate, throttle, pad.PanX, pad.PanY, node, _hold, realDt);
        }

        // (action, node field, direction) for the held node keys.
        private static readonly (string, NodeField, double)[] NodeControls =
        {
            (Controls.NodePrograde, NodeField.Prograde, 1.0),
            (Controls.NodeRetrograde, NodeField.Prograde, -1.0),
            (Controls.NodeRadialOut, NodeField.Radial, 1.0),
            (Controls.NodeRadialIn, NodeField.Radial, -1.0),
            (Controls.NodeLater, NodeField.Time, 1.0),
            (Controls.NodeEarlier, NodeField.Time, -1.0),
        };
    }
}
