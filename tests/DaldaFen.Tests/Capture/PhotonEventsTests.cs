/*
 * Checks the Photon decoding layer and the writers built on it, using payloads from PhotonWire.
 * Decode turns one UDP payload into a list of messages, each with a kind, a code and parameters
 * keyed by their number as a string; it keeps only reliable and unreliable sends, holds fragments
 * between calls until a message is complete, and returns an empty list for payloads it cannot
 * parse. The probe writer stores the raw datagram and one semantics row per decoded message, and
 * ReadDatagram turns a datagram row back into replay input. The backfill writer reports through
 * its return value whether it wrote a kill.
 */
using System.Net;
using System.Text.Json;
using DaldaFen.Capture;
using static DaldaFen.Tests.Capture.PhotonWire;

namespace DaldaFen.Tests.Capture;

public sealed class PhotonEventsTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("photon-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void DecodeReadsReliableAndUnreliableSendsAndSkipsOtherCommands()
    {
        // Three commands: a reliable event, a type-1 command with an 8-byte body, and an
        // unreliable response; only the two messages come back, in order.
        var decoded = PhotonEvents.Decode(Packet(
            Reliable(Event(6, (0, 200), (1, -300f), (4, new object[] { "a", (byte)1 }))),
            Command(1, 0, new byte[8]),
            Unreliable(Response(2, (1, 100L), (2, "Me"), (3, new byte[] { 1, 2 })))));

        Assert.Equal([("event", (ushort)6), ("response", (ushort)2)], decoded.Select(entry => (entry.Kind, entry.Code)));
        // Parameters keep their Protocol16 types: the int and float read back as int and float,
        // arrays as object arrays.
        Assert.Equal((200, -300f), ((int)decoded[0].P["0"]!, (float)decoded[0].P["1"]!));
        Assert.Equal(new object?[] { "a", (byte)1 }, decoded[0].P["4"]);
        Assert.Equal(new object?[] { (byte)1, (byte)2 }, decoded[1].P["3"]);
        // The join response's parameters 1 and 2 give the local entity id and name.
        Assert.True(PhotonEvents.TryJoinIdentity(decoded[1], out var id, out var name));
        Assert.Equal((100L, "Me"), (id, name));
        Assert.Equal("health_update", PhotonEvents.Label(6));
        // Codes with no label fall back to event_ followed by the number.
        Assert.Equal("event_4242", PhotonEvents.Label(4242));
    }

    [Fact]
    public void DecodeJoinsFragmentsThatArriveOutOfOrder()
    {
        var message = Event(29, (0, 200), (1, new string('x', 300)), (40, new int[10]));
        // The message is 365 bytes, so 100-byte pieces give four fragments at offsets 0, 100, 200
        // and 300, the last holding 65 bytes.
        var fragments = Fragments(message, 100, 4711);

        // Two pieces, out of order, give nothing yet; what arrived is kept for the next call.
        Assert.Empty(PhotonEvents.Decode(Packet(fragments[2], fragments[0])));
        // The other two pieces complete the message, and the joined event comes out once.
        var joined = Assert.Single(PhotonEvents.Decode(Packet(fragments[1], fragments[3])));

        Assert.True(PhotonEvents.TryCharacterIdentity(joined, out var id, out var name, out var equipment));
        // A 300-character name and ten equipment entries can only come out if every piece landed
        // at its offset.
        Assert.Equal((200L, 300, 10), (id, name.Length, equipment.Length));
    }

    [Fact]
    public void DecodeGivesNothingForShortOrGarbledPayloads()
    {
        var good = Packet(Reliable(Event(6, (0, 200))));
        // Truncated loses the last three bytes; badType replaces the type byte of the final
        // parameter, the short code under key 252, with an unknown one; encrypted sets header byte
        // 2.
        byte[] truncated = [.. good.Take(good.Length - 3)];
        byte[] badType = [.. good];
        badType[^3] = 250;
        byte[] encrypted = [.. good];
        encrypted[2] = 1;

        Assert.Empty(PhotonEvents.Decode([1, 2, 3]));
        Assert.Empty(PhotonEvents.Decode(truncated));
        Assert.Empty(PhotonEvents.Decode(badType));
        Assert.Empty(PhotonEvents.Decode(encrypted));
        // A reliable command whose message starts with 0x12 instead of 0xF3, the byte every
        // PhotonWire message starts with, is dropped too.
        Assert.Empty(PhotonEvents.Decode(Packet(Reliable([0x12, 4, 1, 0, 0]))));
    }

    [Fact]
    public void ProbeWriterWritesEachDatagramWithItsDecodedMessages()
    {
        var path = Path.Combine(folder, "probe.jsonl");
        // Two reliable commands in one datagram; the second has sequence 2.
        var payload = Packet(Reliable(Event(6, (0, 200))), Reliable(Response(2, (1, 100L)), 2));
        using (var probe = new ProbeLogWriter(path, CaptureProgram.Json))
            probe.Accept(CaptureProgram.Row(IPAddress.Loopback, IPAddress.Parse("127.0.0.2"), 5056, 50000, payload, 1_700_000_000_000_000));

        var lines = File.ReadAllLines(path);
        var datagram = JsonDocument.Parse(lines[0]).RootElement;
        // With these addresses and source port 5056 the row's direction is out, and the payload is
        // kept as base64.
        Assert.Equal(("datagram", "out", Convert.ToBase64String(payload)), (datagram.GetProperty("kind").GetString(), datagram.GetProperty("direction").GetString(), datagram.GetProperty("payloadBase64").GetString()));
        Assert.Equal(["semantics", "semantics"], lines.Skip(1).Select(line => JsonDocument.Parse(line).RootElement.GetProperty("kind").GetString()));
        Assert.Equal(200, JsonDocument.Parse(lines[1]).RootElement.GetProperty("properties").GetProperty("0").GetInt32());
        // The replay reads the datagram back as it was captured.
        var row = CaptureProgram.ReadDatagram(lines[0])!;
        Assert.Equal((1_700_000_000_000L, "out", (ushort)5056), (row.TimestampUnixMs, row.Direction, row.SourcePort));
        // A semantics row is not a datagram, so reading it back gives null.
        Assert.Null(CaptureProgram.ReadDatagram(lines[1]));
    }

    [Fact]
    public void BackfillWritesTheFirstKillThatNamesThePlayer()
    {
        var path = Path.Combine(folder, "backfill.json");
        // The writer is given me while the kill says Me, so the name match ignores case.
        var writer = new KillLogBackfillWriter(path, "me", CaptureProgram.Json);
        string Kill(string killer, string victim) => JsonSerializer.Serialize(new { Killer = killer, Victim = victim, KillerAverageItemPower = 1200.5, VictimAverageItemPower = 1100, TimeStamp = "2026-12-01T10:00:00Z" });
        var row = CaptureProgram.Row(IPAddress.Loopback, IPAddress.Parse("127.0.0.2"), 5056, 50000, [], null);

        // A kill that does not name the player returns false and creates no file.
        Assert.False(writer.Accept(row, PhotonEvents.Decode(Packet(Reliable(Event(149, (1, Kill("A", "B"))))))));
        Assert.False(File.Exists(path));
        // Here the player is the killer, not the victim, and that is enough.
        Assert.True(writer.Accept(row, PhotonEvents.Decode(Packet(Reliable(Event(149, (1, Kill("Me", "B"))))))));

        var evidence = JsonDocument.Parse(File.ReadAllText(path)).RootElement;
        Assert.Equal("Me", evidence.GetProperty("killer").GetProperty("name").GetString());
        // The time comes from the kill's own TimeStamp field; the row passed in has no timestamp.
        Assert.Equal(DateTimeOffset.Parse("2026-12-01T10:00:00Z").ToUnixTimeMilliseconds(), evidence.GetProperty("timestampUnixMs").GetInt64());
    }

    [Fact]
    public async Task ACommandLineThatNeedsTheHiddenStringsEndsWithExitOne()
    {
        var error = new StringWriter();
        var previous = Console.Error;
        Console.SetError(error);
        // Console.Error is redirected to check the message and is restored even if the assertion
        // throws.
        try { Assert.Equal(1, await CaptureProgram.RunAsync(["--output", Path.Combine(folder, "combat.jsonl")])); }
        finally { Console.SetError(previous); }
        // DecodeString throws with a message containing "not available", and this text is expected
        // to reach stderr.
        Assert.Contains("not available", error.ToString());
    }
}
