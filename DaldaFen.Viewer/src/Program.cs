/*
 * Defines the viewer's saved data model: capture records that link a log file to its PvP fight
 * videos, the fight index summaries built for those fights, kill-log and map context, and the user
 * settings with a store that reads and writes them as JSON. CaptureRecord.HasFreshFightDetails
 * checks whether cached fight details still match the log on disk and the current review engine.
 * Settings reads fall back to defaults on any failure. Writes go to a temporary file that then
 * replaces the target.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Text.Json;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using DaldaFen.FightCore;
using DaldaFen.IconCore;

namespace DaldaFen.Viewer;

sealed class CaptureRecord
{
    public string Id { get; set; } = "";
    public string Status { get; set; } = "completed";
    public string LogPath { get; set; } = "";
    public string RecordingsRoot { get; set; } = "";
    public long StartedAtUnixMs { get; set; }
    public long? EndedAtUnixMs { get; set; }
    public string? PlayerName { get; set; }
    public long? LocalEntityId { get; set; }
    public string? Server { get; set; }
    public bool PvpManifestIndexed { get; set; }
    public string? FightDetailsLogPath { get; set; }
    public long? FightDetailsLogLength { get; set; }
    public long? FightDetailsLogWriteTicks { get; set; }
    public string? FightDetailsEngineVersion { get; set; }

    /// <summary>
    /// Fresh only when every check passes: the file exists, the engine version is the same, and the
    /// stored full path, length and UTC write ticks all match. Each PvP video must also have a
    /// detail with the same start time and a non-null PlayerBuild. If the log grew by one byte, the
    /// length differs and the result is false. With no PvP videos, the All check passes. Any
    /// exception, such as an invalid path, gives false.
    /// </summary>
    public bool HasFreshFightDetails(string? logPath = null)
    {
        try
        {
            // An explicit logPath replaces LogPath. FullName is compared, so a relative path is
            // resolved against the current directory before the match.
            var info = new FileInfo(logPath ?? LogPath);
            return info.Exists
                && FightDetailsEngineVersion == FightReviewEngine.Version
                && FightDetailsLogPath == info.FullName
                && FightDetailsLogLength == info.Length
                && FightDetailsLogWriteTicks == info.LastWriteTimeUtc.Ticks
                && PvpVideos.All(fight => FightIndexDetails.Any(detail =>
                    detail.StartedAtUnixMs == fight.StartedAtUnixMs &&
                    detail.PlayerBuild is not null));
        }
        catch { return false; }
    }

    public string ProbePath { get; set; } = "";
    public string ManifestPath { get; set; } = "";
    /// <summary>
    /// Ignored by the serializer, so after loading from JSON this list stays empty until code fills
    /// it again.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public List<PvpVideoInfo> PvpVideos { get; set; } = [];
    public List<string> VideoPaths { get; set; } = [];
    public List<long> DeletedFightStarts { get; set; } = [];
    public List<ManualItemPowerOverride> ManualItemPowerOverrides { get; set; } = [];
    /// <summary>
    /// Like PvpVideos, this is never saved, so freshness checks on a freshly loaded record see no
    /// details and fail unless they are rebuilt.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public List<FightIndexDetails> FightIndexDetails { get; set; } = [];
    public LocalPlayerLoadoutInfo? LocalPlayerLoadout { get; set; }
    /// <summary>
    /// A null PlayerName shows "Awaiting login". A blank Server makes ServerRegion.Display return
    /// null, which shows "server pending". A known address prefix shows its region name.
    /// </summary>
    public string Display => $"{DateTimeOffset.FromUnixTimeMilliseconds(StartedAtUnixMs).ToLocalTime():yyyy-MM-dd HH:mm} — {PlayerName ?? "Awaiting login"} — {ServerRegion.Display(Server) ?? "server pending"} — {Status}";
}

/// <summary>
/// Keyed by the fight's start time and a player name. It holds an item power entered by hand for
/// that player in that fight.
/// </summary>
sealed class ManualItemPowerOverride
{
    public long FightStartedAtUnixMs { get; set; }
    public string PlayerName { get; set; } = "";
    public double ItemPower { get; set; }
}

sealed record PvpFightIndexEntry(CaptureRecord Record, PvpVideoInfo Fight, FightIndexDetails Details);
sealed record PersistedPvp(CaptureRecord Capture, PvpVideoInfo Fight, FightIndexDetails Details);
sealed class FightIndexDetails
{
    public long StartedAtUnixMs { get; set; }
    public string Result { get; set; } = "Observed PvP";
    public string OpponentNames { get; set; } = "Unknown";
    public string PlayerWeaponAndIp { get; set; } = "—";
    public string OpponentWeaponAndIp { get; set; } = "—";
    public FightIndexBuild? PlayerBuild { get; set; }
    public List<FightIndexBuild> OpponentBuilds { get; set; } = [];
}
/// <summary>
/// Every part is optional. Estimated marks item power that was inferred rather than read.
/// </summary>
sealed record FightIndexBuild(string? IconKey = null, string? WeaponName = null, int? Quality = null, double? ItemPower = null, bool Estimated = false);
/// <summary>
/// Null or whitespace returns null. Three fixed address prefixes, matched ordinally, map to region
/// names. Any other value is returned unchanged, so an unknown server shows its raw text.
/// </summary>
static class ServerRegion { public static string? Display(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.StartsWith("5.188.125.", StringComparison.Ordinal) ? "Americas" : value.StartsWith("5.45.187.", StringComparison.Ordinal) ? "Asia" : value.StartsWith("193.169.238.", StringComparison.Ordinal) ? "Europe" : value; }

sealed class LocalPlayerLoadoutInfo
{
    public long EntityId { get; set; }
    public string? PlayerName { get; set; }
    public string? Server { get; set; }
    /// <summary>
    /// Kept as raw JsonElement values, so their shape is not checked when the record is loaded.
    /// </summary>
    public List<JsonElement> Equipment { get; set; } = [];
    public List<JsonElement> SelectedSkills { get; set; } = [];
}

sealed class PvpVideoInfo
{
    public long StartedAtUnixMs { get; set; }
    public long? EndedAtUnixMs { get; set; }
    public long? LocalEntityId { get; set; }
    public string? CompletionReason { get; set; }
    public string Path { get; set; } = "";
    public List<long> EnemyEntityIds { get; set; } = [];
    public List<long> AllyEntityIds { get; set; } = [];
    public MapContextInfo? MapContext { get; set; }
    public List<PvpVideoSegmentInfo> Segments { get; set; } = [];
    public KillLogBackfillInfo? KillLogBackfill { get; set; }
}
sealed class PvpVideoSegmentInfo
{
    public string Path { get; set; } = "";
    public long StartedAtUnixMs { get; set; }
    public long EndedAtUnixMs { get; set; }
    public string? TimestampSource { get; set; }
    public double? MediaOffsetMs { get; set; }
    public double? MediaDurationMs { get; set; }
}

sealed class KillLogBackfillInfo
{
    public long CapturedAtUnixMs { get; set; }
    public long KillTimestampUnixMs { get; set; }
    public string? MapName { get; set; }
    public KillLogParticipant Killer { get; set; } = new();
    public KillLogParticipant Victim { get; set; } = new();
}

sealed class KillLogParticipant
{
    public string? Name { get; set; }
    public double? ItemPower { get; set; }
    public List<JsonElement> Equipment { get; set; } = [];
}

sealed class MapContextInfo
{
    public string ClusterIndex { get; set; } = "";
    public string MapName { get; set; } = "Unknown map";
    public int? Tier { get; set; }
    public string Zone { get; set; } = "Unknown";
    public string? WorldType { get; set; }
    public string? MapFile { get; set; }
}

sealed class DaldaFenSettingsStore
{
    /// <summary>
    /// A fixed file in the per-user local application data folder, shared by every instance of the
    /// store.
    /// </summary>
    readonly string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Albion Smart PvP", "settings.json");
    /// <summary>
    /// Web defaults give camelCase names on write and case-insensitive matching on read. The output
    /// is indented for readability.
    /// </summary>
    readonly JsonSerializerOptions json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>
    /// A missing file, malformed JSON, or a JSON null literal all yield a new object with default
    /// values.
    /// </summary>
    public DaldaFenUserSettings Read()
    {
        try
        {
            if (!File.Exists(path)) return new();
            return JsonSerializer.Deserialize<DaldaFenUserSettings>(File.ReadAllText(path), json) ?? new();
        }
        catch { return new(); }
    }
    /// <summary>
    /// Swallows every failure. Callers that must report a failed save use WriteChecked, which lets
    /// exceptions propagate.
    /// </summary>
    public void Write(DaldaFenUserSettings value)
    {
        try { WriteChecked(value); }
        catch { }
    }
    public void WriteChecked(DaldaFenUserSettings value)
    {
        // The folder may not exist on first run. The path is built by Path.Combine, so the
        // directory name is never null here.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Serialization runs before anything is written, and the Move happens only after a full
        // write. A failure therefore leaves the previous settings file intact. A leftover .tmp
        // file is overwritten on the next save.
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(value, json));
        File.Move(temporary, path, overwrite: true);
    }
}
sealed class DaldaFenUserSettings
{
    public string Language { get; set; } = "en";
    public bool HideNames { get; set; } = false;
    public string? PlayerNamePrivacy { get; set; }
    [System.Text.Json.Serialization.JsonIgnore]
    public string EffectiveNamePrivacy => PlayerNamePrivacy ?? (HideNames ? "all" : "none");
    public int VideoFps { get; set; } = 60;
    public int VideoHeight { get; set; } = 1080;
    public bool VideoAudio { get; set; } = true;
    public bool PredictiveVideo { get; set; } = true;
    public string UpdateMode { get; set; } = "automatic";
    public string VideoStartTrigger { get; set; } = "enemy";
    public string VideoStartUnixMs { get; set; } = "";
    public double PlaybackSpeed { get; set; } = 1;
    public int PrePvpSeconds { get; set; } = 3;
    public int PostPvpSeconds { get; set; } = 3;
    /// <summary>
    /// Only the listed second counts are accepted. Any other value, such as 0 or 7, becomes 3.
    /// </summary>
    internal static int ValidVideoPadding(int seconds)
        => seconds is 1 or 3 or 5 or 10 or 15 or 30 ? seconds : 3;
    public bool KeepDisengagement { get; set; } = true;
    public string VideoTempFolder { get; set; } = "";
    public bool UseRamVideoBuffer { get; set; } = true;
    public int RamVideoBufferMiB { get; set; } = 64;
    [System.Text.Json.Serialization.JsonIgnore]
    public int EffectiveVideoRamMiB => !UseRamVideoBuffer ? 0 : RamVideoBufferMiB is 32 or 64 or 128 or 256 or 512 or 1024 ? RamVideoBufferMiB : 64;
    public string AlbionFolder { get; set; } = "";
    public string RecordingsFolder { get; set; } = "";
    public bool RecordVideo { get; set; } = true;
    public bool RecordPvpVideo { get; set; } = true;
    public bool AbstractPvp { get; set; }
    public bool FilterPlayerShowup { get; set; }
    public bool FilterPlayers { get; set; }
    public bool FilterWorld { get; set; }
    public bool FilterUnknown { get; set; }
    public bool FilterPvp { get; set; } = true;
    public bool FilterPlayerCombat { get; set; } = true;
    public bool FilterCombat { get; set; } = true;
    public bool FilterCastFinished { get; set; } = true;
    public string CaptureBackend { get; set; } = "native";
    public string? SelectedCaptureId { get; set; }
}
/// <summary>
/// A single fixed address for analysis requests, built once when the type is first used.
/// </summary>
static class CoachEndpoint
{
    public static readonly Uri Analyze = new("https://coach-service.example/smart-coach");
}
/// <summary>
/// Links mentioned text to an internal name. Kind defaults to "item" when the caller omits it.
/// </summary>
sealed record CoachEquipmentMention(string Text, string InternalName, string Kind = "item");
