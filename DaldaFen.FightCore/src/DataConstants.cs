namespace DaldaFen.FightCore;

/// <summary>
/// Keys and values of the resource rows and health events that ResourceHistory reads, as
/// DecodedLogWriter writes them.
/// </summary>
internal static class DataConstants
{
    public const string TypeKey = "type";
    public const string FieldsKey = "fields";
    public const string ResourceUpdateType = "player_resource_state";
    public const string MountUpdateType = "mount_resource";
    public const string RootIdKey = "entityId";
    public const string PayloadIdKey = "AffectedId";
    public const string HealthValueKey = "health";
    public const string HealthMaxKey = "maxHealth";
    public const string EnergyValueKey = "energy";
    public const string EnergyMaxKey = "maxEnergy";
    // Mount rows carry the mount's reading as energy.
    public const string MountHealthKey = "energy";
    public const string MountHealthMaxKey = "maxEnergy";
    public const string EventNameKey = "eventName";
    public const string HealthChangeCode = FightSchema.HealthUpdate;
    public const string HealthChangeAltCode = FightSchema.HealthUpdates;
    public const string HealthEventValueKey = "NewHealth";
    public const string HealthEventChangeKey = "Change";
    public const string EnergyChangeCode = "energy_update";
    public const string EnergyEventValueKey = "NewEnergy";
    public const string EnergyEventChangeKey = "Change";
    public const string NotObservedResource = "not-observed";
    public const string ObservedResource = "observed";
}
