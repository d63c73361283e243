using System.Globalization;

namespace LunarLander.Core3D;

/// <summary>One landing on the high-score board, stored as JSON by <see cref="HighScores"/>.</summary>
public sealed class ScoreEntry
{
    public double Score { get; set; }
    public double Distance { get; set; }
    public double VerticalSpeed { get; set; }
    public double FuelLeft { get; set; }
    /// <summary>How the landing was helped: autopilot, assisted, extra fuel, refuelled; empty when not at all.</summary>
    public string Tags { get; set; } = "";
    /// <summary>Local date and time of the landing, "yyyy-MM-dd HH:mm".</summary>
    public string When { get; set; } = "";

    public static ScoreEntry From(Outcome3D o, DateTime when)
    {
        var tags = new List<string>();
        if (o.AutopilotUsed) tags.Add("autopilot");
        if (o.Assisted) tags.Add("assisted");
        if (o.ExtraFuel > 0) tags.Add("extra fuel");
        if (o.FuelTransferred > 0) tags.Add("refuelled");
        return new ScoreEntry
        {
            Score = o.Score.Total,
            Distance = o.Distance,
            VerticalSpeed = o.Touchdown.VerticalSpeed,
            FuelLeft = o.FuelLeft,
            Tags = string.Join(", ", tags),
            When = when.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
        };
    }
}
