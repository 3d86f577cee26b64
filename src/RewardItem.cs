/*
 * One reward entry, naming an item prefab and how many to give.
 */
using UnityEngine;
using HarmonyLib;
using BepInEx.Logging;

namespace Rewards;

sealed class RewardItem
{
    public string Prefab { get; set; } = "";
    public int Amount { get; set; }
}
