// Stand-in for the game's network layer, in-process: ZDOs in one store, ZNetView with its RPC
// table, ZNet as server or client with its peers, ZRpc ends joined in pairs, ZPackage. The
// transport is not rebuilt: an RPC reaches its handler at once.
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public static class StringExtensionMethods
{
    // Deterministic across runs and machines (FNV-1a over the UTF-16 code units).
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // The game's own GetStableHashCode is a different hash, so a hash written by the game
            // never matches the one made here for the same string; only hashes made in this
            // process agree with each other.
            uint h = 2166136261;
            foreach (char c in str) { h = (h ^ (uint)(c & 0xff)) * 16777619; h = (h ^ (uint)(c >> 8)) * 16777619; }
            return (int)h;
        }
    }
}

public static class Version
{
    public enum Item { V108 = 108, V109 = 109, V110 = 110, Current = 110 }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public readonly long UserID; public readonly uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public static readonly ZDOID None = new ZDOID(0, 0);
    public bool Equals(ZDOID o) { return o.UserID == UserID && o.ID == ID; }
    public override bool Equals(object o) { return o is ZDOID && Equals((ZDOID)o); }
    public override int GetHashCode() { return UserID.GetHashCode() ^ (int)ID; }
    public override string ToString() { return UserID + ":" + ID; }
}

public static class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
}

public class ZDO
{
    public ZDOID m_uid;
    private long m_owner;
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, byte[]> m_bytes = new Dictionary<int, byte[]>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    internal bool m_valid = true;

    public bool IsValid() { return m_valid; }
    public long GetOwner() { return m_owner; }
    public void SetOwner(long uid) { m_owner = uid; }
    public bool IsOwner() { return ZDOMan.instance != null && m_owner == ZDOMan.GetSessionID(); }

    public int GetInt(string name, int defaultValue = 0) { return GetInt(name.GetStableHashCode(), defaultValue); }
    public int GetInt(int hash, int defaultValue = 0) { int v; return m_ints.TryGetValue(hash, out v) ? v : defaultValue; }
    public float GetFloat(string name, float defaultValue = 0f) { return GetFloat(name.GetStableHashCode(), defaultValue); }
    public float GetFloat(int hash, float defaultValue = 0f) { float v; return m_floats.TryGetValue(hash, out v) ? v : defaultValue; }
    public byte[] GetByteArray(string name, byte[] defaultValue = null) { return GetByteArray(name.GetStableHashCode(), defaultValue); }
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) { byte[] v; return m_bytes.TryGetValue(hash, out v) ? v : defaultValue; }
    public string GetString(string name, string defaultValue = "") { string v; return m_strings.TryGetValue(name.GetStableHashCode(), out v) ? v : defaultValue; }
    public void Set(string name, int value) { Set(name.GetStableHashCode(), value); }
    public void Set(int hash, int value) { m_ints[hash] = value; }
    public void Set(string name, float value) { Set(name.GetStableHashCode(), value); }
    public void Set(int hash, float value) { m_floats[hash] = value; }
    public void Set(string name, byte[] value) { Set(name.GetStableHashCode(), value); }
    public void Set(int hash, byte[] value) { m_bytes[hash] = value; }
    public void Set(string name, string value) { m_strings[name.GetStableHashCode()] = value; }
    public bool RemoveInt(int hash) { return m_ints.Remove(hash); }
    public bool RemoveByteArray(int hash) { return m_bytes.Remove(hash); }
}

public class ZDOMan
{
    public static ZDOMan instance { get; private set; }
    private static long s_sessionID;
    private uint m_next;
    public ZDOMan(long sessionID) { s_sessionID = sessionID; instance = this; }
    public static long GetSessionID() { return s_sessionID; }
    public ZDO CreateNewZDO()
    {
        var z = new ZDO { m_uid = new ZDOID(s_sessionID, ++m_next) };
        z.SetOwner(s_sessionID);
        return z;
    }
    /// <summary>
    /// This only marks the ZDO invalid, whoever owns it, and it stays in ZNetScene's instance table
    /// until its view is destroyed; the game removes the ZDO only for its owner and passes the
    /// removal on to the other peers.
    /// </summary>
    public void DestroyZDO(ZDO zdo) { if (zdo != null) zdo.m_valid = false; }
    // One store: the ZDO is already where every peer reads it; the count tells that it was asked.
    public int m_forcedSends;
    public void ForceSendZDO(long peerID, ZDOID id) { m_forcedSends++; }
}

public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    private ZDO m_zdo;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    private void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO();
        if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }
    private void OnDestroy() { if (ZNetScene.instance != null && m_zdo != null) ZNetScene.instance.RemoveInstance(m_zdo); }
    internal static string PrefabName(string n) { int i = n.IndexOf("(Clone)", StringComparison.Ordinal); return (i >= 0 ? n.Substring(0, i) : n).Trim(); }

    public bool IsValid() { return m_zdo != null && m_zdo.IsValid(); }
    public bool IsOwner() { return IsValid() && m_zdo.IsOwner(); }
    public ZDO GetZDO() { return m_zdo; }

    // A second handler under one name throws, as the dictionary does.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Register(string name, Action<long> f) { m_functions.Add(name.GetStableHashCode(), f); }
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) { m_functions.Add(name.GetStableHashCode(), f); }

    /// <summary>
    /// The game sends this call to the ZDO's owner; here it goes to the local session, which is the
    /// same thing only while this peer owns the ZDO.
    /// </summary>
    public void InvokeRPC(string method, params object[] parameters) { InvokeRPC(ZDOMan.GetSessionID(), method, parameters); }
    // Delivered at once to this view's handler, with the local session as the sender.
    public void InvokeRPC(long target, string method, params object[] parameters)
    {
        Delegate f;
        // The target is not read. The game routes the call to that peer, but here a handler on
        // this view runs in every case, and a call on an invalid view or with no handler does
        // nothing.
        if (!IsValid() || !m_functions.TryGetValue(method.GetStableHashCode(), out f)) return;
        var args = new object[parameters.Length + 1];
        args[0] = ZDOMan.GetSessionID();
        Array.Copy(parameters, 0, args, 1, parameters.Length);
        f.DynamicInvoke(args);
    }
}

public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;
    public ZPackage() : this(new byte[0]) { }
    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }
    public void Write(int v) { m_writer.Write(v); }
    public void Write(float v) { m_writer.Write(v); }
    public void Write(bool v) { m_writer.Write(v); }
    public void Write(byte v) { m_writer.Write(v); }
    public void Write(string v) { m_writer.Write(v ?? ""); }
    public int ReadInt() { return m_reader.ReadInt32(); }
    public float ReadSingle() { return m_reader.ReadSingle(); }
    public bool ReadBool() { return m_reader.ReadBoolean(); }
    public byte ReadByte() { return m_reader.ReadByte(); }
    public string ReadString() { return m_reader.ReadString(); }
    public int GetPos() { return (int)m_stream.Position; }
    public int Size() { return (int)m_stream.Length; }
    public void SetPos(int pos) { m_stream.Position = pos; }
    public byte[] GetArray() { return m_stream.ToArray(); }
}

public interface ISocket { string GetHostName(); }

// One end of a connection; Invoke runs the handler registered on the other end.
public class ZRpc
{
    private sealed class Socket : ISocket { internal string Host; public string GetHostName() { return Host; } }
    private readonly Socket m_socket;
    internal ZRpc m_other;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();
    public ZRpc(string hostName) { m_socket = new Socket { Host = hostName }; }
    public static void Join(ZRpc a, ZRpc b) { a.m_other = b; b.m_other = a; }
    public ISocket GetSocket() { return m_socket; }
    public void Register<T>(string name, Action<ZRpc, T> f) { m_functions[name.GetStableHashCode()] = f; }
    public void Invoke(string method, params object[] parameters)
    {
        Delegate f;
        if (m_other == null || !m_other.m_functions.TryGetValue(method.GetStableHashCode(), out f)) return;
        var args = new object[parameters.Length + 1];
        args[0] = m_other;
        Array.Copy(parameters, 0, args, 1, parameters.Length);
        f.DynamicInvoke(args);
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public ZNetPeer(ZRpc rpc) { m_rpc = rpc; }
}

public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus { None, Connecting, Connected, ErrorVersion, ErrorDisconnected, ErrorConnectFailed, ErrorPassword, ErrorAlreadyConnected, ErrorBanned, ErrorFull }
    public static ZNet instance { get; set; }
    public bool m_isServer = true;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private ConnectionStatus m_connectionStatus = ConnectionStatus.None;

    private void Awake() { instance = this; }
    public bool IsServer() { return m_isServer; }
    public List<ZNetPeer> GetPeers() { return m_peers; }
    public ConnectionStatus GetConnectionStatus() { return m_connectionStatus; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<int>("Error", RPC_Error);
        if (m_isServer) peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        else peer.m_rpc.Register<ZPackage>("PeerInfo", (ZRpc r, ZPackage p) => m_connectionStatus = ConnectionStatus.Connected);
    }
    private void RPC_Error(ZRpc rpc, int error)
    {
        m_connectionStatus = (ConnectionStatus)error;
        Debug.Log("Peer error: " + m_connectionStatus);
    }
    // The server admits the peer whose info arrived and answers with its own.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg) { rpc.Invoke("PeerInfo", new ZPackage()); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() { if (instance == this) instance = null; }

    // Stand-in: joins a client ZNet to a server ZNet in-process, as a connection would; the client
    // then sends its peer info.
    public static void Connect(ZNet server, ZNet client, string clientHost)
    {
        var toClient = new ZRpc(clientHost); var toServer = new ZRpc("server");
        ZRpc.Join(toClient, toServer);
        client.m_connectionStatus = ConnectionStatus.Connecting;
        server.OnNewConnection(new ZNetPeer(toClient));
        client.OnNewConnection(new ZNetPeer(toServer));
        toServer.Invoke("PeerInfo", new ZPackage());
    }
}
