/*
 * Finds item and spell names in coach text and maps each one to its internal id and kind.
 * FromRequest reads names from the fight in the request JSON into a case-insensitive alias table
 * and a per-slot choice table, then builds one regex from the aliases. AddChoice can add entries
 * later and rebuilds that regex. Split and Coach cut text into plain runs and mention runs with
 * it, and RemoveAdjacentDuplicates drops a mention that repeats the one just before it. Every
 * lookup by matched text depends on the regex being built from the current alias keys.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DaldaFen.Viewer;

internal sealed class CoachEquipmentMentions
{
    /// <summary>
    /// Maps a display name to its internal id and kind. Every insert uses TryAdd, so the first
    /// entry for a name keeps it.
    /// </summary>
    private readonly Dictionary<string, (string Id, string Kind)> aliases = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds one chosen mention per slot key, such as a loadout key or an equipment slot.
    /// </summary>
    private readonly Dictionary<string, CoachEquipmentMention> choices = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Null until built and whenever there are no aliases; Split and RemoveAdjacentDuplicates then
    /// return the text unchanged.
    /// </summary>
    private Regex? pattern;

    public static CoachEquipmentMentions FromRequest(string requestJson)
    {
        var mentions = new CoachEquipmentMentions();
        using var request = JsonDocument.Parse(requestJson);
        // When input.fight is missing, the instance is returned empty and has no pattern.
        if (!request.RootElement.TryGetProperty("input", out var expectedFight)
            || !expectedFight.TryGetProperty("fight", out var fight)) return mentions;
        // Selected equipment is read first, so on a shared name its id wins over the opponent's.
        foreach (var collectionName in new[] { "selectedEquipment", "opponentEquipment" })
        {
            if (!fight.TryGetProperty(collectionName, out var build) || build.ValueKind != JsonValueKind.Array) continue;
            foreach (var item in build.EnumerateArray())
                if (item.ValueKind == JsonValueKind.Object
                    && item.TryGetProperty("name", out var name) && name.ValueKind == JsonValueKind.String
                    && item.TryGetProperty("internalName", out var id) && id.ValueKind == JsonValueKind.String)
                {
                    var display = name.GetString();
                    var itemId = id.GetString();
                    if (string.IsNullOrWhiteSpace(display) || string.IsNullOrWhiteSpace(itemId)) continue;
                    mentions.aliases.TryAdd(display, (itemId, "item"));
                    // Only the player's own equipment fills slot choices, and the first item seen
                    // for a slot keeps it.
                    if (collectionName == "selectedEquipment" && item.TryGetProperty("slot", out var slot) && slot.ValueKind == JsonValueKind.String)
                    {
                        var key = slot.GetString();
                        if (key is not null) mentions.choices.TryAdd(key, new(display, itemId, "item"));
                    }
                    // Also match the item name without its tier prefix.
                    var inGameName = Regex.Replace(display, "^(?:Novice|Journeyman|Adept|Expert|Master|Grandmaster|Elder)'s\\s+", "", RegexOptions.IgnoreCase);
                    // Example: 'Expert's Broadsword' also registers 'Broadsword'. A stripped name
                    // shorter than four characters is not added.
                    if (inGameName.Length >= 4) mentions.aliases.TryAdd(inGameName, (itemId, "item"));
                }
        }
        if (fight.TryGetProperty("localLoadout", out var loadout) && loadout.ValueKind == JsonValueKind.Object)
            foreach (var key in new[] { "q", "w", "e", "head", "chest", "shoes" })
                if (loadout.TryGetProperty(key, out var loadoutSlot) && loadoutSlot.ValueKind == JsonValueKind.Object
                    && loadoutSlot.TryGetProperty("name", out var name) && name.ValueKind == JsonValueKind.String
                    && loadoutSlot.TryGetProperty("internalName", out var id) && id.ValueKind == JsonValueKind.String)
                {
                    var display = name.GetString();
                    var itemId = id.GetString();
                    if (display is null || itemId is null || string.IsNullOrWhiteSpace(display) || string.IsNullOrWhiteSpace(itemId)) continue;
                    mentions.aliases.TryAdd(display, (itemId, "spell"));
                    // Unlike TryAdd above, the indexer lets a loadout entry replace an equipment
                    // choice stored under the same slot key.
                    mentions.choices[key] = new(display, itemId, "spell");
                }
        mentions.RebuildPattern();
        return mentions;
    }

    public CoachEquipmentMention? Choice(string slot) => choices.GetValueOrDefault(slot);

    public void AddChoice(string slot, string name, string id, string kind)
    {
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(id)) return;
        choices[slot] = new(name, id, kind);
        aliases.TryAdd(name, (id, kind));
        RebuildPattern();
    }

    private void RebuildPattern()
    {
        // Longer names come first, so where two aliases start at the same place the longer one
        // wins, for example 'Great Axe' over 'Great'. The lookarounds stop a match from starting
        // or ending inside a longer word.
        pattern = aliases.Count == 0 ? null : new(
            @"(?<![\p{L}\p{N}])(?:" + string.Join("|", aliases.Keys.OrderByDescending(name => name.Length).Select(Regex.Escape)) + @")(?![\p{L}\p{N}])",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    public string RemoveAdjacentDuplicates(string text)
    {
        if (pattern is null) return text;
        var matches = pattern.Matches(text).Cast<Match>().ToArray();
        // Pairs are walked from the end, so removing text after one pair leaves the indexes of
        // earlier matches valid.
        for (var index = matches.Length - 1; index > 0; index--)
        {
            var previous = matches[index - 1];
            var current = matches[index];
            // Indexing by matched text works even when its case differs, because aliases ignores
            // case.
            var previousMention = aliases[previous.Value];
            var currentMention = aliases[current.Value];
            // Example, with both aliases sharing one id: 'Expert's Broadsword: the Broadsword
            // hits' becomes 'Expert's Broadsword hits', because the gap and the second mention are
            // removed.
            if (previousMention.Kind == "item" && currentMention.Kind == "item"
                && string.Equals(previousMention.Id, currentMention.Id, StringComparison.OrdinalIgnoreCase)
                && Regex.IsMatch(text[(previous.Index + previous.Length)..current.Index], @"^\s*:?\s*(?:the\s+)?$", RegexOptions.IgnoreCase))
                text = text.Remove(previous.Index + previous.Length, current.Index + current.Length - previous.Index - previous.Length);
        }
        return text;
    }

    /// <summary>Coach text as plain words and icon chips for each item or spell it names.</summary>
    public IReadOnlyList<MainWindow.AiDescriptionPart> Coach(string text) =>
        Split(text).Select(part => part.InternalName is null ? MainWindow.AiDescriptionPart.Words(part.Text)
            : MainWindow.AiDescriptionPart.Cast(part.Text, new MainWindow.IconRequest(part.Kind, part.InternalName))).ToArray();

    public IEnumerable<CoachEquipmentMention> Split(string text)
    {
        // Plain runs carry a null id, which Coach uses to tell them from mentions.
        if (pattern is null) { yield return new(text, null, "item"); yield break; }
        var position = 0;
        foreach (Match match in pattern.Matches(text))
        {
            if (match.Index > position) yield return new(text[position..match.Index], null, "item");
            var mention = aliases[match.Value];
            yield return new(match.Value, mention.Id, mention.Kind);
            position = match.Index + match.Length;
        }
        if (position < text.Length) yield return new(text[position..], null, "item");
    }
}
