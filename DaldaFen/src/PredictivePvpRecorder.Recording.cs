using System.Diagnostics;
using DaldaFen.FragmentVideo;

internal sealed partial class PredictivePvpRecorder
{
    private readonly List<long> exportFloors = [];

    /// <summary>
    /// The recorder thread: records the game window each time one is found, until stop; a closed
    /// window ends one recording and the thread waits for the next. On stop it waits for every export.
    /// </summary>
    private void Run()
    {
        var root = Path.GetDirectoryName(privateTemp)!;
        try
        {
            RemoveStaleSpools(root);
            Directory.CreateDirectory(privateTemp);
            File.WriteAllText(Path.Combine(privateTemp, TempSpools.Marker), TempSpools.Content);
            Directory.CreateDirectory(output);
            for (var window = 0; !stopping.IsCancellationRequested && WaitForAlbionWindow() is { } target; window++)
                Record(target, Path.Combine(privateTemp, $"spool-{window}"));
        }
        catch (Exception ex) { Console.Error.WriteLine($"PvP video recorder stopped: {ex.Message}"); }
        finally
        {
            FinishExports();
            try { if (Directory.Exists(privateTemp)) Directory.Delete(privateTemp, true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// One window's recording: encodes its frames and the system sound into a fragmented MP4
    /// spool, exports each decided fight from the spool, and keeps the spool short. When the
    /// window closes or stop comes it finishes the stream, exports what is left and waits for
    /// the exports before the spool goes.
    /// </summary>
    private void Record(AlbionCaptureWindow.Target target, string spoolFolder)
    {
        NativeLoopbackAudio? audio = null;
        NativeMedia? media = null;
        var mediaState = new MediaState();
        try
        {
            audio = OpenAudio();
            var state = new MainState { gpu = true, fps = NativeMedia.ReadSetting("ALBION_VIDEO_FPS", 60, 10, 120), stats = Stopwatch.StartNew(), recorder = this };
            mediaState.screen = OpenDisplay(target, NativeMedia.VideoHeight(), state.fps, ref state.gpu);
            mediaState.spool = new FragmentSpool(spoolFolder, ramMiB);
            mediaState.raw = mediaState.spool.OpenNativeStream();
            var audioState = new AudioState { encodeAudio = audio is not null };
            media = CreateMedia(ref state, ref mediaState, ref audioState);
            var frame = new byte[mediaState.screen.Width * mediaState.screen.Height * 3 / 2];
            if (!WaitFirstFrame(mediaState.screen, frame, out var firstFrameTicks)) return;
            var mediaZeroUnixMs = ToUnixMs(firstFrameTicks);
            var frameTicks = TimeSpan.TicksPerSecond / state.fps;
            audio?.Discard();
            var started = RawWallTicks();
            long slot = 0;
            var nextStats = TimeSpan.FromSeconds(5);
            while (!stopping.IsCancellationRequested && !mediaState.screen.IsClosed)
            {
                var due = slot * frameTicks;
                if (slot > 0 && mediaState.screen.ReadLatest(frame, out _)) state.freshFrames++; else if (slot > 0) state.repeatedFrames++;
                media.WriteVideo(frame, due, frameTicks);
                if (audioState.encodeAudio) audio!.Pump(media, due);
                mediaState.spool.ReadAvailable(false);
                ExportDecided(mediaState.spool, mediaZeroUnixMs, false);
                Age(mediaState.spool, mediaZeroUnixMs);
                state.ramStats = mediaState.spool.RamStats;
                if (state.stats.Elapsed >= nextStats) { PublishStats(ref state); nextStats += TimeSpan.FromSeconds(5); }
                // The next frame is due one slot later; slots already past count as missed.
                slot++;
                var now = RawWallTicks() - started;
                if (now > slot * frameTicks + frameTicks) { var behind = (now - slot * frameTicks) / frameTicks; state.missedSlots += behind; slot += behind; }
                var wait = slot * frameTicks - (RawWallTicks() - started);
                if (wait > 0 && stopping.Token.WaitHandle.WaitOne(TimeSpan.FromTicks(wait))) break;
            }
            media.Dispose();
            media = null;
            mediaState.spool.ReadAvailable(true);
            ExportDecided(mediaState.spool, mediaZeroUnixMs, true);
        }
        finally
        {
            try { Task.WaitAll([.. exports.Select(x => x.Task)]); }
            catch (AggregateException ex) { Console.Error.WriteLine($"Gespeicherter Clip fehlgeschlagen: {ex}"); }
            media?.Dispose();
            mediaState.screen?.Dispose();
            mediaState.spool?.Dispose();
            audio?.Dispose();
        }
    }

    /// <summary>Unix ms of a media time, given the Unix ms of the media's zero.</summary>
    private static long UnixMs(long mediaZeroUnixMs, long ticks) => mediaZeroUnixMs + ticks / TimeSpan.TicksPerMillisecond;

    private static long MediaTicks(long mediaZeroUnixMs, long unixMs) => (unixMs - mediaZeroUnixMs) * TimeSpan.TicksPerMillisecond;

    /// <summary>
    /// The spans of a group to keep, in Unix ms: the whole fight from its lead to its tail, or,
    /// without the disengagements, each round with its own lead and tail, joined where they meet.
    /// </summary>
    internal TimeRange[] Windows(VideoRoundGroup group)
    {
        var before = options.BeforeSeconds * 1000L;
        var after = options.AfterSeconds * 1000L;
        var rounds = group.Rounds.Where(round => round.EndMs > round.StartMs).OrderBy(round => round.StartMs).ToArray();
        if (rounds.Length == 0) return [];
        var first = options.StartAtEnemy && group.LeadStartMs is { } lead ? Math.Min(lead, rounds[0].StartMs) : rounds[0].StartMs;
        if (options.IncludeDisengagement) return [new(first - before, rounds[^1].EndMs + after)];
        var windows = new List<TimeRange>();
        foreach (var (round, index) in rounds.Select((round, index) => (round, index)))
        {
            var window = new TimeRange((index == 0 ? first : round.StartMs) - before, round.EndMs + after);
            if (windows.Count > 0 && window.StartMs <= windows[^1].EndMs) windows[^1] = windows[^1] with { EndMs = Math.Max(windows[^1].EndMs, window.EndMs) };
            else windows.Add(window);
        }
        return [.. windows];
    }

    /// <summary>
    /// Starts the export of every settled group whose tail the spool already holds (every group
    /// on the final pass), once per group; returns the exports it started.
    /// </summary>
    internal Task ExportDecided(FragmentSpool spool, long mediaZeroUnixMs, bool final)
    {
        var started = new List<Task>();
        if (spool.Fragments.Count == 0) return Task.CompletedTask;
        var recordedEnd = UnixMs(mediaZeroUnixMs, spool.Fragments[^1].StartTicks + spool.Fragments[^1].DurationTicks);
        var recordedStart = UnixMs(mediaZeroUnixMs, spool.Fragments[0].StartTicks);
        foreach (var group in getGroups(final))
        {
            if (decided.Contains(group.StartMs) || !final && !group.Settled) continue;
            var windows = Windows(group).Select(window => new TimeRange(Math.Max(window.StartMs, recordedStart), Math.Min(window.EndMs, recordedEnd))).Where(window => window.EndMs > window.StartMs).ToArray();
            if (!final && Windows(group).LastOrDefault()?.EndMs > recordedEnd) continue;
            decided.Add(group.StartMs);
            if (windows.Length == 0) continue;
            var from = MediaTicks(mediaZeroUnixMs, windows[0].StartMs) - FragmentJoiner.DetectionKeyframeLeadTicks;
            var to = MediaTicks(mediaZeroUnixMs, windows[^1].EndMs);
            var sources = spool.Fragments.Where(fragment => fragment.StartTicks + fragment.DurationTicks > from && fragment.StartTicks < to).Select(spool.OpenFragment).ToArray();
            var cuts = windows.Select(window => (MediaTicks(mediaZeroUnixMs, window.EndMs), MediaTicks(mediaZeroUnixMs, window.EndMs), MediaTicks(mediaZeroUnixMs, window.StartMs), MediaTicks(mediaZeroUnixMs, window.EndMs))).ToArray();
            var path = Path.Combine(output, $"pvp-{group.StartMs}.mp4");
            var init = spool.InitFile;
            var floor = sources[0].TimeTicks;
            lock (saved) exportFloors.Add(floor);
            var export = Task.Run(() =>
            {
                try
                {
                    var spans = FragmentJoiner.WriteSeekable(init, sources, cuts, path, includeDetectionLeadKeyframe: true);
                    lock (saved) saved[group.StartMs] = spans.Select(span => new PvpVideoSegment(path, UnixMs(mediaZeroUnixMs, span.StartTicks), UnixMs(mediaZeroUnixMs, span.EndTicks), "media-clock",
                        span.OffsetTicks / (double)TimeSpan.TicksPerMillisecond, (span.EndTicks - span.StartTicks) / (double)TimeSpan.TicksPerMillisecond)).ToArray();
                }
                finally { lock (saved) exportFloors.Remove(floor); }
            });
            exports.Add((group.StartMs, export));
            started.Add(export);
        }
        return Task.WhenAll(started);
    }

    /// <summary>
    /// Drops whole cut units that no fight can still need: older than the lead before now, before
    /// the first hostile sighting, before an undecided fight, or before a running export.
    /// </summary>
    private void Age(FragmentSpool spool, long mediaZeroUnixMs)
    {
        if (spool.Fragments.Count == 0) return;
        var now = UnixMs(mediaZeroUnixMs, spool.Fragments[^1].StartTicks + spool.Fragments[^1].DurationTicks);
        var keepMs = now - options.BeforeSeconds * 1000L - 5000;
        if (enemyBufferStart?.Invoke() is { } hostile) keepMs = Math.Min(keepMs, hostile - options.BeforeSeconds * 1000L);
        foreach (var group in getGroups(false).Where(group => !decided.Contains(group.StartMs)))
            keepMs = Math.Min(keepMs, Windows(group).FirstOrDefault()?.StartMs ?? group.StartMs);
        var keepTicks = MediaTicks(mediaZeroUnixMs, keepMs) - FragmentJoiner.DetectionKeyframeLeadTicks;
        lock (saved) if (exportFloors.Count > 0) keepTicks = Math.Min(keepTicks, exportFloors.Min());
        var expired = spool.CutUnits().TakeWhile(unit => unit.EndTicks < keepTicks).LastOrDefault();
        if (expired.Count > 0) spool.Expire(expired.Index + expired.Count);
    }
}
