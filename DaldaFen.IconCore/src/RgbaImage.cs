/*
 * Holds an 8-bit RGBA pixel buffer, stored row by row with four bytes per pixel. It can composite
 * another image on top with optional nearest-neighbour scaling, crop itself to its non-transparent
 * area centred in a square, and write itself as an unfiltered, zlib-compressed PNG.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace DaldaFen.IconCore;

/// <summary>Tiny immutable-dimension RGBA image with alpha compositing and PNG output.</summary>
internal sealed class RgbaImage
{
    /// <summary>
    /// Sides are limited to 1..2048, so the buffer is at most 16 MiB and the size product cannot
    /// overflow.
    /// </summary>
    public RgbaImage(int width, int height) { if (width is < 1 or > 2048 || height is < 1 or > 2048) { throw new InvalidDataException("Invalid icon dimensions."); } Width = width; Height = height; Pixels = new byte[checked(width * height * 4)]; }
    public int Width { get; }
    public int Height { get; }
    public byte[] Pixels { get; }

    public void Over(RgbaImage layer, int x = 0, int y = 0, int? width = null, int? height = null)
    {
        // The loops clip the drawn rectangle to this image, so negative or oversized offsets are
        // allowed.
        int w = width ?? layer.Width, h = height ?? layer.Height;
        if (w < 1 || h < 1) { return; }
        for (int dy = Math.Max(0, y); dy < Math.Min(Height, y + h); dy++)
            for (int dx = Math.Max(0, x); dx < Math.Min(Width, x + w); dx++)
            {
                // The source pixel is picked by nearest neighbour. With a 256-wide layer drawn 117
                // wide, target column 10 reads source column 2560 / 117 = 21.
                int sx = (dx - x) * layer.Width / w, sy = (dy - y) * layer.Height / h;
                int r = (sy * layer.Width + sx) * 4, o = (dy * Width + dx) * 4;
                // Straight-alpha source-over: output alpha is a + ba(1 - a), and each colour is
                // weighted by its alpha and then divided by the output alpha. A fully transparent
                // result leaves the pixel untouched.
                double a = layer.Pixels[r + 3] / 255.0, ba = Pixels[o + 3] / 255.0, oa = a + ba * (1 - a);
                if (oa == 0) { continue; }
                for (int c = 0; c < 3; c++) { Pixels[o + c] = (byte)Math.Clamp((int)Math.Round((layer.Pixels[r + c] * a + Pixels[o + c] * ba * (1 - a)) / oa), 0, 255); }
                Pixels[o + 3] = (byte)Math.Round(oa * 255.0);
            }
    }

    public RgbaImage TrimTransparentSquare()
    {   // Crop to the opaque bounds and center the result in a square image.
        int minX = Width, minY = Height, maxX = -1, maxY = -1;
        for (int y = 0; y < Height; y++)
            for (int x = 0; x < Width; x++)
                if (Pixels[(y * Width + x) * 4 + 3] > 0) { minX = Math.Min(minX, x); minY = Math.Min(minY, y); maxX = Math.Max(maxX, x); maxY = Math.Max(maxY, y); }
        // A fully transparent image is returned as this same instance, not a copy.
        if (maxX < 0) { return this; }
        int w = maxX - minX + 1, h = maxY - minY + 1, size = Math.Max(w, h);
        RgbaImage square = new(size, size);
        // The offsets move the bounding box to the centre of the square. An opaque box spanning x
        // 10..49 and y 0..19 gives w 40, h 20 and size 40, so the image is drawn at (-10, 10).
        square.Over(this, (size - w) / 2 - minX, (size - h) / 2 - minY);
        return square;
    }

    public void SavePng(Stream stream)
    {
        // The standard eight-byte PNG signature.
        stream.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        byte[] ihdr = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(ihdr, Width);
        BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), Height);
        // Bit depth 8 and colour type 6 (RGBA). The compression, filter and interlace bytes stay
        // 0.
        ihdr[8] = 8; ihdr[9] = 6;
        Chunk(stream, "IHDR", ihdr);
        using MemoryStream raw = new();
        // leaveOpen keeps raw usable after disposal has flushed the zlib data into it.
        using (ZLibStream z = new(raw, CompressionLevel.Fastest, true))
        {
            // Each row is preceded by filter type 0 (none).
            for (int y = 0; y < Height; y++) { z.WriteByte(0); z.Write(Pixels, y * Width * 4, Width * 4); }
        }
        Chunk(stream, "IDAT", raw.ToArray()); Chunk(stream, "IEND", []);
    }

    private static void Chunk(Stream stream, string type, byte[] bytes)
    {
        Span<byte> length = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(length, bytes.Length);
        stream.Write(length);
        byte[] t = Encoding.ASCII.GetBytes(type);
        stream.Write(t); stream.Write(bytes);
        uint crc = 0xFFFF_FFFF;
        // Bitwise CRC-32 with the reflected polynomial, computed over the chunk type and data but
        // not the length, as PNG requires. The length buffer is reused to write the CRC.
        foreach (byte b in t.Concat(bytes)) { crc ^= b; for (int i = 0; i < 8; i++) { crc = (crc >> 1) ^ ((crc & 1) == 0 ? 0u : 0xEDB8_8320u); } }
        BinaryPrimitives.WriteUInt32BigEndian(length, ~crc);
        stream.Write(length);
    }
}
