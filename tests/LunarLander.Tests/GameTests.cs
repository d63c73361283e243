using System.Diagnostics;
using System.IO;

namespace LunarLander.Tests;

/// <summary>
/// The 2D game and the launcher as a user starts them: the host program with its options and
/// key lines on standard input. Each run is a process of its own with its own user:// folder;
/// the screenshot option makes it print the texts on screen.
/// </summary>
public class GameTests
{
    internal static string NewFolder()
    {
        string dir = Path.Combine(Path.GetTempPath(), "lunarlander-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Runs the game to its end with a screenshot at the end (unless <paramref name="shot"/> is false); returns its exit code and output.</summary>
    internal static (int Code, string Out) Run(string args, string input = "", string userDir = null, bool shot = true)
    {
        userDir ??= NewFolder();
        var psi = new ProcessStartInfo(System.Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
        foreach (string a in args.Split(' ', StringSplitOptions.RemoveEmptyEntries)) psi.ArgumentList.Add(a);
        if (shot)
        {
            psi.ArgumentList.Add("--screenshot");
            psi.ArgumentList.Add(Path.Combine(userDir, "shot.png"));
        }
        psi.Environment["GODOT_USER_DATA_DIR"] = userDir;
        using var game = Process.Start(psi)!;
        Task<string> output = game.StandardOutput.ReadToEndAsync();
        Task<string> errors = game.StandardError.ReadToEndAsync();
        game.StandardInput.Write(input);
        game.StandardInput.Close();
        if (!game.WaitForExit(600_000))
        {
            game.Kill(true);
            Assert.Fail("the game did not quit");
        }
        return (game.ExitCode, output.Result + errors.Result);
    }

    [Fact]
    public void SpaceOnTheTitleCardStartsTheFlight()
    {
        var (code, shown) = Run("--mode 2d --frames 20", "wait 10\nkey Space\n");
        Assert.Equal(0, code);
        Assert.DoesNotContain("Press SPACE or ENTER", shown);
        Assert.Contains("PROPULSION", shown);
    }

    [Fact]
    public void TouchdownFromFinalApproachReachesTheLandedCard()
    {
        var (code, shown) = Run("--mode 2d --skip-start --scenario final --autopilot 2 --frames 15600");
        Assert.Equal(0, code);
        Assert.Contains("LANDED", shown);
        Assert.Contains("Press R to restart, Esc to quit", shown);
    }

    [Fact]
    public void PauseKeyShowsPausedOnTheHud()
    {
        var (code, shown) = Run("--mode 2d --skip-start --frames 10", "wait 2\nkey P\n");
        Assert.Equal(0, code);
        Assert.Contains("PAUSED", shown);
    }

    [Fact]
    public void StartChosenInTheZoneMenuIsReadByTheNextLauncherStart()
    {
        string user = NewFolder();
        // Up to the start row, Enter moves it on to "in orbit", back down to the random site and fly.
        Run("--mode sites --frames 1", "wait 2\nkey Up\nkey Up\nkey Up\nkey Enter\nkey Down\nkey Down\nkey Down\nkey Enter\nwait 5\n", user);
        var (code, shown) = Run("--mode sites", "", user);
        Assert.Equal(0, code);
        Assert.Contains("Start:  in orbit", shown);
    }
}
