/*
 * Holds one PvP recording's metadata: file path, start and end times, enemy and ally entity ids,
 * map context and a list of video segments. Most properties have setters, so the record can be
 * filled in after construction. JsonIgnore keeps VideoRounds and VideoLeadStartMs out of JSON, so
 * they exist only at runtime.
 */
namespace DaldaFen.PvPVideo;

using System.Text.Json.Serialization;
using DaldaFen.FragmentVideo;

internal sealed class PvpVideoRecord(
    string path,
    long startedAtUnixMs,
    List<long> enemyEntityIds,
    long? localEntityId,
    MapContext? mapContext = null)
{
    public string Path { get; set; } = path;
    public long StartedAtUnixMs { get; set; } = startedAtUnixMs;

    // 영상 첫 프레임의 타임스탬프
    public long? VideoStartedAtUnixMs { get; set; }

    // VideoStartedAtUnixMs - StartedAtUnixMs.
    public long? VideoStartDelayMs => VideoStartedAtUnixMs is { } v
        ? v - StartedAtUnixMs
        : null;

    public long? EndedAtUnixMs { get; set; }
    /// <summary>
    /// The getter returns the same list instance that was passed to the constructor, so adding to
    /// either one changes the other.
    /// </summary>
    public List<long> EnemyEntityIds { get; } = enemyEntityIds;
    public List<long> AllyEntityIds { get; set; } = [];
    public long? LocalEntityId { get; } = localEntityId;
    public string? CompletionReason { get; set; }

    // 영상 런타임 메타.
    public MapContext? MapContext { get; } = mapContext;
    public long MapEpoch { get; set; }

    // 영상 세그먼트별 경로+시간.
    public List<PvpVideoSegment> Segments { get; } = [];

    // PvP 판정 구간별 영상 상대 시간.
    // JSON 비직렬화.
    [JsonIgnore]
    internal List<TimeRange> VideoRounds { get; } = [];

    // JSON 비직렬화 (VideoRounds와 동일 정책).
    [JsonIgnore]
    internal long? VideoLeadStartMs { get; init; }
}

/// <summary>
/// TimestampSource falls back to the literal "unknown", and the media offset and duration stay null
/// unless they are supplied.
/// </summary>
internal record PvpVideoSegment(
    string Path,
    long StartedAtUnixMs,
    long EndedAtUnixMs,
    string TimestampSource = "unknown",
    double? MediaOffsetMs = null,
    double? MediaDurationMs = null);
