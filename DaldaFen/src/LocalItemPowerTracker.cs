using System.Collections;
using System.Globalization;

/// <summary>
/// Tracks equipment objects seen in game traffic and the last complete equipment state of the local
/// character, so item power is rated only once every slot is known.
/// </summary>
internal sealed class LocalItemPowerTracker
{
    private readonly Dictionary<long, ObservedEquipmentItem> itemObjects = [];
    private IReadOnlyDictionary<int, ItemPowerInput>? completeSlots;
    private bool twoHanded;
    private string? lastReadiness;

    public ObservedEquipmentItem? Find(long objectId) => itemObjects.GetValueOrDefault(objectId);

    public int? CandidateQuality(int itemIndex)
    {
        // An item index seen with two or more qualities is ambiguous, so only a single distinct
        // quality is returned and anything else gives null.
        var values = itemObjects.Values.Where(item => item.ItemIndex == itemIndex).Select(item => item.Quality).Distinct().ToArray();
        return values.Length == 1 ? values[0] : null;
    }

    public void ResetWorld()
    {
        itemObjects.Clear();
        completeSlots = null;
        twoHanded = false;
        lastReadiness = null;
    }

    public void SetCompleteEquipmentState(IReadOnlyDictionary<int, ItemPowerInput> slots, bool isTwoHanded)
    {
        // The slots are copied so later changes to the caller's dictionary cannot alter a stored
        // complete state.
        completeSlots = new Dictionary<int, ItemPowerInput>(slots);
        twoHanded = isTwoHanded;
    }

    public float? Calculate(float? cap = null, float? scaling = null)
    {
        return completeSlots == null ? null : ItemPowerCalculator.Average(completeSlots, twoHanded, cap, scaling);
    }

    public void ReportReadiness(long? localId)
    {
        if (localId == null) return;
        var readiness = completeSlots == null
            ? "other_character"
            : Calculate() is null ? "incomplete" : "ready";
        // Readiness is written only when it changes, so repeated calls with the same state stay
        // quiet.
        if (readiness == lastReadiness) return;
        lastReadiness = readiness;
        Console.Error.WriteLine(CaptureReadiness.Prefix + readiness + CaptureReadiness.Suffix);
    }

    public ObservedEquipmentItem? Observe(Decoded message)
    {
        if (message.Kind != "response" || message.Code != 30 || !Integer(message.P, "0", out var objectId) ||
            objectId <= 0 || !Integer(message.P, "8", out var item) ||
            item <= 0 || item > int.MaxValue) return null;
        // The field that holds the ornament string decides the layout: a string at key 3 or at
        // key 6 puts it at 6, the alternate shape (keys 4, 7 and 11) puts it at 5, and a
        // non-string key 3 rejects the message.
        int? ornamentField = message.P.GetValueOrDefault("3") is string || message.P.GetValueOrDefault("6") is string ? 6 :
            message.P.ContainsKey("3") ? null :
            message.P.GetValueOrDefault("4") is IEnumerable current && current is not string &&
            message.P.GetValueOrDefault("7") is IEnumerable order && order is not string &&
            Integer(message.P, "11", out var grantPower) && grantPower >= 0 ? 5 : null;
        if (ornamentField == null) return null;
        var field = ornamentField.Value;
        // The quality is read from the key after the ornament field, so field 6 reads key 7 and
        // field 5 reads key 6; only 1 to 5 is accepted.
        if (!Integer(message.P, (field + 1).ToString(CultureInfo.InvariantCulture), out var quality) || quality is < 1 or > 5) return null;
        long? durability = Integer(message.P, (field + 2).ToString(CultureInfo.InvariantCulture), out var rawDurability) && rawDurability >= 0 ? rawDurability : null;
        var ornament = message.P.GetValueOrDefault(field.ToString(CultureInfo.InvariantCulture)) as string ?? "";
        var observed = new ObservedEquipmentItem(objectId, (int)item, (int)quality, ornament, durability, $"item fields {field} and {field + 1}");
        // A later message for the same object id replaces the earlier observation.
        itemObjects[objectId] = observed;
        return observed;
    }

    private static bool Integer(Dictionary<string, object?> fields, string key, out long value)
    {
        value = 0;
        // Booleans and strings are refused even when they would parse, so only numeric values
        // count as integers.
        return fields.TryGetValue(key, out var raw) && raw is not bool and not string &&
            long.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }
}
