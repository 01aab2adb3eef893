namespace IxnoRa;

// Keys to and from the game window (Windows): the in-game hotkeys Ä (TempRec) and Ü (Inject),
// read while the game has the foreground, and the keys the page posts to the game.
public sealed partial class GameService
{
    // Ä and Ü on the German layout.
    private const int VK_OEM_7 = 0xDE, VK_OEM_1 = 0xBA;
    private const uint WM_KEYDOWN = 0x0100, WM_KEYUP = 0x0101;
    private Action? _hotRec, _hotPlay;
    private int _hotkeysOn;

    /// <summary>Ä pressed in-game: TempRec / StopRec.</summary>
    public event Action? HotRecPressed { add { _hotRec += value; HotkeysStart(); } remove { _hotRec -= value; } }

    /// <summary>Ü pressed in-game: Inject / Stop loop.</summary>
    public event Action? HotPlayPressed { add { _hotPlay += value; HotkeysStart(); } remove { _hotPlay -= value; } }

    /// <summary>Starts the key watcher with the first subscriber: a press is the key going down
    /// while the game's window has the foreground.</summary>
    private void HotkeysStart()
    {
        if (Interlocked.Exchange(ref _hotkeysOn, 1) != 0) return;
        new Thread(() =>
        {
            bool recDown = false, playDown = false;
            try
            {
                while (true)
                {
                    Thread.Sleep(30);
                    bool rec = (GetAsyncKeyState(VK_OEM_7) & 0x8000) != 0, play = (GetAsyncKeyState(VK_OEM_1) & 0x8000) != 0;
                    if ((rec && !recDown || play && !playDown) && GameInForeground())
                    {
                        if (rec && !recDown) RaiseHotkey(_hotRec);
                        if (play && !playDown) RaiseHotkey(_hotPlay);
                    }
                    (recDown, playDown) = (rec, play);
                }
            }
            catch (Exception ex) { LogLine("hotkeys: off (" + ex.GetType().Name + ")"); }
        })
        { IsBackground = true, Name = "hotkeys" }.Start();
    }

    // Each subscriber (one per open page) on its own, so a closed page does not stop the rest.
    private static void RaiseHotkey(Action? handlers)
    {
        foreach (var h in handlers?.GetInvocationList() ?? [])
            try { ((Action)h)(); } catch { }
    }

    private bool GameInForeground()
    {
        GetWindowThreadProcessId(GetForegroundWindow(), out uint pid);
        return pid != 0 && pid == TpPid();
    }

    /// <summary>Posts a key press (down and up) to the game's main window, times times 400 ms
    /// apart (a transition may swallow the first).</summary>
    public async Task<bool> PostGameKey(int vk, int times = 1)
    {
        try
        {
            int pid = TpPid();
            IntPtr hwnd = pid > 0 ? GameWatcher.FindMainWindow(pid) : IntPtr.Zero;
            if (hwnd == IntPtr.Zero) { LogLine("keys: no game window"); return false; }
            uint scan = MapVirtualKey((uint)vk, 0) << 16;
            for (int i = 0; i < times; i++)
            {
                if (i > 0) await Task.Delay(400);
                PostMessage(hwnd, WM_KEYDOWN, vk, (nint)(1 | scan));
                PostMessage(hwnd, WM_KEYUP, vk, (nint)(1 | scan | 0xC0000000u));
            }
            LogLine($"keys: posted 0x{vk:X2} x{times} to pid={pid}");
            return true;
        }
        catch (Exception ex) { LogLine("keys: " + ex.Message); return false; }
    }
}
