using System;
using System.Runtime.InteropServices;
using System.Text;

namespace IxnoRa;

// Win32 declarations for the game memory reads (teleport), the game window and the taskbar pins.
public sealed partial class GameService
{
    private const uint PROCESS_VM_READ = 0x0010;
    private const uint PROCESS_QUERY_INFORMATION = 0x0400;
    private const int SW_MAXIMIZE = 3;
    private const uint PIN_FLASHW_TRAY = 0x2;
    private const uint PIN_LR_LOADFROMFILE = 0x10;
    private const int PIN_TBPF_NOPROGRESS = 0;
    private const int PIN_TBPF_NORMAL = 0x2;

    // ── kernel32 / psapi / ntdll ──────────────
    [DllImport("kernel32.dll", EntryPoint = "OpenProcess", SetLastError = true)]
    private static extern nint TpOpenProcess(uint access, bool inherit, uint pid);

    [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
    private static extern bool TpCloseHandle(nint h);

    [DllImport("kernel32.dll", EntryPoint = "ReadProcessMemory", SetLastError = true)]
    private static extern bool TpReadProcessMemory(nint h, nint address, byte[] buffer, nint size, out nint read);

    [DllImport("kernel32.dll", EntryPoint = "WriteProcessMemory", SetLastError = true)]
    private static extern bool TpWrite(nint h, nint address, byte[] buffer, nint size, out nint written);

    // ReadProcessMemory takes and returns SIZE_T counts.
    private static bool TpRead(nint h, nint address, byte[] buffer, int size, out int read)
    {
        bool ok = TpReadProcessMemory(h, address, buffer, size, out nint got);
        read = (int)got;
        return ok;
    }

    [DllImport("kernel32.dll", EntryPoint = "VirtualQueryEx", SetLastError = true)]
    private static extern nint TpVirtualQueryEx(nint h, nint address, out TpMbi info, uint size);

    [DllImport("psapi.dll", EntryPoint = "EnumProcessModules", SetLastError = true)]
    private static extern bool TpEnumMods(nint h, [Out] nint[] modules, uint cb, out uint needed);

    [DllImport("psapi.dll", EntryPoint = "GetModuleBaseNameW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint TpModBaseName(nint h, nint module, StringBuilder name, int size);

    [DllImport("psapi.dll", EntryPoint = "GetModuleInformation", SetLastError = true)]
    private static extern bool TpModInfoOf(nint h, nint module, out TpModInfo info, uint size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenThread(uint access, bool inherit, uint tid);

    [DllImport("ntdll.dll")]
    private static extern int NtQueryInformationThread(nint thread, int infoClass, ref TpThreadBasic info, int size, out int returned);

    [DllImport("ntdll.dll")]
    private static extern int NtSuspendProcess(nint h);

    [DllImport("ntdll.dll")]
    private static extern int NtResumeProcess(nint h);

    // MEMORY_BASIC_INFORMATION
    [StructLayout(LayoutKind.Sequential)]
    private struct TpMbi
    {
        public IntPtr BaseAddress;
        public IntPtr AllocationBase;
        public uint AllocationProtect;
        public IntPtr RegionSize;
        public uint State;
        public uint Protect;
        public uint Type;
    }

    // MODULEINFO
    [StructLayout(LayoutKind.Sequential)]
    private struct TpModInfo
    {
        public IntPtr BaseOfDll;
        public uint Size;
        public IntPtr EntryPoint;
    }

    // THREAD_BASIC_INFORMATION
    [StructLayout(LayoutKind.Sequential)]
    private struct TpThreadBasic
    {
        public int ExitStatus;
        public IntPtr Teb;
        public IntPtr ClientProcess;
        public IntPtr ClientThread;
        public IntPtr AffinityMask;
        public int Priority;
        public int BasePriority;
    }

    // ── user32 ──────────────
    [DllImport("user32.dll")]
    private static extern bool IsHungAppWindow(IntPtr hwnd);

    [DllImport("user32.dll", EntryPoint = "ShowWindow")]
    private static extern bool UiShowWindow(IntPtr hwnd, int cmd);

    [DllImport("user32.dll", EntryPoint = "SetWindowTextW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool UiSetWindowText(IntPtr hwnd, string text);

    [DllImport("user32.dll", EntryPoint = "FlashWindowEx")]
    private static extern bool PinFlashWindowEx(ref PinFlashInfo info);

    [DllImport("user32.dll", EntryPoint = "LoadImageW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr PinLoadIcon(IntPtr hinst, string name, uint type, int cx, int cy, uint flags);

    [DllImport("user32.dll", EntryPoint = "DestroyIcon", SetLastError = true)]
    private static extern bool PinDestroyIcon(IntPtr icon);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vk);

    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);

    [DllImport("user32.dll", EntryPoint = "PostMessageW")]
    private static extern bool PostMessage(IntPtr hwnd, uint msg, nint wParam, nint lParam);

    [DllImport("user32.dll", EntryPoint = "MapVirtualKeyW")]
    private static extern uint MapVirtualKey(uint code, uint mapType);

    // FLASHWINFO
    [StructLayout(LayoutKind.Sequential)]
    private struct PinFlashInfo
    {
        public uint Size;
        public IntPtr Hwnd;
        public uint Flags;
        public uint Count;
        public uint Timeout;
    }

    // ── ITaskbarList3 (shell taskbar button) ──────────────
    // Every method in vtable order (ITaskbarList, ITaskbarList2, ITaskbarList3).
    [ComImport, Guid("EA1AFB91-9E28-4B86-90E9-9E9F8A5EEFAF"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ITaskbarList3
    {
        void HrInit();
        void AddTab(IntPtr hwnd);
        void DeleteTab(IntPtr hwnd);
        void ActivateTab(IntPtr hwnd);
        void SetActiveAlt(IntPtr hwnd);
        void MarkFullscreenWindow(IntPtr hwnd, [MarshalAs(UnmanagedType.Bool)] bool fullscreen);
        void SetProgressValue(IntPtr hwnd, ulong done, ulong total);
        void SetProgressState(IntPtr hwnd, int flags);
        void RegisterTab(IntPtr hwndTab, IntPtr hwndMdi);
        void UnregisterTab(IntPtr hwndTab);
        void SetTabOrder(IntPtr hwndTab, IntPtr hwndInsertBefore);
        void SetTabActive(IntPtr hwndTab, IntPtr hwndMdi, uint reserved);
        void ThumbBarAddButtons(IntPtr hwnd, uint count, IntPtr buttons);
        void ThumbBarUpdateButtons(IntPtr hwnd, uint count, IntPtr buttons);
        void ThumbBarSetImageList(IntPtr hwnd, IntPtr imageList);
        void SetOverlayIcon(IntPtr hwnd, IntPtr icon, [MarshalAs(UnmanagedType.LPWStr)] string description);
        void SetThumbnailTooltip(IntPtr hwnd, [MarshalAs(UnmanagedType.LPWStr)] string tip);
        void SetThumbnailClip(IntPtr hwnd, IntPtr clip);
    }

    // CLSID_TaskbarList; not sealed, so the cast to the interface compiles.
    [ComImport, Guid("56FDF344-FD6D-11D0-958A-006097C9A090"), ClassInterface(ClassInterfaceType.None)]
    private class TaskbarList
    {
    }
}
