using System.Diagnostics;

namespace MELNOZO.Services;

/// <summary>Starts the game through the official launcher and reports whether it runs.</summary>
public class GameLaunchService
{
    private static string LauncherExe => Path.Combine(LauncherSettingsService.LauncherDir, "launcher.exe");

    public bool AnyRunning()
    {
        return Process.GetProcessesByName("cubeworld").Any(p => { try { return !p.HasExited; } catch { return false; } });
    }

    private static bool LauncherRunning()
    {
        return Process.GetProcessesByName(Path.GetFileNameWithoutExtension(LauncherExe))
            .Any(p => { try { return !p.HasExited; } catch { return false; } });
    }

    /// <summary>Starts the official launcher when it is not running.</summary>
    public void EnsureLauncher()
    {
        if (LauncherRunning()) return;
        Process.Start(new ProcessStartInfo(LauncherExe)
        {
            UseShellExecute = false,
            WorkingDirectory = LauncherSettingsService.LauncherDir
        });
    }

    /// <summary>Asks the official launcher to play the game and waits up to waitSeconds for it.</summary>
    public string PlayViaOfficial(int waitSeconds)
    {
        if (AnyRunning()) return "Game is running";
        if (!File.Exists(LauncherExe)) return "official launcher not found: " + LauncherExe;
        EnsureLauncher();
        var psi = new ProcessStartInfo(LauncherExe)
        {
            UseShellExecute = false,
            WorkingDirectory = LauncherSettingsService.LauncherDir
        };
        psi.ArgumentList.Add("--play");
        psi.ArgumentList.Add("cube-world-omega");
        Process.Start(psi);
        var until = DateTime.UtcNow.AddSeconds(Math.Max(0, waitSeconds));
        while (true)
        {
            if (AnyRunning()) return "Game is running";
            if (DateTime.UtcNow >= until) return "launcher asked to play; game not running after " + waitSeconds + " s";
            Thread.Sleep(500);
        }
    }
}
