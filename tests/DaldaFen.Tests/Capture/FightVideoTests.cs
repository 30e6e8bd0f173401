using DaldaFen.Capture;
using DaldaFen.PvPVideo;
using static DaldaFen.Tests.Capture.PhotonWire;

namespace DaldaFen.Tests.Capture;

/// <summary>What the writer hands the fight recorders during a predictive capture.</summary>
public sealed class FightVideoTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("fight-video-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    const long Start = 1_700_000_000_000;

    /// <summary>The datagrams through a predictive writer whose ended fights go to the capture's round groups.</summary>
    DecodedLogWriter Replay(IEnumerable<(long At, byte[] Payload)> datagrams, CaptureProgram.RoundGroups rounds)
    {
        var probe = ProbeReplayTests.WriteProbe(folder, datagrams);
        using var log = new DecodedLogWriter(Path.Combine(folder, "combat.jsonl"), CaptureProgram.Json, SpellCatalog.Empty, ItemCatalog.Empty, MapCatalog.Empty, null, replayMode: true, predictiveVideo: true)
            { PassiveVideoEnded = rounds.Ended };
        foreach (var line in File.ReadLines(probe))
            if (CaptureProgram.ReadDatagram(line) is { } row) log.Accept(row);
        return log;
    }

    [Fact]
    public void EnemySeenBeforeTheFirstHitStartsTheClip()
    {
        var rounds = new CaptureProgram.RoundGroups();
        Replay(ProbeReplayTests.Duel(), rounds);

        // The hostile foe appears at 100, the first hit lands at 1100.
        var group = Assert.Single(rounds.Get(true));
        Assert.Equal((Start + 1100, Start + 100), (group.StartMs, group.LeadStartMs));
        using var recorder = new PredictivePvpRecorder(Path.Combine(folder, "videos"), folder, "", new PredictiveVideoOptions(2, 1, false, true), rounds.Get);
        Assert.Equal(Start + 100 - 2000, recorder.Windows(group)[0].StartMs);
    }

    [Fact]
    public void MergedRoundsKeepEveryRoundsClips()
    {
        var rounds = new CaptureProgram.RoundGroups();
        // The same foe comes back 13 s after its death and dies again: two rounds of one duel.
        var log = Replay([.. ProbeReplayTests.Duel(),
            (20_000, Packet(Reliable(Event(6, (0, 100), (1, -100f), (2, 900f), (6, 200), (7, (short)21))))),
            (21_000, Packet(Reliable(Event(6, (0, 200), (1, -1000f), (2, 0f), (6, 100), (7, (short)10))))),
            (30_000, Packet(Reliable(Event(1, (0, 300)))))], rounds);

        // The recorder saves each round's clip under the round's start.
        var clips = rounds.Get(true).ToDictionary(group => group.StartMs, group => new[] { new PvpVideoSegment($"pvp-{group.StartMs}.mp4", group.StartMs, group.Rounds[^1].EndMs) });
        Assert.Equal([Start + 1100, Start + 20_000], clips.Keys.Order());
        CaptureProgram.AttachSegments(log.PvpVideoRecords, clips);

        var record = Assert.Single(log.PvpVideoRecords);
        Assert.Equal([$"pvp-{Start + 1100}.mp4", $"pvp-{Start + 20_000}.mp4"], record.Segments.Select(segment => segment.Path));
        Assert.Equal($"pvp-{Start + 1100}.mp4", record.Path);
    }

    [Fact]
    public void PassiveRoundStartedAgainEndsTheEarlierRecorder()
    {
        var passive = new PassivePvpRecorder(Path.Combine(folder, "videos"), folder, null, 16);
        passive.Start(Start);
        passive.Start(Start + 5000);
        passive.End(new(Start + 5000, [new(Start + 5000, Start + 6000)], true, null));

        // Finish waits up to nine seconds for recorders still running.
        var watch = System.Diagnostics.Stopwatch.StartNew();
        passive.Finish();
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5), $"a recorder was still running after {watch.Elapsed}");
    }
}
