using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProgramTests;

/// <summary>The MELNOZO server as MelnozoServer.RunAsync builds it, with its files in a scratch folder.</summary>
public sealed class Melnozo : IDisposable
{
    public readonly string Data = Directory.CreateTempSubdirectory("melnozo-").FullName;
    private readonly WebApplicationFactory<MELNOZO.Services.ThemeService> _factory;
    public readonly HttpClient Http;

    /// <summary>Each instance gets its own LocalApplicationData, a closed panel port, and the given chat settings.</summary>
    public Melnozo(string? chatJson = null, string? wsUrl = null, string? wsSecret = null, int panelPort = 0)
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
        Environment.SetEnvironmentVariable("MELNOZO_PANEL_PORT", (panelPort > 0 ? panelPort : ClosedPort()).ToString());
        Environment.SetEnvironmentVariable("MELNOZO_WS_URL", wsUrl);
        Environment.SetEnvironmentVariable("MELNOZO_WS_SECRET", wsSecret);
        foreach (var f in new[] { "chat.json", "chat-name.txt" }) File.Delete(Beside(f));
        if (chatJson != null) File.WriteAllText(Beside("chat.json"), chatJson);
        _factory = new WebApplicationFactory<MELNOZO.Services.ThemeService>()
            .WithWebHostBuilder(b => b.UseEnvironment("Production"));
        // Beside a panel it listens on loopback, as its loopback-only proxies need.
        if (panelPort > 0) _factory.UseKestrel(ClosedPort());
        Http = _factory.CreateClient();
    }

    public static string Beside(string file) => Path.Combine(AppContext.BaseDirectory, file);

    public static int ClosedPort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public async Task<JsonElement> Json(string path, string? post = null)
    {
        var reply = post == null ? await Http.GetAsync(path)
            : await Http.PostAsync(path, new StringContent(post, Encoding.UTF8, "application/json"));
        return JsonDocument.Parse(await reply.Content.ReadAsStringAsync()).RootElement.Clone();
    }

    public void Dispose()
    {
        Http.Dispose();
        _factory.Dispose();
        foreach (var f in new[] { "chat.json", "chat-name.txt" }) File.Delete(Beside(f));
        Directory.Delete(Data, true);
    }
}

public class MelnozoServerTests
{
    private const string Secret = "c2VjcmV0LWtleS1mb3ItdGVzdHM=";

    [Fact]
    public async Task Overlay_renders_its_cards_with_the_panel_down()
    {
        using var s = new Melnozo();
        var cfg = Path.Combine(s.Data, "Lanvono", "CubeWorldOmega");
        Directory.CreateDirectory(cfg);
        File.WriteAllText(Path.Combine(cfg, "last-character.cfg"), "name Hero\n0.5 1 2\n1234.9 -50 678\n");
        string page = await s.Http.GetStringAsync("/overlay");
        foreach (var id in new[] { "ov-pos", "ov-friends", "ov-chatpane", "ov-modelpick", "_framework/blazor.web.js" })
            Assert.Contains(id, page);
        Assert.DoesNotContain("id=\"ov-ctl\"", page);
        // cfg lines are X, Z, Y: the first plausible line wins.
        Assert.Contains("X:</span> <span class=\"ov-val\">1234", page);
        Assert.Contains("Y:</span> <span class=\"ov-val\">678", page);
        string ctl = await s.Http.GetStringAsync("/overlay?part=ctl");
        Assert.Contains("id=\"ov-ctl\"", ctl);
        Assert.Contains("Ready to play", ctl);
        Assert.DoesNotContain("id=\"ov-friends\"", ctl);
    }

    [Fact]
    public async Task Theme_comes_from_the_launcher_settings()
    {
        using var s = new Melnozo();
        Assert.Equal("dark", (await s.Json("/api/theme")).GetProperty("lanvonoTheme").GetString());
        Directory.CreateDirectory(Path.Combine(s.Data, "com.lanvono.launcher"));
        File.WriteAllText(Path.Combine(s.Data, "com.lanvono.launcher", "settings.json"), "{\"theme\":\"light\",\"server\":\"203.0.113.10:12345\"}");
        Assert.Equal("light", (await s.Json("/api/theme")).GetProperty("lanvonoTheme").GetString());
        // The saved US server picks the US realm on the control card.
        Assert.Contains("omega-us-bluewater", await s.Http.GetStringAsync("/overlay?part=ctl"));
    }

    [Fact]
    public async Task Chat_is_off_without_settings_and_its_ticket_is_empty()
    {
        using var s = new Melnozo();
        var info = await s.Json("/api/plus/chat-info");
        Assert.False(info.GetProperty("enabled").GetBoolean());
        Assert.True(info.GetProperty("off").GetBoolean());
        var t = await s.Json("/api/plus/ws-ticket?realm=mars");
        Assert.Equal("", t.GetProperty("ticket").GetString());
        Assert.Equal("eu", t.GetProperty("realm").GetString());
        Assert.Equal("Player", t.GetProperty("name").GetString());
    }

    [Fact]
    public async Task Chat_json_turns_chat_on_and_the_ticket_is_signed_with_its_secret()
    {
        using var s = new Melnozo("{\"wsUrl\":\"ws://127.0.0.1:9/ws/chat\",\"secret\":\"" + Secret + "\"}");
        File.WriteAllText(Melnozo.Beside("chat-name.txt"), "  Zed Rider ");
        var info = await s.Json("/api/plus/chat-info");
        Assert.True(info.GetProperty("enabled").GetBoolean());
        Assert.Equal("ws://127.0.0.1:9/ws/chat", info.GetProperty("wsUrl").GetString());

        var t = await s.Json("/api/plus/ws-ticket?realm=US");
        Assert.True(t.GetProperty("ok").GetBoolean());
        Assert.Equal("us", t.GetProperty("realm").GetString());
        string[] parts = t.GetProperty("ticket").GetString()!.Split('.');
        using var mac = new HMACSHA256(Convert.FromBase64String(Secret));
        string sig = Convert.ToBase64String(mac.ComputeHash(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1])))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        Assert.Equal(sig, parts[2]);
        string payload = parts[1].Replace('-', '+').Replace('_', '/');
        var claims = JsonDocument.Parse(Convert.FromBase64String(payload.PadRight((payload.Length + 3) / 4 * 4, '='))).RootElement;
        Assert.Equal(t.GetProperty("uid").GetString(), claims.GetProperty("sub").GetString());
        Assert.Equal("Zed Rider", claims.GetProperty("name").GetString());
        Assert.Equal(60, claims.GetProperty("exp").GetInt64() - claims.GetProperty("iat").GetInt64());

        var ui = await s.Json("/api/plus/ws-ticket?realm=test&role=ui");
        Assert.Equal("test", ui.GetProperty("realm").GetString());
        Assert.NotEqual(t.GetProperty("uid").GetString(), ui.GetProperty("uid").GetString());
    }

    [Fact]
    public async Task Environment_overrides_chat_json_and_a_bad_secret_is_reported()
    {
        using var s = new Melnozo("{\"wsUrl\":\"ws://127.0.0.1:9/a\",\"secret\":\"" + Secret + "\"}", "ws://127.0.0.1:9/b", "not base64!");
        Assert.Equal("ws://127.0.0.1:9/b", (await s.Json("/api/plus/chat-info")).GetProperty("wsUrl").GetString());
        var t = await s.Json("/api/plus/ws-ticket");
        Assert.False(t.GetProperty("ok").GetBoolean());
        Assert.StartsWith("ticket: ", t.GetProperty("error").GetString());
    }

    [Fact]
    public async Task Chat_css_chat_page_and_notice_fallback()
    {
        using var s = new Melnozo();
        var css = await s.Http.GetAsync("/api/plus/chat-css");
        Assert.Equal("text/css", css.Content.Headers.ContentType!.MediaType);
        Assert.Contains("body[data-melnozo-hide]", await css.Content.ReadAsStringAsync());
        string chat = await s.Http.GetStringAsync("/chat");
        Assert.Contains("id=\"ov-chat-log\"", chat);
        Assert.Contains("/js/melnozo-ws.js", chat);
        TELVIVO.MelnozoOvNotice.Restoring = true;
        try { Assert.True((await s.Json("/api/ov/notice")).GetProperty("restoring").GetBoolean()); }
        finally { TELVIVO.MelnozoOvNotice.Restoring = false; }
    }

    [Fact]
    public async Task Model_pick_refuses_bad_picks_and_writes_the_swap_files()
    {
        using var s = new Melnozo();
        Assert.Equal("body must be {m:0..255, g:0|1}", (await s.Json("/api/plus/modeltest", "{\"m\":300,\"g\":0}")).GetProperty("error").GetString());
        Assert.False((await s.Json("/api/plus/modeltest", "{\"m\":12,\"g\":1}")).GetProperty("ok").GetBoolean());

        string emu = Melnozo.Beside("run-emu");
        Directory.CreateDirectory(emu);
        try
        {
            File.WriteAllText(Path.Combine(emu, "pick-kick.txt"), "on");
            var pick = await s.Json("/api/plus/modeltest", "{\"m\":7,\"g\":1}");
            Assert.True(pick.GetProperty("ok").GetBoolean());
            Assert.StartsWith("swap 7 1 ", File.ReadAllText(Path.Combine(emu, "modelswap.txt")));
            Assert.StartsWith("kick ", File.ReadAllText(Path.Combine(emu, "kick.txt")));
            var again = await s.Json("/api/plus/modeltest", "{\"m\":8,\"g\":0}");
            Assert.False(again.GetProperty("ok").GetBoolean());
            Assert.True(again.GetProperty("retryInMs").GetInt32() > 0);
        }
        finally { Directory.Delete(emu, true); }
    }

    [Fact]
    public async Task Play_official_starts_the_game_through_the_launcher()
    {
        using var s = new Melnozo();
        string stubs = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(stubs, "stubs"))) stubs = Path.GetDirectoryName(stubs)!;
        string launcher = Path.Combine(s.Data, "com.lanvono.launcher");
        string beta = Path.Combine(launcher, "games", "cube-world-omega", "beta");
        Directory.CreateDirectory(beta);
        File.Copy(Path.Combine(stubs, "stubs", "launcher.exe"), Path.Combine(launcher, "launcher.exe"));
        File.Copy(Path.Combine(stubs, "stubs", "cubeworld.exe"), Path.Combine(beta, "cubeworld.exe"));
        try
        {
            var reply = await s.Json("/api/plus/play-official?waitSeconds=30", "{}");
            Assert.Equal("Game is running", reply.GetProperty("gameRunning").GetString());
            Assert.Contains("Game is running", await s.Http.GetStringAsync("/overlay?part=ctl"));
        }
        finally
        {
            foreach (var p in Process.GetProcessesByName("cubeworld").Concat(Process.GetProcessesByName("launcher")))
                try { if (File.ReadAllText($"/proc/{p.Id}/cmdline").Contains(s.Data)) p.Kill(); } catch { }
        }
    }
}
