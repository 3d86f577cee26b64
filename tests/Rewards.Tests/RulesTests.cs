/*
 * Tests the reward plug-in's rules through its own classes. Covered are level-file parsing and
 * merging, claiming levels in order with the restart after the last one, and the boss-key lock.
 * Also covered are the list window and fill arithmetic, the minute gate, the presence check, the
 * activity window and the admin command's usage replies. Each test builds fresh state, and Ladder
 * supplies the level lists.
 */
using System;
using System.Collections.Generic;
using Rewards;
using Xunit;

namespace Rewards.Tests;

/// <summary>The rules the jobs rest on, through the plug-in's own classes.</summary>
public class RulesTests
{
    /// <summary>
    /// Numbers levels from 1 in argument order, each granting 10 Wood; Ladder(10, 20) gives level 1
    /// at 10 minutes and level 2 at 20.
    /// </summary>
    static List<RewardLevel> Ladder(params int[] minutes)
    {
        List<RewardLevel> levels = new();
        for (int i = 0; i < minutes.Length; i++)
            levels.Add(new RewardLevel { Number = i + 1, Minutes = minutes[i], Items = { new RewardItem { Prefab = "Wood", Amount = 10 } } });
        return levels;
    }

    [Fact]
    public void LevelFilesParseMergeAndRoundTrip()
    {
        List<string> warnings = new();
        // Besides valid levels, this text has a lowercase key, a repeated [1], a non-numeric
        // section, an unknown prefab, negative minutes and a zero amount; the test expects levels
        // 3, 4 and 5 to be left out, each with a warning.
        string a = "[2]\nMinutes = 90\nItems = SwordBronze:1, Honey:6\nRequiredKey = defeated_eikthyr\n[1]\nminutes = 30\nItems = Wood:100\n[1]\nMinutes = 5\nItems = Stone:1\n[x]\nMinutes = 1\n[3]\nMinutes = 100\nItems = Nope:1\n[4]\nMinutes = -1\nItems = Wood:1\n[5]\nMinutes = 1\nItems = Wood:0";
        string b = "[2]\nMinutes = 10\nItems = Wood:1\n[6]\nMinutes = 200\nItems = Stone:5";
        // The sources go in with sub/b.cfg first, so the result depends on Merge's own ordering;
        // the predicate decides which prefabs exist, and every warning is prefixed with its file
        // path.
        List<RewardLevel> merged = RewardLevels.Merge(new[] { ("sub/b.cfg", b), ("A.cfg", a) }, p => p != "Nope", warnings.Add);

        Assert.Equal(new[] { 1, 2, 6 }, merged.ConvertAll(l => l.Number));
        Assert.Equal(30, merged[0].Minutes); // the first copy of a duplicated number wins
        Assert.Equal(90, merged[1].Minutes); // A.cfg sorts before sub/b.cfg and keeps level 2
        Assert.Equal("defeated_eikthyr", merged[1].RequiredKey);
        Assert.Contains(warnings, w => w.StartsWith("A.cfg: ") && w.Contains("duplicated"));
        Assert.Contains(warnings, w => w.Contains("Invalid level section [x]"));
        Assert.Contains(warnings, w => w.Contains("unknown item 'Nope'"));
        Assert.Contains(warnings, w => w.Contains("Level 4 has an invalid Minutes"));
        Assert.Contains(warnings, w => w.Contains("invalid item entry 'Wood:0'"));
        Assert.Contains(warnings, w => w.StartsWith("sub/b.cfg: level 2 already defined in A.cfg"));

        string text = RewardLevels.Serialize(merged);
        // The warning callback throws, so any warning while parsing serialized output fails the
        // test; serializing the parsed levels again must reproduce the text exactly.
        List<RewardLevel> back = RewardLevels.Parse(text, _ => true, w => throw new Exception(w));
        Assert.Equal(text, RewardLevels.Serialize(back));
        Assert.Equal(2, back[1].Items.Count);
    }

    [Fact]
    public void ClaimFollowsUnlockOrderAndTheRestartRule()
    {
        List<RewardLevel> levels = Ladder(10, 20);
        // With 15 minutes only the 10-minute level is unlocked, and Claim takes a zero-based index
        // that must name the next unclaimed level.
        PlayerRecord r = new() { ActiveMinutes = 15 };
        Assert.Equal(1, RewardProgress.Unlocked(r, levels));
        Assert.Null(RewardProgress.Claim(r, levels, true, 1)); // stale or forged index
        PendingGrant first = RewardProgress.Claim(r, levels, true, 0);
        Assert.Equal(1, first.Id);
        Assert.Null(RewardProgress.Claim(r, levels, true, 1)); // level 2 not unlocked yet

        r.ActiveMinutes = 25;
        PendingGrant second = RewardProgress.Claim(r, levels, true, 1);
        Assert.Equal(2, second.Id);
        // Claiming the last level with restart allowed clears minutes and claimed level and moves
        // to cycle 2, while both grants stay pending.
        Assert.Equal((0, 0, 2, 2), (r.ActiveMinutes, r.ClaimedLevel, r.Cycle, r.PendingGrants.Count));

        PlayerRecord done = new() { ActiveMinutes = 25, ClaimedLevel = 2 };
        // A finished ladder with restart off neither accrues nor normalizes; with restart on,
        // Normalize resets it and reports the change, and an empty level list never accrues.
        Assert.False(RewardProgress.CanAccrue(done, levels, false));
        Assert.False(RewardProgress.Normalize(done, levels, false));
        Assert.True(RewardProgress.Normalize(done, levels, true));
        Assert.Equal((0, 0, 2), (done.ActiveMinutes, done.ClaimedLevel, done.Cycle));
        Assert.False(RewardProgress.CanAccrue(done, new List<RewardLevel>(), true));
    }

    [Fact]
    public void BossKeyHoldsOnlyTheFirstCycle()
    {
        List<RewardLevel> levels = Ladder(10, 20);
        levels[1].RequiredKey = "defeated_eikthyr";
        PlayerRecord r = new() { ActiveMinutes = 30, ClaimedLevel = 1 };
        // The lock holds only when the next level's minutes are met and its key is missing: 30
        // minutes against 20 with no key is locked, and 15 minutes is not.
        Assert.True(RewardProgress.TimeLocked(r, levels, _ => false));
        Assert.False(RewardProgress.TimeLocked(r, levels, k => k == "defeated_eikthyr"));
        r.ActiveMinutes = 15;
        Assert.False(RewardProgress.TimeLocked(r, levels, _ => false)); // time not met yet
        // From cycle 2 on, the key requirement no longer applies, so the same 30 minutes without
        // the key is unlocked.
        r.Cycle = 2;
        r.ActiveMinutes = 30;
        Assert.False(RewardProgress.LockApplies(r, levels[1]));
        Assert.False(RewardProgress.TimeLocked(r, levels, _ => false));
    }

    [Fact]
    public void SlotsWindowAndFill()
    {
        // The cases cover a first argument above the second, one below it that yields zero, and
        // negative or zero later arguments that still yield 5.
        Assert.Equal(3, RewardProgress.SlotsNeeded(130, 20, 50));
        Assert.Equal(0, RewardProgress.SlotsNeeded(10, 20, 50));
        Assert.Equal(5, RewardProgress.SlotsNeeded(5, -3, 0));
        // Window returns inclusive bounds of at most six entries around an index: with 4 entries
        // it spans 0 to 3, index 10 of 20 gives 8 to 13, and index 19 is clamped to 14 to 19.
        Assert.Equal((0, 3), RewardProgress.Window(2, 4));
        Assert.Equal((8, 13), RewardProgress.Window(10, 20));
        Assert.Equal((14, 19), RewardProgress.Window(19, 20));
        List<RewardLevel> levels = Ladder(30, 90, 90);
        // Fill measures progress from the previous level's minutes: (60 - 30) / (90 - 30) = 0.5.
        // Two levels at 90 give 0 below and 1 at the threshold, and an index past the list gives
        // 0.
        Assert.Equal(0.5f, RewardProgress.Fill(new PlayerRecord { ActiveMinutes = 60 }, levels, 1));
        Assert.Equal(0f, RewardProgress.Fill(new PlayerRecord { ActiveMinutes = 80 }, levels, 2));
        Assert.Equal(1f, RewardProgress.Fill(new PlayerRecord { ActiveMinutes = 90 }, levels, 2));
        Assert.Equal(0f, RewardProgress.Fill(new PlayerRecord(), levels, 5));
    }

    [Fact]
    public void MinuteGateRefusesFastAndStillMinutes()
    {
        MinuteGate gate = new();
        Vector3Like here = new() { X = 1, Y = 0, Z = 1 };
        // Times are seconds; here is (1, 0, 1), so X = 2.5 lies about 1.8 m away, inside the 2 m
        // radius. A zero radius refuses even the first minute.
        Assert.True(gate.Accept(0, here, 2));
        Assert.False(gate.Accept(30, here, 2)); // under 55 s since the last one
        Assert.True(gate.Accept(60, new Vector3Like { X = 2.5 }, 2)); // moved 1.8 m: still the same anchor
        Assert.False(gate.Accept(120, here, 2)); // two minutes within 2 m of the anchor
        Assert.True(gate.Accept(180, new Vector3Like { X = 10 }, 2)); // moved away: a new anchor
        Assert.False(new MinuteGate().Accept(0, here, 0));
    }

    [Fact]
    public void PresenceCheckDueAckAndDeadline()
    {
        PresenceState presence = new(new Random(1));
        // Bounds are minutes and NextAt is seconds, so 5 to 15 minutes puts the check between 300
        // and 900.
        presence.Start(0, 15, 5); // reversed bounds: 5 to 15 minutes
        Assert.InRange(presence.NextAt, 300, 900);
        Assert.Null(presence.Due(presence.NextAt - 1, 1));
        long token = presence.Due(presence.NextAt, 1).Value;
        Assert.Null(presence.Due(presence.NextAt + 1, 1)); // one check at a time
        Assert.True(presence.Counts(presence.Deadline));
        Assert.False(presence.Counts(presence.Deadline + 1));
        Assert.False(presence.Ack(token + 1, 0, 1, 1));
        // An ack with the right token clears it, and the next check is scheduled from the ack
        // time: 1000 plus 1 minute gives 1060.
        Assert.True(presence.Ack(token, 1000, 1, 1));
        Assert.Null(presence.Token);
        Assert.True(presence.Counts(5000));
        Assert.Equal(1060, presence.NextAt);
    }

    [Fact]
    public void ActivityWindowCountsCriteriaAndIdle()
    {
        ActivityWindow window = new();
        // IsValid takes the criteria needed, the current time and the idle limit in seconds.
        Assert.False(window.IsValid(0, 0, 180)); // no input yet counts as idle
        window.MarkInput(100);
        window.AddMove(5);
        window.AddMove(3);
        window.AddAction(ActivityKind.Jump);
        window.AddAction(ActivityKind.Jump);
        window.AddTarget(7);
        window.AddTarget(7);
        Assert.True(window.IsValid(1, 150, 180));
        Assert.False(window.IsValid(2, 150, 180)); // repeats count once
        window.AddCameraTurn(90);
        window.AddAction(ActivityKind.Attack);
        window.AddTarget(8);
        Assert.True(window.IsValid(4, 150, 180));
        // The input at 100 is 180 s old at 280, which already counts as idle.
        Assert.False(window.IsValid(1, 280, 180)); // idle for 180 s
        window.Reset();
        Assert.False(window.IsValid(1, 150, 180));
        // Reset clears the counted criteria but keeps the last input time, so zero criteria is
        // valid at 150 while it was not before any input.
        Assert.True(window.IsValid(0, 150, 180));
    }

    [Theory]
    [InlineData("")]
    [InlineData("rewards_nope Bob")]
    [InlineData("rewards_add Bob")]
    [InlineData("rewards_add Bob many")]
    [InlineData("rewards_reset")]
    public void AdminCommandUsageErrors(string line)
    {
        // Empty input, an unknown command, a missing or non-numeric amount and a missing player
        // name all return the usage message key.
        Assert.Equal("$rw_cmd_usage", RewardsAdmin.Execute(line));
    }
}
