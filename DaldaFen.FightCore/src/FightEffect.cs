/*
 * One actor-to-target effect, with its amount, optional spell index and health afterwards.
 */
namespace DaldaFen.FightCore;

public record FightEffect(
    EvidenceRef Evidence,
    long ActorId,
    long TargetId,
    string Kind,
    double Amount,
    int? SpellIndex,
    double? HealthAfter,
    string Association);
