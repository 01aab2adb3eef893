/*
 * Confirms the selected world for a connection. The selection carries a proof derived from the
 * connection bytes and the world, and it is either forwarded to a local directory or posted to a
 * remote world-matching origin. HostedOrigin chooses that origin from an environment variable or a
 * built-in default, and requires it to share the selected server's host. Prewarm opens a
 * connection to the origin in the background, and all remote calls share one restricted
 * HttpClient.
 */
using Cwo.HostedGuests;
using System.Net.Http;
using System.Net.Http.Json;
using Cwo.Worlds;

namespace IxnoRa;

internal sealed class WorldMatchClient025
{
    private sealed record Receipt(string WorldType);

    private readonly string world;
    private readonly string localDirectory;
    private readonly Uri? origin;

    /// <summary>
    /// Sends no redirects, cookies, proxy, credentials or activity headers. It allows 8 s to
    /// connect and 10 s per request, buffers responses up to 2048 bytes, and replaces pooled
    /// connections every 5 minutes.
    /// </summary>
    static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        UseProxy = false,
        Credentials = null,
        ActivityHeadersPropagator = null,
        ConnectTimeout = TimeSpan.FromSeconds(8),
        PooledConnectionLifetime = TimeSpan.FromMinutes(5)
    })
    { Timeout = TimeSpan.FromSeconds(10), MaxResponseContentBufferSize = 2048 };

    public WorldMatchClient025(string world, string localDirectory, Uri? origin)
    {
        this.world = world; this.localDirectory = localDirectory; this.origin = origin;
    }

    internal void Prewarm()
    {
        if (origin is null) return;
        // Fire-and-forget HEAD request to open a pooled connection early; every failure is
        // swallowed.
        _ = Task.Run(async () =>
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Head, origin);
                using var response = await Http.SendAsync(request,
                    HttpCompletionOption.ResponseHeadersRead);
            }
            catch { }
        });
    }

    internal static Uri? HostedOrigin(string server)
    {
        string configured = Environment.GetEnvironmentVariable("CWOE_WORLD_MATCH_ORIGIN") ?? "";
        // Parsed as a udp URI, the server must have no user info, query, fragment or path. A port
        // is allowed and ignored, because IdnHost excludes it.
        var bareHost = Uri.TryCreate("udp://" + server, UriKind.Absolute, out var parsed) &&
            parsed.UserInfo.Length == 0 && parsed.Query.Length == 0 &&
            parsed.Fragment.Length == 0 && parsed.AbsolutePath == "/";
        if (string.IsNullOrWhiteSpace(configured))
        {
            // Without the variable, only a server on the built-in host gets an origin; any other
            // server gets null, which means local forwarding.
            return !bareHost || !parsed.IdnHost.Equals(
                    "worlds.example", StringComparison.OrdinalIgnoreCase) ? null
                : new Uri("https://worlds.example:8443");
        }
        var endpoint = HostedGuestProtocol025.Origin(configured);
        if (!bareHost || !parsed.IdnHost.Equals(endpoint.IdnHost,
            StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                "The world-matching service must be on the selected CUSTOM server.");
        return endpoint;
    }

    internal async Task<bool> ConfirmAsync(byte[] connection,
        Action<string> log)
    {
        var selection = new WorldSelection025(world,
            Convert.ToHexString(WorldSelection025.MakeProof(connection, world)));
        // Retries only remote origins: the first remote failure waits 250 ms and tries again. A
        // local failure, or a second remote failure, is logged and returns false, and exception
        // types not listed propagate.
        for (int attempt = 0; attempt < 2; attempt++)
            try
            {
                bool confirmed;
                if (origin is null)
                    confirmed = await selection.ForwardAsync(
                        localDirectory, CancellationToken.None);
                else
                {
                    using var response = await Http.PostAsJsonAsync(new Uri(origin,
                        "/cwoe/worlds/v1/select"), selection);
                    // Requires a success status and a receipt whose world type matches the
                    // requested world exactly.
                    confirmed = response.IsSuccessStatusCode &&
                        (await response.Content.ReadFromJsonAsync<Receipt>())?.WorldType == world;
                }
                log(confirmed ? "CUSTOM world confirmed: " + world
                    : "CUSTOM server did not confirm the selected world: " + world);
                return confirmed;
            }
            catch (Exception ex) when (ex is HttpRequestException or
                OperationCanceledException or System.Text.Json.JsonException)
            {
                if (attempt == 0 && origin is not null) await Task.Delay(250);
                else
                {
                    log("CUSTOM world selection unavailable for " + world + ": " +
                        ex.GetType().Name);
                    return false;
                }
            }
        return false;
    }
}
