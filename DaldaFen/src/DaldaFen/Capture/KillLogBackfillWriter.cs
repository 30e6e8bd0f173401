/*
 * Scans decoded entries for event code 149 whose parameter "1" holds a JSON body and checks killer
 * and victim names against the main player case-insensitively. The first match is turned into an
 * anonymous evidence object with capture time, event time and, for each participant, the name,
 * average item power and equipment array. That object is serialized with the caller's options to a
 * temporary file, which is then moved over the output path. Accept returns true once it has
 * written and false when no entry matched.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace DaldaFen.Capture;

/// <summary>
/// Writes the first kill event that involves the main player to a JSON
/// evidence file.
/// </summary>
internal sealed class KillLogBackfillWriter
{
    private readonly string output;
    private readonly string mainPlayerName;
    private readonly JsonSerializerOptions json;

    public KillLogBackfillWriter(
        string output, string mainPlayerName, JsonSerializerOptions json)
    {
        this.output = output;
        this.mainPlayerName = mainPlayerName;
        this.json = json;
    }

    /// <summary>
    /// Stops at the first written event, so later entries in the same batch are never examined.
    /// Only JSON parse errors are caught, and file errors propagate to the caller.
    /// </summary>
    public bool Accept(Evidence row, IEnumerable<Decoded> entries)
    {
        foreach (var entry in entries)
            if (entry.Kind == "event" && entry.Code == 149 &&
                entry.P.GetValueOrDefault("1") is string body)
            {
                try
                {
                    using var parsed = JsonDocument.Parse(body);
                    var root = parsed.RootElement;
                    var killer = Text(root, "Killer");
                    var victim = Text(root, "Victim");
                    if (!string.Equals(killer, mainPlayerName, StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(victim, mainPlayerName, StringComparison.OrdinalIgnoreCase))
                        continue;
                    // The event's own TimeStamp is preferred; when it is missing or unparseable,
                    // the capture row's time is used instead.
                    var timestampUnixMs = ParseKillTimestamp(Text(root, "TimeStamp")) ??
                        row.TimestampUnixMs;
                    var evidence = new
                    {
                        schemaVersion = "1.2.0",
                        capturedAt = row.TimestampUnixMs,
                        timestampUnixMs,
                        eventTimeStamp = Text(root, "TimeStamp"),
                        killer = Participant(root, "Killer", "KillerAverageItemPower", "KillerEquipment"),
                        victim = Participant(root, "Victim", "VictimAverageItemPower", "VictimEquipment"),
                    };
                    // Creates the parent directory of the absolute output path so the write below
                    // cannot fail on a missing folder.
                    Directory.CreateDirectory(
                        Path.GetDirectoryName(Path.GetFullPath(output))!);
                    // Writing to a side file and then moving it over the output means the output
                    // path only ever receives fully written text.
                    var tempOutput = output + ".tmp";
                    File.WriteAllText(tempOutput,
                        JsonSerializer.Serialize(evidence, json));
                    File.Move(tempOutput, output, overwrite: true);
                    Console.Error.WriteLine(
                        $"capture: wrote kill evidence {killer ?? "?"} -> {victim ?? "?"} at {timestampUnixMs} ms");
                    return true;
                }
                catch (JsonException)
                {
                    // Ignore a malformed event only; later events may still form
                    // a valid payload.
                }
            }

        return false;
    }

    /// <summary>
    /// Elements are cloned because the JsonDocument is disposed when Accept's using scope ends, and
    /// clones stay readable after that. A missing or non-array field gives an empty list.
    /// </summary>
    private static object Participant(
        JsonElement root, string nameField, string powerField, string itemsField)
    {
        return new
        {
            name = Text(root, nameField),
            averageItemPower = Number(root, powerField),
            equipment = root.TryGetProperty(itemsField, out var items) &&
                items.ValueKind == JsonValueKind.Array
                ? items.EnumerateArray().Select(item => item.Clone()).ToArray()
                : Array.Empty<JsonElement>(),
        };
    }

    /// <summary>
    /// Returns null for a missing property or any non-string value, such as a number.
    /// </summary>
    private static string? Text(JsonElement root, string name)
    {
        return root.TryGetProperty(name, out var value) &&
            value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }

    /// <summary>
    /// Returns null for a missing property or any non-numeric value.
    /// </summary>
    private static double? Number(JsonElement root, string name)
    {
        return root.TryGetProperty(name, out var value) &&
            value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number) ? number : null;
    }

    /// <summary>
    /// A timestamp without an offset is assumed UTC, and one with an offset is converted to UTC.
    /// Null or unparseable text yields null.
    /// </summary>
    private static long? ParseKillTimestamp(string? value)
    {
        return DateTime.TryParse(value,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
            out var timestamp)
            ? new DateTimeOffset(timestamp).ToUnixTimeMilliseconds() : null;
    }
}
