using System;

namespace LunarLander.Core;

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
