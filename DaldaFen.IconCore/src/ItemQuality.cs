/*
 * Maps an item's quality code, read from a JSON object, to a display name and a frame sprite name.
 * Codes outside 1 to 5, and null, yield null from all three methods.
 */
using System.Text.Json;

namespace DaldaFen.IconCore;

/// <summary>Reads and names numeric item-quality codes.</summary>
public static class ItemQuality
{
    public static int? Read(JsonElement item)
    {
        if (item.ValueKind != JsonValueKind.Object) { return null; }
        // "quality" is tried before "q". If the first is present but not numeric or out of range,
        // the loop still goes on to "q".
        foreach (string name in new[] { "quality", "q" })
        {
            if (item.TryGetProperty(name, out JsonElement prop) &&
                prop.ValueKind == JsonValueKind.Number && prop.TryGetInt32(out int value) &&
                value is >= 1 and <= 5)
            {
                return value;
            }
        }
        return null;
    }

    public static string? Name(int? quality) => quality switch
    {
        1 => "Normal",
        2 => "Good",
        3 => "Outstanding",
        4 => "Excellent",
        5 => "Masterpiece",
        _ => null,
    };

    public static string? FrameSprite(int? quality) => quality switch
    {
        1 => "ITEMS_FRAME_STONE",
        2 => "ITEMS_FRAME_IRON",
        3 => "ITEMS_FRAME_BRONZE",
        4 => "ITEMS_FRAME_SILVER",
        5 => "ITEMS_FRAME_GOLD",
        _ => null,
    };
}
