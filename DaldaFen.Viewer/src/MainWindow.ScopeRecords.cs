/*
 * Nested records that carry player, health-change and fight-review data for the window.
 * ReviewScopeOption holds one selectable review range and derives its display values from its own
 * fields: a result icon, a zone icon or fallback text, and a scope label. Each derived value is
 * computed again on every read, so nothing is cached.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Windows.Controls;

namespace DaldaFen.Viewer;

public partial class MainWindow : Window
{
    private sealed record PlayerProfile(string Name, string MainHand, string MainHandInternalName);
    /// <summary>
    /// Root keeps the whole parsed JSON element next to the extracted fields, and NewHealth may be
    /// absent.
    /// </summary>
    private sealed record HealthChange(long TimestampUnixMs, long Causer, long Target, double Amount, double? NewHealth, JsonElement Root);
    private sealed record FightReviewSummary(string Icon, string ResultText, string DirectPlayersText);
    private sealed record ReviewScopeOption(
        string ResultIcon,
        string ResultText,
        string DirectPlayersText,
        long? StartedAtUnixMs,
        long? EndedAtUnixMs,
        string VideoPath,
        IReadOnlyList<long>? EnemyEntityIds = null,
        long? LocalEntityId = null,
        MapContextInfo? MapContext = null,
        PvpVideoInfo? Fight = null)
    {
        /// <summary>
        /// Prefix tests run in order, so the first match wins: "Got ganked" and "Got ratted" are
        /// tested before "Gank" and "Rat". Any text that matches nothing gets the disengaged icon.
        /// </summary>
        public string? ResultIconPath
        {
            get
            {
                var text = ResultText;
                return text switch
                {
                    "Whole recording" => AssetPath("outcome_recording.png"),
                    _ when text.StartsWith("Observed", StringComparison.Ordinal) => AssetPath("outcome_observed.png"),
                    _ when text.StartsWith("Team fight", StringComparison.Ordinal) => AssetPath("outcome_observed.png"),
                    _ when text.StartsWith("Death", StringComparison.Ordinal) => AssetPath("outcome_death.png"),
                    _ when text.StartsWith("Got ganked", StringComparison.Ordinal) => AssetPath("outcome_ganked.png"),
                    _ when text.StartsWith("Got ratted", StringComparison.Ordinal) => AssetPath("outcome_ratted.png"),
                    _ when text.StartsWith("Killed", StringComparison.Ordinal) || text.StartsWith("Multi", StringComparison.Ordinal) => AssetPath("outcome_killed.png"),
                    _ when text.StartsWith("Gank", StringComparison.Ordinal) => AssetPath("outcome_gank.png"),
                    _ when text.StartsWith("Rat", StringComparison.Ordinal) => AssetPath("outcome_rat.png"),
                    _ when text.StartsWith("Trade", StringComparison.Ordinal) => AssetPath("outcome_trade.png"),
                    _ => AssetPath("outcome_disengaged.png")
                };
            }
        }
        /// <summary>
        /// The zone is upper-cased before matching, so case does not matter; a null MapContext
        /// gives null.
        /// </summary>
        public string? ZoneIconPath => MapContext?.Zone.ToUpperInvariant() switch
        {
            "BLUE" => AssetPath("map_blue_icon.png"),
            "YELLOW" => AssetPath("map_yellow_icon.png"),
            "ORANGE" => AssetPath("map_orange_icon.png"),
            "RED" => AssetPath("map_red_icon.png"),
            "BLACK" => AssetPath("map_black_icon.png"),
            "ROADS" => AssetPath("map_white_icon.png"),
            _ => null
        };
        /// <summary>
        /// Empty when a zone icon exists; otherwise "Mists" for an exact, case-sensitive "Mists"
        /// zone, and "?" for anything else.
        /// </summary>
        public string ZoneFallback => ZoneIconPath is null ? (MapContext?.Zone == "Mists" ? "Mists" : "?") : "";
        public string ScopeText
        {
            get
            {
                if (MapContext is not null)
                {
                    // Example: map "X" with Tier 4 gives "X (IV) — " followed by the L.Result
                    // value; a null Tier leaves out the bracket.
                    return $"{MapContext.MapName}{(MapContext.Tier is int tier ? $" ({RomanTier(tier)})" : "")} — {L.Result(ResultText)}";
                }
                return L.Result(ResultText);
            }
        }

        /// <summary>
        /// Tiers 1 to 8 become Roman numerals; any other value, such as 9, gives "T9".
        /// </summary>
        private static string RomanTier(int tier) => tier switch
        {
            1 => "I",
            2 => "II",
            3 => "III",
            4 => "IV",
            5 => "V",
            6 => "VI",
            7 => "VII",
            8 => "VIII",
            _ => $"T{tier}"
        };

        private static string AssetPath(string file)
        {
            // The name comes back unchanged, so every icon path is the bare file name.
            return file;
        }
    }
}
