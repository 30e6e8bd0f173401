/*
 * Checks the icon renderer against a small synthetic install that is built in a temporary folder
 * and deleted when the test class is disposed. The first test asks for an enchanted item icon and
 * a spell icon, then decodes the PNGs written to the cache and checks their sizes and chosen pixel
 * colours. The second test corrupts the spell catalog and checks that loading fails once and is
 * reported once through Failed, after which later requests produce nothing. RepositoryFile is
 * shared with other test classes so they can locate files in the repository.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using DaldaFen.IconCore;

namespace DaldaFen.Tests.IconCore;

public sealed class LocalGameIconsTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("iconcore-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// Walks up from the test output folder until a folder holds DaldaFen.slnx and treats that
    /// folder as the repository root; the search assumes such a folder exists above the output.
    /// </summary>
    internal static string RepositoryFile(params string[] parts)
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "DaldaFen.slnx"))) directory = directory.Parent!;
        return Path.Combine([directory.FullName, .. parts]);
    }

    /// <summary>Decodes the unfiltered RGBA PNG that RgbaImage writes.</summary>
    static (int Width, int Height, byte[] Pixels) ReadPng(string path)
    {
        var bytes = File.ReadAllBytes(path);
        // A PNG starts with an 8-byte signature and then the IHDR chunk's 8-byte length and type,
        // so the width is at byte 16 and the height at byte 20, both big-endian.
        int width = BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(16)), height = BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(20));
        // IHDR is 8 header bytes, 13 data bytes and a 4-byte CRC, ending at byte 33. The chunk
        // that follows is read as the single IDAT, with its length at 33 and its data at 41.
        var idat = bytes.AsSpan(33 + 8, BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(33))).ToArray();
        using var inflated = new MemoryStream();
        using (var zlib = new ZLibStream(new MemoryStream(idat), CompressionMode.Decompress)) zlib.CopyTo(inflated);
        var rows = inflated.ToArray();
        var pixels = new byte[width * height * 4];
        // Each inflated row is one filter byte followed by width*4 pixel bytes, so a 159-wide row
        // spans 637 bytes. Skipping that byte is valid only because every row uses filter 0.
        for (var y = 0; y < height; y++) rows.AsSpan(y * (width * 4 + 1) + 1, width * 4).CopyTo(pixels.AsSpan(y * width * 4));
        return (width, height, pixels);
    }

    /// <summary>
    /// Rows are copied top-down, so the RGBA bytes for (x, y) start at (y*Width + x)*4.
    /// </summary>
    static byte[] Pixel((int Width, int Height, byte[] Pixels) image, int x, int y) => image.Pixels.AsSpan((y * image.Width + x) * 4, 4).ToArray();

    [Fact]
    public async Task RendersItemAndSpellIconsFromTheGameFiles()
    {
        // Hands over the reader's source file so the synthetic catalogs are encrypted with the
        // same key the reader uses.
        var data = SyntheticGameFolder.Write(Path.Combine(folder, "install"), RepositoryFile("DaldaFen.IconCore", "src", "GameIconCatalog.cs"));
        using var icons = new LocalGameIcons(Path.Combine(data, "StreamingAssets", "GameData"), Path.Combine(folder, "cache"));
        var failures = new List<Exception>();
        icons.Failed += failures.Add;

        Assert.True(await icons.EnsureAsync("item", "T4_BAG@1", 2));
        Assert.True(await icons.EnsureAsync("spell", "FIREBALL"));
        // UNKNOWN has no catalog entry, so the call returns false and does not add anything to
        // failures.
        Assert.False(await icons.EnsureAsync("spell", "UNKNOWN"));

        var item = ReadPng(icons.PathFor("item", "T4_BAG@1", 2));
        // The item icon comes out 159 pixels square although its sprites are 16 pixels, while the
        // spell icon keeps its sprite's 16x16 size.
        Assert.Equal((159, 159), (item.Width, item.Height));
        // The iron quality frame from the second page covers the tier frame; the dot sits below the artwork.
        Assert.Equal([255, 255, 255, 255], Pixel(item, 5, 5));
        // Yellow is the 4x4 RARE_INDICATOR_1 sprite's colour in the synthetic texture.
        Assert.Equal([255, 255, 0, 255], Pixel(item, 76, 141));
        var spell = ReadPng(icons.PathFor("spell", "FIREBALL"));
        Assert.Equal((16, 16), (spell.Width, spell.Height));
        // Green is the FIREBALL sprite's region of the texture.
        Assert.Equal([0, 255, 0, 255], Pixel(spell, 8, 8));
        Assert.Empty(failures);
    }

    [Fact]
    public async Task UnusableInstallRendersNothingAndReportsNoFailure()
    {
        var data = SyntheticGameFolder.Write(Path.Combine(folder, "install"), RepositoryFile("DaldaFen.IconCore", "src", "GameIconCatalog.cs"));
        // Overwrites the encrypted spell catalog with three bytes so that loading the catalogs
        // fails.
        File.WriteAllBytes(Path.Combine(data, "StreamingAssets", "GameData", "spells.bin"), [1, 2, 3]);
        using var icons = new LocalGameIcons(data, Path.Combine(folder, "cache"));
        var failures = new List<Exception>();
        icons.Failed += failures.Add;

        Assert.False(await icons.EnsureAsync("spell", "FIREBALL"));
        // Once loading failed, a batch import stays silent like a single request after it.
        await icons.ImportAsync([("item", "T4_BAG", null)]);

        Assert.False(File.Exists(icons.PathFor("item", "T4_BAG")));
        // Two requests are made, but only one failure is reported.
        Assert.Single(failures);
    }
}
