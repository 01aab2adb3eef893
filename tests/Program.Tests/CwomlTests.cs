using System.Text;
using System.Text.Json;
using Bunit;
using IxnoRa;
using Xunit;

namespace ProgramTests;

/// <summary>The mod planner over a backend DLL the test builds: a PE32+ image whose .text loads
/// "Sword" (5 long, with a mov of 5 beside the lea) from .rdata, and holds the tooltip hint
/// builder's `test bl,bl; je` at 0x1105 with a lea of "M1 EQUIP" after it.</summary>
public static class Cwoml
{
    public static byte[] Dll()
    {
        var b = new byte[0x800];
        void U16(int at, int v) => BitConverter.GetBytes((ushort)v).CopyTo(b, at);
        void U32(int at, uint v) => BitConverter.GetBytes(v).CopyTo(b, at);
        b[0] = (byte)'M'; b[1] = (byte)'Z'; U32(0x3C, 0x40);
        U32(0x40, 0x4550); U16(0x44, 0x8664); U16(0x46, 2); U32(0x48, 0x5EED); U16(0x54, 0xF0);
        U16(0x58, 0x20B); BitConverter.GetBytes(0x180000000UL).CopyTo(b, 0x58 + 24); U32(0x58 + 56, 0x3000);
        foreach (var (i, name, rva, raw) in new[] { (0, ".text", 0x1000u, 0x400u), (1, ".rdata", 0x2000u, 0x600u) })
        {
            var h = 0x148 + 40 * i;
            Encoding.ASCII.GetBytes(name).CopyTo(b, h);
            U32(h + 8, 0x200); U32(h + 12, rva); U32(h + 16, 0x200); U32(h + 20, raw);
        }
        // mov r8d, 5; lea rdx, [rip + 0xFF3] -> 0x2010
        new byte[] { 0x41, 0xB8, 5, 0, 0, 0, 0x48, 0x8D, 0x15, 0xF3, 0x0F, 0, 0 }.CopyTo(b, 0x410);
        "Sword\0"u8.ToArray().CopyTo(b, 0x610);
        // the hint builder: je +0x20, then lea rcx, [rip + 0xEF9] -> 0x2020
        new byte[] { 0x42, 0xC6, 0x04, 0x36, 0, 0x84, 0xDB, 0x0F, 0x84, 0x20, 0, 0, 0, 0x48, 0x89, 0xF9, 0xB2, 1, 0xE8 }.CopyTo(b, 0x500);
        new byte[] { 0x48, 0x8D, 0x0D, 0xF9, 0x0E, 0, 0 }.CopyTo(b, 0x520);
        "M1 EQUIP\0"u8.ToArray().CopyTo(b, 0x620);
        return b;
    }

    /// A game folder with the DLL, and a CWOML home with loader.dll beside it and these mods.
    public static void Prepare(string gameDir, string home, params (string Folder, string Json)[] mods)
    {
        Directory.CreateDirectory(gameDir);
        if (!File.Exists(Path.Combine(gameDir, "cubeworld.exe"))) File.WriteAllText(Path.Combine(gameDir, "cubeworld.exe"), "");
        File.WriteAllText(Path.Combine(gameDir, "source.json"), """{"release":"r1"}""");
        File.WriteAllBytes(Path.Combine(gameDir, "cubeworld-avx2.dll"), Dll());
        File.WriteAllText(Path.Combine(home, "..", "loader.dll"), "loader " + CwomlApply.Marker);
        foreach (var (folder, json) in mods)
        {
            Directory.CreateDirectory(Path.Combine(home, "mods", folder));
            File.WriteAllText(Path.Combine(home, "mods", folder, "mod.json"), json);
        }
        var on = mods.Select(m => new { id = m.Folder, enabled = true });
        File.WriteAllText(Path.Combine(home, "profiles.json"), JsonSerializer.Serialize(new { profiles = new[] { new { name = "main", mods = on } }, active = "main" }));
    }

    public static string Mod(string id, string extra = "") =>
        $$"""{"schema":1,"id":"{{id}}","version":"1.0.0"{{extra}}}""";
}

[Collection("panel")]
public class CwomlTests
{
    private readonly Panel _p;
    public CwomlTests(Panel p) { _p = p; p.Apply(); }

    [Fact]
    public async Task Mod_panel_lists_the_mods_and_apply_plans_the_text_and_installs_the_loader()
    {
        var gameDir = Path.Combine(_p.Env["CWO_BETA_DIR"], "releases", "r1");
        var home = Path.Combine(_p.Env["CWO_ROOT"], "CWO", "tools", "cwoml", "cwoml-data");
        Directory.CreateDirectory(home);
        Cwoml.Prepare(gameDir, home, ("blades", Cwoml.Mod("blades", ""","text":[{"match":"Sword","set":"Blade"}]""")), ("broken", "{"));
        try
        {
            using var ctx = new BunitContext();
            ctx.JSInterop.Mode = JSRuntimeMode.Loose;
            ctx.Services.AddFallbackServiceProvider(_p.Services);
            var page = ctx.Render<IxnoRa.Pages.Index>();
            page.WaitForAssertion(() => Assert.Contains("mod loader not installed", page.Markup));
            Assert.Contains(">blades<", page.Markup);

            await page.FindAll("button").First(b => b.TextContent.Contains("Apply mods")).ClickAsync(new());
            page.WaitForAssertion(() => Assert.Contains("mod loader installed", page.Markup));
            var plan = File.ReadAllText(Path.Combine(home, "plan.txt"));
            Assert.Contains("module avx2 00005eed 00003000", plan);
            Assert.Matches(@"op rel32 00001019 00002010 00000000\n", plan);
            Assert.Contains("blob 426c61646500", plan);
            Assert.Contains("CwomlLoaderInfo", File.ReadAllText(Path.Combine(gameDir, "dbghelp.dll")));
            Assert.Contains("mods: 1 mod(s) (blades 1.0.0) release r1", _p.Game.ModReport);
            Assert.Contains("mods: ! broken: Unreadable mod.json", _p.Game.ModReport);
            Assert.Contains("error", GameService.ModLoaderInfo().Mods.Single(m => m.Id == "broken").State);
        }
        finally
        {
            foreach (var f in new[] { "cubeworld-avx2.dll", "dbghelp.dll", "cwoml.txt", "source.json" }) File.Delete(Path.Combine(gameDir, f));
            Directory.Delete(Path.GetDirectoryName(home)!, true);
        }
    }
}

public class CwomlRulesTests
{
    [Fact]
    public void Dependencies_conflicts_strict_releases_and_fits_decide_what_is_planned()
    {
        var dir = Directory.CreateTempSubdirectory("cwoml-").FullName;
        var game = Path.Combine(dir, "game");
        var home = Path.Combine(dir, "cwoml", "cwoml-data");
        Directory.CreateDirectory(home);
        Cwoml.Prepare(game, home,
            ("blades", Cwoml.Mod("blades", ""","text":[{"match":"Sword","set":"Blade"}],"tooltips":[{"type":3,"line":"Sharp"}]""")),
            ("needy", Cwoml.Mod("needy", ""","dependencies":{"ghost":"*"}""")),
            ("strict", Cwoml.Mod("strict", ""","game":{"releases":["9.9"],"strict":true}""")),
            ("loose", Cwoml.Mod("loose", ""","game":{"releases":["9.9"]},"text":[{"match":"Sword","append":"fish"}]""")),
            ("rival", Cwoml.Mod("rival", ""","conflicts":["blades"]""")));
        try
        {
            var r = CwomlApply.Apply(game, Path.Combine(home, "mods"), home, null);
            Assert.True(r.Ok);
            Assert.Equal(["blades 1.0.0", "loose 1.0.0"], r.Loaded);
            Assert.Contains("mods: ! loose: Game version mismatch (Mod 9.9, Installed r1)", r.Lines);
            Assert.Contains(r.Lines, l => l.Contains("\"Sword\" -> \"Bladefish\"") && l.Contains("hard-code the length 5"));
            var plan = File.ReadAllText(Path.Combine(home, "plan.txt"));
            Assert.DoesNotContain("group text:", plan);
            // the stub sits at blob offset 0x10, after "Sharp"; its je and jmp fields lead back into the game
            Assert.Contains("op blobrel32 00000086 0000112d 00000000\nop blobrel32 0000008b 0000110d 00000000\n" +
                "op hook 00001105 00000010 00000000 84db0f8420000000\nclaim 00001105 0000110d tooltip lines\n", plan);
        }
        finally { Directory.Delete(dir, true); }
    }
}
