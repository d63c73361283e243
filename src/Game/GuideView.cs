/*
 * Draws the guided lesson panel whenever the context's guide exists and is enabled: a header
 * showing progress, then the current step's title and text lines, then a line of key hints. When
 * the guide has no current step, the header is followed only by the completion message.
 */
using System.Collections.Generic;
using Godot;
using LunarLander.Core;

namespace LunarLander.Game;

/// <summary>Beginner guided checklist panel.</summary>
public partial class GuideView : Control
{
    public GameContext? Ctx;

    public override void _Draw()
    {
        var guide = Ctx?.Guide;
        if (guide == null || !guide.Enabled) return;
        var size = Size;
        var step = guide.Step;
        DrawRect(new Rect2(Vector2.Zero, size), Gfx.Rgb(14, 18, 32, 235));
        DrawRect(new Rect2(Vector2.Zero, size), Gfx.Rgb(230, 190, 70), filled: false, width: 1.0f);
        float pad = 8, y = 6;
        // Index + 1 is capped at the step count, so the counter never reads past the last step;
        // for example, 6/5 shows as 5/5.
        Gfx.Text(this, $"GUIDE  ({System.Math.Min(guide.Index + 1, guide.Steps.Count)}/{guide.Steps.Count})   H hide",
            pad, y, Gfx.FontSmall, Gfx.Rgb(150, 160, 175));
        y += 18;
        if (step == null)
        {
            Gfx.Text(this, "Lesson complete!", pad, y, Gfx.FontNormal, Gfx.Rgb(90, 230, 130));
            return;
        }
        bool done = guide.Passed;
        Gfx.Text(this, step.Title + (done ? "  - done!" : ""), pad, y, Gfx.FontNormal, done ? Gfx.Rgb(90, 230, 130) : Gfx.Rgb(240, 210, 110));
        y += 22;
        foreach (var line in step.Text)
        {
            Gfx.Text(this, line, pad, y, Gfx.FontSmall, Gfx.Rgb(210, 218, 230));
            y += 16;
        }
        y += 4;
        // Steps with a check offer Tab to skip, and steps without one offer Tab to continue.
        var hints = new List<string> { step.Check == null ? "Tab: continue" : "Tab: skip" };
        if (step.ShowMe != null) hints.Add("G: " + step.ShowMeLabel);
        // The hint line is raised to at most 18 px above the panel bottom, so long step text
        // cannot push it outside.
        Gfx.Text(this, string.Join("   ", hints), pad, System.Math.Min(y, size.Y - 18), Gfx.FontSmall, Gfx.Rgb(120, 200, 255));
    }
}
