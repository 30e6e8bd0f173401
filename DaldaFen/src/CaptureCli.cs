using System.Net;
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

/// <summary>
/// The native backend: a raw IPv4 socket on one interface with receive-all (needs administrator
/// rights), passing the game's UDP traffic exactly as NpcapCapture filters it. Raw sockets carry
/// no packet time, so the capture time stands in.
/// </summary>
internal static class NativeCapture
{
    public static async Task RunAsync(string? interfaceName, Action<IPAddress, IPAddress, ushort, ushort, byte[], long?> accept, CancellationToken token)
    {
        var address = Adapters().Where(adapter => interfaceName is null || adapter.Name == interfaceName || adapter.Description == interfaceName || adapter.Addresses.Contains(interfaceName))
            .SelectMany(adapter => adapter.Addresses).Select(IPAddress.Parse).FirstOrDefault(candidate => candidate.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(candidate))
            ?? throw new InvalidOperationException("No IPv4 network interface matches " + (interfaceName ?? "the machine") + ".");
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Raw, ProtocolType.IP);
        socket.Bind(new IPEndPoint(address, 0));
        socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.HeaderIncluded, true);
        socket.IOControl(IOControlCode.ReceiveAll, BitConverter.GetBytes(1), new byte[4]);
        Console.Error.WriteLine("A raw capture socket was attached to " + address + ".");
        var buffer = new byte[65535];
        while (!token.IsCancellationRequested)
        {
            var read = await socket.ReceiveAsync(buffer, SocketFlags.None, token);
            if (NpcapCapture.TryUdp(buffer.AsSpan(0, read), out var source, out var destination, out var sourcePort, out var destinationPort, out var udp) && NpcapCapture.IsAlbion(sourcePort, destinationPort))
                accept(source, destination, sourcePort, destinationPort, udp, null);
        }
    }

    /// <summary>One Adapter per network interface of the machine, with its addresses.</summary>
    public static Adapter[] Adapters() => NetworkInterface.GetAllNetworkInterfaces()
        .Select(adapter => new Adapter(adapter.Name, adapter.Description, adapter.GetIPProperties().UnicastAddresses.Select(unicast => unicast.Address.ToString()).ToArray()))
        .ToArray();
}
