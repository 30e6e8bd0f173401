/*
 * Opens a Unity serialized asset file, checks its header, and parses the metadata into an index of
 * selected objects keyed by path id, plus a list of external file names. Callers use OfType to
 * find the ids of one class, then Read to load that object's bytes into an AssetReader once its
 * class and size are checked. AssetReader gives bounded little-endian reads over an in-memory byte
 * array and also walks the metadata itself. The file stream stays open for those reads until the
 * UnityAssetFile is disposed.
 */
using System.Buffers.Binary;
using System.IO;

namespace DaldaFen.IconCore;

internal sealed class UnityAssetFile : IDisposable
{
    internal readonly record struct Pointer(int FileId, long PathId);
    internal readonly record struct ObjectInfo(int ClassId, long Offset, int Size);
    private readonly FileStream stream;
    /// <summary>
    /// Holds only the class ids kept by the filter in the object loop, so Info and Read reject
    /// every other id. A repeated path id makes Add throw.
    /// </summary>
    private readonly Dictionary<long, ObjectInfo> objects = [];
    internal string Path { get; }
    internal string Version { get; }
    internal List<string> Externals { get; } = [];

    internal UnityAssetFile(string path)
    {
        Path = System.IO.Path.GetFullPath(path);
        // Other handles may still read, write or delete the file while it is open; the header
        // check below requires the length to match the size recorded when the file was written.
        stream = new(Path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        try
        {
            Span<byte> header = stackalloc byte[48];
            stream.ReadExactly(header);
            if (BinaryPrimitives.ReadUInt32BigEndian(header[8..]) != 22 || header[16] != 0) throw new NotSupportedException("Unsupported Unity asset header.");
            uint metadataSize = BinaryPrimitives.ReadUInt32BigEndian(header[20..]);
            long fileSize = BinaryPrimitives.ReadInt64BigEndian(header[24..]), dataOffset = BinaryPrimitives.ReadInt64BigEndian(header[32..]);
            // The metadata block starts at byte 48 and must end at or before dataOffset; a 128 MiB
            // cap bounds the buffer allocated next.
            if (fileSize != stream.Length || metadataSize > 128 * 1024 * 1024 || dataOffset < 48 || dataOffset > fileSize || metadataSize > dataOffset) throw new InvalidDataException("Invalid Unity asset bounds.");
            using var reader = new AssetReader(ReadAt(48, checked((int)metadataSize)));
            Version = reader.ZeroString();
            if (!Version.StartsWith("6000.3.", StringComparison.Ordinal)) throw new NotSupportedException("Unsupported Unity icon layout: " + Version + ".");
            if (reader.Int() != 19) throw new NotSupportedException("Only Windows Albion assets are supported.");
            bool typeTreeEnabled = reader.Bool();
            var types = new List<int>();
            int typeCount = reader.Count(10_000);
            for (int i = 0; i < typeCount; i++)
            {
                int classId = reader.Int();
                types.Add(classId);
                reader.Skip(3);
                // Entries for class 114 carry 16 more bytes than other types before the shared
                // 16-byte field.
                if (classId == 114) reader.Skip(16);
                reader.Skip(16);
                if (typeTreeEnabled)
                {
                    int dependencies = reader.Count(1_000_000), propertyCount = reader.Count(1 << 25);
                    // Each node takes 32 bytes, and the count read second is a byte length added
                    // directly.
                    reader.Skip(checked(dependencies * 32 + propertyCount));
                    reader.Skip(checked(reader.Count(1_000_000) * 4));
                }
            }
            int objectCount = reader.Count(5_000_000);
            for (int i = 0; i < objectCount; i++)
            {
                reader.Align();
                long pathId = reader.Long(), objectOffset = reader.Long();
                uint objectSize = reader.UInt();
                int type = reader.Int();
                // Checks that the object lies inside the data region. Example: fileSize 1000,
                // dataOffset 200, size 150 allows an offset of up to 650, so an offset of 700 is
                // rejected.
                if ((uint)type >= types.Count || objectOffset < 0 || objectSize > int.MaxValue || objectOffset > fileSize - dataOffset - objectSize) throw new InvalidDataException("Invalid Unity object entry.");
                int classId = types[type];
                if (classId is 1 or 21 or 28 or 49 or 114 or 115 or 147) objects.Add(pathId, new(classId, checked(dataOffset + objectOffset), (int)objectSize));
            }
            int scriptTypes = reader.Count(1_000_000);
            // Each script entry is a 4-byte value, padding to a 4-byte boundary, then 8 bytes.
            for (int i = 0; i < scriptTypes; i++) { reader.Skip(4); reader.Align(); reader.Skip(8); }
            int externalCount = reader.Count(10_000);
            // Keeps only the second string of each entry; the first string and the 20 bytes after
            // it are skipped.
            for (int i = 0; i < externalCount; i++) { reader.ZeroString(); reader.Skip(20); Externals.Add(reader.ZeroString()); }
        }
        catch { stream.Dispose(); throw; }
    }

    /// <summary>
    /// Does a linear scan on each enumeration, and the scan is deferred until the result is
    /// enumerated.
    /// </summary>
    internal IEnumerable<long> OfType(int classId) => objects.Where(pair => pair.Value.ClassId == classId).Select(pair => pair.Key);
    internal ObjectInfo Info(long id, int expectedClass) { if (!objects.TryGetValue(id, out ObjectInfo info) || info.ClassId != expectedClass) throw new InvalidDataException($"Unexpected Unity object type; expected {expectedClass}."); return info; }
    /// <summary>
    /// Class 147 objects may reach 128 MiB, while every other class is capped at 16 MiB.
    /// </summary>
    internal AssetReader Read(long id, int expectedClass) { ObjectInfo info = Info(id, expectedClass); if (info.Size > (expectedClass == 147 ? 128 : 16) * 1024 * 1024) throw new InvalidDataException("Icon metadata object is too large."); return new(ReadAt(info.Offset, info.Size)); }
    private byte[] ReadAt(long offset, int size) { if (offset < 0 || size < 0 || offset > stream.Length - size) throw new InvalidDataException("Invalid Unity read range."); var bytes = new byte[size]; stream.Position = offset; stream.ReadExactly(bytes); return bytes; }
    public void Dispose() => stream.Dispose();
}

internal sealed class AssetReader : IDisposable
{
    private readonly BinaryReader reader;
    public AssetReader(byte[] bytes) => reader = new(new MemoryStream(bytes), System.Text.Encoding.UTF8);
    internal long Position => reader.BaseStream.Position;
    internal int Remaining => checked((int)(reader.BaseStream.Length - Position));
    internal void Skip(int count) { if (count < 0 || count > Remaining) throw new InvalidDataException("Truncated Unity asset."); reader.BaseStream.Position += count; }
    /// <summary>
    /// Pads to the next multiple of 4. Position 5 skips 3 bytes; position 8 skips none.
    /// </summary>
    internal void Align() => Skip((int)((4 - Position % 4) % 4));
    internal bool Bool() => reader.ReadByte() != 0;
    internal int Int() => reader.ReadInt32();
    internal uint UInt() => reader.ReadUInt32();
    internal long Long() => reader.ReadInt64();
    internal float Float() => reader.ReadSingle();
    internal UnityAssetFile.Pointer Pointer() => new(Int(), Long());
    internal int Count(int max = 100_000) { int value = Int(); if (value < 0 || value > max) throw new InvalidDataException("Invalid Unity array length."); return value; }
    /// <summary>
    /// Reads a length-prefixed UTF-8 string, then aligns to 4 bytes.
    /// </summary>
    internal string String() { int count = Count(4_194_304); if (count > Remaining) throw new InvalidDataException("Truncated Unity string."); var text = System.Text.Encoding.UTF8.GetString(reader.ReadBytes(count)); Align(); return text; }
    /// <summary>
    /// Consumes the terminating zero byte. It throws if 4096 bytes pass without one or if the data
    /// ends first.
    /// </summary>
    internal string ZeroString() { var bytes = new List<byte>(); while (bytes.Count < 4096 && Remaining > 0) { byte value = reader.ReadByte(); if (value == 0) return System.Text.Encoding.UTF8.GetString(bytes.ToArray()); bytes.Add(value); } throw new InvalidDataException("Invalid Unity zero-terminated string."); }
    public void Dispose() => reader.Dispose();
}
