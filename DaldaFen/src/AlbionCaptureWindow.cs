using System.Diagnostics;
using System.Runtime.InteropServices;

/// <summary>
/// Finds the game's visible window: a top-level window of the game's process, taken from the
/// install folder when one is configured.
/// </summary>
internal static class AlbionCaptureWindow
{
    internal readonly record struct Target(nint Window, int ProcessId);

    private delegate bool EnumWindowsProc(nint window, nint state);
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc callback, nint state);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint window);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint window);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint window, out int processId);
    [DllImport("user32.dll")] private static extern nint GetWindow(nint window, uint command);

    private const string GameExecutable = "Albion-Online.exe";

    public static Target? Find(string? albionFolder)
    {
        // The trailing separator keeps the prefix test inside that folder: "C:\Games\Albion\" does
        // not match a path under "C:\Games\Albion2". Null accepts the game from any location.
        var folder = string.IsNullOrWhiteSpace(albionFolder) ? null : Path.GetFullPath(albionFolder) + Path.DirectorySeparatorChar;
        Target? found = null;
        // Owned windows (dialogs, tool windows) are skipped: GetWindow(GW_OWNER) names an owner.
        EnumWindows((window, _) =>
        {
            if (!IsWindowVisible(window) || IsIconic(window) || GetWindow(window, 4) != 0) return true;
            GetWindowThreadProcessId(window, out var processId);
            if (!IsGame(processId, folder)) return true;
            found = new Target(window, processId);
            // Returning false stops the enumeration at the first match. The result of EnumWindows
            // is ignored because found carries the answer.
            return false;
        }, 0);
        return found;
    }

    /// <summary>
    /// A process that has exited, or whose main module can't be read, counts as not the game
    /// instead of failing the search.
    /// </summary>
    private static bool IsGame(int processId, string? folder)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            var path = process.MainModule?.FileName;
            return path is not null && string.Equals(Path.GetFileName(path), GameExecutable, StringComparison.OrdinalIgnoreCase)
                && (folder is null || path.StartsWith(folder, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception) { return false; }
    }
}
