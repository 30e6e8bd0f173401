/*
 * Replays fight log rows into a timeline of health, energy and mount health for the given
 * participants, and answers what those resources were at a given time. The constructor walks the
 * rows in order and folds each relevant row into a per-fighter state through Apply. After each
 * change it stores a snapshot of every fighter seen so far, which At then looks up by timestamp.
 */
using System.Text.Json;

namespace DaldaFen.FightCore;

internal sealed partial class ResourceHistory
{
    private readonly List<(long timestamp, FighterState[] states)> checkpoints = [];

    static ResourceValue Empty() => new(null, null, DataConstants.NotObservedResource, null);

    internal ResourceHistory(IEnumerable<FightLog.Row> rows, IReadOnlySet<long> participants)
    {
        // Latest state per fighter. It only grows, so later snapshots still include fighters who
        // have not changed since.
        var current = new Dictionary<long, FighterState>();
        foreach (var row in rows)
        {
            var root = row.Root;
            var type = Json.Text(root, DataConstants.TypeKey);
            var update = root.TryGetProperty(DataConstants.FieldsKey, out var payload);
            // Resource and mount updates carry the fighter id on the root; other rows carry it in
            // their fields payload, and rows without one get no id and are skipped.
            var rowEntityId = type == DataConstants.ResourceUpdateType || type == DataConstants.MountUpdateType ? Json.Long(root, DataConstants.RootIdKey) : update ? Json.Long(payload, DataConstants.PayloadIdKey) : null;
            if (rowEntityId is not long entityId || !participants.Contains(entityId)) continue;
            // A fighter's first row starts all three resources as not observed.
            var value = current.GetValueOrDefault(entityId) ?? new FighterState(entityId, Empty(), Empty(), Empty());
            if (type == DataConstants.ResourceUpdateType)
            {
                value = value with
                {
                    Health = Apply(value.Health, Json.Number(root, DataConstants.HealthValueKey), Json.Number(root, DataConstants.HealthMaxKey), null, row.At),
                    Energy = Apply(value.Energy, Json.Number(root, DataConstants.EnergyValueKey), Json.Number(root, DataConstants.EnergyMaxKey), null, row.At)
                };
            }
            else if (type == DataConstants.MountUpdateType)
            {
                value = value with { Mount = Apply(value.Mount, Json.Number(root, DataConstants.MountHealthKey), Json.Number(root, DataConstants.MountHealthMaxKey), null, row.At) };
            }
            else
            {
                var eventName = Json.Text(root, DataConstants.EventNameKey);
                if (eventName == DataConstants.HealthChangeCode || eventName == DataConstants.HealthChangeAltCode)
                    value = value with { Health = Apply(value.Health, Json.Number(payload, DataConstants.HealthEventValueKey), null, Json.Number(payload, DataConstants.HealthEventChangeKey), row.At) };
                else if (Json.Text(root, DataConstants.EventNameKey) == DataConstants.EnergyChangeCode)
                    value = value with { Energy = Apply(value.Energy, Json.Number(payload, DataConstants.EnergyEventValueKey), null, Json.Number(payload, DataConstants.EnergyEventChangeKey), row.At) };
                else continue;
            }
            current[entityId] = value;
            // Every applied row adds one snapshot of all known fighters, sorted by id, so each
            // checkpoint can be read on its own.
            checkpoints.Add((row.At, current.Values.OrderBy(value => value.EntityId).ToArray()));
        }
    }
    /// <summary>
    /// Takes the last checkpoint in row order at or before the timestamp; with none, the default
    /// tuple's null states become an empty array.
    /// </summary>
    internal FighterState[] At(long timestamp) => checkpoints.LastOrDefault(point => point.timestamp <= timestamp).states ?? [];

    /// <summary>
    /// A reading replaces the value; a change moves a known value. What a row leaves out keeps the
    /// previous value, and a row that tells nothing new leaves the reading as it was.
    /// </summary>
    static ResourceValue Apply(ResourceValue previous, double? value, double? maximum, double? change, long at)
    {
        // Example: a known value of 80 with a change of -15 gives 65. A change with no known value
        // gives null, and with no maximum either the previous reading is returned unchanged.
        var next = value ?? (change is { } delta && previous.Value is { } known ? known + delta : null);
        if (next is null && maximum is null) return previous;
        return new(next ?? previous.Value, maximum ?? previous.Maximum, DataConstants.ObservedResource, at);
    }
}
