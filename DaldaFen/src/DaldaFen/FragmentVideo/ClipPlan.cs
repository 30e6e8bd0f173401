/*
 * Chooses the recorded segments for a fight clip. It checks the lead and tail limits, then sorts
 * rounds and segments and rejects overlaps. It keeps segments that touch a kept range, plus
 * segments lying wholly in the lead or tail window, and throws unless each kept range is covered
 * without gaps.
 */
namespace DaldaFen.FragmentVideo;

internal sealed record MediaSegment(string File, long StartMs, long EndMs);

internal sealed record ClipPlan(
    string InitFile,
    MediaSegment[] Segments,
    TimeRange[] Rounds,
    int BeforeSeconds,
    int AfterSeconds,
    bool IncludeDisengagement);

internal static class FightClipPlan
{
    public static MediaSegment[] Select(ClipPlan plan)
    {
        if (plan.BeforeSeconds is < 0 or > 600 || plan.AfterSeconds is < 0 or > 600)
            throw new InvalidDataException("The clip leads and tails must be between 0 and 600 seconds.");
        var rounds = plan.Rounds.OrderBy(x => x.StartMs).ToArray();
        if (rounds.Length == 0 || rounds.Any(x => x.StartMs < 0 || x.EndMs <= x.StartMs) ||
            rounds.Zip(rounds.Skip(1)).Any(x => x.First.EndMs > x.Second.StartMs))
            throw new InvalidDataException("The selected round uses an invalid timeline modifier or overlaps.");
        var segments = plan.Segments.OrderBy(x => x.StartMs).ToArray();
        if (segments.Any(x => x.StartMs < 0 || x.EndMs <= x.StartMs) ||
            segments.Zip(segments.Skip(1)).Any(x => x.First.EndMs > x.Second.StartMs))
            throw new InvalidDataException("The verified recording contains an invalid segment timeline.");

        var start = rounds[0].StartMs;
        var end = rounds[^1].EndMs;
        // The lead is clamped at zero, so a 3000 ms start with a 5 s lead gives 0; the tail uses
        // checked arithmetic so that overflow throws.
        var paddedStart = Math.Max(0, start - 1000L * plan.BeforeSeconds);
        var paddedEnd = checked(end + 1000L * plan.AfterSeconds);
        // With disengagement, one span from the first round's start to the last round's end is
        // kept, so gaps between rounds must also be covered.
        var kept = plan.IncludeDisengagement ? new[] { new TimeRange(start, end) } : rounds;
        var selected = segments.Where(segment =>
            kept.Any(round => segment.StartMs < round.EndMs && segment.EndMs > round.StartMs) ||
            ((segment.StartMs >= paddedStart && segment.EndMs <= start) ||
             (segment.StartMs >= end && segment.EndMs <= paddedEnd))).ToArray();
        foreach (var round in kept)
        {
            // Coverage grows while each sorted segment starts at or before the covered point; a
            // gap stops the walk early and leads to the throw.
            var covered = round.StartMs;
            foreach (var segment in selected)
            {
                if (segment.EndMs <= covered) continue;
                if (segment.StartMs > covered) break;
                covered = segment.EndMs;
                if (covered >= round.EndMs) break;
            }
            if (covered < round.EndMs)
                throw new InvalidDataException($"The verified recording does not contain continuous material from {round.StartMs} ms to {round.EndMs} ms.");
        }
        return selected;
    }
}
