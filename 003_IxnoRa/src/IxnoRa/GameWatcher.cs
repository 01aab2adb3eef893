using System;
using System.Diagnostics;

namespace IxnoRa;

public static class GameWatcher
{
    /// <summary>The process's main window: its first visible top-level window without an owner,
    /// or zero while it has none. Throws when no process has this id.</summary>
    public static IntPtr FindMainWindow(int pid)
    {
        using var p = Process.GetProcessById(pid);
        return p.MainWindowHandle;
    }
}
