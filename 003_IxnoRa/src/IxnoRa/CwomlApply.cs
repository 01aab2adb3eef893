using System.Text;
using System.Text.Json;

namespace IxnoRa;

/// Applies the player's enabled CWOML mods to an installed game. It resolves load order,
/// dependencies and conflicts, and turns text patches, tooltip lines and file overrides into
/// plan.txt. It then installs the mod loader as dbghelp.dll next to the game; cwoml.txt names
/// the data folder.
///
/// mod.json is { schema 1, id, name, version, priority, loader, game: { releases, strict },
/// dependencies: { id: "1.2.3" | ">=1.2.3" | "*" }, conflicts, loadAfter, files, text,
/// textFiles, tooltips }. Unknown fields are ignored. The client cannot apply sounds,
/// pickupSounds, soundPitch, groundModels or code. A mod that uses them gets a warning, and
/// its other parts still load.
public static class CwomlApply
{
    /// The loader version that a manifest's "loader" requirement is checked against.
    public const string LoaderVersion = "0.8.0";

    /// Text that marks a DLL as the mod loader.
    public const string Marker = "CwomlLoaderInfo";

    /// <summary>
    /// Byte signature matched inside .text by CwomlPe.MatchOnce. PlanTips reads capture 1 as the span to
    /// overwrite and capture 2 as the jump displacement, so the groups must stay in that order.
    /// </summary>
    private const string TooltipSite = "\\x42\\xc6\\x04\\x36\\x00(\\x84\\xdb\\x0f\\x84(....))\\x48\\x89\\xf9\\xb2\\x01\\xe8";

    /// <summary>
    /// Hook stub machine code as hex. PlanTips writes into it at fixed offsets (0, 118, 123), so
    /// any change to these bytes must move those offsets with it.
    /// </summary>
    private const string TooltipStubHex = "4c8d0d000000008b078b5704418b0983f9ff745e3bc87554418b490483f9ff74043bca7547496349084903c94c8b86800000004d85c0740e4983f87e732e42c604060a49ffc0448a114584d274124983f87e770c4688140648ffc149ffc0ebe642c60406004c8986800000004983c10ceb9a84db0f84cccccccce9dddddddd";

    /// <summary>Text on one line: backslash, quote, newline, carriage return and tab become
    /// two-character escapes, and every other character outside printable ASCII becomes
    /// `\u{hex}`. Text longer than limit is cut and ends in "...".</summary>
    public static string OneLine(string text, int limit)
    {
        var sb = new StringBuilder();
        foreach (var c in text)
        {
            switch (c)
            {
                case '\\': sb.Append("\\\\"); break;
                case '"': sb.Append("\\\""); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < 32 || c > 126) sb.Append("\\u{").Append(((int)c).ToString("x")).Append('}');
                    else sb.Append(c);
                    break;
            }
        }
        var s = sb.ToString();
        // With limit 10, a 12-character result keeps 7 characters plus "...". Below limit 3 the
        // result is just "...".
        return s.Length <= limit ? s : s[..Math.Max(0, limit - 3)] + "...";
    }

    private static bool ValidId(string id)
    {
        var n = id.Length;
        // Ids are 1 to 64 characters of a-z, 0-9, '_', '.' and '-', and never start with '_', '.'
        // or '-'.
        if (n < 1 || n > 64) return false;
        if (id[0] == '_' || id[0] == '.' || id[0] == '-') return false;
        return id.All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c == '_' || c == '.' || c == '-');
    }

    private static int[]? ParseVersion(string? s)
    {
        if (string.IsNullOrEmpty(s)) return null;
        var parts = s.Split('.');
        // Missing parts count as 0, so "1.2" is 1.2.0. More than three parts, empty parts and
        // negative parts give null.
        if (parts.Length > 3) return null;
        var v = new int[3];
        for (var i = 0; i < parts.Length; i++)
        {
            if (!int.TryParse(parts[i], out v[i]) || v[i] < 0) return null;
        }
        return v;
    }

    /// `>=a.b.c`, `a.b.c`, `=a.b.c`, `*`.
    private static bool? Satisfies(int[] v, string spec)
    {
        spec = spec.Trim();
        // An empty spec accepts any version.
        if (spec == "*" || spec == "") return true;
        if (spec.StartsWith(">="))
        {
            var m = ParseVersion(spec[2..]);
            if (m != null) return Cmp(v, m) >= 0;
        }
        // If ">=" is followed by an unparseable version, the leading '>' survives TrimStart and
        // this also yields null. null means an invalid requirement.
        var c = ParseVersion(spec.TrimStart('='));
        return c == null ? null : Cmp(v, c) == 0;
    }

    /// <summary>
    /// Both arrays must have three parts, which ParseVersion and Mod.Version always have.
    /// </summary>
    private static int Cmp(int[] a, int[] b) =>
        a[0] != b[0] ? a[0].CompareTo(b[0]) : a[1] != b[1] ? a[1].CompareTo(b[1]) : a[2].CompareTo(b[2]);

    /// The string value of a property, or null when it is missing or not a string.
    private static string? StrOf(JsonElement e, string key) =>
        e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// Every mod folder under modsDir that has a mod.json, in folder name order. Folders whose
    /// names start with _ or . are skipped.
    public static List<Mod> Load(string modsDir)
    {
        var mods = new List<Mod>();
        if (!Directory.Exists(modsDir)) return mods;
        // Folders are sorted so that the later folder in this order is the one marked as a
        // duplicate.
        foreach (var dir in Directory.GetDirectories(modsDir).OrderBy(d => d))
        {
            var name = Path.GetFileName(dir);
            if (name.StartsWith('_') || name.StartsWith('.')) continue;
            var manifest = Path.Combine(dir, "mod.json");
            if (!File.Exists(manifest)) continue;
            var found = new Mod { Dir = dir, Id = name, Name = name };
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(manifest).TrimStart('\uFEFF'));
                // Cloned so the manifest outlives the disposed JsonDocument.
                var root = doc.RootElement.Clone();
                // A non-object root goes through the catch, so the error is "Unreadable mod.json"
                // and Manifest keeps its default (Undefined) kind.
                if (root.ValueKind != JsonValueKind.Object) throw new Exception("mod.json must be a JSON object");
                found.Manifest = root;
                // A non-integer schema such as 1.5 makes GetInt64 throw, so it also ends up as an
                // unreadable manifest.
                if (!root.TryGetProperty("schema", out var schema) || schema.ValueKind != JsonValueKind.Number || schema.GetInt64() != 1)
                    found.Errors.Add(new Notice("Unsupported manifest schema").With("Supported", 1));
                var id = StrOf(root, "id");
                if (!string.IsNullOrEmpty(id) && ValidId(id)) found.Id = id;
                else
                {
                    found.Errors.Add(new Notice("Invalid id").With("Allowed", "a-z 0-9 . _ -"));
                    // An invalid id is still used so that notices and the duplicate check name it.
                    // A missing id keeps the folder name.
                    if (!string.IsNullOrEmpty(id)) found.Id = id;
                }
                found.Name = StrOf(root, "name") ?? found.Id;
                var version = ParseVersion(StrOf(root, "version"));
                // On a bad version Version stays 0.0.0, but the error keeps the mod inactive.
                if (version != null) found.Version = version;
                else found.Errors.Add(new Notice("Invalid version").With("Expected", "1.2.3"));
                if (root.TryGetProperty("priority", out var priority))
                {
                    // TryGetInt64 rejects fractions and values outside long.
                    if (priority.ValueKind == JsonValueKind.Number && priority.TryGetInt64(out var p)) found.Priority = p;
                    else found.Errors.Add(new Notice("Invalid priority").With("Expected", "an integer"));
                }
            }
            catch (Exception ex) { found.Errors.Add(new Notice("Unreadable mod.json").With("Reason", OneLine(ex.Message, 120))); }
            // Only a mod with no errors of its own is flagged. The earlier folder counts even if
            // it has errors, so later duplicates never stay active.
            if (found.Active && mods.Any(m => m.Id == found.Id))
            {
                var other = mods.First(m => m.Id == found.Id);
                found.Errors.Add(new Notice("Duplicate id").With("Also in", Path.GetFileName(other.Dir)));
            }
            mods.Add(found);
        }
        return mods;
    }

    /// Takes each mod's enable state and rank from the active profile, or from the first
    /// profile when there is no active one. Mods the profile does not list come last and
    /// stay off.
    public static void ApplyProfile(List<Mod> mods, CwomlPlan.CwomlProfiles profiles)
    {
        // With no profiles at all, entries is empty and every mod ends up off with rank 0.
        var profile = profiles.Profiles.FirstOrDefault(p => p.Name == profiles.Active) ?? profiles.Profiles.FirstOrDefault();
        var entries = profile?.Mods ?? new List<CwomlPlan.ProfileEntry>();
        foreach (var m in mods)
        {
            // If the profile lists an id twice, the first entry counts.
            var i = entries.FindIndex(e => e.Id == m.Id);
            if (i >= 0)
            {
                m.Rank = i;
                m.Enabled = entries[i].Enabled;
            }
            else
            {
                // entries.Count places every unlisted mod after all listed ones.
                m.Rank = entries.Count;
                m.Enabled = false;
            }
        }
    }

    /// One mod folder's manifest, parsed leniently: unknown fields are ignored, and bad or
    /// missing fields get defaults with the problem recorded.
    public sealed class Mod
    {
        public string Dir = "";
        public string Id = "";
        public string Name = "";
        public int[] Version = new int[3];
        public long Priority;
        public JsonElement Manifest;
        public readonly List<Notice> Errors = [];
        public readonly List<Notice> Warnings = [];
        public bool Enabled = true;

        /// Position in the active profile's list. Mods not listed there come last.
        public int Rank;

        /// <summary>
        /// Any error, including one added by Resolve, takes the mod out of every later step.
        /// </summary>
        public bool Active => Enabled && Errors.Count == 0;

        public string VersionString => string.Join(".", Version);

        /// <summary>
        /// TryGetProperty throws on a non-object element, and a manifest that failed to load stays
        /// Undefined, so its kind is checked first.
        /// </summary>
        public JsonElement[] List(string key) =>
            Manifest.ValueKind == JsonValueKind.Object && Manifest.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Array
                ? v.EnumerateArray().ToArray()
                : [];

        public Dictionary<string, JsonElement>? Object(string key) =>
            Manifest.ValueKind == JsonValueKind.Object && Manifest.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Object
                ? v.EnumerateObject().ToDictionary(p => p.Name, p => p.Value)
                : null;

        /// An existing file under Dir. The method returns null for anything that resolves
        /// outside the mod folder.
        public string? File(string relative)
        {
            try
            {
                // The separator is appended so that a sibling such as "abcd" does not pass as
                // inside "abc", and so that the folder itself is rejected. A rooted relative path
                // replaces Dir in Combine and fails this check too.
                var root = Path.GetFullPath(Dir);
                var p = Path.GetFullPath(Path.Combine(Dir, relative));
                if (!p.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return null;
                return System.IO.File.Exists(p) ? p : null;
            }
            catch { return null; }
        }
    }

    /// A titled notice with named fields, shown as "Title (Key value, ...)".
    public sealed class Notice
    {
        public string Title;
        public readonly List<(string K, string V)> Fields = [];

        public Notice(string title)
        {
            Title = title;
        }

        public Notice With(string k, object? v) { Fields.Add((k, v?.ToString() ?? "")); return this; }

        public override string ToString() =>
            Fields.Count == 0 ? Title : $"{Title} ({string.Join(", ", Fields.Select(f => f.K + " " + f.V))})";
    }

    /// One original text and the value the enabled mods made of it.
    public sealed class TextEntry
    {
        public string Original = "";
        public string Value = "";
        public string? Singular;
        public readonly List<(string OwnerId, string Op)> History = [];
        public readonly List<string> Setters = [];
        public Fit Fit;
    }

    /// <summary>
    /// The declaration order is the strength order that Max compares, so reordering the members
    /// changes which fit wins.
    /// </summary>
    public enum Fit
    {
        Strict,
        Pad,
        Force,
    }

    /// One module's plan build: text sums, tooltips.
    public sealed class ModuleBuild
    {
        public CwomlPe.Image Image = null!;
        public CwomlPe.RefIndex Refs = null!;
        public CwomlPlan.ModulePlan Plan = null!;
        public string Backend = "";
    }

    private static Fit Max(Fit a, Fit b) => (Fit)Math.Max((int)a, (int)b);

    /// Latin-1 bytes of s, or null when a character is above U+00FF.
    private static byte[]? Latin1(string s)
    {
        // One byte per char, with U+00E9 becoming 0xE9. Surrogate halves are above 255 and give
        // null.
        var b = new byte[s.Length];
        for (var i = 0; i < s.Length; i++)
        {
            var c = s[i];
            if (c > 255) return null;
            b[i] = (byte)c;
        }
        return b;
    }

    /// <summary>
    /// 64-bit FNV-1a of the original, masked to its low 40 bits and printed as 10 hex digits after
    /// "text:".
    /// </summary>
    private static string GroupId(byte[] original)
    {
        ulong h = 14695981039346656037UL;
        foreach (var c in original) h = (h ^ c) * 1099511628211UL;
        return $"text:{h & 0xFFFFFFFFFF:x10}";
    }

    /// Plans every text entry for one backend build. Each place that references the original
    /// string is repointed to the interned replacement. Returns the number of entries planned
    /// for this build.
    public static int PlanText(ModuleBuild module, List<TextEntry> entries, Report report)
    {
        var planned = 0;
        foreach (var e in entries)
        {
            if (PlanOneText(module, e, report)) planned++;
        }
        return planned;
    }

    private static bool PlanOneText(ModuleBuild module, TextEntry entry, Report report)
    {
        var backend = module.Backend;
        var owners = entry.History.Select(h => h.OwnerId).Distinct().ToList();
        var single = entry.Singular == null ? "" : $" (\"{OneLine(entry.Singular, 30)}\" after 1)";
        var label = $"\"{OneLine(entry.Original, 40)}\" -> \"{OneLine(entry.Value, 60)}\"{single} [{string.Join("+", owners)}]";
        var original = Latin1(entry.Original);
        var value = Latin1(entry.Value);
        var singular = entry.Singular == null ? null : Latin1(entry.Singular);
        if (original == null || value == null || (entry.Singular != null && singular == null))
        {
            report.Warn($"{backend}: {label}: only Latin-1 text can be patched; skipped");
            return false;
        }
        // This only warns; the text is still patched.
        if (value.Any(c => c < 32 || c > 126) || singular != null && singular.Any(c => c < 32 || c > 126))
            report.Warn($"{backend}: {label}: contains characters outside printable ASCII; the game fonts only have ASCII glyphs");

        var sites = module.Refs.StringSites(module.Image, original);
        if (sites.Count == 0)
        {
            // the terminating NUL keeps the search to whole strings
            var probe = original.Concat(new byte[] { 0 }).ToArray();
            // Only used to choose the message: absent from the build, or present but unreferenced.
            var raw = module.Image.FindBytes(probe, ".rdata", ".data");
            var note = raw.Count == 0 ? "is not in this build" : "exists but nothing references it directly (may be inlined into code)";
            report.Warn($"{backend}: {label}: original string {note}; skipped (needs the official app for inlined text)");
            return false;
        }
        // singular is never applied here. If only singular differed from the original, there is
        // nothing left to patch.
        if (entry.Singular != null)
        {
            report.Warn($"{backend}: {label}: \"singular\" only works for short text the game appends after a number; ignored");
            if (value.SequenceEqual(original)) return false;
        }

        var all = sites.Values.SelectMany(s => s).ToList();
        var inline = all.Count(s => s.Kind == CwomlPe.SiteKind.Inline);
        var materialized = all.Count(s => s.Kind != CwomlPe.SiteKind.Inline);
        var checks = all.Count(s => s.Kind != CwomlPe.SiteKind.Inline && s.Sized);
        if (materialized == 0)
        {
            report.Warn($"{backend}: {label}: the compiler inlined this string into code; it cannot be repointed; skipped");
            return false;
        }
        // A length mismatch only matters when some reference looks length-checked. Under pad, a
        // 5-character "Sword" replaced by "Axe" becomes "Axe" plus two spaces, and "Longsword"
        // becomes "Longs".
        if (checks > 0 && value.Length != original.Length)
        {
            if (entry.Fit == Fit.Pad)
            {
                if (value.Length > original.Length)
                {
                    report.Warn($"{backend}: {label}: truncated to {original.Length} characters (fit=pad)");
                    value = value[..original.Length];
                }
                else
                {
                    var padded = new byte[original.Length];
                    Array.Copy(value, padded, value.Length);
                    for (var i = value.Length; i < padded.Length; i++) padded[i] = (byte)' ';
                    value = padded;
                }
            }
            else if (entry.Fit != Fit.Force)
            {
                report.Warn($"{backend}: {label}: {checks} of {materialized} reference(s) appear to hard-code the length {original.Length}; " +
                    $"make the replacement exactly {original.Length} characters, or set \"fit\": \"pad\" (pad/truncate) or \"force\"; skipped");
                return false;
            }
        }
        if (inline > 0) report.Warn($"{backend}: {label}: {inline} inlined use(s) keep the original text");
        // Interned after fitting, so the padded or truncated bytes are what the sites point to.
        var offset = module.Plan.Intern(value);
        var ops = new List<CwomlPlan.PlanOp>();
        foreach (var (rva, list) in sites)
        {
            foreach (var site in list)
            {
                // A lea site gets a rel32 op and a data pointer gets a 64-bit pointer op. Both
                // target the same interned offset.
                switch (site.Kind)
                {
                    case CwomlPe.SiteKind.Lea:
                        ops.Add(new CwomlPlan.PlanOp(CwomlPlan.OpKind.Rel32, site.Rva, rva, offset));
                        break;
                    case CwomlPe.SiteKind.Data:
                        ops.Add(new CwomlPlan.PlanOp(CwomlPlan.OpKind.Ptr64, site.Rva, rva, offset));
                        break;
                }
            }
        }
        // The group id comes from the original bytes, so the same text gets the same id in every
        // build.
        module.Plan.Groups.Add(new CwomlPlan.PlanGroup(GroupId(original), label, ops));
        return true;
    }

    /// File overrides come from each enabled mod's `"files": { "<game path>": "<file in the
    /// mod folder>" }`. They are keyed by the normalised game path, and later mods replace
    /// earlier ones with a report line. A .cub target is checked as a model. When the mod's
    /// source file is not a .cub, it is converted into the converted folder under a
    /// content-hash name.
    public static SortedDictionary<string, FileOverride> CollectFiles(string gameRoot, List<Mod> mods,
        List<int> order, string converted, Report report)
    {
        // Ordinal sorting keeps the redirects in plan.txt in a fixed order.
        var files = new SortedDictionary<string, FileOverride>(StringComparer.Ordinal);
        foreach (var idx in order)
        {
            var m = mods[idx];
            var id = m.Id;
            var map = m.Object("files");
            if (m.Manifest.ValueKind == JsonValueKind.Object && m.Manifest.TryGetProperty("files", out var filesValue) &&
                filesValue.ValueKind != JsonValueKind.Object && filesValue.ValueKind != JsonValueKind.Null)
                report.Warn($"{id}: \"files\" must be an object of game path to mod file; ignored");
            if (map == null) continue;
            foreach (var (key, valueEl) in map)
            {
                // Normalising makes "Data\Sprite.CUB" and "./data/sprite.cub" the same key, so a
                // later mod can override an earlier one.
                var gamePath = GameKey(key);
                if (gamePath == null) { report.Warn($"{id}: \"{key}\" is not an overridable game-relative path; skipped"); continue; }
                // A non-string value becomes "", which resolves to the mod folder itself and fails
                // the File check.
                var value = valueEl.ValueKind == JsonValueKind.String ? valueEl.GetString() ?? "" : "";
                var src = m.File(value);
                if (src == null) { report.Warn($"{id}: replacement \"{value}\" is missing or outside the mod folder; skipped"); continue; }
                if (gamePath.EndsWith(".cub"))
                {
                    try
                    {
                        var model = VoxModel.Load(src);
                        // The game loads at most 131072 cells: 64x64x32 passes and 64x64x33 does
                        // not.
                        if (model.Cells() > 131072)
                        { report.Warn($"{id}: \"{value}\" is not a usable model ({model.Size[0]}x{model.Size[1]}x{model.Size[2]} is more than the 131072 cells the game loads); skipped"); continue; }
                        var keyed = model.Keyed();
                        if (keyed > 0) report.Warn($"{id}: \"{value}\": {keyed} voxel(s) are pure red, green or blue, which the game leaves out of a model; use a slightly different colour");
                        // A .cub source is used as is. Anything else has been parsed as .vox and
                        // is written out as .cub.
                        if (!src.EndsWith(".cub", StringComparison.OrdinalIgnoreCase))
                        {
                            var bytes = model.ToCub();
                            // Naming by content hash lets identical conversions reuse one file.
                            var outFile = Path.Combine(converted, ContentHash(bytes) + ".cub");
                            Directory.CreateDirectory(converted);
                            File.WriteAllBytes(outFile, bytes);
                            src = outFile;
                        }
                    }
                    catch (Exception ex) { report.Warn($"{id}: \"{value}\" is not a usable model ({OneLine(ex.Message, 100)}); skipped"); continue; }
                }
                // This only warns; the override is still kept.
                if (!File.Exists(Path.Combine(gameRoot, gamePath.Replace('/', Path.DirectorySeparatorChar))))
                    report.Warn($"{id}: the game has no file \"{gamePath}\"; the override will only matter if the game asks for it");
                // The order is load order, so the later mod's file replaces the earlier one.
                if (files.TryGetValue(gamePath, out var previous))
                    report.Warn($"file conflict on {gamePath}: {previous.Owner} and {id}; {id} wins");
                files[gamePath] = new FileOverride(src, id);
            }
        }
        return files;
    }

    /// The normalised game path: `\` becomes `/`, the path is lowercased and any leading `./`
    /// is stripped. The result is null for empty, rooted, drive or `..` paths and for
    /// .dll/.exe files.
    private static string? GameKey(string target)
    {
        var s = target.Replace('\\', '/').ToLowerInvariant();
        while (s.StartsWith("./")) s = s[2..];
        // Rejects empty paths, rooted paths, any path with a ':' (drives included) and any path
        // with a ".." segment.
        var relative = s.Length == 0 || s.StartsWith('/') || s.Contains(':') ||
            s.Split('/').Any(p => p == "..");
        // Overrides may never replace .dll or .exe files.
        var isCode = s.EndsWith(".dll") || s.EndsWith(".exe");
        return relative || isCode ? null : s;
    }

    /// 64-bit FNV-1a of the bytes, lowercase hex.
    private static string ContentHash(byte[] data)
    {
        // The same FNV-1a as GroupId, but all 64 bits as 16 hex digits.
        ulong h = 14695981039346656037UL;
        foreach (var b in data) h = (h ^ b) * 1099511628211UL;
        return h.ToString("x16");
    }

    public sealed record FileOverride(string Source, string Owner);

    public sealed record TipLine(uint Type, uint? Subtype, byte[] Text, string Owner);

    /// Every enabled mod's tooltip lines in load order. Bad entries and exact repeats are
    /// skipped. A warning is added where the lines for one type and subtype come to more than
    /// 72 characters.
    public static List<TipLine> CollectTips(List<Mod> mods, List<int> order, Report report)
    {
        var all = new List<TipLine>();
        foreach (var idx in order)
        {
            var m = mods[idx];
            foreach (var e in m.List("tooltips"))
            {
                if (e.ValueKind != JsonValueKind.Object ||
                    !e.TryGetProperty("type", out var typeVal) || typeVal.ValueKind != JsonValueKind.Number || !typeVal.TryGetUInt32(out var type) ||
                    !e.TryGetProperty("line", out var line) || line.ValueKind != JsonValueKind.String)
                { m.Warnings.Add(new Notice("Tooltip entry ignored").With("Entry", OneLine(e.ToString(), 70)).With("Reason", "an entry is an object with type and line")); continue; }
                uint? subtype = null;
                // An absent or null subtype means none. In the table it is written as
                // uint.MaxValue.
                if (e.TryGetProperty("subtype", out var subtypeVal) && subtypeVal.ValueKind != JsonValueKind.Null)
                {
                    // a manifest number: reject it when it is not a whole number in a uint32 range,
                    // not cast
                    if (subtypeVal.ValueKind != JsonValueKind.Number || !subtypeVal.TryGetUInt32(out var n))
                    { m.Warnings.Add(new Notice("Tooltip entry ignored").With("Entry", OneLine(e.ToString(), 70)).With("Reason", "subtype must be a whole number")); continue; }
                    subtype = n;
                }
                var text = Encoding.ASCII.GetBytes(line.GetString() ?? "");
                // Empty lines and control characters, newlines included, are rejected.
                if (text.Length == 0 || text.Any(c => c < 32 || c > 126))
                { m.Warnings.Add(new Notice("Tooltip entry ignored").With("Entry", OneLine(e.ToString(), 70)).With("Reason", "line must be printable ASCII, one line per entry")); continue; }
                if (text.Length > 60)
                { m.Warnings.Add(new Notice("Tooltip entry ignored").With("Entry", OneLine(e.ToString(), 70)).With("Reason", "line is longer than 60 characters")); continue; }
                // An exact repeat across mods is dropped, and the first owner is kept.
                if (all.Any(l => l.Type == type && l.Subtype == subtype && text.SequenceEqual(l.Text))) continue;
                all.Add(new TipLine(type, subtype, text, m.Id));
            }
        }
        // Only type and subtype pairs that some line names explicitly are totalled. Lines without
        // a subtype count toward each of them.
        foreach (var (type, subtype) in all.Where(l => l.Subtype != null).Select(l => (l.Type, l.Subtype!.Value)).Distinct().OrderBy(t => t))
        {
            // Each line costs its length plus one. Two 35-character lines come to 72 and pass; two
            // 36-character lines come to 74 and warn.
            var n = all.Where(l => l.Type == type && (l.Subtype == null || l.Subtype == subtype)).Sum(l => l.Text.Length + 1);
            if (n > 72) report.Warn($"tooltip lines for item type {type} subtype {subtype} total more than 72 characters; the game may drop its own hint lines");
        }
        return all;
    }

    /// Hooks the tooltip hint builder in one backend build so that it also draws the mod
    /// tooltip lines. The hooked `test bl,bl; je` is found by signature and must sit within
    /// 1024 bytes before a lea of "M1 EQUIP". It is redirected to a stub followed by a table of
    /// (type, subtype, text) records. Returns the number of lines added for this build.
    public static int PlanTips(ModuleBuild module, List<TipLine> lines, Report report)
    {
        var backend = module.Backend;
        // With no lines, nothing is claimed, hooked or added to the blob.
        if (lines.Count == 0) return 0;
        var text = module.Image.SectionData(".text");
        if (text == null) { report.Warn($"{backend}: could not locate the tooltip hint builder in this build; tooltip lines skipped"); return 0; }
        var (sectionRva, bytes) = text.Value;
        var sig = CwomlPe.MatchOnce(TooltipSite, bytes);
        // At least the whole match and both captures are needed; anything less means this build is
        // not recognised.
        if (sig == null || sig.Count < 3) { report.Warn($"{backend}: could not locate the tooltip hint builder in this build; tooltip lines skipped"); return 0; }
        var (siteOff, siteLen) = sig[1];
        var (jumpOff, _) = sig[2];
        var callerSite = sectionRva + (uint)siteOff;
        // A lea of "M1 EQUIP" within the 1024 bytes after the site confirms that the signature
        // matched the hint builder and not some other code.
        var equipLeaNear = module.Refs.StringSites(module.Image, Encoding.ASCII.GetBytes("M1 EQUIP"))
            .Values.SelectMany(v => v).Any(s => s.Kind == CwomlPe.SiteKind.Lea && callerSite < s.Rva && s.Rva < callerSite + 1024);
        if (!equipLeaNear) { report.Warn($"{backend}: could not locate the tooltip hint builder in this build; tooltip lines skipped"); return 0; }
        // The jump target is rebuilt as callerSite + 8 plus the rel32 read at capture 2, so the
        // signature must keep that capture at the same distance from the start of the site.
        var jumpTarget = callerSite + 8 + (uint)CwomlPe.I32At(bytes, jumpOff);
        // The overwritten bytes are kept and passed to the Hook op.
        var original = bytes[siteOff..(siteOff + siteLen)];
        var offsets = lines.Select(l => module.Plan.Intern(l.Text)).ToList();
        var stubOffset = module.Plan.Reserve();
        var stub = new CwomlPe.Stub(TooltipStubHex);
        // lea r9,[table]: the table follows the stub
        stub.Lea(new byte[] { 0x4C, 0x8D, 0x0D }, 0, stub.Size);
        var jumpField = stub.At(118);
        var resumeField = stub.At(123);
        // data table: one record per line, then the terminator
        var table = new List<byte>();
        for (var i = 0; i < lines.Count; i++)
        {
            // Each record is 12 bytes: u32 type, u32 subtype (uint.MaxValue when none), then an
            // i32 from the record's own start to the interned text. For example, with stubOffset 0x1000
            // and a stub of 0x100 bytes, the second record sits at 0x110C, and text at 0x2000 is
            // stored as 0xEF4. This sum assumes the stub is placed at stubOffset and the table directly
            // after it, so both must be appended to Blob back to back.
            var recAddr = (int)stubOffset + stub.Size + table.Count;
            table.AddRange(BitConverter.GetBytes(lines[i].Type));
            table.AddRange(BitConverter.GetBytes(lines[i].Subtype ?? uint.MaxValue));
            table.AddRange(BitConverter.GetBytes(unchecked((int)(offsets[i] - recAddr))));
        }
        // After the last record, a lone uint.MaxValue takes the place of the next type and ends
        // the table.
        table.AddRange(BitConverter.GetBytes(uint.MaxValue));
        module.Plan.Blob.AddRange(stub.IntoBytes());
        module.Plan.Blob.AddRange(table);
        for (var i = 0; i < 16; i++) module.Plan.Blob.Add(0);
        var hookEnd = callerSite + (uint)original.Length;
        module.Plan.Claims.Add(new CwomlPlan.PlanClaim(callerSite, hookEnd, "tooltip lines"));
        var owners = lines.Select(l => l.Owner).Distinct().ToList();
        // The stub's two rel32 fields are aimed at the original jump target and at hookEnd, the
        // first byte after the overwritten span.
        module.Plan.Groups.Add(new CwomlPlan.PlanGroup("tooltips",
            $"{lines.Count} tooltip line(s) [{string.Join("+", owners)}]",
            new List<CwomlPlan.PlanOp>
            {
                new(CwomlPlan.OpKind.BlobRel32, stubOffset + jumpField, jumpTarget),
                new(CwomlPlan.OpKind.BlobRel32, stubOffset + resumeField, hookEnd),
                new(CwomlPlan.OpKind.Hook, callerSite, stubOffset, 0, original),
            }));
        return lines.Count;
    }

    public sealed record ApplyResult(bool Ok, List<string> Lines, int PlannedGroups, List<string> Loaded);

    /// Collects report lines and warnings, dropping exact repeats.
    public sealed class Report
    {
        /// Tag for every line, set per image before planning.
        public string? Client;
        private readonly List<(bool Warn, string Text, string? Client)> _lines = [];

        public void Say(string t) => Push(false, t);
        public void Warn(string t) => Push(true, t);

        private void Push(bool warn, string t)
        {
            // The tag is not part of a repeat check, so messages that differ per backend carry the
            // backend name in their text.
            if (_lines.Any(l => l.Warn == warn && l.Text == t)) return;
            _lines.Add((warn, t, Client));
        }

        public IEnumerable<string> Warnings() => _lines.Where(l => l.Warn).Select(l => l.Text);

        public IEnumerable<string> All() => _lines.Select(l => (l.Warn ? "  ! " : "") + l.Text);
    }

    /// A voxel model read from .cub or MagicaVoxel .vox and written back as .cub. A .cub file
    /// holds u32 width, height and depth, then 3 colour bytes per cell at x + W*(y + H*z).
    public sealed class VoxModel
    {
        /// W, H, D.
        public uint[] Size = new uint[3];

        /// (x,y,z) to RGB, solid cells only.
        public readonly SortedDictionary<(uint X, uint Y, uint Z), byte[]> Voxels = new(new CoordinateComparer());

        private sealed class CoordinateComparer : IComparer<(uint X, uint Y, uint Z)>
        {
            public int Compare((uint X, uint Y, uint Z) a, (uint X, uint Y, uint Z) b)
            {
                var c = a.X.CompareTo(b.X);
                if (c != 0) return c;
                c = a.Y.CompareTo(b.Y);
                return c != 0 ? c : a.Z.CompareTo(b.Z);
            }
        }

        /// <summary>
        /// Widened to ulong before multiplying, because the sizes read from a .vox can be any u32
        /// and a uint product would overflow.
        /// </summary>
        public ulong Cells() => (ulong)Size[0] * Size[1] * Size[2];

        /// Voxels whose colour is exactly full red, full green or full blue, which the game
        /// leaves out of a model.
        public int Keyed() => Voxels.Values.Count(rgb =>
            (rgb[0] == 255 && rgb[1] == 0 && rgb[2] == 0) ||
            (rgb[0] == 0 && rgb[1] == 255 && rgb[2] == 0) ||
            (rgb[0] == 0 && rgb[1] == 0 && rgb[2] == 255));

        /// Reads .cub bytes. Black cells count as empty.
        public static VoxModel FromCub(byte[] data)
        {
            if (data.Length < 12) throw new Exception("not a .cub file");
            var size = new[] { BitConverter.ToUInt32(data, 0), BitConverter.ToUInt32(data, 4), BitConverter.ToUInt32(data, 8) };
            var total = (ulong)size[0] * size[1] * size[2];
            // Each side must be 1 to 1024 and the length must match exactly. A 2x2x2 model is 12 +
            // 24 = 36 bytes.
            if (size.Any(s => s == 0 || s > 1024) || data.Length != 12 + 3 * (long)total)
                throw new Exception("not a .cub file (size header does not match the file length)");
            var model = new VoxModel { Size = size };
            var i = 0;
            for (var at = 12; at + 3 <= data.Length; at += 3, i++)
            {
                if (data[at] == 0 && data[at + 1] == 0 && data[at + 2] == 0) continue;
                // Cell index i maps to x = i % W, y = (i / W) % H, z = i / (W*H). With W=4 and
                // H=3, i=17 gives (1,1,1), and 1 + 4*(1 + 3*1) = 17.
                var x = (uint)(i % size[0]);
                var y = (uint)(i / (int)size[0] % size[1]);
                var z = (uint)(i / (int)size[0] / (int)size[1]);
                model.Voxels[(x, y, z)] = new[] { data[at], data[at + 1], data[at + 2] };
            }
            return model;
        }

        /// This model as .cub bytes: the size header, then the cells, with 1,1,1 in place of
        /// any cell whose colour is (0,0,0).
        public byte[] ToCub()
        {
            var w = (int)Size[0]; var h = (int)Size[1]; var d = (int)Size[2];
            // In CollectFiles this runs only after the 131072-cell check, which keeps this int
            // product small.
            var data = new byte[12 + 3 * w * h * d];
            for (var i = 0; i < 3; i++) Array.Copy(BitConverter.GetBytes(Size[i]), 0, data, 4 * i, 4);
            foreach (var ((x, y, z), rgb) in Voxels)
            {
                var (xx, yy, zz) = ((int)x, (int)y, (int)z);
                // .vox coordinates can exceed the declared size. Such voxels are dropped.
                if (xx >= w || yy >= h || zz >= d) continue;
                var at = 12 + 3 * (xx + w * (yy + h * zz));
                // Black reads back as empty, so a solid black voxel is written as 1,1,1 to stay
                // solid.
                var cell = rgb[0] == 0 && rgb[1] == 0 && rgb[2] == 0 ? new byte[] { 1, 1, 1 } : rgb;
                data[at] = cell[0]; data[at + 1] = cell[1]; data[at + 2] = cell[2];
            }
            return data;
        }

        /// Reads the first SIZE and XYZI chunks of a .vox file and its RGBA palette.
        public static VoxModel FromVox(byte[] data)
        {
            if (data.Length < 12 ||
                data[0] != 'V' || data[1] != 'O' || data[2] != 'X' || data[3] != ' ' ||
                data[8] != 'M' || data[9] != 'A' || data[10] != 'I' || data[11] != 'N')
                throw new Exception("not a MagicaVoxel .vox file");
            uint[]? size = null;
            byte[]? voxels = null;
            byte[]? palette = null;
            // Skips the 8-byte "VOX " header and the 12-byte MAIN chunk header, so the scan starts
            // at MAIN's children.
            var at = 20;
            while (at + 12 <= data.Length)
            {
                var id = data[at..(at + 4)];
                var len = (int)BitConverter.ToUInt32(data, at + 4);
                var sub = (int)BitConverter.ToUInt32(data, at + 8);
                // A chunk that runs past the end of the file ends the scan.
                if (at + 12 + len > data.Length) break;
                var chunk = data[(at + 12)..(at + 12 + len)];
                // Only the first SIZE and the first XYZI are kept, so a file with several models
                // yields the first one. The last RGBA chunk wins.
                if (id.SequenceEqual("SIZE"u8.ToArray()) && size == null && chunk.Length >= 12)
                    size = [BitConverter.ToUInt32(chunk, 0), BitConverter.ToUInt32(chunk, 4), BitConverter.ToUInt32(chunk, 8)];
                else if (id.SequenceEqual("XYZI"u8.ToArray()) && voxels == null && chunk.Length >= 4)
                {
                    var n = (int)BitConverter.ToUInt32(chunk, 0);
                    if (chunk.Length >= 4 + 4 * n) voxels = chunk[4..(4 + 4 * n)];
                }
                else if (id.SequenceEqual("RGBA"u8.ToArray())) palette = chunk;
                // Steps over the chunk's content and its children bytes.
                at += 12 + len + sub;
            }
            if (size == null || voxels == null) throw new Exception("the .vox file contains no model");
            // Colour index k uses palette entry k-1, so index 255 reads bytes 1016 to 1018, and
            // 1020 bytes cover every index. Index 0 is empty.
            if (palette == null || palette.Length < 1020) throw new Exception("the .vox file has no palette; open and re-save it in MagicaVoxel");
            var model = new VoxModel { Size = size };
            for (var i = 0; i + 4 <= voxels.Length; i += 4)
            {
                var color = voxels[i + 3];
                if (color == 0) continue;
                var p = 4 * (color - 1);
                model.Voxels[(voxels[i], voxels[i + 1], voxels[i + 2])] = [palette[p], palette[p + 1], palette[p + 2]];
            }
            return model;
        }

        /// .vox or .cub by the path extension.
        public static VoxModel Load(string path)
        {
            var ext = (Path.GetExtension(path) ?? "").ToLowerInvariant();
            var data = File.ReadAllBytes(path);
            return ext == ".cub" ? FromCub(data) : ext == ".vox" ? FromVox(data) : throw new Exception("unsupported model type (use .cub or .vox)");
        }
    }

    /// Load order of the enabled mods. The loader and game-version gate runs first, then the
    /// dependency and conflict gate runs until stable. In the final placement every mod comes
    /// after its dependencies and loadAfter ids. Ties go by profile rank, then priority, then
    /// id. Mods left in a cycle get an error.
    public static List<int> Resolve(List<Mod> mods, string release, string? version, Report? rep = null)
    {
        // gate
        var installedLoader = ParseVersion(LoaderVersion)!;
        foreach (var m in mods.Where(m => m.Active))
        {
            if (m.Manifest.ValueKind == JsonValueKind.Object &&
                m.Manifest.TryGetProperty("loader", out var loader) && loader.ValueKind == JsonValueKind.String)
            {
                var ok = Satisfies(installedLoader, loader.GetString() ?? "");
                if (ok == false)
                    m.Errors.Add(new Notice("Loader version mismatch").With("Needs", loader.GetString()).With("Installed", LoaderVersion));
                else if (ok == null)
                    m.Errors.Add(new Notice("Invalid loader requirement").With("Value", loader.GetString()));
            }
            Dictionary<string, JsonElement>? game = null;
            if (m.Manifest.ValueKind == JsonValueKind.Object && m.Manifest.TryGetProperty("game", out var g) && g.ValueKind == JsonValueKind.Object)
                game = g.EnumerateObject().ToDictionary(p => p.Name, p => p.Value);
            var releases = new List<string>();
            if (game != null && game.TryGetValue("releases", out var rel) && rel.ValueKind == JsonValueKind.Array)
                releases.AddRange(rel.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!));
            // An empty or missing releases list accepts any game. Otherwise "*", the release name
            // or the exact game version text must appear.
            if (releases.Count > 0 && !releases.Any(n => n == "*" || n == release || (version != null && n == version)))
            {
                var installed = version == null ? release : $"{version} ({release})";
                var n = new Notice("Game version mismatch").With("Mod", string.Join(", ", releases)).With("Installed", installed);
                // Only a JSON true makes a mismatch an error. Otherwise the mod stays active with
                // a warning.
                var strict = game != null && game.TryGetValue("strict", out var s) && s.ValueKind == JsonValueKind.True;
                if (strict) m.Errors.Add(n); else m.Warnings.Add(n);
            }
        }
        // cross-mod gate, iterated until stable
        bool changed;
        // An error makes a mod inactive, and that can break mods that depend on it, so the gate
        // repeats. It ends because every pass that sets changed has given an active mod an error,
        // and the active set keeps shrinking.
        do
        {
            changed = false;
            // Load has given every later duplicate id an error, so active ids are unique and
            // ToDictionary cannot meet a repeated key.
            var active = mods.Select((m, i) => (m, i)).Where(t => t.m.Active).ToDictionary(t => t.m.Id, t => t.i);
            foreach (var idx in active.Values.OrderBy(x => x).ToList())
            {
                // dependencies, in manifest order
                var deps = new List<(string Id, string Spec)>();
                var dependencies = mods[idx].Object("dependencies");
                if (dependencies != null)
                    foreach (var kv in dependencies)
                        deps.Add((kv.Key, kv.Value.ValueKind == JsonValueKind.String ? kv.Value.GetString()! : kv.Value.ToString()));
                Notice? err = null;
                foreach (var (dep, spec) in deps)
                {
                    // A dependency that is enabled but has errors counts as missing, not as turned
                    // off.
                    if (!active.TryGetValue(dep, out var dix))
                    { err = mods.Any(m => m.Id == dep && !m.Enabled) ? new Notice("Dependency turned off").With("Needs", dep) : new Notice("Missing dependency").With("Needs", dep); break; }
                    var ok = Satisfies(mods[dix].Version, spec);
                    if (ok == false) { err = new Notice("Dependency version mismatch").With("Needs", $"{dep} {spec}").With("Installed", mods[dix].VersionString); break; }
                    if (ok == null) { err = new Notice("Invalid dependency requirement").With("For", dep).With("Value", spec); break; }
                }
                // Only the first failing dependency is recorded in a pass. The mod is now
                // inactive, so conflicts are not checked for it.
                if (err != null) { mods[idx].Errors.Add(err); changed = true; continue; }
                var conflicts = new List<string>();
                if (mods[idx].Manifest.ValueKind == JsonValueKind.Object && mods[idx].Manifest.TryGetProperty("conflicts", out var c) && c.ValueKind == JsonValueKind.Array)
                    conflicts.AddRange(c.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!));
                foreach (var conflict in conflicts)
                {
                    // The active map is a snapshot from the start of the pass, so a mod that got
                    // an error earlier in this pass is skipped here.
                    if (!active.TryGetValue(conflict, out var dix) || !mods[dix].Active) continue;
                    var later = Place(mods[dix]).CompareTo(Place(mods[idx])) >= 0 ? dix : idx;
                    var winner = later == idx ? dix : idx;
                    mods[later].Errors.Add(new Notice("Conflict").With("With", mods[winner].Id).With("Declared by", mods[idx].Id));
                    changed = true;
                    break;
                }
            }
        } while (changed);
        // placement
        var activeFinal = mods.Select((m, i) => (m, i)).Where(t => t.m.Active).ToDictionary(t => t.m.Id, t => t.i);
        var predecessors = new Dictionary<int, HashSet<int>>();
        foreach (var idx in activeFinal.Values)
        {
            var ids = new List<string>();
            var dm = mods[idx].Object("dependencies");
            if (dm != null) ids.AddRange(dm.Keys);
            if (mods[idx].Manifest.ValueKind == JsonValueKind.Object && mods[idx].Manifest.TryGetProperty("loadAfter", out var la) && la.ValueKind == JsonValueKind.Array)
                ids.AddRange(la.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!));
            // Edges go only to other active mods. A loadAfter or dependency id that is not active
            // puts no constraint on the order.
            predecessors[idx] = ids.Where(id => activeFinal.TryGetValue(id, out var i2) && i2 != idx).Select(id => activeFinal[id]).ToHashSet();
        }
        var remaining = activeFinal.Values.ToHashSet();
        var ordered = new List<int>();
        while (remaining.Count > 0)
        {
            int? pick = null; (int Rank, long Prio, string Id)? key = null;
            foreach (var i in remaining)
            {
                // Only mods whose remaining predecessors are all placed can be picked. Among them
                // the smallest Place key wins, one per round.
                if (predecessors[i].Overlaps(remaining)) continue;
                var k = Place(mods[i]);
                if (key == null || k.CompareTo(key.Value) < 0) { key = k; pick = i; }
            }
            // When no mod can be picked, every remaining mod waits on another remaining one. All
            // of them, including mods that only sit downstream of a cycle, get the error and are
            // left out of the order.
            if (pick == null)
            {
                foreach (var i in remaining) mods[i].Errors.Add(new Notice("Dependency cycle"));
                break;
            }
            ordered.Add(pick.Value);
            remaining.Remove(pick.Value);
        }
        return ordered;
    }

    /// Placement key: profile rank, then priority, then id.
    private static (int, long, string) Place(Mod m) => (m.Rank, m.Priority, m.Id);

    /// Text patches from "text" and "textFiles" of every enabled mod, in load order, are summed
    /// per original text. Each patch is a set, append, prepend or replace, and the entry keeps
    /// the strongest fit asked for. Entries that end up unchanged are dropped.
    public static List<TextEntry> CollectText(List<Mod> mods, List<int> order, Report report)
    {
        var entries = new List<TextEntry>();
        foreach (var idx in order)
        {
            var m = mods[idx];
            // A mod's inline "text" patches come before those from its textFiles.
            var flat = m.List("text").ToList();
            foreach (var e in m.List("textFiles"))
            {
                if (e.ValueKind != JsonValueKind.String) continue;
                var full = m.File(e.GetString()!);
                if (full == null) { m.Warnings.Add(new Notice("Text file not found").With("File", e.GetString())); continue; }
                try
                {
                    using var ds = JsonDocument.Parse(File.ReadAllText(full));
                    if (ds.RootElement.ValueKind == JsonValueKind.Array)
                        flat.AddRange(ds.RootElement.EnumerateArray().Select(x => x.Clone()));
                    else
                        m.Warnings.Add(new Notice("Unreadable text file").With("File", e.GetString()).With("Expected", "a JSON array of patches"));
                }
                catch { m.Warnings.Add(new Notice("Unreadable text file").With("File", e.GetString()).With("Expected", "a JSON array of patches")); }
            }
            foreach (var patch in flat)
            {
                if (patch.ValueKind != JsonValueKind.Object) continue;
                var original = StrOf(patch, "match");
                if (string.IsNullOrEmpty(original)) { m.Warnings.Add(new Notice("Text patch without a match").With("Patch", OneLine(patch.ToString(), 70))); continue; }
                // Entries are keyed by exact original text, so a later mod's patch works on the
                // value earlier mods left.
                var i = entries.FindIndex(e => e.Original == original);
                if (i < 0) { entries.Add(new TextEntry { Original = original, Value = original }); i = entries.Count - 1; }
                var e = entries[i];
                // A replace without "to" deletes every occurrence of "from".
                string? search = null, repl = "";
                if (patch.TryGetProperty("replace", out var rp) && rp.ValueKind == JsonValueKind.Object)
                {
                    if (rp.TryGetProperty("from", out var f) && f.ValueKind == JsonValueKind.String) search = f.GetString();
                    if (rp.TryGetProperty("to", out var t) && t.ValueKind == JsonValueKind.String) repl = t.GetString()!;
                }
                var set = StrOf(patch, "set");
                string op;
                // When a patch has several operations, only one applies: set first, then append,
                // then prepend, then replace.
                if (set != null)
                {
                    // set discards whatever earlier mods built and replaces singular, setting it
                    // to null when this patch has none.
                    e.Value = set; e.Singular = StrOf(patch, "singular"); e.Setters.Add(m.Id);
                    op = "set";
                }
                else
                {
                    var append = StrOf(patch, "append");
                    if (append != null)
                    { e.Value += append; e.Singular = e.Singular == null ? null : e.Singular + append; op = "append"; }
                    else
                    {
                        var prepend = StrOf(patch, "prepend");
                        if (prepend != null)
                        { e.Value = prepend + e.Value; e.Singular = e.Singular == null ? null : prepend + e.Singular; op = "prepend"; }
                        else if (search != null)
                        {
                            if (!e.Value.Contains(search)) m.Warnings.Add(new Notice("Nothing to replace").With("Find", search).With("In", OneLine(e.Value, 70)));
                            e.Value = e.Value.Replace(search, repl);
                            e.Singular = e.Singular?.Replace(search, repl);
                            op = "replace";
                        }
                        else { m.Warnings.Add(new Notice("Text patch without a change").With("Text", OneLine(original, 70)).With("Needs", "set, append, prepend or replace")); continue; }
                    }
                }
                // Fit only ever grows over the patches for one text. A missing or unknown value
                // counts as strict.
                e.Fit = Max(e.Fit, StrOf(patch, "fit") switch { "strict" => Fit.Strict, "pad" => Fit.Pad, "force" => Fit.Force, _ => Fit.Strict });
                var fitVal = StrOf(patch, "fit");
                if (fitVal != null && fitVal != "strict" && fitVal != "pad" && fitVal != "force")
                    m.Warnings.Add(new Notice("Unknown fit").With("Text", OneLine(original, 70)).With("Value", fitVal).With("Using", "strict"));
                if (op != "set" && patch.TryGetProperty("singular", out _))
                    m.Warnings.Add(new Notice("Singular ignored").With("Text", OneLine(original, 70)).With("Needs", "set"));
                e.History.Add((m.Id, op));
            }
        }
        foreach (var e in entries)
        {
            if (e.Setters.Distinct().Count() > 1) report.Warn($"text conflict on \"{OneLine(e.Original, 70)}\": set by {string.Join(", ", e.Setters)}; {e.Setters.Last()} wins");
        }
        // Entries back at their original text are dropped unless they carry a singular.
        // PlanOneText then warns about those and skips them.
        entries.RemoveAll(e => e.Value == e.Original && e.Singular == null);
        return entries;
    }

    /// Reads the game release, loads the mods and applies the profile, then resolves the load
    /// order. It collects text patches, tooltip lines and file overrides and plans them for
    /// each backend DLL, then writes plan.txt. Finally it installs the loader as dbghelp.dll,
    /// writes cwoml.txt and records the in-game profile. Warnings end up in the result lines.
    public static ApplyResult Apply(string gameDir, string modsDir, string home, string? profileName)
    {
        var lines = new List<string>();
        var report = new Report();
        try
        {
            if (!File.Exists(Path.Combine(gameDir, "cubeworld.exe")))
                return new ApplyResult(false, ["mods: no game installed"], 0, []);
            var release = "unknown";
            string? version = null;
            try
            {
                // A missing or unreadable source.json, or a non-string release, leaves release as
                // "unknown".
                using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(gameDir, "source.json")));
                if (doc.RootElement.TryGetProperty("release", out var r)) release = r.GetString() ?? "unknown";
            }
            catch { }
            try
            {
                var gv = Path.Combine(gameDir, "game-version.txt");
                if (File.Exists(gv)) version = File.ReadAllText(gv).Trim();
            }
            catch { }
            var mods = Load(modsDir);
            foreach (var m in mods.Where(m => !m.Active))
                foreach (var n in m.Errors) report.Warn($"{m.Id}: {n}");
            var profiles = CwomlPlan.CwomlProfiles.Load(Path.Combine(home, "profiles.json"));
            // A named profile becomes the active one and is saved with profiles.json below.
            if (!string.IsNullOrEmpty(profileName)) profiles.Active = profileName;
            ApplyProfile(mods, profiles);
            var order = Resolve(mods, release, version);
            var loaded = order.Select(i => mods[i].Id + " " + mods[i].VersionString).ToList();
            lines.Add($"mods: {loaded.Count} mod(s) ({string.Join(", ", loaded)}) release {release}");
            var entries = CollectText(mods, order, report);
            var tips = CollectTips(mods, order, report);
            // Runs after CollectText and CollectTips so that their warnings are included.
            foreach (var m in mods) foreach (var n in m.Warnings) report.Warn($"{m.Id}: {n}");
            // features this client cannot apply are reported; the mod's other parts still load
            foreach (var idx in order)
            {
                var m = mods[idx];
                if (m.Manifest.ValueKind != JsonValueKind.Object) continue;
                // Only a non-empty object or array warns. Empty ones and scalars are passed over.
                foreach (var key in new[] { "sounds", "pickupSounds", "soundPitch", "groundModels", "code" })
                    if (m.Manifest.TryGetProperty(key, out var value) && value.ValueKind != JsonValueKind.Null &&
                        (value.ValueKind == JsonValueKind.Object && value.EnumerateObject().Any() ||
                         value.ValueKind == JsonValueKind.Array && value.EnumerateArray().Any()))
                        report.Warn($"{m.Id}: \"{key}\" needs the official CWOML app in this build; skipped");
            }
            var converted = Path.Combine(home, "converted");
            var files = CollectFiles(gameDir, mods, order, converted, report);
            var plan = new CwomlPlan.Plan { Generator = "cwoml 0.8.0", GameRelease = release };
            var detail = new List<string>();
            // Each backend DLL is planned separately, so a text can land in one build and be
            // skipped in the other. A missing DLL is skipped.
            foreach (var (module, fileName) in new[] { ("avx2", "cubeworld-avx2.dll"), ("baseline", "cubeworld-baseline.dll") })
            {
                var path = Path.Combine(gameDir, fileName);
                if (!File.Exists(path)) continue;
                report.Client = module;
                var image = new CwomlPe.Image(File.ReadAllBytes(path), fileName);
                var refs = CwomlPe.RefIndex.Build(image);
                var mp = new CwomlPlan.ModulePlan(module, image.Timestamp, image.SizeOfImage);
                var mb = new ModuleBuild { Backend = module, Image = image, Refs = refs, Plan = mp };
                var textCount = PlanText(mb, entries, report);
                detail.Add($"{module}: {textCount} of {entries.Count} text patch(es)");
                var tipCount = PlanTips(mb, tips, report);
                detail.Add($"{module}: {tipCount} of {tips.Count} tooltip line(s)");
                mp.AlignEnd();
                plan.Modules.Add(mp);
            }
            report.Client = null;
            plan.Redirects = new SortedDictionary<string, string>(files.ToDictionary(kv => kv.Key, kv => kv.Value.Source));
            // Written before the loader checks, so plan.txt is updated even when installation then
            // fails.
            plan.Write(Path.Combine(home, "plan.txt"));
            lines.Add($"mods: plan.txt written ({plan.Modules.Sum(m => m.Groups.Count)} groups, {plan.Redirects.Count} file redirects)");
            foreach (var d in detail) lines.Add("mods: " + d);
            // TrimEnd lets a trailing separator still yield the parent: X\cwoml-data\ gives
            // X\loader.dll.
            var loader = Path.Combine(Path.GetDirectoryName(home.TrimEnd(Path.DirectorySeparatorChar)) ?? "", "loader.dll");
            if (!File.Exists(loader))
                return new ApplyResult(false, lines.Concat(["mods: carved loader.dll missing next to cwoml-data (re-download CWOML)"]).ToList(), 0, loaded);
            var dll = File.ReadAllBytes(loader);
            // The marker is ASCII, so decoding with ASCII still finds it when other bytes turn
            // into '?'.
            if (!Encoding.ASCII.GetString(dll).Contains(Marker))
                return new ApplyResult(false, lines.Concat(["mods: loader.dll failed its marker check; refusing to install"]).ToList(), 0, loaded);
            var target = Path.Combine(gameDir, "dbghelp.dll");
            // An existing dbghelp.dll without the marker is never overwritten.
            if (System.IO.File.Exists(target))
            {
                if (!System.Text.Encoding.ASCII.GetString(System.IO.File.ReadAllBytes(target)).Contains(Marker))
                    return new ApplyResult(false, lines.Concat(["mods: dbghelp.dll is not the mod loader and was left alone"]).ToList(), 0, loaded);
            }
            try { System.IO.File.WriteAllBytes(target, dll); }
            catch (Exception ex) { return new ApplyResult(false, lines.Concat(["mods: game folder locked (" + OneLine(ex.Message, 100) + ") - close the game and press Apply again"]).ToList(), 0, loaded); }
            try
            {
                // Only a version.dll that carries the marker is removed, and any failure here is
                // ignored.
                var stale = Path.Combine(gameDir, "version.dll");
                if (File.Exists(stale) && System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(stale)).Contains(Marker)) File.Delete(stale);
            }
            catch { }
            File.WriteAllText(Path.Combine(gameDir, "cwoml.txt"), home + "\n");
            // The in-game profile is recorded only after the loader was written.
            profiles.InGameProfile = profiles.Active;
            profiles.InGameMods = loaded;
            profiles.Save(Path.Combine(home, "profiles.json"));
            lines.Add($"mods: loader installed in {gameDir} (profile {profiles.Active})");
            foreach (var w in report.Warnings()) lines.Add("mods: ! " + w);
            return new ApplyResult(true, lines, plan.Modules.Sum(m => m.Groups.Count), loaded);
        }
        catch (Exception ex)
        {
            // On this path the collected warnings are not added to the result lines.
            lines.Add("mods: apply failed: " + OneLine(ex.Message, 200));
            return new ApplyResult(false, lines, 0, []);
        }
    }
}
