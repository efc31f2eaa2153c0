// Stand-in for the game's network: packages, peers, sockets over loopback, ZNet and the routed RPCs.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;

public class ZPackage
{
    MemoryStream _stream = new MemoryStream();
    BinaryWriter _writer;
    BinaryReader _reader;

    public ZPackage() { _writer = new BinaryWriter(_stream, Encoding.UTF8); _reader = new BinaryReader(_stream, Encoding.UTF8); }
    public ZPackage(byte[] data) : this() { _writer.Write(data); _stream.Position = 0; }

    public void Write(byte v) => _writer.Write(v);
    public void Write(int v) => _writer.Write(v);
    public void Write(long v) => _writer.Write(v);
    public void Write(float v) => _writer.Write(v);
    public void Write(bool v) => _writer.Write(v);
    public void Write(string v) => _writer.Write(v ?? "");
    public void Write(Vector3 v) { _writer.Write(v.x); _writer.Write(v.y); _writer.Write(v.z); }
    public void Write(ZDOID v) { _writer.Write(v.UserID); _writer.Write(v.ID); }
    public void Write(byte[] v) { _writer.Write(v.Length); _writer.Write(v); }
    public void Write(ZPackage v) => Write(v.GetArray());

    public byte ReadByte() => _reader.ReadByte();
    public int ReadInt() => _reader.ReadInt32();
    public long ReadLong() => _reader.ReadInt64();
    public float ReadSingle() => _reader.ReadSingle();
    public bool ReadBool() => _reader.ReadBoolean();
    public string ReadString() => _reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(_reader.ReadInt64(), _reader.ReadUInt32());
    public byte[] ReadByteArray() => _reader.ReadBytes(_reader.ReadInt32());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    public int GetPos() => (int)_stream.Position;
    public void SetPos(int pos) => _stream.Position = pos;
    public int Size() => (int)_stream.Length;
    public byte[] GetArray() => _stream.ToArray();
    public void Clear() { _stream.SetLength(0); _stream.Position = 0; }

    /// <summary>Writes a routed or object RPC parameter by its type, as the game's RPC layer does.</summary>
    internal void WriteObject(object v)
    {
        switch (v)
        {
            case int i: Write(i); break;
            case long l: Write(l); break;
            case float f: Write(f); break;
            case bool b: Write(b); break;
            case string s: Write(s); break;
            case byte by: Write(by); break;
            case Vector3 p: Write(p); break;
            case ZDOID z: Write(z); break;
            case ZPackage z: Write(z); break;
            case HitData h: h.Serialize(this); break;
            default: throw new ArgumentException("cannot send " + v?.GetType());
        }
    }

    internal object ReadObject(Type t)
    {
        if (t == typeof(int)) return ReadInt();
        if (t == typeof(long)) return ReadLong();
        if (t == typeof(float)) return ReadSingle();
        if (t == typeof(bool)) return ReadBool();
        if (t == typeof(string)) return ReadString();
        if (t == typeof(byte)) return ReadByte();
        if (t == typeof(Vector3)) return ReadVector3();
        if (t == typeof(ZDOID)) return ReadZDOID();
        if (t == typeof(ZPackage)) return ReadPackage();
        if (t == typeof(HitData)) return HitData.Deserialize(this);
        throw new ArgumentException("cannot read " + t);
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID z && Equals(z);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>One connection, framed as a length and a package.</summary>
public class ZSocket
{
    readonly TcpClient _client;
    readonly NetworkStream _stream;
    readonly object _gate = new object();
    internal string HostName = "";
    public bool Connected { get; private set; } = true;

    public ZSocket(TcpClient client) { _client = client; _client.NoDelay = true; _stream = client.GetStream(); }

    public string GetHostName() => HostName;

    public void Send(ZPackage pkg)
    {
        byte[] data = pkg.GetArray();
        lock (_gate)
        {
            try
            {
                _stream.Write(BitConverter.GetBytes(data.Length), 0, 4);
                _stream.Write(data, 0, data.Length);
            }
            catch (Exception) { Connected = false; }
        }
    }

    /// <summary>Blocks until a whole package has arrived; null once the connection is gone.</summary>
    public ZPackage Receive()
    {
        try
        {
            byte[] head = ReadExactly(4);
            return head == null ? null : new ZPackage(ReadExactly(BitConverter.ToInt32(head, 0)));
        }
        catch (Exception) { return null; }
    }

    byte[] ReadExactly(int count)
    {
        byte[] buffer = new byte[count];
        int read = 0;
        while (read < count)
        {
            int n = _stream.Read(buffer, read, count - read);
            if (n <= 0) { Connected = false; return null; }
            read += n;
        }
        return buffer;
    }

    public void Close() { Connected = false; try { _client.Close(); } catch (Exception) { } }
}

/// <summary>Named calls over one socket; what arrives is queued and handled on the game's thread.</summary>
public class ZRpc
{
    public readonly ZSocket m_socket;
    readonly Dictionary<string, Action<ZRpc, ZPackage>> _methods = new Dictionary<string, Action<ZRpc, ZPackage>>();
    internal readonly ConcurrentQueue<ZPackage> Inbox = new ConcurrentQueue<ZPackage>();
    internal bool Closed;

    public ZRpc(ZSocket socket)
    {
        m_socket = socket;
        var reader = new Thread(() =>
        {
            for (;;)
            {
                ZPackage pkg = socket.Receive();
                if (pkg == null) { Closed = true; return; }
                Inbox.Enqueue(pkg);
            }
        }) { IsBackground = true };
        reader.Start();
    }

    public void Register(string method, Action<ZRpc, ZPackage> handler) => _methods[method] = handler;

    public void Invoke(string method, ZPackage pkg)
    {
        var outer = new ZPackage();
        outer.Write(method);
        outer.Write(pkg);
        m_socket.Send(outer);
    }

    /// <summary>Handles what has arrived so far.</summary>
    public void Update()
    {
        while (Inbox.TryDequeue(out ZPackage outer))
        {
            string method = outer.ReadString();
            ZPackage pkg = outer.ReadPackage();
            if (_methods.TryGetValue(method, out var handler)) handler(this, pkg);
        }
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public ZSocket m_socket;
    public long m_uid;
    public ZDOID m_characterID = ZDOID.None;
    public string m_playerName = "";
    public ZNetPeer(ZSocket socket, bool server) { m_socket = socket; m_rpc = new ZRpc(socket); }
    public bool IsReady() => m_uid != 0L;
}

public class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public string m_name;
        public string m_host;
        public ZDOID m_characterID;
        public bool m_publicPosition;
        public Vector3 m_position;
    }

    public static ZNet instance;
    static long s_uid;
    bool _server, _dedicated;
    string _world = "";
    TcpListener _listener;
    readonly ConcurrentQueue<TcpClient> _accepted = new ConcurrentQueue<TcpClient>();
    readonly List<ZNetPeer> _peers = new List<ZNetPeer>();
    List<PlayerInfo> _players = new List<PlayerInfo>();
    internal readonly List<string> m_adminList = new List<string>();
    float _nextList;
    bool _shutDown;

    public static long GetUID() => s_uid;
    public bool IsServer() => _server;
    public bool IsDedicated() => _dedicated;
    public string GetWorldName() => _world;
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);
    public List<ZNetPeer> GetPeers() => _peers.Where(p => p.IsReady()).ToList();
    public ZNetPeer GetPeer(long uid) => _peers.FirstOrDefault(p => p.IsReady() && p.m_uid == uid);
    public ZNetPeer GetPeer(ZRpc rpc) => _peers.FirstOrDefault(p => p.m_rpc == rpc);
    public ZNetPeer GetServerPeer() => _server ? null : _peers.FirstOrDefault(p => p.IsReady());
    public long GetServerPeerID() => _server ? s_uid : (GetServerPeer()?.m_uid ?? 0L);
    public List<PlayerInfo> GetPlayerList() => _players;

    /// <summary>Starts this machine: a server listening on the port (dedicated or hosting), or a client that connects.</summary>
    internal void StartMachine(bool server, bool dedicated, string world, string address, int port)
    {
        instance = this;
        s_uid = Math.Abs(BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0)) % 1000000000000L + 1;
        _server = server;
        _dedicated = dedicated;
        _world = world;
        new ZRoutedRpc(server);
        new ZDOMan();
        if (server)
        {
            // The listener binds only the loopback address, so only connections from this same
            // machine reach the server, whereas the game's server takes players from other
            // machines.
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(() =>
            {
                try { for (;;) _accepted.Enqueue(_listener.AcceptTcpClient()); }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }
        else
        {
            // A server started at the same moment may not listen yet: tries for ten seconds.
            TcpClient client = null;
            for (int tries = 0; client == null; tries++)
            {
                try { client = new TcpClient(); client.Connect(IPAddress.Parse(address), port); }
                catch (SocketException) when (tries < 40) { client = null; Thread.Sleep(250); }
            }
            var peer = new ZNetPeer(new ZSocket(client), true);
            Hook(peer);
            _peers.Add(peer);
            var hello = new ZPackage();
            hello.Write(s_uid);
            hello.Write(Game.PlayerName ?? "");
            peer.m_rpc.Invoke("PeerInfo", hello);
        }
    }

    /// <summary>The port the server listens on (the one asked for, or the one given when 0 was asked).</summary>
    public int GetPort() => ((IPEndPoint)_listener.LocalEndpoint).Port;

    void Hook(ZNetPeer peer)
    {
        peer.m_rpc.Register("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register("CharacterID", (rpc, pkg) => { var p = GetPeer(rpc); if (p != null) p.m_characterID = pkg.ReadZDOID(); });
        peer.m_rpc.Register("PlayerList", RPC_PlayerList);
        peer.m_rpc.Register("RoutedRPC", (rpc, pkg) => ZRoutedRpc.instance.RPC_RoutedRPC(rpc, pkg));
        peer.m_rpc.Register("ZDOData", (rpc, pkg) => ZDOMan.instance.RPC_ZDOData(rpc, pkg));
        peer.m_rpc.Register("ZDODestroy", (rpc, pkg) => ZDOMan.instance.RPC_ZDODestroy(rpc, pkg));
    }

    /// <summary>
    /// The handshake carries only an id and a name, and the server's answer puts the world name in
    /// the name slot; nothing checks a version or a password, both of which the game's handshake
    /// checks before it lets a client in.
    /// </summary>
    void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = GetPeer(rpc);
        peer.m_uid = pkg.ReadLong();
        peer.m_playerName = pkg.ReadString();
        if (_server)
        {
            // The platform name is what the admin list holds.
            peer.m_socket.HostName = peer.m_playerName;
            var answer = new ZPackage();
            answer.Write(s_uid);
            answer.Write(_world);
            peer.m_rpc.Invoke("PeerInfo", answer);
            ZDOMan.instance.SendAll(peer);
            SendPlayerList();
        }
        else
        {
            _world = peer.m_playerName;
            // What this machine made before the server answered (its character) goes now.
            ZDOMan.instance.SendAll(peer);
            if (Player.m_localPlayer != null) SetCharacterID(Player.m_localPlayer.GetZDOID());
        }
    }

    void RPC_PlayerList(ZRpc rpc, ZPackage pkg)
    {
        var list = new List<PlayerInfo>();
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++)
            list.Add(new PlayerInfo { m_name = pkg.ReadString(), m_host = pkg.ReadString(), m_characterID = pkg.ReadZDOID(), m_publicPosition = pkg.ReadBool(), m_position = pkg.ReadVector3() });
        _players = list;
    }

    void SendPlayerList()
    {
        var list = new List<PlayerInfo>();
        if (!_dedicated && Player.m_localPlayer != null)
            list.Add(new PlayerInfo { m_name = Player.m_localPlayer.GetPlayerName(), m_host = Game.PlayerName, m_characterID = Player.m_localPlayer.GetZDOID(), m_position = Player.m_localPlayer.transform.position });
        foreach (var peer in GetPeers())
        {
            ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
            list.Add(new PlayerInfo { m_name = peer.m_playerName, m_host = peer.m_socket.GetHostName(), m_characterID = peer.m_characterID, m_position = zdo != null ? zdo.GetPosition() : Vector3.zero });
        }
        _players = list;
        var pkg = new ZPackage();
        pkg.Write(list.Count);
        foreach (var p in list) { pkg.Write(p.m_name); pkg.Write(p.m_host ?? ""); pkg.Write(p.m_characterID); pkg.Write(p.m_publicPosition); pkg.Write(p.m_position); }
        foreach (var peer in GetPeers()) peer.m_rpc.Invoke("PlayerList", pkg);
    }

    /// <summary>Tells the server which character this machine plays.</summary>
    internal void SetCharacterID(ZDOID id)
    {
        var server = GetServerPeer();
        if (server == null) return;
        var pkg = new ZPackage();
        pkg.Write(id);
        server.m_rpc.Invoke("CharacterID", pkg);
    }

    void Update()
    {
        if (_shutDown) return;
        while (_accepted.TryDequeue(out TcpClient client))
        {
            var peer = new ZNetPeer(new ZSocket(client), false);
            Hook(peer);
            _peers.Add(peer);
        }
        foreach (var peer in _peers.ToList())
        {
            peer.m_rpc.Update();
            if (peer.m_rpc.Closed && peer.m_rpc.Inbox.IsEmpty) Disconnect(peer);
        }
        ZDOMan.instance?.Update();
        if (_server && Time.realtimeSinceStartup >= _nextList)
        {
            _nextList = Time.realtimeSinceStartup + 1f;
            SendPlayerList();
        }
    }

    void Disconnect(ZNetPeer peer)
    {
        _peers.Remove(peer);
        peer.m_socket.Close();
        if (_server)
        {
            System.Console.WriteLine("[net] " + (peer.m_playerName.Length > 0 ? peer.m_playerName : "a machine") + " left");
            ZDOMan.instance.PeerGone(peer.m_uid);
            SendPlayerList();
        }
        else
        {
            System.Console.WriteLine("[net] the server is gone");
            _players = new List<PlayerInfo>();
        }
    }

    /// <summary>
    /// The save argument is ignored here, and shutting down only closes the sockets and the
    /// listener, while the game's shutdown with save true also writes the world to disk on a
    /// server.
    /// </summary>
    public void Shutdown(bool save = true)
    {
        if (_shutDown) return;
        _shutDown = true;
        foreach (var peer in _peers) peer.m_socket.Close();
        _peers.Clear();
        try { _listener?.Stop(); } catch (Exception) { }
    }

    void OnDestroy() { Shutdown(); if (instance == this) instance = null; }
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;

    public class RoutedRPCData
    {
        public long m_msgID;
        public long m_senderPeerID;
        public long m_targetPeerID;
        public ZDOID m_targetZDO;
        public int m_methodHash;
        public ZPackage m_parameters = new ZPackage();

        public void Serialize(ZPackage pkg)
        {
            pkg.Write(m_msgID); pkg.Write(m_senderPeerID); pkg.Write(m_targetPeerID); pkg.Write(m_targetZDO);
            pkg.Write(m_methodHash); pkg.Write(m_parameters);
        }

        public void Deserialize(ZPackage pkg)
        {
            m_msgID = pkg.ReadLong(); m_senderPeerID = pkg.ReadLong(); m_targetPeerID = pkg.ReadLong();
            m_targetZDO = pkg.ReadZDOID(); m_methodHash = pkg.ReadInt(); m_parameters = pkg.ReadPackage();
        }
    }

    sealed class Method
    {
        public Type[] Types;
        public Delegate Handler;
    }

    public static ZRoutedRpc instance;
    readonly bool _server;
    long _nextMsg;
    readonly Dictionary<int, Method> _methods = new Dictionary<int, Method>();

    public ZRoutedRpc(bool server) { _server = server; instance = this; }

    void Add(string name, Delegate handler, params Type[] types) =>
        _methods[name.GetStableHashCode()] = new Method { Types = types, Handler = handler };

    public void Register(string name, Action<long> f) => Add(name, f);
    public void Register<T>(string name, Action<long, T> f) => Add(name, f, typeof(T));
    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, f, typeof(T), typeof(U));
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => Add(name, f, typeof(T), typeof(U), typeof(V));
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => Add(name, f, typeof(T), typeof(U), typeof(V), typeof(B));

    public void InvokeRoutedRPC(string methodName, params object[] parameters) =>
        InvokeRoutedRPC(ZNet.instance.GetServerPeerID(), methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        var data = new RoutedRPCData
        {
            m_msgID = ++_nextMsg, m_senderPeerID = ZNet.GetUID(), m_targetPeerID = targetPeerID,
            m_targetZDO = targetZDO, m_methodHash = methodName.GetStableHashCode()
        };
        foreach (object p in parameters) data.m_parameters.WriteObject(p);
        // A machine's message to itself is handled on the spot.
        if (targetPeerID == ZNet.GetUID() || targetPeerID == Everybody) HandleRoutedRPC(data);
        if (targetPeerID != ZNet.GetUID()) RouteRPC(data);
    }

    /// <summary>The server forwards what is not for it alone; a client sends everything to the server.</summary>
    void RouteRPC(RoutedRPCData data)
    {
        var pkg = new ZPackage();
        data.Serialize(pkg);
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
        {
            if (_server && data.m_targetPeerID != Everybody && peer.m_uid != data.m_targetPeerID) continue;
            if (_server && peer.m_uid == data.m_senderPeerID) continue;
            peer.m_rpc.Invoke("RoutedRPC", pkg);
        }
    }

    /// <summary>A routed message arriving on a connection.</summary>
    public void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        var data = new RoutedRPCData();
        data.Deserialize(pkg);
        if (data.m_targetPeerID == ZNet.GetUID() || data.m_targetPeerID == Everybody) HandleRoutedRPC(data);
        if (_server && data.m_targetPeerID != ZNet.GetUID()) RouteRPC(data);
    }

    void HandleRoutedRPC(RoutedRPCData data)
    {
        if (!data.m_targetZDO.IsNone())
        {
            GameObject target = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(data.m_targetZDO) : null;
            ZNetView view = target != null ? target.GetComponent<ZNetView>() : null;
            view?.HandleRoutedRPC(data);
            return;
        }
        if (!_methods.TryGetValue(data.m_methodHash, out Method method)) return;
        Call(method.Handler, method.Types, data);
    }

    internal static void Call(Delegate handler, Type[] types, RoutedRPCData data)
    {
        data.m_parameters.SetPos(0);
        var args = new object[types.Length + 1];
        args[0] = data.m_senderPeerID;
        for (int i = 0; i < types.Length; i++) args[i + 1] = data.m_parameters.ReadObject(types[i]);
        handler.DynamicInvoke(args);
    }
}
