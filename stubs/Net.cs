// Stand-in for the game's networking: ZPackage (real binary serialisation), ZRpc (a connection;
// a loopback pair joins the local player's client to the server), ZRoutedRpc (messages routed by
// peer id; what reaches a player is printed and applied), ZNetPeer and ZNet (the server, its
// peers, admin list, world name and world time).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public sealed class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(Array.Empty<byte>()) { }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public void Write(int data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");
    public void Write(byte[] data) { m_writer.Write(data.Length); m_writer.Write(data); }
    public void Write(ZPackage pkg) => Write(pkg.GetArray());
    public int ReadInt() => m_reader.ReadInt32();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public ZPackage ReadPackage() => new(ReadByteArray());
    public byte[] GetArray() => m_stream.ToArray();

    internal void WriteObject(object p)
    {
        switch (p)
        {
            case int i: Write(i); break;
            case bool b: Write(b); break;
            case string s: Write(s); break;
            case ZPackage z: Write(z); break;
            // Only int, bool, string and ZPackage are accepted in this stub, unlike the game's
            // ZRpc, which also serialises types such as long, float, Vector3 and ZDOID.
            default: throw new ArgumentException("ZPackage: не передаётся " + p?.GetType());
        }
    }

    internal object ReadObject(Type t)
        => t == typeof(int) ? ReadInt() : t == typeof(bool) ? ReadBool()
            : t == typeof(string) ? ReadString() : t == typeof(ZPackage) ? ReadPackage()
            : throw new ArgumentException("ZPackage: не читается " + t);
}

public sealed class ZRpc
{
    public static class RpcMethod
    {
        public delegate void Method(ZRpc rpc);
    }

    private readonly Dictionary<int, Action<ZRpc, ZPackage>> m_functions = new();
    private ZRpc m_other;

    /// <summary>Two ends of one connection: what one invokes, the other receives.</summary>
    public static void Connect(ZRpc a, ZRpc b)
    {
        a.m_other = b;
        b.m_other = a;
    }

    public void Register(string name, RpcMethod.Method f) => m_functions[name.GetStableHashCode()] = (rpc, pkg) => f(rpc);

    public void Register<T>(string name, Action<ZRpc, T> f)
        => m_functions[name.GetStableHashCode()] = (rpc, pkg) => f(rpc, (T)pkg.ReadObject(typeof(T)));

    public void Invoke(string method, params object[] parameters)
    {
        var pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        foreach (var p in parameters) pkg.WriteObject(p);
        // The package is delivered at once, inside the call, to the paired end, or dropped if
        // there is none. In the game it goes over the socket and is handled later.
        m_other?.Receive(new ZPackage(pkg.GetArray()));
    }

    private void Receive(ZPackage pkg)
    {
        if (m_functions.TryGetValue(pkg.ReadInt(), out var f)) f(this, pkg);
    }
}

public interface ISocket
{
    string GetHostName();
}

/// <summary>A player's connection; the host name is the player's platform id, as on the admin list.</summary>
public sealed class ZSocketStandIn : ISocket
{
    private readonly string m_host;
    public ZSocketStandIn(string host) => m_host = host;
    public string GetHostName() => m_host;
}

public sealed class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public ZDOID m_characterID = ZDOID.None;
    public string m_playerName = "";
    public Vector3 m_refPos;
    internal bool m_ready;
    public bool IsReady() => m_ready;
}

public sealed class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private readonly Dictionary<int, Action<long, object[]>> m_functions = new();
    private readonly Dictionary<int, Type[]> m_types = new();

    public ZRoutedRpc() => instance = this;

    public void Register<T>(string name, Action<long, T> f)
    {
        m_functions[name.GetStableHashCode()] = (sender, args) => f(sender, (T)args[0]);
        m_types[name.GetStableHashCode()] = new[] { typeof(T) };
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
        => InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    /// <summary>From the server: to itself, or to the peer with that id.</summary>
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        // A target of 0 reaches only a peer or session with that id here, unlike the game, where
        // ZRoutedRpc.Everybody (0) goes to every peer and to the sender.
        if (targetPeerID == ZDOMan.GetSessionID()) Receive(targetPeerID, methodName, parameters);
        else if (ZNet.instance.GetPeer(targetPeerID) is { } peer) PlayerGame.Receive(peer, targetZDO, methodName, parameters);
    }

    /// <summary>A player's game sends a routed call to the server.</summary>
    public void Send(long sender, string methodName, params object[] parameters) => Receive(sender, methodName, parameters);

    private void Receive(long sender, string methodName, object[] parameters)
    {
        var hash = methodName.GetStableHashCode();
        if (!m_functions.TryGetValue(hash, out var f)) return;
        var pkg = new ZPackage();
        foreach (var p in parameters) pkg.WriteObject(p);
        var read = new ZPackage(pkg.GetArray());
        f(sender, m_types[hash].Select(read.ReadObject).ToArray());
    }
}

/// <summary>The game of a player, as far as the server reaches it: it shows messages and moves the player.</summary>
public static class PlayerGame
{
    public static void Receive(ZNetPeer peer, ZDOID target, string method, object[] args)
    {
        switch (method)
        {
            case "ShowMessage":
                Console.WriteLine($"{peer.m_playerName} <- сообщение: {args[1]}");
                break;
            case "RPC_TeleportTo":
                var zdo = ZDOMan.instance.GetZDO(target);
                if (zdo == null) return;
                var pos = (Vector3)args[0];
                zdo.SetPosition(pos);
                zdo.SetRotation((Quaternion)args[1]);
                peer.m_refPos = pos;
                Console.WriteLine($"{peer.m_playerName} <- перенос в {Where(pos)}");
                break;
            default:
                Console.WriteLine($"{peer.m_playerName} <- {method}: {string.Join(" | ", args)}");
                break;
        }
    }

    public static string Where(Vector3 p) => string.Format(CultureInfo.InvariantCulture, "({0:0}, {1:0}, {2:0})", p.x, p.y, p.z);
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private bool m_isServer;
    private string m_worldName;
    private double m_startTime;
    private readonly List<ZNetPeer> m_peers = new();
    private readonly HashSet<string> m_adminList = new();

    public ZNet(bool isServer, string worldName = "", double startTime = 0)
    {
        m_isServer = isServer;
        m_worldName = worldName;
        m_startTime = startTime;
    }

    public bool IsServer() => m_isServer;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    public string GetWorldName() => m_worldName;

    /// <summary>World time: what the saved world had, plus this run's time.</summary>
    public double GetTimeSeconds() => m_startTime + Time.time;

    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);
    public void AddAdmin(string hostName) => m_adminList.Add(hostName);

    /// <summary>A peer has connected; the host calls this through Connect.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnNewConnection(ZNetPeer peer)
    {
        peer.m_ready = true;
        m_peers.Add(peer);
    }

    public void Connect(ZNetPeer peer) => OnNewConnection(peer);
}
