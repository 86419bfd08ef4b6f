// Stand-in for the game's dedicated/listen server start: it makes the world's systems (generator,
// zones, objects, network, routed calls, Game), loads the saved world of the folder or makes a new
// one, and saves it (objects with all their values, generated zones, registered locations, world
// keys, world time) on quit.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using BepInEx;
using UnityEngine;

public static class StandInServer
{
    public const string WorldName = "MineWorld";
    private const double NewWorldTime = 1800;
    private static string _path;

    /// <summary>The game's own objects that the engine updates every frame.</summary>
    public static GameObject Scene { get; private set; }

    public static void Start(string dir, bool dedicated)
    {
        // Batch mode is set here by the start code. In Unity, Application.isBatchMode is read-only
        // and follows the -batchmode launch flag.
        Application.isBatchMode = dedicated;
        Paths.ConfigPath = Path.Combine(dir, "BepInEx", "config");
        _path = Path.Combine(dir, "worlds", WorldName + ".json");
        new WorldGenerator();
        var zones = new ZoneSystem();
        GameContent.Load(zones);
        var saved = File.Exists(_path) ? JsonSerializer.Deserialize<SavedWorld>(File.ReadAllText(_path), Json) : null;
        new ZDOMan(System.Random.Shared.NextInt64(1, long.MaxValue));
        // Here the start code registers the world-key RPC. In the game, ZoneSystem registers it
        // itself.
        new ZRoutedRpc().Register<string>("SetGlobalKey", zones.RPC_SetGlobalKey);
        // A new world starts on the morning of its first day, not at time 0.
        var net = new ZNet(true, WorldName, saved?.Time ?? NewWorldTime);
        ZNet.instance = net;
        Scene = new GameObject("_GameMain", net, zones, new Game());
        if (saved == null)
        {
            Console.WriteLine($"[Мир] {WorldName}: новый мир ({(dedicated ? "выделенный сервер" : "сервер с локальным игроком")}).");
            return;
        }
        zones.m_globalKeys.UnionWith(saved.Keys);
        zones.GeneratedZones.UnionWith(saved.Zones.Select(z => new Vector2s(z[0], z[1])));
        foreach (var l in saved.Locations)
            zones.m_locationInstances[new Vector2s(l.X, l.Y)] = new ZoneSystem.LocationInstance
            {
                m_location = zones.m_locations.First(z => z.m_prefabName == l.Name), m_position = Vec(l.Position), m_placed = l.Placed
            };
        foreach (var o in saved.Objects)
        {
            var zdo = new ZDO(new ZDOID(o.User, o.Id), Vec(o.Pos), o.Prefab);
            zdo.SetRotation(new Quaternion(o.Rot[0], o.Rot[1], o.Rot[2], o.Rot[3]));
            zdo.SetOwner(o.Owner);
            foreach (var p in o.Ints) zdo.Ints[p.Key] = p.Value;
            foreach (var p in o.Longs) zdo.Longs[p.Key] = p.Value;
            foreach (var p in o.Floats) zdo.Floats[p.Key] = p.Value;
            foreach (var p in o.Strings) zdo.Strings[p.Key] = p.Value;
            foreach (var p in o.Vecs) zdo.Vecs[p.Key] = Vec(p.Value);
            foreach (var p in o.Bytes) zdo.Bytes[p.Key] = p.Value;
            if (o.Link != null) zdo.SetConnection(ZDOExtraData.ConnectionType.Portal, new ZDOID(o.Link[0], (uint)o.Link[1]));
            ZDOMan.instance.Add(zdo);
        }
        Console.WriteLine($"[Мир] {WorldName} загружен: объектов {saved.Objects.Count}, построенных зон {saved.Zones.Count}, время {saved.Time:0} с.");
    }

    public static void Save()
    {
        var zones = ZoneSystem.instance;
        var player = "Player".GetStableHashCode();
        var world = new SavedWorld
        {
            Time = ZNet.instance.GetTimeSeconds(),
            Keys = zones.m_globalKeys.ToList(),
            Zones = zones.GeneratedZones.Select(z => new[] { (int)z.x, z.y }).ToList(),
            Locations = zones.m_locationInstances.Select(p => new SavedLocation
            {
                X = p.Key.x, Y = p.Key.y, Name = p.Value.m_location.m_prefabName, Position = Arr(p.Value.m_position), Placed = p.Value.m_placed
            }).ToList(),
            Objects = ZDOMan.instance.Objects.Values.Where(z => z.GetPrefab() != player).Select(z =>
            {
                var link = z.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
                var r = z.GetRotation();
                return new SavedObject
                {
                    User = z.m_uid.UserID, Id = z.m_uid.ID, Prefab = z.GetPrefab(), Pos = Arr(z.GetPosition()), Rot = new[] { r.x, r.y, r.z, r.w },
                    Owner = z.GetOwner(), Ints = z.Ints, Longs = z.Longs, Floats = z.Floats, Strings = z.Strings,
                    Vecs = z.Vecs.ToDictionary(p => p.Key, p => Arr(p.Value)), Bytes = z.Bytes,
                    Link = link.IsNone() ? null : new[] { link.UserID, link.ID },
                };
            }).ToList(),
        };
        Directory.CreateDirectory(Path.GetDirectoryName(_path));
        // The whole world is written as one JSON file here. The game writes its worlds as binary
        // .fwl and .db files.
        File.WriteAllText(_path, JsonSerializer.Serialize(world, Json));
        Console.WriteLine($"[Мир] {WorldName} сохранён: объектов {world.Objects.Count}.");
    }

    private static readonly JsonSerializerOptions Json = new() { IncludeFields = true };
    private static float[] Arr(Vector3 v) => new[] { v.x, v.y, v.z };
    private static Vector3 Vec(float[] a) => new(a[0], a[1], a[2]);

    private sealed class SavedWorld
    {
        public double Time;
        public List<string> Keys;
        public List<int[]> Zones;
        public List<SavedLocation> Locations;
        public List<SavedObject> Objects;
    }

    private sealed class SavedLocation
    {
        public int X, Y;
        public string Name;
        public float[] Position;
        public bool Placed;
    }

    private sealed class SavedObject
    {
        public long User;
        public uint Id;
        public int Prefab;
        public long Owner;
        public float[] Pos, Rot;
        public long[] Link;
        public Dictionary<int, int> Ints;
        public Dictionary<int, long> Longs;
        public Dictionary<int, float> Floats;
        public Dictionary<int, string> Strings;
        public Dictionary<int, float[]> Vecs;
        public Dictionary<int, byte[]> Bytes;
    }
}
