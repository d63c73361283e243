using System;

namespace LunarLander.Core;

/// <summary>
/// Environment view through which guide checks and "show me" actions reach the simulation and autopilot
/// </summary>
public interface IGuideContext
{
    Simulation Sim { get; }
    Autopilot Autopilot { get; }
    (int Number, string Name, string Status)? AutopilotInfo();
}

/// <summary>One guide step: title, description, completion check, optional "show me" action</summary>
public sealed class GuideStep
{
    public string Title;
    public string[] Text;
    /// <summary>
    /// Evaluated against the context to decide when the step is done.
    /// </summary>
    public Func<IGuideContext, bool> Check;
    public Action<IGuideContext>? ShowMe;
    public string ShowMeLabel = "";
    /// <summary>
    /// Empty by default so callers can iterate the array without a null check.
    /// </summary>
    public string[] Highlight = Array.Empty<string>();   // panel labels to highlight during this step
}
