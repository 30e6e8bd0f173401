/*
 * Bounds a fight in Unix milliseconds for one local entity and its allies.
 */
namespace DaldaFen.FightCore;

public record FightWindow(long StartedAtUnixMs, long EndedAtUnixMs, long LocalEntityId, long[] AllyEntityIds, string CompletionReason = "unknown");
