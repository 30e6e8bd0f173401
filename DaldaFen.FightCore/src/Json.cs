using System.Text.Json;

namespace DaldaFen.FightCore;

/// <summary>
/// Lenient readers for log rows: a missing key, a value of another kind or a non-object gives
/// null (or an empty array). Keys match exactly first, then ignoring case, since the writer spells
/// record properties in camelCase and event fields in PascalCase.
/// </summary>
internal static class Json
{
    public static string? Text(JsonElement element, string key) => Get(element, key) is { ValueKind: JsonValueKind.String } value ? value.GetString() : null;

    public static long? Long(JsonElement element, string key) => Get(element, key) is { ValueKind: JsonValueKind.Number } value && value.TryGetInt64(out var number) ? number : null;

    public static double? Number(JsonElement element, string key) => Get(element, key) is { ValueKind: JsonValueKind.Number } value ? value.GetDouble() : null;

    public static JsonElement[] Array(JsonElement element, string key) => Get(element, key) is { ValueKind: JsonValueKind.Array } value ? value.EnumerateArray().ToArray() : [];

    public static int? Spell(JsonElement element, string key) => Long(element, key) is { } value and >= int.MinValue and <= int.MaxValue ? (int)value : null;

    static JsonElement? Get(JsonElement element, string key)
    {
        if (element.ValueKind != JsonValueKind.Object) return null;
        if (element.TryGetProperty(key, out var exact)) return exact;
        foreach (var property in element.EnumerateObject())
            if (string.Equals(property.Name, key, StringComparison.OrdinalIgnoreCase)) return property.Value;
        return null;
    }
}
