/*
 * Plugin entry point. On load it starts localization, binds configuration, loads assets, applies
 * every Harmony patch and schedules the server tick once per second. Most settings are registered
 * with ServerSync so the server's values override the client's. The button position stays local.
 * Each frame runs the client tick and activity tracking unless this is a dedicated server. On
 * destroy it releases the timer, UI, patches and assets.
 */
using System;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using LiteDB;
using ServerSync;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Rewards;

[BepInPlugin(ModGuid, ModName, ModVersion)]
[BepInDependency("caldebex.BiomeLock", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class RewardsPlugin : BaseUnityPlugin
{
    public const string ModGuid = "caldebex.Rewards";
    public const string ModName = "Rewards";
    public const string ModVersion = "1.0.0";

    /// <summary>
    /// Assigned in SetupConfig before any synced Bind, since Bind registers entries with it.
    /// </summary>
    internal static ConfigSync ConfigSync = null!;
    internal static ConfigEntry<bool> CE_LockConfiguration = null!;
    internal static ConfigEntry<int> CE_IdleMinutes = null!;
    internal static ConfigEntry<int> CE_ActivityMinCriteria = null!;
    internal static ConfigEntry<int> CE_ServerStillMinutes = null!;
    internal static ConfigEntry<bool> CE_PresenceEnabled = null!;
    internal static ConfigEntry<int> CE_PresenceMinMinutes = null!;
    internal static ConfigEntry<int> CE_PresenceMaxMinutes = null!;
    internal static ConfigEntry<int> CE_PresenceResponseMinutes = null!;
    internal static ConfigEntry<bool> CE_RestartAfterLastLevel = null!;
    internal static ConfigEntry<Vector2> CE_ButtonPosition = null!;

    internal static RewardsPlugin Instance = null!;
    internal static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("Rewards");
    private readonly Harmony _harmony = new(ModGuid);

    private void SetupConfig()
    {
        // Clients must have the mod and at least this version to pass ServerSync's check.
        ConfigSync = new ConfigSync(ModGuid) { DisplayName = ModName, CurrentVersion = ModVersion, MinimumRequiredVersion = ModVersion, ModRequired = true };
        CE_LockConfiguration = Config.Bind("01 - General", "LockConfiguration", true, "Locks synchronized configuration to server authority.");
        // This entry decides whether synced entries are locked to the server's values.
        ConfigSync.AddLockingConfigEntry(CE_LockConfiguration);

        CE_IdleMinutes = Bind("02 - Activity", "IdleMinutes", 3, "Minutes without any input before time stops counting.", new AcceptableValueRange<int>(1, 60));
        CE_ActivityMinCriteria = Bind("02 - Activity", "ActivityMinCriteria", 2, "How many of the 4 activity criteria a player must meet in each minute for that minute to count.\n1 - Movement: moved at least 8 meters (being carried by a ship also counts).\n2 - Camera: turned the camera at least 90 degrees in total.\n3 - Action variety: did at least 2 different kinds of action. Kinds: walk, jump, attack, block, build, pick up, interact, open inventory, chat, eat, craft, ship sails, ship rudder.\n4 - Target variety: hit or interacted with at least 2 different objects or creatures.\nExample: holding attack on the same rock meets only 1 criterion. Lower values are easier, 4 is the strictest.", new AcceptableValueRange<int>(1, 4));
        CE_ServerStillMinutes = Bind("02 - Activity", "ServerStillMinutes", 5, "Minutes standing on the same spot after which time stops counting.", new AcceptableValueRange<int>(1, 60));

        // Null range means no bounds check; the entry is still synced.
        CE_PresenceEnabled = Bind("03 - Presence", "PresenceEnabled", true, "Enables the periodic presence check (the \"Are you still there?\" prompt). When disabled, only the activity checks apply.", null, synced: true);
        CE_PresenceMinMinutes = Bind("03 - Presence", "PresenceMinMinutes", 20, "Minimum minutes between presence checks.", new AcceptableValueRange<int>(1, 600));
        CE_PresenceMaxMinutes = Bind("03 - Presence", "PresenceMaxMinutes", 40, "Maximum minutes between presence checks.", new AcceptableValueRange<int>(1, 600));
        CE_PresenceResponseMinutes = Bind("03 - Presence", "PresenceResponseMinutes", 10, "Minutes the player has to answer a presence check before time stops counting.", new AcceptableValueRange<int>(1, 120));

        CE_RestartAfterLastLevel = Bind("04 - Levels", "RestartAfterLastLevel", true, "After claiming the last level, start again from level 1 in a new cycle.");

        // Marked local, so each client keeps its own position; any change, from the file or by
        // dragging, reapplies it through SettingChanged.
        CE_ButtonPosition = Bind("05 - Interface", "ButtonPosition", new Vector2(20f, 72f), "Position of the rewards button (pixels from the left edge, vertical offset from the center). Changed in game with Ctrl + drag.", synced: false);
        CE_ButtonPosition.SettingChanged += (_, _) => RewardsAccessButton.ApplyPosition();
    }

    private ConfigEntry<T> Bind<T>(string section, string key, T value, string description, AcceptableValueBase? range = null, bool synced = true)
    {
        // Appends a synced or local tag to the description; synced entries are registered with
        // ConfigSync so server values replace local ones.
        ConfigEntry<T> entry = Config.Bind(section, key, value, new ConfigDescription(description + (synced ? " [Synced with server]" : " [Local]"), range));
        if (synced)
        {
            ConfigSync.AddConfigEntry(entry).SynchronizedConfig = true;
        }
        return entry;
    }

    private void Awake()
    {
        Instance = this;
        LocalizationManager.Localizer.Load();
        SetupConfig();
        RewardsAssets.Load();
        _harmony.PatchAll();
        // Starts after 1 second and repeats every second even on clients; RewardsServer.Tick
        // returns at once when not a server.
        InvokeRepeating(nameof(TickServer), 1f, 1f);
        Log.LogInfo("Rewards 1.0.0 loaded.");
    }

    private void TickServer() => RewardsServer.Tick();

    private void Update()
    {
        // RewardsRpc.IsServer is false without a ZNet, so IsDedicated is only reached when the
        // instance exists; a listen host runs both ticks.
        if (RewardsRpc.IsServer && ZNet.instance.IsDedicated())
        {
            return;
        }
        RewardsClient.Tick();
        RewardsActivity.Tick();
    }

    private void OnDestroy()
    {
        // The repeating tick is cancelled first, so TickServer no longer fires once the patches
        // are removed.
        CancelInvoke();
        RewardsUI.Dispose();
        _harmony.UnpatchSelf();
        RewardsAssets.Dispose();
    }
}
