/*
 * Reads two display decisions from coach data: whether the player's build has an off-hand, and
 * which dimensions show their description.
 */
using System.Text.Json;

namespace DaldaFen.Viewer;

internal static class CoachPresentation
{
    public static bool HasOffHand(string requestJson)
    {
        using var request = JsonDocument.Parse(requestJson);
        if (!request.RootElement.TryGetProperty("input", out var expectedFight) || !expectedFight.TryGetProperty("fight", out var fight)
            || !fight.TryGetProperty("selectedEquipment", out var build) || build.ValueKind != JsonValueKind.Array) return false;
        // True when any selected item has slot offHand and at least one of name or internalName is
        // a non-blank string.
        return build.EnumerateArray().Any(item => item.ValueKind == JsonValueKind.Object
            && item.TryGetProperty("slot", out var slot) && slot.GetString() == "offHand"
            && new[] { "name", "internalName" }.Any(key => item.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString())));
    }

    /// <summary>
    /// Descriptions are hidden for exactly these three dimension keys.
    /// </summary>
    public static bool ShowDimensionDescription(string key) => key != "selection" && key != "skills_exchange" && key != "cast_timing";
}
