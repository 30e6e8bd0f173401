/*
 * Turns each PvP marker of a capture record into a summary row of result, opponent names and
 * weapon and item-power labels. The fight log is read once and shared by all markers; each marker
 * gets a fight review over its own time window, and its players feed the row's build details.
 * Markers without a local entity id become placeholder rows.
 */
using System.Globalization;
using System.Text.Json;
using DaldaFen.FightCore;

namespace DaldaFen.Viewer;

internal static class FightIndexMetadataResolver
{
    public static List<FightIndexDetails> Resolve(CaptureRecord record, CancellationToken cancellationToken, string? logPath = null)
    {
        // An explicit logPath overrides the record's own path.
        var log = FightLog.ReadFile(logPath ?? record.LogPath, cancellationToken);
        var rows = new List<FightIndexDetails>();
        foreach (var marker in record.PvpVideos)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (marker.LocalEntityId is not { } localId)
            {
                rows.Add(new FightIndexDetails { StartedAtUnixMs = marker.StartedAtUnixMs, Result = "Observed PvP", OpponentNames = "Unknown", PlayerBuild = new(null, null, null, null, false) });
                continue;
            }
            // Falls back to the record's end, then to the start, giving a zero-length window.
            var end = marker.EndedAtUnixMs ?? record.EndedAtUnixMs ?? marker.StartedAtUnixMs;
            var report = FightReviewEngine.Build(log, new FightWindow(marker.StartedAtUnixMs, end, localId, marker.AllyEntityIds.ToArray(), marker.CompletionReason ?? "unknown"));
            var players = report.Players.ToDictionary(player => player.EntityId);
            // Players missing from the report show as "#id".
            string Name(long id) => players.GetValueOrDefault(id)?.Name ?? $"#{id}";
            // Takes the main-hand entry from the equipment JSON. If none exists, the default
            // element is not an object, so name and quality come back null. The estimate flag is
            // true only for the "local_calculated_estimate" source.
            FightIndexBuild Build(long id)
            {
                if (!players.TryGetValue(id, out var player)) return new(null, null, null, null, false);
                var weapon = player.Equipment.FirstOrDefault(item => JsonString(item, "slot") == "mainHand");
                var name = JsonString(weapon, "internalName");
                return new(name, JsonString(weapon, "englishName") ?? name, weapon.ValueKind == JsonValueKind.Object && weapon.TryGetProperty("quality", out var quality) && quality.ValueKind == JsonValueKind.Number && quality.TryGetInt32(out var q) ? q : null, player.ItemPower, player.ItemPowerEvidence?.Source == "local_calculated_estimate");
            }
            var player = Build(localId);
            // Sorted by display name like OpponentNames, so both joined lists line up.
            var opponents = report.OpponentIds.OrderBy(Name).Select(Build).ToList();
            rows.Add(new FightIndexDetails
            {
                StartedAtUnixMs = marker.StartedAtUnixMs,
                Result = report.Result,
                OpponentNames = report.OpponentIds.Length == 0 ? "Unknown" : string.Join(" · ", report.OpponentIds.OrderBy(Name).Select(Name)),
                PlayerWeaponAndIp = Label(player),
                OpponentWeaponAndIp = opponents.Count == 0 ? "—" : string.Join(" · ", opponents.Select(Label)),
                PlayerBuild = player,
                OpponentBuilds = opponents
            });
        }
        return rows;
    }

    /// <summary>
    /// Returns null unless the value is an object whose key holds a JSON string.
    /// </summary>
    private static string? JsonString(JsonElement value, string key) => value.ValueKind == JsonValueKind.Object && value.TryGetProperty(key, out var text) && text.ValueKind == JsonValueKind.String ? text.GetString() : null;
    /// <summary>
    /// Item power is floored and grouped with invariant separators: weapon "X" at 1234.7 gives "X ·
    /// 1,234 IP"; without item power only the name, or "—", is shown.
    /// </summary>
    private static string Label(FightIndexBuild build) => build.ItemPower is { } ip ? $"{build.WeaponName ?? "—"} · {Math.Floor(ip).ToString("N0", CultureInfo.InvariantCulture)} IP" : build.WeaponName ?? "—";
}
