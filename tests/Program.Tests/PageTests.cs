using Bunit;
using IxnoRa.Services;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using Page = IxnoRa.Pages.Index;

namespace ProgramTests;

/// <summary>The launcher page rendered with the panel's own services, driven by its controls.</summary>
[Collection("panel")]
public class PageTests
{
    private readonly Panel _p;
    public PageTests(Panel p) { _p = p; p.Apply(); }

    private BunitContext Context()
    {
        var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.Services.AddFallbackServiceProvider(_p.Services);
        return ctx;
    }

    /// <summary>Runs the steps on a rendered page; after them our games and relays stop and the mode is MITM again.</summary>
    private async Task OnPage(Func<IRenderedComponent<Page>, Task> steps)
    {
        var options = _p.Services.GetRequiredService<OptionsService>();
        using var ctx = Context();
        try { await steps(ctx.Render<Page>()); }
        finally { _p.Game.KillOurGames(); _p.Game.StopUdpRelays(); var o = options.Value; o.LaunchMode = "mitm"; options.Save(o); }
    }

    private static Task Click(IRenderedComponent<Page> page, string text) =>
        page.InvokeAsync(() => page.FindAll("button").First(b => b.TextContent.Trim() == text).ClickAsync(new()));

    [Fact]
    public async Task Every_panel_renders_and_the_mode_and_video_settings_survive_a_reload()
    {
        var options = _p.Services.GetRequiredService<OptionsService>();
        try
        {
            using (var ctx = Context())
            {
                var page = ctx.Render<Page>();
                foreach (var panel in new[] { "Mod loader", "Check &amp; update", "teleport:", "character:", "Kill game", "Clear" })
                    Assert.Contains(panel, page.Markup);
                await Click(page, "VANILLA");
                Assert.Equal("vanilla", options.Value.LaunchMode);
                await page.InvokeAsync(() => page.FindAll("select").First(s => s.InnerHtml.Contains("<option>ultra</option>")).Change("high"));
                page.WaitForAssertion(() => Assert.Equal("high", options.Value.Shadows), TimeSpan.FromSeconds(5));
            }
            using (var ctx = Context())
            {
                var page = ctx.Render<Page>();
                Assert.Contains("btn-primary", page.FindAll("button").First(b => b.TextContent.Trim() == "VANILLA").ClassName);
            }
        }
        finally { var o = options.Value; o.LaunchMode = "mitm"; options.Save(o); }
    }

    [Fact]
    public async Task Teleport_fill_reads_the_cfg_position_and_clear_log_empties_the_log()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_p.Cfg)!);
        File.WriteAllText(_p.Cfg, "LANVONO_LAST_CHARACTER 1\n3 1\n0 0 -1\n2147483100.75 2147484200.5 580.125\n");
        using var ctx = Context();
        var page = ctx.Render<Page>();
        await Click(page, "Fill");
        Assert.Equal("2147483100.75", page.Find("input[placeholder=X]").GetAttribute("value"));
        Assert.Contains("filled from cfg", page.Markup);

        _p.Game.LogLine("a line to clear");
        await Click(page, "Clear log");
        Assert.DoesNotContain(_p.Game.Log, l => l.Contains("a line to clear"));
    }

    [Fact]
    public async Task Update_installs_the_channel_release_from_the_web_api()
    {
        var installed = Path.Combine(_p.Env["CWO_BETA_DIR"], "installed.json");
        var before = File.ReadAllText(installed);
        try
        {
            using var ctx = Context();
            var page = ctx.Render<Page>();
            await Click(page, "Check & update");
            page.WaitForAssertion(() => Assert.Contains("\"active\":\"r2\"", File.ReadAllText(installed).Replace(" ", "")), TimeSpan.FromSeconds(30));
            Assert.True(File.Exists(Path.Combine(_p.Env["CWO_BETA_DIR"], "releases", "r2", "cubeworld.exe")));
        }
        finally { File.WriteAllText(installed, before); }
    }

    [Fact]
    public async Task Record_and_stop_drive_the_relays_tape_and_a_listed_recording_replays()
    {
        var tape = Path.Combine(_p.Env["CWO_ROOT"], "run-mitm", "recordings", "rec-page.hex");
        await OnPage(async page =>
        {
            await Click(page, "Record");
            Assert.StartsWith(Path.Combine(_p.Env["CWO_ROOT"], "run-mitm", "recordings", "rec-"), _p.Game.RecordingTarget);
            await page.FindAll("button").First(b => b.TextContent.Trim().StartsWith("Stop (")).ClickAsync(new());
            Assert.False(_p.Game.IsRecording);
            Assert.Contains("saved rec-", page.Markup);

            File.WriteAllText(tape, "a 0 00ff\na 50 01ff\n");
            page.WaitForAssertion(() => Assert.Contains("rec-page.hex", page.Markup), TimeSpan.FromSeconds(5));
            var row = page.FindAll("tr").First(r => r.TextContent.Contains("rec-page.hex"));
            await row.QuerySelectorAll("button").First(b => b.TextContent == "Replay this").ClickAsync(new());
            Assert.Equal("replay", _p.Services.GetRequiredService<OptionsService>().Value.LaunchMode);
            Assert.Contains(_p.Game.Log, l => l.Contains("replay: started") && l.Contains("tape=rec-page.hex"));
            File.Delete(tape);
        });
    }

    [Fact]
    public async Task Play_in_custom_mode_starts_the_world_server_whose_roster_the_character_list_reads()
    {
        await OnPage(async page =>
        {
            await Click(page, "CUSTOM");
            await Click(page, "Play");
            Assert.True(await Panel.Until(() => _p.Game.OurGames().Length == 1 && File.Exists(Path.Combine(_p.RunEmu, "roster.txt"))));
            await page.FindAll("button").First(b => b.GetAttribute("title")?.StartsWith("Read the local account id") == true).ClickAsync(new());
            Assert.Matches(@"custom-chars\.[^ ]+\.json · active \S+ · \d+ characters", page.Markup);
        });
    }

    [Fact]
    public async Task Walk_speed_and_temp_rec_write_the_relay_control_files()
    {
        using var ctx = Context();
        var page = ctx.Render<Page>();
        var runMitm = Path.Combine(_p.Env["CWO_ROOT"], "run-mitm");
        await Click(page, "3x");
        Assert.Contains("\"speed\":3", File.ReadAllText(Path.Combine(runMitm, "plus-1235.ctl")));
        await page.FindAll("button").First(b => b.GetAttribute("title")?.StartsWith("Record live packets") == true).ClickAsync(new());
        Assert.True(File.Exists(Path.Combine(runMitm, "temprec-1235.ctl")));
        await page.FindAll("button").First(b => b.GetAttribute("title")?.StartsWith("Record live packets") == true).ClickAsync(new());
        Assert.False(_p.Game.TempRecActive(1235));
    }

    [Fact]
    public async Task Play_in_mitm_then_realm_join_relaunches_kill_game_stops_it_and_a_friend_request_goes_through_the_emulated_platform()
    {
        string Args() { try { return _p.Game.OurGames() is [var pid] ? File.ReadAllText($"/proc/{pid}/cmdline").Replace('\0', ' ') : ""; } catch { return ""; } }
        await OnPage(async page =>
        {
            await Click(page, "MITM");
            await Click(page, "Play");
            Assert.True(await Panel.Until(() => _p.Game.OurGames().Length == 1 && _p.Game.MitmRelays().Any(r => r.Up)));
            await page.FindAll("button").First(b => b.TextContent.Trim() == "Refresh" && !b.HasAttribute("title")).ClickAsync(new());
            page.WaitForAssertion(() => Assert.Contains("title=\"omega-us-bluewater\"", page.Markup), TimeSpan.FromSeconds(5));
            await page.InvokeAsync(() => page.FindAll("tr").First(r => r.InnerHtml.Contains("title=\"omega-us-bluewater\"")).QuerySelector("button")!.ClickAsync(new()));
            Assert.True(await Panel.Until(() => Args().Contains("--realm omega-us-bluewater")));
            Assert.DoesNotContain("Game default", Args());

            await Click(page, "Kill game");
            Assert.True(await Panel.Until(() => _p.Game.OurGames().Length == 0));
            await Click(page, "CUSTOM");
            await Click(page, "Add friend");
            await page.InvokeAsync(() => page.Find("input[placeholder='handle or uid']").Change("bob"));
            await Click(page, "Send request");
            Assert.Contains("bob", File.ReadAllText(Path.Combine(_p.RunEmu, "emulated-social.json")));
        });
    }
}
