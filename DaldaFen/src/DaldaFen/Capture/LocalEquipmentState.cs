/*
 * Rebuilds the local container's ten slot ids from every join message, then applies slot
 * assignments (code 26) and removals (code 27). Assignments and removals are applied only while a
 * container identity from a complete join is held. Observe is the only mutator, and its result
 * tells the caller whether the slots changed. A revision counter taken from parameter "415" drops
 * assignments older than the newest accepted one. The helpers validate raw parameter values:
 * identifiers become uppercase hex strings, id lists must have exactly ten non-negative integers,
 * and integers may not come from booleans or strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DaldaFen.Capture;

/// <summary>
/// Tracks the local player's ten equipment slots: a join bootstraps ten item
/// ids; event 26 assigns one id to a slot 0..9; event 27 clears it.
/// </summary>
internal sealed class LocalEquipmentState
{
    /// <summary>
    /// Null means no complete join has been seen, and every event is then ignored.
    /// </summary>
    private string? containerGuid;
    /// <summary>
    /// Highest revision accepted so far; it stays null until an assignment carries one.
    /// </summary>
    private long? revision;
    /// <summary>
    /// A value of 0 marks an empty slot.
    /// </summary>
    private long[] objects = new long[10];

    public string? OwnerGuid { get; private set; }

    /// <summary>
    /// Slots outside 0..9 read as empty instead of throwing.
    /// </summary>
    public long ObjectAt(int slot)
        => slot is >= 0 and < 10 ? objects[slot] : 0;

    public void ResetWorld()
    {
        OwnerGuid = containerGuid = null;
        objects = new long[10];
        revision = null;
    }

    /// <returns>true when local equipment changed after a captured join.</returns>
    public bool Observe(Decoded message)
    {
        if (PhotonEvents.TryJoinIdentity(
            message, out _, out _))
        {
            // State is cleared before validation, so a join with missing fields leaves everything
            // empty but still reports a change.
            ResetWorld();
            var owner = GuidKey(message.P.GetValueOrDefault("253"));
            var container = GuidKey(message.P.GetValueOrDefault("0"));
            var contents = ObjectIds(message.P.GetValueOrDefault("252"));
            if (owner is null || container is null || contents is null)
                return true;
            OwnerGuid = owner;
            containerGuid = container;
            objects = contents;
            return true;
        }

        if (message.Kind != "event" || containerGuid is null) return false;
        if (message.Code == 26)
        {
            if (GuidKey(message.P.GetValueOrDefault("1")) != containerGuid ||
                !Integer(message.P.GetValueOrDefault("188"), out var itemId) ||
                itemId <= 0)
                return false;
            // A missing slot parameter means slot 0; a present but non-integer value, or one
            // outside 0..9, rejects the event.
            var slot = 0L;
            if (message.P.TryGetValue("253", out var rawSlot) &&
                !Integer(rawSlot, out slot) || slot is < 0 or >= 10)
                return false;
            long? revisionValue = Integer(
                message.P.GetValueOrDefault("415"), out var rawRevision) &&
                rawRevision >= 0 ? rawRevision : null;
            // Once a revision is known, an assignment without one or with a lower one is dropped.
            // With the current revision at 5, an event at 4 is rejected and one at 5 is accepted.
            if (revision is { } current &&
                !(revisionValue is { } next && next >= current))
                return false;
            if (revisionValue is not null) revision = revisionValue;
            // Remove the id from every slot first so it is never duplicated,
            // including when the event addresses an empty slot.
            for (var existing = 0; existing < objects.Length; existing++)
                if (objects[existing] == itemId)
                    objects[existing] = 0;
            objects[slot] = itemId;
            return true;
        }
        // Removals are not revision-checked and report a change only when some slot held the id.
        if (message.Code == 27 &&
            Integer(message.P.GetValueOrDefault("188"), out var objectId) &&
            objectId > 0)
        {
            var changed = false;
            for (var slot = 0; slot < objects.Length; slot++)
                if (objects[slot] == objectId)
                {
                    objects[slot] = 0;
                    changed = true;
                }
            return changed;
        }
        return false;
    }

    /// <summary>
    /// Accepts only a non-string sequence of exactly ten non-negative integers; an eleventh element
    /// or one bad value returns null.
    /// </summary>
    private static long[]? ObjectIds(object? raw)
    {
        if (raw is not System.Collections.IEnumerable values || raw is string)
            return null;
        var result = new List<long>();
        foreach (var value in values)
        {
            if (result.Count == 10 || !Integer(value, out var objectId) ||
                objectId < 0)
                return null;
            result.Add(objectId);
        }
        return result.Count == 10 ? result.ToArray() : null;
    }

    /// <summary>
    /// Turns a sequence of exactly 16 byte values into 32 hex characters;
    /// strings, other lengths, out-of-range values and all-zero identifiers
    /// are rejected.
    /// </summary>
    private static string? GuidKey(object? raw)
    {
        if (raw is not System.Collections.IEnumerable values || raw is string)
            return null;
        var bytes = new List<byte>();
        foreach (var value in values)
        {
            if (bytes.Count == 16 || !Integer(value, out var part) ||
                part is < 0 or > 255)
                return null;
            bytes.Add((byte)part);
        }
        return bytes.Count == 16 && bytes.Any(value => value != 0)
            ? Convert.ToHexString(bytes.ToArray()) : null;
    }

    /// <summary>
    /// The value is formatted in the invariant culture and parsed as a long, so 3.0 formats as "3"
    /// and passes, while 2.5 fails.
    /// </summary>
    private static bool Integer(object? value, out long n)
    {
        n = 0;
        return value is not null && value is not bool and not string &&
            long.TryParse(
                Convert.ToString(value, CultureInfo.InvariantCulture),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out n);
    }
}
