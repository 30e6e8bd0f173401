using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace DaldaFen.Viewer;

/// <summary>
/// The handlers the window wires: workspaces, settings, capture start and stop, Smart Coach, and
/// the player's controls.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// The order matches SpeedChoice's items. SpeedSelected maps the selected index straight into
    /// this array and rejects indexes from 5 up.
    /// </summary>
    private static readonly double[] PlaybackSpeeds = [0.0625, 0.125, 0.25, 0.5, 1];
    private DispatcherTimer? captureStatusTimer;
    private bool volumeDragging;

    private void ShowCaptureWorkspace(object sender, RoutedEventArgs e)
    {
        ViewerWorkspace.Visibility = Visibility.Collapsed;
        CaptureWorkspace.Visibility = Visibility.Visible;
        HighlightTab(CaptureTabButton, ViewerTabButton);
    }

    private static void HighlightTab(Button selected, Button other)
    {
        selected.Background = new SolidColorBrush(Color.FromRgb(24, 68, 62));
        selected.BorderBrush = new SolidColorBrush(Color.FromRgb(112, 225, 203));
        other.Background = new SolidColorBrush(Color.FromRgb(37, 41, 49));
        other.BorderBrush = new SolidColorBrush(Color.FromRgb(75, 85, 99));
    }

    /// <summary>
    /// The settings window saves on its own; afterwards the window takes its settings, icons,
    /// consumable catalog and name privacy back from the store, so its next save keeps them.
    /// </summary>
    private void OpenSettings(object sender, RoutedEventArgs e)
    {
        // ShowDialog blocks until the settings window closes, so the restore below reads what it
        // saved.
        new SettingsWindow(settingsStore, captureLibrary, ClearVideo) { Owner = this }.ShowDialog();
        RestoreSettings();
        NamePrivacy.Mode = preferences.EffectiveNamePrivacy;
        RefreshHistoryItems();
    }

    /// <summary>
    /// Creates the capture's folder, then runs this program as the capture core with the command
    /// line built from the settings; its exit completes the capture.
    /// </summary>
    private void StartCapture(object sender, RoutedEventArgs e)
    {
        // Only one capture runs at a time.
        if (activeCapture is not null) return;
        // The record exists before the process starts, so the failure path below can complete it
        // too.
        var record = captureLibrary.Create(preferences.RecordingsFolder);
        activeCapture = record;
        captureError = null;
        SetCaptureInteractionLock(true);
        SetCaptureState("Recording");
        try
        {
            // The capture core is this same executable, started with "--capture-core".
            var start = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true };
            start.ArgumentList.Add("--capture-core");
            foreach (var argument in CaptureArguments(record)) start.ArgumentList.Add(argument);
            // The video settings with no switch reach the recorder through its environment.
            start.Environment["ALBION_VIDEO_FPS"] = preferences.VideoFps.ToString(CultureInfo.InvariantCulture);
            start.Environment["ALBION_VIDEO_HEIGHT"] = preferences.VideoHeight.ToString(CultureInfo.InvariantCulture);
            // Audio is turned off only by the variable's presence. With audio on it is left unset.
            if (!preferences.VideoAudio) start.Environment["ALBION_NO_AUDIO"] = "1";
            var process = new Process { StartInfo = start, EnableRaisingEvents = true };
            // This runs off the UI thread and keeps only the latest non-blank error line, which
            // the capture reports as its error.
            process.ErrorDataReceived += (_, line) => { if (!string.IsNullOrWhiteSpace(line.Data)) captureError = line.Data; };
            // Exited is raised off the UI thread, so completion is marshalled to the dispatcher.
            // The status timer stops first so it cannot redraw a finished capture.
            process.Exited += (_, _) => Dispatcher.BeginInvoke(() => { captureStatusTimer?.Stop(); CompleteCapture(record, process.ExitCode); });
            process.Start();
            process.BeginErrorReadLine();
            // Standard output is read and discarded, so the child never blocks on a full pipe.
            process.BeginOutputReadLine();
            captureProcess = process;
            predictiveCaptureActive = preferences.RecordPvpVideo && preferences.PredictiveVideo;
            // The timer is created once and reused by later captures. Each tick redraws only while
            // a capture is active.
            captureStatusTimer ??= new DispatcherTimer(TimeSpan.FromSeconds(2), DispatcherPriority.Background, (_, _) => { if (activeCapture is { } running) UpdateActiveCaptureDisplay(running); }, Dispatcher);
            captureStatusTimer.Start();
        }
        catch (Exception exception) when (exception is NotSupportedException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            captureError = exception.Message;
            CompleteCapture(record, 1);
        }
    }

    /// <summary>The capture core's command line, with the switch names CaptureOptions reads.</summary>
    private IEnumerable<string> CaptureArguments(CaptureRecord record)
    {
        // Video output goes into the same folder as the log.
        var folder = Path.GetDirectoryName(record.LogPath)!;
        yield return ProtectedStrings.ModeSwitch(); yield return "log";
        yield return ProtectedStrings.OutputSwitch(); yield return record.LogPath;
        yield return ProtectedStrings.ProbeOutputSwitch(); yield return record.ProbePath;
        yield return ProtectedStrings.SessionManifestSwitch(); yield return record.ManifestPath;
        yield return ProtectedStrings.StopFileSwitch(); yield return StopFilePath(record);
        yield return ProtectedStrings.BackendSwitch(); yield return preferences.CaptureBackend;
        if (!string.IsNullOrWhiteSpace(preferences.AlbionFolder)) { yield return ProtectedStrings.GameFolderSwitch(); yield return preferences.AlbionFolder; }
        if (preferences.RecordVideo) { yield return ProtectedStrings.VideoOutputSwitch(); yield return folder; }
        // Every switch after this one concerns PvP video.
        if (!preferences.RecordPvpVideo) yield break;
        yield return ProtectedStrings.PvpVideoOutputSwitch(); yield return folder;
        if (preferences.PredictiveVideo) yield return ProtectedStrings.PredictiveVideoSwitch();
        yield return ProtectedStrings.VideoStartSwitch(); yield return preferences.VideoStartTrigger;
        if (!string.IsNullOrWhiteSpace(preferences.VideoTempFolder)) { yield return ProtectedStrings.VideoTempSwitch(); yield return preferences.VideoTempFolder; }
        yield return ProtectedStrings.VideoRamSwitch(); yield return preferences.EffectiveVideoRamMiB.ToString(CultureInfo.InvariantCulture);
        // The paddings are validated here, so the core never receives an invalid value from the
        // settings.
        yield return ProtectedStrings.PrePvpSwitch(); yield return DaldaFenUserSettings.ValidVideoPadding(preferences.PrePvpSeconds).ToString(CultureInfo.InvariantCulture);
        yield return ProtectedStrings.PostPvpSwitch(); yield return DaldaFenUserSettings.ValidVideoPadding(preferences.PostPvpSeconds).ToString(CultureInfo.InvariantCulture);
        // The flag always travels as explicit "true" or "false" text.
        yield return ProtectedStrings.KeepDisengagementSwitch(); yield return preferences.KeepDisengagement ? "true" : "false";
    }

    /// <summary>
    /// The stop file sits beside the log. StopCapture writes this path, and CaptureArguments passes
    /// the same path to the core.
    /// </summary>
    private static string StopFilePath(CaptureRecord record) => Path.Combine(Path.GetDirectoryName(record.LogPath)!, "stop");

    /// <summary>Asks the capture core to stop through its stop file; its exit completes the capture.</summary>
    private void StopCapture(object sender, RoutedEventArgs e)
    {
        // A second stop while one is pending does nothing.
        if (activeCapture is null || captureStopping) return;
        captureStopping = true;
        // The fight video is still exported after the stop, so the review may open meanwhile.
        reviewDuringVideoExport = predictiveCaptureActive;
        SetCaptureState("Stopping");
        SetVideoProcessingSnackbar(predictiveCaptureActive);
        // The empty file's presence is the signal. The capture completes only when the process
        // exits.
        File.WriteAllText(StopFilePath(activeCapture), "");
    }

    private void SetCaptureInteractionLock(bool locked)
    {
        StartCaptureButton.IsEnabled = !locked;
        StopCaptureButton.IsEnabled = locked;
        SettingsButton.IsEnabled = !locked;
    }

    /// <summary>The capture badge: the state's name, a green dot while active, and its note.</summary>
    private void SetCaptureState(string state, bool active = true)
    {
        CaptureState.Text = L.T(state);
        // "Ready" always shows a gray dot, even when active is true.
        CaptureStateDot.Fill = active && state != "Ready" ? Brushes.LimeGreen : Brushes.Gray;
        CaptureStateNote.Text = state == "Ready" ? "" : L.T(state == "Stopping" ? "Saving the recording…" : "Play the game; fights are recorded as they happen.");
    }

    private void ClearActiveCaptureDisplay()
    {
        ActivePlayer.Text = ActiveServer.Text = ActiveMapName.Text = ActiveMapTier.Text = ActivePlayerItemPower.Text = ActiveMapZoneFallback.Text = "";
        ActiveMapZoneIcon.Source = null;
        ActivePlayerBuildItems.Children.Clear();
    }

    /// <summary>The native backend needs administrator rights; without them only Npcap can start a capture.</summary>
    private void UpdateCapturePermission(bool captureRunning)
    {
        // Off Windows, administrator is always false.
        var administrator = OperatingSystem.IsWindows() && new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent()).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        // Npcap may capture without administrator rights. Any other backend needs them.
        var allowed = administrator || preferences.CaptureBackend == "npcap";
        AdminWarning.Visibility = allowed ? Visibility.Collapsed : Visibility.Visible;
        StartCaptureButton.IsEnabled = allowed && !captureRunning;
    }

    /// <summary>Stores a hand-entered item power for a player of a fight and redraws the review.</summary>
    private void EditFightItemPower(long fightStart, string rawName, double? itemPower, bool isOpponent)
    {
        if (selectedCapture is not { } record) return;
        // The value is shown and parsed in the current culture, so they round-trip. "0.##" keeps
        // two decimals, e.g. 1234.567 shows as "1234.57".
        var input = new TextBox { Text = itemPower?.ToString("0.##", CultureInfo.CurrentCulture) ?? "", Margin = new Thickness(12) };
        var ok = new Button { Content = L.T("Save"), IsDefault = true, Margin = new Thickness(12, 0, 12, 12) };
        var dialog = new Window { Title = L.T("Set IP") + " — " + DisplayPlayerName(rawName, isOpponent), Owner = this, Width = 320, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = new StackPanel { Children = { input, ok } } };
        ok.Click += (_, _) => dialog.DialogResult = true;
        // Cancelling, unparsable text, zero or a negative value leaves the record untouched.
        if (dialog.ShowDialog() != true || !double.TryParse(input.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var value) || value <= 0) return;
        // The override is appended. Earlier overrides for the same fight and player stay in the
        // list.
        record.ManualItemPowerOverrides.Add(new ManualItemPowerOverride { FightStartedAtUnixMs = fightStart, PlayerName = rawName, ItemPower = value });
        captureLibrary.Update(record);
        ApplyReviewScope();
    }

    /// <summary>
    /// Smart Coach for the selected fight: the saved report when there is one, otherwise the
    /// coach service's answer, which is saved beside the recording with the quota it reports.
    /// </summary>
    private async void AnalyzeFight(object sender, RoutedEventArgs e)
    {
        // The fight must have a start time, since the cache path is keyed by it.
        if (selectedCapture is not { } record || ReviewScope.SelectedItem is not ReviewScopeOption { StartedAtUnixMs: { } start }) return;
        SetSmartCoachProcessing(true);
        try
        {
            var (request, casts) = BuildPvpAnalysisPayload(record.LocalEntityId);
            var requestJson = JsonSerializer.Serialize(request);
            var path = CoachReportCache.PathFor(record, start);
            string analysisJson;
            // A saved report skips the network, and the quota is left as it was.
            if (CoachReportCache.Read(path) is { } saved) analysisJson = saved;
            else
            {
                // One 90-second budget covers the reachability check, the post and reading the
                // body together.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(90));
                await EnsureCoachServerReachableAsync(CoachEndpoint.Analyze, timeout.Token);
                using var response = await AiClient.PostAsync(CoachEndpoint.Analyze, new System.Net.Http.StringContent(requestJson, System.Text.Encoding.UTF8, "application/json"), timeout.Token);
                response.EnsureSuccessStatusCode();
                using var answer = JsonDocument.Parse(await response.Content.ReadAsStringAsync(timeout.Token));
                // The quota is optional in the answer. When present, it is cached as well.
                if (answer.RootElement.TryGetProperty("quota", out var quota))
                {
                    coachQuota = CoachQuota.Parse(quota);
                    coachQuotaCache.Write(coachQuota);
                }
                // A missing "analysis" throws here, and the catch below reports it.
                var analysis = answer.RootElement.GetProperty("analysis");
                // The report is saved before it is shown, so a failure while displaying still
                // leaves it cached.
                CoachReportCache.Write(path, requestJson, analysis);
                // The raw text is copied out while the answer document is alive, because that
                // document is disposed at the end of this block.
                analysisJson = analysis.GetRawText();
            }
            using var document = JsonDocument.Parse(analysisJson);
            ShowCoachReport(document.RootElement, casts, CoachPresentation.HasOffHand(requestJson), CoachEquipmentMentions.FromRequest(requestJson));
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            ViewerDiagnostics.Write("Smart Coach failed", exception);
            ShowCoachSnackbar(L.T("Smart Coach could not review this fight. Please try again later."));
        }
        finally { SetSmartCoachProcessing(false); }
    }

    /// <summary>Video focus hides the details panel and gives the video the whole review area.</summary>
    private void ToggleVideoFocus(object sender, RoutedEventArgs e)
    {
        videoFocus = !videoFocus;
        DetailsToggleText.Text = L.T(videoFocus ? "Show details" : "Hide details");
        PvpFightPanel.Visibility = videoFocus ? Visibility.Collapsed : Visibility.Visible;
        // The sizing handler is reused to apply the new layout. It never reads its event
        // arguments.
        WorkspaceSizeChanged(this, null!);
    }

    private void ToggleFullscreen(object sender, RoutedEventArgs e)
    {
        // A borderless style is what marks full screen here.
        var entering = WindowStyle != WindowStyle.None;
        WindowStyle = entering ? WindowStyle.None : WindowStyle.SingleBorderWindow;
        WindowState = entering ? WindowState.Maximized : WindowState.Normal;
        Header.Visibility = Footer.Visibility = entering ? Visibility.Collapsed : Visibility.Visible;
        FullscreenExpand.Visibility = entering ? Visibility.Collapsed : Visibility.Visible;
        FullscreenCollapse.Visibility = entering ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>The speed list runs 1/16×, 1/8×, 1/4×, 1/2×, 1×, as ChangePlaybackSpeed's buttons do.</summary>
    private void SpeedSelected(object sender, SelectionChangedEventArgs e)
    {
        // Reselecting the current speed returns early, so no save happens.
        if (SpeedChoice.SelectedIndex is < 0 or >= 5 || PlaybackSpeeds[SpeedChoice.SelectedIndex] == playbackSpeed) return;
        SetPlaybackSpeed(PlaybackSpeeds[SpeedChoice.SelectedIndex]);
        SaveSettings();
    }

    private void VolumeEnter(object sender, MouseEventArgs e) => VolumeReveal.Visibility = Visibility.Visible;

    /// <summary>
    /// The slider stays visible while a drag runs, even after the pointer leaves.
    /// </summary>
    private void VolumeLeave(object sender, MouseEventArgs e) { if (!volumeDragging) VolumeReveal.Visibility = Visibility.Collapsed; }

    private void VolumeChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => Player.Volume = e.NewValue;

    private void VolumeMouseDown(object sender, MouseButtonEventArgs e)
    {
        volumeDragging = true;
        SetVolumeFromPointer(e);
        // Capturing the mouse keeps the drag tracked outside the slider's bounds.
        VolumeSlider.CaptureMouse();
        // Marking the event handled keeps the slider's own click handling from moving the value as
        // well.
        e.Handled = true;
    }

    private void VolumeMouseMove(object sender, MouseEventArgs e)
    {
        if (!volumeDragging || e.LeftButton != MouseButtonState.Pressed) return;
        SetVolumeFromPointer(e);
        e.Handled = true;
    }

    private void VolumeMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!volumeDragging) return;
        SetVolumeFromPointer(e);
        volumeDragging = false;
        if (VolumeSlider.IsMouseCaptured) VolumeSlider.ReleaseMouseCapture();
    }

    /// <summary>
    /// Losing capture ends any drag, for example on a focus change. The slider hides unless the
    /// pointer is still over it.
    /// </summary>
    private void VolumeLostCapture(object sender, MouseEventArgs e)
    {
        volumeDragging = false;
        if (!VolumeReveal.IsMouseOver) VolumeReveal.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// The track is inset 7 px on each side. With width 80 the usable span is 66, so x = 40 gives
    /// 33 / 66 = 0.5. Max(1, …) avoids dividing by zero before layout, when ActualWidth is 0.
    /// </summary>
    private void SetVolumeFromPointer(MouseEventArgs e) =>
        VolumeSlider.Value = Math.Clamp((e.GetPosition(VolumeSlider).X - 7) / Math.Max(1, VolumeSlider.ActualWidth - 14), 0, 1);

    /// <summary>Space plays or pauses, the arrows step five seconds, F toggles full screen and Escape leaves it.</summary>
    private void WorkspaceKeyDown(object sender, KeyEventArgs e)
    {
        // Keys pass through while a TextBox has focus or the capture tab is shown.
        if (ViewerWorkspace.Visibility != Visibility.Visible || Keyboard.FocusedElement is TextBox) return;
        switch (e.Key)
        {
            case Key.Space: TogglePlay(this, e); break;
            // Timeline values are milliseconds, so 5000 is five seconds.
            case Key.Left: Seek(Timeline.Value - 5000); break;
            case Key.Right: Seek(Timeline.Value + 5000); break;
            case Key.F: ToggleFullscreen(this, e); break;
            // Escape only leaves full screen. It never enters it.
            case Key.Escape when WindowStyle == WindowStyle.None: ToggleFullscreen(this, e); break;
            // Other keys return without being marked handled, so they reach other handlers.
            default: return;
        }
        e.Handled = true;
    }

    /// <summary>The casts column takes a third of a wide window; video focus gives the video all of it.</summary>
    private void WorkspaceSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // A third of the width, clamped to 240–420. For example, 900 gives 300 and 1500 gives 420.
        CastsColumn.Width = new GridLength(videoFocus ? 0 : Math.Clamp(ActualWidth / 3, 240, 420));
        ReviewBottomRow.Height = videoFocus ? new GridLength(0) : GridLength.Auto;
        // The splitter hides whenever the details panel is not shown.
        DetailsSplitter.Visibility = videoFocus || PvpFightPanel.Visibility != Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
    }
}
