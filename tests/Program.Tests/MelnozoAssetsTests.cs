using Xunit;

namespace ProgramTests;

public class MelnozoAssetsTests
{
    [Fact]
    public async Task Web_assets_are_served_and_the_picker_catalog_holds_only_picks_modeltest_takes()
    {
        using var s = new Melnozo();
        foreach (var page in new[] { "/seedpreview", "/seedpreview3d", "/voxelworld" })
            Assert.Contains("/js/melnozo-seed.js", await s.Http.GetStringAsync(page));
        foreach (var js in new[] { "ws", "player-command", "chatcmd", "peer-names", "seed" })
            Assert.True((await s.Http.GetAsync($"/js/melnozo-{js}.js")).IsSuccessStatusCode, js);
        // The npm files are embedded: the peer-name generator, and the fonts inlined in the chat CSS.
        Assert.Contains("funAnimalName", await s.Http.GetStringAsync("/js/fun-animal-names.js"));
        Assert.Equal(2, (await s.Http.GetStringAsync("/api/plus/chat-css")).Split("base64,d09GMg").Length - 1);
        var catalog = (await s.Json("/cwo-models.json")).EnumerateArray().ToList();
        Assert.Equal(511, catalog.Count);
        Assert.All(catalog, e =>
        {
            int m = e.GetProperty("m").GetInt32(), g = e.GetProperty("g").GetInt32();
            Assert.True(m is >= 0 and <= 255 && g is 0 or 1 && !(m == 12 && g == 1), $"{m}G{g}");
        });
    }
}
