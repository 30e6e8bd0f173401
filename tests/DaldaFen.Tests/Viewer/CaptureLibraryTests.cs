/*
 * Tests CaptureLibrary over temporary folders. It covers creating recordings, updating them with
 * fight videos, building the newest-first fight index, removing fights together with their files,
 * and moving recordings to a new root with their paths rewritten. The last test replays a duel
 * through CaptureProgram, with an extra kill-log event, and checks what the viewer derives from
 * that log. It checks the kill-log backfill and the resolved fight details.
 */
using System.Text.Json;
using DaldaFen.FightCore;
using DaldaFen.Tests.Capture;
using DaldaFen.Viewer;
using static DaldaFen.Tests.Capture.PhotonWire;

namespace DaldaFen.Tests.Viewer;

public sealed class CaptureLibraryTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("library-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// A ten-second fight for local entity 100; with no video, Path is empty.
    /// </summary>
    static PvpVideoInfo Fight(long start, string? video = null) => new() { StartedAtUnixMs = start, EndedAtUnixMs = start + 10_000, Path = video ?? "", LocalEntityId = 100 };

    [Fact]
    public void LibraryCreatesUpdatesIndexesAndRemovesFights()
    {
        var library = new CaptureLibrary(Path.Combine(folder, "recordings"));
        var record = library.Create();
        Assert.Equal("recording", Assert.Single(library.Read()).Status);
        Assert.Empty(library.ReadFightIndex());

        var directory = Path.GetDirectoryName(record.LogPath)!;
        File.WriteAllText(record.LogPath, "");
        var firstVideo = Path.Combine(directory, "pvp-1.mp4");
        File.WriteAllText(firstVideo, "video");
        // A file named after the fight's start time, which removal is expected to delete with that
        // fight.
        File.WriteAllText(Path.Combine(directory, "coach-1000.json"), "{}");
        record.Status = "completed";
        record.PvpVideos = [Fight(1000, firstVideo), Fight(50_000)];
        library.Update(record);
        // Details are matched to fights by start time.
        library.UpdateFightIndexDetails(record.Id, new FileInfo(record.LogPath), [new FightIndexDetails { StartedAtUnixMs = 1000, Result = "Killed" }]);

        var index = library.ReadFightIndex();
        // The index lists newest fights first, so index[1] is the fight at 1000.
        Assert.Equal([50_000L, 1000L], index.Select(entry => entry.Fight.StartedAtUnixMs));
        Assert.Equal("Killed", index[1].Details.Result);

        library.RemoveFights([index[1]]);
        Assert.Equal(50_000, Assert.Single(library.ReadFightIndex()).Fight.StartedAtUnixMs);
        Assert.False(File.Exists(firstVideo));
        Assert.False(File.Exists(Path.Combine(directory, "coach-1000.json")));
        library.RemoveFights(library.ReadFightIndex());
        Assert.Empty(library.Read());
        // Removing the last fight removes the record and its folder.
        Assert.False(Directory.Exists(directory));
    }

    [Fact]
    public void RecordingsMoveToAnotherFolderWithTheirPaths()
    {
        var library = new CaptureLibrary(Path.Combine(folder, "old"));
        var record = library.Create();
        File.WriteAllText(record.LogPath, "{}");
        // The manifest stores an absolute video path under the old root.
        File.WriteAllText(record.ManifestPath, JsonSerializer.Serialize(new { videos = new[] { Path.Combine(Path.GetDirectoryName(record.LogPath)!, "session.mp4") } }));
        record.Status = "completed";
        record.PvpVideos = [Fight(1000)];
        library.Update(record);
        var target = Path.Combine(folder, "new");

        // Originals are removed only after the copy, and the root switches last.
        var originals = library.CopyAndMergeTo(target);
        Assert.True(library.RemoveMovedOriginals(originals));
        library.SwitchRoot(target);

        var moved = Assert.Single(library.Read());
        Assert.StartsWith(Path.GetFullPath(target), moved.LogPath);
        Assert.True(File.Exists(moved.LogPath));
        Assert.False(File.Exists(record.LogPath));
        // The moved manifest's paths were rewritten to the new root.
        Assert.Contains(Path.GetFullPath(target), File.ReadAllText(moved.ManifestPath));
    }

    /// <summary>The capture core replays a duel whose kill also reaches the kill log, as a capture would have seen it.</summary>
    string ReplayDuelWithKillLog(out long start)
    {
        const long Start = 1_700_000_000_000;
        // The fight start that the test expects from the replay.
        start = Start + 1100;
        // The kill is stamped two seconds after Start with item powers 1200.4 and 1111.0.
        var kill = JsonSerializer.Serialize(new { Killer = "Me", Victim = "Foe", KillerAverageItemPower = 1200.4, VictimAverageItemPower = 1111.0, TimeStamp = DateTimeOffset.FromUnixTimeMilliseconds(Start + 2000).ToString("O"), BattleId = 7 });
        var datagrams = ProbeReplayTests.Duel().ToList();
        // Inserts at position 3 a reliable datagram at time 1050 that carries event 149, with the
        // kill JSON as parameter 1.
        datagrams.Insert(3, (1050, Packet(Reliable(Event(149, (1, kill))))));
        var probe = ProbeReplayTests.WriteProbe(folder, datagrams);
        var output = Path.Combine(folder, "combat.jsonl");
        // Reprocesses the written probe into a combat log; 0 is the success exit code.
        Assert.Equal(0, CaptureProgram.RunAsync(["--reprocess-probe", probe, "--output", output]).GetAwaiter().GetResult());
        return output;
    }

    [Fact]
    public void ViewerReadsTheCoreReplay()
    {
        var log = ReplayDuelWithKillLog(out var start);
        Assert.True(ProbeReviewSource.IsCurrent(log));
        // A log whose schema line says version 2 does not count as current.
        File.WriteAllText(log + ".old", """{"type":"schema","schemaVersion":2}""");
        Assert.False(ProbeReviewSource.IsCurrent(log + ".old"));

        var review = Assert.Single(FightReviewArchive.Read(log)!);
        var library = new CaptureLibrary(Path.Combine(folder, "recordings"));
        var record = library.Create();
        record.Status = "completed";
        record.LogPath = log;
        record.PlayerName = "Me";
        record.PvpVideos = [new PvpVideoInfo { StartedAtUnixMs = review.Window.StartedAtUnixMs, EndedAtUnixMs = review.Window.EndedAtUnixMs, LocalEntityId = 100, CompletionReason = review.Window.CompletionReason }];
        library.Update(record);

        // One fight gets a backfill from the captured kill event.
        Assert.Equal(1, library.ApplyCapturedKillLogBackfills(record.Id));
        var backfill = Assert.Single(library.Read()).PvpVideos.Single().KillLogBackfill!;
        Assert.Equal(("Me", 1200.4, "Foe"), (backfill.Killer.Name, backfill.Killer.ItemPower, backfill.Victim.Name));

        var details = Assert.Single(FightIndexMetadataResolver.Resolve(record, CancellationToken.None));
        Assert.Equal((start, "Killed", "Foe"), (details.StartedAtUnixMs, details.Result, details.OpponentNames));
        // 1200.4 item power shows as 1,200 IP, and the weapon part shows a dash.
        Assert.Equal("— · 1,200 IP", details.PlayerWeaponAndIp);
        Assert.Equal(1111, Assert.Single(details.OpponentBuilds).ItemPower);
    }
}
