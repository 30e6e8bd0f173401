/*
 * Shows the capture library's indexed PvP fights as a searchable list in a dialog that either
 * returns one chosen fight or, in manage mode, removes checked fights. The constructor builds one
 * row per index entry and a filtered view over them. After the window loads, a background pass
 * resolves missing fight details per capture record, writes them to the library and pushes them
 * into the rows, then refreshes the filter. Closing the window cancels the shared token that stops
 * that pass.
 */
using DaldaFen.FightCore;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Data;
using System.Windows.Documents;

namespace DaldaFen.Viewer;

public sealed partial class PvpFightPickerWindow : Window
{
    /// <summary>
    /// Default view over rows. Its filter reads SearchBox, so Refresh must be called whenever the
    /// text or a row's searchable details change.
    /// </summary>
    readonly ICollectionView fightView;
    readonly CaptureLibrary library;
    readonly ObservableCollection<FightRow> rows;
    /// <summary>
    /// Cancelled in OnClosed so the enrichment loop and its background resolve stop once the dialog
    /// is gone.
    /// </summary>
    readonly CancellationTokenSource closing = new();
    /// <summary>
    /// Current mode, seeded by the constructor and flipped by ToggleManage. Open actions are
    /// ignored while it is true.
    /// </summary>
    bool manage;

    internal PvpFightPickerWindow(CaptureLibrary library, bool manage = false, bool allowManaging = true)
    {
        InitializeComponent();
        this.library = library; this.manage = manage;
        ManageButton.IsEnabled = allowManaging;
        DeleteFightsButton.Visibility = manage ? Visibility.Visible : Visibility.Collapsed;
        OpenFightButton.Visibility = manage ? Visibility.Collapsed : Visibility.Visible;
        // Rows are created once from the index; afterwards the collection only shrinks, through
        // DeleteSelected.
        rows = new(library.ReadFightIndex().Select(a => new FightRow(a, manage)));
        Fights.ItemsSource = rows;
        fightView = CollectionViewSource.GetDefaultView(Fights.ItemsSource);
        // The query is trimmed before matching, but emptiness is tested on the raw text, so a
        // whitespace-only box shows every row. Example: " Gank " matches any row whose SearchText
        // contains "gank" in any case.
        fightView.Filter = obj => obj is FightRow row && (string.IsNullOrWhiteSpace(SearchBox.Text) || row.SearchText.Contains(SearchBox.Text.Trim(), StringComparison.OrdinalIgnoreCase));
        // Enrichment starts only after Loaded, so the list appears at once with indexing
        // placeholders.
        Loaded += async (_, _) => await EnrichOlderRecords();
    }
    /// <summary>
    /// Set just before DialogResult becomes true; it stays null when the dialog is cancelled.
    /// </summary>
    internal PvpFightIndexEntry? SelectedFight { get; private set; }

    protected override void OnClosed(EventArgs e) { closing.Cancel(); base.OnClosed(e); }
    async Task EnrichOlderRecords()
    {
        // Rows are grouped by capture record, because one resolve of a record's log yields details
        // for all of its fights.
        var groups = rows.GroupBy(a => a.Entry.Record.Id).ToArray();
        foreach (var group in groups)
        {
            if (closing.IsCancellationRequested) return;
            try
            {
                var record = group.First().Entry.Record;
                string cache = ProbeReviewSource.CachePath(record.LogPath);
                // The cache is read only when it is current and the log itself is not; otherwise
                // the log path is used.
                string source = ProbeReviewSource.IsCurrent(cache) && !ProbeReviewSource.IsCurrent(record.LogPath) ? cache : record.LogPath;
                // Skips sources that no longer exist and records whose stored details already fit
                // this source.
                if (!File.Exists(source) || record.HasFreshFightDetails(source)) continue;
                var log = new FileInfo(source);
                // Resolving runs on the thread pool. The await resumes on the UI thread, so the
                // library and row updates below run there.
                var details = await Task.Run(() => FightIndexMetadataResolver.Resolve(record, closing.Token, source), closing.Token);
                // A close during the resolve must not write results to the library or the rows.
                if (closing.IsCancellationRequested) break;
                // Persists the details with the log's full path, length and UTC write ticks, and
                // mirrors the same values on the in-memory record.
                library.UpdateFightIndexDetails(record.Id, log, details); record.FightIndexDetails = details; record.FightDetailsLogPath = log.FullName; record.FightDetailsLogLength = log.Length; record.FightDetailsLogWriteTicks = log.LastWriteTimeUtc.Ticks;
                // Matches each row to its details by fight start time. A row with no match gets
                // null and goes back to the indexing placeholder.
                foreach (var row in group) row.Update(details.FirstOrDefault(detail => detail.StartedAtUnixMs == row.Entry.Fight.StartedAtUnixMs));
                // Re-runs the filter because SearchText now includes resolved names and weapons.
                fightView.Refresh();
            }
            catch (OperationCanceledException) { break; }
            catch (Exception error) { ViewerDiagnostics.Write("Could not load fight details", error); }
        }
    }
    void SearchChanged(object sender, TextChangedEventArgs e) => fightView?.Refresh();
    void WeaponIconLoaded(object sender, RoutedEventArgs e) => LoadWeaponIcon((Image)sender);
    /// <summary>
    /// Reloads the icon when an Image gets a new chip, but only once the Image is loaded; an
    /// unloaded Image waits for WeaponIconLoaded.
    /// </summary>
    void WeaponIconChanged(object sender, DependencyPropertyChangedEventArgs e) { if (sender is Image i && i.IsLoaded) LoadWeaponIcon(i); }
    static void LoadWeaponIcon(Image image)
    {
        // Cleared first so an Image that is handed a new chip does not keep the previous chip's
        // icon.
        image.Source = null;
        if (image.DataContext is not WeaponChip { Build: { } build } chip) return;
        // Passes a predicate that stays true only while the Image's DataContext is still this
        // chip.
        MainWindow.SetLibraryWeaponIcon(image, build, () => image.DataContext == chip);
    }

    /// <summary>
    /// Every row's check is cleared through SetManage on each switch, so a delete never acts on
    /// checks made before the switch.
    /// </summary>
    void ToggleManage(object sender, RoutedEventArgs e) { manage = !manage; DeleteFightsButton.Visibility = manage ? Visibility.Visible : Visibility.Collapsed; OpenFightButton.Visibility = manage ? Visibility.Collapsed : Visibility.Visible; foreach (var row in rows) row.SetManage(manage); }
    /// <summary>
    /// In manage mode a click anywhere in a row toggles its check. The handler walks up the visual
    /// tree from the click target to the enclosing ListBoxItem.
    /// </summary>
    void ToggleSelectedRow(object sender, MouseButtonEventArgs e)
    {
        if (!manage) return;
        var element = e.OriginalSource as DependencyObject;
        while (element is not null && element is not ListBoxItem) element = VisualTreeHelper.GetParent(element);
        if (element is ListBoxItem item && item.DataContext is FightRow row) row.Checked = !row.Checked;
    }
    /// <summary>
    /// Walks up from element and reports whether a CheckBox is met before the enclosing
    /// ListBoxItem; null or reaching the root gives false.
    /// </summary>
    static bool FindCheckBox(DependencyObject? element)
    {
        while (element is not null)
        {
            if (element is CheckBox) return true;
            if (element is ListBoxItem) return false;
            element = VisualTreeHelper.GetParent(element);
        }
        return false;
    }
    void OpenSelected(object sender, RoutedEventArgs e)
    {
        // Ignored in manage mode and when nothing is selected. Setting DialogResult closes the
        // dialog with SelectedFight as its result.
        if (manage) return;
        if (Fights.SelectedItem is not FightRow row) return;
        SelectedFight = row.Entry;
        DialogResult = true;
    }
    void OpenSelectedOnDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-click follows the same rule as the open button: nothing happens in manage mode or
        // with no selection.
        if (manage) return;
        if (Fights.SelectedItem is not FightRow row) return;
        SelectedFight = row.Entry;
        DialogResult = true;
    }
    void Cancel(object sender, RoutedEventArgs e) => DialogResult = false;
    void DeleteSelected(object sender, RoutedEventArgs e)
    {
        // Acts on checked rows, not on the ListBox selection; nothing happens when no row is
        // checked.
        var selected = rows.Where(row => row.Checked).ToArray();
        if (selected.Length == 0) return;
        // The warning is followed by each fight's time and matchup, one per line.
        var confirmation = L.T("Remove these fights and their dedicated videos? This cannot be undone.") + "\n\n" + string.Join("\n", selected.Select(row => row.Time + " · " + row.Matchup));
        if (MessageBox.Show(this, confirmation, L.T("Remove PvP fights"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try
        {
            // The library removal runs before the rows are removed, so if it throws the list stays
            // unchanged and an error is shown.
            library.RemoveFights(selected.Select(row => row.Entry));
            foreach (var row in selected) rows.Remove(row);
            Fights.SelectedItem = null;
        }
        catch (Exception error)
        {
            ViewerDiagnostics.Write("Could not remove fights", error);
            MessageBox.Show(this, L.T("Could not remove these fights. Please try again."), L.T("Could not remove fights"));
        }
    }

/// <summary>
/// Bindable view of one index entry. Its details start from the entry and are replaced by Update,
/// which raises change notices for the properties derived from them.
/// </summary>
private sealed class FightRow(PvpFightIndexEntry entry, bool manage) : INotifyPropertyChanged
{
    /// <summary>
    /// Whether this row's check box is shown, kept in step with the window's mode through
    /// SetManage.
    /// </summary>
    bool apk = manage;
    bool selected;
    FightIndexDetails? details = entry.Details;

    public bool Checked { get => selected; set { selected = value; PropertyChanged?.Invoke(this, new(nameof(Checked))); } }
    /// <summary>
    /// A mode change always clears the check and updates its visibility.
    /// </summary>
    public void SetManage(bool value) { apk = value; Checked = false; PropertyChanged?.Invoke(this, new(nameof(CheckVisibility))); }
    public Visibility CheckVisibility => apk ? Visibility.Visible : Visibility.Collapsed;
    public string Matchup => Player + "  vs  " + Opponents;
    /// <summary>
    /// Only the five listed zone colours get an icon, matched without regard to case; any other
    /// zone or no map context gives null.
    /// </summary>
    public ImageSource? ZoneIcon => Entry.Fight.MapContext?.Zone.ToLowerInvariant() is "blue" or "yellow" or "orange" or "red" or "black" ? AssetIcons.Load("map_" + Entry.Fight.MapContext!.Zone.ToLowerInvariant() + "_icon.png") : null;
    public ImageSource? ResultIcon
    {
        get
        {
            var result = details?.Result ?? "";
            // Missing details or any unmatched result fall back to the observed icon, and "Killed"
            // and "Multi" share one icon.
            var icon = result.StartsWith("Team fight") ? "observed" : result.StartsWith("Got ganked") ? "ganked" : result.StartsWith("Got ratted") ? "ratted" : result.StartsWith("Death") ? "death" : result.StartsWith("Trade") ? "trade" : result.StartsWith("Rat") ? "rat" : result.StartsWith("Gank") ? "gank" : result.StartsWith("Killed") || result.StartsWith("Multi") ? "killed" : result.StartsWith("Disengaged") ? "disengaged" : "observed";
            return AssetIcons.Load("outcome_" + icon + ".png");
        }
    }
    public PvpFightIndexEntry Entry { get; } = entry;
    /// <summary>
    /// The Unix millisecond start time is shown in local time, so 0 becomes 1970-01-01 00:00:00
    /// shifted by the local offset.
    /// </summary>
    public string Time => DateTimeOffset.FromUnixTimeMilliseconds(Entry.Fight.StartedAtUnixMs).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
    public string Player => NamePrivacy.Display(Entry.Record.PlayerName ?? "Unknown player", false);
    public string Map => Entry.Fight.MapContext is { } m ? L.Zone(m.Zone) + " · " + m.MapName + (m.Tier is { } t ? $" T{t}" : "") : "Unknown map";
    public string Result => details is null ? L.T("Indexing…") : L.Result(details.Result);
    /// <summary>
    /// When masked, each opponent becomes ten asterisks, so only the count stays visible. Names
    /// come from details split on '·', otherwise from distinct enemy ids, otherwise a single
    /// "Unknown". Unmasked, ids 7, 7, 9 give "#7, #9".
    /// </summary>
    public string Opponents => NamePrivacy.Masks(true)
        ? string.Join(" · ", (details?.OpponentNames?.Split('·', StringSplitOptions.RemoveEmptyEntries) ?? Entry.Fight.EnemyEntityIds.Distinct().Select(id => $"#{id}").DefaultIfEmpty("Unknown").ToArray()).Select(_ => "**********"))
        : details?.OpponentNames ?? (Entry.Fight.EnemyEntityIds.Count > 0 ? string.Join(", ", Entry.Fight.EnemyEntityIds.Distinct().Select(id => $"#{id}")) : "Unknown");
    public string PlayerWeaponAndIp => details?.PlayerWeaponAndIp ?? "Indexing…";
    public string OpponentWeaponAndIp => details?.OpponentWeaponAndIp ?? "Indexing…";
    public WeaponChip[] WeaponMatchup
    {
        get
        {
            // Without a player build, a single text chip is returned: the indexing placeholder, or
            // the two weapon strings joined by "vs".
            if (details?.PlayerBuild is not { } player) return [new(null, details is null ? "Indexing…" : PlayerWeaponAndIp + "  vs  " + OpponentWeaponAndIp)];
            List<WeaponChip> chips = [new(player), new(null, "vs")];
            // With no opponent builds, one empty build is used so a chip still follows "vs".
            // Separators go only between opponents, so two opponents give player, vs, A, ·, B.
            foreach (var build in details.OpponentBuilds.Count > 0 ? details.OpponentBuilds : [new FightIndexBuild(null, null, null, null, false)])
            {
                if (chips.Count > 2) chips.Add(new(null, "·"));
                chips.Add(new(build));
            }
            return chips.ToArray();
        }
    }
    /// <summary>
    /// Sizes of 1073741824 bytes or more show in GB, smaller ones in MB; 1610612736 bytes gives 1.5
    /// GB. With no video present the text reads missing or casts only, and a partial video adds an
    /// incomplete note.
    /// </summary>
    public string Video { get { var (bytes, present, missing) = CaptureLibrary.FightVideoSize(Entry.Fight); if (present == 0) return L.T(missing > 0 ? "Video missing" : "Casts only"); var size = bytes >= 1073741824 ? $"{bytes / 1024.0 / 1024.0 / 1024:0.##} GB" : $"{bytes / 1048576.0:0.##} MB"; return missing > 0 ? $"{size} · {L.T("Video incomplete")}" : size; } }
    public string SearchText => $"{Time} {Player} {Map} {Result} {Opponents} {PlayerWeaponAndIp} {OpponentWeaponAndIp} {Entry.Record.Id}";
    public event PropertyChangedEventHandler? PropertyChanged;

    public void Update(FightIndexDetails? value)
    {
        details = value;
        // Matchup depends on Opponents, so it is notified too. The filter sees the new SearchText
        // only after the view's Refresh.
        foreach (var name in new[] { nameof(Result), nameof(ResultIcon), nameof(Matchup), nameof(Opponents), nameof(WeaponMatchup), nameof(SearchText) }) PropertyChanged?.Invoke(this, new(name));
    }
}

    /// <summary>
    /// A chip is either a weapon build with its item power or, when Build is null, a text
    /// separator.
    /// </summary>
    sealed record WeaponChip(FightIndexBuild? Build, string? Separator = null)
    {
        public Visibility IconVisibility => Build is null ? Visibility.Collapsed : Visibility.Visible;
        public string? Tooltip => Build?.WeaponName;
        /// <summary>
        /// Item power is floored before formatting, so 1234.9 shows "(IP: 1,234)" under an en-US
        /// culture; missing power shows a dash.
        /// </summary>
        public string Text => Build is null ? Separator ?? "" : "(IP: " + (Build.ItemPower is { } power ? Math.Floor(power).ToString("N0") : "—") + ")";
    }
}
