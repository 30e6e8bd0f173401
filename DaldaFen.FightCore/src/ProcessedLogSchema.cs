/*
 * Exposes one compile-time integer constant, Version, set to 2.
 */
namespace DaldaFen.FightCore;

public static class ProcessedLogSchema
{
    /// <summary>
    /// Other assemblies copy const values when compiled, so rebuild them after changing this.
    /// </summary>
    public const int Version = 2;
}
