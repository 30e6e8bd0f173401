/*
 * Decides whether a match ended by a real kill. Observe records each victim's health readings and
 * flags damage that wipes out recent health; Resolve confirms that flag for the fighting pair.
 */
namespace DaldaFen.FightCore;
using System.Collections.Generic;
/// <summary>A lethal collapse wins only when trustworthy health corroborates it.</summary>
public sealed class CorruptedFinish {
    private readonly Dictionary<long, (long At, double Hp)> health = [];
    private (long At, long Victim, long Killer)? lethal;
    public const string Marker = "CORRUPTED_MATCH_END_SPELL";
    public const string Reason = "corrupted match ended";
    public void Observe(long at, long victim, long? actor, double? change, double? newHealth) {
        // A positive reading for the flagged victim shows they survived, so the pending kill is
        // dropped.
        if (lethal is { } death && death.Victim == victim && newHealth is > 0) lethal = null;
        // Without a reading, another actor's damage counts as lethal only if it covers the last
        // positive health seen 0–2000 ms earlier, e.g. Hp 30 at 1500 ms before, change -30.
        if (newHealth is { } observed) health[victim] = (at, observed);
        else if (change is < 0 && actor is { } killer && killer != victim && health.TryGetValue(victim, out var last) && last.Hp > 0 && at - last.At is >= 0 and <= 2000 && -change >= last.Hp) lethal = (at, victim, killer);
    }
    /// <summary>
    /// Accepts only a flag 0–1000 ms old whose victim and killer are self and enemy, in either
    /// order.
    /// </summary>
    public (long Loser, long Winner)? Resolve(long at, long self, long enemy) => lethal is { } death && at - death.At is >= 0 and <= 1000 && (death.Victim == self && death.Killer == enemy || death.Victim == enemy && death.Killer == self) ? (death.Victim, death.Killer) : null;
}
