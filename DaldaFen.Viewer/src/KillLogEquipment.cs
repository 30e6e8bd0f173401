using System.Text.Json;

namespace DaldaFen.Viewer;

/// <summary>
/// The equipment list of a kill-log participant keyed by the viewer's slot names: an item that
/// names its slot keeps it, the others take the slot of their position, in the capture core's
/// order.
/// </summary>
internal static class KillLogEquipment
{
    private static readonly string[] Slots = ["mainHand", "offHand", "head", "chest", "shoes", "bag", "cape", "mount", "potion", "food"];

    public static Dictionary<string, JsonElement> BySlot(List<JsonElement> items)
    {
        var bySlot = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < items.Count; index++)
        {
            if (items[index].ValueKind != JsonValueKind.Object) continue;
            var slot = items[index].TryGetProperty("slot", out var named) && named.ValueKind == JsonValueKind.String ? named.GetString() : index < Slots.Length ? Slots[index] : null;
            if (!string.IsNullOrEmpty(slot)) bySlot[slot] = items[index];
        }
        return bySlot;
    }
}
