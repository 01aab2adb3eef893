/*
 * Code-behind for the launcher's main Blazor page. It loads the persisted launch options into
 * fields, restores or performs sign-in, and starts a one-time background refresh of friends and
 * realms. It then runs a 600 ms timer that polls the relays and rebuilds the text of every log
 * pane. The timer thread fills the text fields, then passes option reload, option saving and
 * re-rendering to the renderer's dispatcher through InvokeAsync. Saving compares a pipe-joined
 * signature of every persisted field with the last saved one, so every load and save path must
 * refresh _savedSig. On a hosted build the mode is forced and the first render auto-launches the
 * game at most once per process.
 */
using Microsoft.AspNetCore.Components;
using System.Diagnostics;
using System.Timers;
using IxnoRa.Services;
using IxnoRa.Blazor;
using MELNOZO.Models;
using System.Text;
using System.Linq;
using System.Text.RegularExpressions;
using Timer = System.Timers.Timer;

namespace IxnoRa.Pages
{
    public partial class Index : ComponentBase, IDisposable
    {
        // UI state
        bool modeOpen;
        private bool maximized;
        private bool antiMenuMusic;
        private bool useServerSeed;

        /// <summary>
        /// busy is checked by the autoplay path before launching, and updating adds the UPDATE tab
        /// in LogTabs.
        /// </summary>
        private bool busy, loginBusy, updating;
        // A hosted build can open this shell many times; the social boot runs once.
        private static int BootSocialRan;
        private Timer? timer;

        // persisted + runtime fields
        private bool routeOfficial; // is LAST PLAY routed to official Omega?
        /// <summary>
        /// Chooses whether the timer builds each MITM pane from the raw log or the summary log; the
        /// hide filters apply to either.
        /// </summary>
        private bool mitmRaw, offlRaw;      // per-window RAW toggles
        private bool offlApiRaw;                       // API(O) tab: summary/raw reader toggle
        private bool mitmHideTick, offlHideTick;       // per-window "hide ticks" filter
        /// <summary>
        /// Recomputed from the recent tail of blazor-wsp.log by RefreshPipeFileFlags on every tick,
        /// and read by TabClass.
        /// </summary>
        private bool wspLive, platLive, joinLive, evLive, authLive; // pipe tabs had lines this session
        /// <summary>
        /// Static guard for the hosted auto-launch, flipped once with Interlocked.Exchange so later
        /// renders or instances skip it.
        /// </summary>
        private static int _autoPlayed;

        /// <summary>
        /// Filled by the timer from Game.TempRecActive for the current MITM port, together with
        /// tempTicks.
        /// </summary>
        private bool tempRecActive;   // a session loop is recording on the server
        private int tempTicks;

        bool modBusy;
        private bool showAddFriend;
        private bool tpFreeze;

        string TopRealm
        {
            // The getter follows the active mode, and the setter writes both realms, so switching
            // between vanilla and the other modes keeps the same realm.
            get => launchMode == "vanilla" ? vanillaRealm : mitmRealm;
            set
            {
                mitmRealm = value; vanillaRealm = value;
                // Only the bluewater realm selects the second server pair, and every other value,
                // including unknown ones, selects the first pair; VanillaServerFor and
                // MitmServerFor repeat this mapping and must be kept in step with it.
                mitmServer = value == "omega-us-bluewater" ? "127.0.0.1:1236" : "127.0.0.1:1235";
                vanillaServer = value == "omega-us-bluewater" ? "203.0.113.20:1235" : "203.0.113.10:1235";
                // Saves immediately instead of waiting for the timer's signature check, which also
                // rewrites the seed override file.
                SaveOptionsNow();
                Game.LogLine($"realm: {value}");
            }
        }



        /// <summary>
        /// Any unlisted mode, "mitm" included, is labelled MITM.
        /// </summary>
        string ModeLabel(string m) => m switch { "vanilla" => "VANILLA", "replay" => "REPLAY", "emu" => "CUSTOM", "emuHosted" => "CUSTOM-HOSTED", _ => "MITM" };
        static string AgeStr(long epoch)
        {
            if (epoch <= 0) return "-";
            // Clamped at zero so an epoch in the future reads as 0s. For example, 125 seconds ago
            // gives "2m 5s", and 3725 seconds ago gives "1h 2m".
            var s = Math.Max(0, DateTimeOffset.UtcNow.ToUnixTimeSeconds() - epoch);
            if (s < 3600) return s < 60 ? $"{s}s" : $"{s / 60}m {s % 60}s";
            return $"{s / 3600}h {(s % 3600) / 60}m";
        }

        /// <summary>
        /// Unknown realm ids fall through and are shown as they are.
        /// </summary>
        static string RealmLabel(string r) => r switch
        {
            "omega-eu-nightbane" => "EU — Nightbane",
            "omega-local-test" => "EU — Greenlands (legacy)",
            "omega-us-bluewater" => "US — Bluewater",
            "omega-remote-custom" => "CWO Custom Server",
            _ => r
        };

        static string RealmShort(string r) => r switch
        {
            "omega-eu-nightbane" => "EU",
            "omega-local-test" => "EU",
            "omega-us-bluewater" => "US",
            "omega-remote-custom" => "TEST",
            _ => r
        };

        static string BetaDir => CwoPaths.BetaDir;

        /// <summary>
        /// Split(" (")[0] keeps the text before the first " (", so a label "name (note)" shows as
        /// "name", plus " (emulated)" for emulated accounts.
        /// </summary>
        string IdentityLabel =>
            Protocol.HostedBuild ? "test (demo-host.example)" :
            Accounts.Current.Label.Split(" (")[0] + (Accounts.Current.Emulated ? " (emulated)" : "");

        /// <summary>
        /// Enumerates processes on every evaluation and is always false under HttpQa; reading
        /// HandleCount on a process that has exited can throw, which counts as not running.
        /// </summary>
        bool GameRunning =>
            !Cwoe.HttpQa && Process.GetProcessesByName("cubeworld").Any(p =>
            {
                try { return p.HandleCount > 0; }          // 0 handles = a zombie husk, not live
                catch { return false; }
            });

        /// <summary>
        /// A uid of up to six characters is shown whole; "abcdefgh" becomes "abcdef...".
        /// </summary>
        string ShortUid => Login.Uid.Length <= 6 ? Login.Uid : Login.Uid[..6] + "...";

        static string VanillaServerFor(string realm) =>
            realm == "omega-us-bluewater" ? "203.0.113.20:1235" : "203.0.113.10:1235";
        static string MitmServerFor(string realm) =>
            realm == "omega-us-bluewater" ? "127.0.0.1:1236" : "127.0.0.1:1235";

        string LogPaneText() => LogPaneTextFor(logTab);

        /// <summary>
        /// Any unknown tab name, including "Log", falls back to the main log text.
        /// </summary>
        string LogPaneTextFor(string t) => t switch
        {
            "WSP1" => wspText,
            "API" => apiText,
            "API(O)" => offlApiText,
            "MITM" => mitmText,
            "MITM(O)" => offlText,
            "GAME" => gameText,
            "FORGE" => forgeText,
            "MODS" => ModsPaneText(),
            "UPDATE" => updateText,
            "PLAT" => platText,
            "JOIN" => joinText,
            "EV" => evText,
            "AUTH" => authText,
            _ => logText
        };

        /// <summary>MODS pane: loader state plus what the last apply actually did.</summary>
        string ModsPaneText()
        {
            // Any exception while reading the loader state makes the whole pane show "?".
            try
            {
                var mi = GameService.ModLoaderInfo();
                var sb = new StringBuilder();
                sb.AppendLine(mi.Status);
                if (!string.IsNullOrEmpty(mi.DataDir)) sb.AppendLine(mi.DataDir);
                foreach (var m in mi.Mods) sb.AppendLine($"[{m.State}] {m.Name} {m.Version} ({m.Id})");
                var report = Game.ModReport;
                if (!string.IsNullOrEmpty(report)) { sb.AppendLine("--- last apply ---"); sb.AppendLine(report); }
                return sb.ToString();
            }
            catch { return "?"; }
        }

        /// <summary>
        /// The order of the list is the order of the buttons. On a hosted build MITM is removed
        /// first, so IndexOf returns -1 and MITM(O) is not inserted, while API(O) still is when
        /// routing is official.
        /// </summary>
        string[] LogTabs()
        {
            var l = new List<string> { "Log", "WSP1", "API", "MITM", "GAME", "FORGE", "MODS", "PLAT", "JOIN", "EV", "AUTH" };
            if (Protocol.HostedBuild) l.RemoveAll(t => t is "FORGE" or "MODS" or "MITM");
            if (routeOfficial)
            {
                int i = l.IndexOf("API"); if (i >= 0) l.Insert(i + 1, "API(O)");
                int j = l.IndexOf("MITM"); if (j >= 0) l.Insert(j + 1, "MITM(O)");
            }
            // UPDATE is always last and appears only while an update is running.
            if (updating) l.Add("UPDATE");
            return l.ToArray();
        }
        void OnRawToggle(ChangeEventArgs e)
        {
            // A non-bool value counts as false; the active tab picks the window, so any tab other
            // than MITM(O) writes the MITM-side field.
            bool v = e.Value is bool b && b;
            if (logTab == "MITM(O)") offlRaw = v; else mitmRaw = v;
            StateHasChanged();
        }

        void OnOfflApiRawToggle(ChangeEventArgs e)
        {
            offlApiRaw = e.Value is bool b && b;
            StateHasChanged();
        }
        void OnHideHb(ChangeEventArgs e)
        {
            bool v = e.Value is bool b && b;
            if (logTab == "MITM(O)") offlHideHb = v; else mitmHideHb = v;
            StateHasChanged();
        }
        void OnHideTick(ChangeEventArgs e)
        {
            bool v = e.Value is bool b && b;
            if (logTab == "MITM(O)") offlHideTick = v; else mitmHideTick = v;
            StateHasChanged();
        }
        void OnHideKa(ChangeEventArgs e)
        {
            bool v = e.Value is bool b && b;
            if (logTab == "MITM(O)") offlHideKa = v; else mitmHideKa = v;
            StateHasChanged();
        }
        void OnHideEmpty(ChangeEventArgs e)
        {
            bool v = e.Value is bool b && b;
            if (logTab == "MITM(O)") offlHideEmpty = v; else mitmHideEmpty = v;
            StateHasChanged();
        }
        /// <summary>
        /// Any enabled filter that matches hides the line; each checks both the text form and the
        /// quoted JSON form of its marker.
        /// </summary>
        static bool MitmHidden(string line, bool hideHb, bool hideTick, bool hideKa, bool hideEmpty)
        {
            if (hideHb && (line.Contains("HeartBeat(") || line.Contains("\"0165\""))) return true;
            if (hideTick && (line.Contains("tick=") || line.Contains("\"tick\""))) return true;
            if (hideKa && (line.Contains("KEEPALIVE") || line.Contains("\"ka\""))) return true;
            if (hideEmpty && IsEmptyTick(line)) return true;
            return false;
        }

        // e/f ticks that CARRY the world (rechn/rrs/nrec>0/blk>0/creaturediffs/larger payload)
        // must never be hidden by the filter — only bare counter ticks with nothing inside.
        static bool IsEmptyTick(string line)
        {
            // Heartbeat, ping, pong, keepalive and ef lines are never treated as empty, so only
            // their own toggles can hide them.
            if (line.Contains("HeartBeat(") || line.Contains("PING") || line.Contains("PONG") || line.Contains("KEEPALIVE") ||
                line.Contains(" ef") || line.Contains("\"ef\"") || line.Contains("\"ka\"") || line.Contains("\"0165\""))
                return false;
            // Matches a line ending in a bare counter such as "[relay] tick=42".
            if (Regex.IsMatch(line, @"\] tick=\d+$")) return true;
            // Matches a counter followed only by an o32 value, such as "tick=42 o32=7".
            if (Regex.IsMatch(line, @"tick=\d+ o32=\d+$")) return true;
            if (line.Contains("\"nrec\": 0")) return true;            // summary JSON: no recognized entities
            // A standalone 40B size token with no "=" anywhere means the line carries no key=value
            // fields.
            if (Regex.IsMatch(line, @"\s40B(\s|$)") && !line.Contains("=")) return true; // plain bodies, no rechn/rrs/blk
            return false;
        }

        /// <summary>
        /// The active tab always wins; the other tabs are coloured by whether their log has
        /// content.
        /// </summary>
        string TabClass(string n, string? activeTab = null)
        {
            if ((activeTab ?? logTab) == n) return "btn btn-sm btn-primary";
            if (n == "MITM")
            {
                bool act = false, up = false;
                // Warning if any relay is active, otherwise success if any relay is up, otherwise
                // outline; a single active relay is enough to turn the button yellow.
                foreach (var rr in mitmRelays) { up |= rr.Up; act |= rr.Active; }
                return "btn btn-sm " + (act ? "btn-warning" : up ? "btn-success" : "btn-outline-secondary");
            }
            if (n == "MITM(O)") return "btn btn-sm " + (Game.OfflLog.Count > 0 ? "btn-success" : "btn-outline-secondary");
            if (n == "API(O)") return "btn btn-sm " + (Game.OfflApiLog.Count > 0 ? "btn-success" : "btn-outline-secondary");
            if (n == "WSP1") return "btn btn-sm " + (Game.WspLog.Count > 0 || wspLive ? "btn-success" : "btn-outline-secondary");
            if (n == "GAME") return "btn btn-sm " + (Game.GameLog.Count > 0 ? "btn-success" : "btn-outline-secondary");
            if (n == "FORGE") return "btn btn-sm " + (Game.ForgeLog.Count > 0 ? "btn-success" : "btn-outline-secondary");
            if (n == "MODS") // green = a mod selection is currently on the install
                return "btn btn-sm " + (GameService.ModLoaderInfo().Applied ? "btn-success" : "btn-outline-secondary");
            // Maps the short tab names to pipe names; any non-pipe tab gets null and falls through
            // to the plain outline style.
            string? pipe = n switch { "PLAT" => "platform", "JOIN" => "join", "EV" => "events", "AUTH" => "auth", _ => null };
            if (pipe != null)
            {
                // Every pipe other than platform, join and events reads authLive.
                bool live = pipe switch { "platform" => platLive, "join" => joinLive, "events" => evLive, _ => authLive };
                return "btn btn-sm " + ((Game.PipeLog(pipe).Count > 0 || live) ? "btn-success" : "btn-outline-secondary");
            }
            return "btn btn-sm btn-outline-secondary";
        }

        // sticky "did this pipe ever have a line" for the badge colour
        void RefreshPipeFileFlags()
        {
            // All flags are cleared first, so each call reflects only the current file tail, and
            // an early return leaves them false.
            wspLive = platLive = joinLive = evLive = authLive = false;
            try
            {
                string wspLogPath = Path.Combine(AppContext.BaseDirectory, "blazor-wsp.log");
                var fi = new FileInfo(wspLogPath);
                // A missing file, or one not written for more than 5 minutes, leaves every flag
                // false.
                if (!fi.Exists || (DateTime.UtcNow - fi.LastWriteTimeUtc).TotalMinutes > 5) return;
                // The sharing flags let the writer keep appending to the file, or delete it, while
                // it is being read.
                using var fs = new FileStream(wspLogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                // Only the last 64 KiB is scanned, so the first line read after the seek may be
                // partial.
                if (fs.Length > 65536) fs.Seek(-65536, SeekOrigin.End);
                using var sr = new StreamReader(fs);
                string? ln;
                while ((ln = sr.ReadLine()) != null)
                {
                    // Lines shorter than 8 characters are ignored; any longer line marks WSP1
                    // live.
                    if (ln.Length < 8) continue;
                    wspLive = true;
                    // The else-if chain lets each line set at most one pipe flag, tested in the
                    // order platform, join, events, auth.
                    if (ln.Contains("[platform]")) platLive = true;
                    else if (ln.Contains("[join]")) joinLive = true;
                    else if (ln.Contains("[events]")) evLive = true;
                    else if (ln.Contains("[auth]")) authLive = true;
                }
            }
            catch { }
        }

        /// <summary>
        /// Demo is checked first, then the hosted build, then the mode; "emu" and any other
        /// unlisted mode get the last text.
        /// </summary>
        string LaunchHint =>
            Cwoe.Demo ? "Native Play needs a supported stock-client issuer. The hosted operator can enable the separate CWOE managed guest realm." :
            Protocol.HostedBuild ? "play the demo world on our demo-host.example server - no account, no sign-in, just press Play" :
            launchMode == "vanilla" ? "direct production: game + api straight to game-api.example, our pipe for sign-in" :
            launchMode == "mitm" ? "intercepted production: udp relay + forge proxy, everything recorded" :
            launchMode == "replay" ? "tape replay: recorded world re-served tick by tick, zero prod contact" :
            launchMode == "emuHosted" ? "hosted custom world on demo-host.example: the game's api is patched to our box, world server remote" :
                                        "live synthetic world: real server loop on 127.0.0.3, not a replay";

        protected override void OnInitialized()
        {
            // Options load first so that the hosted overrides below replace the saved values;
            // because _savedSig was taken before the overrides, the first timer tick saves them.
            LoadOptions();
            if (Protocol.HostedBuild)
            {
                // The appliance exists for one thing: this loop, with no setting between a
                // visitor and the world. Mode locked, drop-down shut, window borderless.
                launchMode = "emuHosted";
                modeOpen = false;
                emuRealm = "omega-remote-custom"; mitmRealm = "omega-remote-custom"; vanillaRealm = "omega-remote-custom";
                maximized = true;
            }
            if (Cwoe.HttpQa)
            {
                // Under HttpQa only the build is read: no account, sign-in, event handlers or
                // timer are set up.
                ReadGameBuild();
                return;
            }
            Accounts.Switch(currentId);
            // Read back after Switch so that currentId holds whichever account Switch actually
            // selected.
            currentId = Accounts.Current.Id;
            // An emulated account is a throwaway built for one local loop. Its
            // friend and realm lists are already in the envelope. Calling Epic
            // with a fake token only spends editor time and can invent an error.
            bool emulatedLists = SelectSocialSource();
            // The hosted visitor has one Play button and must not get an account
            // wizard in front of that button. The appliance supplies its own
            // emulated identity. The author keeps the normal login restore path.
            if (Protocol.HostedBuild) _ = Login.SignInAsync();
            // don't call Epic on page load - restoring saved tokens needs no network;
            // the sign-in chain pulls edges once it has a real session
            else if (!emulatedLists) Login.Restore(Accounts.Current.Uid);
            // the game sends its own id token and identity; pipes 3+4 answer from background calls, or from its cache
            Game.SocialTokenProvider = () => Login.SignedIn ? (Login.IdToken, Login.Uid) : (null, null);
            // Lets the game force a fresh sign-in and receive the new token and uid in one call.
            Game.SocialRefreshAsync = async () => { await SignInCurrentAsync(); return (Login.IdToken, Login.Uid); };
            // Social is always eager, even with autoplay off - the toggle pauses GAME LAUNCH, not discovery
            _ = Task.Run(async () =>
            {
                try
                {
                    // Only the first instance to flip the flag runs the boot; later instances
                    // return at once.
                    if (Interlocked.Exchange(ref BootSocialRan, 1) != 0) return;
                    if (emulatedLists) { await Game.RefreshSocialAsync(); return; }
                    // Up to three attempts 15 s apart, stopping early once any friend is known;
                    // three empty attempts take about 45 s, because the delay also follows the
                    // last one.
                    for (int i = 0; i < 3; i++)
                    {
                        try
                        {
                            // Signs in again when there is no session, the token is blank, or it
                            // expires within the next 2 minutes.
                            if (!Login.SignedIn || string.IsNullOrWhiteSpace(Login.IdToken) ||
                                Login.Expires is { } exp && exp <= DateTimeOffset.UtcNow.AddMinutes(2))
                                await SignInCurrentAsync();
                            await Game.RefreshSocialAsync(Login.SignedIn ? Login.IdToken : null, Login.Uid);
                            // Realm failures are swallowed on their own so they do not skip the
                            // friends check below.
                            try { await Game.RefreshRealmsAsync(Login.SignedIn ? Login.IdToken : null); }
                            catch { }
                        }
                        catch { }
                        if (Game.Social.Friends.Length > 0) break;
                        await Task.Delay(15000);
                    }
                }
                catch { }
            });
            Game.HotRecPressed += OnHotRec;
            Game.HotPlayPressed += OnHotPlay;
            ReadGameBuild();
            try { FillTp(); } catch { }
            try { _optSeen = OptionsService.StoreTime(); } catch { }

            // System.Timers raises Elapsed on a thread-pool thread, so the text fields below are
            // written off the renderer's dispatcher.
            timer = new Timer(600);
            timer.Elapsed += (_, _) =>
            {
                // Each poll is wrapped separately so that one failing poll does not stop the
                // others or the log rebuild.
                try { Game.PollMitm(); } catch { }
                try { Game.PollForge(); } catch { }
                try { Game.PollOfflApi(); } catch { }
                try { Game.IdleMitmCheck(); } catch { }
                logText = string.Join("\n", Game.Log);
                wspText = string.Join("\n", Game.WspLog);
                apiText = string.Join("\n", Game.ApiLog);
                updateText = string.Join("\n", Game.UpdateLog);
                // The raw toggle picks the source list, and MitmHidden then removes lines using
                // this window's own four hide flags.
                mitmText = string.Join("\n", (mitmRaw ? Game.MitmRawLog : Game.MitmLog).Where(l => !MitmHidden(l, mitmHideHb, mitmHideTick, mitmHideKa, mitmHideEmpty)));
                offlText = string.Join("\n", (offlRaw ? Game.OfflRawLog : Game.OfflLog).Where(l => !MitmHidden(l, offlHideHb, offlHideTick, offlHideKa, offlHideEmpty)));
                offlApiText = string.Join("\n", offlApiRaw ? Game.OfflApiRawLog : Game.OfflApiLog);
                gameText = string.Join("\n", Game.GameLog);
                forgeText = string.Join("\n", Game.ForgeLog);
                platText = string.Join("\n", Game.PipeLog("platform"));
                joinText = string.Join("\n", Game.PipeLog("join"));
                evText = string.Join("\n", Game.PipeLog("events"));
                authText = string.Join("\n", Game.PipeLog("auth"));
                // One try wraps all of these, so an exception stops the remaining assignments for
                // this tick and keeps their previous values.
                try { injectStatus = Game.InjectState(MitmPort); tempStatus = Game.TempRecState(MitmPort); tempRecActive = Game.TempRecActive(MitmPort); tempTicks = Game.TempLoopTicks(MitmPort); slowStatus = Game.SlowMoState(MitmPort); mitmRelays = Game.MitmRelays(); routeOfficial = Game.RouteOfficial(); modInfo = GameService.ModLoaderInfo(); walkSpeed = Game.WalkSpeed; RefreshPipeFileFlags(); } catch { }
                // The option fields are read, reloaded and saved on the renderer's dispatcher, in
                // turn with the page's own edits.
                _ = InvokeAsync(() =>
                {
                    // options written by ANOTHER client instance (AHK, or us twice) reload this one
                    try
                    {
                        var seen = OptionsService.StoreTime();
                        // A newer store time means another writer saved the options; LoadOptions
                        // resets _savedSig, so the SaveOptionsIfChanged call below does not write
                        // the reloaded values back.
                        if (seen > _optSeen) { _optSeen = seen; Options.Reload(); LoadOptions(); }
                    }
                    catch { }
                    SaveOptionsIfChanged();
                });
                // Re-render is requested on the dispatcher each tick so the rebuilt panes appear.
                try { InvokeAsync(StateHasChanged); } catch { }
            };
            timer.Start();
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Runs only after the first render of a hosted build that is not under HttpQa.
            if (!firstRender || Cwoe.HttpQa) return;
            if (!Protocol.HostedBuild) return;
            // The website appliance is a demo shell: a new 2D visitor should not
            // have to look for Play. Keep the stock login path intact by triggering
            // the same Launch button after the UI has rendered, but do not spend a
            // second launch on a profile or editor page already running the game.
            if (Interlocked.Exchange(ref _autoPlayed, 1) != 0) return;
            _ = Task.Run(async () => {
                try
                {
                    Game.LogLine("autoplay: waiting 2s before auto-launch...");
                    // The 2 s wait gives the UI time to render before launching.
                    await Task.Delay(TimeSpan.FromSeconds(2));
                    await InvokeAsync(async () => {
                        Game.LogLine($"autoplay: GameRunning={GameRunning} busy={busy}");
                        // GameRunning and busy are checked on the dispatcher just before launch,
                        // so a running game or a launch already in progress skips autoplay.
                        if (!GameRunning && !busy) { Game.LogLine("autoplay: launching game..."); await Launch(); }
                        else Game.LogLine("autoplay: skipped (game running or busy)");
                    });
                }
                catch (Exception ex)
                {
                    Game.LogLine("autoplay: error - " + ex.Message);
                }
            });
        }

        private void LoadOptions()
        {
            var o = Options.Value;
            server = o.Server; realm = o.Realm;
            vanillaServer = o.VanillaServer; vanillaRealm = o.VanillaRealm;
            mitmServer = o.MitmServer; mitmRealm = o.MitmRealm;
            // The emu server is fixed here and is not taken from the saved options.
            emuServer = "127.0.0.3:1235"; emuRealm = o.EmuRealm;
            // A blank saved value keeps the field's current value.
            emuHostedServer = string.IsNullOrWhiteSpace(o.EmuHostedServer) ? emuHostedServer : o.EmuHostedServer;
            launchMode = o.LaunchMode;
            shadows = o.Shadows; viewRange = o.ViewRange; cpuBackend = o.CpuBackend;
            windowed = o.Windowed; bloom = o.Bloom; vsync = o.VSync;
            antiMenuMusic = o.AntiMenuMusic;
            // World selector: current worldType, fall back to legacy PlotMeWorld/FlatWorld.
            worldType = !string.IsNullOrWhiteSpace(o.WorldType) ? o.WorldType
                      : o.PlotMeWorld ? "plotme"
                      : o.FlatWorld ? "flat"
                      : "normal";
            // Unknown world types fall back to normal, and so does creaturetest when
            // CanSelectExhibit rejects the current mode.
            if (worldType is not ("normal" or "plotme" or "flat" or "backrooms" or "poolrooms" or "gallery" or "matdebug" or "creaturetest")
                || worldType == "creaturetest" && !CanSelectExhibit(launchMode))
                worldType = "normal";
            // Out-of-range heights become 600; for example, a saved 70000 loads as 600.
            flatWorldHeight = o.FlatWorldHeight is >= -255 and <= 66000 ? o.FlatWorldHeight : 600;
            // These world types force a fixed height regardless of the saved value.
            if (worldType == "backrooms") flatWorldHeight = 750;
            if (worldType == "poolrooms") flatWorldHeight = 497;
            if (worldType == "creaturetest") flatWorldHeight = 600;
            // Gallery and matdebug only raise low heights: a saved 450 becomes 600, while 700 is
            // kept.
            if ((worldType == "gallery" || worldType == "matdebug") && flatWorldHeight <= 500) flatWorldHeight = 600;
            // Plot size outside 8..1024 becomes 64, and road width outside 0..15 becomes 2.
            plotMeSize = o.PlotMeSize is >= 8 and <= 1024 ? o.PlotMeSize : 64;
            plotMeRoad = o.PlotMeRoad is >= 0 and <= 15 ? o.PlotMeRoad : 2;
            tgenSeed = o.TgenSeed ?? "";
            useServerSeed = o.UseServerSeed;
            var ovr = Game.ReadTgenSeedOverride();     // a hand-placed file beats the options file
            // A non-empty override file replaces the seed from the options file.
            if (ovr.Length > 0) tgenSeed = ovr;
            resolution = o.Resolution; maximized = o.Maximized; memoryLimitMb = o.MemoryLimitMb;
            // Loop speed is kept within 0.1..8 and live speed within 0.1..1, and any other value
            // loads as 1.
            loopSpeed = o.LoopSpeed is >= 0.1 and <= 8 ? o.LoopSpeed : 1;
            liveSpeed = o.LiveSpeed is >= 0.1 and <= 1 ? o.LiveSpeed : 1;
            // Walk speed comes from Game, not from the options.
            walkSpeed = Game.WalkSpeed;
            if (!string.IsNullOrWhiteSpace(o.CurrentAccount)) currentId = o.CurrentAccount;
            // A saved game path is used only if that file still exists.
            if (!string.IsNullOrWhiteSpace(o.GameExe) && File.Exists(o.GameExe)) gameExe = o.GameExe;
            // Taking the signature after loading stops the timer from saving values that were just
            // read.
            _savedSig = Signature();
            Game.LogLine("options: loaded from blazor-launch-options.json");
        }

        /// <summary>
        /// Only the fields listed here trigger SaveOptionsIfChanged; a persisted field left out of
        /// this list is not saved by the timer.
        /// </summary>
        string Signature() =>
            $"{launchMode}|{server}|{realm}|{vanillaServer}|{vanillaRealm}|{mitmServer}|{mitmRealm}|{emuServer}|{emuRealm}|{emuHostedServer}|{shadows}|{viewRange}|{cpuBackend}|{windowed}|{bloom}|{vsync}|{resolution}|{memoryLimitMb}|{currentId}|{gameExe}|{loopSpeed}|{liveSpeed}|{walkSpeed}|{maximized}|{antiMenuMusic}|{worldType}|{flatWorldHeight}|{tgenSeed}|{useServerSeed}|{plotMeSize}|{plotMeRoad}";

        private void SaveOptionsIfChanged()
        {
            var sig = Signature();
            if (sig == _savedSig) return;
            _savedSig = sig;
            // The legacy flags are derived from worldType so that the fallback in LoadOptions can
            // round-trip. For example, "flat" gives FlatWorld true and PlotMeWorld false, and
            // "normal" gives both false.
            Options.Save(new LaunchOptions
            {
                LaunchMode = launchMode, Server = server, Realm = realm, Shadows = shadows,
                VanillaServer = vanillaServer, VanillaRealm = vanillaRealm,
                MitmServer = mitmServer, MitmRealm = mitmRealm,
                EmuServer = emuServer, EmuRealm = emuRealm, EmuHostedServer = emuHostedServer,
                ViewRange = viewRange, CpuBackend = cpuBackend, Windowed = windowed,
                Bloom = bloom, VSync = vsync, Resolution = resolution, AntiMenuMusic = antiMenuMusic, MemoryLimitMb = memoryLimitMb,
                GameExe = gameExe, CurrentAccount = currentId,
                FlatWorld = worldType is not ("normal" or "creaturetest"),
                LoopSpeed = loopSpeed, LiveSpeed = liveSpeed, WalkSpeed = walkSpeed, Maximized = maximized,
                WorldType = worldType, FlatWorldHeight = flatWorldHeight, PlotMeWorld = worldType is "plotme" or "backrooms" or "poolrooms" or "gallery",
                PlotMeSize = plotMeSize, PlotMeRoad = plotMeRoad, TgenSeed = tgenSeed, UseServerSeed = useServerSeed
            });
        }

        private void SaveOptionsNow()
        {
            // Updating the signature first keeps the next timer tick from saving the same values
            // again.
            _savedSig = Signature();
            Options.Save(new LaunchOptions
            {
                LaunchMode = launchMode, Server = server, Realm = realm, Shadows = shadows,
                VanillaServer = vanillaServer, VanillaRealm = vanillaRealm,
                MitmServer = mitmServer, MitmRealm = mitmRealm,
                EmuServer = emuServer, EmuRealm = emuRealm, EmuHostedServer = emuHostedServer,
                ViewRange = viewRange, CpuBackend = cpuBackend, Windowed = windowed,
                Bloom = bloom, VSync = vsync, Resolution = resolution, AntiMenuMusic = antiMenuMusic, MemoryLimitMb = memoryLimitMb,
                GameExe = gameExe, CurrentAccount = currentId,
                FlatWorld = worldType is not ("normal" or "creaturetest"),
                LoopSpeed = loopSpeed, LiveSpeed = liveSpeed, WalkSpeed = walkSpeed, Maximized = maximized,
                WorldType = worldType, FlatWorldHeight = flatWorldHeight, PlotMeWorld = (worldType is "plotme" or "backrooms" or "poolrooms" or "gallery"),
                PlotMeSize = plotMeSize, PlotMeRoad = plotMeRoad, TgenSeed = tgenSeed, UseServerSeed = useServerSeed
            });
            // always write blazor-tgen-seed.txt (even "normal") - don't trust TerrainSeedFile alone:
            // the game reads the override every Connect, so no relay/launch is needed
            try { Game.WriteTgenSeedOverride(useServerSeed ? "" : tgenSeed); } catch { }
            Game.LogLine($"options: saved (shadows={shadows} view={viewRange} res={resolution} mem={memoryLimitMb}MB world={worldType} h={flatWorldHeight} tgen={tgenSeed}{(useServerSeed ? " (server)" : "")} plot={plotMeSize}/{plotMeRoad})");
        }

        private void UseServerSeedChanged()
        {
            // Turning server seed on forces the normal world and fills the seed text from the
            // server host; turning it off only saves, and the seed text keeps its last value.
            if (useServerSeed)
            {
                worldType = "normal";
                tgenSeed = Game.ServerSeedTextFor(ServerSeedHost());
                StateHasChanged();
            }
            // With server seed on, SaveOptionsNow writes an empty override instead of the seed
            // text.
            SaveOptionsNow();
        }
    }
}
