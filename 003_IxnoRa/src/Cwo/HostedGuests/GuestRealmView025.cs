/*
 * Holds a guest's realm view, and pairs it with session credentials once the guest is admitted.
 */
namespace Cwo.HostedGuests;

public sealed record GuestRealmView025(
    string Guest, string Realm, string Site, uint Seed, uint X, uint Y, string[] Nearby,
    string WorldType = "normal", string[]? OtherPlayers = null);
public sealed record GuestAdmission025(GuestCredentials025 GameSession, GuestRealmView025 View);
