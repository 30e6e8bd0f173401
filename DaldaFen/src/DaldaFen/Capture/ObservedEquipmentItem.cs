namespace DaldaFen.Capture;

/// <summary>Fields of an observed equipment item instance.</summary>
internal sealed record ObservedEquipmentItem(
    long ObjectId,
    int ItemIndex,
    int Quality,
    string? Crafter,
    long? DurabilityRaw,
    string ParameterLayout);
