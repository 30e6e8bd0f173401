/*
 * Millisecond timeline records for rounds and grouped round sets.
 */
namespace DaldaFen.FragmentVideo;

internal sealed record TimeRange(long StartMs, long EndMs);

internal sealed record VideoRoundGroup(long StartMs, TimeRange[] Rounds, bool Settled, long? LeadStartMs = null);
