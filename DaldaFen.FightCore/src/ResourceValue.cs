/*
 * An optional value and maximum, with their source and optional Unix-millisecond update time.
 */
namespace DaldaFen.FightCore;

public record ResourceValue(double? Value, double? Maximum, string Source, long? UpdatedAtUnixMs);
