using Godot;
using LunarLander.Core;
namespace LunarLander.Game;
// The full-screen pass: the start card, or the guide highlights around HUD rows followed
// by the completion card once the flight has ended.
public partial class ScreenView : Control
{
    public GameContext? Ctx;
    public HudView? Hud;

    public override void _Draw()
    {
        if (Ctx is null) return;
        Vector2 size = Size;
        // The start card replaces every other layer on the screen.
        if (Ctx.State == "start") { HudView.DrawStart(this, size); return; }

        Guide guide = Ctx.Guide;
        if (guide.Enabled && guide.Step is not null)
            foreach (string label in guide.Step.Highlight)
                if (Hud!.RowRects.TryGetValue(label, out Rect2 r))
                {
                    Rect2 hr = r.Grow(3);
                    // The box is grown 3 px on every side, then trimmed 2 px at the top and
                    // bottom, leaving 1 px of vertical slack.
                    hr = hr.GrowSide(Side.Top, -2);
                    DrawRect(hr.GrowSide(Side.Bottom, -2), Gfx.Rgb(240, 200, 70), filled: false, width: 2);
                }

        if (Ctx.State == "ended") HudView.DrawEnd(this, size, Ctx.Sim);
    }
}
