/*
 * Loads level definitions from every .cfg file under the levels folder, checks item names against
 * ObjectDB, and keeps the merged table with its serialized SyncText. Tick can be polled
 * repeatedly. It builds a stamp from each file's path, size and write time, and reparses only when
 * the stamp changes or force is set. Changed is raised after each successful reload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Rewards;

static class RewardsConfig
{
    internal static List<RewardLevel> Levels { get; private set; } = new List<RewardLevel>();
    internal static string SyncText { get; private set; } = "";

    static bool _loaded;
    static string _stamp = "";

    internal static event Action Changed;

    /// <summary>
    /// Only prefabs carrying an ItemDrop count as items.
    /// </summary>
    internal static bool PrefabExists(string name)
    {
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
        return prefab != null && prefab.GetComponent<ItemDrop>() != null;
    }

    internal static void Reset()
    {
        Levels = new List<RewardLevel>();
        SyncText = "";
        _loaded = false;
        _stamp = "";
    }

    /// <summary>
    /// Reads every .cfg file in the levels folder and its subfolders. Items live in the
    /// ObjectDB, so this can only run once that is populated.
    /// </summary>
    internal static void Tick(bool force = false)
    {
        // While ObjectDB is empty the method returns before touching the stamp, so loading happens
        // on a later Tick.
        if (!ObjectDB.instance || ObjectDB.instance.m_items.Count == 0) return;
        try
        {
            Directory.CreateDirectory(RewardsPaths.LevelsFolder);
            // Recursive: level files may be grouped into subfolders.
            string[] files = Directory.GetFiles(RewardsPaths.LevelsFolder, "*.cfg", SearchOption.AllDirectories);
            System.Text.StringBuilder stamp = new System.Text.StringBuilder();
            foreach (string file in files)
            {
                FileInfo info = new FileInfo(file);
                stamp.Append(file).Append('|').Append(info.Length).Append('|').Append(info.LastWriteTimeUtc.Ticks).Append(';');
            }
            // Adding, removing, resizing or rewriting any file changes the stamp. The stamp is
            // stored before the files are read, so a failed read below is retried only when the
            // files change again or force is passed.
            if (_loaded && !force && stamp.ToString() == _stamp) return;
            _stamp = stamp.ToString();
            _loaded = true;

            List<(string Name, string Text)> documents = new List<(string, string)>();
            foreach (string file in files)
                documents.Add((file.Substring(RewardsPaths.LevelsFolder.Length).TrimStart('\\', '/'),
                               File.ReadAllText(file)));

            Levels = RewardLevels.Merge(documents, PrefabExists,
                w => RewardsPlugin.Log.LogWarning("[Levels] " + w));
            SyncText = RewardLevels.Serialize(Levels);
            RewardsPlugin.Log.LogInfo($"[Levels] Loaded {Levels.Count} levels.");
            Changed?.Invoke();
        }
        catch (Exception e)
        {
            // On failure, the previous Levels and SyncText are left as they were.
            RewardsPlugin.Log.LogError("[Levels] Failed to read " + RewardsPaths.LevelsFolder + ": " + e.Message);
        }
    }
}
