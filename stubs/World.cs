// Stand-in for the game's world: zones of 64 m (Vector2s), a plain biome and height function
// (WorldGenerator), and ZoneSystem with its locations, registered location instances, generated
// zones, global keys, SpawnZone (a zone's heightmap takes one call, then the zone is built: its
// ground cover and the registered location's contents) and the zones built around players; plus
// the asset side the mod reads (SoftReference, Location, DungeonGenerator, DungeonDB, Room).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector2s : IEquatable<Vector2s>
{
    public short x, y;
    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }
    public bool Equals(Vector2s other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2s other && Equals(other);
    public override int GetHashCode() => x * 65536 + y;
    public static bool operator ==(Vector2s a, Vector2s b) => a.Equals(b);
    public static bool operator !=(Vector2s a, Vector2s b) => !a.Equals(b);
    public override string ToString() => $"({x}, {y})";
}

public static class Heightmap
{
    [Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32,
        DeepNorth = 64, Ocean = 256, Mistlands = 512
    }
}

/// <summary>
/// Meadows within 1500 m of the centre, the sea past 10 000 m, and between them one biome for each
/// sector of directions (0° is north, +z), each reaching the ring its trials use.
/// </summary>
public sealed class WorldGenerator
{
    public static WorldGenerator instance;
    private static readonly (float From, Heightmap.Biome Biome, float Height)[] Sectors =
    {
        (20f, Heightmap.Biome.Mistlands, 55f), (140f, Heightmap.Biome.Plains, 42f), (180f, Heightmap.Biome.AshLands, 45f),
        (220f, Heightmap.Biome.Mountain, 120f), (260f, Heightmap.Biome.Swamp, 31f), (300f, Heightmap.Biome.BlackForest, 40f),
        (340f, Heightmap.Biome.DeepNorth, 60f),
    };

    public WorldGenerator() => instance = this;

    /// <summary>
    /// Ignores oceanLevel and waterAlwaysOcean; the game's generator derives biomes from seeded
    /// noise and distance from the centre rather than from fixed direction sectors, and its
    /// GetHeight likewise uses noise rather than these per-biome base heights.
    /// </summary>
    public Heightmap.Biome GetBiome(float x, float z, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        var r = MathF.Sqrt(x * x + z * z);
        if (r > 10000f) return Heightmap.Biome.Ocean;
        if (r < 1500f) return Heightmap.Biome.Meadows;
        var angle = (MathF.Atan2(x, z) * Mathf.Rad2Deg + 360f) % 360f;
        var sector = Sectors.LastOrDefault(s => angle >= s.From);
        return sector.Biome == Heightmap.Biome.None ? Heightmap.Biome.DeepNorth : sector.Biome;
    }

    public float GetHeight(float x, float z)
    {
        var biome = GetBiome(x, z);
        if (biome == Heightmap.Biome.Ocean) return 0f;
        var wave = MathF.Sin(x / 210f) * MathF.Cos(z / 170f);
        if (biome == Heightmap.Biome.Meadows) return 34f + 4f * wave;
        var sector = Sectors.First(s => s.Biome == biome);
        return sector.Height + (biome == Heightmap.Biome.Swamp ? 1f : 5f) * wave;
    }
}

public readonly struct SectorIndex
{
    public readonly int Sector;
    public SectorIndex(int sector) => Sector = sector;
}

public sealed class SimulationDistance
{
    /// <summary>How many zones around each player the server builds.</summary>
    public int TotalSimulationDistance { get; }
    public SimulationDistance(int zones) => TotalSimulationDistance = zones;
}

public sealed class SoftReference<T> where T : class
{
    private readonly T m_asset;
    private int m_loads;
    public readonly string name;

    public SoftReference(string name, T asset)
    {
        this.name = name;
        m_asset = asset;
    }

    public bool IsValid => m_asset != null;
    public T Asset => m_loads > 0 ? m_asset : null;
    public void Load() => m_loads++;
    public void Release() => m_loads = Math.Max(0, m_loads - 1);
}

public class Location : MonoBehaviour
{
    public bool m_hasInterior;
    public DungeonGenerator m_generator;
    public Transform m_interiorTransform;
}

/// <summary>A dungeon generator: on building it writes its rooms (name and place from itself) as roomData.</summary>
public class DungeonGenerator : MonoBehaviour
{
    public readonly List<(string Room, Vector3 Position)> m_rooms = new();
}

public class Room : MonoBehaviour
{
    public Vector3Int m_size;
    public bool m_entrance;
    public bool m_endCap;
    public bool m_divider;
}

public sealed class DungeonDB
{
    public sealed class RoomData
    {
        public SoftReference<GameObject> m_prefab;
        public Room RoomInPrefab => m_prefab.Asset?.GetComponent<Room>();
    }

    public static DungeonDB instance;
    private readonly Dictionary<int, RoomData> m_rooms = new();

    public DungeonDB(IEnumerable<GameObject> rooms)
    {
        instance = this;
        foreach (var room in rooms)
            m_rooms[room.name.GetStableHashCode()] = new RoomData { m_prefab = new SoftReference<GameObject>(room.name, room) };
    }

    public RoomData GetRoom(int hash) => m_rooms.TryGetValue(hash, out var room) ? room : null;
}

public class ZoneSystem : MonoBehaviour
{
    public enum SpawnMode { Full, Client, Ghost }

    public sealed class ZoneLocation
    {
        public string m_prefabName;
        public SoftReference<GameObject> m_prefab;
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    public const float ZoneSize = 64f;
    private const int HalfWidth = 200;
    internal const int SectorCount = (2 * HalfWidth + 1) * (2 * HalfWidth + 1);

    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    public GameObject m_locationProxyPrefab;
    public List<ZoneLocation> m_locations = new();
    public Dictionary<Vector2s, LocationInstance> m_locationInstances = new();
    public Dictionary<int, List<LocationInstance>> m_locationIDCache = new();
    public Dictionary<int, List<LocationInstance>> m_locationGroupCache = new();
    public Dictionary<int, List<LocationInstance>> m_locationMaxGroupCache = new();
    private HashSet<Vector2s> m_generatedZones = new();
    /// <summary>Zones whose heightmap is being made: they are built on the next call.</summary>
    private readonly HashSet<Vector2s> m_loadingZones = new();
    private SimulationDistance m_simulationDistance = new(2);
    internal readonly HashSet<string> m_globalKeys = new();

    public ZoneSystem() => instance = this;

    /// <summary>
    /// Fixed at true in this stub, while the game reports here whether location placement has
    /// finished.
    /// </summary>
    public bool LocationsGenerated => true;
    internal HashSet<Vector2s> GeneratedZones => m_generatedZones;

    public static Vector3 GetZonePos(Vector2s zone) => new(zone.x * ZoneSize, 0f, zone.y * ZoneSize);

    public static Vector2s GetZone(Vector3 point)
        => new((int)MathF.Floor((point.x + ZoneSize / 2f) / ZoneSize), (int)MathF.Floor((point.z + ZoneSize / 2f) / ZoneSize));

    public static SectorIndex SectorToIndex(Vector2s zone)
        => Math.Abs(zone.x) > HalfWidth || Math.Abs(zone.y) > HalfWidth
            ? new SectorIndex(-1)
            : new SectorIndex((zone.y + HalfWidth) * (2 * HalfWidth + 1) + zone.x + HalfWidth);

    public bool IsZoneGenerated(Vector2s zone) => m_generatedZones.Contains(zone);

    public bool ZoneHasLocation(Vector2s zone) => m_locationInstances.ContainsKey(zone);

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());

    /// <summary>Registers a location in the zone of pos, on the ground at the zone's centre, to be placed when the zone is built.</summary>
    public bool SpawnLocationMidGame(string name, Vector3 pos, out Vector3 center)
    {
        center = Vector3.zero;
        var location = m_locations.FirstOrDefault(l => l.m_prefabName == name);
        var zone = GetZone(pos);
        if (location == null || m_locationInstances.ContainsKey(zone)) return false;
        var zonePos = GetZonePos(zone);
        center = new Vector3(zonePos.x, WorldGenerator.instance.GetHeight(zonePos.x, zonePos.z), zonePos.z);
        var instance = new LocationInstance { m_location = location, m_position = center };
        m_locationInstances[zone] = instance;
        var id = name.GetStableHashCode();
        if (!m_locationIDCache.TryGetValue(id, out var list)) m_locationIDCache[id] = list = new List<LocationInstance>();
        list.Add(instance);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_SetGlobalKey(long sender, string name)
    {
        if (!m_globalKeys.Add(name.ToLowerInvariant())) return;
        Console.WriteLine($"[Мир] ключ мира поставлен: {name}");
    }

    private bool SpawnZone(Vector2s zone, SpawnMode mode, out GameObject root)
    {
        root = null;
        if (m_generatedZones.Contains(zone)) return true;
        if (m_loadingZones.Add(zone)) return false;
        m_loadingZones.Remove(zone);
        m_generatedZones.Add(zone);
        root = new GameObject($"Zone {zone}");
        var zonePos = GetZonePos(zone);
        var rng = new System.Random(zone.x * 7919 + zone.y * 104729);
        // The game spawns a zone's vegetation from its generation rules, whereas this stub adds
        // just these two fixed objects at seeded random points in the zone.
        foreach (var cover in new[] { "Rock_4", "Bush01" })
        {
            var x = zonePos.x + (float)rng.NextDouble() * ZoneSize - ZoneSize / 2f;
            var z = zonePos.z + (float)rng.NextDouble() * ZoneSize - ZoneSize / 2f;
            ZDOMan.instance.CreateNewZDO(new Vector3(x, WorldGenerator.instance.GetHeight(x, z), z), cover.GetStableHashCode());
        }
        if (m_locationInstances.TryGetValue(zone, out var instance) && !instance.m_placed)
        {
            Place(instance, Quaternion.Euler(0f, ((zone.x * 3 + zone.y * 5) % 8 + 8) % 8 * 45f, 0f));
            instance.m_placed = true;
            m_locationInstances[zone] = instance;
        }
        return true;
    }

    /// <summary>The proxy at the centre, then every networked child of the location's prefab.</summary>
    private void Place(LocationInstance instance, Quaternion rot)
    {
        var pos = instance.m_position;
        var proxy = ZDOMan.instance.CreateNewZDO(pos, m_locationProxyPrefab.name.GetStableHashCode());
        proxy.SetRotation(rot);
        var prefab = instance.m_location.m_prefab;
        prefab.Load();
        foreach (var t in prefab.Asset.transform.GetComponentsInChildren<Transform>(true).Skip(1))
        {
            if (ZNetScene.instance.GetPrefab(t.name) == null) continue;
            var zdo = ZDOMan.instance.CreateNewZDO(pos + rot * t.position, t.name.GetStableHashCode());
            zdo.SetRotation(rot * t.rotation);
            if (t.GetComponent<DungeonGenerator>() is not { } generator) continue;
            var data = new MemoryStream();
            using (var w = new BinaryWriter(data))
            {
                w.Write(generator.m_rooms.Count);
                foreach (var room in generator.m_rooms)
                {
                    var at = pos + rot * (t.position + room.Position);
                    w.Write(room.Room.GetStableHashCode());
                    foreach (var f in new[] { at.x, at.y, at.z, rot.x, rot.y, rot.z, rot.w }) w.Write(f);
                }
            }
            zdo.Set(ZDOVars.s_roomData, data.ToArray());
        }
        prefab.Release();
    }

    /// <summary>Builds the zones around each player.</summary>
    private void Update()
    {
        var r = m_simulationDistance.TotalSimulationDistance;
        foreach (var peer in ZNet.instance.GetPeers())
        {
            var player = ZDOMan.instance.GetZDO(peer.m_characterID);
            if (player == null) continue;
            var center = GetZone(player.GetPosition());
            for (var dx = -r; dx <= r; dx++)
            for (var dy = -r; dy <= r; dy++)
                SpawnZone(new Vector2s(center.x + dx, center.y + dy), SpawnMode.Full, out _);
        }
    }
}
