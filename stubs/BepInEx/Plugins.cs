// Stand-in for BepInEx's plug-in loader: paths, plug-in attributes, BaseUnityPlugin and the Chainloader.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public static class Paths
    {
        /// <summary>The game folder; the game executable sets it from --dir.</summary>
        public static string GameRootPath { get; set => field = Path.GetFullPath(value); } = Environment.CurrentDirectory;
        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
        public static string PluginPath => Path.Combine(GameRootPath, "BepInEx", "plugins");
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        { GUID = guid; Name = name; Version = System.Version.TryParse(version, out var v) ? v : null; }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency(string dependencyGUID, BepInDependency.DependencyFlags flags = BepInDependency.DependencyFlags.HardDependency) : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; } = dependencyGUID;
        public DependencyFlags Flags { get; } = flags;
    }

    public sealed class PluginInfo(BepInPlugin metadata, string location)
    {
        public BepInPlugin Metadata { get; } = metadata;
        public string Location { get; } = location;
        public BaseUnityPlugin Instance { get; internal set; }
    }

    /// <summary>A plug-in: its metadata from [BepInPlugin], its config file at ConfigPath/GUID.cfg and its log.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException(GetType() + " has no [BepInPlugin]");
            if (!Chainloader.PluginInfos.TryGetValue(meta.GUID, out PluginInfo info))
                Chainloader.PluginInfos[meta.GUID] = info = new PluginInfo(meta, GetType().Assembly.Location);
            info.Instance = this;
            Info = info;
            Logger = Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        internal static readonly ManualLogSource Log = Logging.Logger.CreateLogSource("BepInEx");
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

        /// <summary>
        /// Loads the [BepInPlugin] BaseUnityPlugin types found in the dlls beside the game executable and
        /// under PluginPath, dependencies first, each on its own GameObject (AddComponent runs Awake).
        /// </summary>
        public static void Start()
        {
            PluginInfos.Clear();
            var found = new Dictionary<string, (Type Type, BepInPlugin Meta, string Location)>();
            var files = Directory.GetFiles(AppContext.BaseDirectory, "*.dll").Concat(
                Directory.Exists(Paths.PluginPath) ? Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories) : []);
            foreach (string file in files)
            {
                Type[] types;
                try
                {
                    Assembly asm = Assembly.LoadFrom(file);
                    if (asm != typeof(Chainloader).Assembly && !asm.GetReferencedAssemblies().Any(r => r.Name == "BepInEx")) continue;
                    types = asm.GetTypes();
                }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                catch (Exception) { continue; } // native, duplicate or unreadable file
                // Of several types with one GUID the first one found is kept, while BepInEx keeps
                // the one with the highest version and logs the others as skipped.
                foreach (Type t in types)
                    if (!t.IsAbstract && t.IsSubclassOf(typeof(BaseUnityPlugin)) && t.GetCustomAttribute<BepInPlugin>() is { } meta)
                        found.TryAdd(meta.GUID, (t, meta, file));
            }
            Log.LogInfo($"{found.Count} plugin{(found.Count == 1 ? "" : "s")} to load");

            var done = new Dictionary<string, bool>();
            bool Load(string guid)
            {
                if (done.TryGetValue(guid, out bool ok)) return ok;
                done[guid] = false; // also guards against cycles
                var (type, meta, location) = found[guid];
                // Dependencies are matched by GUID alone. BepInEx also fails a hard dependency
                // whose version is below the attribute's MinimumVersion. It also honours
                // BepInIncompatibility and BepInProcess, which do not exist here.
                foreach (BepInDependency dep in type.GetCustomAttributes<BepInDependency>())
                    if (!(found.ContainsKey(dep.DependencyGUID) && Load(dep.DependencyGUID))
                        && dep.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency))
                    {
                        Log.LogError($"Could not load [{meta.Name} {meta.Version}] because it has missing dependencies: {dep.DependencyGUID}");
                        return false;
                    }
                Log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                PluginInfos[guid] = new PluginInfo(meta, location);
                // Each plug-in gets a GameObject of its own here, while BepInEx adds every plug-in
                // as a component of its single manager object.
                try { new GameObject(meta.Name).AddComponent(type); }
                catch (Exception e)
                {
                    PluginInfos.Remove(guid);
                    Log.LogError($"Error loading [{meta.Name} {meta.Version}]: {e}");
                    return false;
                }
                return done[guid] = true;
            }
            foreach (string guid in found.Keys) Load(guid);
            Log.LogInfo("Chainloader startup complete");
        }
    }
}

namespace HarmonyLib
{
    /// <summary>HarmonyX's UnpatchSelf on top of Lib.Harmony.</summary>
    public static class HarmonyUnpatchSelf
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
