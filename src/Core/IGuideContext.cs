namespace LunarLander.Core;

/// <summary>Context handed to a landing guide: the simulation, the post-burn prediction, the published braking cue and the autopilot.</summary>
public interface IGuideContext
{
    Simulation Sim { get; }
    /// <summary>
    /// This is the trajectory after the planned burn, not the current coast.
    /// </summary>
    Prediction NodePred { get; }             // post-burn trajectory
    BrakingCue Cue { get; }                  // published braking cue
    Autopilot Autopilot { get; }
}
