using System.Diagnostics;
using System.Net;
using System.Text.Json;
using DaldaFen.FragmentVideo;

/// <summary>
/// The capture core's start: replays a probe file into a processed log, or runs the mode the
/// options select (list the adapters, log, probe or kill-log backfill) until it is told to stop.
/// </summary>
internal static class CaptureProgram
{
    /// <summary>camelCase names and one object per line, for every writer of the core.</summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private const string DatagramFormat = "udp";

    private static Task<int> Main(string[] args) => RunAsync(args);

    public static async Task<int> RunAsync(string[] args)
    {
        try
        {
            if (args.Length > 1 && args[0] == "--reprocess-probe") return Replay(args);
            var options = CaptureOptions.Parse(args);
            if (options.List)
            {
                foreach (var adapter in NativeCapture.Adapters()) Console.WriteLine($"{adapter.Name}\t{adapter.Description}\t{string.Join(", ", adapter.Addresses)}");
                return 0;
            }
            return await CaptureAsync(options);
        }
        catch (NotSupportedException exception) { Console.Error.WriteLine(exception.Message); return 1; }
    }

    /// <summary>
    /// --reprocess-probe &lt;probe&gt; --output &lt;log&gt; [--albion-folder &lt;dir&gt;]: the probe's
    /// datagrams, in order, through a replaying writer; disposing it builds and archives the reviews.
    /// </summary>
    private static int Replay(string[] args)
    {
        string? Switch(string name) => args.SkipWhile(arg => arg != name).Skip(1).FirstOrDefault();
        if (Switch("--output") is not { } output) { Console.Error.WriteLine("--reprocess-probe needs --output <log>"); return 2; }
        var folder = Switch("--albion-folder");
        File.Delete(output);
        using (var writer = new DecodedLogWriter(output, Json, SpellCatalog.Load(folder), ItemCatalog.Load(folder), MapCatalog.Load(folder), null, replayMode: true))
            foreach (var line in File.ReadLines(args[1]))
                if (ReadDatagram(line) is { } row) writer.Accept(row);
        return 0;
    }

    private sealed record ProbeDatagram(string? Kind, long ObservedAt, long? PacketTimestampUnixMicroseconds, long CapturedMonotonicTicks, long CapturedMonotonicFrequency,
        string Direction, string Source, string Destination, ushort SourcePort, ushort DestinationPort, bool PhotonHeader, bool EncryptedHint, byte? CommandHint, int PayloadBytes, string PayloadBase64);

    /// <summary>A probe "datagram" line back into its Evidence; other lines give null.</summary>
    internal static Evidence? ReadDatagram(string line)
    {
        try
        {
            return JsonSerializer.Deserialize<ProbeDatagram>(line, Json) is { Kind: "datagram" } datagram
                ? new Evidence(DatagramFormat, DateTimeOffset.FromUnixTimeMilliseconds(datagram.ObservedAt), datagram.CapturedMonotonicTicks, datagram.CapturedMonotonicFrequency,
                    datagram.Direction, datagram.Source, datagram.Destination, datagram.SourcePort, datagram.DestinationPort, datagram.PhotonHeader, datagram.EncryptedHint,
                    datagram.CommandHint, datagram.PayloadBytes, datagram.PayloadBase64) { PacketTimestampUnixMicroseconds = datagram.PacketTimestampUnixMicroseconds }
                : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// One datagram as a backend hands it over: the game server's side sends "out", the client "in";
    /// the packet time when the backend has one, the monotonic clock always.
    /// </summary>
    internal static Evidence Row(IPAddress source, IPAddress destination, ushort sourcePort, ushort destinationPort, byte[] payload, long? packetMicroseconds) =>
        new(DatagramFormat, DateTimeOffset.UtcNow, Stopwatch.GetTimestamp(), Stopwatch.Frequency,
            NpcapCapture.IsAlbion(sourcePort, 0) ? PacketDirection.Out : PacketDirection.In, source.ToString(), destination.ToString(), sourcePort, destinationPort,
            payload.Length >= 12, payload.Length >= 3 && payload[2] != 0, payload.Length >= 13 ? payload[12] : null, payload.Length, Convert.ToBase64String(payload))
        { PacketTimestampUnixMicroseconds = packetMicroseconds };

    private static async Task<int> CaptureAsync(CaptureOptions options)
    {
        using var stop = new CancellationTokenSource();
        if (options.DurationSeconds > 0) stop.CancelAfter(TimeSpan.FromSeconds(options.DurationSeconds));
        ConsoleCancelEventHandler interrupt = (_, e) => { e.Cancel = true; stop.Cancel(); };
        Console.CancelKeyPress += interrupt;
        var probe = options.Mode == CaptureMode.Probe ? new ProbeLogWriter(options.Output!, Json) : options.ProbeOutput is { } probePath && options.Mode == CaptureMode.Log ? new ProbeLogWriter(probePath, Json) : null;
        // The fight video comes from one recorder, predictive or passive, never also from the writer's own.
        var log = options.Mode == CaptureMode.Log
            ? new DecodedLogWriter(options.Output!, Json, SpellCatalog.Load(options.AlbionFolder), ItemCatalog.Load(options.AlbionFolder), MapCatalog.Load(options.AlbionFolder), null, predictiveVideo: options.PredictiveVideo)
            : null;
        var backfill = options.Mode == CaptureMode.Backfill ? new KillLogBackfillWriter(options.Output!, options.LocalPlayerName!, Json) : null;
        var rounds = new RoundGroups();
        PredictivePvpRecorder? predictive = null;
        PassivePvpRecorder? passive = null;
        if (log is not null && options.PvpVideoOutputDirectory is { } pvpDirectory)
        {
            if (options.PredictiveVideo)
            {
                // The round just started is the writer's last record; its lead goes with the running group.
                (log.PassiveVideoStarted, log.PassiveVideoEnded) = (at => rounds.Started(at, log.PvpVideoRecords[^1].VideoLeadStartMs), rounds.Ended);
                predictive = new PredictivePvpRecorder(pvpDirectory, options.VideoTempDirectory ?? "", options.AlbionFolder ?? "",
                    new PredictiveVideoOptions(options.PrePvpSeconds, options.PostPvpSeconds, options.KeepDisengagement, options.StartVideoAtEnemy),
                    rounds.Get, options.StartVideoAtEnemy ? log.EarliestHostileVideoStart : null, ramMiB: options.VideoRamMiB);
            }
            else
            {
                passive = new PassivePvpRecorder(pvpDirectory, options.VideoTempDirectory ?? "", options.AlbionFolder, options.VideoRamMiB);
                (log.PassiveVideoStarted, log.PassiveVideoEnded) = (passive.Start, passive.End);
            }
        }
        SegmentedScreenVideoRecorder? session = null;
        if (log is not null && options.VideoOutputDirectory is { } sessionDirectory)
            try { session = new SegmentedScreenVideoRecorder(sessionDirectory, DateTimeOffset.UtcNow, "session", options.VideoSegmentSeconds); }
            catch (Exception exception) when (exception is IOException or InvalidOperationException or TimeoutException or System.ComponentModel.Win32Exception) { Console.Error.WriteLine("Session video unavailable: " + exception.Message); }
        try
        {
            var capture = Accept(probe, log, backfill, stop, session);
            var stopFile = WatchStopFile(options.StopFile, stop.Token, stop);
            try
            {
                await (options.Backend == CaptureBackend.Npcap ? NpcapCapture.RunAsync(capture, stop.Token) : NativeCapture.RunAsync(options.InterfaceName, capture, stop.Token));
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
            stop.Cancel();
            await stopFile;
        }
        finally
        {
            Console.CancelKeyPress -= interrupt;
            // The log first: its Dispose ends the open round and archives the reviews.
            log?.Dispose();
            probe?.Dispose();
        }
        predictive?.Dispose();
        AttachSegments(log?.PvpVideoRecords ?? [], predictive?.SnapshotSaved() ?? passive?.Finish() ?? new Dictionary<long, PvpVideoSegment[]>());
        session?.Dispose();
        if (log is not null && options.SessionManifest is { } manifest) WriteManifest(manifest, log, session?.Paths);
        return 0;
    }

    /// <summary>
    /// The recorders save clips by round start. A merged record keeps every round's start in its
    /// video rounds, so each round's clips join the record that round became part of, in start order.
    /// </summary>
    internal static void AttachSegments(IReadOnlyList<PvpVideoRecord> records, IReadOnlyDictionary<long, PvpVideoSegment[]> segments)
    {
        foreach (var record in records)
            foreach (var round in record.VideoRounds)
                if (segments.TryGetValue(round.StartMs, out var saved) && saved.Length > 0) { record.Segments.AddRange(saved); record.Path ??= saved[0].Path; }
    }

    /// <summary>Each datagram becomes one Evidence row, decoded once and handed to every writer.</summary>
    internal static Action<IPAddress, IPAddress, ushort, ushort, byte[], long?> Accept(ProbeLogWriter? probe, DecodedLogWriter? log, KillLogBackfillWriter? backfill, CancellationTokenSource stop, SegmentedScreenVideoRecorder? session = null) =>
        (source, destination, sourcePort, destinationPort, payload, packetMicroseconds) =>
        {
            var row = Row(source, destination, sourcePort, destinationPort, payload, packetMicroseconds);
            var decoded = PhotonEvents.Decode(payload);
            probe?.Accept(row, decoded);
            log?.Accept(row, decoded);
            // Backfill stops at the first kill it writes.
            if (backfill is not null) lock (backfill) if (backfill.Accept(row, decoded)) stop.Cancel();
            session?.Touch(row.CapturedAt);
        };

    /// <summary>
    /// The fights the writer has started and ended, as the predictive recorder asks for them: an
    /// ended fight as the writer settled it, a running one from its start to now.
    /// </summary>
    internal sealed class RoundGroups
    {
        private readonly Dictionary<long, VideoRoundGroup> groups = [];

        public void Started(long at, long? lead) { lock (groups) groups[at] = new(at, [], false, lead); }

        public void Ended(VideoRoundGroup group) { lock (groups) groups[group.StartMs] = group; }

        public VideoRoundGroup[] Get(bool final)
        {
            lock (groups)
                return groups.Values.Select(group => group.Settled ? group : group with { Rounds = [new TimeRange(group.StartMs, Math.Max(group.StartMs + 1, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()))] }).ToArray();
        }
    }

    /// <summary>Cancels the capture when the stop file appears, polling until the capture ends.</summary>
    internal static async Task WatchStopFile(string? path, CancellationToken ended, CancellationTokenSource stop)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        try
        {
            while (!File.Exists(path)) await Task.Delay(250, ended);
            stop.Cancel();
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>The session manifest: the recorded videos, the fights with their video, and the local player's loadout.</summary>
    internal static void WriteManifest(string path, DecodedLogWriter log, IReadOnlyList<string>? videos = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(new { videos = videos ?? [], pvpVideos = log.PvpVideoRecords, localPlayer = log.LatestLocalLoadout }, Json));
    }
}
