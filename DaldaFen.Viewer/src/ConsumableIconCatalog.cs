/*
 * Builds lookup tables that tie potion and food spells, and numeric item positions, to item names
 * by decrypting, gunzipping and parsing the game's items.bin and, if present, spells.bin as XML.
 * Load does all the reading once and hands three dictionaries to the constructor; the accessors
 * only read them afterwards. ResolveItemIcon layers those lookups so a caller gets the best name
 * available. A missing folder, a missing items.bin or any failure while reading it yields the
 * shared Empty catalog instead of an exception.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;

namespace DaldaFen.Viewer;

/// <summary>
/// VariantCount is the number of distinct food items, base or enchanted, that grant the spell, or 1
/// when none were recorded.
/// </summary>
internal sealed record FoodBuffInfo(int SpellIndex, string SpellInternalName, string ItemInternalName, string DisplayName, int VariantCount);

internal sealed class ConsumableIconCatalog
{
    /// <summary>
    /// Shared fallback with no entries; its spell map ignores case like the one Load builds.
    /// </summary>
    public static readonly ConsumableIconCatalog Empty = new(new(StringComparer.OrdinalIgnoreCase), new(), new());

    /// <summary>
    /// Keys have the form "slot:spell", for example "food:X".
    /// </summary>
    private readonly Dictionary<string, string> _itemsBySpell;
    /// <summary>
    /// Keys are 1-based positions counted over every named item and its enchantment levels, in
    /// document order.
    /// </summary>
    private readonly Dictionary<int, string> _itemsByIndex;
    /// <summary>
    /// Keyed by the spell's position as counted in Load, not by its name.
    /// </summary>
    private readonly Dictionary<int, FoodBuffInfo> _foodBuffs;

    /// <summary>
    /// The dictionaries are kept as passed, not copied, so later changes by the caller show
    /// through.
    /// </summary>
    public ConsumableIconCatalog(Dictionary<string, string> itemsBySpell, Dictionary<int, string> itemsByIndex, Dictionary<int, FoodBuffInfo> foodBuffs)
    {
        _itemsBySpell = itemsBySpell;
        _itemsByIndex = itemsByIndex;
        _foodBuffs = foodBuffs;
    }

    public string? ItemFor(string slot, string spellInternalName) => _itemsBySpell.GetValueOrDefault($"{slot}:{spellInternalName}");
    public string? ItemForIndex(int index) => _itemsByIndex.GetValueOrDefault(index);
    public FoodBuffInfo? FoodForStatus(int spellIndex) => _foodBuffs.GetValueOrDefault(spellIndex);

    /// <summary>
    /// Precedence is an explicit item name, then a positive index, then a slot and spell lookup.
    /// For example, itemName null, itemIndex 0, slot "food" and spellName "X" skip the index and
    /// look up "food:X". Slots other than potion and food return null at that step.
    /// </summary>
    public string? ResolveItemIcon(string slot, string? itemName, int? itemIndex, string? spellName)
    {
        if (!string.IsNullOrWhiteSpace(itemName)) return itemName;
        if (itemIndex is > 0 && ItemForIndex(itemIndex.Value) is { } indexed) return indexed;
        return slot is "potion" or "food" && !string.IsNullOrWhiteSpace(spellName) ? ItemFor(slot, spellName) : null;
    }

    public static ConsumableIconCatalog Load(string? albionFolder)
    {
        if (string.IsNullOrWhiteSpace(albionFolder) || !Directory.Exists(albionFolder)) return Empty;
        try
        {
            // Uses the folder itself if it holds items.bin, otherwise the first GameData directory
            // found at any depth. That directory may still lack items.bin, which the next check
            // handles.
            var game = File.Exists(Path.Combine(albionFolder, "items.bin")) ? albionFolder : Directory.EnumerateDirectories(albionFolder, "GameData", SearchOption.AllDirectories).FirstOrDefault();
            if (game is null) return Empty;
            var itemFile = Path.Combine(game, "items.bin");
            if (!File.Exists(itemFile)) return Empty;
            // Both files use the same cipher settings, so this instance is reused for spells.bin
            // below.
            using var des = DES.Create();
            des.Mode = CipherMode.CBC;
            des.Key = [1, 2, 3, 4, 5, 6, 7, 8];
            des.IV = [14, 166, 220, 137, 219, 237, 220, 79];
            var encrypted = File.ReadAllBytes(itemFile);
            // The whole file is decrypted in memory before decompression; a bad block or padding
            // throws and ends in the outer catch.
            using var gzip = new GZipStream(new MemoryStream(des.CreateDecryptor().TransformFinalBlock(encrypted, 0, encrypted.Length)), CompressionMode.Decompress);
            var document = XDocument.Load(gzip);
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var foodVariants = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            // Creates a case-insensitive set for a spell on first use.
            HashSet<string> FoodVariants(string spell) => foodVariants.TryGetValue(spell, out var variants) ? variants : foodVariants[spell] = new(StringComparer.OrdinalIgnoreCase);
            var byIndex = new Dictionary<int, string>();
            // Every root element with a uniquename takes the next number, then each non-empty
            // enchantment level takes one more as "name@level". For example, item A with levels 1
            // and 2 gets 1, 2 and 3, and the next item starts at 4. Elements without a uniquename
            // take no number.
            var serverIndex = 1;
            foreach (var item in document.Root?.Elements() ?? Enumerable.Empty<XElement>())
            {
                var baseItem = (string?)item.Attribute("uniquename");
                if (string.IsNullOrWhiteSpace(baseItem)) continue;
                byIndex[serverIndex++] = baseItem;
                foreach (var enchant in item.Element("enchantments")?.Elements() ?? Enumerable.Empty<XElement>())
                    if ((string?)enchant.Attribute("enchantmentlevel") is { } level && !string.IsNullOrWhiteSpace(level))
                        byIndex[serverIndex++] = baseItem + "@" + level;
            }
            // TryAdd keeps the first item in document order for each slot and spell pair.
            foreach (var item in document.Root?.Elements("consumableitem") ?? Enumerable.Empty<XElement>())
            {
                var slot = (string?)item.Attribute("slottype");
                var itemName = (string?)item.Attribute("uniquename");
                if (slot is not ("potion" or "food") || string.IsNullOrWhiteSpace(itemName)) continue;
                var spell = (string?)item.Attribute("consumespell");
                if (!string.IsNullOrWhiteSpace(spell))
                {
                    result.TryAdd(slot + ":" + spell, itemName);
                    if (slot == "food") FoodVariants(spell).Add(itemName);
                }
            }
            // Runs after the whole base pass, so a base spell keeps its item when an enchantment
            // grants the same spell. The map stores the base item name, while the variant set
            // records the enchanted name.
            foreach (var item in document.Root?.Elements("consumableitem") ?? Enumerable.Empty<XElement>())
            {
                var slot = (string?)item.Attribute("slottype");
                var itemName = (string?)item.Attribute("uniquename");
                if (slot is not ("potion" or "food") || string.IsNullOrWhiteSpace(itemName)) continue;
                foreach (var enchant in item.Element("enchantments")?.Elements("enchantment") ?? Enumerable.Empty<XElement>())
                {
                    var spell = (string?)enchant.Attribute("consumespell");
                    if (string.IsNullOrWhiteSpace(spell)) continue;
                    result.TryAdd(slot + ":" + spell, itemName);
                    if (slot == "food") FoodVariants(spell).Add(itemName + "@" + (string?)enchant.Attribute("enchantmentlevel"));
                }
            }
            var foodBuffs = new Dictionary<int, FoodBuffInfo>();
            var spellsFile = Path.Combine(game, "spells.bin");
            // Errors in spells.bin are caught here so the item tables are still returned.
            if (File.Exists(spellsFile))
            {
                try
                {
                    var encryptedSpells = File.ReadAllBytes(spellsFile);
                    using var spellStream = new GZipStream(new MemoryStream(des.CreateDecryptor().TransformFinalBlock(encryptedSpells, 0, encryptedSpells.Length)), CompressionMode.Decompress);
                    var spells = XDocument.Load(spellStream);
                    // Counts only active, passive and toggle spells, from 0. An active spell with
                    // a channelingspell child takes two positions, so one at 0 pushes the next
                    // spell to 2.
                    var spellIndex = 0;
                    foreach (var spell in spells.Root?.Elements() ?? Enumerable.Empty<XElement>())
                    {
                        var kind = spell.Name.LocalName;
                        if (kind is not ("activespell" or "passivespell" or "togglespell")) continue;
                        var spellName = (string?)spell.Attribute("uniquename");
                        // Only foodbuff spells granted by some food item get an entry.
                        if ((string?)spell.Attribute("category") == "foodbuff" && spellName is not null && result.TryGetValue("food:" + spellName, out var itemName))
                        {
                            // One spell gets a fixed display name; the rest turn the item name's
                            // underscores into spaces.
                            var displayName = spellName == "FOOD_FISH_BUFF_DMG_P6" ? "Deadwater Eel Stew" : itemName.Replace('_', ' ');
                            foodBuffs[spellIndex] = new(spellIndex, spellName, itemName, displayName, foodVariants.GetValueOrDefault(spellName)?.Count ?? 1);
                        }
                        // Runs for every counted spell, food buff or not, so positions stay in
                        // step.
                        spellIndex++;
                        if (kind == "activespell" && spell.Element("channelingspell") is not null) spellIndex++;
                    }
                }
                catch { }
            }
            return new(result, byIndex, foodBuffs);
        }
        catch { return Empty; }
    }
}
