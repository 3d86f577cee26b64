// Stand-in for Valheim's networking (ZNet, ZNetPeer, ZRpc, ZPackage, the socket) over loopback TCP.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

/// <summary>A byte buffer written and read in the same order.</summary>
public class ZPackage
{
    private readonly MemoryStream m_stream = new();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { m_writer.Write(data); m_stream.Position = 0; }

    public void Write(int v) => m_writer.Write(v);
    public void Write(long v) => m_writer.Write(v);
    public void Write(bool v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v ?? "");
    public void Write(float v) => m_writer.Write(v);
    public void Write(double v) => m_writer.Write(v);
    public void Write(byte[] v) { m_writer.Write(v.Length); m_writer.Write(v); }
    public void Write(ZPackage v) => Write(v.GetArray());
    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public byte[] ReadByteArray() => m_reader.ReadBytes(ReadInt());
    public ZPackage ReadPackage() => new(ReadByteArray());
    public byte[] GetArray() => m_stream.ToArray();
}

/// <summary>One TCP connection carrying length-prefixed frames. The host name is the remote's platform id.</summary>
public class ZSocket
{
    private readonly TcpClient m_client;
    private readonly BinaryWriter m_out;
    internal string m_hostName;

    internal ZSocket(TcpClient client, string hostName)
    {
        m_client = client;
        m_client.NoDelay = true;
        m_out = new BinaryWriter(client.GetStream());
        m_hostName = hostName;
    }

    public string GetHostName() => m_hostName;

    public void Send(ZPackage pkg)
    {
        byte[] data = pkg.GetArray();
        try { lock (m_out) { m_out.Write(data.Length); m_out.Write(data); m_out.Flush(); } }
        catch (Exception) { Close(); } // the reader thread reports the closed socket
    }

    public void Close() => m_client.Close();

    /// <summary>Reads frames on a background thread; a null frame marks the end of the connection.</summary>
    internal void StartReading(Action<ZSocket, byte[]> received) => new Thread(() =>
    {
        try
        {
            var input = new BinaryReader(m_client.GetStream());
            for (int n; (n = input.ReadInt32()) >= 0;)
            {
                byte[] frame = input.ReadBytes(n);
                if (frame.Length < n) break;
                received(this, frame);
            }
        }
        catch (Exception) { }
        received(this, null);
    }) { IsBackground = true }.Start();
}

/// <summary>Remote procedure calls over one socket. Arguments are read back by the handler's parameter types.</summary>
public class ZRpc
{
    private readonly ZSocket m_socket;
    private readonly Dictionary<string, Action<ZRpc, ZPackage>> m_functions = new();

    public ZRpc(ZSocket socket) { m_socket = socket; }
    public ZSocket GetSocket() => m_socket;

    public void Register(string name, Action<ZRpc> f) => m_functions[name] = (r, p) => f(r);
    public void Register<T1>(string name, Action<ZRpc, T1> f) => m_functions[name] = (r, p) => f(r, Read<T1>(p));
    public void Register<T1, T2>(string name, Action<ZRpc, T1, T2> f) => m_functions[name] = (r, p) => f(r, Read<T1>(p), Read<T2>(p));
    public void Register<T1, T2, T3>(string name, Action<ZRpc, T1, T2, T3> f) => m_functions[name] = (r, p) => f(r, Read<T1>(p), Read<T2>(p), Read<T3>(p));

    public void Invoke(string method, params object[] args)
    {
        ZPackage pkg = new();
        // The method name is written as a string, and handlers are looked up by that string,
        // unlike Valheim's ZRpc, which sends and looks up the stable hash code of the name.
        pkg.Write(method);
        foreach (object a in args)
            switch (a)
            {
                case int v: pkg.Write(v); break;
                case long v: pkg.Write(v); break;
                case bool v: pkg.Write(v); break;
                case string v: pkg.Write(v); break;
                case float v: pkg.Write(v); break;
                case double v: pkg.Write(v); break;
                case byte[] v: pkg.Write(v); break;
                case ZPackage v: pkg.Write(v); break;
                default: throw new ArgumentException("ZRpc cannot send " + a?.GetType());
            }
        m_socket.Send(pkg);
    }

    private static T Read<T>(ZPackage p) => (T)(Type.GetTypeCode(typeof(T)) switch
    {
        TypeCode.Int32 => (object)p.ReadInt(),
        TypeCode.Int64 => p.ReadLong(),
        TypeCode.Boolean => p.ReadBool(),
        TypeCode.String => p.ReadString(),
        TypeCode.Single => p.ReadSingle(),
        TypeCode.Double => p.ReadDouble(),
        _ => typeof(T) == typeof(byte[]) ? p.ReadByteArray() : p.ReadPackage(),
    });

    /// <summary>Runs the named handler; an unregistered name is ignored.</summary>
    internal void Handle(ZPackage pkg)
    {
        string name = pkg.ReadString();
        if (!m_functions.TryGetValue(name, out var f)) return;
        try { f(this, pkg); }
        catch (Exception e) { System.Console.WriteLine($"[Error   :    ZRpc] {name}: {e}"); }
    }
}

public class ZNetPeer
{
    public ZSocket m_socket;
    public ZRpc m_rpc;
    public long m_uid;
    public string m_playerName = "";
    public ZDOID m_characterID = ZDOID.None;
    internal bool m_ready;

    public ZNetPeer(ZSocket socket) { m_socket = socket; m_rpc = new ZRpc(socket); }
    public bool IsReady() => m_ready;
}

/// <summary>A dedicated server listening on 127.0.0.1, or a client connecting there. Set the statics before adding it.</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static bool m_isServer;
    public static int m_port = 2456;
    /// <summary>Game folder (adminlist.txt), this side's platform id and player name.</summary>
    public static string m_gameDir = ".", m_hostName = "", m_playerName = "";

    public List<string> m_adminList = new();
    public long m_sessionID;
    public ZDOID m_characterID = ZDOID.None;
    private readonly List<ZNetPeer> m_peers = new();
    private readonly ConcurrentQueue<(ZSocket, byte[])> m_received = new();
    private TcpListener m_listener;
    private long m_nextConnect;
    private bool m_lost;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_sessionID = System.Random.Shared.NextInt64(1, long.MaxValue);
        new ZDOMan(m_sessionID);
        if (!m_isServer)
        {
            m_characterID = new ZDOID(m_sessionID, 1);
            return;
        }
        string admins = Path.Combine(m_gameDir, "adminlist.txt");
        if (File.Exists(admins))
            foreach (string line in File.ReadAllLines(admins))
                if (line.Trim().Length > 0 && !line.StartsWith("//")) m_adminList.Add(line.Trim());
        m_listener = new TcpListener(IPAddress.Loopback, m_port);
        m_listener.Start();
        System.Console.WriteLine($"Server listening on 127.0.0.1:{m_port}");
    }

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isServer; // this stand-in's server is always dedicated
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZRpc GetServerRPC() => !m_isServer && m_peers.Count > 0 ? m_peers[0].m_rpc : null;
    public ZNetPeer GetPeer(ZRpc rpc) => m_peers.Find(p => p.m_rpc == rpc);

    public bool ListContainsId(List<string> list, string id) => list.Exists(e => Normalize(e) == Normalize(id));
    private static string Normalize(string id) => Splatform.PlatformUserID.TryParse(id, out var p) ? p.ToString() : "Steam_" + id;

    private void Update()
    {
        while (m_listener != null && m_listener.Pending()) new ZSocket(m_listener.AcceptTcpClient(), null).StartReading(Queue);
        if (!m_isServer && m_peers.Count == 0 && !m_lost && Environment.TickCount64 >= m_nextConnect) Connect();
        while (m_received.TryDequeue(out var e)) Receive(e.Item1, e.Item2);
        if (GetServerRPC() is ZRpc server && m_peers[0].IsReady()) ZDOMan.instance.SendOwned(server);
    }

    private void Queue(ZSocket socket, byte[] data) => m_received.Enqueue((socket, data));

    private void Connect()
    {
        m_nextConnect = Environment.TickCount64 + 1000;
        TcpClient client = new();
        try { client.Connect(IPAddress.Loopback, m_port); }
        catch (SocketException) { client.Dispose(); return; }
        ZSocket socket = new(client, "127.0.0.1:" + m_port);
        ZPackage hello = new();
        hello.Write(m_hostName);
        socket.Send(hello);
        ZNetPeer peer = AddPeer(socket);
        SendPeerInfo(peer.m_rpc);
        socket.StartReading(Queue);
    }

    // On the server, a socket's first frame names its platform id, then the peer exists.
    private void Receive(ZSocket socket, byte[] data)
    {
        ZNetPeer peer = m_peers.Find(p => p.m_socket == socket);
        if (peer == null)
        {
            if (data == null || !m_isServer || socket.m_hostName != null) return;
            socket.m_hostName = new ZPackage(data).ReadString();
            AddPeer(socket);
        }
        else if (data == null) Disconnect(peer);
        else peer.m_rpc.Handle(new ZPackage(data));
    }

    private ZNetPeer AddPeer(ZSocket socket)
    {
        ZNetPeer peer = new(socket);
        m_peers.Add(peer);
        OnNewConnection(peer);
        return peer;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        if (m_isServer) peer.m_rpc.Register<ZPackage>("ZDOData", (rpc, pkg) => ZDOMan.instance.RPC_ZDOData(peer, pkg));
    }

    private void SendPeerInfo(ZRpc rpc)
    {
        ZPackage pkg = new();
        pkg.Write(m_sessionID);
        pkg.Write(m_playerName);
        pkg.Write(m_characterID.UserID);
        pkg.Write((int)m_characterID.ID);
        rpc.Invoke("PeerInfo", pkg);
    }

    /// <summary>The server answers with its own info; either side's peer is ready when this returns.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null) return;
        peer.m_uid = pkg.ReadLong();
        peer.m_playerName = pkg.ReadString();
        peer.m_characterID = new ZDOID(pkg.ReadLong(), (uint)pkg.ReadInt());
        if (m_isServer) SendPeerInfo(rpc);
        peer.m_ready = true;
        System.Console.WriteLine(m_isServer ? $"Player {peer.m_playerName} ({peer.m_socket.GetHostName()}) connected" : "Connected to server");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer)
    {
        peer.m_socket.Close();
        if (!m_peers.Remove(peer)) return;
        m_lost = !m_isServer;
        System.Console.WriteLine(m_isServer ? $"Player {peer.m_playerName} disconnected" : "Disconnected from server");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        foreach (ZNetPeer peer in m_peers) peer.m_socket.Close();
        m_peers.Clear();
        m_listener?.Stop();
        m_listener = null;
        m_lost = true;
        System.Console.WriteLine("ZNet shut down");
    }
}
