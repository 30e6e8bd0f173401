/*
 * Describes an icon by atlas, sprite, tier, enchantment and overlays.
 */
namespace DaldaFen.IconCore;

public sealed record GameIconDefinition(string Atlas, string Sprite, int Tier = 0, int Enchantment = 0, string[]? Overlays = null);
