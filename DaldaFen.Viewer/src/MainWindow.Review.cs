/*
 * Backs the review side of the main window: a column of selected-skill icons, the active player's
 * equipment, and one row per PvP cast with statuses and resources. Fight reviews are cached in
 * fightReviews under a key built from start, end, self id and the sorted allies. LoadLog clears
 * that cache and seeds it from an archive, and ReviewAt fills the rest on demand. Status lines
 * from the log are read in time order and folded into checkpoints, and each cast looks up the
 * checkpoint that was current when it happened. Settings are restored under a restoringSettings
 * flag so that change handlers firing during the restore do not write back a half-filled form.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Win32;
using DaldaFen.FightCore;
using System.Runtime.InteropServices;
using System.IO.Compression;
using DaldaFen.IconCore;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.IO;

namespace DaldaFen.Viewer;

public partial class MainWindow : Window
{
    /// <summary>
    /// Always builds exactly six 38-pixel cells in one column. Skills past the sixth are ignored.
    /// Missing slots get a default JsonElement, whose ValueKind is Undefined, so they show no icon
    /// and the placeholder tooltip.
    /// </summary>
    private void RenderSelectedSkills(Grid target, IReadOnlyList<JsonElement> skills)
    {
        // Rows and columns are cleared before they are added again, so repeated calls do not stack
        // extra definitions onto the grid.
        target.Children.Clear();
        target.RowDefinitions.Clear();
        target.ColumnDefinitions.Clear();
        target.Width = 38;
        target.Height = 232;
        for (var i = 0; i < 6; i++) target.RowDefinitions.Add(new RowDefinition { Height = new GridLength(38) });
        target.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38) });
        for (var i = 0; i < 6; i++)
        {
            // Every read below first checks for an object, because the default element past
            // skills.Count cannot be read as one.
            var item = i < skills.Count ? skills[i] : default;
            var internalName = item.ValueKind == JsonValueKind.Object ? Text(item, "internalName") : null;
            var name = item.ValueKind == JsonValueKind.Object ? Text(item, "englishName") ?? internalName : null;
            var spellIndex = item.ValueKind == JsonValueKind.Object && Number(item, "spellIndex", out var value) ? value : 0;
            var image = new Image { Width = 36, Height = 36, Stretch = System.Windows.Media.Stretch.UniformToFill, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            // The icon is looked up by internal name only, so a skill with just an English name or
            // an index keeps an empty image.
            if (!string.IsNullOrWhiteSpace(internalName)) SetLocalImage(image, new IconRequest("spell", internalName), null, null);
            // The name falls back in order: English name, internal name, "Spell index N" for a
            // nonzero index, then the localized placeholder. For example, an object with only
            // spellIndex 42 is shown as "Spell index 42".
            name ??= spellIndex != 0 ? $"Spell index {spellIndex}" : L.T("No selected skill observed");
            var description = item.ValueKind == JsonValueKind.Object ? Text(item, "englishDescription") : null;
            var tooltip = StatusDescriptionFormatter.Tooltip(name, description);
            var border = new Border
            {
                Child = image,
                Width = 36,
                Height = 36,
                Margin = new Thickness(1),
                CornerRadius = new CornerRadius(18),
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(32, 36, 43)),
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(75, 85, 99)),
                BorderThickness = new Thickness(1),
                ToolTip = new TextBlock { Text = tooltip, MaxWidth = 360, TextWrapping = TextWrapping.Wrap }
            };
            // Zero delays open the tooltip at once. A 60,000 ms duration keeps it open for a
            // minute.
            ToolTipService.SetInitialShowDelay(border, 0);
            ToolTipService.SetBetweenShowDelay(border, 0);
            ToolTipService.SetShowDuration(border, 60_000);
            Grid.SetRow(border, i);
            Grid.SetColumn(border, 0);
            target.Children.Add(border);
        }
    }

    /// <summary>
    /// Blank names, "PA", "Mysterious Stranger" and names starting with "Player #" (ordinal,
    /// case-sensitive) count as unconfirmed. Cast rows then fall back to the name recorded in the
    /// review.
    /// </summary>
    private static bool IsConfirmedPlayerName(string? name) =>
        !string.IsNullOrWhiteSpace(name) &&
        name != "PA" &&
        name != "Mysterious Stranger" &&
        !name.StartsWith("Player #", StringComparison.Ordinal);

    /// <summary>
    /// True for an object with a positive itemIndex, or with a selectedSpellIndex from 1 to 65534.
    /// A selectedSpellIndex of 65535 (ushort.MaxValue) does not count.
    /// </summary>
    private static bool HasConsumable(JsonElement item) => item.ValueKind == JsonValueKind.Object &&
        ((Number(item, "itemIndex", out var index) && index > 0) || (Number(item, "selectedSpellIndex", out var spell) && spell > 0 && spell < ushort.MaxValue));
    /// <summary>
    /// Keys are matched case-insensitively. Elements are cloned so they stay usable after their
    /// document is gone. Two items with the same slot make ToDictionary throw.
    /// </summary>
    private static Dictionary<string, JsonElement> EquipmentBySlot(IEnumerable<JsonElement> equipment) =>
        equipment.Where(item => item.ValueKind == JsonValueKind.Object && Text(item, "slot") is not null)
        .ToDictionary(item => Text(item, "slot")!, item => item.Clone(), StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Shows a stored loadout when one applies, and otherwise the newest matching player_observed
    /// line in the record's log.
    /// </summary>
    private void RefreshActivePlayerBuild(CaptureRecord record)
    {
        if (!File.Exists(record.LogPath)) return;
        // A record other than the capture in progress that has saved equipment is shown straight
        // from that loadout, without reading the log.
        if (activeCapture?.Id != record.Id && record.LocalPlayerLoadout?.Equipment.Count > 0)
        {
            var liveBuild = EquipmentBySlot(record.LocalPlayerLoadout.Equipment);
            RenderBuild(ActivePlayerBuildItems, liveBuild);
            return;
        }
        var entityId = record.LocalEntityId;
        var playerName = record.PlayerName;
        // With neither an entity id nor a name there is nothing to match lines against, so an
        // empty build is rendered.
        if (!entityId.HasValue && string.IsNullOrWhiteSpace(playerName))
        {
            RenderBuild(ActivePlayerBuildItems, new Dictionary<string, JsonElement>());
            return;
        }
        var latest = new Dictionary<string, JsonElement>();
        // The lines are scanned newest first and the loop breaks on the first match, so the latest
        // observation wins. Each filter applies only when its value is known, and both must match
        // when both are set.
        foreach (var line in ReadSharedLines(record.LogPath).Reverse())
        {
            try
            {
                using var document = JsonDocument.Parse(line);
                var root = document.RootElement;
                if (Text(root, "type") != "player_observed") continue;
                if (!root.TryGetProperty("equipment", out var equipment) || equipment.ValueKind != JsonValueKind.Array) continue;
                if (entityId.HasValue && (!Number(root, "entityId", out var id) || id != entityId.Value)) continue;
                if (!string.IsNullOrWhiteSpace(playerName) && !string.Equals(Text(root, "playerName"), playerName, StringComparison.Ordinal)) continue;
                latest = equipment.EnumerateArray().Where(item => Text(item, "slot") is not null)
                    .ToDictionary(item => Text(item, "slot")!, item => item.Clone(), StringComparer.OrdinalIgnoreCase);
                break;
            }
            catch { }
        }
        RenderBuild(ActivePlayerBuildItems, latest);
    }

    /// <summary>
    /// Allies are reduced to a sorted, distinct set without self, so the same team in any order
    /// reaches the same cache entry. An open end becomes the latest loaded event's timestamp, or
    /// start itself when nothing is loaded.
    /// </summary>
    private FightReview? ReviewAt(long start, long? end, long selfId, IEnumerable<long> allies)
    {
        var orderedAllies = allies.Where(id => id != selfId).Distinct().Order().ToArray();
        var resolvedEnd = end ?? allLoadedEvents.DefaultIfEmpty(new TimelineEvent(start, Category.Unknown, "", "{}", null)).Max(row => row.TimestampUnixMs);
        var key = ReviewKey(start, resolvedEnd, selfId, orderedAllies);
        if (fightReviews.TryGetValue(key, out var review)) return review;
        // The parsed log is read once and reused. LoadLog resets it when another file is opened.
        fightLog ??= FightCore.FightLog.ReadFile(logFilePath!);
        // The completion reason comes from the selected capture's PvP video that starts at exactly
        // this start time, and is "unknown" otherwise.
        var completionReason = selectedCapture?.PvpVideos.FirstOrDefault(fight => fight.StartedAtUnixMs == start)?.CompletionReason ?? "unknown";
        // The review is stored before it is returned, so later calls for the same window skip the
        // engine.
        return fightReviews[key] = FightReviewEngine.Build(fightLog, new FightWindow(start, resolvedEnd, selfId, orderedAllies, completionReason));
    }

    /// <summary>
    /// Applies the same ally normalization as ReviewAt, so archived and computed reviews share
    /// keys. For example, start 1000, end 2000, self 7 and allies [9,3,7,3] give "1000/2000/7/3,9".
    /// </summary>
    private static string ReviewKey(long start, long end, long self, IEnumerable<long> allies) =>
        $"{start}/{end}/{self}/{string.Join(",", allies.Where(id => id != self).Distinct().Order())}";

    /// <summary>
    /// One row per cast the engine reviewed, without the game's system markers, with both sides'
    /// statuses at the cast and the fighters' resources at its last activity.
    /// </summary>
    private IEnumerable<PvpCastRow> BuildPvpCastRows(long start, long? end, long selfId, IReadOnlySet<long> allies, HashSet<long> enemies, Dictionary<long, PlayerProfile> profiles)
    {
        // The status rows are cut at the requested end, not at the resolved one, so an open end
        // reads every status line.
        var fight = ReviewAt(start, end, selfId, allies.Where(id => id != selfId));
        if (fight is null) yield break;
        var checkpoints = ReconcileFightStatuses(ReadFightStatusRows(end), selfId, enemies);
        // A profile name is used only when it is confirmed. Otherwise the name recorded in the
        // review is used.
        string Name(long id) => profiles.TryGetValue(id, out var profile) && IsConfirmedPlayerName(profile.Name) ? profile.Name : RawNameAt(fight, id);
        foreach (var cast in fight.Casts.Where(cast => PvpSkillFilter.IsPlayerFacing(cast.InternalName)))
        {
            // The statuses are those of the last checkpoint at or before the cast time.
            var (player, targets) = StatusesAt(checkpoints, cast.TimestampUnixMs, selfId, enemies);
            var build = fight.Players.FirstOrDefault(player => player.EntityId == cast.CasterId);
            // Health, energy and mount each become a bar only when that state carries a value, so
            // states without readings add nothing.
            var resources = cast.States.SelectMany(state => new[] { ("health", state.Health), ("energy", state.Energy), ("mount", state.Mount) }
                .Where(resource => resource.Item2.Value is not null).Select(resource => new ResourceBarView(state.EntityId, resource.Item1, resource.Item2.Value, resource.Item2.Maximum))).ToArray();
            yield return new PvpCastRow(cast.TimestampUnixMs, cast.LastActivityTimestampUnixMs,
                cast.TargetId is { } target ? $"{Name(cast.CasterId)} → {Name(target)}" : Name(cast.CasterId), cast.Name,
                cast.Damage, cast.Healing, cast.Shield, cast.CasterId == selfId, cast.InternalName, "spell",
                cast.CasterId, cast.TargetId, cast.SpellIndex, resources, player, targets)
            {
                // Slot is set only when the caster's build has a potion or food item whose spell
                // internal name matches the cast, compared case-insensitively.
                Evidence = cast, Source = Name(cast.CasterId), Target = cast.TargetId is { } named ? Name(named) : null,
                Slot = build?.Equipment
                    .FirstOrDefault(item => Text(item, "slot") is "potion" or "food" && string.Equals(Text(item, "spellInternalName"), cast.InternalName, StringComparison.OrdinalIgnoreCase)) is { ValueKind: JsonValueKind.Object } used ? Text(used, "slot") : null,
                // The caster's selected skill of the same name carries the description.
                Tooltip = StatusDescriptionFormatter.Tooltip(cast.Name, build?.SelectedSkills.FirstOrDefault(skill => string.Equals(Text(skill, "internalName"), cast.InternalName, StringComparison.OrdinalIgnoreCase)) is { ValueKind: JsonValueKind.Object } selected ? Text(selected, "englishDescription") : null)
            };
        }
    }

    /// <summary>
    /// Keeps player_status_state lines that have a timestamp no later than end. The raw line is
    /// kept so ReconcileFightStatuses can parse it again. Lines that cannot be parsed are skipped,
    /// and the result is sorted by time.
    /// </summary>
    private TimelineEvent[] ReadFightStatusRows(long? end)
    {
        if (string.IsNullOrWhiteSpace(logFilePath) || !File.Exists(logFilePath)) return Array.Empty<TimelineEvent>();
        var rows = new List<TimelineEvent>();
        foreach (var line in ReadSharedLines(logFilePath))
        {
            try
            {
                using var document = JsonDocument.Parse(line);
                var root = document.RootElement;
                if (Text(root, "type") != "player_status_state" || !Timestamp(root, out var timestamp) || (end is not null && timestamp > end.Value)) continue;
                rows.Add(new TimelineEvent(timestamp, Category.Unknown, "player status", line, null));
            }
            catch { }
        }
        return rows.OrderBy(row => row.TimestampUnixMs).ToArray();
    }

    /// <summary>
    /// Each row replaces that entity's whole status list, and each checkpoint copies the running
    /// dictionary so later rows do not alter earlier snapshots. For example, self [A] at 10 and
    /// then enemy 5 [B] at 20 give {self:[A]} and {self:[A],5:[B]}.
    /// </summary>
    private static List<StatusCheckpoint> ReconcileFightStatuses(IEnumerable<TimelineEvent> rows, long selfId, IReadOnlySet<long> enemies)
    {
        var states = new Dictionary<long, IReadOnlyList<StatusEffectView>>();
        var checkpoints = new List<StatusCheckpoint>();
        foreach (var row in rows.OrderBy(row => row.TimestampUnixMs))
        {
            try
            {
                using var document = JsonDocument.Parse(row.RawJson);
                var root = document.RootElement;
                // Rows for anyone other than self or a known enemy are ignored. Rows without a
                // statuses array are ignored too.
                if (!Number(root, "entityId", out var entityId) || !IsFightActor(entityId, selfId, enemies) || !root.TryGetProperty("statuses", out var effects) || effects.ValueKind != JsonValueKind.Array) continue;
                // Effects whose spell index is missing, zero or outside the int range become 0 and
                // are dropped.
                states[entityId] = effects.EnumerateArray()
                    .Select(effect => new StatusEffectView(Integer(effect, "spellIndex") ?? 0, Text(effect, "internalName"), Text(effect, "englishName"), Text(effect, "englishDescription"), row.TimestampUnixMs))
                    .Where(effect => effect.SpellIndex != 0)
                    .ToArray();
                // A shallow copy is enough here, because the status lists are fresh arrays that
                // get replaced and never changed in place.
                checkpoints.Add(new StatusCheckpoint(row.TimestampUnixMs, states.ToDictionary(pair => pair.Key, pair => pair.Value)));
            }
            catch { }
        }
        return checkpoints;
    }

    private static (IReadOnlyList<StatusEffectView> Player, IReadOnlyList<StatusEffectView> Targets) StatusesAt(IReadOnlyList<StatusCheckpoint> checkpoints, long timestamp, long selfId, IReadOnlySet<long> enemies)
    {
        // Relies on the checkpoints being in time order. Before the first checkpoint, both lists
        // are empty.
        var active = checkpoints.LastOrDefault(row => row.TimestampUnixMs <= timestamp);
        if (active is null) return (Array.Empty<StatusEffectView>(), Array.Empty<StatusEffectView>());
        var player = active.States.GetValueOrDefault(selfId) ?? Array.Empty<StatusEffectView>();
        // The statuses of all enemies are merged, keeping the first effect for each spell index. A
        // status carried by two enemies therefore appears once, and the set's enumeration order
        // decides which copy is kept.
        var targets = enemies.SelectMany(id => active.States.GetValueOrDefault(id) ?? Array.Empty<StatusEffectView>()).GroupBy(effect => effect.SpellIndex).Select(group => group.First()).ToArray();
        return (player, targets);
    }

    private static bool IsFightActor(long entityId, long selfId, IReadOnlySet<long> enemies) =>
        entityId == selfId || enemies.Contains(entityId);

    /// <summary>
    /// True when one side is friendly and the other is an enemy, whichever of them acts.
    /// </summary>
    private static bool IsTeamPair(long actor, long target, IReadOnlySet<long> friendly, IReadOnlySet<long> enemies) =>
        (friendly.Contains(actor) && enemies.Contains(target)) || (enemies.Contains(actor) && friendly.Contains(target));

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this means self acting on an enemy or an enemy acting
    /// on self.
    /// </summary>
    private static bool IsFightPair(long caster, long target, long selfId, IReadOnlySet<long> enemies) =>
        caster == selfId && enemies.Contains(target) || target == selfId && enemies.Contains(caster);

    /// <summary>
    /// Also counts an effect that self or an enemy applies to itself.
    /// </summary>
    private static bool IsFightEffect(long caster, long target, long selfId, IReadOnlySet<long> enemies) =>
        IsFightPair(caster, target, selfId, enemies) || caster == target && IsFightActor(caster, selfId, enemies);

    /// <summary>
    /// Returns null instead of wrapping a value that does not fit in an int.
    /// </summary>
    private static int? Integer(JsonElement value, string name) => Number(value, name, out var number) && number is >= int.MinValue and <= int.MaxValue ? (int)number : null;

    private void PvpCastSelected(object sender, SelectionChangedEventArgs _)
    {
        // syncingPvpCastSelection suppresses seeking when the selection is changed from code. The
        // seek uses the row's video timestamp.
        if (syncingPvpCastSelection || PvpCasts.SelectedItem is not PvpCastRow row) return;
        SeekToTimestamp(row.VideoTimestampUnixMs, $"cast at {row.TimestampUnixMs}");
    }
    private void RestoreSettings()
    {
        // While this flag is set, SaveSettings returns early. Every control assignment below would
        // otherwise trigger a save of a half-restored form.
        restoringSettings = true;
        var values = settingsStore.Read();
        // A detected Albion folder is saved only when detection actually finds one.
        if (string.IsNullOrWhiteSpace(values.AlbionFolder))
        {
            values.AlbionFolder = SettingsWindow.DetectAlbionFolder();
            if (!string.IsNullOrWhiteSpace(values.AlbionFolder)) settingsStore.Write(values);
        }
        preferences = values;
        ConfigureLocalIcons(values.AlbionFolder);
        consumableIcons = ConsumableIconCatalog.Load(values.AlbionFolder);
        AlbionFolder.Text = values.AlbionFolder;
        RecordVideo.IsChecked = values.RecordVideo;
        RecordPvpVideo.IsChecked = values.RecordPvpVideo;
        CaptureBackend.SelectedValue = values.CaptureBackend;
        UpdateCapturePermission(activeCapture is not null);
        VideoStartUnixMs.Text = values.VideoStartUnixMs;
        // Speeds from 1/16 to 1 inclusive are kept, and anything else falls back to 1. For
        // example, a stored 2 restores as 1.
        SetPlaybackSpeed(values.PlaybackSpeed is >= 1.0 / 16 and <= 1 ? values.PlaybackSpeed : 1);
        if (activeCapture is null) SetCaptureState("Ready", false);
        ClearActiveCaptureDisplay();
        restoringSettings = false;
    }

    private void SaveSettings()
    {
        // RecordingsFolder is read back from the store, because this window does not edit it. The
        // capture backend defaults to "native" when nothing is selected.
        if (!uiReady || restoringSettings) return;
        settingsStore.Write(new DaldaFenUserSettings
        {
            Language = preferences.Language,
            HideNames = preferences.HideNames,
            PlayerNamePrivacy = preferences.PlayerNamePrivacy,
            VideoFps = preferences.VideoFps,
            VideoHeight = preferences.VideoHeight,
            VideoAudio = preferences.VideoAudio,
            PredictiveVideo = preferences.PredictiveVideo,
            PrePvpSeconds = preferences.PrePvpSeconds,
            PostPvpSeconds = preferences.PostPvpSeconds,
            VideoStartTrigger = preferences.VideoStartTrigger,
            KeepDisengagement = preferences.KeepDisengagement,
            VideoTempFolder = preferences.VideoTempFolder,
            UseRamVideoBuffer = preferences.UseRamVideoBuffer,
            RamVideoBufferMiB = preferences.RamVideoBufferMiB,
            AlbionFolder = AlbionFolder.Text,
            RecordingsFolder = settingsStore.Read().RecordingsFolder,
            RecordVideo = RecordVideo.IsChecked == true,
            RecordPvpVideo = RecordPvpVideo.IsChecked == true,
            CaptureBackend = CaptureBackend.SelectedValue?.ToString() ?? "native",
            VideoStartUnixMs = VideoStartUnixMs.Text,
            PlaybackSpeed = playbackSpeed,
            SelectedCaptureId = selectedCapture?.Id,
            UpdateMode = preferences.UpdateMode
        });
    }

    private void FormStateChanged(object sender, RoutedEventArgs e) => SaveSettings();

    private void FormTextChanged(object sender, TextChangedEventArgs e) => SaveSettings();

    private void ChooseLog(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "JSON lines (*.jsonl;*.json)|*.jsonl;*.json|All files (*.*)|*.*" };
        if (dialog.ShowDialog(this) != true) return;
        // A manually chosen log has no capture, so the selected capture is dropped before the
        // review scope is set up.
        selectedCapture = null;
        ConfigureManualReviewScope();
        LoadLog(dialog.FileName);
    }

    private void LoadLog(string path)
    {
        try
        {
            // The events are read first, so a file whose events cannot be read leaves the previous
            // file's state whole. Cached reviews and the parsed log belong to the previous file, so
            // they are dropped before the new fight log is read.
            var events = LoadEvents(path);
            ClearAiTimeline();
            fightReviews.Clear();
            currentFightReview = null;
            fightLog = FightCore.FightLog.ReadFile(path);
            // Archived reviews are entered under the same key format ReviewAt uses, so matching
            // windows are not built again. A null archive adds nothing.
            foreach (var review in FightReviewArchive.Read(path) ?? Array.Empty<FightReview>())
                fightReviews[ReviewKey(review.Window.StartedAtUnixMs, review.Window.EndedAtUnixMs, review.Window.LocalEntityId, review.Window.AllyEntityIds)] = review;
            consumableIcons = ConsumableIconCatalog.Load(AlbionFolder.Text.Trim());
            // allLoadedEvents and logFilePath are both set before ApplyReviewScope runs. ReviewAt
            // and ReadFightStatusRows read these fields.
            allLoadedEvents = events;
            logFilePath = path;
            ApplyReviewScope();
            CacheLogIconsAsync(path);
        }
        catch (Exception ex)
        {
            // Any failure is logged, and the user sees a localized message instead of an
            // exception.
            ViewerDiagnostics.Write("Cannot read fight log", ex);
            AiStatus.Text = L.T("This recording cannot be opened.");
        }
    }

    private void ChooseVideo(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Video (*.mp4;*.m4v)|*.mp4;*.m4v|All files (*.*)|*.*" };
        if (dialog.ShowDialog(this) != true) return;
        LoadVideo(dialog.FileName);
    }

    /// <summary>
    /// Playback and the clock are stopped before the source is replaced. The video start is taken
    /// from a positive firstFrameUnixMs, then from the file name, and otherwise the user is asked
    /// to enter it.
    /// </summary>
    private void LoadVideo(string path, long? firstFrameUnixMs = null)
    {
        Player.Stop();
        playing = false;
        PlayPause.Content = "\uE768";
        clock.Stop();
        Player.Source = new Uri(path);
        videoFilePath = path;
        LogOnlyHint.Visibility = Visibility.Collapsed;
        if (firstFrameUnixMs is > 0) VideoStartUnixMs.Text = firstFrameUnixMs.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        else if (TryVideoStart(path, out var inferred))
            VideoStartUnixMs.Text = inferred.ToString(System.Globalization.CultureInfo.InvariantCulture);
        else
            Status.Text = "Set Video start (Unix ms): filename does not contain a millisecond timestamp.";
    }

    /// <summary>
    /// Unlike LoadVideo, also drops pending seeks, the clip position and the virtual video. The
    /// timeline is reset to 0 of 1, and the log-only hint is shown again.
    /// </summary>
    private void ClearVideo()
    {
        seekInFlight = null;
        Player.Stop();
        playing = false;
        PlayPause.Content = "\uE768";
        clock.Stop();
        Player.Source = null;
        videoFilePath = null;
        pendingSeekMilliseconds = null;
        virtualVideo = null;
        pendingClipPosition = null;
        Timeline.Maximum = 1;
        Timeline.Value = 0;
        VideoStartUnixMs.Text = "";
        LogOnlyHint.Visibility = Visibility.Visible;
    }
}
