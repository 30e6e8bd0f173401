/*
 * Passively records PvP rounds: each Start launches a background task that keeps a
 * PredictivePvpRecorder open until that round's End source completes, then disposes it and returns
 * the segments saved under the round's start time. One round is active at a time, and a new Start
 * or a call to End completes it. Finish waits up to nine seconds and keeps only non-empty results.
 */
using System.Collections.Concurrent;

internal sealed class PassivePvpRecorder
{
    private sealed class Round
    {
        /// <summary>
        /// Completing this runs the awaiting job's disposal asynchronously, not inline inside Start
        /// or End.
        /// </summary>
        public TaskCompletionSource End { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public DaldaFen.FragmentVideo.VideoRoundGroup? Group;
    }

    private readonly string _output;
    private readonly string _tempDirectory;
    private readonly string? _albionFolder;
    /// <summary>
    /// Keyed by round start time, so a repeated start replaces the earlier job and Finish no longer
    /// sees it.
    /// </summary>
    private readonly Dictionary<long, Task<PvpVideoSegment[]>> _jobs = [];
    private readonly int _ramMiB;
    private Round? _active;

    public PassivePvpRecorder(string output, string tempDirectory, string? albionFolder, int ramMiB)
    {
        _output = output;
        _tempDirectory = tempDirectory;
        _albionFolder = albionFolder;
        _ramMiB = ramMiB;
    }

    public void Start(long at)
    {
        var round = new Round();
        // An earlier round still running is ended here, so its recorder stops and is disposed.
        _active?.End.TrySetResult();
        _active = round;
        _jobs[at] = Task.Run(async () =>
        {
            try
            {
                // The round may already have ended before this task got scheduled.
                if (round.End.Task.IsCompleted) return [];
                using var recorder = new PredictivePvpRecorder(
                    _output,
                    _tempDirectory,
                    _albionFolder,
                    new PredictiveVideoOptions(0, 0, false, false),
                    _ => [Volatile.Read(in round.Group) ?? new(at, [new DaldaFen.FragmentVideo.TimeRange(at, Math.Max(at + 1, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()))], false, null)],
                    null,
                    $"pvp-passive-{at}",
                    _ramMiB);
                await round.End.Task.ConfigureAwait(false);
                recorder.Dispose();
                // Read only after Dispose, which lets the recorder finish saving.
                return recorder.SnapshotSaved().GetValueOrDefault(at) ?? [];
            }
            catch (Exception error)
            {
                Console.Error.WriteLine($"passive PvP recorder failed: {error}");
                return [];
            }
        });
    }

    public IReadOnlyDictionary<long, PvpVideoSegment[]> Finish()
    {
        var jobs = _jobs.ToArray();
        Task.WaitAll(jobs.Select(x => x.Value).ToArray(), TimeSpan.FromSeconds(9));
        // Jobs still running after the timeout are dropped rather than awaited.
        return jobs.Where(x => x.Value.IsCompletedSuccessfully && x.Value.Result.Length > 0).ToDictionary(x => x.Key, x => x.Value.Result);
    }

    public void End(DaldaFen.FragmentVideo.VideoRoundGroup group)
    {
        var round = _active;
        if (round == null)
            return;
        _active = null;
        // Written before completing the round, so the recorder reads the final group when it is
        // disposed.
        Volatile.Write(ref round.Group, group);
        round.End.TrySetResult();
    }
}
