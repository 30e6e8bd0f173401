using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;

internal sealed unsafe partial class NativeDisplayFrames : IDisposable
{
    #region Native interop declarations
    [StructLayout(LayoutKind.Sequential)] private struct Texture { public uint Width, Height, Mips, ArraySize, Format, SampleCount, SampleQuality, Usage, Bind, CpuAccess, Misc; }
    [StructLayout(LayoutKind.Sequential)] private struct Mapped { public nint Data; public uint RowPitch, DepthPitch; }
    [DllImport("d3d11.dll")]
    private static extern int D3D11CreateDevice(nint adapter, int type, nint software, uint flags, nint levels, uint count, uint sdk, out nint device, nint usedLevel, out nint context);
    [DllImport("d3d11.dll")]
    private static extern int CreateDirect3D11DeviceFromDXGIDevice(nint device, out nint winrt);
    [DllImport("combase.dll", CharSet = CharSet.Unicode)]
    private static extern int WindowsCreateString(string text, int length, out nint handle);
    [DllImport("combase.dll")]
    private static extern int WindowsDeleteString(nint handle);
    [DllImport("combase.dll")]
    private static extern int RoGetActivationFactory(nint handle, in Guid id, out nint factory);
    #endregion

    private nint device, context;
    private readonly nint[] staging;
    private readonly long[] pending;
    private IDirect3DDevice? winrtDevice;
    private Direct3D11CaptureFramePool? pool;
    private GraphicsCaptureItem? captureItem;
    private GraphicsCaptureSession? session;
    private D3DVideoScaler? scaler;
    private int sourceWidth, sourceHeight, closed;
    private readonly bool gpu;
    private readonly int fps;
    private int[] sourceColumns, sourceRows;

    public nint Device => device;
    public int Width { get; private set; }
    public int Height { get; private set; }
    public bool IsClosed => Volatile.Read(ref closed) != 0;

    private void OnCaptureClosed(GraphicsCaptureItem _, object __) => Volatile.Write(ref closed, 1);

    private Direct3D11CaptureFrame? TakeFrame()
    {
        if (IsClosed) return null;
        var frame = pool!.TryGetNextFrame();
        if (frame == null) return null;
        // Only the newest queued frame is kept, which drops the backlog when frames pile up.
        var newer = pool.TryGetNextFrame();
        if (newer != null) { frame.Dispose(); frame = newer; }
        var size = frame.ContentSize;
        if (size.Width == sourceWidth && size.Height == sourceHeight) return frame;
        frame.Dispose();
        // Frames of 1 pixel or less in either dimension never rebuild the pool; a frame with a
        // changed size is dropped and null returned until a frame matches the new size.
        if (size.Width > 1 && size.Height > 1) { pool.Recreate(winrtDevice!, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, size); ConfigureSource(size); }
        return null;
    }

    private void Convert(byte* pixels, int pitch, byte[] target)
    {
        var plane = Width * Height;
        // Rows and columns are taken in pairs, which assumes an even Width and Height and
        // sourceRows and sourceColumns with at least Width and Height entries.
        for (var y = 0; y < Height; y += 2)
        {
            var top = pixels + (long)sourceRows[y] * pitch;
            var bottom = pixels + (long)sourceRows[y + 1] * pitch;
            var luma = y * Width;
            // The interleaved chroma plane comes after the full luma plane and holds one U,V pair
            // per 2x2 block, so each chroma row is Width bytes for Height/2 rows.
            var chroma = plane + ((y / 2) * Width);
            for (var x = 0; x < Width; x += 2)
            {
                var left = sourceColumns[x];
                var right = sourceColumns[x + 1];
                var a = top + left;
                var b = top + right;
                var c = bottom + left;
                var d = bottom + right;
                target[luma + x] = Rgb(a);
                target[luma + x + 1] = Rgb(b);
                target[luma + Width + x] = Rgb(c);
                target[luma + Width + x + 1] = Rgb(d);
                var red = a[2] + b[2] + c[2] + d[2]; var green = a[1] + b[1] + c[1] + d[1]; var blue = a[0] + b[0] + c[0] + d[0];
                // The sums cover four pixels, so the coefficients are scaled by 1024 instead of
                // 256; the 512 rounds before the shift.
                target[chroma + x] = (byte)(128 + ((-26 * red - 87 * green + 112 * blue + 512) >> 10));
                target[chroma + x + 1] = (byte)(128 + ((112 * red - 102 * green - 10 * blue + 512) >> 10));
            }
        }
    }

    /// <summary>
    /// Scaling by 4 turns a column into a byte offset, since each source pixel is 4 bytes in BGRA
    /// order.
    /// </summary>
    private int SourceColumn(int x) => x * sourceWidth / Width * 4;
    private int SourceRow(int y) => y * sourceHeight / Height;

    /// <summary>
    /// Limited-range BT.709 luma in 8.8 fixed point: black gives 16 and white gives 16 +
    /// (220*255+128)/256 = 235.
    /// </summary>
    internal static byte Rgb(byte* p) => (byte)(16 + ((47 * p[2] + 157 * p[1] + 16 * p[0] + 128) >> 8));

    public void Dispose()
    {
        // The Closed handler is removed first, so no close event can reach an object being
        // disposed.
        if (captureItem != null) captureItem.Closed -= OnCaptureClosed;
        session?.Dispose(); pool?.Dispose(); winrtDevice?.Dispose(); scaler?.Dispose();
        for (var i = 0; i < staging.Length; i++) { NativeMedia.Release(staging[i]); staging[i] = 0; }
        NativeMedia.Release(context); NativeMedia.Release(device); context = device = 0;
    }
}
