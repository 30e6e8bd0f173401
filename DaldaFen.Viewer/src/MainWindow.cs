/*
 * Plays review video and drives the coach overlays that follow it. The source is either one file,
 * whose position maps to wall-clock time through a typed video start, or a virtual video of
 * consecutive clips, whose timeline spans every clip and whose positions convert between timeline,
 * clip-local and in-file offsets. Seek and RequestMediaSeek record a seek in flight, so
 * UpdateClock holds the slider at the requested spot until the player reaches it. Opening another
 * clip file is asynchronous: OpenVirtualClip parks the target position and play state, and
 * MediaOpened applies them. UpdateClock turns the position into a Unix ms timestamp, which selects
 * the current PvP cast and the AI cue overlay.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DaldaFen.FightCore;

namespace DaldaFen.Viewer;

public partial class MainWindow : Window
{
    /// <summary>
    /// Handles both sources: a virtual video finishes a pending clip switch here, and a single file
    /// sizes the timeline and runs any event seek that was queued while it opened.
    /// </summary>
    private void MediaOpened(object sender, RoutedEventArgs e)
    {
        if (virtualVideo is not null)
        {
            // A clip's real duration is only known once its file opens; recording it here feeds
            // the Total and offsets used below.
            if (Player.NaturalDuration.HasTimeSpan)
                virtualVideo.SetDuration(virtualClipIndex, Player.NaturalDuration.TimeSpan.TotalMilliseconds);
            Timeline.Maximum = Math.Max(1, virtualVideo.Total);
            UpdateCoachTimelineMarkers();
            // The parked position is cleared before seeking so UpdateClock starts mapping media
            // positions again; it is clamped to the clip's measured duration, which can be shorter
            // than requested.
            if (pendingClipPosition is { } localPosition)
            {
                pendingClipPosition = null;
                Player.Position = TimeSpan.FromMilliseconds(virtualVideo.ToMediaPosition(virtualClipIndex, Math.Clamp(localPosition, 0, virtualVideo.Duration(virtualClipIndex))));
            }
            // Carries the play state across the reload; a paused player instead plays briefly so
            // the new frame is drawn.
            if (resumeClipAfterOpen)
            {
                resumeClipAfterOpen = false;
                playing = true;
                Player.Play();
                clock.Start();
                PlayPause.Content = "\uE769";
            }
            else if (!playing)
            {
                RefreshPausedFrame();
            }
            UpdateClock();
            return;
        }
        // Maximum stays at least 1, and SeekToTimestamp reads Maximum <= 1 as "still opening".
        Timeline.Maximum = Math.Max(1, Player.NaturalDuration.HasTimeSpan ? Player.NaturalDuration.TimeSpan.TotalMilliseconds : 1);
        UpdateCoachTimelineMarkers();
        Status.Text = $"Video ready ({Format(TimeSpan.FromMilliseconds(Timeline.Maximum))})";
        // An event seek that SeekToTimestamp queued before the duration was known is applied now.
        if (pendingSeekMilliseconds is { } queuedMilliseconds)
        {
            pendingSeekMilliseconds = null;
            Seek(queuedMilliseconds);
        }
        UpdateClock();
    }

    private void MediaEnded(object sender, RoutedEventArgs e)
    {
        // Advances only when the next clip is a separate file or the current clip has no media
        // offset; clips sharing one file with offsets play straight through, so an end there is
        // the real end.
        if (virtualVideo is not null && virtualClipIndex + 1 < virtualVideo.Count)
        {
            var current = virtualVideo[virtualClipIndex];
            var next = virtualVideo[virtualClipIndex + 1];
            if (current.MediaOffsetMs is null || next.Path != current.Path)
            {
                OpenVirtualClip(virtualClipIndex + 1, 0, resume: playing);
                return;
            }
        }
        playing = false;
        PlayPause.Content = "\uE768";
        clock.Stop();
    }

    /// <summary>
    /// Switches to clip index at localMs, either in place when the clip lives in the already loaded
    /// file or by loading its file and finishing in MediaOpened.
    /// </summary>
    private void OpenVirtualClip(int index, double localMs, bool resume)
    {
        if (virtualVideo is null) return;
        var clip = virtualVideo[index];
        // Hours ride in one appendable MP4. Reuse it for ordinary seeking;
        // route changes and fragments recorded before it still need to reopen.
        if (clip.MediaOffsetMs is not null && Player.Source is not null &&
            string.Equals(videoFilePath, clip.Path, StringComparison.OrdinalIgnoreCase))
        {
            // Same file already loaded, so only the index, play state and position change, with no
            // reload.
            virtualClipIndex = index;
            playing = resume; PlayPause.Content = resume ? "\uE769" : "\uE768";
            if (!resume) { Player.Pause(); clock.Stop(); }
            // The file is still opening, so the parked target is replaced and MediaOpened applies
            // it; seeking now would act on a player that is not ready.
            if (pendingClipPosition is not null) pendingClipPosition = localMs;
            else
            {
                // The first argument is the position inside the shared file, the second the
                // timeline position (clip offset plus local) shown while the seek is in flight.
                RequestMediaSeek(virtualVideo.ToMediaPosition(index, localMs), virtualVideo.Offset(index) + localMs);
                if (!playing) RefreshPausedFrame();
            }
            Timeline.Maximum = Math.Max(1, virtualVideo.Total);
            UpdateClock();
            return;
        }
        // Any in-flight seek refers to the old source, so it is dropped before the reload.
        seekInFlight = null;
        Player.Stop(); clock.Stop();
        virtualClipIndex = index;
        pendingClipPosition = localMs;
        resumeClipAfterOpen = resume;
        playing = resume;
        PlayPause.Content = resume ? "\uE769" : "\uE768";
        videoFilePath = clip.Path;
        // Writing this text raises VideoStartChanged, which reparses videoStart and saves
        // settings.
        VideoStartUnixMs.Text = clip.StartedAtUnixMs.ToString(CultureInfo.InvariantCulture);
        LogOnlyHint.Visibility = Visibility.Collapsed;
        // Setting Source starts an asynchronous open that ends in MediaOpened or MediaFailed.
        Player.Source = new Uri(clip.Path);
        Timeline.Maximum = Math.Max(1, virtualVideo.Total);
    }

    /// <summary>
    /// Logs the failure and tells the user; the play state is left as it was.
    /// </summary>
    private void MediaFailed(object sender, ExceptionRoutedEventArgs e)
    {
        ViewerDiagnostics.Write("Video playback failed", e.ErrorException);
        AiStatus.Text = L.T("This video could not be played.");
    }

    private void TogglePlay(object sender, RoutedEventArgs e)
    {
        if (Player.Source is null) return;
        playing = !playing;
        if (playing) { Player.Play(); clock.Start(); PlayPause.Content = "\uE769"; }
        else { Player.Pause(); PlayPause.Content = "\uE768"; }
    }

    /// <summary>
    /// The speed comes from the button's Tag, parsed with the invariant culture (for example
    /// "0.25"); a missing or unparsable Tag does nothing.
    /// </summary>
    private void ChangePlaybackSpeed(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button ||
            button.Tag is null ||
            !double.TryParse(button.Tag.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var speed))
            return;

        SetPlaybackSpeed(speed);
        SaveSettings();
    }

    /// <summary>
    /// The picker index is found by exact match, so 0.5 selects index 3 and a value outside the
    /// list gives -1, which clears the selection.
    /// </summary>
    private void SetPlaybackSpeed(double speed)
    {
        playbackSpeed = speed;
        Player.SpeedRatio = speed;
        if (SpeedChoice is not null)
            SpeedChoice.SelectedIndex = Array.IndexOf([0.0625, 0.125, 0.25, 0.5, 1], speed);
    }

    private void TimelineMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Set first so UpdateClock stops overwriting Timeline.Value while the pointer controls it.
        seeking = true;
        // The Thumb already moves while dragging. Handling that drag here would
        // jump twice, stacking the first press on top of its existing position.
        if (e.OriginalSource is DependencyObject source)
        {
            // Walks up from the element that was hit toward the slider; a press on the Thumb
            // returns unhandled so the slider's own drag takes over.
            for (var current = source; current is not null && current != Timeline; current = VisualTreeHelper.GetParent(current))
                if (current is Thumb) return;
        }
        SetTimelineFromPointer(e);
        Timeline.CaptureMouse();
        e.Handled = true;
    }

    /// <summary>
    /// Maps the pointer to a value with a 7 pixel inset at each end: at width 214, x = 107 gives
    /// (107 - 7) / 200 = 0.5, halfway between Minimum and Maximum. Math.Max keeps a width of 14 or
    /// less from dividing by zero.
    /// </summary>
    private void SetTimelineFromPointer(MouseEventArgs e)
    {
        var travel = Math.Max(1, Timeline.ActualWidth - 14);
        Timeline.Value = Timeline.Minimum + Math.Clamp((e.GetPosition(Timeline).X - 7) / travel, 0, 1) * (Timeline.Maximum - Timeline.Minimum);
    }

    private void TimelineMouseMove(object sender, MouseEventArgs e)
    {
        // Follows the pointer only during a drag this code started and captured, with the left
        // button still down.
        if (!seeking || !Timeline.IsMouseCaptured || e.LeftButton != MouseButtonState.Pressed) return;
        SetTimelineFromPointer(e);
        e.Handled = true;
    }

    private void TimelineMouseUp(object sender, MouseButtonEventArgs e)
    {
        // Commits the drag. seeking is cleared before capture is released, so the LostMouseCapture
        // that release raises does not seek a second time.
        if (!seeking) return;
        if (Timeline.IsMouseCaptured) SetTimelineFromPointer(e);
        var value = Timeline.Value;
        seeking = false;
        if (Timeline.IsMouseCaptured) Timeline.ReleaseMouseCapture();
        Seek(value);
    }

    private void TimelineLostCapture(object sender, MouseEventArgs e)
    {
        // Capture was lost without a button release here (for example to another window), so the
        // current slider value is committed; if the button is still down, the drag stays open.
        if (seeking && e.LeftButton != MouseButtonState.Pressed)
        {
            seeking = false;
            Seek(Timeline.Value);
        }
    }

    private void TimelineChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        UpdateCoachTimelineCursor();
        // While dragging, UpdateClock leaves the time text alone, so it follows the slider here.
        if (seeking) PlaybackTime.Text = $"{Format(TimeSpan.FromMilliseconds(Timeline.Value))} / {Format(TimeSpan.FromMilliseconds(Timeline.Maximum))}";
    }

    private void VideoStartChanged(object sender, TextChangedEventArgs e)
    {
        // A failed parse leaves videoStart at 0, which turns off timestamp seeking and the overlay
        // for single files.
        long.TryParse(VideoStartUnixMs.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out videoStart);
        UpdateClock();
        SaveSettings();
    }

    private string? SavedCoachReport()
    {
        // A cached report needs both a capture and a scope with a start time, which together give
        // the cache path; file errors count as no report.
        if (selectedCapture is null || ReviewScope.SelectedItem is not ReviewScopeOption option || option.StartedAtUnixMs is not { } startedAt)
            return null;
        try
        {
            return CoachReportCache.Read(CoachReportCache.PathFor(selectedCapture, startedAt));
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or InvalidOperationException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private void UpdateSmartCoachAvailability()
    {
        if (AnalyzeFightButton is null) return;
        var reportExists = SavedCoachReport() is not null;
        // The last argument is true when a report is cached (opening it needs no new review) or
        // when the quota is known, not exhausted and its reset time is still ahead; an unknown
        // quota counts as false.
        AnalyzeFightButton.IsEnabled = SmartCoachAvailability.CanAnalyze(
            selectedCapture is not null,
            ReviewScope.SelectedItem is ReviewScopeOption { Fight: not null, StartedAtUnixMs: not null },
            loadedEvents.Length > 0,
            smartCoachProcessing,
            reportExists || (coachQuota is { Exhausted: false } && coachQuota.ResetAt > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
        if (SmartCoachLabel is null) return;
        // With no quota loaded, the remaining count shows as 3.
        SmartCoachLabel.Text = reportExists
            ? L.T("Open Smart Coach")
            : $"{L.T("Run Smart Coach")} ({(coachQuota?.Remaining ?? 3).ToString(CultureInfo.InvariantCulture)} / 3)";
        var tip = L.T("Review your PvP with Smart Coaching. Three new reviews per computer each day.");
        if (coachQuota is not null)
        {
            var reset = DateTimeOffset.FromUnixTimeMilliseconds(coachQuota.ResetAt).ToLocalTime().ToString("t", CultureInfo.CurrentCulture);
            tip += " " + L.F($"Resets daily at {reset} (local time).");
            // A network block takes precedence over the per-computer message.
            if (coachQuota.BlockedBy == "ip") tip += " " + L.T("Daily network limit reached.");
            else if (coachQuota.Exhausted) tip += " " + L.T("Daily computer limit reached.");
        }
        else
        {
            // With no quota loaded, the reset time is computed from the current UTC time by
            // CoachQuotaCache.ResetAt.
            tip += " " + L.F($"Resets daily at {DateTimeOffset.FromUnixTimeMilliseconds(CoachQuotaCache.ResetAt(DateTimeOffset.UtcNow)).ToLocalTime().ToString("t", CultureInfo.CurrentCulture)} (local time).");
        }
        AnalyzeFightButton.ToolTip = tip;
    }

    private void InvalidateCoachQuota()
    {
        // Dropping the quota makes the button depend on a cached report until the quota is read
        // again.
        coachQuotaGeneration++;
        coachQuota = null;
        UpdateSmartCoachAvailability();
    }

    private async Task RefreshCoachQuotaAsync()
    {
        coachQuotaGeneration++;
        // Reads the local cache synchronously; awaiting a completed task does not yield.
        coachQuota = coachQuotaCache.Read(DateTimeOffset.UtcNow);
        UpdateSmartCoachAvailability();
        await Task.CompletedTask;
    }

    private void SetSmartCoachProcessing(bool processing)
    {
        smartCoachProcessing = processing;
        // Availability is updated first so the button reflects the new processing state before the
        // ring changes.
        UpdateSmartCoachAvailability();
        if (processing)
        {
            // The first and last stops share a colour so the rotating gradient has no visible
            // seam; it turns around its centre once every 2.5 seconds.
            var brush = new LinearGradientBrush
            {
                StartPoint = new System.Windows.Point(0, 0),
                EndPoint = new System.Windows.Point(1, 1),
                RelativeTransform = new RotateTransform(0, 0.5, 0.5),
                GradientStops =
                [
                    new GradientStop(Color.FromRgb(99, 216, 255), 0.0),
                    new GradientStop(Color.FromRgb(144, 115, 255), 0.2),
                    new GradientStop(Color.FromRgb(255, 103, 200), 0.4),
                    new GradientStop(Color.FromRgb(255, 199, 87), 0.6),
                    new GradientStop(Color.FromRgb(105, 234, 155), 0.8),
                    new GradientStop(Color.FromRgb(99, 216, 255), 1.0),
                ],
            };
            SmartCoachRing.BorderBrush = brush;
            ((RotateTransform)brush.RelativeTransform).BeginAnimation(
                System.Windows.Media.RotateTransform.AngleProperty,
                new System.Windows.Media.Animation.DoubleAnimation(0, 360, TimeSpan.FromSeconds(2.5))
                {
                    RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
                });
        }
        else
        {
            // The animation is removed by passing null before the brush is replaced.
            if (SmartCoachRing.BorderBrush is LinearGradientBrush { RelativeTransform: RotateTransform transform })
                transform.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, null);
            SmartCoachRing.BorderBrush = new SolidColorBrush(Color.FromRgb(54, 90, 88));
        }
    }

    private void ShowCoachReport(JsonElement analysis, IReadOnlyDictionary<int, PvpCastRow> castRefs, bool hasOffHand, CoachEquipmentMentions equipmentMentions)
    {
        // The report window opens non-modally, and its cues replace the previous ones.
        var report = BuildAiReport(analysis, castRefs, hasOffHand, equipmentMentions);
        new AiReportWindow(report.Dimensions) { Owner = this }.Show();
        aiTimeline.Clear();
        aiTimeline.AddRange(report.Timeline);
        UpdateCoachTimelineMarkers();
        // The timestamp is taken as the playback clock takes it; with no video start, 0 hides the overlay.
        var clip = virtualVideo?.FromMediaPosition(virtualClipIndex, Player.Position.TotalMilliseconds);
        // The overlay is refreshed at once for the current position instead of waiting for the
        // next clock tick.
        UpdateAiTimelineOverlay(clip is { } at ? virtualVideo!.TimestampAt(at.Index, at.Local) : videoStart > 0 ? videoStart + (long)Math.Round(Player.Position.TotalMilliseconds) : 0);
    }

    private void ShowCoachSnackbar(string message)
    {
        snackbarError = message;
        RefreshSnackbar();
        // The previous timer is stopped so only the newest message's six second countdown
        // dismisses the snackbar.
        coachSnackbarTimer?.Stop();
        coachSnackbarTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
        coachSnackbarTimer.Tick += (_, _) => DismissSnackbarError();
        coachSnackbarTimer.Start();
    }

    private void SetVideoProcessingSnackbar(bool processing)
    {
        videoProcessingSnackbar = processing;
        RefreshSnackbar();
    }

    private void RefreshSnackbar()
    {
        var hasError = snackbarError is not null;
        // An error outranks the processing notice: only an error makes the bar clickable and
        // closable, and it turns the background red instead of blue.
        CoachSnackbar.Visibility = hasError || videoProcessingSnackbar ? Visibility.Visible : Visibility.Collapsed;
        CoachSnackbar.IsHitTestVisible = hasError;
        CoachSnackbar.Background = new SolidColorBrush(hasError ? Color.FromRgb(128, 52, 59) : Color.FromRgb(31, 78, 126));
        SnackbarCloseButton.Visibility = hasError ? Visibility.Visible : Visibility.Collapsed;
        CoachSnackbarText.Text = snackbarError ?? (videoProcessingSnackbar ? L.T("Processing video…") : "");
    }

    private void DismissSnackbarError()
    {
        coachSnackbarTimer?.Stop();
        snackbarError = null;
        RefreshSnackbar();
    }

    private void CloseCoachSnackbar(object sender, RoutedEventArgs e) => DismissSnackbarError();

    private static async Task EnsureCoachServerReachableAsync(Uri endpoint, System.Threading.CancellationToken cancellationToken)
    {
        // Reachability means a TCP connection to the endpoint's host and port opens; a failure or
        // cancellation comes back as an exception from ConnectAsync, and the connection is
        // disposed.
        using var client = new System.Net.Sockets.TcpClient();
        await client.ConnectAsync(endpoint.Host, endpoint.Port, cancellationToken);
    }

    private void ApplyDisplayMode()
    {
        // Rebuilds the bound list from loadedEvents unfiltered.
        events.Clear();
        foreach (var row in loadedEvents)
            events.Add(row);
    }

    private void Seek(double milliseconds)
    {
        if (Player.Source is null) return;
        // Clamped to the timeline's range. For a virtual video, a target in another clip goes
        // through OpenVirtualClip, and a target while a file is opening only replaces the parked
        // position.
        var timelineMs = Math.Clamp(milliseconds, 0, Timeline.Maximum);
        if (virtualVideo is not null)
        {
            var (clip, localMs) = virtualVideo.At(timelineMs);
            if (clip != virtualClipIndex) { OpenVirtualClip(clip, localMs, playing); return; }
            if (pendingClipPosition is not null) { pendingClipPosition = localMs; return; }
            RequestMediaSeek(virtualVideo.ToMediaPosition(clip, localMs), timelineMs);
        }
        else RequestMediaSeek(timelineMs, timelineMs);
        Timeline.Value = timelineMs;
        if (!playing) RefreshPausedFrame();
        UpdateClock();
    }

    private void RequestMediaSeek(double mediaMs, double timelineMs)
    {
        if (Player.Source is Uri source)
            seekInFlight = (source, mediaMs, timelineMs, Stopwatch.GetTimestamp() + Stopwatch.Frequency / 2);
        Player.Position = TimeSpan.FromMilliseconds(mediaMs);
    }

    /// <summary>
    /// Fire-and-forget: after 45 ms it pauses only if playback was not started in the meantime.
    /// </summary>
    private async void RefreshPausedFrame()
    {
        // Windows Media Foundation can move the position before it has decoded
        // the target frame, so play briefly to let it decode.
        Player.Play();
        await System.Threading.Tasks.Task.Delay(45);
        if (!playing) Player.Pause();
    }

    private void SeekToEvent(TimelineEvent row)
    {
        SeekToTimestamp(row.TimestampUnixMs, $"{row.CategoryLabel} at {row.TimestampUnixMs}");
    }

    private void SeekToTimestamp(long timestampUnixMs, string description)
    {
        if (Player.Source is null)
        {
            Status.Text = "Select a video before seeking to an event.";
            return;
        }
        if (virtualVideo is not null)
        {
            // A virtual video maps the timestamp to a clip and local time and turns that into a
            // timeline position, so no video start is needed.
            var (clip, local) = virtualVideo.AtTimestamp(timestampUnixMs);
            Seek(virtualVideo.Offset(clip) + local);
            return;
        }
        if (videoStart <= 0)
        {
            Status.Text = "Set Video start (Unix ms) before seeking to an event.";
            return;
        }

        // For example, a start of 1000000 and an event at 1012500 give 12500 ms into the video.
        var milliseconds = timestampUnixMs - videoStart;
        // Maximum <= 1 means the file has not opened yet, so the seek waits for MediaOpened.
        if (Timeline.Maximum <= 1)
        {
            pendingSeekMilliseconds = milliseconds;
            Status.Text = "Video is opening; event seek is queued.";
            return;
        }

        Seek(milliseconds);
        Status.Text = $"Seeked video to {description}.";
    }

    private void UpdateClock()
    {
        // Skipped until the window's controls are ready.
        if (!uiReady) return;
        try
        {
            var mediaMs = Player.Position.TotalMilliseconds;
            // After Position is set, the player can report old positions for a while, so the
            // requested point is shown until the player is within 220 ms of the target (4850
            // against 5000 counts as arrived), the source changes, or the deadline passes.
            if (seekInFlight is { } sought)
            {
                var stale = Player.Source != sought.Source;
                var arrived = Math.Abs(mediaMs - sought.MediaMs) < 220;
                var timedOut = Stopwatch.GetTimestamp() >= sought.DeadlineTicks;
                if (stale || arrived || timedOut) seekInFlight = null;
                else
                {
                    if (!seeking) Timeline.Value = sought.TimelineMs;
                    PlaybackTime.Text = $"{Format(TimeSpan.FromMilliseconds(sought.TimelineMs))} / {Format(TimeSpan.FromMilliseconds(Timeline.Maximum))}";
                    return;
                }
            }
            // In a shared file, the media position picks the clip, so the index advances as
            // playback crosses clip boundaries; this waits while a clip is opening because
            // Position then belongs to no settled clip.
            if (virtualVideo is not null && pendingClipPosition is null)
            {
                var position = virtualVideo.FromMediaPosition(virtualClipIndex, mediaMs);
                virtualClipIndex = position.Index;
                mediaMs = position.Local;
            }
            var milliseconds = mediaMs + (virtualVideo?.Offset(virtualClipIndex) ?? 0);
            if (!seeking) Timeline.Value = Math.Clamp(milliseconds, 0, Timeline.Maximum);
            PlaybackTime.Text = $"{Format(TimeSpan.FromMilliseconds(milliseconds))} / {Format(TimeSpan.FromMilliseconds(Timeline.Maximum))}";
            // With no start time a single file has no wall-clock time, so the overlay is hidden
            // and cast highlighting is skipped.
            if (videoStart <= 0 && virtualVideo is null) { AiTimelineOverlay.Visibility = Visibility.Collapsed; return; }

            var timestampUnixMs = virtualVideo is null
                ? videoStart + (long)Math.Round(mediaMs)
                : virtualVideo.TimestampAt(virtualClipIndex, mediaMs);
            UpdatePvpCastHighlight(timestampUnixMs);
            UpdateAiTimelineOverlay(timestampUnixMs);
        }
        catch (Exception ex)
        {
            // Stops the clock so a repeating error does not fire every tick; the log file path is
            // shown to the user.
            clock.Stop();
            playing = false;
            PlayPause.Content = "\uE768";
            var log = ViewerDiagnostics.Write("Playback timeline update", ex);
            Status.Text = "Timeline stopped after an error. Log: " + log;
        }
    }

    private void UpdatePvpCastHighlight(long timestampUnixMs)
    {
        if (PvpFightPanel.Visibility != Visibility.Visible || pvpCasts.Count == 0) return;

        // Picks the last row in list order at or before the timestamp, or the first row when the
        // timestamp is earlier than all of them.
        var active = pvpCasts.LastOrDefault(row => row.VideoTimestampUnixMs <= timestampUnixMs) ?? pvpCasts.FirstOrDefault();
        if (active is null || Equals(PvpCasts.SelectedItem, active)) return;

        // The flag lets the selection handler tell a playback-driven change from a user click;
        // finally resets it even if selection throws.
        syncingPvpCastSelection = true;
        try
        {
            PvpCasts.SelectedItem = active;
            PvpCasts.ScrollIntoView(active);
        }
        finally
        {
            syncingPvpCastSelection = false;
        }
    }

    private void UpdateAiTimelineOverlay(long timestampUnixMs)
    {
        if (timestampUnixMs <= 0)
        {
            AiTimelineOverlay.Visibility = Visibility.Collapsed;
            return;
        }

        // A cue shows from 250 ms before its timestamp until its end: at 10000 with duration 2000,
        // it is visible from 9750 up to 11999. When cues overlap, the later one in the list wins.
        var active = aiTimeline.LastOrDefault(cue =>
            timestampUnixMs >= cue.TimestampUnixMs - 250 &&
            timestampUnixMs < cue.TimestampUnixMs + cue.DurationMs);
        if (active is null)
        {
            AiTimelineOverlay.Visibility = Visibility.Collapsed;
            return;
        }

        AiTimelineOverlayText.Text = active.Instruction;
        AiTimelineOverlay.Visibility = Visibility.Visible;
    }

    private void ClearAiTimeline()
    {
        aiTimeline.Clear();
        AiTimelineOverlay.Visibility = Visibility.Collapsed;
        // Null checks allow this to run before the marker controls exist.
        CoachTimelineMarkers?.Children.Clear();
        if (CoachTimelineCursor is not null) CoachTimelineCursor.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Markers are placed relative to the timeline's size, so they are laid out again on resize.
    /// </summary>
    private void CoachTimelineSizeChanged(object sender, SizeChangedEventArgs e) => UpdateCoachTimelineMarkers();
}
