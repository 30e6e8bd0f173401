/*
 * Runs the capture program's datagram path as it does live. Feed pushes raw Photon payloads into
 * the callback built by CaptureProgram.Accept, which hands each datagram to the probe writer, the
 * decoded log writer and the kill backfill writer it was given (a test may pass null for any of
 * them) and cancels the shared token when the backfill writer takes a matching kill. The tests
 * check that all writers share a single decode of each datagram, that both the stop file and the
 * first kill naming the local player end a capture, and that the manifest written from a finished
 * log holds the keys its reader expects.
 */
using System.Net;
using System.Text.Json;
using DaldaFen.Capture;
using static DaldaFen.Tests.Capture.PhotonWire;

namespace DaldaFen.Tests.Capture;

public sealed class CaptureModesTests : IDisposable
{
    /// <summary>
    /// Each test gets its own temporary folder, and Dispose removes it with everything in it.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory("modes-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>Hands the datagrams over as the native backend does: live, with no packet time.</summary>
    static void Feed(Action<IPAddress, IPAddress, ushort, ushort, byte[], long?> accept, IEnumerable<(long At, byte[] Payload)> datagrams)
    {
        foreach (var (_, payload) in datagrams)
            accept(IPAddress.Loopback, IPAddress.Parse("127.0.0.2"), 5056, 50000, payload, null);
    }

    [Fact]
    public void EachDatagramIsOneRowDecodedOnceForEveryWriter()
    {
        var probePath = Path.Combine(folder, "probe.jsonl");
        var logPath = Path.Combine(folder, "combat.jsonl");
        // Starts from the shared duel, in which the local player 100 joins, meets 200 and kills
        // it.
        var duel = ProbeReplayTests.Duel().ToList();
        // The opponent's character arrives in fragments over two datagrams; a second decode of the
        // completing datagram would find no fragments left, so both writers must share one.
        var fragments = Fragments(Event(29, (0, 300), (1, "Third"), (40, new int[10])), 40, 900);
        // The character event is 70 bytes, so 40-byte pieces give exactly two fragments; each goes
        // into its own packet right after the duel's character datagram, before any hit.
        duel.Insert(2, (150, Packet(fragments[..1])));
        duel.Insert(3, (160, Packet(fragments[1..])));
        using var stop = new CancellationTokenSource();
        var probe = new ProbeLogWriter(probePath, CaptureProgram.Json);
        var log = new DecodedLogWriter(logPath, CaptureProgram.Json, SpellCatalog.Empty, ItemCatalog.Empty, MapCatalog.Empty, null);

        // Only the probe and log writers are passed; with no backfill writer nothing here may
        // cancel stop.
        Feed(CaptureProgram.Accept(probe, log, null, stop), duel);
        // Both writers are disposed before their files are read back.
        log.Dispose();
        probe.Dispose();

        var probeLines = File.ReadLines(probePath).Select(line => JsonDocument.Parse(line).RootElement).ToArray();
        // Every datagram, the two fragment packets included, becomes exactly one datagram row: ten
        // in all.
        Assert.Equal(duel.Count, probeLines.Count(line => line.GetProperty("kind").GetString() == "datagram"));
        // Exactly one semantics row for the joined code-29 event shows the probe writer saw the
        // reassembled message.
        Assert.Equal(1, probeLines.Count(line => line.GetProperty("kind").GetString() == "semantics" && line.GetProperty("code").GetInt32() == 29 && line.GetProperty("properties").GetProperty("0").GetInt32() == 300));
        var observed = File.ReadLines(logPath).Select(line => JsonDocument.Parse(line).RootElement).Where(row => row.GetProperty("type").GetString() == "player_observed");
        // Player 300 appears in the decoded log only if that writer received the same joined
        // message.
        Assert.Equal([100L, 200L, 300L], observed.Select(row => row.GetProperty("entityId").GetInt64()).Order());
        Assert.Equal("Killed", Assert.Single(DaldaFen.FightCore.FightReviewArchive.Read(logPath)!).Result);
        Assert.False(stop.IsCancellationRequested);
    }

    [Fact]
    public async Task CaptureStopsOnTheStopFileAndOnTheFirstBackfilledKill()
    {
        var stopFile = Path.Combine(folder, "stop");
        using var stop = new CancellationTokenSource();
        // The watcher gets no outer token of its own and cancels stop once the file exists; 300 ms
        // without the file must leave the token alone.
        var watching = CaptureProgram.WatchStopFile(stopFile, CancellationToken.None, stop);
        await Task.Delay(300);
        Assert.False(stop.IsCancellationRequested);
        File.WriteAllText(stopFile, "");
        // An empty file is enough; the five-second limit keeps a watcher that never reacts from
        // hanging the test.
        await watching.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.True(stop.IsCancellationRequested);

        using var backfillStop = new CancellationTokenSource();
        var backfill = new KillLogBackfillWriter(Path.Combine(folder, "kill.json"), "Me", CaptureProgram.Json);
        var accept = CaptureProgram.Accept(null, null, backfill, backfillStop);
        // A kill between two other players is ignored and leaves the token alone.
        Feed(accept, [(0, Packet(Reliable(Event(149, (1, """{"Killer":"A","Victim":"B"}""")))))]);
        Assert.False(backfillStop.IsCancellationRequested);
        // An average item power sent as null is written as null.
        Feed(accept, [(0, Packet(Reliable(Event(149, (1, """{"Killer":"A","Victim":"Me","VictimAverageItemPower":null}""")))))]);
        // The first kill with the local player as victim is written and cancels this capture's
        // token.
        Assert.True(backfillStop.IsCancellationRequested);
        var victim = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "kill.json"))).RootElement.GetProperty("victim");
        Assert.Equal(JsonValueKind.Null, victim.GetProperty("averageItemPower").ValueKind);
    }

    [Fact]
    public void ManifestCarriesTheKeysTheViewerReads()
    {
        var logPath = Path.Combine(folder, "combat.jsonl");
        var log = new DecodedLogWriter(logPath, CaptureProgram.Json, SpellCatalog.Empty, ItemCatalog.Empty, MapCatalog.Empty, null);
        using var stop = new CancellationTokenSource();
        Feed(CaptureProgram.Accept(null, log, null, stop), ProbeReplayTests.Duel());
        log.Dispose();
        var manifest = Path.Combine(folder, "capture.json");

        // Writes capture.json from the finished log's fight records plus the listed video file
        // names.
        CaptureProgram.WriteManifest(manifest, log, ["session-1.mp4"]);

        var root = JsonDocument.Parse(File.ReadAllText(manifest)).RootElement;
        Assert.Equal("session-1.mp4", root.GetProperty("videos")[0].GetString());
        var fight = root.GetProperty("pvpVideos")[0];
        foreach (var key in new[] { "path", "startedAtUnixMs", "endedAtUnixMs", "enemyEntityIds", "allyEntityIds", "localEntityId", "completionReason", "segments", "mapContext" })
            Assert.True(fight.TryGetProperty(key, out _), key);
        // Player 200 is the duel's hostile opponent, and 4201 is the value sent as parameter 8 of
        // the join response.
        Assert.Equal(200, fight.GetProperty("enemyEntityIds")[0].GetInt64());
        Assert.Equal("4201", fight.GetProperty("mapContext").GetProperty("clusterIndex").GetString());
        var local = root.GetProperty("localPlayer");
        // The local player's id and name come from that same join response.
        Assert.Equal((100L, "Me"), (local.GetProperty("entityId").GetInt64(), local.GetProperty("playerName").GetString()));
        foreach (var key in new[] { "server", "equipment", "selectedSkills" })
            Assert.True(local.TryGetProperty(key, out _), key);
    }
}
