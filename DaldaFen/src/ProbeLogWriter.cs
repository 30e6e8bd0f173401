/*
 * Appends captured datagrams and their decoded contents to a file as JSON lines. Each Accept
 * writes one "datagram" line and then one "semantics" line per decoded entry, all under a lock so
 * lines from concurrent callers do not interleave; Dispose takes the same lock.
 */
using System.Text.Json;

internal sealed class ProbeLogWriter : IDisposable
{
    private readonly StreamWriter writer;
    private readonly JsonSerializerOptions json;
    private readonly object gate = new();
    public ProbeLogWriter(string path, JsonSerializerOptions json)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Append mode with ReadWrite sharing lets other processes read the log while it grows, and
        // AutoFlush pushes each line out as soon as it is written.
        writer = new(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
        this.json = json;
    }

    public void Accept(Evidence row, IReadOnlyList<Decoded>? decodedEntries = null)
    {
        lock (gate)
        {
            writer.WriteLine(JsonSerializer.Serialize(new
            {
                kind = "datagram",
                observedAt = row.CapturedAt.ToUnixTimeMilliseconds(),
                packetTimestampUnixMicroseconds = row.PacketTimestampUnixMicroseconds,
                capturedMonotonicTicks = row.CapturedMonotonicTicks,
                capturedMonotonicFrequency = row.CapturedMonotonicFrequency,
                direction = row.Direction,
                source = row.Source,
                destination = row.Destination,
                sourcePort = row.SourcePort,
                destinationPort = row.DestinationPort,
                photonHeader = row.PhotonHeader,
                encryptedHint = row.EncryptedHint,
                commandHint = row.CommandHint,
                payloadBytes = row.PayloadBytes,
                payloadBase64 = row.PayloadBase64
            }, json));
            // Without supplied entries the payload is decoded again from its Base64 text; events
            // get the label "event", other kinds the label for their code, and observedAt here
            // comes from TimestampUnixMs.
            foreach (var item in decodedEntries ?? PhotonEvents.Decode(Convert.FromBase64String(row.PayloadBase64)))
                writer.WriteLine(JsonSerializer.Serialize(new { kind = "semantics", observedAt = row.TimestampUnixMs, direction = row.Direction, source = row.Source, destination = row.Destination, entityKind = item.Kind, code = item.Code, label = item.Kind == "event" ? "event" : PhotonEvents.Label(item.Code), properties = item.P }, json));
        }
    }

    /// <summary>
    /// Taking the gate makes disposal wait for any Accept already writing.
    /// </summary>
    public void Dispose() { lock (gate) writer.Dispose(); }
}
