/*
 * Resolves every file and folder location the tools share from one root directory, and keeps the
 * failover order for a fixed list of edge IPs. Root is probed once through a chain of fallbacks
 * and cached, and nearly every other path is built from it on each access. BetaDir and Python are
 * separate lookups that check their own environment variables first. EdgeOrder and EdgeFailed
 * share a hint counter under one lock, so a failure recorded by one caller changes the order the
 * next caller gets.
 */
namespace IxnoRa;

public static class CwoPaths
{
    /// <summary>
    /// Set by every return path of Root, including the last fallback, so after the first access
    /// later changes to the environment or the working directory are not seen.
    /// </summary>
    private static string? _root;

    public static string Root
    {
        get
        {
            // Each probe below is in its own try with an empty catch, so an exception in one probe
            // moves on to the next instead of failing the property.
            if (_root is not null) return _root;
            try
            {
                // Explicit override (full-dev data layout wins over install probes).
                var env = Environment.GetEnvironmentVariable("CWO_ROOT");
                // A value that is blank or names a missing directory is ignored. An existing
                // directory that matches neither layout also falls through to the marker probes.
                if (!string.IsNullOrWhiteSpace(env) && Directory.Exists(env))
                {
                    string v = Path.GetFullPath(env);
                    // Development layout: the folder itself holds CWO/tools or run-mitm.
                    if (Directory.Exists(Path.Combine(v, "CWO", "tools"))
                        || Directory.Exists(Path.Combine(v, "run-mitm")))
                    {
                        return _root = v;
                    }
                    // Installed unified layout: root = cube-world-omega (holds CWO/, game-lib/).
                    if (Path.GetFileName(v).Equals("CWO", StringComparison.OrdinalIgnoreCase)
                        && Directory.Exists(Path.Combine(v, "tools")))
                    {
                        // The variable pointed at the CWO folder itself, so the root is one level
                        // up and CWO/tools still resolves under it.
                        return _root = Path.GetFullPath(Path.Combine(v, ".."));
                    }
                }
            }
            catch { }
            // Installed layout: install marker or hosted marker → exe dir.
            try
            {
                if (File.Exists(Path.Combine(AppContext.BaseDirectory, "installed.json"))
                    || File.Exists(Path.Combine(AppContext.BaseDirectory, "hosted.txt")))
                {
                    return _root = AppContext.BaseDirectory;
                }
            }
            catch { }
            // Walk up to find the repo root (the folder containing CWO + run-mitm).
            try
            {
                var d = new DirectoryInfo(AppContext.BaseDirectory);
                // Checks the base directory and at most seven ancestors, eight folders in all. The
                // d is not null test ends the loop early once Parent returns null above the
                // filesystem root.
                for (int i = 0; i < 8 && d is not null; i++, d = d.Parent!)
                {
                    if (Directory.Exists(Path.Combine(d.FullName, "run-mitm")) &&
                        Directory.Exists(Path.Combine(d.FullName, "CWO")))
                        return _root = d.FullName;
                    // Unified installed layout: .../cube-world-omega/CWO → root is parent.
                    if (d.Name.Equals("CWO", StringComparison.OrdinalIgnoreCase)
                        && Directory.Exists(Path.Combine(d.FullName, "tools")))
                    {
                        // If the CWO folder sits at the filesystem root it has no parent, and the
                        // CWO folder itself becomes the root.
                        return _root = d.Parent?.FullName ?? d.FullName;
                    }
                }
            }
            catch { }
            try
            {
                string cwd = Directory.GetCurrentDirectory();
                // Unlike the upward walk, this probe needs only run-mitm, and it checks just the
                // working directory and its direct parent.
                if (Directory.Exists(Path.Combine(cwd, "run-mitm"))) return _root = cwd;
                var up = Directory.GetParent(cwd);
                if (up is not null && Directory.Exists(Path.Combine(up.FullName, "run-mitm")))
                    return _root = up.FullName;
            }
            catch { }
            // Reached only when every probe fails or throws. The working directory is then cached
            // as the root without any check.
            return _root = Directory.GetCurrentDirectory();
        }
    }

    // ===== directories =====
    public static string RunMitm      => Path.Combine(Root, "run-mitm");
    /// <summary>
    /// These properties call Path.Combine on every access, but they all rest on the cached Root, so
    /// the result stays stable once Root has resolved.
    /// </summary>
    public static string RunForge     => Path.Combine(Root, "run-forge");
    public static string RunEmu       => Path.Combine(Root, "run-emu");
    public static string RunBlazor    => Path.Combine(Root, "run-blazor");
    /// <summary>
    /// The same CWO/tools folder whose presence the Root probes use to recognise a root.
    /// </summary>
    public static string Tools        => Path.Combine(Root, "CWO", "tools");
    public static string Recordings   => Path.Combine(RunMitm, "recordings");
    public static string RealmForward => Path.Combine(RunForge, "realm-forward.json");
    public static string RelayLogEu   => Path.Combine(RunMitm, "udp-relay.log");
    public static string RelayLogUs   => Path.Combine(RunMitm, "udp-relay-us.log");
    public static string RelayLogOffEu => Path.Combine(RunMitm, "udp-relay-off-eu.log");
    public static string RelayLogOffUs => Path.Combine(RunMitm, "udp-relay-off-us.log");
    public static string RecordCtl    => Path.Combine(RunMitm, "record.ctl");
    /// <summary>
    /// The port is written into the file name, so port 5000 gives run-mitm/temprec-5000.ctl. Each
    /// port gets its own control, loop and status files.
    /// </summary>
    public static string TempRecCtlFor(int port)  => Path.Combine(RunMitm, $"temprec-{port}.ctl");
    public static string TempLoopFor(int port)  => Path.Combine(RunMitm, $"temp-loop-{port}.hex");
    public static string TempRecStatusFor(int port)  => Path.Combine(RunMitm, $"temprec-{port}-status.txt");
    /// <summary>Per-port inject control file.</summary>
    public static string InjectCtlFor(int port)  => Path.Combine(RunMitm, $"inject-{port}.ctl");
    /// <summary>Per-port inject status file.</summary>
    public static string InjectStatusFor(int port)  => Path.Combine(RunMitm, $"inject-{port}-status.txt");
    /// <summary>Per-port slow-motion speed control file.</summary>
    public static string SlowMoCtlFor(int port)  => Path.Combine(RunMitm, $"slowmo-{port}.ctl");
    /// <summary>Per-port slow-motion status file.</summary>
    public static string SlowMoStatusFor(int port)  => Path.Combine(RunMitm, $"slowmo-{port}-status.txt");
    /// <summary>Per-port relay live-status file.</summary>
    public static string RelayAliveFor(int port) => Path.Combine(RunMitm, $"relay-{port}-alive.txt");
    /// <summary>Per-port relay start marker.</summary>
    public static string RelayStartedFor(int port) => Path.Combine(RunMitm, $"relay-{port}-started.txt");
    public static string EmuOnlyGate  => Path.Combine(RunForge, "emu_only.txt");
    public static string RefreshToken => Path.Combine(RunForge, "refresh_token.txt");
    public static string ForgeAccountsDir => Path.Combine(RunForge, "accounts");
    public static string LastTicket   => Path.Combine(RunForge, "last_ticket.bin");
    public static string EmuGameLog   => Path.Combine(RunEmu, "game.log");
    public static string ActiveTapeMarker  => Path.Combine(RunEmu, "active-tape.txt");
    public static string EmuGameExe        => Path.Combine(RunEmu, "TortaLix.Game.exe");
    /// <summary>
    /// Each dot in the bind IP becomes a dash, so the only dot left in the file name is the one
    /// before .txt.
    /// </summary>
    public static string EmuAliveFor(string bindIp) =>
        Path.Combine(RunEmu, "emu-alive-" + bindIp.Replace('.', '-') + ".txt");
    public static string OfflineCtlFor(string bindIp) =>
        Path.Combine(RunEmu, "offline-" + bindIp.Replace('.', '-') + ".txt");
    public static string TeleportCtlFor(string bindIp) =>
        Path.Combine(RunEmu, "teleport-" + bindIp.Replace('.', '-') + ".txt");
    /// Client-read last-selected-character config. SPECIAL_FOLDER path, NOT
    /// CwoPaths.Root — always the fixed
    /// %LOCALAPPDATA%\Lanvono\CubeWorldOmega location regardless of which game
    /// root the launcher is running from.
    public static string LastCharacterCfg =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Lanvono", "CubeWorldOmega", "last-character.cfg");
    public static string DefaultTape  => Path.Combine(RunEmu, "tape.hex");
    public static string TicketLive =>
        Path.Combine(RunEmu, "ticket-live.bin");
    public static string UdpRelayScript => Path.Combine(Tools, "udp_relay.py");
    /// <summary>Beta (data-folder) install directory. Detection (first match wins):
    ///   CWO_BETA_DIR override; installed.json next to the exe → the exe's own
    ///   folder; dev root &lt;repo&gt;/game-lib; the default AppData path.</summary>
    public static string BetaDir
    {
        get
        {
            // Returned without checking that the directory exists, unlike CWO_ROOT in Root.
            string? env = Environment.GetEnvironmentVariable("CWO_BETA_DIR");
            if (!string.IsNullOrWhiteSpace(env)) return env;
            try
            {
                // Only installed.json counts here; hosted.txt, which Root also accepts, does not
                // select the exe folder.
                if (File.Exists(Path.Combine(AppContext.BaseDirectory, "installed.json")))
                    return AppContext.BaseDirectory;
            }
            catch { }
            try
            {
                // Reading Root here triggers its one-time resolution if nothing has read it yet.
                string dev = Path.Combine(Root, "game-lib");
                if (File.Exists(Path.Combine(dev, "installed.json"))) return dev;
            }
            catch { }
            // Not cached, so each access repeats the probes above before falling back to this
            // per-user location.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "com.lanvono.launcher", "games", "cube-world-omega", "beta");
        }
    }

    /// <summary>Edge-IP fallback list. Index 0 is the preferred IP; failed
    /// launches rotate the order so repeat launches try the alternate first.</summary>
    public static readonly string[] EdgeIps =
    {
        "203.0.113.10",
        "203.0.113.11"
    };
    /// <summary>
    /// The lock object shared by EdgeOrder and EdgeFailed, so a read of the hint never overlaps an
    /// update.
    /// </summary>
    private static readonly object _edgeGate = new();
    /// <summary>
    /// The offset at which rotation starts. It starts at 0, so the list order is used until a
    /// failure is recorded.
    /// </summary>
    private static int _edgeHint;

    /// <summary>First-try order: preferred IP first,
    /// rotated by accumulated failure hints.</summary>
    public static string[] EdgeOrder()
    {
        lock (_edgeGate)
        {
            int n = EdgeIps.Length;
            // The double modulo keeps s in the range 0 to n-1 even if the hint were negative. With
            // two IPs and hint 1, s is 1.
            int s = ((_edgeHint % n) + n) % n;
            // Rotates rather than reorders: with s = 1 the result is [EdgeIps[1], EdgeIps[0]].
            // Every IP still appears once, and a new array is returned on each call.
            return EdgeIps.Skip(s).Concat(EdgeIps.Take(s)).ToArray();
        }
    }

    /// <summary>Record a failed launch so the next resolve tries the other IP first.</summary>
    public static void EdgeFailed()
    {
        lock (_edgeGate)
        {
            // Wraps at the list length, so with two IPs each failure toggles the hint between 0
            // and 1 and swaps which IP is tried first.
            _edgeHint = (_edgeHint + 1) % EdgeIps.Length;
        }
    }

    public static string Python
    {
        get
        {
            string? env = Environment.GetEnvironmentVariable("CWO_PYTHON");
            // The override is used only if it names an existing file; otherwise the fixed path
            // below is tried.
            if (!string.IsNullOrWhiteSpace(env) && File.Exists(env)) return env;
            string fallback = @"C:\Users\User\AppData\Local\Python\pythoncore-3.14-64\python.exe";
            if (File.Exists(fallback)) return fallback;
            // The bare name is left for the process launcher to resolve.
            return "python";
        }
    }
}
