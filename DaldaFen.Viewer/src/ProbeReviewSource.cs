/*
 * Checks whether a processed log already uses the current schema. If it does not, runs the capture
 * core executable on a probe file to write a fresh log to a separate cache path.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using DaldaFen.FightCore;

namespace DaldaFen.Viewer;

internal static class ProbeReviewSource
{
    /// <summary>
    /// Only the first line is read, as a JSON header. A missing file, an empty file or bad JSON
    /// throws and gives false.
    /// </summary>
    public static bool IsCurrent(string path)
    {
        try
        {
            using var reader = new StreamReader(path);
            using var document = JsonDocument.Parse(reader.ReadLine() ?? "");
            return document.RootElement.TryGetProperty("format", out var format) &&
                format.GetString() == "albion-smart-pvp.processed-log/v1" &&
                document.RootElement.TryGetProperty("schemaVersion", out var version) &&
                version.TryGetInt32(out var value) && value == ProcessedLogSchema.Version;
        }
        catch { return false; }
    }
    /// <summary>
    /// Example: "fight.jsonl" becomes "fight.jsonl.schema-2.jsonl".
    /// </summary>
    public static string CachePath(string original) => original + ".schema-2.jsonl";
    public static ProcessStartInfo CreateStartInfo(string executable, string probe, string output, string albionFolder)
    {
        var startInfo = new ProcessStartInfo(executable) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true };
        startInfo.ArgumentList.Add("--capture-core"); startInfo.ArgumentList.Add("--reprocess-probe");
        startInfo.ArgumentList.Add(probe); startInfo.ArgumentList.Add("--output"); startInfo.ArgumentList.Add(output);
        // The folder arguments are added only when a folder is given.
        if (!string.IsNullOrWhiteSpace(albionFolder)) { startInfo.ArgumentList.Add("--albion-folder"); startInfo.ArgumentList.Add(albionFolder); }
        return startInfo;
    }
    public static async Task ReplayAsync(string executable, string probe, string output, string albionFolder, CancellationToken cancellationToken)
    {
        // Process.Start returns null when no process was started, and that case is turned into an
        // IOException.
        using var process = Process.Start(CreateStartInfo(executable, probe, output, albionFolder)) ?? throw new IOException("Capture core could not be started.");
        // Both redirected streams start draining before the wait, so the child process cannot
        // stall on a full output pipe.
        var stderr = process.StandardError.ReadToEndAsync(); var stdout = process.StandardOutput.ReadToEndAsync();
        try { await process.WaitForExitAsync(cancellationToken); }
        catch (OperationCanceledException) { try { process.Kill(true); } catch (InvalidOperationException) { } await process.WaitForExitAsync(); throw; }
        var error = await stderr; await stdout;
        // A non-zero exit code or a missing output file counts as failure, and the stderr text
        // goes into the message.
        if (process.ExitCode != 0 || !File.Exists(output)) throw new IOException($"Probe replay failed (exit {process.ExitCode}): {error}");
    }
}
