using System.Text.Json;

namespace IxnoRa;

/// <summary>Checks the player's own stock 0.2.5 game library (installed.json → its active
/// release); it reads only and never installs or repairs files.</summary>
public static class HostedStockInstall025
{
    public sealed record Result(bool Ok, string Message);

    public static Result Verify(string betaDir)
    {
        try
        {
            string installed = Path.Combine(betaDir, "installed.json");
            if (!File.Exists(installed)) return new(false, $"No installed.json in {betaDir}.");
            using var doc = JsonDocument.Parse(File.ReadAllText(installed));
            string active = doc.RootElement.TryGetProperty("active", out var a) && a.ValueKind == JsonValueKind.String ? a.GetString()! : "";
            if (active.Length == 0) return new(false, "installed.json names no active release.");
            string game = Path.Combine(betaDir, "releases", active);
            if (!File.Exists(Path.Combine(game, "cubeworld.exe"))) return new(false, $"The active release {active} has no cubeworld.exe.");
            string versionFile = Path.Combine(game, "game-version.txt");
            string version = File.Exists(versionFile) ? File.ReadAllText(versionFile).Trim() : "";
            if (version != "0.2.5") return new(false, $"The active release {active} is version {(version.Length > 0 ? version : "unknown")}, not 0.2.5.");
            return new(true, $"Stock Cube World Omega 0.2.5 found (release {active}).");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new(false, "The game library could not be read: " + ex.Message);
        }
    }
}
