using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace IxnoRa;

/// <summary>
/// The game's web API: realms and social. The origin is CWOE_API_ORIGIN, else the production
/// https://game-api.example. Each call sends the id token as a bearer and logs through the callback
/// it is given; a reply other than 2xx throws with its status and body in the message (callers look
/// for 401, 409 and STALE).
/// </summary>
public static class Protocol
{
    public static readonly string Origin =
        (Environment.GetEnvironmentVariable("CWOE_API_ORIGIN") is { Length: > 0 } origin ? origin : "https://game-api.example").TrimEnd('/');

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>The hosted cwoE build: a hosted.txt marker beside the exe (as CwoPaths reads it).</summary>
    public static bool HostedBuild { get; } = File.Exists(Path.Combine(AppContext.BaseDirectory, "hosted.txt"));

    /// <summary>The forge proxy's request log, tailed into the API(O) tab.</summary>
    public static string ForgeLog => Path.Combine(CwoPaths.RunForge, "forge.log");

    /// <summary>The stored session's id token, or empty when nobody is signed in.</summary>
    public static string ExtractToken() => Auth.Load()?.IdToken ?? "";

    public static async Task<GameService.RealmInfo[]> ListRealmsMasterAsync(string token, Action<string> log)
        => Realms(await PostAsync("/api/game/realms", new { }, token, log));

    public static async Task<GameService.RealmInfo[]> ListRealmsAsync(string token, Action<string> log)
        => Realms(await PostAsync("/api/v2/game/realms", new { }, token, log));

    public static Task<string> SocialListAsync(string category, string token, Action<string> log)
        => PostAsync("/api/social/v1/list", new { category }, token, log);

    public static Task<string> SocialPresenceAsync(string[] targets, string token, Action<string> log)
        => PostAsync("/api/social/v1/presence", new { targets }, token, log);

    public static Task<string> SocialRequestAsync(string uid, string token, Action<string> log)
        => PostAsync("/api/social/v1/request", new { target = uid }, token, log);

    public static Task<string> SocialResolveAsync(string handle, string token, Action<string> log)
        => PostAsync("/api/social/v1/resolve", new { handle }, token, log);

    public static Task<string> SocialActAsync(string action, string uid, uint revision, string token, Action<string> log)
        => PostAsync("/api/social/v1/" + action, new { target = uid, revision }, token, log);

    private static GameService.RealmInfo[] Realms(string json)
        => JsonSerializer.Deserialize<RealmList>(json, JsonSerializerOptions.Web)?.Realms ?? [];

    private static async Task<string> PostAsync(string path, object body, string token, Action<string> log)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, Origin + path) { Content = JsonContent.Create(body) };
        if (!string.IsNullOrWhiteSpace(token)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await Http.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        log($"api: POST {path} -> {(int)response.StatusCode} ({text.Length})");
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"POST {path} -> {(int)response.StatusCode} {text[..Math.Min(200, text.Length)]}",
                null, response.StatusCode);
        return text;
    }

    private sealed record RealmList(GameService.RealmInfo[] Realms);
}
