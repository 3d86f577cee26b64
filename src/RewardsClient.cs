/*
 * Mirrors the reward state on the client side. It receives the level table, the player record,
 * presence prompts and item grants over RPCs, and exposes derived values to the UI, raising
 * Changed after each update. A claim sends the expected level index to the server and blocks
 * further clicks until the next state packet clears _claiming. Grants wait in Incoming until Tick
 * finds the player alive, not teleporting, ready for DeliveryDelay seconds and with inventory
 * room. Each delivered grant is acknowledged by id and remembered in Delivered so that resends are
 * ignored.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using HarmonyLib;
using BepInEx.Bootstrap;

namespace Rewards;

static class RewardsClient
{
    internal static List<RewardLevel> Levels { get; private set; } = new List<RewardLevel>();
    internal static PlayerRecord State { get; private set; } = new PlayerRecord();

    internal static bool Paused { get; private set; }
    internal static bool Connected { get; private set; }
    internal static long? PresenceToken { get; private set; }
    internal static float PresenceDeadline { get; private set; }

    internal static event Action Changed;

    /// <summary>
    /// Because Delivered is cleared here, grant ids are deduplicated only within one session.
    /// </summary>
    internal static void Reset()
    {
        Levels = new List<RewardLevel>();
        State = new PlayerRecord();
        Paused = false;
        Connected = false;
        PresenceToken = null;
        _claiming = false;
        _readySince = -1f;
        Incoming.Clear();
        Delivered.Clear();
        Changed?.Invoke();
    }

    /// <summary>
    /// Each handler's argument types must match what the sender writes for that RPC name.
    /// </summary>
    internal static void Register(ZRpc rpc)
    {
        rpc.Register<string>(RewardsRpc.Levels, RPC_Levels);
        rpc.Register<ZPackage>(RewardsRpc.State, RPC_State);
        rpc.Register<long, int>(RewardsRpc.Presence, RPC_Presence);
        rpc.Register<long, ZPackage>(RewardsRpc.Grant, RPC_Grant);
        rpc.Register<string>(RewardsRpc.Message, RPC_Message);
    }

    internal static int Unlocked => RewardProgress.Unlocked(State, Levels);

    internal static bool TimeLocked => RewardProgress.TimeLocked(State, Levels, RewardsBiomeLock.Has);

    /// <summary>
    /// Null once every level in the current cycle has been claimed.
    /// </summary>
    internal static RewardLevel Next => State.ClaimedLevel >= Levels.Count ? null : Levels[State.ClaimedLevel];

    /// <summary>
    /// Counts consecutive claimable levels from ClaimedLevel and stops at the first one whose
    /// enforced key is missing. With ClaimedLevel 1, Unlocked 4 and a missing key on level index 2,
    /// the result is 1.
    /// </summary>
    internal static int ReadyCount
    {
        get
        {
            int unlocked = Unlocked, ready = 0;
            for (int i = State.ClaimedLevel; i < unlocked && i < Levels.Count; i++)
            {
                RewardLevel l = Levels[i];
                if (RewardProgress.LockApplies(State, l) && !RewardsBiomeLock.Has(l.RequiredKey)) break;
                ready++;
            }
            return ready;
        }
    }

    /// <summary>
    /// Checks run in order: time, then key, then inventory space. reasonToken is a text token that
    /// ClaimNext localizes. Space is checked only when a local player exists.
    /// </summary>
    internal static bool CanClaimNext(out string reasonToken)
    {
        reasonToken = "";
        RewardLevel level = Next;
        if (level == null || State.ClaimedLevel >= Unlocked)
        {
            reasonToken = "$rw_reason_time";
            return false;
        }
        if (RewardProgress.LockApplies(State, level) && !RewardsBiomeLock.Has(level.RequiredKey))
        {
            reasonToken = "$rw_reason_boss";
            return false;
        }
        Player player = Player.m_localPlayer;
        if (player != null
            && !HasSpace(player, level.Items.ConvertAll(i => new GrantItem { Prefab = i.Prefab, Amount = i.Amount })))
        {
            reasonToken = "$rw_reason_space";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Time at which the player last became able to receive items. -1 means the player is not
    /// currently able.
    /// </summary>
    static float _readySince = -1f;
    const float DeliveryDelay = 3f;
    /// <summary>
    /// Grants received but not yet placed, in arrival order.
    /// </summary>
    static readonly List<(long Id, List<GrantItem> Items)> Incoming = new List<(long, List<GrantItem>)>();
    // Ids delivered in this session, so a resend that crossed the acknowledgement is not delivered again.
    static readonly HashSet<long> Delivered = new HashSet<long>();

    // True while attempting to claim. Blocks duplicate clicks until the server has
    // processed the claim and returned a fresh state.
    static bool _claiming;

    /// <summary>Whether the inventory can hold every item, counting free room in existing stacks.</summary>
    internal static bool HasSpace(Player player, List<GrantItem> items)
    {
        // Totals the amount per prefab, then subtracts the slots each prefab needs from the empty
        // slot count. For example, 250 Wood with a max stack of 50 and 30 free in existing stacks
        // gives (220 + 49) / 50 = 5 slots.
        Inventory inventory = player.GetInventory();
        Dictionary<string, int> needed = new Dictionary<string, int>();
        // Merging repeated prefabs keeps the same free stack room from being counted twice.
        foreach (GrantItem item in items) needed[item.Prefab] = (needed.TryGetValue(item.Prefab, out int n) ? n : 0) + item.Amount;

        int freeSlots = inventory.GetEmptySlots();
        foreach (KeyValuePair<string, int> entry in needed)
        {
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(entry.Key) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue; // unknown items are skipped on delivery

            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            // Only stackable items look for room in existing stacks. The current world level is
            // passed, matching the world level that Deliver stamps on new items.
            int freeInStacks = shared.m_maxStackSize > 1
                ? inventory.FindFreeStackSpace(shared.m_name, Game.m_worldLevel) : 0;
            freeSlots -= RewardProgress.SlotsNeeded(entry.Value, freeInStacks, shared.m_maxStackSize);
            if (freeSlots < 0) return false;
        }
        return true;
    }

    internal static void ClaimNext()
    {
        string reason;
        if (!CanClaimNext(out reason))
        {
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, RewardsText.L(reason));
            return;
        }
        // This check comes after CanClaimNext, so a blocked claim still shows its reason. The flag
        // is cleared only by RPC_State.
        if (_claiming) return;
        _claiming = true;
        // Sending the current ClaimedLevel as the expected index lets the server refuse a claim
        // made against stale state.
        RewardsRpc.ToServer(RewardsRpc.Claim, State.ClaimedLevel);
    }

    internal static void AnswerPresence()
    {
        // The token is cleared after sending, so each prompt is answered at most once.
        long? token = PresenceToken;
        if (!token.HasValue) return;
        RewardsRpc.ToServer(RewardsRpc.PresenceAck, token.Value);
        PresenceToken = null;
        Changed?.Invoke();
    }

    internal static void Tick()
    {
        // Never spawn items mid-teleport or while dying/dead.
        Player player = Player.m_localPlayer;
        if (player == null || player.IsDead() || player.IsTeleporting())
        {
            // Resetting the timestamp restarts the delay after a respawn or teleport.
            _readySince = -1f;
            return;
        }
        if (_readySince < 0f) _readySince = Time.realtimeSinceStartup;
        // For example, if a teleport ends at t=100, queued grants wait until t=103.
        if (Incoming.Count == 0 || Time.realtimeSinceStartup - _readySince < DeliveryDelay) return;

        while (Incoming.Count > 0)
        {
            (long id, List<GrantItem> items) = Incoming[0];
            // If the head grant does not fit, the grants behind it wait too, which keeps delivery
            // in order.
            if (!HasSpace(player, items)) break; // retried on a later Tick
            // The id goes into Delivered before Deliver, so a resend arriving mid-delivery is
            // ignored.
            Incoming.RemoveAt(0);
            Delivered.Add(id);
            Deliver(player, id, items);
        }
    }

    static void RPC_Levels(ZRpc rpc, string raw)
    {
        Connected = true;
        // The server owns level validity: it filters on its own prefab catalogue.
        Levels = RewardLevels.Parse(raw, _ => true, w => RewardsPlugin.Log.LogWarning("[Levels] " + w));
        Changed?.Invoke();
    }

    static void RPC_State(ZRpc rpc, ZPackage pkg)
    {
        Connected = true;
        _claiming = false;
        // Computed from the old State, so the sound plays only when more levels unlock and some
        // are still unclaimed.
        int previousUnlocked = Unlocked;
        State = new PlayerRecord
        {
            ActiveMinutes = pkg.ReadInt(),
            ClaimedLevel = pkg.ReadInt(),
            Cycle = pkg.ReadInt()
        };
        // Read order must match the sender: three ints, then the paused flag, then whether a
        // presence prompt is pending.
        Paused = pkg.ReadBool();
        if (!pkg.ReadBool()) PresenceToken = null;
        if (Unlocked > previousUnlocked && Unlocked > State.ClaimedLevel)
            RewardsAudio.Play("SkillNode_Select", 0.08f);
        Changed?.Invoke();
    }

    static void RPC_Presence(ZRpc rpc, long token, int seconds)
    {
        PresenceToken = token;
        // Deadline uses the same realtimeSinceStartup clock that Tick uses.
        PresenceDeadline = Time.realtimeSinceStartup + seconds;
        RewardsAudio.Play("SkillTree_Click", 0.08f);
        Changed?.Invoke();
    }

    static void RPC_Grant(ZRpc rpc, long id, ZPackage pkg)
    {
        List<GrantItem> items = RewardsRpc.ReadItems(pkg);
        // The server resends until we acknowledge, so never queue the same id twice or deliver it again.
        if (Delivered.Contains(id) || Incoming.Exists(i => i.Id == id)) return;
        Incoming.Add((id, items));
        // Immediate delivery is tried, but DeliveryDelay and the space check still apply.
        Tick();
    }

    static void RPC_Message(ZRpc rpc, string text)
    {
        string message = RewardsText.L(text);
        Console.instance?.Print(message);
        Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, message);
    }

    /// <summary>
    /// Splits each amount into stacks no larger than the item's max stack, so 120 with a max of 50
    /// becomes 50, 50 and 20. Unknown prefabs are skipped, yet the grant is still acknowledged.
    /// </summary>
    static void Deliver(Player player, long id, List<GrantItem> items)
    {
        Inventory inventory = player.GetInventory();
        foreach (GrantItem grant in items)
        {
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(grant.Prefab) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                RewardsPlugin.Log.LogWarning($"[Grant] Unknown item '{grant.Prefab}' skipped.");
                continue;
            }
            int remaining = grant.Amount;
            while (remaining > 0)
            {
                // Cloning keeps the ObjectDB template item unchanged.
                ItemDrop.ItemData data = drop.m_itemData.Clone();
                data.m_dropPrefab = prefab;
                data.m_stack = Mathf.Min(remaining, Mathf.Max(1, data.m_shared.m_maxStackSize));
                data.m_worldLevel = (byte)Game.m_worldLevel;
                remaining -= data.m_stack;
                inventory.AddItem(data);
            }
            player.Message(MessageHud.MessageType.TopLeft, "$msg_added " + drop.m_itemData.m_shared.m_name,
                grant.Amount, drop.m_itemData.GetIcon());
        }
        RewardsAudio.PlayReward();
        // The acknowledgement goes out only after all items have been added.
        RewardsRpc.ToServer(RewardsRpc.GrantAck, id);
    }
}
