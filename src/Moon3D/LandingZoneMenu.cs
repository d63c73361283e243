/*
 * Builds a full-screen menu with a column of buttons on the left (start scenario, two orbit modes,
 * a random site, one button per Apollo site, and Back) and, on the right, a site map with title,
 * blurb and best-score labels. Focusing a button fills the right-hand panel through one of the
 * Show methods, and pressing it raises one of the public callbacks, which the owner assigns. The
 * Scenario field is shared state: CycleStart advances it, Launch receives it, and ShowSite looks
 * up the best score for it. The map image is rendered on a worker task started in _Ready and
 * installed by _Process once it has finished.
 */
using System;
using Godot;
using LunarLander.Core;
using LunarLander.Core3D;
using LunarLander.Game;

namespace LunarLander.Moon3D;

/// <summary>The 3D landing-zone selection: a menu of Apollo sites with a moon map
/// of where each one is. Picking a site starts the flight there.</summary>
public partial class LandingZoneMenu : Control
{
    /// <summary>
    /// Receives an index into LandingSites.Apollo, or -1 for a random site, plus the Scenario value
    /// read at the moment of the press.
    /// </summary>
    public Action<int, string>? Launch;     // site index (-1 = random), scenario id
    public Action? PlanOrbit;               // "Orbit planner"
    public Action? ChooseOrbit;             // "Choose your orbit" - plan an orbit, fly a burn
    public Action? Back;

    /// <summary>
    /// Expected to be one of Scenarios. Any other value displays as the first name, and the next
    /// CycleStart moves it to "pdi", because IndexOf gives -1 and -1 + 1 = 0.
    /// </summary>
    public string Scenario = "pdi";

    /// <summary>
    /// Scenarios, ScenarioNames and ScenarioBlurbs are parallel arrays, so the same index must mean
    /// the same scenario in all three.
    /// </summary>
    public static readonly string[] Scenarios = { "pdi", "orbit", "final" };
    private static readonly string[] ScenarioNames = { "powered descent", "in orbit", "final approach" };
    private static readonly string[] ScenarioBlurbs =
    {
        "15 km up, 480 km before the site, ready to start the braking burn.",
        "100 km circular orbit, a third of the way round. Plan your own descent.",
        "1.5 km up and 2 km out, coming down. Just the landing.",
    };

    private Button _start = null!;
    private Button _random = null!;
    private HighScores _table = null!;
    private Label _title = null!;
    private Label _blurb = null!;
    private Label _best = null!;
    private SiteMap _map = null!;
    /// <summary>
    /// Set back to null once _Process has consumed it, so a finished job is handled only once.
    /// </summary>
    private System.Threading.Tasks.Task<RgbPixels>? _mapJob;   // the moon's side, rendered off the main thread

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        CenterContainer root = new();
        root.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(root);

        VBoxContainer col = new();
        col.AddThemeConstantOverride("separation", 16);
        root.AddChild(col);
        Label heading = new() { Text = "CHOOSE A LANDING ZONE", HorizontalAlignment = HorizontalAlignment.Center };
        heading.AddThemeFontSizeOverride("font_size", 34);
        col.AddChild(heading);

        HBoxContainer row = new();
        row.AddThemeConstantOverride("separation", 28);
        col.AddChild(row);

        VBoxContainer list = new();
        list.AddThemeConstantOverride("separation", 8);
        row.AddChild(list);

        // _start has to be assigned before UpdateStartText runs, because that method writes
        // _start.Text.
        _start = Btn("", CycleStart, ShowStart);
        UpdateStartText();
        Btn("Choose your orbit  (then a site and one burn)", () => ChooseOrbit?.Invoke(), ShowChoose);
        Btn("Orbit planner  (advanced: tankers, extra fuel)", () => PlanOrbit?.Invoke(), ShowPlanner);
        list.AddChild(new Control { CustomMinimumSize = new Vector2(0, 6) });
        _random = Btn("Random Apollo site", () => Launch?.Invoke(-1, Scenario), () => ShowSite(-1));
        var siteButtons = new Button[LandingSites.Apollo.Length];
        for (int i = 0; i < LandingSites.Apollo.Length; i++)
        {
            // Copies the index, because a lambda that captured i would see the shared loop
            // variable's final value, Apollo.Length.
            int k = i;
            siteButtons[i] = Btn(LandingSites.Apollo[i].Name, () => Launch?.Invoke(k, Scenario), () => ShowSite(k));
        }
        list.AddChild(new Control { CustomMinimumSize = new Vector2(0, 6) });
        // Back is not a site or scenario, so its focus handler clears the map focus and all three
        // labels.
        Btn("Back", () => Back?.Invoke(), () => { _map.Focus = -2; _title.Text = _blurb.Text = _best.Text = ""; });

        VBoxContainer infoCol = new();
        infoCol.AddThemeConstantOverride("separation", 10);
        row.AddChild(infoCol);
        _map = new SiteMap { CustomMinimumSize = new Vector2(480, 320) };
        infoCol.AddChild(_map);
        _title = new Label { CustomMinimumSize = new Vector2(480, 0) };
        _title.AddThemeFontSizeOverride("font_size", 20);
        infoCol.AddChild(_title);
        _blurb = new Label { CustomMinimumSize = new Vector2(480, 70), AutowrapMode = TextServer.AutowrapMode.WordSmart };
        _blurb.Modulate = Gfx.Rgb(170, 180, 195);
        _blurb.AddThemeFontSizeOverride("font_size", 16);
        infoCol.AddChild(_blurb);
        _best = new Label { CustomMinimumSize = new Vector2(480, 0) };
        _best.Modulate = Gfx.Rgb(255, 215, 90);
        _best.AddThemeFontSizeOverride("font_size", 17);
        infoCol.AddChild(_best);

        Label hints = new()
        { Text = "Arrows / D-pad to choose, Enter / A to fly, Esc / B to go back", HorizontalAlignment = HorizontalAlignment.Center };
        hints.Modulate = Gfx.Rgb(110, 120, 135);
        col.AddChild(hints);

        _table = HighScoreFile.Load();
        // Random has focus by default. "--zone N" picks site button N counting from 1, so "--zone
        // 3" selects siteButtons[2]; a value that is missing, not a number or out of range is
        // ignored.
        Button first = _random;
        string[] args = OS.GetCmdlineUserArgs();
        int zoneArg = Array.IndexOf(args, "--zone");
        if (zoneArg >= 0 && zoneArg + 1 < args.Length && int.TryParse(args[zoneArg + 1], out int zone) && zone >= 1 && zone <= siteButtons.Length)
            first = siteButtons[zone - 1];
        // Deferred so that focus is taken after _Ready returns. Its FocusEntered handler then
        // fills the info panel for that button.
        first.CallDeferred(Control.MethodName.GrabFocus);

        // Build the full-page map from the heights file on a thread; _Process swaps
        // in the result whenever it is ready.
        _mapJob = System.Threading.Tasks.Task.Run(() => SiteMap.Render(MoonScene.LoadHeights(out _)));

        // Adds each button to the list in call order, which is the order arrow navigation follows.
        // Hovering with the mouse grabs focus, so the mouse updates the panel the same way the
        // keyboard does.
        Button Btn(string text, Action onPress, Action onFocus)
        {
            Button b = new() { Text = text, CustomMinimumSize = new Vector2(400, 44), Alignment = HorizontalAlignment.Left };
            b.AddThemeFontSizeOverride("font_size", 18);
            b.Pressed += onPress;
            b.FocusEntered += onFocus;
            b.MouseEntered += () => b.GrabFocus();
            list.AddChild(b);
            return b;
        }
    }

    public override void _Process(double delta)
    {
        // Result is read only after a successful run, so a faulted or cancelled render leaves the
        // texture unchanged and the job is simply dropped. The texture is created here, on the
        // main thread.
        if (_mapJob is { IsCompleted: true })
        {
            if (_mapJob.Status == System.Threading.Tasks.TaskStatus.RanToCompletion)
                _map.Texture = Godot.ImageTexture.CreateFromImage(_mapJob.Result.ToImage());
            _mapJob = null;
        }
        // Asks the map to redraw on every frame, whether or not the texture changed.
        _map.QueueRedraw();
    }

    public override void _UnhandledInput(InputEvent e)
    {
        if (e.IsActionPressed("ui_cancel"))
        {
            // Marks the event handled before calling Back, so no other node also acts on this
            // cancel press.
            GetViewport().SetInputAsHandled();
            Back?.Invoke();
        }
    }

    // --- Start row: a light fiddle that cycles the launch point ---

    private void CycleStart()
    {
        // Wraps round: "final" is index 2, and (2 + 1) % 3 = 0 gives "pdi".
        Scenario = Scenarios[(Array.IndexOf(Scenarios, Scenario) + 1) % Scenarios.Length];
        UpdateStartText();
        ShowStart();
    }

    private void UpdateStartText()
    {
        // Math.Max keeps the lookup in range if Scenario is not in the list.
        int i = Math.Max(0, Array.IndexOf(Scenarios, Scenario));
        _start.Text = "Start:  " + ScenarioNames[i] + "   (press to change)";
    }

    private void ShowStart()
    {
        int i = Math.Max(0, Array.IndexOf(Scenarios, Scenario));
        _map.Focus = -2;
        _title.Text = "Start: " + ScenarioNames[i];
        _blurb.Text = ScenarioBlurbs[i];
        _best.Text = "";
    }

    private void ShowChoose()
    {
        _map.Focus = -2;
        _title.Text = "Choose your orbit";
        _blurb.Text = "Start in any round orbit you like, pick a landing site the orbit can reach and, if you want, one burn of your own; then fly it or let the autopilot. Standard tanks.";
        _best.Text = "";
    }

    private void ShowPlanner()
    {
        _map.Focus = -2;
        _title.Text = "Orbit planner";
        _blurb.Text = "Start in the 100 km orbit with the planner open: turn the globe, pick any landing site (or none), set a new orbit, read the review, then fly the burns or have the autopilot fly them.";
        _best.Text = "";
    }

    private void ShowSite(int i)
    {
        _map.Focus = i;
        _best.Text = "";
        // Any negative index is treated as the random entry. Its blurb is returned early, with no
        // coordinates and no score.
        if (i < 0)
        {
            _title.Text = "Random Apollo site";
            _blurb.Text = "One of the six, picked at random when the flight starts.";
            return;
        }
        (string name, double lat, double lon) = LandingSites.Apollo[i];
        // Signs become hemisphere letters: latitude -9.0 and longitude 15.5 print as "9.0°S
        // 15.5°E".
        _title.Text = name + "    " + Math.Abs(lat).ToString("0.0") + (lat >= 0 ? "°N" : "°S") + " " + Math.Abs(lon).ToString("0.0") + (lon >= 0 ? "°E" : "°W");
        _blurb.Text = LandingSites.Blurbs[i];
        int sc = Math.Max(0, Array.IndexOf(Scenarios, Scenario));
        // Scores are kept per site name and per scenario, so switching the start scenario changes
        // which record is shown; null means no record yet.
        var record = _table.Best(name, Scenario);
        _best.Text = record == null ? "No landing here yet from " + ScenarioNames[sc] :
            "High score from " + ScenarioNames[sc] + ": " + Fmt.N(record.Score, 0);
    }
}
