using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace IxnoRa;

// The UDP relay legs (python CWO/tools/udp_relay.py, one process per listen port), their logs,
// travel steering, the official legs and the plus commands. The relay reads and writes the
// control and status files in run-mitm (see GameService.Recording.cs).
public sealed partial class GameService
{
    // MITM legs (the game's EU/US servers) and the official legs the forge routes to.
    private static readonly int[] MitmLegs = { 1235, 1236 }, OfflLegs = { 1237, 1238 };
    private const string EuServer = "203.0.113.10:1235", UsServer = "203.0.113.20:1235";

    private readonly Dictionary<int, Process> _relayProcs = new();
    private readonly Dictionary<int, string> _relayTargets = new();   // steered legs (travel)
    private readonly Dictionary<string, long> _tailPos = new();       // log path -> bytes read
    private int _lastMitmPort = 1235;
    private bool _mitmManualStop, _offlManualStop, _realTrafficProxy;
    private long _idleCheckAt;
    private static TapeInfo[]? _recCache;
    private static long _recCacheAt;
    private static string _lastTapeMismatch = "";

    // Relay log rows are "<description>\t<raw json row>"; a row without a tab shows whole in both views.
    private readonly List<string> _mitmLog = new(), _offlLog = new();
    public List<string> MitmLog { get { lock (_gate) return _mitmLog.Select(RelayDesc).ToList(); } }
    public List<string> MitmRawLog { get { lock (_gate) return _mitmLog.Select(RelayRow).ToList(); } }
    public List<string> OfflLog { get { lock (_gate) return _offlLog.Select(RelayDesc).ToList(); } }
    public List<string> OfflRawLog { get { lock (_gate) return _offlLog.Select(RelayRow).ToList(); } }
    private static string RelayDesc(string l) { int t = l.IndexOf('\t'); return t < 0 ? l : l[..t]; }
    private static string RelayRow(string l) { int t = l.IndexOf('\t'); return t < 0 ? l : l[(t + 1)..]; }

    private static string RelayLogFor(int port) => port switch
    {
        1236 => CwoPaths.RelayLogUs, 1237 => CwoPaths.RelayLogOffEu, 1238 => CwoPaths.RelayLogOffUs, _ => CwoPaths.RelayLogEu
    };

    /// <summary>Start the MITM legs :1235/:1236 that are not running (force: restart both).
    /// Clears a manual stop.</summary>
    public void EnsureUdpRelays(bool force)
    {
        _mitmManualStop = false;
        foreach (int port in MitmLegs)
        {
            if (port == 1235 && _realTrafficProxy) continue;   // the real-traffic dtls_term holds it
            EnsureRelayLeg(port, force);
        }
    }

    /// <summary>Start the official legs :1237/:1238 that are not running (force: restart both).</summary>
    public void EnsureOfficialLegs(bool force)
    {
        _offlManualStop = false;
        foreach (int port in OfflLegs) EnsureRelayLeg(port, force);
    }

    /// <summary>Stop the MITM legs (or the official legs); they stay down until started again.</summary>
    public void StopUdpRelays(bool official = false)
    {
        if (official) _offlManualStop = true; else _mitmManualStop = true;
        foreach (int port in official ? OfflLegs : MitmLegs) StopRelayPort(port, killHolders: true);
    }

    private void EnsureRelayLeg(int port, bool restart)
    {
        lock (_relayProcs)
        {
            if (restart) StopRelayPort(port, killHolders: true);
            else if ((_relayProcs.TryGetValue(port, out var cur) && !cur.HasExited) || UdpListening("127.0.0.1", port)) return;
            try
            {
                if (!File.Exists(CwoPaths.UdpRelayScript)) { LogLine("mitm: udp_relay.py missing in CWO/tools - relay not started"); return; }
                string target = _relayTargets.TryGetValue(port, out var t) ? t : port is 1236 or 1238 ? UsServer : EuServer;
                // CWO_RELAY_UPSTREAM points every leg at another server (a run on loopback).
                var over = Environment.GetEnvironmentVariable("CWO_RELAY_UPSTREAM");
                if (!string.IsNullOrWhiteSpace(over)) target = over.Trim();
                Directory.CreateDirectory(CwoPaths.RunMitm);
                var psi = new ProcessStartInfo(CwoPaths.Python)
                {
                    WorkingDirectory = CwoPaths.RunMitm, UseShellExecute = false, CreateNoWindow = true
                };
                foreach (var arg in new[] { CwoPaths.UdpRelayScript, "--listen", $"127.0.0.1:{port}", "--target", target,
                                            "--dir", CwoPaths.RunMitm, "--log", RelayLogFor(port) })
                    psi.ArgumentList.Add(arg);
                var p = Process.Start(psi);
                if (p != null) _relayProcs[port] = p;
                LogLine($"mitm: relay :{port} -> {target} started pid={p?.Id}");
            }
            catch (Exception ex) { LogLine($"mitm: relay :{port} start failed: {ex.Message}"); }
        }
    }

    /// <summary>Stop the relay we started on this port; killHolders also ends any other process
    /// holding 127.0.0.1:port.</summary>
    private void StopRelayPort(int port, bool killHolders)
    {
        lock (_relayProcs)
        {
            if (_relayProcs.Remove(port, out var p))
                try { if (!p.HasExited) { p.Kill(true); p.WaitForExit(3000); LogLine($"mitm: relay :{port} stopped pid={p.Id}"); } } catch { }
            if (!killHolders) return;
            try
            {
                foreach (int h in UdpHolders("127.0.0.1", port))
                    try { var hp = Process.GetProcessById(h); hp.Kill(true); hp.WaitForExit(3000); LogLine($"mitm: freed :{port} (pid={h})"); } catch { }
            }
            catch { }
        }
    }

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedUdpTable(IntPtr table, ref int size, bool sort, int af, int tableClass, uint reserved);

    /// <summary>Pids bound to ip:port (or to 0.0.0.0:port) over UDP/IPv4.</summary>
    private static IEnumerable<int> UdpHolders(string ip, int port)
    {
        const int AF_INET = 2, UDP_TABLE_OWNER_PID = 1;
        var addr = System.Net.IPAddress.Parse(ip);
        var pids = new List<int>();
        int size = 0;
        GetExtendedUdpTable(IntPtr.Zero, ref size, false, AF_INET, UDP_TABLE_OWNER_PID, 0);
        IntPtr buf = Marshal.AllocHGlobal(size);
        try
        {
            if (GetExtendedUdpTable(buf, ref size, false, AF_INET, UDP_TABLE_OWNER_PID, 0) != 0) return pids;
            // MIB_UDPTABLE_OWNER_PID: a count, then rows of {addr, port (network order), pid}.
            int n = Marshal.ReadInt32(buf);
            for (int i = 0; i < n; i++)
            {
                IntPtr row = buf + 4 + i * 12;
                var local = new System.Net.IPAddress((uint)Marshal.ReadInt32(row));
                int p = (ushort)System.Net.IPAddress.NetworkToHostOrder((short)Marshal.ReadInt32(row + 4));
                if (p == port && (local.Equals(addr) || local.Equals(System.Net.IPAddress.Any)))
                    pids.Add(Marshal.ReadInt32(row + 8));
            }
        }
        finally { Marshal.FreeHGlobal(buf); }
        return pids;
    }

    /// <summary>POST /api/cwo/travel: point the leg the game uses at the realm's server; the game
    /// keeps its relay address and rejoins.</summary>
    public void SwitchRelayRealm(string realm)
    {
        string target = realm switch
        {
            "omega-us-bluewater" => UsServer,
            "omega-eu-nightbane" or "omega-local-test" => EuServer,
            _ => RealmServerFor(realm)
        };
        if (target.Length == 0) { LogLine($"travel: no server known for {realm} - relay left as is"); return; }
        int port = _lastMitmPort;
        lock (_relayProcs) _relayTargets[port] = target;
        _mitmManualStop = false;
        EnsureRelayLeg(port, restart: true);
        LogLine($"travel: relay :{port} steered to {realm} ({target})");
        ApiLogLine($"mitm: travel {realm} :{port} -> {target}");
    }

    /// <summary>The official launcher's game is routed through :1237/:1238 while the forge's
    /// realm-forward.json exists.</summary>
    public bool RouteOfficial() => File.Exists(CwoPaths.RealmForward);

    public void SetRouteOfficial(bool on)
    {
        try
        {
            if (on)
            {
                Directory.CreateDirectory(CwoPaths.RunForge);
                File.WriteAllText(CwoPaths.RealmForward, JsonSerializer.Serialize(new Dictionary<string, string>
                {
                    ["omega-eu-nightbane"] = "127.0.0.1:1237", ["omega-us-bluewater"] = "127.0.0.1:1238"
                }));
                EnsureOfficialLegs(false);
            }
            else
            {
                File.Delete(CwoPaths.RealmForward);
                StopUdpRelays(official: true);
            }
            LogLine($"official: route via relay {(on ? "ON (:1237/:1238)" : "OFF")} - restart the official launcher to pick it up");
        }
        catch (Exception ex) { LogLine("official route failed: " + ex.Message); }
    }

    /// <summary>Watcher (page timer): every 3 s, revive a relay leg we started that has died,
    /// unless its group was stopped by hand.</summary>
    public void IdleMitmCheck()
    {
        long now = Environment.TickCount64;
        if (now - _idleCheckAt < 3000) return;
        _idleCheckAt = now;
        int[] dead;
        lock (_relayProcs)
        {
            dead = _relayProcs.Where(kv => kv.Value.HasExited).Select(kv => kv.Key).ToArray();
            foreach (int port in dead) _relayProcs.Remove(port);   // a leg another process now holds is left to it
        }
        foreach (int port in dead)
        {
            bool official = OfflLegs.Contains(port);
            if (official ? _offlManualStop || !RouteOfficial() : _mitmManualStop) continue;
            LogLine($"mitm: relay :{port} died - restarting");
            EnsureRelayLeg(port, restart: false);
        }
    }

    /// <summary>Tail the four relay logs into the MITM and MITM(O) tabs.</summary>
    public void PollMitm()
    {
        TailInto(CwoPaths.RelayLogEu, _mitmLog);
        TailInto(CwoPaths.RelayLogUs, _mitmLog);
        TailInto(CwoPaths.RelayLogOffEu, _offlLog);
        TailInto(CwoPaths.RelayLogOffUs, _offlLog);
    }

    /// <summary>Tail the forge's request log into the FORGE tab.</summary>
    public void PollForge() => TailInto(Protocol.ForgeLog, _forgeLog);

    // New complete lines since the last poll. A log seen for the first time joins at its end (no
    // history flood); one that shrank (rewritten) is read from its start.
    private void TailInto(string path, List<string> into)
    {
        lock (_tailPos)
        {
            try
            {
                long len = File.Exists(path) ? new FileInfo(path).Length : 0;
                if (!_tailPos.TryGetValue(path, out long pos)) { _tailPos[path] = len; return; }
                if (len < pos) pos = 0;
                if (len <= pos) { _tailPos[path] = pos; return; }
                var lines = ReadChunkLines(path, pos, len, 2000, out var count);
                _tailPos[path] = pos + count;
                lock (_gate)
                {
                    into.AddRange(lines);
                    if (into.Count > 10000) into.RemoveRange(0, into.Count - 10000);
                }
            }
            catch { }
        }
    }

    // ---- plus commands: per-leg settings in run-mitm/plus-<port>.ctl, read by the relay ----
    private static readonly int[] RelayPorts = { 1235, 1236, 1237, 1238 };
    private static string PlusCtlFor(int port) => Path.Combine(CwoPaths.RunMitm, $"plus-{port}.ctl");

    private static Dictionary<string, double> PlusState(int port)
    {
        try { return JsonSerializer.Deserialize<Dictionary<string, double>>(ReadSharedText(PlusCtlFor(port))) ?? new(); }
        catch { return new(); }
    }

    public static void PlusCommand(int port, PlusCmd cmd, byte value) => PlusCommand(port, cmd, new[] { value });

    /// <summary>Speed carries one byte (1-5); LiveSpeedSet and LoopSpeedSet carry a double. The
    /// value goes to this leg only (one) or to all four legs.</summary>
    public static void PlusCommand(int port, PlusCmd cmd, byte[] payload, bool one = false)
    {
        try
        {
            string key = cmd switch { PlusCmd.Speed => "speed", PlusCmd.LiveSpeedSet => "livespeed", _ => "loopspeed" };
            double value = cmd == PlusCmd.Speed ? payload[0] : BitConverter.ToDouble(payload, 0);
            foreach (int p in one ? new[] { port } : RelayPorts)
            {
                var state = PlusState(p);
                state[key] = value;
                Directory.CreateDirectory(CwoPaths.RunMitm);
                File.WriteAllText(PlusCtlFor(p), JsonSerializer.Serialize(state));
            }
        }
        catch { }
    }

    /// <summary>e.g. "livespeed: :1235 0.50x, :1236 1.00x", or "livespeed: not set".</summary>
    public static string PlusSummary(string key, int digits)
    {
        var parts = new List<string>();
        foreach (int p in RelayPorts)
            if (PlusState(p).TryGetValue(key, out var v))
                parts.Add($":{p} {v.ToString("F" + digits, CultureInfo.InvariantCulture)}x");
        return $"{key}: " + (parts.Count > 0 ? string.Join(", ", parts) : "not set");
    }

    /// <summary>Plus features (speed, teleport, the emulated platform) are for every mode but
    /// vanilla, which plays the official servers untouched.</summary>
    public static bool PlusAllowedMode(string? mode) => mode is "mitm" or "replay" or "emu" or "emuHosted";

    /// <summary>Walk/swim/fly multiplier last set on the game's leg (1 = normal).</summary>
    public int WalkSpeed => PlusState(_lastMitmPort).TryGetValue("speed", out var s) ? (int)s : 1;
}

public enum PlusCmd { Speed, LiveSpeedSet, LoopSpeedSet }
