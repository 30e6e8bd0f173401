/*
 * Builds Photon UDP payloads byte by byte for the tests, all numbers big-endian. Packet wraps
 * commands in a 12-byte header, Command frames one body and Reliable, Unreliable and Fragments
 * build on it, while Event and Response write Protocol16 messages whose parameters Value encodes
 * with a one-byte type code in front.
 */
using System.Buffers.Binary;
using System.Text;

namespace DaldaFen.Tests.Capture;

/// <summary>Builds Photon UDP payloads: the 12-byte header, commands, and Protocol16 messages.</summary>
static class PhotonWire
{
    /// <summary>
    /// Byte 3 carries the command count; byte 2 stays 0, and a test sets it to 1 to get a payload
    /// Decode rejects.
    /// </summary>
    public static byte[] Packet(params byte[][] commands) => [0, 1, 0, (byte)commands.Length, 0, 0, 0, 7, 0, 0, 0, 9, .. commands.SelectMany(command => command)];

    public static byte[] Reliable(byte[] message, int sequence = 1) => Command(6, sequence, message);

    /// <summary>
    /// An unreliable send has four more bytes in front of the message than a reliable one.
    /// </summary>
    public static byte[] Unreliable(byte[] message, int sequence = 1) => Command(7, sequence, [0, 0, 0, 1, .. message]);

    /// <summary>
    /// The length includes the command's own 12-byte header: a 5-byte body gives 17.
    /// </summary>
    public static byte[] Command(byte type, int sequence, byte[] body) => [type, 0, 1, 0, .. BigEndian(12 + body.Length), .. BigEndian(sequence), .. body];

    /// <summary>The message cut into fragment commands of at most size bytes each.</summary>
    public static byte[][] Fragments(byte[] message, int size, int start) =>
        message.Chunk(size).Select((chunk, number) => Command(8, start + number,
            [.. BigEndian(start), .. BigEndian((message.Length + size - 1) / size), .. BigEndian(number), .. BigEndian(message.Length), .. BigEndian(number * size), .. chunk])).ToArray();

    /// <summary>A game event: Photon event 1 with the game's code as parameter 252.</summary>
    public static byte[] Event(short code, params (byte Key, object? Value)[] parameters) => [0xF3, 4, 1, .. Parameters([.. parameters, (252, code)])];

    /// <summary>
    /// Message type 3 with the operation code, then a zero short and a null, the same 42 that Value
    /// writes for null, before the parameters.
    /// </summary>
    public static byte[] Response(byte operation, params (byte Key, object? Value)[] parameters) => [0xF3, 3, operation, 0, 0, 42, .. Parameters(parameters)];

    /// <summary>
    /// A short parameter count, then each key byte followed by its typed value.
    /// </summary>
    static byte[] Parameters((byte Key, object? Value)[] parameters) =>
        [.. BigEndian((short)parameters.Length), .. parameters.SelectMany(parameter => (byte[])[parameter.Key, .. Value(parameter.Value)])];

    /// <summary>
    /// A long is written as its high and then low 32 bits; a string's length is its UTF-8 byte
    /// count as a short; int[] takes a 4-byte count and bare ints, object[] a 2-byte count and
    /// typed elements; any other type throws.
    /// </summary>
    static byte[] Value(object? value) => value switch
    {
        null => [42],
        byte number => [98, number],
        short number => [107, .. BigEndian(number)],
        int number => [105, .. BigEndian(number)],
        long number => [108, .. BigEndian((int)(number >> 32)), .. BigEndian((int)number)],
        float number => [102, .. BigEndian(BitConverter.SingleToInt32Bits(number))],
        bool flag => [111, (byte)(flag ? 1 : 0)],
        string text => [115, .. BigEndian((short)Encoding.UTF8.GetByteCount(text)), .. Encoding.UTF8.GetBytes(text)],
        byte[] bytes => [120, .. BigEndian(bytes.Length), .. bytes],
        int[] numbers => [110, .. BigEndian(numbers.Length), .. numbers.SelectMany(BigEndian)],
        object[] values => [122, .. BigEndian((short)values.Length), .. values.SelectMany(Value)],
        _ => throw new ArgumentException("no Protocol16 type for " + value.GetType())
    };

    static byte[] BigEndian(int value) { var bytes = new byte[4]; BinaryPrimitives.WriteInt32BigEndian(bytes, value); return bytes; }

    static byte[] BigEndian(short value) { var bytes = new byte[2]; BinaryPrimitives.WriteInt16BigEndian(bytes, value); return bytes; }
}
