/*
 * Estimates per-connection round-trip times from captured packets by pairing inbound commands of
 * types 5, 6 and 8 with the outbound acknowledgements that answer them. Observe walks each
 * packet's commands, parks inbound sends in a pending table keyed by flow, channel and sequence,
 * and turns a matching acknowledgement into a smoothed per-flow sample. Estimate and
 * EstimateSource read that sample back for a later row, so at least three matched pairs must be
 * observed first. All time differences go through Clock, which yields null for timestamps from
 * different sources or frequencies.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;

internal sealed class PhotonRoundTripTracker
{
    /// <summary>
    /// Prefers the packet's microsecond capture time; otherwise uses monotonic ticks, but only when
    /// both ticks and frequency are positive, else there is no usable time.
    /// </summary>
    private static Clock? Timestamp(Evidence row)
    {
        if (row.PacketTimestampUnixMicroseconds is { } microseconds)
            return new(microseconds, 1_000_000, "capture");
        if (row.CapturedMonotonicTicks <= 0 || row.CapturedMonotonicFrequency <= 0)
            return null;
        return new(row.CapturedMonotonicTicks, row.CapturedMonotonicFrequency, "monotonic");
    }

    /// <summary>
    /// Inbound commands awaiting an acknowledgement; a second sighting of the same key marks the
    /// entry retransmitted rather than replacing it.
    /// </summary>
    private readonly Dictionary<(string Flow, byte Channel, uint Sequence), Sent> pending = new();
    /// <summary>
    /// One smoothed sample per flow key, updated on each accepted acknowledgement.
    /// </summary>
    private readonly Dictionary<string, Sample> estimates = new();

    public void Observe(Evidence row, byte[] packet)
    {
        // Rows without a timestamp, packets shorter than the 12-byte header, packets whose third
        // byte is 1, and other directions are ignored.
        if (Timestamp(row) is not { } timestamp
            || packet.Length < 12
            || packet[2] == 1
            || row.Direction is not PacketDirection.In and not PacketDirection.Out)
            return;
        var flow = Flow(row);
        // Commands start after the 12-byte header; the fourth header byte caps how many are read,
        // and each one advances by its own declared length.
        for (int offset = 12, command = 0, size = 0; command < packet[3] && offset + 12 <= packet.Length; offset += size, command++)
        {
            var type = packet[offset];
            var channel = packet[offset + 1];
            var length = BinaryPrimitives.ReadUInt32BigEndian(packet.AsSpan(offset + 4, 4));
            // A length below the 12-byte command header or running past the packet stops parsing,
            // since later offsets can't be trusted.
            if (length < 12 || length > packet.Length - offset)
                break;
            size = (int)length;
            if (row.Direction == PacketDirection.In
                && type is 5 or 6 or 8)
            {
                var sequence = BinaryPrimitives.ReadUInt32BigEndian(packet.AsSpan(offset + 8, 4));
                var sent = BinaryPrimitives.ReadUInt32BigEndian(packet.AsSpan(4, 4));
                var key = (flow, channel, sequence);
                if (pending.TryGetValue(key, out var previous))
                    pending[key] = previous with { Retransmitted = true };
                else
                    pending[key] = new(sent, timestamp, false);
                continue;
            }
            if (row.Direction == PacketDirection.Out
                && type == 1
                && length == 20)
            {
                var acknowledged = BinaryPrimitives.ReadUInt32BigEndian(packet.AsSpan(offset + 12, 4));
                var echoedSend = BinaryPrimitives.ReadUInt32BigEndian(packet.AsSpan(offset + 16, 4));
                // The sample is accepted only if the acknowledgement echoes the stored send time,
                // the command was never retransmitted, and the round trip lies within 0 to 2000
                // ms.
                if (pending.Remove((flow, channel, acknowledged), out var entry)
                    && !entry.Retransmitted
                    && entry.SendTime == echoedSend
                    && timestamp.MillisecondsSince(entry.Time) is { } elapsed
                    && elapsed is > 0 and <= 2_000)
                {
                    // Exponential smoothing with weight 1/8 on the new value: a 40 ms average and
                    // an 80 ms round trip give 35 + 10 = 45 ms. If the old sample's clock can't be
                    // compared, smoothing restarts at count 1.
                    estimates[flow] = estimates.TryGetValue(flow, out var observed)
                        && timestamp.MillisecondsSince(observed.Time) is not null
                        ? new(observed.Milliseconds * .875 + elapsed * .125, timestamp, observed.Count + 1)
                        : new(elapsed, timestamp, 1);
                }
            }
        }
        // Past 8192 entries, entries more than 10 s old are dropped; entries whose age can't be
        // measured stay. If more than 16384 still remain, the table is emptied.
        if (pending.Count > 8192)
        {
            foreach (var key in pending.Where(pair =>
                timestamp.MillisecondsSince(pair.Value.Time) is { } age && age > 10_000).Select(pair => pair.Key).ToArray())
                pending.Remove(key);
        }
        if (pending.Count > 16_384) pending.Clear();
    }

    public double? Estimate(Evidence row)
    {
        // Answers only after three samples, and only if the latest is at most 10 s older than this
        // row.
        if (Timestamp(row) is not { } now || !estimates.TryGetValue(Flow(row), out var sample)
            || sample.Count < 3
            || now.MillisecondsSince(sample.Time) is not { } age || age > 10_000)
            return null;
        return Math.Round(sample.Milliseconds, 1);
    }

    /// <summary>
    /// Names the clock of the queried row ("capture" or "monotonic"), not the clock of the stored
    /// sample.
    /// </summary>
    public string? EstimateSource(Evidence row) =>
        Estimate(row) is null ? null : Timestamp(row)?.Source;

    /// <summary>
    /// Both directions yield the same key, written with the "in" row's endpoints, so a send and its
    /// acknowledgement meet in one flow.
    /// </summary>
    private static string Flow(Evidence row) => row.Direction == PacketDirection.In
        ? $"{row.Source}:{row.SourcePort}>{row.Destination}:{row.DestinationPort}"
        : $"{row.Destination}:{row.DestinationPort}>{row.Source}:{row.SourcePort}";

    private readonly record struct Clock(long Ticks, long Frequency, string Source)
    {
        /// <summary>
        /// For example, 5000 ticks at frequency 1000000 gives 5 ms; an earlier time that is in fact
        /// later gives null.
        /// </summary>
        public double? MillisecondsSince(Clock earlier) =>
            Source == earlier.Source && Frequency == earlier.Frequency && Ticks >= earlier.Ticks
                ? (Ticks - earlier.Ticks) * 1000.0 / Frequency : null;
    }

    /// <summary>
    /// SendTime is the value from bytes 4 to 7 of the packet header; Time is the local capture
    /// clock.
    /// </summary>
    private sealed record Sent(uint SendTime, Clock Time, bool Retransmitted);
    private sealed record Sample(double Milliseconds, Clock Time, int Count);
}

internal readonly record struct PredictiveVideoOptions(
    int BeforeSeconds,
    int AfterSeconds,
    bool IncludeDisengagement,
    bool StartAtEnemy = false);

/// <summary>
/// The two Evidence.Direction values: "in" from the client to the game server, "out" from the
/// server to the client.
/// </summary>
internal static class PacketDirection
{
    public const string In = "in";
    public const string Out = "out";
}
