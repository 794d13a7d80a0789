// Stand-in for the game's network and world-object parts (ZNet, ZNetPeer, ZRpc, ZDOID, ZDO, ZDOMan,
// ZDOVars): a server and its clients over loopback TCP, one ZRpc per connection, everything that
// arrives dispatched on the main thread. A client's character is a ZDO that the server keeps too.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0U);
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool Equals(ZDOID other) { return UserID == other.UserID && ID == other.ID; }
    public override bool Equals(object obj) { return obj is ZDOID other && Equals(other); }
    public override int GetHashCode() { return HashCode.Combine(UserID, ID); }
    public static bool operator ==(ZDOID a, ZDOID b) { return a.Equals(b); }
    public static bool operator !=(ZDOID a, ZDOID b) { return !a.Equals(b); }
    public override string ToString() { return UserID + ":" + ID; }
}

public static class ZDOVars
{
    /// <summary>
    /// A fixed number in this stub; the game's ZDOVars computes each key as the stable hash of a
    /// name string.
    /// </summary>
    public static readonly int s_dead = 0x1D7A3D;
}

/// <summary>
/// Holds only bool values keyed by hash; the game's ZDO also stores ints, floats, longs, strings,
/// vectors and other kinds of value.
/// </summary>
public sealed class ZDO
{
    readonly Dictionary<int, bool> _bools = new Dictionary<int, bool>();
    public bool GetBool(int hash, bool defaultValue = false) { bool value; return _bools.TryGetValue(hash, out value) ? value : defaultValue; }
    public void Set(int hash, bool value) { _bools[hash] = value; }
}

public sealed class ZDOMan
{
    public static ZDOMan instance;
    readonly Dictionary<ZDOID, ZDO> _objects = new Dictionary<ZDOID, ZDO>();
    public ZDOMan() { instance = this; }
    public ZDO GetZDO(ZDOID id) { ZDO zdo; return _objects.TryGetValue(id, out zdo) ? zdo : null; }
    internal ZDO CreateZDO(ZDOID id) { return _objects[id] = new ZDO(); }
    internal void DestroyZDO(ZDOID id) { _objects.Remove(id); }
}

// One end of a connection; GetHostName is the account the client connected with.
public sealed class ZSocket
{
    internal readonly TcpClient Client;
    internal readonly Stream Stream;
    internal string HostName;
    internal ZSocket(TcpClient client) { Client = client; Stream = client.GetStream(); }
    public string GetHostName() { return HostName; }

    internal void Send(byte[] frame)
    {
        lock (Stream) { Stream.Write(BitConverter.GetBytes(frame.Length)); Stream.Write(frame); }
    }
    internal byte[] Receive()
    {
        byte[] head = Read(4);
        return head == null ? null : Read(BitConverter.ToInt32(head));
    }
    byte[] Read(int count)
    {
        byte[] data = new byte[count];
        try { Stream.ReadExactly(data); return data; }
        catch (Exception) { return null; }
    }
}

public sealed class ZRpc
{
    readonly Dictionary<string, Action<ZRpc, object[]>> _handlers = new Dictionary<string, Action<ZRpc, object[]>>();
    internal readonly ZSocket Socket;
    internal ZRpc(ZSocket socket) { Socket = socket; }

    public void Register<T1>(string name, Action<ZRpc, T1> f) { _handlers[name] = (rpc, a) => f(rpc, (T1)a[0]); }
    public void Register<T1, T2>(string name, Action<ZRpc, T1, T2> f) { _handlers[name] = (rpc, a) => f(rpc, (T1)a[0], (T2)a[1]); }
    public void Register<T1, T2, T3>(string name, Action<ZRpc, T1, T2, T3> f) { _handlers[name] = (rpc, a) => f(rpc, (T1)a[0], (T2)a[1], (T3)a[2]); }
    public void Unregister(string name) { _handlers.Remove(name); }

    /// <summary>
    /// Encodes only string, bool and ZDOID arguments and throws for anything else; the game's ZRpc
    /// also sends ints, longs, floats, byte arrays, packages and more.
    /// </summary>
    public void Invoke(string method, params object[] parameters)
    {
        MemoryStream body = new MemoryStream();
        using (BinaryWriter w = new BinaryWriter(body, Encoding.UTF8, true))
        {
            w.Write(method);
            w.Write((byte)parameters.Length);
            foreach (object p in parameters)
            {
                if (p is string s) { w.Write((byte)0); w.Write(s); }
                else if (p is bool b) { w.Write((byte)1); w.Write(b); }
                else if (p is ZDOID id) { w.Write((byte)2); w.Write(id.UserID); w.Write(id.ID); }
                else throw new ArgumentException("Unsupported RPC argument " + p?.GetType().Name);
            }
        }
        try { Socket.Send(body.ToArray()); }
        catch (Exception) { }
    }

    internal void Dispatch(byte[] frame)
    {
        using BinaryReader r = new BinaryReader(new MemoryStream(frame), Encoding.UTF8);
        string method = r.ReadString();
        object[] args = new object[r.ReadByte()];
        for (int i = 0; i < args.Length; i++)
        {
            byte tag = r.ReadByte();
            args[i] = tag == 0 ? r.ReadString() : tag == 1 ? r.ReadBoolean() : new ZDOID(r.ReadInt64(), r.ReadUInt32());
        }
        Action<ZRpc, object[]> handler;
        if (_handlers.TryGetValue(method, out handler)) handler(this, args);
    }
}

public sealed class ZNetPeer
{
    public ZRpc m_rpc;
    public ZSocket m_socket;
    public long m_uid;
    public ZDOID m_characterID = ZDOID.None;
    public bool m_server;
    public string m_playerName = "";
    internal bool m_ready;
    public bool IsReady() { return m_ready; }
}

public sealed class ZNet
{
    public static ZNet instance;
    // What the connection threads receive, run on the main thread by Update.
    internal static readonly ConcurrentQueue<Action> Inbox = new ConcurrentQueue<Action>();
    readonly bool _server;
    readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    readonly SyncedList m_adminList;
    readonly SyncedList m_bannedList;
    TcpListener _listener;
    string _lastError;
    internal bool Closed;

    public ZNet(bool server, string saveFolder)
    {
        instance = this;
        _server = server;
        if (!server) return;
        Directory.CreateDirectory(saveFolder);
        m_adminList = new SyncedList(new FileHelpers.FileLocation(FileHelpers.FileSource.Local, Path.Combine(saveFolder, "adminlist.txt")), "List admin players ID  ONE per line");
        m_bannedList = new SyncedList(new FileHelpers.FileLocation(FileHelpers.FileSource.Local, Path.Combine(saveFolder, "bannedlist.txt")), "List banned players ID  ONE per line");
    }

    public bool IsServer() { return _server; }
    public List<ZNetPeer> GetPeers() { return m_peers; }
    public ZRpc GetServerRPC() { return _server ? null : m_peers.FirstOrDefault(p => p.m_server)?.m_rpc; }
    public bool IsAdmin(string hostName) { return m_adminList != null && m_adminList.Contains(hostName); }

    /// <summary>
    /// Checks only the host name against the ban list and ignores playerName; the game's ZNet also
    /// refuses a banned player name and, when its permitted list has entries, anyone not on that
    /// list.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsAllowed(string hostName, string playerName) { return !m_bannedList.Contains(hostName); }

    // Registers the game's own RPCs on a new connection, on both sides.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        if (_server)
        {
            peer.m_rpc.Register<string, ZDOID>("PeerInfo", (rpc, name, character) => RPC_PeerInfo(peer, name, character));
            peer.m_rpc.Register<ZDOID>("Character", (rpc, character) => RPC_Character(peer, character));
            peer.m_rpc.Register<ZDOID>("Dead", (rpc, character) => { if (character == peer.m_characterID) ZDOMan.instance.GetZDO(character)?.Set(ZDOVars.s_dead, true); });
        }
        else
        {
            peer.m_rpc.Register<string>("Welcome", (rpc, text) => { peer.m_ready = true; Console.WriteLine("[Game] " + text); });
            peer.m_rpc.Register<string>("Error", (rpc, text) => _lastError = text);
        }
    }

    void RPC_PeerInfo(ZNetPeer peer, string name, ZDOID character)
    {
        string host = peer.m_socket.GetHostName();
        if (!IsAllowed(host, name))
        {
            Console.WriteLine("[Game] Join refused: " + name + " (" + host + ") is banned or not allowed.");
            peer.m_rpc.Invoke("Error", "Join refused: you are banned from this server.");
            Disconnect(peer);
            return;
        }
        peer.m_playerName = name;
        peer.m_uid = character.UserID;
        RPC_Character(peer, character);
        peer.m_ready = true;
        Console.WriteLine("[Game] " + name + " (" + host + ") joined.");
        peer.m_rpc.Invoke("Welcome", "Connected to the server as " + name + ".");
    }

    void RPC_Character(ZNetPeer peer, ZDOID character)
    {
        if (character.UserID != peer.m_uid) return;
        ZDOMan.instance.DestroyZDO(peer.m_characterID);
        ZDOMan.instance.CreateZDO(character);
        peer.m_characterID = character;
    }

    void InternalKick(ZNetPeer peer)
    {
        Console.WriteLine("[Game] Kicked " + peer.m_playerName + ".");
        peer.m_rpc.Invoke("Error", "You were kicked from the server.");
        Disconnect(peer);
    }

    void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer)) return;
        try { peer.m_socket.Client.Client.Shutdown(SocketShutdown.Send); } catch (Exception) { }
        peer.m_socket.Client.Close();
        if (_server) { Console.WriteLine("[Game] " + (peer.m_ready ? peer.m_playerName : peer.m_socket.GetHostName()) + " disconnected."); return; }
        Console.WriteLine("[Game] Disconnected: " + (_lastError ?? "the server closed the connection."));
        Closed = true;
    }

    internal int Listen(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                TcpClient client;
                try { client = _listener.AcceptTcpClient(); } catch (Exception) { return; }
                new Thread(() =>
                {
                    ZSocket socket = new ZSocket(client);
                    byte[] hello = socket.Receive();
                    if (hello == null) { client.Close(); return; }
                    socket.HostName = Encoding.UTF8.GetString(hello);
                    Inbox.Enqueue(() => Accept(socket, false));
                }) { IsBackground = true }.Start();
            }
        }) { IsBackground = true }.Start();
        int bound = ((IPEndPoint)_listener.LocalEndpoint).Port;
        Console.WriteLine("[Game] Server listening on 127.0.0.1:" + bound + ".");
        return bound;
    }

    internal void Connect(string host, int port, string account, string name, ZDOID character)
    {
        TcpClient client = new TcpClient(host, port);
        ZSocket socket = new ZSocket(client) { HostName = host + ":" + port };
        socket.Send(Encoding.UTF8.GetBytes(account));
        Accept(socket, true).m_rpc.Invoke("PeerInfo", name, character);
    }

    ZNetPeer Accept(ZSocket socket, bool server)
    {
        ZNetPeer peer = new ZNetPeer { m_socket = socket, m_rpc = new ZRpc(socket), m_server = server };
        m_peers.Add(peer);
        OnNewConnection(peer);
        new Thread(() =>
        {
            while (socket.Receive() is byte[] frame) Inbox.Enqueue(() => peer.m_rpc.Dispatch(frame));
            Inbox.Enqueue(() => Disconnect(peer));
        }) { IsBackground = true }.Start();
        return peer;
    }

    internal void Update()
    {
        while (Inbox.TryDequeue(out Action action)) action();
    }

    internal void Shutdown()
    {
        _listener?.Stop();
        foreach (ZNetPeer peer in m_peers.ToArray()) { m_peers.Remove(peer); peer.m_socket.Client.Close(); }
        instance = null;
    }
}
