// Stand-in for the ServerSync library's ConfigSync/CustomSyncedValueBase: server-owned settings over ZRpc.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace ServerSync;

/// <summary>
/// Both sides announce their versions on connect. The server sends the lock and every synced value
/// once the peer is accepted and again on each change; a locked client runs on them and keeps its
/// own values in LocalBaseValue until the lock goes off or it disconnects.
/// </summary>
internal class ConfigSync
{
    internal static readonly List<ConfigSync> All = new();
    private static readonly ManualLogSource Log = Logger.CreateLogSource("ServerSync");

    public string? DisplayName;
    public string? CurrentVersion;
    public string? MinimumRequiredVersion;
    public bool ModRequired;

    private readonly string name;
    private readonly List<OwnConfigEntryBase> entries = new();
    private ConfigEntry<bool>? lockEntry;
    private readonly Dictionary<ZRpc, string?> verdicts = new(); // server: announced clients, null = versions fit
    private readonly Dictionary<string, string> serverValues = new();
    private bool applying;
    internal bool remote; // client: running on the server's data

    public ConfigSync(string name)
    {
        this.name = name;
        All.Add(this);
    }

    private string Rpc => name + " ConfigSync";
    private string Label => DisplayName ?? name;
    private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();
    private static string Id(OwnConfigEntryBase e) => e.BaseConfig.Definition.Section + "/" + e.BaseConfig.Definition.Key;

    public void AddLockingConfigEntry(ConfigEntry<bool> lockingConfig)
    {
        lockEntry = lockingConfig;
        lockingConfig.SettingChanged += (_, _) => Changed(null);
    }

    public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
    {
        SyncedConfigEntry<T> own = new(configEntry);
        entries.Add(own);
        configEntry.SettingChanged += (_, _) => Changed(own);
        return own;
    }

    /// <summary>The server pushes every change; a locked client puts a changed entry back on the server's value.</summary>
    internal void Changed(OwnConfigEntryBase? own)
    {
        if (applying) return;
        if (IsServer)
        {
            ZPackage pkg = Pack();
            foreach (ZNetPeer peer in ZNet.instance.GetPeers().Where(p => p.IsReady())) peer.m_rpc.Invoke(Rpc, pkg);
        }
        else if (own?.LocalBaseValue != null && serverValues.TryGetValue(Id(own), out string? text))
        {
            own.LocalBaseValue = own.BaseConfig.BoxedValue;
            SetQuietly(own.BaseConfig, text);
        }
    }

    /// <summary>Sets a server value without saving it into the client's own config file.</summary>
    private void SetQuietly(ConfigEntryBase entry, string text)
    {
        bool save = entry.ConfigFile.SaveOnConfigSet, was = applying;
        entry.ConfigFile.SaveOnConfigSet = false;
        applying = true;
        entry.SetSerializedValue(text);
        applying = was;
        entry.ConfigFile.SaveOnConfigSet = save;
    }

    private ZPackage Pack()
    {
        ZPackage pkg = new();
        pkg.Write(lockEntry?.Value ?? false);
        List<OwnConfigEntryBase> synced = entries.Where(e => e.SynchronizedConfig).ToList();
        pkg.Write(synced.Count);
        synced.ForEach(e => { pkg.Write(Id(e)); pkg.Write(e.BaseConfig.GetSerializedValue()); });
        return pkg;
    }

    private void RPC_Config(ZRpc rpc, ZPackage pkg)
    {
        if (IsServer) return;
        bool locked = pkg.ReadBool();
        serverValues.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) serverValues[pkg.ReadString()] = pkg.ReadString();
        if (!locked) Restore();
        List<string> took = new();
        applying = true;
        remote = true;
        foreach (OwnConfigEntryBase e in entries)
        {
            if (!e.SynchronizedConfig || !serverValues.TryGetValue(Id(e), out string? text)) continue;
            e.LocalBaseValue ??= e.BaseConfig.BoxedValue;
            SetQuietly(e.BaseConfig, text);
            took.Add(e.BaseConfig.Definition.Key + "=" + text);
        }
        applying = false;
        Log.LogInfo($"{Label} config from server ({(locked ? "locked" : "unlocked")}): "
            + (took.Count > 0 ? "took " + string.Join(", ", took) : "keeping own values"));
    }

    /// <summary>Puts the entries' held local values back.</summary>
    private bool Restore()
    {
        bool held = entries.Any(e => e.LocalBaseValue != null);
        applying = true;
        foreach (OwnConfigEntryBase e in entries.Where(e => e.LocalBaseValue != null))
        {
            e.BaseConfig.BoxedValue = e.LocalBaseValue!;
            e.LocalBaseValue = null;
        }
        applying = false;
        serverValues.Clear();
        return held;
    }

    /// <summary>Server: note the client's versions for the peer-info check. Client: leave a server that does not fit.</summary>
    private void RPC_Version(ZRpc rpc, string current, string minimum)
    {
        string other = IsServer ? "client" : "server", self = IsServer ? "this server" : "this client";
        string? why = Below(current, MinimumRequiredVersion) ? $"{other} has {Label} {current}, {self} requires {MinimumRequiredVersion} or newer"
            : Below(CurrentVersion, minimum) ? $"{other} requires {Label} {minimum} or newer, {self} has {CurrentVersion}" : null;
        if (IsServer) verdicts[rpc] = why;
        else if (why != null && ZNet.instance.GetPeer(rpc) is ZNetPeer peer)
        {
            Log.LogError("Disconnecting: " + why);
            ZNet.instance.Disconnect(peer);
        }
    }

    private static bool Below(string? version, string? minimum) => !string.IsNullOrEmpty(minimum)
        && (Version.TryParse(version, out Version? v) && Version.TryParse(minimum, out Version? m) ? v < m : version != minimum);

    internal void Connect(ZNetPeer peer)
    {
        if (!IsServer) peer.m_rpc.Register<ZPackage>(Rpc, RPC_Config);
        peer.m_rpc.Register<string, string>(Rpc + " Version", RPC_Version);
        peer.m_rpc.Invoke(Rpc + " Version", CurrentVersion ?? "", MinimumRequiredVersion ?? "");
    }

    /// <summary>Server, before the peer info is taken: refuses a client whose versions do not fit or that did not announce a required mod.</summary>
    internal bool Admit(ZRpc rpc)
    {
        string? why = verdicts.TryGetValue(rpc, out string? v) ? v : ModRequired ? $"client did not announce {Label}, which this server requires" : null;
        verdicts.Remove(rpc);
        if (why == null) return true;
        ZNetPeer? peer = ZNet.instance.GetPeer(rpc);
        Log.LogWarning($"Disconnecting {peer?.m_socket.GetHostName()}: {why}");
        if (peer != null) ZNet.instance.Disconnect(peer);
        return false;
    }

    internal void Accepted(ZRpc rpc) => rpc.Invoke(Rpc, Pack());

    internal void Disconnected(ZNetPeer peer)
    {
        verdicts.Remove(peer.m_rpc);
        if (IsServer || !remote) return;
        remote = false;
        if (Restore()) Log.LogInfo($"{Label}: left the server, own config values restored");
    }
}

/// <summary>
/// The base of the fragment's CustomSyncedValue&lt;T&gt;: the owning side writes the value, a client on a
/// server's data holds its own aside. The plug-in creates none, so no custom value travels.
/// </summary>
internal abstract class CustomSyncedValueBase
{
    public object? LocalBaseValue;
    private readonly ConfigSync configSync;

    protected CustomSyncedValueBase(ConfigSync configSync, string identifier, Type type, int priority) => this.configSync = configSync;

    protected bool localIsOwner => !configSync.remote;

    public object? BoxedValue { get; set; }
}

[HarmonyPatch(typeof(ZNet), "OnNewConnection")]
internal static class ConfigSync_OnNewConnection
{
    private static void Postfix(ZNetPeer peer) => ConfigSync.All.ForEach(s => s.Connect(peer));
}

[HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
internal static class ConfigSync_RPC_PeerInfo
{
    private static bool Prefix(ZNet __instance, ZRpc rpc) => !__instance.IsServer() || ConfigSync.All.All(s => s.Admit(rpc));

    private static void Postfix(ZNet __instance, ZRpc rpc)
    {
        if (__instance.IsServer() && __instance.GetPeer(rpc)?.IsReady() == true) ConfigSync.All.ForEach(s => s.Accepted(rpc));
    }
}

[HarmonyPatch(typeof(ZNet), "Disconnect")]
internal static class ConfigSync_Disconnect
{
    private static void Prefix(ZNetPeer peer) => ConfigSync.All.ForEach(s => s.Disconnected(peer));
}

[HarmonyPatch(typeof(ZNet), "Shutdown")]
internal static class ConfigSync_Shutdown
{
    private static void Prefix(ZNet __instance) => __instance.GetPeers().ForEach(p => ConfigSync.All.ForEach(s => s.Disconnected(p)));
}
