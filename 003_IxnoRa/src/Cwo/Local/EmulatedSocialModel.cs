/*
 * Holds social-plane data as records: entries tagged with a state string and a revision, snapshots
 * that split their entries by state, and change results, identities and settings.
 */
using System.Linq;

namespace Cwo.Local;

/// <summary>Runtime state for the emulated social plane.</summary>
public sealed record EmulatedSocialEntry(string Uid, string Name, string State, uint Revision);

public sealed record EmulatedSocialSnapshot(int Revision, EmulatedSocialEntry[] Entries)
{
    public EmulatedSocialEntry[] Friends => Category("friends");
    public EmulatedSocialEntry[] Incoming => Category("incoming");
    public EmulatedSocialEntry[] Outgoing => Category("outgoing");
    public EmulatedSocialEntry[] Blocked => Category("blocked");
    /// <summary>
    /// Matches states exactly and case-sensitively. An unknown state gives an empty array, and each
    /// call builds a new array.
    /// </summary>
    public EmulatedSocialEntry[] Category(string state) => Entries.Where(e => e.State == state).ToArray();
}
/// <summary>
/// RowRevision is 0 when State is "none"; otherwise, including a null State, it is Revision.
/// </summary>
public sealed record EmulatedSocialChange(bool Ok, string? Code = null,
    uint Revision = 0, bool Repeated = false, string? State = null)
{
    /// <summary>Only a current non-empty row has a change key.</summary>
    public uint RowRevision => State == "none" ? 0 : Revision;
}
public sealed record EmulatedSocialIdentity(string Uid, string Name, string State = "none", uint Revision = 0);
public sealed record EmulatedSocialSettings(bool Allow, uint Revision);
