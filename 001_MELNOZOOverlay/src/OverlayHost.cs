using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MELNOZO.Overlay
{
    /// <summary>
    /// Embeddable overlay host with one in-process server. WebView2 demands a dedicated UI thread,
    /// so the overlay runs in its own STA thread with its own Application loop.
    /// </summary>
    public static class OverlayHost
    {
        private static int _serverStarted;
        private static OverlayForm? _form;
        private static long _startedAt;
        private static string? _lastTarget;

        /// <summary>Console entry: blocks this thread until the overlay closes.</summary>
        public static void Run(string url, int w, int h, string anchor)
        {
            StartServer();
            ApplicationConfiguration.Initialize();
            Application.Run(new OverlayForm(url, w, h, anchor));
        }

        /// <summary>Open (or replace) the overlay, returning immediately.</summary>
        public static void Start(string url, int w, int h, string anchor)
        {
            StartServer();
            // The same URL requested again within a minute while the overlay is open keeps the existing window.
            if (IsRunning && string.Equals(_lastTarget, url, StringComparison.Ordinal)
                          && Environment.TickCount64 - Volatile.Read(ref _startedAt) < 60_000)
                return;
            Volatile.Write(ref _startedAt, Environment.TickCount64);
            _lastTarget = url;

            // Stop runs after _startedAt and _lastTarget are updated, so a failed or closed window
            // still counts toward the one-minute reuse check until a new URL or timeout.
            Stop();
            var t = new Thread(() =>
            {
                try
                {
                    // Throws once any window exists in the process (a second Start): the settings stay as first set.
                    try { ApplicationConfiguration.Initialize(); } catch (InvalidOperationException) { }
                    // _form is assigned only on the new thread, so IsRunning can read false for a
                    // short time right after Start returns.
                    Application.Run(_form = new OverlayForm(url, w, h, anchor));
                }
                catch { _form = null; /* overlay is a nicety; never take the host process with it */ }
            });
            t.SetApartmentState(ApartmentState.STA);
            // A background thread does not keep the process alive, so the overlay closes with the
            // host.
            t.IsBackground = true;
            t.Start();
        }

        public static void Stop()
        {
            // Exchange clears _form before closing, so two concurrent Stop calls close the form at
            // most once; IsRunning reads false from this point on.
            var f = Interlocked.Exchange(ref _form, null);
            if (f is null) return;
            // Close must run on the overlay's own UI thread, so it is marshalled with BeginInvoke;
            // this throws if the form's handle is not yet created, and the catch then leaves that
            // window open.
            try { f.BeginInvoke(new Action(() => { try { f.Close(); } catch { } })); } catch { }
        }

        public static bool IsRunning
        {
            get
            {
                var f = _form;
                try { return f is { IsDisposed: false }; }
                catch { return false; }
            }
        }

        private static void StartServer()
        {
            // Only the first caller starts the server; later callers return at once, even while
            // the port wait is still in progress.
            if (Interlocked.Exchange(ref _serverStarted, 1) == 1) return;
            Task.Run(() =>
            {
                try { HLog("server starting"); MelnozoServer.RunAsync(["--urls", "http://127.0.0.1:5290"]).Wait(); HLog("server exited cleanly"); }
                catch (Exception e) { HLog("server FAIL " + e.ToString().Split('\n')[0].Trim()); }
            });
            // Wait until the server's port accepts connections.
            for (var i = 0; i < 60; i++)
            {
                if (PortOpen("127.0.0.1", 5290)) break;
                Thread.Sleep(500);
            }
        }

        /// <summary>Diagnostic breadcrumb to temp, one line per call.</summary>
        private static void HLog(string s)
        {
            try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "melnozo-demo-boot.log"), DateTime.Now.ToString("HH:mm:ss") + " " + s + "\n"); } catch { }
        }

        private static bool PortOpen(string host, int port)
        {
            try
            {
                using var c = new TcpClient();
                var ar = c.BeginConnect(host, port, null, null);
                if (!ar.AsyncWaitHandle.WaitOne(1000)) return false;
                return c.Connected;
            }
            catch { return false; }
        }
    }

    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            string url = "http://127.0.0.1:5290/overlay", anchor = "topright";
            int w = 360, h = 480;
            foreach (var a in args)
            {
                if (a.StartsWith("http", StringComparison.OrdinalIgnoreCase)) url = a;
                else if (a.StartsWith("size=", StringComparison.OrdinalIgnoreCase))
                {
                    var p = a[5..].Split('x');
                    // Sizes outside 150–900 by 100–900, or badly formed ones, are ignored and the
                    // 360x480 default stays; for example size=2000x300 is ignored.
                    if (p.Length == 2 && int.TryParse(p[0], out var pw) && int.TryParse(p[1], out var ph)
                        && pw >= 150 && pw <= 900 && ph >= 100 && ph <= 900) { w = pw; h = ph; }
                }
                else if (a.StartsWith("anchor=", StringComparison.OrdinalIgnoreCase)) anchor = a[7..];
            }
            OverlayHost.Run(url, w, h, anchor);
        }
    }
}
