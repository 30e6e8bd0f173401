/*
 * Loads spell records from the game's encrypted, gzip-compressed spell file and names them from
 * the localization file, logging to stderr and returning Empty when something is missing or
 * throws. Load sorts top-level elements by local name: one kind is ignored, two kinds give one
 * record, and one kind gives a second record when it has a certain child. Every record carries a
 * 0-based index taken in that order. Resolve then names records in three stages: direct tag, tags
 * derived from the internal name, then the single name shared by named spells that reference them.
 * Decompress, Localization and FindGameDataDirectory are shared with ItemCatalog.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Xml.Linq;

/// <summary>Immutable spell index view backed by Albion's decrypted game data.</summary>
internal sealed class SpellCatalog
{
    public static readonly SpellCatalog Empty = new(new Dictionary<int, SpellInfo>());
    private readonly Dictionary<int, SpellInfo> _entries;

    /// <summary>
    /// Keeps the caller's dictionary without copying it.
    /// </summary>
    public SpellCatalog(Dictionary<int, SpellInfo> entries) => _entries = entries;
    public SpellInfo? Find(int index) => _entries.GetValueOrDefault(index);

    public static SpellCatalog Load(string? albionFolder)
    {
        if (string.IsNullOrWhiteSpace(albionFolder)) { Console.Error.WriteLine("Spell catalog skipped: Albion folder not configured"); return Empty; }
        if (!Directory.Exists(albionFolder)) { Console.Error.WriteLine("Spell catalog skipped: missing Albion folder " + albionFolder); return Empty; }
        try
        {
            var gameData = FindGameDataDirectory(albionFolder);
            if (gameData is null) { Console.Error.WriteLine("Spell catalog skipped: missing Albion installation"); return Empty; }
            var spellsPath = Path.Combine(gameData, ja.ng.Df());
            var localizationPath = Path.Combine(gameData, ja.ng.DG());
            if (!File.Exists(spellsPath)) { Console.Error.WriteLine("Spell catalog skipped: missing spells.xml at " + spellsPath); return Empty; }
            var translations = File.Exists(localizationPath) ? Localization(Decompress(localizationPath)) : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(localizationPath)) { Console.Error.WriteLine("Spell catalog translations skipped: missing localization at " + localizationPath); }
            var document = XDocument.Load(new MemoryStream(Decompress(spellsPath)));
            var raw = new List<RawSpell>();
            // Starts at 0, unlike item numbering, and is consumed even when Add drops an unnamed
            // element, so indices can have gaps.
            var syntheticIndex = 0;
            foreach (var element in document.Root?.Elements() ?? [])
            {
                switch (element.Name.LocalName)
                {
                    // Elements of this kind, and any unmatched kind, produce no record and take no
                    // index.
                    case var kind when kind == ja.ng.Dh():
                        break;
                    case var kind when kind == ja.ng.DI() || kind == ja.ng.Di():
                        Add(element, syntheticIndex++, raw, translations);
                        break;
                    case var kind when kind == ja.ng.DJ():
                        Add(element, syntheticIndex++, raw, translations);
                        // The second record repeats the same element under the next index, so both
                        // share the internal name, tags and resolved name.
                        if (element.Element(ja.ng.Dj()) is not null) Add(element, syntheticIndex++, raw, translations);
                        break;
                }
            }
            var entries = Resolve(raw, translations);
            Console.Error.WriteLine($"Spell catalog loaded: {entries.Count} records, {translations.Count} translations");
            return new SpellCatalog(entries);
        }
        catch (Exception exception) { Console.Error.WriteLine("Spell catalog failed: " + exception.Message); return Empty; }
    }

    /// <summary>
    /// The caller has already spent the index, so an element without a name leaves a hole at that
    /// index.
    /// </summary>
    private static void Add(XElement element, int index, List<RawSpell> output, Dictionary<string, string> translations)
    {
        var name = (string?)element.Attribute(ja.ng.Dl());
        if (string.IsNullOrEmpty(name)) return;
        var nameTag = (string?)element.Attribute(ja.ng.DM());
        var descriptionTag = (string?)element.Attribute(ja.ng.Dm());
        output.Add(new RawSpell(index, name, nameTag, descriptionTag, element,
            nameTag is not null && translations.TryGetValue(nameTag, out var directName) ? directName : null,
            descriptionTag is not null && translations.TryGetValue(descriptionTag, out var directDescription) ? directDescription : null));
    }

    private static Dictionary<int, SpellInfo> Resolve(List<RawSpell> raw, Dictionary<string, string> translations)
    {
        // Spells without a translated name take the name of the named spells that reference them,
        // but only when that name is unambiguous.
        var directSpells = raw.GroupBy(x => x.InternalName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Key, x => x.ToList(), StringComparer.OrdinalIgnoreCase);
        // Maps a spell's internal name to the set of directly named spells whose elements mention
        // it.
        var successors = new Dictionary<string, HashSet<RawSpell>>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in raw.Where(x => x.DirectName is not null))
        {
            // Every attribute value anywhere in the element is treated as a possible reference.
            // Distinct keeps one entry per value, and values that are not known internal names, or
            // that name the spell itself, are skipped below.
            foreach (var reference in item.Element.DescendantsAndSelf().Attributes().Select(x => x.Value).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!directSpells.ContainsKey(reference) || reference.Equals(item.InternalName, StringComparison.OrdinalIgnoreCase)) continue;
                if (!successors.TryGetValue(reference, out var values)) successors[reference] = values = new HashSet<RawSpell>();
                values.Add(item);
            }
        }
        var entries = new Dictionary<int, SpellInfo>();
        var missing = 0;
        var indirectName = 0;
        var inheritedName = 0;
        foreach (var item in raw)
        {
            var name = item.DirectName;
            var source = name is null ? null : ja.ng.DN();
            // The candidate tags are tried in order, and the first one found in the translations
            // wins.
            if (name is null) foreach (var candidate in CandidateTags(item.InternalName))
                    if (translations.TryGetValue(candidate, out var value)) { name = value; source = ja.ng.Dn(); indirectName++; break; }
            if (name is null && successors.TryGetValue(item.InternalName, out var children))
            {
                // Names are compared case-sensitively here. Two referencing spells both named
                // "Fireball" give one candidate, which is used; "Fireball" and "Flame" give two,
                // so the name stays null.
                var distinct = children.Select(x => x.DirectName).Where(x => x is not null).Distinct(StringComparer.Ordinal).ToArray();
                if (distinct.Length == 1) { name = distinct[0]; source = ja.ng.DO(); inheritedName++; }
            }
            if (name is null) missing++;
            entries[item.Index] = new SpellInfo(item.InternalName, name, item.DirectDescription, source);
        }
        // The last figure is the direct-name count, found by subtracting the other three from the
        // total.
        Console.Error.WriteLine($"Spell catalog unresolved: {missing}{ja.ng.DP()}{indirectName}{ja.ng.Dp()}{inheritedName}{ja.ng.DQ()}{raw.Count - missing - indirectName - inheritedName}");
        return entries;
    }

    /// <summary>
    /// Lazily yields four keys: two prefixes, each with and without the same suffix.
    /// </summary>
    private static IEnumerable<string> CandidateTags(string internalName)
    {
        yield return ja.ng.hZ() + internalName;
        yield return ja.ng.hZ() + internalName + ja.ng.hz();
        yield return ja.ng.IA() + internalName;
        yield return ja.ng.IA() + internalName + ja.ng.hz();
    }

    /// <summary>
    /// For each matching element, takes the text of the first child of the first translation child
    /// whose namespaced attribute starts with the given prefix (case-insensitive). Entries with an
    /// empty key or empty text are dropped, and later duplicates overwrite earlier ones.
    /// </summary>
    internal static Dictionary<string, string> Localization(byte[] xml)
    {
        var document = XDocument.Load(new MemoryStream(xml));
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in document.Descendants().Where(x => x.Name.LocalName == ja.ng.hW()))
        {
            var unique = (string?)item.Attribute(ja.ng.Dq());
            var translation = item.Elements().FirstOrDefault(x => x.Name.LocalName == ja.ng.hw() && ((string?)x.Attribute(XName.Get(ja.ng.hX(), ja.ng.hx())))?.StartsWith(ja.ng.hY(), StringComparison.OrdinalIgnoreCase) == true);
            var value = translation?.Elements().FirstOrDefault(x => x.Name.LocalName == ja.ng.hy())?.Value;
            if (!string.IsNullOrEmpty(unique) && !string.IsNullOrEmpty(value)) result[unique] = value;
        }
        return result;
    }

    /// <summary>
    /// Reads the whole file and decrypts it in one TransformFinalBlock call with DES in CBC mode,
    /// then gunzips it fully into memory. The checked cast throws for files over int.MaxValue
    /// bytes, and a bad padding or stream error propagates to the caller's catch.
    /// </summary>
    internal static byte[] Decompress(string path)
    {
        using var des = DES.Create();
        des.Mode = CipherMode.CBC;
        des.Key = "DESKEY00"u8.ToArray();
        des.IV = "DESIV000"u8.ToArray();
        using var encrypted = new MemoryStream(des.CreateDecryptor().TransformFinalBlock(File.ReadAllBytes(path), 0, checked((int)new FileInfo(path).Length)));
        using var gzip = new GZipStream(encrypted, CompressionMode.Decompress);
        using var result = new MemoryStream();
        gzip.CopyTo(result);
        return result.ToArray();
    }

    /// <summary>
    /// Returns the folder itself when the spell file or a file in a known subfolder sits there.
    /// Otherwise it returns the first directory anywhere below with a matching name, or null.
    /// Enumeration errors propagate to the caller.
    /// </summary>
    internal static string? FindGameDataDirectory(string folder)
    {
        if (!Directory.Exists(folder)) return null;
        if (File.Exists(Path.Combine(folder, ja.ng.Df()))
            || File.Exists(Path.Combine(folder, ja.ng.DR(), ja.ng.Dr()))) return folder;
        return Directory.EnumerateDirectories(folder, ja.ng.DS(), SearchOption.AllDirectories).FirstOrDefault();
    }

    /// <summary>
    /// Keeps the source element so Resolve can scan its attributes for references to other spells.
    /// </summary>
    private sealed record RawSpell(int Index, string InternalName, string? NameTag, string? DescriptionTag, XElement Element, string? DirectName, string? DirectDescription);
}
