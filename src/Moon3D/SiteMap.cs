using Godot;
using LunarLander.Core3D;
using LunarLander.Game;

namespace LunarLander.Moon3D;

/// <summary>Lunar map of the lander's region, drawn in Godot. The terrain is shaded in advance and blitted;
/// the landing sites are marks on the map with their short names.</summary>
public partial class SiteMap : Control
{
    /// <summary>
    /// 480 px / 4 = 120 degrees of longitude and 320 px / 4 = 80 degrees of latitude, from LonMin
    /// and LatMax.
    /// </summary>
    private const double PxPerDeg = 4; // map covering 120 by 80 degrees
    private const double LonMin = -60, LatMax = 40;
    public const int W = 480, H = 320;

    /// <summary>Null until the shaded map is ready.</summary>
    public Texture2D Texture;

    /// <summary>-1 = cycle through the sites; -2 = all sites bright; 0 and up = that site pinned.</summary>
    public int Focus = -1;

    /// <summary>Render the map (<paramref name="heights"/> is the full-moon equirectangular source) to RGB
    /// bytes for the scene cache.</summary>
    public static RgbPixels Render(IHeightSource heights)
    {
        var pixels = MoonScene.ShadedRelief(heights, 1440);
        // The 1440-wide relief is 4 px per degree, matching PxPerDeg; cropping from row 200 puts
        // the top at latitude 40 and column 480 at longitude -60, so the crop lines up with At().
        return pixels.Region(W, 200, W, H);
    }

    /// <summary>Equirectangular projection in degrees -> map pixels.</summary>
    private static Vector2 At(double lat, double lon)
        => new(
            (float)((lon - LonMin) * PxPerDeg),
            (float)((LatMax - lat) * PxPerDeg));

    private static readonly Color SiteCol = Gfx.Rgb(80, 255, 130), SiteDim = Gfx.Rgb(40, 190, 90);
    private static readonly Color Shadow = new(0, 0, 0, 0.8f), Edge = Gfx.Rgb(60, 72, 96);

    private void Label(string s, Vector2 p, int size, Color col)
    {
        var font = Gfx.Font;
        // Text is placed by its top edge: the ascent shifts the baseline down so p is the top-left
        // corner.
        var o = p + new Vector2(0, font.GetAscent(size));
        // The outline is drawn first so the coloured text sits on top of it.
        DrawStringOutline(font, o, s, HorizontalAlignment.Left, -1, size, 4, Shadow);
        DrawString(font, o, s, HorizontalAlignment.Left, -1, size, col);
    }

    public override void _Draw()
    {
        var rect = new Rect2(0, 0, W, H);
        if (Texture != null) DrawTextureRect(Texture, rect, false);
        else { DrawRect(rect, Gfx.Rgb(16, 18, 26)); Gfx.TextCentered(this, "drawing the map...", 240, 152, 12, Gfx.Rgb(110, 120, 135)); }
        DrawRect(rect, Edge, false, 2);

        double t = Time.GetTicksMsec() / 1000.0;
        for (int i = 0; i < LandingSites.Apollo.Length; i++)
        {
            var (name, lat, lon) = LandingSites.Apollo[i];
            var p = At(lat, lon);
            // In cycle mode the hot site advances 2.5 times a second, wrapping over the site
            // count; a pinned index matches only itself, and -2 matches none.
            bool hot = Focus == i || (Focus == -1 && (int)(t * 2.5) % LandingSites.Apollo.Length == i);
            // Takes characters 7 and 8 of the site name as its short label, so every name must be
            // at least nine characters long.
            string code = name[7..9];
            if (hot)
            {
                DrawArc(p, 12, 0, Mathf.Tau, 24, Shadow, 5);
                DrawArc(p, 12, 0, Mathf.Tau, 24, SiteCol, 2.5f);
                DrawCircle(p, 5.5f, Shadow); DrawCircle(p, 4.5f, SiteCol);
                Label(code, p + new Vector2(15, -22), 20, SiteCol);
            }
            else
            {
                var col = Focus == -2 ? SiteCol : SiteDim;
                DrawCircle(p, 4.5f, Shadow); DrawCircle(p, 3.5f, col);
                Label(code, p + new Vector2(7, -18), 14, col);
            }
        }
    }
}
