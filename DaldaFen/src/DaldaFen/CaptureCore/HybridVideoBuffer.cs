/*
 * Implements COM IStream over a map of 256 KiB blocks, so the encoder can write, seek and read at
 * any offset, while View objects give the spool independent read cursors over the same bytes.
 * Whether a block lives in memory or in the spill file is decided at its first write, by whether
 * one more memory block still fits in the RAM limit. Reclaim, SetSize and Dispose drop blocks, and
 * freed file slots go onto a stack for the next spilled block. Dropped or never-written blocks
 * read back as zeros. All shared state is guarded by one reentrant lock, so the IStream methods
 * can call ReadAt and WriteAt while they hold it.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace DaldaFen.CaptureCore;

/// <summary>
/// The byte store behind a RAM-mode spool: the encoder writes the stream into it through IStream,
/// and the spool reads it back by offset. Bytes live in 256 KiB blocks, in memory up to the RAM
/// size and in a spill file beyond it; reclaimed blocks free their memory or file slot for reuse.
/// </summary>
[ComVisible(true)]
[ClassInterface(ClassInterfaceType.None)]
internal sealed class HybridVideoBuffer : IStream, IDisposable
{
    /// <summary>
    /// 256 * 1024 = 262144 bytes per block; a byte at offset N belongs to block N / 262144, at
    /// offset N % 262144 inside it.
    /// </summary>
    private const int BlockBytes = 256 * 1024;
    private readonly string spillPath;
    private readonly long ramBytes;
    private readonly object gate = new();
    /// <summary>
    /// Block index to its in-memory bytes; a block is never in both this map and spilled.
    /// </summary>
    private readonly Dictionary<long, byte[]> memory = [];
    /// <summary>
    /// Block index to its slot in the spill file, whose file offset is slot * BlockBytes.
    /// </summary>
    private readonly Dictionary<long, long> spilled = [];
    /// <summary>
    /// Reused slots are taken last-freed first; nextSlot grows only when this stack is empty.
    /// </summary>
    private readonly Stack<long> freeSlots = new();
    private FileStream? spill;
    /// <summary>
    /// length is the furthest byte written or the size set by SetSize; position is the single
    /// IStream cursor, separate from every View's Position.
    /// </summary>
    private long length, position, nextSlot;

    public HybridVideoBuffer(string spillPath, long ramBytes)
    {
        this.spillPath = spillPath;
        this.ramBytes = ramBytes;
    }

    /// <summary>Bytes held in memory, and the memory allowed.</summary>
    public (long Used, long RamBytes) Stats { get { lock (gate) return ((long)memory.Count * BlockBytes, ramBytes); } }

    /// <summary>
    /// A read view from offset: with a length, a fixed window; without one, a live view whose
    /// length follows what has been written.
    /// </summary>
    public Stream OpenReader(long offset, long? length) => new View(this, offset, length);

    /// <summary>Frees the whole blocks inside [start, end); blocks only partly inside stay.</summary>
    public void Reclaim(long start, long end)
    {
        // The start is rounded up and the end rounded down to block edges, e.g. start 100000 and
        // end 600000 give blocks 1 up to but not including 2, so only block 1 (262144 to 524287)
        // is dropped.
        lock (gate)
            for (var block = (start + BlockBytes - 1) / BlockBytes; block < end / BlockBytes; block++) Drop(block);
    }

    /// <summary>
    /// length is left unchanged, so a dropped block later reads as zeros; its file slot's bytes
    /// stay until reuse overwrites them.
    /// </summary>
    private void Drop(long block)
    {
        memory.Remove(block);
        if (spilled.Remove(block, out var slot)) freeSlots.Push(slot);
    }

    private int ReadAt(long at, Span<byte> target)
    {
        lock (gate)
        {
            // Reads stop at length, and a start at or past length returns 0.
            var count = (int)Math.Clamp(length - at, 0, target.Length);
            for (var done = 0; done < count;)
            {
                // Reads cross block edges piece by piece, e.g. at 262000 with 1000 bytes: 144
                // bytes from block 0, then 856 bytes from block 1.
                var block = (at + done) / BlockBytes;
                var inner = (int)((at + done) % BlockBytes);
                var part = Math.Min(count - done, BlockBytes - inner);
                if (memory.TryGetValue(block, out var bytes)) bytes.AsSpan(inner, part).CopyTo(target.Slice(done, part));
                else if (spilled.TryGetValue(block, out var slot)) { spill!.Position = slot * BlockBytes + inner; spill.ReadExactly(target.Slice(done, part)); }
                else target.Slice(done, part).Clear();
                done += part;
            }
            return count;
        }
    }

    private void WriteAt(long at, ReadOnlySpan<byte> source)
    {
        lock (gate)
        {
            for (var done = 0; done < source.Length;)
            {
                var block = (at + done) / BlockBytes;
                var inner = (int)((at + done) % BlockBytes);
                var part = Math.Min(source.Length - done, BlockBytes - inner);
                // Placement is chosen only for a new block; with ramBytes of 1 MiB the first four
                // new blocks go to memory and the fifth to the file, and a limit under one block
                // sends every block to the file.
                if (!memory.TryGetValue(block, out var bytes) && !spilled.ContainsKey(block))
                {
                    if ((memory.Count + 1L) * BlockBytes <= ramBytes) memory[block] = bytes = new byte[BlockBytes];
                    else spilled[block] = freeSlots.Count > 0 ? freeSlots.Pop() : nextSlot++;
                }
                if (bytes is not null) source.Slice(done, part).CopyTo(bytes.AsSpan(inner, part));
                else
                {
                    // The spill file is opened on first need with FileMode.Create, which replaces
                    // any file already at that path.
                    spill ??= new FileStream(spillPath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
                    spill.Position = spilled[block] * BlockBytes + inner;
                    spill.Write(source.Slice(done, part));
                }
                done += part;
            }
            // Writing inside the stream never shrinks length; only SetSize can.
            length = Math.Max(length, at + source.Length);
        }
    }

    public void Read(byte[] pv, int cb, nint pcbRead)
    {
        lock (gate)
        {
            // The position advances only by what was actually read, which is less than cb near the
            // end.
            var read = ReadAt(position, pv.AsSpan(0, cb));
            position += read;
            if (pcbRead != 0) Marshal.WriteInt32(pcbRead, read);
        }
    }

    public void Write(byte[] pv, int cb, nint pcbWritten)
    {
        lock (gate)
        {
            WriteAt(position, pv.AsSpan(0, cb));
            position += cb;
            if (pcbWritten != 0) Marshal.WriteInt32(pcbWritten, cb);
        }
    }

    public void Seek(long dlibMove, int dwOrigin, nint plibNewPosition)
    {
        lock (gate)
        {
            // Origins 0, 1 and 2 are the IStream seek origins: start, current position and end.
            position = dwOrigin switch { 0 => dlibMove, 1 => position + dlibMove, 2 => length + dlibMove, _ => throw Unsupported() };
            if (plibNewPosition != 0) Marshal.WriteInt64(plibNewPosition, position);
        }
    }

    /// <summary>Cuts or extends the stream; blocks past the new end are freed.</summary>
    public void SetSize(long libNewSize)
    {
        lock (gate)
        {
            // Only blocks that start at or after the new size are dropped, e.g. SetSize(300000)
            // keeps block 1 (starting at 262144) and drops block 2 onward.
            foreach (var block in memory.Keys.Concat(spilled.Keys).Where(block => block * BlockBytes >= libNewSize).ToArray()) Drop(block);
            length = libNewSize;
        }
    }

    public void Stat(out STATSTG pstatstg, int grfStatFlag)
    {
        // Only the type, size and mode are filled; the other STATSTG fields stay at their
        // defaults.
        lock (gate) pstatstg = new STATSTG { type = 2, cbSize = length, grfMode = 2 };
    }

    public void Commit(int grfCommitFlags) { lock (gate) spill?.Flush(); }
    public void CopyTo(IStream pstm, long cb, nint pcbRead, nint pcbWritten) => throw Unsupported();
    public void Revert() => throw Unsupported();
    public void LockRegion(long libOffset, long cb, int dwLockType) => throw Unsupported();
    public void UnlockRegion(long libOffset, long cb, int dwLockType) => throw Unsupported();
    public void Clone(out IStream ppstm) => throw Unsupported();
    private static COMException Unsupported() => new("Operation not supported", unchecked((int)0x80030001));

    public void Dispose()
    {
        lock (gate)
        {
            memory.Clear();
            spilled.Clear();
            spill?.Dispose();
            spill = null;
            // The spill file is deleted here, so data kept only in the file cannot be read after
            // Dispose.
            if (File.Exists(spillPath)) File.Delete(spillPath);
        }
    }

    /// <summary>
    /// Each view keeps its own Position relative to offset and reads through ReadAt under the
    /// buffer's lock, so views can read while the encoder writes.
    /// </summary>
    private sealed class View(HybridVideoBuffer buffer, long offset, long? fixedLength) : Stream
    {
        public override bool CanRead => true;
        public override bool CanSeek => true;
        public override bool CanWrite => false;
        /// <summary>
        /// A live view's length is read without the lock and never goes below 0, e.g. offset 1000
        /// with 600 bytes written gives 0.
        /// </summary>
        public override long Length => fixedLength ?? Math.Max(0, Volatile.Read(ref buffer.length) - offset);
        public override long Position { get; set; }
        public override int Read(byte[] target, int index, int count) => Read(target.AsSpan(index, count));
        public override int Read(Span<byte> target)
        {
            // The read is capped at the view's end, e.g. a fixed length 500 at Position 400 with a
            // 200-byte target reads at most 100 bytes.
            var read = buffer.ReadAt(offset + Position, target[..(int)Math.Clamp(Length - Position, 0, target.Length)]);
            Position += read;
            return read;
        }
        /// <summary>
        /// Any origin other than Begin or Current is measured from Length.
        /// </summary>
        public override long Seek(long to, SeekOrigin origin) => Position = origin switch { SeekOrigin.Begin => to, SeekOrigin.Current => Position + to, _ => Length + to };
        public override void Flush() { }
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] source, int index, int count) => throw new NotSupportedException();
    }
}
