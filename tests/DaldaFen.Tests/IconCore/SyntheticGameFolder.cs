/*
 * Builds a tiny game install on disk for the icon tests. It writes a raw texture file, a
 * serialized resources.assets file that holds a texture, a material, a script, three atlas pages
 * and a dependency text, and a globalgamemanagers file whose resource table maps resource paths to
 * those objects. It also writes item and spell catalogs that are gzipped and then DES-encrypted.
 * Writer builds little-endian blobs with 4-byte alignment. Write gives objects path IDs in
 * sequence, and WriteUnity lays them out behind a big-endian header. The key and IV are parsed
 * from the reader's source.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace DaldaFen.Tests.IconCore;

/// <summary>
/// Writes a small game data folder in the Unity format-22 layout that GameAtlas reads: one 64x32
/// texture holding an item page, an enchanted-item page reached through the sprite dependency XML,
/// and a spell page, plus the encrypted item and spell catalogs.
/// </summary>
static class SyntheticGameFolder
{
    /// <summary>
    /// One serialized object: its path ID, its class ID and its already encoded body.
    /// </summary>
    sealed record UnityObject(long PathId, int ClassId, byte[] Data);

    /// <summary>
    /// Fluent builder over a BinaryWriter, so every integer is little-endian. Each method returns
    /// the same Writer so calls can be chained.
    /// </summary>
    sealed class Writer
    {
        readonly MemoryStream stream = new();
        readonly BinaryWriter writer;
        public Writer() => writer = new BinaryWriter(stream);
        public Writer Int(int value) { writer.Write(value); return this; }
        public Writer Long(long value) { writer.Write(value); return this; }
        public Writer Zero(int count) { writer.Write(new byte[count]); return this; }
        public Writer Raw(byte[] bytes) { writer.Write(bytes); return this; }
        /// <summary>
        /// Pads relative to the start of this Writer's own stream, not the file it ends up in.
        /// Objects are later placed at 16-byte offsets, so the alignment still holds in the file.
        /// </summary>
        public Writer Align() { while (stream.Position % 4 != 0) writer.Write((byte)0); return this; }
        /// <summary>
        /// Length-prefixed UTF-8 padded to 4 bytes; "atlas" takes 4 + 5 = 9 bytes and is padded to
        /// 12.
        /// </summary>
        public Writer Text(string value) { var bytes = Encoding.UTF8.GetBytes(value); return Int(bytes.Length).Raw(bytes).Align(); }
        /// <summary>
        /// Null-terminated and left unaligned, as used in the metadata header.
        /// </summary>
        public Writer CString(string value) { Raw(Encoding.UTF8.GetBytes(value)); writer.Write((byte)0); return this; }
        /// <summary>
        /// A 12-byte reference made of a file index and a path ID; file 0 is the same file and path
        /// 0 means no object.
        /// </summary>
        public Writer Pointer(int file, long path) => Int(file).Long(path);
        public byte[] Bytes() { writer.Flush(); return stream.ToArray(); }
    }

    public const int Width = 64, Height = 32;

    /// <summary>Returns the data folder; pixel colours: item red, tier frame blue, spell green, iron frame white, dot yellow.</summary>
    public static string Write(string root, string catalogSource)
    {
        var data = Path.Combine(root, "Game_Data");
        var gameData = Path.Combine(data, "StreamingAssets", "GameData");
        Directory.CreateDirectory(gameData);
        // RGBA bytes for the whole 64x32 texture, 8192 in all.
        var pixels = new byte[Width * Height * 4];
        void Fill(int x0, int y0, int w, int h, byte r, byte g, byte b)
        {
            // Rows are stored bottom-up.
            for (var y = y0; y < y0 + h; y++)
                for (var x = x0; x < x0 + w; x++)
                    new byte[] { r, g, b, 255 }.CopyTo(pixels, ((Height - 1 - y) * Width + x) * 4);
        }
        // Top band (y 0 to 15): red at x 0, green at x 16, blue at x 32, and a 4x4 yellow square
        // at x 48. These regions match the sprite rectangles given to Page below.
        Fill(0, 0, 16, 16, 255, 0, 0); Fill(16, 0, 16, 16, 0, 255, 0); Fill(32, 0, 16, 16, 0, 0, 255);
        // The white block fills x 0 to 15 in the lower band (y 16 to 31).
        Fill(48, 0, 4, 4, 255, 255, 0); Fill(0, 16, 16, 16, 255, 255, 255);
        // 128 zero bytes come before the pixels, matching the offset 128 recorded in the texture
        // object's stream data.
        File.WriteAllBytes(Path.Combine(data, "sharedassets0.resS"), [.. new byte[128], .. pixels]);

        List<UnityObject> objects = [];
        // Path IDs start at 1 so that 0 stays free for null pointers.
        long next = 1;
        UnityObject Add(int classId, byte[] bytes) { var value = new UnityObject(next++, classId, bytes); objects.Add(value); return value; }
        // Class 28 texture. Its trailing stream data names sharedassets0.resS, offset 128 and the
        // pixel buffer's length.
        var texture = Add(28, new Writer().Text("atlas").Zero(1).Align().Int(Width).Int(Height).Zero(8).Int(4).Int(1).Zero(3).Align()
            .Text("").Zero(1).Align().Zero(4).Int(1).Int(2).Zero(32).Int(0).Align().Int(0).Align()
            .Long(128).Int(pixels.Length).Text("sharedassets0.resS").Bytes());
        // Class 21 material whose _MainTex entry points at the texture's path ID.
        var material = Add(21, new Writer().Text("atlas").Pointer(0, 0).Int(0).Align().Int(0).Align().Zero(4).Zero(2).Align().Zero(4)
            .Int(0).Int(0).Align().Int(1).Text("_MainTex").Pointer(0, texture.PathId).Zero(16).Bytes());
        var script = Add(115, new Writer().Text("UIAtlas").Bytes());
        var transform = Add(4, new byte[32]);
        // Each page is a class 1 game object plus a class 114 behaviour that holds the atlas. The
        // game object lists two components, the shared transform and the behaviour. The behaviour
        // points back at the game object, the script and the material, then lists each sprite
        // rectangle and finally a default sprite name.
        UnityObject Page(string name, string defaultSprite, params (string Name, int X, int Y, int W, int H)[] sprites)
        {
            // Both IDs are reserved up front because the game object and the behaviour reference
            // each other before either is added.
            long gameObject = next, behaviour = next + 1;
            next += 2;
            var page = new UnityObject(gameObject, 1, new Writer().Int(2).Pointer(0, transform.PathId).Pointer(0, behaviour).Text(name).Bytes());
            var atlas = new Writer().Pointer(0, gameObject).Zero(1).Align().Pointer(0, script.PathId).Text(name).Int(Width).Int(Height).Pointer(0, material.PathId).Int(sprites.Length);
            foreach (var sprite in sprites)
                atlas.Text(sprite.Name).Int(sprite.X).Int(sprite.Y).Int(sprite.W).Int(sprite.H).Zero(16).Zero(16).Zero(1).Align().Zero(16).Zero(1).Align();
            atlas.Zero(4).Pointer(0, 0).Pointer(0, 0).Text(defaultSprite);
            objects.Add(page);
            objects.Add(new UnityObject(behaviour, 114, atlas.Bytes()));
            return page;
        }
        var items = Page("RefItemAtlas", "BAG", ("BAG", 0, 0, 16, 16), ("ITEMS_FRAME_T4", 32, 0, 16, 16), ("RARE_INDICATOR_1", 48, 0, 4, 4));
        var irons = Page("RefItemAtlas_01", "ITEMS_FRAME_IRON", ("ITEMS_FRAME_IRON", 0, 16, 16, 16));
        var spells = Page("RefSpellAtlas", "FIREBALL", ("FIREBALL", 16, 0, 16, 16));
        // Class 49 text asset whose XML places ITEMS_FRAME_IRON under index 1 of ItemAtlas;
        // ITEMS_FRAME_IRON is drawn only on the RefItemAtlas_01 page.
        var dependencies = Add(49, new Writer().Text("atlasspritedependencies")
            .Text("<atlases><atlas name=\"ItemAtlas\"><unique><index v=\"1\"><sprite name=\"ITEMS_FRAME_IRON\"/></index></unique></atlas></atlases>").Bytes());
        WriteUnity(Path.Combine(data, "resources.assets"), objects, [], false);
        // Resource table with four entries, each a lowercase path and a pointer whose file index 1
        // refers to the first external file, resources.assets. The trailing 0 ends the table.
        var manager = new Writer().Int(4)
            .Text("gui/data/atlasspritedependencies").Pointer(1, dependencies.PathId)
            .Text("prefabs/gui/atlas/refitematlas").Pointer(1, items.PathId)
            .Text("prefabs/gui/atlas/refitematlas_01").Pointer(1, irons.PathId)
            .Text("prefabs/gui/atlas/refspellatlas").Pointer(1, spells.PathId).Int(0);
        // Only globalgamemanagers is written with type trees, and its external list names
        // resources.assets so that the file index 1 in the table above resolves.
        WriteUnity(Path.Combine(data, "globalgamemanagers"), [new UnityObject(1, 147, manager.Bytes())], ["library/resources.assets"], true);

        var (key, iv) = KeyFrom(catalogSource);
        File.WriteAllBytes(Path.Combine(gameData, "items.bin"), Encrypt(
            "<items><simpleitem uniquename=\"T4_BAG\" tier=\"4\"><enchantments><enchantment enchantmentlevel=\"1\"/></enchantments></simpleitem></items>", key, iv));
        File.WriteAllBytes(Path.Combine(gameData, "spells.bin"), Encrypt("<spells><activespell uniquename=\"FIREBALL\"/></spells>", key, iv));
        return data;
    }

    /// <summary>
    /// Writes a format-22 file with a 48-byte header, then metadata, then object data starting on a
    /// 16-byte boundary.
    /// </summary>
    static void WriteUnity(string path, List<UnityObject> objects, List<string> externals, bool typeTree)
    {
        // Type entries follow each class's first appearance, and objects refer to them by position
        // through IndexOf.
        var classes = objects.Select(value => value.ClassId).Distinct().ToList();
        var meta = new Writer().CString("6000.3.0f1").Int(19).Raw([(byte)(typeTree ? 1 : 0)]).Int(classes.Count);
        foreach (var classId in classes)
        {
            // Class 114 entries take 32 zero bytes after the fixed fields, while the others take
            // 16.
            meta.Int(classId).Raw([0, 0xFF, 0xFF]).Zero(classId == 114 ? 32 : 16);
            if (typeTree) meta.Int(1).Int(4).Zero(36).Int(0);
        }
        long cursor = 0;
        List<long> offsets = [];
        // Each object starts on a 16-byte boundary: a 20-byte object at 0 moves the cursor to
        // (0+20+15)/16*16 = 32.
        foreach (var value in objects) { offsets.Add(cursor); cursor = (cursor + value.Data.Length + 15) / 16 * 16; }
        meta.Int(objects.Count);
        for (var index = 0; index < objects.Count; index++)
            meta.Align().Long(objects[index].PathId).Long(offsets[index]).Int(objects[index].Data.Length).Int(classes.IndexOf(objects[index].ClassId));
        meta.Int(0).Int(externals.Count);
        // Each external gets an empty string, 20 zero bytes and then its path.
        foreach (var external in externals) meta.CString("").Zero(20).CString(external);
        var metadata = meta.CString("").Bytes();
        // Data starts after the header and metadata, rounded up to 16: 300 bytes of metadata give
        // 348, rounded to 352.
        long dataOffset = (48 + metadata.Length + 15) / 16 * 16, size = dataOffset + cursor;
        var file = new byte[size];
        // Header fields are big-endian: the version at 8, the metadata size at 20, the file size
        // at 24 and the data offset at 32.
        BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(8), 22);
        BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(20), (uint)metadata.Length);
        BinaryPrimitives.WriteInt64BigEndian(file.AsSpan(24), size);
        BinaryPrimitives.WriteInt64BigEndian(file.AsSpan(32), dataOffset);
        metadata.CopyTo(file, 48);
        for (var index = 0; index < objects.Count; index++) objects[index].Data.CopyTo(file, dataOffset + offsets[index]);
        File.WriteAllBytes(path, file);
    }

    static byte[] Encrypt(string xml, byte[] key, byte[] iv)
    {
        using var packed = new MemoryStream();
        // leaveOpen keeps packed usable after the gzip stream is disposed; disposing the gzip
        // stream flushes its last block.
        using (var gzip = new GZipStream(packed, CompressionLevel.Optimal, true)) gzip.Write(Encoding.UTF8.GetBytes(xml));
        using var des = DES.Create();
        des.Key = key;
        des.IV = iv;
        // DES.Create defaults to CBC with PKCS7 padding, so the ciphertext is the gzipped XML
        // padded to a multiple of 8 bytes.
        return des.CreateEncryptor().TransformFinalBlock(packed.ToArray(), 0, (int)packed.Length);
    }

    /// <summary>Reads the catalog key and IV out of the reader's own source, so the test never holds them.</summary>
    static (byte[] Key, byte[] Iv) KeyFrom(string source)
    {
        var text = File.ReadAllText(source);
        // Finds the array literal assigned to des.Key or des.IV in the source, splits it on commas
        // and parses each element as hex after dropping its two-character prefix. This only works
        // if every element is written with a 0x-style prefix.
        byte[] Bytes(string name) => Regex.Match(text, @"des\." + name + @"\s*=\s*\[([^\]]*)\]").Groups[1].Value
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(value => Convert.ToByte(value[2..], 16)).ToArray();
        return (Bytes("Key"), Bytes("IV"));
    }
}
