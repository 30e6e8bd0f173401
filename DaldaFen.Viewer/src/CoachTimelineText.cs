using System.Text.RegularExpressions;

namespace DaldaFen.Viewer;

internal static class CoachTimelineText
{
    // Replaces each cast tag with the names of its skills. Tags without any known id are dropped.
    public static string Resolve(string text, Func<int, string?> nameForId)
    {
        // Normalizing first removes duplicate names so the replacement below does not repeat them.
        text = CoachSkillText.Normalize(text, nameForId);
        return Regex.Replace(text, @"\[cast:([\d,\s]+)\]", match =>
        {
            var names = match.Groups[1].Value
                .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Select(token => int.TryParse(token, out var id) ? nameForId(id) : null)
                .Where(name => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            if (names.Length == 0) return "";
            var namesText = string.Join(", ", names);
            // This reads the text before any replacement, so the check sees the original words
            // after the tag.
            var after = text[(match.Index + match.Length)..].TrimStart();
            // Skip a single name when the text right after the tag already starts with it.
            return names.Length == 1 && after.StartsWith(namesText, StringComparison.OrdinalIgnoreCase) ? "" : namesText;
        }, RegexOptions.IgnoreCase).Trim();
    }
}
