/*
 * Stores and serves player positions for a game tool: it reads the live position from the running
 * game process's memory, falls back to the game's cfg, and keeps named warps and named map origins
 * in JSON files. The memory read finds the game module's base address, follows a pointer at a
 * global offset to an arena, then scans around a hint offset for a tagged frame holding three
 * float64 coordinates. Warp and origin commands load a whole file, change it and write it back
 * inside _warpGate, so concurrent commands don't lose each other's edits. In demo builds warps
 * have a user tier and a server-synced public tier, while native builds keep one flat file. The
 * file also sends friend requests and offers a debug memory read and a hang check.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace IxnoRa;

public sealed partial class GameService
{
    /// <summary>
    /// Native builds keep warps under the user's local application data, and demo builds keep them
    /// beside the executable in a text-named file that holds JSON. LoadWarps reads this path in the
    /// flat format and LoadWarpsDoc reads it in the tiered format.
    /// </summary>
    private static string WarpsPath => !IxnoRa.Blazor.Cwoe.Demo
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lanvono", "CubeWorldOmega", "warps.json")
        : Path.Combine(AppContext.BaseDirectory, "warps.txt");

    /// <summary>
    /// The older flat warps file beside the executable, read only by the demo migration in
    /// LoadWarpsDoc.
    /// </summary>
    private static string LegacyWarpsJson => Path.Combine(AppContext.BaseDirectory, "warps.json");

    /// <summary>
    /// Plausibility bounds for the live read: x and y must be between 1025 and about 4.29e9
    /// inclusive, and z strictly between 0 and 100000. For example, (40000, 52000, 64) passes,
    /// while any triple with z = 0 or x = 1000 is rejected.
    /// </summary>
    private static bool TpPlausiblePos(double x, double y, double z)
        => x >= 1025 && x <= 4.29496627e+09 && y >= 1025 && y <= 4.29496627e+09 && z > 0 && z < 100000;

    /// <summary>
    /// Returns true only when a memory read produced a triple that passes TpPlausiblePos. Every
    /// failure, including an exception, returns false with zeros, so TpCurrentPos can fall back to
    /// the cfg.
    /// </summary>
    private bool TpLivePos(int pid, out double x, out double y, out double z)
    {
        x = y = z = 0;
        try
        {
            long modBase;
            // The module base is cached per process id under _gate, so a different pid forces a
            // fresh module lookup.
            lock (_gate) { modBase = _tpModPid == pid ? _tpModBase : 0; }
            if (modBase == 0)
            {
                try
                {
                    using var p = Process.GetProcessById(pid);
                    // Takes the base of the first loaded module whose name starts with the game's
                    // prefix. Enumeration errors leave modBase at 0, and the method then returns
                    // false.
                    foreach (ProcessModule m in p.Modules)
                    {
                        if ((m.ModuleName ?? "").StartsWith("cubeworld-", StringComparison.OrdinalIgnoreCase)) { modBase = m.BaseAddress.ToInt64(); break; }
                    }
                }
                catch { }
                if (modBase != 0) { lock (_gate) { _tpModPid = pid; _tpModBase = modBase; } }
            }
            if (modBase == 0) return false;

            // The learned global RVA and position offset take precedence when positive; otherwise
            // the fixed fallbacks are used.
            long global = _tpGlobalRva > 0 ? _tpGlobalRva : 0x57DEC0; // default
            long hint   = _tpPosOffset > 0 ? _tpPosOffset : 0xFA867A8; // default
            // From here on, the handle is closed in the finally below on every path.
            var h = TpOpenProcess(PROCESS_VM_READ | PROCESS_QUERY_INFORMATION, false, (uint)pid); // query + read access
            if (h == nint.Zero) return false;
            try
            {
                var ptrb = new byte[8];
                // The 8 bytes at module base + global are the arena pointer; a short read ends the
                // attempt.
                if (!TpRead(h, (nint)(modBase + global), ptrb, 8, out int got) || got != 8) return false;
                long arena = BitConverter.ToInt64(ptrb, 0);
                // Null or very low pointer values are rejected before any arena read.
                if (arena <= 0x10000) return false;

                // Directed scan of `hint ± 768B` for tagged character frames, nearest to the hint first.
                byte[] tb = new byte[32];
                // Candidates arrive nearest-first, so the first plausible hit is the one closest
                // to the hint offset.
                foreach (long off in TpArenaCandidates(h, arena, hint))
                {
                    // Reading from off − 8 puts the tag word in bytes 0–7 and x, y, z at bytes 8,
                    // 16 and 24, so x sits exactly at arena + off. This read is separate from the
                    // scan, so the triple is checked again.
                    if (TpRead(h, (nint)(arena + off - 8), tb, 32, out int n2) && n2 == 32)
                    {
                        double cx = BitConverter.ToDouble(tb, 8), cy = BitConverter.ToDouble(tb, 16), cz = BitConverter.ToDouble(tb, 24);
                        if (TpPlausiblePos(cx, cy, cz)) { x = cx; y = cy; z = cz; return true; }
                    }
                }
                // Last resort: the narrower triple scan. The offset it finds is deliberately NOT learned.
                if (TpArenaTriple(h, arena, hint, out _, out double ox, out double oy, out double oz)
                    && TpPlausiblePos(ox, oy, oz))
                { x = ox; y = oy; z = oz; return true; }
            }
            finally { TpCloseHandle(h); }
        }
        catch { }
        return false;
    }

    private bool TpCurrentPos(out double x, out double y, out double z)
        => TpCurrentPos(out x, out y, out z, out _);

    /// <summary>
    /// Works like the three-output overload but also reports which source answered: "memory" for a
    /// live read, "cfg" for the config fallback, or empty on failure. Exceptions from either step
    /// return false.
    /// </summary>
    private bool TpCurrentPos(out double x, out double y, out double z, out string source)
    {
        x = y = z = 0;
        source = "";
        try
        {
            // A pid of 0 or less means no running game, so only the cfg is tried.
            int pid = TpPid();
            if (pid > 0 && TpLivePos(pid, out x, out y, out z)) { source = "memory"; return true; }
            var cfg = TpReadCfg();
            if (cfg is { } c) { x = c.x; y = c.y; z = c.z; source = "cfg"; return true; }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Loads the flat name → [x, y, z] map used by native builds. A missing file or JSON null gives
    /// an empty case-insensitive map.
    /// </summary>
    private static Dictionary<string, double[]> LoadWarps()
    {
        try
        {
            if (!File.Exists(WarpsPath)) return new(StringComparer.OrdinalIgnoreCase);
            // The deserializer returns a case-sensitive map, so it is copied under
            // OrdinalIgnoreCase. Keys that differ only in case make that copy throw. A file that
            // cannot be read throws to the caller, so no save replaces it with an empty map.
            var d = JsonSerializer.Deserialize<Dictionary<string, double[]>>(File.ReadAllText(WarpsPath));
            return d == null ? new(StringComparer.OrdinalIgnoreCase)
                             : new Dictionary<string, double[]>(d, StringComparer.OrdinalIgnoreCase);
        }
        catch when (!File.Exists(WarpsPath)) { return new(StringComparer.OrdinalIgnoreCase); }
    }

    /// <summary>
    /// Write failures throw to the caller, so a lost save is not reported as done.
    /// </summary>
    private static void SaveWarps(Dictionary<string, double[]> w)
    {
        // Creates the folder on the first save, then writes the entire map, replacing the file.
        Directory.CreateDirectory(Path.GetDirectoryName(WarpsPath)!);
        File.WriteAllText(WarpsPath, JsonSerializer.Serialize(w,
            new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Returns an anonymous result with ok and, on failure, error. Every exception becomes an error
    /// result, so callers never see a throw.
    /// </summary>
    public async Task<object?> FriendRequest(string uid, string name)
    {
        try
        {
            // This check runs before any network call; name is used only in messages.
            if (string.IsNullOrWhiteSpace(uid))
                return new { ok = false, error = $"no uid resolved for '{name}'" };

            // When the emulated platform is present, the friend request goes through it;
            // a null result means success.
            var emu = _emulatedPlatform025;
            if (emu is not null)
            {
                // The uid is trimmed before sending, but the untrimmed uid is echoed back. A
                // non-null emuResult becomes the error text.
                var emuResult = await emu.RequestAsync(uid.Trim(), name);
                return new { ok = emuResult is null, uid, name, error = emuResult };
            }

            // Without a session token the request is refused locally instead of being sent.
            var token = Protocol.ExtractToken();
            if (string.IsNullOrWhiteSpace(token))
                return new { ok = false, error = "not signed in to Lanvono (friend requests need a session)" };
            // LogLine is passed in for protocol logging. The success line is written only after
            // the await returns without throwing.
            var result = await Protocol.SocialRequestAsync(uid.Trim(), token, LogLine);
            LogLine($"friend: request -> {name} ({uid}) ok");
            return new { ok = true, uid, name, result };
        }
        catch (Exception ex)
        {
            // Logging is guarded so a failing logger can't replace the original error result.
            try { LogLine("friend: " + ex.Message); } catch { }
            return new { ok = false, error = ex.Message };
        }
    }

    // ----- origins: named map origins keyed by their face value -----
    private static string OriginsPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     "Lanvono", "CubeWorldOmega", "origins.json");

    /// <summary>
    /// Follows the same load rules as LoadWarps: a missing file or JSON null gives an empty map,
    /// keys become case-insensitive, and a read failure on an existing file throws.
    /// </summary>
    private static Dictionary<string, double[]> LoadOrigins()
    {
        try
        {
            if (!File.Exists(OriginsPath)) return new(StringComparer.OrdinalIgnoreCase);
            var d = JsonSerializer.Deserialize<Dictionary<string, double[]>>(File.ReadAllText(OriginsPath));
            return d == null ? new(StringComparer.OrdinalIgnoreCase)
                             : new Dictionary<string, double[]>(d, StringComparer.OrdinalIgnoreCase);
        }
        catch when (!File.Exists(OriginsPath)) { return new(StringComparer.OrdinalIgnoreCase); }
    }

    /// <summary>
    /// Rewrites the whole origins file, creating the directory if it is absent.
    /// </summary>
    private static void SaveOrigins(Dictionary<string, double[]> o)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(OriginsPath)!);
        File.WriteAllText(OriginsPath,
            JsonSerializer.Serialize(o, new JsonSerializerOptions { WriteIndented = true }));
    }

    // face values are 8 hex digits; /origin lookups are case-insensitive
    private static string NormOrigin(string v) => (v ?? "").Trim().ToUpperInvariant().Length == 8
        ? (v ?? "").Trim().ToUpperInvariant()
        : (v ?? "").Trim().ToUpperInvariant().PadLeft(8, '0');

    /// <summary>Every sampled map origin: face + the position where it was saved (for /origins).</summary>
    public object OriginsList()
    {
        // Loads under _warpGate so a listing can't interleave with an OriginAdd or OriginDelete
        // rewrite. Missing coordinates show as 0, and entries are sorted by face value.
        lock (_warpGate)
            return new { ok = true, origins = LoadOrigins()
                .Select(kv => new { value = kv.Key,
                    x = kv.Value.Length > 0 ? kv.Value[0] : 0,
                    y = kv.Value.Length > 1 ? kv.Value[1] : 0,
                    z = kv.Value.Length > 2 ? kv.Value[2] : 0 })
                .OrderBy(o => o.value).ToArray() };
    }

    /// <summary>Save the current position as a map origin, keyed by the sampled face value.</summary>
    public object OriginAdd(string value)
    {
        // For example, " ab12 " becomes "0000AB12", while a 9-character input stays 9 characters
        // and fails the length check. Only the length is checked, not the characters.
        var v = NormOrigin(value);
        if (v.Length != 8) return new { ok = false, error = "usage: /originadd <8 hex digits>" };
        // The position is read before the lock is taken, so the lock isn't held during the memory
        // or cfg read.
        if (!TpCurrentPos(out double x, out double y, out double z, out var src))
            return new { ok = false, error = "no position available (be in-world)" };
        lock (_warpGate)
        {
            var o = LoadOrigins();
            // Coordinates are rounded to whole units (40012.6 becomes 40013), and an existing
            // entry for the same face value is overwritten.
            o[v] = new[] { Math.Round(x), Math.Round(y), Math.Round(z) };
            SaveOrigins(o);
            return new { ok = true, value = v, x = Math.Round(x), y = Math.Round(y), z = Math.Round(z), count = o.Count, source = src };
        }
    }

    /// <summary>
    /// Normalizes the value like OriginAdd but skips the length check. An unknown value returns an
    /// error without writing.
    /// </summary>
    public object OriginDelete(string value)
    {
        var v = NormOrigin(value);
        lock (_warpGate)
        {
            var o = LoadOrigins();
            // Nothing is saved when the key is absent, so a miss leaves the file untouched.
            if (!o.Remove(v)) return new { ok = false, error = $"no origin {v}" };
            SaveOrigins(o);
            return new { ok = true, value = v, count = o.Count };
        }
    }

    /// <summary>Resolve an origin to its position (error when not sampled yet).</summary>
    public object OriginLookup(string value)
    {
        var v = NormOrigin(value);
        lock (_warpGate)
        {
            // The key is normalized and compared case-insensitively, so "ab12" finds "0000AB12".
            if (!LoadOrigins().TryGetValue(v, out var p))
                return new { ok = false, value = v, error = $"origin {v} not sampled yet (set it in-game, then /originadd {v})" };
            return new { ok = true, value = v,
                x = p[0], y = p[1], z = p.Length > 2 ? p[2] : 0 };
        }
    }

    /// <summary>
    /// Loads the tiered warps format used by demo builds. An existing file with a non-null document
    /// wins; its tiers are copied into case-insensitive maps, and a missing tier becomes empty.
    /// </summary>
    private static WarpsDoc LoadWarpsDoc()
    {
        try
        {
            if (File.Exists(WarpsPath))
            {
                var d = JsonSerializer.Deserialize<WarpsDoc>(File.ReadAllText(WarpsPath));
                if (d != null)
                    return new WarpsDoc
                    {
                        Public = new Dictionary<string, double[]>(d.Public ?? new(), StringComparer.OrdinalIgnoreCase),
                        User = new Dictionary<string, double[]>(d.User ?? new(), StringComparer.OrdinalIgnoreCase)
                    };
            }
            // one-time migration of the old flat warps.json into the user tier
            if (IxnoRa.Blazor.Cwoe.Demo && File.Exists(LegacyWarpsJson))
            {
                // Runs when the tiered file is absent or holds JSON null. The legacy entries are
                // returned as the user tier without being written, and they reach the tiered file
                // on the next SaveWarpsDoc. An empty legacy map is ignored.
                var flat = JsonSerializer.Deserialize<Dictionary<string, double[]>>(File.ReadAllText(LegacyWarpsJson));
                if (flat is { Count: > 0 })
                    return new WarpsDoc { User = new Dictionary<string, double[]>(flat, StringComparer.OrdinalIgnoreCase) };
            }
        }
        // A warps file that cannot be read throws to the caller; an unreadable legacy file alone
        // gives an empty doc.
        catch when (!File.Exists(WarpsPath)) { }
        return new WarpsDoc();
    }

    /// <summary>
    /// Serializes both tiers together, so every save rewrites the cached public tier along with the
    /// user warps.
    /// </summary>
    private static void SaveWarpsDoc(WarpsDoc d)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(WarpsPath)!);
        File.WriteAllText(WarpsPath, JsonSerializer.Serialize(d,
            new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>The /warps merge: the public tier wins on a name clash.</summary>
    private static Dictionary<string, (double[] xyz, bool isPublic)> UnionWarps(WarpsDoc d)
    {
        // For example, a user "Home" and a public "home" collapse into one entry marked public.
        // This happens because public entries are assigned after user ones in a case-insensitive
        // map.
        var merged = new Dictionary<string, (double[], bool)>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in d.User) merged[kv.Key] = (kv.Value, false);
        foreach (var kv in d.Public) merged[kv.Key] = (kv.Value, true);
        return merged;
    }

    /// <summary>Pull the public tier from the shared server (demo only).</summary>
    private async Task RefreshPublicWarpsAsync()
    {
        // Native builds have no public tier, so no request is made.
        if (!IxnoRa.Blazor.Cwoe.Demo) return;
        try
        {
            // The fetch happens outside _warpGate, so a slow server doesn't block warp commands.
            var body = await _warpsHttp.GetStringAsync(WarpsApiBase);
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            var pub = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
            if (root.TryGetProperty("warps", out var warps) && warps.ValueKind == JsonValueKind.Array)
                foreach (var w in warps.EnumerateArray())
                {
                    // Names are trimmed and blank names dropped, entries missing any of x, y or z
                    // are skipped, and a later duplicate name replaces an earlier one. A
                    // non-numeric coordinate throws and aborts the whole sync, which leaves the
                    // cache as it was.
                    var name = (w.TryGetProperty("name", out var n) ? n.GetString() : null)?.Trim() ?? "";
                    if (name.Length == 0) continue;
                    if (w.TryGetProperty("x", out var x) && w.TryGetProperty("y", out var y)
                        && w.TryGetProperty("z", out var z))
                        pub[name] = new[] { x.GetDouble(), y.GetDouble(), z.GetDouble() };
                }
            lock (_warpGate)
            {
                // The file is reloaded under the lock and only the public tier is replaced, so
                // user warps saved while the request was in flight are kept.
                var doc2 = LoadWarpsDoc();
                doc2.Public = pub;
                SaveWarpsDoc(doc2);
            }
            // Logger failures are swallowed so they don't reach the sync-failure handler after the
            // save succeeded.
            try { LogLine($"warp: synced {pub.Count} public warps from the server"); } catch { }
        }
        catch (Exception ex)
        {
            // offline tolerant: the previous public cache stays in force
            try { LogLine("warp: server sync failed (" + ex.Message + ") - keeping cached public list"); } catch { }
        }
    }

    /// <summary>
    /// With refresh set, the public tier is synced first; a failed sync still lists the cached
    /// tiers.
    /// </summary>
    public async Task<object?> WarpsList(bool refresh = false)
    {
        if (refresh) await RefreshPublicWarpsAsync();
        lock (_warpGate)
        {
            // Native builds list the flat file, with missing coordinates shown as 0 and entries
            // sorted by name.
            if (!IxnoRa.Blazor.Cwoe.Demo)
                return new { ok = true, warps = LoadWarps().Select(kv => new
                {
                    name = kv.Key, x = kv.Value.Length > 0 ? kv.Value[0] : 0,
                    y = kv.Value.Length > 1 ? kv.Value[1] : 0,
                    z = kv.Value.Length > 2 ? kv.Value[2] : 0
                }).OrderBy(w => w.name).ToArray() };
            // Demo builds list the merged tiers, each entry tagged public or user, and count is
            // the merged size.
            var merged = UnionWarps(LoadWarpsDoc());
            return new
            {
                ok = true, count = merged.Count, warps = merged.Select(kv => new
                {
                    name = kv.Key, x = kv.Value.xyz.Length > 0 ? kv.Value.xyz[0] : 0,
                    y = kv.Value.xyz.Length > 1 ? kv.Value.xyz[1] : 0,
                    z = kv.Value.xyz.Length > 2 ? kv.Value.xyz[2] : 0,
                    tier = kv.Value.isPublic ? "public" : "user"
                }).OrderBy(w => w.name).ToArray()
            };
        }
    }

    public object WarpAdd(string name)
    {
        // Null becomes empty, and the name is trimmed and cut to its first 32 characters, so a
        // 40-character name is saved under its first 32.
        name = (name ?? "").Trim();
        if (name.Length == 0) return new { ok = false, error = "usage: /addwarp <name>" };
        if (name.Length > 32) name = name.Substring(0, 32);
        // The position is taken before locking and then rounded the same way OriginAdd rounds.
        if (!TpCurrentPos(out double x, out double y, out double z, out var src))
            return new { ok = false, error = "no position available (be in-world)" };
        var xyz = new[] { Math.Round(x), Math.Round(y), Math.Round(z) };
        int total;
        lock (_warpGate)
        {
            // In-game /addwarp saves to the USER tier in demo;
            // the native build keeps its single local warps file.
            if (IxnoRa.Blazor.Cwoe.Demo)
            {
                var doc = LoadWarpsDoc();
                // Overwrites any user warp with the same name regardless of case. A same-named
                // public warp still wins in listings.
                doc.User[name] = xyz;
                SaveWarpsDoc(doc);
                // In demo builds the reported count is the merged total of both tiers.
                total = UnionWarps(doc).Count;
            }
            else
            {
                var w = LoadWarps();
                w[name] = xyz;
                SaveWarps(w);
                total = w.Count;
            }
            // Logging happens inside the lock; logger failures are swallowed so the saved warp is
            // still reported.
            try { LogLine($"warp: '{name}' saved at {Math.Round(x)} {Math.Round(y)} {Math.Round(z)} (source: {src})"); } catch { }
        }
        return new { ok = true, name, x = Math.Round(x), y = Math.Round(y), z = Math.Round(z), count = total, source = src };
    }

    public object WarpDelete(string name)
    {
        // Names are trimmed but not truncated here, and the lookup ignores case.
        name = (name ?? "").Trim();
        if (name.Length == 0) return new { ok = false, error = "usage: /delwarp <name>" };
        bool removed, isPublic;
        int total;
        lock (_warpGate)
        {
            if (IxnoRa.Blazor.Cwoe.Demo)
            {
                // Public-tier warps are server-managed: the game cannot mutate the shared list.
                var doc = LoadWarpsDoc();
                // Only the user tier is edited. isPublic is set only when no user warp was removed
                // and a public one has that name, which turns the result into a refusal.
                removed = doc.User.Remove(name);
                isPublic = !removed && doc.Public.ContainsKey(name);
                // The document is written back even when nothing was removed.
                SaveWarpsDoc(doc);
                total = UnionWarps(doc).Count;
            }
            else
            {
                var w = LoadWarps();
                removed = w.Remove(name);
                isPublic = false;
                SaveWarps(w);
                total = w.Count;
            }
        }
        // These checks run after the lock is released, and the public case is reported before the
        // plain miss.
        if (isPublic)
            return new { ok = false, error = $"'{name}' is a public warp managed on the server - only your own warps can be deleted" };
        if (!removed) return new { ok = false, error = $"no warp named '{name}'" };
        return new { ok = true, name, count = total };
    }

    /// <summary>
    /// Read player position. Preference order:
    ///  1. Live memory read from the running game process.
    ///  2. The game's cfg (x, y, z) when no live read is possible.
    /// Tile coordinates are the position divided by 16.
    /// </summary>
    public object? TpPos()
    {
        try
        {
            // Follows the same order as TpCurrentPos but labels a live read "arena" and adds tile
            // coordinates: x = 40000 gives tx = 2500. An exception returns its type name and
            // message.
            int pid = TpPid();
            if (pid > 0 && TpLivePos(pid, out double lx, out double ly, out double lz))
                return new { ok = true, x = lx, y = ly, z = lz, source = "arena", tx = lx / 16.0, ty = ly / 16.0 };
            var cfg = TpReadCfg();
            if (cfg is { } c)
                return new { ok = true, x = c.x, y = c.y, z = c.z, source = "cfg", tx = c.x / 16.0, ty = c.y / 16.0 };
            return new { ok = false, error = "no position available (game not running and no cfg)" };
        }
        catch (Exception ex) { return new { ok = false, error = ex.GetType().Name + ": " + ex.Message }; }
    }

    /// <summary>
    /// Scan `hint - 256B .. hint + 512B` for a frame tagged 0x01 four bytes before a plausible
    /// float64 position triple, and report the one nearest to the hint with its offset.
    /// </summary>
    private bool TpArenaTriple(nint h, long arena, long hintOffset, out long offset,
        out double x, out double y, out double z)
    {
        offset = 0;
        x = y = z = 0;
        // The 768-byte window starts 256 bytes before the hint and covers hint − 256 to hint +
        // 512. Reading fewer than 256 bytes counts as failure.
        long start = arena + hintOffset - 256;
        byte[] buf = new byte[768];
        if (!TpRead(h, (nint)start, buf, buf.Length, out int n) || n < 256) return false;

        long best = long.MaxValue;
        // Scanning in steps of 4 from s = 4 keeps the tag byte at s − 4 inside the buffer, and s +
        // 24 ≤ n keeps all three doubles within the bytes actually read.
        for (int s = 4; s + 24 <= n; s += 4)
        {
            if (buf[s - 4] != 0x01) continue;
            double ax = BitConverter.ToDouble(buf, s);
            double ay = BitConverter.ToDouble(buf, s + 8);
            double az = BitConverter.ToDouble(buf, s + 16);
            if (ax < 1025 || ax > 4.29496627e+09 || ay < 1025 || ay > 4.29496627e+09
                || az <= 0 || az > 100000) continue;
            // Maps the buffer index back to an arena offset: s = 260 gives hint + 4, at distance
            // 4. The strict comparison keeps the earlier offset on a tie.
            long off = hintOffset - 256 + s;
            long d = Math.Abs(off - hintOffset);
            if (d < best) { best = d; offset = off; x = ax; y = ay; z = az; }
        }
        // best stays at long.MaxValue only when no slot passed, which signals no match.
        return best != long.MaxValue;
    }

    /// <summary>
    /// Look around the hint for a triple of 32.32 fixed-point values whose x/y lie within
    /// 64 units of the given position, and report the offset nearest to the hint.
    /// </summary>
    private bool TpArenaMirror(nint h, long arena, long hintOffset, double x, double y, out long offset)
    {
        // Values are 32.32 fixed point, so dividing the raw integer by 2^32 gives the coordinate;
        // for example, raw 0x00009C4000000000 gives 40000.
        const double CodeScale = 4.294967296e+09; // 2^32
        offset = 0;
        // The 1024-byte window covers hint − 512 to hint + 512 and is scanned in 8-byte steps with
        // no tag test.
        long start = arena + hintOffset - 512;
        byte[] buf = new byte[1024];
        if (!TpRead(h, (nint)start, buf, buf.Length, out int n) || n < 256) return false;

        long best = long.MaxValue;
        for (int s = 0; s + 24 <= n; s += 8)
        {
            // x and y are read unsigned and z signed. x and y must lie within 64 units of the
            // given position before z is read.
            double fx = BitConverter.ToUInt64(buf, s) / CodeScale;
            double fy = BitConverter.ToUInt64(buf, s + 8) / CodeScale;
            if (Math.Abs(fx - x) > 64 || Math.Abs(fy - y) > 64) continue;
            double z = BitConverter.ToInt64(buf, s + 16) / CodeScale;
            // These bounds are exclusive and slightly narrower than TpPlausiblePos: x and y must
            // be strictly between 1024 and about 4.294966e9.
            if (z <= 0 || z >= 100000 || fx <= 1024 || fx >= 4.294966271e+09 || fy <= 1024 || fy >= 4.294966271e+09) continue;
            long off = hintOffset - 512 + s;
            long d = Math.Abs(off - hintOffset);
            // Only the offset is reported: the one nearest the hint, with the earlier one winning
            // ties.
            if (d < best) { best = d; offset = off; }
        }
        return best != long.MaxValue;
    }

    /// <summary>
    /// Character-frame candidates: scan ±768B around the hint for a 0x01 tag four bytes
    /// before a plausible float64 position triple; up to 8 hits, nearest to the hint first.
    /// </summary>
    private List<long> TpArenaCandidates(nint h, long arena, long hintOffset)
    {
        var hits = new List<(long dist, long off)>();
        // The window covers hint − 768 to hint + 768 (1536 bytes) and uses the same tag and
        // plausibility test as TpArenaTriple.
        long start = arena + hintOffset - 768;
        byte[] buf = new byte[1536];
        if (!TpRead(h, (nint)start, buf, buf.Length, out int n) || n < 256) return new List<long>();

        for (int s = 4; s + 24 <= n; s += 4)
        {
            if (buf[s - 4] != 0x01) continue;
            double ax = BitConverter.ToDouble(buf, s);
            double ay = BitConverter.ToDouble(buf, s + 8);
            double az = BitConverter.ToDouble(buf, s + 16);
            if (ax < 1025 || ax > 4.29496627e+09 || ay < 1025 || ay > 4.29496627e+09
                || az <= 0 || az > 100000) continue;
            // For example, s = 772 maps to hint + 4 at distance 4, which sorts ahead of s = 760 at
            // hint − 8 (distance 8).
            long off = hintOffset - 768 + s;
            hits.Add((Math.Abs(off - hintOffset), off));
        }
        // OrderBy is stable, so equal distances keep scan order with the lower offset first. At
        // most 8 offsets are returned, and a failed read returns an empty list.
        return hits.OrderBy(x => x.dist).Select(x => x.off).Take(8).ToList();
    }

    /// <summary>Acceptance check: after a short settle the current position must match
    /// the given x/y (within 8 units) on two consecutive reads.</summary>
    private bool TpArenaAccept(double x, double y)
    {
        // Blocks the calling thread: a 700 ms settle, then up to 10 reads 200 ms apart, so a
        // failure takes about 2.7 s.
        System.Threading.Thread.Sleep(700);
        int agree = 0;
        for (int i = 0; i < 10; i++)
        {
            try
            {
                // A miss, a far position or an exception resets the streak, so only two agreeing
                // reads in a row pass. The position may come from memory or the cfg.
                if (TpCurrentPos(out double px, out double py, out _) && Math.Abs(px - x) <= 8 && Math.Abs(py - y) <= 8) agree++;
                else agree = 0;
                if (agree >= 2) return true;
            }
            catch { agree = 0; }
            System.Threading.Thread.Sleep(200);
        }
        return false;
    }

    /// <summary>
    /// Cheap revalidation of the learned offsets: follow module base + global → arena ptr
    /// and check that the frame at the learned offset is tagged and holds a plausible x/y.
    /// </summary>
    private bool TpOffsetsValid(int pid)
    {
        // Without learned offsets there is nothing to check. Unlike TpLivePos, no fallback values
        // are used, and the module base is looked up without the cache.
        if (_tpGlobalRva <= 0 || _tpPosOffset <= 0) return false;
        try
        {
            long modBase = 0;
            using (var p = Process.GetProcessById(pid))
                foreach (ProcessModule m in p.Modules)
                {
                    if ((m.ModuleName ?? "").StartsWith("cubeworld-", StringComparison.OrdinalIgnoreCase))
                    { modBase = m.BaseAddress.ToInt64(); break; }
                }
            if (modBase == 0) return false;
            nint h = TpOpenProcess(PROCESS_VM_READ | PROCESS_QUERY_INFORMATION, false, (uint)pid);
            if (h == nint.Zero) return false;
            try
            {
                var buf = new byte[40];
                if (!TpRead(h, (nint)(modBase + _tpGlobalRva), buf, 8, out int got) || got != 8) return false;
                long arena = BitConverter.ToInt64(buf, 0);
                if (arena <= 0x10000) return false;
                // Reads 40 bytes from pos − 8. The tag byte at index 4 sits at pos − 4, the same
                // place the scans test, and x and y are at bytes 8 and 16; z is read but not
                // checked.
                if (!TpRead(h, (nint)(arena + _tpPosOffset - 8), buf, 40, out int n) || n != 40) return false;
                if (buf[4] != 0x01) return false; // frame tag
                double cx = BitConverter.ToDouble(buf, 8), cy = BitConverter.ToDouble(buf, 16), cz = BitConverter.ToDouble(buf, 24);
                // These bounds are exclusive, so 1024 fails here while 1025 passes.
                return cx > 1024 && cx < 4.29496627e+09 && cy > 1024 && cy < 4.29496627e+09;
            }
            finally { TpCloseHandle(h); }
        }
        catch { return false; }
    }

    /// <summary>True when the running game's window is not responding to Windows.
    /// Used as an overlay preflight.</summary>
    public bool GameHung()
    {
        try
        {
            // No running game, or no main window found, returns false, so a missing window is
            // never reported as hung.
            int pid = TpPid();
            if (pid <= 0) return false;
            nint hwnd = nint.Zero;
            try { hwnd = GameWatcher.FindMainWindow(pid); } catch { }
            if (hwnd == nint.Zero) return false;   // no window found — cannot attest a hang
            // Uses the Windows hang test on the game's main window.
            return IsHungAppWindow(hwnd);
        }
        catch { return false; }
    }

    /// <summary>Debug: read raw bytes at a delta from the learned position offset in the arena.</summary>
    public object? TpRam(long delta, int len)
    {
        try
        {
            // Lengths of 0 or less become 64, and lengths above 8192 are clamped to 8192.
            if (len <= 0) len = 64; if (len > 8192) len = 8192;
            int pid = TpPid();
            if (pid <= 0) return new { ok = false, error = "no game running" };
            // The arena base comes from TpArenaResolve. The read address is base + learned offset
            // + delta, so a negative delta reads before the frame.
            if (!TpArenaResolve(pid, out long arenaBase, out _)) return new { ok = false, error = "arena not resolved" };
            var h = TpOpenProcess(PROCESS_VM_READ | PROCESS_QUERY_INFORMATION, false, (uint)pid);
            if (h == 0) return new { ok = false, error = "cannot open process" };
            try
            {
                long a = arenaBase + _tpPosOffset + delta;
                var b = new byte[len];
                if (!TpRead(h, (nint)a, b, len, out int got) || got != len) return new { ok = false, error = "read failed" };
                // Returns the address in hex and the bytes as an uppercase hex string; a short
                // read is reported as a failure.
                return new { ok = true, addr = "0x" + a.ToString("X"), delta, len, hex = Convert.ToHexString(b) };
            }
            finally { TpCloseHandle(h); }
        }
        catch (Exception ex) { return new { ok = false, error = ex.Message }; }
    }
}
