using System.Text.Json;
using MELNOZO.Models;

namespace IxnoRa.Services;

/// <summary>The launch options in blazor-launch-options.json next to the exe.</summary>
public class OptionsService
{
    static readonly string FilePath = Path.Combine(AppContext.BaseDirectory, "blazor-launch-options.json");
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    readonly object gate = new();

    public OptionsService() => Reload();

    public LaunchOptions Value { get; private set; } = new();

    /// <summary>Re-read the file. Without a readable file the loaded values (at first the
    /// defaults) stay.</summary>
    public void Reload()
    {
        lock (gate)
        {
            try { Value = JsonSerializer.Deserialize<LaunchOptions>(File.ReadAllText(FilePath), Json) ?? Value; }
            catch { }
        }
    }

    public void Save(LaunchOptions options)
    {
        lock (gate)
        {
            Value = options;
            File.WriteAllText(FilePath, JsonSerializer.Serialize(options, Json));
        }
    }

    /// <summary>When the file was last written, by this or another instance; open pages reload on a newer one.</summary>
    public static DateTime StoreTime() => File.GetLastWriteTimeUtc(FilePath);
}
