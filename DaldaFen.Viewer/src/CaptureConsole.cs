using System.Runtime.InteropServices;

namespace DaldaFen.Viewer;

/// <summary>
/// The viewer is a windowed program with no console of its own. Run as the capture core from a
/// terminal, it attaches to the terminal's console so that its output and errors are seen; when a
/// parent redirects them (the probe replay does), they already reach it.
/// </summary>
internal static class CaptureConsole
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(int processId);

    public static void AttachIfNeeded()
    {
        if (Console.IsOutputRedirected && Console.IsErrorRedirected) return;
        if (!OperatingSystem.IsWindows() || !AttachConsole(-1)) return;
        if (!Console.IsOutputRedirected) Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
        if (!Console.IsErrorRedirected) Console.SetError(new StreamWriter(Console.OpenStandardError()) { AutoFlush = true });
    }
}
