/// <summary>
/// Ends a PvP round once the hostile damage that kept it going has stopped: a round whose last
/// hostile hit is older than the inactivity limit ends at that hit. Also reads the game's combat
/// state message (event 257: 0 entity id, 1 in active combat, 2 in passive combat).
/// </summary>
internal sealed class CombatStateTracker
{
    private const ushort CombatStateEvent = 257;
    private static readonly TimeSpan InactiveAfter = TimeSpan.FromSeconds(20);
    private readonly Dictionary<long, DateTimeOffset> lastDamage = [];

    public static bool TryDecode(Decoded e, out (long EntityId, bool InActiveCombat, bool InPassiveCombat, ushort SourceCode) state)
    {
        state = default;
        if (e.Kind != "event" || e.Code != CombatStateEvent || e.P.GetValueOrDefault("0") is not { } raw || raw is not (byte or short or int or long)) return false;
        state = (Convert.ToInt64(raw), e.P.GetValueOrDefault("1") is true, e.P.GetValueOrDefault("2") is true, e.Code);
        return true;
    }

    public void ResetWorld() => lastDamage.Clear();

    public void ResetEncounter() => lastDamage.Clear();

    /// <summary>Both sides of a hostile hit count as still fighting from that moment.</summary>
    public void Damage(long attacker, long target, DateTimeOffset at)
    {
        foreach (var id in new[] { attacker, target })
            if (!lastDamage.TryGetValue(id, out var previous) || previous < at) lastDamage[id] = at;
    }

    public void Remove(long entityId) => lastDamage.Remove(entityId);

    public (string Reason, DateTimeOffset EndedAt)? Evaluate(DateTimeOffset now) =>
        NextEvaluationAt() is { } deadline && now >= deadline ? ($"recent-damage-inactive-{InactiveAfter.TotalSeconds:0}s", deadline - InactiveAfter) : null;

    public DateTimeOffset? NextEvaluationAt() => lastDamage.Count == 0 ? null : lastDamage.Values.Max() + InactiveAfter;
}
