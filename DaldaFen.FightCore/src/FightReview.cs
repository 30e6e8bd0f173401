namespace DaldaFen.FightCore;

/// <summary>
/// The review of one fight: who fought whom, downs, builds, casts with their effects, team totals,
/// the outcome label and data-quality counts.
/// </summary>
public record FightReview(
    int SchemaVersion,
    string EngineVersion,
    FightWindow Window,
    string Result,
    long[] OpponentIds,
    BuildEvidence[] Players,
    ReviewedCast[] Casts,
    FightEffect[] Effects,
    CombatEdge[] Edges,
    CombatDeath[] Deaths,
    FightMetrics Metrics,
    FightDataQuality Quality);

/// <summary>
/// Damage counts only cross-side hits; healing counts friendly heals and heals by enemy
/// participants.
/// </summary>
public record FightMetrics(double FriendlyDamage, double EnemyDamage, double FriendlyHealing, double EnemyHealing);

/// <summary>
/// How much of the log could not be used: unreadable rows, casts with no name, effects not linked
/// to a skill and shields with no cast, and why the outcome was decided.
/// </summary>
public record FightDataQuality(int MalformedRows, int UnnamedCasts, int UnresolvedEffects, int UnmatchedShields, string OutcomeReason);
