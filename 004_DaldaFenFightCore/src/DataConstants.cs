namespace DaldaFen.FightCore;

/// <summary>
/// Keys and values of the resource rows and health events that ResourceHistory reads, as
/// DecodedLogWriter writes them.
/// </summary>
internal static class DataConstants
{
    public const string TypeKey = "type";
    public const string PayloadKey = "fields";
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
    public const string ParametersKey = "eventName";
    public const string HealthChangeCode = FightSchema.NoFameHealth;
    public const string HealthChangeAltCode = FightSchema.RawDamage;
    public const string HealthEventValueKey = "NewHealth";
    public const string HealthEventChangeKey = "Change";
    public const string EnergyChangeCode = "energy_update";
    public const string EnergyEventValueKey = "NewEnergy";
    public const string EnergyEventChangeKey = "Change";
    public const string StaleLocalResourceTimestamp = "not-observed";
    public const string ObservedResource = "observed";
}
