using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace IxnoRa;

// The game update from the game's web service (Protocol.Origin): the channel's release is checked,
// its archive downloaded, its sha256 verified and the files staged under releases/<release> in
// the beta folder (or archive/<release>, installing nothing). The UPDATE tab shows the steps.
public sealed partial class GameService
{
    private const string UpdateChannel = "beta";
    private static readonly HttpClient _updateHttp = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>installed.json in the beta folder: the active release, its channel stamp and
    /// generation; empty when there is none.</summary>
    public static (string Active, string ChannelRelease, long Generation) Installed()
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(GameUpdater.BetaDir, "installed.json")));
            var r = doc.RootElement;
            return (r.TryGetProperty("active", out var a) ? a.GetString() ?? "" : "",
                    r.TryGetProperty("channelRelease", out var c) ? c.GetString() ?? "" : "",
                    r.TryGetProperty("generation", out var g) && g.TryGetInt64(out long n) ? n : 0);
        }
        catch { return ("", "", 0); }
    }

    private void UpdateLogLine(string line) => Append(_updateLog, line);

    /// <summary>Check &amp; update; archiveOnly downloads the release into archive/&lt;release&gt;
    /// and leaves installed.json alone. True when a release was installed or archived.</summary>
    public async Task<bool> UpdateGameAsync(bool archiveOnly)
    {
        string beta = GameUpdater.BetaDir;
        var (active, stamp, generation) = Installed();
        try
        {
            UpdateLogLine($"channel: {UpdateChannel}, installed {(active.Length > 0 ? active : "none")} ({stamp}, generation {generation})");
            using var check = await _updateHttp.PostAsJsonAsync(Protocol.Origin + "/api/updates/check", new { channel = UpdateChannel, active, generation });
            check.EnsureSuccessStatusCode();
            var rel = await check.Content.ReadFromJsonAsync<UpdateRelease>(JsonSerializerOptions.Web)
                ?? throw new InvalidDataException("empty check reply");
            UpdateLogLine($"check: {rel.Release} ({rel.Version}, {rel.ChannelRelease}, generation {rel.Generation}, {rel.Size} bytes)");
            if (!archiveOnly && rel.Release == active) { UpdateLogLine("update: up to date"); return false; }
            byte[] archive = await _updateHttp.GetByteArrayAsync(Protocol.Origin + "/api/updates/archive?release=" + Uri.EscapeDataString(rel.Release));
            string sha = Convert.ToHexString(SHA256.HashData(archive));
            if (!sha.Equals(rel.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                UpdateLogLine($"verify: sha256 {sha} does not match {rel.Sha256} - nothing written");
                return false;
            }
            UpdateLogLine($"verify: {archive.Length} bytes, sha256 ok");
            string dest = Path.Combine(beta, archiveOnly ? "archive" : "releases", rel.Release), staging = dest + ".staging";
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            ZipFile.ExtractToDirectory(new MemoryStream(archive), staging);
            if (Directory.Exists(dest)) Directory.Delete(dest, true);
            Directory.Move(staging, dest);
            UpdateLogLine($"staged: {dest}");
            if (archiveOnly) return true;
            File.WriteAllText(Path.Combine(beta, "installed.json"), JsonSerializer.Serialize(
                new { channelRelease = rel.ChannelRelease, active = rel.Release, generation = rel.Generation }));
            UpdateLogLine($"update: {rel.Release} ({rel.Version}) installed - Play uses it now");
            return true;
        }
        catch (Exception ex) { UpdateLogLine("update failed: " + ex.Message); return false; }
    }

    private sealed record UpdateRelease(string Release, string Version, string ChannelRelease, long Generation, string Sha256, long Size);
}
