/*
 * Builds the window's whole control tree in code and wires each control's events to handlers in
 * this partial class. It also holds static helpers that read loosely typed JSON event records,
 * where numbers may arrive as JSON numbers or strings and some lookups ignore property-name case.
 * Categorize uses these helpers to sort each event into a category, judging whether at least two
 * known player ids are involved. FightGraph records who interacted with whom, and when, plus the
 * latest death of each player.
 */
using Microsoft.Win32;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using Image   = System.Windows.Controls.Image;
using TextBox = System.Windows.Controls.TextBox;
using DaldaFen.FightCore;
using DaldaFen.IconCore;

namespace DaldaFen.Viewer;

public partial class MainWindow : Window
{
    /// <summary>
    /// All of these controls are null until InitializeComponent assigns them, so nothing may touch
    /// them before that call.
    /// </summary>
    internal Grid AppLayout = null!;
    internal Grid Footer = null!;
    internal TextBlock AiStatus = null!;
    internal Grid Header = null!;
    internal Button CaptureTabButton = null!;
    internal Button ViewerTabButton = null!;
    internal Button SettingsButton = null!;
    internal ScrollViewer CaptureWorkspace = null!;
    internal Button StartCaptureButton = null!;
    internal Border AdminWarning = null!;
    internal Button StopCaptureButton = null!;
    internal Border CaptureStateBadge = null!;
    internal Ellipse CaptureStateDot = null!;
    internal TextBlock CaptureState = null!;
    internal TextBlock CaptureStateNote = null!;
    internal TextBlock ActivePlayer = null!;
    internal TextBlock ActiveServer = null!;
    internal Grid ActiveMapZoneHolder = null!;
    internal Image ActiveMapZoneIcon = null!;
    internal TextBlock ActiveMapZoneFallback = null!;
    internal TextBlock ActiveMapName = null!;
    internal TextBlock ActiveMapTier = null!;
    internal TextBlock ActivePlayerItemPower = null!;
    internal Grid ActivePlayerBuildItems = null!;
    internal Grid ViewerWorkspace = null!;
    /// <summary>
    /// Spans both viewer rows and starts collapsed, so when shown it dims the toolbar and the
    /// review area together.
    /// </summary>
    internal Border ReviewLoadingOverlay = null!;
    internal Grid ReviewToolbar = null!;
    internal TextBlock SelectedReviewScopeText = null!;
    internal TextBlock SelectedReviewPlayersText = null!;
    internal StackPanel ReviewSummary = null!;
    internal TextBlock PvpFightTitle = null!;
    internal Image ReviewMapIcon = null!;
    internal TextBlock ReviewMapText = null!;
    internal Image ReviewOutcomeIcon = null!;
    internal TextBlock ReviewOutcomeText = null!;
    internal Button ToggleDetailsButton = null!;
    internal TextBlock DetailsToggleText = null!;
    internal Border SmartCoachRing = null!;
    internal Button AnalyzeFightButton = null!;
    internal TextBlock SmartCoachIcon = null!;
    internal TextBlock SmartCoachLabel = null!;
    internal Grid ReviewLayout = null!;
    /// <summary>
    /// Kept as fields so the split between the video area and the details area can be resized
    /// later; the bottom row starts at Auto height.
    /// </summary>
    internal RowDefinition ReviewTopRow = null!;
    internal RowDefinition ReviewBottomRow = null!;
    internal ColumnDefinition VideoColumn = null!;
    /// <summary>
    /// Fixed at 320 pixels, while the video column takes the rest of the width.
    /// </summary>
    internal ColumnDefinition CastsColumn = null!;
    internal Grid VideoPanel = null!;
    /// <summary>
    /// Manual load and unload behaviour means the media only plays, pauses or stops when code tells
    /// it to.
    /// </summary>
    internal MediaElement Player = null!;
    internal TextBlock LogOnlyHint = null!;
    internal Border AiTimelineOverlay = null!;
    internal TextBlock AiTimelineOverlayText = null!;
    /// <summary>
    /// Shares one grid cell with the marker and cursor canvases, which are not hit-testable, so
    /// mouse input still reaches the slider underneath.
    /// </summary>
    internal Slider Timeline = null!;
    internal Canvas CoachTimelineMarkers = null!;
    internal Canvas CoachTimelineCursorLayer = null!;
    internal Ellipse CoachTimelineCursor = null!;
    internal Button FullscreenButton = null!;
    /// <summary>
    /// The expand and collapse icons are stacked in one grid; collapse starts hidden, so only one
    /// icon should show at a time.
    /// </summary>
    internal System.Windows.Shapes.Path FullscreenExpand = null!;
    internal System.Windows.Shapes.Path FullscreenCollapse = null!;
    internal ComboBox SpeedChoice = null!;
    internal Button PlayPause = null!;
    internal Button VolumeButton = null!;
    internal Border VolumeReveal = null!;
    /// <summary>
    /// The range runs from 0 to 1 and starts at 1 (full volume); it is only visible while its
    /// reveal border is shown.
    /// </summary>
    internal Slider VolumeSlider = null!;
    internal TextBlock PlaybackTime = null!;
    internal GridSplitter DetailsSplitter = null!;
    internal Border PvpFightPanel = null!;
    internal ScrollViewer BuildsScroller = null!;
    internal StackPanel PvpParticipantBuilds = null!;
    internal ListBox PvpCasts = null!;
    internal Border CoachSnackbar = null!;
    internal Button SnackbarCloseButton = null!;
    internal TextBlock CoachSnackbarText = null!;

    /// <summary>
    /// Lays out the app in three rows: a header in row 0 (Auto, the default row), a shared
    /// workspace in row 1 (Star) and a footer in row 2 (Auto). The capture and viewer workspaces
    /// both sit in row 1; the viewer starts collapsed, so capture shows first. Inside the viewer,
    /// row 0 holds the toolbar. Row 1 holds ReviewLayout, a 2x2 grid with video and casts on top
    /// and the builds panel plus splitter spanning the bottom. The loading overlay and snackbar are
    /// added last so they draw above everything else.
    /// </summary>
    public void InitializeComponent()
    {
        SizeChanged += WorkspaceSizeChanged;
        PreviewKeyDown += WorkspaceKeyDown;

        var star = new GridLength(1, GridUnitType.Star);

        AppLayout = new Grid();
        AppLayout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        AppLayout.RowDefinitions.Add(new RowDefinition { Height = star });
        AppLayout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Content = AppLayout;

        Footer = new Grid();
        AiStatus = new TextBlock();
        Footer.Children.Add(AiStatus);
        Grid.SetRow(Footer, 2);
        AppLayout.Children.Add(Footer);

        Header = new Grid();
        var tabs = new StackPanel { Orientation = Orientation.Horizontal };
        CaptureTabButton = new Button { Content = "Capture" };
        CaptureTabButton.Click += ShowCaptureWorkspace;
        ViewerTabButton = new Button { Content = "Review" };
        ViewerTabButton.Click += ViewerTab_Click;
        tabs.Children.Add(CaptureTabButton);
        tabs.Children.Add(ViewerTabButton);
        Header.Children.Add(tabs);
        SettingsButton = new Button { Content = "Settings", HorizontalAlignment = HorizontalAlignment.Right };
        SettingsButton.Click += OpenSettings;
        Header.Children.Add(SettingsButton);
        AppLayout.Children.Add(Header);

        var capturePanel = new StackPanel();
        CaptureWorkspace = new ScrollViewer { Content = capturePanel };
        Grid.SetRow(CaptureWorkspace, 1);
        AppLayout.Children.Add(CaptureWorkspace);

        StartCaptureButton = new Button { Content = "Start capture" };
        StartCaptureButton.Click += StartCapture;
        AdminWarning = new Border
        {
            Child = new TextBlock { Text = "Administrator rights are required to capture.", TextWrapping = TextWrapping.Wrap }
        };
        StopCaptureButton = new Button { Content = "Stop capture" };
        StopCaptureButton.Click += StopCapture;

        CaptureStateDot = new Ellipse { Width = 8, Height = 8, Fill = Brushes.Gray, VerticalAlignment = VerticalAlignment.Center };
        CaptureState = new TextBlock();
        var badgeContent = new StackPanel { Orientation = Orientation.Horizontal };
        badgeContent.Children.Add(CaptureStateDot);
        badgeContent.Children.Add(CaptureState);
        CaptureStateBadge = new Border { Child = badgeContent };

        CaptureStateNote = new TextBlock { TextWrapping = TextWrapping.Wrap };
        ActivePlayer = new TextBlock();
        ActiveServer = new TextBlock();

        ActiveMapZoneIcon = new Image { Width = 24, Height = 24 };
        ActiveMapZoneFallback = new TextBlock();
        ActiveMapZoneHolder = new Grid();
        ActiveMapZoneHolder.Children.Add(ActiveMapZoneIcon);
        ActiveMapZoneHolder.Children.Add(ActiveMapZoneFallback);

        ActiveMapName = new TextBlock();
        ActiveMapTier = new TextBlock();
        ActivePlayerItemPower = new TextBlock();
        ActivePlayerBuildItems = new Grid();

        foreach (var element in new UIElement[]
                 {
                     StartCaptureButton, AdminWarning, StopCaptureButton, CaptureStateBadge, CaptureStateNote,
                     ActivePlayer, ActiveServer, ActiveMapZoneHolder, ActiveMapName, ActiveMapTier,
                     ActivePlayerItemPower, ActivePlayerBuildItems
                 })
            capturePanel.Children.Add(element);

        ViewerWorkspace = new Grid { Visibility = Visibility.Collapsed };
        ViewerWorkspace.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        ViewerWorkspace.RowDefinitions.Add(new RowDefinition { Height = star });
        Grid.SetRow(ViewerWorkspace, 1);
        AppLayout.Children.Add(ViewerWorkspace);

        ReviewToolbar = new Grid();
        var toolbarItems = new StackPanel { Orientation = Orientation.Horizontal };
        var chooseFightButton = new Button { Content = "Choose fight" };
        chooseFightButton.Click += ChoosePvpFight;
        SelectedReviewScopeText = new TextBlock();
        SelectedReviewPlayersText = new TextBlock();

        ReviewSummary = new StackPanel { Orientation = Orientation.Horizontal };
        PvpFightTitle = new TextBlock();
        ReviewMapIcon = new Image { Width = 20, Height = 20 };
        ReviewMapText = new TextBlock();
        ReviewOutcomeIcon = new Image { Width = 20, Height = 20 };
        ReviewOutcomeText = new TextBlock();
        ReviewSummary.Children.Add(PvpFightTitle);
        ReviewSummary.Children.Add(ReviewMapIcon);
        ReviewSummary.Children.Add(ReviewMapText);
        ReviewSummary.Children.Add(ReviewOutcomeIcon);
        ReviewSummary.Children.Add(ReviewOutcomeText);

        DetailsToggleText = new TextBlock();
        ToggleDetailsButton = new Button { Content = DetailsToggleText };
        ToggleDetailsButton.Click += ToggleVideoFocus;

        SmartCoachIcon = new TextBlock();
        SmartCoachLabel = new TextBlock();
        var coachContent = new StackPanel { Orientation = Orientation.Horizontal };
        coachContent.Children.Add(SmartCoachIcon);
        coachContent.Children.Add(SmartCoachLabel);
        AnalyzeFightButton = new Button { Content = coachContent };
        AnalyzeFightButton.Click += AnalyzeFight;
        SmartCoachRing = new Border { Child = AnalyzeFightButton };

        foreach (var element in new UIElement[]
                 {
                     chooseFightButton, SelectedReviewScopeText, SelectedReviewPlayersText, ReviewSummary,
                     ToggleDetailsButton, SmartCoachRing
                 })
            toolbarItems.Children.Add(element);
        ReviewToolbar.Children.Add(toolbarItems);
        ViewerWorkspace.Children.Add(ReviewToolbar);

        ReviewTopRow = new RowDefinition { Height = star };
        ReviewBottomRow = new RowDefinition { Height = GridLength.Auto };
        VideoColumn = new ColumnDefinition { Width = star };
        CastsColumn = new ColumnDefinition { Width = new GridLength(320) };
        ReviewLayout = new Grid();
        ReviewLayout.RowDefinitions.Add(ReviewTopRow);
        ReviewLayout.RowDefinitions.Add(ReviewBottomRow);
        ReviewLayout.ColumnDefinitions.Add(VideoColumn);
        ReviewLayout.ColumnDefinitions.Add(CastsColumn);
        Grid.SetRow(ReviewLayout, 1);
        ViewerWorkspace.Children.Add(ReviewLayout);

        VideoPanel = new Grid();
        VideoPanel.RowDefinitions.Add(new RowDefinition { Height = star });
        VideoPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        VideoPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        ReviewLayout.Children.Add(VideoPanel);

        Player = new MediaElement { LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Manual };
        Player.MediaOpened += MediaOpened;
        Player.MediaEnded += MediaEnded;
        Player.MediaFailed += MediaFailed;
        VideoPanel.Children.Add(Player);

        LogOnlyHint = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        VideoPanel.Children.Add(LogOnlyHint);

        AiTimelineOverlayText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        AiTimelineOverlay = new Border { Child = AiTimelineOverlayText, VerticalAlignment = VerticalAlignment.Bottom };
        VideoPanel.Children.Add(AiTimelineOverlay);

        var timelineHost = new Grid();
        timelineHost.SizeChanged += CoachTimelineSizeChanged;
        Timeline = new Slider { Minimum = 0 };
        Timeline.ValueChanged += TimelineChanged;
        Timeline.PreviewMouseDown += TimelineMouseDown;
        Timeline.PreviewMouseMove += TimelineMouseMove;
        Timeline.PreviewMouseUp += TimelineMouseUp;
        Timeline.LostMouseCapture += TimelineLostCapture;
        CoachTimelineMarkers = new Canvas { IsHitTestVisible = false };
        CoachTimelineCursor = new Ellipse { Width = 10, Height = 10, Fill = Brushes.White };
        CoachTimelineCursorLayer = new Canvas { IsHitTestVisible = false };
        CoachTimelineCursorLayer.Children.Add(CoachTimelineCursor);
        timelineHost.Children.Add(Timeline);
        timelineHost.Children.Add(CoachTimelineMarkers);
        timelineHost.Children.Add(CoachTimelineCursorLayer);
        Grid.SetRow(timelineHost, 1);
        VideoPanel.Children.Add(timelineHost);

        var playbackControls = new StackPanel { Orientation = Orientation.Horizontal };
        FullscreenExpand = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse("M0,4 L0,0 L4,0 M8,0 L12,0 L12,4 M12,8 L12,12 L8,12 M4,12 L0,12 L0,8"),
            Stroke = Brushes.White,
            StrokeThickness = 1.5
        };
        FullscreenCollapse = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse("M4,0 L4,4 L0,4 M8,0 L8,4 L12,4 M12,8 L8,8 L8,12 M0,8 L4,8 L4,12"),
            Stroke = Brushes.White,
            StrokeThickness = 1.5,
            Visibility = Visibility.Collapsed
        };
        var fullscreenIcon = new Grid();
        fullscreenIcon.Children.Add(FullscreenExpand);
        fullscreenIcon.Children.Add(FullscreenCollapse);
        FullscreenButton = new Button { Content = fullscreenIcon };
        FullscreenButton.Click += ToggleFullscreen;

        SpeedChoice = new ComboBox();
        SpeedChoice.SelectionChanged += SpeedSelected;

        PlayPause = new Button { Content = "Play" };
        PlayPause.Click += TogglePlay;

        var volumeHost = new StackPanel { Orientation = Orientation.Horizontal };
        volumeHost.MouseEnter += VolumeEnter;
        volumeHost.MouseLeave += VolumeLeave;
        VolumeButton = new Button { Content = "Volume" };
        VolumeSlider = new Slider { Minimum = 0, Maximum = 1, Value = 1, Width = 80 };
        VolumeSlider.ValueChanged += VolumeChanged;
        VolumeSlider.PreviewMouseLeftButtonDown += VolumeMouseDown;
        VolumeSlider.PreviewMouseMove += VolumeMouseMove;
        VolumeSlider.PreviewMouseLeftButtonUp += VolumeMouseUp;
        VolumeSlider.LostMouseCapture += VolumeLostCapture;
        VolumeReveal = new Border { Child = VolumeSlider, Visibility = Visibility.Collapsed };
        volumeHost.Children.Add(VolumeButton);
        volumeHost.Children.Add(VolumeReveal);

        PlaybackTime = new TextBlock { VerticalAlignment = VerticalAlignment.Center };

        playbackControls.Children.Add(FullscreenButton);
        playbackControls.Children.Add(SpeedChoice);
        playbackControls.Children.Add(PlayPause);
        playbackControls.Children.Add(volumeHost);
        playbackControls.Children.Add(PlaybackTime);
        Grid.SetRow(playbackControls, 2);
        VideoPanel.Children.Add(playbackControls);

        PvpCasts = new ListBox();
        PvpCasts.SelectionChanged += PvpCastSelected;
        Grid.SetColumn(PvpCasts, 1);
        ReviewLayout.Children.Add(PvpCasts);

        PvpParticipantBuilds = new StackPanel();
        BuildsScroller = new ScrollViewer
        {
            Content = PvpParticipantBuilds,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        PvpFightPanel = new Border { Child = BuildsScroller, Margin = new Thickness(0, 5, 0, 0) };
        Grid.SetRow(PvpFightPanel, 1);
        Grid.SetColumnSpan(PvpFightPanel, 2);
        ReviewLayout.Children.Add(PvpFightPanel);

        DetailsSplitter = new GridSplitter
        {
            Height = 5,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Top,
            ResizeDirection = GridResizeDirection.Rows
        };
        Grid.SetRow(DetailsSplitter, 1);
        Grid.SetColumnSpan(DetailsSplitter, 2);
        ReviewLayout.Children.Add(DetailsSplitter);

        ReviewLoadingOverlay = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0x99, 0, 0, 0)),
            Visibility = Visibility.Collapsed,
            Child = new TextBlock
            {
                Text = "Loading…",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        Grid.SetRowSpan(ReviewLoadingOverlay, 2);
        ViewerWorkspace.Children.Add(ReviewLoadingOverlay);

        var snackbarContent = new Grid();
        snackbarContent.ColumnDefinitions.Add(new ColumnDefinition { Width = star });
        snackbarContent.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        CoachSnackbarText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        snackbarContent.Children.Add(CoachSnackbarText);
        SnackbarCloseButton = new Button { Content = "✕" };
        SnackbarCloseButton.Click += CloseCoachSnackbar;
        Grid.SetColumn(SnackbarCloseButton, 1);
        snackbarContent.Children.Add(SnackbarCloseButton);
        CoachSnackbar = new Border
        {
            Child = snackbarContent,
            VerticalAlignment = VerticalAlignment.Bottom,
            Visibility = Visibility.Collapsed
        };
        Grid.SetRowSpan(CoachSnackbar, 2);
        ViewerWorkspace.Children.Add(CoachSnackbar);
    }

    private static LocalGameIcons localIcons = new(null, IconCacheDirectory);
    /// <summary>
    /// Shared by every window and every request; each call is cancelled after 90 seconds.
    /// </summary>
    private static readonly HttpClient AiClient = new() { Timeout = TimeSpan.FromSeconds(90) };
    /// <summary>
    /// The checks run in order, and the first match wins, so format-based categories beat
    /// label-based ones. For health and cast labels, the category depends on how many distinct
    /// referenced ids are in players. Example: ids 5, 5 and 7 with players {5, 7} give 2
    /// (VerifiedPvp); with {5} they give 1 (PlayerCombat); with {} they give 0 (Combat).
    /// </summary>
    private static Category Categorize(JsonElement root, string format, string label, HashSet<long> players)
    {
        if (format == "player_observed") return Category.PlayerShowup;
        if (format is "local_login" or "local_player_rebound" or "combat_death") return Category.PlayerCombat;
        if (label == "new_character") return Category.Players;
        if (label == "cast_finished") return Category.CastFinished;
        if (IsHealthUpdateLabel(label) || label is "cast_start" or "cast_spell" or "cast_finished" or "cast_hit" or "cast_hits" or "channeling_ended" or "forced_movement")
        {
            var count = ReferencedIds(root).Distinct().Count(players.Contains);
            return count >= 2 ? Category.VerifiedPvp : count == 1 ? Category.PlayerCombat : Category.Combat;
        }
        // A leave event counts as a player event only if it names at least one known player.
        if (label == "leave") return ReferencedIds(root).Any(players.Contains) ? Category.Players : Category.World;
        // Any other label counts as World, except labels starting with "event_" (case-sensitive),
        // which count as Unknown.
        return label.StartsWith("event_", StringComparison.Ordinal) ? Category.Unknown : Category.World;
    }

    /// <summary>
    /// Lazily yields ids from the cast, fields and parameters sub-objects, using exact-case names.
    /// Ids can repeat, so callers deduplicate. root must be a JSON object, or TryGetProperty
    /// throws.
    /// </summary>
    private static IEnumerable<long> ReferencedIds(JsonElement root)
    {
        if (root.TryGetProperty("cast", out var cast))
            foreach (var id in Numbers(cast, "casterId", "targetId", "targetIds")) yield return id;
        if (root.TryGetProperty("fields", out var fields))
            foreach (var id in Numbers(fields, "AffectedId", "AffectedId1", "CasterId", "CasterId1", "TargetId")) yield return id;
        if (root.TryGetProperty("parameters", out var parameters))
            foreach (var id in Numbers(parameters, "0", "1", "6")) yield return id;
    }

    /// <summary>
    /// For each name present, array entries are flattened one by one, and any entry TryLong rejects
    /// is skipped rather than failing the whole lookup.
    /// </summary>
    private static IEnumerable<long> Numbers(JsonElement objectValue, params string[] names)
    {
        foreach (var name in names)
            if (objectValue.TryGetProperty(name, out var value))
            {
                if (value.ValueKind == JsonValueKind.Array)
                {
                    foreach (var entry in value.EnumerateArray()) if (TryLong(entry, out var id)) yield return id;
                }
                else if (TryLong(value, out var single)) yield return single;
            }
    }

    /// <summary>
    /// Unlike Decimal, this lookup falls back to a case-insensitive name match; value stays 0 on
    /// failure.
    /// </summary>
    private static bool Number(JsonElement objectValue, string name, out long value)
    {
        value = 0; return TryProperty(objectValue, name, out var number) && TryLong(number, out value);
    }
    /// <summary>
    /// True only for a JSON true or a string bool.TryParse reads as true, such as "True". A missing
    /// property, a false value or any other kind gives false.
    /// </summary>
    private static bool Bool(JsonElement objectValue, string name) =>
        TryProperty(objectValue, name, out var value) && (value.ValueKind == JsonValueKind.True || value.ValueKind == JsonValueKind.String && bool.TryParse(value.GetString(), out var parsed) && parsed);
    /// <summary>
    /// Exact-case lookup; accepts a JSON number, or a string parsed with invariant culture, so
    /// "1.5" reads as 1.5 whatever the system locale.
    /// </summary>
    private static bool Decimal(JsonElement objectValue, string name, out double value)
    {
        value = 0;
        return objectValue.TryGetProperty(name, out var item) &&
               (item.ValueKind == JsonValueKind.Number
                    ? item.TryGetDouble(out value)
                    : item.ValueKind == JsonValueKind.String &&
                      double.TryParse(item.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out value));
    }

    /// <summary>
    /// TryGetInt64 fails for fractions such as 1.5 and for values beyond the Int64 range. Numeric
    /// strings like "12" parse with invariant culture.
    /// </summary>
    private static bool TryLong(JsonElement value, out long number)
    {
        number = 0;
        return value.ValueKind == JsonValueKind.Number ? value.TryGetInt64(out number) :
            value.ValueKind == JsonValueKind.String && long.TryParse(value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out number);
    }

    /// <summary>
    /// The exact name "PA" is swapped for "Mysterious Stranger" before NamePrivacy.Display applies
    /// the opponent flag.
    /// </summary>
    private static string DisplayPlayerName(string name, bool opponent = false) =>
        NamePrivacy.Display(string.Equals(name, "PA", StringComparison.Ordinal) ? "Mysterious Stranger" : name, opponent);

    /// <summary>
    /// Sources are tried in a fixed order: timestampUnixMs, then startTimestampUnixMs, then a
    /// capturedAt date string converted to Unix milliseconds. The capturedAt path succeeds only if
    /// the result is positive.
    /// </summary>
    private static bool Timestamp(JsonElement root, out long time)
    {
        time = 0;
        if (root.TryGetProperty("timestampUnixMs", out var property) && property.TryGetInt64(out time)) return true;
        if (root.TryGetProperty("startTimestampUnixMs", out property) && property.TryGetInt64(out time)) return true;
        if (root.TryGetProperty("capturedAt", out property) &&
            DateTimeOffset.TryParse(property.GetString(), out var parsed)) return (time = parsed.ToUnixTimeMilliseconds()) > 0;
        return false;
    }

    /// <summary>
    /// Null when the property is missing (case-insensitive lookup) or is not a string.
    /// </summary>
    private static string? Text(JsonElement root, string property) =>
        TryProperty(root, property, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// An exact match is tried first; otherwise the first property whose name matches ignoring
    /// case, in document order, is returned.
    /// </summary>
    private static bool TryProperty(JsonElement value, string name, out JsonElement property)
    {
        if (value.TryGetProperty(name, out property)) return true;
        if (value.ValueKind == JsonValueKind.Object)
            foreach (JsonProperty candidate in value.EnumerateObject())
                if (candidate.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    property = candidate.Value;
                    return true;
                }
        return false;
    }

    /// <summary>
    /// Depends on currentFightReview being set; the local player is recognised by entity id, not by
    /// name.
    /// </summary>
    private bool IsLocalPlayer(BuildEvidence player) => player.EntityId == currentFightReview.Window.LocalEntityId;
    /// <summary>
    /// Takes the first skill whose slot matches. When none matches, the default JsonElement has
    /// kind Undefined and the method returns null. A spellIndex of 65535 also returns null, as an
    /// empty slot.
    /// </summary>
    internal static object? SkillInSlot(IReadOnlyList<JsonElement> skills, int slot)
    {
        var skill = skills.FirstOrDefault(skill => Number(skill, "slot", out var number) && number == slot);
        return skill.ValueKind == JsonValueKind.Object && Number(skill, "spellIndex", out var index) && index != 65535
            ? new { internalName = Text(skill, "internalName"), name = Text(skill, "englishName"), description = StatusDescriptionFormatter.CoachDescription(Text(skill, "englishDescription")), spellIndex = index }
            : null;
    }
    internal sealed record IconRequest(string Kind, string UniqueName, int? Quality = null);
    /// <summary>
    /// Edges keep their direction and duplicates, one per recorded interaction. Deaths holds one
    /// entry per player.
    /// </summary>
    private sealed class FightGraph
    {
        public List<FightEdge> Edges { get; } = [];
        public Dictionary<long, FightDeath> Deaths { get; } = [];

        public void AddEdge(long sourceId, long targetId, long timestampUnixMs) =>
            Edges.Add(new(sourceId, targetId, timestampUnixMs));

        public void AddDeath(long playerId, long? killerId, long timestampUnixMs)
        {
            // Keeps the latest death; an equal timestamp replaces the stored one. Example: a death
            // at 1000 followed by one at 900 keeps the 1000 entry.
            if (!Deaths.TryGetValue(playerId, out var existing) || existing.TimestampUnixMs <= timestampUnixMs)
                Deaths[playerId] = new(playerId, killerId, timestampUnixMs);
        }

        /// <summary>
        /// Treats edges as undirected and ignores time, returning everyone the player ever touched
        /// in either direction.
        /// </summary>
        public HashSet<long> Neighbors(long playerId) =>
            Edges.Where(edge => edge.Involves(playerId))
                .Select(edge => edge.SourceId == playerId ? edge.TargetId : edge.SourceId)
                .ToHashSet();

        /// <summary>
        /// True if any edge joins the two ids in either direction, at any time.
        /// </summary>
        public bool Connected(long left, long right) =>
            Edges.Any(edge => edge.SourceId == left && edge.TargetId == right ||
                              edge.SourceId == right && edge.TargetId == left);

        /// <summary>
        /// Like Neighbors, but only counts edges up to throughUnixMs inclusive. Example: edges at
        /// 100 and 300 with a cutoff of 200 keep only the first.
        /// </summary>
        public HashSet<long> InitialOpponents(long playerId, long throughUnixMs) =>
            Edges.Where(edge => edge.TimestampUnixMs <= throughUnixMs && edge.Involves(playerId))
                .Select(edge => edge.SourceId == playerId ? edge.TargetId : edge.SourceId)
                .ToHashSet();
    }

    private sealed record FightEdge(long SourceId, long TargetId, long TimestampUnixMs)
    {
        public bool Involves(long playerId) =>
            SourceId == playerId || TargetId == playerId;
    }

    private sealed partial record FightDeath(long PlayerId, long? KillerId, long TimestampUnixMs);
}
