using System.Text;
using System.Text.Json;

namespace IxnoRa;

/// The mod loader's plan model: the player's profiles (profiles.json) and the plan CwomlApply
/// builds for each backend DLL, written out as plan.txt for loader.dll.
public static class CwomlPlan
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// profiles.json in the CWOML data folder: the saved mod selections, the active one, and the
    /// selection that was last installed into the game.
    public sealed class CwomlProfiles
    {
        public List<Profile> Profiles { get; set; } = [];
        public string? Active { get; set; }
        public string? InGameProfile { get; set; }
        public List<string>? InGameMods { get; set; }

        /// A missing file is an empty set of profiles.
        public static CwomlProfiles Load(string path) =>
            File.Exists(path) ? JsonSerializer.Deserialize<CwomlProfiles>(File.ReadAllText(path), Json) ?? new() : new();

        public void Save(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllText(path, JsonSerializer.Serialize(this, Json));
        }
    }

    /// A named selection: its mods in load-rank order.
    public sealed class Profile
    {
        public string Name { get; set; } = "";
        public List<ProfileEntry> Mods { get; set; } = [];
    }

    public sealed class ProfileEntry
    {
        public string Id { get; set; } = "";
        public bool Enabled { get; set; }
    }

    /// Rel32 and Ptr64 repoint a game reference at Offset in the blob; BlobRel32 writes, at Rva in
    /// the blob, the rel32 to the game RVA Target; Hook jumps from the game RVA Rva to the blob
    /// offset Target, over the Original bytes.
    public enum OpKind { Rel32, Ptr64, BlobRel32, Hook }

    public sealed record PlanOp(OpKind Kind, uint Rva, uint Target, uint Offset = 0, byte[]? Original = null);

    public sealed record PlanGroup(string Id, string Label, List<PlanOp> Ops);

    /// A span of game code [Start, End) that a hook overwrites.
    public sealed record PlanClaim(uint Start, uint End, string Label);

    /// One backend DLL's plan. The blob holds the interned texts and the hook stubs the loader maps
    /// beside the module.
    public sealed class ModulePlan
    {
        public readonly string Module;
        public readonly uint Timestamp;
        public readonly uint SizeOfImage;
        public List<PlanGroup> Groups = [];
        public List<PlanClaim> Claims = [];
        public List<byte> Blob = [];
        private readonly Dictionary<string, uint> _interned = [];

        public ModulePlan(string module, uint timestamp, uint sizeOfImage)
        {
            Module = module;
            Timestamp = timestamp;
            SizeOfImage = sizeOfImage;
        }

        /// The blob offset of text with its terminating NUL; the same text is stored once.
        public uint Intern(byte[] text)
        {
            var key = Convert.ToHexString(text);
            if (_interned.TryGetValue(key, out var at)) return at;
            at = (uint)Blob.Count;
            Blob.AddRange(text);
            Blob.Add(0);
            _interned[key] = at;
            return at;
        }

        /// Pads the blob to a 16-byte boundary and returns it, where the caller appends code.
        public uint Reserve()
        {
            while (Blob.Count % 16 != 0) Blob.Add(0);
            return (uint)Blob.Count;
        }

        /// Ends the blob on a 16-byte boundary.
        public void AlignEnd() => Reserve();
    }

    public sealed class Plan
    {
        public string Generator = "";
        public string GameRelease = "";
        public List<ModulePlan> Modules = [];
        public SortedDictionary<string, string> Redirects = new(StringComparer.Ordinal);

        /// plan.txt: one line per item, numbers in hex, the blob as hex rows of 32 bytes; a redirect
        /// is the game path and the file, tab-separated.
        public void Write(string path)
        {
            var sb = new StringBuilder();
            sb.Append("generator ").Append(Generator).Append('\n');
            sb.Append("release ").Append(GameRelease).Append('\n');
            foreach (var m in Modules)
            {
                sb.Append($"module {m.Module} {m.Timestamp:x8} {m.SizeOfImage:x8}\n");
                foreach (var g in m.Groups)
                {
                    sb.Append($"group {g.Id} {g.Label}\n");
                    foreach (var op in g.Ops)
                    {
                        sb.Append($"op {op.Kind.ToString().ToLowerInvariant()} {op.Rva:x8} {op.Target:x8} {op.Offset:x8}");
                        if (op.Original != null) sb.Append(' ').Append(Convert.ToHexString(op.Original).ToLowerInvariant());
                        sb.Append('\n');
                    }
                }
                foreach (var c in m.Claims) sb.Append($"claim {c.Start:x8} {c.End:x8} {c.Label}\n");
                var blob = m.Blob.ToArray();
                for (var i = 0; i < blob.Length; i += 32)
                    sb.Append("blob ").Append(Convert.ToHexString(blob, i, Math.Min(32, blob.Length - i)).ToLowerInvariant()).Append('\n');
                sb.Append("end\n");
            }
            foreach (var (game, source) in Redirects) sb.Append($"redirect {game}\t{source}\n");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllText(path, sb.ToString());
        }
    }
}
