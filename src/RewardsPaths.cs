/*
 * Builds the mod's paths under the BepInEx config folder: Rewards holds Levels and SavedData, and
 * SavedData holds Rewards.db.
 */
using System.IO;
using BepInEx;

namespace Rewards;

internal static class RewardsPaths
{
    internal static string DataFolder => Path.Combine(Paths.ConfigPath, "Rewards");
    internal static string SavedDataFolder => Path.Combine(DataFolder, "SavedData");
    internal static string LevelsFolder => Path.Combine(DataFolder, "Levels");
    internal static string DatabaseFile => Path.Combine(SavedDataFolder, "Rewards.db");
}
