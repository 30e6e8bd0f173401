/*
 * Cleans coach text that holds [cast:ids] tags, using a lookup from skill id to name, without
 * replacing the tags themselves. Three passes run in order. First, a tag that resolves to a single
 * name absorbs that name written next to it. Second, neighbouring tags with the same single name
 * merge. Third, known names repeated with 'and' or '&' collapse. Tags are matched again after the
 * first pass because its edits shift positions.
 */
using System.Text.RegularExpressions;

namespace DaldaFen.Viewer;

internal static class CoachSkillText
{
    public static string Normalize(string text, Func<int, string?> nameForId, IEnumerable<string>? knownNames = null)
    {
        var casts = new Regex(@"\[cast:([\d,\s]+)\]", RegexOptions.IgnoreCase);
        // A cast tag that resolves to a single name already names the skill, so the same name
        // written right before or after the tag is removed. Tags with several names are kept as they are.
        foreach (var match in casts.Matches(text).Cast<Match>().Reverse().ToArray())
        {
            var names = ResolvedNames(match);
            if (names.Length != 1) continue;
            var afterCast = Regex.Match(text[(match.Index + match.Length)..], @"^\s+" + Regex.Escape(names[0]) + @"(?![\p{L}\p{N}])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (afterCast.Success) text = text.Remove(match.Index + match.Length, afterCast.Length);
            var beforeCast = Regex.Match(text[..match.Index], @"(?<![\p{L}\p{N}])" + Regex.Escape(names[0]) + @"\s+$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (beforeCast.Success) text = text.Remove(beforeCast.Index, beforeCast.Length);
        }
        // Example: '[cast:5] and [cast:7]', where both ids name Fireball, becomes '[cast:5]'. The
        // pairs run backwards for the same index reason as the first pass.
        var matches = casts.Matches(text).Cast<Match>().ToArray();
        for (var index = matches.Length - 1; index > 0; index--)
        {
            var previous = matches[index - 1];
            var current = matches[index];
            var previousNames = ResolvedNames(previous);
            var currentNames = ResolvedNames(current);
            var between = text[(previous.Index + previous.Length)..current.Index];
            if (previousNames.Length == 1 && currentNames.Length == 1
                && string.Equals(previousNames[0], currentNames[0], StringComparison.OrdinalIgnoreCase)
                && Regex.IsMatch(between, @"^\s*(?:,\s*)?(?:(?:and|&)\s*)?$", RegexOptions.IgnoreCase))
                text = text.Remove(previous.Index + previous.Length, current.Index + current.Length - previous.Index - previous.Length);
        }

        // Collapse a known name repeated with "and" or "&" ("X and X") into a single mention.
        foreach (var name in (knownNames ?? []).Where(name => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.OrdinalIgnoreCase))
            text = Regex.Replace(text, @"(?<![\p{L}\p{N}])(" + Regex.Escape(name) + @")(?:\s*(?:,\s*)?(?:and|&)\s*\1)+(?![\p{L}\p{N}])",
                "$1", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return text;

        // Tokens that are not integers, ids with no name and repeated names all drop out. So
        // '[cast:5,7]', with both ids naming Fireball, counts as one name.
        string[] ResolvedNames(Match match) => match.Groups[1].Value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(token => int.TryParse(token, out var id) ? nameForId(id) : null).Where(name => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray()!;
    }
}
