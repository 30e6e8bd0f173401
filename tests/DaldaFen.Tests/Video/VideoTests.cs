/*
 * Exercises the fragment spool, the joiner, the hybrid memory-and-file buffer, clip planning and
 * the recorder against a stored fragmented MP4 sample. Spool feeds the sample in small pieces
 * either into the spool's in-memory buffer or onto the end of its on-disk file, and it reads new
 * fragments after each piece. The tests then cut and join fragments and inspect the result with
 * Boxes, which walks MP4 box headers. Times are in 100-ns ticks for fragments and milliseconds for
 * clip plans and recordings.
 */
using System.Buffers.Binary;
using DaldaFen.CaptureCore;
using DaldaFen.FragmentVideo;
using DaldaFen.Tests.IconCore;

namespace DaldaFen.Tests.Video;

public sealed class VideoTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("video-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>Six seconds of 10 fps H.264 with AAC, fragmented once a second, a keyframe every two seconds (Debian's ffmpeg).</summary>
    static byte[] Stream() => File.ReadAllBytes(LocalGameIconsTests.RepositoryFile("tests", "DaldaFen.Tests", "Video", "Data", "stream.mp4"));

    /// <summary>Top-level boxes of an MP4 file: type and body offset.</summary>
    static List<(string Type, int Body, int End)> Boxes(byte[] data, int start = 0, int? end = null)
    {
        var boxes = new List<(string, int, int)>();
        // Continues while a full 8-byte header fits before the end limit.
        for (var at = start; at + 8 <= (end ?? data.Length);)
        {
            // A 32-bit size of 1 means a 64-bit size follows the type, making the header 16 bytes
            // instead of 8.
            long size = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(at));
            var header = size == 1 ? 16 : 8;
            if (size == 1) size = BinaryPrimitives.ReadInt64BigEndian(data.AsSpan(at + 8));
            // Records type, body start and end; the end offset lets callers walk the box's
            // children.
            boxes.Add((System.Text.Encoding.ASCII.GetString(data, at + 4, 4), at + header, at + (int)size));
            at += (int)size;
        }
        return boxes;
    }

    /// <summary>A spool fed the stream in pieces, as the encoder writes it.</summary>
    FragmentSpool Spool(int ramMiB, out List<int> counts)
    {
        // The middle argument is false, and ramMiB sets how much the spool may keep in memory.
        var spool = new FragmentSpool(Path.Combine(folder, "spool"), false, ramMiB);
        var data = Stream();
        counts = [];
        var path = Path.Combine(folder, "spool", "stream.mp4");
        // 997-byte pieces split boxes across writes, so ReadAvailable repeatedly sees partial
        // fragments.
        for (var at = 0; at < data.Length; at += 997)
        {
            var piece = data[at..Math.Min(data.Length, at + 997)];
            // When the spool has a test buffer the bytes go there; otherwise they are appended to
            // stream.mp4 with shared access while the spool reads the same file.
            if (spool.TestBuffer is { } buffer) buffer.Write(piece, piece.Length, 0);
            else using (var file = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) file.Write(piece);
            spool.ReadAvailable(false);
            counts.Add(spool.Fragments.Count);
        }
        // The final call with true picks up the last fragment, which no later bytes follow.
        spool.ReadAvailable(true);
        return spool;
    }

    [Fact]
    public void SpoolCutsTheGrowingStreamAndExportsAClipOfTheAskedSpan()
    {
        using var spool = Spool(ramMiB: 1, out var counts);

        // The first piece is too short to complete a fragment, the count never drops, and more
        // than one fragment was already found before the final read.
        Assert.True(counts[0] == 0 && counts[^1] > 1 && counts.Zip(counts.Skip(1)).All(pair => pair.Second >= pair.First));
        Assert.Equal(6, spool.Fragments.Count);
        var units = spool.CutUnits().ToArray();
        Assert.All(units, unit => Assert.True(spool.Fragments[unit.Index].Independent));
        // Six one-second fragments with a keyframe every two seconds give three independent units.
        Assert.Equal(3, units.Length);

        var clip = Path.Combine(folder, "clip.mp4");
        var cut = units[1].StartTicks;
        // 20_000_000 ticks are two seconds; the tuple's four times are all taken from the second
        // unit's start.
        var spans = FragmentJoiner.WriteSeekable(spool.InitFile, spool.Fragments.Select(spool.OpenFragment).ToArray(),
            [(cut + 20_000_000, cut + 1, cut, cut + 20_000_000)], clip);

        var span = Assert.Single(spans);
        Assert.Equal((cut, cut + 20_000_000, 0L), (span.StartTicks, span.EndTicks, span.OffsetTicks));
        var data = File.ReadAllBytes(clip);
        // The seekable form puts moov after mdat.
        Assert.Equal(["ftyp", "mdat", "moov"], Boxes(data).Select(box => box.Type));
        var moov = Boxes(data).Single(box => box.Type == "moov");
        var mvhd = Boxes(data, moov.Body, moov.End).Single(box => box.Type == "mvhd");
        // In a version-0 mvhd, the timescale follows 4 bytes of version and flags plus two 4-byte
        // times, which puts it at body offset 12 and the duration at offset 16.
        var (scale, duration) = (BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(mvhd.Body + 12)), BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(mvhd.Body + 16)));
        Assert.Equal(2.0, duration / (double)scale, 2);
    }

    [Fact]
    public void WholeFragmentsJoinWithRisingSequencesAndContinuousTimes()
    {
        using var spool = Spool(ramMiB: 0, out _);
        var output = Path.Combine(folder, "joined.mp4");
        var unit = spool.CutUnits().Last();

        // The last unit holds two fragments, and the flag allows its dependent second fragment to
        // follow the first.
        FragmentJoiner.Write(spool.InitFile, spool.Fragments.Skip(unit.Index).Take(unit.Count).Select(fragment => (fragment.File, -1L)).ToArray(), output, allowDependentContinuations: true);
        // Fragment 1 alone starts without a keyframe, so joining it on its own without that flag
        // throws.
        Assert.Throws<InvalidDataException>(() => FragmentJoiner.Write(spool.InitFile, [spool.Fragments[1].File], Path.Combine(folder, "dependent.mp4")));

        var data = File.ReadAllBytes(output);
        var moofs = Boxes(data).Where(box => box.Type == "moof").ToArray();
        Assert.Equal(unit.Count, moofs.Length);
        // In mfhd the sequence number follows 4 bytes of version and flags; the joiner renumbers
        // the sequences from 1.
        Assert.Equal([1u, 2u], moofs.Select(moof => Boxes(data, moof.Body, moof.End).Single(box => box.Type == "mfhd")).Select(mfhd => BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(mfhd.Body + 4))));
        // The joined fragments start again at zero on every track.
        using var check = new FragmentSpool(Path.Combine(folder, "check"), false, 0);
        // Feeding the joined file to a fresh spool gives an independent read of each fragment's
        // start time: 0 and one second.
        File.WriteAllBytes(Path.Combine(folder, "check", "stream.mp4"), data);
        check.ReadAvailable(true);
        Assert.Equal([0L, 10_000_000L], check.Fragments.Select(fragment => fragment.StartTicks));
    }

    [Fact]
    public void HybridBufferSpillsPastItsMemoryAndReusesWhatIsReclaimed()
    {
        // Blocks are 256 KiB and the buffer keeps two of them in memory.
        const int block = 256 * 1024;
        var spill = Path.Combine(folder, "stream.buffer");
        using var buffer = new HybridVideoBuffer(spill, 2 * block);
        var data = Enumerable.Range(0, 5 * block).Select(index => (byte)(index * 7)).ToArray();

        buffer.Write(data, data.Length, 0);
        // Five blocks are written: two stay in memory, so both Stats values are two blocks.
        Assert.Equal((2L * block, 2L * block), buffer.Stats);
        // The other three blocks spill to the file.
        Assert.Equal(3L * block, new FileInfo(spill).Length);
        // The read starts 10 bytes before the end of the first block and spans three blocks,
        // crossing from memory into the spill file.
        using (var reader = buffer.OpenReader(block - 10, 3 * block))
        {
            var read = new byte[3 * block];
            reader.ReadExactly(read);
            Assert.Equal(data.AsSpan(block - 10, 3 * block).ToArray(), read);
            // Reading past the requested range returns 0.
            Assert.Equal(0, reader.Read(new byte[1]));
        }

        // After reclaiming up to 4*block + 5, one block is still counted as used.
        buffer.Reclaim(100, 4 * block + 5);
        Assert.Equal(block, buffer.Stats.Used);
        var more = new byte[3 * block];
        buffer.Write(more, more.Length, 0);
        // Three more blocks fit into reclaimed space, so the spill file does not grow.
        Assert.Equal(3L * block, new FileInfo(spill).Length);
        // Logical positions keep rising, so the readable length is 5 + 3 = 8 blocks.
        Assert.Equal(8L * block, buffer.OpenReader(0, null).Length);
    }

    [Fact]
    public void ClipPlanKeepsCoveringSegmentsAndRefusesGaps()
    {
        // Segments are named after their start; all values are milliseconds.
        MediaSegment Segment(long start, long end) => new($"{start}.mp4", start, end);
        var segments = new[] { Segment(0, 4000), Segment(4000, 8000), Segment(8000, 12_000), Segment(20_000, 24_000) };

        var selected = FightClipPlan.Select(new ClipPlan("init.mp4", segments, [new(5000, 9000)], 1, 3, false));
        // The round 5000 to 9000 touches the segments at 4000 and 8000, so those two are selected.
        Assert.Equal([4000L, 8000L], selected.Select(segment => segment.StartMs));
        // The tail only takes segments wholly inside it.
        Assert.Equal(3, FightClipPlan.Select(new ClipPlan("init.mp4", segments, [new(4000, 8000)], 4, 4, false)).Length);
        // Without the disengagement, the gap between rounds may stay unrecorded; with it, it may not.
        Assert.Equal(2, FightClipPlan.Select(new ClipPlan("init.mp4", segments, [new(9000, 11_000), new(21_000, 22_000)], 0, 0, false)).Length);
        Assert.Throws<InvalidDataException>(() => FightClipPlan.Select(new ClipPlan("init.mp4", segments, [new(9000, 11_000), new(21_000, 22_000)], 0, 0, true)));
        // Rounds that overlap each other are rejected.
        Assert.Throws<InvalidDataException>(() => FightClipPlan.Select(new ClipPlan("init.mp4", segments, [new(5000, 9000), new(8000, 10_000)], 0, 0, false)));
    }

    [Fact]
    public async Task RecorderExportsEachSettledFightFromTheSpool()
    {
        using var spool = Spool(ramMiB: 0, out _);
        // Base Unix time in milliseconds; the sample's media starts at this value.
        const long zero = 1_700_000_000_000;
        // The first group is settled and the second is still open; the callback returns a fresh
        // copy of this list on each call.
        var groups = new List<VideoRoundGroup> { new(zero + 3000, [new(zero + 3000, zero + 4000)], true), new(zero + 5500, [new(zero + 5500, zero + 9000)], false) };
        var output = Path.Combine(folder, "videos");
        using var recorder = new PredictivePvpRecorder(output, Path.Combine(folder, "temp"), "", new PredictiveVideoOptions(1, 1, true), _ => [.. groups]);

        // A non-final pass exports only the settled group.
        await recorder.ExportDecided(spool, zero, final: false);
        var first = Assert.Single(recorder.SnapshotSaved()[zero + 3000]);
        // The clip runs from the keyframe at or before the lead to the end of the tail.
        Assert.InRange(first.StartedAtUnixMs, zero, zero + 2000);
        // The clip ends at zero + 5000, one second after the round's end at zero + 4000. The media
        // offset is 0 and the duration is the whole clip span.
        Assert.Equal((Path.Combine(output, $"pvp-{zero + 3000}.mp4"), zero + 5000, 0.0, (double)(zero + 5000 - first.StartedAtUnixMs)),
            (first.Path, first.EndedAtUnixMs, first.MediaOffsetMs!.Value, first.MediaDurationMs!.Value));
        Assert.True(File.Exists(first.Path));
        // The open group was not exported.
        Assert.Single(recorder.SnapshotSaved());

        // The final pass exports the running fight too, up to the end of the recording.
        await recorder.ExportDecided(spool, zero, final: true);
        var last = Assert.Single(recorder.SnapshotSaved()[zero + 5500]);
        Assert.InRange(last.StartedAtUnixMs, zero + 2500, zero + 4500);
        // The end is capped near the sample's six-second length, although the round runs to zero +
        // 9000.
        Assert.InRange(last.EndedAtUnixMs, zero + 5900, zero + 6100);
    }
}
