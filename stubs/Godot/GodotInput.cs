// A stand-in for the Godot engine API: Input, InputMap, the input events and the key, mouse
// and joypad enums with Godot's numeric values. Input's state follows the events fed in
// through Input.ParseInputEvent; no joypad is ever connected.
namespace Godot;

/// <summary>The keys that the game reads by name, in a range, or as a typed character (the flyby search).</summary>
public enum Key : long
{
    None = 0,
    Escape = 4194305,
    Tab = 4194306,
    Backspace = 4194308,
    Enter = 4194309,
    KpEnter = 4194310,
    Delete = 4194312,
    Home = 4194317,
    End = 4194318,
    Left = 4194319,
    Up = 4194320,
    Right = 4194321,
    Down = 4194322,
    Pageup = 4194323,
    Pagedown = 4194324,
    Shift = 4194325,
    Ctrl = 4194326,
    Alt = 4194328,
    F1 = 4194332,
    F2 = 4194333,
    F3 = 4194334,
    F4 = 4194335,
    F5 = 4194336,
    F6 = 4194337,
    F7 = 4194338,
    F8 = 4194339,
    F9 = 4194340,
    KpSubtract = 4194435,
    KpAdd = 4194437,
    Kp0 = 4194438,
    Kp1 = 4194439,
    Kp2 = 4194440,
    Kp3 = 4194441,
    Kp4 = 4194442,
    Kp5 = 4194443,
    Kp6 = 4194444,
    Kp7 = 4194445,
    Kp8 = 4194446,
    Kp9 = 4194447,
    Space = 32,
    Exclam = 33,
    Quotedbl = 34,
    Numbersign = 35,
    Dollar = 36,
    Percent = 37,
    Ampersand = 38,
    Apostrophe = 39,
    Parenleft = 40,
    Parenright = 41,
    Asterisk = 42,
    Plus = 43,
    Comma = 44,
    Minus = 45,
    Period = 46,
    Slash = 47,
    Key0 = 48,
    Key1 = 49,
    Key2 = 50,
    Key3 = 51,
    Key4 = 52,
    Key5 = 53,
    Key6 = 54,
    Key7 = 55,
    Key8 = 56,
    Key9 = 57,
    Colon = 58,
    Semicolon = 59,
    Less = 60,
    Equal = 61,
    Greater = 62,
    Question = 63,
    At = 64,
    A = 65,
    B = 66,
    C = 67,
    D = 68,
    E = 69,
    F = 70,
    G = 71,
    H = 72,
    I = 73,
    J = 74,
    K = 75,
    L = 76,
    M = 77,
    N = 78,
    O = 79,
    P = 80,
    Q = 81,
    R = 82,
    S = 83,
    T = 84,
    U = 85,
    V = 86,
    W = 87,
    X = 88,
    Y = 89,
    Z = 90,
    Bracketleft = 91,
    Backslash = 92,
    Bracketright = 93,
    Asciicircum = 94,
    Underscore = 95,
    Quoteleft = 96,
    Braceleft = 123,
    Bar = 124,
    Braceright = 125,
    Asciitilde = 126,
}

public enum MouseButton : long
{
    Left = 1,
    Right = 2,
    Middle = 3,
    WheelUp = 4,
    WheelDown = 5,
}

public enum JoyButton : long
{
    A = 0,
    B = 1,
    X = 2,
    Y = 3,
    Back = 4,
    Start = 6,
    LeftStick = 7,
    RightStick = 8,
    LeftShoulder = 9,
    RightShoulder = 10,
    DpadUp = 11,
    DpadDown = 12,
    DpadLeft = 13,
    DpadRight = 14,
}

public enum JoyAxis : long
{
    LeftX = 0,
    LeftY = 1,
    RightX = 2,
    RightY = 3,
    TriggerLeft = 4,
    TriggerRight = 5,
}

public partial class InputEvent : Resource
{
    public int Device { get; set; }

    internal virtual bool IsPressed() => false;

    internal virtual bool IsEcho() => false;

    /// <summary>
    /// The exactMatch argument is ignored, so modifiers never have to match, unlike Godot, where an
    /// exact match also compares them.
    /// </summary>
    public bool IsActionPressed(StringName action, bool allowEcho = false, bool exactMatch = false) =>
        IsPressed() && (allowEcho || !IsEcho()) && InputMap.EventIsAction(this, action);

    /// <summary>True when both events are the same input (same key, button or axis, and a matching device).</summary>
    internal virtual bool Matches(InputEvent other) => false;

    internal bool DeviceMatches(InputEvent other) => Device == -1 || other.Device == -1 || Device == other.Device;

    internal InputEvent Duplicate(bool subresources = false) => (InputEvent)MemberwiseClone();
}

public partial class InputEventWithModifiers : InputEvent
{
    public bool ShiftPressed { get; set; }
    public bool AltPressed { get; set; }
}

public partial class InputEventKey : InputEventWithModifiers
{
    public bool Pressed { get; set; }

    public Key Keycode { get; set; }

    public long Unicode { get; set; }

    public bool Echo { get; set; }

    internal override bool IsPressed() => Pressed;

    internal override bool IsEcho() => Echo;

    internal override bool Matches(InputEvent other) =>
        other is InputEventKey k && k.Keycode == Keycode && Keycode != Key.None;
}

public partial class InputEventMouse : InputEventWithModifiers
{
    public Vector2 Position { get; set; }
}

public partial class InputEventMouseButton : InputEventMouse
{
    public MouseButton ButtonIndex { get; set; }

    public bool Pressed { get; set; }

    internal override bool IsPressed() => Pressed;

    internal override bool Matches(InputEvent other) =>
        other is InputEventMouseButton m && m.ButtonIndex == ButtonIndex && DeviceMatches(other);
}

public partial class InputEventMouseMotion : InputEventMouse
{
    public Vector2 Relative { get; set; }
}

public partial class InputEventJoypadButton : InputEvent
{
    public JoyButton ButtonIndex { get; set; }

    public bool Pressed { get; set; }

    internal override bool IsPressed() => Pressed;

    internal override bool Matches(InputEvent other) =>
        other is InputEventJoypadButton j && j.ButtonIndex == ButtonIndex && DeviceMatches(other);
}

/// <summary>The actions and their events; starts with Godot's built-in ui_* actions.</summary>
public static partial class InputMap
{
    private static readonly Dictionary<string, List<InputEvent>> Actions = new();

    static InputMap() => LoadFromProjectSettings();

    /// <summary>Resets the map to the built-in actions.</summary>
    private static void LoadFromProjectSettings()
    {
        Actions.Clear();
        // Only key events are added; Godot's defaults for these actions also hold joypad events,
        // such as the d-pad directions for the arrow actions.
        void Ui(string name, params Key[] keys)
        {
            AddAction(name, 0.5f);
            foreach (Key k in keys) ActionAddEvent(name, new InputEventKey { Keycode = k });
        }
        Ui("ui_accept", Key.Enter, Key.KpEnter, Key.Space);
        Ui("ui_select", Key.Space);
        Ui("ui_cancel", Key.Escape);
        Ui("ui_focus_next", Key.Tab);
        Ui("ui_left", Key.Left);
        Ui("ui_right", Key.Right);
        Ui("ui_up", Key.Up);
        Ui("ui_down", Key.Down);
        Ui("ui_page_up", Key.Pageup);
        Ui("ui_page_down", Key.Pagedown);
        Ui("ui_home", Key.Home);
        Ui("ui_end", Key.End);
    }

    public static bool HasAction(StringName action) => Actions.ContainsKey(action);

    /// <summary>
    /// The deadzone is ignored, and adding an action that already exists silently does nothing,
    /// where Godot reports an error.
    /// </summary>
    public static void AddAction(StringName action, float deadzone = 0.2f)
    {
        if (!Actions.ContainsKey(action)) Actions[action] = new List<InputEvent>();
    }

    public static void ActionAddEvent(StringName action, InputEvent @event)
    {
        if (!ActionHasEvent(action, @event)) Find(action)?.Add(@event);
    }

    public static bool ActionHasEvent(StringName action, InputEvent @event) =>
        Find(action)?.Any(e => e.Matches(@event) && e.Device == @event.Device) ?? false;

    /// <summary>The action's events (none, with an error printed, when it doesn't exist).</summary>
    internal static IEnumerable<InputEvent> EventsOf(StringName action) => Find(action) ?? Enumerable.Empty<InputEvent>();

    /// <summary>
    /// An unknown action just gives false here; Godot reports an error for it.
    /// </summary>
    internal static bool EventIsAction(InputEvent @event, StringName action) =>
        Actions.TryGetValue(action, out List<InputEvent> events) && events.Any(e => e.Matches(@event));

    /// <summary>The action, or null with an error printed when it doesn't exist.</summary>
    private static List<InputEvent> Find(StringName action)
    {
        if (Actions.TryGetValue(action, out List<InputEvent> events)) return events;
        GD.PushError($"The InputMap action \"{action}\" doesn't exist.");
        return null;
    }
}

/// <summary>The input state: keys and mouse buttons held now, from the events fed in.</summary>
public static partial class Input
{
    private static readonly HashSet<Key> Keys = new();
    private static readonly HashSet<MouseButton> Buttons = new();

    /// <summary>Feeds an event: updates the held state and sends it through the scene tree's viewport.</summary>
    public static void ParseInputEvent(InputEvent @event)
    {
        switch (@event)
        {
            case InputEventKey k when k.Pressed: Keys.Add(k.Keycode); break;
            case InputEventKey k: Keys.Remove(k.Keycode); break;
            case InputEventMouseButton m when m.Pressed: Buttons.Add(m.ButtonIndex); break;
            case InputEventMouseButton m: Buttons.Remove(m.ButtonIndex); break;
        }
        SceneTree.Running?.Root.PushInput(@event);
    }

    public static bool IsKeyPressed(Key keycode) => Keys.Contains(keycode);

    /// <summary>
    /// Only held keys and mouse buttons count, and exactMatch is ignored; in Godot a bound joypad
    /// button or axis can press the action too.
    /// </summary>
    public static bool IsActionPressed(StringName action, bool exactMatch = false) =>
        InputMap.EventsOf(action).Any(e => e switch
        {
            InputEventKey k => Keys.Contains(k.Keycode),
            InputEventMouseButton m => Buttons.Contains(m.ButtonIndex),
            _ => false,
        });

    public static Godot.Collections.Array<int> GetConnectedJoypads() => new();

    public static bool IsJoyKnown(int device) => false;

    public static string GetJoyName(int device) => "";

    public static bool IsJoyButtonPressed(int device, JoyButton button) => false;

    public static float GetJoyAxis(int device, JoyAxis axis) => 0;
}
