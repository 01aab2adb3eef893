using System.Net.Http.Json;
using System.Text.Json;

namespace MELNOZO.Services;

/// <summary>The launcher news from the game's web service, kept between calls unless forced.</summary>
public class LanvonoNewsService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private readonly SemaphoreSlim _gate = new(1, 1);
    private object? _news;

    /// <summary>The web service origin; CWOE_API_ORIGIN points a run elsewhere.</summary>
    public static string ApiOrigin
    {
        get
        {
            string env = Environment.GetEnvironmentVariable("CWOE_API_ORIGIN") ?? "";
            return (env.Trim().Length > 0 ? env.Trim() : "https://game-api.example").TrimEnd('/');
        }
    }

    public async Task<object> GetNewsAsync(bool force)
    {
        await _gate.WaitAsync();
        try
        {
            if (_news != null && !force) return _news;
            try
            {
                _news = await Http.GetFromJsonAsync<JsonElement>(ApiOrigin + "/api/launcher/news");
            }
            catch (Exception e)
            {
                // An unreachable feed keeps the last news; with none yet, it says why.
                if (_news == null) return new { ok = false, error = "news: " + e.Message };
            }
            return _news;
        }
        finally { _gate.Release(); }
    }
}
