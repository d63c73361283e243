// A stand-in for the Godot engine API: Control and the GUI widgets, containers, theme, fonts
// and style boxes. Layout follows anchors, offsets and the containers' rules closely enough
// for focus, clicks and positions; nothing is drawn.
namespace Godot;

public enum HorizontalAlignment
{
    Left = 0,
    Center = 1,
}

public partial class Control : CanvasItem
{
    public class MethodName
    {
        public static readonly StringName GrabFocus = "grab_focus";
    }

    public enum MouseFilterEnum
    {
        Stop = 0,
        Pass = 1,
        Ignore = 2,
    }

    internal enum FocusModeEnum
    {
        None = 0,
        All = 2,
    }

    public enum GrowDirection
    {
        Begin = 0,
        End = 1,
        Both = 2,
    }

    public enum LayoutPreset
    {
        CenterBottom = 7,
        FullRect = 15,
    }

    public enum LayoutPresetMode
    {
        Minsize = 0,
    }

    /// <summary>A preset's anchors in side order: left, top, right, bottom.</summary>
    private static float[] PresetAnchors(LayoutPreset preset) => preset switch
    {
        LayoutPreset.CenterBottom => new[] { .5f, 1f, .5f, 1f },
        _ => new[] { 0f, 0f, 1f, 1f },
    };

    // Anchors and offsets in Godot's side order: left, top, right, bottom.
    private readonly float[] _anchor = new float[4];
    private readonly float[] _offset = new float[4];
    private readonly Dictionary<string, object> _theme = new();
    private Vector2 _position;
    private Vector2 _size;

    public MouseFilterEnum MouseFilter { get; set; } = MouseFilterEnum.Stop;

    internal FocusModeEnum FocusMode { get; set; } = FocusModeEnum.None;

    public bool ClipContents { get; set; }

    public Vector2 CustomMinimumSize { get; set; }

    public GrowDirection GrowHorizontal { get; set; } = GrowDirection.End;

    public GrowDirection GrowVertical { get; set; } = GrowDirection.End;

    public event Action FocusEntered;

    public event Action MouseEntered;

    /// <summary>
    /// Setting an offset here moves nothing until the next layout, while Godot updates the
    /// control's position and size at once.
    /// </summary>
    public float OffsetBottom { get => _offset[3]; set => _offset[3] = value; }

    /// <summary>Position relative to the parent control (or the viewport).</summary>
    public Vector2 Position
    {
        get => _position;
        set
        {
            Vector2 p = ParentSize();
            _offset[0] = value.X - _anchor[0] * p.X;
            _offset[1] = value.Y - _anchor[1] * p.Y;
            _offset[2] = value.X + _size.X - _anchor[2] * p.X;
            _offset[3] = value.Y + _size.Y - _anchor[3] * p.Y;
            _position = value;
        }
    }

    public Vector2 Size
    {
        get => _size;
        // Unlike Godot, which raises a size below the combined minimum size up to that minimum,
        // this setter stores any size; only Place's Grow widens it, at the next layout.
        set
        {
            Vector2 p = ParentSize();
            _offset[2] = _position.X + value.X - _anchor[2] * p.X;
            _offset[3] = _position.Y + value.Y - _anchor[3] * p.Y;
            _size = value;
        }
    }

    /// <summary>
    /// Only the positions of Control ancestors, up to the first parent that is not a Control, are
    /// added; scale, rotation and the other parent transforms that Godot applies are ignored.
    /// </summary>
    internal Rect2 GetGlobalRect()
    {
        Vector2 p = _position;
        for (Node n = GetParent(); n is Control c; n = n.GetParent()) p += c._position;
        return new Rect2(p, _size);
    }

    public virtual void _GuiInput(InputEvent @event)
    {
    }

    internal virtual Vector2 _GetMinimumSize() => Vector2.Zero;

    /// <summary>Marks the event being handled as used, so no other node gets it.</summary>
    public void AcceptEvent() => GetViewport()?.SetInputAsHandled();

    public void GrabFocus() => GetViewport()?.SetFocus(this);

    internal void OnFocusChanged(bool entered)
    {
        if (entered) FocusEntered?.Invoke();
        QueueRedraw();
    }

    internal void OnMouseEntered() => MouseEntered?.Invoke();

    internal virtual void DeliverGuiInput(InputEvent ev) => _GuiInput(ev);

    public void SetAnchorsPreset(LayoutPreset preset, bool keepOffsets = false)
    {
        Vector2 p = ParentSize();
        float[] a = PresetAnchors(preset);
        for (int side = 0; side < 4; side++)
        {
            _anchor[side] = a[side];
            if (!keepOffsets)
                _offset[side] = (side switch { 0 => _position.X, 1 => _position.Y, 2 => _position.X + _size.X, _ => _position.Y + _size.Y })
                    - a[side] * (side % 2 == 0 ? p.X : p.Y);
        }
    }

    public void SetAnchorsAndOffsetsPreset(LayoutPreset preset, LayoutPresetMode resizeMode = LayoutPresetMode.Minsize, int margin = 0)
    {
        float[] a = PresetAnchors(preset);
        Vector2 s = GetCombinedMinimumSize();
        for (int axis = 0; axis < 2; axis++)
        {
            float a0 = a[axis], a1 = a[axis + 2], len = axis == 0 ? s.X : s.Y;
            _anchor[axis] = a0;
            _anchor[axis + 2] = a1;
            (float o0, float o1) = (a0, a1) switch
            {
                (0f, 0f) => (margin, margin + len),
                (1f, 1f) => (-margin - len, -margin),
                (0.5f, 0.5f) => (-len / 2, len / 2),
                _ => ((float)margin, (float)-margin),
            };
            _offset[axis] = o0;
            _offset[axis + 2] = o1;
        }
    }

    public void AddThemeColorOverride(StringName name, Color color) => _theme[name] = color;

    public void AddThemeConstantOverride(StringName name, int constant) => _theme[name] = constant;

    public void AddThemeFontSizeOverride(StringName name, int fontSize) => _theme[name] = fontSize;

    public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) => _theme[name] = stylebox;

    /// <summary>
    /// The theme type is ignored and ancestors' themes are not searched as they are in Godot;
    /// without an override, "separation" gives 4 on any control and every other name gives 0.
    /// </summary>
    internal int GetThemeConstant(StringName name, StringName themeType = null) =>
        _theme.TryGetValue(name, out object v) && v is int i ? i : name == "separation" ? 4 : 0;

    internal int GetThemeFontSize(StringName name, StringName themeType = null) =>
        _theme.TryGetValue(name, out object v) && v is int i ? i : ThemeDB.FallbackFontSize;

    internal Vector2 GetCombinedMinimumSize()
    {
        Vector2 own = _GetMinimumSize();
        return new Vector2(Math.Max(own.X, CustomMinimumSize.X), Math.Max(own.Y, CustomMinimumSize.Y));
    }

    private Vector2 ParentSize() =>
        GetParent() is Control c ? c._size : GetViewport()?.GetVisibleRect().Size ?? Vector2.Zero;

    /// <summary>Places the control from its anchors and offsets, unless a container places it.</summary>
    internal void Layout()
    {
        if (GetParent() is not Container) Place();
        if (this is Container box) box.Sort();
    }

    private void Place()
    {
        Vector2 p = ParentSize();
        Vector2 min = GetCombinedMinimumSize();
        float x0 = _anchor[0] * p.X + _offset[0], x1 = _anchor[2] * p.X + _offset[2];
        float y0 = _anchor[1] * p.Y + _offset[1], y1 = _anchor[3] * p.Y + _offset[3];
        (x0, x1) = Grow(x0, x1, min.X, GrowHorizontal);
        (y0, y1) = Grow(y0, y1, min.Y, GrowVertical);
        SetRect(new Vector2(x0, y0), new Vector2(x1 - x0, y1 - y0));
    }

    private static (float, float) Grow(float a, float b, float min, GrowDirection dir)
    {
        if (b - a >= min) return (a, b);
        return dir switch
        {
            GrowDirection.Begin => (b - min, b),
            GrowDirection.Both => ((a + b - min) / 2, (a + b + min) / 2),
            _ => (a, a + min),
        };
    }

    /// <summary>Sets the laid-out rectangle without touching anchors or offsets.</summary>
    internal void SetRect(Vector2 position, Vector2 size)
    {
        _position = position;
        if (size != _size) QueueRedraw();
        _size = size;
    }
}

public partial class Container : Control
{
    protected Container() => MouseFilter = MouseFilterEnum.Pass;

    internal IEnumerable<Control> Arranged() =>
        Children.OfType<Control>().Where(c => c.Visible);

    /// <summary>Places the children; containers sort before their children lay out.</summary>
    internal virtual void Sort()
    {
    }
}

public partial class CenterContainer : Container
{
    internal override Vector2 _GetMinimumSize()
    {
        Vector2 m = Vector2.Zero;
        foreach (Control c in Arranged())
        {
            Vector2 s = c.GetCombinedMinimumSize();
            m = new Vector2(Math.Max(m.X, s.X), Math.Max(m.Y, s.Y));
        }
        return m;
    }

    internal override void Sort()
    {
        foreach (Control c in Arranged())
        {
            Vector2 s = c.GetCombinedMinimumSize();
            c.SetRect(((Size - s) / 2).Floor(), s);
        }
    }
}

public partial class BoxContainer : Container
{
    public enum AlignmentMode
    {
        Begin = 0,
        Center = 1,
    }

    private readonly bool _vertical;

    protected BoxContainer(bool vertical) => _vertical = vertical;

    public AlignmentMode Alignment { get; set; } = AlignmentMode.Begin;

    internal override Vector2 _GetMinimumSize()
    {
        float along = 0, across = 0;
        int n = 0;
        foreach (Control c in Arranged())
        {
            Vector2 s = c.GetCombinedMinimumSize();
            along += _vertical ? s.Y : s.X;
            across = Math.Max(across, _vertical ? s.X : s.Y);
            n++;
        }
        along += Math.Max(0, n - 1) * GetThemeConstant("separation");
        return _vertical ? new Vector2(across, along) : new Vector2(along, across);
    }

    /// <summary>
    /// Each child keeps its minimum length along the box; Godot also gives leftover space to
    /// children whose size flags ask to expand, which never happens here.
    /// </summary>
    internal override void Sort()
    {
        var children = Arranged().ToList();
        float sep = GetThemeConstant("separation");
        Vector2 min = _GetMinimumSize();
        float extra = Math.Max(0, _vertical ? Size.Y - min.Y : Size.X - min.X);
        float at = Alignment == AlignmentMode.Center ? extra / 2 : 0;
        foreach (Control c in children)
        {
            Vector2 s = c.GetCombinedMinimumSize();
            if (_vertical) c.SetRect(new Vector2(0, at), new Vector2(Size.X, s.Y));
            else c.SetRect(new Vector2(at, 0), new Vector2(s.X, Size.Y));
            at += (_vertical ? s.Y : s.X) + sep;
        }
    }
}

public partial class VBoxContainer : BoxContainer
{
    public VBoxContainer()
        : base(true)
    {
    }
}

public partial class HBoxContainer : BoxContainer
{
    public HBoxContainer()
        : base(false)
    {
    }
}

public partial class BaseButton : Control
{
    protected BaseButton() => FocusMode = FocusModeEnum.All;

    public event Action Pressed;

    /// <summary>A click (press and release on the button) or ui_accept on the focused button presses it.</summary>
    internal override void DeliverGuiInput(InputEvent ev)
    {
        base.DeliverGuiInput(ev);
        if (ev is InputEventMouseButton { ButtonIndex: MouseButton.Left } mb)
        {
            if (!mb.Pressed && new Rect2(Vector2.Zero, Size).HasPoint(mb.Position)) Pressed?.Invoke();
            AcceptEvent();
        }
        else if (ev.IsActionPressed("ui_accept"))
        {
            Pressed?.Invoke();
            AcceptEvent();
        }
    }
}

public partial class Button : BaseButton
{
    public string Text { get; set; } = "";

    public HorizontalAlignment Alignment { get; set; } = HorizontalAlignment.Center;

    /// <summary>
    /// The padding is fixed; Godot takes it from the button's style box, so a style box override
    /// changes the minimum size there but not here.
    /// </summary>
    internal override Vector2 _GetMinimumSize()
    {
        Vector2 t = ThemeDB.FallbackFont.GetMultilineStringSize(Text, GetThemeFontSize("font_size"));
        return new Vector2(t.X + 16, t.Y + 8);
    }

    internal override IEnumerable<string> ShownTexts() =>
        string.IsNullOrEmpty(Text) ? base.ShownTexts() : base.ShownTexts().Prepend(Text);
}

public partial class Label : Control
{
    public Label() => MouseFilter = MouseFilterEnum.Ignore;

    public string Text { get; set; } = "";

    public HorizontalAlignment HorizontalAlignment { get; set; }

    public TextServer.AutowrapMode AutowrapMode { get; set; }

    internal override Vector2 _GetMinimumSize()
    {
        Vector2 t = ThemeDB.FallbackFont.GetMultilineStringSize(Text, GetThemeFontSize("font_size"));
        return AutowrapMode == TextServer.AutowrapMode.Off ? t : new Vector2(1, t.Y);
    }

    internal override IEnumerable<string> ShownTexts() =>
        string.IsNullOrEmpty(Text) ? base.ShownTexts() : base.ShownTexts().Prepend(Text);
}

public partial class ColorRect : Control
{
    public Color Color { get; set; } = Colors.White;
}

public partial class TextureRect : Control
{
    public enum ExpandModeEnum
    {
        IgnoreSize = 1,
    }

    public enum StretchModeEnum
    {
        KeepAspectCentered = 5,
    }

    public TextureRect() => MouseFilter = MouseFilterEnum.Pass;

    public Texture2D Texture { get; set; }

    public ExpandModeEnum ExpandMode { get; set; }

    public StretchModeEnum StretchMode { get; set; }
}

public partial class TextServer : RefCounted
{
    public enum AutowrapMode
    {
        Off = 0,
        WordSmart = 3,
    }
}

/// <summary>A font: metrics only, from a fixed average glyph size.</summary>
public partial class Font : Resource
{
    public float GetHeight(int fontSize = 16) => MathF.Round(fontSize * 1.36f);

    public float GetAscent(int fontSize = 16) => MathF.Round(fontSize * 1.07f);

    public Vector2 GetStringSize(string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1f, int fontSize = 16) =>
        new(MathF.Round((text ?? "").Length * fontSize * 0.58f), GetHeight(fontSize));

    internal Vector2 GetMultilineStringSize(string text, int fontSize = 16)
    {
        string[] lines = (text ?? "").Split('\n');
        return new Vector2(lines.Max(l => GetStringSize(l, fontSize: fontSize).X), lines.Length * GetHeight(fontSize));
    }
}

public static partial class ThemeDB
{
    public static Font FallbackFont { get; set; } = new Font();

    internal static int FallbackFontSize { get; } = 16;
}

public partial class StyleBox : Resource
{
    public float ContentMarginLeft { get; set; } = -1;
    public float ContentMarginTop { get; set; } = -1;
    public float ContentMarginRight { get; set; } = -1;
    public float ContentMarginBottom { get; set; } = -1;
}

public partial class StyleBoxFlat : StyleBox
{
    public Color BgColor { get; set; } = new(0.6f, 0.6f, 0.6f);
    public int CornerRadiusTopLeft { get; set; }
    public int CornerRadiusTopRight { get; set; }
    public int CornerRadiusBottomLeft { get; set; }
    public int CornerRadiusBottomRight { get; set; }
}
