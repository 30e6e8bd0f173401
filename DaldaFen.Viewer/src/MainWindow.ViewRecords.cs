/*
 * View records that the main window binds to: a cast row that turns a cast's numbers into inline
 * labels, a colour and an on-disk icon path; status effects with tooltips and icons; and coach
 * text that renders as a wrapping TextBlock with inline icon chips. Cast and status rows resolve
 * icons through MainWindow.IconPath and report a path only when the file is present. The coach
 * records store their text as AiDescriptionPart lists and share AiDimension.RenderParts to draw
 * them.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using DaldaFen.FightCore;
using Microsoft.Win32;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using ColumnDefinition = System.Windows.Controls.ColumnDefinition;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace DaldaFen.Viewer;

public partial class MainWindow : Window
{
    /// <summary>
    /// One fighter's resource at the end of a cast, as a bar: the reading and its maximum, either
    /// unknown when not observed.
    /// </summary>
    private sealed record ResourceBarView(long EntityId, string Resource, double? Value, double? Maximum);

    /// <summary>
    /// One cast in the fight timeline, with display strings computed once in the constructor and
    /// raw values kept beside them for other uses.
    /// </summary>
    private sealed class PvpCastRow
    {
        public PvpCastRow(
            long timestampUnixMs,
            long endTimestampUnixMs,
            string actorToTarget,
            string spellDisplay,
            double damage,
            double healing,
            double shield,
            bool castBySelf,
            string spellInternalName,
            string iconKind,
            long casterId,
            long? targetId,
            int? spellIndex,
            IReadOnlyList<ResourceBarView> resources,
            IReadOnlyList<StatusEffectView> playerStatuses,
            IReadOnlyList<StatusEffectView> enemyStatuses)
        {
            TimestampUnixMs = timestampUnixMs;
            EndTimestampUnixMs = endTimestampUnixMs;
            ActorToTarget = actorToTarget;
            // Only positive amounts get a label, rounded with N0 in the current culture: damage
            // 1234.6 gives "(-1,235)" there, while 0 or a negative value gives "".
            DamageInline = damage > 0 ? $"(-{Math.Round(damage):N0})" : "";
            HealingInline = healing > 0 ? $"(+{Math.Round(healing):N0})" : "";
            ShieldInline = shield > 0 ? $"(+{Math.Round(shield):N0})" : "";
            SpellDisplay = spellDisplay;
            Resources = resources;
            PlayerStatuses = playerStatuses;
            EnemyStatuses = enemyStatuses;
            // One background brush for casts by the player, another for everything else; each row
            // creates its own brush.
            BackgroundBrush = castBySelf
                ? new SolidColorBrush(Color.FromRgb(0x2d, 0x4e, 0x39))
                : new SolidColorBrush(Color.FromRgb(0x5b, 0x2f, 0x2f));
            Damage = damage;
            Healing = healing;
            Shield = shield;
            CastBySelf = castBySelf;
            CasterId = casterId;
            TargetId = targetId;
            SpellIndex = spellIndex;
            SpellInternalName = spellInternalName;
            IconKind = iconKind;
        }
        public ReviewedCast? Evidence { get; init; }
        /// <summary>The consumable slot ("potion" or "food") the cast was used from, when it was one.</summary>
        public string? Slot { get; init; }
        public string Source { get; init; } = "";
        public string? Target { get; init; }
        /// <summary>
        /// Prefers the reviewed evidence's timestamp and falls back to the row's own when there is
        /// no evidence.
        /// </summary>
        public long StartedAtUnixMs => Evidence?.TimestampUnixMs ?? TimestampUnixMs;
        public string DisplayPipelineRevision => FightReviewEngine.Version;
        /// <summary>
        /// The first listed source of the evidence, or "" when there is no evidence or it has no
        /// sources.
        /// </summary>
        public string CaptureSource => Evidence?.Sources.FirstOrDefault()?.Source ?? "";
        public string Tooltip { get; init; } = "";
        /// <summary>
        /// The video position is the cast's start timestamp, not the evidence timestamp.
        /// </summary>
        public long VideoTimestampUnixMs => TimestampUnixMs;
        public long TimestampUnixMs { get; }
        public long EndTimestampUnixMs { get; }
        public string ActorToTarget { get; }
        public string DamageInline { get; }
        public string HealingInline { get; }
        public string ShieldInline { get; }
        public string SpellDisplay { get; }
        public IReadOnlyList<ResourceBarView> Resources { get; }
        public IReadOnlyList<StatusEffectView> PlayerStatuses { get; }
        public IReadOnlyList<StatusEffectView> EnemyStatuses { get; }
        public Brush BackgroundBrush { get; }
        public double Damage { get; }
        public double Healing { get; }
        public double Shield { get; }
        public bool CastBySelf { get; }
        public long CasterId { get; }
        public long? TargetId { get; }
        public int? SpellIndex { get; }
        public string? SpellInternalName { get; }
        public string IconKind { get; }
        /// <summary>
        /// Visible only while there is a spell name and localIcons reports the icon for this kind
        /// and name as still loading.
        /// </summary>
        public Visibility IconLoading => SpellInternalName is not null &&
            localIcons.IsLoading(IconKind, SpellInternalName)
            ? Visibility.Visible
            : Visibility.Collapsed;

        public string? IconPath
        {
            get
            {
                // Blank or whitespace names have no icon, so no path is built.
                if (string.IsNullOrWhiteSpace(SpellInternalName))
                    return null;

                var path = MainWindow.IconPath(new IconRequest(IconKind, SpellInternalName));
                // The file check runs on every read, so once the icon lands on disk a later read
                // returns its path instead of null.
                return File.Exists(path) ? path : null;
            }
        }
    }

    /// <summary>
    /// A snapshot of which status effects each entity id had at one moment.
    /// </summary>
    private sealed record StatusCheckpoint(
        long TimestampUnixMs,
        Dictionary<long, IReadOnlyList<StatusEffectView>> States);

    private sealed class StatusEffectView
    {
        public StatusEffectView(int spellIndex, string? internalName, string? englishName, string? description, long observedAtUnixMs)
        {
            SpellIndex = spellIndex;
            InternalName = internalName;
            ObservedAtUnixMs = observedAtUnixMs;
            // The tooltip title falls back from the English name to the internal name to a
            // numbered label, such as "Effect #7" for index 7.
            Tooltip = StatusDescriptionFormatter.Tooltip(englishName ?? internalName ?? $"Effect #{spellIndex}", description);
        }

        public int SpellIndex { get; }
        public long ObservedAtUnixMs { get; }
        public string? InternalName { get; }
        public string Tooltip { get; }

        public string? IconPath
        {
            get
            {
                if (string.IsNullOrWhiteSpace(InternalName))
                    return null;

                // Status icons are always looked up under the "spell" kind, whereas cast rows use
                // their own IconKind.
                var path = MainWindow.IconPath(new IconRequest("spell", InternalName));
                return File.Exists(path) ? path : null;
            }
        }
    }

    /// <summary>Inline AI text and exact cast icon.</summary>
    internal sealed record AiDescriptionPart(
        string? Text,
        string? Name,
        IconRequest? Icon)
    {
        /// <summary>
        /// A plain text part: only Text is set.
        /// </summary>
        public static AiDescriptionPart Words(string text) => new(text, null, null);

        /// <summary>
        /// A named cast chip: Text stays null so RenderParts draws the name with its icon.
        /// </summary>
        public static AiDescriptionPart Cast(string name, IconRequest icon) => new(null, name, icon);
    }

    /// <summary>
    /// The rating constructor joins rating, verdict and detail with spaces and drops blank pieces:
    /// rating 4, verdict "Good" and an empty detail give the single words part "4/5 Good".
    /// </summary>
    internal sealed record AiExchangeAspect(
        string Title,
        IReadOnlyList<AiDescriptionPart> DescriptionParts)
    {
        /// <summary>One rated aspect of the coach's answer: its rating and verdict lead its detail.</summary>
        public AiExchangeAspect(string title, int rating, string verdict, string detail, int order, bool Passive)
            : this(title, [AiDescriptionPart.Words(string.Join(" ", new[] { $"{rating}/5", verdict, detail }.Where(text => !string.IsNullOrWhiteSpace(text))))]) { }

        /// <summary>
        /// Builds a new TextBlock on each read.
        /// </summary>
        public TextBlock DescriptionContent => AiDimension.RenderParts(DescriptionParts);
    }

    internal sealed record AiSelectionScore(
        string Title,
        IReadOnlyList<AiDescriptionPart> ReasonParts)
    {
        /// <summary>
        /// Renders the reason parts the same way as dimension descriptions, as a new TextBlock on
        /// each read.
        /// </summary>
        public TextBlock ReasonContent => AiDimension.RenderParts(ReasonParts);
    }

    internal sealed partial record AiDimension(
        string Key,
        string Grade,
        string Description,
        IReadOnlyList<AiDescriptionPart> DescriptionParts,
        IReadOnlyList<AiSelectionScore> SelectionScores,
        IReadOnlyList<AiExchangeAspect> ExchangeAspects)
    {
        /// <summary>A dimension as the coach names it, with its detail; selection and exchange rows join it later.</summary>
        public AiDimension(string key, string description) : this(key, "", description, [AiDescriptionPart.Words(description)], [], []) { }

        /// <summary>
        /// Keys map to an English label passed through L.T; "skills_exchange" and "cast_timing"
        /// share a label, and any other key, including unknown ones, reads as "Overall".
        /// </summary>
        public string Title => L.T(Key switch
        {
            "take_fight" => "Take or disengage",
            "selection" => "Preparation",
            "skills_exchange" or "cast_timing" => "Skills Exchange",
            _ => "Overall",
        });

        public Visibility DescriptionVisibility =>
            CoachPresentation.ShowDimensionDescription(Key) ? Visibility.Visible : Visibility.Collapsed;

        public TextBlock DescriptionContent => RenderParts(DescriptionParts);

        /// <summary>
        /// Walks the parts in order, adding text parts as Runs and named parts as bordered chips
        /// inside one wrapping TextBlock.
        /// </summary>
        public static TextBlock RenderParts(IReadOnlyList<AiDescriptionPart> parts)
        {
            var textBlock = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Color.FromRgb(0xd1, 0xd5, 0xdb)),
                FontSize = 13,
                LineHeight = 23,
            };

            foreach (var part in parts)
            {
                // Text wins: a part with both Text and Name renders only its text.
                if (part.Text is not null)
                {
                    textBlock.Inlines.Add(new Run(part.Text));
                    continue;
                }

                // A part with neither text nor name adds nothing.
                if (part.Name is not { } name)
                    continue;

                // Two auto-sized columns, the icon in column 0 and the name in column 1; without
                // an icon column 0 stays empty and takes no width.
                var grid = new Grid { Height = 20, VerticalAlignment = VerticalAlignment.Center };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                if (part.Icon is { } icon)
                {
                    var image = new System.Windows.Controls.Image
                    {
                        Width = 17,
                        Height = 17,
                        Margin = new Thickness(0, 0, 4, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                    };
                    // SetLocalImage is given the image control and the exact icon request to fill
                    // it.
                    SetLocalImage(image, icon);
                    grid.Children.Add(image);
                }

                var text = new TextBlock
                {
                    Text = name,
                    Foreground = Brushes.White,
                    FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center,
                    LineHeight = 16,
                    LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                };
                // Placed in column 1 so the name sits to the right of any icon.
                Grid.SetColumn(text, 1);
                grid.Children.Add(text);

                var chip = new System.Windows.Controls.Border
                {
                    Child = grid,
                    Background = new SolidColorBrush(Color.FromRgb(0x20, 0x24, 0x2b)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(0x4b, 0x55, 0x63)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(4, 1, 4, 1),
                    Margin = new Thickness(2, 0, 2, 0),
                };
                // Wrapping the chip in an InlineUIContainer lets it flow and wrap with the
                // surrounding runs, and centre alignment keeps it level with the text line.
                var container = new System.Windows.Documents.InlineUIContainer(chip)
                {
                    BaselineAlignment = BaselineAlignment.Center,
                };
                textBlock.Inlines.Add(container);
            }

            // An empty parts list still returns a styled, empty TextBlock.
            return textBlock;
        }
    }
}
