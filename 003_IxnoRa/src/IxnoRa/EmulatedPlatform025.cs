using System.Text.RegularExpressions;
using Cwo.Local;

namespace IxnoRa;

/// <summary>
/// The emulated 0.2.5 platform for a 0.2.5 game build (game-version.txt beside the exe): its realm
/// catalog and, for the CUSTOM modes, the social lists: the local store in run-emu for "emu"
/// (owner EmulatedSocial.DefaultUid), the hosted emulator's read-only lists for "emuHosted".
/// </summary>
public sealed class EmulatedPlatform025
{
    private const string Owner = EmulatedSocial.DefaultUid;

    private static readonly GameService.RealmInfo[] CatalogRealms =
    [
        new("omega-eu-nightbane", "EU Nightbane", "eu", "203.0.113.10", 1235),
        new("omega-us-bluewater", "US Bluewater", "us", "203.0.113.20", 1235),
        new("omega-remote-custom", "CWO Custom Server", "custom", "127.0.0.3", 1235),
    ];

    private readonly string _mode, _realm, _server;
    private readonly Action<string> _log;
    private readonly HostedEmulatorLists025? _hosted;
    private volatile GameService.SocialSnapshot? _last;

    private EmulatedPlatform025(string mode, string realm, string server, Action<string> log)
    {
        (_mode, _realm, _server, _log) = (mode, realm, server, log);
        if (mode == "emuHosted") _hosted = new HostedEmulatorLists025(server, log);
        else Graph = new EmulatedSocial(CwoPaths.RunEmu);
    }

    /// <summary>The local social store ("emu" only); the pipe's lookup and mutate act on it.</summary>
    public EmulatedSocial? Graph { get; }

    public GameService.SocialSnapshot? LastSocial => _hosted is not null ? _hosted.Social : _last;

    /// <summary>The platform for a CUSTOM launch of a 0.2.5 game; null for other modes and builds.</summary>
    public static EmulatedPlatform025? ForLaunch(string? gameExe, string? mode, string? realm, string? server, Action<string> log)
        => mode is "emu" or "emuHosted" && Is025(gameExe, log)
            ? new EmulatedPlatform025(mode, realm ?? "", server ?? "", log)
            : null;

    /// <summary>The 0.2.5 realm catalog; empty when the game is not a 0.2.5 build.</summary>
    public static GameService.RealmInfo[] Catalog(string? gameExe, Action<string> log)
        => Is025(gameExe, log) ? [.. CatalogRealms] : [];

    public bool Matches(string? mode, string? realm, string? server)
        => _mode == mode && _realm == (realm ?? "") && _server == (server ?? "");

    /// <summary>The hosted emulator's realms, or the launch realm at the launch server.</summary>
    public GameService.RealmInfo[] Realms()
    {
        if (_hosted is not null) return [.. _hosted.Realms];
        int colon = _server.LastIndexOf(':');
        var host = colon > 0 ? _server[..colon] : _server;
        var port = colon > 0 && int.TryParse(_server[(colon + 1)..], out var p) ? p : 0;
        var known = CatalogRealms.FirstOrDefault(r => r.Id == _realm);
        return [new(_realm, known?.Name ?? _realm, known?.Region ?? "custom", host, port)];
    }

    public Task RefreshAsync() => _hosted is not null ? _hosted.RefreshAsync() : Task.Run(() =>
    {
        try { _last = Snapshot(); }
        catch (Exception ex) { _log($"local social: refresh failed: {ex.Message}"); }
    });

    /// <summary>accept/decline/cancel/remove/block/unblock at the row's revision; null once applied,
    /// else the error.</summary>
    public Task<string?> ActAsync(string action, string uid, uint revision) => _hosted is not null
        ? _hosted.ActAsync(action, uid, revision)
        : Change(() => Graph!.Act(Owner, action, uid, revision));

    /// <summary>A friend request to a handle or uid; null once sent, else the error.</summary>
    public Task<string?> RequestAsync(string handleOrUid, string? name = null) => _hosted is not null
        ? _hosted.RequestAsync(handleOrUid)
        : Change(() =>
        {
            var who = Graph!.Resolve(Owner, handleOrUid);
            return Graph.Request(Owner, who?.Uid ?? handleOrUid, name ?? who?.Name);
        });

    private Task<string?> Change(Func<EmulatedSocialChange> change) => Task.Run(() =>
    {
        try
        {
            var result = change();
            _last = Snapshot();
            return result.Ok ? null : result.Code;
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException) { return ex.Message; }
    });

    private GameService.SocialSnapshot Snapshot()
    {
        var s = Graph!.Snapshot(Owner);
        static GameService.SocialEntry[] Rows(EmulatedSocialEntry[] rows)
            => [.. rows.Select(e => new GameService.SocialEntry(e.Uid, e.Name, e.State, e.Revision, "", ""))];
        return new(s.Revision, Rows(s.Friends), Rows(s.Incoming), Rows(s.Outgoing), Rows(s.Blocked), DateTime.Now, Owner);
    }

    private static bool Is025(string? gameExe, Action<string> log)
    {
        if (string.IsNullOrEmpty(gameExe) || !File.Exists(gameExe))
        {
            log("emulated 0.2.5: no game exe");
            return false;
        }
        var file = Path.Combine(Path.GetDirectoryName(gameExe)!, "game-version.txt");
        var version = File.Exists(file) ? File.ReadAllText(file).Trim() : "";
        if (Regex.IsMatch(version, @"^0\.2\.5(\D|$)")) return true;
        log($"emulated 0.2.5: game version '{version}' is not 0.2.5");
        return false;
    }
}
