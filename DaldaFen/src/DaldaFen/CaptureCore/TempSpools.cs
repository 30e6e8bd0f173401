namespace DaldaFen.CaptureCore;

/// <summary>
/// The names of the predictive recorder's private spool folders in the temp root, and the marker
/// that proves a folder is one of them, so that only such folders are ever cleaned up.
/// </summary>
internal static class TempSpools
{
    public const string Prefix = "daldafen-spool-";
    public const string Filter = Prefix + "*";
    public const string Marker = "spool.owner";
    public const string Content = "DaldaFen predictive video spool";
}
