/// <summary>
/// Wraps the local item-power readiness word ("other_character", "incomplete" or "ready") into
/// the stderr line a parent process reads.
/// </summary>
internal static class CaptureReadiness
{
    public const string Prefix = "[readiness] local_item_power=";
    public const string Suffix = "";
}
