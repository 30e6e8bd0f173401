/*
 * Renders item and spell icons from local game assets into PNG files under a cache folder, and
 * hands out their paths before the files exist. Request and EnsureAsync start one render per path,
 * and ImportAsync renders a batch. Both paths take turns through one semaphore, which also guards
 * the lazily loaded catalog and atlas. Paths that failed are remembered and not retried, pending
 * shares renders that are already running, and IconsChanged fires after attempts so callers can
 * reload files. The cache folder name comes from a hash of the asset files' sizes and times, so
 * changed assets render into a new folder.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DaldaFen.IconCore;

/// <summary>Non-GUI local icon cache rendered from the game's local Unity assets.</summary>
public sealed class LocalGameIcons : IDisposable
{
    /// <summary>
    /// Stays null when no asset folder was found or hashing it failed. The render entry points then
    /// return false or do nothing.
    /// </summary>
    private readonly string? dataRoot;
    private readonly string? gameData;
    private GameAtlas? atlas;
    private GameIconCatalog? catalog;
    /// <summary>
    /// Lets one render or initialization run at a time. atlas, catalog and initializationFailed are
    /// only touched while it is held.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1);
    /// <summary>
    /// Holds the running or finished render task for each cache path, so parallel requests for the
    /// same icon share one task.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task<bool>> pending = new();
    /// <summary>
    /// Cache paths whose render failed. Entries are never removed, so those icons are not tried
    /// again by this instance.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> unavailable = new();
    private volatile bool disposed;
    /// <summary>
    /// Once set, every later Initialize throws KeyNotFoundException without trying to load again.
    /// </summary>
    private bool initializationFailed;
    public string CacheDirectory { get; }
    public string SourceIdentity { get; }
    /// <summary>
    /// Part of both the cache path and the identity hash, so changing it sends renders to a fresh
    /// folder.
    /// </summary>
    private const string CacheVersion = "atlas-v3";
    public event Action? IconsChanged;
    public event Action<Exception>? Failed;

    public LocalGameIcons(string albionFolder, string cacheRoot)
    {
        // A folder path that can't be read or is malformed counts the same as no assets found.
        try { dataRoot = FindDataRoot(albionFolder); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { dataRoot = null; }
        gameData = dataRoot is null ? null : Path.Combine(dataRoot, "StreamingAssets", "GameData");
        // If reading file metadata fails, the assets are treated as unavailable and the cache goes
        // into an "unavailable" subfolder.
        try { SourceIdentity = Identity(dataRoot); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { dataRoot = null; gameData = null; SourceIdentity = "unavailable"; }
        CacheDirectory = Path.Combine(cacheRoot, CacheVersion, SourceIdentity);
    }

    public static string? FindDataRoot(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) { return null; }
        // Surrounding whitespace and quotes are removed so a quoted path works, and a file path is
        // replaced by its directory.
        string start = Path.GetFullPath(folder.Trim().Trim('"'));
        if (File.Exists(start)) { start = Path.GetDirectoryName(start)!; }
        if (!Directory.Exists(start)) { return null; }
        // Candidates are tried in order: the folder itself, its data subfolder, a nested game
        // layout, and two levels up. The last covers a path that points inside the data folder,
        // for example StreamingAssets/GameData.
        foreach (string candidate in new[] { start, Path.Combine(start, "Albion-Online_Data"), Path.Combine(start, "game", "Albion-Online_Data"), Path.GetFullPath(Path.Combine(start, "..", "..")) })
        {
            if (File.Exists(Path.Combine(candidate, "globalgamemanagers")) && File.Exists(Path.Combine(candidate, "resources.assets")) &&
                File.Exists(Path.Combine(candidate, "StreamingAssets", "GameData", "items.bin")))
            {
                return Path.GetFullPath(candidate);
            }
        }
        return null;
    }

    private static string Identity(string? root)
    {
        if (root is null) { return "unavailable"; }
        // Hashes the root path together with the name, size and write time of each .assets and
        // .resS file plus three fixed files. Sorting by ordinal keeps enumeration order from
        // changing the result, and a missing file records -1 and 0.
        List<string> parts = [CacheVersion, root];
        foreach (string relative in Directory.EnumerateFiles(root, "*.assets")
            .Concat(Directory.EnumerateFiles(root, "*.resS"))
            .Select(Path.GetFileName)
            .OfType<string>()
            .Append("globalgamemanagers").Append("StreamingAssets/GameData/items.bin").Append("StreamingAssets/GameData/spells.bin").Order(StringComparer.Ordinal))
        {
            FileInfo info = new(Path.Combine(root, relative));
            parts.Add($"{relative}:{(info.Exists ? info.Length : -1)}:{(info.Exists ? info.LastWriteTimeUtc.Ticks : 0)}");
        }
        // The first 24 hex characters of the SHA-256 digest, lowercased, become the folder name.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n', parts)))).AsSpan(0, 24).ToString().ToLowerInvariant();
    }

    public string PathFor(string kind, string name, int? quality = null)
    {
        // A null quality gives an empty last part, so an item with no quality and the same item
        // with quality 1 map to different files.
        string key = $"{kind}\n{name}\n{quality}";
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).ToLowerInvariant();
        return Path.Combine(CacheDirectory, hash + ".png");
    }

    public string Request(string kind, string name, int? quality = null)
    {
        string path = PathFor(kind, name, quality);
        // The path comes back at once. A background render starts only if the file is neither
        // present nor known to fail, and the finished render is signalled by IconsChanged.
        if (!File.Exists(path) && !unavailable.ContainsKey(path)) { _ = EnsureAsync(kind, name, quality); }
        return path;
    }

    /// <summary>
    /// True only while a render started through EnsureAsync for this path is still running.
    /// ImportAsync batches are not tracked here.
    /// </summary>
    public bool IsLoading(string kind, string name, int? quality = null) => pending.TryGetValue(PathFor(kind, name, quality), out Task<bool>? t) && !t.IsCompleted;

    private void Initialize()
    {
        // The order matters: disposal is reported first, then an earlier failure is rethrown
        // without reloading, and an existing atlas means loading is already done.
        if (disposed) { throw new ObjectDisposedException(nameof(LocalGameIcons)); }
        if (initializationFailed) { throw new KeyNotFoundException("Local icon assets are unavailable."); }
        if (atlas is not null) { return; }
        // The null-forgiving uses rely on callers having checked dataRoot. Any failure here sets
        // initializationFailed and then rethrows.
        try { catalog = GameIconCatalog.Load(gameData!); atlas = new GameAtlas(dataRoot!); }
        catch { initializationFailed = true; throw; }
    }

    public Task<bool> EnsureAsync(string kind, string name, int? quality = null)
    {
        string path = PathFor(kind, name, quality);
        if (File.Exists(path)) { return Task.FromResult(true); }
        if (disposed || dataRoot is null || unavailable.ContainsKey(path)) { return Task.FromResult(false); }
        // A finished render whose file has since gone is dropped, so the icon is rendered again.
        if (pending.TryGetValue(path, out Task<bool>? earlier) && earlier.IsCompleted) { pending.TryRemove(KeyValuePair.Create(path, earlier)); }
        // Renders run one at a time behind the gate. The file check inside lets a task that waited
        // for another render of the same path return true without drawing again.
        return pending.GetOrAdd(path, _ => Task.Run(async () =>
        {
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (File.Exists(path)) { return true; }
                Initialize();
                Render(atlas!, catalog!, kind, name, quality, path);
                return true;
            }
            catch (Exception ex)
            {
                // Any failure marks the path unavailable, so later Request calls skip it.
                // KeyNotFoundException, from a missing definition or a failed initialization, and
                // ObjectDisposedException are not passed to Failed.
                unavailable.TryAdd(path, true);
                if (ex is not KeyNotFoundException and not ObjectDisposedException) { Failed?.Invoke(ex); }
                return false;
            }
            finally { gate.Release(); if (!disposed) { IconsChanged?.Invoke(); } }
        }));
    }

    /// <summary>Renders a batch of missing icons while holding the lock once.</summary>
    public Task ImportAsync(IEnumerable<(string Kind, string Name, int? Quality)> requests)
    {
        return Task.Run(async () =>
        {
            (string Kind, string Name, int? Quality)[] missing = requests.Distinct().Where(r => !File.Exists(PathFor(r.Kind, r.Name, r.Quality)) && !unavailable.ContainsKey(PathFor(r.Kind, r.Name, r.Quality))).ToArray();
            if (disposed || dataRoot is null || missing.Length == 0) { return; }
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                // If initialization throws, the outer catch marks every remaining request
                // unavailable.
                Initialize();
                foreach ((string kind, string name, int? quality) in missing)
                {
                    string path = PathFor(kind, name, quality);
                    if (File.Exists(path)) { continue; }
                    // A failure for one icon marks only that path, and the batch goes on.
                    try { Render(atlas!, catalog!, kind, name, quality, path); }
                    catch (Exception ex)
                    {
                        unavailable.TryAdd(path, true);
                        if (ex is not KeyNotFoundException) { Failed?.Invoke(ex); }
                    }
                }
                // Raised once per batch after all renders, and not raised when initialization
                // fails.
                IconsChanged?.Invoke();
            }
            catch (Exception ex) { foreach ((string kind, string name, int? quality) in missing) { unavailable.TryAdd(PathFor(kind, name, quality), true); } if (ex is not KeyNotFoundException) { Failed?.Invoke(ex); } }
            finally { gate.Release(); }
        });
    }

    public void Dispose()
    {
        // Setting the flag first makes new requests return false at once. The atlas is released in
        // the background after any running render has released the gate.
        disposed = true;
        GameAtlas? old;
        _ = Task.Run(async () => { await gate.WaitAsync().ConfigureAwait(false); try { old = atlas; atlas = null; catalog = null; old?.Dispose(); } finally { gate.Release(); } });
    }

    private static void Render(GameAtlas atlas, GameIconCatalog catalog, string kind, string name, int? quality, string path)
    {
        // An unknown kind throws ArgumentException, which EnsureAsync passes to Failed.
        if (kind is not "item" and not "spell") { throw new ArgumentException("Unknown icon kind."); }
        GameIconDefinition def = catalog.Find(kind, name) ?? throw new KeyNotFoundException("Icon definition unavailable: " + kind + "/" + name);
        RgbaImage image = atlas.Extract(def.Atlas, def.Sprite);
        if (kind == "item")
        {
            // Items are composed bottom to top on a 159×159 tile: tier frame, artwork, the item's
            // overlays, quality frame, then enchantment indicators.
            RgbaImage tile = new(159, 159);
            // Tiers outside 1..8, including the default 0, get no tier frame.
            if (def.Tier is >= 1 and <= 8) { tile.Over(atlas.Extract(def.Atlas, $"ITEMS_FRAME_T{def.Tier}"), 0, 0, 159, 159); }
            OverlayItemArtwork(tile, image);
            foreach (string overlay in def.Overlays ?? [])
            {
                tile.Over(atlas.Extract(def.Atlas, overlay), 0, 0, 159, 159);
            }
            string? frameSprite = ItemQuality.FrameSprite(quality);
            if (frameSprite is not null) { tile.Over(atlas.Extract(def.Atlas, frameSprite), 0, 0, 159, 159); }
            if (def.Enchantment is >= 1 and <= 4)
            {
                RgbaImage indicator = atlas.Extract(def.Atlas, $"RARE_INDICATOR_{def.Enchantment}");
                for (int j = 0; j < def.Enchantment; j++)
                {
                    // Indicators are drawn at their own size, 16 pixels apart, centred on x 74 at
                    // y 139. For enchantment 3 they start at 74 - 16 = 58, then 74 and 90.
                    tile.Over(indicator, 74 - 8 * (def.Enchantment - 1) + 16 * j, 139);
                }
            }
            image = tile;
        }
        // Both kinds are cropped to their opaque area and squared before saving.
        image = image.TrimTransparentSquare();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writes to a uniquely named temporary file and then moves it over the target, so the
        // cache path receives only a finished file. The finally block removes the temporary file
        // if the write or the move failed.
        string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { using (FileStream stream = new(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { image.SavePng(stream); } File.Move(tmp, path, true); }
        finally { if (File.Exists(tmp)) { File.Delete(tmp); } }
    }

    /// <summary>
    /// Scales the artwork to 117×117 with a 21-pixel margin on each side, since 21 + 117 + 21 =
    /// 159.
    /// </summary>
    internal static void OverlayItemArtwork(RgbaImage tile, RgbaImage artwork) =>
        tile.Over(artwork, 21, 21, 117, 117);
}
