/*
 * Keeps a folder-based catalogue of combat captures in a JSON index that stores one row per PvP
 * fight, and rebuilds capture records from it on every read. Read regroups those rows by capture
 * id and adds in-memory pending captures that are still recording and have no fights, because
 * Write persists only fight rows. The mutating methods read the whole index, change records in
 * memory and write it back while holding gate. Other methods move a library to another root with
 * hash-checked copies and path rewriting, attach kill-log item-power data to the nearest fight,
 * and delete captures, fights or videos only inside validated capture folders.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using DaldaFen.FightCore;

namespace DaldaFen.Viewer;

internal sealed class CaptureLibrary
{
    public string Root { get; private set; }  // Root folder for captures
    /// <summary>
    /// Used when neither the constructor argument nor the saved setting gives a non-blank folder.
    /// </summary>
    public static string DefaultRecordingsRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Albion Smart PvP");
    private string IndexPath => Path.Combine(Root, "pvp-index.json");  // Index file path
    /// <summary>
    /// Monitor locks are reentrant, so methods that already hold gate can call Read and Write,
    /// which take it again.
    /// </summary>
    private readonly object gate = new();  // Lock for thread safety
    private readonly JsonSerializerOptions json = new(JsonSerializerDefaults.Web) { WriteIndented = true };  // JSON serializer options
    /// <summary>
    /// Write rebuilds this from fightless captures that are still recording, and Read appends its
    /// entries, because the index file stores only fight rows.
    /// </summary>
    private readonly Dictionary<string, CaptureRecord> pending = new(StringComparer.Ordinal);  // Pending captures

    public CaptureLibrary(string? root = null)
    {
        // An explicit root wins; the settings store is read only when root is null, and a blank
        // result falls back to the default folder.
        var configured = root ?? new DaldaFenSettingsStore().Read().RecordingsFolder;
        Root = Path.GetFullPath(string.IsNullOrWhiteSpace(configured) ? DefaultRecordingsRoot : configured);
        Directory.CreateDirectory(Root);
    }

    /// <summary>
    /// Pending entries belong to the previous root, so they are dropped. The new folder is not
    /// created here; the next Write creates it.
    /// </summary>
    public void SwitchRoot(string root)
    {
        lock (gate)
        {
            Root = Path.GetFullPath(root);
            pending.Clear();
        }
    }

    public List<CaptureRecord> Read()
    {
        lock (gate)
        {
            // A missing index yields an empty list, and a file that deserializes to null is
            // treated the same way.
            var rows = File.Exists(IndexPath) ? JsonSerializer.Deserialize<List<PersistedPvp>>(File.ReadAllText(IndexPath), json) ?? [] : [];
            // Each row carries a full copy of its capture. Rows are grouped by id, the first copy
            // becomes the record, and fights and non-null details are gathered from the whole
            // group. Example: rows (capture-1, fight A) and (capture-1, fight B) become one record
            // with two PvpVideos.
            var records = rows.GroupBy(row => row.Capture.Id).Select(group =>
            {
                var record = group.First().Capture;
                record.PvpVideos = group.Select(row => row.Fight).ToList();
                record.FightIndexDetails = group.Where(row => row.Details != null).Select(row => row.Details!).ToList();
                return record;
            }).ToList();
            // A pending capture is added only when the file has no record with its id, so a
            // persisted copy takes precedence.
            foreach (var record in pending.Values.Where(record => records.All(existing => existing.Id != record.Id))) records.Add(record);
            return records;
        }
    }

    /// <summary>
    /// Keeps captures whose log or probe file still exists and skips fights with no start time or
    /// marked deleted. Each fight is paired with the detail sharing its start time, or null, and
    /// the list is sorted newest first.
    /// </summary>
    public List<PvpFightIndexEntry> ReadFightIndex() =>
        Read().Where(record => File.Exists(record.LogPath) || File.Exists(record.ProbePath))
            .SelectMany(record => record.PvpVideos
                .Where(fight => fight.StartedAtUnixMs > 0 && !record.DeletedFightStarts.Contains(fight.StartedAtUnixMs))
                .Select(fight => new PvpFightIndexEntry(
                    record,
                    fight,
                    record.FightIndexDetails.FirstOrDefault(detail => detail.StartedAtUnixMs == fight.StartedAtUnixMs))))
            .OrderByDescending(entry => entry.Fight.StartedAtUnixMs)
            .ToList();

    /// <summary>
    /// Replaces all details of one capture and stores the log path, length, last write time and
    /// engine version they came from. An unknown id is ignored.
    /// </summary>
    public void UpdateFightIndexDetails(string recordId, FileInfo log, List<FightIndexDetails> details)
    {
        lock (gate)
        {
            var records = Read();
            var record = records.FirstOrDefault(item => item.Id == recordId);
            if (record == null) return;
            record.FightIndexDetails = details;
            record.FightDetailsLogPath = log.FullName;
            record.FightDetailsLogLength = log.Length;
            record.FightDetailsLogWriteTicks = log.LastWriteTimeUtc.Ticks;
            record.FightDetailsEngineVersion = FightReviewEngine.Version;
            Write(records);
        }
    }

    public CaptureRecord Create(string? recordingsRoot = null)
    {
        var startedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The id comes from the start time in Unix milliseconds. A collision with an indexed id or
        // an existing folder appends a counter. Example: startedAt 1000 gives capture-1000, then
        // capture-1000-1, then capture-1000-2.
        var baseId = $"capture-{startedAt}";
        var id = baseId;
        var suffix = 1;
        // A non-blank recordingsRoot applies to this capture only. The record keeps it, so
        // SafeCaptureDirectory later resolves the folder there.
        var root = Path.GetFullPath(string.IsNullOrWhiteSpace(recordingsRoot) ? Root : recordingsRoot.Trim());
        var candidateDirectory = Path.Combine(root, "captures", id);
        var existingIds = Read().Select(record => record.Id).ToHashSet(StringComparer.Ordinal);
        while (existingIds.Contains(id) || Directory.Exists(candidateDirectory))
        {
            id = $"{baseId}-{suffix++}";
            candidateDirectory = Path.Combine(root, "captures", id);
        }
        Directory.CreateDirectory(candidateDirectory);
        var record = new CaptureRecord
        {
            Id = id,
            StartedAtUnixMs = startedAt,
            Status = "recording",
            RecordingsRoot = root,
            LogPath = Path.Combine(candidateDirectory, "combat.jsonl"),
            ProbePath = Path.Combine(candidateDirectory, "probe.jsonl"),
            ManifestPath = Path.Combine(candidateDirectory, "capture.json")
        };
        // The new record has no fights, so Write keeps it only in pending until an Update adds
        // fights.
        lock (gate)
        {
            var records = Read();
            records.Add(record);
            Write(records);
        }
        return record;
    }

    /// <summary>
    /// Replaces the record with the same id or appends it, then rewrites the index. A fightless
    /// record is kept only in pending, and only while its status is recording.
    /// </summary>
    public void Update(CaptureRecord record)
    {
        lock (gate)
        {
            var records = Read();
            var index = records.FindIndex(item => item.Id == record.Id);
            if (index >= 0) records[index] = record;
            else records.Add(record);
            Write(records);
        }
    }

    /// <summary>
    /// Copies every capture into targetRoot and merges them into that root's index, leaving the
    /// source folders and index as they are. The returned original folders are the list
    /// RemoveMovedOriginals expects.
    /// </summary>
    public List<string> CopyAndMergeTo(string targetRoot)
    {
        lock (gate)
        {
            var target = Path.GetFullPath(targetRoot);
            var currentRoot = Path.GetFullPath(Root);
            // Refusing nested roots stops the copy from descending into its own output. It also
            // keeps a later removal of the originals away from the copies.
            if (IsWithin(target, currentRoot) || IsWithin(currentRoot, target)) throw new InvalidOperationException("The recording folders cannot contain one another.");
            var targetLibrary = new CaptureLibrary(target);
            var source = Read();
            var destinationRecords = targetLibrary.Read();
            var backups = new List<string>();
            // Ids are compared case-insensitively here, so capture-1 and CAPTURE-1 count as the
            // same folder name.
            var taken = destinationRecords.Select(record => record.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var record in source)
            {
                // A capture that fails validation aborts the merge before the target index is
                // written, though folders already copied stay on disk.
                var original = SafeCaptureDirectory(record) ?? throw new InvalidOperationException("A recording is outside its expected capture folder.");
                if (!Directory.Exists(original)) throw new DirectoryNotFoundException("Recording folder not found: " + original);
                // A clash with a taken id or an existing folder appends a dash and the first eight
                // hex digits of a new GUID, retrying until the name is free.
                var id = record.Id;
                while (taken.Contains(id) || Directory.Exists(Path.Combine(target, "captures", id))) id = record.Id + "-" + Guid.NewGuid().ToString("N")[..8];
                var newDir = Path.Combine(target, "captures", id);
                CopyDirectory(original, newDir);
                // Rewriting the copied manifest makes absolute paths inside the old folder point
                // into the new one.
                RewriteManifest(Path.Combine(newDir, Path.GetFileName(record.ManifestPath)), original, newDir);
                // sr keeps blank paths and throws for paths outside the original folder. It maps
                // the rest to the same relative path under newDir. Example:
                // /rec/captures/capture-1/pvp-2.mp4 becomes newDir/pvp-2.mp4.
                string sr(string path) =>
                    string.IsNullOrWhiteSpace(path) ? path :
                    IsWithin(Path.GetFullPath(path), original) ? Path.Combine(newDir, Path.GetRelativePath(original, Path.GetFullPath(path))) :
                    throw new InvalidOperationException("A recording file is outside its capture folder.");
                record.Id = id; record.RecordingsRoot = target; record.LogPath = sr(record.LogPath); record.ProbePath = sr(record.ProbePath); record.ManifestPath = sr(record.ManifestPath);
                record.VideoPaths = record.VideoPaths.Select(sr).ToList();
                foreach (var fight in record.PvpVideos) { fight.Path = sr(fight.Path); foreach (var segment in fight.Segments) segment.Path = sr(segment.Path); }
                // The details log identity is cleared because the stored path names the old
                // location.
                record.FightDetailsLogPath = null;
                record.FightDetailsLogLength = null;
                record.FightDetailsLogWriteTicks = null;
                taken.Add(id);
                destinationRecords.Add(record);
                backups.Add(original);
            }
            // The target index is written once, after all copies succeed; an earlier exception
            // leaves it unchanged.
            targetLibrary.Write(destinationRecords);
            return backups;
        }
    }

    /// <summary>
    /// Deletes the originals only when the list names exactly the validated capture folders of the
    /// current index, compared case-insensitively, and then empties the index. A mismatch or any
    /// exception returns false, and folders deleted before an exception stay deleted.
    /// </summary>
    public bool RemoveMovedOriginals(IReadOnlyList<string> originals)
    {
        lock (gate)
        {
            try
            {
                var source = Read();
                var expected = source.Select(SafeCaptureDirectory).Where(path => path != null).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Example: index folders {A, B} with originals [A, a] fail, because two folders
                // are expected but only one distinct original is given.
                if (expected.Count != originals.Distinct(StringComparer.OrdinalIgnoreCase).Count() || originals.Any(path => !expected.Contains(path))) return false;
                foreach (var path in originals.Distinct(StringComparer.OrdinalIgnoreCase)) Directory.Delete(path, true);
                // Writing an empty list also clears pending.
                Write([]);
                return true;
            }
            catch { return false; }
        }
    }
    /// <summary>
    /// Walks the manifest JSON and rewrites string values that are fully qualified paths inside
    /// original to the same relative path under destination. A missing manifest is skipped, and
    /// JSON that parses to null throws.
    /// </summary>
    private static void RewriteManifest(string path, string original, string destination)
    {
        void Visit(JsonNode? node)
        {
            if (node is JsonObject obj)
                foreach (var pair in obj.ToArray())
                    if (pair.Value is JsonValue value && value.TryGetValue<string>(out var text) && Path.IsPathFullyQualified(text) && IsWithin(text, original))
                        obj[pair.Key] = Path.Combine(destination, Path.GetRelativePath(original, text));
                    else Visit(pair.Value);
            else if (node is JsonArray array)
                for (var i = 0; i < array.Count; i++)
                    if (array[i] is JsonValue value && value.TryGetValue<string>(out var text) && Path.IsPathFullyQualified(text) && IsWithin(text, original)) array[i] = Path.Combine(destination, Path.GetRelativePath(original, text));
                    else Visit(array[i]);
        }
        if (!File.Exists(path)) return;
        var root = JsonNode.Parse(File.ReadAllText(path)) ?? throw new InvalidDataException("Invalid recording manifest.");
        Visit(root);
        File.WriteAllText(path, root.ToJsonString());
    }
    /// <summary>
    /// A path counts as inside root when its path relative to root is "." or is neither rooted nor
    /// climbs out with "..". Example: under root /rec/a, /rec/a/b gives "b" and is inside, while
    /// /rec/ab gives "../ab" and is outside.
    /// </summary>
    private static bool IsWithin(string path, string root)
    {
        var relative = Path.GetRelativePath(root, path);
        return relative == "." || (!Path.IsPathRooted(relative) && relative != ".." && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal));
    }
    /// <summary>
    /// Copies a tree recursively and refuses reparse points on folders and files. It never
    /// overwrites an existing file and throws when the SHA-256 hashes of a source and its copy
    /// differ.
    /// </summary>
    private static void CopyDirectory(string source, string destination)
    {
        if ((File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked recording folders cannot be moved automatically.");
        Directory.CreateDirectory(destination);
        foreach (var file in Directory.EnumerateFiles(source))
        {
            if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked recording files cannot be moved automatically.");
            var target = Path.Combine(destination, Path.GetFileName(file));
            File.Copy(file, target, false);
            using var sourceStream = File.OpenRead(file);
            using var targetStream = File.OpenRead(target);
            if (!SHA256.HashData(sourceStream).SequenceEqual(SHA256.HashData(targetStream))) throw new IOException("A copied recording failed verification.");
        }
        // Each subfolder is checked for a reparse point when its recursive call starts.
        foreach (var directory in Directory.EnumerateDirectories(source)) CopyDirectory(directory, Path.Combine(destination, Path.GetFileName(directory)));
    }
    /// <summary>
    /// Attaches the backfill to one matching fight and writes the index. It returns false with a
    /// message when the capture or a matching fight is missing.
    /// </summary>
    public bool HardOverwriteFightFromKillLog(string recordId, KillLogBackfillInfo backfill, out string message)
    {
        lock (gate)
        {
            var records = Read();
            var record = records.FirstOrDefault(item => item.Id == recordId);
            if (record == null)
            {
                message = "The selected recording no longer exists.";
                return false;
            }

            // A fight matches when the kill time lies between 5 s before its start and 30 s after
            // its end, using start plus 120 s when no end is known. Example: start 10000 with no
            // end accepts kill times 5000 through 160000.
            var fights = record.PvpVideos
                .Where(fight =>
                    fight.StartedAtUnixMs > 0 &&
                    backfill.KillTimestampUnixMs >= fight.StartedAtUnixMs - 5_000 &&
                    backfill.KillTimestampUnixMs <= (fight.EndedAtUnixMs ?? (fight.StartedAtUnixMs + 120_000)) + 30_000)
                .ToArray();
            if (fights.Length == 0)
            {
                message = "No PvP fight in the selected recording matches this kill time.";
                return false;
            }

            // The fight whose end, or start when it has no end, lies closest to the kill time
            // wins. OrderBy is stable, so a tie keeps the earlier listed fight.
            var fight = fights.OrderBy(item => Math.Abs((item.EndedAtUnixMs ?? item.StartedAtUnixMs) - backfill.KillTimestampUnixMs)).First();
            fight.KillLogBackfill = backfill;
            // Manual item-power overrides for the killer or victim in this fight are removed, so
            // the backfill replaces them for those two players.
            record.ManualItemPowerOverrides.RemoveAll(value =>
                value.FightStartedAtUnixMs == fight.StartedAtUnixMs &&
                (string.Equals(value.PlayerName, backfill.Killer.Name, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(value.PlayerName, backfill.Victim.Name, StringComparison.OrdinalIgnoreCase)));
            Write(records);
            // The message shows the fight start in local time as hours, minutes and seconds.
            message = $"Backfilled PvP fight at {DateTimeOffset.FromUnixTimeMilliseconds(fight.StartedAtUnixMs).ToLocalTime():HH:mm:ss}.";
            return true;
        }
    }

    /// <summary>
    /// Reads the kill-log backfill entries from the recording's log (or the given review log),
    /// keeps those involving the recorded player, and applies the latest entry per kill time
    /// to the matching fight. Returns the number of fights updated.
    /// </summary>
    public int ApplyCapturedKillLogBackfills(string recordId, string? reviewLogPath = null)
    {
        // Runs without taking gate. Each backfill goes through HardOverwriteFightFromKillLog,
        // which rereads and rewrites the index under the lock.
        var record = Read().FirstOrDefault(item => item.Id == recordId);
        if (record == null || string.IsNullOrWhiteSpace(record.PlayerName)) return 0;
        var logPath = reviewLogPath ?? record.LogPath;
        if (!File.Exists(logPath)) return 0;
        var backfills = new List<KillLogBackfillInfo>();
        foreach (var line in File.ReadLines(logPath))
        {
            try
            {
                // Each line is parsed on its own, and only JsonException is caught, so malformed
                // lines are skipped.
                using var document = JsonDocument.Parse(line);
                if (!document.RootElement.TryGetProperty("type", out var format) ||
                    format.GetString() != "kill_log_item_power") continue;
                var entry = JsonSerializer.Deserialize<KillLogBackfillInfo>(document.RootElement.GetRawText(), json);
                if (entry == null) continue;
                if (string.Equals(entry.Killer.Name, record.PlayerName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(entry.Victim.Name, record.PlayerName, StringComparison.OrdinalIgnoreCase)) backfills.Add(entry);
            }
            catch (JsonException) { }
        }
        var count = 0;
        // Entries that share a kill time collapse to the last one in file order. Example: three
        // lines with kill time 5000 apply only the third. Only successful overwrites are counted.
        foreach (var backfill in backfills.GroupBy(item => item.KillTimestampUnixMs).Select(group => group.Last()))
            if (HardOverwriteFightFromKillLog(recordId, backfill, out _)) count++;
        return count;
    }

    /// <summary>
    /// An empty selection returns before locking. Otherwise the capture folders are removed as far
    /// as possible, and then the index is rewritten without those records.
    /// </summary>
    public void Delete(IEnumerable<CaptureRecord> selected)
    {
        var selectedIds = selected.Select(record => record.Id).ToHashSet(StringComparer.Ordinal);
        if (selectedIds.Count == 0) return;
        lock (gate)
        {
            var records = Read();
            foreach (var record in records.Where(record => selectedIds.Contains(record.Id))) DeleteCaptureFiles(record);
            Write(records.Where(record => !selectedIds.Contains(record.Id)).ToList());
        }
    }

    /// <summary>
    /// Captures that are still recording are skipped. For the others, the selected fights are
    /// marked deleted and their review files and unshared videos are removed. If a capture's folder
    /// fails validation, its files stay but its fights remain marked.
    /// </summary>
    public void RemoveFights(IEnumerable<PvpFightIndexEntry> selected)
    {
        lock (gate)
        {
            var records = Read();
            foreach (var group in selected.GroupBy(entry => entry.Record.Id))
            {
                var record = records.FirstOrDefault(value => value.Id == group.Key);
                if (record == null || record.Status == "recording") continue;
                foreach (var f in group) if (!record.DeletedFightStarts.Contains(f.Fight.StartedAtUnixMs)) record.DeletedFightStarts.Add(f.Fight.StartedAtUnixMs);
                var remainingFights = record.PvpVideos.Where(f => !record.DeletedFightStarts.Contains(f.StartedAtUnixMs)).ToArray();
                var folder = SafeCaptureDirectory(record);
                if (folder == null) continue;
                // The trailing separator stops the prefix test from matching a sibling folder such
                // as capture-1-2 when the folder is capture-1.
                var captureRoot = Path.GetFullPath(folder) + Path.DirectorySeparatorChar;
                foreach (var f in group)
                {
                    // Review files are named after the fight's start time, for example
                    // coach-5000.json.
                    var review = Path.Combine(folder, $"coach-{f.Fight.StartedAtUnixMs}.json");
                    if (File.Exists(review)) File.Delete(review);
                }
                foreach (var file in group.SelectMany(e => FightVideoPaths(e.Fight)).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    var p = Path.GetFullPath(file);
                    // A video is deleted only when it lies inside the capture folder, no remaining
                    // fight uses it, it exists, and its name starts with pvp-.
                    if (!p.StartsWith(captureRoot, StringComparison.OrdinalIgnoreCase) || remainingFights.Any(f => FightVideoPaths(f).Any(path => string.Equals(Path.GetFullPath(path), p, StringComparison.OrdinalIgnoreCase))) || !File.Exists(p)) continue;
                    if (Path.GetFileName(p).StartsWith("pvp-", StringComparison.OrdinalIgnoreCase)) File.Delete(p);
                }
                // With no fights left, the whole capture folder and its record are removed.
                if (remainingFights.Length == 0)
                {
                    DeleteCaptureFiles(record);
                    records.Remove(record);
                }
            }
            Write(records);
        }
    }

    /// <summary>
    /// Yields the segment paths and then the fight's own path, skipping blanks. Callers remove
    /// duplicates themselves.
    /// </summary>
    private static IEnumerable<string> FightVideoPaths(PvpVideoInfo fight)
        => fight.Segments.Select(segment => segment.Path).Append(fight.Path).Where(path => !string.IsNullOrWhiteSpace(path));

    /// <summary>
    /// Sums the sizes of the distinct video files. A path that is absent or raises an IO, access,
    /// argument, overflow or support error counts as missing. Example: files of 100 and 200 bytes
    /// plus one absent path give (300, 2, 1).
    /// </summary>
    public static (long Bytes, int FileCount, int MissingCount) FightVideoSize(PvpVideoInfo fight)
    {
        long bytes = 0;
        var files = 0;
        var missing = 0;
        foreach (var path in FightVideoPaths(fight).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                var info = new FileInfo(path);
                if (!info.Exists) { missing++; continue; }
                // checked makes a total beyond the long range throw OverflowException. The catch
                // then counts that file as missing and leaves bytes unchanged.
                bytes = checked(bytes + info.Length);
                files++;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or OverflowException or NotSupportedException)
            {
                missing++;
            }
        }
        return (bytes, files, missing);
    }

    private void DeleteCaptureFiles(CaptureRecord record)
    {
        try
        {
            var folder = SafeCaptureDirectory(record);
            if (folder != null && Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
        }
        // Deleting the indexed entry remains the primary user action; stale files are harmless.
        catch { }
    }
    /// <summary>
    /// Returns the folder only when the id starts with capture-, contains no directory separator,
    /// and the manifest's folder equals RecordingsRoot (or Root) plus captures/id, compared
    /// case-insensitively. Callers treat null as a reason to skip deletion or abort a copy.
    /// </summary>
    private string? SafeCaptureDirectory(CaptureRecord record)
    {
        if (!record.Id.StartsWith("capture-", StringComparison.Ordinal) ||
            record.Id.IndexOfAny([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar]) >= 0) return null;
        var captureRoot = Path.GetFullPath(Path.Combine(record.RecordingsRoot ?? Root, "captures", record.Id));
        var folder = Path.GetFullPath(Path.GetDirectoryName(record.ManifestPath) ?? "");
        return string.Equals(folder, captureRoot, StringComparison.OrdinalIgnoreCase) ? folder : null;
    }

    /// <summary>
    /// Rebuilds pending, then persists one row per non-deleted fight that has a start time, newest
    /// first. A record with no such fight drops out of the file.
    /// </summary>
    private void Write(List<CaptureRecord> records)
    {
        lock (gate)
        {
            Directory.CreateDirectory(Root);
            pending.Clear();
            foreach (var record in records.Where(record => record.Status == "recording" && record.PvpVideos.Count == 0)) pending[record.Id] = record;
            var rows = records
                .SelectMany(record => record.PvpVideos
                    .Where(fight => fight.StartedAtUnixMs > 0 && !record.DeletedFightStarts.Contains(fight.StartedAtUnixMs))
                    .Select(fight => new PersistedPvp(record, fight, record.FightIndexDetails.FirstOrDefault(detail => detail.StartedAtUnixMs == fight.StartedAtUnixMs))))
                .OrderByDescending(row => row.Fight.StartedAtUnixMs)
                .ToList();
            // Writing to a temporary file and then moving it over the index means a failed
            // serialization or write leaves the previous index intact.
            var temp = IndexPath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(rows, json));
            File.Move(temp, IndexPath, overwrite: true);
        }
    }
}
