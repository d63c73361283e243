/*
 * Keeps a short ranked board of landing scores for each site and start, stored as nested
 * dictionaries and saved as indented JSON. Add places a new entry ahead of the first one it beats,
 * then trims the list to Keep. Top and Best read the same lists. FromJson gives an empty board
 * when the text is blank or is not valid JSON.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LunarLander.Core3D;

using LunarLander.Core;

/// <summary>best landings per site and starting position</summary>
public sealed class HighScores
{
    /// <summary>
    /// Parallel to StartNames: index i of that array names Starts[i].
    /// </summary>
    public static readonly string[] Starts = { "pdi", "orbit", "final", "custom" };
    public static readonly string[] StartNames = { "powered descent", "in orbit", "final approach", "custom orbit" };
    public const int Keep = 5;

    static readonly JsonSerializerOptions Json = new JsonSerializerOptions { WriteIndented = true };

    public Dictionary<string, Dictionary<string, List<ScoreEntry>>> Sites { get; set; } = new();

    public static string StartName(string start)
    {
        int i = Array.IndexOf(Starts, start);
        return i < 0 ? start : StartNames[i];
    }

    public IReadOnlyList<ScoreEntry> Top(string site, string start) =>
        Sites.TryGetValue(site, out var s) && s.TryGetValue(start, out var l) ? l : Array.Empty<ScoreEntry>();

    public ScoreEntry? Best(string site, string start) => Top(site, start).FirstOrDefault();

    /// <summary>a landing counts on the board when the craft landed on a real site with a finite distance and a positive score</summary>
    public static bool Counts(Outcome3D o, bool hasSite) =>
        o is not null && o.Status == FlightStatus.Landed && hasSite && double.IsFinite(o.Distance) && o.Score.Total > 0;

    /// <summary>whether the site is one of the catalogue's landing sites</summary>
    public static bool Listed(string site) =>
        Array.Exists(LandingSites.Apollo, a => a.Name == site);

    /// <summary>the 1-based place the new entry holds, 0 when it does not make the board</summary>
    public int Add(string site, string start, ScoreEntry e)
    {
        if (!Sites.TryGetValue(site, out var starts)) Sites[site] = starts = new();
        if (!starts.TryGetValue(start, out var list)) starts[start] = list = new();
        // Ties on both score and fuel go after existing entries, so a new entry equal to all five
        // on a full board gets -1, then place 5, and is not added.
        int place = list.FindIndex(x => Better(e, x));
        if (place < 0) place = list.Count;
        if (place >= Keep) return 0;
        list.Insert(place, e);
        // Drops the entry pushed past fifth place by the insert.
        if (list.Count > Keep) list.RemoveRange(Keep, list.Count - Keep);
        return place + 1;
    }

    /// <summary>
    /// The higher score wins, and more fuel left breaks a tie.
    /// </summary>
    static bool Better(ScoreEntry a, ScoreEntry b) =>
        a.Score > b.Score || (a.Score == b.Score && a.FuelLeft > b.FuelLeft);

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    public static HighScores FromJson(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return new HighScores();
        try
        {
            var h = JsonSerializer.Deserialize<HighScores>(text) ?? new HighScores();
            // A JSON null for Sites would leave the dictionary null, so it is replaced with an
            // empty one.
            h.Sites ??= new();
            return h;
        }
        catch (JsonException) { return new HighScores(); }
    }

    /// <summary>
    /// For example, 1 gives "1st", 12 gives "12th", 22 gives "22nd" and 113 gives "113th".
    /// </summary>
    public static string Ordinal(int n) => n + (n % 100 is 11 or 12 or 13 ? "th" : (n % 10) switch
    {
        1 => "st",
        2 => "nd",
        3 => "rd",
        _ => "th",
    });
}
