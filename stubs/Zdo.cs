// Stand-in for the game's object store: ZDO (a networked object's saved values), ZDOID, ZDOVars,
// ZDOMan with its objects indexed by zone (m_objectsBySector), and the stable string hash.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same in every run (string.GetHashCode is not).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int h1 = 5381, h2 = h1;
            for (var i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                h1 = ((h1 << 5) + h1) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                h2 = ((h2 << 5) + h2) ^ str[i + 1];
            }
            return h1 + h2 * 1566083941;
        }
    }
}

public readonly struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0L && ID == 0U;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => $"{UserID}:{ID}";
}

public static class ZDOVars
{
    public static readonly int s_tag = "tag".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_patrol = "patrol".GetStableHashCode();
    public static readonly int s_patrolPoint = "patrolPoint".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_roomData = "roomData".GetStableHashCode();
    public static readonly int s_spawnPoint = "spawnpoint".GetStableHashCode();
    public static readonly int s_ownerName = "ownerName".GetStableHashCode();
}

public static class ZDOExtraData
{
    public enum ConnectionType { None, Portal }
}

public sealed class ZDO
{
    public enum ObjectType { Default, Prioritized, Solid, Terrain }

    public ZDOID m_uid;
    public bool Persistent = true;
    public ObjectType Type;
    public bool Distant;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private int m_prefab;
    private long m_owner;
    internal readonly Dictionary<int, int> Ints = new();
    internal readonly Dictionary<int, long> Longs = new();
    internal readonly Dictionary<int, float> Floats = new();
    internal readonly Dictionary<int, string> Strings = new();
    internal readonly Dictionary<int, Vector3> Vecs = new();
    internal readonly Dictionary<int, byte[]> Bytes = new();
    internal readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> Connections = new();

    internal ZDO(ZDOID uid, Vector3 position, int prefab)
    {
        m_uid = uid;
        m_position = position;
        m_prefab = prefab;
    }

    public Vector3 GetPosition() => m_position;

    public void SetPosition(Vector3 position)
    {
        var from = ZoneSystem.GetZone(m_position);
        m_position = position;
        ZDOMan.instance.Moved(this, from);
    }

    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rotation) => m_rotation = rotation;
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public long GetOwner() => m_owner;
    public void SetOwner(long owner) => m_owner = owner;

    public int GetInt(int hash, int defaultValue = 0) => Ints.TryGetValue(hash, out var v) ? v : defaultValue;
    /// <summary>
    /// The setters here only store the value, whereas the game's ZDO setters also raise the
    /// object's data revision so that the change is sent to peers.
    /// </summary>
    public void Set(int hash, int value, bool okForNotOwner = false) => Ints[hash] = value;
    public bool GetBool(int hash, bool defaultValue = false) => Ints.TryGetValue(hash, out var v) ? v != 0 : defaultValue;
    public void Set(int hash, bool value) => Ints[hash] = value ? 1 : 0;
    public long GetLong(int hash, long defaultValue = 0L) => Longs.TryGetValue(hash, out var v) ? v : defaultValue;
    public void Set(int hash, long value) => Longs[hash] = value;
    public float GetFloat(int hash, float defaultValue = 0f) => Floats.TryGetValue(hash, out var v) ? v : defaultValue;
    public void Set(int hash, float value) => Floats[hash] = value;
    public string GetString(int hash, string defaultValue = "") => Strings.TryGetValue(hash, out var v) ? v : defaultValue;
    public void Set(int hash, string value) => Strings[hash] = value;
    public bool GetVec3(int hash, out Vector3 value) => Vecs.TryGetValue(hash, out value);
    public void Set(int hash, Vector3 value) => Vecs[hash] = value;
    public bool GetByteArray(int hash, out byte[] value) => Bytes.TryGetValue(hash, out value);
    public void Set(int hash, byte[] value) => Bytes[hash] = value;

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type)
        => Connections.TryGetValue(type, out var id) ? id : ZDOID.None;

    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target)
    {
        if (target.IsNone()) Connections.Remove(type);
        else Connections[type] = target;
    }
}

public sealed class ZDOMan
{
    public static ZDOMan instance;
    private static long s_sessionID;
    /// <summary>Objects by zone, at the index ZoneSystem.SectorToIndex gives; a zone without objects has null.</summary>
    private readonly List<ZDO>[] m_objectsBySector = new List<ZDO>[ZoneSystem.SectorCount];
    public readonly Dictionary<ZDOID, ZDO> Objects = new();
    private uint m_nextUid = 1;

    public ZDOMan(long sessionID)
    {
        s_sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, m_nextUid++), position, prefab);
        zdo.SetOwner(s_sessionID);
        return Add(zdo);
    }

    internal ZDO Add(ZDO zdo)
    {
        Objects[zdo.m_uid] = zdo;
        Sector(ZoneSystem.GetZone(zdo.GetPosition()))?.Add(zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => Objects.TryGetValue(id, out var zdo) ? zdo : null;

    /// <summary>
    /// This stub only drops the object from its own store, while the game's ZDOMan also queues the
    /// destruction to be sent to peers.
    /// </summary>
    public void DestroyZDO(ZDO zdo)
    {
        if (!Objects.Remove(zdo.m_uid)) return;
        Sector(ZoneSystem.GetZone(zdo.GetPosition()))?.Remove(zdo);
    }

    /// <summary>Sends an object to the clients at once; in this one-process world they share the store, so nothing is to send.</summary>
    public void ForceSendZDO(ZDOID id) { }

    public List<ZDO> GetPortalList()
        => Objects.Values.Where(z => ZNetScene.instance.GetPrefab(z.GetPrefab())?.GetComponent<TeleportWorld>() != null).ToList();

    /// <summary>Adds the objects of a prefab from index on; true once all are in (here at once).</summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        var hash = prefab.GetStableHashCode();
        var all = Objects.Values.Where(z => z.GetPrefab() == hash).ToList();
        zdos.AddRange(all.Skip(index));
        index = all.Count;
        return true;
    }

    internal void Moved(ZDO zdo, Vector2s from)
    {
        if (!Objects.ContainsKey(zdo.m_uid) || from == ZoneSystem.GetZone(zdo.GetPosition())) return;
        Sector(from)?.Remove(zdo);
        Sector(ZoneSystem.GetZone(zdo.GetPosition()))?.Add(zdo);
    }

    private List<ZDO> Sector(Vector2s zone)
    {
        var index = ZoneSystem.SectorToIndex(zone).Sector;
        if (index < 0) return null;
        return m_objectsBySector[index] ??= new List<ZDO>();
    }
}
