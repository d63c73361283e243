namespace LunarLander.Core;

// --- Input actions reported by the platform layer --------------------------------

public enum InputAction { None, Quit, Start, Restart }

// --- Gamepad layers/buttons ------------------------------------------------------

/// <summary>Active button layer: normal, or the chord held with RB (autopilot) or LB (planner)</summary>
public enum PadLayer { Normal, Planner, Autopilot }

public enum PadButton
{
    /// <summary>
    /// Count is a sentinel equal to the number of buttons and must stay last.
    /// </summary>
    A, B, X, Y, Back, Start, LeftStick, RightStick, LB, RB, DUp, DDown, DLeft, DRight, Count
}

// --- Audio -----------------------------------------------------------------------

public enum Cue
{
    /// <summary>
    /// Appending new cues at the end keeps the existing numeric values unchanged.
    /// </summary>
    Click, Engage, Disengage, ContactLight, LowLevel, Fuel60, Fuel30,
    MasterAlarm, Touchdown, Crash, Latch, Release, Bump
}

public enum SoundBus { Engine, Rcs, Impact, Alarms, Ui }

// --- Planner ---------------------------------------------------------------------

public enum NodeField { Prograde, Radial, Time }
