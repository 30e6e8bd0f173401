using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using DaldaFen.CaptureCore;

// The recorder host FrameworkRecorderHost starts: it records the game window, with the system
// sound when there is any, as a fragmented MP4 into the file its argument names. It prints
// "ready" once recording, "first-frame <unix ms>" for the first frame and "failed:<reason>" on
// failure, and finishes the file when "stop" arrives on its input.
if (args.Length != 1) { Console.WriteLine("failed:the output path is missing"); return 2; }
try { return Record(args[0]); }
catch (Exception exception) { Console.WriteLine("failed:" + exception.Message); return 1; }

static int Record(string path)
{
    // The capture core's environment carries the viewer's video settings, read as the fight recorder reads them.
    var fps = NativeMedia.ReadSetting("ALBION_VIDEO_FPS", 60, 10, 120);
    var height = NativeMedia.VideoHeight();
    var target = AlbionCaptureWindow.Find(null) ?? throw new InvalidOperationException("No visible game window was found.");
    var gpu = true;
    NativeDisplayFrames screen;
    try { screen = new NativeDisplayFrames(target, height, fps, true); }
    catch (Exception exception) when (exception is COMException or NotSupportedException) { gpu = false; screen = new NativeDisplayFrames(target, height, fps, false); }
    NativeLoopbackAudio? audio = null;
    try { if (Environment.GetEnvironmentVariable("ALBION_NO_AUDIO") != "1") audio = new NativeLoopbackAudio(); }
    catch (Exception exception) when (exception is COMException or NotSupportedException) { }
    using var file = new FragmentSpool.DiskComStream(path, false);
    var stream = Marshal.GetComInterfaceForObject<FragmentSpool.DiskComStream, IStream>(file);
    try
    {
        using var media = new NativeMedia(stream, screen.Device, screen.Width, screen.Height, fps, gpu, audio is not null);
        Console.WriteLine("ready");
        var stop = Task.Run(() => { while (Console.ReadLine() is { } line && line != "stop") { } });
        var frame = new byte[screen.Width * screen.Height * 3 / 2];
        var frameTicks = TimeSpan.TicksPerSecond / fps;
        var clock = Stopwatch.StartNew();
        long slot = 0;
        var first = false;
        while (!stop.IsCompleted && !screen.IsClosed)
        {
            if (screen.ReadLatest(frame, out var at) && !first)
            {
                first = true;
                Console.WriteLine($"first-frame {(at - DateTime.UnixEpoch.Ticks) / TimeSpan.TicksPerMillisecond}");
                audio?.Discard();
                clock.Restart();
            }
            if (first)
            {
                media.WriteVideo(frame, slot * frameTicks, frameTicks);
                audio?.Pump(media, slot * frameTicks);
                slot++;
            }
            var wait = slot * frameTicks - clock.Elapsed.Ticks;
            Thread.Sleep(TimeSpan.FromTicks(Math.Max(wait, TimeSpan.TicksPerMillisecond)));
        }
    }
    finally
    {
        audio?.Dispose();
        screen.Dispose();
        Marshal.Release(stream);
    }
    return 0;
}
