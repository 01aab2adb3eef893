using System.Text.Json;

namespace MELNOZO.Services;

/// <summary>The official Lanvono launcher's saved settings (its settings.json), read as strings.</summary>
public class LauncherSettingsService
{
    /// <summary>The launcher's own folder; the game lives under games/cube-world-omega/beta in it.</summary>
    public static string LauncherDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "com.lanvono.launcher");

    public Dictionary<string, string> Load()
    {
        var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string file = Path.Combine(LauncherDir, "settings.json");
        if (!File.Exists(file)) return settings;
        using var doc = JsonDocument.Parse(File.ReadAllText(file));
        foreach (var p in doc.RootElement.EnumerateObject())
            settings[p.Name] = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() ?? "" : p.Value.GetRawText();
        return settings;
    }
}
