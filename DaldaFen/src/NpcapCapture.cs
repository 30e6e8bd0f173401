using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

internal static class NpcapCapture
{
    private const int ErrorBufferLength = 256, DltNull = 0, DltEn10Mb = 1, DltRaw = 101;

    [StructLayout(LayoutKind.Sequential)] private struct PcapIf { public nint Next, Name, Description, Addresses; public uint Flags; }
    [StructLayout(LayoutKind.Sequential)] private struct PcapHeader { public int Seconds, Microseconds; public uint CapturedLength, Length; }
    [DllImport("wpcap.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    private static extern int pcap_findalldevs(out nint devices, StringBuilder error);
    [DllImport("wpcap.dll", CallingConvention = CallingConvention.Cdecl)] private static extern void pcap_freealldevs(nint devices);
    [DllImport("wpcap.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    private static extern nint pcap_open_live(string device, int snapLength, int promiscuous, int timeoutMilliseconds, StringBuilder error);
    [DllImport("wpcap.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int pcap_next_ex(nint handle, out nint header, out nint packet);
    [DllImport("wpcap.dll", CallingConvention = CallingConvention.Cdecl)] private static extern int pcap_datalink(nint handle);
    [DllImport("wpcap.dll", CallingConvention = CallingConvention.Cdecl)] private static extern nint pcap_geterr(nint handle);
    [DllImport("wpcap.dll", CallingConvention = CallingConvention.Cdecl)] private static extern void pcap_close(nint handle);

    public static async Task RunAsync(Action<IPAddress, IPAddress, ushort, ushort, byte[], long?> accept, CancellationToken token)
    {
        var error = new StringBuilder(ErrorBufferLength);
        if (pcap_findalldevs(out var devices, error) != 0) throw new InvalidOperationException(Error(error));
        if (devices == nint.Zero) throw new InvalidOperationException("Npcap did not report any capture device.");
        var handles = new List<nint>();
        try
        {
            // One live handle is opened per device, so traffic is read from every interface; a
            // device that will not open is logged and skipped.
            for (var cursor = devices; cursor != nint.Zero; cursor = Marshal.PtrToStructure<PcapIf>(cursor).Next)
            {
                var name = Marshal.PtrToStringAnsi(Marshal.PtrToStructure<PcapIf>(cursor).Name);
                if (string.IsNullOrWhiteSpace(name)) continue;
                error.Clear();
                var handle = pcap_open_live(name, 65535, 1, 250, error);
                if (handle == nint.Zero) { Console.Error.WriteLine("Npcap interface skipped " + name + ": " + Error(error)); continue; }
                handles.Add(handle);
            }
            if (handles.Count == 0) throw new InvalidOperationException("Npcap could not open any network interface.");
            Console.Error.WriteLine("A capture reader was attached to " + handles.Count + " Npcap network interfaces.");
            // Each interface gets its own blocking reader, and the 250 ms read timeout lets each
            // loop notice cancellation.
            await Task.WhenAll(handles.Select(handle => Task.Run(() => ReceiveLoop(handle, accept, token), token)));
        }
        finally { foreach (var handle in handles) try { pcap_close(handle); } catch { } pcap_freealldevs(devices); }
    }

    private static void ReceiveLoop(nint handle, Action<IPAddress, IPAddress, ushort, ushort, byte[], long?> accept, CancellationToken token)
    {
        var dataLink = pcap_datalink(handle);
        while (!token.IsCancellationRequested)
        {
            var result = pcap_next_ex(handle, out var header, out var packet);
            // A result of 0 is a read timeout and -2 has no packet to return, so both just loop
            // again; any other negative result stops this interface's reader.
            if (result == 0 || result == -2) continue;
            if (result < 0) { Console.Error.WriteLine("Npcap capture stopped: " + PtrError(handle)); return; }
            var meta = Marshal.PtrToStructure<PcapHeader>(header);
            var captured = meta.CapturedLength;
            // 28 bytes is the smallest IPv4 header plus UDP header; larger captures than the
            // 65535-byte snap length are skipped.
            if (captured < 28 || captured > 65535) continue;
            var packetBytes = new byte[(int)captured];
            Marshal.Copy(packet, packetBytes, 0, packetBytes.Length);
            if (!TryIPv4(dataLink, packetBytes, out var ip) || !TryUdp(ip, out var source, out var destination, out var sourcePort, out var destinationPort, out var udp)) continue;
            if (!IsAlbion(sourcePort, destinationPort)) continue;
            accept(source, destination, sourcePort, destinationPort, udp, PacketTimestampUnixMicroseconds(meta.Seconds, meta.Microseconds));
        }
    }

    /// <summary>
    /// A timestamp is given only with positive seconds and microseconds inside one second, else
    /// null; for example 2 s and 5 µs give 2,000,005.
    /// </summary>
    internal static long? PacketTimestampUnixMicroseconds(int seconds, int microseconds) => seconds <= 0 || microseconds is < 0 or >= 1_000_000 ? null : (long)seconds * 1_000_000 + microseconds;

    private static bool TryIPv4(int dataLink, byte[] packet, out ReadOnlySpan<byte> ip)
    {
        ip = default;
        if (dataLink == DltRaw) { ip = packet; return true; }
        if (dataLink == DltNull)
        {
            if (packet.Length < 4) return false;
            // The null link type puts a 4-byte address family before the IP header.
            ip = packet.AsSpan(4);
            return true;
        }
        if (dataLink != DltEn10Mb || packet.Length < 14) return false;
        var offset = 14;
        var type = (packet[12] << 8) | packet[13];
        // VLAN tags (0x8100 and 0x88A8) are skipped 4 bytes at a time, allowing stacked tags
        // before the inner EtherType.
        while (type is 0x8100 or 0x88A8) { if (packet.Length < offset + 4) return false; type = (packet[offset + 2] << 8) | packet[offset + 3]; offset += 4; }
        if (type != 0x0800 || packet.Length <= offset) return false;
        ip = packet.AsSpan(offset);
        return true;
    }

    internal static bool TryUdp(ReadOnlySpan<byte> ip, out IPAddress source, out IPAddress destination, out ushort sourcePort, out ushort destinationPort, out byte[] payload)
    {
        source = destination = IPAddress.None; sourcePort = destinationPort = 0; payload = [];
        // Only IPv4 packets with protocol 17 (UDP) pass.
        if (ip.Length < 28 || ip[0] >> 4 != 4 || ip[9] != 17) return false;
        var ihl = (ip[0] & 0x0F) * 4;
        if (ihl < 20 || ip.Length < ihl + 8) return false;
        var udp = ip[ihl..];
        var length = (udp[4] << 8) | udp[5];
        // The UDP length field sets the payload end, so trailing link padding is left out.
        if (length < 8 || udp.Length < length) return false;
        source = new IPAddress(ip.Slice(12, 4));
        destination = new IPAddress(ip.Slice(16, 4));
        sourcePort = (ushort)((udp[0] << 8) | udp[1]);
        destinationPort = (ushort)((udp[2] << 8) | udp[3]);
        payload = udp[8..length].ToArray();
        return true;
    }

    /// <summary>
    /// A packet matches when either port is 5055, 5056 or 5058, covering both directions.
    /// </summary>
    internal static bool IsAlbion(ushort source, ushort destination) => source == 5055 || source == 5056 || source == 5058 || destination == 5055 || destination == 5056 || destination == 5058;
    private static string Error(StringBuilder error) => error.Length == 0 ? "The Npcap function failed." : error.ToString();
    private static string PtrError(nint handle) => Marshal.PtrToStringAnsi(pcap_geterr(handle)) ?? "The Npcap function failed.";
}
