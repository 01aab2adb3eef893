using System.Text;

namespace IxnoRa;

// The mod loader panel: the CWOML data folder (named by cwoml.txt in the game folder, else
// CWO/tools/cwoml/cwoml-data), its mods and profiles, the loader state, and Apply mods.
public sealed partial class GameService
{
    /// <summary>What the last Apply mods reported (the MODS tab).</summary>
    public string ModReport { get; private set; } = "";

    /// <summary>The active release's folder and the CWOML data folder.</summary>
    private static (string GameDir, string Home) ModPaths()
    {
        var exe = GameUpdater.ResolveGameExe("cubeworld.exe");
        var gameDir = exe == null ? GameUpdater.BetaDir : Path.GetDirectoryName(exe)!;
        var named = Path.Combine(gameDir, "cwoml.txt");
        var home = File.Exists(named) && File.ReadAllText(named).Trim() is { Length: > 0 } h ? h : Path.Combine(CwoPaths.Tools, "cwoml", "cwoml-data");
        return (gameDir, home);
    }

    /// <summary>The mods under the data folder with their profile state, and whether the loader
    /// is installed in the game as dbghelp.dll.</summary>
    public static ModInfo ModLoaderInfo()
    {
        var (gameDir, home) = ModPaths();
        var cwoml = Path.GetDirectoryName(home.TrimEnd(Path.DirectorySeparatorChar)) ?? "";
        var mods = CwomlApply.Load(Path.Combine(home, "mods"));
        CwomlApply.ApplyProfile(mods, CwomlPlan.CwomlProfiles.Load(Path.Combine(home, "profiles.json")));
        var rows = mods.Select(m => new ModRow(m.Id, m.Name, m.VersionString, m.Errors.Count > 0 ? "error" : m.Enabled ? "on" : "off")).ToArray();
        var detected = Directory.Exists(home);
        var dbghelp = Path.Combine(gameDir, "dbghelp.dll");
        var applied = File.Exists(dbghelp) && Encoding.ASCII.GetString(File.ReadAllBytes(dbghelp)).Contains(CwomlApply.Marker);
        var status = !detected ? "CWOML not found" : applied ? "mod loader installed" : "mod loader not installed";
        return new ModInfo(detected, home, Path.Combine(cwoml, "cwoml.exe"), applied, status, rows);
    }

    /// <summary>Plans and installs the enabled mods into the active release; the report goes to
    /// ModReport and the log.</summary>
    public CwomlApply.ApplyResult ApplyMods()
    {
        var (gameDir, home) = ModPaths();
        var result = CwomlApply.Apply(gameDir, Path.Combine(home, "mods"), home, null);
        ModReport = string.Join("\n", result.Lines);
        foreach (var line in result.Lines) LogLine(line);
        return result;
    }
}
