/*
 * Builds Direct3D 11 video-processor objects once in the constructor from a device and its
 * context, then in Process wraps each captured texture in a short-lived input view and has the
 * processor write it into one NV12 texture of the output size. The native methods are reached
 * through slots of each object's function table, called with unmanaged function pointers. The
 * constructor, Process and Dispose share the six native handles held in fields. Each Process call
 * overwrites Output, so its content must be used before the next call.
 */
using System.Runtime.InteropServices;

/// <summary>
/// Converts a captured BGRA texture to an NV12 texture of the output size on the GPU, with the
/// Direct3D 11 video processor.
/// </summary>
internal sealed unsafe class D3DVideoScaler : IDisposable
{
    /// <summary>
    /// Mirrors a native structure field by field; sequential layout keeps this order for the
    /// pointer passed to the native call, so the fields must not be reordered.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ContentDescription { public uint InputFrameFormat, InputRateNumerator, InputRateDenominator, InputWidth, InputHeight, OutputRateNumerator, OutputRateDenominator, OutputWidth, OutputHeight, Usage; }
    [StructLayout(LayoutKind.Sequential)]
    private struct ViewDescription { public uint First, Second, Third, Fourth; }
    /// <summary>
    /// Process sets only Enable and InputSurface; every other field stays zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct StreamDescription { public int Enable; public uint OutputIndex, InputFrameOrField, PastFrames, FutureFrames; public nint PastSurfaces, InputSurface, FutureSurfaces, PastSurfacesRight, InputSurfaceRight, FutureSurfacesRight; }

    private static readonly Guid VideoDeviceId = new("10EC4D5B-975A-4689-B9E4-D0AAC30FE333");
    private static readonly Guid VideoContextId = new("61F21C45-3C0E-4A74-9CEA-67100D9AD5E4");
    /// <summary>
    /// Native pointers owned by this instance; Dispose releases each once and then sets it to zero.
    /// </summary>
    private nint videoDevice, videoContext, enumerator, processor, output, outputView;

    /// <summary>The NV12 texture each Process call fills.</summary>
    public nint Output => output;

    public D3DVideoScaler(nint device, nint context, int sourceWidth, int sourceHeight, int width, int height, int fps)
    {
        // If any step throws, the catch calls Dispose to release whatever was already created and
        // then rethrows the same exception.
        try
        {
            videoDevice = NativeMedia.Query(device, VideoDeviceId);
            videoContext = NativeMedia.Query(context, VideoContextId);
            // Input and output rates are both fps over 1, so 60 fps gives 60/1; the source and
            // output sizes differ when scaling, such as 2560x1440 in and 1920x1080 out.
            var content = new ContentDescription { InputRateNumerator = (uint)fps, InputRateDenominator = 1, InputWidth = (uint)sourceWidth, InputHeight = (uint)sourceHeight, OutputRateNumerator = (uint)fps, OutputRateDenominator = 1, OutputWidth = (uint)width, OutputHeight = (uint)height };
            nint created;
            // Each call reads a slot of the object's function table, casts it to a function
            // pointer and passes the object itself first; created is reused as the result slot, so
            // each result is copied to its field before the next call.
            NativeMedia.Check(((delegate* unmanaged[Stdcall]<nint, ContentDescription*, nint*, int>)NativeMedia.Slot(videoDevice, 10))(videoDevice, &content, &created));
            enumerator = created;
            NativeMedia.Check(((delegate* unmanaged[Stdcall]<nint, nint, uint, nint*, int>)NativeMedia.Slot(videoDevice, 4))(videoDevice, enumerator, 0, &created));
            processor = created;
            // The output texture is created once at the output size in NV12 format and is reused
            // by every Process call.
            output = NativeDisplayFrames.CreateTexture(device, width, height, NativeDisplayFrames.Nv12Format, 0, 0x20, 0);
            var view = new ViewDescription { First = 1 };
            NativeMedia.Check(((delegate* unmanaged[Stdcall]<nint, nint, nint, ViewDescription*, nint*, int>)NativeMedia.Slot(videoDevice, 9))(videoDevice, output, enumerator, &view, &created));
            outputView = created;
        }
        catch { Dispose(); throw; }
    }

    /// <summary>Scales and converts one captured texture into Output.</summary>
    public void Process(nint texture)
    {
        // The input view is bound to the texture passed in, so one is made per call, and the
        // finally releases it even when the processing call throws.
        var description = new ViewDescription { Second = 1 };
        nint input;
        NativeMedia.Check(((delegate* unmanaged[Stdcall]<nint, nint, nint, ViewDescription*, nint*, int>)NativeMedia.Slot(videoDevice, 8))(videoDevice, texture, enumerator, &description, &input));
        try
        {
            var stream = new StreamDescription { Enable = 1, InputSurface = input };
            NativeMedia.Check(((delegate* unmanaged[Stdcall]<nint, nint, nint, uint, uint, StreamDescription*, int>)NativeMedia.Slot(videoContext, 53))(videoContext, processor, outputView, 0, 1, &stream));
        }
        finally { NativeMedia.Release(input); }
    }

    public void Dispose()
    {
        // Views are released before the texture, and the processor before the enumerator it was
        // made from, with the context and device last.
        foreach (var value in new[] { outputView, output, processor, enumerator, videoContext, videoDevice }) NativeMedia.Release(value);
        // After this, Output reads 0.
        outputView = output = processor = enumerator = videoContext = videoDevice = 0;
    }
}
