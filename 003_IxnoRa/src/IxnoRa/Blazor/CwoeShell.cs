using System.Diagnostics;
using System.Net.Sockets;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace IxnoRa.Blazor;

/// <summary>The demo build's desktop window: starts this exe again with --panel and shows the
/// panel page in WebView2; closing the window stops that panel.</summary>
public static class CwoeShell
{
    public static void Run()
    {
        // WinForms and WebView2 need an STA thread; Main is not one.
        var ui = new Thread(Window);
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        ui.Join();
    }

    static void Window()
    {
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // The panel gets the shell's own arguments (e.g. --game-library) after --panel.
        using var panel = Process.Start(new ProcessStartInfo(Environment.ProcessPath!,
            ["--panel", .. Environment.GetCommandLineArgs().Skip(1)])
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = AppContext.BaseDirectory
        });
        var web = new WebView2 { Dock = DockStyle.Fill };
        using var form = new Form { Text = "CWO+", Width = 1280, Height = 860, StartPosition = FormStartPosition.CenterScreen };
        form.Controls.Add(web);
        form.Load += async (_, _) =>
        {
            await web.EnsureCoreWebView2Async();
            web.CoreWebView2.DocumentTitleChanged += (_, _) => form.Text = web.CoreWebView2.DocumentTitle;
            // The panel needs a moment to bind its port.
            for (int i = 0; i < 150 && !await Listening(Cwoe.PanelPort); i++) await Task.Delay(200);
            web.Source = new Uri($"http://localhost:{Cwoe.PanelPort}/");
        };
        form.FormClosed += (_, _) => { try { panel?.Kill(true); } catch { } };
        Application.Run(form);
    }

    static async Task<bool> Listening(int port)
    {
        try
        {
            using var tcp = new TcpClient();
            await tcp.ConnectAsync("localhost", port);
            return true;
        }
        catch (SocketException) { return false; }
    }
}
