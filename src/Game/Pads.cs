/*
 * Reads controller input by polling Godot's Input on each Read call, keeping no state between
 * calls. AddMenuButtons separately binds pad A and B to the ui_accept and ui_cancel actions, so
 * Godot's UI controls answer to a pad.
 */
using System;
using Godot;
using LunarLander.Core;
namespace LunarLander.Game;
// Poll-only gamepad: buttons are combined across all known pads, sticks take the axis value
// with the largest magnitude, triggers the largest value.
public static class Pads
{
    // Pad button -> Godot joypad button.
    static readonly (PadButton pb, JoyButton jb)[] Buttons =
    {
        (PadButton.A, JoyButton.A), (PadButton.B, JoyButton.B),
        (PadButton.X, JoyButton.X), (PadButton.Y, JoyButton.Y),
        (PadButton.Back, JoyButton.Back), (PadButton.Start, JoyButton.Start),
        (PadButton.LeftStick, JoyButton.LeftStick), (PadButton.RightStick, JoyButton.RightStick),
        (PadButton.LB, JoyButton.LeftShoulder), (PadButton.RB, JoyButton.RightShoulder),
        (PadButton.DUp, JoyButton.DpadUp), (PadButton.DDown, JoyButton.DpadDown),
        (PadButton.DLeft, JoyButton.DpadLeft), (PadButton.DRight, JoyButton.DpadRight),
    };

    public static void AddMenuButtons()
    {
        void Add(string action, JoyButton b)
        {
            // Device -1 makes the binding apply to every joypad.
            var ev = new InputEventJoypadButton { ButtonIndex = b, Device = -1 };
            // The check stops repeated calls from adding duplicate events.
            if (!InputMap.ActionHasEvent(action, ev)) InputMap.ActionAddEvent(action, ev);
        }
        Add("ui_accept", JoyButton.A);
        Add("ui_cancel", JoyButton.B);
    }

    /// <summary>
    /// Ties keep a; for example a = 0.3 and b = -0.8 give -0.8.
    /// </summary>
    static double Strongest(double a, double b) => Math.Abs(b) > Math.Abs(a) ? b : a;

    public static PadState Read()
    {
        var state = new PadState();
        foreach (int id in Input.GetConnectedJoypads())
        {
            // Pads that Godot has no mapping for are skipped entirely, buttons and axes alike.
            if (!Input.IsJoyKnown(id)) continue;
            // The name comes from the first known pad only.
            if (!state.Connected) state.Name = Input.GetJoyName(id);
            state.Connected = true;
            foreach ((PadButton pb, JoyButton jb) in Buttons)
                if (Input.IsJoyButtonPressed(id, jb)) state[pb] = true;
            state.LX = Strongest(state.LX, Input.GetJoyAxis(id, JoyAxis.LeftX));
            state.LY = Strongest(state.LY, Input.GetJoyAxis(id, JoyAxis.LeftY));
            state.RX = Strongest(state.RX, Input.GetJoyAxis(id, JoyAxis.RightX));
            state.RY = Strongest(state.RY, Input.GetJoyAxis(id, JoyAxis.RightY));
            // Triggers take the largest reading, so negative readings never replace the starting
            // value.
            state.LT = Math.Max(state.LT, Input.GetJoyAxis(id, JoyAxis.TriggerLeft));
            state.RT = Math.Max(state.RT, Input.GetJoyAxis(id, JoyAxis.TriggerRight));
        }
        // With no known pad, the state is returned as constructed.
        return state;
    }
}
