/*
 * Builds a full-screen high-score menu in _Ready, using the table loaded once from HighScoreFile.
 * The left column holds focusable buttons: a start-place selector, one button per Apollo site, and
 * Back. Focusing a button, whether by keys, pad or mouse hover, rewrites the title and body on the
 * right. The start and Back buttons show each site's best score for the current start, and a site
 * button shows that site's top list for every start. Pressing the start button cycles Start
 * through HighScores.Starts, and ui_cancel or the Back button invokes the Back callback.
 */
using System;
using System.Linq;
using System.Text;
using Godot;
using LunarLander.Core;
using LunarLander.Core3D;
using LunarLander.Game;

namespace LunarLander.Moon3D;

/// <summary>Scores per site and starting place.</summary>
public partial class HighScoresPage : Control
{
    /// <summary>
    /// Invoked by the Back button and by ui_cancel; if it is unset, nothing happens.
    /// </summary>
    public Action? Back;
    /// <summary>
    /// Must be set before the node enters the tree, because _Ready checks it and falls back to
    /// "pdi" when it isn't a known start.
    /// </summary>
    public string Start = "pdi";
    private static readonly Color Gold = Gfx.Rgb(255, 215, 90);
    /// <summary>
    /// Assigned in _Ready, so the methods that use these fields only work after it has run.
    /// </summary>
    private Button _start = null!;
    private Label _title = null!, _body = null!;
    private HighScores _table = null!;

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // The table is read only here; every later view uses this in-memory copy.
        _table = HighScoreFile.Load();
        if (Array.IndexOf(HighScores.Starts, Start) < 0) Start = "pdi";

        var center = new CenterContainer();
        center.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(center);
        var root = new VBoxContainer();
        root.AddThemeConstantOverride("separation", 16);
        center.AddChild(root);

        var heading = new Label { Text = "HIGH SCORES", HorizontalAlignment = HorizontalAlignment.Center };
        heading.AddThemeFontSizeOverride("font_size", 34);
        root.AddChild(heading);

        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 28);
        root.AddChild(row);

        var list = new VBoxContainer();
        list.AddThemeConstantOverride("separation", 8);
        row.AddChild(list);

        // the start button, one button per site and Back; focusing one
        // (keyboard, pad or mouse hover) shows its scores.
        _start = Item("", CycleStart, ShowAllSites);
        // A 6 px spacer that separates the start button from the site buttons.
        list.AddChild(new Control { CustomMinimumSize = new Vector2(0, 6) });
        var siteButtons = new Button[LandingSites.Apollo.Length];
        // Copying k into i gives each lambda its own index. Capturing k directly would leave every
        // button seeing its final value, Length, which is out of range.
        for (int k = 0; k < LandingSites.Apollo.Length; k++) { int i = k; siteButtons[k] = Item(LandingSites.Apollo[k].Name, null, () => ShowSite(i)); }
        list.AddChild(new Control { CustomMinimumSize = new Vector2(0, 6) });
        Item("Back", () => Back?.Invoke(), ShowAllSites);

        var lower = new VBoxContainer { CustomMinimumSize = new Vector2(640, 0) };
        lower.AddThemeConstantOverride("separation", 10);
        row.AddChild(lower);
        _title = new Label();
        _title.AddThemeFontSizeOverride("font_size", 20);
        lower.AddChild(_title);
        _body = new Label { Modulate = Gold };
        _body.AddThemeFontSizeOverride("font_size", 15);
        lower.AddChild(_body);

        var help = new Label
        {
            Text = "Arrows / D-pad to look through the sites, Enter / A on the start to change it, Esc / B to go back",
            HorizontalAlignment = HorizontalAlignment.Center,
            Modulate = Gfx.Rgb(110, 120, 135),
        };
        root.AddChild(help);

        // Must run after _start exists. The body stays empty until a button takes focus.
        UpdateStartText();

        // testing aid: --zone N puts the focus on site N's button
        var args = OS.GetCmdlineUserArgs();
        // The zone number is 1-based, so "--zone 3" focuses siteButtons[2]. A missing, non-numeric
        // or out-of-range value leaves the focus on the start button.
        int at = Array.IndexOf(args, "--zone");
        Button first = _start;
        if (at >= 0 && at + 1 < args.Length && int.TryParse(args[at + 1], out int zone) && zone >= 1 && zone <= siteButtons.Length)
            first = siteButtons[zone - 1];
        // Deferred until after _Ready returns; the FocusEntered handler that then fires fills the
        // title and body for the first time.
        first.CallDeferred("grab_focus");

        // Adds each button to list in the order it is called, so that order is the vertical order
        // on screen.
        Button Item(string text, Action? onPress, Action onFocus)
        {
            var b = new Button { Text = text, CustomMinimumSize = new Vector2(330, 44), Alignment = HorizontalAlignment.Left };
            b.AddThemeFontSizeOverride("font_size", 18);
            if (onPress != null) b.Pressed += onPress;
            b.FocusEntered += onFocus;
            // Hovering moves the focus, so the mouse goes through the same FocusEntered path as
            // the keyboard and pad.
            b.MouseEntered += () => b.GrabFocus();
            list.AddChild(b);
            return b;
        }
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Marks the event handled so no other node also reacts to the same cancel press.
        if (e.IsActionPressed("ui_cancel")) { GetViewport().SetInputAsHandled(); Back?.Invoke(); }
    }

    private void CycleStart()
    {
        // Wraps from the last start back to the first. An unknown Start gives an IndexOf of -1,
        // which also lands on index 0.
        Start = HighScores.Starts[(Array.IndexOf(HighScores.Starts, Start) + 1) % HighScores.Starts.Length];
        UpdateStartText();
        ShowAllSites(); // the best list follows the start
    }

    private void UpdateStartText() => _start.Text = $"Start:  {HighScores.StartName(Start)}   (press to change)";

    private void ShowAllSites()
    {
        _title.Text = $"Best at each site - {HighScores.StartName(Start)} start";
        var sb = new StringBuilder();
        foreach (var (name, lat, lon) in LandingSites.Apollo)
        {
            var best = _table.Best(name, Start);
            // Only the part of the site name before " - " is used as the heading; a name without
            // that separator stays whole.
            sb.Append(name.Split(" - ")[0]).Append('\n')
              .Append("      ").Append(best == null ? "no landing yet" : Entry(best, true)).Append("\n\n");
        }
        // TrimEnd removes the blank lines left after the last site.
        _body.Text = sb.ToString().TrimEnd();
    }

    private void ShowSite(int i)
    {
        string name = LandingSites.Apollo[i].Name;
        _title.Text = name;
        var sb = new StringBuilder();
        for (int s = 0; s < HighScores.Starts.Length; s++)
        {
            var top = _table.Top(name, HighScores.Starts[s]);
            // StartNames is indexed in parallel with Starts, so index s names the same start in
            // both.
            sb.Append(HighScores.StartNames[s]).Append(" start").Append(top.Count == 0 ? ": no landing yet\n" : "\n");
            for (int n = 0; n < top.Count; n++)
                sb.Append("      ").Append(HighScores.Ordinal(n + 1)).Append("   ").Append(Entry(top[n], true)).Append('\n');
            sb.Append('\n');
        }
        _body.Text = sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Builds one score line: the score, the distance off, the absolute vertical speed, the fuel
    /// left, optional tags in brackets and an optional date. Both callers here pass true for date.
    /// </summary>
    private static string Entry(ScoreEntry e, bool date = false)
    {
        string flags = e.Tags;
        string line = $"{Fmt.N(e.Score, 0)}   {Fmt.Dist(e.Distance)} off, {Fmt.F(Math.Abs(e.VerticalSpeed), 1)} m/s, {Fmt.N(e.FuelLeft, 0)} kg" +
                      (flags.Length > 0 ? "   [" + flags + "]" : "") +
                      (date && e.When.Length >= 10 ? "   " + e.When[..10] : "");
        return line;
    }
}
