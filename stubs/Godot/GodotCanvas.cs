// A stand-in for the Godot engine API: the scene tree and its frame, the viewport (input
// dispatch, screenshot), and 2D canvas items. Draw calls are accepted and not rendered; the
// texts an item draws are kept until it draws again, so a screenshot can list them.
namespace Godot;

public partial class SceneTree : GodotObject
{
    private static readonly Queue<Action> Deferred = new();
    private readonly List<Node> _deletes = new();
    private string _nextScene;

    public SceneTree()
    {
        Running = this;
        Root = new Viewport();
        Root.Enter(this);
    }

    /// <summary>
    /// Makes the scene for a "res://....tscn" path (set by the program that runs the game, since
    /// the scene files themselves are not loaded here). Null means the scene can't be made.
    /// </summary>
    public static Func<string, Node> SceneLoader { get; set; }

    /// <summary>The tree that runs the game now (the latest one made).</summary>
    internal static SceneTree Running { get; private set; }

    public Viewport Root { get; }

    public Node CurrentScene { get; set; }

    /// <summary>True once Quit was called; the frame that called it still finishes.</summary>
    public bool QuitRequested { get; private set; }

    public int ExitCode { get; private set; }

    internal double ProcessDelta { get; private set; }

    public void Quit(int exitCode = 0)
    {
        if (QuitRequested) return;
        QuitRequested = true;
        ExitCode = exitCode;
    }

    /// <summary>Swaps the current scene for the one at <paramref name="path"/> at the end of the frame.</summary>
    public Error ChangeSceneToFile(string path)
    {
        _nextScene = path;
        return Error.Ok;
    }

    internal static void Defer(Action action) => Deferred.Enqueue(action);

    internal void QueueDelete(Node node) => _deletes.Add(node);

    /// <summary>Runs one frame: process callbacks, deferred calls, deletions, scene change, drawing.</summary>
    public void Iterate(double delta)
    {
        ProcessDelta = delta;
        var nodes = new List<Node>();
        Root.CollectTree(nodes);
        foreach (Node n in nodes)
            if (n._tree == this) n._Process(delta);
        FlushDeferred();
        ChangeScene();
        FlushDeferred();
        Root.LayoutAndDraw();
    }

    private void FlushDeferred()
    {
        for (int guard = 0; guard < 100 && (Deferred.Count > 0 || _deletes.Count > 0); guard++)
        {
            while (Deferred.TryDequeue(out Action a)) a();
            Node[] deletes = _deletes.ToArray();
            _deletes.Clear();
            foreach (Node n in deletes) n.Free();
        }
    }

    private void ChangeScene()
    {
        if (_nextScene is null) return;
        string path = _nextScene;
        _nextScene = null;
        Node scene = SceneLoader?.Invoke(path);
        if (scene is null)
        {
            GD.PrintErr($"Cannot open scene \"{path}\".");
            if (CurrentScene is null) Quit(1);
            return;
        }
        CurrentScene?.Free();
        CurrentScene = scene;
        Root.AddChild(scene);
    }
}

public partial class Viewport : Node
{
    public enum Msaa
    {
        Msaa4X = 2,
    }

    private bool _inputHandled;
    private Control _focus;
    private Control _hover;

    public Msaa Msaa3D { get; set; }

    public bool OwnWorld3D { get; set; }

    /// <summary>The window's size in pixels.</summary>
    internal static Vector2 WindowSize { get; } = new(1280, 720);

    public virtual Rect2 GetVisibleRect() => new(Vector2.Zero, WindowSize);

    public ViewportTexture GetTexture() => new(this);

    public void SetInputAsHandled() => _inputHandled = true;

    internal Control GuiGetFocusOwner() => _focus is { } f && f.IsInsideTree() ? f : null;

    internal void SetFocus(Control control)
    {
        if (_focus == control) return;
        Control old = _focus;
        _focus = control;
        old?.OnFocusChanged(false);
        control?.OnFocusChanged(true);
    }

    /// <summary>Texts shown on screen now: what visible items drew last and visible labels (3D ones too) and buttons, in tree order.</summary>
    internal List<string> ScreenTexts()
    {
        var texts = new List<string>();
        var nodes = new List<Node>();
        CollectTree(nodes);
        foreach (Node n in nodes)
            if (n is CanvasItem c && c.IsVisibleInTree()) texts.AddRange(c.ShownTexts());
            else if (n is Label3D l && l.Text.Length > 0 && Shown3D(l)) texts.Add(l.Text);
        return texts;

        static bool Shown3D(Node n) => n is not Node3D d || d.Visible && Shown3D(d.GetParent());
    }

    /// <summary>Sends an event through the tree: the GUI, then _UnhandledInput.</summary>
    internal void PushInput(InputEvent @event)
    {
        _inputHandled = false;
        var nodes = new List<Node>();
        CollectTree(nodes);
        GuiInput(@event, nodes);
        for (int i = nodes.Count - 1; i >= 0 && !_inputHandled; i--)
            if (nodes[i].IsInsideTree()) nodes[i]._UnhandledInput(@event);
    }

    private void GuiInput(InputEvent ev, List<Node> nodes)
    {
        if (ev is InputEventMouse mouse)
        {
            Control target = null;
            for (int i = nodes.Count - 1; i >= 0 && target is null; i--)
                if (nodes[i] is Control c && c.MouseFilter != Control.MouseFilterEnum.Ignore && c.IsInsideTree()
                    && c.IsVisibleInTree() && c.GetGlobalRect().HasPoint(mouse.Position))
                    target = c;
            if (target != _hover)
            {
                _hover = target;
                target?.OnMouseEntered();
            }
            if (ev is InputEventMouseButton { Pressed: true } && target is { FocusMode: Control.FocusModeEnum.All })
                target.GrabFocus();
            for (Control c = target; c is not null; c = c.GetParent() as Control)
            {
                var local = (InputEventMouse)mouse.Duplicate();
                local.Position = mouse.Position - c.GetGlobalRect().Position;
                c.DeliverGuiInput(local);
                if (_inputHandled || c.MouseFilter == Control.MouseFilterEnum.Stop)
                {
                    _inputHandled = true;
                    break;
                }
            }
            return;
        }

        Control focus = GuiGetFocusOwner();
        if (focus is null) return;
        for (Control c = focus; c is not null && !_inputHandled; c = c.GetParent() as Control)
            c.DeliverGuiInput(ev);
        if (_inputHandled) return;
        int step = ev.IsActionPressed("ui_down", true) || ev.IsActionPressed("ui_right", true) || ev.IsActionPressed("ui_focus_next", true) ? 1
            : ev.IsActionPressed("ui_up", true) || ev.IsActionPressed("ui_left", true) ? -1 : 0;
        if (step == 0) return;
        var focusable = nodes.OfType<Control>()
            .Where(c => c.FocusMode == Control.FocusModeEnum.All && c.IsInsideTree() && c.IsVisibleInTree()).ToList();
        int at = focusable.IndexOf(focus);
        if (at >= 0 && at + step >= 0 && at + step < focusable.Count) focusable[at + step].GrabFocus();
        _inputHandled = true;
    }

    internal void LayoutAndDraw()
    {
        var nodes = new List<Node>();
        CollectTree(nodes);
        foreach (Node n in nodes)
            if (n is Control c && c.IsInsideTree()) c.Layout();
        foreach (Node n in nodes)
            if (n is CanvasItem ci && ci.IsInsideTree() && ci.NeedsDraw && ci.IsVisibleInTree()) ci.Redraw();
    }
}

public partial class Texture2D : Resource
{
    public virtual int GetWidth() => GetImage()?.GetWidth() ?? 0;

    public virtual int GetHeight() => GetImage()?.GetHeight() ?? 0;

    public virtual Image GetImage() => null;
}

/// <summary>What a viewport shows: a blank image of its size that carries the texts on screen.</summary>
public partial class ViewportTexture : Texture2D
{
    private readonly Viewport _viewport;

    internal ViewportTexture(Viewport viewport) => _viewport = viewport;

    public override Image GetImage()
    {
        Vector2 size = _viewport.GetVisibleRect().Size;
        Image img = Image.CreateEmpty((int)size.X, (int)size.Y, false, Image.Format.Rgba8);
        img.ScreenTexts = _viewport.ScreenTexts();
        return img;
    }
}

public partial class CanvasItem : Node
{
    private readonly List<string> _texts = new();
    private bool _visible = true;
    private bool _lastWasOutline;

    internal bool NeedsDraw { get; private set; } = true;

    public bool Visible
    {
        get => _visible;
        set
        {
            if (value && !_visible) NeedsDraw = true;
            _visible = value;
        }
    }

    public Color Modulate { get; set; } = Colors.White;

    /// <summary>Emitted when the item draws, after <see cref="_Draw"/>.</summary>
    public event Action Draw;

    public virtual void _Draw()
    {
    }

    public void QueueRedraw() => NeedsDraw = true;

    /// <summary>False when this item or a canvas item or canvas layer above it is hidden.</summary>
    internal bool IsVisibleInTree()
    {
        for (Node n = this; n is not null && n is not Viewport; n = n.GetParent())
            if (n is CanvasItem { Visible: false } || n is CanvasLayer { Visible: false }) return false;
        return IsInsideTree();
    }

    public Rid GetCanvasItem() => new(this);

    public Rect2 GetViewportRect() => GetViewport()?.GetVisibleRect() ?? new Rect2(Vector2.Zero, Viewport.WindowSize);

    internal override void OnEnterTree() => NeedsDraw = true;

    internal void Redraw()
    {
        NeedsDraw = false;
        _texts.Clear();
        _lastWasOutline = false;
        _Draw();
        Draw?.Invoke();
    }

    /// <summary>The texts this item shows: those it drew, plus its own text for labels and buttons.</summary>
    internal virtual IEnumerable<string> ShownTexts() => _texts;

    private void AddText(string text, bool outline)
    {
        // An outline is drawn under the same string; the pair shows one text.
        if (!(_lastWasOutline && !outline && _texts.Count > 0 && _texts[^1] == text)) _texts.Add(text);
        _lastWasOutline = outline;
    }

    public void DrawLine(Vector2 from, Vector2 to, Color color, float width = -1f, bool antialiased = false)
    {
    }

    public void DrawDashedLine(Vector2 from, Vector2 to, Color color, float width = -1f, float dash = 2f, bool aligned = true, bool antialiased = false)
    {
    }

    public void DrawPolyline(Vector2[] points, Color color, float width = -1f, bool antialiased = false)
    {
    }

    public void DrawArc(Vector2 center, float radius, float startAngle, float endAngle, int pointCount, Color color, float width = -1f, bool antialiased = false)
    {
    }

    public void DrawCircle(Vector2 position, float radius, Color color, bool filled = true, float width = -1f, bool antialiased = false)
    {
    }

    public void DrawRect(Rect2 rect, Color color, bool filled = true, float width = -1f, bool antialiased = false)
    {
    }

    public void DrawColoredPolygon(Vector2[] points, Color color, Vector2[] uvs = null, Texture2D texture = null)
    {
    }

    public void DrawPrimitive(Vector2[] points, Color[] colors, Vector2[] uvs, Texture2D texture = null)
    {
    }

    public void DrawTextureRect(Texture2D texture, Rect2 rect, bool tile, Color? modulate = null, bool transpose = false)
    {
    }

    public void DrawTextureRectRegion(Texture2D texture, Rect2 rect, Rect2 srcRect, Color? modulate = null, bool transpose = false, bool clipUV = true)
    {
    }

    public void DrawString(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1f,
        int fontSize = 16, Color? modulate = null) =>
        AddText(text, false);

    public void DrawStringOutline(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1f,
        int fontSize = 16, int size = 1, Color? modulate = null) =>
        AddText(text, true);
}

public partial class Node2D : CanvasItem
{
}
