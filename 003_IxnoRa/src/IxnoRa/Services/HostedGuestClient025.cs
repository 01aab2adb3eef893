using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Cwo.HostedGuests;

namespace IxnoRa.Services;

/// <summary>
/// Guest mode: the operator sets CWOE_GUEST_ORIGIN to the CWOE guest service (HTTPS on
/// realm-host.example or loopback). A join asks for a grant for the managed-realm audience,
/// trades it for a game session and the realm view; a refresh reads the view again with that
/// session. One client per circuit holds its own session.
/// </summary>
public class HostedGuestClient025
{
    static readonly Uri? Origin = Environment.GetEnvironmentVariable("CWOE_GUEST_ORIGIN") is { Length: > 0 } o
        ? HostedGuestProtocol025.Origin(o) : null;

    /// <summary>Same transport rules as the world-matching client: no redirects, cookies,
    /// proxy or credentials, small replies.</summary>
    static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        UseProxy = false,
        Credentials = null,
        ActivityHeadersPropagator = null,
        ConnectTimeout = TimeSpan.FromSeconds(8)
    })
    { Timeout = TimeSpan.FromSeconds(10), MaxResponseContentBufferSize = 65536 };

    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true
    };

    GuestCredentials025? session;

    public static bool Enabled => Origin is not null;

    public async Task<GuestRealmView025> JoinAsync(CancellationToken cancel, string worldType)
    {
        var grant = await PostAsync<GuestCredentials025>("grant",
            new GuestGrantRequest025(HostedGuestProtocol025.Audience), cancel);
        var admission = await PostAsync<GuestAdmission025>("join",
            new GuestJoinRequest025(HostedGuestProtocol025.Audience, grant.Token, worldType), cancel);
        session = admission.GameSession;
        return Checked(admission.View);
    }

    public async Task<GuestRealmView025> RefreshAsync(CancellationToken cancel)
    {
        var current = session ?? throw new InvalidDataException("No guest session: join first.");
        using var request = new HttpRequestMessage(HttpMethod.Get, Url("view"));
        request.Headers.Authorization = new("Bearer", current.Token);
        using var response = await Http.SendAsync(request, cancel);
        response.EnsureSuccessStatusCode();
        return Checked(await response.Content.ReadFromJsonAsync<GuestRealmView025>(Json, cancel));
    }

    static Uri Url(string step) => new(Origin!, HostedGuestProtocol025.Prefix + "/" + step);

    static async Task<T> PostAsync<T>(string step, object body, CancellationToken cancel)
    {
        using var response = await Http.PostAsJsonAsync(Url(step), body, Json, cancel);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<T>(Json, cancel)
            ?? throw new InvalidDataException("Empty guest reply.");
    }

    /// <summary>A view of any realm but the managed one is refused.</summary>
    static GuestRealmView025 Checked(GuestRealmView025? view) =>
        view is { Realm: HostedGuestProtocol025.Realm } ? view : throw new InvalidDataException("Not the managed guest realm.");
}
