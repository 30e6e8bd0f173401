/*
 * Replays recorded probes through the full command line and checks the processed log and the fight
 * archive it leaves. Duel gives the server's datagrams of a one-on-one fight at millisecond
 * offsets; WriteProbe turns them into a probe file as a live capture would, stamping each at Start
 * plus its offset. RunAsync with --reprocess-probe reads that file and writes the decoded log to
 * the output path, and FightReviewArchive.Read then reads the fights stored for it. Other test
 * classes reuse Duel and WriteProbe.
 */
using System.Net;
using System.Text.Json;
using DaldaFen.FightCore;
using static DaldaFen.Tests.Capture.PhotonWire;

namespace DaldaFen.Tests.Capture;

public sealed class ProbeReplayTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("replay-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// Base Unix time in milliseconds that every offset is added to.
    /// </summary>
    const long Start = 1_700_000_000_000;
    /// <summary>
    /// Bytes 1 to 16, sent as parameter 3 of the join response.
    /// </summary>
    static readonly byte[] LocalGuid = Enumerable.Range(1, 16).Select(value => (byte)value).ToArray();

    /// <summary>The server's datagrams of a duel: the local player 100 joins, meets 200, and kills it.</summary>
    internal static (long At, byte[] Payload)[] Duel() =>
    [
        (0, Packet(Reliable(Response(2, (1, 100L), (2, "Me"), (3, LocalGuid), (8, "4201"))))),
        (100, Packet(Reliable(Event(29, (0, 100), (1, "Me"), (9, false), (40, new[] { 1, 0, 0, 0, 0, 0, 0, 0, 0, 0 }), (41, Enumerable.Repeat(65535, 14).ToArray()))),
            Reliable(Event(29, (0, 200), (1, "Foe"), (9, true), (40, new[] { 2, 0, 0, 0, 0, 0, 0, 0, 0, 0 }), (10, 1000f), (11, 1000f)), 2))),
        (1000, Packet(Reliable(Event(14, (0, 100), (5, (short)10), (7, 200))))),
        (1100, Packet(Reliable(Event(6, (0, 200), (1, -300f), (2, 700f), (6, 100), (7, (short)10))))),
        (1500, Packet(Unreliable(Event(6, (0, 100), (1, -200f), (2, 800f), (6, 200), (7, (short)21))))),
        (2000, Packet(Reliable(Event(6, (0, 200), (1, -700f), (2, 0f), (6, 100), (7, (short)10))))),
        (2000, Packet(Reliable(Event(164, (3, 200), (2, 100), (4, "Foe"), (5, "Me"))))),
        (9000, Packet(Reliable(Event(1, (0, 300))))),
    ];

    /// <summary>Writes the datagrams as the capture core's probe writer does during a capture.</summary>
    internal static string WriteProbe(string folder, IEnumerable<(long At, byte[] Payload)> datagrams)
    {
        var path = Path.Combine(folder, "probe.jsonl");
        using var probe = new ProbeLogWriter(path, CaptureProgram.Json);
        // The time argument is in microseconds, so Start plus the offset is multiplied by 1000;
        // CapturedAt is set to the same instant in milliseconds.
        foreach (var (at, payload) in datagrams)
            probe.Accept(CaptureProgram.Row(IPAddress.Loopback, IPAddress.Parse("127.0.0.2"), 5056, 50000, payload, (Start + at) * 1000) with { CapturedAt = DateTimeOffset.FromUnixTimeMilliseconds(Start + at) });
        return path;
    }

    static JsonElement[] Rows(string path) => File.ReadLines(path).Select(line => JsonDocument.Parse(line).RootElement).ToArray();

    [Fact]
    public async Task ReplayWritesTheProcessedLogAndArchivesTheFight()
    {
        var probe = WriteProbe(folder, Duel());
        var output = Path.Combine(folder, "combat.jsonl");

        // Exit code 0 means the replay completed.
        Assert.Equal(0, await CaptureProgram.RunAsync(["--reprocess-probe", probe, "--output", output]));

        var rows = Rows(output);
        // The first row is a header naming the processed-log format and its schema version.
        Assert.EndsWith(".processed-log/v1", rows[0].GetProperty("format").GetString());
        Assert.Equal(2, rows[0].GetProperty("schemaVersion").GetInt32());
        string[] types = [.. rows.Skip(1).Select(row => row.GetProperty("type").GetString()!)];
        // The map context built from the join comes before every other event row.
        Assert.Equal("map_context", types[0]);
        Assert.Contains("local_login", types);
        var observed = rows.Where(row => row.GetProperty("type").GetString() == "player_observed").ToArray();
        Assert.Equal([100L, 200L], observed.Select(row => row.GetProperty("entityId").GetInt64()));
        // The opponent's ten equipment entries map, in order, onto these slot names.
        Assert.Equal(["mainHand", "offHand", "head", "chest", "shoes", "bag", "cape", "mount", "potion", "food"], observed[1].GetProperty("equipment").EnumerateArray().Select(item => item.GetProperty("slot").GetString()));
        var combat = rows.Where(row => row.GetProperty("type").GetString() == "combat_event").ToArray();
        // The cast at 1000 and all three code-6 updates, the unreliable one at 1500 included, are
        // logged.
        Assert.Equal(["cast_start", "health_update", "health_update", "health_update"], combat.Select(row => row.GetProperty("eventName").GetString()));
        // Rows keep the probe's capture time, not the time of the replay.
        Assert.Equal(Start + 1100, combat[1].GetProperty("timestampUnixMs").GetInt64());
        // The code-164 event and the final zero-health update give two death rows.
        Assert.Equal(2, rows.Count(row => row.GetProperty("type").GetString() == "combat_death"));

        var review = Assert.Single(FightReviewArchive.Read(output)!);
        // The window opens at the first hit, 1100, not at the cast at 1000.
        Assert.Equal(("Killed", 100L, Start + 1100), (review.Result, review.Window.LocalEntityId, review.Window.StartedAtUnixMs));
        Assert.Equal([200L], review.OpponentIds);
        Assert.Equal("all hostile players player-died", review.Window.CompletionReason);
    }

    [Fact]
    public async Task ReplayReadsPacketsBeforeTheJoinAndEveryItemSnapshotShape()
    {
        // A hit arrives before any join, then item snapshots with the ornament at key 3, at key 6,
        // and in the alternate shape.
        var probe = WriteProbe(folder, [
            (0, Packet(Reliable(Event(6, (0, 200), (1, -10f), (2, 990f), (6, 100), (7, (short)10))))),
            (10, Packet(Reliable(Response(30, (0, 501L), (3, "Crafter"), (7, 3), (8, 1234))))),
            (20, Packet(Reliable(Response(30, (0, 502L), (6, "Crafter"), (7, 4), (8, 1235))))),
            (30, Packet(Reliable(Response(30, (0, 503L), (4, new[] { 1 }), (6, 2), (7, new[] { 3 }), (8, 1236), (11, 0))))),
            .. Duel().Select(datagram => (datagram.At + 100, datagram.Payload))]);
        // The duel is shifted by 100 ms so that it still comes after the early packets.
        var output = Path.Combine(folder, "combat.jsonl");

        Assert.Equal(0, await CaptureProgram.RunAsync(["--reprocess-probe", probe, "--output", output]));

        var items = Rows(output).Where(row => row.GetProperty("type").GetString() == "equipment_item_state").ToArray();
        // Quality is read from key 7 in the first two shapes and from key 6 in the alternate one,
        // where key 7 holds an array.
        Assert.Equal([(501L, 3), (502L, 4), (503L, 2)], items.Select(row => (row.GetProperty("objectId").GetInt64(), row.GetProperty("quality").GetInt32())));
        // The early hit and the item snapshots leave the fight itself unchanged: still a kill.
        Assert.Equal("Killed", Assert.Single(FightReviewArchive.Read(output)!).Result);
    }
}
