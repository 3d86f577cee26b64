using System;
using System.Collections.Generic;

namespace Rewards;

/// <summary>Progression rules, kept free of Unity.</summary>
static class RewardProgress
{
    /// <summary>How many levels the accrued time has unlocked, ignoring biome locks.</summary>
    internal static int Unlocked(PlayerRecord r, IReadOnlyList<RewardLevel> levels)
    {
        int unlocked = 0;
        while (unlocked < levels.Count && levels[unlocked].Minutes <= r.ActiveMinutes) unlocked++;
        return unlocked;
    }

    /// <summary>True when a level carries a lock that the current cycle actually enforces.</summary>
    internal static bool LockApplies(PlayerRecord r, RewardLevel level)
        => level.RequiredKey.Length > 0 && r.Cycle == 1;

    /// <summary>
    /// True when a level's time requirement is met but its biome lock blocks it.
    /// Only the first blocking level matters: while it is locked, the ones after it
    /// cannot be claimed either.
    /// </summary>
    internal static bool TimeLocked(PlayerRecord r, IReadOnlyList<RewardLevel> levels,
        Func<string, bool> hasKey)
    {
        for (int i = Math.Max(0, r.ClaimedLevel); i < levels.Count; i++)
        {
            RewardLevel level = levels[i];
            if (LockApplies(r, level) && !hasKey(level.RequiredKey))
                return r.ActiveMinutes >= level.Minutes;
        }
        return false;
    }

    /// <summary>
    /// Claims level `expected`, recording a pending grant for its items. Returns null
    /// unless the level is next in line and unlocked -- a stale or forged request is refused.
    /// </summary>
    internal static PendingGrant Claim(PlayerRecord r, IReadOnlyList<RewardLevel> levels, bool restart, int expected)
    {
        // A negative ClaimedLevel or an index past the unlocked count is refused along with any
        // mismatch.
        if (expected != r.ClaimedLevel || r.ClaimedLevel < 0 || r.ClaimedLevel >= Unlocked(r, levels)) return null;

        RewardLevel level = levels[r.ClaimedLevel];
        // The id is incremented before use, so each grant gets a new id.
        PendingGrant grant = new PendingGrant { Id = ++r.NextGrantId };
        foreach (RewardItem ri in level.Items) grant.Items.Add(new GrantItem { Prefab = ri.Prefab, Amount = ri.Amount });
        r.PendingGrants.Add(grant);
        r.ClaimedLevel++;

        // On restart the finished ladder resets right away, but the grant just recorded stays
        // pending.
        if (restart && r.ClaimedLevel >= levels.Count)
        {
            r.ActiveMinutes = 0;
            r.ClaimedLevel = 0;
            r.Cycle++;
        }
        return grant;
    }

    /// <summary>No accrual once the ladder is finished without the restart setting.</summary>
    internal static bool CanAccrue(PlayerRecord r, IReadOnlyList<RewardLevel> levels, bool restart)
    {
        if (levels.Count == 0) return false;
        return restart || r.ClaimedLevel < levels.Count;
    }

    /// <summary>How many inventory slots one item needs once existing stacks are counted.</summary>
    internal static int SlotsNeeded(int amount, int freeInStacks, int maxStack)
    {
        // A negative free count is treated as 0. Example: 130 items with 20 free and max 50 leaves
        // 110, which needs 3 slots.
        int toPlace = amount - Math.Max(0, freeInStacks);
        if (toPlace <= 0) return 0;
        int per = Math.Max(1, maxStack);
        // Integer ceiling division; a max stack below 1 counts as 1.
        return (toPlace + per - 1) / per;
    }

    /// <summary>
    /// Applies the restart rule to an already-persisted state and reports whether it
    /// was finished. Never discards unclaimed progress.
    /// </summary>
    internal static bool Normalize(PlayerRecord r, IReadOnlyList<RewardLevel> levels, bool restart)
    {
        // Progress is reset only when restart is on and every level is claimed.
        if (!restart || levels.Count == 0 || r.ClaimedLevel < levels.Count) return false;
        r.ActiveMinutes = 0;
        r.ClaimedLevel = 0;
        r.Cycle++;
        return true;
    }

    /// <summary>
    /// Inclusive window of `visible` levels that shows up to two levels before the
    /// current one, so the player sees both what is finished and what lies ahead.
    /// </summary>
    internal static (int First, int Last) Window(int current, int total, int visible = 6)
    {
        if (total <= visible) return (0, Math.Max(0, total - 1));
        // With 20 levels and current 10 the window is 8 to 13; with current 19 it is clamped to 14
        // to 19.
        int first = Math.Max(0, Math.Min(current - 2, total - visible));
        return (first, first + visible - 1);
    }

    /// <summary>How much of a bar is filled for a level, measured from the one before it.</summary>
    internal static float Fill(PlayerRecord r, IReadOnlyList<RewardLevel> levels, int index)
    {
        if (index < 0 || index >= levels.Count) return 0f;
        int from = index == 0 ? 0 : levels[index - 1].Minutes;
        int to = levels[index].Minutes;
        if (r.ActiveMinutes >= to) return 1f;
        // Guards against non-increasing Minutes, which would otherwise divide by zero or go
        // negative.
        if (r.ActiveMinutes <= from || to <= from) return 0f;
        // Example: previous level at 30, this one at 90, 60 minutes played gives 0.5.
        return (float)(r.ActiveMinutes - from) / (to - from);
    }
}
