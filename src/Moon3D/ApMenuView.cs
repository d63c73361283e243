using System.Collections.Generic;
using Godot;
using LunarLander.Game;
using static LunarLander.Game.Gfx;

namespace LunarLander.Moon3D;

/// On-screen picker for the autopilot menu.
/// Every row carries its own hit rect, so a mouse click can pick it.
public partial class ApMenuView : Control
{
    static readonly Color Fill = Rgb(12, 16, 30, 242);
    static readonly Color Edge = Rgb(120, 200, 255, 255);
    static readonly Color Title = Rgb(120, 200, 255, 255);
    static readonly Color TextCol = HudView.TextCol, Dim = HudView.Dim, Sel = Rgb(40, 70, 110, 255), Suggest = HudView.Good;

    public Flight3DInfo Info;

    // Row -> rect, rebuilt every draw (scrolled-away rows have none), so clicks test what was
    // actually painted.
    public readonly List<(int Index, Rect2 Rect)> ItemRects = new();

    const float Width = 640, LineH = 24;

    // First visible row while the list outgrows the panel.
    int _top = 0;

    public override void _Draw()
    {
        ItemRects.Clear();
        if (Info == null || !Info.MenuOpen) return;
        var menu = Info.Menu;
        // The constants are the panel's fixed overhead (top margin, title block, key-hint footer,
        // padding); at least five rows are always offered even on a short window.
        int perPage = System.Math.Max(5, (int)((Size.Y - 70 - 64 - 26 - 8) / LineH));
        if (menu.Count <= perPage) _top = 0;
        else
        {
            perPage = System.Math.Min(perPage, menu.Count);
            int ai = System.Math.Clamp(Info.MenuIndex, 0, menu.Count - 1);
            // Scroll only when the selection reaches the first or last visible row, so one
            // neighbour stays in view on each side; e.g. perPage 10, _top 0, index 9 moves _top to
            // 1.
            if (ai < _top + 1) _top = ai - 1;          // keep one context row above,
            if (ai > _top + perPage - 2) _top = ai - perPage + 2; // and one below while moving
            // The clamp undoes the context-row shift at the list ends, so row 0 can be selected
            // with _top 0 and no blank rows appear past the last item.
            _top = System.Math.Clamp(_top, 0, menu.Count - perPage);
        }
        int end = System.Math.Min(menu.Count, _top + perPage);
        // Panel height follows the rows actually shown, so a short list gets a short panel.
        float h = 64 + LineH * (end - _top) + 26;
        var r = new Rect2(Size.X / 2 - 320, System.Math.Max(70, Size.Y / 2 - h / 2), Width, h);
        Panel(this, r, Fill, Edge);
        float x = r.Position.X + 14, y = r.Position.Y + 10;
        string on = (Info.Autopilot?.Active ?? false) ? "   now: " + Info.Autopilot.Name() : "";
        Text(this, "AUTOPILOT" + on, x, y, 20, Title);

        string more = (_top > 0 ? "^ more above   " : "") + (end < menu.Count ? "v more below" : "");
        if (more.Length > 0) Text(this, more, r.End.X - 14 - TextWidth(more, 12), y + 8, 12, Dim);
        y += 34;
        for (int k = _top; k < end; k++)
        {
            var m = menu[k];
            var row = new Rect2(r.Position.X + 6, y - 2, Width - 12, LineH);
            // Headers take a line but get no hit rect, so ItemAt never returns a header row.
            if (m.Header) { Text(this, m.Label, x, y + 2, 12, Dim); y += LineH; continue; }
            ItemRects.Add((k, row));
            // Highlight is painted before the row text so the text stays on top.
            if (k == Info.MenuIndex) DrawRect(row, Sel, true);
            bool ok = m.Unavailable == null;
            Text(this, m.Key, x, y, 14, ok ? Title : Dim);
            Text(this, m.Label, x + 34, y, 14, ok ? (m.Suggested ? Suggest : TextCol) : Dim);
            string why = ok ? m.Detail : m.Unavailable;
            // An unavailable row shows only its reason, never the suggestion tag.
            if (m.Suggested && ok) why = "suggested - " + why;
            Text(this, why, x + 230, y + 2, 12, ok ? (m.Suggested ? Suggest : Dim) : HudView.Warn);
            y += LineH;
        }
        string keys = Info.Pad.Connected
            ? "D-pad choose   A run   B close"
            : "arrows choose   Enter run (or click)   Esc / Space close   digits run directly";
        Text(this, keys, x, y + 6, 12, Dim);
    }

    // Row under a point given in the parent's frame (the view's Position is taken off here);
    // -1 when no row is there.
    public int ItemAt(Vector2 p)
    {
        foreach (var (i, r) in ItemRects) if (r.HasPoint(p - Position)) return i;
        return -1;
    }
}
