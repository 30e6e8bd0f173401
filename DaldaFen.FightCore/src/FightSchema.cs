namespace DaldaFen.FightCore;

/// <summary>
/// Keys and values of the processed log as DecodedLogWriter writes them, read by the review
/// engine. Row kinds are the writer's "type" values; combat sub-kinds are PhotonEvents.Label texts.
/// </summary>
public static class FightSchema
{
    /// <summary>
    /// Mirrors ProcessedLogSchema.Version, so the reader's version cannot drift from the writer's.
    /// </summary>
    public const int Version = ProcessedLogSchema.Version;

    // Root keys of a row.
    public const string Event = "type";
    public const string EventType = "eventName";
    public const string EventCode = "eventCode";
    public const string Fields = "fields";
    public const string InternalName = "internalName";
    public const string CastName = "spellEnglishName";
    public const string EntityId = "entityId";
    /// <summary>
    /// A death row names its killer under the caster key, so KillerId reads "casterId".
    /// </summary>
    public const string KillerId = "casterId";
    public const string Players = "players";
    public const string Equipment = "equipment";
    public const string SelectedSkills = "selectedSkills";
    public const string PlayerName = "playerName";
    public const string ItemPower = "itemPower";
    public const string Statuses = "statuses";

    // Keys inside the event fields.
    public const string VictimId = "AffectedId";
    public const string Change = "Change";
    public const string NewHealth = "NewHealth";
    /// <summary>
    /// EffectSpellIndex and SpellIndex name the same "SpellIndex" key. Editing one constant leaves
    /// the other unchanged.
    /// </summary>
    public const string EffectSpellIndex = "SpellIndex";
    /// <summary>
    /// Cast rows carry their ids with a trailing 1 ("CasterId1", "AffectedId1"), unlike VictimId's
    /// "AffectedId".
    /// </summary>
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
    public const string PlayerObserved = "player_observed";
    public const string LocalPlayerRebound = "local_player_rebound";
    public const string PlayerRemoved = "player_removed";
    public const string PartyState = "party_state";
    public const string Death = "combat_death";
    public const string Downed = "combat_downed";
    public const string PlayerRevealed = "player_revealed";
    public const string ObservedItemPower = "observed_item_power";
    public const string PlayerStatusState = "player_status_state";
    /// <summary>
    /// The same literal DisplayPlayerName substitutes for the name "PA".
    /// </summary>
    public const string HiddenPlayerName = "Mysterious Stranger";

    // Combat sub-kinds (event labels).
    public const string HealthUpdate = "health_update";
    public const string HealthUpdates = "health_updates";
    public const string CastStart = "cast_start";
    public const string CastSpell = "cast_spell";
    public const string ChannelingEnded = "channeling_ended";
    public const string ShieldUpdate = "shield_update";
    public const string DeathCompletion = "photon-event164";

    // Spell and completion-reason values.
    public const string Knockdown = "SPELL_IRONCLAD_PACT";
    public const string PassivePrefix = "PASSIVE_";
    public const string LocalDown = "local-player-unawakened-death";
    /// <summary>
    /// ObservedDown is LocalDown plus "-start", so a prefix match on LocalDown also catches
    /// ObservedDown.
    /// </summary>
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
