// Stand-in for the game's assets: the prefabs (creatures, bosses and their spawners, players,
// tombstones, portals and pieces, ground cover, dungeon generators) and the locations the trials
// use, with what the mod reads in them.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class GameContent
{
    private static readonly (string Location, string Common, string Grouped)[] Surface =
    {
        ("GoblinKing", "Goblin", "GoblinBrute"), ("Dragonqueen", "Hatchling", "Fenring"),
        ("FaderLocation", "Charred_Melee", "Charred_Archer"), ("Bonemass", "Draugr", "Blob"),
        ("Eikthyrnir", "Neck", "Boar"), ("GDKing", "Greydwarf", "Greydwarf_Elite"),
    };

    private static readonly string[] Bosses =
        { "GoblinKing", "Dragon", "Fader", "Bonemass", "Eikthyr", "gd_king", "SeekerQueen", "FrozenKing", "FrozenKing_p2", "FrozenKing_p3" };

    /// <summary>Fills ZNetScene, ZoneSystem.m_locations and DungeonDB.</summary>
    public static void Load(ZoneSystem zones)
    {
        var prefabs = new List<GameObject>();
        GameObject Add(string name, params Component[] components)
        {
            var prefab = new GameObject(name, new Component[] { new ZNetView() }.Concat(components).ToArray());
            prefabs.Add(prefab);
            return prefab;
        }
        void Creature(string name, int groupID = 0)
        {
            var creature = Add(name, new Character());
            Add("Spawner_" + name, new CreatureSpawner
            {
                m_creaturePrefab = creature, m_maxLevel = 3, m_levelupChance = 20f, m_spawnGroupID = groupID,
                m_maxGroupSpawned = groupID == 0 ? 1 : 2, m_spawnGroupRadius = 10f,
            });
        }

        foreach (var (_, common, grouped) in Surface)
        {
            Creature(common);
            Creature(grouped, 1);
        }
        Creature("Seeker");
        foreach (var boss in Bosses) Add(boss, new Character());
        var player = Add("Player", new Player());
        player.GetComponent<ZNetView>().m_persistent = false;
        Add("Player_tombstone", new TombStone());
        Add("portal_wood", new TeleportWorld(), new Piece());
        Add("piece_workbench", new Piece());
        Add("wood_wall_half", new Piece());
        Add("Rock_4");
        Add("Bush01");
        Add("offeraltar_FrozenKing_bossroom");
        Add("DG_DvergrTown");
        Add("DG_DvergrBoss");
        zones.m_locationProxyPrefab = Add("LocationProxy");
        // The prefab list is passed straight to the constructor here. In the game, ZNetScene is a
        // component in the scene and its prefabs come from its assets.
        new ZNetScene(prefabs);

        foreach (var (name, common, grouped) in Surface)
        {
            var location = new GameObject(name, new Location());
            foreach (var (x, z) in new[] { (20f, 0f), (-20f, 0f), (0f, 20f), (0f, -20f), (-15f, 15f), (-15f, -15f) })
                location.Add(new GameObject("Spawner_" + common), new Vector3(x, 0f, z));
            foreach (var (x, z) in new[] { (15f, 15f), (18f, 15f), (15f, 18f) })
                location.Add(new GameObject("Spawner_" + grouped), new Vector3(x, 0f, z));
            AddLocation(zones, location);
        }

        var rooms = new List<GameObject>();
        GameObject Room(string name, int size, bool entrance = false, bool endCap = false)
        {
            var room = new GameObject(name, new Room { m_size = new Vector3Int(size, 8, size), m_entrance = entrance, m_endCap = endCap });
            rooms.Add(room);
            return room;
        }
        Room("dvergrtown_entrance", 8, entrance: true);
        Room("dvergrtown_hall", 20);
        Room("dvergrtown_room", 12);
        Room("dvergrtown_endcap", 4, endCap: true);
        Room("dvergrboss_entrance", 8, entrance: true);
        Room("dvergrboss_corridor", 6);
        Room("dvergrboss_bossroom", 24);
        new DungeonDB(rooms);

        AddLocation(zones, Dungeon("Mistlands_DvergrTownEntrance1", "DG_DvergrTown", null,
            ("dvergrtown_entrance", 0f, 6f), ("dvergrtown_hall", 0f, 24f), ("dvergrtown_room", 18f, 30f),
            ("dvergrtown_room", -18f, 30f), ("dvergrtown_endcap", 0f, 44f)));
        AddLocation(zones, Dungeon("Mistlands_DvergrBossEntrance1", "DG_DvergrBoss", "SeekerQueen",
            ("dvergrboss_entrance", 0f, 6f), ("dvergrboss_corridor", 0f, 20f), ("dvergrboss_bossroom", 0f, 40f)));

        var interior = new GameObject("Interior");
        var bossroom = new GameObject("DN_Bossroom", new Location { m_hasInterior = true, m_interiorTransform = interior.transform });
        bossroom.Add(interior, new Vector3(0f, 5000f, 0f));
        interior.Add(new GameObject("Door", new Teleport()), new Vector3(0f, 5000f, -20f));
        interior.Add(new GameObject("FrozenKing"), new Vector3(0f, 4998f, 12f), 180f);
        interior.Add(new GameObject("offeraltar_FrozenKing_bossroom"), new Vector3(0f, 5000f, 24f));
        AddLocation(zones, bossroom);
    }

    /// <summary>A dungeon entrance: its generator 5000 m up with the rooms, a Seeker spawner in each room past the entrance, and the boss standing in the last.</summary>
    private static GameObject Dungeon(string name, string generatorName, string boss, params (string Room, float X, float Z)[] rooms)
    {
        var generator = new DungeonGenerator();
        var location = new GameObject(name, new Location { m_hasInterior = true, m_generator = generator });
        location.Add(new GameObject(generatorName, generator), new Vector3(0f, 5000f, 0f));
        foreach (var (room, x, z) in rooms)
        {
            // Each room sits at the fixed offset listed here. The game's DungeonGenerator instead
            // picks and joins rooms from its themes using a seed.
            generator.m_rooms.Add((room, new Vector3(x, 0f, z)));
            if (!room.EndsWith("_entrance")) location.Add(new GameObject("Spawner_Seeker"), new Vector3(x, 5000f, z));
        }
        if (boss != null) location.Add(new GameObject(boss), new Vector3(rooms[^1].X, 5000f, rooms[^1].Z + 2f));
        return location;
    }

    private static void AddLocation(ZoneSystem zones, GameObject prefab)
        => zones.m_locations.Add(new ZoneSystem.ZoneLocation { m_prefabName = prefab.name, m_prefab = new SoftReference<GameObject>(prefab.name, prefab) });
}
