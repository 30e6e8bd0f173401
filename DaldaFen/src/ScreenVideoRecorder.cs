/// <summary>
/// ScreenVideoRecorder forwards its path, failure text and first-frame time to a
/// FrameworkRecorderHost. SegmentedScreenVideoRecorder splits one session into consecutive
/// recorders, rolling over on Touch and keeping each path in order.
/// </summary>
internal sealed class ScreenVideoRecorder : IDisposable
{
    private readonly FrameworkRecorderHost backend;
    public string Path => backend.Path;
    public string? Failure => backend.Failure;
    public long? FirstFrameUnixMs => backend.FirstFrameUnixMs;
    public ScreenVideoRecorder(string directory, DateTimeOffset startedAt, string label) => backend = new(directory, startedAt, label);
    public void Dispose() => backend.Dispose();
}

internal sealed class SegmentedScreenVideoRecorder : IDisposable
{
    /// <summary>
    /// gate serialises Touch and Dispose so that a roll-over cannot overlap disposal.
    /// </summary>
    private readonly string directory; private readonly string label; private readonly TimeSpan segmentLength; private ScreenVideoRecorder? current; private DateTimeOffset started; private bool disposed; private readonly object gate = new();
    /// <summary>
    /// After disposal current is null, so Path falls back to the last recorded path, or to an empty
    /// string.
    /// </summary>
    public string Path => current?.Path ?? Paths.LastOrDefault() ?? string.Empty;
    public List<string> Paths { get; } = new();
    public SegmentedScreenVideoRecorder(string directory, DateTimeOffset startedAt, string label, int segmentSeconds)
    { this.directory = directory; this.label = label; segmentLength = TimeSpan.FromSeconds(segmentSeconds); Start(startedAt); }
    public void Touch(DateTimeOffset now)
    {
        lock (gate)
        {
            // Rolling happens only inside Touch: with 1800 s segments started at t=0, a touch at
            // 1799 s does nothing, and one at 1800 s starts a new segment timed from that touch.
            if (disposed || now - started < segmentLength) return;
            current?.Dispose(); Start(now);
        }
    }
    private void Start(DateTimeOffset now)
    { started = now; current = new(directory, now, label); Paths.Add(current.Path); }
    /// <summary>
    /// Disposal clears current, and later touches open no new segment.
    /// </summary>
    public void Dispose() { lock (gate) { current?.Dispose(); current = null; disposed = true; } }
}
