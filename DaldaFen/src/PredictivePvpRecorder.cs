/*
 * Runs a screen-and-audio recorder for the Albion window on a background thread that the
 * constructor starts at below-normal priority. Helpers find the window, open display capture with
 * a GPU-to-CPU fallback, open loopback audio and build the encoder with a video-only fallback.
 * Dispose cancels the shared stopping token, which the polling loops check, then waits up to 8 s
 * for FinishExports to signal that the scheduled export tasks have ended. Saved segments live in a
 * dictionary guarded by its own lock, and callers read it only through copies. Each instance's
 * temp folder name carries the process id and a GUID, which is how RemoveStaleSpools recognises
 * folders left behind by dead processes.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using DaldaFen.FragmentVideo;

internal sealed partial class PredictivePvpRecorder : IDisposable {
    private readonly Func<bool, VideoRoundGroup[]> getGroups;
    private readonly string output, privateTemp, albionFolder;
    private readonly PredictiveVideoOptions options;
    /// <summary>
    /// Optional and may be null; the constructor stores it without checking.
    /// </summary>
    private readonly Func<long?> enemyBufferStart;
    private readonly string statsName;
    private readonly int ramMiB;
    private readonly Thread thread;
    /// <summary>
    /// Shared cancellation signal, checked by every wait loop in this class and fired once by
    /// Dispose.
    /// </summary>
    private readonly CancellationTokenSource stopping = new();
    /// <summary>
    /// Continuations run asynchronously, so TrySetResult does not run waiting code inline on the
    /// thread that completes it.
    /// </summary>
    private readonly TaskCompletionSource exportsFinished =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly HashSet<long> decided = [];
    /// <summary>
    /// Guarded by locking on the dictionary itself.
    /// </summary>
    private readonly Dictionary<long, PvpVideoSegment[]> saved = [];
    private readonly List<(long Start, Task Task)> exports = [];
    /// <summary>
    /// Set to 1 by the first Dispose call; later calls see 1 and return at once.
    /// </summary>
    private int disposeStarted;

    public IReadOnlyDictionary<long, PvpVideoSegment[]> SnapshotSaved() {
        // The copy is shallow: callers get their own dictionary, but the segment arrays are the
        // same instances.
        lock (saved) return new Dictionary<long, PvpVideoSegment[]>(saved);
    }

    public PredictivePvpRecorder(string output, string tempRoot, string albionFolder,
        PredictiveVideoOptions options, Func<bool, VideoRoundGroup[]> getGroups,
        Func<long?>? enemyBufferStart = null, string statsName = "recorder-frame-stats.log",
        int ramMiB = 64) {
        this.output = output; this.albionFolder = albionFolder; this.options = options;
        this.getGroups = getGroups;
        this.enemyBufferStart = enemyBufferStart;
        this.statsName = statsName; this.ramMiB = ramMiB;
        // A null, empty or whitespace root falls back to the system temp path.
        string root = string.IsNullOrWhiteSpace(tempRoot) ? Path.GetTempPath() : tempRoot;
        // Gives a name of the form prefix, pid, hyphen, then 32 hex digits, which is exactly the
        // shape RemoveStaleSpools parses back.
        privateTemp = Path.Combine(root,
            $"{TempSpools.Prefix}{Environment.ProcessId}-{Guid.NewGuid():N}");
        // As a background thread it does not keep the process alive on exit.
        thread = new Thread(Run) { IsBackground = true, Name = "Albion PvP recorder", Priority = ThreadPriority.BelowNormal };
        // Must run before Start, because a thread's apartment state cannot change once it is
        // running.
        if (OperatingSystem.IsWindows()) thread.SetApartmentState(ApartmentState.MTA);
        thread.Start();
    }

    public void Dispose() {
        if (Interlocked.Exchange(ref disposeStarted, 1) != 0) return;   // idempotent shutdown
        stopping.Cancel();
        // On timeout it returns without joining the thread, so exports may still be running
        // afterwards.
        if (!exportsFinished.Task.Wait(TimeSpan.FromSeconds(8))) {
            Console.Error.WriteLine("Saved video export cleanup exceeded 8 s; shutdown will continue without waiting further.");
            return;
        }
        thread.Join(TimeSpan.FromMilliseconds(500));
    }

    private static NativeLoopbackAudio? OpenAudio() {
        // Setting this variable to "1" turns audio off; callers treat null as "no audio".
        if (Environment.GetEnvironmentVariable("ALBION_NO_AUDIO") == "1") return null;
        try { return new NativeLoopbackAudio(); }
        catch (Exception ex) when (ex is COMException or NotSupportedException) {
            Console.Error.WriteLine($"Tonaufnahme nicht verfügbar: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Polls every 500 ms and prints the waiting message only once; returns null if stopping is
    /// requested first.
    /// </summary>
    private AlbionCaptureWindow.Target? WaitForAlbionWindow() {
        bool reported = false;
        while (!stopping.IsCancellationRequested) {
            var target = AlbionCaptureWindow.Find(albionFolder);
            if (target is { } found) return found;
            if (!reported) Console.Error.WriteLine("Album wartet auf ein sichtbares Albion-Fenster.");
            reported = true;
            // WaitOne returns true when the token is cancelled, so the pause also ends the loop
            // promptly.
            if (stopping.Token.WaitHandle.WaitOne(500)) break;
        }
        return null;
    }

    /// <summary>
    /// gpu is passed by ref so the caller learns about the CPU fallback. A failure on the CPU path
    /// is not caught here.
    /// </summary>
    private static NativeDisplayFrames OpenDisplay(AlbionCaptureWindow.Target target, int height,
        int fps, ref bool gpu) {
        if (gpu) {
            try { return new NativeDisplayFrames(target, height, fps, true); }
            catch (Exception ex) when (ex is COMException or NotSupportedException) {
                Console.Error.WriteLine($"GPU-Video nicht verfügbar: {ex.Message}");
            }
        }
        gpu = false;
        return new NativeDisplayFrames(target, height, fps, false);
    }

    /// <summary>Delete leftovers only when the embedded PID is gone and the ownership marker exists.</summary>
    private static void RemoveStaleSpools(string root) {
        try {
            if (!Directory.Exists(root)) return;
            foreach (var directory in new DirectoryInfo(root).EnumerateDirectories(TempSpools.Filter)) {
                if (!directory.Name.StartsWith(TempSpools.Prefix, StringComparison.Ordinal)) continue;
                // Links are skipped so the recursive delete never follows them elsewhere.
                if ((directory.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                // For example, "1234-" followed by 32 hex digits splits into exactly two parts;
                // any extra hyphen rejects the folder.
                string[] parts = directory.Name[TempSpools.Prefix.Length..].Split('-');
                if (parts.Length != 2 || !int.TryParse(parts[0], out int pid) || pid <= 0 ||
                    !Guid.TryParseExact(parts[1], "N", out _)) continue;
                var marker = new FileInfo(Path.Combine(directory.FullName, TempSpools.Marker));
                // Length is capped before reading so the comparison never loads a large file.
                if (!marker.Exists || marker.Length > 64 || (marker.Attributes & FileAttributes.ReparsePoint) != 0 ||
                    File.ReadAllText(marker.FullName) != TempSpools.Content) continue;
                try {
                    // GetProcessById throws ArgumentException when no such process exists, which
                    // falls through to deletion; a live process keeps its folder.
                    using var process = Process.GetProcessById(pid);
                    if (!process.HasExited) continue;
                } catch (ArgumentException) { }
                try { directory.Delete(true); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Wait for every scheduled export, even when shutdown gave up waiting.</summary>
    private void FinishExports() {
        // Failures are only logged, and the finally block always releases Dispose's wait.
        try { Task.WhenAll(exports.Select(x => x.Task)).GetAwaiter().GetResult(); }
        catch (Exception ex) { Console.Error.WriteLine($"Gespeicherter Clip fehlgeschlagen: {ex}"); }
        finally { exportsFinished.TrySetResult(); }
    }

    /// <summary>
    /// Polls every 5 ms and throws after 15 s without a frame. It returns false with timestamp 0 on
    /// cancellation or when the screen closes.
    /// </summary>
    private bool WaitFirstFrame(NativeDisplayFrames screen, byte[] buffer, out long timestamp) {
        var timeout = Stopwatch.StartNew();
        while (!stopping.IsCancellationRequested && !screen.IsClosed) {
            if (screen.ReadLatest(buffer, out timestamp)) return true;
            if (timeout.Elapsed > TimeSpan.FromSeconds(15))
                throw new InvalidOperationException("Bildschirmaufnahme liefert keine Frames.");
            Thread.Sleep(5);
        }
        timestamp = 0; return false;
    }

    /// <summary>
    /// For example, UnixEpoch.Ticks + 20,000 gives 2 ms.
    /// </summary>
    private static long ToUnixMs(long utcTicks) => (utcTicks - DateTime.UnixEpoch.Ticks) / TimeSpan.TicksPerMillisecond;

    private void PublishStats(ref MainState state) {
        string text = FormattableString.Invariant(
            $"running:{(state.gpu ? "gpu" : "cpu")},{state.fps},fresh={state.freshFrames:D},repeats={state.repeatedFrames:D},missed={state.missedSlots:D},elapsed={state.stats.Elapsed.TotalSeconds:0.0} s,ram={ramMiB} MiB RAM/{state.ramStats.Item1}/{state.ramStats.Item2}");
        // Overwrites the stats file each call; write failures are ignored.
        try { File.WriteAllText(Path.Combine(output, statsName), text); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private NativeMedia CreateMedia(ref MainState state, ref MediaState mediaState, ref AudioState audioState) {
        try {
            return new NativeMedia(mediaState.raw, mediaState.screen.Device, mediaState.screen.Width, mediaState.screen.Height,
                state.fps, state.gpu, audioState.encodeAudio);
        } catch (Exception ex) when (audioState.encodeAudio && ex is COMException or NotSupportedException) {
            Console.Error.WriteLine($"Tonspur nicht verfügbar, nur Video: {ex.Message}");
            audioState.encodeAudio = false;
            mediaState.spool.ResetBeforeCapture();
            return new NativeMedia(mediaState.raw, mediaState.screen.Device, mediaState.screen.Width, mediaState.screen.Height,
                state.fps, state.gpu, false);
        }
    }

    /// <summary>
    /// Int128 keeps timestamp × 10^7 from overflowing before the division. For example, a timestamp
    /// of 5 at a frequency of 1,000,000 gives 50 ticks of 100 ns.
    /// </summary>
    internal static long RawWallTicks() => (long)((Int128)Stopwatch.GetTimestamp() * 10_000_000L / Stopwatch.Frequency);

    private struct MainState {
        public bool gpu;
        public int fps;
        public long freshFrames, repeatedFrames, missedSlots;
        public Stopwatch stats;
        public PredictivePvpRecorder recorder;
        public (long Available, long Committed) ramStats;
    }

    private struct MediaState {
        public nint raw;
        public NativeDisplayFrames screen;
        public FragmentSpool spool;
    }

    private struct AudioState {
        public bool encodeAudio;
    }
}
