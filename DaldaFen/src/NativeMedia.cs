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

    // Media Foundation attribute keys and subtypes.
    internal const string MediaTypeMajorType = "48eba18e-f8c9-4687-bf11-0a74c9f96a8f";
    internal const string MediaTypeSubtype = "f7e34c9a-42e8-4714-b74b-cb29d72c35e5";
    internal const string MediaTypeAudio = "73647561-0000-0010-8000-00aa00389b71";
    internal const string MediaTypeVideo = "73646976-0000-0010-8000-00aa00389b71";
    internal const string MediaTypeAacAudio = "00001610-0000-0010-8000-00aa00389b71";
    /// <summary>The uncompressed input: 16-bit integer PCM, as AudioType declares it.</summary>
    internal const string MediaTypeFloatAudio = "00000001-0000-0010-8000-00aa00389b71";
    internal const string MediaTypeH264 = "34363248-0000-0010-8000-00aa00389b71";
    internal const string MediaTypeNv12 = "3231564e-0000-0010-8000-00aa00389b71";
    internal const string MediaTypeChannels = "37e48bf5-645e-4c5b-89de-ada9e29b696a";
    internal const string MediaTypeRate = "5faeeae7-0290-4c31-9e8a-c534f68d9dba";
    internal const string MediaTypeBits = "f2deb57f-40fa-4764-aa33-ed4f2d1ff669";
    internal const string MediaTypeBytesPerSecond = "1aab75c8-cfef-451c-ab95-ac034b8e1731";
    internal const string MediaTypeAacDescriptor = "bfbabe79-7434-4d1c-94f0-72a3b9e17188";
    internal const string MediaTypeAlign = "322de230-9eeb-43bd-ab7a-ff412251541d";
    internal const string MediaTypeFrameSize = "1652c33d-d6b2-4012-b834-72030849a37d";
    internal const string MediaTypeFrameRate = "c459a2e8-3d2c-4e44-b132-fee5156c7bb0";
    internal const string MediaTypeAspectRatio = "c6376a1e-8d0a-4027-be45-6d9a0ad39bb6";
    internal const string MediaTypeInterlace = "e2724bb8-e676-4806-b4b2-a8d6efb44ccd";
    private const string MediaTypeBitrate = "20332624-fb0d-4d9e-bd0d-cbf6786c102e";
    private const string HardwareTransforms = "a634a91c-822b-41b9-a494-4de4643612b0";
    private const string SinkWriterDeviceManager = "ec822da2-e1e9-4b29-a0d8-563c719f5269";
    private const string DisableThrottling = "08b845d8-2b74-4afe-9d53-be16d2d5ae4f";
    private static readonly Guid CodecApiId = new("901db4c7-31ce-41a2-85dc-8fa0bf41b8da");
    private static readonly Guid ForceKeyframe = new("398c1b98-8353-475a-9ef2-8f265d260345");
    private static readonly Guid MultithreadId = new("9B7E4E00-342C-4106-A19F-4F2704F689F0");
    private const long KeyframeTicks = 2 * TimeSpan.TicksPerSecond;

    /// <summary>
    /// An H.264 (and AAC, with audio) fragmented-MP4 writer on the spool's stream. With the GPU,
    /// the encoder may run in hardware on the capture device.
    /// </summary>
    public NativeMedia(nint stream, nint device, int width, int height, int fps, bool gpu, bool audio)
    {
        if (!OperatingSystem.IsWindows()) throw new NotSupportedException("Video encoding needs Windows.");
        Check(MFStartup(0x20070, 0));
        nint videoOut = 0, audioOut = 0, attributes = 0, input = 0;
        try
        {
            Check(MFCreateMFByteStreamOnStream(stream, out var byteStream));
            this.stream = byteStream;
            videoOut = MediaType(width, height, fps, MediaTypeH264);
            Set32(videoOut, MediaTypeBitrate, (uint)Math.Clamp((long)width * height * fps / 8, 1_000_000, 40_000_000));
            if (audio) audioOut = AudioType(true);
            Check(MFCreateFMPEG4MediaSink(this.stream, videoOut, audioOut, out sink));
            Check(MFCreateAttributes(out attributes, 3));
            Set32(attributes, DisableThrottling, 1);
            if (gpu)
            {
                // The encoder uses the capture device from its own threads, so the device must be
                // multithread protected before the manager shares it.
                var multithread = Query(device, MultithreadId);
                try { ((delegate* unmanaged[Stdcall]<nint, int, int>)Slot(multithread, 5))(multithread, 1); }
                finally { Release(multithread); }
                Check(MFCreateDXGIDeviceManager(out var token, out manager));
                Check(((delegate* unmanaged[Stdcall]<nint, nint, uint, int>)Slot(manager, 7))(manager, device, token));
                var key = new Guid(SinkWriterDeviceManager);
                Check(((delegate* unmanaged[Stdcall]<nint, Guid*, nint, int>)Slot(attributes, 27))(attributes, &key, manager));
                Set32(attributes, HardwareTransforms, 1);
            }
            Check(MFCreateSinkWriterFromMediaSink(sink, attributes, out writer));
            streamIndex = 0;
            input = MediaType(width, height, fps, MediaTypeNv12);
            Check(((delegate* unmanaged[Stdcall]<nint, uint, nint, nint, int>)Slot(writer, 4))(writer, streamIndex, input, 0));
            if (audio)
            {
                Release(input);
                input = AudioType(false);
                Check(((delegate* unmanaged[Stdcall]<nint, uint, nint, nint, int>)Slot(writer, 4))(writer, streamIndex + 1, input, 0));
            }
            var service = Guid.Empty;
            var codecId = CodecApiId;
            nint codecApi;
            // The encoder's codec interface lets WriteVideo force keyframes; without it the
            // encoder's own keyframe spacing stands.
            if (((delegate* unmanaged[Stdcall]<nint, uint, Guid*, Guid*, nint*, int>)Slot(writer, 12))(writer, streamIndex, &service, &codecId, &codecApi) >= 0) codec = codecApi;
            Check(((delegate* unmanaged[Stdcall]<nint, int>)Slot(writer, 5))(writer));
            started = true;
            bytesPerFrame = width * height * 3 / 2;
            lastKeyframeRequest = -KeyframeTicks;
        }
        catch { Dispose(); if (!finalized) MFShutdown(); throw; }
        finally { Release(videoOut); Release(audioOut); Release(attributes); Release(input); }
    }

    /// <summary>One NV12 frame at its media time; a keyframe is forced every two seconds, so the
    /// fragments the spool cuts stay short and independent ones come often.</summary>
    public void WriteVideo(byte[] nv12, long time, long duration)
    {
        if (codec != 0 && time - lastKeyframeRequest >= KeyframeTicks)
        {
            var key = ForceKeyframe;
            var value = new Variant { Type = 19, Value = 1 };
            ((delegate* unmanaged[Stdcall]<nint, Guid*, Variant*, int>)Slot(codec, 9))(codec, &key, &value);
            lastKeyframeRequest = time;
        }
        WriteSample(streamIndex, nv12.AsSpan(0, bytesPerFrame), time, duration);
    }

    /// <summary>16-bit stereo PCM at 48 kHz, with its media time and length in 100 ns ticks.</summary>
    public void WriteAudio(ReadOnlySpan<byte> pcm, long startTicks, long durationTicks) => WriteSample(streamIndex + 1, pcm, startTicks, durationTicks);

    private void WriteSample(uint index, ReadOnlySpan<byte> data, long time, long duration)
    {
        Check(MFCreateMemoryBuffer((uint)data.Length, out var buffer));
        nint sample = 0;
        try
        {
            byte* target;
            Check(((delegate* unmanaged[Stdcall]<nint, byte**, uint*, uint*, int>)Slot(buffer, 3))(buffer, &target, null, null));
            data.CopyTo(new Span<byte>(target, data.Length));
            Check(((delegate* unmanaged[Stdcall]<nint, int>)Slot(buffer, 4))(buffer));
            Check(((delegate* unmanaged[Stdcall]<nint, uint, int>)Slot(buffer, 6))(buffer, (uint)data.Length));
            Check(MFCreateSample(out sample));
            Check(((delegate* unmanaged[Stdcall]<nint, nint, int>)Slot(sample, 42))(sample, buffer));
            Check(((delegate* unmanaged[Stdcall]<nint, long, int>)Slot(sample, 36))(sample, time));
            Check(((delegate* unmanaged[Stdcall]<nint, long, int>)Slot(sample, 38))(sample, duration));
            Check(((delegate* unmanaged[Stdcall]<nint, uint, nint, int>)Slot(writer, 6))(writer, index, sample));
        }
        finally { Release(sample); Release(buffer); }
    }

    internal static void SetGuid(nint target, string key, string value)
    {
        Guid name = new(key), content = new(value);
        Check(((delegate* unmanaged[Stdcall]<nint, Guid*, Guid*, int>)Slot(target, 24))(target, &name, &content));
    }

    internal static void Set32(nint target, string key, uint value)
    {
        Guid name = new(key);
        Check(((delegate* unmanaged[Stdcall]<nint, Guid*, uint, int>)Slot(target, 21))(target, &name, value));
    }

    internal static void Set64(nint target, string key, ulong value)
    {
        Guid name = new(key);
        Check(((delegate* unmanaged[Stdcall]<nint, Guid*, ulong, int>)Slot(target, 22))(target, &name, value));
    }

    /// <summary>Finishes the MP4 (the last fragment reaches the spool) and shuts Media Foundation down.</summary>
    public void Dispose()
    {
        if (started && !finalized)
        {
            finalized = true;
            Check(((delegate* unmanaged[Stdcall]<nint, int>)Slot(writer, 11))(writer));
        }
        if (sink != 0) ((delegate* unmanaged[Stdcall]<nint, int>)Slot(sink, 11))(sink);
        Release(codec); Release(writer); Release(sink); Release(manager); Release(stream);
        codec = writer = sink = manager = stream = 0;
        if (started || finalized) MFShutdown();
        started = false;
    }

    internal static int ReadSetting(string name, int fallback, int min, int max) =>
        int.TryParse(Environment.GetEnvironmentVariable(name), out int value)
            ? Math.Clamp(value, min, max) : fallback;

    /// <summary>
    /// The height ALBION_VIDEO_HEIGHT asks for, 360 to 2160; 0 ("Original display") asks for the
    /// game window's own height, which NativeDisplayFrames never exceeds.
    /// </summary>
    internal static int VideoHeight() => Environment.GetEnvironmentVariable("ALBION_VIDEO_HEIGHT") == "0" ? int.MaxValue : ReadSetting("ALBION_VIDEO_HEIGHT", 1080, 360, 2160);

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
