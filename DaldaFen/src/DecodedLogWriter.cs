/*
 * Decodes captured Photon packets and appends one JSON object per line to a local log. It keeps
 * running state about the local character, other players, the party, the current map, equipment,
 * item power, resources and statuses. It also follows PvP encounters so that it can start and stop
 * a screen recording and build per-fight records. Accept holds the gate lock and runs every
 * decoded entry through a fixed sequence of register passes, then through video tracking and
 * combat output. The one-shot timer also takes that lock, so all state is touched by one thread at
 * a time. Dispose stops any open recording, merges repeated one-on-one rounds, reads the finished
 * log back and writes fight reviews.
 */
using System.Globalization;
using System.Text.Json;
using DaldaFen.FightCore;
using DaldaFen.FragmentVideo;

/// <summary>
/// Writes decoded Photon evidence as local newline-delimited JSON review output.
/// </summary>
sealed class DecodedLogWriter : IDisposable {
    /// <summary>
    /// Length of the window after a death in two places. Damage involving the dead entity is
    /// ignored until it ends. A scheduled video stop fires when it runs out.
    /// </summary>
    private static readonly TimeSpan DeathTolerance = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Serialises Accept, the timer callback, Dispose and the LatestLocalLoadout getter, because
    /// all of them read or change the dictionaries below.
    /// </summary>
    private readonly object gate = new();
    private readonly PhotonRoundTripTracker roundTrip = new();
    /// <summary>
    /// Server-reported average item power, keyed by the 32-character hex GUID from ProtocolGuid.
    /// RememberCharacterGuid replays a cached value here once that GUID is mapped to an entity.
    /// </summary>
    private readonly Dictionary<string, double> itemPowerByGuid = new(StringComparer.Ordinal);
    private readonly LocalItemPowerTracker localItemPower = new();
    private readonly LocalEquipmentState localEquipment = new();
    private readonly DestinyItemPowerState localDestiny = new();
    /// <summary>
    /// Set by anything that can change the local item power estimate. UpdateEstimatedLocalItemPower
    /// recomputes only while it is set and clears it when it does.
    /// </summary>
    private bool localIpDirty = true;
    /// <summary>
    /// Maps a hex GUID to an entity id. RememberCharacterGuid keeps at most one GUID per entity,
    /// and the map is cleared whenever the cluster changes.
    /// </summary>
    private readonly Dictionary<string, long> entityByGuid = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds exactly ten object ids per inspected GUID, one for each equipment slot, as required by
    /// TryInspectionObjectIds. EquipmentQuality reads them by slot position.
    /// </summary>
    private readonly Dictionary<string, long[]> inspectedEquipmentObjects = new(StringComparer.Ordinal);
    /// <summary>
    /// The last quality signature written per entity. RefreshEquipmentQualities writes
    /// player_observed again only when the current signature differs from this.
    /// </summary>
    private readonly Dictionary<long, string> emittedQualitySignatures = [];
    private readonly HashSet<string> partyRoster = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string?> partyNames = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps entity ids to names. Combat, status, resource and mount output is written only for
    /// entities in this map, so it limits the log to known players.
    /// </summary>
    private readonly Dictionary<long, string> players = new();
    private readonly Dictionary<long, int[]> playerEquipment = new();
    private readonly Dictionary<long, int[]> playerSelectedSkills = new();
    private readonly Dictionary<long, CharacterResourceState> playerResources = new();
    private readonly Dictionary<long, string> playerResourceSources = new();
    /// <summary>
    /// The last full resource state written per entity. WritePlayerResources uses it to skip a
    /// non-sparse write that would repeat it.
    /// </summary>
    private readonly Dictionary<long, CharacterResourceState> emittedPlayerResources = new();
    private readonly Dictionary<long, int[]> playerStatuses = new();
    /// <summary>
    /// When each entity's status list last arrived. RegisterMapContext uses it to accept a status
    /// update only if it came within 5000 ms of a map change.
    /// </summary>
    private readonly Dictionary<long, long> playerStatusUpdatedAtUnixMs = new();
    private readonly Dictionary<long, int[]> emittedPlayerStatuses = new();
    /// <summary>
    /// Entities that already have a player_observed line. Later character frames for them only
    /// refresh resources.
    /// </summary>
    private readonly HashSet<long> announcedPlayers = new();
    private readonly StreamWriter writer;
    private readonly string logPath;
    private readonly JsonSerializerOptions json;
    private readonly SpellCatalog spells;
    private readonly ItemCatalog items;
    private readonly MapCatalog maps;
    private readonly string? pvpVideoOutputDirectory;
    private readonly bool replayMode;
    /// <summary>
    /// Hostile entities in the current encounter. When RemoveEnemy empties it, a delayed video stop
    /// is scheduled.
    /// </summary>
    private readonly HashSet<long> enemyPlayers = new();
    /// <summary>
    /// For each entity, the time until which it counts as defeated. ResolveExpiredEnemyLeavesAt
    /// removes entries whose time has passed.
    /// </summary>
    private readonly Dictionary<long, DateTimeOffset> defeatedUntil = new();
    private readonly CombatStateTracker combatStates = new();
    private readonly List<PvpVideoRecord> pvpVideoRecords = new();
    private readonly Dictionary<string, MapContext> resolvedDynamicMaps = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One-shot timer that is re-armed by ScheduleEnemyLeaveTimer for the next deadline. It is
    /// never armed in replay mode, where capture times drive expiry instead.
    /// </summary>
    private readonly Timer enemyLeaveTimer;
    private CorruptedFinish corruptedFinish = new();
    /// <summary>
    /// When each hostile-flagged, non-team character was first seen, in Unix ms. VideoLeadStart and
    /// EarliestHostileVideoStart read it.
    /// </summary>
    private readonly Dictionary<long, long> hostileSeenAt = new();
    /// <summary>
    /// The first-seen time and name of each non-team character seen in outgoing rows. An entry is
    /// restarted when the name changes or the entry is older than UnflaggedVideoLeadMs.
    /// </summary>
    private readonly Dictionary<long, (long FirstSeen, string Name)> videoIntroductions = new();
    /// <summary>
    /// The capture time of the last row that decoded to anything. In replay mode, Dispose uses it
    /// as the stop time because wall-clock time would not match the replayed captures.
    /// </summary>
    private DateTimeOffset lastCapturedAt;
    private long? localPlayerId;
    private string? localPlayerName;
    private string? localPlayerGuid;
    private LocalPlayerLoadout? latestLocalLoadout;
    private MapContext? currentMap;
    /// <summary>
    /// Incremented on each cluster change. CanMerge requires equal epochs, so rounds from separate
    /// visits to the same cluster stay separate.
    /// </summary>
    private long mapEpoch;
    private long? currentMapStartedAtUnixMs;
    private ScreenVideoRecorder? pvpVideo;
    private PvpVideoRecord? activePvpVideoRecord;
    /// <summary>
    /// A character first seen up to 30 000 ms before the first damage can pull the video lead start
    /// earlier. The same limit decides when an introduction is restarted.
    /// </summary>
    internal const long UnflaggedVideoLeadMs = 30_000;
    /// <summary>
    /// In predictive mode, a round is merged with the previous one only if it starts within 45 s of
    /// the previous round's end.
    /// </summary>
    private static readonly TimeSpan PredictiveReengageGap = TimeSpan.FromSeconds(45);
    private bool loginWritten;
    private bool disposed;
    private long events;
    private readonly bool predictiveVideo;
    /// <summary>
    /// Together with videoResultAt, gives the end of the damage span written to VideoRounds. The
    /// result time is used before the last-damage time, and both are cleared when a video stops.
    /// </summary>
    private long? videoLastDamageAt;
    private long? videoResultAt;

    public DecodedLogWriter(string path, JsonSerializerOptions json, SpellCatalog spells, ItemCatalog items, MapCatalog maps, string? pvpVideoOutputDirectory, bool replayMode = false, bool predictiveVideo = false) {
        logPath = path;
        // The path is made full first, so a bare file name resolves its directory against the
        // current directory.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The file is opened for append and shared for reading and writing, so other tools can
        // read it during capture. AutoFlush puts each record on disk as soon as it is written.
        writer = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
        this.json = json;
        this.spells = spells;
        this.items = items;
        this.maps = maps;
        this.pvpVideoOutputDirectory = pvpVideoOutputDirectory;
        this.replayMode = replayMode;
        this.predictiveVideo = predictiveVideo;
        // The schema header is written only into an empty file, so later sessions appended to the
        // same log do not repeat it.
        if (writer.BaseStream.Length == 0) {
            writer.WriteLine(JsonSerializer.Serialize(new { format = "albion-smart-pvp.processed-log/v1", type = "schema", schemaVersion = ProcessedLogSchema.Version }, json));
        }
        // Both due time and period are infinite, so the timer is created disarmed and fires only
        // after ScheduleEnemyLeaveTimer sets a due time.
        enemyLeaveTimer = new Timer(_ => ResolveExpiredEnemyLeaves(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Derived by appending a fixed suffix to the log path.
    /// </summary>
    public string ReviewPath => logPath + ".pvp-review.json";
    public IReadOnlyList<PvpVideoRecord> PvpVideoRecords => pvpVideoRecords;
    public LocalPlayerLoadout? LatestLocalLoadout {
        get {
            lock (gate) return latestLocalLoadout;
        }
    }
    internal Action<long>? PassiveVideoStarted { get; set; }
    internal Action<VideoRoundGroup>? PassiveVideoEnded { get; set; }

    /// <summary>
    /// Returns the earliest first-seen time among hostile entries that are not in the team, or null
    /// when there are none, because Min over an empty sequence of nullable values is null.
    /// </summary>
    internal long? EarliestHostileVideoStart() {
        lock (gate) {
            var friendly = TeamEntityIds();
            return hostileSeenAt
                .Where(kv => !friendly.Contains(kv.Key))
                .Select(kv => (long?)kv.Value)
                .Min();
        }
    }

    /// <summary>
    /// Callers can pass entries they have already decoded so that decoding is not repeated. The
    /// payload is still base64-decoded for round-trip tracking. The passes run in a fixed order:
    /// joins and the map first, so later passes see the current local player and map; equipment
    /// state before item power; identity before the login line; and video tracking before combat
    /// lines.
    /// </summary>
    public void Accept(Evidence row, IReadOnlyList<Decoded>? decodedEntries = null) {
        var decoded = decodedEntries is null
            ? PhotonEvents.Decode(Convert.FromBase64String(row.PayloadBase64)).ToArray()
            : decodedEntries.ToArray();
        lock (gate) {
            // Round-trip timing observes every row, including rows that decode to nothing, before
            // the early return.
            roundTrip.Observe(row, Convert.FromBase64String(row.PayloadBase64));
            if (decoded.Length == 0) return;
            lastCapturedAt = row.CapturedAt;
            if (replayMode) ResolveExpiredEnemyLeavesAt(row.CapturedAt);
            foreach (var entry in decoded) RegisterJoin(row, entry);
            foreach (var entry in decoded) RegisterMapContext(row, entry);
            // For outgoing join entries, the GUID under key "3" is bound to the joined entity
            // before party processing, so WritePartyState can already resolve that member's entity
            // id.
            foreach (var entry in decoded)
                if (row.Direction == PacketDirection.Out && PhotonEvents.TryJoinIdentity(entry, out var observedPlayerId, out _)
                    && ProtocolGuid(entry.P.GetValueOrDefault("3")) is { } observedGuid)
                    RememberCharacterGuid(row, observedPlayerId, observedGuid);
            foreach (var entry in decoded) RegisterParty(row, entry);
            foreach (var entry in decoded) RegisterCharacter(row, entry);
            foreach (var entry in decoded) RegisterCharacterEquipment(row, entry);
            foreach (var entry in decoded) RegisterLocalPlayer(row, entry);
            foreach (var entry in decoded) RegisterEquipmentItemState(row, entry);
            // Local equipment state is taken only from outgoing rows. Any change marks quality
            // bindings for refresh.
            if (row.Direction == PacketDirection.Out)
                foreach (var entry in decoded)
                    if (localEquipment.Observe(entry)) equipmentQualityDirty = true;
            foreach (var entry in decoded)
                if (row.Direction == PacketDirection.Out && localDestiny.Observe(entry, localPlayerId, items.Destiny)) localIpDirty = true;
            // Runs before RegisterItemPower. A server item power value that arrives in this same
            // row is then stored after the equipment-change reset instead of being wiped by it.
            InvalidateChangedLocalEquipment();
            foreach (var entry in decoded) RegisterItemPower(row, entry);
            RefreshEquipmentQualities(row);
            foreach (var entry in decoded) RegisterKillLogItemPower(row, entry);
            // Runs after the item power and kill-log passes. A server value seen in this row then
            // sets localServerPower first and suppresses the calculated line.
            UpdateEstimatedLocalItemPower(row);
            foreach (var entry in decoded) WriteMountResource(row, entry);
            foreach (var entry in decoded) RegisterCharacterResources(row, entry);
            foreach (var entry in decoded) RegisterCharacterStatuses(row, entry);
            foreach (var entry in decoded) RegisterKnightfallParent(row, entry);
            foreach (var entry in decoded) RegisterDeathIdentityReveal(row, entry);
            WriteLoginIfReady(row);
            foreach (var entry in decoded) TrackPvpVideo(row, entry);
            foreach (var entry in decoded) WriteCombat(row, entry);
            ResolveExpiredEnemyLeavesAt(row.CapturedAt);
        }
    }

    /// <summary>
    /// Resolves a map from the entry and writes a map_context line only when the resolved value
    /// differs from the current one. Only a change of cluster index resets per-world state;
    /// same-cluster refinements keep it.
    /// </summary>
    private void RegisterMapContext(Evidence row, Decoded entry) {
        if (!maps.TryResolve(entry, out var resolved)) return;
        var previousBeforeCorrection = currentMap;
        // Within the same cluster, a known red, black or open-world zone is not replaced by an
        // unknown or city reading. Tier, world type and map file fall back to the current values
        // when the new reading lacks them.
        if (currentMap is not null &&
            string.Equals(currentMap.ClusterIndex, resolved.ClusterIndex, StringComparison.OrdinalIgnoreCase)) {
            if ((currentMap.Zone is MapContext.RedZone or MapContext.BlackZone or MapContext.OpenWorld) &&
                resolved.Zone is MapContext.Unknown or MapContext.CityZone)
                resolved = resolved with { Zone = currentMap.Zone, Tier = resolved.Tier ?? currentMap.Tier, WorldType = resolved.WorldType ?? currentMap.WorldType, MapFile = resolved.MapFile ?? currentMap.MapFile };
        }
        // An IPVP cluster with an unknown zone, entered from a different cluster, takes its zone
        // from the previous map. For example, coming from a red zone it becomes RedZone; coming
        // from a black zone or from no map it becomes OpenWorld.
        if (resolved.ClusterIndex.Contains("IPVP", StringComparison.OrdinalIgnoreCase) && resolved.Zone == MapContext.Unknown)
            if (!string.Equals(previousBeforeCorrection?.ClusterIndex, resolved.ClusterIndex, StringComparison.OrdinalIgnoreCase))
                resolved = resolved with { Zone = previousBeforeCorrection?.Zone == MapContext.RedZone ? MapContext.RedZone : MapContext.OpenWorld };
        // MapContext is compared by value here, so a repeated identical reading writes nothing.
        if (currentMap == resolved) return;
        var previousMap = currentMap;
        // Leaving a cluster closes any open recording and clears encounter, GUID, inspection and
        // item power caches. The local GUID's cached server power is removed so that it is not
        // reported on the new map.
        if (previousMap is not null && !string.Equals(previousMap.ClusterIndex, resolved.ClusterIndex, StringComparison.OrdinalIgnoreCase)) {
            StopPvpVideo("region changed", row.CapturedAt);
            mapEpoch++;
            hostileSeenAt.Clear();
            videoIntroductions.Clear();
            defeatedUntil.Clear();
            combatStates.ResetWorld();
            localItemPower.ResetWorld();
            localEquipment.ResetWorld();
            localIpDirty = true;
            lastCalculatedIpSignature = null;
            localServerPower = null;
            emittedLocalItemPower = null;
            if (localPlayerGuid is not null) itemPowerByGuid.Remove(localPlayerGuid);
            entityByGuid.Clear();
            inspectedEquipmentObjects.Clear();
            emittedQualitySignatures.Clear();
        }
        currentMap = resolved;
        localIpDirty = true;
        // Restarted on every accepted map update, including refinements. ResolveInstanceZone only
        // acts within 5000 ms of this time.
        currentMapStartedAtUnixMs = row.TimestampUnixMs;
        RememberResolvedDynamicMap(resolved);
        // A response entry is labelled "pot" and anything else "photon-clusterinfo".
        WriteMapContext(row, resolved, entry.Kind == "response" ? "pot" : "photon-clusterinfo");
        // A local status update may arrive just before the map context. If one was seen within
        // 5000 ms of this row, the zone check runs again against the new map.
        if (localPlayerId is { } localId && playerStatuses.TryGetValue(localId, out var localStatuses)
            && playerStatusUpdatedAtUnixMs.TryGetValue(localId, out var observedAt)
            && Math.Abs(row.TimestampUnixMs - observedAt) <= 5000)
            ResolveInstanceZone(row, new CharacterStatusState(localId, localStatuses));
    }

    /// <summary>
    /// Writes one map_context line. The cluster field is always the literal "redacted", while
    /// clusterIndex carries the resolved index.
    /// </summary>
    private void WriteMapContext(Evidence row, MapContext next, string source) {
        writer.WriteLine(JsonSerializer.Serialize(new {
            type = "map_context", capturedAt = row.CapturedAt, timestampUnixMs = row.TimestampUnixMs,
            clusterIndex = next.ClusterIndex, mapName = next.MapName, tier = next.Tier, zone = next.Zone,
            worldType = next.WorldType, mapFile = next.MapFile, cluster = "redacted", observationSource = source
        }, json));
        Interlocked.Increment(ref events);
        Console.Error.WriteLine($"[lorrario] zone={next.Zone} map={next.MapName} tier={next.Tier?.ToString() ?? "unknown"} cluster={next.ClusterIndex}");
    }

    /// <summary>
    /// A join naming a character other than the known local one means the local character changed.
    /// Character-scoped equipment, item power, loadout and inspection caches are then reset before
    /// the new identity is bound.
    /// </summary>
    private void RegisterJoin(Evidence row, Decoded entry) {
        if (PhotonEvents.TryJoinIdentity(entry, out var playerId, out var name)) {
            if (localPlayerName is not null && !string.Equals(localPlayerName, name, StringComparison.Ordinal)) {
                localDestiny.ResetCharacter();
                localItemPower.ResetWorld();
                localEquipment.ResetWorld();
                lastLocalIpEquipment = null;
                localServerPower = null;
                lastCalculatedIpSignature = null;
                latestLocalLoadout = null;
                playerEquipment.Clear();
                inspectedEquipmentObjects.Clear();
                emittedQualitySignatures.Clear();
                itemPowerByGuid.Clear();
                emittedLocalItemPower = null;
            }
            localIpDirty = true;
            localPlayerName = name;
            // A valid 16-byte GUID under key "3" becomes the local GUID and immediately replays
            // any cached server item power for it.
            if (entry.P.TryGetValue("3", out var joinedGuid) && ProtocolGuid(joinedGuid) is { } guid) {
                localPlayerGuid = guid;
                EmitLocalItemPower();
            }
            RebindLocalPlayer(row, playerId, name!, "pot");
            if (localPlayerGuid is not null) RememberCharacterGuid(row, playerId, localPlayerGuid);
        }
    }

    /// <summary>
    /// Handles party events 231 to 236, all of which carry a party id under key "0". Code 232
    /// clears the party only when its id matches the current one. For the other codes, a different
    /// id first resets the roster and names to start a new party.
    /// </summary>
    private void RegisterParty(Evidence row, Decoded entry) {
        if (entry.Code is not (231 or 232 or 233 or 234 or 235 or 236) || !Long(entry, "0", out var candidatePartyId)) return;
        if (entry.Code == 232) {
            if (partyId != candidatePartyId) return;
            partyId = null;
            partyRoster.Clear();
            partyNames.Clear();
            partyLeaderGuid = null;
            WritePartyState(row, entry.Code);
            return;
        }
        if (partyId != candidatePartyId) {
            partyId = candidatePartyId;
            partyRoster.Clear();
            partyNames.Clear();
            partyLeaderGuid = null;
        }

        if (entry.Code == 231) {
            var guids = entry.P.GetValueOrDefault("4") as IEnumerable<object>;
            // Names are matched to GUIDs by position. The index advances even when a GUID fails to
            // parse, so later names stay aligned with their GUIDs.
            var names = entry.P.GetValueOrDefault("5") as IEnumerable<object> is { } rawNames ? rawNames.Select(value => value?.ToString()).ToArray() : [];
            if (guids is not null) {
                partyRoster.Clear();
                var index = 0;
                foreach (var value in guids) {
                    if (ProtocolGuid(value) is { } guid) {
                        partyRoster.Add(guid);
                        if (index < names.Length && !string.IsNullOrWhiteSpace(names[index])) partyNames[guid] = names[index];
                    }
                    index++;
                }
            }
        } else if (entry.Code == 233 && entry.P.TryGetValue("3", out var joined) && ProtocolGuid(joined) is { } joinedGuid) {
            partyRoster.Add(joinedGuid);
            if (entry.P.GetValueOrDefault("1") is string joinedName && !string.IsNullOrWhiteSpace(joinedName)) partyNames[joinedGuid] = joinedName;
        } else if (entry.Code == 234 && entry.P.TryGetValue("3", out var rawRemaining) && rawRemaining is IEnumerable<object> remainingValues) {
            try {
                var bytes = remainingValues.Select(value => Convert.ToByte(value, CultureInfo.InvariantCulture)).ToArray();
                if (bytes.Length > 0 && bytes.Length % 16 == 0) {
                    partyRoster.Clear();
                    for (var offset = 0; offset < bytes.Length; offset += 16) partyRoster.Add(Convert.ToHexString(bytes, offset, 16));
                }
            } catch (Exception ex) when (ex is FormatException or OverflowException) {
                return;
            }
        } else if (entry.Code == 235 && entry.P.TryGetValue("3", out var left) && ProtocolGuid(left) is { } leftGuid) {
            partyRoster.Remove(leftGuid);
            partyNames.Remove(leftGuid);
        } else if (entry.Code == 236 && entry.P.TryGetValue("3", out var raw)) partyLeaderGuid = ProtocolGuid(raw);

        // Every path that reaches here writes party state, including a 231 entry without a GUID
        // list and branches whose key was missing.
        WritePartyState(row, entry.Code);
    }

    /// <summary>
    /// Members are sorted by GUID so the output order is stable. A member's entityId is null until
    /// its GUID is mapped. Team members found while a video record is open are added to its allies,
    /// except the local player.
    /// </summary>
    private void WritePartyState(Evidence row, ushort sourceCode) {
        var members = partyRoster.OrderBy(guid => guid, StringComparer.Ordinal).Select(guid => new {
            networkId = guid,
            observedName = partyNames.GetValueOrDefault(guid),
            entityId = entityByGuid.TryGetValue(guid, out var entity) ? entity : (long?)null,
            leader = guid == partyLeaderGuid
        }).ToArray();
        writer.WriteLine(JsonSerializer.Serialize(new { type = "party_state", capturedAt = row.CapturedAt, timestampUnixMs = row.TimestampUnixMs, partyId, leaderNetworkId = partyLeaderGuid, players = members, observationSource = $"photon-event{sourceCode}" }, json));
        Interlocked.Increment(ref events);
        if (activePvpVideoRecord is not null)
            foreach (var id in TeamEntityIds().Where(id => id != localPlayerId && !activePvpVideoRecord.AllyEntityIds.Contains(id)))
                activePvpVideoRecord.AllyEntityIds.Add(id);
    }

    /// <summary>
    /// Returns the local entity id plus the mapped entities of party members. Party members count
    /// only if the local GUID is itself in the roster. With no local id and no party, the set is
    /// empty.
    /// </summary>
    private HashSet<long> TeamEntityIds() {
        var result = new HashSet<long>();
        if (localPlayerId is { } id) result.Add(id);
        if (localPlayerGuid is null || !partyRoster.Contains(localPlayerGuid)) return result;
        foreach (var guid in partyRoster)
            if (entityByGuid.TryGetValue(guid, out var entity)) result.Add(entity);
        return result;
    }

    /// <summary>
    /// Writes knockdown, death and identity-change lines from a single entry. Reveals are collected
    /// first, so event 164 can take the killer's name and entity from them.
    /// </summary>
    private void RegisterDeathIdentityReveal(Evidence row, Decoded entry) {
        var reveals = PhotonEvents.DeathIdentityReveals(entry).ToArray();
        if (row.Direction == PacketDirection.Out && IsYellowCorruptedKnockdown(entry, out var corruptedVictim, out var corruptedAttacker)) {
            WriteKnockdown(row, corruptedVictim, corruptedAttacker, "corrupted-ipvp-knockdown");
        }
        // Event 165 for a known victim under key "3" records a knockdown. The caster comes from
        // key "2" and may be null.
        if (entry.Kind == "event" && entry.Code == 165
            && Long(entry, "3", out var ragdollVictim) && players.ContainsKey(ragdollVictim))
            WriteKnockdown(row, ragdollVictim, Long(entry.P, "2"), "corrupted-death-start");
        // Event 164 with a positive victim writes combat_death. The killer reveal's name and
        // entity are used first; otherwise the known player name and key "2".
        if (entry.Kind == "event" && entry.Code == 164 && Long(entry, "3", out var revealedVictim) && revealedVictim > 0) {
            var revealed = reveals.FirstOrDefault(reveal => reveal.Role == "killer");
            writer.WriteLine(JsonSerializer.Serialize(new {
                type = "combat_death", capturedAt = row.CapturedAt, timestampUnixMs = row.TimestampUnixMs, entityId = revealedVictim,
                targetName = revealed?.PlayerName ?? players.GetValueOrDefault(revealedVictim), casterId = revealed?.RelatedEntityId ?? Long(entry.P, "2"),
                observationSource = "photon-death-completion", eventName = "photon-event164"
            }, json));
            Interlocked.Increment(ref events);
        }
        // A reveal updates the players map and is logged only when the name differs from the
        // stored one. A repeated reveal with the same name writes nothing.
        foreach (var reveal in reveals) {
            var previous = players.GetValueOrDefault(reveal.EntityId);
            if (string.Equals(previous, reveal.PlayerName, StringComparison.Ordinal)) continue;
            players[reveal.EntityId] = reveal.PlayerName;
            writer.WriteLine(JsonSerializer.Serialize(new {
                type = "player_revealed", capturedAt = row.CapturedAt, timestampUnixMs = row.TimestampUnixMs,
                entityId = reveal.EntityId, playerName = reveal.PlayerName, replacedPlayerName = previous,
                relatedEntityId = reveal.RelatedEntityId, role = reveal.Role, observationSource = PhotonEvents.Label(entry.Code)
            }, json));
            Interlocked.Increment(ref events);
            Console.Error.WriteLine($"[lorrario] player_revealed entity={reveal.EntityId} name={previous ?? "<unknown>"} -> {reveal.PlayerName}; role={reveal.Role}; source={PhotonEvents.Label(entry.Code)}");
        }
    }

    /// <summary>
    /// True only for event 166 on a black-zone IPVP map, where key "0" and key "1" both hold the
    /// same positive victim and key "4" holds a different positive attacker. Both victim and
    /// attacker must be the local player or known players. The out values are meaningful only when
    /// the method returns true.
    /// </summary>
    private bool IsYellowCorruptedKnockdown(Decoded entry, out long victim, out long attacker) {
        victim = attacker = 0;
        if (entry.Kind != "event" || entry.Code != 166 || currentMap is not { Zone: MapContext.BlackZone } map || !map.ClusterIndex.StartsWith("IPVP", StringComparison.OrdinalIgnoreCase)
            || !Long(entry, "0", out victim) || victim <= 0 || !Long(entry, "1", out var notifiedPlayer) || notifiedPlayer != victim
            || !Long(entry, "4", out attacker) || attacker <= 0 || attacker == victim) return false;
        return (victim == localPlayerId || players.ContainsKey(victim))
            && (attacker == localPlayerId || players.ContainsKey(attacker));
    }

    private void WriteKnockdown(Evidence row, long victim, long? attacker, string source) {
        writer.WriteLine(JsonSerializer.Serialize(new {
            type = "combat_downed", capturedAt = row.CapturedAt, timestampUnixMs = row.TimestampUnixMs,
            entityId = victim, targetName = players.GetValueOrDefault(victim), casterId = attacker, observationSource = source
        }, json));
        Interlocked.Increment(ref events);
    }

    /// <summary>
    /// Event 7 packs several health changes into parallel arrays, so HealthUpdates expands it into
    /// one combat_event per index. The other listed codes map directly through Fields.
    /// </summary>
    private void WriteCombat(Evidence row, Decoded entry) {
        if (entry.Code == 7) {
            foreach (var (batchEntry, fields, spellIndexValue) in HealthUpdates(entry))
                WriteCombatEvent(row, batchEntry, fields, spellIndexValue);
            return;
        }
        if (entry.Code is not (6 or 8 or 9 or 14 or 18 or 19 or 21 or 22)) return;
        WriteCombatEvent(row, entry, Fields(entry), SpellIndex(entry));
    }

    /// <summary>
    /// The caster and affected ids fall back to the numbered field names used by codes 14, 18, 19,
    /// 21 and 22. The line is written only if at least one side is a known player.
    /// </summary>
    private void WriteCombatEvent(Evidence row, Decoded entry, Dictionary<string, object?> fields, int? spellIndex) {
        var attacker = Long(fields, "CasterId") ?? Long(fields, "CasterId1");
        var affected = Long(fields, "AffectedId") ?? Long(fields, "AffectedId1");
        if ((attacker is not { } attackerId || !players.ContainsKey(attackerId))
            && (affected is not { } affectedId || !players.ContainsKey(affectedId))) return;
        var spell = spellIndex is { } id ? spells.Find(id) : null;
        writer.WriteLine(JsonSerializer.Serialize(new {
            type = "combat_event", capturedAt = row.CapturedAt, timestampUnixMs = row.TimestampUnixMs,
            eventCode = entry.Code, eventName = PhotonEvents.Label(entry.Code), fields,
            spellIndex, internalName = spell?.InternalName, spellEnglishName = spell?.EnglishName,
            spellNameResolution = spell?.NameResolution, spellEnglishDescription = spell?.EnglishDescription,
            photonRoundTripMs = roundTrip.Estimate(row), photonRoundTripSource = roundTrip.EstimateSource(row),
            unsupportedProcessingSource = (object?)null, sourceEvent = entry.Code
        }, json));
        Interlocked.Increment(ref events);

        // A code 6 change that leaves a known victim at zero or below also writes a combat_death
        // naming the caster.
        if (entry.Code is 6 && affected is { } victim && fields.TryGetValue("NewHealth", out var remainderText)
            && double.TryParse(remainderText?.ToString(), out var remainder) && remainder <= 0 && players.ContainsKey(victim)) {
            writer.WriteLine(JsonSerializer.Serialize(new {
                type = "combat_death", capturedAt = row.CapturedAt, timestampUnixMs = row.TimestampUnixMs,
                entityId = victim, targetName = players[victim], casterId = attacker, observationSource = "photon-death-completion"
            }, json));
            Interlocked.Increment(ref events);
        }
    }

    /// <summary>
    /// Zips arrays under keys 1, 2, 4, 5, 6 and 7 by index, and uses the length of the longest
    /// array as the row count. Shorter arrays simply leave their field out. For example, three
    /// changes and two causers give three rows, and the third has no CasterId.
    /// </summary>
    private static IEnumerable<(Decoded Entry, Dictionary<string, object?> Fields, int? SpellIndex)> HealthUpdates(Decoded entry) {
        if (entry.Code != 7 || !Long(entry, "0", out var affected)) yield break;
        var changes = Values(entry, "1"); var newHealth = Values(entry, "2"); var effectTypes = Values(entry, "4");
        var effectOrigins = Values(entry, "5"); var causers = Values(entry, "6"); var spells = Values(entry, "7");
        var count = new[] { changes.Count, newHealth.Count, effectTypes.Count, effectOrigins.Count, causers.Count, spells.Count }.Max();
        for (var index = 0; index < count; index++) {
            var fields = new Dictionary<string, object?> { ["AffectedId"] = affected };
            Add(fields, "Change", changes, index); Add(fields, "NewHealth", newHealth, index);
            Add(fields, "EffectType", effectTypes, index); Add(fields, "CasterType", effectOrigins, index);
            Add(fields, "CasterId", causers, index); Add(fields, "SpellIndex", spells, index);
            var spell = Integer(spells.ElementAtOrDefault(index));
            yield return (entry, fields, spell);
        }
    }
    /// <summary>
    /// A missing key or a value that is not a sequence gives an empty list, which contributes
    /// nothing to the row count.
    /// </summary>
    private static IReadOnlyList<object?> Values(Decoded entry, string key) => entry.P.TryGetValue(key, out var value) && value is IEnumerable<object?> values ? values.ToList() : [];
    private static void Add(Dictionary<string, object?> fields, string name, IReadOnlyList<object?> values, int index) { if (index < values.Count) fields[name] = values[index]; }
    /// <summary>
    /// Parses the value's text form. On any failure it returns false and sets the value to 0.
    /// </summary>
    private static bool Long(Decoded entry, string key, out long value) { value = 0; return entry.P.TryGetValue(key, out var raw) && raw is not null && long.TryParse(raw.ToString(), out value); }
    private static long? Long(Dictionary<string, object?> values, string key) => values.TryGetValue(key, out var raw) && raw is not null && long.TryParse(raw.ToString(), out var value) ? value : null;
    private static int? Integer(object? value) => value is not null && int.TryParse(value.ToString(), out var result) ? result : null;

    /// <summary>
    /// The timer is disposed outside the lock, and the disposed flag stops any callback that is
    /// already waiting for the lock. The writer is closed before merging and before the log is read
    /// back. Reviews are built only for records that have both an end time and a local entity, and
    /// any failure is logged instead of thrown.
    /// </summary>
    public void Dispose() {
        enemyLeaveTimer.Dispose();
        lock (gate) {
            disposed = true;
            if (activePvpVideoRecord is not null) StopPvpVideo("capture stopped", replayMode ? lastCapturedAt : DateTimeOffset.UtcNow);
            writer.Dispose();
            MergePvpRounds();
        }
        Console.Error.WriteLine($"[lorrario] wrote {events} event/death/identity/party record(s)");
        try {
            var log = FightLog.ReadFile(logPath);
            var reviews = pvpVideoRecords.Where(fight => fight.EndedAtUnixMs is not null && fight.LocalEntityId is not null)
                .Select(fight => FightReviewEngine.Build(log, new FightWindow(fight.StartedAtUnixMs, fight.EndedAtUnixMs!.Value,
                    fight.LocalEntityId!.Value, fight.AllyEntityIds.ToArray(), fight.CompletionReason ?? "unknown")))
                .ToArray();
            FightReviewArchive.Write(logPath, reviews);
        } catch (Exception ex) { Console.Error.WriteLine($"[lorrario] post-fight analysis failed: {ex}"); }
    }

    /// <summary>
    /// Goes through records in start order. Each record's own video becomes a segment, labelled by
    /// whether a first-frame time is known. A mergeable record folds into the previous merged one,
    /// taking its end, reason, segments and video rounds. Because the reason is carried over, a
    /// chain of repeated rounds keeps merging.
    /// </summary>
    private void MergePvpRounds() {
        var merged = new List<PvpVideoRecord>();
        foreach (var round in pvpVideoRecords.OrderBy(fight => fight.StartedAtUnixMs)) {
            if (!string.IsNullOrWhiteSpace(round.Path) && round.EndedAtUnixMs is { } roundEnd)
                round.Segments.Add(new(round.Path, round.VideoStartedAtUnixMs ?? round.StartedAtUnixMs, roundEnd,
                    round.VideoStartedAtUnixMs is null ? "pre-video-observation-window" : "started-with-event"));
            var previous = merged.LastOrDefault();
            if (previous is not null && CanMerge(previous, round)) {
                previous.EndedAtUnixMs = round.EndedAtUnixMs;
                previous.CompletionReason = round.CompletionReason;
                previous.Segments.AddRange(round.Segments);
                previous.VideoRounds.AddRange(round.VideoRounds);
            } else merged.Add(round);
        }
        pvpVideoRecords.Clear();
        pvpVideoRecords.AddRange(merged);
    }

    /// <summary>
    /// Merges only repeated one-on-one rounds: no allies on either side, the same single enemy, the
    /// same local entity, the same map epoch and a non-empty, equal cluster index. The previous
    /// round must have ended because all hostiles died. In predictive mode, if the previous round
    /// ended at 100 000, a round starting at 145 000 merges and one starting at 150 000 does not.
    /// </summary>
    private bool CanMerge(PvpVideoRecord previous, PvpVideoRecord round) =>
        previous.CompletionReason == "all hostile players player-died" &&
        (!predictiveVideo || (previous.EndedAtUnixMs is { } ended && round.StartedAtUnixMs <= ended + (long)PredictiveReengageGap.TotalMilliseconds)) &&
        previous.LocalEntityId is > 0 &&
        previous.LocalEntityId == round.LocalEntityId &&
        previous.AllyEntityIds.Count == 0 &&
        round.AllyEntityIds.Count == 0 &&
        previous.EnemyEntityIds.Count == 1 &&
        round.EnemyEntityIds.Count == 1 &&
        previous.EnemyEntityIds[0] == round.EnemyEntityIds[0] &&
        previous.MapEpoch == round.MapEpoch &&
        previous.MapContext is { ClusterIndex.Length: > 0 } &&
        string.Equals(previous.MapContext.ClusterIndex, round.MapContext?.ClusterIndex, StringComparison.Ordinal);
    /// <summary>
    /// Writes combat_state for known players. The rest needs a bound local player, because every
    /// video decision is made from the local player's point of view.
    /// </summary>
    private void TrackPvpVideo(Evidence row, Decoded entry) {
        if (CombatStateTracker.TryDecode(entry, out var combatState) && players.TryGetValue(combatState.EntityId, out var observedName)) {
            writer.WriteLine(JsonSerializer.Serialize(new {
                type = "combat_state", capturedAt = row.CapturedAt, timestampUnixMs = row.TimestampUnixMs,
                entityId = combatState.EntityId, playerName = observedName, inActiveCombat = combatState.InActiveCombat,
                inPassiveCombat = combatState.InPassiveCombat, sourceEvent = combatState.SourceCode
            }, json));
            Interlocked.Increment(ref events);
        }
        if (localPlayerId is not { } localId) return;
        // In an open one-on-one round, event 19 casting the knockdown spell by either fighter,
        // once corruptedFinish confirms it, marks the finished entity as defeated and schedules
        // the stop.
        if (entry.Kind == "event" && entry.Code == 19 && activePvpVideoRecord is { EnemyEntityIds.Count: 1, AllyEntityIds.Count: 0 } finishingRound
            && Long(entry, "0", out var finisher) && (finisher == localId || finisher == finishingRound.EnemyEntityIds[0])
            && SpellIndex(entry) is { } finishingSpell && spells.Find(finishingSpell)?.InternalName == FightSchema.Knockdown
            && corruptedFinish.Resolve(row.TimestampUnixMs, localId, finishingRound.EnemyEntityIds[0]) is { } completedFinish) {
            videoResultAt = row.TimestampUnixMs;
            defeatedUntil[completedFinish.Item1] = row.CapturedAt + DeathTolerance;
            ScheduleDeathStop("local-corrupted-finish-complete", row.CapturedAt); }
        // Event 164 marks the entity defeated for the tolerance window. A solo local death
        // schedules the stop directly, while any other death goes through RemoveEnemy, which
        // schedules the stop when the last hostile is gone. The result time is kept only once, and
        // only while a stop is pending.
        if (entry.Kind == "event" && entry.Code == 164 && Long(entry, "3", out var deadPlayer)) {
            var wasHostileDeath = deadPlayer == localId || enemyPlayers.Contains(deadPlayer);
            defeatedUntil[deadPlayer] = row.CapturedAt + DeathTolerance;
            if (deadPlayer == localId && TeamEntityIds().Count <= 1) ScheduleDeathStop("local-player-unawakened-death-start", row.CapturedAt);
            else RemoveEnemy(deadPlayer, "player-died", row.CapturedAt);
            if (wasHostileDeath && pendingDeathDeadline is not null) videoResultAt ??= row.TimestampUnixMs;
            return;
        }
        if (entry.Kind == "event" && entry.Code == 1 && Long(entry, "0", out var leftPlayer)) {
            hostileSeenAt.Remove(leftPlayer);
            // Only the live local Leave closes an active video window.
            if (leftPlayer == localId && pendingDeathDeadline is null) { StopPvpVideo("player-left-zone", row.CapturedAt); return; }
            // A non-local leave does not remove the enemy. It only re-arms the timer so the combat
            // state tracker decides when the encounter is over.
            MarkEnemyAbsent(leftPlayer, row.CapturedAt);
            return;
        }
        if (entry.Code == 7) {
            foreach (var (_, fields, _) in HealthUpdates(entry)) TrackPvpHealth(row, fields, localId);
        } else if (entry.Code == 6) TrackPvpHealth(row, Fields(entry), localId);
    }

    /// <summary>
    /// Every health change on a known target goes to corruptedFinish first. The hostility logic
    /// below then needs a caster, a distinct target and a parseable Change, and it ignores damage
    /// involving anyone still inside their defeated window.
    /// </summary>
    private void TrackPvpHealth(Evidence row, Dictionary<string, object?> fields, long localId) {
        var attacker = Long(fields, "CasterId");
        var target = Long(fields, "AffectedId");
        if (target is { } observedTargetId && players.ContainsKey(observedTargetId))
            corruptedFinish.Observe(row.TimestampUnixMs, observedTargetId, attacker,
                Decimal(fields, "Change", out var observedChange) ? observedChange : null,
                Decimal(fields, "NewHealth", out var observedRemaining) ? observedRemaining : null);
        if (attacker is null || target is null || attacker == target || !Decimal(fields, "Change", out var change)) return;
        if (defeatedUntil.TryGetValue(attacker.Value, out var attackerDeadUntil) && row.CapturedAt <= attackerDeadUntil) return;
        if (defeatedUntil.TryGetValue(target.Value, out var targetDeadUntil) && row.CapturedAt <= targetDeadUntil) return;
        if (change < 0) {
            var team = TeamEntityIds();
            // Damage between two known players on opposite sides of the team picks out the
            // opponent. For example, with team {10, 11}, entity 20 hitting 11 for -50 makes 20 the
            // enemy. Two non-team players hitting each other give no opponent.
            var opponent = players.ContainsKey(attacker.Value) && players.ContainsKey(target.Value)
                ? (team.Contains(attacker.Value) && !team.Contains(target.Value) ? (long?)target.Value
                    : team.Contains(target.Value) && !team.Contains(attacker.Value) ? attacker.Value : null)
                : null;
            if (opponent is { } enemyId) {
                // A new hostile hit cancels a pending stop unless the local player is still marked
                // defeated.
                if (!defeatedUntil.ContainsKey(localId)) {
                    // A hostile burst while the local ragdoll is still on the ground is the finish
                    // of the same knockdown, not evidence that it came back to life.
                    pendingDeathDeadline = null; pendingDeathReason = null; videoResultAt = null;
                }
                AddEnemy(row.CapturedAt, enemyId, row.TimestampUnixMs); videoLastDamageAt = row.TimestampUnixMs; combatStates.Damage(attacker.Value, target.Value, row.CapturedAt);
            }
        }
        // A change that leaves health at zero or below is handled like event 164: the target is
        // marked defeated, and then either the stop is scheduled or the enemy is removed.
        if (!Decimal(fields, "NewHealth", out var remainder) || remainder > 0) return;
        var wasHostileDeath = target == localId || enemyPlayers.Contains(target.Value);
        defeatedUntil[target.Value] = row.CapturedAt + DeathTolerance;
        if (target == localId && TeamEntityIds().Count <= 1) ScheduleDeathStop("local-player-unawakened-death", row.CapturedAt);
        else RemoveEnemy(target.Value, "player-died", row.CapturedAt);
        if (wasHostileDeath && pendingDeathDeadline is not null) videoResultAt ??= row.TimestampUnixMs;
    }

    /// <summary>
    /// Runs only the first time an enemy joins the set. The enemy is added to the open record, or,
    /// when no record is open, a new record and recording are started. Predictive mode uses the
    /// event timestamp as the reference; otherwise the capture time is used.
    /// </summary>
    private void AddEnemy(DateTimeOffset time, long enemyId, long eventTimestamp) {
        if (!enemyPlayers.Add(enemyId)) return;
        var name = players.GetValueOrDefault(enemyId, $"<{enemyId}>");
        Console.Error.WriteLine($"[lorrario] pvp_enemy_present enemy={name}#{enemyId} hostile={enemyPlayers.Count}");
        if (activePvpVideoRecord is not null && !activePvpVideoRecord.EnemyEntityIds.Contains(enemyId))
            activePvpVideoRecord.EnemyEntityIds.Add(enemyId);
        if (activePvpVideoRecord is not null) return;
        EnsurePvpVideo(time);
        var firstDamageAt = predictiveVideo ? eventTimestamp : time.ToUnixTimeMilliseconds();
        activePvpVideoRecord = new PvpVideoRecord(pvpVideo?.Path, firstDamageAt,
            new List<long> { enemyId }, localPlayerId, currentMap) {
            AllyEntityIds = TeamEntityIds().Where(id => id != localPlayerId).ToList(),
            MapEpoch = mapEpoch, VideoLeadStartMs = VideoLeadStart(enemyId, firstDamageAt) }; pvpVideoRecords.Add(activePvpVideoRecord);
        PassiveVideoStarted?.Invoke(firstDamageAt);
        Console.Error.WriteLine($"[lorrario] pvp_video_started reference={firstDamageAt}");
    }

    /// <summary>
    /// Returns the earliest visibility time that can extend the video back before the first damage.
    /// The hostile-seen time counts if it is not after the damage, and the introduction counts if
    /// it is 0 to 30 000 ms earlier. For example, seen 12 000, introduced 5 000, damage 20 000
    /// gives 5 000; with damage at 40 000 the introduction is too old and 12 000 is used.
    /// </summary>
    private long? VideoLeadStart(long enemyId, long firstDamage) {
        long? visible = hostileSeenAt.TryGetValue(enemyId, out var seen) && seen <= firstDamage ? seen : null;
        if (videoIntroductions.TryGetValue(enemyId, out var intro) && firstDamage - intro.FirstSeen is >= 0 and <= UnflaggedVideoLeadMs)
            visible = visible is { } recorded ? Math.Min(recorded, intro.FirstSeen) : intro.FirstSeen;
        return visible;
    }

    /// <summary>
    /// Does nothing when a recorder already exists or no output directory is set. If starting
    /// fails, the error is logged and the record still gets created with a null path.
    /// </summary>
    private void EnsurePvpVideo(DateTimeOffset time) {
        if (pvpVideo is not null || pvpVideoOutputDirectory is null) return;
        try {
            pvpVideo = new ScreenVideoRecorder(pvpVideoOutputDirectory, time, "Black Zone PvP");
            Console.Error.WriteLine($"[lorrario] recording Black Zone PvP video: {pvpVideo.Path}");
        } catch (Exception ex) { Console.Error.WriteLine($"[lorrario][warning] could not start recording: {ex}"); }
    }

    /// <summary>
    /// The combat state is dropped and the timer re-armed even for an entity that is not a tracked
    /// enemy. When the last enemy leaves, the reason becomes "all hostile players " plus the given
    /// reason, which is the text CanMerge looks for.
    /// </summary>
    private void RemoveEnemy(long enemyId, string reason, DateTimeOffset endedAt) {
        combatStates.Remove(enemyId);
        ScheduleEnemyLeaveTimer();
        if (!enemyPlayers.Remove(enemyId)) return;
        Console.Error.WriteLine($"[lorrario] pvp_enemy_gone enemy={enemyId} reason={reason} hostile={enemyPlayers.Count}");
        if (enemyPlayers.Count == 0) ScheduleDeathStop($"all hostile players {reason}", endedAt);
    }

    private DateTimeOffset? pendingDeathDeadline;
    private string? pendingDeathReason;

    /// <summary>
    /// Needs an open record. The first scheduled reason wins until the stop happens, and the
    /// deadline is the event time plus DeathTolerance.
    /// </summary>
    private void ScheduleDeathStop(string reason, DateTimeOffset at) {
        if (activePvpVideoRecord is null || pendingDeathDeadline is not null) return;
        pendingDeathReason = reason;
        pendingDeathDeadline = at + DeathTolerance;
        ScheduleEnemyLeaveTimer();
    }

    /// <summary>
    /// A pending death reason replaces the caller's reason. The finally block finishes the record
    /// and resets encounter state even if disposing the recorder throws. The video round ends at
    /// the earlier of the stop time and the result or last damage, and never before start + 1. For
    /// example, start 1 000, last damage 9 000 and stop 14 000 give 1 000 to 9 000.
    /// </summary>
    private void StopPvpVideo(string reason, DateTimeOffset endedAt) {
        if (activePvpVideoRecord is null) return;
        if (pendingDeathReason is not null) reason = pendingDeathReason;
        var round = activePvpVideoRecord; var completedPath = pvpVideo?.Path;
        try { pvpVideo?.Dispose(); }
        finally {
            round.VideoStartedAtUnixMs = pvpVideo?.FirstFrameUnixMs;
            if (round.VideoStartedAtUnixMs is { } actualVideoStart)
                Console.Error.WriteLine($"[lorrario] pvp_video_synchronized video={actualVideoStart} lag_ms={actualVideoStart - round.StartedAtUnixMs}");
            round.Path = completedPath; round.EndedAtUnixMs = endedAt.ToUnixTimeMilliseconds(); round.CompletionReason = reason;
            if (predictiveVideo || PassiveVideoEnded is not null) {
                var damageEnd = videoResultAt ?? videoLastDamageAt ?? endedAt.ToUnixTimeMilliseconds();
                round.VideoRounds.Add(new(round.StartedAtUnixMs, Math.Max(round.StartedAtUnixMs + 1,
                    Math.Min(endedAt.ToUnixTimeMilliseconds(), damageEnd))));
                PassiveVideoEnded?.Invoke(new(round.StartedAtUnixMs, round.VideoRounds.ToArray(), true, round.VideoLeadStartMs));
            }
            videoResultAt = videoLastDamageAt = null;
            corruptedFinish = new();
            activePvpVideoRecord = null; pvpVideo = null; enemyPlayers.Clear(); combatStates.ResetEncounter(); pendingDeathDeadline = null; pendingDeathReason = null;
            enemyLeaveTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            Console.Error.WriteLine("[lorrario] pvp_video_stopped reason=" + reason + (completedPath is null ? "; saved=not started" : "; saved=" + completedPath));
        }
    }

    private void MarkEnemyAbsent(long enemyId, DateTimeOffset observedAt) {
        if (!enemyPlayers.Contains(enemyId)) return;
        Console.Error.WriteLine($"[lorrario] pvp_enemy_absent enemy={enemyId}; grace timer started");
        ScheduleEnemyLeaveTimer();
    }

    /// <summary>
    /// The timer callback uses wall-clock time and takes the lock, so it cannot overlap Accept or
    /// Dispose.
    /// </summary>
    private void ResolveExpiredEnemyLeaves() {
        lock (gate) {
            if (disposed) return;
            ResolveExpiredEnemyLeavesAt(DateTimeOffset.UtcNow);
        }
    }

    /// <summary>
    /// A pending death deadline takes priority over combat-state evaluation. The record is closed
    /// at the deadline itself, not at the later moment the check runs.
    /// </summary>
    private void ResolveExpiredEnemyLeavesAt(DateTimeOffset now) {
        foreach (var key in defeatedUntil.Where(entry => entry.Value < now).Select(entry => entry.Key).ToArray())
            defeatedUntil.Remove(key);
        if (activePvpVideoRecord is not null && pendingDeathDeadline is { } deadline && now >= deadline)
            StopPvpVideo(pendingDeathReason!, deadline);
        else if (activePvpVideoRecord is not null && pendingDeathDeadline is null && combatStates.Evaluate(now) is { } combatEnded)
            StopPvpVideo(combatEnded.Reason, combatEnded.EndedAt);
        ScheduleEnemyLeaveTimer();
    }

    /// <summary>
    /// Arms the timer for the pending deadline, or else for the next combat-state check. A time
    /// already past fires immediately, and having no open record disarms the timer.
    /// </summary>
    private void ScheduleEnemyLeaveTimer() {
        if (replayMode) return;
        var next = activePvpVideoRecord is null ? null : pendingDeathDeadline ?? combatStates.NextEvaluationAt();
        if (next is null) { enemyLeaveTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan); return; }
        var delay = next.Value - DateTimeOffset.UtcNow;
        enemyLeaveTimer.Change(delay > TimeSpan.Zero ? delay : TimeSpan.Zero, Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Handles a character frame. A frame whose name matches the local name binds the local GUID
    /// from key "7" and rebinds the entity id if it moved. Equipment already cached for the entity
    /// wins over the frame's own list. Skills are replaced only when none are known or all are
    /// 65535.
    /// </summary>
    private void RegisterCharacter(Evidence row, Decoded entry) {
        if (!PhotonEvents.TryCharacterIdentity(entry, out var playerId, out var name, out var equipment)) return;
        if (string.Equals(name, localPlayerName, StringComparison.Ordinal) && entry.P.TryGetValue("7", out var rawGuid)) {
            var guid = ProtocolGuid(rawGuid);
            if (guid is not null) {
                localPlayerGuid = guid;
                EmitLocalItemPower();
            }
        }
        if (string.Equals(name, localPlayerName, StringComparison.Ordinal) && localPlayerId != playerId) RebindLocalPlayer(row, playerId, name, "join-point-0");
        // Character events can bind the local player before any room Join was observed.
        else if (localPlayerId == playerId && string.IsNullOrWhiteSpace(localPlayerName))
            RebindLocalPlayer(row, playerId, name, "join-point-239");
        players[playerId] = name;
        if (entry.P.TryGetValue("7", out var proofGuid) && ProtocolGuid(proofGuid) is { } identityGuid)
            RememberCharacterGuid(row, playerId, identityGuid);
        if (PhotonEvents.TryNewCharacterResourceState(entry, out var initialResources)) {
            playerResources[playerId] = MergePlayerResources(playerResources.GetValueOrDefault(playerId), initialResources);
            playerResourceSources[playerId] = "character-pot";
        }
        var selectedEquipment = playerEquipment.TryGetValue(playerId, out var existing) ? existing : equipment;
        playerEquipment[playerId] = selectedEquipment;
        if (PhotonEvents.TryCharacterSelectedSkills(entry, out var selectedSkills))
            if (!playerSelectedSkills.TryGetValue(playerId, out var existingSkills) || existingSkills.All(skill => skill == 65535))
                playerSelectedSkills[playerId] = selectedSkills;
        var hostile = PhotonEvents.IsHostileCharacter(entry);
        // In outgoing rows, each non-team character gets an introduction time. It is restarted
        // when the name changes, when it is older than 30 000 ms, or when this row is earlier.
        // Hostile-flagged characters keep their earliest seen time through TryAdd; non-hostile
        // ones and team members are cleared.
        if (row.Direction == PacketDirection.Out) {
            if (playerId != localPlayerId && !TeamEntityIds().Contains(playerId)) {
                if (!videoIntroductions.TryGetValue(playerId, out var intro) || intro.Name != name) { hostileSeenAt.Remove(playerId); videoIntroductions[playerId] = (row.TimestampUnixMs, name); }
                else if (row.TimestampUnixMs - intro.FirstSeen > UnflaggedVideoLeadMs) videoIntroductions[playerId] = (row.TimestampUnixMs, name);
                else if (row.TimestampUnixMs < intro.FirstSeen) videoIntroductions[playerId] = (row.TimestampUnixMs, name);
                if (hostile) hostileSeenAt.TryAdd(playerId, videoIntroductions[playerId].FirstSeen);
                else hostileSeenAt.Remove(playerId);
            } else { hostileSeenAt.Remove(playerId); videoIntroductions.Remove(playerId); }
        }
        // Only the first frame for an entity writes player_observed, resources and statuses. Later
        // frames re-emit resources only, and those are deduplicated.
        if (!announcedPlayers.Add(playerId)) { EmitPendingPlayerResources(row, playerId, name); return; }
        WritePlayerObserved(row, playerId, name, selectedEquipment, hostile, "character-pot");
        EmitPendingPlayerResources(row, playerId, name);
        EmitPendingPlayerStatuses(row, playerId, name);
    }

    /// <summary>
    /// Keeps at most one GUID per entity by dropping other GUIDs that point to it, together with
    /// their inspected objects. A changed mapping marks qualities for refresh and rewrites party
    /// state under the label for code 29. Any cached item power for the GUID is written again under
    /// the entity.
    /// </summary>
    private void RememberCharacterGuid(Evidence row, long entityId, string guid) {
        foreach (var stale in entityByGuid.Where(pair => pair.Value == entityId && pair.Key != guid).Select(pair => pair.Key).ToArray()) {
            entityByGuid.Remove(stale);
            inspectedEquipmentObjects.Remove(stale);
        }
        var changed = !entityByGuid.TryGetValue(guid, out var existing) || existing != entityId;
        entityByGuid[guid] = entityId;
        equipmentQualityDirty |= changed;
        // Item averages can arrive before a character frame maps their GUID to an entity.
        // Replay the cached value once the mapping is known.
        if (itemPowerByGuid.TryGetValue(guid, out var cachedPower)) WriteItemPower(row, entityId, cachedPower, "observed-item-power-mapped");
        if (changed && partyRoster.Contains(guid)) WritePartyState(row, 29);
    }

    private void WriteItemPower(Evidence row, long entityId, double power, string source) =>
        WriteItemPower(row, entityId, players.GetValueOrDefault(entityId), power, source);

    /// <summary>
    /// A value matching the local id or local name becomes localServerPower, which stops calculated
    /// estimates from being written.
    /// </summary>
    private void WriteItemPower(Evidence row, long? entityId, string? playerName, double power, string source) {
        if (entityId == localPlayerId || (playerName is not null && playerName == localPlayerName))
            localServerPower = power;
        writer.WriteLine(JsonSerializer.Serialize(new {
            type = "observed_item_power", capturedAt = row.CapturedAt, timestampUnixMs = row.TimestampUnixMs,
            entityId, playerName, itemPower = power, observationSource = source
        }, json));
        Interlocked.Increment(ref events);
    }

    /// <summary>
    /// Outgoing object snapshots update local item state. The itemPower field comes straight from
    /// quality: 2, 3, 4 and 5 map to 20, 40, 60 and 100, and any other quality maps to 0.
    /// </summary>
    private void RegisterEquipmentItemState(Evidence row, Decoded entry) {
        if (row.Direction != PacketDirection.Out) return;
        if (localItemPower.Observe(entry) is not { } item) return;
        localIpDirty = true;
        equipmentQualityDirty = true;
        writer.WriteLine(JsonSerializer.Serialize(new {
            type = "equipment_item_state", capturedAt = row.CapturedAt, timestampUnixMs = row.TimestampUnixMs,
            objectId = item.ObjectId, itemIndex = item.ItemIndex, quality = item.Quality,
            itemPower = item.Quality switch { 2 => 20, 3 => 40, 4 => 60, 5 => 100, _ => 0 },
            rawDurabilityValue = item.DurabilityRaw, durabilityParameterPlacement = item.ParameterLayout,
            observationSource = "photon-object-snapshot", unknown = false
        }, json));
        Interlocked.Increment(ref events);
    }

    /// <summary>
    /// Handles responses only. An outgoing 123 response stores the inspected player's ten object
    /// ids. A 123 response with a power under key "2" is cached and written when its GUID is
    /// mapped. Name lists under key "3" are paired by position with averages under key "11". Zip
    /// stops at the shorter list, and a name shared by several entities writes once per entity.
    /// </summary>
    private void RegisterItemPower(Evidence row, Decoded entry) {
        if (entry.Kind != "response") return;
        if (row.Direction == PacketDirection.Out && entry.P.GetValueOrDefault("255")?.ToString() == "123"
            && ProtocolGuid(entry.P.GetValueOrDefault("0")) is { } inspectedPlayer
            && TryInspectionObjectIds(entry.P.GetValueOrDefault("3")) is { } inspectedObjects) {
            inspectedEquipmentObjects[inspectedPlayer] = inspectedObjects;
            equipmentQualityDirty = true;
        }
        if (entry.P.TryGetValue("255", out var code) && code?.ToString() == "123"
            && entry.P.TryGetValue("0", out var rawGuid)
            && ProtocolGuid(rawGuid) is { } characterGuid
            && entry.P.TryGetValue("2", out var rawPower) && TryItemPower(rawPower, out var power)) {
            itemPowerByGuid[characterGuid] = power;
            if (entityByGuid.TryGetValue(characterGuid, out var entityId)) WriteItemPower(row, entityId, power, "observed-item-power");
            if (characterGuid == localPlayerGuid) EmitLocalItemPower();
        }
        if (entry.P.TryGetValue("3", out var ids) && ids is IEnumerable<object?> identifierValues && entry.P.TryGetValue("11", out var powerValues) && powerValues is IEnumerable<object?> powerCollection)
            foreach (var (rawName, rawAverage) in identifierValues.Zip(powerCollection))
                if (rawName is string name && TryItemPower(rawAverage, out var average)) {
                    foreach (var (entityId, _) in players.Where(pair => string.Equals(pair.Value, name, StringComparison.OrdinalIgnoreCase)))
                        WriteItemPower(row, entityId, average, "observed-item-power-roster-guid");
                    if (string.Equals(name, localPlayerName, StringComparison.OrdinalIgnoreCase)) EmitLocalItemPower(average);
                }
    }

    /// <summary>
    /// Accepts exactly ten non-negative integers. A null, bool, string, unparsable, negative or
    /// eleventh value gives null. A string is rejected up front because it is itself enumerable.
    /// </summary>
    private static long[]? TryInspectionObjectIds(object? raw) {
        if (raw is not System.Collections.IEnumerable values || raw is string) return null;
        var objects = new List<long>();
        foreach (var value in values) {
            if (objects.Count == 10 || value is null or bool or string
                || !long.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out var objectId) || objectId < 0) return null;
            objects.Add(objectId);
        }
        return objects.Count == 10 ? objects.ToArray() : null;
    }

    private sealed record EquipmentQualityBinding(ObservedEquipmentItem Item, string Source);

    /// <summary>
    /// For the local player, the live equipment state is used only when its owner GUID is the local
    /// GUID and maps to this entity. Other players use inspected objects. In both cases the
    /// object's item index must match the slot's item, otherwise null is returned.
    /// </summary>
    private EquipmentQualityBinding? EquipmentQuality(long entity, int slot, int itemIndex) {
        if (itemIndex <= 0) return null;
        if (entity == localPlayerId && localEquipment.OwnerGuid is { } localGuid && localGuid == localPlayerGuid
            && entityByGuid.GetValueOrDefault(localGuid) == entity) {
            var item = localItemPower.Find(localEquipment.ObjectAt(slot));
            return item?.ItemIndex == itemIndex ? new(item, "local-eqs-object") : null;
        }
        foreach (var (guid, objects) in inspectedEquipmentObjects) {
            if (entityByGuid.TryGetValue(guid, out var mappedEntity) && mappedEntity == entity) {
                var item = localItemPower.Find(objects[slot]);
                if (item?.ItemIndex == itemIndex) return new(item, "observed-inspect-object");
            }
        }
        return null;
    }

    /// <summary>
    /// Runs only when something marked qualities as changed. Only entities with a GUID mapping and
    /// a name are reconsidered, and they are written with hostile false.
    /// </summary>
    private void RefreshEquipmentQualities(Evidence row) {
        if (!equipmentQualityDirty) return;
        equipmentQualityDirty = false;
        foreach (var (id, equipment) in playerEquipment) {
            if (!entityByGuid.ContainsValue(id) || !players.TryGetValue(id, out var name)) continue;
            var signature = QualitySignature(id, equipment);
            if (emittedQualitySignatures.GetValueOrDefault(id) != signature)
                WritePlayerObserved(row, id, name, equipment, false, "observed-equipment-object-binding");
        }
    }

    /// <summary>
    /// Joins one token per slot, either "objectId:quality:source" or "unknown". For example,
    /// "55:3:local-eqs-object,unknown,…".
    /// </summary>
    private string QualitySignature(long id, int[] equipment) => string.Join(',', equipment.Select((itemIndex, slot) =>
        EquipmentQuality(id, slot, itemIndex) is { } item ? $"{item.Item.ObjectId}:{item.Item.Quality}:{item.Source}" : "unknown"));

    /// <summary>
    /// Event 149 carries JSON text under key "1". Malformed JSON is skipped silently, and it can
    /// stop partway after some item power lines were already written.
    /// </summary>
    private void RegisterKillLogItemPower(Evidence row, Decoded entry) {
        if (entry.Kind != "event" || entry.Code != 149 || entry.P.GetValueOrDefault("1") is not string payload) return;
        try {
            using var document = JsonDocument.Parse(payload);
            var root = document.RootElement;

            object? Participant(string nameField, string powerField, string equipmentField) {
                var name = Text(root, nameField);
                var power = root.TryGetProperty(powerField, out var value) && TryItemPower(value.ToString(), out var parsed) ? (double?)parsed : null;
                // Equipment elements are cloned so they do not depend on the parsed document,
                // which is disposed when the try block ends.
                return new { name, itemPower = power, equipment = root.TryGetProperty(equipmentField, out var values) && values.ValueKind == System.Text.Json.JsonValueKind.Array
                    ? values.EnumerateArray().Select(item => item.Clone()).ToArray()
                    : Array.Empty<System.Text.Json.JsonElement>() };
            }

            void Observe(string? name, string powerField, bool killer) {
                if (string.IsNullOrWhiteSpace(name) || !root.TryGetProperty(powerField, out var value) || !TryItemPower(value.ToString(), out var power)) return;
                // FirstOrDefault returns key 0 when no known player has the name, and that is
                // turned into a null entityId.
                var entityId = players.FirstOrDefault(pair => string.Equals(pair.Value, name, StringComparison.OrdinalIgnoreCase)).Key;
                WriteItemPower(row, entityId == 0 ? null : entityId, name, power, killer ? "kill-log-killer-average" : "kill-log-victim-average");
                if (killer && string.Equals(name, localPlayerName, StringComparison.OrdinalIgnoreCase)) {
                    EmitLocalItemPower(power);
                    Console.Error.WriteLine($"[lorrario] local_item_power={power:0.####} (killer kill-log average)");
                }
            }

            var killerName = Text(root, "Killer");
            var killerPower = Participant("Killer", "KillerAverageItemPower", "KillerEquipment");
            Observe(killerName, "KillerAverageItemPower", true);
            var victimName = Text(root, "Victim");
            var victimPower = Participant("Victim", "VictimAverageItemPower", "VictimEquipment");
            Observe(victimName, "VictimAverageItemPower", false);
            // The kill timestamp is parsed as UTC. If it is missing or unparsable, the row's own
            // timestamp is used.
            var timestamp = System.DateTime.TryParse(Text(root, "TimeStamp"), CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var parsedTimestamp) ? new DateTimeOffset(parsedTimestamp).ToUnixTimeMilliseconds() : row.TimestampUnixMs;
            writer.WriteLine(JsonSerializer.Serialize(new {
                type = "kill_log_item_power", capturedAt = row.CapturedAt, timestampUnixMs = row.TimestampUnixMs, killTimestampUnixMs = timestamp,
                battleId = Text(root, "BattleId"), killer = killerPower, victim = victimPower
            }, json));
            Interlocked.Increment(ref events);
            Console.Error.WriteLine($"[lorrario] kill_log_avg_ip killer={Text(root, "Killer") ?? "<unknown>"}:{Text(root, "KillerAverageItemPower") ?? "?"} victim={Text(root, "Victim") ?? "<unknown>"}:{Text(root, "VictimAverageItemPower") ?? "?"} at={timestamp}");
        } catch (JsonException) { }
    }

    /// <summary>
    /// Returns a field only when it is a JSON string. Numbers and other kinds give null.
    /// </summary>
    private static string? Text(JsonElement value, string field) => value.TryGetProperty(field, out var text) && text.ValueKind == System.Text.Json.JsonValueKind.String ? text.GetString() : null;

    /// <summary>
    /// Energy is read from a key that depends on the event: code 211 uses "4", 93 uses "1" and 313
    /// uses "2". Only code 93 supplies a maximum, from key "2", and only a positive one. Negative
    /// energy drops the event.
    /// </summary>
    private void WriteMountResource(Evidence row, Decoded entry) {
        if (entry.Kind != "event" || entry.Code is not (93 or 211 or 313) || !Long(entry, "0", out var id) || !players.ContainsKey(id)) return;
        var key = entry.Code == 211 ? "4" : entry.Code == 93 ? "1" : "2";
        if (!entry.P.TryGetValue(key, out var raw) || !double.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out var energy) || energy < 0) return;
        double? maxEnergy = entry.Code == 93 && entry.P.TryGetValue("2", out var maximumRaw) && double.TryParse(Convert.ToString(maximumRaw, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out var maximum) && maximum > 0 ? maximum : null;
        writer.WriteLine(JsonSerializer.Serialize(new { type = "mount_resource", capturedAt = row.CapturedAt, timestampUnixMs = row.TimestampUnixMs, entityId = id, playerName = players[id], energy, maxEnergy, eventCode = entry.Code }, json));
        Interlocked.Increment(ref events);
    }

    /// <summary>
    /// Parses with the invariant culture and accepts only positive values, so zero counts as no
    /// reading.
    /// </summary>
    private static bool TryItemPower(object? raw, out double power) =>
        double.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out power) && power > 0;

    private void EmitLocalItemPower() {
        if (localPlayerGuid is not null && itemPowerByGuid.TryGetValue(localPlayerGuid, out var power)) EmitLocalItemPower(power);
    }

    private double? localServerPower;
    private double? emittedLocalItemPower;
    private bool equipmentQualityDirty;
    private string? lastCalculatedIpSignature;
    private long? partyId;
    private string? partyLeaderGuid;
    private int[]? lastLocalIpEquipment;

    /// <summary>
    /// Always stores the value as the server power. The console line is printed only when the value
    /// differs from the last one printed.
    /// </summary>
    private void EmitLocalItemPower(double power) {
        localServerPower = power;
        if (emittedLocalItemPower == power) return;
        emittedLocalItemPower = power;
        Console.Error.WriteLine($"[lorrario] local_item_power={power.ToString("0.####", CultureInfo.InvariantCulture)}");
    }

    /// <summary>
    /// Uses equipment cached for the local entity first. Failing that, it uses the last local
    /// loadout, but only if it belongs to the current local name.
    /// </summary>
    private int[]? CurrentLocalEquipment() {
        if (localPlayerId is { } id && playerEquipment.TryGetValue(id, out var cached)) return cached;
        if (latestLocalLoadout is not { } loadout || loadout.PlayerName != localPlayerName) return null;
        return loadout.Equipment.Select(slot => slot.ItemIndex).ToArray();
    }

    /// <summary>
    /// The first equipment seen only sets a baseline. A later change clears the server item power,
    /// since that value described the old gear. A copy is kept so the comparison does not depend on
    /// the cached array.
    /// </summary>
    private void InvalidateChangedLocalEquipment() {
        var equipment = CurrentLocalEquipment();
        if (equipment is null || (lastLocalIpEquipment is not null && lastLocalIpEquipment.SequenceEqual(equipment))) return;
        // Server IP is a live 10-slot average, not an immutable fact about an item
        // index. A changed equipped item must clear the old observed value.
        if (lastLocalIpEquipment is not null) {
            localServerPower = null;
            emittedLocalItemPower = null;
            if (localPlayerGuid is not null) itemPowerByGuid.Remove(localPlayerGuid);
        }
        lastLocalIpEquipment = equipment.ToArray();
        localIpDirty = true;
    }

    /// <summary>
    /// The signature combines entity, estimate, equipment and cluster, so an unchanged estimate is
    /// written once. While a server value is known, no calculated line is written.
    /// </summary>
    private void UpdateEstimatedLocalItemPower(Evidence row) {
        if (!localIpDirty || localPlayerId is not { } entityId || CurrentLocalEquipment() is not { } equipment) return;
        localIpDirty = false;
        var estimate = localDestiny.Calculate(equipment, items, localItemPower, maps.ResolveSoftCap(currentMap));
        if (estimate is null) return;
        var signature = $"{entityId}:{estimate}:{string.Join(',', equipment)}:{currentMap?.ClusterIndex}";
        if (signature == lastCalculatedIpSignature) return;
        lastCalculatedIpSignature = signature;
        if (localServerPower is not null) return;
        writer.WriteLine(JsonSerializer.Serialize(new {
            type = "observed_item_power", capturedAt = row.CapturedAt, timestampUnixMs = row.TimestampUnixMs,
            entityId, playerName = localPlayerName, itemPower = estimate.Average, itemPowerSource = "calculated", calculated = true,
            hasProgression = estimate.HasProgression, assumedNormalSlots = estimate.AssumedNormalSlots,
            candidateQualitySlots = estimate.CandidateQualitySlots,
            observationSource = "local_calculated_estimate"
        }, json));
        Interlocked.Increment(ref events);
        if (localServerPower is null)
            Console.Error.WriteLine($"[lorrario] local_item_power~={estimate.Average.ToString("0.####", CultureInfo.InvariantCulture)}");
    }

    /// <summary>
    /// Accepts exactly 16 byte-convertible values and returns 32 uppercase hex characters. Any
    /// conversion error or other length gives null.
    /// </summary>
    private static string? ProtocolGuid(object? raw) {
        if (raw is not IEnumerable<object?> values) return null;
        try {
            var bytes = values.Select(value => Convert.ToByte(value, CultureInfo.InvariantCulture)).ToArray();
            return bytes.Length == 16 ? Convert.ToHexString(bytes) : null;
        } catch { return null; }
    }

    /// <summary>
    /// An equipment change makes inspected object ids for that entity's GUIDs out of date, so they
    /// are dropped. player_observed is written only when equipment or skills actually changed and
    /// the entity has a name.
    /// </summary>
    private void RegisterCharacterEquipment(Evidence row, Decoded entry) {
        if (!PhotonEvents.TryCharacterEquipmentChanged(entry, out var id, out var equipment)) return;
        foreach (var pair in entityByGuid.Where(pair => pair.Value == id).Select(pair => pair.Key).ToArray())
            if (inspectedEquipmentObjects.Remove(pair)) equipmentQualityDirty = true;
        var equipmentChanged = !playerEquipment.TryGetValue(id, out var previousEquipment) || !previousEquipment.SequenceEqual(equipment);
        playerEquipment[id] = equipment;
        var skillsChanged = PhotonEvents.TryCharacterSelectedSkills(entry, out var selectedSkills)
            && (!playerSelectedSkills.TryGetValue(id, out var previousSkills) || !previousSkills.SequenceEqual(selectedSkills));
        if (skillsChanged) playerSelectedSkills[id] = selectedSkills;
        if ((equipmentChanged || skillsChanged) && players.TryGetValue(id, out var name)) {
            announcedPlayers.Add(id);
            WritePlayerObserved(row, id, name, equipment, false, "current-character-equipment");
        }
    }

    /// <summary>
    /// Code 91 is trusted only from outgoing rows. The sparse observation is passed along, so the
    /// line shows only this update's fields and skips deduplication.
    /// </summary>
    private void RegisterCharacterResources(Evidence row, Decoded entry) {
        if (entry.Code == 91 && row.Direction != PacketDirection.Out) return;
        if (!PhotonEvents.TryCharacterResourceState(entry, out var observed)) return;
        var current = MergePlayerResources(playerResources.GetValueOrDefault(observed.EntityId), observed);
        playerResources[observed.EntityId] = current;
        var source = playerResourceSources[observed.EntityId] = $"photon-event{entry.Code}";
        if (players.TryGetValue(observed.EntityId, out var name)) WritePlayerResources(row, current, name, source, observed);
    }

    /// <summary>
    /// Fields missing from the update keep their old values. For example, stored health 500 of 1000
    /// plus an update with only health 400 gives 400 of 1000.
    /// </summary>
    private static CharacterResourceState MergePlayerResources(CharacterResourceState? existing, CharacterResourceState update) =>
        new(update.EntityId, update.Health ?? existing?.Health, update.MaxHealth ?? existing?.MaxHealth,
            update.Energy ?? existing?.Energy, update.MaxEnergy ?? existing?.MaxEnergy);

    private void EmitPendingPlayerResources(Evidence row, long id, string name) {
        if (playerResources.TryGetValue(id, out var state))
            WritePlayerResources(row, state, name, playerResourceSources.GetValueOrDefault(id, "unknown"));
    }

    /// <summary>
    /// A non-sparse write that matches the last state written for the entity is skipped. Sparse
    /// writes always go out but still update the stored state.
    /// </summary>
    private void WritePlayerResources(Evidence row, CharacterResourceState state, string? name, string? source = null, CharacterResourceState? sparse = null) {
        if (sparse is null && emittedPlayerResources.TryGetValue(state.EntityId, out var emitted) && emitted == state) return;
        emittedPlayerResources[state.EntityId] = state;
        writer.WriteLine(JsonSerializer.Serialize(new {
            type = "player_resource_state", capturedAt = row.CapturedAt, timestampUnixMs = row.TimestampUnixMs,
            entityId = state.EntityId, playerName = name, health = (sparse ?? state).Health,
            maxHealth = (sparse ?? state).MaxHealth, energy = (sparse ?? state).Energy,
            maxEnergy = (sparse ?? state).MaxEnergy,
            observationSource = source ?? playerResourceSources.GetValueOrDefault(state.EntityId, "unknown")
        }, json));
        Interlocked.Increment(ref events);
    }

    private void RegisterCharacterStatuses(Evidence row, Decoded entry) {
        if (!PhotonEvents.TryCharacterStatusState(entry, out var status)) return;
        playerStatuses[status.EntityId] = status.SpellIndexes;
        playerStatusUpdatedAtUnixMs[status.EntityId] = row.TimestampUnixMs;
        ResolveInstanceZone(row, status);
        if (players.TryGetValue(status.EntityId, out var name)) WritePlayerStatuses(row, status.EntityId, status.SpellIndexes, name);
    }

    /// <summary>
    /// Refines the zone only for the local player, only on an ISLAND cluster whose zone is not
    /// already red, black or open world, and only within 5000 ms of entering. Status 1053 in the
    /// list selects BlackZone; otherwise RedZone is used.
    /// </summary>
    private void ResolveInstanceZone(Evidence row, CharacterStatusState update) {
        if (currentMap is not { } current || localPlayerId != update.EntityId
            || current.Zone is MapContext.RedZone or MapContext.BlackZone or MapContext.OpenWorld) return;
        var cluster = current.ClusterIndex.ToUpperInvariant();
        if (!cluster.Contains("ISLAND")) return;
        if (currentMapStartedAtUnixMs is not { } entered || row.TimestampUnixMs - entered > 5000) return;
        var zone = update.SpellIndexes.Contains(1053) ? MapContext.BlackZone : MapContext.RedZone;
        currentMap = current with { Zone = zone };
        RememberResolvedDynamicMap(currentMap);
        WriteMapContext(row, currentMap, cluster.Contains("ISLE") ? "protection-v4-refinement" : "protection-v4-cluster");
        Console.Error.WriteLine($"[lorrario] zone_resolved map={currentMap.MapName} zone={zone}");
    }

    /// <summary>
    /// On an ISLE cluster, event 522 naming an activation id that was earlier resolved as a red or
    /// black map copies that map's zone and tier. Nothing is written if both already match.
    /// </summary>
    private void RegisterKnightfallParent(Evidence row, Decoded entry) {
        if (currentMap is null || !currentMap.ClusterIndex.Contains("ISLE", StringComparison.OrdinalIgnoreCase)
            || entry.Code != 522 || entry.P.GetValueOrDefault("1") is not string activationId
            || !activationId.StartsWith("RENTEDDUNGEON_PVP", StringComparison.OrdinalIgnoreCase)
            || !resolvedDynamicMaps.TryGetValue(activationId, out var resolvedMap)
            || resolvedMap.Zone is not (MapContext.RedZone or MapContext.BlackZone)
            || currentMap.Zone == resolvedMap.Zone && currentMap.Tier == resolvedMap.Tier) return;
        currentMap = currentMap with { Zone = resolvedMap.Zone, Tier = resolvedMap.Tier };
        WriteMapContext(row, currentMap, "photon-dynamic-map-linkage");
        Console.Error.WriteLine($"[lorrario] zone={resolvedMap.Zone} evidence=event522 activation={activationId}");
    }

    /// <summary>
    /// Only RENTEDDUNGEON_PVP and IPVP clusters with a red, black or open-world zone are
    /// remembered, keyed case-insensitively for RegisterKnightfallParent.
    /// </summary>
    private void RememberResolvedDynamicMap(MapContext map) {
        if ((map.ClusterIndex.StartsWith("RENTEDDUNGEON_PVP", StringComparison.OrdinalIgnoreCase)
                || map.ClusterIndex.StartsWith("IPVP", StringComparison.OrdinalIgnoreCase))
            && map.Zone is MapContext.RedZone or MapContext.BlackZone or MapContext.OpenWorld)
            resolvedDynamicMaps[map.ClusterIndex] = map;
    }

    private void EmitPendingPlayerStatuses(Evidence row, long id, string name) {
        if (playerStatuses.TryGetValue(id, out var statuses))
            WritePlayerStatuses(row, id, statuses, name);
    }

    /// <summary>
    /// Skips the write when the status list matches the last one written for the entity. Each index
    /// is enriched with names from the spell catalog.
    /// </summary>
    private void WritePlayerStatuses(Evidence row, long id, int[] statuses, string name) {
        if (emittedPlayerStatuses.TryGetValue(id, out var emitted) && emitted.SequenceEqual(statuses)) return;
        emittedPlayerStatuses[id] = statuses;
        var enriched = statuses.Select(index => {
            var info = spells.Find(index);
            return new { spellIndex = index, internalName = info?.InternalName, englishName = info?.EnglishName, englishDescription = info?.EnglishDescription, spellNameResolution = info?.NameResolution };
        }).ToArray();
        writer.WriteLine(JsonSerializer.Serialize(new {
            type = "player_status_state", capturedAt = row.CapturedAt, timestampUnixMs = row.TimestampUnixMs,
            entityId = id, playerName = name, statuses = enriched, observationSource = "photon-character-status"
        }, json));
        Interlocked.Increment(ref events);
    }

    /// <summary>
    /// The ten slot names are matched to equipment entries by position, so the array must have at
    /// least ten entries. Potion and food also carry the consumable skill from skill slots 12 and
    /// 13. The quality signature is stored here so RefreshEquipmentQualities does not repeat this
    /// line.
    /// </summary>
    private void WritePlayerObserved(Evidence row, long id, string? name, int[] equipment, bool hostile, string source) {
        string[] slots = ["mainHand", "offHand", "head", "chest", "shoes", "bag", "cape", "mount", "potion", "food"];
        var selectedSkillIndexes = playerSelectedSkills.TryGetValue(id, out var observedSkills) ? observedSkills : [];
        var gear = slots.Select((slot, index) => Equipment(slot, equipment[index],
            ConsumableSkill(index, selectedSkillIndexes), EquipmentQuality(id, index, equipment[index]))).ToArray();
        var skills = selectedSkillIndexes.Select((index, slot) => SelectedSkill(slot, index)).ToArray();
        emittedQualitySignatures[id] = QualitySignature(id, equipment);
        var observation = new { type = "player_observed", capturedAt = row.CapturedAt, timestampUnixMs = row.TimestampUnixMs,
            entityId = id, playerName = name, hostile, equipment = gear, selectedSkills = skills, server = ServerFor(row), observationSource = source,
            itemCatalogSource = items == ItemCatalog.Empty ? "unavailable" : "ao-bin-dumps" };
        writer.WriteLine(JsonSerializer.Serialize(observation, json));
        Interlocked.Increment(ref events);
        Console.Error.WriteLine($"[lorrario] player {name}#{id} equipment: {gear[0].InternalName ?? "item:" + gear[0].ItemIndex}@{gear[0].EnchantmentLevel}");
        // The local loadout is updated only when both the id and the name match the local player.
        if (id == localPlayerId && string.Equals(name, localPlayerName, StringComparison.Ordinal)) {
            latestLocalLoadout = new LocalPlayerLoadout(id, name, ServerFor(row), gear, skills);
            Console.Error.WriteLine($"[lorrario] local_loadout player={name}#{id} server={ServerFor(row)} slots={gear.Length}");
        }
    }

    /// <summary>
    /// Binds only when no local entity is known yet. The name comes from the players map if
    /// present, otherwise the current local name is kept.
    /// </summary>
    private void RegisterLocalPlayer(Evidence row, Decoded entry) {
        if (!PhotonEvents.TryLocalPlayerIdentity(entry, out var playerId) || localPlayerId is not null) return;
        players.TryGetValue(playerId, out var observedName);
        RebindLocalPlayer(row, playerId, observedName ?? localPlayerName, observedName is null ? "join-point-0" : "local-player-event");
    }

    /// <summary>
    /// With an empty name, only the id is updated. A rebound line is written only when there was a
    /// previous id and a name is present.
    /// </summary>
    private void RebindLocalPlayer(Evidence row, long id, string? name, string source) {
        var previous = localPlayerId;
        localPlayerId = id;
        if (!string.IsNullOrWhiteSpace(name)) {
            localPlayerName = name;
            players[id] = name;
            EmitPendingLocalEquipment(row, id, name);
        }
        if (previous is null || string.IsNullOrWhiteSpace(name)) return;
        writer.WriteLine(JsonSerializer.Serialize(new { type = "local_player_rebound", capturedAt = row.CapturedAt, timestampUnixMs = row.TimestampUnixMs,
            entityId = id, previousPlayerEntityId = previous, playerName = name, server = ServerFor(row), observationSource = source }, json));
        Interlocked.Increment(ref events);
        Console.Error.WriteLine($"[lorrario] local_player_bound name={name} previousId={previous} id={id} server={ServerFor(row)}");
    }

    /// <summary>
    /// Writes the first player_observed for the local entity from cached equipment, followed by
    /// pending resources and statuses.
    /// </summary>
    private void EmitPendingLocalEquipment(Evidence row, long id, string name) {
        if (announcedPlayers.Contains(id) || !playerEquipment.TryGetValue(id, out var equipment)) return;
        announcedPlayers.Add(id); WritePlayerObserved(row, id, name, equipment, false, "local-player-event-cached-equipment");
        EmitPendingPlayerResources(row, id, name);
        EmitPendingPlayerStatuses(row, id, name);
    }

    /// <summary>
    /// Written once per writer, as soon as both a local id and a local name are known.
    /// </summary>
    private void WriteLoginIfReady(Evidence row) {
        if (loginWritten || localPlayerId is not { } playerId || string.IsNullOrWhiteSpace(localPlayerName)) return;
        loginWritten = true;
        writer.WriteLine(JsonSerializer.Serialize(new { type = "local_login", capturedAt = row.CapturedAt, timestampUnixMs = row.TimestampUnixMs,
            entityId = playerId, playerName = localPlayerName, server = ServerFor(row), observationSource = "join-plus-local-profile" }, json));
        Interlocked.Increment(ref events);
        Console.Error.WriteLine($"[lorrario] local_player name={localPlayerName} id={playerId} server={ServerFor(row)}");
    }

    /// <summary>
    /// The server is the source address for outgoing rows and the destination otherwise. A fixed
    /// prefix table maps it to a region, and "unknown" is returned when nothing matches.
    /// </summary>
    private static string ServerFor(Evidence row) {
        var server = row.Direction == PacketDirection.Out ? row.Source : row.Destination;
        return server.StartsWith("5.188.125.", StringComparison.Ordinal) ? "Asia" :
            server.StartsWith("193.169.238.", StringComparison.Ordinal) ? "Europe" :
            server.StartsWith("5.45.187.", StringComparison.Ordinal) ? "Americas" : "unknown";
    }

    /// <summary>
    /// The enchantment is the number after the last '@' in the internal name, for example "X@3"
    /// gives 3. With no '@' or unparsable text it stays 0.
    /// </summary>
    private PlayerEquipmentSlot Equipment(string slot, int itemIndex, SelectedSkillSlot? consumableSkill = null, EquipmentQualityBinding? qualityItem = null) {
        var item = items.Find(itemIndex);
        var itemName = item?.InternalName;
        var enchantment = 0;
        if (itemName is not null && itemName.LastIndexOf('@') is var at && at >= 0)
            _ = int.TryParse(itemName[(at + 1)..], out enchantment);
        return new(slot, itemIndex, itemName, item?.EnglishName, enchantment, item?.StaticItemPower, consumableSkill?.SpellIndex,
            consumableSkill?.InternalName, consumableSkill?.EnglishName, item?.PowerDefinition?.TwoHanded == true, qualityItem?.Item.Quality,
            qualityItem?.Item.ObjectId, qualityItem?.Source);
    }

    /// <summary>
    /// Only equipment slots 8 and 9 have consumable skills, read from skill slots 12 and 13. A
    /// value of 65535 or a list that is too short gives null.
    /// </summary>
    private SelectedSkillSlot? ConsumableSkill(int equipmentSlot, IReadOnlyList<int> selectedSkills) {
        const int none = 65535;
        var skillSlot = equipmentSlot switch { 8 => 12, 9 => 13, _ => -1 };
        return skillSlot >= 0 && selectedSkills.Count > skillSlot && selectedSkills[skillSlot] != none ? SelectedSkill(skillSlot, selectedSkills[skillSlot]) : null;
    }

    private SelectedSkillSlot SelectedSkill(int slot, int spellIndex) {
        var value = spells.Find(spellIndex);
        return new(slot, spellIndex, value?.InternalName, value?.EnglishName, value?.EnglishDescription);
    }

    /// <summary>
    /// Each combat code keeps its spell index under a different key. Codes without a listed key
    /// return null.
    /// </summary>
    private static int? SpellIndex(Decoded e) {
        var key = e.Code switch { 6 => "7", 14 => "5", 18 or 21 => "1", 19 => "2", _ => null };
        return key is not null && e.P.TryGetValue(key, out var raw) ? Integer(raw) : null;
    }
    private static bool Decimal(Dictionary<string, object?> values, string key, out double value) { value = 0; return values.TryGetValue(key, out var raw) && raw is not null && double.TryParse(raw.ToString(), out value); }
    /// <summary>
    /// Gives raw keys readable names for each combat code. Only keys present in the entry are
    /// included, and an unlisted code gives an empty dictionary.
    /// </summary>
    private static Dictionary<string, object?> Fields(Decoded e) {
        var names = e.Code switch {
            6 => new[] { ("0", "AffectedId"), ("3", "SpellSourceName"), ("1", "Change"), ("2", "NewHealth"), ("4", "EffectType"), ("5", "CasterType"), ("6", "CasterId"), ("7", "SpellIndex") },
            8 => new[] { ("0", "AffectedId"), ("3", "SpellSourceName"), ("1", "EffectName"), ("2", "Status"), ("4", "EffectType"), ("5", "CasterId"), ("6", "SpellIndex") },
            9 => new[] { ("0", "AffectedId"), ("3", "SpellIndex") },
            14 => new[] { ("0", "CasterId1"), ("3", "SpellSourceName"), ("5", "SpellIndex"), ("6", "SourceObjectIndex"), ("7", "AffectedId1"), ("8", "Damage") },
            18 => new[] { ("0", "CasterId1"), ("3", "AffectedId1"), ("1", "SpellIndex"), ("2", "DamageType"), ("4", "Damage"), ("6", "CasterType") },
            19 => new[] { ("0", "CasterId1"), ("3", "AffectedId1"), ("2", "SpellIndex"), ("6", "Damage") },
            21 => new[] { ("3", "CasterId1"), ("0", "AffectedId1"), ("1", "SpellIndex"), ("2", "DamageType"), ("4", "Damage") },
            22 => new[] { ("0", "CasterId1"), ("3", "TargetId"), ("1", "SpellIndex"), ("2", "DamageType"), ("4", "Damage") },
            _ => Array.Empty<(string, string)>()
        };
        return names.Where(x => e.P.ContainsKey(x.Item1)).ToDictionary(x => x.Item2, x => e.P[x.Item1]);
    }
}
