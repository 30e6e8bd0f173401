/*
 * Builds an index-keyed table of item records from the game's compressed item file and its
 * localization file. When the folder, data directory or item file is missing, or any step throws,
 * it returns the shared empty catalog instead. Load finds the data directory and decodes both
 * files through SpellCatalog helpers. It then walks every top-level element, giving the element
 * and each named child of its nested enchant list consecutive indices, and attaches a translated
 * name, a parsed power and a power definition. Destiny is filled from the same directory last, and
 * Find is the read path.
 */
using System.IO;
using System.Xml.Linq;

internal record ItemInfo(string InternalName, string? EnglishName, double? StaticItemPower, ItemPowerDefinition? PowerDefinition = null);
/// <summary>Immutable item index view backed by Albion's decrypted game data.</summary>
internal sealed class ItemCatalog
{
    /// <summary>
    /// Returned on every failure path, so it has no entries and its Destiny stays
    /// DestinyItemPowerCatalog.Empty.
    /// </summary>
    public static readonly ItemCatalog Empty = new(new Dictionary<int, ItemInfo>());
    public DestinyItemPowerCatalog Destiny { get; init; } = DestinyItemPowerCatalog.Empty;
    private readonly Dictionary<int, ItemInfo> _entries;
    public ItemCatalog(Dictionary<int, ItemInfo> entries) { _entries = entries; Destiny = DestinyItemPowerCatalog.Empty; }
    /// <summary>
    /// Gives null for any index never assigned, including 0 and negatives, because numbering starts
    /// at 1.
    /// </summary>
    public ItemInfo? Find(int index) => _entries.GetValueOrDefault(index);

    public static ItemCatalog Load(string? albionFolder)
    {
        if (string.IsNullOrWhiteSpace(albionFolder) || !Directory.Exists(albionFolder)) return Empty;
        try
        {
            var gameData = SpellCatalog.FindGameDataDirectory(albionFolder);
            if (gameData is null) return Empty;
            var itemsPath = Path.Combine(gameData, ja.ng.bs());
            var localizationPath = Path.Combine(gameData, ja.ng.DG());
            if (!File.Exists(itemsPath))
            {
                Console.Error.WriteLine("Item catalog skipped: missing items.xml at " + itemsPath);
                return Empty;
            }
            // Without localization every lookup misses, so EnglishName is null on every record
            // instead of the load failing.
            var translations = File.Exists(localizationPath) ? SpellCatalog.Localization(SpellCatalog.Decompress(localizationPath)) : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var document = XDocument.Load(new MemoryStream(SpellCatalog.Decompress(itemsPath)));
            var entries = new Dictionary<int, ItemInfo>();
            // Each element and each kept enchant child takes the next number in document order.
            // For example, an item with two enchants gets 1, its enchants get 2 and 3, and the
            // next item gets 4.
            var nextIndex = 1;
            foreach (var item in document.Root?.Elements() ?? [])
            {
                var unique = (string?)item.Attribute(ja.ng.Dl());
                // Elements lacking this attribute are skipped without consuming an index.
                if (string.IsNullOrEmpty(unique)) continue;
                var itemPower = Number(item, ja.ng.ck());
                Add(nextIndex++, unique, (string?)item.Attribute(ja.ng.DU()), itemPower, translations, entries, ItemPowerDefinition.FromXml(item));
                foreach (var enchant in item.Element(ja.ng.Du())?.Elements() ?? Enumerable.Empty<XElement>())
                {
                    var level = (string?)enchant.Attribute(ja.ng.DV());
                    if (string.IsNullOrEmpty(level)) continue;
                    // The enchant name appends a separator and the level to the parent's name. The
                    // translation tag still comes from the parent element, and the power falls
                    // back to the parent's value when the enchant has none.
                    Add(nextIndex++, unique + ja.ng.Dv() + level, (string?)item.Attribute(ja.ng.DU()), Number(enchant, ja.ng.ck()) ?? itemPower, translations, entries, ItemPowerDefinition.FromXml(item, enchant));
                }
            }
            Console.Error.WriteLine($"Item catalog loaded: {entries.Count} records, {entries.Values.Count(x => x.EnglishName is not null)} translations");
            // Destiny loads inside the try, so if it throws, the whole catalog is discarded and
            // Empty is returned.
            return new ItemCatalog(entries) { Destiny = DestinyItemPowerCatalog.Load(gameData) };
        }
        catch (Exception exception) { Console.Error.WriteLine("Item catalog failed: " + exception.Message); return Empty; }
    }

    /// <summary>
    /// A missing or unparsable attribute yields null; the invariant culture makes "1.5" parse as
    /// 1.5 whatever the machine locale.
    /// </summary>
    private static double? Number(XElement element, string attribute) => double.TryParse((string?)element.Attribute(attribute), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : null;
    /// <summary>
    /// Without an explicit tag, the key is a prefix plus the name up to the first '@'. For example,
    /// "X@2" looks up the same key as "X".
    /// </summary>
    private static void Add(int index, string unique, string? tag, double? staticItemPower, Dictionary<string, string> translations, Dictionary<int, ItemInfo> output, ItemPowerDefinition? powerDefinition = null) => output[index] = new ItemInfo(unique, translations.GetValueOrDefault(tag ?? ja.ng.DX() + unique.Split('@')[0]), staticItemPower, powerDefinition);
}
