namespace MELNOZO.Models;

/// <summary>The panel's persisted launch options (blazor-launch-options.json). The defaults are
/// the Index page's own, so a missing file or field loads the page as it starts.</summary>
public sealed class LaunchOptions
{
    public string LaunchMode { get; set; } = "mitm";
    public string Server { get; set; } = "127.0.0.2:1235";
    public string Realm { get; set; } = "omega-eu-nightbane";
    public string VanillaServer { get; set; } = "203.0.113.10:1235";
    public string VanillaRealm { get; set; } = "omega-eu-nightbane";
    public string MitmServer { get; set; } = "127.0.0.1:1235";
    public string MitmRealm { get; set; } = "omega-eu-nightbane";
    public string EmuServer { get; set; } = "127.0.0.3:1235";
    public string EmuRealm { get; set; } = "omega-remote-custom";
    public string EmuHostedServer { get; set; } = "realm-host.example:1235";
    public string Shadows { get; set; } = "low";
    public string ViewRange { get; set; } = "low";
    public string CpuBackend { get; set; } = "auto";
    public bool Windowed { get; set; } = true;
    public bool Bloom { get; set; } = true;
    public bool VSync { get; set; } = true;
    public string Resolution { get; set; } = "Game default";
    public bool Maximized { get; set; }
    public int MemoryLimitMb { get; set; } = 1024;
    public bool AntiMenuMusic { get; set; }
    public string GameExe { get; set; } = "";
    public string CurrentAccount { get; set; } = "";
    public string WorldType { get; set; } = "normal";
    public bool FlatWorld { get; set; }
    public bool PlotMeWorld { get; set; }
    public double FlatWorldHeight { get; set; } = 300;
    public int PlotMeSize { get; set; } = 64;
    public int PlotMeRoad { get; set; } = 7;
    public string? TgenSeed { get; set; }
    public bool UseServerSeed { get; set; }
    public double LoopSpeed { get; set; } = 1.0;
    public double LiveSpeed { get; set; } = 1.0;
    public int WalkSpeed { get; set; } = 1;
}
