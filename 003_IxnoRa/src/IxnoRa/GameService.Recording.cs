using System.Diagnostics;
using System.Text.Json;
using System.Linq;
using System.Globalization;

namespace IxnoRa;

public sealed partial class GameService
{
    /// <summary>Record the game's REAL traffic by hosting the terminal on the DEFAULT
    /// live port: relay 127.0.0.1:1235 -> upstream + dump every packet to tapePath.
    /// Stop with StopRecording() (which kills the terminal).</summary>
    public bool RecordRealTraffic(string upstream, string tapePath)
    {
        try
        {
            StopRelayPort(1235, killHolders: false);   // free the real port for the terminal
            _mitmManualStop = true;
            var term = Path.Combine(CwoPaths.RunEmu, "dtls_term.exe");
            if (!File.Exists(term)) { LogLine("record: dtls_term.exe missing - cannot proxy real traffic"); return false; }
            var psi = new ProcessStartInfo(term)
            {
                WorkingDirectory = CwoPaths.RunEmu, UseShellExecute = false, CreateNoWindow = true
            };
            // ArgumentList quotes each argument on its own, so paths with spaces arrive intact. A
            // null upstream or tape becomes an empty argument, which keeps the positions fixed.
            foreach (var arg in new[] { "127.0.0.1:1235", "127.0.0.1:2235", "--upstream", upstream ?? "", "--record", tapePath ?? "" })
                psi.ArgumentList.Add(arg);
            var p = Process.Start(psi);
            _realTrafficProxy = true;
            LogLine($"record: REAL-TRAFFIC proxy pid={p?.Id} :1235 -> {upstream} " +
                    $"tape={Path.GetFileName(tapePath)}");
            // Success means only that a process object came back, not that the port was bound.
            return p != null;
        }
        catch (Exception ex) { LogLine("record: proxy start failed: " + ex.Message); return false; }
    }

    public void StopRecording()
    {
        try
        {
            string? target = RecordingTarget;   // .ctl still exists until deleted below
            File.Delete(RecordCtl);
            // Real-traffic proxy: kill the dtls_term holding 127.0.0.1:1235.
            try
            {
                // The flag is cleared before the kill loop, so it reads stopped even if the port
                // lookup throws.
                _realTrafficProxy = false;
                foreach (int h in UdpHolders("127.0.0.1", 1235))
                {
                    // Only dtls_term processes are killed, each with its child process tree. Other
                    // holders of 1235 are left running.
                    try { var hp = Process.GetProcessById(h); if (hp.ProcessName.StartsWith("dtls_term", StringComparison.OrdinalIgnoreCase)) { hp.Kill(true); LogLine($"record: stopped real-traffic proxy pid={h}"); } } catch { }
                }
            }
            catch { }
            long ticks = 0;
            // A tick is one line of the tape. A missing target gives 0.
            try { ticks = target != null && File.Exists(target) ? CountSharedLines(target) : 0; } catch { }
            LogLine($"record: STOP ({ticks} ticks in {Path.GetFileName(target)})");
            ApiLogLine($"mitm: record STOP {target} ({ticks} ticks)");
        }
        catch (Exception ex) { LogLine("record stop failed: " + ex.Message); }
    }

    /// <summary>Fixed MITM relay port parsed from the server address (host:port).</summary>
    private static int MitmPortOf(string server)
    {
        var hp = (server ?? "").Split(':');
        // For example, "host:1236" gives 1236. A bare host or a non-numeric port gives 1235.
        return hp.Length > 1 && int.TryParse(hp[1], out var p) ? p : 1235;
    }

    public void StartTempRec(double seconds = 0, int port = 0)
    {
        try
        {
            // Zero or a negative port falls back to the relay that was used last.
            if (port <= 0) port = _lastMitmPort;
            EnsureUdpRelays(force: false);
            // The invariant culture keeps the decimal point, so the relay reads "5.0" and not
            // "5,0". Seconds are clamped to 1..120, so 0.4 becomes "1.0" and 300 becomes "120.0".
            // Zero or a negative value arms an open-ended "loop" capture instead.
            string content = seconds > 0
                ? Math.Clamp(seconds, 1, 120).ToString("0.0", CultureInfo.InvariantCulture)
                : "loop";
            // The existence of the control file is the signal. TempRecActive and TempRecState only
            // test for it.
            File.WriteAllText(CwoPaths.TempRecCtlFor(port), content);
            // The log shows the seconds as requested, before the clamp.
            LogLine(seconds > 0 ? $"temprec: capturing next {seconds:0.#}s of live packets (:{port})"
                                : $"temprec: recording live (:{port}) - TempRec/Inject stops it");
            ApiLogLine($"mitm: temprec START :{port}");
        }
        catch (Exception ex) { LogLine("temprec failed: " + ex.Message); }
    }

    public void StopTempRec(int port = 0)
    {
        try
        {
            if (port <= 0) port = _lastMitmPort;
            string marker = CwoPaths.TempRecCtlFor(port);
            // If nothing is armed on this port, the method returns without logging anything.
            if (!File.Exists(marker)) return;
            File.Delete(marker);
            LogLine($"temprec: stopping, loop finalizes in ~1s ({TempLoopTicks(port)} ticks so far)");
        }
        catch (Exception ex) { LogLine("temprec stop failed: " + ex.Message); }
    }

    /// <summary>True while a capture is armed (cleared automatically when the save lands).</summary>
    public bool TempRecActive(int port = 0) { if (port <= 0) port = _lastMitmPort; return File.Exists(CwoPaths.TempRecCtlFor(port)); }

    /// <summary>Cheap, never-throws status for the UI: idle / recording / saved (time).</summary>
    public string TempRecState(int port = 0)
    {
        try
        {
            if (port <= 0) port = _lastMitmPort;
            // While armed, the relay's status text is shown, or "recording..." until it writes
            // one. After that, the last status stays visible, or "idle" if there is none.
            if (File.Exists(CwoPaths.TempRecCtlFor(port)))
                return File.Exists(CwoPaths.TempRecStatusFor(port)) ? ReadSharedText(CwoPaths.TempRecStatusFor(port)).Trim() : "recording...";
            return File.Exists(CwoPaths.TempRecStatusFor(port)) ? ReadSharedText(CwoPaths.TempRecStatusFor(port)).Trim() : "idle";
        }
        catch { }
        // Any read error also reports "idle".
        return "idle";
    }

    /// <summary>How many ticks the active/last temp loop holds.</summary>
    public int TempLoopTicks(int port = 0)
    {
        try { if (port <= 0) port = _lastMitmPort; string f = CwoPaths.TempLoopFor(port); return File.Exists(f) ? CountSharedLines(f) : 0; }
        catch { return 0; }
    }

    // ---- Repeater: loop the last temprec into the game (replaces live), repeatedly ----
    public bool IsInjecting(int port = 0) { if (port <= 0) port = _lastMitmPort; return File.Exists(CwoPaths.InjectCtlFor(port)); }

    public void StartInject(double speed, int port = 0, bool blockLive = true)
    {
        try
        {
            if (port <= 0) port = _lastMitmPort;
            EnsureUdpRelays(force: false);   // an apply must never drop live traffic
            // For example, 10 becomes 8 and 0.05 becomes 0.1.
            speed = Math.Clamp(speed, 0.1, 8);
            // This writes {"speed":...,"block_live":...,"loop":true}. The anonymous type's member
            // names become the JSON keys, and loop is always true.
            File.WriteAllText(CwoPaths.InjectCtlFor(port), JsonSerializer.Serialize(new { speed, block_live = blockLive, loop = true }));
            LogLine($"inject: loop ON speed={speed}x block_live={blockLive} :{port} ({TempLoopTicks(port)} ticks in loop)");
            ApiLogLine($"mitm: inject ON speed={speed}x :{port}");
        }
        catch (Exception ex) { LogLine("inject start failed: " + ex.Message); }
    }

    public void StopInject(int port = 0)
    {
        // File.Delete does not throw for a missing file, so "OFF" is logged even when no loop was
        // running.
        try { if (port <= 0) port = _lastMitmPort; File.Delete(CwoPaths.InjectCtlFor(port)); LogLine("inject: loop OFF (live stream resumes)"); ApiLogLine("mitm: inject OFF"); }
        catch (Exception ex) { LogLine("inject stop failed: " + ex.Message); }
    }

    /// <summary>Status line for the UI: off / looping.</summary>
    public string InjectState(int port = 0)
    {
        try
        {
            if (port <= 0) port = _lastMitmPort;
            // Without the control file the state is "off", even if a stale status file remains.
            if (!File.Exists(CwoPaths.InjectCtlFor(port))) return "off";
            if (File.Exists(CwoPaths.InjectStatusFor(port)))
            {
                string raw = ReadSharedText(CwoPaths.InjectStatusFor(port)).Trim();
                try
                {
                    using var doc = JsonDocument.Parse(raw);
                    // Only a JSON object that carries "on" is formatted. Non-JSON text or a wrong
                    // value type falls through, and the raw text is returned.
                    if (doc.RootElement.TryGetProperty("on", out _))
                    {
                        int sent = doc.RootElement.TryGetProperty("sent", out var s) ? s.GetInt32() : 0;
                        double sp = doc.RootElement.TryGetProperty("speed", out var v) ? v.GetDouble() : 0;
                        return $"looping x{sp} ({sent} sent)";
                    }
                }
                catch { }
                return raw;
            }
            // The control file exists, but the relay has not written a status yet.
            return "starting...";
        }
        catch { return "?"; }
    }

    /// <summary>Which of the four packet relays is alive (ports 1235-1238, sidecars heartbeat).</summary>
    public record RelayInfo(int Port, bool Up, string Uptime, bool Active, long Started = 0);

    public RelayInfo[] MitmRelays()
    {
        var list = new List<RelayInfo>();
        foreach (int p in RelayPorts)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            bool alive = false; string uptime = "-"; long started = 0;
            try
            {
                string af = CwoPaths.RelayAliveFor(p);
                if (File.Exists(af))
                {
                    // The first space-separated token is a Unix-seconds heartbeat. The relay
                    // counts as alive when it is under 5 s old, and a timestamp in the future also
                    // passes.
                    var t = ReadSharedText(af).Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
                    if (long.TryParse(t, out long hb) && now - hb < 5)
                    {
                        alive = true;
                        string sf = CwoPaths.RelayStartedFor(p);
                        if (File.Exists(sf) && long.TryParse(ReadSharedText(sf).Trim(), out long st) && st > 0)
                        {
                            started = st;
                            long up = Math.Max(0, now - st);
                            // For example, 3725 s gives "1h 2m", 125 s gives "2m 5s" and 42 s
                            // gives "42s". Math.Max keeps a start time in the future from showing
                            // a negative uptime.
                            uptime = up >= 3600 ? $"{up / 3600}h {up % 3600 / 60}m" : up >= 60 ? $"{up / 60}m {up % 60}s" : $"{up}s";
                        }
                    }
                }
            }
            catch { }
            // Busy: alive AND its log got traffic in the last few seconds (idle relays sit still)
            bool busy = false;
            try
            {
                // Port 1235 and any unlisted port map to the EU log.
                string logPath = p switch { 1236 => CwoPaths.RelayLogUs, 1237 => CwoPaths.RelayLogOffEu, 1238 => CwoPaths.RelayLogOffUs, _ => CwoPaths.RelayLogEu };
                // Busy needs the relay to be alive and its log to have been written within the
                // last 4 s.
                busy = alive && File.Exists(logPath) && (DateTime.UtcNow - File.GetLastWriteTimeUtc(logPath)).TotalSeconds < 4;
            }
            catch { }
            list.Add(new RelayInfo(p, alive, uptime, busy, started));
        }
        return list.ToArray();
    }

    // ---- Slow motion: replay the LIVE stream delayed + paced (lag grows while on) ----
    public void StartSlowMo(double speed, int port = 0)
    {
        try
        {
            if (port <= 0) port = _lastMitmPort;
            EnsureUdpRelays(force: false);
            // For example, 2 becomes 1.0 and 0.05 becomes 0.1.
            speed = Math.Clamp(speed, 0.1, 1.0);   // < 1 = slow motion only
            File.WriteAllText(CwoPaths.SlowMoCtlFor(port), JsonSerializer.Serialize(new { speed }));
            LogLine($"slowmo: live x{speed} :{port} (lag grows, stop to resync)");
            ApiLogLine($"mitm: slowmo ON x{speed} :{port}");
        }
        catch (Exception ex) { LogLine("slowmo failed: " + ex.Message); }
    }

    public void StopSlowMo(int port = 0)
    {
        try { if (port <= 0) port = _lastMitmPort; File.Delete(CwoPaths.SlowMoCtlFor(port)); LogLine("slowmo: off (buffer flushed, resynced to live)"); ApiLogLine("mitm: slowmo OFF"); }
        catch (Exception ex) { LogLine("slowmo stop failed: " + ex.Message); }
    }

    public bool IsSlowMo(int port = 0) { if (port <= 0) port = _lastMitmPort; return File.Exists(CwoPaths.SlowMoCtlFor(port)); }

    /// <summary>e.g. "live", "x0.5 lag 4.2s"</summary>
    public string SlowMoState(int port = 0)
    {
        try
        {
            if (port <= 0) port = _lastMitmPort;
            if (!File.Exists(CwoPaths.SlowMoCtlFor(port))) return "live";
            if (File.Exists(CwoPaths.SlowMoStatusFor(port)))
            {
                string raw = ReadSharedText(CwoPaths.SlowMoStatusFor(port)).Trim();
                try
                {
                    using var doc = JsonDocument.Parse(raw);
                    // Only status JSON that contains "paced" is formatted. Anything else is
                    // returned raw.
                    if (doc.RootElement.TryGetProperty("paced", out _))
                    {
                        double sp = doc.RootElement.TryGetProperty("speed", out var s) ? s.GetDouble() : 0;
                        double lag = doc.RootElement.TryGetProperty("lag_s", out var l) ? l.GetDouble() : 0;
                        // A lag of 4.23 s is shown as "4.2s".
                        return $"x{sp} lag {lag:0.#}s";
                    }
                }
                catch { }
                return raw;
            }
            return "starting...";
        }
        catch { return "?"; }
    }

    /// <summary>
    /// Size and Length are already formatted for display. Ticks is the raw count.
    /// </summary>
    public record TapeInfo(string Path, string Name, string Size, int Ticks, string Length);

    /// <summary>All known recordings: name, size, tick count, length (first..last tick sim time).</summary>
    public static TapeInfo[] ListRecordings()
    {
        // Cached for 2s: counting ticks reads every tape whole
        long now = Environment.TickCount64;
        // This cache is static and shared by every caller, so changes on disk can take up to 2 s
        // to appear in the list.
        if (_recCache != null && now - _recCacheAt < 2000) return _recCache;
        // A file that exists in two of these folders is listed twice, once per path.
        var dirs = new[] { CwoPaths.RunEmu, CwoPaths.Recordings, CwoPaths.RunMitm };
        var list = new List<TapeInfo>();
        foreach (var dir in dirs)
        {
            if (!Directory.Exists(dir)) continue;
            foreach (var f in Directory.GetFiles(dir, "*.hex"))
            {
                try
                {
                    var fi = new FileInfo(f);
                    int ticks = 0; long first = 0, last = 0;
                    using var fs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete); using var sr = new StreamReader(fs);   // temp tapes keep being appended
                    string? line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        // A tick is any line with at least three space-separated fields. The
                        // second field is a millisecond timestamp, and lines that fail to parse
                        // still count as ticks.
                        var p = line.Split(' ');
                        if (p.Length >= 3)
                        {
                            ticks++;
                            if (long.TryParse(p[1], out long ms)) { if (first == 0) first = ms; last = ms; }
                        }
                    }
                    // For example, a first tick at 1000 ms and a last at 126000 ms gives 125000
                    // ms, shown as "2:05". Minutes do not roll over into hours, so 75 minutes
                    // shows as "75:00".
                    var span = last > first ? TimeSpan.FromMilliseconds(last - first) : TimeSpan.Zero;
                    // Files of 1 MiB or more are shown with one decimal, such as "1.5MB". Smaller
                    // files are shown as whole KB, such as "512KB".
                    list.Add(new TapeInfo(f, Path.GetFileName(f),
                        fi.Length >= 1048576 ? $"{fi.Length / 1048576.0:F1}MB" : $"{fi.Length / 1024.0:F0}KB",
                        ticks, $"{(int)span.TotalMinutes}:{span.Seconds:D2}"));
                }
                catch { }
            }
        }
        // The list is sorted by file name, descending, and not by write time.
        _recCache = list.OrderByDescending(t => t.Name).ToArray();
        _recCacheAt = now;
        return _recCache;
    }

    /// <summary>
    /// Each entry has the form "path|size|N ticks|length". This is the string that the callers
    /// below split on '|' to recover the path.
    /// </summary>
    public static string[] ListTapes()
        => ListRecordings().Select(t => $"{t.Path}|{t.Size}|{t.Ticks} ticks|{t.Length}").ToArray();

    /// <summary>Replayable device dumps only (temp loop scratch excluded) - the Game-page replay dropdown.</summary>
    public static TapeInfo[] ListReplayTapes()
        => ListRecordings().Where(t => !t.Name.StartsWith("temp-loop-", StringComparison.OrdinalIgnoreCase)).ToArray();

    /// <summary>Newest replayable device dump matching the currently installed game version.</summary>
    public static string LatestTape()
    {
        try
        {
            string ver = GameVersionTag();
            string? bestDev = null; DateTime bestDevTime = DateTime.MinValue;
            string any = ""; DateTime anyTime = DateTime.MinValue;
            foreach (var t in ListReplayTapes())
            {
                try
                {
                    var fi = new FileInfo(t.Path);
                    if (!fi.Exists || fi.Length == 0) continue;
                    var stamp = fi.LastWriteTimeUtc;
                    // This tracks the newest non-empty tape before the version and content filters
                    // run, so it is a fallback for the mismatch report.
                    if (stamp > anyTime) { anyTime = stamp; any = t.Path; }
                    // When the version is "unknown", the name filter is off. Otherwise the file
                    // name must contain the version tag.
                    if (ver != "unknown" && t.Name.IndexOf(ver, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    try  // content-check: skip malformed tapes
                    {
                        using var sr = new StreamReader(t.Path);
                        string first = sr.ReadLine() ?? "";
                        var ev = first.Split(' ');
                        // A tape is skipped when its first line has fewer than three fields or its
                        // third field starts with "17". A tape that cannot be read is skipped as
                        // well.
                        if (ev.Length < 3 || ev[2].StartsWith("17", StringComparison.OrdinalIgnoreCase)) continue;  // only real device traffic starts with the handshake
                    }
                    catch { continue; }
                    if (stamp > bestDevTime) { bestDevTime = stamp; bestDev = t.Path; }
                }
                catch { }
            }
            // This holds the newest non-empty tape of any version or content, but only when no
            // tape passes the filters. It is cleared whenever a matching tape is found.
            _lastTapeMismatch = bestDev == null ? any : "";
            // An empty string means that no tape matched.
            return bestDev ?? "";
        }
        catch { return ""; }
    }

    private static string ActiveTapeMarker => CwoPaths.ActiveTapeMarker;

    /// <summary>Ensure the tape replay server is running for the newest tape - but only
    /// (re)start when needed: if the server already bound the newest tape, leave it alone.
    /// Restarting on a state push would kill the live game (the login flow calls this).</summary>
    public void EnsureReplayTape(string tapePath)
    {
        try
        {
            tapePath = (tapePath ?? "").Split('|')[0].Trim();   // defensive: never treat a formatted "path|size|ticks" string as a path
            if (string.IsNullOrWhiteSpace(tapePath) || !File.Exists(tapePath))
            {
                LogLine("replay: tape missing (" + tapePath + ") - NOT restarting (current server keeps running)");
                return;
            }
            string marker = File.Exists(ActiveTapeMarker) ? File.ReadAllText(ActiveTapeMarker).Trim() : "";
            // The restart is skipped only when the instance reports alive and the marker names
            // this same tape, compared case-insensitively. Otherwise the running server is
            // replaced.
            if (EmuAlive("127.0.0.2", 15) && string.Equals(marker, tapePath, StringComparison.OrdinalIgnoreCase)) return;
            RestartReplayServer(tapePath);
        }
        catch (Exception ex) { LogLine("replay ensure failed: " + ex.Message); }
    }

    public void DeleteTape(string tapePath)
    {
        string name = Path.GetFileName(tapePath);
        try
        {
            // Stop a recording that writes this tape first - its write lock would block the delete.
            if (IsRecording && string.Equals(RecordingTarget, tapePath, StringComparison.OrdinalIgnoreCase))
                StopRecording();
            if (name.StartsWith("temp-loop-", StringComparison.OrdinalIgnoreCase) && name.EndsWith(".hex", StringComparison.OrdinalIgnoreCase))
            {
                // This strips the prefix and the extension, so "temp-loop-1236.hex" gives "1236".
                // That relay's capture and injection are stopped so that nothing keeps the file
                // open.
                string digits = name.Substring("temp-loop-".Length, name.Length - ".hex".Length - "temp-loop-".Length);
                if (int.TryParse(digits, out int relayPort)) { StopTempRec(relayPort); StopInject(relayPort); }
            }
            Exception? last = null;
            // This makes up to five attempts with a 400 ms pause after each IOException, about 2 s
            // in all. Any other exception goes straight to the outer catch.
            for (int i = 0; i < 5; i++)
            {
                try { RecycleFile(tapePath); last = null; break; }
                catch (IOException ex) { last = ex; System.Threading.Thread.Sleep(400); }   // still held by the emu - wait it out
            }
            // The last IOException is rethrown so that the outer catch logs why the tape is still
            // there.
            if (last != null) throw last;
            // The sidecar shares the tape's base name, with .json in place of .hex.
            try { RecycleFile(Path.ChangeExtension(tapePath, ".json")); } catch { }  // sidecar may not exist
            LogLine("recordings: recycled " + name + " (bin)");
        }
        catch (Exception ex) { LogLine("delete tape failed (" + name + "): " + ex.Message); }
    }

    /// <summary>
    /// The file goes to the recycle bin and is not deleted permanently. The call may show an error
    /// dialog.
    /// </summary>
    private static void RecycleFile(string path)
    {
        try
        {
            // Send the file to the recycle bin
            Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(path,
                Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
        }
        // Already gone = nothing to recycle. The helper throws where File.Delete stays quiet.
        catch (FileNotFoundException) { }
        catch (DirectoryNotFoundException) { }
    }

    public void RestartReplayServer(string tapePath)
    {
        try
        {
            tapePath = (tapePath ?? "").Split('|')[0].Trim();   // names may be formatted "path|size|ticks"
            if (string.IsNullOrWhiteSpace(tapePath) || !File.Exists(tapePath))
            {
                LogLine("replay: tape missing (" + tapePath + ") - NOT restarting (current server keeps running)");
                return;
            }
            foreach (var p in Process.GetProcessesByName("TortaLix.Game"))
            {
                try { p.Kill(); p.WaitForExit(5000); LogLine($"replay: stopped pid={p.Id}"); }
                catch (Exception ex) { LogLine($"replay: could not stop pid={p.Id}: {ex.Message}"); return; }
            }
            StartEmu(tapePath, "127.0.0.2");   // tape replay server
        }
        catch (Exception ex) { LogLine("replay restart failed: " + ex.Message); }
    }

    /// <summary>Custom-server instance (127.0.0.3, DTLS term on 1235 -> leg 2235).
    /// Loads the active tape, else the default tape.</summary>
    public bool EnsureCustomServer()
    {
        try
        {
            // If the marker is missing or names a file that no longer exists, the default tape is
            // used.
            string tape = File.Exists(ActiveTapeMarker) ? File.ReadAllText(ActiveTapeMarker).Trim() : "";
            if (!File.Exists(tape)) tape = CwoPaths.DefaultTape;
            // Stale pre-DTLS instance: its game holds 1235 AS raw plaintext, so our dtls_term
            // can't bind and the game would wait on a leg that never comes.
            if (EmuAlive("127.0.0.3", 15) && !UdpListening("127.0.0.3", 2235))
            {
                LogLine("custom: emu holds 1235 plaintext (pre-DTLS instance) - restarting with dtls_term");
                foreach (var old in Process.GetProcessesByName("TortaLix.Game"))
                    try { old.Kill(); old.WaitForExit(5000); } catch { }
                // The alive files are removed so that EmuAlive reports the instance as down until
                // a new one writes them. Without this, the check below would take the old instance
                // as running and would skip StartEmu.
                try { File.Delete(CwoPaths.EmuAliveFor("127.0.0.2")); } catch { }
                try { File.Delete(CwoPaths.EmuAliveFor("127.0.0.3")); } catch { }
            }
            if (!EmuAlive("127.0.0.3", 15)) StartEmu(tape, "127.0.0.3");
            else EnsureDtlsTerms();   // instance up but our terms may be gone - revive them
            var wait = Stopwatch.StartNew();
            // This polls every 250 ms, so there are about 80 checks before it gives up.
            while (wait.Elapsed.TotalSeconds < 20)   // wait up to 20s for leg + terminator
            {
                if (UdpListening("127.0.0.3", 2235) && UdpListening("127.0.0.3", 1235)) break;
                Thread.Sleep(250);
            }
            // Both ports are checked again after the loop, so a timeout reports the real state and
            // not the last poll.
            bool ready = UdpListening("127.0.0.3", 2235) && UdpListening("127.0.0.3", 1235);
            LogLine(!ready
                ? $"custom: NOT ready after 20s (leg2235={UdpListening("127.0.0.3", 2235)} term1235={UdpListening("127.0.0.3", 1235)}) - see run-emu\\game.log"
                : $"custom: server up 127.0.0.3:1235 (DTLS) -> :2235 tape={Path.GetFileName(tape)} ({(int)wait.Elapsed.TotalSeconds}s)");
            return ready;
        }
        catch (Exception ex) { LogLine("custom ensure failed: " + ex.Message); return false; }
    }

    private void StartEmu(string tapePath, string bindIp)
    {
        try
        {
            // A fresh instance must not inherit a stale offline_restart marker from a previous run.
            try { File.Delete(CwoPaths.OfflineCtlFor(bindIp)); } catch { }
            var psi = new ProcessStartInfo(CwoPaths.EmuGameExe)
            {
                WorkingDirectory = CwoPaths.RunEmu, UseShellExecute = false
            };
            psi.Environment["LANVONO_TAPE"] = tapePath;                   // replay tape
            psi.Environment["LANVONO_BIND"] = bindIp;                     // distinct local IP per instance
            psi.Environment["LANVONO_CHARACTER_DIR"] = Path.Combine(CwoPaths.RunEmu, "characters");  // save-per-slot lives in run-emu
            psi.Environment["LANVONO_LEG_PORT"] = "2235";   // leg port the DTLS term bridges to
            // Device dump: while recording, the emu records to the same tape
            try
            {
                // While a recording is running, the new instance writes to the same tape as the
                // recording.
                if (IsRecording && !string.IsNullOrWhiteSpace(RecordingTarget))
                    psi.Environment["LANVONO_RECORD"] = RecordingTarget;
            }
            catch { }
            // Account name for the login, if one was saved next to the app
            try
            {
                string nameFile = Path.Combine(AppContext.BaseDirectory, "chat-name.txt");
                if (File.Exists(nameFile))
                {
                    string account = File.ReadAllText(nameFile).Trim();
                    // An empty name file leaves CWOE_ACCOUNT unset.
                    if (account.Length > 0) psi.Environment["CWOE_ACCOUNT"] = account;
                }
            }
            catch { }
            var p = Process.Start(psi);
            // The marker is written only for an existing tape. EnsureReplayTape compares against
            // it to avoid a restart.
            try { if (!string.IsNullOrWhiteSpace(tapePath) && File.Exists(tapePath)) File.WriteAllText(ActiveTapeMarker, tapePath); } catch { }
            LogLine($"replay: started pid={p?.Id} tape={Path.GetFileName(tapePath)} bind={bindIp} legPort=2235 (DTLS term on 1235)");
            // Re-arm the DTLS terminators after every instance (re)start.
            EnsureDtlsTerms();
        }
        catch (Exception ex) { LogLine("replay restart failed: " + ex.Message); }
    }

    private static bool UdpListening(string ip, int port)
    {
        try
        {
            // An address that cannot be parsed gives false. A wildcard listener also counts,
            // because it holds the port on every address.
            var addr = System.Net.IPAddress.Parse(ip);
            foreach (var ep in System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties()
                         .GetActiveUdpListeners())
                if (ep.Port == port && (ep.Address.Equals(addr) || ep.Address.Equals(System.Net.IPAddress.Any)))
                    return true;
            return false;
        }
        catch { return false; }
    }

    /// <summary>dtls_term args for an emu instance, + device recording when recording is on.</summary>
    private string DtlsTermArgs(string legIp)
    {
        // 1235 (termination) + leg 2235
        string args = $"{legIp}:1235 {legIp}:2235";
        // Arguments is a single string, so the path is wrapped in quotes to survive spaces.
        try { if (IsRecording && !string.IsNullOrWhiteSpace(RecordingTarget)) args += " --record \"" + RecordingTarget + "\""; } catch { }
        return args;
    }

    private void EnsureDtlsTerms()
    {
        try
        {
            string term = Path.Combine(CwoPaths.RunEmu, "dtls_term.exe");
            if (!File.Exists(term)) { LogLine("custom: dtls_term.exe missing in run-emu - DTLS game cannot connect"); return; }
            // Both instance addresses are always covered, whether or not their emulator is
            // running.
            foreach (string legIp in new[] { "127.0.0.2", "127.0.0.3" })
            {
                // An address that is already listening on 1235 gets no second terminator.
                if (UdpListening(legIp, 1235)) continue;   // already up
                var psi = new ProcessStartInfo(term)
                {
                    Arguments = DtlsTermArgs(legIp),
                    WorkingDirectory = CwoPaths.RunEmu, UseShellExecute = false, CreateNoWindow = true
                };
                var p = Process.Start(psi);
                LogLine($"custom: dtls_term started pid={p?.Id} {legIp}:1235 -> {legIp}:2235");
            }
        }
        catch (Exception ex) { LogLine("custom: dtls_term ensure failed: " + ex.Message); }
    }

    /// <summary>Player position from last-character.cfg (the emu's live sim state);
    /// (0, 0, 0, not live) when the file is missing or holds no valid position.</summary>
    public record PosInfo(long X, long Z, long Y, bool Live);

    public PosInfo PlayerPos()
    {
        // cached for 500ms - every poller shares one parse
        long now = Environment.TickCount64;
        // The fallback (0, 0, 0, false) is cached as well, so a newly written file appears within
        // 500 ms.
        if (_posCache != null && now - _posCacheAt < 500) return _posCache;
        try
        {
            foreach (var raw in File.ReadAllLines(CwoPaths.LastCharacterCfg))
            {
                // The columns are in the order x, z, y.
                var cols = raw.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (cols.Length >= 3 &&
                    double.TryParse(cols[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double x) &&
                    double.TryParse(cols[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double z) &&
                    double.TryParse(cols[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double y))
                {
                    if (Math.Abs(x) > 1 && Math.Abs(y) < 100000) // sanity: level coords, not the 0 0 -1 boot value
                    {
                        // The casts truncate toward zero, so -12.7 becomes -12.
                        _posCache = new PosInfo((long)x, (long)z, (long)y, true);
                        _posCacheAt = now;
                        return _posCache;
                    }
                }
            }
        }
        catch { }
        _posCache = new PosInfo(0, 0, 0, false);
        _posCacheAt = now;
        return _posCache;
    }

    /// <summary>First valid position line of last-character.cfg as raw doubles, or null.</summary>
    // Named in column order, the order the live memory read and the teleport use.
    private (double x, double y, double z)? TpReadCfg()
    {
        try
        {
            foreach (var raw in File.ReadAllLines(CwoPaths.LastCharacterCfg))
            {
                var cols = raw.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (cols.Length < 3) continue;
                if (!double.TryParse(cols[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double x)) continue;
                if (!double.TryParse(cols[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double z)) continue;
                if (!double.TryParse(cols[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double y)) continue;
                if (Math.Abs(x) > 1 && Math.Abs(y) < 100000)   // same sanity check as PlayerPos
                    return (x, z, y);
            }
        }
        catch { }
        // This returns null when the file cannot be read or when no line passes the check.
        return null;
    }
}
