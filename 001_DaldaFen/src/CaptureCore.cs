/// <summary>
/// Kind defaults to "event" when not given.
/// </summary>
record Decoded(ushort Code, Dictionary<string, object?> P, string Kind = "event");
record CharacterResourceState(long EntityId, double? Health, double? MaxHealth, double? Energy, double? MaxEnergy);
/// <summary>
/// SpellIndexes lists the active status effects of one entity.
/// </summary>
record CharacterStatusState(long EntityId, int[] SpellIndexes);
record DeathIdentityReveal(long EntityId, string? PlayerName, long? RelatedEntityId, string Role);
