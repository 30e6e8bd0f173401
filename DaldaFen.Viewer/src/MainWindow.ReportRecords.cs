/*
 * Defines the data shapes the main window uses for fight reports and its event list: an AI report
 * of dimensions and timed coaching cues, running damage and healing totals for self and enemy, and
 * timeline rows that format their timestamp and category and find a spell icon on disk for
 * display.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using DaldaFen.Capture;
using DaldaFen.FightCore;
using DaldaFen.IconCore;
using Microsoft.Win32;

namespace DaldaFen.Viewer;

public partial class MainWindow : Window
{
    internal sealed partial record AiDimension;
    /// <summary>
    /// The secondary constructor builds Instruction as "title: detail", or just the title when
    /// detail is blank or whitespace.
    /// </summary>
    private sealed record AiTimelineCue(
        long TimestampUnixMs,
        int DurationMs,
        string Instruction,
        bool IsCritical)
    {
        /// <summary>A cue of the coach's timeline, shown for three seconds; "critical" ones stand out.</summary>
        public AiTimelineCue(long timestampUnixMs, long offsetMs, string tag, string kind, string title, string detail)
            : this(timestampUnixMs, 3000, string.IsNullOrWhiteSpace(detail) ? title : $"{title}: {detail}", kind == "critical") { }
    }
    private sealed record AiFightReport(
        IReadOnlyList<AiDimension> Dimensions,
        IReadOnlyList<AiTimelineCue> Timeline);
    /// <summary>
    /// Plain mutable fields start at zero and are meant to be added to in place.
    /// </summary>
    private sealed class CombatMetrics
    {
        public double SelfDamage;
        public double EnemyDamage;
        public double SelfHealing;
        public double EnemyHealing;
    }
    private sealed record TimelineEvent(
        long TimestampUnixMs,
        Category Category,
        string Summary,
        string RawJson,
        string? SpellInternalName = null)
    {
        /// <summary>
        /// Redeclaring the positional property, initialised from the parameter, keeps it settable
        /// in object initialisers and with-expressions.
        /// </summary>
        public long TimestampUnixMs { get; init; } = TimestampUnixMs;
        public bool IconIsLoading { get; init; }
        /// <summary>
        /// Recomputed and checked against the file system on every read, so null until the icon
        /// file exists.
        /// </summary>
        public string? SkillIconPath => string.IsNullOrWhiteSpace(SpellInternalName)
            ? null
            : IconPath(new IconRequest("spell", SpellInternalName, null)) is var iconPath
              && File.Exists(iconPath)
                ? iconPath
                : null;
        /// <summary>
        /// Collapsed rather than Hidden, so the indicator takes no layout space while not loading.
        /// </summary>
        public Visibility SkillIconLoading => IconIsLoading ? Visibility.Visible : Visibility.Collapsed;
        public string RelativeTime => TimestampUnixMs.ToString(CultureInfo.InvariantCulture);
        public string ReadableTime
        {
            get
            {
                // Uses the machine's local time zone, so the same event reads differently on
                // different machines.
                var time = DateTimeOffset.FromUnixTimeMilliseconds(TimestampUnixMs).ToLocalTime();
                return time.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            }
        }
        /// <summary>
        /// Any category not listed falls back to its enum name.
        /// </summary>
        public string CategoryLabel => Category switch
        {
            Category.VerifiedPvp => "Verified PvP",
            Category.PlayerCombat => "Player combat",
            Category.CastFinished => "Cast finish",
            Category.PlayerShowup => "Player show-up",
            _ => Category.ToString(),
        };
    }
}
