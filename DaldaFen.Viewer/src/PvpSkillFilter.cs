/*
 * Separates player-facing skills from a fixed set of system markers for match starts and ends,
 * arena entry, reward teleport and spawn invulnerability.
 */
namespace DaldaFen.Viewer;

internal static class PvpSkillFilter
{
    static readonly HashSet<string> SystemMarkers = new(StringComparer.OrdinalIgnoreCase)
    {
        "CORRUPTED_MATCH_START_SPELL", "CORRUPTED_MATCH_END_SPELL", "HELLGATE_MATCH_START_SPELL",
        "HELLGATE_MATCH_END_SPELL", "ARENA_COMBATROUND_RESET_SPELL", "ARENA_ENTER", "ARENA_1V1_ENTER",
        "MATCHREWARDTELEPORT", "SPAWN_INVULNERABILITY", "CD_INVADER_SPAWN_INVULNERABILITY"
    };
    /// <summary>
    /// Matching ignores case. A null name counts as player-facing, as does any name not in the set.
    /// </summary>
    public static bool IsPlayerFacing(string? internalName) =>
        internalName is null || !SystemMarkers.Contains(internalName);
}
