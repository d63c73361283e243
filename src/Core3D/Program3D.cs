namespace LunarLander.Core3D;

/// <summary>One autopilot program. Each is a small state machine that steers the ship and commands throttle every
/// physics step; <see cref="Step"/> returns true when the program is done (the autopilot then disengages).</summary>
public abstract class Program3D
{
    public int Number;
    /// <summary>
    /// The monitor checks this: programs that do not own the throttle leave the warp and the
    /// player's throttle keys alone.
    /// </summary>
    public bool UsesThrottle = true; // the attitude holds need their throttle keys, the burns and landers own it
    public string Phase = "";
    public abstract bool Step(Autopilot3D ap, Sim3D sim, double dt);
    /// <summary>
    /// Phase doubles as the state name for subclasses that switch on it, so keep its strings in
    /// step.
    /// </summary>
    public virtual string Status(Sim3D sim) => Phase;
    /// <summary>A time we can warp to (burn minus the 15 s margin, a node, an ignition). Null to hold warp-down.</summary>
    public virtual double? WaitUntil(Sim3D sim) => null;
}
