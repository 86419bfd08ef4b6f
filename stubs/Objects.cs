// Stand-in for the game's object classes that the mod asks for on prefabs (ZNetView, Character,
// Player, TombStone, Piece, CreatureSpawner, SpawnArea, TeleportWorld, Teleport), ZNetScene with
// the prefabs, the local player's input and menu, and Game with its periodic pairing of portals
// that share a name.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public bool m_persistent = true;
    public ZDO.ObjectType m_type;
    public bool m_distant;
    /// <summary>The object this instance shows; null on a prefab.</summary>
    public ZDO m_zdo;
    public ZDO GetZDO() => m_zdo;
}

public class Character : MonoBehaviour { }

public class Humanoid : Character { }

public class HitData { }

public class Player : Humanoid
{
    public static Player m_localPlayer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDamaged(HitData hit) => Console.WriteLine($"{name}: получен удар");

    public void Damage(HitData hit) => OnDamaged(hit);
}

public class PlayerController : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => true;
}

public static class Menu
{
    /// <summary>The game's own menus; none is opened in this stand-in.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => false;
}

public static class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class TombStone : MonoBehaviour { }

public class Piece : MonoBehaviour { }

public class SpawnArea : MonoBehaviour { }

public class Teleport : MonoBehaviour { }

public class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;
    public int m_minLevel = 1;
    public int m_maxLevel = 1;
    public float m_levelupChance = 10f;
    public int m_spawnGroupID;
    public int m_maxGroupSpawned = 1;
    public float m_spawnGroupRadius;
    public float m_spawnerWeight = 1f;
    public string m_requiredGlobalKey = "";
    public string m_blockingGlobalKey = "";
    public bool m_setPatrolSpawnPoint;
}

public class TeleportWorld : MonoBehaviour
{
    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => $"Портал «{m_nview.GetZDO().GetString(ZDOVars.s_tag)}»\n[E] Задать имя";

    /// <summary>E opens the portal's name field; holding the key does nothing.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold) return false;
        Console.WriteLine($"{human.name}: открыто поле имени портала «{m_nview.GetZDO().GetString(ZDOVars.s_tag)}»");
        return true;
    }

    public void SetText(string text) => m_nview.GetZDO().Set(ZDOVars.s_tag, text);
}

public sealed class ZNetScene
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs;
    private readonly Dictionary<int, GameObject> m_namedPrefabs;

    public ZNetScene(List<GameObject> prefabs)
    {
        instance = this;
        m_prefabs = prefabs;
        m_namedPrefabs = prefabs.ToDictionary(p => p.name.GetStableHashCode());
    }

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var prefab) ? prefab : null;
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
}

public class Game : MonoBehaviour
{
    public static Game instance;
    private const float ConnectSeconds = 5f;
    /// <summary>The first pass comes one interval after the world starts.</summary>
    private float m_nextConnect = ConnectSeconds;

    public Game() => instance = this;

    private void Update()
    {
        if (Time.time < m_nextConnect) return;
        m_nextConnect = Time.time + ConnectSeconds;
        ConnectPortals();
    }

    /// <summary>Drops links to a portal that is gone or renamed, then pairs unlinked portals of the same name.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ConnectPortals()
    {
        var portals = ZDOMan.instance.GetPortalList();
        foreach (var portal in portals)
        {
            var target = ZDOMan.instance.GetZDO(portal.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
            if (target == null || target.GetString(ZDOVars.s_tag) != portal.GetString(ZDOVars.s_tag))
                portal.SetConnection(ZDOExtraData.ConnectionType.Portal, ZDOID.None);
        }
        foreach (var portal in portals)
        {
            var tag = portal.GetString(ZDOVars.s_tag);
            if (tag == "" || !portal.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone()) continue;
            var other = portals.FirstOrDefault(o => o != portal && o.GetString(ZDOVars.s_tag) == tag
                && o.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone());
            if (other == null) continue;
            portal.SetConnection(ZDOExtraData.ConnectionType.Portal, other.m_uid);
            other.SetConnection(ZDOExtraData.ConnectionType.Portal, portal.m_uid);
            Console.WriteLine($"[Игра] порталы «{tag}» связаны: {portal.m_uid} — {other.m_uid}");
        }
    }
}
