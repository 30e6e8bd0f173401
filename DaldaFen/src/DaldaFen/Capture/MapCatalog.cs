using System.Text.Json;
using System.Xml.Linq;

namespace DaldaFen.Capture;

/// <summary>
/// Where a recorded fight took place; Tier is nullable so a fight can be logged without a known
/// tier.
/// </summary>
internal record MapContext(
    string ClusterIndex,
    string MapName,
    int? Tier,
    string Zone,
    string WorldType,
    string MapFile)
{
    // Zones in the words the viewer shows.
    public const string Unknown = "Unknown";
    public const string CityZone = "Blue";
    public const string OpenWorld = "Yellow";
    public const string RedZone = "Red";
    public const string BlackZone = "Black";
}

internal sealed record MapEntry(
    string Index,
    string MapName,
    string WorldType,
    string MapFile);

/// <summary>
/// Per-area limits; a null Tier or item power value means that limit is not set.
/// </summary>
internal sealed record MapClusterRule(
    string Zone,
    int? Tier,
    double? ItemPowerSoftCap,
    double? ItemPowerScaling);

/// <summary>
/// The game's clusters by index, with the item-power rules of each zone, read from the game
/// folder's cluster list (encrypted like the other catalogs): elements with an id attribute are
/// clusters (displayname, type, file), elements with a zone attribute are rules (tier,
/// itempowersoftcap, itempowerscaling).
/// </summary>
internal sealed class MapCatalog
{
    public static readonly MapCatalog Empty = new(new Dictionary<string, MapEntry>(StringComparer.OrdinalIgnoreCase), []);
    private const ushort ClusterChangeEvent = 35;
    private readonly Dictionary<string, MapEntry> maps;
    private readonly MapClusterRule[] rules;

    public MapCatalog(Dictionary<string, MapEntry> maps, MapClusterRule[] rules) { this.maps = maps; this.rules = rules; }

    /// <summary>Every failure path logs to stderr and yields Empty, as the other catalogs do.</summary>
    public static MapCatalog Load(string? albionFolder)
    {
        if (string.IsNullOrWhiteSpace(albionFolder) || !Directory.Exists(albionFolder)) return Empty;
        try
        {
            var gameData = SpellCatalog.FindGameDataDirectory(albionFolder);
            var path = gameData is null ? null : Path.Combine(gameData, "cluster", "world.bin");
            if (path is null || !File.Exists(path)) { Console.Error.WriteLine("Map catalog skipped: missing cluster list at " + path); return Empty; }
            var elements = XDocument.Load(new MemoryStream(SpellCatalog.Decompress(path))).Descendants().ToArray();
            var maps = new Dictionary<string, MapEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (var cluster in elements.Where(element => !string.IsNullOrEmpty((string?)element.Attribute("id"))))
                maps[(string)cluster.Attribute("id")!] = new((string)cluster.Attribute("id")!, (string?)cluster.Attribute("displayname") ?? (string)cluster.Attribute("id")!, (string?)cluster.Attribute("type") ?? "", (string?)cluster.Attribute("file") ?? "");
            var rules = elements.Where(element => element.Attribute("zone") is not null).Select(rule => new MapClusterRule((string)rule.Attribute("zone")!, (int?)rule.Attribute("tier"), (double?)rule.Attribute("itempowersoftcap"), (double?)rule.Attribute("itempowerscaling"))).ToArray();
            Console.Error.WriteLine($"Map catalog loaded: {maps.Count} clusters, {rules.Length} rules");
            return new(maps, rules);
        }
        catch (Exception exception) { Console.Error.WriteLine("Map catalog failed: " + exception.Message); return Empty; }
    }

    /// <summary>
    /// The join response names the cluster at key 8, a cluster change event at key 0. A cluster
    /// missing from the catalog keeps its index as its name and an unknown zone.
    /// </summary>
    public bool TryResolve(Decoded entry, out MapContext context)
    {
        context = null!;
        var cluster = entry.Kind == "response" && PhotonEvents.TryLocalPlayerIdentity(entry, out _) ? entry.P.GetValueOrDefault("8") as string
            : entry.Kind == "event" && entry.Code == ClusterChangeEvent ? entry.P.GetValueOrDefault("0") as string : null;
        if (string.IsNullOrWhiteSpace(cluster)) return false;
        var map = maps.GetValueOrDefault(cluster);
        var type = map?.WorldType ?? "";
        var zone = type.Contains("BLACK", StringComparison.OrdinalIgnoreCase) ? MapContext.BlackZone
            : type.Contains("RED", StringComparison.OrdinalIgnoreCase) ? MapContext.RedZone
            : type.Contains("YELLOW", StringComparison.OrdinalIgnoreCase) ? MapContext.OpenWorld
            : type.Contains("BLUE", StringComparison.OrdinalIgnoreCase) || type.Contains("CITY", StringComparison.OrdinalIgnoreCase) || type.Contains("SAFE", StringComparison.OrdinalIgnoreCase) ? MapContext.CityZone
            : MapContext.Unknown;
        var tier = rules.FirstOrDefault(rule => rule.Zone == zone && rule.Tier is not null)?.Tier;
        context = new(cluster, map?.MapName ?? cluster, tier, zone, type, map?.MapFile ?? "");
        return true;
    }

    /// <summary>The item-power soft cap and the scaling above it for the map's zone and tier, when both are set.</summary>
    public (double X, double Y)? ResolveSoftCap(MapContext? map) =>
        map is null ? null : rules.FirstOrDefault(rule => rule.Zone == map.Zone && (rule.Tier is null || rule.Tier == map.Tier) && rule.ItemPowerSoftCap is not null && rule.ItemPowerScaling is not null) is { } found ? (found.ItemPowerSoftCap!.Value, found.ItemPowerScaling!.Value) : null;
}
