using System.Text.Json;

namespace IxnoRa;

/// <summary>Game discovery in the beta folder, and the launch the hosted build is fixed to.</summary>
public static class GameUpdater
{
    public static string BetaDir => CwoPaths.BetaDir;

    /// <summary>
    /// The exe of the active release (installed.json "active" names the folder under releases),
    /// else the one in the beta folder; null when there is none.
    /// </summary>
    public static string? ResolveGameExe(string name, Action<string>? log = null)
    {
        try
        {
            var installed = Path.Combine(BetaDir, "installed.json");
            if (File.Exists(installed))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(installed));
                if (doc.RootElement.TryGetProperty("active", out var a) && a.GetString() is { Length: > 0 } active)
                {
                    var exe = Path.Combine(BetaDir, "releases", active, name);
                    if (File.Exists(exe)) return exe;
                }
            }
            // Without an active release the exe may sit in the beta folder itself.
            var loose = Path.Combine(BetaDir, name);
            if (File.Exists(loose)) return loose;
            log?.Invoke($"game: no {name} under {BetaDir}");
        }
        catch (Exception ex) { log?.Invoke($"game: {name} not resolved: {ex.Message}"); }
        return null;
    }

    /// <summary>The mode the hosted build is locked to, else empty.</summary>
    public static string ProtectedPlatformMode() => Protocol.HostedBuild ? "emuHosted" : "";

    /// <summary>The hosted build's launch (mode, realm, server) for an installed game, else empty.</summary>
    public static (string Mode, string Realm, string Server) ProtectedLaunchContract(string? gameExe)
        => Protocol.HostedBuild && File.Exists(gameExe)
            ? ("emuHosted", "omega-remote-custom", "demo-host.example:1235")
            : ("", "", "");
}
