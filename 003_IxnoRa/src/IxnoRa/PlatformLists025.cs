/*
 * Serves three read-only request kinds: kind 3 returns per-category row counts from a social
 * snapshot, kind 5 returns one page of a chosen category, and kind 9 returns the realm list. Each
 * category passes through TryRows, which validates and de-duplicates it, before it is counted or
 * paged. Paging keeps no server state. Each page's cursor is a digest that PageCursor derives from
 * the snapshot and every row, so the next request is accepted only while the list is unchanged.
 * Replies are built with a BinaryWriter and size-checked in Finish.
 */
namespace IxnoRa;

using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;

public static class PlatformLists025
{
    const int PageSize = 32;
    /// <summary>
    /// Cap on unique rows per category. A cursor offset is always below the row count, so it fits
    /// the cursor's four hex digits.
    /// </summary>
    const int MaxCategoryRows = 4096;
    const int MaxBody = 8192;

    /// <summary>
    /// Returns null for any kind other than 3, 5 and 9; every handled kind gets either a body or an
    /// error response.
    /// </summary>
    public static WspPipe.Response? Reply(ushort kind, byte[]? request,
        IReadOnlyList<WspSession.RealmEntry>? realms,
        GameService.SocialSnapshot? social)
    {
        switch (kind)
        {
            case 3:
            case 5:
            case 9:
            {
                if (request is null || kind != 5 && request.Length != 0)
                    return InvalidRequest();

                if (kind == 9)
                    return RealmList(realms);

                byte category = 0;
                string cursor = "";
                if (kind == 5)
                {
                    // Kind 5 layout is a category byte (0 friends, 1 incoming, 2 outgoing, 3
                    // blocked), a little-endian 16-bit cursor length, then exactly that many
                    // printable ASCII cursor bytes. For example, bytes 01 00 00 ask for the first
                    // page of incoming requests.
                    if (request.Length < 3 || request[0] > 3)
                        return InvalidRequest();
                    int cursorLength = BinaryPrimitives.ReadUInt16LittleEndian(request.AsSpan(1));
                    if (cursorLength > 1024 || cursorLength != request.Length - 3)
                        return InvalidRequest();
                    foreach (byte value in request.AsSpan(3))
                        if (value is < 0x20 or > 0x7E)
                            return InvalidRequest();
                    category = request[0];
                    cursor = System.Text.Encoding.ASCII.GetString(request, 3,
                        cursorLength);
                }

                if (social is null || social.Revision < 0)
                    return Unavailable();

                // The service has not started or observed one account. EMPTY is
                // reserved for a real categorized row set that contains zero rows.
                if (social.At == DateTime.MinValue && string.IsNullOrEmpty(social.Uid) &&
                    social.Revision == 0 &&
                    social.Friends is [] &&
                    social.Incoming is [] &&
                    social.Outgoing is [] &&
                    social.Blocked is [])
                    return Unavailable();

                using var wire = new MemoryStream();
                using var writer = new BinaryWriter(wire);
                writer.Write((ulong)social.Revision);

                if (kind == 3)
                {
                    // Only friends, incoming and outgoing are counted; blocked rows are neither
                    // counted nor validated here.
                    foreach (var list in new[] { social.Friends,
                            social.Incoming, social.Outgoing })
                    {
                        if (!TryRows(list, out var rows))
                            return Unavailable();
                        writer.Write((uint)rows.Count);
                    }
                }
                else
                {
                    var entries = category switch
                    {
                        0 => social.Friends,
                        1 => social.Incoming,
                        2 => social.Outgoing,
                        _ => social.Blocked,
                    };
                    if (!TryRows(entries, out var rows))
                        return Unavailable();

                    int start = 0;
                    if (cursor.Length != 0)
                    {
                        // A cursor is four hex digits of row offset, a dash and 32 upper-case hex
                        // digits of digest, 37 characters in all; any other shape is malformed
                        // rather than stale.
                        if (cursor.Length != 37 || cursor[4] != '-' ||
                            cursor.AsSpan(5)
                                .IndexOfAnyExcept("0123456789ABCDEF") >= 0 ||
                            !int.TryParse(cursor.AsSpan(0, 4),
                                NumberStyles.AllowHexSpecifier,
                                CultureInfo.InvariantCulture, out start))
                            return InvalidRequest();
                        // A well-formed cursor that points past the end, lies off a page boundary
                        // or no longer matches the digest of the current rows gets a revision
                        // error instead of a shifted page.
                        if (start == 0 || start >= rows.Count ||
                            start % PageSize != 0 ||
                            cursor != PageCursor(social, category, rows, start))
                            return WspPipe.Response.Error(
                                WspPipe.ESOCIAL_REVISION, 0);
                    }

                    // With 70 rows, offset 0 sends 32 rows and a cursor for offset 32, and offset
                    // 32 sends 32 rows and a cursor for 64. Offset 64 then sends the last 6 rows
                    // with an empty cursor.
                    int count = Math.Min(PageSize, rows.Count - start);
                    writer.Write((byte)count);
                    int end = start + count;
                    for (int i = start; i < end; i++)
                        WriteRow(writer, rows[i]);
                    WriteString(writer, end < rows.Count
                        ? PageCursor(social, category, rows, end)
                        : "");
                }

                return Finish(wire);
            }

            default:
                return null;
        }
    }

    /// <summary>
    /// Writes a count byte, then for each realm its id, name, region, host and a 16-bit port. More
    /// than 16 realms, or any invalid one, makes the whole list unavailable.
    /// </summary>
    static WspPipe.Response RealmList(IReadOnlyList<WspSession.RealmEntry>? realms)
    {
        if (realms is null || realms.Count > 16) return Unavailable();
        using var wire = new MemoryStream();
        using var writer = new BinaryWriter(wire);
        writer.Write((byte)realms.Count);
        foreach (var realm in realms)
        {
            if (realm is null || !Fits(realm.Id, 1, 32) ||
                !Fits(realm.Name, 1, 48) || !Fits(realm.Region, 0, 12) ||
                !Fits(realm.Host, 1, 253) || realm.Port is < 1 or > 65535)
                return Unavailable();
            WriteString(writer, realm.Id);
            WriteString(writer, realm.Name);
            WriteString(writer, realm.Region);
            WriteString(writer, realm.Host);
            writer.Write((ushort)realm.Port);
        }
        return Finish(wire);
    }

    /// <summary>
    /// Keeps the first row for each uid under ordinal comparison. The whole category fails on a
    /// null list or on any row that is null, has a uid outside 1 to 128 printable ASCII characters,
    /// has a name over 16, or has an unknown state. A 4097th unique row also fails it.
    /// </summary>
    static bool TryRows(GameService.SocialEntry[]? source,
        out List<GameService.SocialEntry> rows)
    {
        rows = [];
        if (source is null) return false;
        var uids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in source)
        {
            if (row is null || !Fits(row.Uid, 1, 128) ||
                !Fits(row.Name, 0, 16) || StateCode(row.State) == 255)
                return false;
            if (!uids.Add(row.Uid)) continue;
            if (rows.Count == MaxCategoryRows) return false;
            rows.Add(row);
        }
        return true;
    }

    static byte StateCode(string state) => state switch
    {
        "none" => 0,
        "incoming" => 1,
        "outgoing" => 2,
        "friends" => 3,
        "blocked" => 4,
        _ => 255,
    };

    /// <summary>
    /// Hashes the snapshot uid and revision, the category, the offset and every serialized row with
    /// SHA-256. The cursor is the offset as four hex digits, a dash, then the first 16 digest bytes
    /// in hex, so changing any input changes the cursor.
    /// </summary>
    static string PageCursor(GameService.SocialSnapshot social, byte category,
        List<GameService.SocialEntry> rows, int start)
    {
        using var material = new MemoryStream();
        using var writer = new BinaryWriter(material);
        writer.Write(social.Uid ?? "");
        writer.Write(social.Revision);
        writer.Write(category);
        writer.Write(start);
        foreach (var row in rows) WriteRow(writer, row);
        // GetBuffer avoids a copy; the span is cut to Length because the backing array can be
        // longer than the data written.
        byte[] digest = SHA256.HashData(
            material.GetBuffer().AsSpan(0, (int)material.Length));
        return start.ToString("X4", CultureInfo.InvariantCulture) + "-" +
            Convert.ToHexString(digest.AsSpan(0, 16));
    }

    static void WriteRow(BinaryWriter writer, GameService.SocialEntry row)
    {
        WriteString(writer, row.Uid);
        WriteString(writer, row.Name);
        writer.Write(StateCode(row.State));
        writer.Write((ulong)row.Rev);
    }

    static bool Fits(string? text, int min, int max)
    {
        if (text is null || text.Length < min || text.Length > max) return false;
        foreach (var ch in text) if (ch is < (char)0x20 or > (char)0x7E) return false;
        return true;
    }

    /// <summary>
    /// Writes a 16-bit character count followed by the characters. Every caller here passes
    /// printable ASCII, so the count also equals the byte count.
    /// </summary>
    static void WriteString(BinaryWriter writer, string value)
    {
        writer.Write((ushort)value.Length);
        writer.Write(value.AsSpan());
    }

    static WspPipe.Response Finish(MemoryStream body)
        => body.Length > MaxBody ? Unavailable()
            : new WspPipe.Response(body.ToArray());

    static WspPipe.Response InvalidRequest()
        => WspPipe.Response.Error(WspPipe.EINVALID_REQUEST, 0);

    static WspPipe.Response Unavailable()
        => WspPipe.Response.Error(WspPipe.EUNAVAILABLE, WspPipe.CwoeUnavailable);
}
