using System;
using Godot;
using LunarLander.Core;

namespace LunarLander.Game;

/// <summary>Font sizes and GDScript-style drawing helpers. All screen positions are exact logical coordinates.</summary>
public static class Gfx
{
    public const int FontTiny = 11, FontSmall = 12, FontNormal = 14, FontMid = 20, FontBig = 36;

    public static Font Font => ThemeDB.FallbackFont;

    public static Color Rgb(int r, int g, int b, int a = 255) => Color.Color8((byte)r, (byte)g, (byte)b, (byte)a);

    public static Vector2 V(double x, double y) => new((float)x, (float)y);

    public static float TextWidth(string s, int size) => Font.GetStringSize(s, fontSize: size).X;
    public static float TextHeight(int size) => Font.GetHeight(size);

    /// <summary>Draw text with its top-left corner at (x, y).</summary>
    public static void Text(CanvasItem ci, string s, double x, double y, int size, Color color)
    {
        if (string.IsNullOrEmpty(s)) return;
        // DrawString places text by its baseline, so the ascent is added to make y the top edge.
        ci.DrawString(Font, V(x, y + Font.GetAscent(size)), s, fontSize: size, modulate: color);
    }

    public static void TextCentered(CanvasItem ci, string s, double cx, double y, int size, Color color)
        => Text(ci, s, cx - TextWidth(s, size) * 0.5, y, size, color);

    public static void Panel(CanvasItem ci, Rect2 rect, Color fill, Color border)
    {
        ci.DrawRect(rect, fill);
        ci.DrawRect(rect, border, filled: false, width: 1.0f);
    }

    /// <summary>Line width for drawing: widths up to 1 become a thin (-1) line.</summary>
    public static float Width(double w) => w <= 1 ? -1f : (float)w;

    /// <summary>Liang-Barsky segment clip to [xmin,xmax] x [ymin,ymax]. Returns the clipped endpoints.</summary>
    private static bool ClipSegment(double x0, double y0, double x1, double y1,
        double xmin, double ymin, double xmax, double ymax, out Vector2 a, out Vector2 b)
    {
        a = b = default;
        double dx = x1 - x0, dy = y1 - y0, t0 = 0, t1 = 1;
        // Each pair is one clip edge: left, right, top, bottom. p is the change along the segment
        // toward leaving the box, and q is the margin inside that edge.
        ReadOnlySpan<(double p, double q)> ps =
        [
            (-dx, x0 - xmin), (dx, xmax - x0),
            (-dy, y0 - ymin), (dy, ymax - y0),
        ];
        foreach (var (p, q) in ps)
        {
            // A segment parallel to an edge is rejected outright if it starts outside that edge.
            if (p == 0)
            {
                if (q < 0) return false;
            }
            else
            {
                double r = q / p;
                // A negative p means the segment enters across this edge, which raises t0; a
                // positive p means it leaves, which lowers t1. If t0 passes t1 nothing is visible.
                if (p < 0) { if (r > t1) return false; t0 = Math.Max(t0, r); }
                else       { if (r < t0) return false; t1 = Math.Min(t1, r); }
            }
        }
        a = V(x0 + t0 * dx, y0 + t0 * dy);
        b = V(x0 + t1 * dx, y0 + t1 * dy);
        return true;
    }

    /// <summary>
    /// Draw a polyline clipped to the viewport plus a pixel margin: a segment that barely reaches
    /// the screen is clipped at the screen edge, so a curve never starts or ends mid-screen because
    /// a vertex happened to be culled.
    /// </summary>
    public static void PolylineClipped(CanvasItem ci, Vector2 size, Color color,
        double[] sx, double[] sy, int count, double width = 1, double margin = 50)
    {
        // The margin keeps clip cuts off screen, so thick lines don't show flat ends at the screen
        // border.
        double xmin = -margin, ymin = -margin, xmax = size.X + margin, ymax = size.Y + margin;
        var run = new System.Collections.Generic.List<Vector2>();
        void Flush()
        {
            if (run.Count > 1) ci.DrawPolyline(run.ToArray(), color, Width(width), false);
            run.Clear();
        }
        // Fewer than two points draws nothing.
        for (var i = 0; i < count - 1; i++)
        {
            if (!ClipSegment(sx[i], sy[i], sx[i + 1], sy[i + 1], xmin, ymin, xmax, ymax,
                    out var a, out var b))
            {
                Flush();
                continue;
            }
            if (run.Count > 0)
            {
                var last = run[^1];
                // A clipped start more than half a pixel from the previous end means the curve
                // left the box and came back, so a new polyline begins rather than a line across
                // the gap.
                if (Math.Abs(last.X - a.X) > 0.5 || Math.Abs(last.Y - a.Y) > 0.5) Flush();
            }
            if (run.Count == 0) run.Add(a);
            run.Add(b);
        }
        Flush();
    }

    /// <summary>
    /// Filled polygon between a top ribbon and a bottom ribbon (equal point counts), drawn as a
    /// strip of triangles, two per pair of neighbouring points.
    /// </summary>
    public static void FillStrip(CanvasItem ci, Vector2[] top, Vector2[] bottom, Color color)
    {
        int n = Math.Min(top.Length, bottom.Length);
        if (n < 2) return;
        // Top and bottom points alternate, so the top index is even and the bottom index is odd;
        // extra points on the longer ribbon are ignored.
        var pts = new Vector2[2 * n];
        var cols = new Color[2 * n];
        var tris = new int[6 * (n - 1)];
        for (var i = 0; i < n; i++)
        {
            pts[2 * i] = top[i];
            pts[2 * i + 1] = bottom[i];
            cols[2 * i] = cols[2 * i + 1] = color;
        }
        for (var i = 0; i < n - 1; i++)
        {
            int t = 6 * i, a = 2 * i;
            // Each quad between i and i+1 is split into the triangles (top i, bottom i, top i+1)
            // and (bottom i, bottom i+1, top i+1).
            tris[t] = a; tris[t + 1] = a + 1; tris[t + 2] = a + 2;
            tris[t + 3] = a + 1; tris[t + 4] = a + 3; tris[t + 5] = a + 2;
        }
        RenderingServer.CanvasItemAddTriangleArray(ci.GetCanvasItem(), tris, pts, cols);
    }

    /// <summary>Filled disc/cone from a centre to a rim, drawn as a fan of triangles.</summary>
    public static void FillFan(CanvasItem ci, Vector2 centre, Vector2[] rim, Color color, bool closed)
    {
        int n = rim.Length;
        if (n < 2) return;
        var pts = new Vector2[n + 1];
        var cols = new Color[n + 1];
        pts[0] = centre; cols[0] = color;
        for (var i = 0; i < n; i++) { pts[i + 1] = rim[i]; cols[i + 1] = color; }
        // When closed, a final triangle joins the last rim point back to the first via the modulo.
        int segs = closed ? n : n - 1;
        var tris = new int[3 * segs];
        for (var i = 0; i < segs; i++)
        {
            tris[3 * i] = 0;
            tris[3 * i + 1] = 1 + i;
            tris[3 * i + 2] = 1 + (i + 1) % n;
        }
        RenderingServer.CanvasItemAddTriangleArray(ci.GetCanvasItem(), tris, pts, cols);
    }
}
