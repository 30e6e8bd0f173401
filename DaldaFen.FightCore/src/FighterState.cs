/*
 * Snapshots one entity's health, energy and mount as separate resource values.
 */
namespace DaldaFen.FightCore;

public record FighterState(long EntityId, ResourceValue Health, ResourceValue Energy, ResourceValue Mount);
