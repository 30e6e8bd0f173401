/*
 * Splits a growing fragmented MP4 byte stream, written through the COM IStream handed out by
 * OpenNativeStream, into an init segment and one record per movie fragment. Bytes land in a disk
 * file when no RAM budget is given, or in a HybridVideoBuffer otherwise. A separate reader walks
 * top-level boxes from the last parsed offset each time ReadAvailable runs. Disk mode copies each
 * moof+mdat into its own file and releases the spooled bytes, while RAM mode keeps offsets into
 * the buffer. Expire drops the oldest records, and CutUnits groups the rest into gap-free runs
 * that each begin at an independent fragment.
 */
using System.Buffers.Binary;
using System.Runtime.Versioning;
using System.Runtime.InteropServices;
using DaldaFen.FragmentVideo;

namespace DaldaFen.CaptureCore;

internal sealed class FragmentSpool : IDisposable
{
    /// <summary>
    /// Offset is where the fragment's moof starts in the spooled stream and EndOffset is where its
    /// mdat ends; File is named in both modes but written only in disk mode.
    /// </summary>
    public readonly record struct Stored(string File, long Offset, long StartTicks, long DurationTicks,
        bool Independent, long EndOffset = 0, IReadOnlyDictionary<uint, ulong>? TrackStarts = null,
        long? VideoEndTicks = null);

    private readonly string folder;
    private readonly DiskComStream? disk;
    private readonly HybridVideoBuffer? ram;
    private readonly Stream reader;
    /// <summary>
    /// Holds the ftyp box followed by the moov box once a moov has been parsed; moof handling
    /// refuses to proceed while it is null.
    /// </summary>
    private byte[]? init;
    /// <summary>
    /// parsed is the stream offset of the next unconsumed top-level box; nextNumber is
    /// pre-incremented, so the first fragment file is frag_000001.mp4.
    /// </summary>
    private long parsed, nextNumber;
    private readonly byte[] copyBuffer = new byte[128 * 1024];
    /// <summary>
    /// The same dictionary is passed to every InspectVideo call, so whatever it holds carries from
    /// one fragment to the next.
    /// </summary>
    private readonly Dictionary<uint, ulong> trackClocks = [];
    public List<Stored> Fragments { get; } = [];
    public (long Used, long RamBytes) RamStats => ram?.Stats ?? default;
    public string InitFile => Path.Combine(folder, "init.mp4");

    public FragmentSpool(string folder, int ramMiB = 0) : this(folder, true, ramMiB) { }

    /// <summary>
    /// A positive ramMiB selects the RAM buffer and skips the disk file entirely; otherwise
    /// stream.mp4 is created with CreateNew, so a leftover file from an earlier run makes
    /// construction fail.
    /// </summary>
    internal FragmentSpool(string folder, bool sparse, int ramMiB = 0)
    {
        this.folder = folder;
        Directory.CreateDirectory(folder);
        if (ramMiB > 0)
        {
            ram = new HybridVideoBuffer(Path.Combine(folder, "stream.buffer"), ramMiB * 1024L * 1024L);
            reader = ram.OpenReader(0, null);
            return;
        }
        string path = Path.Combine(folder, "stream.mp4");
        disk = new DiskComStream(path, sparse);
        try
        {
            // A second, read-only handle with a one-byte buffer, so reads are not served from a
            // stale buffer while the COM side keeps writing; if it cannot be opened, the write
            // handle is released before rethrowing.
            reader = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
        }
        catch
        {
            disk.Dispose();
            throw;
        }
    }

    [SupportedOSPlatform("windows")]
    public nint OpenNativeStream() => ram == null
        ? Marshal.GetComInterfaceForObject<DiskComStream, System.Runtime.InteropServices.ComTypes.IStream>(disk!)
        : Marshal.GetComInterfaceForObject<HybridVideoBuffer, System.Runtime.InteropServices.ComTypes.IStream>(ram);

    public FragmentJoiner.SourceFragment OpenFragment(Stored fragment) => ram == null
        ? new FragmentJoiner.SourceFragment(fragment.File, fragment.Offset, fragment.StartTicks,
            TrackStarts: fragment.TrackStarts)
        : new FragmentJoiner.SourceFragment(fragment.File, fragment.Offset, fragment.StartTicks,
            () => ram.OpenReader(fragment.Offset, fragment.EndOffset - fragment.Offset), fragment.TrackStarts);
    private long reclaimStart = -1;

    /// <summary>
    /// count must not exceed Fragments.Count. Disk mode deletes the oldest files. RAM mode reclaims
    /// from reclaimStart to the end of the last expired fragment, then rounds that end down to 256
    /// KiB; for example, end 700000 gives a new reclaimStart of 524288.
    /// </summary>
    public void Expire(int count)
    {
        if (count <= 0) return;
        if (ram == null) for (int index = 0; index < count; index++) File.Delete(Fragments[index].File);
        else
        {
            long end = Fragments[count - 1].EndOffset;
            ram.Reclaim(reclaimStart, end);
            reclaimStart = end / (256 * 1024) * (256 * 1024);
        }
        Fragments.RemoveRange(0, count);
    }

    internal HybridVideoBuffer? TestBuffer => ram;

    public void ResetBeforeCapture()
    {
        // Truncates the backing store and rewinds both the writer and the reader; parsed,
        // Fragments and init are left as they are.
        if (ram != null) { ram.SetSize(0); ram.Seek(0, 0, 0); }
        else
        {
            disk!.SetSize(0);
            disk.Seek(0, 0, 0);
        }
        reader.Position = 0;
    }

    public void ReadAvailable(bool final)
    {
        // Pushes pending disk writes to the file before the reader samples the length.
        disk?.Flush();
        long length = reader.Length;
        // Header returns null when fewer than a whole box's bytes are present, so the loop stops
        // at the first incomplete box and resumes there on the next call.
        while (Header(parsed, length) is var current && current != null)
        {
            var (type, end, payload) = current.Value;
            if (type == "moov")
            {
                // The moov must fit in 16 MiB and the stream must begin with a complete ftyp box.
                if (end > 16 * 1024 * 1024 || Header(0, length) is not ("ftyp", var ftypEnd, _))
                    throw new InvalidDataException("Streaming initialization exceeded supported MP4 limits");
                // The init buffer is the ftyp bytes followed by the moov bytes; any boxes between
                // them are skipped. For example, ftyp ending at 32 and moov spanning 40..1040 give
                // a 1032-byte buffer.
                init = new byte[checked((int)(ftypEnd + end - parsed))];
                reader.Position = 0;
                reader.ReadExactly(init.AsSpan(0, (int)ftypEnd));
                reader.Position = parsed;
                reader.ReadExactly(init.AsSpan((int)ftypEnd));
                // An existing init.mp4 is kept, so only the first moov seen is written to disk.
                if (!File.Exists(InitFile)) File.WriteAllBytes(InitFile, init);
            }
            else if (type == "moof")
            {
                var mdat = Header(end, length);
                // A moof whose following mdat is not yet complete is left for a later call.
                if (mdat == null) break;
                var (dataType, dataEnd, _) = mdat.Value;
                if (dataType != "mdat" || init == null || end - parsed > 16 * 1024 * 1024)
                    throw new InvalidDataException("Streaming MP4 movie-fragment order is unsupported");
                // Until the final call, a fragment whose mdat ends exactly at the current data
                // length is also deferred.
                if (!final && dataEnd == length) break;
                var metadata = new byte[checked((int)(end - parsed))];
                reader.Position = parsed;
                reader.ReadExactly(metadata);
                var clock = FragmentJoiner.InspectVideo(init, metadata, trackClocks, reader, parsed, payload, dataEnd);
                // Durations are in TimeSpan ticks, so the upper bound of 50,000,000 ticks is five
                // seconds.
                if (clock.DurationTicks <= 0 || clock.DurationTicks > 50_000_000)
                    throw new InvalidDataException($"Streaming fragment duration {clock.DurationTicks / (double)TimeSpan.TicksPerMillisecond:0.###} ms is unsupported");
                string file = Path.Combine(folder, $"frag_{++nextNumber:000000}.mp4");
                if (ram == null)
                {
                    // Writing under a .tmp name and then moving it means a frag_ file never
                    // appears half-written under its final name.
                    using (var output = new FileStream(file + ".tmp", FileMode.CreateNew))
                    {
                        output.Write(metadata);
                        reader.Position = end;
                        long count = dataEnd - end;
                        while (count > 0)
                        {
                            int read = (int)Math.Min(count, copyBuffer.Length);
                            reader.ReadExactly(copyBuffer.AsSpan(0, read));
                            output.Write(copyBuffer.AsSpan(0, read));
                            count -= read;
                        }
                    }
                    File.Move(file + ".tmp", file);
                    // After copying, the spooled mdat payload range is released; the moof bytes
                    // stay in place.
                    disk!.Punch(payload, dataEnd);
                }
                else if (reclaimStart < 0) reclaimStart = parsed;
                Fragments.Add(new Stored(file, parsed, clock.StartTicks, clock.DurationTicks, clock.Independent, dataEnd,
                    clock.TrackStarts, clock.VideoEndTicks));
                parsed = dataEnd;
                continue;
            }
            else if (type is not ("ftyp" or "sidx" or "styp" or "prft" or "free" or "skip"))
                throw new InvalidDataException($"Unsupported streaming MP4 top-level box '{type}'");
            parsed = end;
        }
        // On the final call, leftover bytes that never formed a complete box are an error.
        if (final && parsed != length)
            throw new InvalidDataException("MP4 stopped at an incomplete box");
    }

    /// <summary>
    /// Each unit starts at an independent fragment and takes following fragments while each one's
    /// StartTicks equals the previous end. A gap closes the unit, and dependent fragments after it
    /// are skipped until the next independent one. For example, A(indep, 0..10), B(10..20),
    /// C(25..), D(indep) yields (0, 2, 0, 20), drops C and opens a new unit at D.
    /// </summary>
    public IEnumerable<CutUnit> CutUnits()
    {
        int index = -1;
        long end = 0;
        for (int current = 0; current < Fragments.Count; current++)
        {
            Stored fragment = Fragments[current];
            if (fragment.Independent || index >= 0 && fragment.StartTicks != end)
            {
                if (index >= 0) yield return new CutUnit(index, current - index, Fragments[index].StartTicks, end);
                index = fragment.Independent ? current : -1;
            }
            if (index >= 0) end = fragment.StartTicks + fragment.DurationTicks;
        }
        if (index >= 0) yield return new CutUnit(index, Fragments.Count - index, Fragments[index].StartTicks, end);
    }

    public readonly record struct CutUnit(int Index, int Count, long StartTicks, long EndTicks);

    /// <summary>
    /// Returns the box type, its end offset and the offset where its payload starts. A 32-bit size
    /// of 1 means a 64-bit size follows, giving a 16-byte header. A size of 0 or one running past
    /// length is treated as not yet available.
    /// </summary>
    private ValueTuple<string, long, long>? Header(long at, long length)
    {
        if (length - at < 8) return null;
        reader.Position = at;
        Span<byte> buffer = stackalloc byte[16];
        reader.ReadExactly(buffer[..8]);
        ulong size = BinaryPrimitives.ReadUInt32BigEndian(buffer);
        int payload = 8;
        if (size == 1)
        {
            if (length - at < 16) return null;
            reader.ReadExactly(buffer[8..]);
            size = BinaryPrimitives.ReadUInt64BigEndian(buffer[8..]);
            payload = 16;
        }
        if (size == 0 || size > (ulong)(length - at)) return null;
        if (size < (ulong)payload) throw new InvalidDataException("Invalid MP4 box size");
        return (System.Text.Encoding.ASCII.GetString(buffer.Slice(4, 4)), checked(at + (long)size), at + payload);
    }

    public void Dispose()
    {
        reader.Dispose();
        disk?.Dispose();
        ram?.Dispose();
    }

    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    internal sealed class DiskComStream : System.Runtime.InteropServices.ComTypes.IStream, IDisposable
    {
        private readonly FileStream file;
        private readonly bool sparse;
        private readonly object gate = new();

        public DiskComStream(string path, bool sparse)
        {
            this.sparse = sparse;
            file = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            if (sparse && !DeviceIoControl(file.SafeFileHandle, 0x000900C4, 0, 0, 0, 0, out _, 0))
            {
                file.Dispose();
                throw new IOException("Streaming MP4 temporary file does not support sparse regions");
            }
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(Microsoft.Win32.SafeHandles.SafeFileHandle file, uint command,
            nint input, uint inputBytes, nint output, uint outputBytes, out uint returned, nint overlapped);

        /// <summary>
        /// Rounds start up and end down to 64 KiB so that only whole blocks inside the range are
        /// released; for example, 70000..200000 becomes 131072..196608. The call does nothing when
        /// the file was not created sparse.
        /// </summary>
        public unsafe void Punch(long start, long end)
        {
            if (!sparse) return;
            const long granularity = 64 * 1024;
            start = start + granularity - 1 & ~(granularity - 1);
            end &= ~(granularity - 1);
            if (start >= end) return;
            long* range = stackalloc long[2];
            range[0] = start;
            range[1] = end;
            // Every file operation takes this lock, so punches, reads, writes and seeks never
            // interleave.
            lock (gate)
                if (!DeviceIoControl(file.SafeFileHandle, 0x000980C8, (nint)range, 16, 0, 0, out _, 0))
                    throw new IOException("Could not release temporary MP4 fragment storage");
        }

        public void Flush() { lock (gate) file.Flush(); }
        /// <summary>
        /// Always fills the array from index 0; the count is reported only when the caller passed a
        /// non-null pointer.
        /// </summary>
        public void Read(byte[] data, int count, nint read) { lock (gate) { int done = file.Read(data, 0, count); if (read != 0) Marshal.WriteInt32(read, done); } }
        public void Write(byte[] data, int count, nint written) { lock (gate) { file.Write(data, 0, count); if (written != 0) Marshal.WriteInt32(written, count); } }
        public void Seek(long offset, int origin, nint result) { lock (gate) { long position = file.Seek(offset, (SeekOrigin)origin); if (result != 0) Marshal.WriteInt64(result, position); } }
        public void SetSize(long size) { lock (gate) file.SetLength(size); }
        public void CopyTo(System.Runtime.InteropServices.ComTypes.IStream target, long count, nint read, nint written) => throw Unsupported();
        public void Commit(int flags) => Flush();
        public void Revert() => throw Unsupported();
        public void LockRegion(long offset, long count, int type) => throw Unsupported();
        public void UnlockRegion(long offset, long count, int type) => throw Unsupported();
        public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG stat, int flags)
        {
            lock (gate) stat = new System.Runtime.InteropServices.ComTypes.STATSTG { type = 2, cbSize = file.Length, grfMode = 2 };
        }
        public void Clone(out System.Runtime.InteropServices.ComTypes.IStream stream) => throw Unsupported();
        public void Dispose() { lock (gate) file.Dispose(); }
        private static COMException Unsupported() => new("Operation not supported", unchecked((int)0x80030001));
    }
}
