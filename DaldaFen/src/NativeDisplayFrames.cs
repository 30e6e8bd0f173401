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
    private readonly int requestedHeight;
    private long written;
    internal const uint Nv12Format = 103, BgraFormat = 87;
    private static readonly Guid DxgiDeviceId = new("54EC77FA-1377-44E6-8C32-88FD5F44C84C");
    private static readonly Guid DxgiAccessId = new("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1");
    private static readonly Guid CaptureInteropId = new("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356");
    private static readonly Guid CaptureItemId = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");

    /// <summary>
    /// Starts capturing the window on a new Direct3D device. On the GPU path the video processor
    /// scales and converts the frames; on the CPU path they are read back and converted here.
    /// </summary>
    public NativeDisplayFrames(AlbionCaptureWindow.Target target, int height, int fps, bool gpu)
    {
        if (!OperatingSystem.IsWindows()) throw new NotSupportedException("Window capture needs Windows.");
        this.gpu = gpu;
        this.fps = fps;
        requestedHeight = height;
        staging = new nint[2];
        pending = new long[2];
        sourceColumns = sourceRows = [];
        try
        {
            nint createdDevice, createdContext;
            NativeMedia.Check(D3D11CreateDevice(0, 1, 0, gpu ? 0x20u | 0x800u : 0x20u, 0, 0, 7, out createdDevice, 0, out createdContext));
            device = createdDevice;
            context = createdContext;
            var dxgi = NativeMedia.Query(device, DxgiDeviceId);
            try
            {
                NativeMedia.Check(CreateDirect3D11DeviceFromDXGIDevice(dxgi, out var inspectable));
                winrtDevice = WinRT.MarshalInterface<IDirect3DDevice>.FromAbi(inspectable);
                NativeMedia.Release(inspectable);
            }
            finally { NativeMedia.Release(dxgi); }
            captureItem = CreateItem(target.Window);
            captureItem.Closed += OnCaptureClosed;
            pool = Direct3D11CaptureFramePool.CreateFreeThreaded(winrtDevice, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, captureItem.Size);
            session = pool.CreateCaptureSession(captureItem);
            ConfigureSource(captureItem.Size);
            session.StartCapture();
        }
        catch { Dispose(); throw; }
    }

    private static GraphicsCaptureItem CreateItem(nint window)
    {
        const string name = "Windows.Graphics.Capture.GraphicsCaptureItem";
        NativeMedia.Check(WindowsCreateString(name, name.Length, out var className));
        try
        {
            NativeMedia.Check(RoGetActivationFactory(className, CaptureInteropId, out var factory));
            try
            {
                var id = CaptureItemId;
                nint item;
                NativeMedia.Check(((delegate* unmanaged[Stdcall]<nint, nint, Guid*, nint*, int>)NativeMedia.Slot(factory, 3))(factory, window, &id, &item));
                try { return GraphicsCaptureItem.FromAbi(item); }
                finally { NativeMedia.Release(item); }
            }
            finally { NativeMedia.Release(factory); }
        }
        finally { WindowsDeleteString(className); }
    }

    internal static nint CreateTexture(nint device, int width, int height, uint format, uint usage, uint bind, uint cpuAccess)
    {
        var description = new Texture { Width = (uint)width, Height = (uint)height, Mips = 1, ArraySize = 1, Format = format, SampleCount = 1, Usage = usage, Bind = bind, CpuAccess = cpuAccess };
        nint texture;
        NativeMedia.Check(((delegate* unmanaged[Stdcall]<nint, Texture*, nint, nint*, int>)NativeMedia.Slot(device, 5))(device, &description, 0, &texture));
        return texture;
    }

    /// <summary>
    /// Takes a new source size. The first sizes the output: the requested height at most, both
    /// sides even, the source's aspect kept. The encoder keeps that size, so later sources are
    /// scaled to it; the readback textures and the scaler follow.
    /// </summary>
    public void ConfigureSource(Windows.Graphics.SizeInt32 size)
    {
        sourceWidth = size.Width;
        sourceHeight = size.Height;
        if (Height == 0)
        {
            Height = Math.Max(2, Math.Min(requestedHeight, sourceHeight) & ~1);
            Width = Math.Max(2, (int)((long)sourceWidth * Height / sourceHeight) & ~1);
        }
        sourceColumns = Enumerable.Range(0, Width).Select(SourceColumn).ToArray();
        sourceRows = Enumerable.Range(0, Height).Select(SourceRow).ToArray();
        for (var i = 0; i < staging.Length; i++) { NativeMedia.Release(staging[i]); staging[i] = 0; pending[i] = 0; }
        scaler?.Dispose();
        scaler = null;
        if (gpu) scaler = new D3DVideoScaler(device, context, sourceWidth, sourceHeight, Width, Height, fps);
    }

    /// <summary>
    /// Copies the newest captured frame into the readback ring and fills the buffer with the
    /// previous one as NV12, with its capture time in UTC ticks; false while none is ready.
    /// </summary>
    public bool ReadLatest(byte[] buffer, out long timestamp)
    {
        timestamp = 0;
        using (var frame = TakeFrame())
        {
            if (frame is not null)
            {
                var slot = (int)(written++ % staging.Length);
                if (staging[slot] == 0) staging[slot] = gpu ? CreateTexture(device, Width, Height, Nv12Format, 3, 0, 0x20000) : CreateTexture(device, sourceWidth, sourceHeight, BgraFormat, 3, 0, 0x20000);
                var surface = WinRT.MarshalInterface<IDirect3DSurface>.FromManaged(frame.Surface);
                try
                {
                    var access = NativeMedia.Query(surface, DxgiAccessId);
                    try
                    {
                        var id = NativeMedia.Texture2DId;
                        nint texture;
                        NativeMedia.Check(((delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)NativeMedia.Slot(access, 3))(access, &id, &texture));
                        try
                        {
                            if (gpu) { scaler!.Process(texture); CopyResource(staging[slot], scaler.Output); }
                            else CopyResource(staging[slot], texture);
                        }
                        finally { NativeMedia.Release(texture); }
                    }
                    finally { NativeMedia.Release(access); }
                }
                finally { NativeMedia.Release(surface); }
                // Frame times count on the performance counter; they become UTC by their age.
                pending[slot] = DateTime.UtcNow.Ticks - (long)((Int128)System.Diagnostics.Stopwatch.GetTimestamp() * TimeSpan.TicksPerSecond / System.Diagnostics.Stopwatch.Frequency) + frame.SystemRelativeTime.Ticks;
            }
        }
        // The ring holds the newest copy and the one before it; the older one has finished copying.
        var ready = (int)(written % staging.Length);
        if (pending[ready] == 0) return false;
        Mapped mapped;
        NativeMedia.Check(((delegate* unmanaged[Stdcall]<nint, nint, uint, int, uint, Mapped*, int>)NativeMedia.Slot(context, 14))(context, staging[ready], 0, 1, 0, &mapped));
        try
        {
            var pixels = (byte*)mapped.Data;
            if (!gpu) Convert(pixels, (int)mapped.RowPitch, buffer);
            else
                // NV12 readback: Height luma rows, then Height/2 interleaved chroma rows, each
                // RowPitch apart.
                for (var row = 0; row < Height * 3 / 2; row++) new ReadOnlySpan<byte>(pixels + (long)row * mapped.RowPitch, Width).CopyTo(buffer.AsSpan(row * Width, Width));
        }
        finally { ((delegate* unmanaged[Stdcall]<nint, nint, uint, void>)NativeMedia.Slot(context, 15))(context, staging[ready], 0); }
        timestamp = pending[ready];
        pending[ready] = 0;
        return true;
    }

    private void CopyResource(nint target, nint source) => ((delegate* unmanaged[Stdcall]<nint, nint, nint, void>)NativeMedia.Slot(context, 47))(context, target, source);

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
