using System.Text.Json;

namespace DaldaFen.Capture;

/// <summary>
/// Where a recorded fight took place; Tier is nullable so a fight can be logged without a known
/// tier.
/// </summary>
internal record MapContext(
    string ClusterIndex,
    string MapName,
    int? Tier,
    string Zone,
    string WorldType,
    string MapFile);

internal sealed record MapEntry(
    string Index,
    string MapName,
    string WorldType,
    string MapFile);

/// <summary>
/// Per-area limits; a null Tier or item power value means that limit is not set.
/// </summary>
internal sealed record MapClusterRule(
    string Zone,
    int? Tier,
    double? ItemPowerSoftCap,
    double? ItemPowerScaling);
