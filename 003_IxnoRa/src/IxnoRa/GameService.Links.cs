using System.Diagnostics;
using System.Text.Json;

namespace IxnoRa;

// Syncs the lanvono-emu session + its friends list from the live links, and serves
// that snapshot to the /wsp social tab.

public sealed partial class GameService
{
    /// <summary>Offl-api fetch leaves UI thread via these (no stale friends.list read).</summary>
    public async Task RefreshSocialAsync(string token, string? expectUid = null)
    {
        var emu = _emulatedPlatform025;
        if (emu != null) { await RefreshEmulatedAsync(emu); return; }
        // Each round takes a new generation number, and only the round still holding the latest
        // number may publish at the stale check below, so an older round that finishes late cannot
        // overwrite newer data.
        var gen = Interlocked.Increment(ref _socialGen);
        try
        {
        var tokUid = Auth.JwtClaim(token, "user_id") ?? "";
        ApiLogLine($"social: round gen={gen} token={ShortUid(tokUid)} expect={ShortUid(expectUid)}");
        string friendsJson;
        try
        {
            friendsJson = await Protocol.SocialListAsync("friends", token, ApiLogLine);
        }
        catch (Exception ex) when (SocialRefreshAsync != null && ex.Message.Contains("401"))
        {
            ApiLogLine("api: session expired (401) - refreshing sign-in...");
            try
            {
                var r = await SocialRefreshAsync();
                // The token is replaced only by a non-blank one. A null uid from the refresh keeps
                // the caller's expectUid.
                if (r is var (t, uid) && !string.IsNullOrWhiteSpace(t))
                {
                    token = t;
                    expectUid = uid ?? expectUid;
                }
            }
            catch (Exception rex) { ApiLogLine("api: refresh failed: " + rex.Message); }
            // The retry runs once with whatever token is in hand, which is still the old one if
            // the refresh failed. A second failure ends the round with nothing published.
            try
            {
                friendsJson = await Protocol.SocialListAsync("friends", token, ApiLogLine);
            }
            catch (Exception ex2) { ApiLogLine("api: list friends failed: " + ex2.Message); LogLine("social: autoload failed: " + ex2.Message); return; }
        }
        catch (Exception le) { ApiLogLine("api: list friends failed: " + le.Message); LogLine("social: autoload failed: " + le.Message); return; }
        var cats = new Dictionary<string, string> { ["friends"] = friendsJson };
        foreach (var cat in new[] { "incoming", "outgoing", "blocked" })
        {
            // Other categories are optional. A failed call leaves its key absent, and the 200 ms
            // pause after each call adds about 600 ms to every round.
            try { cats[cat] = await Protocol.SocialListAsync(cat, token, ApiLogLine); } catch { }
            await Task.Delay(200);
        }
        try
        {
            using var doc = JsonDocument.Parse(string.IsNullOrEmpty(friendsJson) ? "{\"entries\":[]}" : friendsJson);
            var byUid = new Dictionary<string, (string name, uint rev)>();
            var order = new List<string>();
            if (doc.RootElement.TryGetProperty("revision", out var revEl) && revEl.TryGetInt32(out var rev))
            {
                WspSession.SetSocialRevision(rev);
                lock (_gate) { _lastPipeRevision = rev; }
            }
            if (doc.RootElement.TryGetProperty("entries", out var entries))
                foreach (var e in entries.EnumerateArray())
                {
                    // GetProperty throws when an entry has no uid, and the outer catch then ends
                    // the whole round as "presence failed".
                    var u = e.GetProperty("uid").GetString() ?? "";
                    // Duplicate uids keep their first occurrence, and the order list preserves the
                    // server's order for the pipe.
                    if (u.Length > 0 && !byUid.ContainsKey(u))
                    {
                        byUid[u] = (e.TryGetProperty("username", out var un) ? un.GetString() ?? "" : "",
                                    e.TryGetProperty("revision", out var er) ? er.GetUInt32() : 2);
                        order.Add(u);
                    }
                }
            // An empty or missing entries list ends the round before presence, so whatever the
            // pipe and tab already hold stays in place.
            if (byUid.Count == 0) return; // keep fresh-login placeholder
            var selfUid = WspSession.IdentityUid;
            var selfName = WspSession.IdentityName;
            // Self is added to the front of the pipe list only when the game's identity is known
            // and the server list omits it.
            var selfMissing = !string.IsNullOrEmpty(selfUid) && !byUid.ContainsKey(selfUid);

            // presence for everyone except self (targets is a string array)
            var presTargets = new List<string>();
            // Presence targets are the friends in list order, then new uids from incoming,
            // outgoing and blocked. Self is always excluded, and each uid appears once.
            foreach (var u in order) if (u != selfUid) presTargets.Add(u);
            foreach (var cat in new[] { "incoming", "outgoing", "blocked" })
                if (cats.TryGetValue(cat, out var catJson))
                    try
                    {
                        using var cdoc = JsonDocument.Parse(catJson);
                        if (cdoc.RootElement.TryGetProperty("entries", out var cents))
                            foreach (var ce in cents.EnumerateArray())
                            {
                                var u = ce.GetProperty("uid").GetString() ?? "";
                                if (u.Length > 0 && u != selfUid && !presTargets.Contains(u)) presTargets.Add(u);
                            }
                    }
                    catch { }
            var presJson = await Protocol.SocialPresenceAsync(presTargets.ToArray(), token, ApiLogLine);

            var pipeFriends = new List<WspSession.FriendEntry>();
            using var pdoc = JsonDocument.Parse(presJson);
            var pres = new Dictionary<string, (string realm, string session)>();
            if (pdoc.RootElement.TryGetProperty("entries", out var pents))
                foreach (var pe in pents.EnumerateArray())
                {
                    var pu = pe.GetProperty("uid").GetString() ?? "";
                    // A uid repeated in the presence reply keeps its last values.
                    pres[pu] = (pe.TryGetProperty("realm", out var pr) ? pr.GetString() ?? "" : "",
                                pe.TryGetProperty("session", out var ps) ? ps.GetString() ?? "" : "");
                }

            if (selfMissing) pipeFriends.Add(new WspSession.FriendEntry(selfUid, selfName, 3, 2, "", ""));
            foreach (var u in order)
            {
                // A friend with no presence entry gets null realm and session, which the online
                // count treats as offline.
                pres.TryGetValue(u, out var pr);
                byUid.TryGetValue(u, out var x);
                pipeFriends.Add(new WspSession.FriendEntry(u, x.name, 3, x.rev == 0 ? 2u : x.rev, pr.realm, pr.session));
            }

            // A round that lost the race publishes nothing: no pipe, no tab.
            if (gen != Interlocked.Read(ref _socialGen))
            {
                ApiLogLine($"social: gen={gen} stale - dropped (a newer round is active)");
                return;
            }

            var claimUid = Auth.JwtClaim(token, "user_id") ?? expectUid ?? "";
            // An empty uid on either side counts as the same identity, so only a known mismatch
            // keeps the list off the pipe. The tab snapshot below is written either way.
            var sameIdentity = string.IsNullOrEmpty(WspSession.IdentityUid) || string.IsNullOrEmpty(claimUid) || claimUid == WspSession.IdentityUid;
            if (!sameIdentity)
                ApiLogLine($"social: round for {ShortUid(claimUid)} skipped pipe (game runs {ShortUid(WspSession.IdentityUid)})");
            if (pipeFriends.Count > 0 && sameIdentity)
            {
                WspSession.SetLiveFriends(pipeFriends.ToArray());
                WspSession.RefreshSocialStream();
                lock (_gate) { _lastPipeFriends = pipeFriends.ToArray(); }
                int onlineCount = pipeFriends.Count(f => !string.IsNullOrEmpty(f.Realm));
                ApiLogLine($"social: rev={WspSession.SocialRevision} friends={pipeFriends.Count} online={onlineCount} -> pipe");
                WritePipeToken(token, claimUid);
            }

            // Render + publish straight from the data in hand
            try
            {
                var snapRev = WspSession.SocialRevision;
                var friends = ToGameNative("friends", cats, pres).ToArray();
                var incoming = ToGameNative("incoming", cats, pres).ToArray();
                var outgoing = ToGameNative("outgoing", cats, pres).ToArray();
                var blocked = ToGameNative("blocked", cats, pres).ToArray();
                var snap = new SocialSnapshot(snapRev, friends, incoming, outgoing, blocked, DateTime.Now,
                    !string.IsNullOrEmpty(tokUid) ? tokUid : expectUid ?? "");
                lock (_gate) { _social = snap; }
                LogLine($"social: {ShortUid(snap.Uid)} rev={snap.Revision} friends={snap.Friends.Length} incoming={snap.Incoming.Length} outgoing={snap.Outgoing.Length} -> tab");
            }
            catch { }
        }
        catch (Exception ex) { ApiLogLine("api: presence failed: " + ex.Message); }
        }
        catch { }
    }

    /// <summary>Injects one online friend into the LIVE pipe mirror (same code path as a good
    /// round). One-shot: the next real round replaces it.</summary>
    public void SocialInjectTest()
    {
        try
        {
            WspSession.FriendEntry[] last;
            lock (_gate) { last = _lastPipeFriends; }
            var list = new List<WspSession.FriendEntry>(last);
            list.Add(new WspSession.FriendEntry("TESTACCEPT00000000000000001", "TESTACCEPT", 3, 9, "omega-local-test", "live"));
            var injected = list.ToArray();
            WspSession.SetLiveFriends(injected);
            // The revision is raised before the stream refresh so the injected list goes out under
            // a new revision, as a real round would set it.
            WspSession.SetSocialRevision(WspSession.SocialRevision + 1);
            WspSession.RefreshSocialStream();
            lock (_gate) { _lastPipeFriends = injected; _lastPipeRevision = WspSession.SocialRevision; }
            LogLine("social: injected TESTACCEPT (one-shot; next round clears it)");
        }
        catch (Exception ex) { LogLine("social inject failed: " + ex.Message); }
    }

    public void ClearLog()
    {
        lock (_gate) { _log.Clear(); _wspLog.Clear(); _apiLog.Clear(); _mitmLog.Clear(); _offlLog.Clear(); _oapiLog.Clear(); _oapiRaw.Clear(); _apiPends.Clear(); _updateLog.Clear(); foreach (var pl in _wspPipes.Values) pl.Clear(); }
        LogLine("log cleared");
    }

    // ---------- the offl-api API console ----------

    // sanitized offl-api console: GET/POST <path>, sanitized request body key:value pairs,
    // and a response status+bytes line.
    public void PollOfflApi()
    {
        static string JStr(string json, string prop)
        {
            // Returns "" for invalid JSON, a non-object root, or a missing or non-string property.
            try { using var j = JsonDocument.Parse(json); if (j.RootElement.ValueKind == JsonValueKind.Object && j.RootElement.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String) return v.GetString() ?? ""; } catch { }
            return "";
        }
        static string BuildApiFriendly(string method, string path, string body, string status, string sbytes, string resp)
        {
            try
            {
                // The query and a trailing slash are removed first, so "/api/game/join/?x=1" still
                // matches the join branch.
                var p = path.Split('?')[0].TrimEnd('/');
                var segs = p.Split('/', StringSplitOptions.RemoveEmptyEntries);
                // Status "200" and bytes "512" give "-> 200 (512)". Method padding to four makes
                // "[GET ]" line up with "[POST]".
                var tail = $"-> {status} ({sbytes})".Replace("  ", " ").TrimEnd();
                string Wrap(string inner) => $"[{method.PadRight(4)}] {{{inner}}} {tail}";
                // Presence and list must be tested before the generic /api/social/v1/ branch,
                // which would otherwise match them.
                if (p.EndsWith("/api/game/join")) return Wrap($"GAME:JOIN-{JStr(body, "realm")}");
                if (p.EndsWith("/api/game/realms"))
                {
                    int n = -1;
                    try { using var j = JsonDocument.Parse(resp); if (j.RootElement.TryGetProperty("realms", out var a) && a.ValueKind == JsonValueKind.Array) n = a.GetArrayLength(); } catch { }
                    return Wrap(n >= 0 ? $"GAME:REALMS n={n}" : "GAME:REALMS");
                }
                if (p.Contains("/api/social/v1/presence"))
                {
                    int tgt = 0;
                    try { using var j = JsonDocument.Parse(body); if (j.RootElement.TryGetProperty("targets", out var a) && a.ValueKind == JsonValueKind.Array) tgt = a.GetArrayLength(); } catch { }
                    int entries = 0, online = 0; var realms = new HashSet<string>();
                    try { using var j = JsonDocument.Parse(resp); if (j.RootElement.TryGetProperty("entries", out var a) && a.ValueKind == JsonValueKind.Array) foreach (var e in a.EnumerateArray()) { entries++; if (e.TryGetProperty("session", out var s) && s.GetString() is { Length: > 0 }) online++; if (e.TryGetProperty("realm", out var r) && r.GetString() is { Length: > 0 } rs) realms.Add(rs); } } catch { }
                    var rr = realms.Count > 0 ? ",realms=" + string.Join(",", realms) : "";
                    return Wrap($"SOCIAL:PRESENCE(targets={tgt},entries={entries},online={online}{rr})");
                }
                if (p.Contains("/api/social/v1/list"))
                {
                    var cat = JStr(body, "category").ToUpperInvariant();
                    // An empty or "friends" category gives LIST-FRIENDS, and "incoming" gives
                    // LIST-FRIENDS-INCOMING.
                    var key = cat == "" || cat == "FRIENDS" ? "LIST-FRIENDS" : $"LIST-FRIENDS-{cat}";
                    return Wrap($"SOCIAL:{key}");
                }
                if (p.Contains("/api/social/v1/"))
                {
                    var op = p.Split('/')[^1].ToUpperInvariant(); var hl = JStr(body, "handle"); var tg = JStr(body, "target");
                    // Targets over 12 chars are shortened to their first six plus "..". A handle
                    // takes precedence over a target.
                    if (tg.Length > 12) tg = tg[..6] + "..";
                    var arg = hl.Length > 0 ? hl : tg;
                    return Wrap($"SOCIAL:{op}{(arg.Length > 0 ? "(\"" + arg + "\")" : "")}");
                }
                if (p.Contains("/api/launcher/")) return Wrap($"LAUNCHER:{p.Split('/')[^1].ToUpperInvariant()}");
                if (p.Contains("/api/account/")) return Wrap($"ACCOUNT:{p.Split('/')[^1].ToUpperInvariant()}");
                if (p.Contains("/api/updates/")) return Wrap($"UPDATES:{p.Split('/')[^1].ToUpperInvariant()}");
                // default: "GAME/METHOD/trailing-segment"
                var segs2 = segs.Length > 2 ? segs[2..] : [];
                var dynArg = "";
                // The last segment is pulled out only when it is not the sole remaining segment
                // and contains a '.' or only digits.
                if (segs2.Length > 1 && segs2[^1] is { Length: > 0 } ds && (ds.Contains('.') || ds.All(c => c is >= '0' and <= '9')))
                {
                    dynArg = $"({ds})";
                    segs2 = segs2[..^1];
                }
                var area = segs.Length > 1 ? segs[1].Split('-').LastOrDefault()?.ToUpperInvariant() ?? "?" : "?";
                var core = area + (segs2.Length > 0 ? ":" + string.Join(":", segs2).ToUpperInvariant() : "") + dynArg;
                return Wrap(core);
            }
            catch { return $"[{method.PadRight(4)}] {{{path}}} -> {status}"; }
        }
        void EmitBlock(ApiBlock b)
        {
            if (b.Skip || b.Raw.Length == 0) return;
            var friendly = BuildApiFriendly(b.Method, b.Path, b.Body, b.Status, b.Sbytes, b.Resp);
            // Only the immediately previous line is compared. An identical line within 120 s is
            // dropped along with its raw text.
            if (friendly == _oapiLastText && (DateTime.Now - _oapiLastAt).TotalSeconds < 120) return;
            lock (_gate)
            {
                _oapiLog.Add(friendly);
                // Both logs are capped at 10000 entries, and the oldest are removed first.
                if (_oapiLog.Count > 10000) _oapiLog.RemoveRange(0, _oapiLog.Count - 10000);
                // Raw text over 32768 chars is cut, and the suffix records how many chars were
                // dropped.
                var full = b.Raw.Length > 32768 ? b.Raw[..32768] + $"...(+{b.Raw.Length - 32768} chars)" : b.Raw;
                _oapiRaw.Add(full);
                if (_oapiRaw.Count > 10000) _oapiRaw.RemoveRange(0, _oapiRaw.Count - 10000);
            }
            // A failed file append is ignored, and the in-memory entry is kept.
            try { File.AppendAllText(OfflApiLogPath, $"{DateTime.Now:HH:mm:ss.fff} {friendly}{Environment.NewLine}"); } catch { }
            _oapiLastText = friendly; _oapiLastAt = DateTime.Now;
            if (!_oapiLive) { _oapiLive = true; LogLine("offl-api: live, tailing forge requests"); }
        }

        // At most the four newest incomplete blocks are kept.
        void Park(ApiBlock b) { if (b.Raw.Length == 0) return; lock (_gate) { _apiPends.Add(b); while (_apiPends.Count > 4) _apiPends.RemoveAt(0); } }

        // overlapping polls are skipped: forge reads must never run re-entrant with themselves.
        if (Interlocked.Exchange(ref _pollOapiBusy, 1) != 0) return;
        try
        {
            var path = Protocol.ForgeLog;
            if (!File.Exists(path)) return;
            var len = new FileInfo(path).Length;
            if (_oapiPos < 0) { _oapiPos = len; return; }   // join the tape, no history flood
            // If the file shrank, reading restarts at its new end, so text already written to the
            // shorter file is never read.
            if (len < _oapiPos) _oapiPos = len;
            if (len <= _oapiPos) return;
            var lines = ReadChunkLines(path, _oapiPos, len, 400, out var count);
            _oapiPos += count;

            var cur = new ApiBlock();
            // resume a pending block from the previous poll (request flushed, response not yet)
            lock (_gate) for (int pi = _apiPends.Count - 1; pi >= 0; pi--) if (_apiPends[pi].Status.Length == 0) { cur = _apiPends[pi]; _apiPends.RemoveAt(pi); break; }
            bool shield = false;
            foreach (var t in lines)
            {
                if (t.Length > 0 && t[0] == '[')
                {
                    // A line starting with '[' opens a new request. The previous block is emitted
                    // if it has a status, or parked for a later poll if it does not.
                    if (cur.Raw.Length > 0) { if (cur.Status.Length > 0) EmitBlock(cur); else Park(cur); cur = new ApiBlock(); }
                    shield = false;
                    var sp = t.IndexOf(' ');
                    var rest = sp > 0 ? t[(sp + 1)..] : t;
                    var parts = rest.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 2 && (parts[1].Contains("/api/social") || parts[1].Contains("/api/game") || parts[1].Contains("/api/launcher") || parts[1].Contains("/api/account")))
                    {
                        cur.Method = parts[0];
                        cur.Path = parts[1].Split('?')[0];
                        var close = t.IndexOf(']');
                        var mode = close > 0 ? t[1..close] : "";
                        cur.Raw = (mode.Length > 0 ? "[" + mode + "] " : "") + cur.Method + " " + cur.Path;
                        continue;
                    }
                    shield = true;
                    continue;
                }
                var b = CurrentBlock(cur, shield);
                if (b != null)
                {
                    if (t.StartsWith("  H User-Agent: "))
                    {
                        var ua = t["  H User-Agent: ".Length..];
                        // Requests from these agents are still collected, but EmitBlock drops
                        // them.
                        if (ua.StartsWith("lanvono-launcher/0.4.8") || ua.StartsWith("curl/")) b.Skip = true;
                    }
                    else if (t.StartsWith("  BODY "))
                    {
                        var ci = t.IndexOf(':'); if (ci > 0) b.Body = t[(ci + 1)..].Trim();
                        b.Raw += " BODY " + b.Body;
                    }
                    else if (t.StartsWith("  -> "))
                    {
                        var ar = t.Trim();
                        var parts = ar.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        // A response line "-> 200 (512)" gives Status "200" and Sbytes "512". With
                        // fewer than three tokens the status stays empty and the block is parked.
                        if (parts.Length >= 3) { b.Status = parts[1]; b.Sbytes = parts[2].Trim('(', ')'); }
                        b.Raw += " " + ar;
                    }
                    else if (t.StartsWith("  RESP: "))
                    {
                        b.Resp = t["  RESP: ".Length..].Trim();
                        b.Raw += " RESP " + b.Resp;
                    }
                    else if (t.Trim().Length > 0)
                    {
                        b.Raw += " " + t.Trim();
                    }
                }
            }
            // The last block of a chunk may still lack its response, so it is parked rather than
            // dropped.
            if (cur.Raw.Length > 0) { if (cur.Status.Length > 0) EmitBlock(cur); else Park(cur); }
            // resume blocks that completed this poll
            lock (_gate) for (int pi = _apiPends.Count - 1; pi >= 0; pi--) if (_apiPends[pi].Status.Length > 0) { EmitBlock(_apiPends[pi]); _apiPends.RemoveAt(pi); }
        }
        catch { }
        finally { Interlocked.Exchange(ref _pollOapiBusy, 0); }
    }

    // ---------- mitm recorder ----------

    // Shared read/write: the capture tape may be held open by its writer.
    internal static string ReadSharedText(string path)
    {
        // FileShare.Delete also lets the writer rename or delete the tape while it is being read.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var sr = new StreamReader(fs);
        return sr.ReadToEnd();
    }

    internal static int CountSharedLines(string path)
    {
        int n = 0;
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var sr = new StreamReader(fs);
        while (sr.ReadLine() != null) n++;
        return n;
    }

    internal static string[] SharedTapeIndex(string path, int max)
    {
        var rows = new List<string>();
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var sr = new StreamReader(fs);
            string? line;
            while (rows.Count < max && (line = sr.ReadLine()) != null) rows.Add(line);
        }
        catch { }
        return rows.ToArray();
    }
    private static string RecordCtl => CwoPaths.RecordCtl;
    public bool IsRecording => File.Exists(RecordCtl);
    public string RecordingTarget
    {
        get
        {
            try { return File.Exists(RecordCtl) ? ReadSharedText(RecordCtl).Trim() : ""; }
            catch { return ""; }
        }
    }
    public int TapeLineCount(string path)
    {
        try
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return 0;
            return CountSharedLines(path);
        }
        catch { return 0; }
    }

    // capture filenames carry the game version so a finished *.hex says which exe it recorded.
    private static string GameVersionTag()
    {
        try
        {
            var installedPath = Path.Combine(GameUpdater.BetaDir, "installed.json");
            if (!File.Exists(installedPath)) return "unknown";
            using var installedDoc = JsonDocument.Parse(File.ReadAllText(installedPath));
            var channelStamp = installedDoc.RootElement.TryGetProperty("channelRelease", out var cv)
                ? cv.GetString() ?? "unknown" : "unknown";
            var releaseId = installedDoc.RootElement.TryGetProperty("active", out var av)
                ? av.GetString() ?? "unknown" : "unknown";
            // The release id is capped at 12 chars to keep the file name short, as in
            // "v1.2.3_stable_abcdef123456".
            var shortId = releaseId.Length > 12 ? releaseId[..12] : releaseId;
            var vFile = Path.Combine(GameUpdater.BetaDir, "releases", releaseId, "game-version.txt");
            var semver = File.Exists(vFile) ? File.ReadAllText(vFile).Trim() : "?";
            // Invalid filename characters are stripped. On Windows this includes '?', so a missing
            // version file yields a tag starting "v_".
            semver = string.Join("", semver.Split(Path.GetInvalidFileNameChars()));
            channelStamp = string.Join("", channelStamp.Split(Path.GetInvalidFileNameChars()));
            return $"v{semver}_{channelStamp}_{shortId}";
        }
        catch { return "unknown"; }
    }

    public void StartRecording(string? path = null)
    {
        if (string.IsNullOrWhiteSpace(path))
            path = Path.Combine(CwoPaths.Recordings, $"rec-{DateTime.Now:yyyyMMdd-HHmmss}_{GameVersionTag()}.hex");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Recording is on as soon as this control file exists, since IsRecording checks only
            // its existence. It is written before the sidecar, so a sidecar failure does not stop
            // the recording.
            File.WriteAllText(RecordCtl, path);
            // sidecar metadata next to the dump (game version, gen/release, start time)
            try
            {
                var betaPath = Path.Combine(GameUpdater.BetaDir, "installed.json");
                var sidecar = new Dictionary<string, object?>
                {
                    ["path"] = path, ["startedAt"] = DateTimeOffset.UtcNow.ToString("o"),
                    ["versionTag"] = GameVersionTag()          // semver/channel/release in one tag
                };
                if (File.Exists(betaPath))
                {
                    using var bd = JsonDocument.Parse(File.ReadAllText(betaPath));
                    sidecar["channelRelease"] = bd.RootElement.TryGetProperty("channelRelease", out var v1) ? v1.GetString() ?? "" : "";
                    sidecar["active"] = bd.RootElement.TryGetProperty("active", out var v2) ? v2.GetString() ?? "" : "";
                    // GetInt64 throws on a non-numeric generation, which skips the whole sidecar.
                    sidecar["generation"] = bd.RootElement.TryGetProperty("generation", out var v3) ? v3.GetInt64() : 0;
                }
                // Without an "active" value the path falls back to releases/game-version.txt.
                var gvPath = Path.Combine(GameUpdater.BetaDir, "releases", sidecar.TryGetValue("active", out var ac) ? ac as string ?? "" : "", "game-version.txt");
                if (File.Exists(gvPath)) sidecar["gameVersion"] = File.ReadAllText(gvPath).Trim();
                var sc = Path.ChangeExtension(path, ".json");
                File.WriteAllText(sc, JsonSerializer.Serialize(sidecar, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { }
            // a leftover dtls_term.exe is stopped before the tape starts.
            try
            {
                // Every process with this name is stopped, with up to 3 s of waiting each. A
                // failure on one does not affect the others.
                foreach (var p in Process.GetProcessesByName("dtls_term"))
                    try { p.Kill(); p.WaitForExit(3000); } catch { }
            }
            catch { }
            LogLine($"record: START -> {Path.GetFileName(path)} (plaintext tape from the DTLS terminator / emu leg)");
            ApiLogLine($"mitm: record START {path}");
        }
        catch (Exception ex) { LogLine("record start failed: " + ex.Message); }
    }
}
