/*
 * Fixed protocol strings, a guest-origin check, and the credential, grant and join records, whose
 * ToString overrides keep token and grant values out of printed text.
 */
namespace Cwo.HostedGuests;

public static class HostedGuestProtocol025
{
    public const string Prefix = "/cwoe/guest/v1"; public const string Realm = "cwoe-custom"; public const string Audience = "urn:cwoe:managed-realm:v1";
    /// <summary>
    /// Returns the parsed URI only if it is absolute HTTPS with no user info, query or fragment, a
    /// path of exactly "/", and a host of realm-host.example, localhost or a loopback IP; otherwise
    /// throws ArgumentException.
    /// </summary>
    public static Uri Origin(string value) { if (!Uri.TryCreate(value,UriKind.Absolute,out var u) || u.Scheme!=Uri.UriSchemeHttps || u.UserInfo.Length!=0 || u.Query.Length!=0 || u.Fragment.Length!=0 || u.AbsolutePath!="/" || (!u.IdnHost.Equals("realm-host.example",StringComparison.OrdinalIgnoreCase)&&!u.IdnHost.Equals("localhost",StringComparison.OrdinalIgnoreCase)&&(!System.Net.IPAddress.TryParse(u.IdnHost,out var ip)||!System.Net.IPAddress.IsLoopback(ip)))) throw new ArgumentException("Guest origin must be HTTPS on realm-host.example or loopback."); return u; }
}
public sealed record GuestCredentials025(string Token,DateTimeOffset Expires)
{ public override string ToString()=>"CWOE credential (redacted)"; }
public sealed record GuestGrantRequest025(string Audience)
{ public override string ToString()=>$"{nameof(GuestGrantRequest025)} {{ {nameof(Audience)} = {Audience} }}"; }
public sealed record GuestJoinRequest025(string Audience,string Grant,string WorldType="normal")
{ public override string ToString()=>"CWOE admission request (redacted)"; }
