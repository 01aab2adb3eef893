namespace IxnoRa;

/// <summary>
/// State shared with the game over the WSP pipes: the identity the game announced, the social
/// revision and the live friends list that the events pipe streams.
/// </summary>
public static class WspSession
{
    public sealed record RealmEntry(string Id, string Name, string Region, string Host, int Port);

    /// <summary>State is the game's relationship code (3 = friends).</summary>
    public sealed record FriendEntry(string Uid, string Name, int State, uint Rev, string Realm, string Session);

    private static readonly object Gate = new();
    private static FriendEntry[] _liveFriends = [];

    public static string? IdentityName { get; private set; }
    public static string? IdentityUid { get; private set; }
    public static int SocialRevision { get; private set; }

    public static FriendEntry[] LiveFriends { get { lock (Gate) return _liveFriends; } }

    public static void SetIdentity(string uid, string name)
    {
        lock (Gate) { IdentityUid = uid; IdentityName = name; }
    }

    public static void SetSocialRevision(int rev)
    {
        lock (Gate) SocialRevision = rev;
    }

    public static void SetLiveFriends(FriendEntry[] friends)
    {
        lock (Gate) _liveFriends = friends;
    }

    /// <summary>Pushes the live friends under the current revision to every connected events pipe.</summary>
    public static void RefreshSocialStream() => WspPipe.PushFriends();
}
