/*
 * Narrows the loaded log events to the review scope chosen in the selector, which is either one
 * PvP fight window or the whole recording, then picks the matching video and rebuilds the fight
 * review panel. The selection handler refreshes the header and calls ApplyReviewScope, which
 * filters allLoadedEvents into loadedEvents, sets up either a multi-segment virtual timeline or a
 * single video file, and then calls ConfigurePvpFightDisplay. That method clears the per-fight
 * state (pvpCasts, currentFightReview, reviewParticipantIds, the participant cards) and rebuilds
 * it from a fight review, a fight graph, kill-log backfill and manual item power overrides.
 * ClassifyFight turns a fight graph and its result text into a short emoji label and an opponent
 * list.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using DaldaFen.FightCore;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace DaldaFen.Viewer;

public partial class MainWindow : Window {
    /// <summary>
    /// The header and coach availability refresh on every selection change, but events are only
    /// re-filtered when changingReviewScope is false and something has been loaded.
    /// </summary>
    private void ReviewScopeSelected(object sender, SelectionChangedEventArgs e) {
        ReviewScopeOption? scope = ReviewScope.SelectedItem as ReviewScopeOption;
        UpdateReviewScopeSelector(scope);
        UpdateSmartCoachAvailability();
        if(!changingReviewScope && allLoadedEvents.Length > 0) ApplyReviewScope();
    }
    /// <summary>
    /// A null scope puts the header back to its placeholder text and clears both icons and the
    /// fallback text.
    /// </summary>
    private void UpdateReviewScopeSelector(ReviewScopeOption? scope) {
        if(scope == null) {
            SelectedReviewScopeText.Text = L.T("Choose review scope");
            SelectedReviewPlayersText.Text = "";
            SelectedReviewZoneIcon.Source = null;
            SelectedReviewZoneFallback.Text = "";
            SelectedReviewResultIcon.Source = null;
            return;
        }
        SelectedReviewScopeText.Text = scope.ScopeText;
        SelectedReviewPlayersText.Text = scope.DirectPlayersText;
        SelectedReviewZoneFallback.Text = scope.ZoneFallback;
        SelectedReviewZoneIcon.Source = LoadSelectorIcon(scope.ZoneIconPath);
        SelectedReviewResultIcon.Source = LoadSelectorIcon(scope.ResultIconPath);
        SelectedReviewResultIcon.ToolTip = L.Result(scope.ResultText);
    }
    /// <summary>
    /// Any exception from loading an icon becomes null, so a missing or unreadable asset leaves the
    /// image empty instead of breaking the selector.
    /// </summary>
    private static ImageSource? LoadSelectorIcon(string path) {
        try { return AssetIcons.Load(path); } catch { return null; }
    }
    /// <summary>
    /// A scope without StartedAtUnixMs stands for the whole recording and keeps every event.
    /// Otherwise the window is inclusive at both ends and has no upper bound when EndedAtUnixMs is
    /// null. For example, start 1000 and end 5000 keep the events stamped 1000 through 5000.
    /// </summary>
    private void ApplyReviewScope() {
        ReviewScopeOption? scope = ReviewScope.SelectedItem as ReviewScopeOption;
        long start = scope?.StartedAtUnixMs ?? 0;
        loadedEvents = scope?.StartedAtUnixMs == null ? allLoadedEvents : allLoadedEvents.Where(row =>
            row.TimestampUnixMs >= start && (scope.EndedAtUnixMs == null || row.TimestampUnixMs <= scope.EndedAtUnixMs.Value)).ToArray();
        ApplyDisplayMode();
        UpdateAiIdentityStatus(loadedEvents);
        // Only segments whose file exists are kept, ordered by start time. A null scope or fight
        // gives an empty array.
        PvpVideoSegmentInfo[] segments = scope?.Fight?.Segments.Where(segment => File.Exists(segment.Path))
            .OrderBy(segment => segment.StartedAtUnixMs).ToArray() ?? Array.Empty<PvpVideoSegmentInfo>();
        // The virtual timeline is used for several segments, or for one segment that carries a
        // media offset, and it opens its first clip at position 0.
        if(segments.Length > 1 || segments.FirstOrDefault()?.MediaOffsetMs is not null) {
            virtualVideo = new VirtualVideoTimeline(segments);
            if(virtualVideo.Count > 0) OpenVirtualClip(0, 0, false);
        } else if((segments.FirstOrDefault()?.Path ?? scope?.VideoPath) is { } path && File.Exists(path)) {
            virtualVideo = null;
            if(!string.Equals(videoFilePath, path, StringComparison.OrdinalIgnoreCase))
                LoadVideo(path, segments.FirstOrDefault()?.StartedAtUnixMs);
            else if(segments.FirstOrDefault() is { StartedAtUnixMs: > 0 } firstSegment)
                VideoStartUnixMs.Text = firstSegment.StartedAtUnixMs.ToString(CultureInfo.InvariantCulture);
            if(scope?.StartedAtUnixMs is long videoStart) SeekToTimestamp(videoStart, L.T("Fight start"));
        } else if(videoFilePath != null) {
            ClearVideo();
        }
        ConfigurePvpFightDisplay(scope);
        UpdateSmartCoachAvailability();
        string label = scope?.StartedAtUnixMs is not null ? "PvP fight" : "whole recording";
        Status.Text = $"{label}: {loadedEvents.Length:N0} log events; {loadedEvents.Count(row => row.Category==Category.VerifiedPvp):N0} verified PvP.";
        UpdateClock();
    }
    /// <summary>
    /// Every per-fight field and panel is reset before any check, so each early return leaves the
    /// panel hidden and no stale review behind. The panel stays hidden for a whole-recording scope,
    /// for a fight where the local player can't be resolved, and for a fight with no opponents.
    /// </summary>
    private void ConfigurePvpFightDisplay(ReviewScopeOption? scope) {
        InvalidateCoachQuota();
        pvpCasts.Clear();
        PvpParticipantBuilds.Children.Clear();
        currentFightReview = null;
        reviewParticipantIds = Array.Empty<long>();
        ToggleDetailsButton.IsEnabled = false;
        ReviewSummary.Visibility = Visibility.Collapsed;
        SelectedReviewScopeText.Visibility = Visibility.Collapsed;
        DetailsSplitter.Visibility = Visibility.Collapsed;
        if(scope?.StartedAtUnixMs is not long start) {
            PvpFightPanel.Visibility = Visibility.Collapsed;
            return;
        }
        // Player profiles are read from all loaded events, not from the filtered window.
        var (profiles, _, _) = ReadFightIdentity(allLoadedEvents);
        var enemyIds = scope.EnemyEntityIds?.ToHashSet() ?? new HashSet<long>();
        if(FindFightLocalId(start, scope.EndedAtUnixMs, enemyIds, selectedCapture?.PlayerName, scope.LocalEntityId) is not long selfId) {
            PvpFightPanel.Visibility = Visibility.Collapsed;
            return;
        }
        // The local player is removed from the ally set so that it isn't grouped or named twice.
        var allies = (scope.Fight?.AllyEntityIds ?? new List<long>()).Where(id => id != selfId).ToHashSet();
        currentFightReview = ReviewAt(start, scope.EndedAtUnixMs, selfId, allies);
        var opponentIds = currentFightReview.OpponentIds.ToHashSet();
        if(opponentIds.Count == 0) {
            PvpFightPanel.Visibility = Visibility.Collapsed;
            return;
        }
        string selfName = DisplayPlayerName(RawNameAt(currentFightReview, selfId), false);
        // Only players with a positive item power are indexed. ToDictionary requires each EntityId
        // to appear once among them.
        var itemPowerById = currentFightReview.Players.Where(player => player.ItemPower is > 0)
            .ToDictionary(player => player.EntityId, player => player.ItemPower!.Value);
        var graph = BuildFightGraph(start, scope.EndedAtUnixMs, profiles, selfId);
        // Participants are the union of graph edge endpoints, dead players, known killers,
        // opponents, allies and self, with no repeats. Self comes first, then allies, then
        // everyone else, each group ordered by display name ignoring case. For example, self 7,
        // ally 3 and enemies "Bob" 9 and "alice" 4 come out as 7, 3, 4, 9.
        var reviewIds = graph.Edges.SelectMany(edge => new[]{edge.SourceId,edge.TargetId}).Concat(graph.Deaths.Values.Select(death=>death.PlayerId))
            .Concat(graph.Deaths.Values.Where(death=>death.KillerId is long).Select(death=>death.KillerId!.Value))
            .Concat(opponentIds).Concat(allies).Append(selfId).Distinct().OrderBy(id => id==selfId?0:allies.Contains(id)?1:2)
            .ThenBy(id => DisplayPlayerName(RawNameAt(currentFightReview!, id),false), StringComparer.OrdinalIgnoreCase).ToArray();
        reviewParticipantIds = reviewIds;
        var allyNames = string.Join(", ", reviewIds.Where(allies.Contains).Select(id => DisplayPlayerName(RawNameAt(currentFightReview!, id), false)));
        // Enemy names are rendered with the opponent flag set, unlike the self and ally names.
        var enemyNames = string.Join(", ", reviewIds.Where(id => !allies.Contains(id) && id!=selfId).Select(id => DisplayPlayerName(RawNameAt(currentFightReview!, id), true)));
        PvpFightTitle.Text = selfName +
            (allies.Count == 0 ? "" : " + " + string.Join(", ", allyNames)) + " vs " + string.Join(", ", enemyNames);
        ReviewSummary.Visibility = Visibility.Visible;
        SelectedReviewScopeText.Visibility = Visibility.Collapsed;
        ReviewMapIcon.Source = LoadSelectorIcon(scope.ZoneIconPath);
        ReviewMapIcon.Visibility = ReviewMapIcon.Source is null ? Visibility.Collapsed : Visibility.Visible;
        // The map line shows the localized zone, the map name and, when a tier is known, " T" plus
        // the tier.
        ReviewMapText.Text = scope.MapContext is null ? "" : $"{L.Zone(scope.MapContext.Zone)} · {scope.MapContext.MapName}{(scope.MapContext.Tier is int tier?$" T{tier}":"")}";
        ReviewOutcomeIcon.Source = LoadSelectorIcon(scope.ResultIconPath);
        ReviewOutcomeText.Text = L.Result(scope.ResultText);
        foreach(long participantId in reviewIds) {
            string rawName = RawNameAt(currentFightReview, participantId);
            // Item power comes from the kill-log backfill when it is positive, and from the review
            // otherwise. A manual override is looked up only when there is no value, or when the
            // review value is a local calculated estimate with no backfill value. A manual value
            // then wins. For example, an estimated 1200 with a manual 1350 shows 1350, marked as
            // manual.
            double? itemPower = itemPowerById.TryGetValue(participantId,out double inspectIp)&&inspectIp>0?inspectIp:null;
            var backfill = BackfillParticipant(scope.Fight?.KillLogBackfill,rawName);
            itemPower = backfill?.ItemPower is > 0 ? backfill.ItemPower : itemPower;
            bool calculatedLegacyIp = (backfill?.ItemPower is not > 0) && currentFightReview.Players.FirstOrDefault(player=>player.EntityId==participantId)
                ?.ItemPowerEvidence?.Source=="local_calculated_estimate";
            var manual = itemPower!=null && !calculatedLegacyIp ? null : ReadManualItemPower(start, rawName);
            RenderPvpParticipantBuild(
                participantId,
                participantId==selfId,
                participantId!=selfId&&!allies.Contains(participantId),
                rawName,
                start,
                scope.EndedAtUnixMs,
                manual??itemPower,
                manual!=null,
                BackfillEquipment(backfill));
        }
        foreach(var cast in BuildPvpCastRows(start,scope.EndedAtUnixMs,selfId,allies,opponentIds,profiles).OrderBy(row=>row.TimestampUnixMs).ThenBy(row=>row.StartedAtUnixMs))
            pvpCasts.Add(cast);
        PvpFightTitle.ToolTip = currentFightReview?.Quality.UnresolvedEffects > 0
            ? L.T("Some recorded effects could not be linked to a skill. Damage totals still include them.") : null;
        ToggleDetailsButton.IsEnabled = true;
        PvpFightPanel.Visibility = videoFocus ? Visibility.Collapsed : Visibility.Visible;
        if(!videoFocus) WorkspaceSizeChanged(this, null!);
        RefreshCoachQuotaAsync();
    }
    /// <summary>
    /// Builds one 260-wide participant card. The headline floors the IP, the tooltip shows up to
    /// three decimals, and the Set IP button appears only when no positive IP is known.
    /// </summary>
    private void RenderPvpParticipantBuild(long entityId, bool isLocalPlayer, bool isOpponent, string rawName, long fightStart, long? fightEnd, double? itemPower, bool isManualItemPower, Dictionary<string, JsonElement>? authoritativeEquipment = null) {
        var border = new Border{Width=260,Margin=new Thickness(0,0,10,0),Padding=new Thickness(8),Background=Brushes.Transparent,BorderThickness=new Thickness(0)};
        var panel=new StackPanel();
        panel.Children.Add(new TextBlock{Text=DisplayPlayerName(rawName,isOpponent)+(isLocalPlayer?" (you)":""),Foreground=new SolidColorBrush(Color.FromRgb(170,178,192)),FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,0,0,6),TextTrimming=TextTrimming.CharacterEllipsis,ToolTip=$"{DisplayPlayerName(rawName,isOpponent)} (#{entityId})"});
        bool hasIp=itemPower is > 0;
        panel.Children.Add(new TextBlock{Text=hasIp?L.F($"IP {Math.Floor(itemPower!.Value):N0}"):L.T("IP —"),Foreground=new SolidColorBrush(hasIp?Color.FromRgb(253,230,138):Color.FromRgb(170,178,192)),FontSize=12,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,0,0,6),ToolTip=hasIp?$"{(isManualItemPower?"Manually entered":"Recorded")} IP: {itemPower!.Value.ToString("0.###",CultureInfo.InvariantCulture)}":"No IP was captured for this player."});
        if(!hasIp) {
            var setIp=new Button{Content=L.T("Set IP"),HorizontalAlignment=HorizontalAlignment.Left,Margin=new Thickness(0,0,0,6),Padding=new Thickness(7,2,7,2)};
            // The handler captures this fight's start and the raw name, so an edit applies to this
            // participant in this fight only.
            setIp.Click += (_,_) => EditFightItemPower(fightStart,rawName,itemPower,isOpponent);
            panel.Children.Add(setIp);
        }
        var buildGrid = new Grid();
        var selfPlayer=currentFightReview?.Players.FirstOrDefault(player=>player.EntityId==entityId);
        // Non-empty kill-log equipment takes precedence over the equipment reconstructed from the
        // review's build evidence.
        var render=authoritativeEquipment is { Count:>0 }
            ? authoritativeEquipment
            : ReviewedEquipment(selfPlayer);
        RenderBuild(buildGrid,render);
        var skillGrid=new Grid();
        RenderSelectedSkills(skillGrid,selfPlayer?.SelectedSkills?? Array.Empty<JsonElement>());
        var buildRow = new StackPanel{Orientation = Orientation.Horizontal};
        buildRow.Children.Add(buildGrid);
        buildRow.Children.Add(skillGrid);
        panel.Children.Add(buildRow);
        border.Child = panel;
        PvpParticipantBuilds.Children.Add(border);
    }
    /// <summary>
    /// Starts from the recorded equipment by slot. When the food slot is absent or holds no
    /// consumable, it looks for food in the active effects: the first effect with a numeric
    /// spellIndex that consumableIcons maps to a food fills the slot with a synthesized tier-0
    /// consumable entry.
    /// </summary>
    private Dictionary<string,JsonElement> ReviewedEquipment(BuildEvidence? evidence) {
        var equipment = EquipmentBySlot(evidence?.Equipment ?? Array.Empty<JsonElement>());
        if(evidence != null) {
            bool missingFood = !equipment.TryGetValue("food",out var food) || !HasConsumable(food);
            if(missingFood) {
                var possibleFood = evidence.ActiveEffects
                    .Where(effect => Number(effect,"spellIndex",out _))
                    .Select(effect => consumableIcons.FoodForStatus(Integer(effect,"spellIndex").GetValueOrDefault()))
                    .FirstOrDefault(value=>value!=null);
                if(possibleFood!=null) equipment["food"]=JsonSerializer.SerializeToElement(new {
                    slot="food",currentTier=0,itemInternalName=possibleFood.ItemInternalName,displayName=possibleFood.DisplayName,
                    isConsumable=true,variantCount=possibleFood.VariantCount
                });
            }
        }
        return equipment;
    }
    /// <summary>
    /// The killer is checked before the victim, so a name matching both resolves to the killer.
    /// Names are compared ignoring case.
    /// </summary>
    private static KillLogParticipant? BackfillParticipant(KillLogBackfillInfo? backfill, string rawName)
        => backfill==null ? null
            : string.Equals(backfill.Killer.Name,rawName,StringComparison.OrdinalIgnoreCase) ? backfill.Killer
            : string.Equals(backfill.Victim.Name,rawName,StringComparison.OrdinalIgnoreCase) ? backfill.Victim : null;
    private static Dictionary<string,JsonElement>? BackfillEquipment(KillLogParticipant? participant)
        => participant is {Equipment.Count:>0} ? KillLogEquipment.BySlot(participant.Equipment) : null;
    /// <summary>
    /// Needs a selected capture and a confirmed player name. Among overrides with exactly this
    /// fight start and a case-insensitive name match, the last one wins.
    /// </summary>
    private double? ReadManualItemPower(long fightStartedAtUnixMs, string rawName) {
        if(selectedCapture == null || !IsConfirmedPlayerName(rawName)) return null;
        return selectedCapture.ManualItemPowerOverrides.LastOrDefault(value =>
            value.FightStartedAtUnixMs==fightStartedAtUnixMs &&
            string.Equals(value.PlayerName,rawName,StringComparison.OrdinalIgnoreCase))?.ItemPower;
    }
    /// <summary>
    /// The review is rebuilt with allies from ReadFightAllies rather than the scope's ally list.
    /// Its edges and deaths are copied into the graph with their timestamps.
    /// </summary>
    private FightGraph BuildFightGraph(long start,long? end,IReadOnlyDictionary<long,PlayerProfile> profiles,long selfId) {
        FightReview review=ReviewAt(start,end,selfId,ReadFightAllies(start,selfId));
        FightGraph graph=new();
        foreach(CombatEdge edge in review.Edges) graph.AddEdge(edge.SourceId,edge.TargetId,edge.TimestampUnixMs);
        foreach(CombatDeath death in review.Deaths) graph.AddDeath(death.PlayerId,death.KillerId,death.TimestampUnixMs);
        return graph;
    }
    /// <summary>
    /// The emoji label is chosen after removing " (Knockdown)", and any unlisted result falls back
    /// to a single sword. The full result text is kept together with the time.
    /// </summary>
    private FightReviewSummary ClassifyFight(FightGraph graph,long selfId,IReadOnlyDictionary<long,PlayerProfile> profiles,string time,IReadOnlyList<long> allyIds,string result) {
        var friendly=allyIds.Append(selfId).ToHashSet();
        string label=result.Replace(" (Knockdown)","",StringComparison.Ordinal) switch {
            "Trade"=>"⚔️☠️","Death"=>"☠️","Got ratted"=>"🐀☠️","Got ganked"=>"👥☠️","Disengaged"=>"🕊️","Rat"=>"🐀⚔️","Gank"=>"👥⚔️","Multi-kills"=>"⚔️⚔️","Multiple kills"=>"⚔️⚔️",_=>"⚔️"
        };
        // Opponents are the non-friendly ends of edges that cross between friendly and
        // non-friendly players. With self 1, ally 2 and edges 1→5, 5→2 and 2→1, only 5 counts. A
        // player without a profile is named "Player #id".
        var opponents=graph.Edges.Where(edge=>friendly.Contains(edge.SourceId)!=friendly.Contains(edge.TargetId))
            .Select(edge=>friendly.Contains(edge.SourceId)?edge.TargetId:edge.SourceId).Distinct()
            .Select(id=>profiles.TryGetValue(id,out PlayerProfile p)?DisplayPlayerName(p.Name,!friendly.Contains(id)):DisplayPlayerName($"Player #{id}",!friendly.Contains(id))).OrderBy(name=>name);
        return new FightReviewSummary(label,result+" — "+time,string.Join(" · ",opponents));
    }
}
