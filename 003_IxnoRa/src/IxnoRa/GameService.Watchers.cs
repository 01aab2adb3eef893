using Microsoft.Win32;
using IxnoRa.Services;

namespace IxnoRa;

/// <summary>
/// Facade over MELNOZO.Core: game discovery, launching, and the WSP ticket interceptor.
/// </summary>
public sealed partial class GameService
{
    public sealed partial record ModInfo;

    /// <summary>pickrelaunch: the overlay's model pick (the game is model-locked at the join,
    /// so switching means a fresh join). While the game runs and this token changes, the last
    /// Play is relaunched so the new pick applies. With no game process running, the pick is
    /// queued, so the next plain Play carries it.</summary>
    private async Task WatchPickRelaunchAsync()
    {
        string? last = null;
        DateTime bootAt = DateTime.MinValue;
        for (;;)
        {
            try
            {
                string? token = null;
                // Reset on every poll, so a timestamp from an earlier file never reaches the
                // pre-boot check.
                bootAt = DateTime.MinValue;
                if (File.Exists(PickRelaunchFile))
                {
                    try
                    {
                        bootAt = new FileInfo(PickRelaunchFile).LastWriteTime;
                        token = (await File.ReadAllTextAsync(PickRelaunchFile)).Trim();
                    }
                    catch { }
                }

                if (string.IsNullOrEmpty(token))
                {
                    // Clearing last lets the same token, if written again later, count as a new
                    // pick.
                    last = null;
                }
                else if (token != last)
                {
                    last = token;
                    if (bootAt < _pickWatchBootAt)
                    {
                        // pre-boot leftover: a tick written before this watcher started — consume it, never act.
                        TryFileDelete(PickRelaunchFile);
                        last = null;
                        // continue skips the 700ms delay at the loop end, so the next poll runs at
                        // once and finds the file gone.
                        continue;
                    }
                    else if (DateTime.Now - _lastRelaunchAt >= TimeSpan.FromSeconds(30))
                    {
                        // 250ms debounce, then recheck the token
                        await Task.Delay(250);
                        // If this reread throws, token keeps its first value and the pick still
                        // goes ahead.
                        try { token = (await File.ReadAllTextAsync(PickRelaunchFile)).Trim(); } catch { }
                        if (token != last)
                        {
                            last = null;
                            // A changed token is polled again at once, because continue skips the
                            // delay, and gets its own 250ms window. Only a pick that holds through
                            // a full window is acted on.
                            continue;
                        }

                        // consume only AFTER the debounce recheck
                        TryFileDelete(PickRelaunchFile);
                        last = null;
                        // This is stamped before the launch, and also when the pick is only
                        // queued. So a failed relaunch or a queued pick still starts the 30-second
                        // cooldown.
                        _lastRelaunchAt = DateTime.Now;
                        bool inGame = OurGames().Length > 0;
                        LogLine($"pickrelaunch: model pick -> {(inGame
                            ? "relaunching the game (the fresh join renders the picked model, ~10-15s)"
                            : "queued (no game running - the next Play carries the pick)")}");
                        if (inGame)
                        {
                            string? lerr = LaunchLast();
                            if (lerr != null)
                                LogLine($"pickrelaunch: relaunch failed ({lerr})");                            else
                            {
                                // watch the NEW process
                                try { ArmOverlayAfterScan(); } catch { }
                                LogLine("pickrelaunch: relaunched");
                            }
                        }
                    }
                    else
                    {
                        // relaunch cooldown: forget the token so a later poll retries it
                        last = null;
                    }
                }
            }
            catch (Exception ex) { try { LogLine($"pickrelaunch poll: {ex.Message}"); } catch { } }

            await Task.Delay(700);
        }
    }

    /// <summary>/seed overlay command. The overlay writes `/seed &lt;spec&gt;` to SeedCmdFile.
    /// After 3 consecutive equal reads the spec is recorded in the seed override file. When a
    /// game is running it is relaunched, so the new seed applies to the relaunched world.
    /// Otherwise the next launch uses it.</summary>
    private async Task WatchSeedCommandAsync()
    {
        string? last = null;
        int stable = 0;
        for (;;)
        {
            try
            {
                string? cmd = null;
                if (File.Exists(SeedCmdFile))
                {
                    try { cmd = File.ReadAllText(SeedCmdFile).Trim(); } catch { }
                }

                // A missing or empty file breaks the streak, so the count starts again from
                // scratch.
                if (string.IsNullOrEmpty(cmd))
                {
                    last = null;
                    stable = 0;
                }
                else
                {
                    stable = cmd == last ? stable + 1 : 1;
                    last = cmd;
                    // With the 600ms poll, three equal reads span about 1.2s. The first read
                    // counts as 1 and two more polls follow.
                    if (stable >= 3)
                    {
                        string? spec = ParseSeedText(cmd);
                        if (spec == null)
                        {
                            LogLine($"chatcmd: unparsable seed '{cmd}' - ignored");
                            TryFileDelete(SeedCmdFile);
                        }
                        else if (spec == _activeSeed)
                        {
                            LogLine($"chatcmd: seed {cmd} already active - nothing to do");
                            TryFileDelete(SeedCmdFile);
                        }
                        else
                        {
                            // commit: the next launch (relaunch below, or a plain Play)
                            // picks up the override.
                            File.WriteAllText(SeedOverrideFile, cmd);
                            // If the override write above throws, the outer catch logs it. The
                            // command file is still present and stable is still 3 or more, so the
                            // next poll retries the commit.
                            bool inGame = OurGames().Length > 0;
                            LogLine($"chatcmd: /seed {cmd} -> reseeding (was {_activeSeed}), {(inGame ? "relaunching game" : "queued for next launch")}");
                            LogLine($"chatcmd: seed.txt override now {cmd}");
                            TryFileDelete(SeedCmdFile); // consume AFTER parse+persist
                            if (inGame)
                            {
                                string? err = LaunchLast();
                                if (err != null)
                                    LogLine($"chatcmd: relaunch failed ({err}) - seed.txt persists, next launch uses it");                                else
                                {
                                    try { ArmOverlayAfterScan(); } catch { }
                                    LogLine("chatcmd: relaunched with new seed");
                                }
                            }
                        }

                        // Reset after every outcome. A command file that could not be deleted then
                        // needs three fresh equal reads before it is handled again.
                        last = null;
                        stable = 0;
                    }
                }
            }
            catch (Exception ex) { try { LogLine($"chatcmd poll: {ex.Message}"); } catch { } }

            await Task.Delay(600);
        }
    }
}
