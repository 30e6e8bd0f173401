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
        var b = new MediaState();
        try
        {
            audio = OpenAudio();
            var a = new MainState { gpu = true, fps = NativeMedia.ReadSetting("ALBION_VIDEO_FPS", 60, 10, 120), stats = Stopwatch.StartNew(), recorder = this };
            b.screen = OpenDisplay(target, NativeMedia.VideoHeight(), a.fps, ref a.gpu);
            b.spool = new FragmentSpool(spoolFolder, ramMiB);
            b.raw = b.spool.OpenNativeStream();
            var c = new AudioState { encodeAudio = audio is not null };
            media = CreateMedia(ref a, ref b, ref c);
            var frame = new byte[b.screen.Width * b.screen.Height * 3 / 2];
            if (!WaitFirstFrame(b.screen, frame, out var firstFrameTicks)) return;
            var mediaZeroUnixMs = ToUnixMs(firstFrameTicks);
            var frameTicks = TimeSpan.TicksPerSecond / a.fps;
            audio?.Discard();
            var started = RawWallTicks();
            long slot = 0;
            var nextStats = TimeSpan.FromSeconds(5);
            while (!stopping.IsCancellationRequested && !b.screen.IsClosed)
            {
                var due = slot * frameTicks;
                if (slot > 0 && b.screen.ReadLatest(frame, out _)) a.freshFrames++; else if (slot > 0) a.repeatedFrames++;
                media.WriteVideo(frame, due, frameTicks);
                if (c.encodeAudio) audio!.Pump(media, due);
                b.spool.ReadAvailable(false);
                ExportDecided(b.spool, mediaZeroUnixMs, false);
                Age(b.spool, mediaZeroUnixMs);
                a.ramStats = b.spool.RamStats;
                if (a.stats.Elapsed >= nextStats) { PublishStats(ref a); nextStats += TimeSpan.FromSeconds(5); }
                // The next frame is due one slot later; slots already past count as missed.
                slot++;
                var now = RawWallTicks() - started;
                if (now > slot * frameTicks + frameTicks) { var behind = (now - slot * frameTicks) / frameTicks; a.missedSlots += behind; slot += behind; }
                var wait = slot * frameTicks - (RawWallTicks() - started);
                if (wait > 0 && stopping.Token.WaitHandle.WaitOne(TimeSpan.FromTicks(wait))) break;
            }
            media.Dispose();
            media = null;
            b.spool.ReadAvailable(true);
            ExportDecided(b.spool, mediaZeroUnixMs, true);
        }
        finally
        {
            try { Task.WaitAll([.. exports.Select(x => x.Task)]); }
            catch (AggregateException ex) { Console.Error.WriteLine($"Gespeicherter Clip fehlgeschlagen: {ex}"); }
            media?.Dispose();
            b.screen?.Dispose();
            b.spool?.Dispose();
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
