// Stand-in for the game's network layer: the clock, the peers, routed calls and packages, and the objects'
// data (ZDO). A server listens on this machine's loopback; a player's game connects to it there.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using UnityEngine;

public sealed class ZNet : MonoBehaviour
{
    public static ZNet instance;
    // Seconds of game time; it runs with the frames.
    public double m_netTime = 2400;
    readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    TcpListener _listener;
    bool m_isServer = true;
    internal long m_uid;

    void Awake()
    {
        instance = this;
        ZRoutedRpc.instance = new ZRoutedRpc();
    }

    public double GetTimeSeconds() => m_netTime;
    public bool IsServer() => m_isServer;
    public long GetUID() => m_uid;
    // The peers whose id is known, which each tells in its first message.
    public List<ZNetPeer> GetPeers() => m_peers.FindAll(p => p.m_uid != 0);

    internal void Host(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
    }

    internal void Connect(int port)
    {
        m_isServer = false;
        var peer = new ZNetPeer(new TcpClient("127.0.0.1", port));
        m_peers.Add(peer);
        peer.Send(m_uid, "", new ZPackage());
    }

    void Update()
    {
        m_netTime += Time.deltaTime;
        while (_listener != null && _listener.Pending()) m_peers.Add(new ZNetPeer(_listener.AcceptTcpClient()));
        foreach (ZNetPeer peer in m_peers.ToArray())
            if (!peer.Receive(out var messages)) m_peers.Remove(peer);
            else foreach (var (sender, method, pkg) in messages) ZRoutedRpc.instance.Handle(sender, method, pkg);
    }

    internal void Send(long target, string method, ZPackage pkg)
    {
        // Only other peers receive the call here, and a client reaches only the server it
        // connected to. In the game, a routed call to Everybody or to this game's own id also runs
        // the handler locally, and the server relays calls between clients.
        foreach (ZNetPeer peer in GetPeers())
            if (target == ZRoutedRpc.Everybody || target == peer.m_uid) peer.Send(m_uid, method, pkg);
    }

    void OnDestroy()
    {
        _listener?.Stop();
        foreach (ZNetPeer peer in m_peers) peer.m_socket.Close();
        if (instance == this) { instance = null; ZRoutedRpc.instance = null; }
    }
}

public sealed class ZNetPeer
{
    public long m_uid;
    internal readonly TcpClient m_socket;
    readonly List<byte> _buffer = new List<byte>();

    internal ZNetPeer(TcpClient socket) { m_socket = socket; }

    // Each message: its length, then the sender's id, the method's name and the package.
    internal void Send(long sender, string method, ZPackage pkg)
    {
        var frame = new ZPackage();
        frame.Write(sender);
        frame.Write(method);
        frame.Write(pkg.GetArray());
        byte[] bytes = frame.GetArray();
        m_socket.GetStream().Write(BitConverter.GetBytes(bytes.Length));
        m_socket.GetStream().Write(bytes);
    }

    // The whole messages that have come in; false once the other side has gone.
    internal bool Receive(out List<(long, string, ZPackage)> messages)
    {
        messages = new List<(long, string, ZPackage)>();
        try
        {
            if (m_socket.Client.Poll(0, SelectMode.SelectRead) && m_socket.Available == 0) return false;
            if (m_socket.Available > 0)
            {
                var chunk = new byte[m_socket.Available];
                _buffer.AddRange(chunk[..m_socket.GetStream().Read(chunk)]);
            }
        }
        catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException) { return false; }
        while (_buffer.Count >= 4 && _buffer.Count >= 4 + BitConverter.ToInt32(_buffer.ToArray(), 0))
        {
            int length = BitConverter.ToInt32(_buffer.ToArray(), 0);
            var frame = new ZPackage(_buffer.GetRange(4, length).ToArray());
            _buffer.RemoveRange(0, 4 + length);
            long sender = frame.ReadLong();
            m_uid = sender;
            string method = frame.ReadString();
            if (method != "") messages.Add((sender, method, new ZPackage(frame.ReadByteArray())));
        }
        return true;
    }
}

public sealed class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    readonly Dictionary<string, Action<long, ZPackage>> m_functions = new Dictionary<string, Action<long, ZPackage>>();

    /// <summary>
    /// The package itself is cast to T, so only a T of ZPackage works; any other T throws
    /// InvalidCastException when the call arrives, whereas the game reads the typed argument out of
    /// the package.
    /// </summary>
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (sender, pkg) => f(sender, (T)(object)pkg);

    // Sends the call with its package to the target peer, or to every peer.
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        ZNet.instance.Send(targetPeerID, methodName, (ZPackage)parameters[0]);

    internal void Handle(long sender, string method, ZPackage pkg)
    {
        if (m_functions.TryGetValue(method, out var f)) f(sender, pkg);
    }
}

public sealed class ZPackage
{
    readonly MemoryStream m_stream;
    readonly BinaryWriter m_writer;
    readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0]) { }
    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public void Write(int v) => m_writer.Write(v);
    public void Write(long v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v);
    public void Write(byte[] v) { m_writer.Write(v.Length); m_writer.Write(v); }
    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public byte[] GetArray() => m_stream.ToArray();
}

public struct ZDOID
{
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public long UserID { get; }
    public uint ID { get; }
}

public sealed class ZDO
{
    public ZDOID m_uid;
    readonly Dictionary<string, float> m_floats = new Dictionary<string, float>();

    /// <summary>
    /// The owner is fixed at creation by the id's user id and nothing here can hand it over,
    /// whereas the game's objects carry an owner that can pass between peers.
    /// </summary>
    public ZDO(ZDOID uid) { m_uid = uid; }
    // The game that made the object owns it.
    public long GetOwner() => m_uid.UserID;
    public float GetFloat(string name, float defaultValue = 0f) => m_floats.TryGetValue(name, out float v) ? v : defaultValue;
    public void Set(string name, float value) => m_floats[name] = value;
}

public sealed class ZNetView : MonoBehaviour
{
    internal ZDO m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && ZNet.instance != null && m_zdo.GetOwner() == ZNet.instance.GetUID();
    public ZDO GetZDO() => m_zdo;
}
