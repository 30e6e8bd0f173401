/*
 * Hides player names in single labels and in free text, based on a shared mode string.
 */
using DaldaFen.Viewer;
using System.Buffers;
using System.Text.Json;

namespace DaldaFen.Viewer;

internal static class NamePrivacy
{
    internal const string Mask = "**********";
    internal static string Mode { get; set; } = "none";
    internal static bool Masks(bool opponent) => Mode == "all" || (Mode == "enemy" && opponent);
    /// <summary>
    /// A null or blank name shows as a dash whether or not masking applies.
    /// </summary>
    internal static string Display(string? name, bool opponent = false) => string.IsNullOrWhiteSpace(name) ? "—" : Masks(opponent) ? Mask : name;
    internal static string Redact(string text, IEnumerable<string?> names)
    {
        // Any mode other than "none" masks every name passed in, not only opponents.
        if (Mode == "none" || string.IsNullOrEmpty(text)) return text;
        // Longer names go first, so "Ann Lee" is masked whole before "Ann" can match its first
        // word. The lookarounds stop a name from matching inside a longer word.
        foreach (var name in names.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase).OrderByDescending(n => n!.Length))
            text = System.Text.RegularExpressions.Regex.Replace(text, $@"(?<![\p{{L}}\p{{N}}_]){System.Text.RegularExpressions.Regex.Escape(name!)}(?![\p{{L}}\p{{N}}_])", Mask, System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        return text;
    }
}
