namespace IxnoRa.Services;

/// <summary>The panel's sign-in state over Auth: a saved session restored without network, or a
/// browser sign-in that adds the account to the switcher. The hosted build signs in as its own
/// emulated identity instead.</summary>
public class LoginService(GameService game)
{
    static AccountService? accounts;
    Auth.Session? session;

    public static void SetAccountService(AccountService accounts) => LoginService.accounts = accounts;

    /// <summary>The hosted appliance's identity on its emulator host.</summary>
    public static string HostedUid => Cwo.Local.EmulatedSocial.DefaultUid;

    public string Uid => session?.Uid ?? "";
    public string? IdToken => session is { IdToken.Length: > 0 } s ? s.IdToken : null;
    public bool SignedIn => session is not null;
    public DateTimeOffset? Expires => session is { ExpiresAt: > 0 } s ? DateTimeOffset.FromUnixTimeSeconds(s.ExpiresAt) : null;

    public async Task SignInAsync()
    {
        if (Protocol.HostedBuild)
        {
            session = new Auth.Session("", "", HostedUid, 0);
            return;
        }
        // The signed-in account's token authorizes adding another one.
        var s = await Auth.SignInAsync(game.LogLine, IdToken);
        session = s;
        accounts?.Switch(s.Uid);
    }

    /// <summary>Load the saved session of uid; none leaves the panel signed out.</summary>
    public void Restore(string uid) => session = Auth.LoadUid(uid);
}
