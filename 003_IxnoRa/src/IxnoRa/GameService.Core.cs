using System.Diagnostics;
using System.Globalization;
using Cwo.Local;

namespace IxnoRa;

/// <summary>
/// GameService's own state, its logs, the launch of the game and the local world server's
/// control files (seeds, daylight, character commands).
/// </summary>
public sealed partial class GameService
{
    private const int LogKeep = 2000;

    private readonly object _gate = new();
    private readonly object _warpGate = new();
    private static readonly object _pinGate = new();
    private static ITaskbarList3? _pinTb;
    private IntPtr _pinIcon;
    private readonly HttpClient _warpsHttp = new() { Timeout = TimeSpan.FromSeconds(10) };
    private readonly List<int> _ourGamePids = new();
    private LaunchSpec? _lastLaunch;
    private RealmInfo[] _realms = [];
    private string? _activeSeed;
    private DateTime _lastRelaunchAt = DateTime.MinValue;
    private readonly DateTime _pickWatchBootAt = DateTime.Now;
    private readonly List<string> _log = new(), _wspLog = new(), _apiLog = new(), _updateLog = new(),
        _gameLog = new(), _forgeLog = new();
    private readonly Dictionary<string, List<string>> _wspPipes = new();

    /// <summary>The singleton starts the watchers nothing else starts: the overlay's model-pick
    /// relaunch, its /seed command and the teleport anchor finder.</summary>
    public GameService()
    {
        _ = Task.Run(WatchPickRelaunchAsync);
        _ = Task.Run(WatchSeedCommandAsync);
        TpFinderStart();
    }

    // ----- logs shown by the page; each keeps its newest LogKeep lines.

    public List<string> Log => Snapshot(_log);
    public List<string> WspLog => Snapshot(_wspLog);
    public List<string> ApiLog => Snapshot(_apiLog);
    public List<string> UpdateLog => Snapshot(_updateLog);
    public List<string> GameLog => Snapshot(_gameLog);
    public List<string> ForgeLog => Snapshot(_forgeLog);

    public List<string> PipeLog(string pipe)
    {
        lock (_gate) return _wspPipes.TryGetValue(pipe, out var lines) ? [.. lines] : [];
    }

    private List<string> Snapshot(List<string> list) { lock (_gate) return [.. list]; }

    private void Append(List<string> list, string line)
    {
        lock (_gate)
        {
            list.Add($"{DateTime.Now:HH:mm:ss} {line}");
            if (list.Count > LogKeep) list.RemoveRange(0, list.Count - LogKeep);
        }
    }

    public void LogLine(string line) => Append(_log, line);

    public void ApiLogLine(string line) => Append(_apiLog, line);

    // ----- launching the game.

    /// <summary>Starts the game with the launch settings as arguments and tracks it as ours; the
    /// spec is kept so LaunchLast can repeat it.</summary>
    public void LaunchVanilla(string server, string realm, string shadows, string viewRange, bool bloom,
        bool vsync, bool windowed, string cpuBackend, string gameExe, string ticketPath, string resolution,
        int memoryLimitMb, bool servePipe, bool maximized, string username, string idToken,
        bool antiMenuMusic, string mode, string worldType)
    {
        try
        {
            string? exe = !string.IsNullOrWhiteSpace(gameExe) && File.Exists(gameExe)
                ? gameExe : GameUpdater.ResolveGameExe("cubeworld.exe", LogLine);
            if (string.IsNullOrEmpty(exe) || !File.Exists(exe)) { LogLine("launch: cubeworld.exe not found"); return; }
            string gameDir = Path.GetDirectoryName(exe)!;
            var psi = new ProcessStartInfo(exe)
            {
                WorkingDirectory = gameDir, UseShellExecute = false,
                RedirectStandardOutput = true, RedirectStandardError = true
            };
            void Arg(string name, string? value) { if (!string.IsNullOrWhiteSpace(value)) { psi.ArgumentList.Add(name); psi.ArgumentList.Add(value); } }
            Arg("--server", server);
            Arg("--realm", realm);
            Arg("--shadows", shadows);
            Arg("--view-range", viewRange);
            Arg("--cpu-backend", cpuBackend);
            if (resolution != "Game default") Arg("--resolution", resolution);
            if (memoryLimitMb > 0) Arg("--memory-limit-mb", memoryLimitMb.ToString(CultureInfo.InvariantCulture));
            Arg("--ticket", ticketPath);
            Arg("--username", username);
            Arg("--world-type", worldType);
            if (windowed) psi.ArgumentList.Add("--windowed");
            if (bloom) psi.ArgumentList.Add("--bloom");
            if (vsync) psi.ArgumentList.Add("--vsync");
            PrepareCameraPosition(psi, mode);
            EnsureReShadeLayer(gameDir);
            EnsureLastCharacterCfg(0);
            if (antiMenuMusic) ApplyMenuMusic(true);
            if (servePipe) ServeWspPipes();
            var p = Process.Start(psi);
            if (p is null) { LogLine("launch: the game did not start"); return; }
            p.OutputDataReceived += (_, e) => { if (e.Data is { } l) Append(_gameLog, l); };
            p.ErrorDataReceived += (_, e) => { if (e.Data is { } l) Append(_gameLog, l); };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            lock (_gate)
            {
                _ourGamePids.Add(p.Id);
                _lastLaunch = new LaunchSpec(server, realm, shadows, viewRange, bloom, vsync, windowed, cpuBackend,
                    gameExe, ticketPath, resolution, memoryLimitMb, servePipe, maximized, username, idToken,
                    antiMenuMusic, mode, worldType);
                _activeSeed = ParseSeedText(ReadFileText(SeedOverrideFile));
                if (mode == "mitm" && int.TryParse(server.Split(':').Last(), out int leg)) _lastMitmPort = leg;
            }
            LogLine($"launch: {mode} pid={p.Id} server={server} realm={realm} exe={exe}");
            MaximizeAfterLaunch(maximized);
            ArmOverlayAfterScan();
            StartTlsDump(p.Id);
            StartArenaDump(p.Id);
            StartLastPositionMirror(p.Id);
            WritePipeToken(idToken, Auth.JwtClaim(idToken, "user_id") ?? "");
        }
        catch (Exception ex) { LogLine("launch failed: " + ex.Message); }
    }

    private string LastLaunchMode() { lock (_gate) return _lastLaunch?.Mode ?? ""; }

    /// <summary>travel-fallback: relaunch the last Play into another realm at its server (after a
    /// MITM Play, at the realm's relay leg, as the page's MitmServerFor maps it).</summary>
    public void JoinRealmRelaunch(string realm)
    {
        string server = LastLaunchMode() == "mitm"
            ? (realm == "omega-us-bluewater" ? "127.0.0.1:1236" : "127.0.0.1:1235") : RealmServerFor(realm);
        string? error = LaunchLast(realm, server);
        LogLine(error is null ? $"travel: relaunched into {realm}" : $"travel: relaunch into {realm} failed ({error})");
    }

    /// <summary>The world server at bindIp writes "unix-seconds ..." into its alive file every
    /// second; it counts as up while that stamp is under maxAgeSeconds old.</summary>
    private static bool EmuAlive(string ip, int maxAgeSeconds)
    {
        var stamp = ReadFileText(CwoPaths.EmuAliveFor(ip)).Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        return long.TryParse(stamp, out long at) && DateTimeOffset.UtcNow.ToUnixTimeSeconds() - at < maxAgeSeconds;
    }

    private static string ReadFileText(string path)
    {
        try { return File.Exists(path) ? File.ReadAllText(path).Trim() : ""; } catch { return ""; }
    }

    private static void TryFileDelete(string path)
    {
        try { File.Delete(path); } catch { }
    }

    // ----- files shared with MELNOZO, the world server and the injected DLL.

    /// <summary>MELNOZO's model pick writes run-mitm/pickrelaunch.txt when the panel is down.</summary>
    private static string PickRelaunchFile => Path.Combine(CwoPaths.RunMitm, "pickrelaunch.txt");
    private static string SeedCmdFile => Path.Combine(CwoPaths.RunMitm, "seedcmd.txt");
    /// <summary>seed.txt: the /seed override the next launch's world uses.</summary>
    private static string SeedOverrideFile => Path.Combine(CwoPaths.RunEmu, "seed.txt");
    /// <summary>The game is seed-patched while the override exists.</summary>
    private static string SeedPatchFile => SeedOverrideFile;
    /// <summary>blazor-tgen-seed.txt: the page's terrain seed, read by the world server on every connect.</summary>
    private static string TgenSeedFile => Path.Combine(CwoPaths.RunEmu, "blazor-tgen-seed.txt");
    private static string ArenaDumpGate => Path.Combine(CwoPaths.RunMitm, "arena-dump.txt");
    private static string TlsDumpGate => Path.Combine(CwoPaths.RunMitm, "tls-dump.txt");
    private static string WarpsApiBase => Protocol.Origin + "/api/warps/public";
    private const string LastCharacterCfgDefault = "LANVONO_LAST_CHARACTER 1\n1 0\n1000.0 1000.0 1000.0\n";
    /// <summary>The newest game this panel launched.</summary>
    private int ModifiableGamePid { get { lock (_gate) return _ourGamePids.Count > 0 ? _ourGamePids[^1] : 0; } }

    // ----- seeds.

    /// <summary>A seed spec: decimal, hex with 0x or with a-f digits, or -1; null when unparsable.
    /// The result is the decimal value.</summary>
    private static string? ParseSeedText(string text)
    {
        string t = (text ?? "").Trim();
        if (t.StartsWith("/seed", StringComparison.OrdinalIgnoreCase)) t = t[5..].Trim();
        if (t == "-1") return t;
        bool hex = t.StartsWith("0x", StringComparison.OrdinalIgnoreCase);
        if (hex) t = t[2..];
        else hex = !t.All(char.IsAsciiDigit);   // "ff": letters a-f mean hex
        return t.Length > 0 && ulong.TryParse(t, hex ? NumberStyles.AllowHexSpecifier : NumberStyles.None,
            CultureInfo.InvariantCulture, out ulong v) && v <= uint.MaxValue ? v.ToString(CultureInfo.InvariantCulture) : null;
    }

    public string ReadTgenSeedOverride() => ReadFileText(TgenSeedFile);

    public void WriteTgenSeedOverride(string seed)
    {
        Directory.CreateDirectory(CwoPaths.RunEmu);
        File.WriteAllText(TgenSeedFile, seed ?? "");
    }

    /// <summary>The map seed a local world server at host reports in server-seed-&lt;ip&gt;.txt;
    /// empty (the server's own seed) when it reports none.</summary>
    public string ServerSeedTextFor(string host)
    {
        string ip = Ipv4Literal((host ?? "").Split(':')[0]) ?? "";
        return ip.Length == 0 ? "" : ReadFileText(Path.Combine(CwoPaths.RunEmu, "server-seed-" + ip.Replace('.', '-') + ".txt"));
    }

    public object SeedInfo() => new
    {
        ok = true,
        active = _activeSeed,
        seedOverride = ReadFileText(SeedOverrideFile),
        tgen = ReadTgenSeedOverride(),
        pending = ReadFileText(SeedCmdFile)
    };

    /// <summary>Queues a /seed for the watcher, which applies it after three equal reads.</summary>
    public object SeedCmdWrite(string? seed)
    {
        string text = (seed ?? "").Trim();
        string? spec = ParseSeedText(text);
        if (spec is null) return new { ok = false, error = "seed must be decimal, hex (0x1f / ff) or -1" };
        Directory.CreateDirectory(CwoPaths.RunMitm);
        File.WriteAllText(SeedCmdFile, text);
        return new { ok = true, seed = text, spec, queued = true };
    }

    // ----- the local world server (CUSTOM at 127.0.0.3, REPLAY at 127.0.0.2).

    private string EmuBindIp() => LastLaunchMode() switch { "emu" => "127.0.0.3", "replay" => "127.0.0.2", _ => "" };

    /// <summary>Day or night on the local world server: daylight-&lt;ip&gt;.txt in run-emu, beside
    /// its offline and teleport control files.</summary>
    public object SetDaylight(string phase)
    {
        if (phase is not ("day" or "night")) return new { ok = false, error = "use day or night" };
        string ip = EmuBindIp();
        if (ip.Length == 0) return new { ok = false, error = "daylight needs the local world server (CUSTOM or REPLAY)" };
        File.WriteAllText(Path.Combine(CwoPaths.RunEmu, "daylight-" + ip.Replace('.', '-') + ".txt"), phase);
        LogLine($"daylight: {phase} on {ip}");
        return new { ok = true, phase };
    }

    /// <summary>The world server's character-control pipe lives on its character folder.</summary>
    private static string CharacterDir => Path.Combine(CwoPaths.RunEmu, "characters");

    /// <summary>A character command for the joined CUSTOM session, whose 32-byte session the world
    /// server keeps in ticket-live.bin.</summary>
    public async Task<CharacterNameResult> CharacterCommandAsync(CharacterControlRequest request, CancellationToken cancel)
    {
        LaunchSpec? spec;
        lock (_gate) spec = _lastLaunch;
        if (!CharacterControlPipe.IsLocalCustom(spec?.Mode, spec?.Server))
            return CharacterNameResult.Failed("only in a joined local CUSTOM session");
        byte[] session = File.Exists(CwoPaths.TicketLive) ? await File.ReadAllBytesAsync(CwoPaths.TicketLive, cancel) : [];
        var result = await CharacterControlPipe.SendRequestAsync(CharacterDir, session, request, cancel);
        LogLine($"character: {request.Operation} -> {(result.Ok ? "ok" : result.Error)}");
        return result;
    }

    public Task<CharacterNameResult> RenameCharacterAsync(string name, CancellationToken cancel) =>
        CharacterCommandAsync(new(CharacterCommand.Rename, (name ?? "").Trim()), cancel);

    // ----- taskbar badge for the service behind the last launch (Windows-only).

    private string ServiceColor()
    {
        bool up = LastLaunchMode() switch
        {
            "mitm" => MitmRelays().Any(r => r.Port == _lastMitmPort && r.Up),
            "emu" or "replay" => EmuAlive(EmuBindIp(), 15),
            "" => false,
            _ => true
        };
        return up ? "green" : OurGames().Length > 0 ? "gold" : "red";
    }

    public object PinServiceBadge() => PinBadge(ServiceColor());

    /// <summary>Overwrite puts the inverted service badge over the button; restore the plain one.</summary>
    public object PinOverwrite(bool on) => PinBadge(ServiceColor(), inverted: on);

    // ----- demo: mirror the live position into last-position.txt, restoring the stash first.

    private void LastPositionMirrorLoop(int pid, string file, (double X, double Y, double Z)? stash)
    {
        bool restored = stash is null;
        var inv = CultureInfo.InvariantCulture;
        while (true)
        {
            try
            {
                if (Process.GetProcessById(pid).HasExited) break;
                if (TpLivePos(pid, out double x, out double y, out double z) && TpPlausiblePos(x, y, z))
                {
                    if (!restored && stash is { } s)
                    {
                        OvSetRestoring(true);
                        Teleport(s.X, s.Y, s.Z, false, false, null);
                        LogLine($"lastpos: restored {s.X:0.##} {s.Y:0.##} {s.Z:0.##}");
                        OvSetRestoring(false);
                        restored = true;
                    }
                    else File.WriteAllText(file, x.ToString("0.#######", inv) + " " + y.ToString("0.#######", inv) + " " + z.ToString("0.#######", inv));
                }
            }
            catch (ArgumentException) { break; }
            catch (Exception ex) { LogLine("lastpos: " + ex.Message); }
            Thread.Sleep(2000);
        }
        OvSetRestoring(false);
    }
}
