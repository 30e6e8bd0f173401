/*
 * Builds a review of one fight from a log of JSON rows. It takes the epoch of the last row at or
 * before the window start and uses that epoch's rows up to the window end. From those rows it
 * derives the combat edges, deaths, friendly and involved fighters, per-fighter builds,
 * reconstructed casts with their damage, heal and shield effects, totals and an outcome label.
 * Build makes ordered passes over the same rows: deaths and edges, then the connected group, then
 * cast candidates, then health effects, then shields, then visibility filtering. The mutable Cast
 * candidates are shared across these passes, so each later pass relies on what the earlier ones
 * added.
 */
using System.Text.Json;

namespace DaldaFen.FightCore;

public static class FightReviewEngine
{
    public const string Version = "fight-core-8";
    /// <summary>
    /// Appended to the classification when a friendly fighter only appears in
    /// downed-without-completion records.
    /// </summary>
    public const string KnockdownSuffix = " (Knockdown)";

    /// <summary>
    /// The epoch comes from the last row in log order at or before the timestamp, or 0 if there is
    /// none. Only that epoch's rows up to the timestamp reach ResourceHistory, limited to the given
    /// ids. Example: rows at 100 (epoch 1), 200 and 300 (epoch 2) with timestamp 250 give epoch 2
    /// and use only the row at 200.
    /// </summary>
    public static FighterState[] ResourcesAt(FightLog log, IEnumerable<long> entityIds, long timestampUnixMs)
    {
        var epoch = log.Rows.LastOrDefault(row => row.At <= timestampUnixMs)?.Epoch ?? 0;
        var history = new ResourceHistory(log.Rows.Where(row => row.Epoch == epoch && row.At <= timestampUnixMs), entityIds.ToHashSet());
        return history.At(timestampUnixMs);
    }

    public static FightReview Build(FightLog log, FightWindow window)
    {
        // A window whose start equals its end is accepted; only a non-positive local id or an end
        // before the start throws.
        if (window.LocalEntityId <= 0 || window.EndedAtUnixMs < window.StartedAtUnixMs)
            throw new ArgumentException("fight window is invalid");
        // The epoch is fixed at the window start, so rows of a later epoch inside the window are
        // dropped from every pass.
        var epoch = log.Rows.LastOrDefault(row => row.At <= window.StartedAtUnixMs)?.Epoch ?? 0;
        var history = log.Rows.Where(row => row.Epoch == epoch && row.At <= window.EndedAtUnixMs).ToArray();
        // Ids seen in rebound, observed or removed rows, plus the local id, form the known set.
        // Only known ids can become edges, deaths or friendly members.
        var observed = history
            .Where(row => Json.Text(row.Root, FightSchema.Event) is FightSchema.LocalPlayerRebound or FightSchema.PlayerObserved or FightSchema.PlayerRemoved && Json.Long(row.Root, FightSchema.EntityId) > 0)
            .GroupBy(row => Json.Long(row.Root, FightSchema.EntityId)!.Value)
            .ToDictionary(group => group.Key, group => group.ToArray());
        var known = observed.Keys.Append(window.LocalEntityId).ToHashSet();
        // Allies that were never observed are dropped, and the local player is always friendly.
        var friendly = window.AllyEntityIds.Where(known.Contains).Append(window.LocalEntityId).ToHashSet();
        // The last party-state row at or before the start adds its known members to friendly only
        // when the local player is among them.
        var opening = history.LastOrDefault(row => row.At <= window.StartedAtUnixMs && Json.Text(row.Root, FightSchema.Event) == FightSchema.PartyState);
        if (opening is not null)
        {
            var openingTeam = Json.Array(opening.Root, FightSchema.Players).Select(member => Json.Long(member, FightSchema.EntityId)).OfType<long>().Where(known.Contains).ToArray();
            if (openingTeam.Contains(window.LocalEntityId))
                friendly.UnionWith(openingTeam);
        }
        // The rows list starts at the window start, while the history list also keeps earlier rows
        // of the epoch for builds and casts.
        var rows = history.Where(row => row.At >= window.StartedAtUnixMs).ToArray();
        var edges = new List<CombatEdge>();
        var deaths = new Dictionary<long, CombatDeath>();
        var directDeaths = new Dictionary<long, CombatDeath>();
        var explicitDeaths = new HashSet<long>();
        var finish = new CorruptedFinish();
        foreach (var row in rows)
        {
            var root = row.Root;
            // A health row with a negative change between two distinct known ids records an edge
            // from killer to victim. A new health of zero or less also records a death. A missing
            // new health counts as 1, so it is not a death.
            if (IsHealth(root) && root.TryGetProperty(FightSchema.Fields, out var kill) && Json.Long(kill, FightSchema.VictimId) is { } victim && Json.Long(kill, FightSchema.KillerId) is { } killer && victim != killer && known.Contains(victim) && known.Contains(killer) && Json.Number(kill, FightSchema.Change) is < 0)
            {
                edges.Add(new(row.At, killer, victim));
                finish.Observe(row.At, victim, killer, Json.Number(kill, FightSchema.Change), Json.Number(kill, FightSchema.NewHealth));
                if ((Json.Number(kill, FightSchema.NewHealth) ?? 1) <= 0)
                    deaths[victim] = new(row.At, victim, killer);
            }
            else if (IsHealth(root) && root.TryGetProperty(FightSchema.Fields, out var reading) && Json.Long(reading, FightSchema.VictimId) is { } directVictim && Json.Number(reading, FightSchema.NewHealth) is { } directFame)
                finish.Observe(row.At, directVictim, null, null, directFame);

            // Runs only for a solo local player on event code 19 with the knockdown name. The
            // opponents are the distinct ids that exchanged edges with the local player so far,
            // capped at two, and exactly one is required. TryAdd keeps any death already recorded
            // for that id.
            if (friendly.Count == 1 && Json.Long(root, FightSchema.EventCode) == 19 && Json.Text(root, FightSchema.InternalName) == FightSchema.Knockdown && root.TryGetProperty(FightSchema.Fields, out var knockdown) && Json.Long(knockdown, FightSchema.CasterId) is { } soloVictim)
            {
                var opponents = edges.Where(edge => edge.SourceId == window.LocalEntityId || edge.TargetId == window.LocalEntityId).Select(edge => edge.SourceId == window.LocalEntityId ? edge.TargetId : edge.SourceId).Distinct().Take(2).ToArray();
                if (opponents.Length == 1 && (soloVictim == window.LocalEntityId || soloVictim == opponents[0]) && finish.Resolve(row.At, window.LocalEntityId, opponents[0]) is { } resolved)
                    deaths.TryAdd(resolved.Item1, new CombatDeath(row.At, resolved.Item1, resolved.Item2));
            }

            // A death event overwrites any earlier death of the same victim. The killer is kept,
            // and an edge added, only when the killer is known and is not the victim. A completion
            // type marks the death as explicit.
            if (Json.Text(root, FightSchema.Event) == FightSchema.Death && Json.Long(root, FightSchema.EntityId) is { } deathVictim && known.Contains(deathVictim))
            {
                var killerId = Json.Long(root, FightSchema.KillerId);
                if (killerId is { } id && known.Contains(id) && id != deathVictim)
                    edges.Add(new(row.At, id, deathVictim));
                else
                    killerId = null;
                deaths[deathVictim] = new(row.At, deathVictim, killerId);
                if (Json.Text(root, FightSchema.EventType) == FightSchema.DeathCompletion) explicitDeaths.Add(deathVictim);
            }
            // Downed rows keep only the latest record per victim, with the killer cleared under
            // the same rules as death events.
            if (Json.Text(root, FightSchema.Event) == FightSchema.Downed && Json.Long(root, FightSchema.EntityId) is { } victimId && known.Contains(victimId))
            {
                var feedKiller = Json.Long(root, FightSchema.KillerId);
                if (feedKiller is not { } feedKillerId || !known.Contains(feedKillerId) || feedKillerId == victimId) feedKiller = null;
                directDeaths[victimId] = new(row.At, victimId, feedKiller);
            }
        }

        // Victims that were only downed, with no completion event, leave the deaths set. They are
        // reported later as finishes.
        foreach (var id in directDeaths.Keys.Where(key => !explicitDeaths.Contains(key)))
            deaths.Remove(id);
        // When the window ended with a down reason and the local player has neither a death nor a
        // downed record, a killer-less death is placed at the window end.
        if (!deaths.ContainsKey(window.LocalEntityId) && !directDeaths.ContainsKey(window.LocalEntityId) && window.CompletionReason is FightSchema.LocalDown or FightSchema.ObservedDown)
            deaths[window.LocalEntityId] = new(window.EndedAtUnixMs, window.LocalEntityId, null);

        // Keep only the group connected to the friendly fighters.
        var involved = new HashSet<long>(friendly);
        // Grows the involved set to a fixed point by adding both ends of any edge that touches it.
        // The non-short-circuit | makes both Adds run. Example: with friendly {1} and edges 3→2
        // and 2→1, id 2 joins, then 3 joins on the same or the next pass.
        bool changed;
        do
        {
            changed = false;
            foreach (var edge in edges)
                if (involved.Contains(edge.SourceId) || involved.Contains(edge.TargetId))
                    changed |= involved.Add(edge.SourceId) | involved.Add(edge.TargetId);
        } while (changed);
        // After the closure every edge has both ends inside or both outside, so this drops the
        // groups that are not connected.
        edges = edges.Where(edge => involved.Contains(edge.SourceId) && involved.Contains(edge.TargetId)).ToList();
        var down = deaths.Values.Where(death => involved.Contains(death.PlayerId)).OrderBy(death => death.TimestampUnixMs).ToArray();
        var finishes = directDeaths.Values.Where(direct => involved.Contains(direct.PlayerId) && !explicitDeaths.Contains(direct.PlayerId)).ToArray();
        // Takes the non-friendly end of every edge that crosses the friendly boundary, in either
        // direction, as distinct ids in ascending order.
        var kills = edges.Where(edge => !(friendly.Contains(edge.SourceId) == friendly.Contains(edge.TargetId))).Select(edge => friendly.Contains(edge.SourceId) ? edge.TargetId : edge.SourceId).Distinct().Order().ToArray();
        var participants = edges.SelectMany(edge => new[] { edge.SourceId, edge.TargetId }).Concat(friendly).ToHashSet();
        // The local player's build comes first, then the others in ascending id order.
        var builds = participants.OrderBy(id => id == window.LocalEntityId ? 0 : 1).ThenBy(id => id)
            .Select(id => BuildFor(history, observed.GetValueOrDefault(id) ?? [], id, window.StartedAtUnixMs)).ToArray();

        var candidates = new List<Cast>();
        var effects = new List<FightEffect>();
        // Cast candidates start 2000 ms before the window, clamped at 0, so casts begun just
        // before the fight can still match its effects.
        foreach (var row in history.Where(row => row.At >= Math.Max(0, window.StartedAtUnixMs - 2000)))
        {
            var root = row.Root;
            if (Json.Text(root, FightSchema.EventType) is FightSchema.CastStart or FightSchema.CastSpell or FightSchema.ChannelingEnded && root.TryGetProperty(FightSchema.Fields, out var fields) && Json.Long(fields, FightSchema.CasterId) is { } caster && participants.Contains(caster))
            {
                var spell = Json.Spell(fields, FightSchema.SpellIndex);
                var name = Json.Text(root, FightSchema.CastName);
                var internalName = Json.Text(root, FightSchema.InternalName);
                var target = Json.Long(fields, FightSchema.PrimaryTargetId);
                if (target is { } value && !participants.Contains(value)) target = null;
                var isStart = Json.Text(root, FightSchema.EventType) == FightSchema.CastStart;
                var ability = Json.Long(fields, FightSchema.AbilityId);
                // A row joins the latest candidate with the same caster and spell that began
                // 0–2000 ms earlier. A start row cannot join a candidate that already has a start.
                // Abilities and targets must agree whenever both are present. Example: a start at
                // 1000 and a spell row at 1500 merge, but a second start at 1800 opens a new
                // candidate.
                var cast = candidates.LastOrDefault(candidate => candidate.Caster == caster && SameSpell(candidate, spell, internalName, name)
                    && row.At - candidate.At is >= 0 and <= 2000 && (!isStart || !candidate.HasStart)
                    && (candidate.Ability is null or 0 || ability is null or 0 || candidate.Ability == ability)
                    && (candidate.Target is null || target is null || candidate.Target == target));
                if (cast is null) { cast = new(row, caster, target, spell, internalName, name, FightSchema.Reconstructed); candidates.Add(cast); }
                else { cast.Sources.Add(row.Evidence); cast.Target ??= target; }
                cast.HasStart |= isStart;
                cast.Ability ??= ability;
                // A start row moves the candidate's time to the start, even when a spell row
                // created the candidate first.
                if (isStart) cast.At = row.At;
                cast.Internal ??= internalName;
                cast.Name ??= name;
            }
        }
        foreach (var row in rows)
        {
            var root = row.Root;
            // Every non-zero health change on a participant becomes an effect. A negative change
            // is damage, a positive one is a heal, and the amount is stored as its absolute value.
            if (IsHealth(root) && root.TryGetProperty(FightSchema.Fields, out var fields) && Json.Long(fields, FightSchema.KillerId) is { } actor && Json.Long(fields, FightSchema.VictimId) is { } target && participants.Contains(target) && Json.Number(fields, FightSchema.Change) is { } amount && amount != 0)
            {
                var spell = Json.Spell(fields, FightSchema.EffectSpellIndex);
                var internalName = Json.Text(root, FightSchema.InternalName);
                var name = Json.Text(root, FightSchema.CastName);
                // Only reconstructed candidates from the same actor within 6000 ms either side are
                // considered, nearest first. Inferred casts created below are therefore never
                // reused by later health rows.
                var nearby = candidates.Where(cast => cast.Origin == FightSchema.Reconstructed && cast.Caster == actor && (cast.Target is null || cast.Target == target)
                    && Math.Abs(row.At - cast.At) <= 6000)
                    .OrderBy(cast => Math.Abs(row.At - cast.At)).ThenBy(cast => cast.At)
                    .ToArray();
                // An exact spell-index match wins over a name match. That choice sets the Exact,
                // Ambiguous or Unassigned label.
                var exactMatch = nearby.FirstOrDefault(cast => spell is not null && cast.Spell == spell);
                var match = exactMatch ?? nearby.FirstOrDefault(cast => SameSpell(cast, spell, internalName, name));
                var assignment = match is null ? FightSchema.Unassigned
                    : exactMatch is not null ? FightSchema.Exact : FightSchema.Ambiguous;
                var effect = new FightEffect(row.Evidence, actor, target, amount < 0 ? FightSchema.Damage : FightSchema.Heal, Math.Abs(amount), spell, Json.Number(fields, FightSchema.NewHealth), assignment);
                effects.Add(effect);
                // The effect is always listed, but it is attached to a cast only when the actor is
                // a participant. With no match, a new inferred cast is created.
                if (participants.Contains(actor))
                {
                    if (match is null)
                    {
                        match = new Cast(row, actor, target, spell, internalName, name, FightSchema.Inferred);
                        candidates.Add(match);
                    }
                    else
                    {
                        match.Target ??= target;
                        match.Sources.Add(row.Evidence);
                    }
                    match.Last = Math.Max(match.Last, row.At);
                    match.Effects.Add(effect);
                }
            }
        }
        // Counts positive shield updates on participants that found no cast to attach to.
        var shields = 0;
        foreach (var row in rows)
        {
            var root = row.Root;
            if (Json.Text(root, FightSchema.EventType) != FightSchema.ShieldUpdate
                || !root.TryGetProperty(FightSchema.Fields, out var fields)
                || Json.Long(fields, FightSchema.VictimId) is not { } shieldOwner
                || !participants.Contains(shieldOwner)
                || Json.Number(fields, FightSchema.Amount) is not { } shieldAmount
                || !(shieldAmount > 0))
                continue;
            // The owner's own cast from 0–1000 ms before the update is chosen, targeting nobody or
            // the owner. Non-passive casts come first, then the latest one. Inferred casts are
            // eligible here.
            var cast = candidates.Where(candidate => candidate.Caster == shieldOwner && (candidate.Target is null || candidate.Target == shieldOwner)
                && row.At - candidate.At is >= 0 and <= 1000)
                .OrderBy(candidate => IsPassive(candidate.Internal) ? 1 : 0).ThenByDescending(candidate => candidate.At).FirstOrDefault();
            if (cast is null) { shields++; continue; }
            cast.Target = shieldOwner;
            // A cast keeps the largest shield amount it has seen, not a sum.
            cast.Shield = Math.Max(cast.Shield, shieldAmount);
            cast.Last = Math.Max(cast.Last, row.At);
            cast.Sources.Add(row.Evidence);
        }
        var unnamed = 0;
        var visible = new List<Cast>();
        // Casts are ordered by time, with the row of the first evidence breaking ties. Sources[0]
        // always exists because the constructor adds the creating row.
        var attributed = candidates.OrderBy(cast => cast.At).ThenBy(cast => cast.Sources[0].Row).ToArray();
        foreach (var cast in attributed)
        {
            // Candidates from before the window stay only if something attached to them.
            if (cast.At < window.StartedAtUnixMs && cast.Effects.Count == 0 && cast.Shield == 0) continue;
            // A cast whose spell is not -1 and that has neither a display nor an internal name is
            // counted as unnamed and dropped. This includes a null spell.
            if (cast.Spell != -1 && string.IsNullOrWhiteSpace(cast.Name) && string.IsNullOrWhiteSpace(cast.Internal))
            { unnamed++; continue; }
            // Hides a start-less passive or effect cast with nothing attached when a non-passive,
            // non-effect candidate with the same spell exists within 300 ms. That candidate must
            // share the caster, or the hidden cast must target its own caster.
            if (!cast.HasStart && (IsPassive(cast.Internal) || IsEffect(cast.Internal))
                && cast.Effects.Count == 0 && cast.Shield == 0
                && candidates.Any(parent => parent != cast && !IsPassive(parent.Internal) && !IsEffect(parent.Internal)
                    && (parent.Caster == cast.Caster || cast.Target == cast.Caster)
                    && SameSpell(parent, cast.Spell, cast.Internal, cast.Name)
                    && Math.Abs(parent.At - cast.At) <= 300)) continue;
            visible.Add(cast);
        }
        var resourceHistory = new ResourceHistory(history, participants);
        // Casts are numbered from 1 in visible order. Resources are sampled at the later of start
        // and last evidence. A spell of -1 is labelled as a shield with the name "not emitted".
        var casts = visible
            .Select((cast, index) => new ReviewedCast(index + 1, cast.At, Math.Max(cast.At, cast.Last), cast.Caster, cast.Target, cast.Spell, cast.Spell == -1 ? FightSchema.Shield : cast.Internal, cast.Spell != -1 ? cast.Name ?? cast.Internal : "not emitted", cast.Origin, cast.Damage, cast.Heal, cast.Shield, cast.Sources.Distinct().ToArray(), cast.Effects.ToArray(), resourceHistory.At(Math.Max(cast.At, cast.Last))))
            .ToArray();

        // The four totals are friendly damage and opposing damage across the friendly boundary,
        // friendly healing, and healing by non-friendly participants. Damage counts only when
        // pairwise holds.
        var metrics = new FightMetrics(effects.Where(effect => effect.Kind == FightSchema.Damage && pairwise(effect) && friendly.Contains(effect.ActorId)).Sum(effect => effect.Amount), effects.Where(effect => effect.Kind == FightSchema.Damage && pairwise(effect) && !friendly.Contains(effect.ActorId)).Sum(effect => effect.Amount), effects.Where(effect => effect.Kind == FightSchema.Heal && friendly.Contains(effect.ActorId)).Sum(effect => effect.Amount), effects.Where(effect => effect.Kind == FightSchema.Heal && participants.Contains(effect.ActorId) && !friendly.Contains(effect.ActorId)).Sum(effect => effect.Amount));
        // Downed-only finishes count as deaths for classification but are not in the down list of
        // the result.
        var classification = Classify(window.LocalEntityId, friendly, edges, down.Concat(finishes).ToArray());
        var assignedEffectRows = casts.SelectMany(cast => cast.Effects).Select(effect => effect.Evidence.Row).ToHashSet();
        // With any down the reason is fame-down. Otherwise the completion reason is checked in
        // order: recent-damage-inactive prefix, then resync-gap anywhere ignoring case, then
        // local-combat lost or timeout, then a default.
        var outcomeReason = down.Length == 0
            ? window.CompletionReason.StartsWith("recent-damage-inactive-", StringComparison.Ordinal) ? FightSchema.RecentDamageFinish
                : window.CompletionReason.Contains("resync-gap", StringComparison.OrdinalIgnoreCase) ? "resync-gap"
                : window.CompletionReason is FightSchema.LocalCombatLost or FightSchema.LocalCombatTimeout ? "local-combat-ended-without-fame"
                : "no-fame-down-observed" : FightSchema.FameDown;
        // A no-result fight that simply saw no down is relabelled as won with an unproven team.
        if (classification == FightSchema.NoResult && outcomeReason == "no-fame-down-observed")
            classification = FightSchema.WonUnprovenTeam;
        if (finishes.Any(involvesFriendly) && !down.Any(involvesFriendly))
            classification += KnockdownSuffix;
        // The diagnostics are malformed rows, dropped unnamed casts, effects not attached to any
        // visible cast, unattached shields and the outcome reason.
        return new(FightSchema.Version, Version, window, classification, kills, builds, casts, effects.ToArray(), edges.ToArray(), down, metrics,
            new(log.MalformedRows, unnamed, effects.Count(effect => !assignedEffectRows.Contains(effect.Evidence.Row)), shields, outcomeReason));
        // Requires the actor to be a participant and the actor and target to be on opposite sides
        // of the friendly line.
        bool pairwise(FightEffect effect) => friendly.Contains(effect.ActorId) != friendly.Contains(effect.TargetId) && participants.Contains(effect.ActorId);
        bool involvesFriendly(CombatDeath death) => friendly.Contains(death.PlayerId) || death.KillerId is { } deathKiller && friendly.Contains(deathKiller);
    }

    /// <summary>
    /// Only a solo local player is classified; any larger friendly set returns TeamUnknown. The
    /// last own death is used, and kills are deaths credited to self with one per victim.
    /// </summary>
    public static string Classify(long self, IReadOnlySet<long> friendly, IReadOnlyList<CombatEdge> edges, IReadOnlyList<CombatDeath> deaths)
    {
        if (friendly.Count > 1) return FightSchema.TeamUnknown;
        var ownDeath = deaths.LastOrDefault(death => death.PlayerId == self);
        var kills = deaths.Where(death => death.KillerId == self && death.PlayerId != self).DistinctBy(death => death.PlayerId).ToArray();
        if (ownDeath is not null)
        {
            if (kills.Length > 0) return FightSchema.Traded;
            // The first edge touching self marks the opening. With no edges, long.MaxValue - 1000
            // keeps first + 1000 from overflowing.
            var first = edges.Where(edge => Involves(edge, self)).Select(edge => edge.TimestampUnixMs).DefaultIfEmpty(long.MaxValue - 1000).Min();
            // The initial opponents are those met within 1000 ms of the first edge.
            var initial = edges.Where(edge => Involves(edge, self) && edge.TimestampUnixMs <= first + 1000).Select(edge => edge.SourceId == self ? edge.TargetId : edge.SourceId).ToHashSet();
            // Any edge after that opening and up to the death with an end that is neither self nor
            // an initial opponent means a team loss. The edge need not involve self. Example:
            // first edge at 5000, initial {7}, an edge from 8 at 6200 returns LostTeam.
            if (edges.Any(edge => edge.TimestampUnixMs > first + 1000 && edge.TimestampUnixMs <= ownDeath.TimestampUnixMs && (edge.SourceId != self && !initial.Contains(edge.SourceId) || edge.TargetId != self && !initial.Contains(edge.TargetId))))
                return FightSchema.LostTeam;
            var attackers = edges.Where(edge => edge.TargetId == self).Select(edge => edge.SourceId).Distinct().ToArray();
            // Two or more attackers that never fought each other give a pairwise loss.
            if (attackers.Length >= 2 && attackers.All(a => attackers.Where(b => b != a).All(b => !Fought(a, b))))
                return FightSchema.LostPairwise;
            return FightSchema.Insufficient;
        }
        if (kills.Length == 0) return FightSchema.NoResult;
        // A victim that had an edge without self before its death makes the win a conflict.
        if (kills.Any(kill => edges.Any(e => e.TimestampUnixMs < kill.TimestampUnixMs && Involves(e, kill.PlayerId) && !Involves(e, self))))
            return FightSchema.WonConflict;
        // With one kill, the result is pairwise when some other source that hit the victim never
        // fought self.
        if (kills.Length == 1)
            return edges.Where(edge => edge.TargetId == kills[0].PlayerId && edge.SourceId != self).Any(edge => !Fought(self, edge.SourceId)) ? FightSchema.WonPairwise : FightSchema.InsufficientPair;
        // Several kills are a team win only when no two victims fought each other.
        return kills.All(a => kills.Where(b => b.PlayerId != a.PlayerId).All(b => !Fought(a.PlayerId, b.PlayerId))) ? FightSchema.WonTeam : FightSchema.WonTeamConflict;
        // An edge in either direction counts as having fought.
        bool Fought(long a, long b) => edges.Any(edge => edge.SourceId == a && edge.TargetId == b || edge.SourceId == b && edge.TargetId == a);
    }

    internal static bool Involves(CombatEdge e, long id) => e.SourceId == id || e.TargetId == id;

    static bool IsHealth(JsonElement root)
    {
        var type = Json.Text(root, FightSchema.EventType);
        return type is FightSchema.HealthUpdate or FightSchema.HealthUpdates;
    }

    /// <summary>
    /// The prefix is compared ignoring case, and a null name is never passive.
    /// </summary>
    static bool IsPassive(string? name) => name?.StartsWith(FightSchema.PassivePrefix, StringComparison.OrdinalIgnoreCase) ?? false;

    static bool IsEffect(string? name) => name?.EndsWith("_BUFF_COMBAT", StringComparison.OrdinalIgnoreCase) ?? false;

    /// <summary>
    /// Here packets is the whole epoch history and changes holds this entity's observation rows.
    /// The loadout comes from the last change at or before the start that has a positive item id.
    /// The name comes from the latest revealed row up to the window end, skipping hidden and
    /// unknown- names, then from the latest change, then from unknown-id. A hidden name is
    /// replaced.
    /// </summary>
    static BuildEvidence BuildFor(FightLog.Row[] packets, FightLog.Row[] changes, long id, long start)
    {
        var observation = changes.LastOrDefault(row => row.At <= start && Json.Array(row.Root, FightSchema.Equipment).Any(item => Json.Long(item, FightSchema.ItemId) > 0));
        var latest = changes.LastOrDefault(row => row.At <= start);
        var revealed = packets.LastOrDefault(row => Json.Text(row.Root, FightSchema.Event) == FightSchema.PlayerRevealed && Json.Long(row.Root, FightSchema.EntityId) == id && Json.Text(row.Root, FightSchema.PlayerName) is { } guild && guild != FightSchema.HiddenPlayerName && !guild.StartsWith("unknown-", StringComparison.Ordinal));
        var name = revealed?.Root is { } revealedRoot ? Json.Text(revealedRoot, FightSchema.PlayerName) : null;
        name ??= latest?.Root is { } latestRoot ? Json.Text(latestRoot, FightSchema.PlayerName) : null;
        name ??= $"unknown-{id}";
        name = name == FightSchema.HiddenPlayerName ? "member-observed-clean" : name;
        var itemPowerRows = packets.Where(row =>
            Json.Text(row.Root, FightSchema.Event) == FightSchema.ObservedItemPower && Json.Long(row.Root, FightSchema.EntityId) == id &&
            Json.Number(row.Root, FightSchema.ItemPower) > 0).ToArray();
        // The latest item power before the start is preferred; failing that, the first reading
        // after it.
        var itemPowerRow = itemPowerRows.LastOrDefault(row => row.At <= start) ?? itemPowerRows.FirstOrDefault();
        var loadout = observation?.Root is { } root ? Json.Array(root, FightSchema.Equipment) : [];
        var observedSlots = loadout.Where(item => Json.Text(item, FightSchema.Slot) is not null).ToDictionary(item => Json.Text(item, FightSchema.Slot)!, item => item);
        var sources = observation is null
            ? new Dictionary<string, EvidenceRef>()
            : observedSlots.Keys.ToDictionary(slot => slot, _ => observation.Evidence);
        // For armor and backpack, a missing or empty slot falls back to the newest earlier change
        // that holds an item there, and that slot's evidence is updated with it.
        foreach (var slot in new[] { FightSchema.Armor, FightSchema.Backpack })
        {
            if (!observedSlots.TryGetValue(slot, out var item) || !HasItem(item))
            {
                var direct = changes.Where(row => row.At <= start).Reverse()
                    .SelectMany(row => Json.Array(row.Root, FightSchema.Equipment).Select(entry => (Item: entry, Row: row)))
                    .FirstOrDefault(value => Json.Text(value.Item, FightSchema.Slot) == slot && HasItem(value.Item));
                // The default tuple's element is not an object, so this detects that nothing was
                // found.
                if (direct.Item.ValueKind == JsonValueKind.Object)
                {
                    observedSlots[slot] = direct.Item;
                    sources[slot] = direct.Row.Evidence;
                }
            }
        }
        // Skills come from the last change before the start with a spell index between 1 and
        // 65534.
        var skillRow = changes.LastOrDefault(row => row.At <= start && Json.Array(row.Root, FightSchema.SelectedSkills).Any(skill => Json.Long(skill, FightSchema.SpellIndex) is > 0 and < 65535));
        var statusRow = packets.LastOrDefault(row => row.At <= start && Json.Text(row.Root, FightSchema.Event) == FightSchema.PlayerStatusState && Json.Long(row.Root, FightSchema.EntityId) == id);
        var skills = skillRow is null ? [] : Json.Array(skillRow.Root, FightSchema.SelectedSkills);
        var itemPower = itemPowerRow is null ? null : Json.Number(itemPowerRow.Root, FightSchema.ItemPower);
        return new(id, name, observation?.Evidence, observedSlots.Values.ToArray(), skills, itemPower, itemPowerRow?.Evidence, statusRow is null ? [] : Json.Array(statusRow.Root, FightSchema.Statuses), sources, skillRow?.Evidence, statusRow?.Evidence);
    }

    /// <summary>
    /// An item counts when it has a positive id or any encoded or internal-name text.
    /// </summary>
    internal static bool HasItem(JsonElement item)
    {
        var id = Json.Long(item, FightSchema.ItemId);
        return id > 0 || Json.Text(item, FightSchema.Encoded) is not null || Json.Text(item, FightSchema.InternalName) is not null;
    }

    /// <summary>
    /// A mutable cast candidate. At is its start time and Last its latest evidence; Sources and
    /// Effects grow as rows are merged.
    /// </summary>
    sealed class Cast
    {
        public long At;
        public long Last;
        public long Caster;
        public long? Target;
        public int? Spell;
        public string? Internal;
        public string? Name;
        public string Origin;
        public bool HasStart;
        public long? Ability;
        public List<EvidenceRef> Sources;
        public List<FightEffect> Effects;
        public double Shield;

        public Cast(FightLog.Row row, long caster, long? target, int? spell, string? internalName, string? name, string origin)
        {
            At = row.At;
            Last = row.At;
            Caster = caster;
            Target = target;
            Spell = spell;
            Internal = internalName;
            Name = name;
            Origin = origin;
            Sources = [row.Evidence];
            Effects = [];
        }

        /// <summary>
        /// Damage and Heal are recomputed from the attached effects on every read.
        /// </summary>
        public double Damage => Effects.Where(effect => effect.Kind == FightSchema.Damage).Sum(effect => effect.Amount);
        public double Heal => Effects.Where(effect => effect.Kind == FightSchema.Heal).Sum(effect => effect.Amount);
    }

    /// <summary>
    /// Matches on the spell index when one is given, otherwise on the internal name with one suffix
    /// stripped, otherwise on the display name. Name comparisons ignore case, and a different index
    /// can still match by name.
    /// </summary>
    static bool SameSpell(Cast cast, int? index, string? internalName, string? name) => index is not null && cast.Spell == index || !string.IsNullOrWhiteSpace(cast.Internal) && string.Equals(StripSuffix(cast.Internal), StripSuffix(internalName), StringComparison.OrdinalIgnoreCase) || !string.IsNullOrWhiteSpace(cast.Name) && string.Equals(cast.Name, name, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The first suffix in list order is removed, so "_BUFF_COMBAT" is tried before "_BUFF".
    /// Example: "FOO_BUFF_COMBAT" becomes "FOO". A blank input returns null.
    /// </summary>
    static string? StripSuffix(string? a) => string.IsNullOrWhiteSpace(a) ? null : new[] { "_DETAIL_BANK", "_BUFF_COMBAT", "_BUFF", "_PASSIVE", "_EM", "_BANK_DETAIL" }.FirstOrDefault(suffix => a.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) is { } suffix ? a[..^suffix.Length] : a;
}
