/*
 * Combines an initializer file's ftyp and moov with separate moof+mdat fragment files to produce
 * MP4 output in two forms. Write appends the fragments to the initializer as one fragmented file,
 * renumbering each mfhd and setting or inserting tfdt decode times from explicit starts or from
 * per-track running clocks, and it rejects a video fragment that neither opens with a keyframe nor
 * continues an earlier one. WriteSeekable indexes every sample of its sources, keeps contiguous
 * video from a keyframe for each requested window plus the audio overlapping those spans, and
 * writes ftyp, one mdat and a rebuilt moov whose sample tables and edit lists describe only the
 * kept samples. InspectVideo reports one fragment's timing and keyframe status while advancing
 * clocks the caller holds across fragments. Box parsing goes through Children, One and U32, which
 * check each read against the enclosing box, and both writers fill a temporary file that is moved
 * to the target path only after it is complete.
 */
using System.Buffers.Binary;
using System.IO;

namespace DaldaFen.FragmentVideo;

internal static partial class FragmentJoiner
{
    /// <summary>
    /// Caps the size of an initializer file and of a fragment's moof, both of which are read whole
    /// into memory: 16 MiB.
    /// </summary>
    private const int MaxMetadataBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Two seconds in ticks (20,000,000); WriteSeekable may start its first window at a keyframe up
    /// to this far before the window's cutoff.
    /// </summary>
    internal const long DetectionKeyframeLeadTicks = 2 * TimeSpan.TicksPerSecond;
    /// <summary>
    /// Passes -1 as every start time, so decode times continue each track's running clock from zero
    /// and every video fragment must begin with a keyframe.
    /// </summary>
    public static void Write(string initPath, IReadOnlyList<string> fragments, string outputPath)
    {
        Write(initPath, fragments.Select(path => (path, -1L)).ToArray(), outputPath);
    }
    /// <summary>
    /// Fragments are renumbered 1, 2, 3 in list order. Output goes to a uniquely named temporary
    /// file beside the target and reaches the target path only after every fragment has been
    /// appended.
    /// </summary>
    public static void Write(string initPath, IReadOnlyList<(string Path, long StartTicks)> fragments, string outputPath, bool allowDependentContinuations = false)
    {
        if (fragments.Count == 0) throw new InvalidDataException("No fragment files were supplied.");
        byte[] metadata = ReadMetadata(initPath);
        List<Box> root = Children(metadata, 0, metadata.Length);
        // The initializer must be exactly ftyp followed by moov at top level; an extra or
        // reordered top-level box is rejected.
        if (root.Count != 2 || !root[0].Is("ftyp") || !root[1].Is("moov")) throw new InvalidDataException("The fragment initializer is not an ISO BMFF movie.");
        var tracks = ReadTracks(metadata, root[1]);
        // Each clock holds its track's next decode time in that track's own timescale; Append
        // reads and advances it, so a fragment with no start time follows on from the previous
        // one.
        var clocks = tracks.Keys.ToDictionary(id => id, _ => 0UL);
        var target = Path.GetFullPath(outputPath);
        var temporary = $"{target}.{Guid.NewGuid():N}.tmp";
        try
        {
            using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write))
            {
                output.Write(metadata);
                // lastSequence starts null, so even with continuations allowed the first fragment
                // must open with a keyframe; later fragments receive the previous sequence number
                // and are exempt.
                uint? lastSequence = null;
                for (var index = 0; index < fragments.Count; index++)
                {
                    var (fragmentPath, startTicks) = fragments[index];
                    lastSequence = Append(fragmentPath, startTicks, output, checked((uint)index + 1), tracks, clocks, allowDependentContinuations ? lastSequence : null);
                }
            }
            // File.Move without overwrite throws if the target already exists, and the finally
            // then removes the temporary file; after a successful move the Delete finds no file
            // and does nothing.
            File.Move(temporary, target);
        }
        finally { File.Delete(temporary); }
    }
    /// <summary>
    /// Copies one moof+mdat fragment file to the output with its sequence number and decode times
    /// rewritten: from startTicks when it is given (at least 0), else continuing each track's
    /// running clock; a track without a decode-time box gets one. A fragment whose video does not
    /// start with a keyframe is written only as the continuation of a previous one.
    /// </summary>
    private static uint? Append(string path, long startTicks, Stream output, uint sequence, Dictionary<uint, Track> tracks, Dictionary<uint, ulong> clocks, uint? previousSequence)
    {
        using var input = File.OpenRead(path);
        var (moof, payloadStart) = ReadFragment(input);
        // The original moof length is kept because InsertDecodeTimes can grow the moof, while the
        // mdat copy must start right after the moof in the source file.
        var moofSize = moof.Length;
        var moofBox = One(Children(moof, 0, moof.Length), "moof");
        var mfhd = One(Children(moof, moofBox.Body, moofBox.End), "mfhd");
        // The mfhd body is a version/flags word followed by the sequence number, hence +4; Put32
        // checks that the field lies inside the box before writing.
        Put32(moof, mfhd, mfhd.Body + 4, sequence);
        var missing = new List<(Box Traf, ulong Decode)>();
        var firstTrack = true;
        foreach (var traf in Children(moof, moofBox.Body, moofBox.End).Where(box => box.Is("traf")))
        {
            var tfhd = One(Children(moof, traf.Body, traf.End), "tfhd");
            // Flag 0x1 (base-data-offset-present) holds absolute file positions, which would point
            // to the wrong bytes once the moof sits in another file and may grow.
            if ((U32(moof, tfhd, tfhd.Body) & 0x000001) != 0) throw new InvalidDataException("A fragment with absolute data offsets cannot be moved.");
            // Only the first traf is flagged, which lets IsSyncSample place its first sample at
            // the moof start without a base offset.
            var patch = InspectTrack(moof, traf, tracks, firstTrack);
            firstTrack = false;
            var track = tracks[patch.TrackId];
            // The fragment file begins with its moof, so moof start and origin are both 0 and the
            // payload runs from the mdat body to the end of the file.
            if (track.Video && previousSequence is null && !IsSyncSample(track, patch.First, input, 0, 0, payloadStart, input.Length))
                throw new InvalidDataException("The fragment does not start with a keyframe and continues no earlier fragment.");
            // Example: startTicks 15,000,000 (1.5 s) at timescale 90,000 gives decode time
            // 135,000. A version-0 tfdt gets a checked narrowing below, so a value wider than 32
            // bits throws instead of wrapping.
            var decode = startTicks >= 0 ? checked((ulong)Scale(startTicks, TimeSpan.TicksPerSecond, track.Timescale)) : clocks.GetValueOrDefault(patch.TrackId);
            // Offset -1 marks a traf without tfdt; its box is added after the loop, so the
            // in-place patches written here keep their positions.
            if (patch.Offset < 0) missing.Add((traf, decode));
            else if (patch.Wide) BinaryPrimitives.WriteUInt64BigEndian(moof.AsSpan(patch.Offset, 8), decode);
            else BinaryPrimitives.WriteUInt32BigEndian(moof.AsSpan(patch.Offset, 4), checked((uint)decode));
            // The clock advances by the traf's summed sample durations even when an explicit start
            // was given, so a following fragment with start -1 continues from here.
            clocks[patch.TrackId] = checked(decode + patch.Duration);
        }
        if (missing.Count > 0) moof = InsertDecodeTimes(moof, moofBox, missing);
        output.Write(moof);
        // Skips the source moof by its original length and copies its mdat header and payload
        // unchanged; setting Position is also needed because the keyframe check may have moved the
        // stream.
        input.Position = moofSize;
        input.CopyTo(output);
        // The returned number becomes previousSequence for the next fragment when continuations
        // are allowed.
        return sequence;
    }

    /// <summary>
    /// Adds a 64-bit decode-time box after each listed track header; the boxes around them grow,
    /// and the sample data offsets, counted from the moof, move past the added bytes.
    /// </summary>
    private static byte[] InsertDecodeTimes(byte[] moof, Box moofBox, List<(Box Traf, ulong Decode)> missing)
    {
        // Each new tfdt is 20 bytes: an 8-byte header, a version/flags word and a 64-bit time.
        // Example: two missing trafs grow a 1,000-byte moof to 1,040 bytes.
        var growth = 20 * missing.Count;
        // Every trun carrying a data offset (flag 0x1), in any traf, is shifted by the full
        // growth; the offset sits at body+8, after version/flags and sample count, and the
        // addition wraps modulo 2^32.
        foreach (var traf in Children(moof, moofBox.Body, moofBox.End).Where(box => box.Is("traf")))
            foreach (var run in Children(moof, traf.Body, traf.End).Where(box => box.Is("trun") && (U32(moof, box, box.Body) & 0x000001) != 0))
                Put32(moof, run, run.Body + 8, unchecked(U32(moof, run, run.Body + 8) + (uint)growth));
        var result = new List<byte>(moof.Length + growth);
        var copied = 0;
        // Trafs are handled in file order so each copy resumes exactly where the previous one
        // stopped.
        foreach (var (traf, decode) in missing.OrderBy(item => item.Traf.Start))
        {
            var tfhd = One(Children(moof, traf.Body, traf.End), "tfhd");
            // The traf size is patched in the source array before copying; its header lies before
            // tfhd.End, so the copied range already carries the new size.
            Resize(moof, traf, 20);
            result.AddRange(moof.AsSpan(copied, tfhd.End - copied));
            var box = new byte[20];
            BinaryPrimitives.WriteUInt32BigEndian(box, 20);
            BinaryPrimitives.WriteUInt32BigEndian(box.AsSpan(4), FourCc("tfdt"));
            // Version 1 with zero flags, so the decode time is stored in 64 bits.
            BinaryPrimitives.WriteUInt32BigEndian(box.AsSpan(8), 0x01000000);
            BinaryPrimitives.WriteUInt64BigEndian(box.AsSpan(12), decode);
            result.AddRange(box);
            copied = tfhd.End;
        }
        result.AddRange(moof.AsSpan(copied));
        var grown = result.ToArray();
        // The moof starts at 0 in both arrays, so its original extent plus the total growth gives
        // the new size.
        Resize(grown, moofBox, growth);
        return grown;
    }
    /// <summary>
    /// Parses tracks from the initializer's single moov and uses moofStart as the origin for base
    /// data offsets. clocks is read and updated, so a caller walking successive fragments passes
    /// the same dictionary each time.
    /// </summary>
    public static VideoClock InspectVideo(byte[] init, byte[] moof, Dictionary<uint, ulong> clocks, Stream media, long moofStart, long payloadStart, long payloadEnd)
        => InspectVideo(ReadTracks(init, One(Children(init, 0, init.Length), "moov")), moof, clocks, media, moofStart, moofStart, payloadStart, payloadEnd);
    /// <summary>
    /// For each traf, takes the tfdt time or else the running clock, records it in starts and
    /// advances the clock. start and end are the earliest start and latest end over all tracks in
    /// ticks; a video track overrides both and supplies the keyframe flag, the last video traf
    /// winning.
    /// </summary>
    private static VideoClock InspectVideo(Dictionary<uint, Track> tracks, byte[] moof, Dictionary<uint, ulong> clocks, Stream media, long moofStart, long originOffset, long payloadStart, long payloadEnd)
    {
        var moofBox = One(Children(moof, 0, moof.Length), "moof");
        var firstTrack = true;
        var starts = new Dictionary<uint, ulong>();
        var start = long.MaxValue;
        var end = 0L;
        long? videoStart = null;
        long? videoEnd = null;
        var independent = false;
        foreach (var traf in Children(moof, moofBox.Body, moofBox.End).Where(box => box.Is("traf")))
        {
            var patch = InspectTrack(moof, traf, tracks, firstTrack);
            firstTrack = false;
            var track = tracks[patch.TrackId];
            var decode = patch.Offset < 0 ? clocks.GetValueOrDefault(patch.TrackId) : patch.Wide ? BinaryPrimitives.ReadUInt64BigEndian(moof.AsSpan(patch.Offset, 8)) : BinaryPrimitives.ReadUInt32BigEndian(moof.AsSpan(patch.Offset, 4));
            // Add throws when one moof holds two trafs for the same track.
            starts.Add(patch.TrackId, decode);
            clocks[patch.TrackId] = checked(decode + patch.Duration);
            var trackEnd = ToTicks(clocks[patch.TrackId], track.Timescale);
            start = Math.Min(start, ToTicks(decode, track.Timescale));
            end = Math.Max(end, trackEnd);
            if (track.Video)
            {
                videoStart = ToTicks(decode, track.Timescale);
                videoEnd = trackEnd;
                independent = IsSyncSample(track, patch.First, media, moofStart, originOffset, payloadStart, payloadEnd);
            }
        }
        // InspectTrack already rejects a traf without samples, so this fires only for a moof that
        // has no traf at all.
        if (start == long.MaxValue) throw new InvalidDataException("The fragment contains no samples.");
        var output = videoStart ?? start;
        // Example: video from 0 to 4 s and audio from 0 to 4.02 s give start 0 and a duration of 4
        // s, taken from the video track alone.
        return new(output, (videoEnd ?? end) - output, independent, videoEnd, starts);
    }
    /// <summary>
    /// Multiplies in UInt128 before dividing so large decode times cannot overflow; the result
    /// truncates. Example: 135,000 at timescale 90,000 gives 15,000,000 ticks.
    /// </summary>
    private static long ToTicks(ulong value, uint scale) => checked((long)(value * (UInt128)10_000_000 / scale));
    /// <summary>
    /// Adds growth bytes to a box's recorded size: in the 64-bit largesize after the type when the
    /// header is 16 bytes, otherwise in the leading 32-bit field.
    /// </summary>
    private static void Resize(byte[] data, Box box, int growth)
    {
        var size = checked(box.End - box.Start + growth);
        if (box.Header == 16)
            BinaryPrimitives.WriteUInt64BigEndian(data.AsSpan(box.Start + 8, 8), (ulong)size);
        else
            BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(box.Start, 4), (uint)size);
    }
    /// <summary>
    /// Sums a traf's sample durations and captures its first sample by walking tfhd and every trun,
    /// each default coming from tfhd when flagged and otherwise from the track's trex; also finds
    /// the tfdt time field so callers can read or patch it.
    /// </summary>
    private static TrackPatch InspectTrack(byte[] data, Box traf, Dictionary<uint, Track> tracks, bool firstTrack)
    {
        var children = Children(data, traf.Body, traf.End);
        var tfhd = One(children, "tfhd");
        var decodeTimes = children.Where(x => x.Is("tfdt")).ToArray();
        // At most one tfdt per traf is accepted, whatever the message says.
        if (decodeTimes.Length > 1) throw new InvalidDataException("A track contains more than one trun.");
        var flags = U32(data, tfhd, tfhd.Body) & 0xffffff;
        var id = U32(data, tfhd, tfhd.Body + 4);
        if (!tracks.TryGetValue(id, out var track)) throw new InvalidDataException($"Track {id} is absent from the fragment initializer.");
        // Optional tfhd fields follow the track ID in a fixed order and are present only when
        // flagged, so the cursor must advance in exactly this order.
        int offset = tfhd.Body + 8;
        ulong? dataOffset = null;
        if ((flags & 0x000001) != 0) { var high = Take32(data, tfhd, ref offset); dataOffset = ((ulong)high << 32) | Take32(data, tfhd, ref offset); }
        // The sample-description index is skipped without being read.
        if ((flags & 0x000002) != 0) offset += 4;
        var defaultDuration = (flags & 0x000008) != 0 ? Take32(data, tfhd, ref offset) : track.DefaultDuration;
        var defaultSize = (flags & 0x000010) != 0 ? Take32(data, tfhd, ref offset) : track.DefaultSize;
        var defaultFlags = (flags & 0x000020) != 0 ? Take32(data, tfhd, ref offset) : track.DefaultFlags;
        ulong duration = 0;
        var first = true;
        FirstSample firstSample = default;
        foreach (var trun in children.Where(x => x.Is("trun")))
        {
            var runFlags = U32(data, trun, trun.Body) & 0xffffff;
            var count = U32(data, trun, trun.Body + 4);
            // The sample count is capped before looping to bound the work done on malformed input.
            if (count > 100_000) throw new InvalidDataException("The sample run is invalid.");
            offset = trun.Body + 8;
            // The run's data offset is signed and relative to the traf's data base.
            int? sampleOffset = (runFlags & 0x000001) != 0 ? (int)Take32(data, trun, ref offset) : null;
            var firstRunFlags = (runFlags & 0x000004) != 0 ? Take32(data, trun, ref offset) : defaultFlags;
            for (uint sample = 0; sample < count; sample++)
            {
                var sampleDuration = (runFlags & 0x000100) != 0 ? Take32(data, trun, ref offset) : defaultDuration;
                var sampleSize = (runFlags & 0x000200) != 0 ? Take32(data, trun, ref offset) : defaultSize;
                // Per-sample flags win; otherwise a run's first sample takes the run's
                // first-sample flags and the rest take the default.
                var sampleFlags = (runFlags & 0x000400) != 0 ? Take32(data, trun, ref offset) : sample == 0 ? firstRunFlags : defaultFlags;
                // The composition offset is read only to move past it.
                if ((runFlags & 0x000800) != 0) Take32(data, trun, ref offset);
                if (sampleDuration == 0) throw new InvalidDataException("The track contains a sample with zero duration.");
                // Only the first sample across all runs is captured. It starts at the moof when
                // this is the first traf or flag 0x020000 (default-base-is-moof) is set.
                if (first) firstSample = new(firstTrack || (flags & 0x020000) != 0, dataOffset, sampleOffset, sampleSize, sampleFlags);
                first = false;
                duration = checked(duration + sampleDuration);
            }
        }
        if (duration == 0) throw new InvalidDataException("The fragment contains no samples for a track.");
        // Offset -1 tells callers the traf has no tfdt.
        if (decodeTimes.Length == 0) return new(-1, false, id, duration, firstSample);
        var decodeTime = decodeTimes[0];
        var version = U32(data, decodeTime, decodeTime.Body) >> 24;
        var patch = decodeTime.Body + 4;
        // The tfdt body must be exactly one version/flags word plus 4 bytes (version 0) or 8 bytes
        // (version 1).
        if (version > 1 || decodeTime.End - patch != (version == 1 ? 8 : 4)) throw new InvalidDataException("The decode-time box is invalid.");
        return new(patch, version == 1, id, duration, firstSample);
    }
    /// <summary>
    /// Bits 24-25 of the sample flags give sample_depends_on and bit 0x10000 marks a non-sync
    /// sample; the AVC bitstream is scanned only when dependency is unknown (0), the NAL length
    /// size is known and the sample's bytes can be placed.
    /// </summary>
    private static bool IsSyncSample(Track track, FirstSample sample, Stream media, long moofStart, long originOffset, long payloadStart, long payloadEnd)
    {
        var dependsOn = (sample.Flags >> 24) & 3;
        if ((sample.Flags & 0x000100_00) != 0) return false;
        if (dependsOn == 2) return true;
        // Values 1 and 3, an unknown NAL length size or a zero-size sample all give false without
        // reading media.
        if (dependsOn != 0 || track.AvcLengthBytes == 0 || sample.Size == 0) return false;
        // A base data offset is measured from originOffset, so a negative origin leaves it
        // unplaceable; without one, the sample is placed only when its base is the moof start, and
        // otherwise the result is false.
        Int128? absolute = sample.BaseOffset is { } baseOffset
            ? originOffset < 0 ? (Int128?)null : (Int128)moofStart + baseOffset - originOffset
            : sample.StartsAtMoof ? moofStart : (Int128?)null;
        if (absolute is not { } sampleStart) return false;
        // Example: a moof at 4,096 that is its own base and a run offset of 512 put the sample at
        // 4,608.
        var start = sampleStart + sample.RunOffset.GetValueOrDefault();
        // The whole sample must lie inside the payload before any of its bytes are read.
        return start >= payloadStart && start + sample.Size <= payloadEnd && HasAvcIdr(media, (long)start, sample.Size, track.AvcLengthBytes);
    }
    /// <summary>
    /// Walks the length-prefixed NAL units of one sample, skipping non-slice units such as
    /// parameter sets, and answers from the first coded slice: true only for an IDR slice (type 5)
    /// with bytes after its header. The stream position is left wherever the walk stopped.
    /// </summary>
    private static bool HasAvcIdr(Stream media, long start, uint size, int lengthBytes)
    {
        media.Position = start;
        var end = start + size;
        Span<byte> prefix = stackalloc byte[4];
        // At most 1,024 units are examined, and the walk stops when no room remains for another
        // length prefix plus a header byte.
        for (var nals = 0; nals < 1024 && end - media.Position > lengthBytes; nals++)
        {
            media.ReadExactly(prefix[..lengthBytes]);
            uint length = 0;
            // Builds the big-endian unit length from 1 to 4 bytes; the 4-byte prefix buffer covers
            // the largest size avcC can declare.
            foreach (var value in prefix[..lengthBytes]) length = (length << 8) | value;
            // A zero length or a unit running past the sample end makes the sample unusable as AVC
            // data.
            if (length == 0 || length > end - media.Position) return false;
            var header = media.ReadByte();
            // End of stream, or the forbidden_zero_bit set.
            if (header < 0 || (header & 0x80) != 0) return false;
            var type = header & 0x1f;
            // Types 1 to 5 are coded slices, so the first one met settles the answer.
            if (type is >= 1 and <= 5) return type == 5 && length > 1;
            // The header byte is already consumed, so the rest of the unit is length - 1 bytes.
            media.Position += length - 1;
        }
        return false;
    }
    /// <summary>
    /// Returns the avcC NAL length size (1 to 4) for a track whose only sample entry is avc1 or
    /// avc3, or 0 when it cannot be determined, which turns off bitstream keyframe checks for that
    /// track.
    /// </summary>
    private static int AvcLengthSize(byte[] init, List<Box> media)
    {
        var info = media.FirstOrDefault(box => box.Is("minf"));
        // FirstOrDefault yields a default Box with End 0 when there is no minf.
        if (info.End == 0) return 0;
        var sampleTable = One(Children(init, info.Body, info.End), "stbl");
        var sampleDescriptions = One(Children(init, sampleTable.Body, sampleTable.End), "stsd");
        // The stsd body starts with version/flags and an entry count, so entries begin 8 bytes in.
        var descriptions = Children(init, sampleDescriptions.Body + 8, sampleDescriptions.End);
        if (descriptions.Count != 1 || !descriptions[0].Is("avc1") && !descriptions[0].Is("avc3")) return 0;
        var sample = descriptions[0];
        // A visual sample entry has 78 bytes of fixed fields before its child boxes.
        if (sample.End - sample.Body < 78) return 0;
        var record = Children(init, sample.Body + 78, sample.End).FirstOrDefault(box => box.Is("avcC"));
        // Requires configurationVersion 1 and enough bytes to reach the lengthSizeMinusOne byte.
        if (record.End - record.Body < 5 || init[record.Body] != 1) return 0;
        // The low two bits hold lengthSizeMinusOne; for example 3 means 4-byte unit lengths.
        return (init[record.Body + 4] & 3) + 1;
    }
    /// <summary>
    /// Maps each track ID to its timescale, trex defaults, whether its handler is video and its AVC
    /// length size, read from tkhd, mdhd, hdlr and the matching trex.
    /// </summary>
    private static Dictionary<uint, Track> ReadTracks(byte[] init, Box moov)
    {
        var movieBoxes = Children(init, moov.Body, moov.End);
        var movie = One(movieBoxes, "mvex");
        // After version/flags a trex holds track ID (+4), default description index (+8, unused),
        // default duration (+12), size (+16) and flags (+20). ToDictionary throws on a repeated
        // track ID.
        var extends = Children(init, movie.Body, movie.End).Where(x => x.Is("trex"))
            .ToDictionary(x => U32(init, x, x.Body + 4), x => (Duration: U32(init, x, x.Body + 12), Size: U32(init, x, x.Body + 16), Flags: U32(init, x, x.Body + 20)));
        var tracks = new Dictionary<uint, Track>();
        foreach (var box in movieBoxes.Where(x => x.Is("trak")))
        {
            var sections = Children(init, box.Body, box.End);
            var header = One(sections, "tkhd");
            var trackId = ReadVersionedField(init, header);
            var media = One(sections, "mdia");
            var parts = Children(init, media.Body, media.End);
            var mediaHeader = One(parts, "mdhd");
            var scale = ReadVersionedField(init, mediaHeader);
            var handler = One(parts, "hdlr");
            // Track ID 0, timescale 0 or no matching trex is rejected; a zero timescale would
            // otherwise divide by zero in later conversions.
            if (trackId == 0 || scale == 0 || !extends.TryGetValue(trackId, out var extent)) throw new InvalidDataException("The movie metadata is incomplete.");
            // handler_type follows the version/flags word and a pre_defined word.
            var video = U32(init, handler, handler.Body + 8) == FourCc("vide");
            tracks.Add(trackId, new(scale, extent.Duration, extent.Size, extent.Flags, video, video ? AvcLengthSize(init, parts) : 0));
        }
        // Only the presence of a track with a video handler is checked here, not its codec.
        if (!tracks.Values.Any(x => x.Video)) throw new InvalidDataException("The playback monitor requires one H.264 video track.");
        return tracks;
    }
    /// <summary>
    /// tkhd track ID and mdhd timescale share these offsets: after version/flags and the creation
    /// and modification times, 4 bytes each in version 0 and 8 in version 1.
    /// </summary>
    private static uint ReadVersionedField(byte[] data, Box box) => (U32(data, box, box.Body) >> 24) switch { 0 => U32(data, box, box.Body + 12), 1 => U32(data, box, box.Body + 20), _ => throw new InvalidDataException("The movie metadata version is unsupported.") };
    private static byte[] ReadMetadata(string path)
    {
        using var stream = File.OpenRead(path);
        if (stream.Length > MaxMetadataBytes) throw new InvalidDataException("The fragment metadata box is implausibly large.");
        var data = new byte[(int)stream.Length];
        stream.ReadExactly(data);
        return data;
    }
    /// <summary>
    /// Parses the sibling boxes in data[cursor, end), which must tile the range exactly. Size 1
    /// means a 64-bit largesize follows the type; size 0 is rejected because it is smaller than any
    /// header.
    /// </summary>
    private static List<Box> Children(byte[] data, int cursor, int end)
    {
        var list = new List<Box>();
        while (cursor < end)
        {
            if (end - cursor < 8) throw new InvalidDataException("A child box header is truncated.");
            ulong size = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(cursor, 4));
            uint type = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(cursor + 4, 4));
            var header = 8;
            if (size == 1) { header = 16; if (end - cursor < header) throw new InvalidDataException("A large child box header is truncated."); size = BinaryPrimitives.ReadUInt64BigEndian(data.AsSpan(cursor + 8, 8)); }
            if (size < (ulong)header || size > (ulong)(end - cursor)) throw new InvalidDataException("A child box extends beyond its parent.");
            // The cast to int holds because size was just bounded by end - cursor.
            list.Add(new(cursor, header, cursor + (int)size, type));
            cursor += (int)size;
        }
        return list;
    }
    /// <summary>
    /// Reads one box header and leaves the stream just past it (8 or 16 bytes); the size returned
    /// includes the header.
    /// </summary>
    private static (long Size, uint Type) ReadHeader(Stream stream)
    {
        Span<byte> bytes = stackalloc byte[16];
        stream.ReadExactly(bytes[..8]);
        ulong size = BinaryPrimitives.ReadUInt32BigEndian(bytes);
        var type = BinaryPrimitives.ReadUInt32BigEndian(bytes[4..]);
        ulong header = 8;
        if (size == 1) { stream.ReadExactly(bytes[8..]); size = BinaryPrimitives.ReadUInt64BigEndian(bytes[8..]); header = 16; }
        if (size < header || size > long.MaxValue) throw new InvalidDataException("The media-segment box is invalid.");
        return ((long)size, type);
    }

    private static Box One(List<Box> boxes, string type)
    {
        var matches = boxes.Where(box => box.Is(type)).ToArray();
        // Zero matches and duplicates both throw.
        if (matches.Length != 1) throw new InvalidDataException($"Exactly one {type} box is required.");
        return matches[0];
    }
    /// <summary>
    /// Packs four characters big-endian, so "moof" compares directly with a type word read from the
    /// file.
    /// </summary>
    private static uint FourCc(string value) => ((uint)value[0] << 24) | ((uint)value[1] << 16) | ((uint)value[2] << 8) | value[3];
    private static uint Take32(byte[] data, Box box, ref int offset) { var value = U32(data, box, offset); offset += 4; return value; }
    private static uint U32(byte[] data, Box box, int offset)
    {
        // All four bytes must lie inside the box body, which guards every fixed-field read against
        // truncated boxes.
        if (offset < box.Body || offset > box.End - 4) throw new InvalidDataException("A fixed-width box field is truncated.");
        return BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(offset, 4));
    }
    /// <summary>
    /// The U32 call only validates the bounds before the write.
    /// </summary>
    private static void Put32(byte[] data, Box box, int offset, uint value) { _ = U32(data, box, offset); BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(offset, 4), value); }

    /// <summary>
    /// Builds a progressive MP4 from fragments: each window keeps contiguous video from a keyframe
    /// up to its source end, audio overlapping the kept spans is kept in whole packets and trimmed
    /// by edit lists, and the output holds ftyp, one mdat, then a rebuilt moov. Returns each
    /// window's media start, media end and output offset in ticks.
    /// </summary>
    public static OutputSpan[] WriteSeekable(
        string initPath,
        IReadOnlyList<SourceFragment> sources,
        IReadOnlyList<(long OutputEndTicks, long KeyframeLimitTicks, long CutoffTicks, long SourceEndTicks)> windows,
        string outputPath,
        bool includeDetectionLeadKeyframe = false)
    {
        var metadata = ReadMetadata(initPath);
        var root = Children(metadata, 0, metadata.Length);
        var movie = One(root, "moov");
        var fileType = One(root, "ftyp");
        var tracks = ReadTracks(metadata, movie);
        // Exactly one video track, with at most one further track treated as audio.
        if (tracks.Count is < 1 or > 2 || tracks.Values.Count(track => track.Video) != 1) throw new InvalidDataException("The playback video must contain exactly one H.264 video track with an optional audio track.");
        var video = tracks.Single(track => track.Value.Video);
        var primary = video.Value;
        // Converts video timescale units to ticks.
        long Ticks(long time) => Scale(time, primary.Timescale, TimeSpan.TicksPerSecond);
        // Every source is indexed for every track up front, and the packets are grouped by track.
        var packetsByTrack = sources.SelectMany(source => IndexPackets(source, tracks)).ToLookup(packet => packet.TrackId);
        var packets = packetsByTrack[video.Key].OrderBy(packet => packet.Time).ToList();
        var kept = new List<Packet>();
        var spans = new List<OutputSpan>();
        long outputOffset = 0;
        var searchIndex = 0;
        foreach (var (_, keyframeLimit, cutoff, sourceEnd) in windows)
        {
            // First keyframe at or after the cutoff, searching only past packets already used by
            // earlier windows.
            var index = packets.FindIndex(searchIndex, packet => packet.Key && Ticks(packet.Time) >= cutoff);
            if (spans.Count == 0 && includeDetectionLeadKeyframe)
            {
                // The lead search runs only for the first window and only when no keyframe lands
                // exactly on the cutoff.
                if (index < 0 || Ticks(packets[index].Time) != cutoff)
                {
                    var leadCutoff = cutoff - DetectionKeyframeLeadTicks;
                    var earlier = -1;
                    // Keeps the latest keyframe within the lead window before the cutoff; a break
                    // in continuity clears the choice, so the keyframe found reaches the cutoff
                    // without a gap.
                    for (var candidate = searchIndex; candidate < packets.Count && Ticks(packets[candidate].Time) < cutoff; candidate++)
                    {
                        if (candidate > searchIndex && packets[candidate - 1].Time + packets[candidate - 1].Duration != packets[candidate].Time)
                            earlier = -1;
                        if (packets[candidate].Key && Ticks(packets[candidate].Time) >= leadCutoff)
                            earlier = candidate;
                    }
                    if (earlier >= 0) index = earlier;
                }
            }
            // The chosen keyframe must come before the window's keyframe limit.
            if (index < 0 || Ticks(packets[index].Time) >= keyframeLimit) throw new InvalidDataException("A reconstructed action has no covering keyframe.");
            var endIndex = index;
            while (endIndex < packets.Count && Ticks(packets[endIndex].Time) < sourceEnd)
            {
                var candidate = packets[endIndex];
                if (endIndex > index && candidate.Time != packets[endIndex - 1].Time + packets[endIndex - 1].Duration)
                    throw new InvalidDataException("The fragment stream contains a gap inside a reconstructed action.");
                // sourceEnd in video units minus the packet's start. Example: sourceEnd 10 s at
                // 90,000 is 900,000; a packet at 897,000 lasting 3,003 is shortened to 3,000.
                var remaining = (long)((Int128)sourceEnd * primary.Timescale / TimeSpan.TicksPerSecond) - candidate.Time;
                if (remaining <= 0) break;
                // Only the duration is shortened; the packet's bytes are kept whole.
                kept.Add(candidate with { Duration = (uint)Math.Min(remaining, candidate.Duration) });
                endIndex++;
            }
            if (endIndex == index) throw new InvalidDataException("A reconstructed action contains no video samples.");
            // The first packet this window added to kept.
            var spanStart = kept[kept.Count - (endIndex - index)].Time;
            var spanDuration = kept[^1].Time + kept[^1].Duration - spanStart;
            var mediaStartTicks = Ticks(spanStart);
            // outputOffset counts kept video units, so each span's offset is where the previous
            // span ended in the output.
            spans.Add(new(mediaStartTicks, Ticks(spanStart + spanDuration), Ticks(outputOffset)));
            outputOffset += spanDuration;
            // Later windows search only after this window's last packet, so an earlier window
            // cannot reuse its samples.
            searchIndex = endIndex;
        }
        if (kept.Count == 0) throw new InvalidDataException("No video samples remain after keyframe snapping.");

        var audioEdits = new Dictionary<uint, List<Edit>>();
        foreach (var (id, track) in tracks.Where(pair => !pair.Value.Video))
        {
            var audio = packetsByTrack[id].OrderBy(packet => packet.Time).ToArray();
            var edits = new List<Edit>();
            long durationTicks = 0;
            var keptIndex = 0;
            foreach (var span in spans)
            {
                // Span bounds in the audio track's own units.
                var startUnits = Scale(span.StartTicks, TimeSpan.TicksPerSecond, track.Timescale);
                var endUnits = Scale(span.EndTicks, TimeSpan.TicksPerSecond, track.Timescale);
                var cursor = startUnits;
                while (keptIndex < audio.Length && audio[keptIndex].Time + audio[keptIndex].Duration <= cursor) keptIndex++;
                while (keptIndex < audio.Length && audio[keptIndex].Time < endUnits)
                {
                    var packet = audio[keptIndex];
                    var packetEnd = packet.Time + packet.Duration;
                    if (packetEnd > cursor)
                    {
                        // Converts an audio position in this span to output ticks.
                        long AudioTicks(long cutoff) => span.OffsetTicks + Scale(cutoff - startUnits, track.Timescale, TimeSpan.TicksPerSecond);
                        // A hole before the packet becomes an empty edit (media time -1) ending at
                        // the packet's output time.
                        if (packet.Time > cursor) edits.Add(new(AudioTicks(packet.Time), -1));
                        var keptStart = Math.Max(packet.Time, cursor);
                        // durationTicks sums kept audio durations in audio units, which is where
                        // this packet starts in the output track since kept audio is written back
                        // to back; the skipped head is added on top.
                        var keptMedia = durationTicks + keptStart - packet.Time;
                        var keptEnd = Math.Min(packetEnd, endUnits);
                        // AddEdit merges this edit into the previous one when both output time and
                        // media time continue from it.
                        AddEdit(edits, new(AudioTicks(keptEnd), keptMedia), keptEnd - keptStart, track.Timescale);
                        // The whole packet is appended after all video packets, so the mdat holds
                        // video first, then audio.
                        kept.Add(packet);
                        durationTicks += packet.Duration;
                        cursor = keptEnd;
                    }
                    keptIndex++;
                }
                // Audio ending before the span does becomes an empty edit to the span's end.
                if (cursor < endUnits) edits.Add(new(span.OffsetTicks + span.EndTicks - span.StartTicks, -1));
            }
            audioEdits[id] = edits;
        }

        var temporary = $"{outputPath}.{Guid.NewGuid():N}.tmp";
        try
        {
            var mediaSize = kept.Sum(packet => (long)packet.Size);
            var offsets = new long[kept.Count];
            using (var output = new FileStream(temporary, FileMode.CreateNew))
            {
                output.Write(metadata.AsSpan(fileType.Start, fileType.End - fileType.Start));
                // A 16-byte largesize header lets the mdat exceed 4 GiB: size word 1, the type,
                // then the 64-bit total of payload plus 16.
                WriteWords(output, 1, FourCc("mdat"), (uint)((mediaSize + 16) >> 32), (uint)(mediaSize + 16));
            var copy = new byte[128 * 1024];
                Stream? input = null;
                SourceFragment? open = null;
                try
                {
                    for (int index = 0; index < kept.Count; index++)
                    {
                        var packet = kept[index];
                        // A source is reopened only when the packet's source changes, so
                        // consecutive packets from one source share one stream.
                        if (!ReferenceEquals(open, packet.Source))
                        {
                            input?.Dispose();
                            input = packet.Source.Open();
                            open = packet.Source;
                        }
                        input!.Position = packet.Offset;
                        // The sample's absolute position in the output file, later written to
                        // co64.
                        offsets[index] = output.Position;
                        var remaining = packet.Size;
                        while (remaining > 0)
                        {
                            var count = (int)Math.Min(remaining, copy.Length);
                            input.ReadExactly(copy.AsSpan(0, count));
                            output.Write(copy.AsSpan(0, count));
                            remaining -= (uint)count;
                        }
                    }
                }
                finally { input?.Dispose(); }
                // The moov follows the mdat, with the movie duration taken from the total kept
                // video length.
                output.Write(IndexMoov(metadata, movie, kept, offsets, Ticks(outputOffset), tracks, audioEdits));
            }
            File.Move(temporary, outputPath);
            return spans.ToArray();
        }
        finally { File.Delete(temporary); }
    }

    /// <summary>
    /// Rescales between timescales through Int128, truncating toward zero; checked narrowing throws
    /// if the result exceeds a long.
    /// </summary>
    private static long Scale(long value, long from, long to) => checked((long)((Int128)value * to / from));

    /// <summary>
    /// Adds an edit ending at edit.EndTicks that covers duration media units, or lengthens the
    /// previous media edit when it ends within 1 tick of the new start and its media end is within
    /// 1 unit of edit.MediaTime.
    /// </summary>
    private static void AddEdit(List<Edit> edits, Edit edit, long duration, uint mediaScale)
    {
        var endTicks = edit.EndTicks - Scale(duration, mediaScale, TimeSpan.TicksPerSecond);
        var previous = edits.LastOrDefault();
        if (previous is { MediaTime: >= 0 })
        {
            // The previous edit starts where the one before it ended, or at 0 when it is the
            // first.
            var previousStart = edits.Count == 1 ? 0 : edits[edits.Count - 2].EndTicks;
            if (Math.Abs(endTicks - previous.EndTicks) <= 1 &&
                Math.Abs(previous.MediaTime + Scale(previous.EndTicks - previousStart, TimeSpan.TicksPerSecond, mediaScale) - edit.MediaTime) <= 1)
            {
                edits[^1] = previous with { EndTicks = edit.EndTicks };
                return;
            }
        }
        edits.Add(edit);
    }

    /// <summary>Reads a source's moof and returns it with the offset where its mdat payload starts.</summary>
    private static (byte[] Moof, long PayloadStart) ReadFragment(Stream input)
    {
        // The source must be exactly one moof followed by one mdat ending at the stream's end; the
        // moof is read again from position 0 with its header.
        var initHeader = ReadHeader(input);
        if (initHeader.Type != FourCc("moof") || initHeader.Size > MaxMetadataBytes) throw new InvalidDataException("The fragment initializer is invalid.");
        var init = new byte[(int)initHeader.Size];
        input.Position = 0;
        input.ReadExactly(init);
        var dataHeader = ReadHeader(input);
        var dataLength = dataHeader.Size;
        if (dataHeader.Type != FourCc("mdat") || initHeader.Size + dataLength != input.Length)
            throw new InvalidDataException("Use an independent fragment initializer and media-segment files.");
        // The stream now sits just past the mdat header, which is where the payload starts.
        return (init, input.Position);
    }

    /// <summary>
    /// Lists every sample of a source fragment with its position in the source stream, decode time
    /// in its track's timescale, duration, size, composition offset and whether it counts as a
    /// keyframe.
    /// </summary>
    private static List<Packet> IndexPackets(SourceFragment source, Dictionary<uint, Track> tracks)
    {
        using var input = source.Open();
        var (init, dataStart) = ReadFragment(input);
        var moof = One(Children(init, 0, init.Length), "moof");
        var packets = new List<Packet>();
        long searchOffset = 0;
        foreach (var traf in Children(init, moof.Body, moof.End).Where(box => box.Is("traf")))
        {
            var children = Children(init, traf.Body, traf.End);
            var tfhd = One(children, "tfhd");
            var trackId = U32(init, tfhd, tfhd.Body + 4);
            var track = tracks[trackId];
            // An explicit per-track start wins; otherwise the source time is converted to the
            // track's units.
            long decode = source.TrackStarts?.TryGetValue(trackId, out var explicitStart) == true
                ? checked((long)explicitStart)
                : Scale(source.TimeTicks, TimeSpan.TicksPerSecond, track.Timescale);
            var flags = U32(init, tfhd, tfhd.Body);
            int offset = tfhd.Body + 8;
            // Without default-base-is-moof, a traf's data starts where the previous traf's data
            // ended; for the first traf that is the moof start at 0.
            long runBase = (flags & 0x20000) != 0 ? 0 : searchOffset;
            // An absolute base data offset is taken relative to SourceOffset to place it within
            // this source.
            if ((flags & 0x1) != 0) runBase = checked((long)(((ulong)Take32(init, tfhd, ref offset) << 32) | Take32(init, tfhd, ref offset))) - source.SourceOffset;
            // Only description index 1 is accepted, since the rebuilt stsc points every sample at
            // entry 1.
            if ((flags & 0x2) != 0 && Take32(init, tfhd, ref offset) != 1) throw new InvalidDataException("The detection source uses an unsupported sample description identifier.");
            var defaultDuration = (flags & 0x8) != 0 ? Take32(init, tfhd, ref offset) : track.DefaultDuration;
            var defaultSize = (flags & 0x10) != 0 ? Take32(init, tfhd, ref offset) : track.DefaultSize;
            var defaultFlags = (flags & 0x20) != 0 ? Take32(init, tfhd, ref offset) : track.DefaultFlags;
            long runPosition = runBase;
            foreach (var run in children.Where(box => box.Is("trun")))
            {
                var runFlags = U32(init, run, run.Body);
                var count = U32(init, run, run.Body + 4);
                if (count > 100_000) throw new InvalidDataException("The fragment contains an implausible run.");
                offset = run.Body + 8;
                // A run with a data offset restarts at base plus the signed offset; a run without
                // one continues after the previous run.
                if ((runFlags & 1) != 0) runPosition = runBase + unchecked((int)Take32(init, run, ref offset));
                var firstFlags = (runFlags & 4) != 0 ? Take32(init, run, ref offset) : defaultFlags;
                for (uint sample = 0; sample < count; sample++)
                {
                    var sampleDuration = (runFlags & 0x100) != 0 ? Take32(init, run, ref offset) : defaultDuration;
                    var sampleSize = (runFlags & 0x200) != 0 ? Take32(init, run, ref offset) : defaultSize;
                    var sampleFlags = (runFlags & 0x400) != 0 ? Take32(init, run, ref offset) : sample == 0 ? firstFlags : defaultFlags;
                    var composition = (runFlags & 0x800) != 0 ? unchecked((int)Take32(init, run, ref offset)) : 0;
                    if (runPosition < dataStart || runPosition > input.Length - sampleSize || sampleSize == 0 || sampleDuration == 0)
                        throw new InvalidDataException("The detection source contains an invalid media extent.");
                    var dependsOn = (sampleFlags >> 24) & 3;
                    // The same keyframe rule as IsSyncSample: not flagged non-sync, and either
                    // independent or, when dependency is unknown, an IDR slice found in the bytes.
                    var independentClaim = (sampleFlags & 0x010000) == 0 && (dependsOn == 2 || dependsOn == 0 && track.AvcLengthBytes != 0 && HasAvcIdr(input, runPosition, sampleSize, track.AvcLengthBytes));
                    packets.Add(new(source, trackId, runPosition, decode, sampleDuration, sampleSize, composition, independentClaim));
                    runPosition += sampleSize;
                    decode += sampleDuration;
                }
            }
            // The next traf's data base, when it has no other.
            searchOffset = runPosition;
        }
        return packets;
    }

    /// <summary>
    /// Rebuilds moov recursively: header durations are rewritten, mvex and old edit lists are
    /// dropped, traks without kept samples are left out, each stbl keeps only its stsd plus freshly
    /// built tables, and each trak gets its new edit list.
    /// </summary>
    private static byte[] IndexMoov(byte[] init, Box moov, List<Packet> packets, long[] offsets, long durationTicks, Dictionary<uint, Track> tracks, Dictionary<uint, List<Edit>> edits)
    {
        var sampleIndex = packets.Select((sample, i) => new { sample, offset = offsets[i] }).ToLookup(item => item.sample.TrackId);
        var moovHeader = One(Children(init, moov.Body, moov.End), "mvhd");
        var movieScale = ReadVersionedField(init, moovHeader);
        if (movieScale == 0) throw new InvalidDataException("The movie timescale is invalid.");
        // Rounds up to whole movie units. Example: 10,000,001 ticks at timescale 1,000 gives
        // 1,001.
        var movieDuration = (ulong)(((UInt128)durationTicks * movieScale + TimeSpan.TicksPerSecond - 1) / TimeSpan.TicksPerSecond);

        byte[] Write(Box box, uint trackId = 0)
        {
            if (box.Is("mvhd") || box.Is("tkhd") || box.Is("mdhd"))
            {
                var payload = init[box.Start..box.End];
                var version64 = U32(init, box, box.Body) >> 24 == 1;
                // Bytes before the duration field: tkhd has version/flags, two times, track ID and
                // a reserved word (20 or 28); mvhd and mdhd have version/flags, two times and
                // timescale (16 or 24).
                var durationOffset = box.Header + (box.Is("tkhd") ? (version64 ? 28 : 20) : (version64 ? 24 : 16));
                // mdhd takes the sum of its kept sample durations in track units; mvhd and tkhd
                // take the movie duration in movie units.
                var newDuration = box.Is("mdhd") ? checked((ulong)sampleIndex[trackId].Sum(item => item.sample.Duration)) : movieDuration;
                if (version64) BinaryPrimitives.WriteUInt64BigEndian(payload.AsSpan(durationOffset), newDuration);
                else BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(durationOffset), checked((uint)newDuration));
                return payload;
            }
            // Boxes other than these containers are copied byte for byte.
            if (!box.Is("moov") && !box.Is("trak") && !box.Is("mdia") && !box.Is("minf") && !box.Is("stbl")) return init[box.Start..box.End];
            var list = Children(init, box.Body, box.End);
            using var content = new MemoryStream();
            foreach (var child in list)
            {
                if (child.Is("mvex") || child.Is("edts")) continue;
                if (box.Is("stbl") && !child.Is("stsd")) continue;
                if (child.Is("trak"))
                {
                    var id = ReadVersionedField(init, One(Children(init, child.Body, child.End), "tkhd"));
                    if (!sampleIndex.Contains(id)) continue;
                    content.Write(Write(child, id));
                    continue;
                }
                content.Write(Write(child, trackId));
            }
            // The new edts is written after the trak's other children.
            if (box.Is("trak") && edits.TryGetValue(trackId, out var trackEdits) && trackEdits.Count != 0)
                WriteEdits(content, trackEdits, movieScale, (long)movieDuration);
            if (box.Is("stbl"))
            {
                var trackSamples = sampleIndex[trackId].ToArray();
                var samples = trackSamples.Select(item => item.sample).ToArray();
                WriteTable(content, "stts", Runs(samples.Select(sample => sample.Duration)));
                if (samples.Any(sample => sample.Composition != 0))
                    WriteTable(content, "ctts", Runs(samples.Select(sample => unchecked((uint)sample.Composition))), 0x01000000);
                // One stsc entry: from chunk 1, one sample per chunk, description 1, so every
                // sample is its own chunk.
                WriteTable(content, "stsc", [1, 1, 1], 0, 1);
                var values = new List<uint> { checked((uint)samples.Length) };
                values.AddRange(samples.Select(sample => sample.Size));
                // Version 0 plus an entry count of 0 writes sample_size 0 (sizes vary); the real
                // count then leads the size list.
                WriteTable(content, "stsz", values.ToArray(), 0, 0);
                // 1-based numbers of the samples marked as keyframes.
                var chunks = samples.Select((sample, i) => (Sample: sample, Index: i + 1)).Where(item => item.Sample.Key).Select(item => (uint)item.Index).ToArray();
                if (tracks[trackId].Video) WriteTable(content, "stss", chunks, 0, (uint)chunks.Length);
                // Each chunk holds one sample, so every sample's 64-bit output offset is a chunk
                // offset.
                WriteTable(content, "co64", trackSamples.SelectMany(item => new[] { (uint)(item.offset >>> 32), (uint)item.offset }).ToArray(), 0, (uint)trackSamples.Length);
            }

            using var boxContent = new MemoryStream();
            // Every rebuilt container uses a 32-bit size header, checked against overflow.
            WriteWords(boxContent, checked((uint)content.Length + 8), box.Type);
            content.Position = 0;
            content.CopyTo(boxContent);
            return boxContent.ToArray();
        }
        return Write(moov);
    }

    /// <summary>
    /// Writes an edts holding a version-1 elst; edit ends are converted to movie units and the last
    /// edit is stretched to the full movie duration.
    /// </summary>
    private static void WriteEdits(Stream output, IReadOnlyList<Edit> edits, uint movieScale, long total)
    {
        var fields = new List<uint>();
        long outputTicks = 0;
        for (int index = 0; index < edits.Count; index++)
        {
            var endTicks = index == edits.Count - 1 ? total : Scale(edits[index].EndTicks, TimeSpan.TicksPerSecond, movieScale);
            var duration = endTicks - outputTicks;
            // An edit that would end at or before the previous one is dropped.
            if (duration <= 0) continue;
            // An empty edit's -1 becomes all ones in the 64-bit media time.
            var mediaTime = (ulong)edits[index].MediaTime;
            // Each entry is a 64-bit segment duration, a 64-bit media time and rate 1.0 as a 16.16
            // value.
            fields.AddRange([(uint)(duration >>> 32), (uint)duration, (uint)(mediaTime >> 32), (uint)mediaTime, 0x00010000]);
            outputTicks = endTicks;
        }
        // The edts size is its own 8-byte header plus the elst: 16 header bytes and 4 per field.
        WriteWords(output, checked((uint)(24 + fields.Count * 4)), FourCc("edts"));
        WriteTable(output, "elst", fields.ToArray(), 0x01000000, (uint)fields.Count / 5);
    }

    /// <summary>
    /// Run-length encodes values as (count, value) pairs. Example: 3003, 3003, 1501 gives [2, 3003,
    /// 1, 1501].
    /// </summary>
    private static uint[] Runs(IEnumerable<uint> values)
    {
        var fields = new List<uint>();
        foreach (var value in values)
        {
            if (fields.Count >= 2 && fields[^1] == value) fields[^2]++;
            else { fields.Add(1); fields.Add(value); }
        }
        return fields.ToArray();
    }

    /// <summary>
    /// Writes a full box: size, type, version/flags word and entry count, then the fields; the
    /// count defaults to half the fields, one pair per entry.
    /// </summary>
    private static void WriteTable(Stream output, string kind, uint[] fields, uint version = 0, uint? entryCount = null)
    {
        WriteWords(output, checked((uint)fields.Length * 4 + 16), FourCc(kind), version, entryCount ?? (uint)fields.Length / 2);
        WriteWords(output, fields);
    }

    /// <summary>
    /// Writes each word as 4 big-endian bytes.
    /// </summary>
    private static void WriteWords(Stream output, params uint[] words)
    {
        Span<byte> value = stackalloc byte[4];
        foreach (var word in words)
        {
            BinaryPrimitives.WriteUInt32BigEndian(value, word);
            output.Write(value);
        }
    }

    /// <summary>
    /// A parsed box inside a byte array: Start is its first header byte, Header is 8 or 16, End is
    /// exclusive.
    /// </summary>
    private readonly record struct Box(int Start, int Header, int End, uint Type)
    {
        public int Body => Start + Header;
        public bool Is(string type) => Type == FourCc(type);
    }

    /// <summary>
    /// Per-track timing and trex defaults; AvcLengthBytes 0 disables bitstream keyframe checks.
    /// </summary>
    private sealed record Track(uint Timescale, uint DefaultDuration, uint DefaultSize, uint DefaultFlags, bool Video, int AvcLengthBytes);

    /// <summary>
    /// Where and what a traf's first sample is: whether its data base is the moof, the optional
    /// tfhd base offset, the optional trun data offset, its size and its flags.
    /// </summary>
    private readonly record struct FirstSample(bool StartsAtMoof, ulong? BaseOffset, int? RunOffset, uint Size, uint Flags);

    /// <summary>
    /// Offset is the tfdt time field's index in the moof or -1 when absent; Wide means 64 bits;
    /// Duration is the traf's summed sample durations.
    /// </summary>
    private readonly record struct TrackPatch(int Offset, bool Wide, uint TrackId, ulong Duration, FirstSample First);

    /// <summary>
    /// One fragment's start and duration in ticks, whether its video opens with a keyframe, its
    /// video end and each track's start in its own units.
    /// </summary>
    public readonly record struct VideoClock(
        long StartTicks,
        long DurationTicks,
        bool Independent,
        long? VideoEndTicks,
        IReadOnlyDictionary<uint, ulong> TrackStarts);

    /// <summary>
    /// A fragment source: SourceOffset maps absolute base data offsets, TimeTicks gives the default
    /// start, and TrackStarts, when present, overrides it per track.
    /// </summary>
    public sealed record SourceFragment(
        string Path,
        long SourceOffset,
        long TimeTicks,
        Func<Stream>? OpenStream = null,
        IReadOnlyDictionary<uint, ulong>? TrackStarts = null)
    {
        /// <summary>
        /// Uses the supplied stream factory when given, otherwise opens Path.
        /// </summary>
        public Stream Open() => OpenStream?.Invoke() ?? File.OpenRead(Path);
    }
    public sealed record OutputSpan(long StartTicks, long EndTicks, long OffsetTicks);
    /// <summary>
    /// One sample: Offset is its position in the source stream, Time its decode time in track
    /// units, Key whether it counts as a keyframe.
    /// </summary>
    private sealed record Packet(SourceFragment Source, uint TrackId, long Offset, long Time, uint Duration, uint Size, int Composition, bool Key);
    /// <summary>
    /// EndTicks is where the edit ends on the output timeline; MediaTime -1 marks an empty edit.
    /// </summary>
    private sealed record Edit(long EndTicks, long MediaTime);
}
