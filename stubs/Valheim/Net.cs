// Stand-in for Valheim's networking (not the real game): ZNet as host (server with a local player),
// dedicated server or client over TCP on a configured loopback address, ZNetPeer and ZRpc with string
// RPCs, a handshake, ZDO replication, server time and sleep, and the world file.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

public sealed class World
{
    public string m_name = "";
    public long m_uid;
}

public sealed class ZRpc
{
    readonly ZNetPeer _peer;
    readonly Dictionary<string, Action<ZRpc, string>> _functions = new Dictionary<string, Action<ZRpc, string>>();
    // What was invoked on an in-process peer (one without a socket), oldest first.
    public readonly List<KeyValuePair<string, string>> m_sent = new List<KeyValuePair<string, string>>();

    public ZRpc() { }
    internal ZRpc(ZNetPeer peer) { _peer = peer; }

    public void Register<T>(string name, Action<ZRpc, T> f) { _functions[name] = (rpc, arg) => f(rpc, (T)(object)arg); }
    public void Unregister(string name) { _functions.Remove(name); }

    public void Invoke(string method, params object[] parameters)
    {
        // This stub carries only one string argument, and any other type makes the cast throw. The
        // game's ZRpc serializes any number of typed parameters.
        var arg = parameters.Length == 0 ? "" : (string)parameters[0];
        if (_peer == null) m_sent.Add(new KeyValuePair<string, string>(method, arg));
        else _peer.Send(ZNet.Rpc, w => { w.Write(method); w.Write(arg); });
    }

    // A call arrived from the other side.
    public void Receive(string method, string arg)
    {
        if (_functions.TryGetValue(method, out var f)) f(this, arg);
    }
}

public sealed class ZNetPeer
{
    public ZRpc m_rpc;
    public long m_uid;
    public ZDOID m_characterID = ZDOID.None;
    internal bool m_ready;
    internal readonly TcpClient m_socket;
    readonly object _lock = new object();

    // An in-process peer, for a host program or test that plays the other side itself.
    public ZNetPeer(long uid) { m_uid = uid; m_rpc = new ZRpc(); }
    internal ZNetPeer(TcpClient socket) { m_socket = socket; m_rpc = new ZRpc(this); }

    public bool IsReady() { return m_ready; }

    internal void Send(byte kind, Action<BinaryWriter> write)
    {
        if (m_socket == null) return;
        var body = new MemoryStream();
        using (var w = new BinaryWriter(body)) { w.Write(kind); write(w); }
        var bytes = body.ToArray();
        try
        {
            lock (_lock)
            {
                var stream = m_socket.GetStream();
                stream.Write(BitConverter.GetBytes(bytes.Length), 0, 4);
                stream.Write(bytes, 0, bytes.Length);
            }
        }
        catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException) { }
    }

    internal void SendZDO(ZDO zdo) { Send(ZNet.Data, zdo.Write); }
    internal void SendDestroy(ZDOID id) { Send(ZNet.Destroyed, w => { w.Write(id.UserID); w.Write(id.ID); }); }
}

public sealed class ZNet : MonoBehaviour
{
    public enum Role { Host, Server, Client }
    internal const byte Hello = 0, Rpc = 1, Data = 2, Destroyed = 3, Character = 4, Clock = 5, Sleep = 6;

    public static ZNet instance;
    static long s_uid;
    Role m_role;
    World m_world;
    readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    readonly ConcurrentQueue<Action> m_inbox = new ConcurrentQueue<Action>();
    TcpListener m_listener;
    ZDOID m_characterID = ZDOID.None;
    float m_nextClock;

    void Awake() { instance = this; }

    public static long GetUID() { return s_uid; }
    public bool IsServer() { return m_role != Role.Client; }
    public World GetWorld() { return m_world; }
    public long GetWorldUID() { return m_world == null ? 0 : m_world.m_uid; }
    public List<ZNetPeer> GetPeers() { return m_peers; }
    public ZNetPeer GetServerPeer() { return IsServer() ? null : m_peers.FirstOrDefault(); }

    // Starts the session: a server listens on address:port, a client connects there.
    public void Open(Role role, string address, int port)
    {
        m_role = role;
        s_uid = 1 + (long)(new System.Random().NextDouble() * long.MaxValue / 2);
        new ZDOMan(s_uid);
        if (IsServer())
        {
            m_listener = new TcpListener(IPAddress.Parse(address), port);
            m_listener.Start();
            new Thread(() =>
            {
                try { while (true) { var c = m_listener.AcceptTcpClient(); m_inbox.Enqueue(() => Connected(new ZNetPeer(c))); } }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }
        else Connected(new ZNetPeer(new TcpClient(address, port)));
    }

    void Connected(ZNetPeer peer)
    {
        m_peers.Add(peer);
        new Thread(() =>
        {
            try
            {
                var r = new BinaryReader(peer.m_socket.GetStream());
                while (true) { var frame = r.ReadBytes(r.ReadInt32()); m_inbox.Enqueue(() => Handle(peer, frame)); }
            }
            catch (Exception) { m_inbox.Enqueue(() => Disconnect(peer)); }
        }) { IsBackground = true }.Start();
        OnNewConnection(peer);
        if (!IsServer()) peer.Send(Hello, w => w.Write(s_uid));
    }

    // Adds an in-process peer that is ready at once.
    public void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        OnNewConnection(peer);
        peer.m_ready = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer)) return;
        peer.m_socket?.Close();
        Console.WriteLine("[Net] Peer " + peer.m_uid + " disconnected");
        if (!IsServer() || ZDOMan.instance == null) return;
        int playerPrefab = "Player".GetStableHashCode();
        foreach (var z in ZDOMan.instance.GetAll())
            if (z.GetOwner() == peer.m_uid && z.GetPrefab() == playerPrefab) ZDOMan.instance.DestroyZDO(z);
    }

    void Handle(ZNetPeer peer, byte[] frame)
    {
        if (!m_peers.Contains(peer)) return;
        var r = new BinaryReader(new MemoryStream(frame));
        switch (r.ReadByte())
        {
            case Hello:
                peer.m_uid = r.ReadInt64();
                if (IsServer())
                {
                    peer.Send(Hello, w => { w.Write(s_uid); w.Write(m_world.m_name); w.Write(m_world.m_uid); });
                    peer.m_ready = true;
                    foreach (var z in ZDOMan.instance.GetAll()) peer.SendZDO(z);
                    SendClock(peer);
                    Console.WriteLine("[Net] Peer " + peer.m_uid + " connected");
                }
                else
                {
                    m_world = new World { m_name = r.ReadString(), m_uid = r.ReadInt64() };
                    peer.m_ready = true;
                    if (!m_characterID.IsNone()) SetCharacterID(m_characterID);
                    Console.WriteLine("[Net] Connected to world " + m_world.m_name);
                }
                break;
            case Rpc: peer.m_rpc.Receive(r.ReadString(), r.ReadString()); break;
            case Data: ZDOMan.instance.Receive(peer, r); break;
            case Destroyed: ZDOMan.instance.ReceiveDestroy(peer, new ZDOID(r.ReadInt64(), r.ReadUInt32())); break;
            case Character: peer.m_characterID = new ZDOID(r.ReadInt64(), r.ReadUInt32()); break;
            case Clock: EnvMan.instance.SetServerTime(r.ReadDouble(), r.ReadBoolean()); break;
            case Sleep: if (r.ReadBoolean()) Game.instance.SleepStart(); else Game.instance.SleepStop(); break;
        }
    }

    // The local player's character: the server learns it through the handshake's peer.
    public void SetCharacterID(ZDOID id)
    {
        m_characterID = id;
        var server = GetServerPeer();
        if (server != null && server.IsReady()) server.Send(Character, w => { w.Write(id.UserID); w.Write(id.ID); });
    }

    internal void SendSleep(bool sleep)
    {
        foreach (var peer in m_peers) peer.Send(Sleep, w => w.Write(sleep));
    }

    void SendClock(ZNetPeer peer)
    {
        peer.Send(Clock, w => { w.Write(EnvMan.instance.m_time); w.Write(EnvMan.instance.IsTimeSkipping()); });
    }

    void Update()
    {
        while (m_inbox.TryDequeue(out var action)) action();
        ZDOMan.instance?.Update(m_peers);
        if (IsServer() && Time.time >= m_nextClock)
        {
            m_nextClock = Time.time + 0.2f;
            foreach (var peer in m_peers) if (peer.IsReady()) SendClock(peer);
        }
    }

    internal void Close()
    {
        m_listener?.Stop();
        foreach (var peer in m_peers) peer.m_socket?.Close();
        m_peers.Clear();
    }

    // The world file: uid, time and the beds' ZDOs, which get new ids when loaded.
    internal void SaveWorld(string path)
    {
        var beds = ZDOMan.instance.GetAll().Where(z => ZNetScene.instance.GetPrefab(z.GetPrefab())?.GetComponent<Bed>() != null).ToList();
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        using (var w = new BinaryWriter(File.Create(path)))
        {
            w.Write(m_world.m_name); w.Write(m_world.m_uid); w.Write(EnvMan.instance.m_time); w.Write(beds.Count);
            foreach (var z in beds) z.Write(w);
        }
    }

    internal void LoadWorld(string path, string name)
    {
        m_world = new World { m_name = name, m_uid = 1 + new System.Random().Next() };
        if (!File.Exists(path)) return;
        using (var r = new BinaryReader(File.OpenRead(path)))
        {
            m_world = new World { m_name = r.ReadString(), m_uid = r.ReadInt64() };
            EnvMan.instance.m_time = r.ReadDouble();
            for (int i = r.ReadInt32(); i > 0; i--)
                ZDO.Read(r, id => ZDOMan.instance.CreateNewZDO(Vector3.zero, 0)).SetOwner(s_uid);
        }
    }
}
