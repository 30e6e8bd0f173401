/*
 * Computes a per-item power value and a slot average from parsed inputs, and reads the static
 * inputs from XML attributes. The item value adds base power, a quality bonus, a character bonus
 * scaled by the mastery modifier and a flat modifier, then subtracts durability reduction. Above
 * an optional cap, the excess is scaled down. Average calls Item once per contributing slot with
 * the same cap settings. ItemPowerDefinition supplies base power, mastery and the two-handed flag,
 * and an enchantment element can override the item's base power.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Xml.Linq;

namespace DaldaFen.Capture;

internal sealed record ItemPowerInput(
    float BasePower,
    int? Quality,
    float? CharacterBonus,
    float MasteryModifier,
    float? FlatModifier,
    float? DurabilityReduction);

internal static class ItemPowerCalculator
{
    /// <summary>
    /// Average always divides by this array's length (6), so slot 5 and anything above 6 never
    /// contribute.
    /// </summary>
    internal static readonly int[] ContributingSlots = { 0, 1, 2, 3, 4, 6 };

    public static float? Item(ItemPowerInput input,
        float? cap = null, float? excessScaling = null)
    {
        float qualityBonus;
        // Any missing or non-finite input, a quality outside 1..5 or a negative mastery modifier
        // makes the whole result null.
        if (input.Quality is null || input.Quality is < 1 or > 5 ||
            input.CharacterBonus is null || input.FlatModifier is null ||
            input.DurabilityReduction is null ||
            !float.IsFinite(input.BasePower) ||
            !float.IsFinite(input.CharacterBonus.Value) ||
            !float.IsFinite(input.FlatModifier.Value) ||
            !float.IsFinite(input.DurabilityReduction.Value) ||
            !float.IsFinite(input.MasteryModifier) ||
            input.MasteryModifier < 0)
            return null;

        // Quality 1 falls to the default arm and adds nothing.
        qualityBonus = input.Quality.Value switch
        {
            2 => 20f,
            3 => 40f,
            4 => 60f,
            5 => 100f,
            _ => 0f
        };

        // Example: base 1000, quality 3 (+40), character bonus 100 with mastery 0.5 (+150), flat
        // 10, durability 5 gives 1195.
        var final = input.BasePower + qualityBonus +
            input.CharacterBonus.Value * (1f + input.MasteryModifier) +
            input.FlatModifier.Value - input.DurabilityReduction.Value;
        // With neither cap argument the sum is returned uncapped, and a sum that overflowed to
        // infinity becomes null.
        if (cap is null && excessScaling is null)
            return float.IsFinite(final) ? final : null;
        // Supplying only one of cap and excessScaling is rejected rather than half-applied.
        if (cap is null || excessScaling is null ||
            !float.IsFinite(cap.Value) || !float.IsFinite(excessScaling.Value) ||
            cap < 0 || excessScaling < 0)
            return null;
        // Example: 1195 with cap 1100 and scaling 0.5 gives 1100 + 95 × 0.5 = 1147.5; below the
        // cap the second term is 0.
        return MathF.Min(final, cap.Value) +
            MathF.Max((final - cap.Value) * excessScaling.Value, 0f);
    }

    public static float? Average(
        IReadOnlyDictionary<int, ItemPowerInput?> slots,
        bool twoHanded,
        float? cap = null,
        float? excessScaling = null)
    {
        float sum = 0;
        foreach (int rawSlot in ContributingSlots)
        {
            // For a two-handed weapon, slot 1 reuses slot 0's entry, so the main-hand item is
            // counted twice.
            var slot = rawSlot == 1 && twoHanded ? 0 : rawSlot;
            // A missing key makes the whole average null, while a key present with a null entry
            // adds 0 and still counts in the divisor.
            if (!slots.TryGetValue(slot, out var input))
                return null;
            if (input is null)
                continue;
            var itemPower = Item(input, cap, excessScaling);
            if (itemPower is null)
                return null;
            sum += itemPower.Value;
        }
        return sum / ContributingSlots.Length;
    }
}

internal sealed record ItemPowerDefinition(
    float BasePower,
    float MasteryModifier,
    bool TwoHanded)
{
    public static ItemPowerDefinition? FromXml(
        XElement item, XElement? enchantment = null)
    {
        // Parses with the invariant culture; a missing attribute, unparseable text or a non-finite
        // value yields null.
        static float? Number(XElement element, string key)
        {
            return float.TryParse(
                (string?)element.Attribute(key),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var value) && float.IsFinite(value)
                ? value
                : null;
        }
        // The enchantment's itempower wins, and the item's own attribute is the fallback when the
        // enchantment lacks it.
        var basePower = enchantment is null
            ? Number(item, "itempower")
            : Number(enchantment, "itempower") ?? Number(item, "itempower");
        if (basePower is null)
            return null;
        // A missing mastery attribute means 0, but a negative one rejects the whole definition.
        var mastery = Number(item, "masterymodifier") ?? 0;
        if (mastery < 0)
            return null;
        // A missing or unparseable twohanded attribute counts as false.
        bool twoHanded = bool.TryParse(
            (string?)item.Attribute("twohanded"), out var value) && value;
        return new ItemPowerDefinition(basePower.Value, mastery, twoHanded);
    }
}
