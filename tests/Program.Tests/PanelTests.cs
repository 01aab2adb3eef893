using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Pipes;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using IxnoRa;
using IxnoRa.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace ProgramTests;

/// <summary>The panel as Program.Main builds it, on a free loopback port, over a data folder that
/// stubs/prepare-run.sh made with the stand-ins (the game, world server, DTLS terminator, relay, web API).</summary>
public sealed class Panel : IDisposable
{
    public readonly string Dir = Directory.CreateTempSubdirectory("cwo-run-").FullName;
    public readonly Dictionary<string, string> Env = new();
    public readonly int Port = Melnozo.ClosedPort();
    private readonly int _apiPort = Melnozo.ClosedPort();
    private readonly WebApplicationFactory<global::Program> _factory;
    public readonly HttpClient Http;
    public IServiceProvider Services => _factory.Services;
    public GameService Game => Services.GetRequiredService<GameService>();

    public Panel()
    {
        var prep = Process.Start(new ProcessStartInfo("bash", [Path.Combine(Repo, "stubs", "prepare-run.sh"), Dir, _apiPort.ToString()])
            { RedirectStandardOutput = true })!;
        foreach (var line in prep.StandardOutput.ReadToEnd().Split('\n'))
            foreach (var kv in line.Replace("export ", "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
                if (kv.Split('=', 2) is [var k, var v]) Env[k] = v.Trim('\'');
        prep.WaitForExit();
        Env["MELNOZO_PANEL_PORT"] = Port.ToString();
        Apply();
        _factory = new WebApplicationFactory<global::Program>().WithWebHostBuilder(b => b.UseEnvironment("Production"));
        _factory.UseKestrel(Port);
        Http = _factory.CreateClient();
        Http.BaseAddress = new Uri($"http://127.0.0.1:{Port}");
    }

    public static string Repo
    {
        get
        {
            string d = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d)!;
            return d;
        }
    }

    /// <summary>Puts the run's environment back (other tests change LocalApplicationData).</summary>
    public void Apply() { foreach (var (k, v) in Env) Environment.SetEnvironmentVariable(k, v); }

    public string Cfg => Path.Combine(Env["XDG_DATA_HOME"], "Lanvono", "CubeWorldOmega", "last-character.cfg");
    public string RunEmu => Path.Combine(Env["CWO_ROOT"], "run-emu");

    public async Task<(HttpStatusCode Status, JsonElement Json)> Call(string path, object? post = null, string? origin = null, bool command = false)
    {
        using var req = new HttpRequestMessage(post == null ? HttpMethod.Get : HttpMethod.Post, path);
        if (post != null) req.Content = new StringContent(post as string ?? JsonSerializer.Serialize(post), Encoding.UTF8, "application/json");
        if (origin != null) req.Headers.Add("Origin", origin);
        if (command) req.Headers.Add("X-CWO-Command", "1");
        var reply = await Http.SendAsync(req);
        string text = await reply.Content.ReadAsStringAsync();
        return (reply.StatusCode, text.Length > 0 ? JsonDocument.Parse(text).RootElement.Clone() : default);
    }

    /// <summary>Waits for a condition the panel reaches in the background.</summary>
    public static async Task<bool> Until(Func<bool> done, int seconds = 20)
    {
        for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; await Task.Delay(200))
            if (done()) return true;
        return done();
    }

    public void Dispose()
    {
        Http.Dispose();
        _factory.Dispose();
        foreach (var p in Process.GetProcesses())
            try
            {
                string cmd = File.ReadAllText($"/proc/{p.Id}/cmdline");
                if (cmd.Contains(Dir) || cmd.Contains("game-web-api.py\0" + _apiPort)) p.Kill();
            }
            catch { }
        try { Directory.Delete(Dir, true); } catch { }
    }
}

[CollectionDefinition("panel")]
public class PanelCollection : ICollectionFixture<Panel> { }

[Collection("panel")]
public class PanelTests
{
    private readonly Panel _p;
    public PanelTests(Panel p) { _p = p; p.Apply(); }

    private async Task<JsonElement> Get(string path) => (await _p.Call(path)).Json;

    [Fact]
    public async Task Meta_options_and_overlay_settings_round_trip()
    {
        Assert.False((await Get("/api/cwo/diag")).GetProperty("demo").GetBoolean());
        Assert.Equal("Welcome back", (await Get("/api/cwo/news")).GetProperty("items")[0].GetProperty("title").GetString());
        Assert.Equal("dark", (await Get("/api/cwo/launcher-theme")).GetProperty("theme").GetString());
        Assert.False((await Get("/api/cwo/ov-restoring")).GetProperty("restoring").GetBoolean());
        Assert.StartsWith("https://chitchatter.im/public/cwo_", (await Get("/api/cwo/chat-room")).GetProperty("url").GetString());

        string res = (await Get("/api/cwo/options")).GetProperty("resolution").GetString()!;
        Assert.Equal(HttpStatusCode.OK, (await _p.Call("/api/cwo/options", new { maximized = true, memoryLimitMb = 2048 })).Status);
        var o = await Get("/api/cwo/options");
        Assert.True(o.GetProperty("maximized").GetBoolean());
        Assert.Equal(2048, o.GetProperty("memoryLimitMb").GetInt32());
        Assert.Equal(res, o.GetProperty("resolution").GetString());

        Assert.Equal("melnozo", (await Get("/api/cwo/melnozo-cfg")).GetProperty("source").GetString());
        await _p.Call("/api/cwo/melnozo-cfg", new { modelpickhosted = false, size = 3 });
        Assert.Equal(3, (await Get("/api/cwo/melnozo-cfg")).GetProperty("size").GetInt32());
    }

    [Fact]
    public async Task Non_get_api_calls_from_another_origin_are_refused()
    {
        Assert.Equal(HttpStatusCode.Forbidden, (await _p.Call("/api/cwo/seedcmd", new { seed = "1" }, "http://evil.example")).Status);
        Assert.Equal(HttpStatusCode.Forbidden, (await _p.Call("/api/seed", new { seed = "1" }, "https://127.0.0.1:" + _p.Port)).Status);
        Assert.Equal(HttpStatusCode.OK, (await _p.Call("/api/cwo/seedcmd", new { seed = "bad seed" }, "http://127.0.0.1:" + _p.Port)).Status);
    }

    [Fact]
    public async Task Realms_come_from_the_emulated_catalog()
    {
        await _p.Game.RefreshRealmsAsync("");
        var realms = await Get("/api/cwo/realms");
        Assert.Contains(realms.EnumerateArray(), r => r.GetProperty("id").GetString() == "omega-us-bluewater");
        Assert.Equal("203.0.113.20:1235", _p.Game.RealmServerFor("omega-us-bluewater"));
    }

    [Fact]
    public async Task Seed_commands_are_parsed_queued_and_applied_by_the_watcher()
    {
        var bad = await _p.Call("/api/cwo/seedcmd", new { seed = "zz" });
        Assert.False(bad.Json.GetProperty("ok").GetBoolean());
        Assert.Equal("255", (await _p.Call("/api/cwo/seedcmd", new { seed = "ff" })).Json.GetProperty("spec").GetString());
        Assert.Equal("-1", (await _p.Call("/api/cwo/seedcmd", new { seed = "-1" })).Json.GetProperty("spec").GetString());
        Assert.False((await _p.Call("/api/cwo/seedcmd", new { seed = "4294967296" })).Json.GetProperty("ok").GetBoolean());
        var ok = (await _p.Call("/api/seed", new { seed = "0x1f" })).Json;
        Assert.Equal("31", ok.GetProperty("spec").GetString());
        Assert.True(await Panel.Until(() => File.Exists(Path.Combine(_p.RunEmu, "seed.txt"))));
        var info = await Get("/api/cwo/seed");
        Assert.Equal("0x1f", info.GetProperty("seedOverride").GetString());
        Assert.Equal("", info.GetProperty("pending").GetString());
        Assert.Equal("0x1f", (await Get("/api/seed")).GetProperty("seedOverride").GetString());
    }

    [Fact]
    public async Task Warps_origins_and_position_come_from_last_character_cfg()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_p.Cfg)!);
        File.WriteAllText(_p.Cfg, "LANVONO_LAST_CHARACTER 1\n3 1\n0 0 -1\n2147483100.75 2147484200.5 580.125\n");
        var pos = await Get("/api/cwo/pos");
        Assert.Equal(2147484200.5, pos.GetProperty("y").GetDouble());
        Assert.Equal(580.125, pos.GetProperty("z").GetDouble());
        Assert.Equal("cfg", pos.GetProperty("source").GetString());
        Assert.Equal(2147483100.75, (await Get("/api/cwo/teleport")).GetProperty("cfg").GetProperty("x").GetDouble());

        Assert.True((await _p.Call("/api/cwo/warps/add", new { name = "home" })).Json.GetProperty("ok").GetBoolean());
        Assert.Contains((await Get("/api/cwo/warps?refresh=true")).GetProperty("warps").EnumerateArray(), w => w.GetProperty("name").GetString() == "home");
        await _p.Call("/api/cwo/warps/del", new { name = "home" });
        Assert.DoesNotContain((await Get("/api/cwo/warps")).GetProperty("warps").EnumerateArray(), w => w.GetProperty("name").GetString() == "home");

        Assert.True((await _p.Call("/api/cwo/origins/add", new { name = "ab12" })).Json.GetProperty("ok").GetBoolean());
        Assert.True((await Get("/api/cwo/origins/lookup?value=0000AB12")).GetProperty("ok").GetBoolean());
        await _p.Call("/api/cwo/origins/del", new { name = "0000ab12" });
        Assert.False((await Get("/api/cwo/origins/lookup?value=ab12")).GetProperty("ok").GetBoolean());
    }

    [Fact]
    public async Task Emulated_social_serves_identity_status_and_friend_requests()
    {
        Assert.True(_p.Game.SelectSocialSource("emu", "omega-remote-custom", "127.0.0.3:1235"));
        await _p.Game.RefreshSocialAsync();
        var id = await Get("/api/cwo/chat-identity");
        Assert.Equal(Cwo.Local.EmulatedSocial.DefaultUid, id.GetProperty("uid").GetString());
        Assert.True((await Get("/api/cwo/status")).GetProperty("ok").GetBoolean());
        var friend = await _p.Call("/api/cwo/friend", new { uid = "bob", name = "Bob" });
        Assert.Equal(HttpStatusCode.OK, friend.Status);
        Assert.True(File.Exists(Path.Combine(_p.RunEmu, "emulated-social.json")));
    }

    [Fact]
    public async Task Travel_steers_the_relay_and_refuses_bad_realms()
    {
        Assert.Equal(HttpStatusCode.BadRequest, (await _p.Call("/api/cwo/travel", new { realm = "" })).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await _p.Call("/api/cwo/travel", new { realm = "emu-local-test" })).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await _p.Call("/api/cwo/travel-fallback", new { realm = "emu-local-test" })).Status);
        var steer = (await _p.Call("/api/cwo/travel", new { realm = "omega-us-bluewater" })).Json;
        Assert.Equal("steer", steer.GetProperty("mode").GetString());
        Assert.True(await Panel.Until(() => _p.Game.MitmRelays().Any(r => r.Port == 1235 && r.Up)));
        _p.Game.StopUdpRelays();

        // After a MITM Play the fallback relaunches at the realm's relay leg.
        string log = Path.Combine(_p.Env["CWO_BETA_DIR"], "releases", "r1", "cubeworld-standin.log");
        int seen = File.Exists(log) ? File.ReadAllText(log).Length : 0;
        try
        {
            _p.Game.LaunchVanilla("127.0.0.1:1235", "omega-eu-nightbane", "low", "medium", false, false, true, "auto", "",
                "", "1280x720", 1024, false, false, "", "", false, "mitm", "normal");
            Assert.Equal("relaunch", (await _p.Call("/api/cwo/travel-fallback", new { realm = "omega-us-bluewater" })).Json.GetProperty("mode").GetString());
            Assert.True(await Panel.Until(() => File.ReadAllText(log)[seen..].Contains("'--server', '127.0.0.1:1236'")));
        }
        finally { _p.Game.KillOurGames(); }
    }

    [Fact]
    public async Task Launch_relaunches_the_last_play_and_the_custom_world_server_takes_commands()
    {
        var none = await _p.Call("/api/cwo/launch", new { });
        Assert.Equal(HttpStatusCode.BadRequest, none.Status);
        Assert.Equal("no previous launch", none.Json.GetProperty("error").GetString());
        // Before any Play, a teleport goes into last-character.cfg, where the game spawns next.
        var tp = (await _p.Call("/api/cwo/teleport", new { x = 2147483000.5, y = 2147484000.25, z = 400 })).Json;
        Assert.Equal("cfg", tp.GetProperty("mode").GetString());
        Assert.Contains("2147483000.5 2147484000.25 400", File.ReadAllText(_p.Cfg));
        string log = Path.Combine(_p.Env["CWO_BETA_DIR"], "releases", "r1", "cubeworld-standin.log");
        try
        {

        _p.Game.LaunchVanilla("203.0.113.10:1235", "omega-eu-nightbane", "low", "medium", false, false, true, "auto", "",
            "", "1280x720", 1024, false, false, "", "", false, "vanilla", "normal");
        int first = Assert.Single((await Get("/api/cwo/status")).GetProperty("our").EnumerateArray()).GetInt32();
        Assert.True(await Panel.Until(() => File.Exists(log)));
        Assert.Equal(HttpStatusCode.OK, (await _p.Call("/api/cwo/launch", new { })).Status);
        int second = Assert.Single((await Get("/api/cwo/status")).GetProperty("our").EnumerateArray()).GetInt32();
        Assert.NotEqual(first, second);
        Assert.True(await Panel.Until(() => File.ReadAllText(log).Contains("'--realm', 'omega-eu-nightbane'")));

        // CUSTOM: the relaunch brings up the world server and its DTLS terminator first.
        _p.Game.LaunchVanilla("127.0.0.3:1235", "omega-remote-custom", "low", "medium", false, false, true, "auto", "",
            "", "1280x720", 1024, false, false, "", "", false, "emu", "normal");
        Assert.Equal(HttpStatusCode.OK, (await _p.Call("/api/cwo/launch", new { })).Status);
        Assert.True(await Panel.Until(() => File.ReadAllText(log).Contains("CWO_MARKER_POSITION")));
        var renamed = (await _p.Call("/api/cwo/name", new { name = "Zed" })).Json;
        Assert.Equal("Zed", renamed.GetProperty("name").GetString());
        Assert.True((await _p.Call("/api/cwo/max", "{}", command: true)).Json.GetProperty("ok").GetBoolean());
        Assert.True((await _p.Call("/api/cwo/items/2", "{}", command: true)).Json.GetProperty("ok").GetBoolean());
        Assert.True((await _p.Call("/api/cwo/class/3", "{}", command: true)).Json.GetProperty("ok").GetBoolean());
        Assert.Equal(HttpStatusCode.Forbidden, (await _p.Call("/api/cwo/max", "{}")).Status);
        Assert.False((await _p.Call("/api/cwo/name", new { name = "way too long a name" })).Json.GetProperty("ok").GetBoolean());
        Assert.True((await _p.Call("/api/cwo/daylight/night", "{}")).Json.GetProperty("ok").GetBoolean());
        Assert.Equal("night", File.ReadAllText(Path.Combine(_p.RunEmu, "daylight-127-0-0-3.txt")));

        var fallback = (await _p.Call("/api/cwo/travel-fallback", new { realm = "omega-remote-custom" })).Json;
        Assert.Equal("relaunch", fallback.GetProperty("mode").GetString());
        Assert.Single((await Get("/api/cwo/status")).GetProperty("our").EnumerateArray());
        }
        finally { _p.Game.KillOurGames(); }
    }

    [Fact]
    public async Task Melnozo_plus_proxies_answer_with_the_panels_reply()
    {
        File.WriteAllText(_p.Cfg, "LANVONO_LAST_CHARACTER 1\n3 1\n2147483100.75 2147484200.5 580.125\n");
        using var m = new Melnozo(panelPort: _p.Port);
        _p.Apply();
        async Task Same(string plus, string panel, string? body = null, bool command = false)
        {
            using var req = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, plus);
            if (body != null) req.Content = new StringContent(body, Encoding.UTF8, "application/json");
            if (command) req.Headers.Add("X-CWO-Command", "1");
            var viaMelnozo = await m.Http.SendAsync(req);
            var direct = await _p.Call(panel, body, command: command);
            Assert.Equal(direct.Json.GetRawText(), JsonDocument.Parse(await viaMelnozo.Content.ReadAsStringAsync()).RootElement.GetRawText());
        }
        await Same("/api/plus/social", "/api/cwo/chat-identity");
        await Same("/api/plus/teleport", "/api/cwo/teleport");
        await Same("/api/plus/teleport", "/api/cwo/teleport", "{\"clear\":true}");
        await Same("/api/plus/travel", "/api/cwo/travel", "{\"realm\":\"\"}");
        await Same("/api/plus/seed", "/api/cwo/seed");
        await Same("/api/seed", "/api/seed");
        await Same("/api/plus/seed", "/api/cwo/seedcmd", "{\"seed\":\"nope\"}");
        await Same("/api/seed", "/api/seed", "{\"seed\":\"nope\"}");
        await Same("/api/ov/notice", "/api/cwo/ov-restoring");
        await Same("/api/plus/options", "/api/cwo/options");
        await Same("/api/plus/options", "/api/cwo/options", "{}");
        await Same("/api/plus/warps?refresh=true", "/api/cwo/warps?refresh=true");
        await Same("/api/plus/warps/del", "/api/cwo/warps/del", "{\"name\":\"none\"}");
        await Same("/api/plus/origins", "/api/cwo/origins");
        await Same("/api/plus/origins/lookup?value=ab12", "/api/cwo/origins/lookup?value=ab12");
        await Same("/api/plus/origins/del", "/api/cwo/origins/del", "{\"name\":\"none\"}");
        await Same("/api/plus/max", "/api/cwo/max", "{}", command: true);
        await Same("/api/plus/items/2", "/api/cwo/items/2", "{}", command: true);
        await Same("/api/plus/class/1", "/api/cwo/class/1", "{}", command: true);
        await Same("/api/plus/daylight/day", "/api/cwo/daylight/day", "{}");
        await Same("/api/plus/name", "/api/cwo/name", "{\"name\":\"Zed\"}");
        var added = JsonDocument.Parse(await (await m.Http.PostAsync("/api/plus/warps/add",
            new StringContent("{\"name\":\"camp\"}", Encoding.UTF8, "application/json"))).Content.ReadAsStringAsync()).RootElement;
        Assert.True(added.GetProperty("ok").GetBoolean());
        Assert.Contains((await Get("/api/cwo/warps")).GetProperty("warps").EnumerateArray(), w => w.GetProperty("name").GetString() == "camp");
        // The overlay page reads the position through the panel.
        Assert.Contains("X:</span> <span class=\"ov-val\">2147483100", await m.Http.GetStringAsync("/overlay?part=pos"));
    }

    /// <summary>The built panel started as its own process with extra settings, on a free port.</summary>
    private async Task<(Process Panel, HttpClient Http)> Start(params (string Key, string Value)[] env)
    {
        int port = Melnozo.ClosedPort();
        var psi = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "IxnoRa.dll"), "--urls", $"http://127.0.0.1:{port}"])
            { RedirectStandardOutput = true, WorkingDirectory = _p.Dir };
        psi.Environment["MELNOZO_PANEL_PORT"] = port.ToString();
        foreach (var (k, v) in env) psi.Environment[k] = v;
        var panel = Process.Start(psi)!;
        panel.OutputDataReceived += (_, _) => { };
        panel.BeginOutputReadLine();
        var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
        await Panel.Until(() => { try { return http.GetAsync("/css/site.css").Result != null; } catch { return false; } });
        return (panel, http);
    }

    [Fact]
    public async Task Qa_mode_serves_only_loopback_gets_of_the_page_and_diag()
    {
        var (panel, http) = await Start(("CWOE_HTTP_QA", "1"));
        try
        {
            Assert.Equal(HttpStatusCode.OK, (await http.GetAsync("/api/cwo/diag")).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await http.GetAsync("/api/cwo/options")).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await http.PostAsync("/api/cwo/seedcmd", new StringContent("{}"))).StatusCode);
        }
        finally { panel.Kill(); }
    }

    [Fact]
    public async Task Guest_mode_maps_no_api_and_takes_only_loopback_same_origin_calls()
    {
        var (panel, http) = await Start(("CWOE_GUEST_ORIGIN", "https://127.0.0.1:9"));
        try
        {
            Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/api/cwo/diag")).StatusCode);
            using var foreign = new HttpRequestMessage(HttpMethod.Get, "/api/cwo/diag");
            foreign.Headers.Add("Origin", "http://evil.example");
            Assert.Equal(HttpStatusCode.Forbidden, (await http.SendAsync(foreign)).StatusCode);
            using var named = new HttpRequestMessage(HttpMethod.Get, "/api/cwo/diag");
            named.Headers.Host = "panel.example";
            Assert.Equal(HttpStatusCode.Forbidden, (await http.SendAsync(named)).StatusCode);
        }
        finally { panel.Kill(); }
    }

    [Fact]
    public async Task The_game_gets_realms_and_errors_over_the_platform_pipe()
    {
        _p.Game.ServeWspPipes();
        using var pipe = new NamedPipeClientStream(".", "cwo-wsp-platform", PipeDirection.InOut, PipeOptions.CurrentUserOnly);
        await pipe.ConnectAsync(5000);
        async Task<(ushort Kind, uint Status, byte[] Body)> Ask(ushort kind, params byte[] body)
        {
            var frame = new byte[6 + body.Length];
            BinaryPrimitives.WriteUInt32LittleEndian(frame, (uint)(2 + body.Length));
            BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(4), kind);
            body.CopyTo(frame, 6);
            await pipe.WriteAsync(frame);
            var head = new byte[10];
            await pipe.ReadExactlyAsync(head);
            var rest = new byte[BinaryPrimitives.ReadUInt32LittleEndian(head) - 6];
            await pipe.ReadExactlyAsync(rest);
            return (BinaryPrimitives.ReadUInt16LittleEndian(head.AsSpan(4)), BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(6)), rest);
        }
        var realms = await Ask(9);
        Assert.Equal((ushort)9, realms.Kind);
        Assert.Equal(0u, realms.Status);
        Assert.Equal(_p.Game.Realms.Length, realms.Body[0]);
        Assert.Equal(WspPipe.EINVALID_REQUEST, (await Ask(9, 1)).Status);
        Assert.Equal(WspPipe.EINVALID_REQUEST, (await Ask(99)).Status);
        // Before the service has observed an account, the social lists are unavailable.
        Assert.Equal(WspPipe.EUNAVAILABLE, PlatformLists025.Reply(3, [], null, new(0, [], [], [], [], DateTime.MinValue, ""))!.Code);
        Assert.Contains(_p.Game.PipeLog("platform"), l => l.Contains("kind=9"));
    }

    [Fact]
    public async Task A_custom_play_streams_the_emulated_platforms_friends_on_the_events_pipe()
    {
        const string Me = Cwo.Local.EmulatedSocial.DefaultUid, Carol = "carol000000000000000000carol";
        var store = new Cwo.Local.EmulatedSocial(_p.RunEmu);
        store.Request(Carol, Me, null, "Carol");
        store.Act(Me, "accept", Carol, store.Snapshot(Me).Incoming.Single(e => e.Uid == Carol).Revision);
        try
        {
            _p.Game.SelectSocialSource("emu", "omega-remote-custom", "127.0.0.3:1235");
            _p.Game.LaunchVanilla("127.0.0.3:1235", "omega-remote-custom", "low", "medium", false, false, true, "auto", "",
                "", "1280x720", 1024, true, false, "", "", false, "emu", "normal");
            using var pipe = new NamedPipeClientStream(".", "cwo-wsp-events", PipeDirection.InOut, PipeOptions.CurrentUserOnly);
            await pipe.ConnectAsync(5000);
            using var cut = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            var head = new byte[10];
            async Task<string> Frame()
            {
                await pipe.ReadExactlyAsync(head, cut.Token);
                var body = new byte[BinaryPrimitives.ReadUInt32LittleEndian(head) - 6];
                await pipe.ReadExactlyAsync(body, cut.Token);
                Assert.Equal((ushort)7, BinaryPrimitives.ReadUInt16LittleEndian(head.AsSpan(4)));
                return Encoding.UTF8.GetString(body);
            }
            string frame;
            while (!(frame = await Frame()).Contains(Carol)) { }
            Assert.Contains("Carol", frame);

            // Leaving CUSTOM puts the web-API path's friends back: Carol goes off the pipe.
            _p.Game.KillOurGames();
            _p.Game.SelectSocialSource("mitm", "omega-us-bluewater", "127.0.0.1:1236");
            while ((frame = await Frame()).Contains(Carol)) { }
            Assert.DoesNotContain("Carol", frame);
        }
        finally { _p.Game.KillOurGames(); }
    }

    [Fact]
    public void Plus_commands_reach_every_relay_leg_unless_one_is_named()
    {
        GameService.PlusCommand(1235, PlusCmd.Speed, 3);
        GameService.PlusCommand(1236, PlusCmd.LiveSpeedSet, BitConverter.GetBytes(0.5), one: true);
        Assert.Equal("speed: :1235 3x, :1236 3x, :1237 3x, :1238 3x", GameService.PlusSummary("speed", 0));
        Assert.Equal("livespeed: :1236 0.50x", GameService.PlusSummary("livespeed", 2));
        Assert.Equal("loopspeed: not set", GameService.PlusSummary("loopspeed", 1));
        Assert.Equal(3, _p.Game.WalkSpeed);
    }

    [Fact]
    public void Accounts_switch_restore_and_sign_out_follow_the_saved_sessions()
    {
        var accounts = _p.Services.GetRequiredService<AccountService>();
        var login = _p.Services.GetRequiredService<LoginService>();
        string uid = "abcdefghijklmnopqrstuvwxyz12";
        string file = Path.Combine(AppContext.BaseDirectory, $"session-{uid}.json");
        string claims = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"name\":\"Ann\",\"user_id\":\"" + uid + "\"}")).TrimEnd('=');
        File.WriteAllText(file, JsonSerializer.Serialize(new { idToken = "h." + claims + ".s", refreshToken = "r", uid, expiresAt = 4102444800L }));
        try
        {
            accounts.Switch("real");
            Assert.Equal(uid, accounts.Current.Uid);
            Assert.Equal("Ann", accounts.Current.Label);
            login.Restore(uid);
            Assert.True(login.SignedIn);
            Assert.Equal(4102444800L, login.Expires!.Value.ToUnixTimeSeconds());
            accounts.Switch("local");
            Assert.True(accounts.Current.Emulated);
        }
        finally { File.Delete(file); }
        accounts.Switch(uid);
        Assert.True(accounts.Current.Emulated);
        login.Restore(uid);
        Assert.False(login.SignedIn);
    }

    [Fact]
    public void Official_api_console_turns_forge_requests_into_one_liners()
    {
        string forge = Path.Combine(_p.Env["CWO_ROOT"], "run-forge", "forge.log");
        File.WriteAllText(forge, "[mitm] POST /api/game/join\n  -> 200 (1)\n");
        _p.Game.PollOfflApi();   // joins at the end: no history
        File.AppendAllText(forge, "[mitm] POST /api/game/realms\n  BODY json: {}\n  -> 200 (120)\n  RESP: {\"realms\":[{},{}]}\n"
            + "[mitm] GET /static/x.png\n  -> 200 (5)\n"
            + "[mitm] POST /api/launcher/news\n  H User-Agent: curl/8\n  -> 200 (9)\n"
            + "[mitm] POST /api/social/v1/list\n  BODY json: {\"category\":\"incoming\"}\n");
        _p.Game.PollOfflApi();
        Assert.Equal(["[POST] {GAME:REALMS n=2} -> 200 (120)"], _p.Game.OfflApiLog);
        File.AppendAllText(forge, "  -> 200 (40)\n");
        _p.Game.PollOfflApi();
        Assert.Equal("[POST] {SOCIAL:LIST-FRIENDS-INCOMING} -> 200 (40)", _p.Game.OfflApiLog[^1]);
        Assert.Equal(2, _p.Game.OfflApiRawLog.Count);
    }

    [Fact]
    public async Task A_model_pick_written_while_the_panel_was_unreachable_is_consumed_and_queued()
    {
        string pick = Path.Combine(_p.Env["CWO_ROOT"], "run-mitm", "pickrelaunch.txt");
        Assert.Empty(_p.Game.OurGames());   // the service (and its watchers) runs, no game does
        // A leftover from before the watcher started is dropped, and the next poll comes 700 ms
        // later; a pick that changes inside that poll's 250 ms debounce is still taken.
        File.WriteAllText(pick + ".old", "pick 20261218-000000000-123456");
        File.SetLastWriteTime(pick + ".old", DateTime.Now.AddHours(-1));
        File.Move(pick + ".old", pick);
        Assert.True(SpinWait.SpinUntil(() => !File.Exists(pick), 20000));
        Thread.Sleep(300);
        File.WriteAllText(pick, "pick 20261219-000000000-123456");
        Thread.Sleep(550);
        File.WriteAllText(pick, "pick 20261219-000000000-654321");
        Assert.True(await Panel.Until(() => !File.Exists(pick)));
        Assert.Contains(_p.Game.Log, l => l.Contains("pickrelaunch: model pick -> queued"));
        Assert.False((await _p.Call("/api/cwo/daylight/noon", "{}")).Json.GetProperty("ok").GetBoolean());
    }
}
