/*
 * Declares immutable positional records that carry request values, each getting init-only
 * properties and value equality from its constructor parameters.
 */
namespace WOLF.TELVIVO;

public record TravelReq(string Realm);
/// <summary>
/// X, Y and Z are nullable, so a request can leave any coordinate unset.
/// </summary>
public record TeleportReq(double? X, double? Y, double? Z, bool Freeze, bool Clear, string Addr);
public record WarpReq(string Name);
public record FriendReq(string Uid, string Name);
public record SeedReq(string Seed);
public record CharacterNameReq(string Name);
public record PinReq(string Color, bool Inverted, bool Flash, bool Service, bool Overwrite, bool Restore, bool Progress, ulong Done, ulong Total, string Title);
public record OverlayReq(string Url);
