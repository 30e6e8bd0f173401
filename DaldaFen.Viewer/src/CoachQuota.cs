/*
 * Holds the coach usage quota from a service response and rejects any response outside the
 * expected ranges.
 */
using System.Text.Json;

namespace DaldaFen.Viewer;

internal sealed record CoachQuota(int Remaining, int Total, int IpRemaining, long ResetAt, string? BlockedBy)
{
    /// <summary>
    /// Exhausted when either counter reaches zero, or when a block is reported even though counts
    /// remain.
    /// </summary>
    public bool Exhausted => Remaining <= 0 || IpRemaining <= 0 || BlockedBy is "ip" or "computer";
    public static CoachQuota Parse(JsonElement value)
    {
        // Web defaults match camelCase JSON names without regard to case.
        var quota = JsonSerializer.Deserialize<CoachQuota>(value.GetRawText(), new JsonSerializerOptions(JsonSerializerDefaults.Web))
            ?? throw new InvalidDataException("Invalid quota response.");
        if (quota.Total != 3 || quota.Remaining < 0 || quota.Remaining > quota.Total
            || quota.IpRemaining < 0 || quota.IpRemaining > 30
            || quota.ResetAt <= 0 || quota.ResetAt > DateTimeOffset.MaxValue.ToUnixTimeMilliseconds()
            || quota.BlockedBy is not (null or "computer" or "ip"))
            throw new InvalidDataException("Invalid quota response.");
        return quota;
    }
}
