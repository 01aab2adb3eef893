/*
 * Supplies a game launcher's shell and in-game overlay with realm lists, relaunch, chat details,
 * menu-music toggling and friend actions. All shared state is read and replaced under _gate: the
 * realm cache, the active emulated platform, the spawned game PIDs, the last launch spec and the
 * web social snapshot. Realm refresh and SelectSocialSource decide whether an emulated platform is
 * active. While one is, realms come from it and social calls go to it; otherwise the realm cache
 * is used and social calls go to the web API, with one retry on a stale revision. The overlay runs
 * in-process, and its JSON settings file is read and shallow-merged here.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using MELNOZO;
using Microsoft.AspNetCore.Http;
using IxnoRa.Blazor;

namespace IxnoRa;

/// <summary>
/// Login and realm catalog through the emulated 0.2.5 platform, with master/v2 fallbacks,
/// plus overlay, chat room and social state for the games this client launched.
/// </summary>
public sealed partial class GameService
{
    internal static string Ipv4Literal(string? host)
    {
        if (string.IsNullOrWhiteSpace(host) || IPAddress.TryParse(host, out _))
            return host;
        // Resolve a DNS name to a concrete IPv4 literal.
        try { foreach (var ip in Dns.GetHostAddresses(host)) if (ip.AddressFamily == AddressFamily.InterNetwork) return ip.ToString(); }
        catch { }
        return host; // unresolved: keep it as-is
    }

    /// <summary>
    /// With an emulated platform active, its catalog is read again and mapped on every get.
    /// Otherwise callers get a copy of the cache.
    /// </summary>
    public RealmInfo[] Realms => _emulatedPlatform025 is { } platform025
        ? platform025.Realms().Select(r => new RealmInfo(r.Id, r.Name, r.Region, r.Host, r.Port)).ToArray()
        : CachedRealms();

    /// <summary>
    /// The copy is taken under _gate, so callers can change or keep the array without affecting the
    /// cache.
    /// </summary>
    private RealmInfo[] CachedRealms() { lock (_gate) return _realms.ToArray(); }

    /// <summary>Refresh the local emulated 0.2.5 catalog for the shell-owned player session.</summary>
    public async Task RefreshRealmsAsync(string token)
    {
        // In protected mode the catalog comes only from the launch contract, and the live
        // fallbacks below are skipped. A null platform clears both the emulated platform and the
        // cache.
        if (PlusAllowedMode(GameUpdater.ProtectedPlatformMode()))
        {
            var gameExe = GameUpdater.ResolveGameExe("cubeworld.exe");
            var (mode, realm, server) = GameUpdater.ProtectedLaunchContract(gameExe);
            var platform = EmulatedPlatform025.ForLaunch(gameExe, mode, realm, server, LogLine);
            var realms = platform?.Realms().Select(r =>
                new RealmInfo(r.Id, r.Name, r.Region, r.Host, r.Port)).ToArray() ?? [];
            // Both fields are replaced in one lock, so Realms and the social paths never see a
            // platform from one refresh with realms from another.
            lock (_gate)
            {
                _emulatedPlatform025 = platform;
                _realms = realms;
            }
            // Nothing is logged when mode, realm and server are all blank. A message is logged
            // only when the contract had values but no platform produced realms.
            if (realms.Length > 0)
                LogLine($"realms: emulated 0.2.5 local catalog ({realms.Length})");
            else if (!string.IsNullOrWhiteSpace(mode) || !string.IsNullOrWhiteSpace(realm) || !string.IsNullOrWhiteSpace(server))
                LogLine($"realms: no protected contract owned for mode={mode}, realm={realm}, server={server}");
            return;
        }
        // Each later source is tried only while the list is still empty. A thrown exception and an
        // empty result both move on to the next source.
        LogLine("realms: local emulated 0.2.5 platform -> master -> v2 fallback...");
        RealmInfo[] list = [];
        try
        {
            // This path does not set _emulatedPlatform025, so Realms keeps serving the cached list
            // afterward.
            var emulatedCatalog = EmulatedPlatform025.Catalog(GameUpdater.ResolveGameExe("cubeworld.exe"), LogLine);
            list = emulatedCatalog.Select(r => new RealmInfo(r.Id, r.Name, r.Region, r.Host, r.Port)).ToArray();
            LogLine($"realms: local emulated 0.2.5 catalog ({list.Length})");
        }
        catch (Exception ex) { ApiLogLine($"local emulation: failed: {ex.Message}; falling back to live"); }
        if (list.Length == 0)
        {
            try
            {
                var rows = await Protocol.ListRealmsMasterAsync(token, LogLine);
                list = rows.Select(r => new RealmInfo(r.Id, r.Name, r.Region, r.Host, r.Port)).ToArray();
                LogLine($"realms: master ({list.Length})");
            }
            catch (Exception ex) { ApiLogLine($"api: master realms failed: {ex.Message}; falling back to v2"); }
        }
        if (list.Length == 0)
        {
            try
            {
                var rows = await Protocol.ListRealmsAsync(token, LogLine);
                list = rows.Select(r => new RealmInfo(r.Id, r.Name, r.Region, r.Host, r.Port)).ToArray();
                LogLine($"realms: v2 ({list.Length})");
            }
            catch (Exception ex) { ApiLogLine($"api: v2 realms failed: {ex.Message}; using demo"); LogLine($"realms: live failed ({ex.Message}) -> demo"); }
        }
        // Whatever the last stage left, even an empty array, replaces the cache.
        lock (_gate) _realms = list;
    }

    /// <summary>
    /// HOST:PORT for a realm. Empty if unknown.
    /// </summary>
    public string RealmServerFor(string realmId)
    {
        try
        {
            foreach (var r in Realms)
                if (string.Equals(r.Id, realmId, StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(r.Host) && r.Port > 0)
                    return $"{r.Host}:{r.Port}";
        }
        catch { }
        return "";
    }

    /// <summary>
    /// PIDs of the game instances we spawned; the overlay's PID filter only sees these.
    /// </summary>
    public int[] OurGames()
    {
        // The copy is taken under _gate, so the overlay's filter never iterates the live list
        // while KillOurGames clears it.
        try { lock (_gate) return _ourGamePids.ToArray(); } catch { return Array.Empty<int>(); }
    }

    /// <summary>The display name from the identity session, or empty.</summary>
    public string ChatName
    {
        get
        {
            try { return WspSession.IdentityName ?? ""; }
            catch { return ""; }
        }
    }

    /// <summary>This client's platform uid from the current social snapshot, or empty.</summary>
    public string ChatUid { get { try { return Social.Uid ?? ""; } catch { return ""; } } }

    /// <summary>Friends' uids and names as compact JSON for the overlay's chat name resolution.</summary>
    public string ChatFriendsJson()
    {
        try
        {
            lock (_gate)
            {
                // Builds [{"u":uid,"n":name},...] by hand. Friends with a blank uid are skipped,
                // so no friends gives "[]", and any exception also returns "[]".
                var sb = new System.Text.StringBuilder("[");
                bool first = true;
                foreach (var f in Social.Friends)
                {
                    if (string.IsNullOrWhiteSpace(f.Uid)) continue;
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append("{\"u\":"); ChatJsonStr(sb, f.Uid); sb.Append(",\"n\":"); ChatJsonStr(sb, f.Name ?? ""); sb.Append('}');
                }
                sb.Append(']');
                return sb.ToString();
            }
        }
        catch { return "[]"; }
    }
    /// <summary>
    /// Escapes only quotes and backslashes, and turns control characters below 0x20 into spaces.
    /// For example, Al"x becomes "Al\"x", and a tab becomes a single space.
    /// </summary>
    private static void ChatJsonStr(System.Text.StringBuilder sb, string s)
    {
        sb.Append('"');
        foreach (var c in s) { if (c == '"' || c == '\\') { sb.Append('\\'); sb.Append(c); } else if (c < 0x20) { sb.Append(' '); } else sb.Append(c); }
        sb.Append('"');
    }

    /// <summary>Current social snapshot.</summary>
    public SocialSnapshot SocialNow() => Social;

    /// <summary>
    /// Social action for the overlay's native POST lane. Returns an error detail, or null
    /// once the action was handed on.
    /// </summary>
    public async Task<string?> SocialActNow(string action, string uid, uint rev)
    {
        // The emulated platform's own result is returned. On the web path, null only means
        // SocialActAsync was called; its failures are logged there, not returned.
        if (_emulatedPlatform025 is { } platform025)
            return await platform025.ActAsync(action, uid, rev);
        var token = "";
        // The provider yields a (token, uid) pair. A missing or throwing provider leaves the token
        // empty, which gives "no token".
        try { token = SocialTokenProvider?.Invoke().Item1; } catch { }
        if (string.IsNullOrWhiteSpace(token)) return "no token";
        await SocialActAsync(action, uid, rev, token);
        return null;
    }

    /// <summary>
    /// Add-friend request for the overlay's native POST lane. The input may be an
    /// 8-char friend handle or a 28-char uid.
    /// </summary>
    public async Task<string?> SocialAddNow(string handleOrUid)
    {
        // The handle is trimmed here for the emulated platform. SocialAddAsync trims it itself on
        // the web path.
        if (_emulatedPlatform025 is { } platform025)
            return await platform025.RequestAsync(handleOrUid.Trim());
        var token = "";
        try { token = SocialTokenProvider?.Invoke().Item1; } catch { }
        if (string.IsNullOrWhiteSpace(token)) return "no token";
        await SocialAddAsync(handleOrUid, token);
        return null;
    }

    /// <summary>
    /// Refresh the social snapshot with the current token.
    /// </summary>
    public async Task RefreshSocialNow()
    {
        string? token = null, uid = null;
        // When the provider is missing or throws, both values stay null and are passed on
        // unchanged.
        try { var p = SocialTokenProvider?.Invoke(); token = p?.Item1; uid = p?.Item2; } catch { }
        await RefreshSocialAsync(token, uid);
    }

    /// <summary>
    /// Returns an error text, or null once the launch was issued. A blank realmId or server keeps
    /// the value stored in the last spec.
    /// </summary>
    public string? LaunchLast(string? realmId = null, string? server = null)
    {
        LaunchSpec? spec;
        lock (_gate) spec = _lastLaunch;
        if (spec is null) return "no previous launch";
        var realm = string.IsNullOrWhiteSpace(realmId) ? spec.Realm : realmId!;
        var srv = string.IsNullOrWhiteSpace(server) ? spec.Server : server!;
        KillOurGames();   // relaunch replaces, doesn't spawn more
        // Re-establish the local custom server before relaunching.
        if (spec.Mode == "emu")
        {
            // Emu launches ignore both overrides and always target the local custom server address
            // and realm. If that server cannot be started, the previous games have already been
            // killed.
            srv = "127.0.0.3:1235";
            realm = "omega-remote-custom";
            if (!EnsureCustomServer())
                return "local custom character server unavailable";
        }
        // Every other setting is replayed from the stored spec.
        LaunchVanilla(srv, realm, spec.Shadows, spec.ViewRange, spec.Bloom, spec.Vsync,
            spec.Windowed, spec.CpuBackend, spec.GameExe, spec.TicketPath, spec.Resolution,
            spec.MemoryLimitMb, spec.ServePipe, spec.Maximized, spec.Username, spec.IdToken,
            spec.AntiMenuMusic, spec.Mode, spec.WorldType);
        return null;
    }

    // ----- in-game overlay (TELVIVO/MELNOZO), hosted in-process.

    /// <summary>Resolve the latest published overlay build (publish-overlay or publish-demo).</summary>
    private static string OverlayExePath()
    {
        // The client may run from a nested publish folder, so walk up from the base directory.
        int Rank(string f)
        {
            // A lower rank sorts first: publish-overlay 0, publish-demo 1, loose copies 2, bin
            // output 3. This is a substring test on the full path, so a publish-demo folder
            // anywhere in the path ranks 1.
            if (f.Contains("publish-overlay")) return 0;
            if (f.Contains("publish-demo")) return 1;
            // Build output under bin ranks below loose copies.
            if (f.Contains(Path.DirectorySeparatorChar + "bin" + Path.DirectorySeparatorChar)) return 3;
            return 2;
        }
        try
        {
            var found = new List<string>();
            void Add(string p) { if (File.Exists(p)) found.Add(p); }
            var d = new DirectoryInfo(AppContext.BaseDirectory);
            // Probes the base directory and up to seven ancestors, stopping early at the drive
            // root.
            for (int i = 0; i < 8 && d is not null; i++, d = d.Parent)
            {
                Add(Path.Combine(d.FullName, "TELVIVO.Overlay.exe"));
                Add(Path.Combine(d.FullName, "MELNOZO.Overlay.exe"));
                Add(Path.Combine(d.FullName, "publish-overlay", "TELVIVO.Overlay.exe"));
                Add(Path.Combine(d.FullName, "publish-overlay", "MELNOZO.Overlay.exe"));
                Add(Path.Combine(d.FullName, "publish-demo", "TELVIVO.Overlay.exe"));
                Add(Path.Combine(d.FullName, "publish-demo", "MELNOZO.Overlay.exe"));
                Add(Path.Combine(d.FullName, "MELNOZO.Overlay", "bin", "Release", "net11.0-windows", "win-x64", "TELVIVO.Overlay.exe"));
                Add(Path.Combine(d.FullName, "MELNOZO.Overlay", "bin", "Release", "net11.0-windows", "win-x64", "MELNOZO.Overlay.exe"));
                Add(Path.Combine(d.FullName, "MELNOZO.Overlay", "bin", "Release", "net11.0-windows", "TELVIVO.Overlay.exe"));
                Add(Path.Combine(d.FullName, "MELNOZO.Overlay", "bin", "Release", "net11.0-windows", "MELNOZO.Overlay.exe"));
            }
            // Within a rank the newest write time wins, and files whose timestamp cannot be read
            // sort last. No candidate at all gives an empty string.
            return found.OrderBy(Rank).ThenByDescending(f => { try { return File.GetLastWriteTimeUtc(f); } catch { return DateTime.MinValue; } }).FirstOrDefault() ?? "";
        }
        catch { }
        return "";
    }

    /// <summary>
    /// Collects live processes under both overlay names. Exited processes, and any whose state
    /// cannot be read, are left out.
    /// </summary>
    private static Process[] OverlayProcesses()
    {
        var all = new List<Process>();
        foreach (var name in new[] { "TELVIVO.Overlay", "MELNOZO.Overlay" })
        {
            try { all.AddRange(Process.GetProcessesByName(name).Where(p => { try { return !p.HasExited; } catch { return false; } })); }
            catch { }
        }
        return all.ToArray();
    }

    /// <summary>%LOCALAPPDATA%\Lanvono\CubeWorldOmega\melnozo.cfg — the overlay's settings file.</summary>
    public static string MelnozoCfgPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Lanvono", "CubeWorldOmega", "melnozo.cfg");

    /// <summary>
    /// The root is cloned because the JsonDocument is disposed on return. A missing or unparsable
    /// file gives a small marker object instead.
    /// </summary>
    public object MelnozoCfgGet()
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(MelnozoCfgPath()));
            return doc.RootElement.Clone();
        }
        catch { }
        return new { source = "melnozo" };
    }

    /// <summary>
    /// Shallow merge: each top-level patch property replaces the stored value whole. For example,
    /// {"a":1,"b":{"x":1}} patched with {"b":{"y":2}} becomes {"a":1,"b":{"y":2}}. A patch that is
    /// not an object rewrites the file with its content unchanged.
    /// </summary>
    public object MelnozoCfgSet(JsonElement patch)
    {
        try
        {
            var root = new System.Text.Json.Nodes.JsonObject();
            // A file that cannot be read as an object fails the call and is left as it is.
            if (File.Exists(MelnozoCfgPath())) root = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(MelnozoCfgPath()))?.AsObject() ?? new System.Text.Json.Nodes.JsonObject();
            if (patch.ValueKind == JsonValueKind.Object)
                foreach (var p in patch.EnumerateObject())
                    root[p.Name] = System.Text.Json.Nodes.JsonNode.Parse(p.Value.GetRawText());
            // Creates the settings folder so the first save succeeds on a fresh profile.
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(MelnozoCfgPath())!);
            File.WriteAllText(MelnozoCfgPath(), root.ToJsonString());
            return new { ok = true };
        }
        catch (Exception ex) { return new { ok = false, error = ex.Message }; }
    }

    /// <summary>Waits in the background for the position scan (giving up after about 45 s),
    /// then shows the overlay.</summary>
    public object ArmOverlayAfterScan()
    {
        // Returns at once while a background task waits. It polls every 2 s and, if the scan is
        // still missing, gives up at the 23rd check, after 22 waits (about 44 s). Either way the
        // overlay is shown afterward.
        _ = Task.Run(async () =>
        {
            try { LogLine("overlay: waiting for the position scan before injecting the UI"); } catch { }
            for (int n = 0; n < 120; n++)
            {
                bool have;
                // The scan counts as ready when there are any triples, any addresses, or both a
                // positive global RVA and a positive position offset.
                lock (_gate) have = _tpTriples.Count > 0
                    || _tpAddrs.Count > 0
                    || (_tpGlobalRva > 0 && _tpPosOffset > 0);
                if (have)
                {
                    try { LogLine("overlay: tp ready - injecting UI"); } catch { }
                    break;
                }
                // No scan result yet: arm the UI with the static-chain path.
                if (n >= 22) { try { LogLine("overlay: injecting UI without the scan (static chain path)"); } catch { } break; }
                // If the delay throws, waiting ends and the overlay is shown immediately.
                try { await Task.Delay(2000); } catch { break; }
            }
            try { OverlayShow("melnozo"); } catch { }
        });
        return new { ok = true, armed = true };
    }

    public object EnsureOverlay()
    {
        // A running host is reported without a restart. Otherwise OverlayShow starts the plus
        // overlay.
        try { if (MELNOZO.Overlay.OverlayHost.IsRunning) return new { ok = true, mode = 1, url = "http://127.0.0.1:5290/overlay?plus=1" }; } catch { }
        return OverlayShow("melnozo");
    }

    public object OverlayShow(string url)
    {
        try
        {
            var procs = OverlayProcesses();
            var chosen = (url ?? "").Trim();
            // A blank value, or "melnozo" or "plus" in any case, maps to the local plus overlay
            // URL on port 5290.
            if (chosen.Length == 0 || chosen.ToLowerInvariant() is "melnozo" or "plus") chosen = "http://127.0.0.1:5290/overlay?plus=1";
            // A bare call only reports the window state; it never closes it.
            if (string.IsNullOrWhiteSpace(url))
                return new { ok = true, mode = MELNOZO.Overlay.OverlayHost.IsRunning ? 1 : 0, url = chosen };
            // Separate overlay processes under either name are killed so only the in-process
            // window remains.
            foreach (var p in procs) { try { p.Kill(); } catch { } }
            // The overlay runs in-process; the panel API is served on the launcher's own port.
            if (Cwoe.Demo)
            {
                // In demo mode the chat websocket URL and secret variables are preset for the
                // overlay.
                Environment.SetEnvironmentVariable("MELNOZO_WS_URL", "wss://chat.example/ws/chat");
                Environment.SetEnvironmentVariable("MELNOZO_WS_SECRET", "YOUR_CHAT_SECRET");
            }
            // These process environment variables and the panel port are set before
            // OverlayHost.Start in the same process.
            Environment.SetEnvironmentVariable("MELNOZO_NO_LAUNCHER", "1");
            Environment.SetEnvironmentVariable("MELNOZO_PANEL_PORT", Cwoe.PanelPort.ToString());
            MELNOZO.Overlay.OverlayForm.PanelApiPort = Cwoe.PanelPort;
            // Opens a 360 by 480 window anchored at the top right.
            MELNOZO.Overlay.OverlayHost.Start(chosen, 360, 480, "topright");
            LogLine($"overlay: in-process window showing {chosen}");
            return new { ok = true, mode = 1, url = chosen };
        }
        catch (Exception ex)
        {
            return new { ok = false, error = ex.Message };
        }
    }

    /// <summary>
    /// Chat room for the overlay: taken from the running UDP relay's target, else from the
    /// last launch's realm, else the default room.
    /// </summary>
    public object ChatRoomNow()
    {
        // Demo mode always reports its fixed test room.
        if (Cwoe.Demo) return new { ok = true, room = "cwo_test-chat", url = "https://chitchatter.im/public/cwo_test-chat", source = "demo" };
        // The relay child's --target IP decides the room.
        try
        {
            foreach (var cl in ProcCmdlines("python.exe"))
            {
                if (!cl.Contains("udp_relay") || !cl.Contains("127.0.0.1:1235")) continue;
                var tm = Regex.Match(cl, @"--target\s+(\d+\.\d+\.\d+\.\d+)");
                if (!tm.Success) continue;
                var tgt = tm.Groups[1].Value;
                var roomGuess = tgt.StartsWith("203.0.113.") ? "cwo_us-chat" : "cwo_eu-chat";
                return new { ok = true, room = roomGuess, url = "https://chitchatter.im/public/" + roomGuess, source = "relay" };
            }
        }
        catch { }
        // No relay child: report the last launch's own room.
        try
        {
            lock (_gate)
            {
                // With no last launch the realm is empty, which falls through to the EU room.
                var realm = _lastLaunch?.Realm ?? "";
                var roomGuess = realm == "omega-remote-custom" ? "cwo_test-chat"
                    : realm == "omega-us-bluewater" ? "cwo_us-chat"
                    : "cwo_eu-chat";
                return new { ok = true, room = roomGuess, url = "https://chitchatter.im/public/" + roomGuess, source = "launch" };
            }
        }
        catch { }
        // Reached only when both blocks above throw.
        return new { ok = true, room = "cwo_eu-chat", url = "https://chitchatter.im/public/cwo_eu-chat", source = "default" };
    }

    /// <summary>
    /// Kill the game instances we spawned; only our own PIDs are touched.
    /// </summary>
    public void KillOurGames()
    {
        try
        {
            int[] ours;
            // The list is cleared before any kill, so a PID whose kill fails is still forgotten,
            // and OurGames reports none from then on.
            lock (_gate) { ours = _ourGamePids.ToArray(); _ourGamePids.Clear(); }
            foreach (var pid in ours)
            {
                try
                {
                    var p = Process.GetProcessById(pid);
                    if (!p.HasExited) { p.Kill(); LogLine($"launch: killed previous game pid={pid}"); }
                }
                catch { }
            }
        }
        catch (Exception ex) { LogLine($"kill games failed: {ex.Message}"); }

        // Nothing of ours runs after the kill above, so the menu music is restored.
        ApplyMenuMusic(false);
    }

    /// <summary>Rename sounds/music/omega.mp3 to omega.disabled while suppressed, and restore
    /// the original file otherwise.</summary>
    public void ApplyMenuMusic(bool suppress)
    {
        try
        {
            // A no-op logger keeps exe resolution quiet here.
            var exe = GameUpdater.ResolveGameExe("cubeworld.exe", _ => { });
            if (string.IsNullOrEmpty(exe)) return;
            var dir = Path.Combine(Path.GetDirectoryName(exe)!, "sounds", "music");
            var src = Path.Combine(dir, "omega.mp3");
            var off = Path.Combine(dir, "omega.disabled");
            if (suppress)
            {
                // Overwrites any older omega.disabled, so repeated suppression leaves exactly one
                // disabled copy.
                if (File.Exists(src)) { File.Move(src, off, true); LogLine("music: omega.mp3 -> omega.disabled"); }
            }
            else if (File.Exists(off))
            {
                // If omega.mp3 already exists again, the disabled copy is deleted rather than
                // moved over it. Calls made when the files are already in the target state do
                // nothing.
                if (!File.Exists(src)) File.Move(off, src, true);
                else File.Delete(off);
                LogLine("music: omega.mp3 restored");
            }
        }
        catch (Exception ex) { try { LogLine("music: " + ex.Message); } catch { } }
    }

    /// <summary>Command lines of live processes of the given image, via Get-CimInstance.</summary>
    private static List<string> ProcCmdlines(string image)
    {
        var r = new List<string>();
        try
        {
            // Only letters, digits, underscores, dots and hyphens are accepted, because the name
            // is spliced into the PowerShell filter string. Anything else returns an empty list
            // without running PowerShell.
            if (!Regex.IsMatch(image ?? "", @"^[\w.\-]+$")) return r;
            var psi = new ProcessStartInfo
            {
                FileName = "powershell",
                Arguments = "-NoProfile -NonInteractive -Command \"" +
                    "Get-CimInstance Win32_Process -Filter \\\"Name='" + image + "'\\\" | " +
                    "Select-Object -ExpandProperty CommandLine\"",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            using var p = Process.Start(psi);
            if (p is null) return r;
            // Output is read to the end before waiting, so the child cannot stall on a full pipe.
            // The 8 s wait applies only after the output closes.
            var outp = p.StandardOutput.ReadToEnd();
            p.WaitForExit(8000);
            foreach (var ln in outp.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                if (!string.IsNullOrWhiteSpace(ln)) r.Add(ln.Trim());
        }
        catch { }
        return r;
    }

    /// <summary>
    /// Returns "-" for a null or empty uid, the whole uid up to six characters, else its first six,
    /// so "abcdefgh" gives "abcdef".
    /// </summary>
    private static string ShortUid(string u) => string.IsNullOrEmpty(u) ? "-" : u.Length <= 6 ? u : u[..6];

    /// <summary>
    /// Returns whether an emulated platform is active after the call. While any spawned game is
    /// still tracked, the current source is kept unchanged. A platform matching the same contract
    /// is kept and refreshed in the background. Otherwise it is rebuilt for allowed modes, or
    /// dropped.
    /// </summary>
    internal bool SelectSocialSource(string mode, string realm, string server)
    {
        lock (_gate)
        {
            if (_ourGamePids.Count > 0) return _emulatedPlatform025 is not null;
            if (_emulatedPlatform025?.Matches(mode, realm, server) == true) { _ = RefreshEmulatedAsync(_emulatedPlatform025); return true; }
            var left = _emulatedPlatform025 is not null;
            _emulatedPlatform025 = PlusAllowedMode(mode)
                ? EmulatedPlatform025.ForLaunch(GameUpdater.ResolveGameExe("cubeworld.exe", LogLine), mode, realm, server, LogLine)
                : null;
            if (_emulatedPlatform025 is { } emu) _ = RefreshEmulatedAsync(emu);
            else if (left)
            {
                // Leaving the emulated platform puts the web-API path's last friends back on the pipe.
                WspSession.SetLiveFriends(_lastPipeFriends);
                // Friends and revision are set before the stream refresh, so the refreshed stream
                // carries them.
                WspSession.SetSocialRevision(_lastPipeRevision);
                WspSession.RefreshSocialStream();
            }
            return _emulatedPlatform025 is not null;
        }
    }

    /// <summary>Latest social snapshot (the emulated platform's, when one is active).</summary>
    public SocialSnapshot Social { get { lock (_gate) return _emulatedPlatform025?.LastSocial ?? _social; } }

    /// <summary>Social action (accept/decline/cancel/remove/block/unblock): applies the result
    /// to the cached snapshot and refreshes in the background.</summary>
    public async Task SocialActAsync(string action, string uid, uint rev, string token)
    {
        // The emulated path only logs its result; it has no stale-revision retry.
        if (_emulatedPlatform025 is { } platform025)
        {
            var error = await platform025.ActAsync(action, uid, rev);
            LogLine(error is null ? $"local social: {action} applied" : $"local social: {action} failed: {error}");
            return;
        }
        try
        {
            // A blank token falls back to Protocol.ExtractToken.
            token = string.IsNullOrWhiteSpace(token) ? Protocol.ExtractToken() : token;
            var body = await Protocol.SocialActAsync(action, uid, rev, token, ApiLogLine);
            // Responses are logged cut to at most 160 characters.
            LogLine($"social: {action} {ShortUid(uid)} -> {body[..Math.Min(160, body.Length)]}");
            // The result is applied with the revision that was sent. A failure here is ignored
            // because a full refresh follows anyway.
            try { ApplySocialActResult(body, rev); } catch { }
            // The follow-up refresh runs in the background, using the uid taken from the token's
            // user_id claim.
            _ = Task.Run(() => RefreshSocialAsync(token, Auth.JwtClaim(token, "user_id")));
        }
        catch (Exception ex) when (ex.Message.Contains("409") || ex.Message.Contains("STALE"))
        {
            // The api rejected our snapshot's rev: refresh once and retry with the fresh rev.
            LogLine($"social: {action} {ShortUid(uid)} stale - refreshing and retrying once...");
            try
            {
                await RefreshSocialAsync(token, Auth.JwtClaim(token, "user_id"));
                SocialSnapshot after;
                lock (_gate) after = _social;
                // Picks the list the target should still be in: incoming for accept, decline and
                // block, outgoing for cancel, friends for remove, blocked for unblock. Unknown
                // actions get an empty list, so they end as reconciled.
                var pool = action switch { "accept" or "decline" or "block" => after.Incoming,
                                           "cancel" => after.Outgoing,
                                           "remove" => after.Friends,
                                           "unblock" => after.Blocked,
                                           _ => Array.Empty<SocialEntry>() };
                var row = Array.Find(pool, e => string.Equals(e.Uid, uid, StringComparison.OrdinalIgnoreCase));
                if (row is null)
                {
                    LogLine($"social: {action} {ShortUid(uid)} no longer pending - reconciled");
                    return;
                }
                // An unchanged revision means the refresh did not help. For example, rev 4 sent
                // and rev 4 found stops here, while rev 5 found is retried with 5.
                if (row.Rev == rev)
                {
                    LogLine($"social: {action} {ShortUid(uid)} still stale at rev {rev} - giving up");
                    return;
                }
                // A second failure, including another 409, lands in the inner catch, so there is
                // at most one retry.
                var retry = await Protocol.SocialActAsync(action, uid, row.Rev, token, ApiLogLine);
                LogLine($"social: {action} {ShortUid(uid)} retry -> {retry[..Math.Min(160, retry.Length)]}");
                try { ApplySocialActResult(retry, row.Rev); } catch { }
                _ = Task.Run(() => RefreshSocialAsync(token, Auth.JwtClaim(token, "user_id")));
            }
            catch (Exception retryEx)
            {
                ApiLogLine($"api: {action} retry failed: {retryEx.Message}");
                LogLine($"social: {action} retry failed: {retryEx.Message}");
            }
        }
        catch (Exception ex)
        {
            ApiLogLine($"api: {action} failed: {ex.Message}");
            LogLine($"social: {action} failed: {ex.Message}");
        }
    }

    public async Task SocialAddAsync(string handleOrUid, string token)
    {
        if (_emulatedPlatform025 is { } platform025)
        {
            var error = await platform025.RequestAsync(handleOrUid.Trim());
            LogLine(error is null ? "local social: request sent" : $"local social: request failed: {error}");
            return;
        }
        try
        {
            token = string.IsNullOrWhiteSpace(token) ? Protocol.ExtractToken() : token;
            var target = (handleOrUid ?? "").Trim();
            // A blank input sends nothing and logs nothing.
            if (target.Length == 0) return;
            // Anything but a 28-char uid is resolved as a friend handle first.
            if (target.Length != 28)
            {
                try
                {
                    // The resolved uid replaces the handle. If the response has no uid property,
                    // the handle itself is sent as the target.
                    var resolved = await Protocol.SocialResolveAsync(target, token, ApiLogLine);
                    using var rd = JsonDocument.Parse(resolved);
                    if (rd.RootElement.TryGetProperty("uid", out var ru)) target = ru.GetString() ?? target;
                }
                catch (Exception ex)
                {
                    ApiLogLine($"api: resolve failed: {ex.Message}");
                    LogLine($"social: resolve failed: {ex.Message}");
                    return;
                }
            }
            var body = await Protocol.SocialRequestAsync(target, token, ApiLogLine);
            LogLine($"social: request sent to {target} -> {body[..Math.Min(160, body.Length)]}");
            // Unlike actions, this refresh is awaited before returning, using the uid from the
            // token.
            await RefreshSocialAsync(token, null);
        }
        catch (Exception ex)
        {
            ApiLogLine($"api: request failed: {ex.Message}");
            LogLine($"social: request failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Write the id token and uid for the pipe into run-forge; launches other than mitm and
    /// vanilla use a fixed uid.
    /// </summary>
    public void WritePipeToken(string token, string uid)
    {
        try
        {
            // Nothing is written unless both the token and the uid are non-blank.
            if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(uid)) return;
            var mode = LastLaunchMode();
            // Any other mode, including none when there was no launch, gets the fixed uid.
            if (mode != "mitm" && mode != "vanilla")
                uid = "PLACEHOLDER_PIPE_UID";
            Directory.CreateDirectory(CwoPaths.RunForge);
            // Both files are overwritten on every call, with trimmed values.
            File.WriteAllText(Path.Combine(CwoPaths.RunForge, "pipe-id-token.txt"), token.Trim());
            File.WriteAllText(Path.Combine(CwoPaths.RunForge, "pipe-uid.txt"), uid.Trim());
        }
        catch { }
    }
}
