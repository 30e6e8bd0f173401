using System.Runtime.InteropServices;

internal sealed unsafe partial class NativeMedia : IDisposable
{
    private nint stream, sink, writer, codec, manager;
    private bool started, finalized; private readonly int bytesPerFrame;
    private long lastKeyframeRequest; private readonly uint streamIndex;

    internal static readonly Guid Texture2DId = new("6f15aaf2-d208-4e89-9ab4-489535d34f9c");
    /// <summary>
    /// Only the type tag and a 32-bit value are written; the 24-byte size matches the native
    /// variant layout.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 24)] private struct Variant { [FieldOffset(0)] public ushort Type; [FieldOffset(8)] public uint Value; }
    [DllImport("mfplat.dll")] private static extern int MFStartup(uint version, uint flags);
    [DllImport("mfplat.dll")] private static extern int MFShutdown();
    [DllImport("mfplat.dll")] private static extern int MFCreateMediaType(out nint mediaType);
    [DllImport("mfplat.dll")] private static extern int MFCreateAttributes(out nint attributes, uint capacity);
    [DllImport("mfplat.dll")] private static extern int MFCreateMemoryBuffer(uint length, out nint buffer);
    [DllImport("mfplat.dll")] private static extern int MFCreateSample(out nint sample);
    [DllImport("mfplat.dll")] private static extern int MFCreateDXGISurfaceBuffer(in Guid id, nint surface, uint subresource, int bottomUp, out nint buffer);
    [DllImport("mfplat.dll")] private static extern int MFCreateDXGIDeviceManager(out uint token, out nint manager);
    [DllImport("mfplat.dll")]
    private static extern int MFTEnumEx(Guid category, uint flags, nint input, nint output, out nint activations, out uint count);
    [DllImport("mfplat.dll")] private static extern int MFCreateMFByteStreamOnStream(nint stream, out nint byteStream);
    [DllImport("mf.dll")] private static extern int MFCreateFMPEG4MediaSink(nint stream, nint video, nint audio, out nint sink);
    [DllImport("mfreadwrite.dll")]
    private static extern int MFCreateSinkWriterFromMediaSink(nint sink, nint attributes, out nint writer);

    private static nint AudioType(bool encoded)
    {
        Check(MFCreateMediaType(out var output));
        try
        {
            SetGuid(output, MediaTypeMajorType, MediaTypeAudio); SetGuid(output, MediaTypeSubtype, encoded ? MediaTypeAacAudio : MediaTypeFloatAudio);
            Set32(output, MediaTypeChannels, 2); Set32(output, MediaTypeRate, NativeLoopbackAudio.SampleRate); Set32(output, MediaTypeBits, 16);
            // 16,000 bytes per second is the encoded AAC bitrate; 192,000 is 48,000 frames times
            // 4-byte blocks for the uncompressed input.
            Set32(output, MediaTypeBytesPerSecond, (uint)(encoded ? 16000 : 192000));
            if (encoded) Set32(output, MediaTypeAacDescriptor, 0); else Set32(output, MediaTypeAlign, 4);
            return output;
        }
        catch { Release(output); throw; }
    }

    private static nint MediaType(int width, int height, int fps, string subtype)
    {
        Check(MFCreateMediaType(out var output));
        try
        {
            SetGuid(output, MediaTypeMajorType, MediaTypeVideo);
            SetGuid(output, MediaTypeSubtype, subtype);
            // Frame size packs width into the high 32 bits and height into the low, so 1920x1080
            // becomes 1920<<32 | 1080.
            Set64(output, MediaTypeFrameSize, (ulong)width << 32 | (uint)height);
            Set64(output, MediaTypeFrameRate, (ulong)fps << 32 | 1);
            // 4294967297 is 1<<32 | 1, a 1:1 pixel aspect ratio.
            Set64(output, MediaTypeAspectRatio, 4294967297UL);
            // The value 2 marks the video as progressive.
            Set32(output, MediaTypeInterlace, 2);
            return output;
        }
        catch
        {
            Release(output);
            throw;
        }
    }

    public static nint Slot(nint value, int method)
    {
        // Reads the object's vtable and returns the function pointer in slot method, which must
        // match the interface's declared order.
        var table = *(nint**)value;
        return table[method];
    }

    public static void Check(int hr)
    {
        if (hr < 0) Marshal.ThrowExceptionForHR(hr);
    }

    public static void Release(nint ptr)
    {
        if (ptr != 0) Marshal.Release(ptr);
    }

    public static nint Query(nint ptr, Guid id)
    {
        Check(Marshal.QueryInterface(ptr, in id, out var output));
        return output;
    }
}
