/*
 * Loads per-node stat reward rules from compressed game data and tracks the local character's
 * board levels from decoded server responses, then estimates an average item power for the
 * equipped items. Load decompresses and parses the XML into a maximum level per node plus rate
 * rewards; Observe fills a node-to-level map from response codes 150, 153 and 152, where 150
 * rebuilds the whole map and the other two only update it once a 150 has been seen. Calculate
 * passes that map to Bonus for each contributing slot and feeds the results to
 * ItemPowerCalculator.Average. ResetCharacter must be called on a character change so old levels
 * are not applied.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;

internal sealed record LocalItemPowerEstimate(float Average, int AssumedNormalSlots, int CandidateQualitySlots, bool HasProgression);

internal sealed class DestinyItemPowerCatalog
{
    /// <summary>
    /// Has no maximums, so Available is false and Observe ignores every event.
    /// </summary>
    public static readonly DestinyItemPowerCatalog Empty = new([], []);
    private readonly int[] maximumLevels;
    private readonly Reward[] rewards;
    public bool Available => maximumLevels.Length > 0;

    private DestinyItemPowerCatalog(int[] maximumLevels, Reward[] rewards) { this.maximumLevels = maximumLevels; this.rewards = rewards; }
    /// <summary>
    /// Returns null for any index outside the parsed node list, which callers use to reject unknown
    /// node ids.
    /// </summary>
    public int? Maximum(int index) => index >= 0 && index < maximumLevels.Length ? maximumLevels[index] : null;
    public float Bonus(string itemName, IReadOnlyDictionary<int, int> levels)
    {
        // Text after the first '@' is dropped, and tier is the digit at position 1 or 0 if none;
        // e.g. "T5_MAIN_SWORD@2" gives name "T5_MAIN_SWORD" and tier 5.
        var name = itemName.Split('@', StringSplitOptions.None)[0];
        var tier = name.Length > 1 && char.IsDigit(name[1]) ? name[1] - '0' : 0;
        // Regular rewards count levels up to BaseLevels, elite rewards only the levels beyond it;
        // with BaseLevels 100, level 120 and Rate 0.2, regular adds 20 and elite adds 4. Nodes
        // missing from levels count as 0.
        return rewards.Where(r => tier >= r.MinimumTier && tier <= r.MaximumTier && r.Patterns.Any(p => p.IsMatch(name))).Sum(r => r.Rate * (r.Elite ? Math.Max(0, levels.GetValueOrDefault(r.Node) - r.BaseLevels) : Math.Min(r.BaseLevels, levels.GetValueOrDefault(r.Node))));
    }
    public static DestinyItemPowerCatalog Load(string gameData)
    {
        try
        {
            var path = Path.Combine(gameData, "GameInfo.bin");
            // A missing file yields Empty, and any failure while decompressing or parsing is
            // written to stderr and also yields Empty.
            if (!File.Exists(path)) return Empty;
            return FromXml(XDocument.Load(new MemoryStream(SpellCatalog.Decompress(path))));
        }
        catch (Exception error) { Console.Error.WriteLine("Alternate Destiny Board rules unavailable: " + error.Message); return Empty; }
    }
    internal static DestinyItemPowerCatalog FromXml(XDocument document)
    {
        var root = document.Root!;
        // ToDictionary throws on a duplicate key, which inside Load ends in the catch.
        var parents = root.Elements("dictionary").ToDictionary(n => (string)n.Attribute("key")!);
        // A node's index is its position among the dictionary and array children, so catalog
        // indices follow document order.
        var nodes = root.Elements().Where(n => n.Name.LocalName is "dictionary" or "array").ToArray();
        var maximums = new int[nodes.Length];
        var rewards = new List<Reward>();
        for (var i = 0; i < nodes.Length; i++)
        {
            var node = nodes[i];
            // Level tables come from the dictionary named by original-key, or from the one keyed
            // "5" when that attribute is absent, and from the node itself when no such dictionary
            // exists.
            var levelSource = parents.GetValueOrDefault((string?)node.Attribute("original-key") ?? "5") ?? node;
            // When rewardsRegular has no non-blank lines, the count of child elements under the
            // node's own rewardsRegulars is used instead.
            var regular = CountNonBlankLines(levelSource.Element("rewardsRegular")); if (regular == 0) regular = node.Element("rewardsRegulars")?.Elements().Count() ?? 0;
            // Maximum level is regular plus elite line counts, e.g. 100 regular and 20 elite lines
            // give 120.
            maximums[i] = regular + CountNonBlankLines(levelSource.Element("rewardsElite"));
            foreach (var (table, elite) in new[] { ("rewards", false), ("rewardsEliteSup", true) })
                foreach (var reward in node.Element(table)?.Elements("dict") ?? [])
                {
                    // Only BaseStats/stats entries whose rate parses with the invariant culture
                    // and is finite become rewards; the rest are skipped.
                    if ((string?)reward.Attribute("k") != "BaseStats" || (string?)reward.Attribute("k2") != "stats" || !float.TryParse((string?)reward.Attribute("dict"), NumberStyles.Float, CultureInfo.InvariantCulture, out var rate) || !float.IsFinite(rate)) continue;
                    // Glob patterns become anchored regexes where '*' matches any run and '?' one
                    // character, so "T?_MAIN_*" matches "T5_MAIN_SWORD"; the 100 ms timeout makes
                    // a runaway match throw instead of hanging.
                    var patterns = reward.Elements("value").Select(p => (string?)p.Attribute("string")).OfType<string>().Select(p => new Regex("^" + Regex.Escape(p).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100))).ToArray();
                    // Tiers default to 0 through 99 when min or max is absent, and BaseLevels
                    // takes the regular count that splits regular from elite levels in Bonus.
                    rewards.Add(new(i, regular, elite, rate, (int?)reward.Attribute("min") ?? 0, (int?)reward.Attribute("max") ?? 99, patterns));
                }
        }
        return new(maximums, rewards.ToArray());
    }
    /// <summary>
    /// A null table counts as zero lines.
    /// </summary>
    internal static int CountNonBlankLines(XElement? table) => table?.Value.Split('\n').Count(line => !string.IsNullOrWhiteSpace(line)) ?? 0;

    internal sealed record Reward(int Node, int BaseLevels, bool Elite, float Rate, int MinimumTier, int MaximumTier, Regex[] Patterns);
}

internal sealed class DestinyItemPowerState
{
    /// <summary>True after server state has been seen for the current character.</summary>
    public bool HasSnapshot { get; private set; }
    /// <summary>
    /// Maps node index to points spent; only values between 0 and that node's catalog maximum are
    /// stored.
    /// </summary>
    private readonly Dictionary<int, int> levels = new();

    /// <summary>Destiny Board belongs to a character; discard it immediately
    /// when the capture observes that the local character has been replaced.</summary>
    public void ResetCharacter()
    {
        levels.Clear();
        HasSnapshot = false;
    }

    /// <summary>
    /// One element that is a bool, a string or not an integer rejects the whole list, as does a
    /// non-sequence or a string.
    /// </summary>
    private static int[]? Integers(object? raw)
    {
        if (raw is not System.Collections.IEnumerable values || raw is string) return null;
        var output = new List<int>();
        foreach (var value in values) if (value is not bool && value is not string && int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out var number)) output.Add(number); else return null;
        return output.ToArray();
    }
    /// <summary>
    /// True only when the element count matches and every element is a bool.
    /// </summary>
    private static bool Booleans(object? raw, int count) => raw is System.Collections.IEnumerable values && raw is not string && values.Cast<object?>().Count() == count && values.Cast<object?>().All(v => v is bool);
    public bool Observe(Decoded e, long? localId, DestinyItemPowerCatalog catalog)
    {
        // Only responses addressed to the local character's object id are used, and nothing is
        // accepted while the catalog is empty.
        if (!catalog.Available || e.Kind != "response" || localId is null || !long.TryParse(e.P.GetValueOrDefault("ReceiverUserObjectId")?.ToString(), out var receiver) || receiver != localId) return false;
        if (e.Code == 150)
        {
            var bonuses = Integers(e.P.GetValueOrDefault("BonusIndex"));
            if (bonuses is not null)
            {
                var index = Integers(e.P.GetValueOrDefault("BonusIndexPerTree"));
                var used = Integers(e.P.GetValueOrDefault("UsedPointsPerTree"));
                if (index is not null && used is not null && index.Length == used.Length && Booleans(e.P.GetValueOrDefault("Activated"), index.Length) && Booleans(e.P.GetValueOrDefault("IsActive"), index.Length))
                {
                    // Full snapshot: the map is cleared and rebuilt, and entries with used points
                    // outside 0 to maximum are dropped rather than clamped.
                    levels.Clear(); for (var i = 0; i < index.Length; i++) if (catalog.Maximum(index[i]) is { } maximum && used[i] >= 0 && used[i] <= maximum) levels[index[i]] = used[i];
                    // Nodes listed in BonusIndex are set to their maximum, overriding any per-tree
                    // value for the same index.
                    foreach (var bonus in bonuses) if (catalog.Maximum(bonus) is { } maximum) levels[bonus] = maximum;
                    HasSnapshot = true; return true;
                }
            }
            return false;
        }
        // Partial updates are ignored until a snapshot exists, because on their own they leave the
        // other nodes undefined.
        if (HasSnapshot && e.Code == 153)
        {
            // Node ids and their new levels are paired by position across the two arrays.
            var nodes = Integers(e.P.GetValueOrDefault("BonusIndex")); var values = Integers(e.P.GetValueOrDefault("BonusIndexPerTree"));
            if (nodes is not null && values is not null && nodes.Length == values.Length && e.P.ContainsKey("UsedPointsPerTree") && e.P.ContainsKey("Activated"))
            {
                for (var i = 0; i < nodes.Length; i++) if (catalog.Maximum(nodes[i]) is { } maximum && values[i] >= 0 && values[i] <= maximum) levels[nodes[i]] = values[i];
                return true;
            }
            return false;
        }
        // Code 152 carries one node and one level as scalars, applied only when the level is
        // within that node's range.
        if (HasSnapshot && e.Code == 152 && e.P.ContainsKey("UsedPointsPerTree") && int.TryParse(e.P.GetValueOrDefault("BonusIndex")?.ToString(), out var node) && int.TryParse(e.P.GetValueOrDefault("BonusIndexPerTree")?.ToString(), out var points) && catalog.Maximum(node) is { } max && points >= 0 && points <= max) { levels[node] = points; return true; }
        return false;
    }
    /// <summary>
    /// Returns null when fewer than 10 slots are given, an equipped item has no power definition,
    /// or the average is missing or not finite.
    /// </summary>
    public LocalItemPowerEstimate? Calculate(int[] equipment, ItemCatalog catalog, LocalItemPowerTracker objects, (double X, double Y)? cap)
    {
        if (equipment.Length < 10) return null;
        var inputs = new Dictionary<int, ItemPowerInput?>(); var assumed = 0; var candidates = 0;
        // A two-handed item in slot 0 makes slot 1 skipped entirely rather than counted as empty.
        var twoHanded = catalog.Find(equipment[0])?.PowerDefinition?.TwoHanded == true;
        foreach (var slot in ItemPowerCalculator.ContributingSlots)
        {
            if (slot == 1 && twoHanded) continue;
            var type = equipment[slot];
            if (type == 0) { inputs[slot] = null; continue; }
            var item = catalog.Find(type);
            if (item?.PowerDefinition is not { } definition) return null;
            // Items with a quality known from tracked objects count as candidates; others assume
            // quality 1 and count as assumed.
            var quality = objects.CandidateQuality(type);
            if (quality is not null) candidates++; else assumed++;
            // Before any snapshot the levels map is empty, so Bonus contributes 0 here.
            inputs[slot] = new(definition.BasePower, quality ?? 1, catalog.Destiny.Bonus(item.InternalName, levels), definition.MasteryModifier, 0, 0);
        }
        var average = ItemPowerCalculator.Average(inputs, twoHanded, (float?)cap?.X, (float?)cap?.Y);
        return average is { } value && float.IsFinite(value) ? new(value, assumed, candidates, HasSnapshot) : null;
    }
}
