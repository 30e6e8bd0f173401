using System.Collections.Generic;
using System.Text.Json;

namespace DaldaFen.FightCore;

/// <summary>
/// A positional record compares its members for equality, but arrays and dictionaries compare by
/// reference, so two instances built from identical JSON are equal only when they share the same
/// collection instances.
/// </summary>
public record BuildEvidence(
    long EntityId,
    string? Name,
    EvidenceRef? Observation,
    JsonElement[] Equipment,
    JsonElement[] SelectedSkills,
    double? ItemPower,
    EvidenceRef? ItemPowerEvidence,
    JsonElement[] ActiveEffects,
    IReadOnlyDictionary<string, EvidenceRef> EquipmentEvidence,
    EvidenceRef? SkillsEvidence,
    EvidenceRef? StatusEvidence);

/// <summary>
/// The same reference equality applies to Sources, Effects and States. TargetId and SpellIndex are
/// nullable, so a cast may carry neither.
/// </summary>
public record ReviewedCast(
    int Id,
    long TimestampUnixMs,
    long LastActivityTimestampUnixMs,
    long CasterId,
    long? TargetId,
    int? SpellIndex,
    string InternalName,
    string Name,
    string Origin,
    double Damage,
    double Healing,
    double Shield,
    EvidenceRef[] Sources,
    FightEffect[] Effects,
    FighterState[] States);

public record CombatEdge(long TimestampUnixMs, long SourceId, long TargetId);

/// <summary>
/// KillerId is nullable, so a death can be stored without a killer.
/// </summary>
public record CombatDeath(long TimestampUnixMs, long PlayerId, long? KillerId);
