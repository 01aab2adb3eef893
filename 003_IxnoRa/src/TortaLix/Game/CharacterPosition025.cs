using System.Buffers.Binary;

namespace TortaLix.Game;

/// <summary>
/// A character's world position: three 48-bit coordinates packed into five
/// little-endian words.
/// </summary>
/// <remarks>
/// Each coordinate is stored as six bytes — the low 32 bits, then the high
/// 16 bits — with X, Y and Z back to back after the leading bytes the caller
/// gives; all other bytes are zero.
/// </remarks>
internal readonly record struct CharacterPosition025(ulong X, ulong Y, ulong Z)
{
    /// <summary>
    /// Plausibility check: X and Y, shifted right by 16, each lie strictly
    /// between 1024 and 4294966271, and Z fits in 36 bits.
    /// </summary>
    public bool Valid =>
        X >> 16 is > 1024UL and < 4294966271UL &&
        Y >> 16 is > 1024UL and < 4294966271UL &&
        Z >> 32 <= 15UL;

    /// <summary>
    /// The five words as they travel, little-endian per word, with the
    /// coordinates placed after the given number of leading zero bytes.
    /// </summary>
    public uint[] Words(int leadingBytes)
    {
        // The buffer holds five words (20 bytes) and the coordinates take 18, so leadingBytes must
        // be 0 to 2 or a slice below throws.
        Span<byte> bytes = stackalloc byte[20];
        // Bytes that no coordinate covers must read as zero in the output words.
        bytes.Clear();
        Put48(bytes[leadingBytes..], X);
        Put48(bytes[(leadingBytes + 6)..], Y);
        Put48(bytes[(leadingBytes + 12)..], Z);
        var words = new uint[5];
        for (var i = 0; i < words.Length; i++)
            words[i] = BinaryPrimitives.ReadUInt32LittleEndian(bytes[(4 * i)..]);
        return words;
    }

    /// <summary>
    /// Decodes up to five words laid out as <see cref="Words"/> writes them,
    /// reading the coordinates after the same number of leading bytes.
    /// </summary>
    public static CharacterPosition025 FromWords(uint[] words, int leadingBytes)
    {
        Span<byte> bytes = stackalloc byte[20];
        bytes.Clear();
        // With fewer than five words the remaining bytes stay zero, and words past the fifth are
        // ignored.
        for (var i = 0; i < Math.Min(5, words.Length); i++)
            BinaryPrimitives.WriteUInt32LittleEndian(bytes[(4 * i)..], words[i]);
        return new CharacterPosition025(
            Get48(bytes[leadingBytes..]),
            Get48(bytes[(leadingBytes + 6)..]),
            Get48(bytes[(leadingBytes + 12)..]));
    }

    private static void Put48(Span<byte> bytes, ulong value)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, (uint)value);
        BinaryPrimitives.WriteUInt16LittleEndian(
            bytes[4..], (ushort)(value >> 32));
    }

    /// <summary>
    /// Only 48 bits are read back; bits above 48 dropped by Put48 do not return.
    /// </summary>
    private static ulong Get48(ReadOnlySpan<byte> bytes) =>
        BinaryPrimitives.ReadUInt32LittleEndian(bytes) |
        ((ulong)BinaryPrimitives.ReadUInt16LittleEndian(bytes[4..]) << 32);

    /// <summary>
    /// Spawn position for an origin: the standard origins use a fixed cell,
    /// any other origin a cell derived from its value. X and Y are the cell
    /// shifted left by 16; Z is zero.
    /// </summary>
    public static CharacterPosition025 ForOrigin(uint origin)
    {
        var (x, y) = origin switch
        {
            0 => (2118149592u, 2316435336u),
            1 => (2816636824u, 2132899864u),
            16 => (2940513368u, 1203230344u),
            256 => (2275873384u, 1771280488u),
            4096 => (2953747176u, 1764196136u),
            65536 => (1328983656u, 2576297960u),
            1048576 => (1130037128u, 1529498968u),
            16777216 => (2472910952u, 3089509960u),
            268435456 => (3108056472u, 1234386680u),
            _ => CustomOriginCell(origin),
        };
        // A 32-bit cell shifted by 16 fits the 48-bit field, and X >> 16 gives back the cell that
        // Valid checks.
        return new CharacterPosition025((ulong)x << 16, (ulong)y << 16, 0UL);
    }

    /// <summary>
    /// Cell for an origin outside the table: the origin is mixed by a 64-bit
    /// hash, and each half picks a 16-aligned offset above a fixed base.
    /// </summary>
    private static (uint X, uint Y) CustomOriginCell(uint origin)
    {
        // SplitMix64 finalizer, so neighbouring origins get unrelated cells.
        ulong state = origin + 0x9E3779B97F4A7C15UL;
        state = (state ^ (state >> 30)) * 0xBF58476D1CE4E5B9UL;
        state = (state ^ (state >> 27)) * 0x94D049BB133111EBUL;
        state ^= state >> 31;
        // Offsets are at most 2147483632, so a cell lies between 1073741832 and 3221225464. That
        // cannot overflow uint and stays inside the range Valid accepts.
        return (1073741832 + ((uint)state & 0x7FFFFFF0),
                1073741832 + ((uint)(state >> 32) & 0x7FFFFFF0));
    }
}
