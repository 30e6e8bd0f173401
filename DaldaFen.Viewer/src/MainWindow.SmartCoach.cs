/*
 * Builds the Smart Coaching request for the selected PvP fight and turns the returned analysis
 * JSON into an AiFightReport. BuildPvpAnalysisPayload reads window state (pvpCasts,
 * currentFightReview, fightLog, allLoadedEvents, ReviewScope, selectedCapture) and gathers
 * resolved casts, item power, equipment, loadouts, engagement resources and outcome into one
 * anonymous request object. It calls ReadRecentEngagementUses for the slots the local player used
 * in the minute before the first cast. It returns the request together with a 1-based cast
 * numbering. BuildAiReport takes a dictionary of that same shape so that cast numbers in timeline
 * text can be turned into spell names.
 */
using System.IO.Compression;
using System.Linq;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.TextFormatting;
using System.Windows.Shell;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using DaldaFen.FightCore;
using Microsoft.Win32;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using FontFamily = System.Windows.Media.FontFamily;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Image = System.Windows.Controls.Image;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using ListBox = System.Windows.Controls.ListBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Orientation = System.Windows.Controls.Orientation;
using Point = System.Windows.Point;
using ProgressBar = System.Windows.Controls.ProgressBar;
using RadioButton = System.Windows.Controls.RadioButton;
using Size = System.Windows.Size;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;
using TextBox = System.Windows.Controls.TextBox;
using Rectangle = System.Windows.Shapes.Rectangle;


namespace DaldaFen.Viewer
{
public partial class MainWindow
{
    /// <summary>
    /// Returns the request object and a map from cast number to cast row. Before anything is built,
    /// it throws InvalidOperationException when there are no aggregated casts, no reconstructed
    /// fight, no local entity ID, or no cast with a resolved internal name.
    /// </summary>
    private (
        object Request,
        IReadOnlyDictionary<int, PvpCastRow> NumberedRows
    ) BuildPvpAnalysisPayload(long? captureLocalEntityId)
    {
        if (pvpCasts.Count == 0)
            throw new InvalidOperationException(
                "No aggregated casts were found for this PvP fight."
            );
        var review =
            currentFightReview
            ?? throw new InvalidOperationException("No reconstructed fight is selected.");
        long? localId = review.Window.LocalEntityId;
        if (localId is null)
            throw new InvalidOperationException(
                "This fight has no detected local player entity ID."
            );
        // Keeps only casts whose internal name is known, taking the evidence name first and the
        // row's own name second. It sorts them by time; OrderBy is stable, so casts with equal
        // timestamps keep their incoming order, and the cast numbers follow this order.
        var rows = pvpCasts
            .Where(row =>
                !string.IsNullOrWhiteSpace(row.Evidence?.InternalName ?? row.SpellInternalName)
            )
            .OrderBy(row => row.TimestampUnixMs)
            .ToArray();
        if (rows.Length == 0)
            throw new InvalidOperationException(
                "This fight has no resolved skill casts for Smart Coaching."
            );
        var scope = ReviewScope.SelectedItem as ReviewScopeOption;
        // The start falls back to the first cast when no scope is selected, but the engagement
        // time is always the first resolved cast. For example, with a scope start of 1000 and a
        // first cast at 1500, that cast gets timeMs 500, and recent item uses are read from 1500 −
        // 60000 up to 1500.
        long start = scope?.StartedAtUnixMs ?? rows[0].TimestampUnixMs;
        long engagementAt = rows[0].TimestampUnixMs;
        // Resource states for every reviewed player at the engagement time, keyed by entity ID.
        // ToDictionary throws if two states share an ID.
        var localStatesAtEngagement = FightReviewEngine.ResourcesAt(
            fightLog,
            review.Players.Select(player => player.EntityId),
            engagementAt
        ).ToDictionary(state => state.EntityId);
        // The numbers are index + 1 over the same rows array that produces each cast's n field
        // below, so n and the dictionary key always match.
        var numberedRows = rows
            .Select((row, index) => (Number: index + 1, Row: row))
            .ToDictionary(pair => pair.Number, pair => pair.Row);
        // Converting to long? makes an empty opponent list yield null rather than 0.
        long? enemyId = review.OpponentIds.Select(id => (long?)id).FirstOrDefault();
        ReadFightIdentity(allLoadedEvents);
        FindFightEnemies(start, scope?.EndedAtUnixMs, localId.Value, null);
        var selected = review.Players.FirstOrDefault(player => player.EntityId == localId);
        // The opponent is the first reviewed player who is not the local one. In fights with more
        // players, any others are left out.
        var opponent = review.Players.FirstOrDefault(player => player.EntityId != localId);
        var selectedBackfill = BackfillParticipant(
            scope?.Fight?.KillLogBackfill,
            selected?.Name ?? ""
        );
        var opponentBackfill = BackfillParticipant(
            scope?.Fight?.KillLogBackfill,
            opponent?.Name ?? ""
        );
        var selectedLiveEquipment = BackfillEquipment(selectedBackfill);
        // Backfilled equipment wins only when it holds at least one item; a null result also falls
        // through to the reviewed equipment.
        var selectedEquipment = selectedLiveEquipment is { Count: > 0 }
            ? selectedLiveEquipment
            : ReviewedEquipment(selected);
        var opponentLiveEquipment = BackfillEquipment(opponentBackfill);
        var opponentEquipment = opponentLiveEquipment is { Count: > 0 }
            ? opponentLiveEquipment
            : ReviewedEquipment(opponent);
        var localSkills = selected?.SelectedSkills ?? [];
        var enemySkills = opponent?.SelectedSkills ?? [];
        // Only players with a positive item power are included.
        var itemPowerBySubject = review
            .Players.Where(player => player.ItemPower is > 0)
            .ToDictionary(
                player => player.EntityId,
                player => player.ItemPower!.Value
            );
        // Averages six slots: head, chest, shoes, cape, main hand, and the off-hand, or the main
        // hand again when the weapon is two-handed. Example: head 1100, chest 1000, shoes 1000,
        // cape 900 and a two-handed 1200 weapon give 6400 / 6 ≈ 1066.7. If any slot is missing or
        // not positive, the result is null.
        double? StaticAverageItemPower(IReadOnlyDictionary<string, JsonElement> build)
        {
            double? Power(string slot) =>
                build.TryGetValue(slot, out var item)
                    && Decimal(item, "staticItemPower", out var power)
                    && power > 0
                        ? power
                        : null;
            var mainHand = Power("mainHand");
            var offHand = Power("offHand");
            bool twoHanded = build.TryGetValue("mainHand", out var weapon)
                && Bool(weapon, "twoHanded");
            var values = new[]
            {
                Power("head"), Power("chest"), Power("shoes"), Power("cape"),
                mainHand, twoHanded ? mainHand : offHand,
            };
            return values.All(value => value is > 0)
                ? values.Sum(value => value!.Value) / values.Length
                : null;
        }
        // The skill slot indices map as 0→q, 1→w, 2→e, 3→chest, 4→head and 5→shoes.
        // ReadRecentEngagementUses uses the same numbering.
        object Loadout(IReadOnlyList<JsonElement> skills) => new
        {
            q = SkillInSlot(skills, 0), w = SkillInSlot(skills, 1), e = SkillInSlot(skills, 2), head = SkillInSlot(skills, 4), chest = SkillInSlot(skills, 3), shoes = SkillInSlot(skills, 5),
        };
        // Each item power is null when that number can't be read from the item.
        object AnalysisEquipment(JsonElement item) => new
        {
            slot = Text(item, "slot"), name = EquipmentName(item), internalName = Text(item, "internalName"),
            downloadedItemPower = Number(item, "downloadedItemPower", out var downloadedPower) ? downloadedPower : (double?)null,
            staticItemPower = Number(item, "staticItemPower", out var staticPower) ? staticPower : (double?)null,
            provenance = Text(item, "provenance"),
        };
        object? EngagementState(long entityId) =>
            localStatesAtEngagement.TryGetValue(entityId, out var state) ? state : null;
        // The name falls back to the capture's player name when the reviewed player is missing.
        string? selectedName = selected?.Name ?? selectedCapture?.PlayerName;
        string? enemyName = opponent?.Name;
        double? selectedItemPower = itemPowerBySubject.TryGetValue(localId.Value, out var localPower) ? localPower : null;
        double? enemyItemPower = enemyId is { } enemyEntityId && itemPowerBySubject.TryGetValue(enemyEntityId, out var enemyPower) ? enemyPower : null;
        // Precedence, lowest first: reviewed item power, then a positive backfill value, then a
        // manual value. A value counts as calculated only when there was no backfill power and the
        // review marked it as a local estimate. Example: no backfill, review 1300 as a local
        // estimate, manual 1350 → 1350, sourced "manual". With no manual value → 1300, sourced
        // "calculated".
        selectedItemPower = selectedBackfill?.ItemPower is > 0 ? selectedBackfill.ItemPower : selectedItemPower;
        enemyItemPower = opponentBackfill?.ItemPower is > 0 ? opponentBackfill.ItemPower : enemyItemPower;
        var selectedLocalCalculated = selectedBackfill?.ItemPower is not > 0
            && selected?.ItemPowerEvidence?.Source == "local_calculated_estimate";
        var enemyLocalCalculated = opponentBackfill?.ItemPower is not > 0
            && opponent?.ItemPowerEvidence?.Source == "local_calculated_estimate";
        // A manual value is looked up only when the power is still unknown or is only a local
        // estimate. When one is found, it replaces the power and clears the calculated flag.
        double? selectedManualItemPower = selectedItemPower is null || selectedLocalCalculated
            ? ReadManualItemPower(start, selectedName ?? "")
            : null;
        double? enemyManualItemPower = enemyItemPower is null || enemyLocalCalculated
            ? ReadManualItemPower(start, enemyName ?? "")
            : null;
        if (selectedManualItemPower is not null)
        {
            selectedItemPower = selectedManualItemPower;
            selectedLocalCalculated = false;
        }
        if (enemyManualItemPower is not null)
        {
            enemyItemPower = enemyManualItemPower;
            enemyLocalCalculated = false;
        }
        if (selectedItemPower is null)
            selectedItemPower = ReadManualItemPower(start, selectedName ?? "");
        if (enemyItemPower is null)
            enemyItemPower = ReadManualItemPower(start, enemyName ?? "");
        double? selectedAverageItemPower = StaticAverageItemPower(selectedEquipment);
        double? enemyAverageItemPower = StaticAverageItemPower(opponentEquipment);
        string result = scope?.ResultText ?? "";
        // Matches case-insensitively, while selectedOutcome below matches case-sensitively. So
        // "got ganked" gives playerOutcome "ganked" but selectedOutcome "unknown".
        string playerOutcome = result.StartsWith("Got ganked", StringComparison.OrdinalIgnoreCase)
            ? "ganked"
            : "unknown";
        // Arms are checked in order, each by ordinal prefix. "Got ganked" matches "Got " and is a
        // loss. "Gank…" without "Got" is a win. "Disengaged" is a draw. Anything else is unknown.
        string selectedOutcome = result switch
        {
            _ when result.StartsWith("Trade", StringComparison.Ordinal) => "trade",
            _ when result.StartsWith("Death", StringComparison.Ordinal) || result.StartsWith("Got ", StringComparison.Ordinal) => "loss",
            _ when result.StartsWith("Killed", StringComparison.Ordinal) || result.StartsWith("Multi", StringComparison.Ordinal) || result.StartsWith("Rat", StringComparison.Ordinal) || result.StartsWith("Gank", StringComparison.Ordinal) => "win",
            _ when result.StartsWith("Disengaged", StringComparison.Ordinal) => "draw",
            _ => "unknown",
        };
        var usedItems = ReadRecentEngagementUses(localId!.Value, engagementAt, localSkills);
        double totalEnemyDamage = review.Metrics.EnemyDamage;
        double totalEnemyHealing = review.Metrics.EnemyHealing;
        double friendlyDamage = review.Metrics.FriendlyDamage;
        double friendlyHealing = review.Metrics.FriendlyHealing;
        var selectedEquipmentForAnalysis = selectedEquipment.Values.Select(AnalysisEquipment).ToList();
        // If a potion cast was observed but the parsed equipment has no potion, or its potion
        // names no internal name, spell internal name or English spell name, the potion entry is
        // replaced. The new entry is built from the first potion cast, marked as observed used,
        // with tier 0.
        if (rows.FirstOrDefault(row => string.Equals(row.Slot, "potion", StringComparison.OrdinalIgnoreCase)) is { } potion)
        {
            if (!selectedEquipment.TryGetValue("potion", out var parsedPotion)
                || (string.IsNullOrWhiteSpace(Text(parsedPotion, "internalName"))
                    && string.IsNullOrWhiteSpace(Text(parsedPotion, "spellInternalName"))
                    && string.IsNullOrWhiteSpace(Text(parsedPotion, "spellNameEnglish"))))
            {
                // The list holds anonymous objects typed as object, so each one is serialized back
                // to a JsonElement to read its slot.
                selectedEquipmentForAnalysis.RemoveAll(item => item is not null
                    && Text(JsonSerializer.SerializeToElement(item), "slot") is "potion");
                selectedEquipmentForAnalysis.Add(new
                {
                    slot = "potion",
                    name = $"{potion.SpellDisplay} (observed used)",
                    internalName = potion.SpellInternalName,
                    tier = 0,
                });
            }
        }
        string deviceId = CoachQuotaCache.DeviceId();
        // Only the prose language varies, taken from the current language catalog. The keys and
        // tags the reply must keep are fixed by the text.
        string prompt =
            "Review this selected Albion PvP fight. Cast order, selected skills, both builds, observed item power when available, and encounter context are supplied. Do not use positional or range claims. Write all coaching prose in "
            + LanguageCatalog.Current.CoachLanguage
            + "; keep JSON keys and cast tags unchanged.";
        var request = new
        {
            mode = "all",
            deviceId,
            prompt,
            input = new
            {
                contractId = "albion-smart-pvp.pvp-analysis-input/v1",
                contractVersion = "fight-core-8",
                fight = new
                {
                    durationMs = Math.Max(
                        1,
                        (scope?.EndedAtUnixMs ?? rows[^1].TimestampUnixMs) - start
                    ),
                    selectedOutcome,
                    winner = scope?.ResultText,
                    opponentId = enemyId,
                    selectedPlayer = selectedName,
                    selectedEntityId = localId,
                    selectedItemPower,
                    opponentItemPower = enemyItemPower,
                    selectedItemPowerSource = selectedItemPower is null
                        ? "unknown"
                        : selectedManualItemPower is not null
                            ? "manual"
                            : selectedLocalCalculated
                                ? "calculated"
                                : "server",
                    matchupKind = "1v1",
                    opponentItemPowerSource = enemyItemPower is null
                        ? "unknown"
                        : enemyManualItemPower is not null
                            ? "manual"
                            : enemyLocalCalculated
                                ? "calculated"
                                : "server",
                    localAverageStaticItemPower = selectedItemPower is null
                      && enemyItemPower is null ? selectedAverageItemPower : null,
                    opponentAverageStaticItemPower = selectedItemPower is null
                      && enemyItemPower is null ? enemyAverageItemPower : null,
                    playerOutcome,
                    engagement = new
                    {
                        selected = EngagementState(localId.Value),
                        opponent = enemyId is { } opponentId
                            ? EngagementState(opponentId)
                            : null,
                        recentSelectedUsedItems = usedItems,
                    },
                    localLoadout = Loadout(localSkills),
                    enemyLoadout = Loadout(enemySkills),
                    selectedEquipment = selectedEquipmentForAnalysis.ToArray(),
                    opponentEquipment = opponentEquipment.Values.Select(AnalysisEquipment).ToArray(),
                },
                evidence = new
                {
                    playerCast = true,
                    encounterMode = "aggregated",
                    unresolvedImpactEvents = review.Quality.UnresolvedEffects,
                },
                aggregatedMetrics = new
                {
                    friendlyDamage,
                    enemyDamage = totalEnemyDamage,
                    friendlyHealing,
                    enemyHealing = totalEnemyHealing,
                },
                casts = rows.Select(
                (row, index) => new
                {
                    n = index + 1,
                    timeMs = row.TimestampUnixMs - start,
                    slot = row.Slot,
                    action = "Used",
                    skill = row.SpellDisplay,
                    spellIndex = row.Evidence?.SpellIndex ?? row.SpellIndex,
                    spellInternalName = row.Evidence?.InternalName ?? row.SpellInternalName,
                    rawEventId = row.Evidence?.Sources.FirstOrDefault()?.Row,
                    dataRevision = row.DisplayPipelineRevision,
                    casterId = row.Evidence?.CasterId,
                    evidenceGroup = row.Evidence?.CasterId is not null
                        ? $"caster:{row.Evidence.CasterId}"
                        : $"event:{row.CaptureSource}:{row.TimestampUnixMs}:{row.SpellDisplay}",
                    observed = true,
                    damage = row.Damage,
                    healing = row.Healing,
                    source = row.Source,
                    target = row.Target,
                    targetId = row.Evidence?.TargetId,
                }
                ).ToArray(),
            },
        };
        return (request, numberedRows);
    }

    /// <summary>
    /// Returns the local player's most recent use of each equipped slot, plus the cape, from casts
    /// in the 60 seconds before engagement, newest first. Each entry gives the slot, a name and how
    /// many milliseconds before engagement it happened.
    /// </summary>
    private object[] ReadRecentEngagementUses(long localId, long engagementAt, IReadOnlyList<JsonElement> selectedSkills)
    {
        var bySpell = new Dictionary<long, string>();
        foreach (var skill in selectedSkills)
        {
            // Only spell indices from 1 to 65534 in slots 0–5 are mapped. When two skills share a
            // spell index, the later one sets the role.
            if (Number(skill, "slot", out var slot)
                && Number(skill, "spellIndex", out var spellIndex)
                && spellIndex is > 0 and < 65535)
            {
                var role = slot switch
                {
                    0 => "q",
                    1 => "w",
                    2 => "e",
                    3 => "chest",
                    4 => "helmet",
                    5 => "shoes",
                    _ => null,
                };
                if (role is not null)
                    bySpell[spellIndex] = role;
            }
        }

        var used = new Dictionary<string, (long Timestamp, string Name)>();
        // The window is half-open: with engagementAt 100000, events from 40000 through 99999 are
        // read, and the engagement instant itself is excluded.
        foreach (var stored in allLoadedEvents.Where(value =>
            value.TimestampUnixMs < engagementAt
            && value.TimestampUnixMs >= engagementAt - 60_000))
        {
            // An event whose raw JSON fails to parse, or that throws while being read, is skipped
            // without stopping the scan.
            try
            {
                using var document = JsonDocument.Parse(stored.RawJson);
                var eventRoot = document.RootElement;
                var label = Text(eventRoot, "eventName");
                // Only cast_start and cast_spell events whose fields name the local player as
                // CasterId1 are considered.
                if (label is not ("cast_start" or "cast_spell")
                    || !eventRoot.TryGetProperty("fields", out var fields)
                    || !Number(fields, "CasterId1", out var caster)
                    || caster != localId)
                    continue;
                // The spell index comes from the root first, then from the fields, and is −1 when
                // neither has one. −1 is never a mapped index, so such a cast can only count as a
                // cape use, through its internal name.
                var spellIndex = Number(eventRoot, "spellIndex", out var eventSpell)
                    ? eventSpell
                    : Number(fields, "spellIndex", out var fieldSpell) ? fieldSpell : -1;
                var internalName = Text(eventRoot, "internalName");
                var role = bySpell.TryGetValue(spellIndex, out var equippedRole)
                    ? equippedRole
                    : internalName?.Contains("CAPE", StringComparison.OrdinalIgnoreCase) == true ? "cape" : null;
                if (role is null)
                    continue;
                var name = Text(eventRoot, "spellEnglishName") ?? internalName ?? $"Spell #{spellIndex}";
                // Each role holds one entry, so a later event in enumeration order overwrites an
                // earlier use of the same slot.
                used[role] = (stored.TimestampUnixMs, name);
            }
            catch
            {
            }
        }

        // Entries are sorted newest first. millisecondsBeforeEngagement is always between 1 and
        // 60000 because of the window.
        return used.OrderByDescending(pair => pair.Value.Timestamp).Take(8).Select(pair => (object)new
        {
            slot = pair.Key,
            name = pair.Value.Name,
            millisecondsBeforeEngagement = engagementAt - pair.Value.Timestamp,
        }).ToArray();
    }

    /// <summary>
    /// Builds the report from optional analysis properties. Any property that is missing or of the
    /// wrong JSON kind yields an empty section instead of failing.
    /// </summary>
    private AiFightReport BuildAiReport(
        JsonElement analysis,
        IReadOnlyDictionary<int, PvpCastRow> casts,
        bool hasOffHand,
        CoachEquipmentMentions equipmentMentions)
    {
        var names = currentFightReview?.Players.Where(player => player.ItemPower > 0)
            .Select(player => player.Name) ?? [];
        if (NamePrivacy.Masks(false))
            names = names.Append(selectedCapture?.PlayerName);
        // Summary ratings default to 3 and are clamped to 1–5; for example, 7 becomes 5. The
        // checked cast throws OverflowException for numbers outside the int range.
        var summary = analysis.TryGetProperty("summary", out var summaryValue) && summaryValue.ValueKind == JsonValueKind.Array
            ? summaryValue.EnumerateArray().Select(item => new AiExchangeAspect(
                L.T(Text(item, "aspect")),
                int.Clamp(checked((int)(Number(item, "rating", out var rating) ? rating : 3)), 1, 5),
                L.T(Text(item, "verdict")),
                L.T(Text(item, "detail")),
                0,
                Passive: false)).ToArray()
            : [];
        var result = new List<AiSelectionScore>();
        bool hasChoices = analysis.TryGetProperty("selectionChoices", out var choicesValue) && choicesValue.ValueKind == JsonValueKind.Object;
        // Joins the slot's choice text and its execution reason, dropping blank and identical
        // parts, then removes adjacent duplicate phrases. It falls back to a localized "no
        // assessment" message when both are empty. An empty slot key skips the execution lookup.
        void AddSelection(string slot, string label)
        {
            string? detail = hasChoices ? Text(choicesValue, slot) : null;
            string? how = analysis.TryGetProperty("selectionExecution", out var executionValue) && executionValue.ValueKind == JsonValueKind.Object
                && slot.Length > 0 && executionValue.TryGetProperty(slot, out var execution)
                ? Text(execution, "reason") : null;
            string[] parts = [.. new[] { detail, how }.Where(text => !string.IsNullOrWhiteSpace(text)).Distinct()];
            result.Add(new(L.T(label), equipmentMentions.Coach(parts.Length > 0
                ? equipmentMentions.RemoveAdjacentDuplicates(string.Join(" ", parts))
                : L.T("No selection assessment was returned."))));
        }

        // Selection scores are added in this order: Q, W, head, chest (key "body"), shoes (key
        // "foot"), off-hand only when present (key "off-hand"), cape, potion, food.
        AddSelection("q", "Weapon Q");
        AddSelection("w", "Weapon W");
        string[] slotNames = ["Head", "Chest", "Shoes", "Off-Hand", "Cape"];
        foreach (string slot in slotNames)
        {
            if (slot == "Off-Hand" && !hasOffHand)
                continue;
            AddSelection(slot switch { "Head" => "head", "Chest" => "body", "Shoes" => "foot", _ => slot.ToLowerInvariant() }, slot);
        }
        AddSelection("potion", "Potion");
        AddSelection("food", "Food");
        // Rates timing, accuracy and enemy prediction. A rating outside 1–5, or a missing one,
        // becomes 3. The verdict comes from the key plus "Assessment", and the detail from the key
        // itself.
        var exchange = analysis.TryGetProperty("skillsExchange", out var exchangeValue) && exchangeValue.ValueKind == JsonValueKind.Object
            ? new[] { ("Timing", "timing"), ("Accuracy", "accuracy"), ("Enemy prediction", "enemyPrediction") }
                .Select(row => new AiExchangeAspect(
                    L.T(row.Item1),
                    int.Clamp(checked((int)(Number(exchangeValue, row.Item2, out var rating) && rating is >= 1 and <= 5 ? rating : 3)), 1, 5),
                    L.T(Text(exchangeValue, row.Item2 + "Assessment")),
                    L.T(Text(exchangeValue, row.Item2)),
                    0,
                    Passive: false)).ToArray()
            : [];
        // "selection" receives the selection scores. "skills_exchange" and "cast_timing" receive
        // the exchange aspects. "take_fight" is left as returned.
        var dimensions = analysis.TryGetProperty("dimensions", out var dimensionsValue) && dimensionsValue.ValueKind == JsonValueKind.Array
            ? dimensionsValue.EnumerateArray().Select(value => new AiDimension(
                Text(value, "name") ?? "", L.T(Text(value, "detail"))))
                .Select(dimension => dimension.Key == "selection" ? dimension with { SelectionScores = result }
                    : dimension.Key is "skills_exchange" or "cast_timing" ? dimension with { ExchangeAspects = exchange }
                    // The summary's rated aspects join the overall sections.
                    : dimension.Key != "take_fight" ? dimension with { ExchangeAspects = summary } : dimension).ToArray()
            : [];
        // Missing timestamps and offsets become 0, and a missing kind becomes "breathing". Titles
        // and details resolve cast references through the numbered casts, where an unknown number
        // yields a null name. Cues are sorted by timestamp.
        var timeline = analysis.TryGetProperty("timeline", out var timelineValue) && timelineValue.ValueKind == JsonValueKind.Array
            ? timelineValue.EnumerateArray()
                .Select(value => new AiTimelineCue(
                        timestampUnixMs: Number(value, "timestampUnixMs", out long timestamp) ? timestamp : 0,
                        offsetMs: Number(value, "offsetMs", out long offset) ? offset : 0,
                        tag: Text(value, "tag") ?? "",
                        kind: Text(value, "kind") ?? "breathing",
                        title: CoachTimelineText.Resolve(L.T(Text(value, "title")), id => casts.GetValueOrDefault(id)?.SpellDisplay),
                        detail: CoachTimelineText.Resolve(L.T(Text(value, "detail")), id => casts.GetValueOrDefault(id)?.SpellDisplay)))
                .Cast<AiTimelineCue>().Where(cue => cue is not null).OrderBy(cue => cue.TimestampUnixMs).ToArray()
            : [];
        return new AiFightReport(dimensions, timeline);
    }

}
}
