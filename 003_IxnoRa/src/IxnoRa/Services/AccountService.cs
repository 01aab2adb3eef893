namespace IxnoRa.Services;

/// <summary>An account in the switcher: a signed-in Lanvono account (Id = its uid) or the local
/// emulated player (Id "local").</summary>
public sealed record AccountEntry(string Id, string Uid, string Label, string Display, bool Emulated);

/// <summary>The accounts the panel can play as: one per saved session (session.json and
/// session-&lt;uid&gt;.json next to the exe) plus the local emulated player, whose name is
/// chat-name.txt (the name the emulator gets as CWOE_ACCOUNT).</summary>
public class AccountService
{
    const string LocalId = "local";
    static readonly string Dir = Path.GetDirectoryName(Auth.SessionPath) ?? AppContext.BaseDirectory;
    AccountEntry[] signedIn = [];
    string currentId = "";

    public AccountService() => Switch("");

    public IEnumerable<AccountEntry> All => [.. signedIn, Local];

    /// <summary>The emulated player; read on each use so a renamed chat-name.txt shows at once.</summary>
    public AccountEntry Local
    {
        get
        {
            string name = "";
            try { name = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "chat-name.txt")).Trim(); } catch { }
            if (name.Length == 0) name = "test";
            return new AccountEntry(LocalId, Cwo.Local.EmulatedSocial.DefaultUid, name, name + " (emulated)", true);
        }
    }

    public AccountEntry Current => signedIn.FirstOrDefault(a => a.Id == currentId) ?? Local;

    /// <summary>Re-reads the saved sessions and selects id; an unknown id selects the first
    /// signed-in account (the active session first), or the local player when there is none.</summary>
    public void Switch(string id)
    {
        var uids = new List<string>();
        if (Auth.Load() is { } active) uids.Add(active.Uid);
        foreach (var f in Directory.EnumerateFiles(Dir, "session-*.json").Order())
            uids.Add(Path.GetFileNameWithoutExtension(f)["session-".Length..]);
        signedIn = uids.Distinct().Select(uid => Auth.LoadUid(uid) is { } s ? Entry(s) : null).OfType<AccountEntry>().ToArray();
        currentId = id == LocalId || signedIn.Any(a => a.Id == id) ? id : signedIn.FirstOrDefault()?.Id ?? LocalId;
    }

    static AccountEntry Entry(Auth.Session s)
    {
        string label = Auth.JwtClaim(s.IdToken, "name") ?? Auth.JwtClaim(s.IdToken, "email") ?? s.Uid;
        return new AccountEntry(s.Uid, s.Uid, label, label, false);
    }
}
