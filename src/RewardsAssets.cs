/*
 * Loads the interface asset bundle embedded in the assembly, and skips the load when there is no
 * graphics device. A failed load is logged and leaves _bundle null, after which Optional returns
 * null for every name. Optional caches each sprite it finds by name. Dispose releases audio,
 * clears the cache and unloads the bundle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Rewards;

/// <summary>Loads the interface sprites from the embedded asset bundle.</summary>
internal static class RewardsAssets
{
    internal const string BundleName = "rd_rewards";

    private static AssetBundle _bundle;
    private static readonly Dictionary<string, Sprite> Sprites = new();

    internal static void Load()
    {
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;

        try
        {
            using var stream = typeof(RewardsAssets).Assembly
                .GetManifestResourceStream("Rewards." + BundleName);
            if (stream != null)
            {
                using var buffer = new MemoryStream();
                stream.CopyTo(buffer);
                // The bundle is read from a byte copy of the whole resource stream.
                _bundle = AssetBundle.LoadFromMemory(buffer.ToArray());
            }
            if (!_bundle)
            {
                RewardsPlugin.Log.LogWarning("AssetBundle unavailable; interface art will be missing.");
            }
        }
        catch (Exception e)
        {
            RewardsPlugin.Log.LogWarning("AssetBundle unavailable; interface art will be missing. " + e.Message);
        }

        // Audio is initialized only when the bundle loaded.
        if (_bundle) RewardsAudio.Initialize(_bundle);
    }

    internal static Sprite Optional(string name)
    {
        // A cached entry is used only while its Unity object is still alive; otherwise the bundle
        // is queried again.
        if (Sprites.TryGetValue(name, out var cached) && cached) return cached;
        var sprite = _bundle ? _bundle.LoadAsset<Sprite>(name) : null;
        if (!sprite) return null;
        Sprites[name] = sprite;
        return sprite;
    }

    internal static void Dispose()
    {
        RewardsAudio.Dispose();
        Sprites.Clear();
        // Unload(false) frees the bundle but leaves already loaded assets in memory.
        if (_bundle) _bundle.Unload(false);
        _bundle = null;
    }
}
