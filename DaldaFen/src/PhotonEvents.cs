/*
 * Decodes raw UDP payloads of the Photon protocol into Decoded messages, then reads selected game
 * messages out of them. Decode walks the commands of one payload. It hands reliable and unreliable
 * sends straight to Message, and passes fragments through Fragment, which buffers them in the
 * shared static pendingFragments table under a lock until a message is complete. Message reads the
 * message header and the parameter table with Reader, and Entry picks the code. The public Try
 * helpers and DeathIdentityReveals then match Kind and Code against the constants below and pull
 * typed values from the string-keyed parameters through Long, Number and Integers.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;

/// <summary>
/// Kind defaults to "event" when not given.
/// </summary>
record Decoded(ushort Code, Dictionary<string, object?> P, string Kind = "event");
/// <summary>
/// Each value is null when its parameter is missing or not numeric, as Number decides; EntityId
/// stays 0 when the Try method that builds it returns false.
/// </summary>
record CharacterResourceState(long EntityId, double? Health, double? MaxHealth, double? Energy, double? MaxEnergy);
/// <summary>
/// SpellIndexes lists the active status effects of one entity.
/// </summary>
record CharacterStatusState(long EntityId, int[] SpellIndexes);
/// <summary>
/// Built only by DeathIdentityReveals; RelatedEntityId is null when the death event carries no
/// positive killer id.
/// </summary>
record DeathIdentityReveal(long EntityId, string? PlayerName, long? RelatedEntityId, string Role);

/// <summary>
/// Decodes one UDP payload of the Photon protocol into the game's messages. The framing is a
/// 12-byte header (command count at [3]) followed by commands: type at +0, channel at +1, a
/// big-endian length at +4 that includes the 12-byte command header, sequence at +8. Reliable
/// sends (6) carry a message at once, unreliable sends (7) after a 4-byte sequence, and fragments
/// (8) a 20-byte fragment header; fragments are joined by their start sequence once all have
/// arrived, in any order. A message starts with 0xF3 and its type: 2 a request, 3 or 7 a
/// response, 4 an event; its parameters are Protocol16 values under byte keys, given here as
/// decimal strings, arrays as object?[]. Code is the game's own code: parameter 252 of events and
/// 253 of requests and responses when it is a number, else Photon's code.
/// </summary>
internal static class PhotonEvents
{
    /// <summary>
    /// Buffer for one fragmented message. Received holds distinct fragment numbers, so a duplicate
    /// fragment rewrites the same bytes and is not counted twice.
    /// </summary>
    private sealed class Fragments(int count, int length)
    {
        public readonly byte[] Data = new byte[length];
        public readonly HashSet<int> Received = [];
        public readonly int Count = count;
    }

    /// <summary>
    /// Shared by every Decode call and guarded by locking on itself; keyed by channel and the start
    /// sequence that each fragment carries.
    /// </summary>
    private static readonly Dictionary<(byte Channel, int Start), Fragments> pendingFragments = [];
    /// <summary>
    /// Names for parameter keys 0 to 5 of responses 150, 152 and 153, in key order, so key "3"
    /// becomes UsedPointsPerTree; higher keys keep their numbers.
    /// </summary>
    private static readonly string[] DestinyKeys = ["ReceiverUserObjectId", "BonusIndex", "BonusIndexPerTree", "UsedPointsPerTree", "Activated", "IsActive"];

    /// <summary>
    /// Returns an empty list for short or flagged payloads, otherwise one entry per decodable
    /// message in command order.
    /// </summary>
    public static IReadOnlyList<Decoded> Decode(byte[] payload)
    {
        var result = new List<Decoded>();
        // Byte 2 set means the packet is encrypted or checksummed, which this decoder does not read.
        if (payload.Length < 12 || payload[2] != 0) return result;
        // Stops after the declared command count, or when fewer than 12 bytes remain for another
        // command header.
        for (int offset = 12, command = 0; command < payload[3] && offset + 12 <= payload.Length; command++)
        {
            var type = payload[offset];
            var channel = payload[offset + 1];
            var length = BinaryPrimitives.ReadInt32BigEndian(payload.AsSpan(offset + 4));
            // A length below the command header or past the payload end ends the walk, since no
            // later offset can be located.
            if (length < 12 || length > payload.Length - offset) break;
            var body = payload.AsSpan(offset + 12, length - 12);
            // The offset advances before decoding, so a command that throws still lets the next
            // one be read.
            offset += length;
            // A malformed value throws before Message adds its entry, so only that command is lost
            // and the other commands in the payload are still decoded.
            try
            {
                if (type == 6) Message(body, result);
                else if (type == 7 && body.Length >= 4) Message(body[4..], result);
                else if (type == 8 && body.Length >= 20 && Fragment(channel, body) is { } joined) Message(joined, result);
            }
            catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException or InvalidDataException or DecoderFallbackException) { }
        }
        return result;
    }

    private static byte[]? Fragment(byte channel, ReadOnlySpan<byte> body)
    {
        // The 20-byte fragment header holds five big-endian ints: start sequence, fragment count,
        // this fragment's number, total length and this slice's offset.
        var start = BinaryPrimitives.ReadInt32BigEndian(body);
        var count = BinaryPrimitives.ReadInt32BigEndian(body[4..]);
        var number = BinaryPrimitives.ReadInt32BigEndian(body[8..]);
        var total = BinaryPrimitives.ReadInt32BigEndian(body[12..]);
        var at = BinaryPrimitives.ReadInt32BigEndian(body[16..]);
        var data = body[20..];
        // Rejects impossible headers: for example, with a total of 1000, a 150-byte slice at
        // offset 900 would end at 1050 and is refused rather than written past the buffer.
        if (count is < 1 or > 4096 || number < 0 || number >= count || total is < 1 or > 16 << 20 || at < 0 || at + data.Length > total) return null;
        lock (pendingFragments)
        {
            // A message that never completes is dropped once too many others are waiting.
            if (pendingFragments.Count > 256) pendingFragments.Clear();
            // An entry whose count or total disagrees with this fragment is replaced, so a reused
            // start sequence begins a fresh buffer.
            if (!pendingFragments.TryGetValue((channel, start), out var fragments) || fragments.Count != count || fragments.Data.Length != total)
                pendingFragments[(channel, start)] = fragments = new(count, total);
            data.CopyTo(fragments.Data.AsSpan(at));
            fragments.Received.Add(number);
            // With count 3 the message completes once numbers 0, 1 and 2 have each arrived,
            // whatever their order.
            if (fragments.Received.Count < count) return null;
            // Removing the entry lets a later message with the same channel and start sequence
            // begin a new buffer.
            pendingFragments.Remove((channel, start));
            return fragments.Data;
        }
    }

    private static void Message(ReadOnlySpan<byte> message, List<Decoded> result)
    {
        // Input shorter than the three header bytes, or without the 0xF3 marker, is ignored.
        if (message.Length < 3 || message[0] != 0xF3) return;
        // Reading starts after the marker, the message type and Photon's code.
        var reader = new Reader(message.ToArray(), 3);
        var photonCode = message[2];
        switch (message[1])
        {
            case 2:
                result.Add(Entry(photonCode, reader.Parameters(), "request", "253"));
                break;
            case 3 or 7:
                // A response carries a short and one typed value before its parameters; both are
                // read only to step past them.
                reader.Short();
                reader.Value(reader.Byte());
                var response = Entry(photonCode, reader.Parameters(), "response", "253");
                // Only these three response codes get named keys; every other response keeps its
                // numeric keys.
                result.Add(response.Code is 150 or 152 or 153 ? response with { P = response.P.ToDictionary(pair => int.TryParse(pair.Key, out var key) && key < DestinyKeys.Length ? DestinyKeys[key] : pair.Key, pair => pair.Value) } : response);
                break;
            case 4:
                result.Add(Entry(photonCode, reader.Parameters(), "event", "252"));
                break;
        }
    }

    /// <summary>
    /// The parameter under codeKey becomes the code only when it is a byte, short or int within 0
    /// to 65535; a short of -1, a long or a string falls back to photonCode.
    /// </summary>
    private static Decoded Entry(byte photonCode, Dictionary<string, object?> parameters, string kind, string codeKey) =>
        new(parameters.GetValueOrDefault(codeKey) is byte or short or int && Convert.ToInt32(parameters[codeKey]) is >= 0 and <= ushort.MaxValue and var code ? (ushort)code : photonCode, parameters, kind);

    /// <summary>Reads Protocol16 values, big-endian.</summary>
    private sealed class Reader(byte[] data, int position)
    {
        public byte Byte() => data[position++];
        public short Short() { var value = BinaryPrimitives.ReadInt16BigEndian(data.AsSpan(position)); position += 2; return value; }
        private int Int() { var value = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(position)); position += 4; return value; }
        /// <summary>
        /// Variable-length reads check their bounds here; fixed-size reads rely on the indexer or
        /// the span read throwing instead, which Decode catches.
        /// </summary>
        private ReadOnlySpan<byte> Take(int count) { if (count < 0 || count > data.Length - position) throw new InvalidDataException("value runs past the message"); position += count; return data.AsSpan(position - count, count); }

        /// <summary>
        /// A negative count gives an empty table, because the loop does not run and the capacity is
        /// clamped at zero; a repeated key keeps its later value.
        /// </summary>
        public Dictionary<string, object?> Parameters()
        {
            var count = Short();
            var parameters = new Dictionary<string, object?>(Math.Max(0, (int)count));
            for (var index = 0; index < count; index++)
            {
                var key = Byte();
                parameters[key.ToString(CultureInfo.InvariantCulture)] = Value(Byte());
            }
            return parameters;
        }

        /// <summary>
        /// Each type byte reads exactly its own bytes, which keeps the position aligned for the
        /// next value. For example, type 115 reads a length as an unsigned short, up to 65535, then
        /// that many UTF-8 bytes.
        /// </summary>
        public object? Value(byte type) => type switch
        {
            0 or 42 => null,
            98 => Byte(),
            107 => Short(),
            105 => Int(),
            108 => BinaryPrimitives.ReadInt64BigEndian(Take(8)),
            102 => BinaryPrimitives.ReadSingleBigEndian(Take(4)),
            100 => BinaryPrimitives.ReadDoubleBigEndian(Take(8)),
            111 => Byte() != 0,
            115 => Encoding.UTF8.GetString(Take((ushort)Short())),
            120 => Take(Int()).ToArray().Select(value => (object?)value).ToArray(),
            110 => Repeat(Int(), () => Int()),
            97 => Repeat(Short(), () => Value(115)),
            121 => Typed(Short(), Byte()),
            122 => Repeat(Short(), () => Value(Byte())),
            104 => Dictionary(0, 0),
            68 => Dictionary(Byte(), Byte()),
            99 => Custom(),
            _ => throw new InvalidDataException("unknown Protocol16 type " + type)
        };

        /// <summary>
        /// The element type is read once and shared by every element.
        /// </summary>
        private object?[] Typed(short count, byte type) => Repeat(count, () => Value(type));

        /// <summary>
        /// The custom type byte is read and discarded; the payload comes back as boxed bytes, like
        /// type 120.
        /// </summary>
        private object?[] Custom()
        {
            Byte();
            return Take((ushort)Short()).ToArray().Select(value => (object?)value).ToArray();
        }

        /// <summary>
        /// A key or value type of 0 or 42 means each entry carries its own type byte, which is how
        /// type 104 reads every entry. A null key is stored under an empty string.
        /// </summary>
        private Dictionary<object, object?> Dictionary(byte keyType, byte valueType)
        {
            var result = new Dictionary<object, object?>();
            var count = Short();
            for (var index = 0; index < count; index++)
            {
                var key = Value(keyType is 0 or 42 ? Byte() : keyType) ?? "";
                result[key] = Value(valueType is 0 or 42 ? Byte() : valueType);
            }
            return result;
        }

        private static object?[] Repeat<T>(int count, Func<T> read)
        {
            // Negative counts are refused before the array is allocated.
            if (count < 0) throw new InvalidDataException("negative length");
            var values = new object?[count];
            for (var index = 0; index < count; index++) values[index] = read();
            return values;
        }
    }

    /// <summary>The event names the processed log and the viewer use; unknown codes are event_&lt;n&gt;.</summary>
    public static string Label(ushort code) => code switch
    {
        1 => "leave",
        6 => "health_update",
        7 => "health_updates",
        8 => "cast_finished",
        9 => "forced_movement",
        14 => "cast_start",
        18 => "cast_hit",
        19 => "cast_spell",
        21 => "cast_hits",
        22 => "channeling_ended",
        CharacterEvent => "new_character",
        _ => $"event_{code}"
    };

    // The game's messages this core reads, with their parameter keys.
    private const ushort JoinResponse = 2;            // 1 local entity id, 2 name, 3 player GUID, 8 cluster; 253 owner GUID, 0 container GUID, 252 object ids
    private const ushort CharacterEvent = 29;         // 0 id, 1 name, 7 GUID, 9 hostile, 10-13 health, max, energy, max, 40 equipment, 41 skills
    private const ushort EquipmentChangedEvent = 90;  // 0 id, 2 equipment, 5 skills
    private const ushort ResourceEvent = 91;          // 0 id, 2 health, 3 max health, 5 energy, 6 max energy
    private const ushort StatusEvent = 92;            // 0 id, 1 active status spell indexes
    private const ushort DeathEvent = 164;            // 3 victim, 2 killer, 4 victim name, 5 killer name

    public static bool TryJoinIdentity(Decoded e, out long playerId, out string? name)
    {
        name = e.P.GetValueOrDefault("2") as string;
        // Success needs both a positive local id from TryLocalPlayerIdentity and a non-blank name
        // under key 2.
        return TryLocalPlayerIdentity(e, out playerId) && !string.IsNullOrWhiteSpace(name);
    }

    public static bool TryLocalPlayerIdentity(Decoded e, out long playerId)
    {
        playerId = 0;
        // An id of zero or below counts as missing.
        return e.Kind == "response" && e.Code == JoinResponse && Long(e.P.GetValueOrDefault("1"), out playerId) && playerId > 0;
    }

    public static IEnumerable<DeathIdentityReveal> DeathIdentityReveals(Decoded e)
    {
        // Yields nothing unless the victim id under key 3 is an integer; each reveal also needs a
        // non-empty name.
        if (e.Kind != "event" || e.Code != DeathEvent || !Long(e.P.GetValueOrDefault("3"), out var victim)) yield break;
        long? killer = Long(e.P.GetValueOrDefault("2"), out var id) && id > 0 ? id : null;
        // The killer's reveal names the victim and points at the killer.
        if (e.P.GetValueOrDefault("4") is string victimName && victimName.Length > 0) yield return new(victim, victimName, killer, "killer");
        // This second reveal names the killer and points back at the victim, and it is only made
        // when a positive killer id was found.
        if (killer is { } known && e.P.GetValueOrDefault("5") is string killerName && killerName.Length > 0) yield return new(known, killerName, victim, "victim");
    }

    public static bool TryCharacterIdentity(Decoded e, out long playerId, out string name, out int[] equipment)
    {
        playerId = 0;
        name = e.P.GetValueOrDefault("1") as string ?? "";
        equipment = Integers(e.P.GetValueOrDefault("40")) ?? [];
        // A character identity needs a non-empty name and at least 10 equipment entries.
        return e.Kind == "event" && e.Code == CharacterEvent && Long(e.P.GetValueOrDefault("0"), out playerId) && name.Length > 0 && equipment.Length >= 10;
    }

    public static bool TryNewCharacterResourceState(Decoded e, out CharacterResourceState state)
    {
        // The state is built before the checks so the out value is always assigned.
        state = new(0, Number(e.P, "10"), Number(e.P, "11"), Number(e.P, "12"), Number(e.P, "13"));
        if (e.Kind != "event" || e.Code != CharacterEvent || !Long(e.P.GetValueOrDefault("0"), out var id)) return false;
        state = state with { EntityId = id };
        return true;
    }

    public static bool TryCharacterSelectedSkills(Decoded e, out int[] skills)
    {
        // Skills come from key 41 of character events or key 5 of equipment changes; success needs
        // at least one entry.
        skills = e.Kind != "event" ? [] : Integers(e.P.GetValueOrDefault(e.Code == CharacterEvent ? "41" : e.Code == EquipmentChangedEvent ? "5" : "")) ?? [];
        return skills.Length > 0;
    }

    /// <summary>
    /// Unlike the other readers this one does not check Kind; key 9 counts as hostile when it is
    /// true or a positive byte.
    /// </summary>
    public static bool IsHostileCharacter(Decoded e) => e.Code == CharacterEvent && e.P.GetValueOrDefault("9") is true or (byte and > 0);

    public static bool TryCharacterEquipmentChanged(Decoded e, out long id, out int[] equipment)
    {
        id = 0;
        equipment = Integers(e.P.GetValueOrDefault("2")) ?? [];
        // The same 10-entry minimum as for character identities applies, read here from key 2.
        return e.Kind == "event" && e.Code == EquipmentChangedEvent && Long(e.P.GetValueOrDefault("0"), out id) && equipment.Length >= 10;
    }

    public static bool TryCharacterResourceState(Decoded e, out CharacterResourceState state)
    {
        state = new(0, Number(e.P, "2"), Number(e.P, "3"), Number(e.P, "5"), Number(e.P, "6"));
        if (e.Kind != "event" || e.Code != ResourceEvent || !Long(e.P.GetValueOrDefault("0"), out var id)) return false;
        state = state with { EntityId = id };
        return true;
    }

    public static bool TryCharacterStatusState(Decoded e, out CharacterStatusState state)
    {
        state = new(0, Integers(e.P.GetValueOrDefault("1")) ?? []);
        if (e.Kind != "event" || e.Code != StatusEvent || !Long(e.P.GetValueOrDefault("0"), out var id)) return false;
        state = state with { EntityId = id };
        return true;
    }

    private static bool Long(object? raw, out long value)
    {
        value = 0;
        // Only integer types up to long are accepted; floats, strings and booleans fail.
        return raw is byte or short or int or long && long.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture), out value);
    }

    /// <summary>
    /// Any numeric type is accepted, so a float health of 12.5 becomes the double 12.5; anything
    /// else is null.
    /// </summary>
    private static double? Number(Dictionary<string, object?> values, string key) => values.GetValueOrDefault(key) is { } raw and (byte or short or int or long or float or double) ? Convert.ToDouble(raw, CultureInfo.InvariantCulture) : null;

    /// <summary>
    /// All or nothing: one element that is not a byte, short or int, such as a long or a null,
    /// makes the whole result null, which callers turn into an empty array.
    /// </summary>
    private static int[]? Integers(object? raw) => raw is object?[] values && values.All(value => value is byte or short or int) ? values.Select(value => Convert.ToInt32(value, CultureInfo.InvariantCulture)).ToArray() : null;
}
