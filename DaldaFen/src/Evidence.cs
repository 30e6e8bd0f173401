// Evidence wraps completed raw frames; it does not decode, reorder, or infer.
internal record Evidence(string Format, DateTimeOffset CapturedAt,
    long CapturedMonotonicTicks, long CapturedMonotonicFrequency, string Direction,
    string Source, string Destination, ushort SourcePort, ushort DestinationPort,
    bool PhotonHeader, bool EncryptedHint, byte? CommandHint, int PayloadBytes,
    string PayloadBase64)
{
    /// <summary>
    /// The packet's own timestamp wins when present, cut from microseconds to milliseconds, e.g.
    /// 1700000000123456 µs gives 1700000000123 ms; otherwise the capture time is used.
    /// </summary>
    public long TimestampUnixMs => PacketTimestampUnixMicroseconds is { } microseconds
        ? microseconds / 1000L
        : CapturedAt.ToUnixTimeMilliseconds();

    // Packet source timestamp in Unix microseconds.
    public long? PacketTimestampUnixMicroseconds { get; init; }
}
