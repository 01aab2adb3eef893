/*
 * Fetches realm and relationship lists from one validated HTTPS origin and publishes them through
 * two volatile snapshot properties. The constructor validates the configured host once. When
 * validation fails, the origin stays null and RefreshAsync never starts a request. RefreshAsync
 * runs the realm and social reads in parallel under one lock-guarded task, so concurrent callers
 * share an in-flight refresh. Each read validates its rows and throws on any inconsistency, and
 * the published field is assigned only after the checks pass, so a failed read keeps the previous
 * snapshot and is only logged. Write actions return a fixed read-only message without contacting
 * the host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using IxnoRa.Services;

namespace IxnoRa;

/// <summary>
/// Strict hosted realm and social lists read from an emulator host.  Other hosts and
/// misconfiguration send no request.
/// </summary>
public sealed class HostedEmulatorLists025
{
    /// <summary>
    /// Caps both the rows kept per category and the number of distinct continuation cursors
    /// followed per category.
    /// </summary>
    private const int MaxCategoryRows = 4096;
    /// <summary>
    /// Order matters: ReadSocialAsync maps lists[0] to lists[3] to these positions when building
    /// the snapshot.
    /// </summary>
    private static readonly string[] Categories = ["friends", "incoming", "outgoing", "blocked"];

    /// <summary>
    /// Shared client with no redirects, cookies, proxy or credentials, a 3 s connect limit, a 6 s
    /// per-request limit and response bodies capped at 1 MiB.
    /// </summary>
    private static readonly HttpClient PublicHttp = new(
        new SocketsHttpHandler {
            AllowAutoRedirect = false,
            UseCookies = false,
            UseProxy = false,
            Credentials = null,
            ActivityHeadersPropagator = null,
            ConnectTimeout = TimeSpan.FromSeconds(3),
            PooledConnectionLifetime = TimeSpan.FromMinutes(2)
        }) {
            Timeout = TimeSpan.FromSeconds(6),
            MaxResponseContentBufferSize = 1_048_576
        };
    /// <summary>
    /// Required constructor parameters and non-nullable annotations are enforced, so a missing or
    /// null required field fails deserialization instead of yielding a partial record.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true
    };

    private readonly Uri? origin;
    private readonly Action<string> log;
    private readonly HttpClient http;
    private readonly object gate = new();
    /// <summary>
    /// Guarded by gate; it holds the current or last combined refresh, so a new refresh starts only
    /// after that one completes.
    /// </summary>
    private Task refresh = Task.CompletedTask;
    /// <summary>
    /// Replaced whole after a successful read, so readers see either the previous or the new
    /// snapshot; it is null until the first success.
    /// </summary>
    private volatile GameService.SocialSnapshot? social;
    private volatile IReadOnlyList<GameService.RealmInfo> realms = Array.Empty<GameService.RealmInfo>();

    public HostedEmulatorLists025(string configuredHost, Action<string> log)
        : this(configuredHost, log, PublicHttp) { }

    internal HostedEmulatorLists025(
        string configuredHost, Action<string> log, HttpClient http)
    {
        this.log = log;
        this.http = http;
        this.origin = EmulatorOrigin(configuredHost);
        if (this.origin is null) log("Hosted lists: invalid or non-emulator host; no requests sent.");
    }

    public GameService.SocialSnapshot? Social => this.social;
    public IReadOnlyList<GameService.RealmInfo> Realms => this.realms;
    public Task RefreshAsync()
    {
        lock (this.gate)
        {
            // A second call during an in-flight refresh gets the same task back; with a null
            // origin, the already completed task is returned.
            if (this.origin is not null && this.refresh.IsCompleted)
                this.refresh = Task.WhenAll(
                    RefreshPartAsync("realms", ReadRealmsAsync),
                    RefreshPartAsync("social", ReadSocialAsync));
            return this.refresh;
        }
    }

    // The hosted public test graph is read-only; any caller receives a local read-only response.
    public Task<string> RequestAsync(string handleOrUid)
        => Task.FromResult(ReadOnlyGraph);

    public Task<string> ActAsync(string action, string uid, uint revision)
        => Task.FromResult(ReadOnlyGraph);

    private const string ReadOnlyGraph =
        "The hosted emulator's public test graph is read-only.";

    /// <summary>
    /// Returns an https origin made of host and port only, or null for rejected input.
    /// </summary>
    private static Uri? EmulatorOrigin(string configured)
    {
        // Only exactly one enforced https:// prefix is removed; other schemes and stacked
        // scheme prefixes remain in the authority text and fail host validation.
        var raw = configured?.Trim() ?? "";
        bool https = raw.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        // The trailing slash is stripped only after an https prefix; a bare "host/" keeps its
        // slash and is rejected by the character check below.
        if (https) raw = raw[8..];
        if (https && raw.EndsWith('/')) raw = raw[..^1];
        if (raw.Length == 0 || raw.EndsWith(':') ||
            raw.IndexOfAny(['/', '\\', '@', '?', '#', '%']) >= 0 ||
            raw.Any(c => char.IsControl(c) || char.IsWhiteSpace(c)) ||
            !Uri.TryCreate("https://" + raw, UriKind.Absolute, out var u) ||
            u.HostNameType is not UriHostNameType.Dns and not UriHostNameType.IPv4
                and not UriHostNameType.IPv6 || u.Port == 0 || u.IsLoopback) return null;
        string host;
        // IdnHost gives the ASCII form of an internationalized name; dropping a trailing dot makes
        // "name." compare like "name" below.
        try { host = u.IdnHost.TrimEnd('.'); }
        catch (UriFormatException) { return null; }
        // Rejects one fixed domain with its subdomains, and localhost names.
        if (host.Equals("lanvono.com", StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith(".lanvono.com", StringComparison.OrdinalIgnoreCase) ||
            host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase)) return null;
        if (IPAddress.TryParse(host, out var ip))
        {
            if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
            if (IPAddress.IsLoopback(ip) || Equals(ip, IPAddress.Any) ||
                Equals(ip, IPAddress.IPv6Any)) return null;
        }
        return new UriBuilder(Uri.UriSchemeHttps, host, u.Port).Uri;
    }

    private async Task RefreshPartAsync(string name, Func<CancellationToken, Task> read)
    {
        // Bounds the whole part, which may span several requests, each also limited to 6 s by the
        // shared client.
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(12));
        // Every exception is swallowed here, so the Task.WhenAll in RefreshAsync completes without
        // faulting and one failing part does not hide the other.
        try { await read(deadline.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { log($"Hosted {name} refresh timed out."); }
        catch (Exception ex) { log($"Hosted {name} refresh failed: {ex.Message}"); }
    }

    private async Task<T> PostAsync<T>(string path, object body, CancellationToken token)
        where T : class
    {
        // origin is set whenever a read runs, because RefreshAsync starts reads only then; the
        // absolute path replaces the origin's root path.
        using var response = await this.http.PostAsJsonAsync(new Uri(this.origin!, path), body, Json, token)
            .ConfigureAwait(false);
        // A non-success status throws, and RefreshPartAsync logs it.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<T>(Json, token).ConfigureAwait(false)
            ?? throw new InvalidDataException("Missing JSON response.");
    }

    private async Task ReadRealmsAsync(CancellationToken token)
    {
        var wire = await PostAsync<RealmList>("/api/game/realms", new { }, token).ConfigureAwait(false);
        // ids.Add is the last test in the condition, so a duplicate id is detected only among rows
        // that are otherwise valid.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var r in wire.Realms)
            if (r is null || !WireText(r.Id, 1, 32) || !WireText(r.Name, 1, 48) ||
                !WireText(r.Region, 0, 12) || !WireText(r.Host, 1, 253) ||
                Uri.CheckHostName(r.Host) == UriHostNameType.Unknown ||
                r.Port is < 1 or > 65_535 || !ids.Add(r.Id))
                throw new InvalidDataException("Invalid hosted realm row.");
        // Assigned only after every row passes; any throw above keeps the old list.
        this.realms = Array.AsReadOnly(wire.Realms);
    }

    private async Task ReadSocialAsync(CancellationToken token)
    {
        var lists = await Task.WhenAll(Categories.Select(category => ReadCategoryAsync(category, token)))
            .ConfigureAwait(false);
        int revision = lists[0].Revision;
        // All four categories must come from one revision, and it must not fall below the
        // published snapshot's revision; an equal revision is accepted.
        if (lists.Any(list => list.Revision != revision) || revision < (this.social?.Revision ?? 0))
            throw new InvalidDataException("Inconsistent or stale social revision.");
        // For example, a uid present in both friends and blocked gives two entries but one
        // distinct value, so the read throws.
        var uids = lists.SelectMany(list => list.Entries).Select(row => row.Uid).ToArray();
        if (uids.Distinct(StringComparer.Ordinal).Count() != uids.Length)
            throw new InvalidDataException("Account appears in multiple relationship categories.");

        var presence = new Dictionary<string, PresenceRow>(StringComparer.Ordinal);
        // Each presence response may contain only uids from its own batch of 64, each at most
        // once; uids it omits keep empty Realm and Session.
        foreach (var batch in uids.Chunk(64))
        {
            var wirePresence = await PostAsync<PresenceList>(
                "/api/social/v1/presence", new { uids = batch }, token).ConfigureAwait(false);
            var selected = batch.ToHashSet(StringComparer.Ordinal);
            foreach (var row in wirePresence.Entries)
                if (row is null || !selected.Remove(row.Uid)) throw new InvalidDataException("Invalid hosted presence row.");
                else presence.Add(row.Uid, row);
        }
        // Writes back into the arrays held by lists, so the snapshot below sees the merged
        // presence.
        foreach (var entries in lists.Select(l => l.Entries))
            for (int i = 0; i < entries.Length; i++)
                if (presence.TryGetValue(entries[i].Uid, out var p))
                    entries[i] = entries[i] with { Realm = p.Realm, Session = p.Session };

        this.social = new GameService.SocialSnapshot(
            revision, lists[0].Entries, lists[1].Entries, lists[2].Entries, lists[3].Entries,
            DateTime.Now, LoginService.HostedUid);
    }

    private async Task<(int Revision, GameService.SocialEntry[] Entries)> ReadCategoryAsync(
        string category, CancellationToken token)
    {
        // Fixed by the first page; every later page must match it.
        int? revision = null;
        string? cursor = null;
        // Holds cursors already followed, so a repeated cursor throws instead of paging forever.
        var cursors = new HashSet<string>(StringComparer.Ordinal);
        var entries = new List<GameService.SocialEntry>();
        var byUid = new Dictionary<string, GameService.SocialEntry>(StringComparer.Ordinal);
        while (true)
        {
            var page = await PostAsync<SocialPage>("/api/social/v1/list", new { category, cursor }, token)
                .ConfigureAwait(false);
            revision ??= page.Revision;
            if (page.Revision != revision || page.Revision < 0)
                throw new InvalidDataException($"Invalid revision paging {category}.");
            foreach (var row in page.Entries)
            {
                if (row is null || !WireText(row.Uid, 1, 128))
                    throw new InvalidDataException($"Invalid account in {category}.");
                // The own account's row is skipped and never displayed.
                if (row.Uid == LoginService.HostedUid) continue;
                if (!WireText(row.Username, 0, 16) || row.State != category)
                    throw new InvalidDataException($"Invalid relationship in {category}.");
                var made = new GameService.SocialEntry(row.Uid, row.Username, row.State,
                    row.Revision, "", "");
                // Records compare by value: a uid repeated with an identical record is skipped,
                // and a differing one throws.
                if (!byUid.TryAdd(row.Uid, made)) { if (byUid[row.Uid] != made) throw new InvalidDataException($"Conflicting relationship in {category}."); continue; }
                // Checked before adding, so at most MaxCategoryRows rows are kept.
                if (entries.Count == MaxCategoryRows) throw new InvalidDataException($"Too many {category} rows.");
                entries.Add(made);
            }
            cursor = page.NextCursor;
            if (string.IsNullOrEmpty(cursor)) break;
            // The count check also bounds the number of pages fetched.
            if (cursor.Length > 1024 || !cursors.Add(cursor) || cursors.Count >= MaxCategoryRows)
                throw new InvalidDataException($"Invalid continuation paging {category}.");
        }
        return (revision!.Value, entries.ToArray());
    }

    /// <summary>
    /// Accepts only printable ASCII from space to tilde, with a length in [min, max]; null fails.
    /// </summary>
    private static bool WireText(string? text, int min, int max) =>
        text is not null && text.Length >= min && text.Length <= max && text.All(c => c is >= ' ' and <= '~');

    private sealed record RealmList(GameService.RealmInfo[] Realms);
    private sealed record SocialRow(string Uid, string Username, string State, uint Revision);
    private sealed record SocialPage(int Revision, SocialRow[] Entries, string? NextCursor = null);
    private sealed record PresenceRow(string Uid, string Realm, string Session);
    private sealed record PresenceList(PresenceRow[] Entries);
}
