/*
 * Finishes a recording and loads recorded PvP fights for review. When the capture process ends,
 * CompleteCapture stamps the record, fills in fight, video and player details from the capture
 * manifest and combat log through TryReadCaptureDetails, saves it to the capture library, and
 * resets the shared capture flags. LoadSelectedCapture brings a record into review. It makes sure
 * the log matches the current schema, replaying the raw probe into a temporary directory when it
 * does not, then reloads the record and resolves local, ally and enemy ids for each fight before
 * building the review scope list. Temporary replay directories are collected in
 * probeReviewDirectories and removed later by CleanupProbeReviewDirectories.
 */
using System.IO;
using System.Globalization;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Text;
using System.Text.RegularExpressions;
using DaldaFen.FightCore;

namespace DaldaFen.Viewer;

public partial class MainWindow
{
    /// <summary>
    /// Runs when the capture core ends. An exitCode of 0 marks the record completed, and any other
    /// value, null included, marks it stopped and writes a diagnostic line.
    /// </summary>
    private void CompleteCapture(CaptureRecord record, int? exitCode)
    {
        // While a review runs during video export, the stored library copy replaces the passed
        // record, so the update below starts from what the library holds.
        var selectedReviewScope = reviewDuringVideoExport ? captureLibrary.Read().FirstOrDefault(item => item.Id == record.Id) : null;
        if (selectedReviewScope is not null) record = selectedReviewScope;
        // Taken before the record is rewritten so the same fight can be reselected once the scopes
        // are rebuilt further down. It is null when a different capture is under review.
        var selectedScope = selectedCapture?.Id == record.Id ? ReviewScope.SelectedItem as ReviewScopeOption : null;
        record.EndedAtUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        record.Status = exitCode == 0 ? "completed" : "stopped";
        TryReadCaptureDetails(record);
        captureLibrary.Update(record);
        captureLibrary.ApplyCapturedKillLogBackfills(record.Id);
        // The capture is queued as the latest one to open only when the user is not reviewing it
        // and it has at least one fight with a start time above zero that has not been deleted.
        if (selectedScope is null && record.PvpVideos.Any(fight =>
                fight.StartedAtUnixMs > 0 &&
                !record.DeletedFightStarts.Contains(fight.StartedAtUnixMs)))
            pendingLatestCaptureId = record.Id;
        // The process handle and the interaction lock are released only for the capture that is
        // actually running, so a completion for another record leaves them alone.
        if (activeCapture?.Id == record.Id)
        {
            activeCapture = null;
            captureProcess?.Dispose();
            captureProcess = null;
            SetCaptureInteractionLock(false);
        }
        captureStopping = false;
        capturePlayerSynchronized = false;
        reviewDuringVideoExport = false;
        predictiveCaptureActive = false;
        SetVideoProcessingSnackbar(false);
        ClearActiveCaptureDisplay();
        SetCaptureState("Ready");
        // A null exit code also lands here, because null is not equal to 0.
        if (exitCode != 0)
        {
            ViewerDiagnostics.Write($"Capture core exited with code {exitCode}: {captureError ?? "No error message"}");
            AiStatus.Text = L.T("Recording stopped unexpectedly. Please try again.");
        }
        RefreshHistoryItems();
        var completedStart = selectedScope?.StartedAtUnixMs;
        // The review is restored only if the same record is still selected with a log loaded.
        // Scopes are rebuilt from the updated fights and the fight with the same start time is
        // reselected; if none matches, the first scope chosen by ConfigureReviewScopes stays
        // selected.
        if (completedStart is long start && selectedCapture is { } selected &&
            selected.Id == record.Id && logFilePath is not null)
        {
            ConfigureReviewScopes(selected);
            if (ReviewScope.Items.OfType<ReviewScopeOption>().FirstOrDefault(scope => scope.StartedAtUnixMs == start) is { } match)
                ReviewScope.SelectedItem = match;
            ApplyReviewScope();
        }
        // A window close requested during recording waits until this point, after the record has
        // been saved.
        if (closeAfterCapture)
        {
            closeAfterCapture = false;
            Close();
        }
    }

    /// <summary>
    /// Fills the record from the manifest JSON and then from the combat log, with reviewLogPath
    /// taking the place of LogPath when given. Any exception silently ends the read and leaves
    /// whatever was already assigned.
    /// </summary>
    private static void TryReadCaptureDetails(CaptureRecord record, string? reviewLogPath = null)
    {
        try
        {
            if (File.Exists(record.ManifestPath))
            {
                using var document = JsonDocument.Parse(File.ReadAllText(record.ManifestPath));
                // Entries in "videos" that are not strings are skipped.
                var videos = document.RootElement.TryGetProperty("videos", out var items) && items.ValueKind == JsonValueKind.Array
                    ? items.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.String).Select(item => item.GetString()).ToList()
                    : [];
                if (document.RootElement.TryGetProperty("pvpVideos", out var pvpItems) && pvpItems.ValueKind == JsonValueKind.Array)
                {
                    // Each pvpVideos entry becomes a PvpVideoInfo. Ids that are not numeric are
                    // dropped, and an entry without a positive startedAtUnixMs gets 0 and is then
                    // filtered out by the Where below.
                    record.PvpVideos = pvpItems.EnumerateArray()
                        .Select(video => new PvpVideoInfo
                        {
                            Path = Text(video, "path") ?? "",
                            StartedAtUnixMs = Number(video, "startedAtUnixMs", out var start) ? start : 0,
                            EndedAtUnixMs = Number(video, "endedAtUnixMs", out var end) ? end : null,
                            EnemyEntityIds = TryProperty(video, "enemyEntityIds", out var ids) && ids.ValueKind == JsonValueKind.Array
                                ? ids.EnumerateArray()
                                    .Select(item => TryLong(item, out var id) ? (long?)id : null)
                                    .Where(id => id.HasValue).Select(id => id!.Value).ToList()
                                : [],
                            AllyEntityIds = TryProperty(video, "allyEntityIds", out var allyIds) && allyIds.ValueKind == JsonValueKind.Array
                                ? allyIds.EnumerateArray()
                                    .Select(item => TryLong(item, out var id) ? (long?)id : null)
                                    .Where(id => id.HasValue).Select(id => id!.Value).ToList()
                                : [],
                            LocalEntityId = Number(video, "localEntityId", out var localId) ? localId : null,
                            CompletionReason = Text(video, "completionReason"),
                            Segments = TryProperty(video, "segments", out var segments) && segments.ValueKind == JsonValueKind.Array
                                ? JsonSerializer.Deserialize<List<PvpVideoSegmentInfo>>(segments.GetRawText(), new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? []
                                : [],
                            MapContext = TryReadMapContext(video)
                        })
                        .Where(video => video.StartedAtUnixMs > 0)
                        .ToList();
                    // Set only when the manifest holds a pvpVideos array. Without one, PvpVideos
                    // keeps its earlier value, which still feeds VideoPaths below.
                    record.PvpManifestIndexed = true;
                }
                // Plain videos come first, then fight paths, with blanks removed and
                // case-insensitive duplicates folded onto the first spelling. Example: ["a.mp4"]
                // plus fight paths "A.MP4" and "" gives ["a.mp4"].
                record.VideoPaths = videos.Concat(record.PvpVideos.Select(video => video.Path))
                    .Where(path => !string.IsNullOrWhiteSpace(path))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                if (document.RootElement.TryGetProperty("localPlayer", out var localPlayer) && localPlayer.ValueKind == JsonValueKind.Object)
                {
                    // Equipment and skill elements are cloned so they stay usable after the
                    // JsonDocument is disposed at the end of its using scope.
                    record.LocalPlayerLoadout = new LocalPlayerLoadoutInfo
                    {
                        EntityId = Number(localPlayer, "entityId", out var entityId) ? entityId : 0,
                        PlayerName = Text(localPlayer, "playerName"),
                        Server = ServerRegion.Display(Text(localPlayer, "server")),
                        Equipment = TryProperty(localPlayer, "equipment", out var equipment) && equipment.ValueKind == JsonValueKind.Array ? equipment.EnumerateArray().Select(item => item.Clone()).ToList() : [],
                        SelectedSkills = TryProperty(localPlayer, "selectedSkills", out var skills) && skills.ValueKind == JsonValueKind.Array ? skills.EnumerateArray().Select(item => item.Clone()).ToList() : []
                    };
                    // The loadout only fills a name or server that is still missing. The log
                    // events below can overwrite both.
                    record.PlayerName ??= record.LocalPlayerLoadout.PlayerName;
                    record.Server ??= record.LocalPlayerLoadout.Server;
                }
            }

            var path = reviewLogPath ?? record.LogPath;
            if (!File.Exists(path)) return;
            var foundLocalPlayer = false;
            // Each line is parsed as its own JSON object, and only login and rebound events are
            // used. A malformed line throws, and the catch then ends the whole read.
            foreach (var line in ReadSharedLines(path))
            {
                using var document = JsonDocument.Parse(line);
                var root = document.RootElement;
                var format = Text(root, "type");
                if (format is not ("local_login" or "local_player_rebound")) continue;
                var eventFormat = Text(root, "type");
                // Later events overwrite earlier ones, but a missing field keeps the current
                // value.
                record.PlayerName = Text(root, "playerName") ?? record.PlayerName;
                record.Server = ServerRegion.Display(Text(root, "server")) ?? record.Server;
                // A rebound id always wins and blocks every later login id, while a login id only
                // fills an empty id when no rebound came first. Example: login 10, rebound 20,
                // login 30 leaves 20.
                if (eventFormat == "local_player_rebound" && Number(root, "entityId", out var localEntityId))
                {
                    record.LocalEntityId = localEntityId;
                    foundLocalPlayer = true;
                }
                else if (eventFormat == "local_login" && !foundLocalPlayer && !record.LocalEntityId.HasValue &&
                         Number(root, "entityId", out var loginEntityId))
                    record.LocalEntityId = loginEntityId;
            }
        }
        catch { }
    }

    /// <summary>
    /// Returns null when "mapContext" is absent or is not an object. A tier too large for int makes
    /// the checked cast throw OverflowException, which leaves the fight Select in
    /// TryReadCaptureDetails and ends that read in its catch.
    /// </summary>
    private static MapContextInfo? TryReadMapContext(JsonElement video)
    {
        if (!TryProperty(video, "mapContext", out var map) || map.ValueKind != JsonValueKind.Object) return null;
        var info = new MapContextInfo
        {
            ClusterIndex = Text(map, "clusterIndex") ?? "",
            MapName = Text(map, "mapName") ?? "Unknown map",
            Tier = Number(map, "tier", out var tier) ? checked((int)tier) : null,
            Zone = Text(map, "zone") ?? "Unknown",
            WorldType = Text(map, "worldType"),
            MapFile = Text(map, "mapFile")
        };
        // Any cluster index containing this text, in any case, overrides the manifest map name.
        if (info.ClusterIndex.Contains("DRAGONAREA", StringComparison.OrdinalIgnoreCase))
            info.MapName = "Ancient Lands";
        return info;
    }

    private void RefreshHistory(object sender, RoutedEventArgs e)
    {
        RefreshHistoryItems();
    }

    /// <summary>
    /// Swaps in the library's current copy of the selected record, which becomes null if the record
    /// is gone. This happens only while a log is loaded.
    /// </summary>
    private void RefreshHistoryItems()
    {
        if (selectedCapture is { } selected && logFilePath is not null)
            selectedCapture = captureLibrary.Read().FirstOrDefault(record => record.Id == selected.Id);
        UpdateSmartCoachAvailability();
    }

    /// <summary>
    /// Managing fights in the picker is turned off while a review runs during video export. Closing
    /// the picker without a choice does nothing.
    /// </summary>
    private async void ChoosePvpFight(object sender, RoutedEventArgs e)
    {
        var picker = new PvpFightPickerWindow(captureLibrary, manage: false, allowManaging: !reviewDuringVideoExport)
        {
            Owner = this
        };
        if (picker.ShowDialog() != true || picker.SelectedFight is not { } item) return;
        await SelectPvp(item.Record, item.Fight);
    }

    /// <summary>
    /// Settings are saved only after a successful load.
    /// </summary>
    private async Task SelectPvp(CaptureRecord record, PvpVideoInfo? fight)
    {
        if (!await LoadSelectedCapture(record, fight)) return;
        SaveSettings();
    }

    /// <summary>
    /// Each call cancels the previous load's token and owns a new one. Every failure or
    /// cancellation returns false, and the finally hides the overlay only if no newer load has
    /// taken over, so overlapping loads keep it visible.
    /// </summary>
    private async Task<bool> LoadSelectedCapture(CaptureRecord record, PvpVideoInfo? requestedFight = null)
    {
        probeReplayCancellation?.Cancel();
        var replayCancellation = new CancellationTokenSource();
        probeReplayCancellation = replayCancellation;
        ReviewLoadingOverlay.Visibility = Visibility.Visible;
        try
        {
            // Let WPF paint the review loading layer before unloading the current player.
            await Dispatcher.InvokeAsync(static () => { }, System.Windows.Threading.DispatcherPriority.ContextIdle, replayCancellation.Token);
            // All review state is cleared first, so a load that fails partway leaves nothing
            // selected.
            selectedCapture = null; allLoadedEvents = []; loadedEvents = []; fightLog = null; logFilePath = null;
            changingReviewScope = true; ReviewScope.ItemsSource = null; changingReviewScope = false;
            ClearVideo(); ConfigurePvpFightDisplay(null); UpdateSmartCoachAvailability();
            if (!SettingsWindow.IsAlbionFolder(AlbionFolder.Text))
                ShowCoachSnackbar(L.T("Check your Albion folder in Settings."));
            consumableIcons = ConsumableIconCatalog.Load(AlbionFolder.Text.Trim());
            var probe = ResolveProbePath(record);
            // A log already in the current schema is used as it is. Otherwise the replay targets a
            // cache path derived from it.
            var replayedLog = ProbeReviewSource.IsCurrent(record.LogPath)
                ? record.LogPath
                : ProbeReviewSource.CachePath(record.LogPath);
            try
            {
                AiStatus.Text = L.T("Loading...");
                // The probe is replayed through the application executable into a fresh temporary
                // directory. The result is moved over the cache only after its schema checks out,
                // so a failed replay never replaces the cache.
                if (!ProbeReviewSource.IsCurrent(replayedLog))
                {
                    if (probe is null) throw new FileNotFoundException("The raw probe is required to update this log.");
                    var temporaryDirectory = Path.Combine(Path.GetTempPath(), "Albion Smart PvP-review-" + Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(temporaryDirectory);
                    // Recorded so CleanupProbeReviewDirectories can delete the directory later.
                    probeReviewDirectories.Add(temporaryDirectory);
                    var temporary = Path.Combine(temporaryDirectory, "combat.jsonl");
                    await ProbeReviewSource.ReplayAsync(Environment.ProcessPath ?? throw new InvalidOperationException("Application executable not found."),
                        probe, temporary, AlbionFolder.Text.Trim(), replayCancellation.Token);
                    if (!ProbeReviewSource.IsCurrent(temporary)) throw new InvalidDataException("Reprocessed log has an unexpected schema.");
                    File.Move(temporary, replayedLog, overwrite: true);
                }
                // Cancellation is checked once more before the record or library is touched.
                replayCancellation.Token.ThrowIfCancellationRequested();
            }
            catch (OperationCanceledException) { return false; }
            catch (Exception exception)
            {
                ViewerDiagnostics.Write("Cannot replay PvP probe", exception);
                ShowCoachSnackbar(L.T("This recording could not be opened."));
                return false;
            }
            // Details are read from the replayed log rather than LogPath, because only the
            // replayed log is known to be in the current schema.
            TryReadCaptureDetails(record, replayedLog);
            captureLibrary.Update(record);
            captureLibrary.ApplyCapturedKillLogBackfills(record.Id, replayedLog);
            // Re-read after the backfills so the in-memory record includes them. If the record has
            // vanished from the library, the local instance is kept.
            record = captureLibrary.Read().FirstOrDefault(item => item.Id == record.Id) ?? record;
            // Assigned after the re-read so a probe found through the derived name replaces the
            // stored path.
            if (probe is not null) record.ProbePath = probe;
            selectedCapture = record;
            LoadLog(replayedLog);
            // Success is judged by logFilePath holding the replayed path once LoadLog returns. Any
            // other value counts as a failed open.
            if (!string.Equals(logFilePath, replayedLog, StringComparison.Ordinal))
            {
                selectedCapture = null;
                UpdateSmartCoachAvailability();
                ShowCoachSnackbar(L.T("This recording could not be opened."));
                return false;
            }
            // Ids are resolved and saved before the scopes are built, because the scope labels and
            // summaries read each fight's LocalEntityId.
            PopulateFightLocalIds(record);
            captureLibrary.Update(record);
            ConfigureReviewScopes(record);
            ApplyReviewScope();
            // The requested fight must match on both start and end time. If nothing matches, the
            // first scope stays selected.
            if (requestedFight is not null &&
                ReviewScope.Items.OfType<ReviewScopeOption>().FirstOrDefault(option =>
                    option.StartedAtUnixMs == requestedFight.StartedAtUnixMs &&
                    option.EndedAtUnixMs == requestedFight.EndedAtUnixMs) is { } selectedFight)
                ReviewScope.SelectedItem = selectedFight;
            // Waits for the media to open, then for one more idle pass, so the player is ready and
            // painted before the overlay is hidden.
            await WaitForReviewMediaAsync(replayCancellation.Token);
            await Dispatcher.InvokeAsync(static () => { }, System.Windows.Threading.DispatcherPriority.ContextIdle, replayCancellation.Token);
            return true;
        }
        catch (OperationCanceledException) { return false; }
        catch (Exception exception)
        {
            ViewerDiagnostics.Write("Cannot finish loading PvP review", exception);
            ShowCoachSnackbar(L.T("This recording could not be opened."));
            return false;
        }
        finally
        {
            if (ReferenceEquals(probeReplayCancellation, replayCancellation))
                ReviewLoadingOverlay.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Returns at once when there is no source or the duration is already known. Either the opened
    /// or the failed event completes the wait, and a 15-second timeout is swallowed. Cancellation
    /// surfaces to the caller as OperationCanceledException, and the handlers are detached on every
    /// path.
    /// </summary>
    private async Task WaitForReviewMediaAsync(CancellationToken cancellationToken)
    {
        if (Player.Source is null || Player.NaturalDuration.HasTimeSpan) return;
        // RunContinuationsAsynchronously keeps the awaiting code from running inside the media
        // event handler.
        var ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        RoutedEventHandler opened = (_, _) => ready.TrySetResult();
        EventHandler<ExceptionRoutedEventArgs> failed = (_, _) => ready.TrySetResult();
        Player.MediaOpened += opened;
        Player.MediaFailed += failed;
        try { await ready.Task.WaitAsync(TimeSpan.FromSeconds(15), cancellationToken); }
        catch (TimeoutException) { }
        finally
        {
            Player.MediaOpened -= opened;
            Player.MediaFailed -= failed;
        }
    }

    /// <summary>
    /// Deletes the known replay files, then the directory. Directory.Delete is not recursive, so it
    /// fails if other files remain; IO and access errors only skip that directory, and the list is
    /// left as it is.
    /// </summary>
    private void CleanupProbeReviewDirectories()
    {
        foreach (var directory in probeReviewDirectories)
        {
            try
            {
                foreach (var file in new[] { "combat.jsonl", "combat.jsonl.fights.json", "combat.jsonl.tmp", "combat.jsonl.tmp.fights.json" })
                {
                    var path = Path.Combine(directory, file);
                    if (File.Exists(path)) File.Delete(path);
                }
                if (Directory.Exists(directory)) Directory.Delete(directory);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Prefers the stored probe path. Otherwise the probe name is derived from the log name:
    /// ".../capture-123.jsonl" becomes ".../probe-123.jsonl", and any other name maps to
    /// probe.jsonl in the same folder. Returns null when that file does not exist.
    /// </summary>
    private static string? ResolveProbePath(CaptureRecord record)
    {
        if (File.Exists(record.ProbePath)) return record.ProbePath;
        var directory = Path.GetDirectoryName(record.LogPath);
        var file = Path.GetFileName(record.LogPath);
        if (string.IsNullOrWhiteSpace(directory)) return null;
        var derived = file.StartsWith("capture-", StringComparison.OrdinalIgnoreCase)
            ? Path.Combine(directory, "probe-" + file["capture-".Length..])
            : Path.Combine(directory, "probe.jsonl");
        return File.Exists(derived) ? derived : null;
    }

    /// <summary>
    /// For each fight this resolves the local id, then the allies, then the enemies from the loaded
    /// events. Any change clears the cached fight index details and their log path.
    /// </summary>
    private void PopulateFightLocalIds(CaptureRecord record)
    {
        var changed = false;
        foreach (var fight in record.PvpVideos)
        {
            var enemies = fight.EnemyEntityIds.ToHashSet();
            var localId = FindFightLocalId(fight.StartedAtUnixMs, fight.EndedAtUnixMs, enemies,
                record.PlayerName, fight.LocalEntityId);
            changed |= fight.LocalEntityId != localId;
            fight.LocalEntityId = localId;
            // A fight with no resolvable local id keeps its ally and enemy lists unchanged.
            if (localId is not { } resolved) continue;
            var allies = ReadFightAllies(fight.StartedAtUnixMs, resolved);
            // Allies are replaced only when some were found and they differ as a set, so order
            // alone counts as no change.
            if (allies.Count > 0 && !fight.AllyEntityIds.ToHashSet().SetEquals(allies))
            {
                fight.AllyEntityIds = allies.ToList();
                changed = true;
            }
            var actualEnemies = FindFightEnemies(fight.StartedAtUnixMs, fight.EndedAtUnixMs,
                resolved, fight.AllyEntityIds.ToHashSet());
            // When the events show no enemies, the manifest list is kept.
            if (actualEnemies.Count == 0) continue;
            // Manifest enemies are merged in, except the local player and current allies. Example:
            // manifest {5,7,9}, local 7, ally 9 and found {11} give {11,5}.
            actualEnemies.UnionWith(enemies.Where(id =>
                id != resolved && !fight.AllyEntityIds.Contains(id)));
            changed |= !enemies.SetEquals(actualEnemies);
            fight.EnemyEntityIds = actualEnemies.ToList();
        }
        if (!changed) return;
        record.FightIndexDetails.Clear();
        record.FightDetailsLogPath = null;
    }

    /// <summary>
    /// The flag mutes selection-change handling while the item source is replaced, and the finally
    /// always resets it. Deleted fights are left out, scopes are ordered by start time, and the
    /// first one is selected.
    /// </summary>
    private void ConfigureReviewScopes(CaptureRecord record)
    {
        changingReviewScope = true;
        try
        {
            // Profiles are built once from all loaded events and shared by every fight summary.
            var profiles = ReadFightIdentity(allLoadedEvents).Profiles;
            var scopes = new List<ReviewScopeOption>();
            foreach (var fight in record.PvpVideos.Where(fight =>
                         !record.DeletedFightStarts.Contains(fight.StartedAtUnixMs))
                         .OrderBy(video => video.StartedAtUnixMs))
            {
                var summary = SummarizePvpFight(fight, profiles);
                var path = fight.Path;
                scopes.Add(new ReviewScopeOption(
                    summary.Icon, summary.ResultText, summary.DirectPlayersText, fight.StartedAtUnixMs,
                    fight.EndedAtUnixMs, path, fight.EnemyEntityIds, fight.LocalEntityId,
                    fight.MapContext, fight));
            }
            ReviewScope.ItemsSource = scopes;
            ReviewScope.SelectedIndex = 0;
            UpdateReviewScopeSelector(ReviewScope.SelectedItem as ReviewScopeOption);
        }
        finally { changingReviewScope = false; }
    }

    private void ConfigureManualReviewScope()
    {
        changingReviewScope = true;
        try
        {
            // This is a single whole-log scope with no time range, path, ids or fight attached.
            ReviewScope.ItemsSource = new[] { new ReviewScopeOption(
                "📄", "Whole log", "Manual log", null, null, null, null, null, null, null) };
            ReviewScope.SelectedIndex = 0;
            UpdateReviewScopeSelector(ReviewScope.SelectedItem as ReviewScopeOption);
        }
        finally { changingReviewScope = false; }
    }

    /// <summary>
    /// The label shows the start time as local HH:mm:ss. Without a local id the fight gets a
    /// generic observed label; otherwise the fight graph is classified, and .Result blocks until
    /// ReviewAt's task finishes.
    /// </summary>
    private FightReviewSummary SummarizePvpFight(PvpVideoInfo fight, Dictionary<long, PlayerProfile> profiles)
    {
        var startTime = DateTimeOffset.FromUnixTimeMilliseconds(fight.StartedAtUnixMs).ToLocalTime()
            .ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        if (fight.LocalEntityId is not { } localId)
            return new FightReviewSummary("⚔\uFE0F", "Observed PvP — " + startTime, "Local player unresolved");
        var graph = BuildFightGraph(fight.StartedAtUnixMs, fight.EndedAtUnixMs, profiles, localId);
        return ClassifyFight(graph, localId, profiles, startTime, fight.AllyEntityIds,
            ReviewAt(fight.StartedAtUnixMs, fight.EndedAtUnixMs, localId, fight.AllyEntityIds).Result);
    }
}
