/*
 * Builds a lookup from a kind and a unique name to sprite metadata by decrypting, decompressing
 * and parsing two XML data files from a game data folder. Load reads items first and spells
 * second. ReadBin turns each file into an XDocument, and ReadItems and ReadSpells fill the shared
 * dictionary that Find queries. Each item also gets one extra entry for each valid enchantment
 * level, keyed as name@level.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Linq;

namespace DaldaFen.IconCore;

/// <summary>Exact local sprite metadata from items.bin/spells.bin.</summary>
public sealed class GameIconCatalog
{
    /// <summary>
    /// Keys pair a kind ("item" or "spell", as the readers write them) with a unique name. A later
    /// entry with the same key overwrites an earlier one.
    /// </summary>
    private readonly Dictionary<(string Kind, string Name), GameIconDefinition> definitions = new();
    /// <summary>
    /// Returns null when nothing matches. Matching is case-sensitive, because tuple equality uses
    /// default string equality.
    /// </summary>
    public GameIconDefinition? Find(string kind, string name) => definitions.GetValueOrDefault((kind, name));

    public static GameIconCatalog Load(string gameData)
    {
        GameIconCatalog catalog = new();
        catalog.ReadItems(ReadBin(Path.Combine(gameData, "items.bin")));
        catalog.ReadSpells(ReadBin(Path.Combine(gameData, "spells.bin")));
        return catalog;
    }

    internal static XDocument ReadBin(string path)
    {
        using DES des = DES.Create();
        // The file is DES-encrypted with this fixed key and IV, and the decrypted stream is gzip
        // data holding XML.
        des.Key = [0x01, 0x23, 0x45, 0x67, 0x89, 0xAB, 0xCD, 0xEF];
        des.IV = [0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00];
        using FileStream input = File.OpenRead(path);
        using CryptoStream crypto = new(input, des.CreateDecryptor(), CryptoStreamMode.Read);
        using GZipStream gzip = new(crypto, CompressionMode.Decompress);
        // DTDs are refused, no external resolver is used, and a document longer than 128 Mi
        // characters fails to load.
        XmlReaderSettings settings = new() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 128L * 1024 * 1024 };
        using XmlReader reader = XmlReader.Create(gzip, settings);
        return XDocument.Load(reader);
    }

    internal void ReadItems(XDocument document)
    {
        foreach (XElement item in document.Root?.Elements() ?? [])
        {
            string? unique = (string?)item.Attribute("uniquename");
            if (unique is null || unique.Length == 0) { continue; }
            // Without a uisprite attribute, a T<digit>_ prefix is cut off. T4_BAG gives the sprite
            // BAG, while T10_X keeps its full name because position 2 is not an underscore.
            string sprite = (string?)item.Attribute("uisprite") ?? (unique.Length > 3 && unique[0] == 'T' && char.IsDigit(unique[1]) && unique[2] == '_' ? unique[3..] : unique);
            // A missing or non-numeric tier becomes 0, and Render draws no tier frame for 0.
            int tier = int.TryParse((string?)item.Attribute("tier"), out int parsedTier) ? parsedTier : 0;
            string atlas = (string?)item.Attribute("uiatlas") ?? "RefItemAtlas";
            // Collects uispriteoverlay1 to uispriteoverlay3 in that order, dropping any that are
            // absent or empty.
            string[] overlays = Enumerable.Range(1, 3).Select(i => (string?)item.Attribute($"uispriteoverlay{i}")).OfType<string>().Where(s => s.Length > 0).ToArray();
            definitions[("item", unique)] = new(atlas, sprite, tier, 0, overlays);
            foreach (XElement enchantment in item.Element("enchantments")?.Elements("enchantment") ?? [])
            {
                // Levels that don't parse or fall outside 1..4 are skipped. An enchanted entry
                // such as "T4_BAG@2" falls back to the base atlas and sprite and shares the base
                // tier and overlays.
                if (int.TryParse((string?)enchantment.Attribute("enchantmentlevel"), out int value) &&
                    value is >= 1 and <= 4)
                {
                    definitions[("item", $"{unique}@{value}")] = new((string?)enchantment.Attribute("uiatlas") ?? atlas,
                        (string?)enchantment.Attribute("uisprite") ?? sprite, tier, value, overlays);
                }
            }
        }
    }

    internal void ReadSpells(XDocument document)
    {
        foreach (XElement spell in document.Root?.Elements() ?? [])
        {
            string? unique = (string?)spell.Attribute("uniquename");
            if (unique is null || unique.Length == 0) { continue; }
            // Spells have no tier, enchantment or overlays. The sprite defaults to the unique name
            // and the atlas to RefSpellAtlas.
            definitions[("spell", unique)] = new((string?)spell.Attribute("uiatlas") ?? "RefSpellAtlas", (string?)spell.Attribute("uisprite") ?? unique, 0, 0, null);
        }
    }
}
