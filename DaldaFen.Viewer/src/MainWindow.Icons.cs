/*
 * Places gold markers for coaching cues on a strip above the video timeline, keeps a cursor on
 * that strip in step with the playback slider, and loads item and spell icons for the loaded fight
 * log. Cue timestamps are mapped to timeline positions through the virtual video timeline when one
 * is active, or else by subtracting a start time parsed from the video file name. Icon loading
 * scans every JSON line of the log on a worker thread, imports the gathered requests into the
 * shared localIcons source, and refreshes the event rows while files arrive. When the icon source
 * is replaced, results still pending for the old source are dropped by reference checks.
 */
using System.Net.Http;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using DaldaFen.FightCore;
using DaldaFen.IconCore;
using System.Text.Json;
using System.Text;

namespace DaldaFen.Viewer;

public partial class MainWindow
{
    /// <summary>
    /// Rebuilds every cue marker from aiTimeline, mapping each cue's Unix millisecond timestamp
    /// into the slider's units before it is drawn.
    /// </summary>
    private void UpdateCoachTimelineMarkers()
    {
        // Returns before Clear, so nothing is touched while the named controls do not exist yet.
        if (CoachTimelineMarkers is null || Timeline is null || Player is null) return;
        CoachTimelineMarkers.Children.Clear();
        // Runs after Clear, so markers from a previous video are removed even when nothing new can
        // be drawn; 14 is a 7-pixel inset on each side of the strip.
        if (Player.Source is null || Timeline.Maximum <= 1 || CoachTimelineMarkers.ActualWidth <= 14) return;
        foreach (var cue in aiTimeline)
        {
            double position;
            if (virtualVideo is VirtualVideoTimeline timeline)
            {
                var (index, moment) = timeline.AtTimestamp(cue.TimestampUnixMs);
                // Skips cues that fall before the start or after the end of the segment they were
                // mapped to, such as cues in gaps between recorded segments.
                if (cue.TimestampUnixMs < timeline[index].StartedAtUnixMs || cue.TimestampUnixMs > timeline.TimestampAt(index, timeline.Duration(index))) continue;
                position = timeline.Offset(index) + moment;
            }
            else
            {
                // A videoStart of zero or less means no start time was parsed from the file name,
                // so a plain video cannot place any cue.
                if (videoStart <= 0) continue;
                position = cue.TimestampUnixMs - videoStart;
            }
            if (position < 0 || position > Timeline.Maximum) continue;
            var size = cue.IsCritical ? 16.0 : 9.0;
            var dot = new Ellipse { Width = size, Height = size, Fill = Brushes.Gold, Stroke = Brushes.Black, StrokeThickness = 1, ToolTip = new TextBlock { Text = cue.Instruction, TextWrapping = TextWrapping.Wrap, MaxWidth = 320 }, Cursor = Cursors.Hand };
                ToolTipService.SetInitialShowDelay(dot, 200);
            dot.MouseLeftButtonDown += (_, e) =>
            {
                // position is declared inside the loop, so each marker seeks to its own cue.
                Seek(position);
                e.Handled = true;
            };
            // Centres the dot on the inset track: width 214, Maximum 1000, position 500 and a
            // 9-pixel dot give 7 + 0.5 * 200 - 4.5 = 102.5.
            Canvas.SetLeft(dot, 7 + position / Timeline.Maximum * (CoachTimelineMarkers.ActualWidth - 14) - size / 2);
            // Centres the dot vertically, pinned to the top when the strip is shorter than the
            // dot.
            Canvas.SetTop(dot, Math.Max(0, (CoachTimelineMarkers.ActualHeight - size) / 2));
            CoachTimelineMarkers.Children.Add(dot);
        }
        // The cursor's visibility depends on the marker count, so it is refreshed after every
        // rebuild.
        UpdateCoachTimelineCursor();
    }

    private void UpdateCoachTimelineCursor()
    {
        if (CoachTimelineCursor is null || CoachTimelineMarkers is null || Timeline is null) return;
        var visible = CoachTimelineMarkers.Children.Count > 0 && Timeline.Maximum > Timeline.Minimum && CoachTimelineMarkers.ActualWidth > 14;
        CoachTimelineCursor.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        if (!visible) return;
        var ratio = Math.Clamp((Timeline.Value - Timeline.Minimum) / (Timeline.Maximum - Timeline.Minimum), 0, 1);
        // With a 14-pixel cursor, its centre falls at 7 + ratio * (width - 14), the same line that
        // markers are centred on.
        Canvas.SetLeft(CoachTimelineCursor, ratio * (CoachTimelineMarkers.ActualWidth - 14));
        Canvas.SetTop(CoachTimelineCursor, Math.Max(0, (CoachTimelineMarkers.ActualHeight - 14) / 2));
    }

    /// <summary>
    /// Reads a trailing "-" plus 13 or more digits from the file name, so "clip-1234567890123.mp4"
    /// gives 1234567890123; with no match the empty group fails to parse and timestamp is 0.
    /// </summary>
    private static bool TryVideoStart(string path, out long timestamp) =>
        long.TryParse(System.Text.RegularExpressions.Regex.Match(
            System.IO.Path.GetFileNameWithoutExtension(path), "-(\\d{13,})$")
                .Groups[1].Value,
            System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture,
            out timestamp);

    /// <summary>
    /// Each call takes a new generation number, so only the latest call clears the downloading flag
    /// when overlapping loads finish out of order.
    /// </summary>
    private async Task CacheLogIconsAsync(string path)
    {
        int generation = ++iconDownloadGeneration;
        iconsDownloading = true;
        UpdateIconStates();
        try
        {
            // The catalog field is read on the calling thread before the scan moves to a worker
            // thread.
            var catalog = consumableIcons;
            var requests = await Task.Run(() => ScanIconRequests(path, catalog));
            await localIcons.ImportAsync(
                requests.Select(request => (request.Kind, request.UniqueName, request.Quality)));
        }
        catch (Exception error)
        {
            // Failures are logged and not rethrown, so the finally block still runs the state
            // reset.
            ViewerDiagnostics.Write("Local icon import failed", error);
        }
        finally
        {
            // An older call finishing after a newer one has started leaves the newer call's flag
            // and rows alone.
            if (generation == iconDownloadGeneration)
            {
                iconsDownloading = false;
                UpdateIconStates();
                PvpCasts.Items.Refresh();
            }
        }
    }

    private void UpdateIconStates()
    {
        // Marks a row as loading only while a download is running and its spell icon file is not
        // yet on disk; rows are records, so each is replaced with a copy.
        loadedEvents = loadedEvents.Select(row =>
            row with
            {
                IconIsLoading = iconsDownloading &&
                    row.SpellInternalName is not null &&
                    !File.Exists(IconPath(new IconRequest("spell", row.SpellInternalName, null)))
            })
            .ToArray();
        ApplyDisplayMode();
    }

    /// <summary>
    /// Treats each line as a separate JSON document and skips lines that fail to parse; the HashSet
    /// merges requests that IconRequest equality treats as the same.
    /// </summary>
    private static HashSet<IconRequest> ScanIconRequests(
        string path,
        ConsumableIconCatalog? catalog)
    {
        var result = new HashSet<IconRequest>();
        foreach (var line in ReadSharedLines(path))
        {
            try
            {
                using var document = JsonDocument.Parse(line);
                CollectIconRequests(document.RootElement, result, catalog);
            }
            catch
            {
            }
        }
        return result;
    }

    private static void CollectIconRequests(
        JsonElement value,
        HashSet<IconRequest> output,
        ConsumableIconCatalog? catalog)
    {
        // An object whose slot is anything but "potion" or "food", including an object with no
        // slot, counts as equipment and yields at most one resolved request.
        if (value.ValueKind == JsonValueKind.Object)
        {
            var isEquipment = Text(value, "slot") is not ("potion" or "food");
            if (isEquipment
                && EquipmentIconRequest(value, catalog) is IconRequest request)
                output.Add(request);
            foreach (var child in value.EnumerateObject())
            {
                // Potion and food objects instead yield a spell request from spellInternalName and
                // an item request from internalName, for example
                // {"slot":"food","internalName":"X"} gives ("item","X").
                if (!isEquipment && child.Value.ValueKind == JsonValueKind.String &&
                    child.NameEquals("spellInternalName") &&
                    !string.IsNullOrWhiteSpace(child.Value.GetString()))
                    output.Add(new("spell", child.Value.GetString()!));
                if (!isEquipment && child.Value.ValueKind == JsonValueKind.String &&
                    child.NameEquals("internalName") &&
                    !string.IsNullOrWhiteSpace(child.Value.GetString()))
                    output.Add(new("item", child.Value.GetString()!));
                // Recursion continues into every child, so nested equipment and consumables are
                // found at any depth.
                CollectIconRequests(child.Value, output, catalog);
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
            foreach (var child in value.EnumerateArray())
                CollectIconRequests(child, output, catalog);
    }

    private static IconRequest? EquipmentIconRequest(
        JsonElement item,
        ConsumableIconCatalog? catalog)
    {
        if (item.ValueKind != JsonValueKind.Object) return null;
        var spell = Text(item, "spellInternalName");
        var slot = Text(item, "slot");
        // A catalog match wins and carries the item's quality; otherwise the spell name is the
        // fallback, and a blank spell gives no request.
        if (catalog!.ResolveItemIcon(slot, Text(item, "internalName"),
            Integer(item, "itemIndex"), spell) is { } resolved)
            return new("item", resolved, ItemQuality.Read(item));
        return string.IsNullOrWhiteSpace(spell) ? null : new("spell", spell!);
    }

    private static string IconCacheDirectory => System.IO.Path.Combine(
        Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "Albion Smart PvP",
        "icons");

    private static string IconPath(IconRequest request) =>
        localIcons.Request(request.Kind, request.UniqueName, request.Quality);

    private void ConfigureLocalIcons(string folder)
    {
        // A new source is built first so its identity can be compared; when it matches the current
        // one, it is disposed and the existing source and its handlers are kept.
        var next = new LocalGameIcons(folder, IconCacheDirectory);
        if (next.SourceIdentity == localIcons.SourceIdentity)
        {
            next.Dispose();
            return;
        }
        localIcons.Dispose();
        localIcons = next;
        next.Failed += error => ViewerDiagnostics.Write("Local game icon unavailable", error);
        next.IconsChanged += () =>
        {
            if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
            // Coalesces bursts of change events: only the first event since the last refresh
            // schedules one, and events during the delay are absorbed.
            if (Interlocked.Exchange(ref iconRefreshQueued, 1) != 0) return;
            _ = Dispatcher.BeginInvoke(async () =>
            {
                // Let completed local files settle before reusing the same Image controls.
                await Task.Delay(150);
                Interlocked.Exchange(ref iconRefreshQueued, 0);
                // A refresh queued by a source that has since been replaced is dropped.
                if (!ReferenceEquals(localIcons, next)) return;
                PvpCasts.Items.Refresh();
                UpdateIconStates();
            });
        };
    }

    /// <summary>
    /// Does nothing for builds with a blank icon key.
    /// </summary>
    internal static void SetLibraryWeaponIcon(
        Image image, FightIndexBuild build, Func<bool> stillCurrent)
    {
        if (!string.IsNullOrWhiteSpace(build.IconKey))
            SetLocalImage(image,
                new("item", build.IconKey, build.Quality), null, stillCurrent);
    }

    /// <summary>
    /// Fire-and-forget loader: it captures the current source and, after any awaited fetch,
    /// discards the result if the source was replaced, the dispatcher is shutting down, or
    /// stillCurrent reports that the control was reused.
    /// </summary>
    private static async void SetLocalImage(
        Image image,
        IconRequest request,
        Action? ready = null,
        Func<bool>? stillCurrent = null)
    {
        var source = localIcons;
        var path = source.PathFor(request.Kind, request.UniqueName, request.Quality);
        if (!File.Exists(path) && !await source.EnsureAsync(
            request.Kind, request.UniqueName, request.Quality)) return;
        if (!ReferenceEquals(source, localIcons) || image.Dispatcher.HasShutdownStarted ||
            stillCurrent?.Invoke() == false) return;
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole file during EndInit, and Freeze makes the bitmap read-only so
            // it can be shared across threads.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new(path, UriKind.Absolute);
            bitmap.EndInit();
            bitmap.Freeze();
            image.Source = bitmap;
            ready?.Invoke();
        }
        catch (Exception error)
        {
            ViewerDiagnostics.Write("Local icon image unavailable", error);
        }
    }

    /// <summary>
    /// Replaces every character other than letters, digits, '-' and '_', so "a b/c" becomes
    /// "a_b_c".
    /// </summary>
    private static string SafeFileName(string value) => new(value
        .Select(character => char.IsLetterOrDigit(character) || character is '-' or '_' ? character : '_')
        .ToArray());

    /// <summary>
    /// Formats as minutes:seconds.milliseconds, so 125.5 seconds gives "02:05.500"; minutes are not
    /// capped at two digits.
    /// </summary>
    private static string Format(TimeSpan value) =>
        $"{(int)value.TotalMinutes:00}:{value.Seconds:00}.{value.Milliseconds:000}";

    private void UpdateAiIdentityStatus(IEnumerable<TimelineEvent> source)
    {
        var (profiles, localEntityId, _) = ReadFightIdentity(source);
        // The selected capture's entity id takes precedence over the one read from the events.
        var playerId = selectedCapture?.LocalEntityId ?? localEntityId;
        if (playerId is not long id)
        {
            AiStatus.Text = L.T("Your character could not be identified in this recording.");
            return;
        }
        var name = profiles.TryGetValue(id, out var profile) ? profile.Name : $"entity {id}";
        // The status is left blank when the only name available is the "entity {id}" placeholder,
        // or any name that starts the same way.
        AiStatus.Text = name.StartsWith("entity ", StringComparison.Ordinal)
            ? ""
            : L.F($"Reviewing {name}'s fight.");
    }
}
