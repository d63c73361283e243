using System.Globalization;

namespace LunarLander.Core;

/// <summary>Number/time/distance formatting helpers for the readouts (invariant culture).</summary>
public static class Fmt
{
    /// <summary>
    /// Non-finite values return fixed tokens, so the numeric formats never see NaN or infinity.
    /// </summary>
    private static string? Special(double v) =>
        double.IsNaN(v) ? "nan" : double.IsPositiveInfinity(v) ? "inf" : double.IsNegativeInfinity(v) ? "-inf" : null;

    /// <summary>Fixed-notation number with <paramref name="d"/> decimals, non-finite values rendered as <c>inf</c>/<c>-inf</c>/<c>nan</c>.</summary>
    public static string F(double v, int d) => Special(v) ?? v.ToString("F" + d, Inv);

    /// <summary>F with digit grouping.</summary>
    public static string N(double v, int d) => Special(v) ?? v.ToString("N" + d, Inv);

    /// <summary>Signed variants: non-negative values get a leading "+".</summary>
    public static string SF(double v, int d) => (v >= 0 || double.IsNaN(v) ? "+" : "") + F(v, d);

    public static string SN(double v, int d) => (v >= 0 || double.IsNaN(v) ? "+" : "") + N(v, d);

    /// <summary>General number formatting with up to five decimals.</summary>
    public static string G(double v) => Special(v) ?? v.ToString("0.#####", Inv);

    /// <summary>Distance in m or km, with fewer decimals as the magnitude grows.</summary>
    public static string Dist(double m)
    {
        double a = Math.Abs(m);
        if (double.IsInfinity(a)) return "inf";
        // Decimals drop as the magnitude grows: 150000 gives "150 km", 12345 gives "12.3 km", 1234
        // gives "1.23 km" and 999 gives "999.0 m".
        if (a >= 100000) return N(m / 1000, 0) + " km";
        if (a >= 10000) return N(m / 1000, 1) + " km";
        if (a >= 1000) return N(m / 1000, 2) + " km";
        return N(m, 1) + " m";
    }

    /// <summary>
    /// Elapsed time as "HH:MM:SS", in full hours (not folded into days), clamped at zero;
    /// non-finite values give "--".
    /// </summary>
    public static string Time(double t)
    {
        if (double.IsInfinity(t) || double.IsNaN(t)) return "--";
        t = Math.Max(t, 0);
        // The cast truncates fractional seconds. For example 3725.9 s gives "01:02:05".
        long s = (long)t;
        long h = s / 3600, m = s % 3600 / 60, sec = s % 60;
        return $"{h:00}:{m:00}:{sec:00}";
    }

    /// <summary>Velocity: km/s unless |v| is below 1 km/s, then m/s.</summary>
    public static string Speed(double v) =>
        !(Math.Abs(v) < 1000) ? N(v / 1000, 3) + " km/s" : N(v, 1) + " m/s";

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
}
