using System.Net.NetworkInformation;
using System.Net.Sockets;

/// <summary>
/// Selects the capture source: the system's own capture or Npcap.
/// </summary>
internal enum CaptureBackend
{
    Native,
    Npcap
}

/// <summary>
/// Run mode: continuous logging, quick probe, or backfilling past data.
/// </summary>
internal enum CaptureMode
{
    Log,
    Probe,
    Backfill
}
