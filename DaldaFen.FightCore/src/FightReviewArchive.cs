using System.Text.Json;

namespace DaldaFen.FightCore;

/// <summary>
/// The reviews built after a capture, stored beside the log as "&lt;log&gt;.fights.json". Reviews
/// from another engine version are not trusted and read as missing.
/// </summary>
public static class FightReviewArchive
{
    static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    record Archive(string EngineVersion, FightReview[] Reviews);

    static string PathFor(string logPath) => logPath + ".fights.json";

    public static void Write(string logPath, FightReview[] reviews)
    {
        var path = PathFor(logPath);
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(new Archive(FightReviewEngine.Version, reviews), Options));
        File.Move(temporary, path, true);
    }

    public static FightReview[]? Read(string logPath)
    {
        try
        {
            var archive = JsonSerializer.Deserialize<Archive>(File.ReadAllText(PathFor(logPath)), Options);
            return archive?.EngineVersion == FightReviewEngine.Version && archive.Reviews is { } reviews && reviews.All(review => review?.EngineVersion == FightReviewEngine.Version) ? reviews : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException) { return null; }
    }
}
