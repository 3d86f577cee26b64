/*
 * Connects the rewards protocol to the game's networking and runs the server side of progress
 * tracking. Harmony patches clear all state when a ZNet awakes, register handlers per connection,
 * open a session once a peer's info arrives, save on disconnect and save everything at shutdown.
 * The server keeps one session per peer uid with the loaded record and a presence check kept per
 * player id, so it survives reconnects. Minute reports, claims and presence answers come from
 * clients; state, levels text and grants go back. Claims save at once; other changes save every
 * five minutes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Rewards;

[HarmonyPatch(typeof(ZNet), "Awake")]
internal static class ZNet_Awake_Reset
{
    private static void Postfix()
    {
        // Closing the database and clearing config, server and client state here keeps nothing
        // from a previous world or connection.
        RewardsDatabase.Close();
        RewardsConfig.Reset();
        RewardsServer.Reset();
        RewardsClient.Reset();
    }
}

[HarmonyPatch(typeof(ZNet), "OnNewConnection")]
internal static class ZNet_OnNewConnection_Register
{
    private static void Postfix(ZNet __instance, ZNetPeer peer)
    {
        // A server registers the client-to-server handlers on the new peer's rpc; a client
        // registers the server-to-client ones.
        if (__instance.IsServer())
        {
            RewardsServer.Register(peer.m_rpc);
            return;
        }
        RewardsClient.Register(peer.m_rpc);
    }
}

[HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
internal static class ZNet_RPC_PeerInfo_Join
{
    private static void Postfix(ZNet __instance, ZRpc rpc)
    {
        if (!__instance.IsServer())
        {
            return;
        }
        ZNetPeer? peer = __instance.GetPeer(rpc);
        // A session opens only for a peer ZNet reports ready.
        if (peer is not null && peer.IsReady())
        {
            RewardsServer.OnJoined(peer);
        }
    }
}

[HarmonyPatch(typeof(ZNet), "Disconnect")]
internal static class ZNet_Disconnect_Save
{
    private static void Prefix(ZNet __instance, ZNetPeer peer)
    {
        // As a prefix it runs while the peer is still in the session table, so its record is saved
        // before ZNet disconnects it.
        if (__instance.IsServer())
        {
            RewardsServer.OnLeft(peer);
        }
    }
}

[HarmonyPatch(typeof(ZNet), "Shutdown")]
internal static class ZNet_Shutdown_Save
{
    private static void Prefix()
    {
        if (RewardsRpc.IsServer)
        {
            RewardsServer.SaveAll();
        }
    }

    private static void Finalizer()
    {
        // The Finalizer closes the database after Shutdown, even if Shutdown throws.
        RewardsDatabase.Close();
    }
}

internal static class RewardsRpc
{
    /// <summary>
    /// Levels, State, Presence, Grant and Message go from server to client; Minute, PresenceAck,
    /// Claim, GrantAck and Admin go from client to server.
    /// </summary>
    internal const string Levels = "Rewards_Levels";
    internal const string State = "Rewards_State";
    internal const string Presence = "Rewards_Presence";
    internal const string Grant = "Rewards_Grant";
    internal const string Message = "Rewards_Message";
    internal const string Minute = "Rewards_Minute";
    internal const string PresenceAck = "Rewards_PresenceAck";
    internal const string Claim = "Rewards_Claim";
    internal const string GrantAck = "Rewards_GrantAck";
    internal const string Admin = "Rewards_Admin";

    internal static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

    internal static void ToServer(string name, params object[] args)
    {
        // Without a ZNet or a server rpc the call is dropped silently.
        ZRpc? rpc = ZNet.instance != null ? ZNet.instance.GetServerRPC() : null;
        if (rpc is null)
        {
            return;
        }
        rpc.Invoke(name, args);
    }

    internal static void WriteItems(ZPackage pkg, List<GrantItem> items)
    {
        // Layout is a count, then a prefab and amount per item; ReadItems reads in the same order.
        // Two items give int 2, string, int, string, int.
        pkg.Write(items.Count);
        foreach (GrantItem item in items)
        {
            pkg.Write(item.Prefab);
            pkg.Write(item.Amount);
        }
    }

    internal static List<GrantItem> ReadItems(ZPackage pkg)
    {
        int count = pkg.ReadInt();
        List<GrantItem> items = new(count);
        for (int i = 0; i < count; i++)
        {
            items.Add(new GrantItem { Prefab = pkg.ReadString(), Amount = pkg.ReadInt() });
        }
        return items;
    }
}

/// <summary>
/// SentPaused holds the paused flag last sent, so Tick resends only on change. Dirty marks unsaved
/// changes for SaveAll, and Gate filters minute reports.
/// </summary>
internal sealed class RewardsSession
{
    internal ZNetPeer Peer = null!;
    internal PlayerRecord Record = null!;
    internal PresenceState Presence = null!;
    internal bool SentPaused;
    internal bool Dirty;
    internal MinuteGate Gate = new();
}

internal static class RewardsServer
{
    private static readonly Dictionary<long, RewardsSession> Sessions = new();
    /// <summary>
    /// Keyed by normalized id and cleared only in Reset, so a reconnecting player resumes the same
    /// presence schedule.
    /// </summary>
    private static readonly Dictionary<string, PresenceState> Presences = new();
    private static readonly System.Random Random = new();
    private static readonly Splatform.Platform SteamPlatform = new("Steam");
    /// <summary>
    /// Seconds of real time, so a periodic save runs every five minutes.
    /// </summary>
    private const double SaveInterval = 300;
    private static double _lastSave;
    private static bool _subscribed;

    private static double Now => Time.realtimeSinceStartupAsDouble;

    private static bool Restart => RewardsPlugin.CE_RestartAfterLastLevel.Value;

    internal static string NormalizeId(string raw)
    {
        // Host names that parse as a platform user id stay as they are; any other is taken as a
        // Steam id, so a raw id and its platform-qualified form map to one key.
        if (!Splatform.PlatformUserID.TryParse(raw, out Splatform.PlatformUserID id))
        {
            id = new Splatform.PlatformUserID(SteamPlatform, raw);
        }
        return id.ToString();
    }

    internal static void Reset()
    {
        Sessions.Clear();
        Presences.Clear();
        _lastSave = Now;
        // Reset runs on each ZNet Awake; the flag attaches OnLevelsChanged only once.
        if (_subscribed)
        {
            return;
        }
        _subscribed = true;
        RewardsConfig.Changed += OnLevelsChanged;
    }

    internal static void Register(ZRpc rpc)
    {
        rpc.Register<bool>(RewardsRpc.Minute, RPC_Minute);
        rpc.Register<long>(RewardsRpc.PresenceAck, RPC_PresenceAck);
        rpc.Register<int>(RewardsRpc.Claim, RPC_Claim);
        rpc.Register<long>(RewardsRpc.GrantAck, RPC_GrantAck);
        rpc.Register<string>(RewardsRpc.Admin, RewardsAdmin.RPC_Admin);
    }

    /// <summary>
    /// Order matters. Levels are refreshed, the record is loaded and normalized against them, and
    /// the presence timer is reused or started. The session is then stored before levels text,
    /// state, any open prompt and every pending grant are sent. A failed load returns without a
    /// session, so that player accrues nothing.
    /// </summary>
    internal static void OnJoined(ZNetPeer peer)
    {
        if (peer.m_socket is null)
        {
            return;
        }
        RewardsConfig.Tick(false);
        string id = NormalizeId(peer.m_socket.GetHostName());
        PlayerRecord? record = RewardsDatabase.Load(id);
        if (record is null)
        {
            return;
        }
        record.LastName = peer.m_playerName;
        RewardProgress.Normalize(record, RewardsConfig.Levels, Restart);
        if (!Presences.TryGetValue(id, out PresenceState presence))
        {
            presence = new PresenceState(Random);
            presence.Start(Now, RewardsPlugin.CE_PresenceMinMinutes.Value, RewardsPlugin.CE_PresenceMaxMinutes.Value);
            Presences[id] = presence;
        }
        RewardsSession session = new() { Peer = peer, Record = record, Presence = presence };
        Sessions[peer.m_uid] = session;
        peer.m_rpc.Invoke(RewardsRpc.Levels, RewardsConfig.SyncText);
        SendState(session);
        if (PresenceOn && presence.Token is long token)
        {
            // Remaining seconds are rounded up and floored at 0: a deadline 125.4 s away sends
            // 126, a past one sends 0.
            peer.m_rpc.Invoke(RewardsRpc.Presence, token, Mathf.Max(0, Mathf.CeilToInt((float)(presence.Deadline - Now))));
        }
        foreach (PendingGrant grant in record.PendingGrants)
        {
            SendGrant(session, grant);
        }
    }

    internal static void OnLeft(ZNetPeer peer)
    {
        if (!Sessions.TryGetValue(peer.m_uid, out RewardsSession session))
        {
            return;
        }
        // Saves whether or not Dirty is set.
        RewardsDatabase.Save(session.Record);
        Sessions.Remove(peer.m_uid);
    }

    internal static void SaveAll()
    {
        foreach (RewardsSession session in Sessions.Values)
        {
            // A failed save leaves Dirty set, so the next SaveAll retries.
            if (session.Dirty && RewardsDatabase.Save(session.Record))
            {
                session.Dirty = false;
            }
        }
        _lastSave = Now;
    }

    internal static void Tick()
    {
        if (!RewardsRpc.IsServer)
        {
            return;
        }
        RewardsConfig.Tick(false);
        double now = Now;
        foreach (RewardsSession session in Sessions.Values)
        {
            if (session.Peer.m_rpc is null)
            {
                continue;
            }
            // With presence off, an open prompt is dropped by restarting the timer, and state is
            // resent so the client clears it.
            if (!PresenceOn)
            {
                if (session.Presence.Token is not null)
                {
                    session.Presence.Start(now, RewardsPlugin.CE_PresenceMinMinutes.Value, RewardsPlugin.CE_PresenceMaxMinutes.Value);
                    SendState(session);
                }
                continue;
            }
            // _presenceWasOn is false for one tick after presence is re-enabled; every timer
            // restarts then, so nobody is due at once.
            if (!_presenceWasOn)
            {
                session.Presence.Start(now, RewardsPlugin.CE_PresenceMinMinutes.Value, RewardsPlugin.CE_PresenceMaxMinutes.Value);
            }
            long? token = session.Presence.Due(now, RewardsPlugin.CE_PresenceResponseMinutes.Value);
            if (token is not null)
            {
                // Due returns a token only when a new check opens; the window goes out in seconds,
                // 10 minutes giving 600.
                session.Peer.m_rpc.Invoke(RewardsRpc.Presence, token.Value, RewardsPlugin.CE_PresenceResponseMinutes.Value * 60);
            }
            // Equality means the paused status changed since the last send: counting now after a
            // paused send, or paused after a counting one.
            if (session.Presence.Counts(now) == session.SentPaused)
            {
                SendState(session);
            }
        }
        _presenceWasOn = PresenceOn;
        if (now - _lastSave >= SaveInterval)
        {
            SaveAll();
        }
    }

    private static bool _presenceWasOn = true;

    private static bool PresenceOn => RewardsPlugin.CE_PresenceEnabled.Value;

    internal static RewardsSession? FindOnline(string name)
    {
        foreach (RewardsSession session in Sessions.Values)
        {
            // The first case-insensitive match wins when names repeat.
            if (string.Equals(session.Peer.m_playerName, name, StringComparison.OrdinalIgnoreCase))
            {
                return session;
            }
        }
        return null;
    }

    internal static void SendState(RewardsSession session)
    {
        if (session.Peer.m_rpc is null)
        {
            return;
        }
        // Paused is always false while presence is disabled.
        session.SentPaused = PresenceOn && !session.Presence.Counts(Now);
        ZPackage pkg = new();
        // Field order is minutes, claimed level, cycle, paused, prompt open; the client must read
        // them in this order.
        pkg.Write(session.Record.ActiveMinutes);
        pkg.Write(session.Record.ClaimedLevel);
        pkg.Write(session.Record.Cycle);
        pkg.Write(session.SentPaused);
        pkg.Write(PresenceOn && session.Presence.Token is not null);
        session.Peer.m_rpc.Invoke(RewardsRpc.State, pkg);
    }

    internal static void MarkChanged(RewardsSession session)
    {
        session.Dirty = true;
        SendState(session);
    }

    private static void SendGrant(RewardsSession session, PendingGrant grant)
    {
        ZPackage pkg = new();
        RewardsRpc.WriteItems(pkg, grant.Items);
        session.Peer.m_rpc.Invoke(RewardsRpc.Grant, grant.Id, pkg);
    }

    private static void OnLevelsChanged()
    {
        foreach (RewardsSession session in Sessions.Values)
        {
            if (session.Peer.m_rpc is not null)
            {
                session.Peer.m_rpc.Invoke(RewardsRpc.Levels, RewardsConfig.SyncText);
                SendState(session);
            }
        }
    }

    private static RewardsSession? From(ZRpc rpc)
    {
        ZNetPeer? peer = ZNet.instance != null ? ZNet.instance.GetPeer(rpc) : null;
        // Peers without a session, for example after a failed load, map to null, and every handler
        // ignores them.
        return peer is null || !Sessions.TryGetValue(peer.m_uid, out RewardsSession? session) ? null : session;
    }

    private static bool Alive(ZNetPeer peer, out Vector3 position)
    {
        position = Vector3.zero;
        if (peer.m_characterID.IsNone())
        {
            return false;
        }
        ZDO? zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
        // Health defaults to 1 when unset, so only a dead flag or health at or below 0 rejects the
        // minute.
        if (zdo is null || zdo.GetBool(ZDOVars.s_dead) || zdo.GetFloat(ZDOVars.s_health, 1f) <= 0f)
        {
            return false;
        }
        position = zdo.GetPosition();
        return true;
    }

    private static void RPC_Minute(ZRpc rpc, bool valid)
    {
        RewardsSession? session = From(rpc);
        // The client's valid flag alone is not enough: the player must also be alive, and the gate
        // must accept the server-side position and time.
        if (session is null || !valid || !Alive(session.Peer, out Vector3 position))
        {
            return;
        }
        double now = Now;
        if (!session.Gate.Accept(now, new Vector3Like { X = position.x, Y = position.y, Z = position.z }, RewardsPlugin.CE_ServerStillMinutes.Value))
        {
            return;
        }
        // Normalize runs before accrual, so a changed level list is applied before the minute is
        // added.
        if (RewardProgress.Normalize(session.Record, RewardsConfig.Levels, Restart))
        {
            MarkChanged(session);
        }
        // Minutes are not added while a presence check is unanswered or when progress does not
        // allow accrual.
        if ((PresenceOn && !session.Presence.Counts(now)) || !RewardProgress.CanAccrue(session.Record, RewardsConfig.Levels, Restart))
        {
            return;
        }
        session.Record.ActiveMinutes++;
        MarkChanged(session);
    }

    private static void RPC_PresenceAck(ZRpc rpc, long token)
    {
        RewardsSession? session = From(rpc);
        if (session is null)
        {
            return;
        }
        if (session.Presence.Ack(token, Now, RewardsPlugin.CE_PresenceMinMinutes.Value, RewardsPlugin.CE_PresenceMaxMinutes.Value))
        {
            SendState(session);
        }
    }

    private static void RPC_Claim(ZRpc rpc, int expected)
    {
        RewardsSession? session = From(rpc);
        if (session is null)
        {
            return;
        }
        // Claim gets the client's expected value and returns null when nothing is granted; state
        // is then resent so the client resyncs.
        PendingGrant? grant = RewardProgress.Claim(session.Record, RewardsConfig.Levels, Restart, expected);
        if (grant is null)
        {
            SendState(session);
            return;
        }
        session.Dirty = true;
        // The record with its new pending grant is saved before sending, so an unacknowledged
        // grant is resent on the next join.
        RewardsDatabase.Save(session.Record);
        SendState(session);
        SendGrant(session, grant);
    }

    private static void RPC_GrantAck(ZRpc rpc, long id)
    {
        RewardsSession? session = From(rpc);
        // Only a matching id is removed and saved; repeated or unknown acknowledgements change
        // nothing.
        if (session is not null && session.Record.PendingGrants.RemoveAll(g => g.Id == id) > 0)
        {
            RewardsDatabase.Save(session.Record);
        }
    }
}
