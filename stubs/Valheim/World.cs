// Stand-in for Valheim's world state: ZDOID, ZDO, ZDOVars and ZDOMan (a client's own objects sync to the server).
using System.Collections.Generic;
using UnityEngine;

public readonly record struct ZDOID(long UserID, uint ID)
{
    public static ZDOID None => default;
    public bool IsNone() => this == None;
}

public static class ZDOVars
{
    public static readonly int s_health = Hash("health"), s_dead = Hash("dead");

    /// <summary>
    /// This hash is not Valheim's GetStableHashCode, so these keys differ from the game's ZDOVars
    /// values.
    /// </summary>
    private static int Hash(string s)
    {
        int h = 5381;
        foreach (char c in s) h = h * 33 + c;
        return h;
    }
}

public class ZDO
{
    public readonly ZDOID m_uid;
    private Vector3 m_position;
    private readonly Dictionary<int, float> m_floats = new();

    public ZDO(ZDOID id) { m_uid = id; }
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 position) => m_position = position;
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => m_floats.TryGetValue(hash, out float v) ? v != 0f : defaultValue;
    public void Set(int hash, float value) => m_floats[hash] = value;
    /// <summary>
    /// Bools share the float table here, unlike Valheim, which stores them as ints.
    /// </summary>
    public void Set(int hash, bool value) => m_floats[hash] = value ? 1f : 0f;

    internal void Write(ZPackage pkg)
    {
        pkg.Write(m_uid.UserID);
        pkg.Write((int)m_uid.ID);
        pkg.Write(m_position.x); pkg.Write(m_position.y); pkg.Write(m_position.z);
        pkg.Write(m_floats.Count);
        foreach (var kv in m_floats) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
    }

    internal void Read(ZPackage pkg)
    {
        m_position = new Vector3(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
        for (int n = pkg.ReadInt(); n > 0; n--) m_floats[pkg.ReadInt()] = pkg.ReadSingle();
    }
}

public class ZDOMan
{
    public static ZDOMan instance;
    private readonly long m_sessionID;
    private readonly Dictionary<ZDOID, ZDO> m_objects = new();

    public ZDOMan(long sessionID) { m_sessionID = sessionID; instance = this; }

    public ZDO GetZDO(ZDOID id) => m_objects.TryGetValue(id, out ZDO zdo) ? zdo : null;
    public ZDO CreateNewZDO(ZDOID id) => m_objects[id] = new ZDO(id);

    /// <summary>Sends every object this session owns (the client's player) to the server.</summary>
    internal void SendOwned(ZRpc server)
    {
        foreach (ZDO zdo in m_objects.Values)
            if (zdo.m_uid.UserID == m_sessionID)
            {
                ZPackage pkg = new();
                zdo.Write(pkg);
                server.Invoke("ZDOData", pkg);
            }
    }

    /// <summary>A peer may only update the objects it owns.</summary>
    internal void RPC_ZDOData(ZNetPeer peer, ZPackage pkg)
    {
        ZDOID id = new(pkg.ReadLong(), (uint)pkg.ReadInt());
        if (id.UserID == peer.m_uid) (GetZDO(id) ?? CreateNewZDO(id)).Read(pkg);
    }
}
