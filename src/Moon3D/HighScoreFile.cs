/*
 * Reads and writes the high-score table as JSON at a fixed user-data path; when no file exists,
 * Load returns an empty table.
 */
using Godot;
using LunarLander.Core3D;

namespace LunarLander.Moon3D;

/// <summary>High score persistence in the user data folder.</summary>
public static class HighScoreFile
{
    public const string Path = "user://highscores.json";

    public static HighScores Load()
    {
        if (!FileAccess.FileExists(Path)) return new HighScores();
        using var f = FileAccess.Open(Path, FileAccess.ModeFlags.Read);
        return HighScores.FromJson(f?.GetAsText());
    }

    public static void Save(HighScores scores)
    {
        using var f = FileAccess.Open(Path, FileAccess.ModeFlags.Write);
        // If the file can't be opened for writing, the save is dropped without any error.
        if (f == null) return;
        f.StoreString(scores.ToJson());
    }
}
