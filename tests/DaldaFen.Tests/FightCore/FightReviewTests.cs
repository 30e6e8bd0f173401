/*
 * Tests the fight review engine on hand-written rows in the decoded log's format.
 * FightLog.ReadFile parses a log into timed rows, each with its world epoch and source line;
 * FightReviewEngine.Build takes that log and a window of start, end and local entity and yields
 * the fight's players, casts, metrics, deaths and quality. ResourcesAt gives each player's health
 * and energy at a moment, Classify names an outcome from combat edges and deaths, and
 * FightReviewArchive stores reviews in a file beside the log and reads them back.
 */
using System.Text.Json;
using DaldaFen.FightCore;

namespace DaldaFen.Tests.FightCore;

public sealed class FightReviewTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("fightcore-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// Each row is serialised on its own, one JSON object per line.
    /// </summary>
    static string Row(object value) => JsonSerializer.Serialize(value);

    /// <summary>
    /// A code-6 health update; the raw values sit under fields, and the spell name is repeated in
    /// lower case as its English name.
    /// </summary>
    static string Health(long at, long target, long caster, double change, double newHealth, int spell, string name) => Row(new
    {
        type = "combat_event", timestampUnixMs = at, eventCode = 6, eventName = "health_update",
        fields = new Dictionary<string, object> { ["AffectedId"] = target, ["Change"] = change, ["NewHealth"] = newHealth, ["CasterId"] = caster, ["SpellIndex"] = spell },
        spellIndex = spell, internalName = name, spellEnglishName = name.ToLowerInvariant()
    });

    /// <summary>A duel in the writer's row format: the local player 1 kills the opponent 2.</summary>
    string WriteDuel()
    {
        // Player 1 is local and friendly, player 2 hostile; the last hit at 12000 brings 2 to 0
        // and is followed by its death row.
        var path = Path.Combine(folder, "combat.jsonl");
        File.WriteAllLines(path,
        [
            Row(new { type = "schema", schemaVersion = 2 }),
            Row(new { type = "map_context", timestampUnixMs = 1000, clusterIndex = "4201", zone = "Black" }),
            Row(new { type = "player_observed", timestampUnixMs = 2000, entityId = 1, playerName = "Me", hostile = false,
                equipment = new object[] { new { slot = "mainHand", itemIndex = 100, internalName = "T4_MAIN_SWORD" }, new { slot = "chest", itemIndex = 0 } },
                selectedSkills = new object[] { new { slot = 0, spellIndex = 10, internalName = "SLASH" } } }),
            Row(new { type = "player_observed", timestampUnixMs = 3000, entityId = 2, playerName = "Foe", hostile = true,
                equipment = new object[] { new { slot = "mainHand", itemIndex = 200, internalName = "T5_MAIN_AXE" } }, selectedSkills = Array.Empty<object>() }),
            Row(new { type = "player_observed", timestampUnixMs = 3500, entityId = 1, playerName = "Me", hostile = false,
                equipment = new object[] { new { slot = "mainHand", itemIndex = 0 } }, selectedSkills = Array.Empty<object>() }),
            Row(new { type = "observed_item_power", timestampUnixMs = 4000, entityId = 2, playerName = "Foe", itemPower = 1100.0, observationSource = "observed-item-power" }),
            Row(new { type = "combat_event", timestampUnixMs = 10000, eventCode = 14, eventName = "cast_start",
                fields = new Dictionary<string, object> { ["CasterId1"] = 1, ["SpellIndex"] = 10, ["AffectedId1"] = 2 }, internalName = "SLASH", spellEnglishName = "Slash" }),
            Health(10100, 2, 1, -300, 700, 10, "SLASH"),
            Health(10500, 2, 2, 100, 800, 20, "HEAL"),
            Health(10700, 1, 2, -200, 800, 21, "CHOP"),
            Row(new { type = "player_resource_state", timestampUnixMs = 11000, entityId = 1, playerName = "Me", health = 800.0, maxHealth = 1000.0, energy = 50.0, maxEnergy = 100.0 }),
            Health(12000, 2, 1, -900, 0, 10, "SLASH"),
            Row(new { type = "combat_death", timestampUnixMs = 12000, entityId = 2, targetName = "Foe", casterId = 1, observationSource = "photon-death-completion" }),
        ]);
        return path;
    }

    [Fact]
    public void BuildReviewsADuelFromTheLog()
    {
        var log = FightLog.ReadFile(WriteDuel());

        // The window 9000 to 13000 covers every combat row, from 10000 to 12000.
        var review = FightReviewEngine.Build(log, new FightWindow(9000, 13000, 1, [], "all hostile players player-died"));

        Assert.Equal("Killed", review.Result);
        Assert.Equal([2L], review.OpponentIds);
        // Both fighters are listed, local player first.
        Assert.Equal([1L, 2L], review.Players.Select(player => player.EntityId));
        // The latest loadout with a real item is the one before the window.
        Assert.Equal("T4_MAIN_SWORD", review.Players[0].Equipment.Single(item => item.GetProperty("slot").GetString() == "mainHand").GetProperty("internalName").GetString());
        Assert.Equal("SLASH", review.Players[0].SelectedSkills.Single().GetProperty("internalName").GetString());
        // The item power is taken from the observed_item_power row at 4000.
        Assert.Equal(1100, review.Players[1].ItemPower);
        // The name comes from the player_observed row for entity 2.
        Assert.Equal("Foe", review.Players[1].Name);
        var slash = review.Casts.Single(cast => cast.InternalName == "SLASH");
        // Slash is rebuilt from the cast_start at 10000 and both SLASH hits, 300 and 900, so its
        // damage is 1200; each hit is tied to it exactly.
        Assert.Equal((FightSchema.Reconstructed, 1200.0, 2L), (slash.Origin, slash.Damage, slash.TargetId!.Value));
        Assert.All(slash.Effects, effect => Assert.Equal(FightSchema.Exact, effect.Association));
        var heal = review.Casts.Single(cast => cast.InternalName == "HEAL");
        // The heal at 10500 has no cast_start before it, so that cast is only inferred.
        Assert.Equal((FightSchema.Inferred, 100.0), (heal.Origin, heal.Healing));
        // 1200 is the 300 and 900 dealt, 200 the CHOP hit taken, and 100 matches the foe's
        // self-heal.
        Assert.Equal(new FightMetrics(1200, 200, 0, 100), review.Metrics);
        // The single death is player 2 at 12000, killed by player 1.
        Assert.Equal(new CombatDeath(12000, 2, 1), Assert.Single(review.Deaths));
        Assert.Equal(0, review.Quality.UnresolvedEffects);
        Assert.Equal(FightSchema.FameDown, review.Quality.OutcomeReason);
    }

    [Fact]
    public void ResourcesAtFollowTheRowsUpToTheMoment()
    {
        var log = FightLog.ReadFile(WriteDuel());

        // At 10800 only the CHOP hit at 10700 has set player 1's health.
        var before = Assert.Single(FightReviewEngine.ResourcesAt(log, [1], 10800));
        // At 11500 the resource row at 11000 counts too; the predicate picks player 1 out of the
        // two asked for.
        var after = Assert.Single(FightReviewEngine.ResourcesAt(log, [1, 2], 11500), state => state.EntityId == 1);

        // A health event alone gives the value; the resource row adds the maximum and energy.
        Assert.Equal((800.0, (double?)null, 10700L), (before.Health.Value!.Value, before.Health.Maximum, before.Health.UpdatedAtUnixMs!.Value));
        Assert.Equal((800.0, 1000.0, 50.0), (after.Health.Value!.Value, after.Health.Maximum!.Value, after.Energy.Value!.Value));
        // No row gives a mount value, so it stays empty.
        Assert.Null(after.Mount.Value);
        // Before any row there is no state to report at all.
        Assert.Empty(FightReviewEngine.ResourcesAt(log, [1], 500));
    }

    [Fact]
    public void ArchiveReadsBackWhatWasWrittenAndRejectsOtherVersions()
    {
        var path = WriteDuel();
        var review = FightReviewEngine.Build(FightLog.ReadFile(path), new FightWindow(9000, 13000, 1, []));

        // No archive has been written yet, so Read gives null.
        Assert.Null(FightReviewArchive.Read(path));
        FightReviewArchive.Write(path, [review]);
        var read = Assert.Single(FightReviewArchive.Read(path)!);

        // The archive sits beside the log, with .fights.json appended to its path.
        Assert.True(File.Exists(path + ".fights.json"));
        // The allies are excluded from the comparison by copying the written ones into the read
        // window.
        Assert.Equal((review.Window, review.Result, review.Metrics, review.Quality), (read.Window with { AllyEntityIds = review.Window.AllyEntityIds }, read.Result, read.Metrics, read.Quality));
        // Casts are compared by id, damage and effect count.
        Assert.Equal(review.Casts.Select(cast => (cast.Id, cast.Damage, cast.Effects.Length)), read.Casts.Select(cast => (cast.Id, cast.Damage, cast.Effects.Length)));
        // An archive from another engine version is treated as absent.
        File.WriteAllText(path + ".fights.json", """{"engineVersion":"fight-core-7","reviews":[]}""");
        Assert.Null(FightReviewArchive.Read(path));
        // So is one that does not parse.
        File.WriteAllText(path + ".fights.json", "{not json");
        Assert.Null(FightReviewArchive.Read(path));
    }

    [Fact]
    public void FightLogSkipsTheHeaderCountsBadLinesAndSplitsWorlds()
    {
        var path = Path.Combine(folder, "growing.jsonl");
        File.WriteAllText(path, string.Join('\n',
            Row(new { type = "schema", schemaVersion = 2 }),
            Row(new { type = "map_context", timestampUnixMs = 10, clusterIndex = "A" }),
            "not json",
            Row(new { type = "player_observed", entityId = 1 }),
            Row(new { type = "map_context", timestampUnixMs = 20, clusterIndex = "a" }),
            "",
            Row(new { type = "map_context", timestampUnixMs = 30, clusterIndex = "B", observationSource = "pot" }),
            Row(new { type = "player_observed", timestampUnixMs = 40, entityId = 1 }),
            "{\"type\":\"combat_event\",\"timestampUnix"));

        var log = FightLog.ReadFile(path);

        // The header gives no row; of the other lines that give none, the blank line, the row
        // without a timestamp, the plain text and the cut-off row, three count as malformed.
        Assert.Equal(3, log.MalformedRows);
        Assert.Equal([(10L, 0L, 2L), (20L, 0L, 5L), (30L, 1L, 7L), (40L, 1L, 8L)], log.Rows.Select(row => (row.At, row.Epoch, row.Evidence.Row)));
        // The evidence keeps the row's observationSource.
        Assert.Equal("pot", log.Rows[2].Evidence.Source);
        // An inverted window is refused.
        Assert.Throws<ArgumentException>(() => FightReviewEngine.Build(log, new FightWindow(50, 40, 1, [])));
    }

    [Fact]
    public void ClassifyNamesEachOutcomeFromTheLocalPlayersSide()
    {
        HashSet<long> solo = [1];
        // An edge is one hit from source to target at a time; a death names the player and the
        // killer, if known.
        CombatEdge Edge(long at, long source, long target) => new(at, source, target);
        CombatDeath Death(long at, long player, long? killer) => new(at, player, killer);

        // With a second member on the local team the outcome is TeamUnknown, even with no edges or
        // deaths.
        Assert.Equal(FightSchema.TeamUnknown, FightReviewEngine.Classify(1, new HashSet<long> { 1, 5 }, [], []));
        // Both sides hit each other and both died: a trade.
        Assert.Equal(FightSchema.Traded, FightReviewEngine.Classify(1, solo, [Edge(0, 1, 2), Edge(0, 2, 1)], [Death(10, 2, 1), Death(11, 1, 2)]));
        // Only the foe hit, and the local player died.
        Assert.Equal(FightSchema.Insufficient, FightReviewEngine.Classify(1, solo, [Edge(0, 2, 1)], [Death(10, 1, 2)]));
        // A third fighter joining after the first second turns the loss into a rat.
        Assert.Equal(FightSchema.LostTeam, FightReviewEngine.Classify(1, solo, [Edge(0, 2, 1), Edge(5000, 3, 1)], [Death(6000, 1, 3)]));
        // Two attackers from the start who never touched each other gank.
        Assert.Equal(FightSchema.LostPairwise, FightReviewEngine.Classify(1, solo, [Edge(0, 2, 1), Edge(100, 3, 1)], [Death(500, 1, 3)]));
        // Hits with no death give no result.
        Assert.Equal(FightSchema.NoResult, FightReviewEngine.Classify(1, solo, [Edge(0, 1, 2)], []));
        // Player 3 hit 2 before the local player did, and the local player got the kill.
        Assert.Equal(FightSchema.WonConflict, FightReviewEngine.Classify(1, solo, [Edge(0, 3, 2), Edge(100, 1, 2)], [Death(200, 2, 1)]));
        // The local player hit first, and 3 joined only at the moment of the kill.
        Assert.Equal(FightSchema.WonPairwise, FightReviewEngine.Classify(1, solo, [Edge(100, 1, 2), Edge(200, 3, 2)], [Death(200, 2, 1)]));
        // A single hit followed by the kill is not enough for a full win.
        Assert.Equal(FightSchema.InsufficientPair, FightReviewEngine.Classify(1, solo, [Edge(100, 1, 2)], [Death(200, 2, 1)]));
        // The local player killed both foes it hit.
        Assert.Equal(FightSchema.WonTeam, FightReviewEngine.Classify(1, solo, [Edge(100, 1, 2), Edge(100, 1, 3)], [Death(200, 2, 1), Death(300, 3, 1)]));
        // The same two kills, but foes 2 and 3 also hit each other.
        Assert.Equal(FightSchema.WonTeamConflict, FightReviewEngine.Classify(1, solo, [Edge(100, 1, 2), Edge(100, 1, 3), Edge(400, 2, 3)], [Death(200, 2, 1), Death(300, 3, 1)]));
    }
}
