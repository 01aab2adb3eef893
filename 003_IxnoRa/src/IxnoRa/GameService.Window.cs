/*
 * Drives the game's main window from background tasks and API-style calls that return anonymous
 * ok/error objects: maximizing it after launch, flashing and badging its taskbar button, showing
 * taskbar progress and setting its title. Each public method except MaximizeAfterLaunch starts
 * from PinHwnd, which scans processes with the fixed name and then falls back to the pid from
 * TpPid. The taskbar COM object is created lazily in the static _pinTb field, and it and the
 * overlay icon handle _pinIcon are guarded by _pinGate. The background loops poll once a second
 * for sixty rounds and swallow exceptions.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace IxnoRa;

public sealed partial class GameService
{
    // Maximize the Cube Worlds window once it appears. Runs in the background
    // so the launch API call never blocks; waits up to ~60s for the window.
    // Then watches for about a minute for the window to be recreated (same
    // pid, new hwnd) and re-maximizes it. Gives up on client exit, so
    // launcher relaunches are handled by their own call.
    public void MaximizeAfterLaunch(bool on)
    {
        // With on false nothing is scheduled and the call returns at once.
        if (!on) return;
        _ = Task.Run(async () =>
        {
            try
            {
                // The outer loop makes up to 60 one-second waits for a pid and a window; a pid of
                // zero or less, or a zero handle, means try again next second.
                for (int i = 0; i < 60; i++)
                {
                    await Task.Delay(1000);
                    int pid = TpPid();
                    if (pid <= 0) continue;

                    IntPtr hwnd = IntPtr.Zero;
                    // A failing lookup is treated like no window yet, so the retry loop keeps
                    // going.
                    try { hwnd = IxnoRa.GameWatcher.FindMainWindow(pid); } catch { }
                    if (hwnd == IntPtr.Zero) continue;

                    UiShowWindow(hwnd, SW_MAXIMIZE);
                    LogLine($"window: maximized pid={pid}");

                    // last holds the handle already maximized, so the inner loop acts only on a
                    // change: if handle A is maximized and A keeps coming back, nothing happens,
                    // but a new handle B is maximized once.
                    IntPtr last = hwnd;
                    for (int w = 0; w < 60; w++)
                    {
                        await Task.Delay(1000);
                        try
                        {
                            if (TpPid() != pid) return; // client closed: launcher flow takes over
                            IntPtr now = IxnoRa.GameWatcher.FindMainWindow(pid);
                            if (now != IntPtr.Zero && now != last)
                            {
                                last = now;
                                UiShowWindow(now, SW_MAXIMIZE);
                                LogLine("window: re-maximized (game recreated its window)");
                            }
                        }
                        catch { }
                    }
                    // After the watch period it returns instead of resuming the outer loop, so the
                    // timeout line below is logged only when no window was ever found.
                    return;
                }
                LogLine("window: maximize timed out (no game window)");
            }
            catch { }
        });
    }

    // ── Pin / taskbar decorations ──────────────
    private static ITaskbarList3? PinTb()
    {
        // The lock lets only one caller create the object and call HrInit on it; a failed creation
        // leaves the field null, so the next call tries again.
        lock (_pinGate)
        {
            if (_pinTb == null)
            {
                try { _pinTb = (ITaskbarList3)new TaskbarList(); _pinTb.HrInit(); }
                catch { _pinTb = null; }
            }
            return _pinTb;
        }
    }

    // First live cubeworld window; the tracked game pid as fallback.
    private IntPtr PinHwnd()
    {
        Process[] procs = [];
        try
        {
            // procs is assigned in the foreach header so the finally block can dispose every
            // Process, even when an early return leaves the loop.
            foreach (var proc in procs = Process.GetProcessesByName("cubeworld"))
            {
                try
                {
                    // Exited processes and per-process errors are skipped so that one bad entry
                    // does not stop the scan.
                    if (proc.HasExited) continue;
                    IntPtr h = IxnoRa.GameWatcher.FindMainWindow(proc.Id);
                    if (h != IntPtr.Zero) return h;
                }
                catch { }
            }
        }
        catch { }
        finally { foreach (var proc in procs) proc.Dispose(); }
        // With no live window found by name, the tracked pid is tried; zero is returned when
        // neither yields a window.
        int pid = TpPid();
        if (pid <= 0) return IntPtr.Zero;
        try { return IxnoRa.GameWatcher.FindMainWindow(pid); }
        catch { return IntPtr.Zero; }
    }

    // Taskbar flash.
    public object PinFlash()
    {
        IntPtr h = PinHwnd();
        if (h == IntPtr.Zero) return new { ok = false, error = "no game window (launch first)" };
        try
        {
            var fwi = new PinFlashInfo
            {
                Size = (uint)Marshal.SizeOf<PinFlashInfo>(),
                Hwnd = h,
                Flags = PIN_FLASHW_TRAY,
                Count = 3,
                Timeout = 0
            };
            PinFlashWindowEx(ref fwi);
            // The native call's return value is not checked, so ok only means no exception was
            // thrown.
            return new { ok = true };
        }
        catch (Exception e) { return new { ok = false, error = e.Message }; }
    }

    // Taskbar overlay badge (tiny coloured dot bottom-right of the button).
    // color: gold|red|clear; anything else is green.
    public object PinBadge(string color, bool inverted = false)
    {
        IntPtr h = PinHwnd();
        if (h == IntPtr.Zero) return new { ok = false, error = "no game window (launch first)" };
        try
        {
            var tb = PinTb();
            if (tb == null) return new { ok = false, error = "taskbar COM unavailable" };
            lock (_pinGate)
            {
                // Any previous overlay icon is destroyed first, under the same lock, so at most
                // one icon handle is held, and clearing the badge also releases it.
                if (_pinIcon != IntPtr.Zero) { try { PinDestroyIcon(_pinIcon); } catch { } _pinIcon = IntPtr.Zero; }
                if (string.IsNullOrWhiteSpace(color) || color.Equals("clear", StringComparison.OrdinalIgnoreCase))
                {
                    tb.SetOverlayIcon(h, IntPtr.Zero, "");
                    LogLine("taskbar: badge cleared");
                    return new { ok = true, color = "clear" };
                }
                // Input is trimmed and lower-cased, so " Gold " maps to dot-gold, while an unknown
                // word such as "blue" falls through to dot-green.
                string cn = color.Trim().ToLowerInvariant() switch { "gold" => "dot-gold", "red" => "dot-red", _ => "dot-green" };
                // For example, red with inverted true gives dot-red-inv.ico, looked up under
                // wwwroot/pins in the app's base directory.
                string file = cn + (inverted ? "-inv.ico" : ".ico");
                string path = Path.Combine(AppContext.BaseDirectory, "wwwroot", "pins", file);
                if (!File.Exists(path)) return new { ok = false, error = "badge file missing: " + file };
                IntPtr hIcon = PinLoadIcon(IntPtr.Zero, path, 1, 16, 16, PIN_LR_LOADFROMFILE);
                if (hIcon == IntPtr.Zero) return new { ok = false, error = "icon load failed" };
                // The handle is kept so that the next PinBadge call can destroy it.
                _pinIcon = hIcon;
                tb.SetOverlayIcon(h, hIcon, "cwo " + file);
                LogLine("taskbar: badge " + file);
                return new { ok = true, color = file };
            }
        }
        catch (Exception e) { return new { ok = false, error = e.Message }; }
    }

    // Taskbar progress bar; total 0 clears it.
    public object PinProgress(ulong done, ulong total)
    {
        IntPtr h = PinHwnd();
        if (h == IntPtr.Zero) return new { ok = false, error = "no game window (launch first)" };
        try
        {
            var tb = PinTb();
            if (tb == null) return new { ok = false, error = "taskbar COM unavailable" };
            if (total == 0)
            {
                tb.SetProgressState(h, PIN_TBPF_NOPROGRESS);
            }
            else
            {
                tb.SetProgressState(h, PIN_TBPF_NORMAL);
                // done is capped at total, so done 150 with total 100 shows a full bar.
                tb.SetProgressValue(h, Math.Min(done, total), total);
            }
            return new { ok = true };
        }
        catch (Exception e) { return new { ok = false, error = e.Message }; }
    }

    // ── Window title ─────────────────────────
    //
    // Try immediately; if no game window exists yet, retry in the background
    // for about a minute.
    public object SetGameTitle(string title)
    {
        // Blank or whitespace titles are rejected before any window lookup.
        if (string.IsNullOrWhiteSpace(title))
            return new { ok = false, error = "title required" };
        IntPtr h = PinHwnd();
        if (h != IntPtr.Zero)
        {
            try
            {
                // If the window exists but setting the text returns false, control falls through
                // to the background retry instead of reporting failure.
                if (UiSetWindowText(h, title))
                {
                    LogLine("window: title -> " + title);
                    return new { ok = true, title };
                }
            }
            catch (Exception e) { return new { ok = false, error = e.Message }; }
        }
        // Not born yet (off-game at launch): poll in the background.
        _ = Task.Run(async () =>
        {
            try
            {
                for (int i = 0; i < 60; i++)
                {
                    await Task.Delay(1000);
                    IntPtr hw = PinHwnd();
                    if (hw != IntPtr.Zero && UiSetWindowText(hw, title))
                    {
                        LogLine("window: title -> " + title);
                        return;
                    }
                }
                LogLine("window: title timed out (no game window)");
            }
            catch { }
        });
        // queued true marks the title as pending; this ok does not show whether the background
        // retry later succeeds.
        return new { ok = true, title, queued = true };
    }
}
