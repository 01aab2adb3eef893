using System.Globalization;
using System.Text.Json;
using IxnoRa.Services;
using Microsoft.AspNetCore.Components;

namespace IxnoRa.Pages;

// The page's services, the launch target of the chosen mode and the helpers the markup reads.
public partial class Index
{
    [Inject] private GameService Game { get; set; }
    [Inject] private LoginService Login { get; set; }
    [Inject] private AccountService Accounts { get; set; }
    [Inject] private OptionsService Options { get; set; }

    /// <summary>The relay leg of the MITM realm (127.0.0.1:1235 EU, :1236 US).</summary>
    int MitmPort => int.Parse(MitmServerFor(mitmRealm).Split(':')[1], CultureInfo.InvariantCulture);

    /// <summary>A loop can play when the temp recording holds ticks, or stop while it plays.</summary>
    bool CanInject => tempTicks > 0 || Game.IsInjecting(MitmPort);

    string LoopLine => launchMode != "mitm" ? "" :
        $"temp loop: {tempStatus} ({tempTicks} ticks) · inject: {injectStatus} · live: {slowStatus}";

    /// <summary>Lines in the tape being recorded.</summary>
    int RecordTicks => Game.TapeLineCount(Game.RecordingTarget);

    /// <summary>The creature exhibit is a world of the custom legs (local and hosted).</summary>
    static bool CanSelectExhibit(string launchMode) => launchMode is "emu" or "emuHosted";

    /// <summary>Server and realm the chosen mode plays on.</summary>
    (string Server, string Realm) ModeTarget() => launchMode switch
    {
        "vanilla" => (VanillaServerFor(vanillaRealm), vanillaRealm),
        "replay" => (server, realm),
        "emu" => (emuServer, emuRealm),
        "emuHosted" => (emuHostedServer, emuRealm),
        _ => (MitmServerFor(mitmRealm), mitmRealm)
    };

    /// <summary>The world server whose map seed "use server seed" takes.</summary>
    string ServerSeedHost() => ModeTarget().Server;

    /// <summary>Social and realm lists come from the emulated platform in the CUSTOM modes; true
    /// when it serves them.</summary>
    bool SelectSocialSource()
    {
        var (srv, rlm) = ModeTarget();
        return Game.SelectSocialSource(launchMode, rlm, srv);
    }

    /// <summary>Renews the current account's session (hosted build: its own identity).</summary>
    async Task SignInCurrentAsync()
    {
        if (Protocol.HostedBuild) { await Login.SignInAsync(); return; }
        var acct = Accounts.Current;
        if (acct.Emulated) return;
        try
        {
            if (Auth.LoadUid(acct.Uid) is { RefreshToken.Length: > 0 } s) await Auth.RefreshAsync(s.RefreshToken, Game.LogLine);
        }
        catch (Exception ex) { Game.LogLine("sign-in: refresh failed: " + ex.Message); }
        Login.Restore(acct.Uid);
    }

    /// <summary>Version and build of the installed release (installed.json, game-version.txt).</summary>
    void ReadGameBuild()
    {
        var (active, stamp, generation) = GameService.Installed();
        var file = Path.Combine(BetaDir, "releases", active, "game-version.txt");
        GameVersion = active.Length > 0 && File.Exists(file) ? File.ReadAllText(file).Trim() : "unknown";
        GameVersionShort = GameVersion.Split('-', '+', ' ')[0];
        GameStamp = active.Length > 0 ? active : "no build";
        GameBuildFull = $"{GameVersion} {stamp} generation {generation}";
    }

    /// <summary>Teleport inputs from the position in last-character.cfg.</summary>
    void FillTp()
    {
        if (Game.CfgTriple() is not { } t) { tpStatus = "no cfg position"; return; }
        (tpX, tpY, tpZ) = (t[0].ToString(CultureInfo.InvariantCulture), t[1].ToString(CultureInfo.InvariantCulture), t[2].ToString(CultureInfo.InvariantCulture));
        tpStatus = "filled from cfg";
    }

    void OnHotRec() => _ = InvokeAsync(TempRec);

    void OnHotPlay() => _ = InvokeAsync(ToggleInject);

    static string Reply(object result) => JsonSerializer.Serialize(result);
}
