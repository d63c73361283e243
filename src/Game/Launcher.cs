/*
 * Builds the start menu in code and routes from it to the 2D game, the 3D game, the explorer, the
 * landing-zone menu or the high-score page. _Ready first runs the one-time settings load. It then
 * does one of three things: acts on a --mode argument once per process, reopens the zone menu when
 * ReturnToZones is set, or shows the main page. Pages replace one another through _page, and the
 * static fields outlive scene changes, carrying choices into the 3D scene and back. With
 * --screenshot, _Process saves the viewport to the given path on the 90th frame and quits.
 */
using System;
using Godot;

namespace LunarLander.Game
{
    /// <summary>
    /// The start menu: picks the 2D game, the 3D game, the Moon explorer, the high scores or
    /// the tutorial. Args: <c>--screenshot</c>,
    /// <c>--mode scores|sites|3d|planner|setup|explore</c>.
    /// </summary>
    public partial class Launcher : Control
    {
        /// <summary>
        /// Scene paths handed to Go, which changes the whole scene tree to that file.
        /// </summary>
        public const string Scene2D = "res://Main2D.tscn";
        public const string Scene3D = "res://Flight3D.tscn";
        public const string SceneExplorer = "res://Explorer3D.tscn";
        public const string SceneMenu = "res://Launcher.tscn";
        /// <summary>The tutorial's start page.</summary>
        public const string TutorialPage = "res://docs/tutorial/index.html";
        /// <summary>Start the 3D game in the free-form orbit planner.</summary>
        public static bool Planner3D;
        /// <summary>Start the 3D game in the free-form orbit setup.</summary>
        public static bool Setup3D;
        /// <summary>When set, the launcher reopens the landing-zone menu.</summary>
        public static bool ReturnToZones;
        /// <summary>The 3D game's starting site, carried from the menu (-1 = none).</summary>
        public static int Site3D = -1;
        /// <summary>The 3D scenario id, kept in the settings file.</summary>
        public static string Scenario3D = "pdi";
        /// <summary>
        /// ConfigFile in Godot's user data folder; here only the launch_3d/scenario key is read and
        /// written.
        /// </summary>
        private const string SettingsPath = "user://settings.cfg";
        /// <summary>
        /// Static, so the settings load and the menu pad buttons run once per process rather than
        /// on each return to the menu.
        /// </summary>
        private static bool _loaded;
        /// <summary>
        /// The current page; each Show method queues it for freeing before adding its own page.
        /// </summary>
        private Control _page;
        private string _shotPath;
        /// <summary>
        /// Counts _Process calls for the screenshot delay.
        /// </summary>
        private int _frame;
        /// <summary>
        /// Static, so a --mode argument acts only on the first _Ready and later visits show the
        /// menu normally.
        /// </summary>
        private static bool _modeUsed;
        /// <summary>
        /// This flag and the next are set by the back callbacks, so ShowMain focuses the button the
        /// player came from.
        /// </summary>
        private bool _backFrom3D;
        private bool _backFromScores;

        public override void _Ready()
        {
            DisplayServer.WindowSetTitle("Lunar Lander");

            if (!_loaded)
            {
                _loaded = true;
                Pads.AddMenuButtons();
                var cfg = new ConfigFile();
                if (cfg.Load(SettingsPath) == Error.Ok)
                    Scenario3D = (string)cfg.GetValue("launch_3d", "scenario", Scenario3D);
                // Falls back to pdi whenever the id, whether the default or one read from the
                // file, is not among LandingZoneMenu.Scenarios.
                if (System.Array.IndexOf(Moon3D.LandingZoneMenu.Scenarios, Scenario3D) < 0) Scenario3D = "pdi";
            }

            // Full-window backdrop added before any page, so later children draw over it.
            var dim = new ColorRect { Color = Gfx.Rgb(6, 7, 14, 255) };
            dim.SetAnchorsPreset(LayoutPreset.FullRect);
            AddChild(dim);

            var args = OS.GetCmdlineUserArgs();
            int shotIdx = System.Array.IndexOf(args, "--screenshot");
            // The path must follow the flag; a --screenshot with nothing after it is ignored.
            if (shotIdx >= 0 && shotIdx + 1 < args.Length) _shotPath = args[shotIdx + 1];
            int modeIdx = System.Array.IndexOf(args, "--mode");
            string mode = modeIdx >= 0 && modeIdx + 1 < args.Length ? args[modeIdx + 1] : null;
            if (mode is not null && !_modeUsed)
            {
                _modeUsed = true;
                if (mode == "sites") { ShowZones(); return; }
                if (mode == "scores") { ShowScores(); return; }
                // Resets the site and sets both 3D flags from the mode, so --mode planner gives
                // Planner3D true and Setup3D false.
                Site3D = -1;
                Planner3D = mode == "planner";
                Setup3D = mode == "setup";
                // Any other mode value, including an unknown one, loads the 2D scene.
                string scene = mode switch
                {
                    "3d" or "planner" or "setup" => Scene3D,
                    "explore" => SceneExplorer,
                    _ => Scene2D,
                };
                // Deferred, so the scene change runs after _Ready returns rather than from inside
                // it.
                CallDeferred(MethodName.Go, scene);
                return;
            }

            if (ReturnToZones)
            {
                ReturnToZones = false;
                ShowZones();
                return;
            }
            ShowMain();
        }

        public override void _Process(double delta)
        {
            // Does nothing without --screenshot; otherwise the capture happens on the call where
            // _frame reaches 90.
            if (_shotPath is null || ++_frame < 90) return;
            GetViewport().GetTexture().GetImage().SavePng(_shotPath);
            GD.Print("saved " + _shotPath);
            GetTree().Quit();
        }

        private void Go(string scene) => GetTree().ChangeSceneToFile(scene);

        /// <summary>
        /// Opens the tutorial in the web browser; an exported build copies it to user:// first.
        /// Returns a status line for the menu.
        /// </summary>
        public static string OpenTutorial()
        {
            string path = TutorialPage;
            // The template feature is present in exported builds; there the whole tutorial folder
            // is copied on every call, overwriting earlier copies.
            if (OS.HasFeature("template") && FileAccess.FileExists(path))
            {
                CopyFolder("res://docs/tutorial", "user://tutorial");
                path = "user://tutorial/index.html";
            }
            string disk = ProjectSettings.GlobalizePath(path);
            // Checks the final path, so a missing page or a failed copy returns a message instead
            // of opening a browser.
            if (!FileAccess.FileExists(path))
                return $"The tutorial is missing: {disk}";
            Error err = OS.ShellOpen("file://" + disk);
            return err != Error.Ok ? $"Couldn't open a browser ({err}): open {disk}" : "Opened the tutorial in your web browser";
        }

        private static void CopyFolder(string from, string to)
        {
            // Copies the files at this level first, then recurses into each subfolder. A file that
            // can't be opened for writing is skipped.
            DirAccess.MakeDirRecursiveAbsolute(to);
            foreach (string file in DirAccess.GetFilesAt(from))
            {
                using var dst = FileAccess.Open($"{to}/{file}", FileAccess.ModeFlags.Write);
                if (dst is not null) dst.StoreBuffer(FileAccess.GetFileAsBytes($"{from}/{file}"));
            }
            foreach (string dir in DirAccess.GetDirectoriesAt(from))
                CopyFolder($"{from}/{dir}", $"{to}/{dir}");
        }

        /// <summary>The 3D game's high-score page.</summary>
        private void ShowScores()
        {
            // QueueFree removes the old page at the end of the frame, after the new one has been
            // added.
            _page?.QueueFree();
            // Back sets the focus flag and defers ShowMain, so the page is replaced after its own
            // callback has returned.
            var sv = new Moon3D.HighScoresPage { Start = Scenario3D, Back = () => { _backFromScores = true; CallDeferred(MethodName.ShowMain); } };
            _page = sv;
            AddChild(sv);
        }

        private void ShowZones()
        {
            _page?.QueueFree();
            var zones = new Moon3D.LandingZoneMenu { Scenario = Scenario3D };
            // Saving the scenario loads the file first, so other keys in it are kept before it is
            // written back; a failed load starts from an empty file.
            zones.Launch = (site, scenario) => { Site3D = site; Scenario3D = scenario; var cfgz = new ConfigFile(); cfgz.Load(SettingsPath); cfgz.SetValue("launch_3d", "scenario", scenario); cfgz.Save(SettingsPath); Go(Scene3D); };
            // Orbit setup and the planner start with no site (-1) and set the flag that the 3D
            // scene reads.
            zones.ChooseOrbit = () => {
                Site3D = -1;
                Setup3D = true;
                Go(Scene3D);
            };
            zones.PlanOrbit = () => {
                Site3D = -1;
                Planner3D = true;
                Go(Scene3D);
            };
            // Deferred for the same reason as the score page's Back.
            zones.Back = () => { _backFrom3D = true; CallDeferred(MethodName.ShowMain); };
            _page = zones;
            AddChild(zones);
        }

        private void ShowMain()
        {
            _page?.QueueFree();

            // The centered column's root becomes _page, so the next Show call removes the whole
            // main page.
            var center = new CenterContainer();
            _page = center;
            center.SetAnchorsPreset(LayoutPreset.FullRect);
            AddChild(center);

            var box = new VBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
            box.AddThemeConstantOverride("separation", 18);
            center.AddChild(box);

            // Adds a fixed-size button and its handler to the column; buttons appear top to bottom
            // in call order.
            Button AddButton(string text, Action onPress)
            {
                var button = new Button { Text = text, CustomMinimumSize = new Vector2(420, 52) };
                button.AddThemeFontSizeOverride("font_size", 20);
                button.Pressed += onPress;
                box.AddChild(button);
                return button;
            }

            var icon = new TextureRect
            {
                Texture = GD.Load<Texture2D>("res://icon.png"),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                CustomMinimumSize = new Vector2(160, 160),
            };
            box.AddChild(icon);

            var title = new Label { Text = "LUNAR LANDER", HorizontalAlignment = HorizontalAlignment.Center };
            title.AddThemeFontSizeOverride("font_size", 44);
            box.AddChild(title);

            Button play2 = AddButton("2D  -  the original game", () => Go(Scene2D));
            // The 3D button opens the landing-zone menu rather than loading the scene directly.
            Button play3 = AddButton("3D  -  fly the LM over the real Moon", () => CallDeferred(MethodName.ShowZones));
            AddButton("Moon explorer  -  free camera", () => Go(SceneExplorer));
            Button scoresBtn = AddButton("High scores", () => CallDeferred(MethodName.ShowScores));
            // Holds OpenTutorial's result line; it is added after the buttons, so it sits below
            // Quit.
            var status = new Label { HorizontalAlignment = HorizontalAlignment.Center, Modulate = Gfx.Rgb(255, 210, 120, 255) };
            AddButton("Tutorial/Help Pages", () => status.Text = OpenTutorial());
            AddButton("Quit", () => GetTree().Quit());
            box.AddChild(status);

            var hint = new Label { Text = "Arrows / D-pad to choose, Enter / A to start", HorizontalAlignment = HorizontalAlignment.Center, Modulate = Gfx.Rgb(110, 120, 135, 255) };
            box.AddChild(hint);
            (_backFrom3D
                ? play3
                : _backFromScores
                    ? scoresBtn
                    : play2).CallDeferred(Control.MethodName.GrabFocus);
            // Focus went to the 3D button after the zone menu, to High scores after the score
            // page, and to the 2D button otherwise. Clearing both flags makes the next plain visit
            // focus the 2D button again.
            _backFrom3D = _backFromScores = false;
        }
    }
}
