/*
 * Keeps per-account friend lists, request settings and handles for a local emulator in one JSON
 * file under a base directory. Each account key maps to its entries, its settings, an optional
 * handle and its request receipts. Each read of the file happens inside a named system mutex
 * derived from the file path, and each change is read-modify-rewrite of the whole file under that
 * same mutex, so separate processes see one ordered history. Mutate drives the relationship state
 * machine, editing both sides of a pair together, and Request and Act are entry points onto it,
 * while Snapshot, GetSettings and Resolve only read.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Cwo.Local;

/// <summary>Owns local-only social stores for all accounts, guarded by a cross-process mutex.</summary>
public sealed class EmulatedSocial(string baseDirectory)
{
    /// <summary>
    /// The fixed test identity: DefaultName maps it to "test", RegisterIdentity never stores it,
    /// and Resolve always offers it.
    /// </summary>
    public const string DefaultUid = "test000000000000000000000test";
    public const string DefaultOwnerKey = DefaultUid;
    /// <summary>
    /// All three paths go through GetFullPath, so relative and absolute spellings of one base
    /// directory share the same file and mutex.
    /// </summary>
    private readonly string directory = Path.GetFullPath(baseDirectory);
    private readonly string file = Path.Combine(Path.GetFullPath(baseDirectory), "emulated-social.json");
    private readonly string mutexName = BuildMutexName(Path.Combine(Path.GetFullPath(baseDirectory), "emulated-social.json"));

    /// <summary>
    /// Per-owner record serialized with JsonSerializer; its settable and init properties are what
    /// deserialization fills in.
    /// </summary>
    private sealed class Account
    {
        /// <summary>
        /// Counts changes to Entries only; settings carry their own revision.
        /// </summary>
        public int Revision { get; set; }
        public string? ProfileName { get; set; }
        /// <summary>
        /// A new or missing account accepts requests, at settings revision 0.
        /// </summary>
        public EmulatedSocialSettings Settings { get; set; } = new(true, 0);
        public Dictionary<string, EmulatedSocialEntry> Entries { get; init; } = new(StringComparer.Ordinal);
        public Dictionary<Guid, Receipt> Receipts { get; init; } = [];

        /// <summary>
        /// A null state deletes the entry. Deleting an absent uid is a no-op that leaves Revision
        /// alone. Each real change bumps Revision and stamps the entry with it: at Revision 4,
        /// setting an entry makes Revision 5 and entry revision 5.
        /// </summary>
        public void Change(string uid, string? name, string? state)
        {
            if (state is null && !Entries.ContainsKey(uid))
            {
                return;
            }

            // checked throws OverflowException at int.MaxValue instead of wrapping negative.
            Revision = checked(Revision + 1);
            if (state is null)
            {
                Entries.Remove(uid);
                return;
            }

            // With no name, only the test uid gets "test"; others get an empty name that
            // RegisterIdentity may fill later.
            Entries[uid] = new(uid, name ?? DefaultName(uid), state, (uint)Revision);
        }
    }

    /// <summary>
    /// Remembers the outcome of a request id so a retried call gets the same answer.
    /// </summary>
    private sealed record Receipt(string Action, string Target, uint? ExpectedRevision, uint Revision);

    public EmulatedSocialSnapshot Snapshot(string ownerKey)
    {
        if (!ValidUid(ownerKey))
        {
            throw new ArgumentException("Invalid local account key.", nameof(ownerKey));
        }

        // An unknown owner reads as revision 0 with no entries; entries come back sorted by uid,
        // ordinal.
        return ReadSnapshot().TryGetValue(ownerKey, out var account)
            ? new(account.Revision, account.Entries.Values.OrderBy(e => e.Uid, StringComparer.Ordinal).ToArray())
            : new(0, []);
    }

    /// <summary>
    /// Revision 0 means no entry for the target may exist yet, since any stored entry has revision
    /// at least 1.
    /// </summary>
    public EmulatedSocialChange Request(
        string ownerKey,
        string targetUid,
        string? targetName = null,
        string? ownerName = null,
        Guid? requestId = null) =>
        Mutate(ownerKey, "request", targetUid, 0, targetName, ownerName, requestId);

    /// <summary>
    /// The caller passes the entry revision it last saw; a mismatch yields STALE.
    /// </summary>
    public EmulatedSocialChange Act(
        string ownerKey,
        string action,
        string targetUid,
        uint revision,
        Guid? requestId = null) =>
        Mutate(ownerKey, action, targetUid, revision, requestId: requestId);

    public EmulatedSocialSettings GetSettings(string owner)
    {
        if (!ValidUid(owner))
        {
            throw new ArgumentException("Invalid local account key.", nameof(owner));
        }

        return ReadSnapshot().GetValueOrDefault(owner)?.Settings ?? new(true, 0);
    }

    /// <summary>
    /// Optimistic update of the allow flag. Asking for the current value succeeds as Repeated
    /// whatever revision is given. Otherwise the revision must match: from (true, 0),
    /// SetSettings(false, 0) stores (false, 1).
    /// </summary>
    public EmulatedSocialChange SetSettings(string owner, bool allow, uint revision)
    {
        if (!ValidUid(owner))
        {
            return new(false, "INVALID_UID");
        }

        // Read treats a missing file as empty, but Write needs the directory to exist.
        Directory.CreateDirectory(directory);
        using var _ = new StoreLock(mutexName);
        var accounts = Read();
        var account = accounts.GetValueOrDefault(owner) ?? new Account();
        var current = account.Settings;
        if (current.Allow == allow)
        {
            return new(true, Revision: current.Revision, Repeated: true);
        }

        if (current.Revision != revision)
        {
            return new(false, "STALE");
        }

        account.Settings = new(allow, checked(revision + 1));
        accounts[owner] = account;
        Write(accounts);
        return new(true, Revision: account.Settings.Revision);
    }

    /// <summary>
    /// Handles are 3 to 16 ASCII letters, digits or underscores, unique across accounts ignoring
    /// case. Once set, an account's handle is fixed: repeating it returns true, and any other
    /// handle returns false.
    /// </summary>
    public bool RegisterIdentity(string uid, string handle)
    {
        if (!ValidUid(uid) || handle is null || handle.Length is < 3 or > 16 || !handle.All(c => char.IsAsciiLetterOrDigit(c) || c == '_'))
        {
            return false;
        }

        // Keep the fixed emulator test identity non-persistent.
        if (uid == DefaultUid || handle.Equals(DefaultName(DefaultUid), StringComparison.OrdinalIgnoreCase))
        {
            // The test identity accepts only its own handle in exact case. Nothing is written.
            return uid == DefaultUid && handle == DefaultName(DefaultUid);
        }

        Directory.CreateDirectory(directory);
        using var _ = new StoreLock(mutexName);
        var accounts = Read();
        var account = accounts.GetValueOrDefault(uid) ?? new Account();
        if (account.ProfileName is not null)
        {
            return account.ProfileName == handle;
        }

        if (accounts.Values.Any(a => string.Equals(a.ProfileName, handle, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        account.ProfileName = handle;
        accounts[uid] = account;
        // Fills empty names that other owners stored for this uid. Change bumps each such owner's
        // revision, so their clients' older revisions become stale.
        foreach (var owner in accounts.Values)
        {
            if (owner.Entries.TryGetValue(uid, out var entry) && entry.Name.Length == 0)
            {
                owner.Change(uid, handle, entry.State);
            }
        }

        Write(accounts);
        return true;
    }

    /// <summary>
    /// A leading @ limits matching to names. Otherwise a uid match in the global handles or the
    /// owner's entries wins, then a global handle by name. An owner entry name counts only when
    /// exactly one entry has it. The owner's state and revision are attached when it has an entry
    /// for the match.
    /// </summary>
    public EmulatedSocialIdentity? Resolve(string ownerKey, string handle)
    {
        if (!ValidUid(ownerKey))
        {
            throw new ArgumentException("Invalid local account key.", nameof(ownerKey));
        }

        var query = handle.Trim();
        var nameOnly = query.StartsWith('@');
        var key = nameOnly ? query[1..] : query;
        if (key.Length == 0)
        {
            return null;
        }

        var accounts = ReadSnapshot();
        // The test identity is always appended, whether or not the file holds it.
        IEnumerable<EmulatedSocialIdentity> globals = accounts
            .Where(a => a.Value.ProfileName is not null)
            .Select(a => new EmulatedSocialIdentity(a.Key, a.Value.ProfileName!))
            .Append(new(DefaultUid, "test"));
        var owner = accounts.GetValueOrDefault(ownerKey);
        var entries = (owner?.Entries.Values
            .Select(e => new EmulatedSocialIdentity(e.Uid, e.Name)) ?? [])
            .ToArray();

        var match = (nameOnly
            ? null
            : globals.Concat(entries).FirstOrDefault(i => i.Uid == key))
              ?? globals.FirstOrDefault(i => i.Name.Equals(key, StringComparison.OrdinalIgnoreCase));
        // Take(2) is enough to tell a unique name from an ambiguous one.
        match ??= entries.Where(i => i.Name.Equals(key, StringComparison.OrdinalIgnoreCase)).Take(2).ToArray() is { Length: 1 } exactEntries
            ? exactEntries[0]
            : null;
        var entry = owner?.Entries.GetValueOrDefault(match?.Uid ?? "");
        // A found entry implies a match, because the lookup key came from match.
        return entry is null ? match : match! with { State = entry.State, Revision = entry.Revision };
    }

    /// <summary>
    /// Validation happens before taking the lock. Then receipts, revision and the pair's states are
    /// checked under the lock, and both sides are written in one rewrite.
    /// </summary>
    public EmulatedSocialChange Mutate(
        string ownerKey,
        string action,
        string targetUid,
        uint? revision = null,
        string? targetName = null,
        string? ownerName = null,
        Guid? requestId = null)
    {
        if (!ValidUid(ownerKey) || !ValidUid(targetUid))
        {
            return new(false, "INVALID_UID");
        }

        if (ownerKey == targetUid)
        {
            return new(false, "SELF");
        }

        if (!ValidName(targetName) || !ValidName(ownerName))
        {
            return new(false, "INVALID_NAME");
        }

        Directory.CreateDirectory(directory);
        using var _ = new StoreLock(mutexName);
        var accounts = Read();
        var owner = accounts.GetValueOrDefault(ownerKey) ?? new Account();
        // A target created here is saved only if this call changed it, through the Revision check
        // below.
        var target = accounts.GetValueOrDefault(targetUid) ?? new Account();

        // Receipts are checked before the revision, so a retry after success still returns the
        // first result although the revision has moved. A retry matches only with the same action,
        // target and expected revision, where null is compared as null.
        if (requestId is { } id && owner.Receipts.TryGetValue(id, out var receipt))
        {
            return receipt.Action == action && receipt.Target == targetUid && receipt.ExpectedRevision == revision
                ? new(true, Revision: receipt.Revision, Repeated: true, State: ResultState(receipt.Action))
                : new(false, "REQUEST_ID_REUSED");
        }

        var current = owner.Entries.GetValueOrDefault(targetUid);
        // A null revision skips this check.
        if (revision is not null && revision != (current?.Revision ?? 0))
        {
            return new(false, "STALE");
        }

        var back = target.Entries.GetValueOrDefault(ownerKey);
        var backState = back?.State;
        // An empty name, like null, means no name was supplied.
        var acceptedName = string.IsNullOrEmpty(targetName) ? current?.Name ?? target.ProfileName : targetName;
        var actorName = string.IsNullOrEmpty(ownerName) ? back?.Name ?? owner.ProfileName : ownerName;
        switch (action)
        {
            // Only when neither side has an entry, so a request toward someone who blocked the
            // owner falls to INVALID_STATE.
            case "request" when current is null && backState is null:
                if (!target.Settings.Allow)
                {
                    return new(false, "REQUESTS_CLOSED");
                }

                owner.Change(targetUid, acceptedName, "outgoing");
                target.Change(ownerKey, actorName, "incoming");
                break;
            // A pending incoming request must be accepted, not answered with a counter-request.
            case "request" when current?.State == "incoming":
                return new(false, "INCOMING_REQUEST");
            case "accept" when current?.State == "incoming" && backState == "outgoing":
                owner.Change(targetUid, acceptedName, "friends");
                target.Change(ownerKey, actorName, "friends");
                break;
            // These three labels share one body that deletes both sides.
            case "decline" when current?.State == "incoming":
            case "cancel" when current?.State == "outgoing":
            case "remove" when current?.State == "friends":
                owner.Change(targetUid, null, null);
                target.Change(ownerKey, null, null);
                break;
            // Blocking works from any other state and drops the target's entry for the owner. If
            // the target has also blocked the owner, both blocks stay.
            case "block" when current?.State != "blocked":
                owner.Change(targetUid, acceptedName, "blocked");
                if (backState != "blocked")
                {
                    target.Change(ownerKey, null, null);
                }

                break;
            // Only the owner's side is cleared, since the target holds either nothing or its own
            // block.
            case "unblock" when current?.State == "blocked":
                owner.Change(targetUid, null, null);
                break;
            default:
                return new(false, "INVALID_STATE");
        }

        accounts[ownerKey] = owner;
        if (target.Revision != 0)
        {
            accounts[targetUid] = target;
        }

        if (requestId is { } finalId)
        {
            owner.Receipts[finalId] = new(action, targetUid, revision, (uint)owner.Revision);
        }

        Write(accounts);
        // ResultState gives the target's state as the owner now sees it.
        return new(true, Revision: (uint)owner.Revision, State: ResultState(action));
    }

    /// <summary>
    /// Decline, cancel, remove and unblock all leave "none".
    /// </summary>
    private static string ResultState(string action) =>
        action switch { "request" => "outgoing", "accept" => "friends", "block" => "blocked", _ => "none" };

    internal static bool ValidUid(string? s) =>
        s is { Length: > 0 and <= 128 } && s.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    /// <summary>
    /// Null or empty means no name. Otherwise up to 16 printable ASCII characters, not all
    /// whitespace.
    /// </summary>
    private static bool ValidName(string? s) =>
        string.IsNullOrEmpty(s) || s.Length <= 16 && !string.IsNullOrWhiteSpace(s) && s.All(c => c is >= ' ' and <= '~');

    private static string DefaultName(string uid) => uid == DefaultUid ? "test" : "";

    /// <summary>
    /// A missing file or directory reads as no accounts. A JSON null or malformed content throws
    /// JsonException.
    /// </summary>
    private Dictionary<string, Account> Read()
    {
        try
        {
            using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            return JsonSerializer.Deserialize<Dictionary<string, Account>>(fs)
                   ?? throw new JsonException("Invalid social store.");
        }
        catch (FileNotFoundException) { return []; }
        catch (DirectoryNotFoundException) { return []; }
    }

    /// <summary>
    /// Replaces the whole file with the serialized map.
    /// </summary>
    private void Write(Dictionary<string, Account> accounts)
    {
        // Callers hold the StoreLock.
        File.WriteAllText(file, JsonSerializer.Serialize(accounts));
    }

    /// <summary>
    /// Reads lock too, so they never see a file that another process is halfway through writing.
    /// </summary>
    private Dictionary<string, Account> ReadSnapshot()
    {
        using var _ = new StoreLock(mutexName);
        return Read();
    }

    /// <summary>
    /// Windows paths ignore case, so the path is upper-cased there first. The hash gives a
    /// fixed-length name with no backslashes after the prefix.
    /// </summary>
    private static string BuildMutexName(string path)
    {
        var canonical = OperatingSystem.IsWindows() ? path.ToUpperInvariant() : path;
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
        // On Windows the Global namespace serializes launches under different sessions.
        return (OperatingSystem.IsWindows() ? "Global\\" : "") + "Cwo.EmulatedSocial." + hash;
    }

    private sealed class StoreLock : IDisposable
    {
        private readonly Mutex mutex;
        public StoreLock(string name)
        {
            mutex = new(false, name);
            // If a previous holder exited without releasing, WaitOne throws
            // AbandonedMutexException yet grants ownership, so that case continues holding the
            // lock. A timeout after 5 seconds or any other failure disposes the mutex and throws.
            try
            {
                if (!mutex.WaitOne(TimeSpan.FromSeconds(5)))
                {
                    throw new IOException("Timed out waiting for the local social store; another operation still holds the lock.");
                }
            }
            catch (AbandonedMutexException) { }
            catch { mutex.Dispose(); throw; }
        }

        /// <summary>
        /// Mutex ownership belongs to a thread, so Dispose must run on the thread that constructed
        /// the lock, as the using blocks here do.
        /// </summary>
        public void Dispose()
        {
            try { mutex.ReleaseMutex(); }
            finally { mutex.Dispose(); }
        }
    }
}
