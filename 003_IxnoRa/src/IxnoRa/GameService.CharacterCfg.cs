/*
 * Gathers the launch-time work around the game process: finding its pid, registering a Vulkan
 * implicit layer, choosing the spawn position passed to the game through environment variables,
 * and keeping last-character.cfg in a known state. PrepareCameraPosition reads the cfg,
 * last-position.txt and the custom-character roster, stores the cfg write time in
 * _cameraSaveAtLaunch, and arms a file watcher. That watcher checks each later write against the
 * baseline through CfgResolverReady, then starts the scan and chain derivation once;
 * _cfgWatchKickDone, guarded by _gate, keeps it to once. The reset path clears the baseline and
 * arms the same watcher again. A separate demo-only task waits until the figure is in the world,
 * then copies regions of the process memory into files.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TELVIVO;
using MELNOZO.Core;

namespace IxnoRa;

public sealed partial class GameService
{
    /// <summary>
    /// Pid of the running game: the first pid this app launched that is still
    /// alive, else the running cubeworld.exe with the largest working set.
    /// Returns 0 when none is found.
    /// </summary>
    private int TpPid()
    {
        // Any exception, including one from GetProcessesByName, ends in a return of 0.
        try
        {
            lock (_gate)
            {
                // _ourGamePids is walked under _gate. GetProcessById throws for a pid that no
                // longer exists, and the inner catch skips it.
                foreach (int pid in _ourGamePids)
                {
                    try { Process p = Process.GetProcessById(pid); if (!p.HasExited) return pid; }
                    catch { }
                }
            }
            Process[] procs = Process.GetProcessesByName("cubeworld");
            // Fallback: the cubeworld.exe holding the most memory.
            int bestPid = 0;
            // Starting at 0 means a process whose WorkingSet64 reads 0 never wins, and bestPid
            // stays 0 when no process is live. For example, working sets of 200 MB and 1.2 GB pick
            // the second pid.
            long bestScore = 0;
            foreach (Process p in procs)
            {
                try
                {
                    // A process that exits or throws while being read is skipped, and the search
                    // goes on.
                    if (p.HasExited) continue;
                    long score = p.WorkingSet64;
                    if (score > bestScore) { bestScore = score; bestPid = p.Id; }
                }
                catch { }
            }
            return bestPid;
        }
        catch { }
        return 0;
    }

    // Point the per-user Vulkan implicit layer set at the game dir's ReShade manifest.
    private void EnsureReShadeLayer(string gameDir)
    {
        try
        {
            // Nothing is written when the manifest is absent, so a game dir without it leaves the
            // registry untouched.
            string manifest = Path.Combine(gameDir, "ReShade64.json");
            if (!File.Exists(manifest)) return;
            using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Khronos\Vulkan\ImplicitLayers"))
            {
                // The value name is the full manifest path and its DWORD data is 0, which the
                // Vulkan loader reads as an enabled layer. CreateSubKey opens the key if it
                // already exists, so repeated launches overwrite the same value.
                k.SetValue(manifest, 0, Microsoft.Win32.RegistryValueKind.DWord);
                try { LogLine("reshade: per-user Vulkan layer registered (" + manifest + ")"); } catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Saved position of the active custom character in the given slot: the
    /// roster named by roster.txt (a custom-chars.*.json file), the active id
    /// next to it, and that character's 0x0010 property words. Returns null
    /// when there is none or it is not usable.
    /// </summary>
    private static (string Id, double X, double Y, double Z)? SavedMarkerPosition(int slot)
    {
        try
        {
            // roster.txt holds a path, and a relative one is resolved against CwoPaths.RunEmu. The
            // name check then keeps only custom-chars.*.json: "custom-chars.main.json" passes,
            // while "chars.json" or a ".JSON" extension returns null.
            string rosterPath = Path.GetFullPath(File.ReadAllText(Path.Combine(CwoPaths.RunEmu, "roster.txt")).Trim(), CwoPaths.RunEmu);
            if (!Path.GetFileName(rosterPath).StartsWith("custom-chars.", StringComparison.OrdinalIgnoreCase) ||
                Path.GetExtension(rosterPath) != ".json")
                return null;
            // The active id sits beside the roster with the extension swapped, e.g.
            // custom-chars.main.active-id. A missing file throws an IOException, which ends in
            // null below.
            string activeId = File.ReadAllText(Path.ChangeExtension(rosterPath, ".active-id")).Trim();
            using JsonDocument doc = JsonDocument.Parse(File.ReadAllBytes(rosterPath));
            foreach (JsonElement c in doc.RootElement.EnumerateArray())
            {
                // An entry must match both the requested slot and the active id. A missing Slot or
                // Id throws KeyNotFoundException, which aborts the whole search rather than
                // skipping that entry.
                if (c.GetProperty("Slot").GetInt32() != slot || c.GetProperty("Id").GetString() != activeId) continue;
                if (!c.TryGetProperty("Properties", out JsonElement props) || props.ValueKind != JsonValueKind.Object ||
                    !props.TryGetProperty("0x0010", out JsonElement saved) || saved.ValueKind != JsonValueKind.Array ||
                    saved.GetArrayLength() < 4) continue;
                // At most five words are taken, and fewer than four skip the entry. GetUInt32
                // throws FormatException for a negative or fractional word, which ends the search.
                uint[] words = saved.EnumerateArray().Take(5).Select(w => w.GetUInt32()).ToArray();
                var pos = TortaLix.Game.CharacterPosition025.FromWords(words, leadingBytes: 0);
                // The words are fixed-point with a scale of 65536, so Z must exceed 0x00020000
                // (2.0 after scaling). For example, a Z word of 0x00640000 yields 100.0.
                if (!pos.Valid || pos.Z <= 0x00020000u) continue;
                return (activeId, pos.X / 65536d, pos.Y / 65536d, pos.Z / 65536d);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
            JsonException or FormatException or InvalidOperationException or
            KeyNotFoundException or ArgumentException)
        { }
        // Reached when no entry matches or every match fails its checks.
        return null;
    }

    /// <summary>
    /// Pick where the figure appears and hand it to the game through
    /// CWO_MARKER_POSITION and CWO_MARKER_CARD. In the emu modes the position
    /// comes from last-character.cfg (unless it holds the 1000,1000,1000
    /// default), else from last-position.txt, else a default near the world
    /// center; in "emu" mode a saved custom character position overrides it.
    /// Other modes reset last-character.cfg to its default.
    /// </summary>
    private void PrepareCameraPosition(ProcessStartInfo launch, string launchMode)
    {
        // Both variables are cleared first, so a reused ProcessStartInfo never carries values from
        // an earlier launch, and non-emu modes launch without them.
        launch.Environment.Remove("CWO_MARKER_POSITION");
        launch.Environment.Remove("CWO_MARKER_CARD");
        if (launchMode is "emu" or "emuHosted")
        {
            double x = 0, y = 0, z = 0;
            int slot = 0;
            bool have = false;
            var lastCharCfg = CwoPaths.LastCharacterCfg;
            if (File.Exists(lastCharCfg))
            {
                try
                {
                    var mtimeTick = File.GetLastWriteTimeUtc(lastCharCfg).Ticks;
                    var cfgLines = File.ReadAllLines(lastCharCfg);
                    var inv = CultureInfo.InvariantCulture;
                    var numberStyles = NumberStyles.Float;
                    if (cfgLines.Length >= 3 && cfgLines[0].Trim() == "LANVONO_LAST_CHARACTER 1")
                    {
                        // Null separators split on any whitespace and drop empty entries, so "3
                        // 1" gives ["3","1"].
                        var cardParts = cfgLines[1].Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                        if (cardParts is { Length: 2 })
                        {
                            var cardSaved = cardParts[1];
                            if (int.TryParse(cardParts[0], out slot) && slot is >= 0 and < 8 &&
                                (cardSaved == "0" || cardSaved == "1"))
                            {
                                var posParts = cfgLines[2].Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                                if (posParts is { Length: 3 })
                                {
                                    // X and Y must lie below 2^32 and Z below 2^20.
                                    // NumberStyles.Float with the invariant culture accepts
                                    // "1.5e3" but rejects "1,5".
                                    if (double.TryParse(posParts[0], numberStyles, inv, out var cx) && cx is >= 0 and < 4294967296.0 &&
                                        double.TryParse(posParts[1], numberStyles, inv, out var cy) && cy is >= 0 and < 4294967296.0 &&
                                        double.TryParse(posParts[2], numberStyles, inv, out var cz) && cz is >= 0 and < 1048576.0)
                                    {
                                        // The exact 1000,1000,1000 triple is what the reset
                                        // writes, so it counts as no save, while "1000 1000
                                        // 1000.5" is accepted.
                                        if (cx != 1000 || cy != 1000 || cz != 1000)
                                        {
                                            have = true;
                                            x = cx;
                                            y = cy;
                                            z = cz;
                                            // Baseline for the cfg watcher: a file with this
                                            // write time is not a new game save.
                                            Interlocked.Exchange(ref _cameraSaveAtLaunch, mtimeTick);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (IOException ex) { LogLine("spawnmark: could not read saved camera: " + ex.Message); }
			}
            if (!have)
            {
                // Fall back to the position kept in last-position.txt.
                if (ParseLastPosition(LastPositionFile) is { } saved)
                {
                    (x, y, z) = saved;
                    have = true;
                    LogLine($"spawnmark: cfg empty - using last-position.txt {x:0.##} {y:0.##} {z:0.##}");
                }
            }
            if (!have)
            {
                // A start near the world center.
                x = 2147483648;
                y = 2147483648;
                z = 600;
                slot = 0;
                // With no cfg save in use the watcher baseline is 0, so any later cfg write time
                // differs from it.
                Interlocked.Exchange(ref _cameraSaveAtLaunch, 0);
                LogLine("spawnmark: no saved position - using default spawn near world center");
            }
            // Only plain "emu" consults the roster. "emuHosted" keeps the position chosen above,
            // and its card then carries the launch mode in place of an id.
            var savedCharacter = launchMode == "emu" ? SavedMarkerPosition(slot) : null;
            if (savedCharacter is { } marked)
            {
                x = marked.X;
                y = marked.Y;
                z = marked.Z;
            }
            // The R format gives a round-trippable value, e.g. "2147483648 2147483648 600" for the
            // default, and the invariant culture keeps '.' as the decimal point.
            launch.Environment["CWO_MARKER_POSITION"] = FormattableString.Invariant($"{x:R} {y:R} {z:R}");
            // Card text is "slot:id", e.g. "0:emuHosted" when no saved character is used.
            launch.Environment["CWO_MARKER_CARD"] = $"{slot}:{savedCharacter?.Id ?? launchMode}";
            // The kick flag is cleared before arming, so a watcher that already fired for an
            // earlier launch does not block this one.
            _cfgWatchKickDone = false;
            ArmCfgWatcher();
            LogLine($"spawnmark: slot {slot}, {(savedCharacter is null ? have ? "last-character.cfg" : "default" : "saved character")} position {launch.Environment["CWO_MARKER_POSITION"]}");
            return;
        }
        // Non-emu modes drop the baseline and overwrite the cfg. The next emu launch then finds
        // the 1000,1000,1000 triple and falls back to last-position.txt.
        Interlocked.Exchange(ref _cameraSaveAtLaunch, 0);
        ResetLastCharacterCfgToDefault();
    }

    /// <summary>
    /// Writes LastCharacterCfgDefault, creating the folder if needed, then arms the watcher again
    /// so the game's next own save can start the resolver. Errors are swallowed, and a failed write
    /// skips the arming.
    /// </summary>
    private void ResetLastCharacterCfgToDefault()
    {
        try
        {
            string file = CwoPaths.LastCharacterCfg;
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, LastCharacterCfgDefault);
            _cfgWatchKickDone = false;
            ArmCfgWatcher();
            try { LogLine("teleport: last-character.cfg reset to default (1 0 / 1000.0 1000.0 1000.0 - the game refills it on movement)"); } catch { }
        }
        catch { }
    }

    /// <summary>Did the game itself write last-character.cfg? The default holds
    /// "1 0" on its second line and has no fourth line.</summary>
    private bool CfgHasGameSave()
    {
        try
        {
            if (!File.Exists(CwoPaths.LastCharacterCfg)) return false;
            string[] lines = File.ReadAllLines(CwoPaths.LastCharacterCfg);
            // A non-blank fourth line counts as a game save on its own. Otherwise any second line
            // other than "1 0" does, e.g. "2 1" is a save, while a one-line file is not.
            if (lines.Length >= 4 && !string.IsNullOrWhiteSpace(lines[3])) return true;
            return lines.Length >= 2 && !string.Equals(lines[1].Trim(), "1 0", StringComparison.Ordinal);
        }
        catch { return false; }
    }

    /// <summary>Does the cfg hold a position other than the 1000,1000,1000 default?</summary>
    private bool CfgHasRealPosition()
    {
        try
        {
            // TpReadCfg supplies the three coordinates, and null counts as no position. Each axis
            // is compared within 1e-9 of 1000, so 1000.0000000001 still reads as the default while
            // 1000.1 is real. A NaN axis also counts as real.
            return TpReadCfg() is { } p &&
                (!(Math.Abs(p.Item1 - 1000.0) < 1e-9) || !(Math.Abs(p.Item2 - 1000.0) < 1e-9) || !(Math.Abs(p.Item3 - 1000.0) < 1e-9));
        }
        catch { return false; }
    }

    /// <summary>The resolver may fire: the cfg was rewritten since launch, the game
    /// saved it, and it holds a real position.</summary>
    private bool CfgResolverReady() =>
        // the pre-launch file is not the game's spawn.
        File.GetLastWriteTimeUtc(CwoPaths.LastCharacterCfg).Ticks != Interlocked.Read(ref _cameraSaveAtLaunch) &&
        CfgHasGameSave() &&
            CfgHasRealPosition();

    /// <summary>
    /// Arm a watcher on last-character.cfg: the first write to it is the game's own
    /// spawn save, and only then does the movement resolver fire (deferred start).
    /// </summary>
    private void ArmCfgWatcher()
    {
        // All watcher state is read and written under _gate. An existing watcher or a kick that
        // already fired makes arming a no-op, so at most one watcher exists.
        lock (_gate)
        {
            if (_cfgWatch != null || _cfgWatchKickDone) return;
            try
            {
                string file = CwoPaths.LastCharacterCfg;
                string dir = Path.GetDirectoryName(file)!;
                // With no cfg folder there is nothing to watch, and this trigger never comes.
                // ResetLastCharacterCfgToDefault creates the folder before it arms.
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
                FileSystemWatcher w = new FileSystemWatcher(dir, Path.GetFileName(file))
                {
                    NotifyFilter = NotifyFilters.Size | NotifyFilters.LastWrite,
                    EnableRaisingEvents = true,
                };
                // The handler runs off the caller's thread and may fire several times for one
                // write. The readiness check runs outside the lock, and the flag check under _gate
                // lets only the first ready event dispose the watcher and start the work.
                w.Changed += (_, _) =>
                {
                    // Changed fires the moment a write begins; give the game a moment
                    // to finish the file, then act once.
					try
					{
						Thread.Sleep(300);
						// A write that is not yet ready leaves the watcher armed for the next
						// change. That covers the launch-time write time, the default text and the
						// 1000 triple.
						if (!CfgResolverReady()) return;
                        lock (_gate)
                        {
                            if (_cfgWatchKickDone) return;
                            _cfgWatchKickDone = true;
                            if (_cfgWatch != null) { _cfgWatch.Dispose(); _cfgWatch = null; }
                        }
                        try { LogLine("teleport: cfg change event - the game saved a real position, starting the resolver"); } catch { }
                        Task.Run(() =>
                        {
                            // The scan and the chain derivation run off the watcher thread. The
                            // chain is derived only when the scan returns a positive count, and
                            // failures are dropped.
                            try { if (TpEnsureScanned(false) > 0) TpDeriveChain(); }
                            catch { }
                        });
                    }
                    catch { }
                };
                // The handler's lock block cannot run before this assignment, since _gate is still
                // held here.
                _cfgWatch = w;
                try { LogLine("teleport: resolver paused - waiting for last-character.cfg to change (cfg change event)"); } catch { }
            }
            catch { }
        }
    }

    /// <summary>
    /// Make sure last-character.cfg exists before a launch: a missing or blank
    /// file is reset to the default, a game save is left alone.
    /// </summary>
    private void EnsureLastCharacterCfg(int pid)
    {
        try
        {
            string file = CwoPaths.LastCharacterCfg;
            if (!File.Exists(file))
            {
                ResetLastCharacterCfgToDefault();
                return;
            }
            // A game save is never overwritten. Only an empty or whitespace file is reset, and a
            // read failure keeps blank true, so that file is reset too.
            if (CfgHasGameSave()) return;
            bool blank = true;
            try { blank = string.IsNullOrWhiteSpace(File.ReadAllText(file)); } catch { }
            if (blank) ResetLastCharacterCfgToDefault();
        }
        catch { }
    }

    // Memory fill patterns (uninitialized, freed or guard bytes) that never are a real value.
    private static bool TpSentinel(uint v) =>
        v == uint.MaxValue || v == 0xCCCCCCCCu || v == 0xCDCDCDCDu || v == 0xFEEEFEEEu ||
        v == 0xBAADF00Du || v == 0xDDDDDDDDu || v == 0xABABABABu || v == 0xFDFDFDFDu;

    /// <summary>
    /// The key is colon-separated decimal words, e.g. "12:34:56", and the result is true when any
    /// word is a fill pattern. uint.Parse throws on an empty or non-numeric part.
    /// </summary>
    private static bool TpSentinel(string key)
    {
        foreach (string part in key.Split(':'))
        {
            if (TpSentinel(uint.Parse(part))) return true;
        }
        return false;
    }

    /// <summary>
    /// Only the first three words are returned. Extra parts are ignored, and fewer than three throw
    /// IndexOutOfRangeException.
    /// </summary>
    private static uint[] TpParseKey(string key)
    {
        string[] parts = key.Split(':');
        return new[] { uint.Parse(parts[0]), uint.Parse(parts[1]), uint.Parse(parts[2]) };
    }

    /// <summary>
    /// The seed is cloned under _gate and checked outside it. The first two words must be at least
    /// 1,000,000,000 and the third below 10,000,000, so {1500000000, 2000000000, 600} passes. A
    /// first word of 0xCCCCCCCC clears the range test but is rejected as a fill pattern.
    /// </summary>
    private bool TpSeedOk()
    {
        uint[] seed;
        lock (_gate)
        {
            seed = (uint[])_tpSeed.Clone();
        }
        if (seed[0] < 1000000000u || seed[1] < 1000000000u || seed[2] >= 10000000u) return false;
        return !TpSentinel(seed[0]) && !TpSentinel(seed[1]) && !TpSentinel(seed[2]);
    }

    public void TpMarkCfgEmpty()
    {
        try { LogLine("teleport: cfg kept as scan reference"); } catch { }
    }

    /// <summary>
    /// The file sits beside the executable in AppContext.BaseDirectory, not under CwoPaths.
    /// </summary>
    private string LastPositionFile => Path.Combine(AppContext.BaseDirectory, "last-position.txt");

    /// <summary>
    /// Read an "X Y Z" position (whitespace separated, invariant culture) from a
    /// file. Returns null when the file is missing, too short or the position is
    /// not plausible.
    /// </summary>
    private static (double X, double Y, double Z)? ParseLastPosition(string file)
    {
        try
        {
            if (!File.Exists(file)) return null;
            // Only the first three tokens count, so "10 20 30 extra" parses as 10,20,30.
            // TpPlausiblePos then decides whether the values are in range.
            var parts = File.ReadAllText(file).Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 3) return null;
            if (double.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double x) &&
                double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double y) &&
                double.TryParse(parts[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double z) &&
                TpPlausiblePos(x, y, z))
                return (x, y, z);
        }
        catch { /* ignore */ }
        return null;
    }

    /// <summary>
    /// Any exception from setting the flag is swallowed, so callers can toggle it without a guard.
    /// </summary>
    private static void OvSetRestoring(bool v)
    {
        try { MelnozoOvNotice.Restoring = v; } catch { }
    }

    /// <summary>
    /// Demo mode with the arena-dump gate file present: once the figure is in the
    /// world, read the arena of the live game process and write fixed windows
    /// plus every non-zero 1 MiB chunk of a sweep into RunMitm.
    /// </summary>
    private void StartArenaDump(int pid)
    {
        // Both gates are checked before any task starts. The task then polls every 2 s and ends
        // quietly once the process is gone.
        if (!IxnoRa.Blazor.Cwoe.Demo) return;
        if (!File.Exists(ArenaDumpGate)) return;
        Task.Run(async () =>
        {
            try
            {
                DateTime? firstLive = null;
                (double X, double Y, double Z)? lastLive = null;
                // In the world: the figure moved, or live positions for 45 s.
                while (true)
                {
                    try
                    {
                        using Process game = Process.GetProcessById(pid);
                        if (game.HasExited) return;
                    }
                    catch { return; }
                    double lx = 0, ly = 0, lz = 0;
                    bool live = false;
                    try { live = TpLivePos(pid, out lx, out ly, out lz); } catch { }
                    if (live)
                    {
                        firstLive ??= DateTime.UtcNow;
                        // Movement counts only when X or Y changes by more than 2 units between
                        // polls. Samples at 100,100 then 103,100 break out of the loop, while a
                        // change in Z alone does not.
                        bool moved = lastLive is { } last && (Math.Abs(lx - last.X) > 2 || Math.Abs(ly - last.Y) > 2);
                        if (moved || (DateTime.UtcNow - firstLive.Value).TotalSeconds >= 45)
                        {
                            LogLine($"arenadump: in world at {lx:0.##} {ly:0.##} {lz:0.##}");
                            break;
                        }
                        lastLive = (lx, ly, lz);
                    }
                    await Task.Delay(2000);
                }
                // Another 20 s pass before the snapshot. The position logged at the end comes from
                // this second read and stays 0,0,0 if the read fails.
                await Task.Delay(20000);
                double px = 0, py = 0, pz = 0;
                try { TpLivePos(pid, out px, out py, out pz); } catch { }
                long moduleBase = 0;
                try
                {
                    using Process game = Process.GetProcessById(pid);
                    foreach (ProcessModule m in game.Modules)
                    {
                        // The first module whose name starts with this prefix supplies the base
                        // that the arena global offset is added to.
                        if ((m.ModuleName ?? "").StartsWith("cubeworld-", StringComparison.OrdinalIgnoreCase))
                        {
                            moduleBase = m.BaseAddress.ToInt64();
                            break;
                        }
                    }
                }
                catch { }
                if (moduleBase == 0)
                {
                    LogLine("arenadump: module base not found");
                    return;
                }
                // A resolved _tpGlobalRva takes priority over the fixed offset. The tag in file
                // names records whether the seed patch file exists.
                long globalRva = _tpGlobalRva > 0 ? _tpGlobalRva : 0x57DEC0;
                string tag = File.Exists(SeedPatchFile) ? "seed" : "stock";
                // Read and query rights cover these reads. From here on, the finally below closes
                // the handle on every path.
                nint handle = TpOpenProcess(PROCESS_VM_READ | PROCESS_QUERY_INFORMATION, false, (uint)pid);
                if (handle == IntPtr.Zero)
                {
                    LogLine("arenadump: open failed");
                    return;
                }
                try
                {
                    byte[] ptr = new byte[8];
                    // The global holds an 8-byte pointer, which BitConverter reads in the
                    // machine's byte order.
                    if (!TpRead(handle, new IntPtr(moduleBase + globalRva), ptr, 8, out int ptrGot) || ptrGot != 8)
                    {
                        LogLine("arenadump: arena global unreadable");
                        return;
                    }
                    long arena = BitConverter.ToInt64(ptr, 0);
                    if (arena <= 0x10000)
                    {
                        LogLine("arenadump: arena pointer null");
                        return;
                    }
                    (long Offset, int Length)[] windows =
                    {
                        (0x840000, 0x20000),
                        (0x59DF800, 0x20000),
                        (0xFA86780, 128),
                        (0x443A00, 128),
                    };
                    int windowCount = 0;
                    // Windows are numbered from 1 in list order whether or not their reads
                    // succeed, so w3 always names the third window. A failed read is only logged.
                    foreach ((long offset, int length) in windows)
                    {
                        windowCount++;
                        byte[] buf = new byte[length];
                        if (!TpRead(handle, new IntPtr(arena + offset), buf, length, out int got) || got != length)
                        {
                            LogLine($"arenadump: w{windowCount} +0x{offset:X} read failed (got {got})");
                        }
                        else
                        {
                            string name = $"arena-{tag}-{pid}-w{windowCount}-0x{offset:X}.bin";
                            File.WriteAllBytes(Path.Combine(CwoPaths.RunMitm, name), buf);
                            LogLine($"arenadump: w{windowCount} +0x{offset:X} {length}B -> {name}");
                        }
                    }
                    const int ChunkSize = 0x100000;
                    byte[] chunk = new byte[ChunkSize];
                    int chunkCount = 0;
                    // The sweep covers arena+0x400000 up to 0x6000000 in 1 MiB steps, which is 92
                    // chunks at most. It stops at the first short read, and all-zero chunks are
                    // not written. One buffer is reused, and each chunk is written before the next
                    // read fills it.
                    for (long offset = 0x400000; offset < 0x6000000; offset += ChunkSize)
                    {
                        if (!TpRead(handle, new IntPtr(arena + offset), chunk, ChunkSize, out int got) || got != ChunkSize)
                        {
                            LogLine($"arenadump: sweep +0x{offset:X} unreadable - stopping sweep");
                            break;
                        }
                        if (chunk.AsSpan().ContainsAnyExcept((byte)0))
                        {
                            string name = $"arena-{tag}-{pid}-c0x{offset:X}.bin";
                            File.WriteAllBytes(Path.Combine(CwoPaths.RunMitm, name), chunk);
                            chunkCount++;
                        }
                    }
                    LogLine($"arenadump: done tag={tag} pos={px:0.##} {py:0.##} {pz:0.##} " +
                        $"arena=0x{arena:X} w-windows={windowCount} sweep-chunks={chunkCount}");
                }
                finally
                {
                    TpCloseHandle(handle);
                }
            }
            catch (Exception ex)
            {
                // Any failure in the task, including a file write, ends it with one log line. If
                // the handle was opened, the finally has already closed it.
                LogLine("arenadump failed: " + ex.Message);
            }
        });
    }
}
