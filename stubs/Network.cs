/*
 * Stand-in for the game's network (ZNet, ZNetPeer, ZRpc, ZPackage). There is no socket: Connect
 * joins a server and a client ZNet in one process with a pair of ZRpc ends, and an invoked RPC
 * runs the other end's registered handler at once, with ZNet.instance set to the receiving side
 * while it runs. Packages hold their bytes and are copied on the way, so the receiver reads them
 * from the start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZPackage
{
    private readonly MemoryStream stream;
    private readonly BinaryWriter writer;
    private readonly BinaryReader reader;

    public ZPackage() : this(Array.Empty<byte>())
    {
    }

    public ZPackage(byte[] data)
    {
        stream = new MemoryStream();
        stream.Write(data, 0, data.Length);
        stream.Position = 0;
        writer = new BinaryWriter(stream);
        reader = new BinaryReader(stream);
    }

    public byte[] GetArray() => stream.ToArray();

    public void Write(string data) => writer.Write(data);
    public void Write(int data) => writer.Write(data);
    public void Write(long data) => writer.Write(data);
    public string ReadString() => reader.ReadString();
    public int ReadInt() => reader.ReadInt32();
    public long ReadLong() => reader.ReadInt64();
}

public class ZRpc
{
    private readonly Dictionary<string, Action<ZRpc, object>> handlers = new();
    internal ZRpc m_other = null!;
    internal ZNet m_owner = null!;

    public void Register<T>(string name, Action<ZRpc, T> handler) => handlers[name] = (rpc, arg) => handler(rpc, (T)arg);

    /// <summary>Runs the other end's handler for name with the one argument; unknown names are dropped.</summary>
    public void Invoke(string method, params object[] parameters)
    {
        if (!m_other.handlers.TryGetValue(method, out Action<ZRpc, object>? handler)) return;
        object arg = parameters[0] is ZPackage package ? new ZPackage(package.GetArray()) : parameters[0];
        ZNet? previous = ZNet.instance;
        ZNet.instance = m_other.m_owner;
        try { handler(m_other, arg); }
        finally { ZNet.instance = previous; }
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public long m_uid;
    public string m_playerName = "";

    public ZNetPeer(ZRpc rpc) => m_rpc = rpc;
}

public class ZNet : MonoBehaviour
{
    public static ZNet? instance;

    public bool m_isServer;
    public long m_uid;
    public string m_playerName = "";
    private readonly List<ZNetPeer> m_peers = new();

    private void Awake() => instance = this;

    public bool IsServer() => m_isServer;
    public List<ZNetPeer> GetPeers() => m_peers;

    /// <summary>Joins client to server: each side gets a peer, then the client sends its peer info.</summary>
    public static void Connect(ZNet server, ZNet client)
    {
        ZRpc serverEnd = new() { m_owner = server }, clientEnd = new() { m_owner = client };
        serverEnd.m_other = clientEnd;
        clientEnd.m_other = serverEnd;
        ZNet? previous = instance;
        instance = server;
        server.OnNewConnection(new ZNetPeer(serverEnd));
        instance = client;
        client.OnNewConnection(new ZNetPeer(clientEnd));
        ZPackage info = new();
        info.Write(client.m_uid);
        info.Write(client.m_playerName);
        clientEnd.Invoke("PeerInfo", info);
        instance = previous;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
    }

    /// <summary>The remote player's id and name arrive; the peer is known from then on.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = m_peers.Find(p => p.m_rpc == rpc)!;
        peer.m_uid = pkg.ReadLong();
        peer.m_playerName = pkg.ReadString();
    }

    /// <summary>The session ends.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        m_peers.Clear();
        if (instance == this) instance = null;
    }
}
