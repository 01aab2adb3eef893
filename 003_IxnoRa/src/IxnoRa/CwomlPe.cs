using System.Text;
using System.Text.RegularExpressions;

namespace IxnoRa;

/// Reads a 64-bit PE image (the game's backend DLLs) for CwomlApply: its sections, the code and
/// data that reference a string, byte signatures, and the hook stubs written into the plan.
public static class CwomlPe
{
    /// The whole match and each capture as (offset, length) when pattern matches bytes exactly
    /// once, else null. The pattern is a .NET regex over the bytes read as Latin-1.
    public static List<(int Offset, int Length)>? MatchOnce(string pattern, byte[] bytes)
    {
        var matches = Regex.Matches(Encoding.Latin1.GetString(bytes), pattern, RegexOptions.Singleline | RegexOptions.CultureInvariant);
        if (matches.Count != 1) return null;
        return matches[0].Groups.Cast<Group>().Select(g => (g.Index, g.Length)).ToList();
    }

    public static int I32At(byte[] bytes, int offset) => BitConverter.ToInt32(bytes, offset);

    /// Inline: the text sits in the code itself. Lea: a RIP-relative lea loads its address. Data:
    /// a pointer in the data sections holds it.
    public enum SiteKind { Inline, Lea, Data }

    /// Rva is where the reference is: the lea's rel32 field or the pointer. Sized means the
    /// string's length is stored beside the reference.
    public sealed record Site(SiteKind Kind, uint Rva, bool Sized);

    public sealed record Section(string Name, uint Rva, byte[] Bytes);

    public sealed class Image
    {
        public uint Timestamp { get; }
        public uint SizeOfImage { get; }
        public readonly ulong ImageBase;
        public readonly List<Section> Sections = [];

        public Image(byte[] bytes, string fileName)
        {
            var pe = bytes.Length >= 64 && bytes[0] == 'M' && bytes[1] == 'Z' ? BitConverter.ToInt32(bytes, 0x3C) : -1;
            if (pe < 0 || pe + 24 > bytes.Length || BitConverter.ToUInt32(bytes, pe) != 0x00004550)
                throw new InvalidDataException($"{fileName} is not a PE image");
            var sectionCount = BitConverter.ToUInt16(bytes, pe + 6);
            Timestamp = BitConverter.ToUInt32(bytes, pe + 8);
            var optional = pe + 24;
            var optionalSize = BitConverter.ToUInt16(bytes, pe + 20);
            if (BitConverter.ToUInt16(bytes, optional) != 0x20B) throw new InvalidDataException($"{fileName} is not a 64-bit PE image");
            ImageBase = BitConverter.ToUInt64(bytes, optional + 24);
            SizeOfImage = BitConverter.ToUInt32(bytes, optional + 56);
            for (var i = 0; i < sectionCount; i++)
            {
                var h = optional + optionalSize + 40 * i;
                var name = Encoding.ASCII.GetString(bytes, h, 8).TrimEnd('\0');
                var virtualSize = BitConverter.ToUInt32(bytes, h + 8);
                var rva = BitConverter.ToUInt32(bytes, h + 12);
                var rawSize = (int)BitConverter.ToUInt32(bytes, h + 16);
                var raw = (int)BitConverter.ToUInt32(bytes, h + 20);
                var size = Math.Min(Math.Min(rawSize, virtualSize == 0 ? rawSize : (int)virtualSize), Math.Max(0, bytes.Length - raw));
                Sections.Add(new Section(name, rva, bytes[raw..(raw + size)]));
            }
        }

        /// The RVA of every occurrence of needle in the named sections, or in all of them.
        public List<uint> FindBytes(byte[] needle, params string[] sections)
        {
            var found = new List<uint>();
            foreach (var s in Sections.Where(s => sections.Length == 0 || sections.Contains(s.Name)))
            {
                var span = s.Bytes.AsSpan();
                for (int at = 0, i; (i = span[at..].IndexOf(needle)) >= 0; at += i + 1) found.Add(s.Rva + (uint)(at + i));
            }
            return found;
        }

        public (uint Rva, byte[] Bytes)? SectionData(string name) =>
            Sections.FirstOrDefault(s => s.Name == name) is { } s ? (s.Rva, s.Bytes) : null;
    }

    /// Every RIP-relative lea in .text and every 8-byte-aligned pointer into the image in .rdata
    /// and .data, by the RVA they point at.
    public sealed class RefIndex
    {
        private readonly Dictionary<uint, List<uint>> _leas = [];
        private readonly Dictionary<uint, List<uint>> _pointers = [];

        public static RefIndex Build(Image image)
        {
            var index = new RefIndex();
            if (image.SectionData(".text") is (uint textRva, byte[] code))
            {
                // 48/4C 8D /r with mod 00 and rm 101: lea r64, [rip + disp32]
                for (var i = 0; i + 7 <= code.Length; i++)
                {
                    if ((code[i] != 0x48 && code[i] != 0x4C) || code[i + 1] != 0x8D || (code[i + 2] & 0xC7) != 0x05) continue;
                    var field = textRva + (uint)i + 3;
                    Add(index._leas, (uint)(field + 4 + I32At(code, i + 3)), field);
                }
            }
            foreach (var s in image.Sections.Where(s => s.Name is ".rdata" or ".data"))
            {
                for (var i = (int)((8 - s.Rva % 8) % 8); i + 8 <= s.Bytes.Length; i += 8)
                {
                    var value = BitConverter.ToUInt64(s.Bytes, i);
                    if (value >= image.ImageBase && value < image.ImageBase + image.SizeOfImage)
                        Add(index._pointers, (uint)(value - image.ImageBase), s.Rva + (uint)i);
                }
            }
            return index;
        }

        private static void Add(Dictionary<uint, List<uint>> map, uint target, uint site)
        {
            if (!map.TryGetValue(target, out var list)) map[target] = list = [];
            list.Add(site);
        }

        /// The references to each copy of text (with its terminating NUL) in .rdata and .data,
        /// keyed by the copy's RVA; copies nothing references are left out. A copy of text of 4 or
        /// more bytes inside .text is an Inline site, keyed by its own RVA.
        public Dictionary<uint, List<Site>> StringSites(Image image, byte[] text)
        {
            var sites = new Dictionary<uint, List<Site>>();
            var code = image.SectionData(".text");
            foreach (var rva in image.FindBytes([.. text, 0], ".rdata", ".data"))
            {
                var list = new List<Site>();
                foreach (var field in _leas.GetValueOrDefault(rva) ?? [])
                    list.Add(new Site(SiteKind.Lea, field, code is (uint cr, byte[] cb) && MovNear(cb, (int)(field - cr), text.Length)));
                foreach (var ptr in _pointers.GetValueOrDefault(rva) ?? [])
                    list.Add(new Site(SiteKind.Data, ptr, LengthAfter(image, ptr, text.Length)));
                if (list.Count > 0) sites[rva] = list;
            }
            if (text.Length >= 4)
                foreach (var rva in image.FindBytes(text, ".text")) sites[rva] = [new Site(SiteKind.Inline, rva, false)];
            return sites;
        }

        /// A mov r32, imm32 of the length within 16 bytes of the lea field at offset.
        private static bool MovNear(byte[] code, int offset, int length)
        {
            for (var j = Math.Max(0, offset - 16); j <= Math.Min(code.Length - 5, offset + 20); j++)
                if (code[j] >= 0xB8 && code[j] <= 0xBF && I32At(code, j + 1) == length) return true;
            return false;
        }

        /// The qword after the pointer is the length, as in a (pointer, length) pair.
        private static bool LengthAfter(Image image, uint ptr, int length)
        {
            var s = image.Sections.FirstOrDefault(s => ptr >= s.Rva && ptr + 16 <= s.Rva + s.Bytes.Length);
            return s != null && BitConverter.ToUInt64(s.Bytes, (int)(ptr - s.Rva) + 8) == (ulong)length;
        }
    }

    /// Machine code from hex, with its rel32 fields filled in before it goes into the blob.
    public sealed class Stub
    {
        private readonly byte[] _code;

        public Stub(string hex)
        {
            _code = Convert.FromHexString(hex);
        }

        public int Size => _code.Length;

        /// Writes opcode at `at`, then the rel32 from the end of the instruction to target.
        public void Lea(byte[] opcode, int at, int target)
        {
            opcode.CopyTo(_code, at);
            BitConverter.GetBytes(target - (at + opcode.Length + 4)).CopyTo(_code, at + opcode.Length);
        }

        /// The stub offset of a rel32 field, which must lie inside the stub.
        public uint At(int offset) =>
            offset >= 0 && offset + 4 <= _code.Length ? (uint)offset : throw new ArgumentOutOfRangeException(nameof(offset));

        public byte[] IntoBytes() => (byte[])_code.Clone();
    }
}
