using System.Text.Json;

namespace IxnoRa;

// The social snapshot the tab, the overlay and the WSP pipes read, and its sources.

public sealed partial class GameService
{
    public sealed record SocialSnapshot(int Revision, SocialEntry[] Friends, SocialEntry[] Incoming,
        SocialEntry[] Outgoing, SocialEntry[] Blocked, DateTime At, string Uid);

    /// <summary>State is the category name (friends, incoming, outgoing, blocked).</summary>
    public sealed record SocialEntry(string Uid, string Name, string State, uint Rev, string Realm, string Session)
    {
        public bool Online => !string.IsNullOrEmpty(Realm);
    }

    // Zero time, no uid, revision 0 and no rows: no account observed yet.
    private SocialSnapshot _social = new(0, [], [], [], [], DateTime.MinValue, "");
    private long _socialGen;
    private WspSession.FriendEntry[] _lastPipeFriends = [];
    private int _lastPipeRevision;
    private EmulatedPlatform025? _emulatedPlatform025;

    /// <summary>The page's current id token and uid.</summary>
    public Func<(string?, string?)>? SocialTokenProvider { get; set; }

    /// <summary>Signs in again and returns the new id token and uid (used on a 401).</summary>
    public Func<Task<(string?, string?)>>? SocialRefreshAsync { get; set; }

    /// <summary>Refresh with the page's token, or from the emulated platform when one is active.</summary>
    public Task RefreshSocialAsync() => RefreshSocialNow();

    /// <summary>Refreshes the emulated platform and puts its friends and revision on the events
    /// pipe, as a web-API round does.</summary>
    private static async Task RefreshEmulatedAsync(EmulatedPlatform025 emu)
    {
        await emu.RefreshAsync();
        var s = emu.LastSocial;
        WspSession.SetLiveFriends([.. (s?.Friends ?? []).Select(f => new WspSession.FriendEntry(f.Uid, f.Name, 3, f.Rev, f.Realm, f.Session))]);
        WspSession.SetSocialRevision(s?.Revision ?? 0);
        WspSession.RefreshSocialStream();
    }

    /// <summary>One category's list reply as snapshot rows, with the presence realm and session;
    /// a category whose call failed has no rows.</summary>
    private IEnumerable<SocialEntry> ToGameNative(string category, Dictionary<string, string> cats,
        Dictionary<string, (string realm, string session)> presence)
    {
        var rows = new List<SocialEntry>();
        if (!cats.TryGetValue(category, out var json) || string.IsNullOrEmpty(json)) return rows;
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("entries", out var entries)) return rows;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var e in entries.EnumerateArray())
        {
            var uid = e.TryGetProperty("uid", out var u) ? u.GetString() ?? "" : "";
            if (uid.Length == 0 || !seen.Add(uid)) continue;
            presence.TryGetValue(uid, out var p);
            rows.Add(new SocialEntry(uid,
                e.TryGetProperty("username", out var n) ? n.GetString() ?? "" : "",
                category,
                e.TryGetProperty("revision", out var r) ? r.GetUInt32() : 2,
                p.realm ?? "", p.session ?? ""));
        }
        return rows;
    }

    /// <summary>
    /// Applies an action's reply, {revision, entry: {uid, username, state, revision}}, to the cached
    /// snapshot: the row leaves its category and joins the one its new state names ("none" drops
    /// it). A row whose revision moved past the one acted on is left to the next refresh.
    /// </summary>
    private void ApplySocialActResult(string body, uint rev)
    {
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        if (!root.TryGetProperty("entry", out var e)) return;
        var uid = e.GetProperty("uid").GetString() ?? "";
        var state = e.TryGetProperty("state", out var s) ? s.GetString() ?? "none" : "none";
        lock (_gate)
        {
            var snap = _social;
            var old = snap.Friends.Concat(snap.Incoming).Concat(snap.Outgoing).Concat(snap.Blocked)
                .FirstOrDefault(r => r.Uid == uid);
            if (old is not null && old.Rev != rev) return;
            var row = new SocialEntry(uid,
                e.TryGetProperty("username", out var n) ? n.GetString() ?? "" : old?.Name ?? "",
                state, e.TryGetProperty("revision", out var r) ? r.GetUInt32() : rev,
                old?.Realm ?? "", old?.Session ?? "");
            SocialEntry[] Move(SocialEntry[] rows, string category)
            {
                var kept = rows.Where(x => x.Uid != uid);
                return (state == category ? kept.Append(row) : kept).ToArray();
            }
            _social = snap with
            {
                Revision = root.TryGetProperty("revision", out var g) ? g.GetInt32() : snap.Revision,
                Friends = Move(snap.Friends, "friends"),
                Incoming = Move(snap.Incoming, "incoming"),
                Outgoing = Move(snap.Outgoing, "outgoing"),
                Blocked = Move(snap.Blocked, "blocked"),
                At = DateTime.Now
            };
        }
    }

    /// <summary>
    /// Serves the game's WSP pipes (once per process) from the realms, the social snapshot and the
    /// local emulated graph; each pipe line goes to its PipeLog tab and to WspLog.
    /// </summary>
    public void ServeWspPipes() => WspPipe.Start(
        () => Realms.Select(r => new WspSession.RealmEntry(r.Id, r.Name, r.Region, r.Host, r.Port)).ToArray(),
        () => Social,
        () => _emulatedPlatform025?.Graph,
        (pipe, line) =>
        {
            var stamped = $"{DateTime.Now:HH:mm:ss} {line}";
            lock (_gate)
            {
                if (!_wspPipes.TryGetValue(pipe, out var lines)) _wspPipes[pipe] = lines = [];
                lines.Add(stamped);
                if (lines.Count > LogKeep) lines.RemoveRange(0, lines.Count - LogKeep);
                _wspLog.Add($"[{pipe}] {stamped}");
                if (_wspLog.Count > LogKeep) _wspLog.RemoveRange(0, _wspLog.Count - LogKeep);
            }
        });
}
