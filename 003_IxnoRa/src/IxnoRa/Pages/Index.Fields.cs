/*
 * Holds the page's state as fields of one partial component: server and realm pairs for each
 * launch mode, graphics and world options, status and log text for each tab, and replay, teleport
 * and character inputs. Some fields are filled by GameUpdater and GameService calls in their
 * initializers, so those calls run when the component is created.
 */
using MELNOZO.Overlay;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace IxnoRa.Pages;

public partial class Index : ComponentBase, IDisposable
{
    string currentId = "real";
    string server = "127.0.0.2:1235";
    string realm = "omega-eu-nightbane";
    string vanillaServer = "203.0.113.10:1235";
    string vanillaRealm = "omega-eu-nightbane";
    string mitmServer = "127.0.0.1:1235";
    string mitmRealm = "omega-eu-nightbane";
    string emuServer = "127.0.0.3:1235";
    string emuRealm = "omega-remote-custom";
    string emuHostedServer = "realm-host.example:1235";
    string launchMode = "mitm";
    string shadows = "low";
    string viewRange = "low";
    string cpuBackend = "auto";
    bool windowed = true;
    bool bloom = true;
    bool vsync = true;
    string worldType = "normal";
    double flatWorldHeight = 300;
    int plotMeSize = 64, plotMeRoad = 7;
    string tgenSeed = "";
    string resolution = "Game default";
    int memoryLimitMb = 1024;
    /// <summary>
    /// Falls back to an empty string when ResolveGameExe returns null, so the path is never null.
    /// </summary>
    string gameExe = GameUpdater.ResolveGameExe("cubeworld.exe") ?? "";
    string _savedSig = "";
    /// <summary>
    /// MinValue means no options timestamp has been seen yet, so any real time compares later.
    /// </summary>
    DateTime _optSeen = DateTime.MinValue;
    string status = "idle";
    string logText = "";
    string wspText = "";
    string apiText = "";
    string mitmText = "";
    string offlText = "";
    string offlApiText = "";
    string gameText = "";
    string forgeText = "";
    string updateText = "";
    string platText = "";
    string joinText = "";
    string evText = "";
    string authText = "";
    string logTab = "Log";
    string GameStamp = "no build";
    string GameBuildFull = "";
    string GameVersion = "unknown";
    string GameVersionShort = "?";

    /// <summary>
    /// Separate from the vanilla pair although both start equal, so editing one pair leaves the
    /// other unchanged.
    /// </summary>
    string LauncherServer = "203.0.113.10:1235";
    string LauncherRealm  = "omega-eu-nightbane";

    GameService.RelayInfo[] mitmRelays = Array.Empty<GameService.RelayInfo>();
    bool mitmHideHb = true, mitmHideKa = true, mitmHideEmpty = true;
    bool offlHideHb = true, offlHideKa = true, offlHideEmpty = true;
    GameService.ModInfo modInfo = new(false, "", "", false, "…", Array.Empty<GameService.ModRow>());

    string recordPath = "";
    /// <summary>
    /// Uses the first listed tape's Path, or CwoPaths.DefaultTape when there are no tapes or that
    /// path is null.
    /// </summary>
    string selectedTape = GameService.ListReplayTapes().FirstOrDefault()?.Path ?? CwoPaths.DefaultTape;
    double loopSpeed = 1.0, liveSpeed = 1.0;
    int walkSpeed = 1;
    string injectStatus = "off", tempStatus = "idle", slowStatus = "live";
    string addFriendText = "", recordStatus = "", tpX = "", tpY = "", tpZ = "";
    string debugStatus = "", tpStatus = "";
    string newCharName = "", charStatus = "";
    List<string> charRows = new();
    string overlayStatus = "";

    void EnsureMitmRelays()
    {
        Game.EnsureUdpRelays(false);
    }
}
