/*
 * Saves and reloads the coach analysis for a fight in a JSON file next to its recording. PathFor
 * names the file after the fight start time. Write stores the analysis with a format tag and a
 * hash of the request. Read returns the analysis text only when the file has the expected shape.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DaldaFen.Viewer;

// Cache the report so a reopened fight does not need a new request. Keep it beside the recording.
internal static class CoachReportCache
{
    private const string Format = "albion-smart-pvp.coach-report/v13";

    /// <summary>
    /// Example: a start time of 123 gives coach-123.json in the log file's folder.
    /// </summary>
    public static string PathFor(CaptureRecord record, long fightStartedAtUnixMs)
        => Path.Combine(Path.GetDirectoryName(record.LogPath) ?? throw new InvalidOperationException("Recording has no folder."),
            $"coach-{fightStartedAtUnixMs}.json");

    public static string? Read(string path)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            var root = document.RootElement;
            var analysis = root.GetProperty("analysis");
            var format = root.GetProperty("format").GetString();
            // Any version after the prefix is accepted. The analysis must be an object with a
            // dimensions array, otherwise the result is null.
            return format?.StartsWith("albion-smart-pvp.coach-report/", StringComparison.Ordinal) == true
                && analysis.ValueKind == JsonValueKind.Object && analysis.TryGetProperty("dimensions", out var dimensions)
                && dimensions.ValueKind == JsonValueKind.Array ? analysis.GetRawText() : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or KeyNotFoundException or InvalidOperationException) { return null; }
    }

    public static void Write(string path, string requestJson, JsonElement analysis)
    {
        if (analysis.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Smart Coach returned no analysis object.");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A unique temp name keeps concurrent writes to the same report from colliding.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(new { format = Format, request = Hash(requestJson), analysis }));
            File.Move(temporary, path, true);
        }
        finally
        {
            // Removes the temp file when serializing or moving failed; after a successful move it
            // no longer exists.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    private static string Hash(string requestJson)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(requestJson)));
    }
}
