/*
 * Immutable records that describe a local player's loadout: LocalPlayerLoadout groups the player's
 * entity id, name and server with read-only lists of equipped items and selected skills.
 */
namespace DaldaFen.PvPVideo;

/// <summary>
/// The spell, quality and item object id fields default to null, and TwoHanded defaults to false,
/// so callers pass only what they know.
/// </summary>
internal record PlayerEquipmentSlot(
    string Slot,
    int ItemIndex,
    string InternalName,
    string EnglishName,
    int EnchantmentLevel,
    double? StaticItemPower,
    int? SelectedSpellIndex = null,
    string? SpellInternalName = null,
    string? SpellNameEnglish = null,
    bool TwoHanded = false,
    int? Quality = null,
    long? ItemObjectId = null,
    string? QualitySource = null);

internal record SelectedSkillSlot(
    int Slot,
    int SpellIndex,
    string InternalName,
    string EnglishName,
    string EnglishDescription);

internal record LocalPlayerLoadout(
    long EntityId,
    string PlayerName,
    string Server,
    IReadOnlyList<PlayerEquipmentSlot> Equipment,
    IReadOnlyList<SelectedSkillSlot> SelectedSkills);
