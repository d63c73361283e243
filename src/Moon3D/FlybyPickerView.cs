using System;
using Godot;
using LunarLander.Core;
using LunarLander.Core3D;
using LunarLander.Game;
using static LunarLander.Game.Gfx;

namespace LunarLander.Moon3D;

/// <summary>
/// The flyby picker: the search text, a page of matching features with the chosen one lit, the
/// pass height and the current target. Flight3D owns the keys; this only draws its state.
/// </summary>
public partial class FlybyPickerView : Control
{
    static readonly Color Fill = Rgb(12, 16, 30, 242), Edge = Rgb(110, 230, 255), Title = Rgb(110, 230, 255);
    static readonly Color TextCol = HudView.TextCol, Dim = HudView.Dim, Sel = Rgb(40, 70, 110);

    public Flight3DInfo Info;

    /// <summary>Rows on one page; PgUp / PgDn (LB / RB) move by a page.</summary>
    public const int PerPage = 14;
    const float Width = 640, LineH = 22;

    public override void _Draw()
    {
        if (Info == null || !Info.PickerOpen) return;
        var list = Info.PickerList;
        float h = 10 + 30 + 22 * 3 + 8 + LineH * PerPage + 8 + 24;
        var r = new Rect2(Size.X / 2 - Width / 2, Math.Max(40, Size.Y / 2 - h / 2), Width, h);
        Panel(this, r, Fill, Edge);
        float x = r.Position.X + 14, y = r.Position.Y + 10;
        Text(this, "FLYBY TARGET", x, y, 20, Title);
        // The page that holds the chosen row.
        int page = Info.PickerIndex / PerPage, pages = Math.Max(1, (list.Count + PerPage - 1) / PerPage);
        string count = list.Count + " features   page " + (page + 1) + "/" + pages;
        Text(this, count, r.End.X - 14 - TextWidth(count, 12), y + 8, 12, Dim);
        y += 30;
        // An empty query lists the notable features; typing searches every name.
        Text(this, "Search: " + (Info.PickerQuery.Length > 0 ? Info.PickerQuery + "_" : "(type a name)   showing the notable features"),
            x, y, 14, Info.PickerQuery.Length > 0 ? TextCol : Dim);
        y += 22;
        Text(this, "Pass height: " + Fmt.Dist(Flyby3D.Altitudes[Info.PickerAlt]), x, y, 14, TextCol);
        y += 22;
        var now = Info.Flyby;
        Text(this, now == null ? "No flyby target yet" : "Now: " + now.Name + " at " + Fmt.Dist(now.Altitude), x, y, 14, Dim);
        y += 30;
        if (list.Count == 0) Text(this, "No feature matches", x, y, 14, HudView.Warn);
        for (int k = page * PerPage; k < Math.Min(list.Count, (page + 1) * PerPage); k++)
        {
            var f = list[k];
            // The highlight goes under the text so the text stays on top.
            if (k == Info.PickerIndex) DrawRect(new Rect2(r.Position.X + 6, y - 2, Width - 12, LineH), Sel, true);
            Text(this, f.Name, x, y, 14, FeatureLabels.KindColor(f.Kind));
            Text(this, f.Kind.ToString().ToLowerInvariant(), x + 260, y + 1, 12, Dim);
            Text(this, Fmt.N(f.DiameterKm, 0) + " km", x + 360, y + 1, 12, Dim);
            string at = $"{Fmt.F(Math.Abs(f.LatDeg), 1)} {(f.LatDeg >= 0 ? "N" : "S")}  {Fmt.F(Math.Abs(f.LonDeg), 1)} {(f.LonDeg >= 0 ? "E" : "W")}";
            Text(this, at, x + 450, y + 1, 12, Dim);
            y += LineH;
        }
        string keys = Info.Pad.Connected
            ? "D-pad choose   LB / RB page   D-pad left / right height   A fly it   Y set only   B close"
            : "type to search   Up / Down choose   PgUp / PgDn page   Left / Right height   Enter fly it   Tab set only   Esc close";
        Text(this, keys, x, r.End.Y - 24, 12, Dim);
    }
}
