using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using DaldaFen.FightCore;
using Image = System.Windows.Controls.Image;

namespace DaldaFen.Viewer;

/// <summary>
/// The window's start: the state every part shares, the controls that only hold values, and the
/// constructor that builds the window, restores the settings and starts the playback clock.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// These controls are built in the constructor, not in markup. The null! holds only until the
    /// constructor assigns them, so nothing may read them before that.
    /// </summary>
    internal TextBlock Status = null!;
    internal TextBox VideoStartUnixMs = null!;
    internal ComboBox ReviewScope = null!;
    internal TextBox AlbionFolder = null!;
    internal CheckBox RecordVideo = null!;
    internal CheckBox RecordPvpVideo = null!;
    internal ComboBox CaptureBackend = null!;
    internal Image SelectedReviewZoneIcon = null!;
    internal TextBlock SelectedReviewZoneFallback = null!;
    internal Image SelectedReviewResultIcon = null!;

    private VirtualVideoTimeline? virtualVideo;
    private int virtualClipIndex;
    private double? pendingClipPosition;
    private bool resumeClipAfterOpen, playing, seeking, uiReady;
    /// <summary>
    /// Once started, this ticks into UpdateClock every 100 ms. The constructor only wires the
    /// handler and never starts it.
    /// </summary>
    private readonly DispatcherTimer clock = new() { Interval = TimeSpan.FromMilliseconds(100) };
    private double? pendingSeekMilliseconds;
    private string? videoFilePath, logFilePath, snackbarError, captureError, pendingLatestCaptureId;
    /// <summary>
    /// 1 matches the last SpeedChoice entry, "1×".
    /// </summary>
    private double playbackSpeed = 1;
    private long videoStart;
    private CaptureRecord? selectedCapture, activeCapture;
    private TimelineEvent[] loadedEvents = [], allLoadedEvents = [];
    private bool smartCoachProcessing, videoProcessingSnackbar, syncingPvpCastSelection, changingReviewScope, videoFocus, restoringSettings;
    private CoachQuota? coachQuota;
    private int coachQuotaGeneration;
    private readonly CoachQuotaCache coachQuotaCache = new();
    private readonly List<AiTimelineCue> aiTimeline = [];
    private DispatcherTimer? coachSnackbarTimer;
    private readonly ObservableCollection<TimelineEvent> events = [];
    private readonly ObservableCollection<PvpCastRow> pvpCasts = [];
    private (Uri Source, double MediaMs, double TimelineMs, long DeadlineTicks)? seekInFlight;
    private FightReview? currentFightReview;
    private long[] reviewParticipantIds = [];
    private ConsumableIconCatalog consumableIcons = ConsumableIconCatalog.Empty;
    private readonly Dictionary<string, FightReview> fightReviews = [];
    private FightLog? fightLog;
    private readonly DaldaFenSettingsStore settingsStore = new();
    private DaldaFenUserSettings preferences = new();
    private CaptureLibrary captureLibrary;
    private bool reviewDuringVideoExport, captureStopping, capturePlayerSynchronized, predictiveCaptureActive, closeAfterCapture;
    private Process? captureProcess;
    private CancellationTokenSource? probeReplayCancellation;
    private readonly List<string> probeReviewDirectories = [];
    private int iconDownloadGeneration, iconRefreshQueued;
    private bool iconsDownloading;

    public MainWindow()
    {
        InitializeComponent();
        Status = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right };
        Footer.Children.Add(Status);
        ReviewScope = new ComboBox { DisplayMemberPath = "ScopeText", MinWidth = 240, HorizontalAlignment = HorizontalAlignment.Right };
        ReviewScope.SelectionChanged += ReviewScopeSelected;
        SelectedReviewZoneIcon = new Image { Width = 20, Height = 20 };
        SelectedReviewZoneFallback = new TextBlock();
        SelectedReviewResultIcon = new Image { Width = 20, Height = 20 };
        // A log and a video can also be opened by hand, beside the review scope.
        var chooseLogButton = new Button { Content = "Open log" };
        chooseLogButton.Click += ChooseLog;
        var chooseVideoButton = new Button { Content = "Open video" };
        chooseVideoButton.Click += ChooseVideo;
        ReviewToolbar.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { chooseLogButton, chooseVideoButton, SelectedReviewZoneIcon, SelectedReviewZoneFallback, SelectedReviewResultIcon, ReviewScope } });
        VideoStartUnixMs = new TextBox();
        VideoStartUnixMs.TextChanged += VideoStartChanged;
        AlbionFolder = new TextBox();
        RecordVideo = new CheckBox();
        RecordPvpVideo = new CheckBox();
        // The items are plain backend names, in this order.
        CaptureBackend = new ComboBox { ItemsSource = new[] { "native", "npcap" } };
        PvpCasts.ItemsSource = pvpCasts;
        PvpCasts.ItemTemplate = PvpCastTemplate();
        // The labels run from slowest to fastest, so index 4 is normal speed.
        foreach (var speed in new[] { "1/16×", "1/8×", "1/4×", "1/2×", "1×" }) SpeedChoice.Items.Add(speed);
        clock.Tick += (_, _) => UpdateClock();
        // The recordings folder is read straight from the store here, before RestoreSettings fills
        // preferences.
        captureLibrary = new CaptureLibrary(settingsStore.Read().RecordingsFolder);
        RestoreSettings();
        NamePrivacy.Mode = preferences.EffectiveNamePrivacy;
        // This is set last, so it stays false while RestoreSettings runs and the name privacy mode
        // is applied.
        uiReady = true;
        // Closing during a capture stops it first; CompleteCapture closes the window afterwards.
        Closing += (_, e) => { if (activeCapture is null) return; e.Cancel = true; closeAfterCapture = true; StopCapture(this, new RoutedEventArgs()); };
        // Probe review directories are removed only once the window has really closed, not on a
        // close that a capture cancelled.
        Closed += (_, _) => CleanupProbeReviewDirectories();
    }

    /// <summary>
    /// A cast row as PvpCastRow computed it: the spell's icon (a marker while it loads), the spell
    /// with its damage, heal and shield amounts, and who cast it on whom, on the caster's colour,
    /// with the row's tooltip.
    /// </summary>
    private static DataTemplate PvpCastTemplate()
    {
        // A value that is a binding is bound. Any other value is set as a fixed value on every
        // element the template creates.
        static FrameworkElementFactory Element(Type type, params (DependencyProperty Property, object Value)[] values)
        {
            var element = new FrameworkElementFactory(type);
            foreach (var (property, value) in values)
                if (value is BindingBase binding) element.SetBinding(property, binding); else element.SetValue(property, value);
            return element;
        }
        // Each text gets a 4-unit right margin, so neighbouring amounts stay apart.
        static FrameworkElementFactory Text(string member, Brush foreground) => Element(typeof(TextBlock), (TextBlock.TextProperty, new Binding(member)), (TextBlock.ForegroundProperty, foreground), (FrameworkElement.MarginProperty, new Thickness(0, 0, 4, 0)));
        var spell = Element(typeof(StackPanel), (StackPanel.OrientationProperty, Orientation.Horizontal));
        // The four texts sit on one line in this order. An empty amount still takes its margin.
        foreach (var (member, foreground) in new[] { (nameof(PvpCastRow.SpellDisplay), Brushes.White), (nameof(PvpCastRow.DamageInline), Brushes.IndianRed), (nameof(PvpCastRow.HealingInline), Brushes.LightGreen), (nameof(PvpCastRow.ShieldInline), Brushes.LightSkyBlue) })
            spell.AppendChild(Text(member, foreground));
        var lines = Element(typeof(StackPanel));
        lines.AppendChild(spell);
        lines.AppendChild(Text(nameof(PvpCastRow.ActorToTarget), Brushes.Gainsboro));
        var row = Element(typeof(StackPanel), (StackPanel.OrientationProperty, Orientation.Horizontal));
        // The sizes are written as doubles because a factory value must match the property's type,
        // and an int literal would not.
        row.AppendChild(Element(typeof(Image), (FrameworkElement.WidthProperty, 28.0), (FrameworkElement.HeightProperty, 28.0), (FrameworkElement.MarginProperty, new Thickness(0, 0, 6, 0)), (Image.SourceProperty, new Binding(nameof(PvpCastRow.IconPath)))));
        // This is bound with no converter, so IconLoading has to supply a Visibility value itself.
        row.AppendChild(Element(typeof(TextBlock), (TextBlock.TextProperty, "…"), (UIElement.VisibilityProperty, new Binding(nameof(PvpCastRow.IconLoading)))));
        row.AppendChild(lines);
        // The background and tooltip come from the row, so the whole entry takes the caster's
        // colour.
        var border = Element(typeof(Border), (Border.BackgroundProperty, new Binding(nameof(PvpCastRow.BackgroundBrush))), (Border.PaddingProperty, new Thickness(4)), (FrameworkElement.ToolTipProperty, new Binding(nameof(PvpCastRow.Tooltip))));
        border.AppendChild(row);
        return new DataTemplate(typeof(PvpCastRow)) { VisualTree = border };
    }
}
