/*
 * Names every gameplay input action as a string constant and binds those actions to keyboard keys
 * in Godot's InputMap at runtime. Register must run before any code polls these names, because
 * InputMap does not know an action until it has been added. One helper both creates an action when
 * it is missing and appends each of its keys, so a single action can answer to several keys.
 */
using Godot;

namespace LunarLander.Game;

/// <summary>Gameplay input actions registered at runtime.</summary>
public static class Controls
{
    public const string RotateLeft = "rotate_left", RotateRight = "rotate_right";
    public const string ThrottleUp = "throttle_up", ThrottleDown = "throttle_down";
    public const string NodePrograde = "node_prograde", NodeRetrograde = "node_retrograde";
    public const string NodeRadialOut = "node_radial_out", NodeRadialIn = "node_radial_in";
    public const string NodeLater = "node_later", NodeEarlier = "node_earlier";
    public const string Quit = "quit", Start = "start", Restart = "restart";
    public const string ZoomIn = "zoom_in", ZoomOut = "zoom_out";
    public const string FocusShip = "focus_ship", FocusTarget = "focus_target";
    public const string ToggleMap = "toggle_map", ToggleCloseup = "toggle_closeup";
    public const string Pause = "pause";
    public const string WarpUp = "warp_up", WarpDown = "warp_down";
    public const string FullThrottle = "full_throttle", CutThrottle = "cut_throttle";
    public const string Sas = "sas";
    public const string ZeroRate = "zero_rate";
    public const string NewNode = "new_node", DeleteNode = "delete_node";
    public const string Guide = "guide", GuideShowMe = "guide_show_me", GuideNext = "guide_next";
    /// <summary>
    /// Builds the numbered action name, so Autopilot(3) gives "autopilot_3"; Register binds numbers
    /// 0 to 7.
    /// </summary>
    public static string Autopilot(int n) => $"autopilot_{n}";

    /// <summary>
    /// Registers every action with the keys that the HUD's help lines and the start card name.
    /// The 2D texts give zoom no key; it takes the 3D game's = and - (and the keypad's + and -).
    /// </summary>
    public static void Register()
    {
        Keys(RotateLeft, Key.A, Key.Left);
        Keys(RotateRight, Key.D, Key.Right);
        Keys(ThrottleUp, Key.Shift);
        Keys(ThrottleDown, Key.Ctrl);
        Keys(FullThrottle, Key.Z);
        Keys(CutThrottle, Key.X);
        Keys(ZeroRate, Key.S);
        Keys(Sas, Key.T);
        Keys(WarpDown, Key.Comma);
        Keys(WarpUp, Key.Period);
        Keys(Pause, Key.P);
        Keys(Restart, Key.R);
        Keys(Quit, Key.Escape);
        Keys(Start, Key.Space, Key.Enter, Key.KpEnter);
        Keys(FocusShip, Key.F);
        Keys(FocusTarget, Key.L);
        Keys(ToggleCloseup, Key.V);
        Keys(ToggleMap, Key.M);
        Keys(NewNode, Key.N);
        Keys(DeleteNode, Key.Delete);
        Keys(NodePrograde, Key.Up);
        Keys(NodeRetrograde, Key.Down);
        Keys(NodeRadialOut, Key.Pageup);
        Keys(NodeRadialIn, Key.Pagedown);
        Keys(NodeEarlier, Key.Bracketleft);
        Keys(NodeLater, Key.Bracketright);
        Keys(Guide, Key.H);
        Keys(GuideShowMe, Key.G);
        Keys(GuideNext, Key.Tab);
        Keys(ZoomIn, Key.Equal, Key.KpAdd);
        Keys(ZoomOut, Key.Minus, Key.KpSubtract);
        // Key0 through Key7 are consecutive enum values, so n = 0..7 binds the digit keys 0 to 7
        // to autopilot_0 through autopilot_7.
        for (int n = 0; n <= 7; n++) Keys(Autopilot(n), Key.Key0 + n);
    }

    private static void Keys(string action, params Key[] keys)
    {
        // An action that already exists keeps its settings and only gains the extra keys, while a
        // new action gets a deadzone of 0.2. Each event is matched by Keycode.
        if (!InputMap.HasAction(action)) InputMap.AddAction(action, 0.2f);
        foreach (var key in keys)
            InputMap.ActionAddEvent(action, new InputEventKey { Keycode = key });
    }
}
