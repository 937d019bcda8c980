// Stand-in for the game's network objects and saved state: one local peer, ZDOs that keep typed
// values with an owner, network views, the scene's prefab table, packages and stable hashes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>
    /// A string hash that is the same for a name on every machine and run (32-bit FNV-1a over the
    /// UTF-16 code units).
    /// </summary>
    public static int GetStableHashCode(this string str)
    {
        // The game's own stable hash uses a different algorithm. Hashes computed here, such as the
        // ZDOVars keys, do not match the game's hashes for the same name.
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str) { hash = (hash ^ (uint)(c & 0xFF)) * 16777619; hash = (hash ^ (uint)(c >> 8)) * 16777619; }
            return (int)hash;
        }
    }
}

public static class ZDOVars
{
    public static int s_health = "health".GetStableHashCode();
    public static int s_items = "items".GetStableHashCode();
    public static int s_cheated = "cheated".GetStableHashCode();
}

public class Version
{
    /// <summary>Inventory save formats; from 108 on the item count is written as an unsigned short.</summary>
    public enum Item { ShortCount = 108 }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID; public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    private static uint _next;
    private readonly Dictionary<int, int> _ints = new();
    private readonly Dictionary<int, float> _floats = new();
    private readonly Dictionary<int, byte[]> _bytes = new();
    private int _prefab;
    public ZDOID m_uid;
    /// <summary>The peer that owns this object; only the owner writes it.</summary>
    public long Owner;
    public ZDO(int prefab, long owner) { _prefab = prefab; Owner = owner; m_uid = new ZDOID(owner, ++_next); }
    public int GetPrefab() => _prefab;
    public int GetInt(int hash, int defaultValue = 0) => _ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public float GetFloat(int hash, float defaultValue = 0f) => _floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => _ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => _bytes.TryGetValue(hash, out byte[] v) ? v : defaultValue;
    public void Set(int hash, int value, bool okForNotOwner = false) => _ints[hash] = value;
    public void Set(int hash, float value) => _floats[hash] = value;
    public void Set(int hash, byte[] value) => _bytes[hash] = value;
    public bool IsOwner() => Owner == ZNet.LocalPeer;
}

public class ZNet : MonoBehaviour
{
    public const long LocalPeer = 1, OtherPeer = 2;
    public static ZNet instance;
    private void Awake() { instance = this; }
}

public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    /// <summary>A saved object that the scene is about to load picks up its ZDO here.</summary>
    public static ZDO m_initZDO;
    private ZDO m_zdo;
    private void Awake()
    {
        if (m_forceDisableInit || !ZNetScene.instance) return;
        m_zdo = m_initZDO ?? new ZDO(PrefabName(gameObject.name).GetStableHashCode(), ZNet.LocalPeer);
        m_initZDO = null;
        ZNetScene.instance.AddInstance(m_zdo, this);
    }
    private void OnDestroy() { if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.RemoveInstance(m_zdo); }
    private static string PrefabName(string name) => name.Replace("(Clone)", "");
    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    /// <summary>The local peer takes over the object at once.</summary>
    public void ClaimOwnership() { if (m_zdo != null) m_zdo.Owner = ZNet.LocalPeer; }
    internal void ResetZDO() => m_zdo = null;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);
    public GameObject FindInstance(ZDOID id) => m_instances.FirstOrDefault(pair => pair.Key.m_uid.Equals(id)).Value?.gameObject;
    /// <summary>Removes a networked object and its saved state.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view && view.GetZDO() != null) { m_instances.Remove(view.GetZDO()); view.ResetZDO(); }
        UnityEngine.Object.Destroy(go);
    }
    /// <summary>Loads a saved object: the prefab's copy takes over the saved ZDO.</summary>
    public GameObject CreateObject(ZDO zdo, Vector3 position, Quaternion rotation)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        ZNetView.m_initZDO = zdo;
        try { return UnityEngine.Object.Instantiate(prefab, position, rotation); }
        finally { ZNetView.m_initZDO = null; }
    }
}

public class ZPackage
{
    private readonly MemoryStream _stream;
    private readonly BinaryWriter _writer;
    private readonly BinaryReader _reader;
    public ZPackage() { _stream = new MemoryStream(); _writer = new BinaryWriter(_stream); _reader = new BinaryReader(_stream); }
    public ZPackage(byte[] data) : this() { _writer.Write(data); _stream.Position = 0; }
    public void Write(int value) => _writer.Write(value);
    public void Write(ushort value) => _writer.Write(value);
    public void Write(long value) => _writer.Write(value);
    public void Write(float value) => _writer.Write(value);
    public void Write(bool value) => _writer.Write(value);
    public void Write(string value) => _writer.Write(value ?? "");
    public int ReadInt() => _reader.ReadInt32();
    public ushort ReadUShort() => _reader.ReadUInt16();
    public long ReadLong() => _reader.ReadInt64();
    public float ReadSingle() => _reader.ReadSingle();
    public bool ReadBool() => _reader.ReadBoolean();
    public string ReadString() => _reader.ReadString();
    public byte[] GetArray() { _writer.Flush(); return _stream.ToArray(); }
}

public enum GlobalKeys { NoCraftCost }

public struct Vector2i { public int x, y; public Vector2i(int x, int y) { this.x = x; this.y = y; } }
public struct Vector2s { public short x, y; public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; } }

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    private readonly HashSet<GlobalKeys> _keys = new();
    private void Awake() { instance = this; }
    /// <summary>
    /// Nothing in this stub ever adds to the key set, so every key reads as unset. The game reads
    /// the world's global keys instead.
    /// </summary>
    public bool GetGlobalKey(GlobalKeys key) => _keys.Contains(key);
    /// <summary>Zones are 64 metres square.</summary>
    public static Vector2s GetZone(Vector3 point) => new((int)Math.Floor((point.x + 32f) / 64f), (int)Math.Floor((point.z + 32f) / 64f));
}

public class Localization
{
    public static Localization instance { get; } = new();
    /// <summary>Tokens starting with $ are shown as their readable words.</summary>
    public string Localize(string text)
    {
        // The game looks tokens up in its translation tables. This stub only derives the words
        // from the token text, so the result is not the game's wording.
        if (string.IsNullOrEmpty(text) || text[0] != '$') return text;
        string words = text.Substring(1).Replace("piece_", "").Replace('_', ' ');
        return words.Length > 0 ? char.ToUpperInvariant(words[0]) + words.Substring(1) : words;
    }
}

public static class Utils
{
    public static Camera GetMainCamera() => Camera.main;
}
