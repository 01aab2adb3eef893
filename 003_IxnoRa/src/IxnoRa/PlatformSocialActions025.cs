/*
 * Handles social lookup, mutation, settings and presence for the single default owner of an
 * emulated social graph. Reply caps the request size, dispatches by kind, and turns I/O, access
 * and JSON exceptions into an unavailable error. Each handler parses its binary body with
 * ReadString and ReadRevision, which consume the span from the front, and rejects leftover bytes.
 * Parse errors give invalid-request, and a missing graph or snapshot gives unavailable. GraphError
 * translates graph failure codes. Lookup falls back to the snapshot when no graph is given, and
 * Presence reads only the snapshot.
 */
namespace IxnoRa;

using System.Buffers.Binary;
using System.Text.Json;
using Cwo.Local;

// Kinds 4/6/8/10.
internal static class PlatformSocialActions025
{
    const string Owner = EmulatedSocial.DefaultUid;
    /// <summary>
    /// Largest revision accepted on the wire: 2^53 − 1, the largest integer a double holds exactly.
    /// </summary>
    const ulong MaxRevision = (1UL << 53) - 1;
    /// <summary>
    /// Indexed by the first byte of a kind 6 body, so this order is part of the wire format.
    /// </summary>
    static readonly string[] Actions =
    {
        "request", "accept", "decline", "cancel", "remove", "block", "unblock"
    };

    internal static WspPipe.Response? Reply(ushort kind, byte[]? request,
        EmulatedSocial? graph, GameService.SocialSnapshot social)
    {
        if (kind is not (4 or 6 or 8 or 10)) return null;
        if (request is null || request.Length > 2048) return Invalid();

        try
        {
            return kind switch
            {
                4 => Lookup(request, graph, social),
                6 => Mutate(request, graph),
                8 => Settings(request, graph),
                _ => Presence(request, social),
            };
        }
        catch (Exception ex) when (ex is IOException or
            UnauthorizedAccessException or JsonException)
        {
            // Only these three exception types become unavailable; any other exception propagates
            // to the caller.
            return Unavailable();
        }
    }

    static WspPipe.Response Lookup(ReadOnlySpan<byte> body,
        EmulatedSocial? graph, GameService.SocialSnapshot social)
    {
        // The body is a single string of at most 64 bytes. Surrounding spaces and one leading @
        // are stripped, so "  @Ab_12 " becomes Ab_12, and the result must be 3 to 16 ASCII
        // letters, digits or underscores.
        if (!ReadString(ref body, 64, out string raw) || !body.IsEmpty)
            return Invalid();
        string handle = raw.Trim();
        if (handle.StartsWith('@')) handle = handle[1..].Trim();
        if (!ValidHandle(handle)) return Invalid();

        if (graph is not null)
        {
            var resolved = graph.Resolve(Owner, "@" + handle);
            return resolved is null ? Invalid() :
                LookupRow(resolved.Uid, resolved.Name, resolved.State,
                    resolved.Revision);
        }

        if (!HasSnapshot(social)) return Unavailable();
        // Without a graph, names are matched case-insensitively across all four lists.
        // De-duplicating by uid and then taking two is enough to tell a unique match from an
        // ambiguous one; zero or two matches are invalid.
        var matches = Rows(social).Where(e => string.Equals(
            e?.Name, handle, StringComparison.OrdinalIgnoreCase))
            .DistinctBy(e => e!.Uid, StringComparer.Ordinal).Take(2).ToArray();
        if (matches.Length != 1) return Invalid();
        return LookupRow(matches[0].Uid, matches[0].Name,
            matches[0].State, matches[0].Rev);
    }

    /// <summary>
    /// Checks values that came from the graph or snapshot, so bad stored data yields unavailable
    /// rather than invalid-request. The reply is uid, name, state byte and 64-bit revision.
    /// </summary>
    static WspPipe.Response LookupRow(string uid, string name, string state,
        uint revision)
    {
        byte code = StateCode(state);
        if (!EmulatedSocial.ValidUid(uid) || !ValidHandle(name) || code == 255)
            return Unavailable();
        using var result = new MemoryStream();
        using var writer = new BinaryWriter(result);
        WriteString(writer, uid);
        WriteString(writer, name);
        writer.Write(code);
        writer.Write((ulong)revision);
        return new WspPipe.Response(result.ToArray());
    }

    static WspPipe.Response Mutate(ReadOnlySpan<byte> body,
        EmulatedSocial? graph)
    {
        // The body is an action index byte into Actions, a uid of up to 128 bytes, a 64-bit
        // expected revision, then a request id. The id must equal the lower-case hyphenated form
        // that Guid prints, so braces or upper-case digits are rejected.
        if (body.IsEmpty || body[0] >= Actions.Length) return Invalid();
        string action = Actions[body[0]];
        body = body[1..];
        if (!ReadString(ref body, 128, out string uid) ||
            !EmulatedSocial.ValidUid(uid) ||
            !ReadRevision(ref body, out ulong expected) ||
            !ReadString(ref body, 36, out string requestId) || !body.IsEmpty ||
            !Guid.TryParseExact(requestId, "D", out Guid reqGuid) ||
            requestId != reqGuid.ToString("D"))
            return Invalid();

        // Checked only after parsing, so a malformed body is invalid even when no graph exists.
        if (graph is null) return Unavailable();

        // A wire value that cannot represent its exact revision is stale,
        // never silently clamped.
        if (expected > uint.MaxValue)
            return Stale();

        var result = graph.Mutate(Owner, action, uid, (uint)expected,
            null, "test", reqGuid);
        if (!result.Ok)
        {
            // A request that fails with INVALID_STATE at expected revision 0 gets error code 4
            // instead of the revision error that GraphError would give.
            if (result.Code == "INVALID_STATE" && action == "request" &&
                expected == 0)
                return WspPipe.Response.Error(4, 0);
            return GraphError(result.Code);
        }
        byte stateCode = StateCode(result.State);
        if (stateCode == 255) return Unavailable();
        // The 18-byte reply holds the state code, then the row revision and graph revision as
        // little-endian 64-bit values, then the Repeated flag as 0 or 1.
        byte[] response = new byte[18];
        response[0] = stateCode;
        BinaryPrimitives.WriteUInt64LittleEndian(response.AsSpan(1), result.RowRevision);
        BinaryPrimitives.WriteUInt64LittleEndian(response.AsSpan(9), result.Revision);
        response[17] = result.Repeated ? (byte)1 : (byte)0;
        return new WspPipe.Response(response);
    }

    static WspPipe.Response Settings(ReadOnlySpan<byte> body,
        EmulatedSocial? graph)
    {
        if (body.IsEmpty)
        {
            if (graph is null) return Unavailable();
            var current = graph.GetSettings(Owner);
            return Settings(current.Allow, current.Revision);
        }
        // An empty body reads the current setting. Otherwise the body is exactly 9 bytes: a flag
        // where 0 means allow and 1 means not allowed, then the expected revision. For example, 01
        // 05 00 00 00 00 00 00 00 turns allowing off at revision 5.
        if (body.Length != 9 || body[0] > 1) return Invalid();
        bool allow = body[0] == 0;
        body = body[1..];
        if (!ReadRevision(ref body, out ulong expected)) return Invalid();

        if (graph is null) return Unavailable();
        if (expected > uint.MaxValue)
            return Stale();

        var change = graph.SetSettings(Owner, allow, (uint)expected);
        return change.Ok ? Settings(allow, change.Revision) : GraphError(change.Code);
    }

    static WspPipe.Response Settings(bool allow, uint revision)
    {
        byte[] response = new byte[9];
        response[0] = allow ? (byte)0 : (byte)1;
        BinaryPrimitives.WriteUInt64LittleEndian(response.AsSpan(1), revision);
        return new WspPipe.Response(response);
    }

    static WspPipe.Response Presence(ReadOnlySpan<byte> body,
        GameService.SocialSnapshot social)
    {
        // The body is a count of 0 to 16, then that many distinct valid uids, with no trailing
        // bytes. A count of 0 is answered with one zero byte without consulting the snapshot.
        if (body.IsEmpty || body[0] > 16) return Invalid();
        var uids = new string[body[0]];
        body = body[1..];
        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < uids.Length; i++)
        {
            if (!ReadString(ref body, 128, out string uid) ||
                !EmulatedSocial.ValidUid(uid) || !seen.Add(uid))
                return Invalid();
            uids[i] = uid;
        }
        if (!body.IsEmpty) return Invalid();
        if (uids.Length == 0)
            return new WspPipe.Response(new byte[] { 0 });
        if (!HasSnapshot(social)) return Unavailable();

        // Collects rows for the requested uids only. A null row anywhere, or a requested uid found
        // twice across the lists, makes the answer unavailable.
        var rows = new Dictionary<string, GameService.SocialEntry>(StringComparer.Ordinal);
        foreach (var row in Rows(social))
        {
            if (row is null) return Unavailable();
            if (seen.Contains(row.Uid) && !rows.TryAdd(row.Uid, row))
                return Unavailable();
        }

        using var wire = new MemoryStream();
        using var writer = new BinaryWriter(wire);
        writer.Write((byte)uids.Length);
        foreach (var uid in uids)
        {
            // Uids with no row get an empty realm and session. A session in 32-digit or hyphenated
            // GUID form is rewritten in the 32-digit form, and any other session text becomes
            // empty.
            var row = rows.GetValueOrDefault(uid);
            string realm = row?.Realm ?? "";
            if (realm.Length > 32 || realm.Any(c => c is < ' ' or > '~'))
                return Unavailable();
            string session = row?.Session is string text &&
                (Guid.TryParseExact(text, "N", out var parsed) ||
                 Guid.TryParseExact(text, "D", out parsed))
                ? parsed.ToString("N")
                : "";
            WriteString(writer, uid);
            WriteString(writer, realm);
            WriteString(writer, session);
        }
        return new WspPipe.Response(wire.ToArray());
    }

    /// <summary>
    /// A snapshot counts only when all four lists exist, the revision is non-negative, and there is
    /// a timestamp, a non-zero revision or at least one row.
    /// </summary>
    static bool HasSnapshot(GameService.SocialSnapshot social)
        => social is not null && social.Revision >= 0 &&
            social.Friends is not null && social.Incoming is not null &&
            social.Outgoing is not null && social.Blocked is not null &&
            (social.At != DateTime.MinValue || social.Revision != 0 ||
             Rows(social).Any());

    static IEnumerable<GameService.SocialEntry> Rows(
        GameService.SocialSnapshot social)
        => social.Friends.Concat(social.Incoming).Concat(social.Outgoing)
            .Concat(social.Blocked);

    static bool ValidHandle(string value)
    {
        int length = value.Length;
        return length is >= 3 and <= 16 &&
            value.All(c => char.IsAsciiLetterOrDigit(c) || c == '_');
    }

    static byte StateCode(string? state) => state switch
    {
        "none" => 0,
        "incoming" => 1,
        "outgoing" => 2,
        "friends" => 3,
        "blocked" => 4,
        _ => 255,
    };

    /// <summary>
    /// Reads a little-endian 16-bit length, at most max, and that many printable ASCII bytes. The
    /// span advances only on success; on failure it is left unchanged and value is empty.
    /// </summary>
    static bool ReadString(ref ReadOnlySpan<byte> body, int max, out string value)
    {
        value = "";
        if (body.Length < 2) return false;
        int length = BinaryPrimitives.ReadUInt16LittleEndian(body);
        if (length > max || length > body.Length - 2) return false;
        var bytes = body.Slice(2, length);
        if (bytes.IndexOfAnyExceptInRange((byte)0x20, (byte)0x7E) >= 0)
            return false;
        value = System.Text.Encoding.ASCII.GetString(bytes);
        body = body[(2 + length)..];
        return true;
    }

    /// <summary>
    /// Consumes 8 bytes whenever they are present, but returns false above 2^53 − 1, which every
    /// caller answers with invalid-request.
    /// </summary>
    static bool ReadRevision(ref ReadOnlySpan<byte> body, out ulong revision)
    {
        revision = 0;
        if (body.Length < 8) return false;
        revision = BinaryPrimitives.ReadUInt64LittleEndian(body);
        body = body[8..];
        return revision <= MaxRevision;
    }

    static void WriteString(BinaryWriter writer, string text)
    {
        writer.Write((ushort)text.Length);
        writer.Write(text.AsSpan());
    }

    /// <summary>
    /// Codes not listed here, including null, fall back to unavailable.
    /// </summary>
    static WspPipe.Response GraphError(string? code) => code switch
    {
        "STALE" or "INVALID_STATE" => Stale(),
        "REQUESTS_CLOSED" or "BLOCKED" => WspPipe.Response.Error(
            WspPipe.ESOCIAL_BLOCKED, 0),
        "INCOMING_REQUEST" => WspPipe.Response.Error(
            WspPipe.ESOCIAL_HAS_INCOMING_REQUEST, 0),
        "CAPACITY" => WspPipe.Response.Error(
            WspPipe.ESOCIAL_CAPACITY, 0),
        "INVALID_NAME" or "INVALID_UID" or "SELF" or
            "REQUEST_ID_REUSED" => Invalid(),
        _ => Unavailable(),
    };

    static WspPipe.Response Invalid()
        => WspPipe.Response.Error(WspPipe.EINVALID_REQUEST, 0);

    static WspPipe.Response Stale()
        => WspPipe.Response.Error(WspPipe.ESOCIAL_REVISION, 0);

    static WspPipe.Response Unavailable()
        => WspPipe.Response.Error(WspPipe.EUNAVAILABLE, WspPipe.CwoeUnavailable);
}
