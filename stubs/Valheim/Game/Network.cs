// Stand-in for the game (assembly_valheim): the network types (ZNetScene, ZNetView, ZDO, ZDOID, ZPackage, ZRoutedRpc).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using ValheimStandIn;

namespace ValheimStandIn
{
    // Stand-in only: this peer's network identity, and hooks for a recording network.
    public static class Net
    {
        // The id of this peer (ZNet's local peer id). Routed calls sent to everybody arrive here from it.
        public static long LocalPeerID = 1;
        // The user id in the ZDOIDs of the world's objects (the same in every run, whatever the peer id).
        public static long WorldUserID = 1;
        // The counter that numbers the ZDOs; ZNetScene.Awake (a new world) starts it again at 1.
        public static uint NextZdoId = 1;

        // Raised for each routed call this peer sends: (target, method, parameters).
        public static event Action<long, string, object[]> RpcSent;
        // Raised when a ZDO value changes: (zdo, key, new value).
        public static event Action<ZDO, string, object> ZdoChanged;

        internal static void OnRpcSent(long target, string method, object[] args)
        {
            Action<long, string, object[]> h = RpcSent;
            if (h != null) h(target, method, args);
        }

        internal static void OnZdoChanged(ZDO zdo, string key, object value)
        {
            Action<ZDO, string, object> h = ZdoChanged;
            if (h != null) h(zdo, key, value);
        }
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public long m_userID;
    public uint m_id;

    public ZDOID(long userID, uint id) { m_userID = userID; m_id = id; }

    public static ZDOID None { get { return default(ZDOID); } }

    public bool IsNone() { return m_userID == 0 && m_id == 0; }

    public static bool operator ==(ZDOID a, ZDOID b) { return a.m_userID == b.m_userID && a.m_id == b.m_id; }
    public static bool operator !=(ZDOID a, ZDOID b) { return !(a == b); }
    public bool Equals(ZDOID other) { return this == other; }
    public override bool Equals(object obj) { return obj is ZDOID && this == (ZDOID)obj; }
    public override int GetHashCode() { return m_userID.GetHashCode() ^ (int)m_id; }
    public override string ToString() { return m_userID + ":" + m_id; }
}

// One networked object's shared values, written by its owner.
public class ZDO
{
    public ZDOID m_uid;
    private long m_owner;
    private readonly Dictionary<string, int> m_ints = new Dictionary<string, int>();
    private readonly Dictionary<string, float> m_floats = new Dictionary<string, float>();
    private readonly Dictionary<string, string> m_strings = new Dictionary<string, string>();
    private readonly Dictionary<string, Vector3> m_vecs = new Dictionary<string, Vector3>();

    public ZDO(ZDOID id, long owner) { m_uid = id; m_owner = owner; }

    public long GetOwner() { return m_owner; }
    public void SetOwner(long owner) { m_owner = owner; }
    public bool IsOwner() { return m_owner == Net.LocalPeerID; }

    public void Set(string name, int value) { if (Put(m_ints, name, value)) Net.OnZdoChanged(this, name, value); }
    public void Set(string name, float value) { if (Put(m_floats, name, value)) Net.OnZdoChanged(this, name, value); }
    public void Set(string name, string value) { if (Put(m_strings, name, value)) Net.OnZdoChanged(this, name, value); }
    public void Set(string name, Vector3 value) { if (Put(m_vecs, name, value)) Net.OnZdoChanged(this, name, value); }

    public int GetInt(string name, int defaultValue = 0) { return Get(m_ints, name, defaultValue); }
    public float GetFloat(string name, float defaultValue = 0f) { return Get(m_floats, name, defaultValue); }
    public string GetString(string name, string defaultValue = "") { return Get(m_strings, name, defaultValue); }
    public Vector3 GetVec3(string name, Vector3 defaultValue) { return Get(m_vecs, name, defaultValue); }

    // A change is a value a reader would see differently; an unset key reads as the type's default.
    private static bool Put<T>(Dictionary<string, T> d, string key, T value)
    {
        T old;
        bool same = EqualityComparer<T>.Default.Equals(d.TryGetValue(key, out old) ? old : default(T), value);
        d[key] = value;
        return !same;
    }

    private static T Get<T>(Dictionary<string, T> d, string key, T def)
    {
        T v;
        return key != null && d.TryGetValue(key, out v) ? v : def;
    }
}

// Gives its object a ZDO (numbered in creation order, so the same world gives the same ids).
public class ZNetView : MonoBehaviour
{
    private static readonly List<ZNetView> s_views = new List<ZNetView>();
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = new ZDO(new ZDOID(Net.WorldUserID, Net.NextZdoId++), Net.LocalPeerID);
        s_views.Add(this);
    }

    private void OnDestroy()
    {
        s_views.Remove(this);
        m_zdo = null;
    }

    public ZDO GetZDO() { return m_zdo; }
    public bool IsValid() { return m_zdo != null; }
    public bool IsOwner() { return m_zdo != null && m_zdo.IsOwner(); }
    public void ClaimOwnership() { if (m_zdo != null) m_zdo.SetOwner(Net.LocalPeerID); }

    internal static ZNetView Find(ZDOID id)
    {
        foreach (ZNetView v in s_views)
            if (v != null && v.m_zdo != null && v.m_zdo.m_uid == id) return v;
        return null;
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    // A new world: this scene, a new routed-call object, and ZDO numbers from 1 again.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        Net.NextZdoId = 1;
        ZRoutedRpc.instance = new ZRoutedRpc();
    }

    private void OnDestroy()
    {
        if (instance != this) return;
        instance = null;
        ZRoutedRpc.instance = null;
    }

    public GameObject GetPrefab(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        foreach (GameObject go in m_prefabs)
            if (go != null && go.name == name) return go;
        return null;
    }

    // The live object whose ZDO has this id.
    public GameObject FindInstance(ZDOID id)
    {
        if (id.IsNone()) return null;
        ZNetView v = ZNetView.Find(id);
        return v != null ? v.gameObject : null;
    }

    public void Destroy(GameObject go)
    {
        if (go != null) UnityEngine.Object.Destroy(go);
    }
}

// Binary data for routed calls.
public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        if (data != null) m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8);
    }

    public void Write(int v) { m_writer.Write(v); }
    public void Write(long v) { m_writer.Write(v); }
    public void Write(float v) { m_writer.Write(v); }
    public void Write(string v) { m_writer.Write(v ?? ""); }
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(ZDOID v) { m_writer.Write(v.m_userID); m_writer.Write(v.m_id); }

    public int ReadInt() { return m_reader.ReadInt32(); }
    public long ReadLong() { return m_reader.ReadInt64(); }
    public float ReadSingle() { return m_reader.ReadSingle(); }
    public string ReadString() { return m_reader.ReadString(); }
    public Vector3 ReadVector3() { float x = ReadSingle(), y = ReadSingle(), z = ReadSingle(); return new Vector3(x, y, z); }
    public ZDOID ReadZDOID() { long u = ReadLong(); return new ZDOID(u, m_reader.ReadUInt32()); }

    // Every byte written, whatever has been read.
    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
}

// Calls routed to peers by name. Sent to everybody (target 0), a call also reaches this peer.
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;

    private readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();

    public void Register<T>(string name, Action<long, T> f)
    {
        m_functions[name] = (sender, args) => f(sender, (T)args[0]);
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        parameters = parameters ?? new object[0];
        Net.OnRpcSent(targetPeerID, methodName, parameters);
        if (targetPeerID == 0 || targetPeerID == Net.LocalPeerID)
            HandleRoutedRPC(Net.LocalPeerID, methodName, parameters);
    }

    // Stand-in: delivers a call from a peer (its packages arrive unread, as copies).
    public void HandleRoutedRPC(long sender, string methodName, params object[] parameters)
    {
        Action<long, object[]> f;
        if (methodName == null || !m_functions.TryGetValue(methodName, out f)) return;
        object[] args = new object[parameters != null ? parameters.Length : 0];
        for (int i = 0; i < args.Length; i++)
        {
            ZPackage pkg = parameters[i] as ZPackage;
            args[i] = pkg != null ? new ZPackage(pkg.GetArray()) : parameters[i];
        }
        f(sender, args);
    }
}
