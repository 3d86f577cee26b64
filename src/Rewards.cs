/*
 * Harmony postfix patches, run after each patched game method, turn the player's actions and hits
 * into activity evidence for RewardsActivity. Action records an action kind and refreshes the
 * last-input time. Target records an object's instance id, so distinct objects can be counted.
 * Most patches first check that the instance is the local player. Where the patched method returns
 * a bool, they also check that it succeeded. The damage patches instead check the hit's attacker,
 * so whatever the local player damaged counts as a target.
 */
using HarmonyLib;
using UnityEngine;

namespace Rewards
{
    [HarmonyPatch(typeof(Character), "Jump")]
    static class Character_Jump_Activity
    {
        /// <summary>
        /// Comparing the instance with the local player drops jumps by every other character, since
        /// the patch sees them all.
        /// </summary>
        static void Postfix(Character __instance)
        {
            if (__instance == Player.m_localPlayer) RewardsActivity.Action(ActivityKind.Jump);
        }
    }

    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    static class Humanoid_StartAttack_Activity
    {
        /// <summary>
        /// __result is StartAttack's return value, so only attacks that actually started count, not
        /// attempts rejected during a cooldown or animation.
        /// </summary>
        static void Postfix(Humanoid __instance, bool __result)
        {
            if (__result && __instance == Player.m_localPlayer) RewardsActivity.Action(ActivityKind.Attack);
        }
    }

    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    static class Humanoid_BlockAttack_Activity
    {
        static void Postfix(Humanoid __instance, bool __result)
        {
            if (__result && __instance == Player.m_localPlayer) RewardsActivity.Action(ActivityKind.Block);
        }
    }

    [HarmonyPatch(typeof(Humanoid), "Pickup")]
    static class Humanoid_Pickup_Activity
    {
        static void Postfix(Humanoid __instance, GameObject go, bool __result)
        {
            // A successful pickup counts both as an action kind and as a target, so picking up two
            // different objects can meet the distinct-targets criterion by itself.
            if (!__result || __instance != Player.m_localPlayer) return;
            RewardsActivity.Action(ActivityKind.Pickup);
            RewardsActivity.Target(go);
        }
    }

    [HarmonyPatch(typeof(Player), "PlacePiece")]
    static class Player_PlacePiece_Activity
    {
        static void Postfix(Player __instance)
        {
            if (__instance == Player.m_localPlayer) RewardsActivity.Action(ActivityKind.Build);
        }
    }

    [HarmonyPatch(typeof(Player), "Interact")]
    static class Player_Interact_Activity
    {
        static void Postfix(Player __instance, GameObject go)
        {
            // The Unity bool check on go returns early for a null or destroyed object before its
            // instance id is read.
            if (__instance != Player.m_localPlayer || !go) return;
            RewardsActivity.Action(ActivityKind.Interact);
            RewardsActivity.Target(go);
        }
    }

    [HarmonyPatch(typeof(Player), "EatFood")]
    static class Player_EatFood_Activity
    {
        static void Postfix(Player __instance, bool __result)
        {
            if (__result && __instance == Player.m_localPlayer) RewardsActivity.Action(ActivityKind.Eat);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "Show")]
    static class InventoryGui_Show_Activity
    {
        /// <summary>
        /// No instance check is needed here, because RewardsActivity.Action still ignores the call
        /// unless the local player is ready.
        /// </summary>
        static void Postfix() { RewardsActivity.Action(ActivityKind.Inventory); }
    }

    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    static class InventoryGui_DoCrafting_Activity
    {
        static void Postfix() { RewardsActivity.Action(ActivityKind.Craft); }
    }

    [HarmonyPatch(typeof(ShipControlls), "ApplyControlls")]
    static class ShipControlls_ApplyControlls_Activity
    {
        /// <summary>
        /// The sideways axis counts as Steer and the forward axis as Sail, and both can fire in one
        /// call. For example, moveDir (0.5, 0, 0.05) gives only Steer, because 0.05 is under the
        /// 0.1 dead zone.
        /// </summary>
        static void Postfix(Vector3 moveDir)
        {
            if (Mathf.Abs(moveDir.x) > 0.1f) RewardsActivity.Action(ActivityKind.Steer);
            if (Mathf.Abs(moveDir.z) > 0.1f) RewardsActivity.Action(ActivityKind.Sail);
        }
    }

    [HarmonyPatch(typeof(Chat), "SendText")]
    static class Chat_SendText_Activity
    {
        /// <summary>
        /// Chat gets no local check because the local client is the one sending the text.
        /// </summary>
        static void Postfix() { RewardsActivity.Action(ActivityKind.Chat); }
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    static class Character_Damage_Activity
    {
        /// <summary>
        /// FromLocal matches the hit's attacker against the local player's ZDOID. Damage by other
        /// players or creatures therefore adds no target.
        /// </summary>
        static void Postfix(Character __instance, HitData hit)
        {
            if (RewardsActivity.FromLocal(hit)) RewardsActivity.Target(__instance);
        }
    }

    [HarmonyPatch(typeof(WearNTear), "Damage")]
    static class WearNTear_Damage_Activity
    {
        static void Postfix(WearNTear __instance, HitData hit)
        {
            // This uses the same attacker check as the character patch, applied to damaged
            // WearNTear objects.
            if (RewardsActivity.FromLocal(hit)) RewardsActivity.Target(__instance);
        }
    }

    [HarmonyPatch(typeof(Destructible), "Damage")]
    static class Destructible_Damage_Activity
    {
        static void Postfix(Destructible __instance, HitData hit)
        {
            // The same pattern is repeated for each damageable type below, and each one records
            // the damaged object's instance id.
            if (RewardsActivity.FromLocal(hit)) RewardsActivity.Target(__instance);
        }
    }

    [HarmonyPatch(typeof(TreeBase), "Damage")]
    static class TreeBase_Damage_Activity
    {
        static void Postfix(TreeBase __instance, HitData hit)
        {
            if (RewardsActivity.FromLocal(hit)) RewardsActivity.Target(__instance);
        }
    }

    [HarmonyPatch(typeof(TreeLog), "Damage")]
    static class TreeLog_Damage_Activity
    {
        static void Postfix(TreeLog __instance, HitData hit)
        {
            if (RewardsActivity.FromLocal(hit)) RewardsActivity.Target(__instance);
        }
    }

    [HarmonyPatch(typeof(MineRock), "Damage")]
    static class MineRock_Damage_Activity
    {
        static void Postfix(MineRock __instance, HitData hit)
        {
            if (RewardsActivity.FromLocal(hit)) RewardsActivity.Target(__instance);
        }
    }

    [HarmonyPatch(typeof(MineRock5), "Damage")]
    static class MineRock5_Damage_Activity
    {
        static void Postfix(MineRock5 __instance, HitData hit)
        {
            // MineRock5 gets a patch of its own because the attribute binds each postfix to one
            // declared type.
            if (RewardsActivity.FromLocal(hit)) RewardsActivity.Target(__instance);
        }
    }
}
