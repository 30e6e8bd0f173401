/*
 * Tests the coach helpers of the viewer: item and spell mentions becoming chips, cast tags turned
 * into names, parsing of the quota answer, name masking, skill filtering, release version order,
 * and mapping fight time onto recorded clips. Most helpers are static and get their input built
 * inline. The privacy test changes a static mode shared by all callers and puts it back in a
 * finally block. The video timeline is the one stateful object, and it is given a clip duration
 * before it is queried.
 */
using System.Text.Json;
using DaldaFen.Viewer;

namespace DaldaFen.Tests.Viewer;

public sealed class CoachTests
{
    /// <summary>The request in the shape BuildPvpAnalysisPayload writes it.</summary>
    static string Request(bool offHand) => JsonSerializer.Serialize(new
    {
        mode = "all",
        input = new
        {
            fight = new
            {
                selectedEquipment = new object[]
                {
                    new { slot = "mainHand", name = "Expert's Broadsword", internalName = "T5_MAIN_SWORD" },
                    new { slot = "offHand", name = offHand ? "Expert's Shield" : "", internalName = offHand ? "T5_OFF_SHIELD" : "" },
                },
                opponentEquipment = new object[] { new { slot = "mainHand", name = "Adept's Longbow", internalName = "T4_2H_LONGBOW" } },
                localLoadout = new { q = new { internalName = "SLASH", name = "Slash", spellIndex = 10 } },
            },
        },
    });

    [Fact]
    public void MentionsTurnNamedItemsAndSpellsIntoChips()
    {
        var mentions = CoachEquipmentMentions.FromRequest(Request(offHand: true));

        // Expected parts are "Open with ", the Slash chip, plain text, the Broadsword chip, plain
        // text, then the Longbow chip. The short word "Broadsword" matches the full name "Expert's
        // Broadsword".
        var parts = mentions.Split("Open with Slash, then swap the Broadsword for the Longbow.").ToArray();

        // Only chip parts carry an internal name. Chips come out in text order, and Slash is typed
        // as a spell because it comes from the loadout, not the equipment.
        Assert.Equal([("Slash", "spell", "SLASH"), ("Broadsword", "item", "T5_MAIN_SWORD"), ("Longbow", "item", "T4_2H_LONGBOW")],
            parts.Where(part => part.InternalName is not null).Select(part => (part.Text, part.Kind, part.InternalName)));
        Assert.Equal("Open with ", parts[0].Text);
        Assert.True(CoachPresentation.HasOffHand(Request(offHand: true)));
        // The off-hand slot is still present here, but its name and internal name are empty, so it
        // must count as having no off-hand.
        Assert.False(CoachPresentation.HasOffHand(Request(offHand: false)));
    }

    [Fact]
    public void TimelineTextNamesTheCastsItTags()
    {
        // Id 9 has no name, which tests tags that cannot be resolved.
        string? Name(int id) => id switch { 1 => "Slash", 2 => "Shield Block", _ => null };

        // The tag becomes "Slash", and the name right after it is not repeated.
        Assert.Equal("Slash opened the fight.", CoachTimelineText.Resolve("[cast:1] Slash opened the fight.", Name));
        // Several ids in one tag are joined with ", ", and unknown id 9 is dropped.
        Assert.Equal("Slash, Shield Block too early", CoachTimelineText.Resolve("[cast:1, 2, 9] too early", Name));
        // A tag with no known id disappears together with its trailing space.
        Assert.Equal("Wait.", CoachTimelineText.Resolve("[cast:9] Wait.", Name));
        // Normalize works the other way: it removes a spoken name that sits just before its own
        // tag and keeps the tag.
        Assert.Equal("Use [cast:1] now", CoachSkillText.Normalize("Use Slash [cast:1] now", Name));
    }

    [Fact]
    public void QuotaParsesTheServiceAnswerAndRejectsOtherLimits()
    {
        // The reset time is five hours ahead, so the quota is still current.
        var reset = DateTimeOffset.UtcNow.AddHours(5).ToUnixTimeMilliseconds();
        JsonElement Quota(object value) => JsonSerializer.SerializeToElement(value);

        // One of three uses is left and nothing blocks, so the quota is not exhausted.
        var quota = CoachQuota.Parse(Quota(new { remaining = 1, total = 3, ipRemaining = 20, resetAt = reset, blockedBy = (string?)null }));
        Assert.False(quota.Exhausted);
        // blockedBy "ip" marks the quota exhausted even though two uses remain.
        Assert.True(CoachQuota.Parse(Quota(new { remaining = 2, total = 3, ipRemaining = 20, resetAt = reset, blockedBy = "ip" })).Exhausted);
        // This answer differs from the accepted one in its total of 5 and its missing blockedBy.
        Assert.Throws<InvalidDataException>(() => CoachQuota.Parse(Quota(new { remaining = 1, total = 5, ipRemaining = 20, resetAt = reset })));
        Assert.Throws<InvalidDataException>(() => CoachQuota.Parse(Quota(new { remaining = 1, total = 3, ipRemaining = 20, resetAt = reset, blockedBy = "other" })));
    }

    [Fact]
    public void NamesAreMaskedByTheChosenPrivacy()
    {
        // Mode is static, so it is saved here and restored in finally to keep other tests
        // unaffected.
        var previous = NamePrivacy.Mode;
        try
        {
            NamePrivacy.Mode = "enemy";
            // In "enemy" mode your own name shows, an opponent's is masked, and whitespace shows
            // as "—".
            Assert.Equal(("Me", NamePrivacy.Mask, "—"), (NamePrivacy.Display("Me"), NamePrivacy.Display("Foe", opponent: true), NamePrivacy.Display(" ")));
            // Redaction matches whole words without regard to case: "foe" is masked, while "Foes"
            // stays.
            Assert.Equal($"{NamePrivacy.Mask} hit Foes and {NamePrivacy.Mask}.", NamePrivacy.Redact("Foe hit Foes and foe.", ["Foe"]));
            NamePrivacy.Mode = "none";
            Assert.Equal("Foe hit.", NamePrivacy.Redact("Foe hit.", ["Foe"]));
        }
        finally { NamePrivacy.Mode = previous; }
    }

    [Fact]
    public void SkillFilterHidesOnlyTheGameMarkers()
    {
        Assert.False(PvpSkillFilter.IsPlayerFacing("corrupted_match_end_spell"));
        Assert.True(PvpSkillFilter.IsPlayerFacing("SLASH"));
        // Null counts as player facing, so only known markers are hidden.
        Assert.True(PvpSkillFilter.IsPlayerFacing(null));
    }

    [Fact]
    public void ReleaseVersionsOrderCandidatesBeforeTheirRelease()
    {
        Assert.True(ReleaseVersion.Parse("1.2.0")!.CompareTo(ReleaseVersion.Parse("1.2.0-rc3")) > 0);
        Assert.True(ReleaseVersion.Parse("1.2.0-rc3")!.CompareTo(ReleaseVersion.Parse("1.2.0-rc1")) > 0);
        // Parts compare as numbers: 10 > 9.
        Assert.True(ReleaseVersion.Parse("1.10.0")!.CompareTo(ReleaseVersion.Parse("1.9.9")) > 0);
        // Two-part versions and a "v" prefix do not parse.
        Assert.Null(ReleaseVersion.Parse("1.2"));
        Assert.Null(ReleaseVersion.Parse("v1.2.0"));
    }

    [Fact]
    public void VideoTimelineSeeksATimestampIntoTheClipThatHoldsIt()
    {
        const long Start = 1_700_000_000_000;
        // The first clip spans 10 s of the fight in 5 s of media.
        var timeline = new VirtualVideoTimeline([
            new PvpVideoSegmentInfo { Path = "a.mp4", StartedAtUnixMs = Start, EndedAtUnixMs = Start + 10_000 },
            new PvpVideoSegmentInfo { Path = "b.mp4", StartedAtUnixMs = Start + 10_000, EndedAtUnixMs = Start + 20_000 }]);
        // Clip 0 now maps 10000 ms of fight onto 5000 ms of media, a factor of 0.5.
        timeline.SetDuration(0, 5000);

        // Start + 8000 is 8000 ms into clip 0, and 8000 × 0.5 = 4000 ms of media.
        Assert.Equal((0, 4000d), timeline.AtTimestamp(Start + 8000));
        Assert.Equal(Start + 8000, timeline.TimestampAt(0, 4000));
        // A time on the boundary between clips goes to the later clip, at offset 0.
        Assert.Equal((1, 0d), timeline.AtTimestamp(Start + 10_000));
    }
}
