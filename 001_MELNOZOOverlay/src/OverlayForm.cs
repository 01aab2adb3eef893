using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace MELNOZO.Overlay
{
    /// <summary>
    /// The in-game overlay: a borderless, topmost, click-through tool window that never takes focus,
    /// hosting the MELNOZO page in a transparent WebView2. Its own low-level hooks drive the page's
    /// model picker: , in-game opens it; , / ENTER apply; arrows / wheel choose; ESC closes.
    /// </summary>
    public class OverlayForm : Form
    {
        /// <summary>The panel's API port (set by the panel before Start); the form reads the pids of the
        /// games the panel launched from its /api/cwo/status.</summary>
        public static int PanelApiPort { get; set; } = MelnozoServer.PanelPort;

        private const int WS_EX_TOOLWINDOW = 0x80, WS_EX_NOACTIVATE = 0x08000000, WS_EX_TRANSPARENT = 0x20;
        private const int WH_KEYBOARD_LL = 13, WH_MOUSE_LL = 14, WM_KEYDOWN = 0x100, WM_SYSKEYDOWN = 0x104, WM_MOUSEWHEEL = 0x20A;
        private const int VK_RETURN = 0x0D, VK_ESCAPE = 0x1B, VK_UP = 0x26, VK_DOWN = 0x28, VK_OEM_COMMA = 0xBC;

        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(2) };
        private readonly string _url;
        private readonly WebView2 _web = new();
        private readonly System.Windows.Forms.Timer _poll = new() { Interval = 3000 };
        private readonly HookProc _keyProc, _mouseProc; // held so the delegates outlive the hooks
        private IntPtr _keyHook, _mouseHook, _gameWindow;
        private int[] _gamePids = [];
        private bool _picking;

        public OverlayForm(string url, int w, int h, string anchor)
        {
            _url = url;
            _keyProc = KeyHook;
            _mouseProc = MouseHook;
            try
            {
                FormBorderStyle = FormBorderStyle.None;
                ShowInTaskbar = false;
                TopMost = true;
                StartPosition = FormStartPosition.Manual;
                // The page paints nothing behind its cards: the key colour shows the game through.
                BackColor = TransparencyKey = Color.FromArgb(1, 0, 1);
                var wa = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, w, h);
                var a = (anchor ?? "").ToLowerInvariant();
                Bounds = new Rectangle(a.Contains("left") ? wa.Left : wa.Right - w,
                                       a.Contains("bottom") ? wa.Bottom - h : wa.Top, w, h);
                _web.DefaultBackgroundColor = Color.Transparent;
                _web.Dock = DockStyle.Fill;
                Controls.Add(_web);
                _poll.Tick += (_, _) => PollGamePids();
            }
            catch { /* overlay is a nicety; the window opens with whatever was set */ }
        }

        protected override bool ShowWithoutActivation => true;

        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                cp.ExStyle |= WS_EX_TOOLWINDOW;
                // Click-through and no activation, except while the model picker has the keyboard.
                if (!_picking) cp.ExStyle |= WS_EX_NOACTIVATE | WS_EX_TRANSPARENT;
                return cp;
            }
        }

        protected override async void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            try
            {
                // Low-level hooks run on this thread's message loop.
                _keyHook = SetWindowsHookEx(WH_KEYBOARD_LL, _keyProc, GetModuleHandle(null), 0);
                _poll.Start();
                PollGamePids();
                var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lanvono", "CubeWorldOmega", "overlay-webview2"));
                await _web.EnsureCoreWebView2Async(env);
                var s = _web.CoreWebView2.Settings;
                s.AreDefaultContextMenusEnabled = false;
                s.AreDevToolsEnabled = false;
                s.IsZoomControlEnabled = false;
                _web.CoreWebView2.WebMessageReceived += (_, m) => { if (m.WebMessageAsJson == "\"picker-closed\"") Disengage(); };
                _web.CoreWebView2.Navigate(_url);
            }
            catch { /* no WebView2 runtime or the window closed meanwhile: the overlay stays empty */ }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _poll.Dispose();
            Unhook(ref _keyHook);
            Unhook(ref _mouseHook);
            base.OnFormClosed(e);
        }

        /// <summary>Game pids the panel launched, refreshed in the background (the hook must stay quick).</summary>
        private async void PollGamePids()
        {
            try
            {
                using var doc = JsonDocument.Parse(await Http.GetStringAsync($"http://127.0.0.1:{PanelApiPort}/api/cwo/status"));
                _gamePids = doc.RootElement.GetProperty("our").EnumerateArray().Select(p => p.GetInt32()).ToArray();
            }
            catch { }
        }

        private bool GameInForeground()
        {
            GetWindowThreadProcessId(GetForegroundWindow(), out var pid);
            if (_gamePids.Contains((int)pid)) return true;
            try { using var p = Process.GetProcessById((int)pid); return p.ProcessName.Equals("cubeworld", StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        private IntPtr KeyHook(int nCode, IntPtr wParam, IntPtr lParam)
        {
            if (nCode >= 0 && (wParam == WM_KEYDOWN || wParam == WM_SYSKEYDOWN))
            {
                int vk = Marshal.ReadInt32(lParam);
                // Handled keys are swallowed so neither the game nor the page's own key handler sees them
                // too; letters and digits go on to the search box.
                if (_picking)
                {
                    string js = vk switch
                    {
                        VK_OEM_COMMA or VK_RETURN => "window.melnozoModelPickApply()",
                        VK_UP => "window.melnozoModelPickWheel(-1)",
                        VK_DOWN => "window.melnozoModelPickWheel(1)",
                        VK_ESCAPE => "window.melnozoModelPick(false)",
                        _ => null
                    };
                    if (js != null) { Script(js); return 1; }
                }
                else if (vk == VK_OEM_COMMA && GameInForeground())
                {
                    BeginInvoke(new Action(Engage));
                    return 1;
                }
            }
            return CallNextHookEx(IntPtr.Zero, nCode, wParam, lParam);
        }

        private IntPtr MouseHook(int nCode, IntPtr wParam, IntPtr lParam)
        {
            if (nCode >= 0 && _picking && wParam == WM_MOUSEWHEEL)
            {
                // MSLLHOOKSTRUCT.mouseData (offset 8): the wheel delta in its high word, positive = up.
                int delta = (short)(Marshal.ReadInt32(lParam, 8) >> 16);
                Script($"window.melnozoModelPickWheel({-delta})");
                return 1;
            }
            return CallNextHookEx(IntPtr.Zero, nCode, wParam, lParam);
        }

        /// <summary>, in-game: take the keyboard (activatable, not click-through), open the picker.</summary>
        private async void Engage()
        {
            if (_picking) return;
            try
            {
                _gameWindow = GetForegroundWindow();
                _picking = true;
                UpdateStyles();
                _mouseHook = SetWindowsHookEx(WH_MOUSE_LL, _mouseProc, GetModuleHandle(null), 0);
                // Windows lets only the foreground thread hand the foreground over: share its input state.
                uint fg = GetWindowThreadProcessId(_gameWindow, out _), me = GetCurrentThreadId();
                AttachThreadInput(me, fg, true);
                Activate();
                AttachThreadInput(me, fg, false);
                _web.Focus();
                // A page without the picker card never answers "picker-closed": give the keys back at once.
                var open = await _web.ExecuteScriptAsync("window.melnozoModelPick ? (window.melnozoModelPick(true), window.melnozoModelPickOpen()) : false");
                if (open != "true") Disengage();
            }
            catch { Disengage(); }
        }

        /// <summary>The picker closed: back to click-through and no activation, the game gets the foreground.</summary>
        private void Disengage()
        {
            if (!_picking) return;
            _picking = false;
            Unhook(ref _mouseHook);
            try { UpdateStyles(); } catch { }
            if (_gameWindow != IntPtr.Zero) SetForegroundWindow(_gameWindow);
            _gameWindow = IntPtr.Zero;
        }

        private async void Script(string js)
        {
            try { await _web.ExecuteScriptAsync(js); } catch { }
        }

        private static void Unhook(ref IntPtr hook)
        {
            if (hook != IntPtr.Zero) UnhookWindowsHookEx(hook);
            hook = IntPtr.Zero;
        }

        private delegate IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SetWindowsHookEx(int idHook, HookProc lpfn, IntPtr hMod, uint dwThreadId);
        [DllImport("user32.dll")]
        private static extern bool UnhookWindowsHookEx(IntPtr hhk);
        [DllImport("user32.dll")]
        private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr GetModuleHandle(string lpModuleName);
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);
        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();
        [DllImport("user32.dll")]
        private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);
    }
}
