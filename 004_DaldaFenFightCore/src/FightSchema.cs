namespace DaldaFen.FightCore;

/// <summary>
/// Keys and values of the processed log as DecodedLogWriter writes them, read by the review
/// engine. Row kinds are the writer's "type" values; combat sub-kinds are PhotonEvents.Label texts.
/// </summary>
public static class FightSchema
{
    public const int Version = ProcessedLogSchema.Version;

    // Root keys of a row.
    public const string Event = "type";
    public const string EventType = "eventName";
    public const string MsgType = "eventCode";
    public const string KillFame = "fields";
    public const string InternalName = "internalName";
    public const string CastName = "spellEnglishName";
    public const string EntityId = "entityId";
    public const string KillerId = "casterId";
    public const string DeathType = "eventName";
    public const string Team = "players";
    public const string Loadout = "equipment";
    public const string Skills = "selectedSkills";
    public const string Guild = "playerName";
    public const string HealthHp = "itemPower";
    public const string VerifiedEquipment = "statuses";

    // Keys inside the event fields.
    public const string VictimId = "AffectedId";
    public const string CumulativeFame = "Change";
    public const string TotalFame = "NewHealth";
    public const string EffectSpellIndex = "SpellIndex";
    public const string CasterId = "CasterId1";
    public const string SpellIndex = "SpellIndex";
    public const string PrimaryTargetId = "AffectedId1";
    public const string AbilityId = "SourceObjectIndex";
    public const string Amount = "Amount";

    // Keys and slot names of equipment items.
    public const string ItemId = "itemIndex";
    public const string Slot = "slot";
    public const string Encoded = "encoded";
    public const string Armor = "chest";
    public const string Backpack = "bag";

    // Row kinds.
    public const string MemberObserved = "player_observed";
    public const string MemberChanged = "local_player_rebound";
    public const string MemberRemoved = "player_removed";
    public const string Battleground = "party_state";
    public const string FameMessage = "combat_death";
    public const string KillFeed = "combat_downed";
    public const string GuildChanged = "player_revealed";
    public const string ObservationArchive = "observed_item_power";
    public const string GearObserved = "player_status_state";
    public const string ObservedGuild = "Mysterious Stranger";

    // Combat sub-kinds (event labels).
    public const string NoFameHealth = "health_update";
    public const string RawDamage = "health_updates";
    public const string Casting = "cast_start";
    public const string PowerCasting = "cast_spell";
    public const string Cancel = "channeling_ended";
    public const string TtfUpdate = "shield_update";
    public const string Timeout = "photon-event164";

    // Spell and completion-reason values.
    public const string Knockdown = "SPELL_IRONCLAD_PACT";
    public const string PassivePrefix = "PASSIVE_";
    public const string LocalDown = "local-player-unawakened-death";
    public const string ObservedDown = "local-player-unawakened-death-start";
    public const string LocalCombatLost = "local-combat-lost";
    public const string LocalCombatTimeout = "local-combat-timeout";

    // Output labels.
    public const string RecentDamageFinish = "recent-damage-finish";
    public const string FameDown = "fame-down";
    public const string Reconstructed = "reconstructed";
    public const string Inferred = "inferred";
    public const string Exact = "exact";
    public const string Ambiguous = "ambiguous";
    public const string Unassigned = "unassigned";
    public const string Damage = "damage";
    public const string Heal = "heal";
    public const string Shield = "shield";

    // Outcome labels, matched by prefix in the viewer.
    public const string TeamUnknown = "Team fight";
    public const string Traded = "Trade";
    public const string Insufficient = "Death";
    public const string LostTeam = "Got ratted";
    public const string LostPairwise = "Got ganked";
    public const string NoResult = "Disengaged";
    public const string WonConflict = "Rat";
    public const string WonPairwise = "Gank";
    public const string InsufficientPair = "Killed";
    public const string WonTeam = "Multi-kills";
    public const string WonTeamConflict = "Multiple kills";
    public const string WonUnprovenTeam = "Observed";
}
