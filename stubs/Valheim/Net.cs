// Stand-in for the game's networking: objects' data (ZDOs), routed calls and the session. One
// process plays the server (or a client); calls to other peers go onto a wire that the host reads,
// and the host hands in their calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// Keeps every ZDO in one in-memory dictionary keyed by the session ID and a rising counter. Each
/// routed call has its arguments packed into a ZPackage and read back through the types its handler
/// was registered with. ZNet's Awake has to run first: it creates the ZDOMan and ZRoutedRpc that
/// every ZNetView and routed call reach through their static instances. ZNetScene must be awake
/// before any ZNetView, since each view enters itself in the scene's table. Each ZNetScene Update
/// copies the live views' transforms into their ZDOs, so a moved object's ZDO trails it by up to a
/// frame.
/// </summary>
public static class StringExtensionMethods
{
    // FNV-1a: the same number for the same text in every process.
    public static int GetStableHashCode(this string text)
    {
        uint hash = 2166136261;
        foreach (char c in text) hash = (hash ^ c) * 16777619;
        return (int)hash;
    }

    public static string RemoveRichTextTags(this string text) => Regex.Replace(text, "<[^>]*>", "");
}

public readonly record struct ZDOID(long UserID, uint ID)
{
    public static readonly ZDOID None = default;

    public bool IsNone() => this == None;
}

public static class ZDOVars
{
    public static readonly int s_tag = "tag".GetStableHashCode();
}

public static class ZDOExtraData
{
    public enum ConnectionType { None, Portal }
}

public sealed class ZDO
{
    public ZDOID m_uid;
    private readonly int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private readonly Dictionary<int, object> m_values = new();
    private readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> m_connections = new();

    internal ZDO(ZDOID uid, int prefab, Vector3 position) => (m_uid, m_prefab, m_position) = (uid, prefab, position);

    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 position) => m_position = position;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rotation) => m_rotation = rotation;
    public string GetString(int hash, string defaultValue = "") => m_values.GetValueOrDefault(hash) as string ?? defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => m_values.GetValueOrDefault(hash) is bool value ? value : defaultValue;
    public void Set(int hash, string value) => m_values[hash] = value;
    public void Set(int hash, bool value) => m_values[hash] = value;
    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) => m_connections.GetValueOrDefault(type);
    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target) => m_connections[type] = target;
}

public sealed class ZDOMan
{
    public static ZDOMan instance = null!;
    private static long s_sessionID;
    private readonly Dictionary<ZDOID, ZDO> m_objects = new();
    private uint m_nextID;

    internal ZDOMan(long sessionID) => (instance, s_sessionID) = (this, sessionID);

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, ++m_nextID), prefabHash, position);
        return m_objects[zdo.m_uid] = zdo;
    }

    public ZDO? GetZDO(ZDOID id) => m_objects.GetValueOrDefault(id);

    public void DestroyZDO(ZDO zdo) => m_objects.Remove(zdo.m_uid);

    public List<ZDO> GetPortalList()
    {
        var portals = Game.instance.m_portalPrefabs.Select(p => p.name.GetStableHashCode()).ToHashSet();
        return m_objects.Values.Where(z => portals.Contains(z.GetPrefab())).ToList();
    }

    // Hands out every ZDO at once, so one call is always the last.
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        zdos.AddRange(m_objects.Values.Where(z => z.GetPrefab() == hash));
        index = m_objects.Count;
        return true;
    }
}

public sealed class ZPackage
{
    private readonly MemoryStream m_stream = new();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public void Write(int value) => m_writer.Write(value);
    public void Write(string value) => m_writer.Write(value);
    public int ReadInt() => m_reader.ReadInt32();
    public string ReadString() => m_reader.ReadString();
    public void SetPos(int pos) => m_stream.Position = pos;

    internal void WriteObject(object value)
    {
        switch (value)
        {
            case int v: m_writer.Write(v); break;
            case long v: m_writer.Write(v); break;
            case bool v: m_writer.Write(v); break;
            case float v: m_writer.Write(v); break;
            case string v: m_writer.Write(v); break;
            case ZDOID v: WriteObject(v.UserID); m_writer.Write(v.ID); break;
            case Vector3 v: WriteObject(v.x); WriteObject(v.y); WriteObject(v.z); break;
            case Quaternion v: WriteObject(v.x); WriteObject(v.y); WriteObject(v.z); WriteObject(v.w); break;
            case ZPackage v: byte[] data = v.m_stream.ToArray(); m_writer.Write(data.Length); m_writer.Write(data); break;
            default: throw new ArgumentException("Cannot send " + value.GetType());
        }
    }

    internal object ReadObject(Type type)
    {
        float F() => m_reader.ReadSingle();
        if (type == typeof(int)) return m_reader.ReadInt32();
        if (type == typeof(bool)) return m_reader.ReadBoolean();
        if (type == typeof(string)) return m_reader.ReadString();
        if (type == typeof(ZDOID)) return new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
        if (type == typeof(Vector3)) return new Vector3(F(), F(), F());
        if (type == typeof(Quaternion)) return new Quaternion(F(), F(), F(), F());
        if (type == typeof(ZPackage)) return new ZPackage(m_reader.ReadBytes(m_reader.ReadInt32()));
        throw new ArgumentException("Cannot read " + type);
    }

    internal T Read<T>() => (T)ReadObject(typeof(T));
}

public sealed class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance = null!;
    public Action<long>? m_onNewPeer;
    private readonly Dictionary<string, Action<long, ZPackage>> m_functions = new();

    internal ZRoutedRpc() => instance = this;

    /// <summary>
    /// The host's view of the network: every call sent to another peer, in order.
    /// </summary>
    public List<(long Target, string Method, object[] Args)> Wire { get; } = new();

    public void Register(string name, Action<long> f) => m_functions[name] = (sender, p) => f(sender);

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (sender, p) => f(sender, p.Read<T>());

    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = (sender, p) => f(sender, p.Read<T>(), p.Read<U>());

    public void Register<T, U, V, W, X, Y>(string name, Action<long, T, U, V, W, X, Y> f) =>
        m_functions[name] = (sender, p) => f(sender, p.Read<T>(), p.Read<U>(), p.Read<V>(), p.Read<W>(), p.Read<X>(), p.Read<Y>());

    // A call to this session or to everybody is handled at once; others go onto the wire.
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        long self = ZDOMan.GetSessionID();
        if (targetPeerID == self || targetPeerID == Everybody) Receive(self, methodName, parameters);
        else Wire.Add((targetPeerID, methodName, parameters));
    }

    /// <summary>
    /// The host hands in a call from a peer: the arguments are packed, then read back by the
    /// handler's types.
    /// </summary>
    public void Receive(long sender, string methodName, params object[] parameters)
    {
        var package = new ZPackage();
        foreach (object parameter in parameters) package.WriteObject(parameter);
        package.SetPos(0);
        if (m_functions.TryGetValue(methodName, out Action<long, ZPackage>? function)) function(sender, package);
    }
}

public sealed class ZNetPeer
{
    public long m_uid;
    public ZDOID m_characterID;
}

public sealed class ZNet : MonoBehaviour
{
    public static ZNet instance = null!;

    // Set by the host before it creates the ZNet.
    public static bool s_server = true, s_dedicated;
    public static long s_sessionID = 1L;

    private readonly List<ZNetPeer> m_peers = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        new ZDOMan(s_sessionID);
        new ZRoutedRpc();
    }

    public bool IsServer() => s_server;

    public bool IsDedicated() => s_dedicated;

    // A client's one peer is its server.
    public ZNetPeer? GetServerPeer() => IsServer() ? null : m_peers.FirstOrDefault();

    public ZNetPeer? GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);

    public ZDOID LocalPlayerCharacterID => Player.m_localPlayer ? Player.m_localPlayer.GetComponent<ZNetView>().GetZDO().m_uid : ZDOID.None;

    /// <summary>
    /// The host connects a peer.
    /// </summary>
    public void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        ZRoutedRpc.instance.m_onNewPeer?.Invoke(peer.m_uid);
    }
}

public sealed class ZNetView : MonoBehaviour
{
    private ZDO m_zdo = null!;

    private void Awake()
    {
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, gameObject.name.GetStableHashCode());
        m_zdo.SetRotation(transform.rotation);
        ZNetScene.instance.m_instances[m_zdo.m_uid] = this;
    }

    public ZDO GetZDO() => m_zdo;
}

public sealed class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance = null!;
    public List<GameObject> m_prefabs = new();
    internal readonly Dictionary<ZDOID, ZNetView> m_instances = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => instance = this;

    public GameObject? FindInstance(ZDOID id) => m_instances.TryGetValue(id, out ZNetView? view) && view ? view.gameObject : null;

    // The whole world stays loaded.
    public bool IsAreaReady(Vector3 point) => true;

    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view) ZDOMan.instance.DestroyZDO(view.GetZDO());
        UnityEngine.Object.Destroy(go);
    }

    private void Update()
    {
        foreach (ZNetView view in m_instances.Values)
            if (view)
            {
                view.GetZDO().SetPosition(view.transform.position);
                view.GetZDO().SetRotation(view.transform.rotation);
            }
    }
}
