/*
 * Builds a two-page settings window in code and writes every change straight to the settings
 * store. The constructor reads the settings once into `state`. It then fills a "general" page and
 * a "capture" page, and `Show` swaps one of them into a single shared scroll viewer. Each combo
 * box and text box updates `state` and calls `Save` as soon as the user edits it, so there is no
 * OK or Apply step. Collapsible sub-panels follow the current selection through the `update…`
 * helpers. Changing the recordings folder is the one multi-step path: it confirms with the user,
 * may copy files on a background thread, persists the new path and then switches the library's
 * root.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.IO;
using System.Diagnostics;
using System.Text.Json;
using System.Windows.Input;
using System.Windows.Threading;
using System.Linq;
using System.Threading.Tasks;

namespace DaldaFen.Viewer;

internal sealed class SettingsWindow : Window
{
    /// <summary>
    /// Lays out the root grid in three rows: the tab buttons, the page scroller with the toast
    /// overlaid on it, and the version line. Statement order matters, because helpers such as `Row`
    /// and `Combo` use `scroller` and `general`, and each `update…` call needs the panels it
    /// toggles to exist already.
    /// </summary>
    public SettingsWindow(DaldaFenSettingsStore store, CaptureLibrary library, Action releaseReviewMedia)
    {
        this.store = store; this.library = library; this.releaseReviewMedia = releaseReviewMedia;
        Style = Application.Current.FindResource(typeof(Window)) as Style;
        Width = 640; Height = 760; MinWidth = 480; MinHeight = 460;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetBinding(TitleProperty, new Binding("[Settings]") { Source = LanguageCatalog.Current });
        // The object read here stays alive for the window's lifetime; every edit mutates it and
        // `Save` writes the whole object back.
        state = store.Read();
        general = new StackPanel { Margin = new Thickness(28, 20, 28, 28) };
        capture = new StackPanel { Margin = general.Margin };
        scroller = new ScrollViewer { Content = general, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // The tabs grid is never given a row, so it takes the default row 0, which is the
        // auto-height top row.
        var root = new Grid { FlowDirection = FlowDirection.LeftToRight }; root.RowDefinitions.Add(new() { Height = GridLength.Auto }); root.RowDefinitions.Add(new()); root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        scroller.SetBinding(FlowDirectionProperty, new Binding("FlowDirection") { Source = this }); Grid.SetRow(scroller, 1); root.Children.Add(scroller); Content = root;
        // A null or empty current version is shown as "0.0.0".
        var version = new TextBlock { Text = $"Albion Smart PvP {(AppUpdates.CurrentVersion is { Length: > 0 } value ? value : "0.0.0")}", Foreground = Brushes.Gray, FontSize = 11, Margin = new Thickness(28, 8, 28, 16), HorizontalAlignment = HorizontalAlignment.Right };
        Grid.SetRow(version, 2); root.Children.Add(version);
        var tabs = new Grid { Margin = new Thickness(28, 20, 28, 0), FlowDirection = FlowDirection.LeftToRight };
        tabs.ColumnDefinitions.Add(new()); tabs.ColumnDefinitions.Add(new()); root.Children.Add(tabs);
        generalTab = new Button(); captureTab = new Button();
        generalTab.Click += (_, _) => Show(general); captureTab.Click += (_, _) => Show(capture);
        generalTab.Margin = new Thickness(0, 0, 5, 0); captureTab.Margin = new Thickness(5, 0, 0, 0);
        foreach (var (button, key) in new[] { (generalTab, "General"), (captureTab, "Capture") })
        {
            button.SetBinding(ContentProperty, new Binding($"[{key}]") { Source = LanguageCatalog.Current });
            button.SetBinding(FlowDirectionProperty, new Binding("FlowDirection") { Source = this });
            button.MinHeight = 40; button.HorizontalContentAlignment = HorizontalAlignment.Center; button.FontWeight = FontWeights.SemiBold;
            tabs.Children.Add(button);
        }
        // The scroller already holds `general`, so this call only applies the selected and
        // unselected colours to the two tab buttons.
        Grid.SetColumn(captureTab, 1); Show(general);
        toastText = new TextBlock { Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap };
        toastText.SetBinding(FlowDirectionProperty, new Binding("FlowDirection") { Source = this });
        toast = new Border { Child = toastText, Background = new SolidColorBrush(Color.FromRgb(28, 106, 77)), CornerRadius = new CornerRadius(10), Padding = new Thickness(16, 10, 16, 10), Margin = new Thickness(24), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, Visibility = Visibility.Collapsed };
        Grid.SetRow(toast, 1); root.Children.Add(toast);
        toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        toastTimer.Tick += (_, _) => { toastTimer.Stop(); toast.Visibility = Visibility.Collapsed; };
        // Closing Settings stops the copy toast timer.
        Closed += (_, _) => toastTimer.Stop();
        // The language combo lists each language under its own native name rather than a
        // translated label. `Combo` binds every item to the catalog first, so the loop below
        // clears that binding and writes the native name in directly.
        var languageChoices = LanguageCatalog.Supported.Select(x => (x.Code, x.NativeName)).ToArray();
        var languageChoice = Combo(languageChoices, state.Language, v => { state.Language = v; LanguageCatalog.Current.Use(v); });
        foreach (ComboBoxItem item in languageChoice.Items)
        {
            if (item.Tag is not string code) continue;
            BindingOperations.ClearBinding(item, ContentProperty);
            item.Content = languageChoices.First(x => x.Code == code).NativeName;
        }
        Row("Language", languageChoice);
        // A blank game folder is filled by probing the usual install paths. The result stays only
        // in memory until some later edit calls `Save`.
        if (string.IsNullOrWhiteSpace(state.AlbionFolder)) state.AlbionFolder = DetectAlbionFolder();
        // `Text` is set before `TextChanged` is hooked, so loading the window neither saves nor
        // re-runs the status check beyond this single explicit call.
        folder = new TextBox { Text = state.AlbionFolder }; folderStatus();
        // This saves on every keystroke, and the border colour is re-validated each time.
        folder.TextChanged += (_,_) => { state.AlbionFolder = folder.Text; folderStatus(); Save(); };
        var folderRow = new DockPanel(); var browse = ActionButton("Browse", () => { var dialog = new Microsoft.Win32.OpenFolderDialog { Title = L.T("Albion folder") }; if (dialog.ShowDialog(this) == true) folder.Text = dialog.FolderName; }); browse.Margin = new(10,0,0,0); DockPanel.SetDock(browse, Dock.Right); folderRow.Children.Add(browse); folderRow.Children.Add(folder); Row("Albion folder", folderRow);
        var recordings = new TextBox { Text = library.Root, IsReadOnly = true };
        this.recordings = recordings;
        var recordingsRow = new DockPanel();
        var change = ActionButton("Browse", async () =>
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog { Title = L.T("Recordings folder") };
            if (dialog.ShowDialog(this) != true) return;
            await ChangeRecordingsFolder(dialog.FolderName);
        });
        change.Margin = new(10, 0, 0, 0); DockPanel.SetDock(change, Dock.Right); recordingsRow.Children.Add(change); recordingsRow.Children.Add(recordings); Row("Recordings folder", recordingsRow);
        // The three-way choice also keeps the older `HideNames` flag in step, setting it true only
        // for "all". The initial selection comes from `EffectiveNamePrivacy`, not from the raw
        // field.
        var privacy = Combo(new[]{("none","No masking"),("enemy","Mask opponents only"),("all","Mask all players")}, state.EffectiveNamePrivacy, v => { state.PlayerNamePrivacy = v; state.HideNames = v == "all"; });
        Row("Player name privacy", privacy);
        // Any stored value other than "manual", including an empty one, is shown and treated as
        // automatic.
        Row("Check for updates on launch", Combo(new[] { ("automatic", "Yes"), ("manual", "No") }, state.UpdateMode == "manual" ? "manual" : "automatic", v => state.UpdateMode = v));
        Heading("Basic Settings", capture);
        // Whether the packet-capture driver is installed is checked once, by looking for its DLL
        // under the system folder. Installing it while this window is open does not update the
        // label or the download hint.
        npcapInstalled = File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "Npcap", "wpcap.dll"));
        var downloadIcon = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 11) };
        downloadIcon.Children.Add(new TextBlock { Text = "\uE896", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 28, LineHeight = 30, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) });
        var npcapLink = new TextBlock { Text = "https://npcap.com/#download", Foreground = Brushes.LightBlue, Cursor = Cursors.Hand, TextDecorations = TextDecorations.Underline, VerticalAlignment = VerticalAlignment.Center };
        npcapLink.MouseLeftButtonUp += (_, _) => Process.Start(new ProcessStartInfo("https://npcap.com/#download") { UseShellExecute = true });
        downloadIcon.Children.Add(npcapLink);
        // If the stored backend matches neither value, the combo opens with nothing selected.
        var backend = Combo(new[] { ("native", "Native (Requires Administrator Access)"), ("npcap", npcapInstalled ? "Npcap (installed driver)" : "Npcap (driver not installed)") }, state.CaptureBackend, v => state.CaptureBackend = v);
        Row("Packet Data Source", backend, capture);
        npcapContent = Indented(capture);
        npcapContent.Children.Add(downloadIcon);
        // This handler is attached after `Combo`'s own handler. WPF calls the handlers in the
        // order they were added, so `state.CaptureBackend` is already updated when
        // `updateNpcapDownload` reads it.
        backend.SelectionChanged += (_, _) => updateNpcapDownload(); updateNpcapDownload();
        // The combo shows "yes" if either stored video flag is set. Any choice clears
        // `RecordVideo`, so after one edit only `RecordPvpVideo` carries the setting.
        video = Combo(new[]{("yes","Yes"),("no","No")}, state.RecordVideo||state.RecordPvpVideo?"yes":"no", v => { state.RecordVideo = false; state.RecordPvpVideo = v == "yes"; });
        // `int.Parse` only ever sees the fixed digit strings listed here. A stored rate that is
        // not in the list, such as 50, leaves the combo with no selection.
        var quality = Combo(new[]{("120","120 fps"),("60","60 fps"),("45","45 fps"),("30","30 fps"),("24","24 fps"),("15","15 fps")}, state.VideoFps.ToString(), v => state.VideoFps = int.Parse(v));
        var height = Combo(new[]{("0","Original display"),("2160","4K"),("1440","2K"),("1080","1080p"),("720","720p"),("360","360p")}, state.VideoHeight.ToString(), v => state.VideoHeight = int.Parse(v));
        Row("Record video", video, capture); basicVideo = Indented(capture);
        Row("Frame rate", quality, basicVideo); Row("Resolution", height, basicVideo);
        Row("Audio", Combo(new[] { ("yes", "Yes"), ("no", "No") }, state.VideoAudio ? "yes" : "no", v => state.VideoAudio = v == "yes"), basicVideo);
        var audioNotice = Label("Records system playback audio, not your microphone."); audioNotice.Margin = new(0,-8,0,0); basicVideo.Children.Add(audioNotice);
        // The advanced block sits inside the capture page, and `updateVideoOptions` collapses it
        // together with the basic video options.
        advanced = new() { Margin = new(0,22,0,0) };
        capture.Children.Add(advanced); Heading("Advanced Settings", advanced); var advancedCapture = advanced;
        // This must come after `advanced` is assigned, because `updateVideoOptions` sets that
        // panel's visibility.
        video.SelectionChanged += (_,_) => updateVideoOptions(); updateVideoOptions();
        mode = Combo(new[]{("predictive","Predictive (Recommended)"),("passive","Passive (starts at first hit)")}, state.PredictiveVideo?"predictive":"passive", v => state.PredictiveVideo = v == "predictive");
        Row("Recording mode", mode, advancedCapture); predictiveContent = Indented(advancedCapture);
        trigger = Combo(new[]{("enemy","When an enemy player is detected"),("before-hit","Before the first hit")}, state.VideoStartTrigger == "before-hit" ? "before-hit" : "enemy", v => state.VideoStartTrigger = v);
        Row("Start replay", trigger, predictiveContent);
        preContent = Indented(predictiveContent);
        // Both buffer combos share these choices. A saved value outside the list is shown as 3,
        // while `state` keeps the old number until the user picks something. For example, a stored
        // 7 displays as "3 s" but remains 7 on disk.
        options = [1,3,5,10,15,30];
        Row("Pre-PvP buffer", Combo(options.Select(n=>(n.ToString(),$"{n} s")).ToArray(), (options.Contains(state.PrePvpSeconds)?state.PrePvpSeconds:3).ToString(), v => state.PrePvpSeconds = int.Parse(v)), preContent);
        Row("Post-PvP buffer", Combo(options.Select(n=>(n.ToString(),$"{n} s")).ToArray(), (options.Contains(state.PostPvpSeconds)?state.PostPvpSeconds:3).ToString(), v => state.PostPvpSeconds = int.Parse(v)), predictiveContent);
        Row("Full video record during disengages", Combo(new[]{("yes","Yes"),("no","No")}, state.KeepDisengagement?"yes":"no", v => state.KeepDisengagement = v == "yes"), predictiveContent);
        mode.SelectionChanged += (_,_) => updatePredictiveOptions();
        trigger.SelectionChanged += (_,_) => updatePredictiveOptions(); updatePredictiveOptions();
        var ram = Combo(new[]{("yes","Yes"),("no","No")}, state.UseRamVideoBuffer?"yes":"no", v => state.UseRamVideoBuffer = v == "yes");
        Row("Enable RAM video buffer", ram, advancedCapture); ramContent = Indented(advancedCapture);
        // A stored size that is not one of the listed sizes is displayed as 64 MiB.
        var amount = Combo(new[]{("32","32 MiB"),("64","64 MiB"),("128","128 MiB"),("256","256 MiB"),("512","512 MiB"),("1024","1 GiB")}, (state.RamVideoBufferMiB is 32 or 64 or 128 or 256 or 512 or 1024 ? state.RamVideoBufferMiB : 64).ToString(), v => state.RamVideoBufferMiB = int.Parse(v));
        Row("RAM buffer size", amount, ramContent);
        ramWarning = Label("Large buffers can cause out-of-memory crashes."); ramWarning.Foreground = new SolidColorBrush(Color.FromRgb(253,153,153)); ramWarning.FontSize = 12; ramWarning.Margin = new(0,-8,0,12); ramContent.Children.Add(ramWarning);
        // Both combos re-run the check after their own handler has updated `state`. The warning
        // therefore appears as soon as 512 MiB or 1 GiB is picked, and disappears again at 256 MiB
        // or below.
        ram.SelectionChanged += (_,_) => updateRamOptions(); amount.SelectionChanged += (_,_) => updateRamOptions(); updateRamOptions();
        // The folder is stored trimmed and saved on every keystroke. An empty value is kept as
        // empty.
        videoTemp = new() { Text = state.VideoTempFolder }; videoTemp.TextChanged += (_,_) => { state.VideoTempFolder = videoTemp.Text.Trim(); Save(); };
        var tempRow = new DockPanel();
        var tempBrowse = ActionButton("Browse", () => { var dialog = new Microsoft.Win32.OpenFolderDialog { Title = L.T("Video buffer folder") }; if (dialog.ShowDialog(this) == true) videoTemp.Text = dialog.FolderName; });
        tempBrowse.Margin = new(10,0,0,0); DockPanel.SetDock(tempBrowse, Dock.Right); tempRow.Children.Add(tempBrowse); tempRow.Children.Add(videoTemp);
        Row("Disk buffer folder", tempRow, advancedCapture);
        var bufferNotice = Label("Use an SSD if possible. Leave blank to use the Windows temp folder.");
        bufferNotice.Foreground = new SolidColorBrush(Color.FromRgb(170,178,192)); bufferNotice.FontSize = 12; bufferNotice.Margin = new(0,-8,0,12);
        advancedCapture.Children.Add(bufferNotice);
        Heading("Report an issue / Share your suggestions", general);
        var emailRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        emailRow.Children.Add(new TextBlock { Text = "\uE715", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 28, LineHeight = 30, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) });
        email = new TextBlock { Text = "feedback@support.example", Foreground = Brushes.LightBlue, Cursor = Cursors.Hand, TextDecorations = TextDecorations.Underline, VerticalAlignment = VerticalAlignment.Center };
        // A clipboard failure surfaces as `ExternalException` and switches the toast to its error
        // colour and text. Stopping and then starting the timer gives each click a full three
        // seconds before the toast hides.
        email.MouseLeftButtonUp += (_, _) => { try { Clipboard.SetText(email.Text); toast.Background = new SolidColorBrush(Color.FromRgb(28, 106, 77)); toastText.Text = L.T("Email address copied to clipboard."); } catch (System.Runtime.InteropServices.ExternalException) { toast.Background = new SolidColorBrush(Color.FromRgb(128, 52, 59)); toastText.Text = L.T("Could not copy the email address."); } toast.Visibility = Visibility.Visible; toastTimer.Stop(); toastTimer.Start(); };
        emailRow.Children.Add(email);
        general.Children.Add(emailRow);
    }
    private readonly DaldaFenSettingsStore store;
    private readonly Action releaseReviewMedia;
    private readonly StackPanel general;
    private readonly StackPanel capture;
    private readonly ScrollViewer scroller;
    private readonly Button generalTab, captureTab;
    private readonly DispatcherTimer toastTimer;
    private readonly Border toast;
    private readonly CaptureLibrary library;
    /// <summary>
    /// This is the single mutable settings object. `Save` writes it back in full, and the
    /// recordings-folder change rolls its path back when a checked write fails.
    /// </summary>
    private DaldaFenUserSettings state;
    /// <summary>
    /// All of these are assigned in the constructor before any event can fire, which is why they
    /// are initialised with `null!`.
    /// </summary>
    private TextBox folder = null!, recordings = null!; private ComboBox mode = null!, trigger = null!, video = null!; private StackPanel basicVideo = null!, advanced = null!, predictiveContent = null!, preContent = null!, ramContent = null!, npcapContent = null!; private bool npcapInstalled; private int[] options = null!;
    private TextBlock ramWarning = null!, email = null!, toastText = null!;
    private TextBox videoTemp = null!;
    /// <summary>
    /// The scroll position resets only on a real page switch. Clicking the tab that is already
    /// active keeps the current offset, but its colours are still reapplied.
    /// </summary>
    private void Show(StackPanel page)
    {
        if (!ReferenceEquals(scroller.Content, page))
        {
            scroller.Content = page;
            scroller.ScrollToTop();
        }
        Tab(generalTab, page == general); Tab(captureTab, page == capture);
    }
    /// <summary>
    /// A path counts as a game folder when it exists and contains either the executable, a
    /// top-level data folder, or a data folder under "game". Any one of the three markers is
    /// enough.
    /// </summary>
    internal static bool IsAlbionFolder(string path) => !string.IsNullOrWhiteSpace(path) && Directory.Exists(path) && (File.Exists(Path.Combine(path, "Albion-Online.exe")) || Directory.Exists(Path.Combine(path, "Albion-Online_Data")) || Directory.Exists(Path.Combine(path, "game", "Albion-Online_Data")));
    /// <summary>
    /// The candidates are tried in order and the first that passes `IsAlbionFolder` wins. If none
    /// match, the result is an empty string.
    /// </summary>
    internal static string DetectAlbionFolder() => new[]{@"C:\Program Files (x86)\AlbionOnline",@"C:\Program Files\AlbionOnline", @"C:\Program Files (x86)\Steam\steamapps\common\AlbionOnline", @"C:\Program Files\Steam\steamapps\common\AlbionOnline"}.FirstOrDefault(IsAlbionFolder) ?? "";
    /// <summary>
    /// The text is bound to the language catalog's indexer using the key, so labels re-translate
    /// when the language changes.
    /// </summary>
    private static TextBlock Label(string key) { var label = new TextBlock { TextWrapping = TextWrapping.Wrap }; label.SetBinding(TextBlock.TextProperty, new Binding($"[{key}]") { Source = LanguageCatalog.Current }); return label; }
    /// <summary>
    /// Places the translated label above the control and overwrites the control's margin. With no
    /// parent given, the row goes onto the general page.
    /// </summary>
    private FrameworkElement Row(string key, FrameworkElement control, Panel? parent = null) { var row = new StackPanel(); row.Children.Add(Label(key)); control.Margin = new(0,6,0,14); row.Children.Add(control); (parent ?? general).Children.Add(row); return row; }
    private static Button ActionButton(string key, Action click) { var button = new Button { Margin = new(0,4,0,4), HorizontalContentAlignment = HorizontalAlignment.Left }; button.SetBinding(ContentProperty, new Binding($"[{key}]") { Source = LanguageCatalog.Current }); button.Click += (_,_) => click(); return button; }
    /// <summary>
    /// The sub-panel is collapsed when the RAM buffer is off. The warning needs both the buffer
    /// enabled and a size above 256 MiB.
    /// </summary>
    private void updateRamOptions() { ramContent.Visibility = state.UseRamVideoBuffer ? Visibility.Visible : Visibility.Collapsed; ramWarning.Visibility = state.UseRamVideoBuffer && state.RamVideoBufferMiB > 256 ? Visibility.Visible : Visibility.Collapsed; }
    /// <summary>
    /// Each item stores its value in `Tag`, and `SelectedValuePath` makes `SelectedValue` return
    /// that tag. `selected` is assigned before `SelectionChanged` is hooked, so the initial
    /// selection neither calls `change` nor saves.
    /// </summary>
    private ComboBox Combo((string Value, string Label)[] choices, string selected, Action<string> change)
    {
        var box = new ComboBox { SelectedValuePath = "Tag" };
        // While the dropdown is closed, the wheel scrolls the page instead of changing the
        // selection. One standard notch (delta 120) moves the page 40 pixels up or down.
        box.PreviewMouseWheel += (_,e) =>
        {
            if (box.IsDropDownOpen) return;
            e.Handled = true;
            scroller.ScrollToVerticalOffset(scroller.VerticalOffset - e.Delta / 3d);
        };
        foreach (var item in choices)
        {
            var combo = new ComboBoxItem { Tag = item.Value };
            combo.SetBinding(ContentProperty, new Binding($"[{item.Label}]") { Source = LanguageCatalog.Current });
            box.Items.Add(combo);
        }
        box.SelectedValue = selected;
        // Non-string values, such as a cleared selection, are ignored, so `change` only ever
        // receives one of the item values.
        box.SelectionChanged += (_,_) => { if (box.SelectedValue is string value) { change(value); Save(); } };
        return box;
    }
    private void Save() => store.Write(state);
    /// <summary>
    /// The border turns red while the typed path fails `IsAlbionFolder`.
    /// </summary>
    private void folderStatus() => folder.BorderBrush = IsAlbionFolder(folder.Text) ? new SolidColorBrush(Color.FromRgb(59,74,90)) : Brushes.Red;
    /// <summary>
    /// The download hint appears only when the driver backend is chosen and the driver DLL was not
    /// found.
    /// </summary>
    private void updateNpcapDownload() => npcapContent.Visibility = state.CaptureBackend == "npcap" && !npcapInstalled ? Visibility.Visible : Visibility.Collapsed;
    private void updateVideoOptions() { var visible = video.SelectedValue is "yes" ? Visibility.Visible : Visibility.Collapsed; basicVideo.Visibility = advanced.Visibility = visible; }
    /// <summary>
    /// The pre-PvP row is nested inside the predictive panel. It shows only when the trigger is
    /// "before-hit", and it is hidden along with the whole panel whenever passive mode is chosen.
    /// </summary>
    private void updatePredictiveOptions() { predictiveContent.Visibility = mode.SelectedValue as string == "predictive" ? Visibility.Visible : Visibility.Collapsed; preContent.Visibility = trigger.SelectedValue as string == "before-hit" ? Visibility.Visible : Visibility.Collapsed; }

    internal static void Heading(string key, Panel parent)
    {
        var heading = Label(key); heading.FontSize = 21; heading.FontWeight = FontWeights.SemiBold;
        // The first item in a panel gets no top margin, so a page's first heading lines up with
        // the top of the page.
        heading.Margin = new Thickness(0, parent.Children.Count == 0 ? 0 : 22, 0, 14); parent.Children.Add(heading);
    }
    /// <summary>
    /// The panel is added to the parent immediately, so it sits wherever it is created relative to
    /// the following `Row` calls.
    /// </summary>
    internal static StackPanel Indented(Panel parent) { var panel = new StackPanel { Margin = new(20,0,0,0) }; parent.Children.Add(panel); return panel; }
    internal static void Tab(Button tab, bool selected)
    {
        tab.Background = selected ? new SolidColorBrush(Color.FromRgb(24, 68, 62)) : new SolidColorBrush(Color.FromRgb(37, 41, 49));
        tab.BorderBrush = selected ? new SolidColorBrush(Color.FromRgb(112, 225, 203)) : new SolidColorBrush(Color.FromRgb(75, 85, 99));
    }

    /// <summary>
    /// Returns false when the user cancels or any step throws, and true otherwise. Every exception
    /// is caught at the end and shown in a message box, so callers never see one.
    /// </summary>
    private async Task<bool> ChangeRecordingsFolder(string requested)
    {
        try
        {
            // Resolving a relative or loose path to a full path lets the comparison below treat
            // equivalent spellings as the same folder.
            var target = Path.GetFullPath(requested);
            // Selecting the already-configured folder must not ask for a migration or switch capture ownership.
            if (string.Equals(Path.TrimEndingDirectorySeparator(target), Path.TrimEndingDirectorySeparator(library.Root), StringComparison.OrdinalIgnoreCase)) return true;
            // The "move?" prompt is only asked when the current library has at least one entry. An
            // empty library switches without any questions.
            bool hasFiles = library.Read().Count > 0;
            bool move = false;
            if (hasFiles)
            {
                var answer = MessageBox.Show(this, L.T("Move your existing recordings to the new folder?"), L.T("Change recordings folder"), MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (answer == MessageBoxResult.Cancel) return false;
                move = answer == MessageBoxResult.Yes;
                // Answering No to the move offers a second confirmation. Declining it returns
                // false and leaves the settings and the library unchanged.
                if (!move && MessageBox.Show(this, L.T("Your current recordings will no longer appear in the library. Continue without moving them?"), L.T("Change recordings folder"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return false;
            }
            // Reading the target through a throwaway library runs before anything is released or
            // written. If it throws, the error jumps to the catch block with the current folder
            // still in use.
            new CaptureLibrary(target).Read();
            // Media held by the review view is released before any file is copied or removed.
            releaseReviewMedia();
            Exception? failure = null; bool cleaned = true;
            if (move)
            {
                var progress = new Window { Owner = this, Title = L.T("Moving recordings"), Width = 420, Height = 150, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false };
                // The progress window refuses to close while `busy` is set. The `finally` block
                // clears the flag before closing it, so only the completed work can dismiss it.
                bool busy = true; progress.Closing += (_, args) => { if (busy) args.Cancel = true; };
                var panel = new StackPanel { Margin = new(22) };
                panel.Children.Add(new TextBlock { Text = L.T("Moving recordings. Please do not close the program."), TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 14) });
                panel.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 8 });
                progress.Content = panel;
                // The work starts once the modal window is shown. `ShowDialog` below blocks until
                // `finally` closes the window, and only then is `failure` inspected.
                progress.Loaded += async (_, _) =>
                {
                    try
                    {
                        // The copy runs on a background thread. Its result is later passed to the
                        // removal step so that only the originals it returned are deleted.
                        var originals = await Task.Run(() => library.CopyAndMergeTo(target));
                        var previous = state.RecordingsFolder;
                        state.RecordingsFolder = target;
                        // The new path is persisted before any original is deleted. If that write
                        // fails, `state` gets its old path back and the error is rethrown, so the
                        // old folder stays the active root and its originals are kept.
                        try { store.WriteChecked(state); } catch { state.RecordingsFolder = previous; throw; }
                        // `cleaned` becomes false when some originals could not be removed. This
                        // is reported after the window closes, and the switch still counts as a
                        // success.
                        cleaned = await Task.Run(() => library.RemoveMovedOriginals(originals));
                        library.SwitchRoot(target);
                        recordings.Text = target;
                    }
                    catch (Exception ex) { failure = ex; }
                    finally { busy = false; progress.Close(); }
                };
                progress.ShowDialog();
                // An error captured inside the progress handler is rethrown here so it reaches the
                // shared catch and its message box.
                if (failure is not null) throw failure;
            }
            else
            {
                // Without a move, only the path changes. The same rollback-on-failed-write rule
                // applies, and `cleaned` stays true, so no warning is shown.
                var previous = state.RecordingsFolder;
                state.RecordingsFolder = target;
                try { store.WriteChecked(state); } catch { state.RecordingsFolder = previous; throw; }
                library.SwitchRoot(target);
                recordings.Text = target;
            }
            if (!cleaned) MessageBox.Show(this, L.T("The recordings were copied successfully, but some originals could not be removed. They remain in the previous folder."), L.T("Change recordings folder"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return true;
        }
        catch (Exception ex) { MessageBox.Show(this, L.F($"Could not change the recordings folder: {ex.Message}"), L.T("Change recordings folder"), MessageBoxButton.OK, MessageBoxImage.Error); return false; }
    }
}
