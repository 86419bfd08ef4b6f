/*
 * Runs trial instances on the server. A tagged portal claims a free slot zone, the location is
 * registered and built there, and an inner portal is placed at its entry and linked back. Spawners
 * are then swapped for levelled mobs and a boss, and players are tracked until the area is cleared
 * and rewards are queued. Live state sits in Runs, keyed by slot zone, and Tick moves each run
 * through Generating, Ready, Closing and Resetting. Progress is mirrored onto custom keys of the
 * origin portal's ZDO so Restore can rebuild runs after a restart, and Init must succeed before
 * the reflection helpers are used.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Elralix.Admin;
using Elralix.Chronicle;
using Elralix.Deeds;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace MinePortal
{
  internal static class Mines
  {
    /// <summary>
    /// Cache from prefab hash to whether that prefab has a TombStone component, filled on first
    /// lookup by IsTombstone; unknown hashes are stored as false.
    /// </summary>
    private static readonly Dictionary<int, bool> Tombstones = new();
    /// <summary>
    /// Cache from prefab hash to whether the prefab has a Piece component; IsPlayerPiece adds the
    /// creator check on top of the cached answer.
    /// </summary>
    private static readonly Dictionary<int, bool> Pieces = new();
    // Зоны, очищенные при сбросе места: после очистки их снимают с регистрации.
    private static readonly Dictionary<Vector2s, List<Vector2s>> Wiped = new();
    /// <summary>
    /// Keys written on the origin portal's ZDO; each is the stable hash of its string, so Restore
    /// can read back what Start, Generate and later steps wrote.
    /// </summary>
    private static readonly int TypeKey = "elralix.MinePortal.type".GetStableHashCode();
    private static readonly int ZoneXKey = "elralix.MinePortal.zoneX".GetStableHashCode();
    private static readonly int ZoneYKey = "elralix.MinePortal.zoneY".GetStableHashCode();
    private static readonly int CenterKey = "elralix.MinePortal.center".GetStableHashCode();
    private static readonly int InnerKey = "elralix.MinePortal.inner".GetStableHashCode();
    /// <summary>
    /// A non-negative value under this key makes ScanKeyPortals retire the portal instead of
    /// restoring or starting it; RetirePortal writes -1 here.
    /// </summary>
    private static readonly int LegacySlotKey = "elralix.MinePortal.slot".GetStableHashCode();
    private static readonly int PopulatedKey = "elralix.MinePortal.populated".GetStableHashCode();
    private static readonly int ClearedKey = "elralix.MinePortal.cleared".GetStableHashCode();
    /// <summary>
    /// MembersKey, RewardedKey and VisitorsKey hold comma-separated player IDs written by WriteIds;
    /// GivenKey holds item keys, and SpawnedKey holds UserID:ID pairs from WriteZdoIds.
    /// </summary>
    private static readonly int MembersKey = "elralix.MinePortal.members".GetStableHashCode();
    private static readonly int RewardedKey = "elralix.MinePortal.rewarded".GetStableHashCode();
    private static readonly int GivenKey = "elralix.MinePortal.given".GetStableHashCode();
    private static readonly int VisitedKey = "elralix.MinePortal.visited".GetStableHashCode();
    private static readonly int ReadyAtKey = "elralix.MinePortal.readyAt".GetStableHashCode();
    private static readonly int LastPresenceKey = "elralix.MinePortal.lastPresence".GetStableHashCode();
    private static readonly int VisitorsKey = "elralix.MinePortal.visitors".GetStableHashCode();
    private static readonly int SpawnedKey = "elralix.MinePortal.spawned".GetStableHashCode();
    /// <summary>
    /// PhaseKey stores the zero-based index of the last boss phase seen, -1 for none; PhasePosKey
    /// stores where the current phase last stood, so a missing phase can be summoned there.
    /// </summary>
    private static readonly int PhaseKey = "elralix.MinePortal.phase".GetStableHashCode();
    private static readonly int PhasePosKey = "elralix.MinePortal.phasePos".GetStableHashCode();
    /// <summary>
    /// Start writes the portal tag as this prefix, a colon, the type's key tag and the slot
    /// coordinates as x,y.
    /// </summary>
    internal const string TagPrefix = "Испытание";
    /// <summary>
    /// Tag given by RetirePortal to any portal it detaches from a trial.
    /// </summary>
    private const string CollapsedTag = "Испытание обрушилось";
    // Сколько секунд после очистки повторно удалять оставшиеся объекты, прежде чем освободить место.
    private const float ResetWaitSeconds = 30f;

    // Раз в сколько секунд освежать отметку присутствия, когда там кто-то есть.
    private const float PresenceSaveSeconds = 60f;

    /// <summary>
    /// Active runs keyed by slot zone, so a zone holds at most one run; Tick iterates a copy
    /// because the stages add and remove entries.
    /// </summary>
    private static readonly Dictionary<Vector2s, MineRun> Runs = new();
    /// <summary>
    /// Results of FindFreeSlot cached per slot-owning type by HasFreeSlot; Start clears the whole
    /// cache when it takes a slot.
    /// </summary>
    private static readonly Dictionary<MineType, SlotCheck> SlotCache = new();
    /// <summary>
    /// Random source handed to RewardPick.Pick; positions, levels and spawner draws use Unity's
    /// Random instead.
    /// </summary>
    private static readonly System.Random Rng = new();
    /// <summary>
    /// Clears kept apart from Runs so SuppressWorldKey can still drop world keys for a trial after
    /// its run is removed, for as long as WorldKeyGuard still guards their age.
    /// </summary>
    private static readonly List<ClearedRun> RecentClears = new();
    /// <summary>
    /// Cache of KindOf results per prefab hash.
    /// </summary>
    private static readonly Dictionary<int, PrefabKind> Kinds = new();
    /// <summary>
    /// Positions with y at or above this height count as inside a dungeon interior; lower positions
    /// count as surface.
    /// </summary>
    private const float InteriorMinY = 3000f;
    /// <summary>
    /// Seconds during which a player who left the trial area but is still in the block keeps being
    /// sent home before TrackPlayers gives up.
    /// </summary>
    private const float ReturnTimeout = 20f;
    /// <summary>
    /// Real-time seconds that a HasFreeSlot answer stays cached.
    /// </summary>
    private const float SlotCacheSeconds = 10f;
    // Поля вокруг комнат подземелья при проверке, находится ли точка внутри испытания.
    private const float RoomMargin = 24f;

    // В зале с входом bossroom_ENTRANCE пол ниже точки генератора.
    private const float LairFloorOffset = -1.6f;

    /// <summary>
    /// Health given to the inner portal; KeepSturdy restores it whenever it drops below half of
    /// this.
    /// </summary>
    private const float SturdyHealth = 10000000f;
    /// <summary>
    /// Minimum seconds between two enemies-left messages from UpdateMobs.
    /// </summary>
    private const float HintSeconds = 5f;
    /// <summary>
    /// If the creature count stays unchanged this long while players are inside, UpdateMobs calls
    /// ReportStall once.
    /// </summary>
    private const float StallSeconds = 120f;
    /// <summary>
    /// Non-public ZoneSystem and ZDOMan members reached by reflection; Init fills them and reports
    /// whether the three required ones were found.
    /// </summary>
    private static System.Reflection.MethodInfo _spawnZone;
    private static System.Reflection.MethodInfo _isZoneGenerated;
    // Внутренний список сектора меняется при создании и удалении объектов, поэтому читаем новый массив каждый раз.
    private static System.Reflection.FieldInfo _objectsBySector;

    /// <summary>
    /// Optional; when it is missing, CheckBlockRadius works with a distance of -1.
    /// </summary>
    private static System.Reflection.FieldInfo _simulationDistance;
    /// <summary>
    /// Static field of an optional type, looked up lazily once by EwpSkip; _ewpChecked stops
    /// repeated lookups when that type is absent.
    /// </summary>
    private static System.Reflection.FieldInfo _ewpSkip;
    private static bool _ewpChecked;
    /// <summary>
    /// Reward queue method found by name on first use in RewardApi; while null, Reward logs an
    /// error and gives nothing.
    /// </summary>
    private static System.Reflection.MethodInfo _enqueueReward;
    private static bool _rewardApiChecked;
    /// <summary>
    /// Names of every scene prefab with a TombStone component, built on the first RescueTombstones
    /// call and reused afterwards.
    /// </summary>
    private static List<string> _tombstonePrefabs;

    /// <summary>
    /// Read by HasFreeSlot, which reports no free slot while this is false.
    /// </summary>
    public static bool Started;

    /// <summary>
    /// Binds the reflection handles. It returns false when SpawnZone, IsZoneGenerated or the sector
    /// array is missing, because Generate, IsZoneGenerated and ZoneObjects call them directly. The
    /// simulation distance field is optional and does not affect the result.
    /// </summary>
    public static bool Init()
    {
      // SpawnZone is matched by its full signature, with the out GameObject parameter given as a
      // by-ref type.
      _spawnZone = AccessTools.Method(typeof(ZoneSystem), "SpawnZone",
        new[] { typeof(Vector2s), typeof(ZoneSystem.SpawnMode), typeof(GameObject).MakeByRefType() });
      _isZoneGenerated = AccessTools.Method(typeof(ZoneSystem), "IsZoneGenerated", new[] { typeof(Vector2s) });
      _objectsBySector = AccessTools.Field(typeof(ZDOMan), "m_objectsBySector");
      _simulationDistance = AccessTools.Field(typeof(ZoneSystem), "m_simulationDistance");
      return _spawnZone != null && _isZoneGenerated != null && _objectsBySector != null;
    }

    // На сколько зон вокруг себя сервер строит зону и спавнит в ней мобов.
    // Блок места испытания должен быть от него строго дальше — иначе чужой игрок наполнит испытание,
    // не заходя в него, и его «настоящие» мобы смешаются с нашими.
    public static void CheckBlockRadius()
    {
      // Reads the total simulation distance from the zone system's reflected struct; -1 is used
      // when the field was not found.
      var distance = _simulationDistance != null
        ? ((SimulationDistance)_simulationDistance.GetValue(ZoneSystem.instance)).TotalSimulationDistance
        : -1;
      // The suggested spacing is 2 × distance + 2 zones, so a distance of 4 suggests 10.
      if (distance > Pool.BlockRadius)
      {
        Plugin.Log.LogWarning($"Сервер строит зоны на {distance} вокруг игроков, а блок места — {Pool.BlockRadius}: " +
          $"увеличьте SlotSpacingZones до {2 * distance + 2} и больше.");
      }
      else
      {
        Plugin.Log.LogInfo($"Радиус постройки зон вокруг игроков {distance}, блок места {Pool.BlockRadius}.");
      }
    }

    /// <summary>
    /// Returns the first configured type whose key tag matches, or null when none does, so the
    /// order of Plugin.Types decides between overlapping tags.
    /// </summary>
    private static MineType TypeOfTag(string tag)
      => Plugin.Types.FirstOrDefault(t => t.IsKeyTag(tag));

    /// <summary>
    /// Sorts each portal ZDO into one of three cases. A portal bound to a trial (TypeKey set) is
    /// restored if its slot has no run, an old-scheme portal is retired, and an unbound portal
    /// whose tag names a trial type starts a new run. Inner portals, interior portals and far-off
    /// portals are skipped before any of this.
    /// </summary>
    public static void ScanKeyPortals()
    {
      foreach (var zdo in ZDOMan.instance.GetPortalList())
      {
        var pos = zdo.GetPosition();
        if (zdo.GetInt(InnerKey, -1) >= 0) continue; // свой ответный, не обрабатываем как вход
        if (pos.y >= InteriorMinY) continue; // портал внутри подземелья
        if (new Vector2(pos.x, pos.z).magnitude > 10000f) continue; // за краем мира

        // An empty type means the portal was never claimed or was retired, since RetirePortal
        // empties this key.
        var recordedType = zdo.GetString(TypeKey, "");
        if (recordedType != "")
        {
          var recordedZone = new Vector2s(zdo.GetInt(ZoneXKey, 0), zdo.GetInt(ZoneYKey, 0));
          // Restore happens at most once per slot; a bound portal whose slot already has a run is
          // left as it is.
          if (!Runs.ContainsKey(recordedZone)) Restore(zdo, recordedType, recordedZone);
          continue;
        }
        if (zdo.GetInt(LegacySlotKey, -1) >= 0)
        {
          // Портал старой версии мода с номером пула: его зоны нет и переносить некуда.
          RetirePortal(zdo, "портал старой версии мода");
          continue;
        }
        // A null type means an ordinary portal, which is ignored.
        var type = TypeOfTag(zdo.GetString(ZDOVars.s_tag, ""));
        if (type != null) Start(type, zdo);
      }
    }

    /// <summary>
    /// Claims a slot for a key portal. It finds a free slot, removes leftovers and previously built
    /// zones around it, registers the location there, and only then rewrites the portal to point at
    /// the run. The purge and PrepareVisited come before SpawnLocationMidGame, so the location is
    /// placed into zones that will be generated afresh.
    /// </summary>
    private static void Start(MineType type, ZDO origin)
    {
      // With no free slot the portal keeps its tag and no type key, so the next ScanKeyPortals
      // pass tries it again.
      if (!FindFreeSlot(type, out var zone))
      {
        Plugin.Log.LogWarning($"{type.Title}: нет свободных мест пула; портал оставлен как есть.");
        return;
      }

      // World position of the slot zone, where the location is registered.
      var pos = ZoneSystem.GetZonePos(zone);
      PurgeInteriorLeftovers(type, zone);
      PrepareVisited(type, zone);
      if (!ZoneSystem.instance.SpawnLocationMidGame(type.Location.Value, pos, out var center))
      {
        Plugin.Log.LogError($"{type.Title}: не удалось зарегистрировать локацию {type.Location.Value} в {pos}.");
        return;
      }

      // The server takes ownership before writing the tag and keys, as RetirePortal and Connect
      // also do, and ForceSendZDO pushes the change out.
      origin.SetOwner(ZDOMan.GetSessionID());
      origin.Set(ZDOVars.s_tag, $"{TagPrefix}: {type.KeyTag.Value}·{zone.x},{zone.y}");
      origin.Set(TypeKey, type.Id);
      origin.Set(ZoneXKey, zone.x);
      origin.Set(ZoneYKey, zone.y);
      // The portal stays unlinked until Generate connects it to the inner portal once the zone is
      // ready.
      origin.SetConnection(ZDOExtraData.ConnectionType.Portal, ZDOID.None);
      ZDOMan.instance.ForceSendZDO(origin.m_uid);

      var run = new MineRun
      {
        Type = type,
        Zone = zone,
        Origin = origin.m_uid,
        Stage = Stage.Generating,
        StartedAt = Time.time,
        HasHome = true,
        Home = origin.GetPosition(),
        HomeRot = origin.GetRotation()
      };
      // Home and HomeRot are where ReturnHome sends players and where TryReset moves tombstones.
      Runs[zone] = run;
      // Cached free-slot answers are dropped because this slot is now taken.
      SlotCache.Clear();
      // Registry keeps the slot and type id; SweepOrphans later uses it to find slots that have no
      // run.
      Registry.Add(zone, type.Id);
      Plugin.Log.LogInfo($"{run.Name}: портал {origin.m_uid} у {origin.GetPosition()}, локация {type.Location.Value} ({center}).");
    }

    /// <summary>
    /// Runs the same claim steps as Start but without a portal. The run is marked SelfTest, so
    /// Generate only logs where the entry would be, populates the area, counts mobs and then
    /// collapses it.
    /// </summary>
    public static void StartSelfTest(MineType type)
    {
      if (!type.Enabled.Value || !FindFreeSlot(type, out var zone))
      {
        Plugin.Log.LogWarning($"Самопроверка: {type.Title} выключен или нет свободных мест.");
        return;
      }
      var pos = ZoneSystem.GetZonePos(zone);
      PurgeInteriorLeftovers(type, zone);
      PrepareVisited(type, zone);
      if (!ZoneSystem.instance.SpawnLocationMidGame(type.Location.Value, pos, out var center))
      {
        Plugin.Log.LogError($"Самопроверка: не удалось зарегистрировать локацию {type.Location.Value} в {pos}.");
        return;
      }
      // Origin is left unset, so Collapse finds no portal to retire for this run.
      Runs[zone] = new MineRun { Type = type, Zone = zone, Stage = Stage.Generating, StartedAt = Time.time, SelfTest = true };
      Registry.Add(zone, type.Id);
      Plugin.Log.LogInfo($"Самопроверка: {type.Title} в зоне {zone} ({center}).");
    }

    /// <summary>
    /// Whole seconds of network time. ReadyAt and LastPresence use it because they are saved and
    /// compared after restarts, while Time.time values such as StartedAt are compared only within
    /// one session.
    /// </summary>
    internal static long Now() => (long)ZNet.instance.GetTimeSeconds();

    // Отмечает присутствие игрока и первое посещение в исходном портале.
    private static void MarkPresence(MineRun run, bool entered)
    {
      // LastPresence changes on every call; VisitedKey is written only on the first entry of the
      // run.
      run.LastPresence = Now();
      var zdo = ZDOMan.instance.GetZDO(run.Origin);
      if (entered && !run.Visited)
      {
        run.Visited = true;
        zdo?.Set(VisitedKey, 1);
      }
      zdo?.Set(LastPresenceKey, run.LastPresence);
    }

    // Обрушает испытание, в которое никто не вошёл или которое бросили незачищенным;
    // пока внутри есть игроки, освежает отметку присутствия.
    private static void CheckTimeouts(MineRun run)
    {
      // Only ready runs time out; Closing and Resetting are handled by their own stages, and
      // Failed runs are not ticked.
      if (run.Stage != Stage.Ready) return;
      // Ответный портал разрушен, пока внутри есть игроки.
      if ((run.Inside.Count > 0 || run.Returning.Count > 0) && run.Inner != ZDOID.None && ZDOMan.instance.GetZDO(run.Inner) == null)
        Collapse(run, "ответный портал разрушен");

      // While anyone is inside or being returned, no idle or abandon timeout applies. Presence is
      // written to the portal at most once per PresenceSaveSeconds.
      if (run.Inside.Count > 0 || run.Returning.Count > 0)
      {
        run.LastPresence = Now();
        if (Time.time - run.LastPresenceSave > PresenceSaveSeconds)
        {
          run.LastPresenceSave = Time.time;
          var zdo = ZDOMan.instance.GetZDO(run.Origin);
          if (zdo == null) return;
          zdo.Set(LastPresenceKey, run.LastPresence);
        }
        return;
      }
      var now = Now();
      // Исходный портал разрушен — испытание брошено.
      if (ZDOMan.instance.GetZDO(run.Origin) == null)
      {
        Collapse(run, "исходный портал разрушен");
        return;
      }
      // The idle timeout counts from ReadyAt. With IdleMinutes 15, a run ready at 1000 s that
      // nobody entered collapses once now passes 1900; 0 disables it.
      if (!run.Visited && Plugin.IdleMinutes.Value > 0 && now - run.ReadyAt > Plugin.IdleMinutes.Value * 60L)
      {
        Collapse(run, $"никто не вошёл за {Plugin.IdleMinutes.Value} мин");
        return;
      }
      // The abandon timeout applies only to visited, uncleared runs and counts from the last
      // moment anyone was inside; 0 disables it.
      if (run.Visited && !run.Cleared && Plugin.AbandonMinutes.Value > 0
        && now - run.LastPresence > Plugin.AbandonMinutes.Value * 60L)
      {
        Collapse(run, $"брошено незачищенным: внутри никого {Plugin.AbandonMinutes.Value} мин");
      }
    }

    /// <summary>
    /// Ends a run without reward. It destroys the inner portal and retires the origin portal so it
    /// stops acting as an entry, then sets Closing so TryReset clears the block later. Portals that
    /// are unset or already gone are skipped, which lets self-tests and orphan runs pass through
    /// here.
    /// </summary>
    private static void Collapse(MineRun run, string reason)
    {
      var inner = run.Inner.IsNone() ? null : ZDOMan.instance.GetZDO(run.Inner);
      if (inner != null) Destroy(inner);
      var origin = run.Origin.IsNone() ? null : ZDOMan.instance.GetZDO(run.Origin);
      if (origin != null) RetirePortal(origin, $"{run.Type.Title}: {reason}");
      run.Stage = Stage.Closing;
      Plugin.Log.LogInfo($"{run.Name}: обрушено ({reason}); место будет очищено, когда рядом никого не будет.");
    }

    // Готовое или сломанное испытание можно сбросить, когда в блоке места, внутри и на возврате никого нет.
    internal static bool CanReset(MineRun run)
      => run.Stage is Stage.Ready or Stage.Failed
         && PlayersInBlock(run.Zone) == 0
         && (run.Stage == Stage.Failed || run.Inside.Count == 0)
         && run.Returning.Count == 0;

    // Сброс по команде администратора: испытание обрушается без награды. Возвращает сообщение для администратора.
    internal static string AdminReset(MineRun run, string admin)
    {
      // Type id and zone label that start every reply.
      var what = $"{run.Type.Id} {TrialsAdmin.Zone(run.Zone)}";
      // Only Ready and Failed runs can be reset; for any other stage a message is returned and
      // nothing changes.
      if (run.Stage != Stage.Ready && run.Stage != Stage.Failed)
        return $"{what}: сброс только для готового или сломанного испытания, сейчас — {TrialsAdmin.StageName(run.Stage)}";
      var players = PlayersInBlock(run.Zone);
      // A Failed run's Inside set is ignored, as in CanReset, because Tick no longer tracks
      // players for Failed runs.
      var inside = run.Stage == Stage.Failed ? 0 : run.Inside.Count;
      // The player count reported is the larger of players found in the block and players tracked
      // inside.
      if (players > 0 || inside > 0 || run.Returning.Count > 0)
        return $"{what}: внутри игроков {Mathf.Max(players, inside)}, возвращаются {run.Returning.Count}" +
               $" — сброс запрещён";
      // Only decides the wording of the reply: whether an origin portal still exists to be
      // unlinked.
      var hollow = run.Origin.IsNone() || ZDOMan.instance.GetZDO(run.Origin) == null;
      Plugin.Log.LogInfo($"{run.Name}: сброс по команде ({AdminProtocol.ForLog(admin)}).");
      // Collapse moves the run to Closing; the block is wiped later by TryReset once nobody is
      // nearby, not during this call.
      Collapse(run, "сброшено администратором");
      return $"{what}: обрушено без награды; {(hollow ? "портала игрока нет" : "портал игрока отвязан")}" +
             ", место очистится, когда рядом никого не будет (если в зоне остались" +
             " надгробия без точки возврата, оно снова станет «сломано»)";
    }

    // Отвязывает портал от испытания и переименовывает его, чтобы он больше не считался входом.
    private static void RetirePortal(ZDO portal, string reason)
    {
      // Ownership comes first; then the link is cut, the tag replaced and the type key emptied, so
      // ScanKeyPortals will not restore the portal.
      portal.SetOwner(ZDOMan.GetSessionID());
      portal.SetConnection(ZDOExtraData.ConnectionType.Portal, ZDOID.None);
      portal.Set(ZDOVars.s_tag, CollapsedTag);
      portal.Set(TypeKey, "");
      // Writing -1 stops the legacy branch of ScanKeyPortals from matching this portal again.
      portal.Set(LegacySlotKey, -1, false);
      ZDOMan.instance.ForceSendZDO(portal.m_uid);
      // Players within 50 m of the portal see the reason on screen.
      NotifyNear(portal.GetPosition(), $"Испытание обрушилось: {reason}.");
      Plugin.Log.LogInfo($"Портал {portal.m_uid} у {portal.GetPosition()} отвязан и переименован: {reason}.");
    }

    /// <summary>
    /// Looks up each peer's character ZDO and messages those within 50 m of pos; peers without a
    /// character are skipped.
    /// </summary>
    private static void NotifyNear(Vector3 pos, string text)
    {
      foreach (var peer in ZNet.instance.GetPeers())
      {
        var zdo = peer.m_characterID.IsNone() ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
        if (zdo != null && Vector3.Distance(zdo.GetPosition(), pos) < 50f) Message(peer.m_uid, text);
      }
    }

    /// <summary>
    /// Counts peers whose character Pool.InBlock places in the slot's block; CanReset and
    /// AdminReset use the count, while AnyPlayerInBlock stops at the first match.
    /// </summary>
    private static int PlayersInBlock(Vector2s slot)
    {
      var count = 0;
      foreach (var peer in ZNet.instance.GetPeers())
      {
        var zdo = peer.m_characterID.IsNone() ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
        if (zdo != null && Pool.InBlock(slot, zdo.GetPosition())) count++;
      }
      return count;
    }

    private static bool AnyPlayerInBlock(Vector2s slot)
    {
      foreach (var peer in ZNet.instance.GetPeers())
      {
        var zdo = peer.m_characterID.IsNone() ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
        if (zdo != null && Pool.InBlock(slot, zdo.GetPosition())) return true;
      }
      return false;
    }

    // Очищает блок места: удаляет объекты, надгробия переносит к исходному порталу.
    private static void TryReset(MineRun run)
    {
      // Resetting waits while anyone is being returned or is anywhere in the block; Tick calls
      // this on every tick in Closing until it goes through.
      if (run.Returning.Count > 0 || AnyPlayerInBlock(run.Zone)) return;
      var wiped = new List<Vector2s>();
      var removed = 0;
      var moved = 0;
      // Each zone of the block is handled separately: own is the slot zone, and near covers the
      // 3×3 zones around it.
      foreach (var zone in Pool.BlockZones(run.Zone))
      {
        var own = zone == run.Zone;
        var near = Mathf.Abs(zone.x - run.Zone.x) <= 1 && Mathf.Abs(zone.y - run.Zone.y) <= 1;
        // An ungenerated neighbour zone is never wiped as a whole. For the 3×3 neighbours, objects
        // at interior height other than players and tombstones are destroyed anyway, and zones
        // farther out are skipped.
        if (!own && !IsZoneGenerated(zone))
        {
          if (!near) continue;
          foreach (var zdo in ZoneObjects(zone).Where(z => z.GetPosition().y >= InteriorMinY && !IsPlayer(z.GetPrefab()) && !IsTombstone(z.GetPrefab())))
          {
            Destroy(zdo);
            removed++;
          }
          continue;
        }
        var objects = ZoneObjects(zone);
        // Surface buildings made by players protect a neighbour zone from wiping; the slot zone
        // itself does not get this protection.
        if (!own && objects.Any(z => IsPlayerPiece(z) && z.GetPosition().y < InteriorMinY))
        {
          Plugin.Log.LogWarning($"{run.Name}: в зоне блока {zone} есть постройки игроков — зона не очищается.");
          continue;
        }
        var tombstones = objects.Where(z => IsTombstone(z.GetPrefab())).ToList();
        // Tombstones need a home to move to. Without one, a neighbour zone is just skipped, but
        // tombstones in the slot zone turn the run Failed and keep the slot occupied until it is
        // handled by hand or through AdminReset.
        if (tombstones.Count > 0 && !run.HasHome)
        {
          Plugin.Log.LogWarning($"{run.Name}: в зоне {zone} {tombstones.Count} надгробий, а точка возврата неизвестна — зона не очищается.");
          if (!own) continue;
          run.Stage = Stage.Failed;
          Plugin.Log.LogWarning($"{run.Name}: место остаётся занятым. Разобрать вручную.");
          return;
        }
        foreach (var zdo in objects)
        {
          if (IsTombstone(zdo.GetPrefab()))
          {
            // Tombstones land about 2 m in front of the origin portal, scattered up to 2 m
            // sideways and raised 0.5 m.
            var offset = UnityEngine.Random.insideUnitCircle * 2f;
            MoveTombstone(zdo, run.Home + run.HomeRot * Vector3.forward * 2f + new Vector3(offset.x, 0.5f, offset.y));
            moved++;
          }
          else if (!IsPlayer(zdo.GetPrefab()))
          {
            Destroy(zdo);
            removed++;
          }
        }
        // Only zones that were wiped are recorded; CompleteReset unregisters exactly these.
        wiped.Add(zone);
      }
      Wiped[run.Zone] = wiped;
      // ResetStartedAt opens the ResetWaitSeconds window that CompleteReset uses.
      run.Stage = Stage.Resetting;
      run.ResetStartedAt = Time.time;
      Plugin.Log.LogInfo($"{run.Name}: очистка блока: зон {wiped.Count}, удалено объектов {removed}, перенесено к порталу надгробий {moved}.");
    }

    /// <summary>
    /// Finishes a reset over several ticks. Within ResetWaitSeconds of TryReset, it destroys any
    /// non-player, non-tombstone objects still found in the wiped zones and returns. After that, it
    /// logs what remains, unregisters the zones so they generate again, drops the run and its
    /// registry entry, and rescues stray tombstones.
    /// </summary>
    private static void CompleteReset(MineRun run)
    {
      var zones = Wiped.TryGetValue(run.Zone, out var wiped) ? wiped : new List<Vector2s> { run.Zone };
      var left = zones.SelectMany(zone => ZoneObjects(zone))
        .Where(z => !IsPlayer(z.GetPrefab()) && !IsTombstone(z.GetPrefab()))
        .ToList();
      // Completion happens on the first tick that finds nothing left, or on the first tick after
      // the window ends even if objects remain.
      if (left.Count > 0 && Time.time - run.ResetStartedAt < ResetWaitSeconds)
      {
        foreach (var zdo in left) Destroy(zdo);
        return;
      }
      if (left.Count > 0)
      {
        // Leftovers are grouped by prefab name, or by hash when the prefab is unknown, and shown
        // as name ×count.
        var names = string.Join(", ", left
          .GroupBy(z => ZNetScene.instance.GetPrefab(z.GetPrefab())?.name ?? z.GetPrefab().ToString())
          .Select(g => $"{g.Key} ×{g.Count()}"));
        Plugin.Log.LogWarning($"{run.Name}: после очистки осталось объектов {left.Count}: {names}.");
      }
      foreach (var zone in zones) Unregister(zone, run.Type.Location.Value);
      // Makes sure the slot zone itself is unregistered even if it is not in the wiped list.
      if (!zones.Contains(run.Zone)) Unregister(run.Zone, run.Type.Location.Value);
      Wiped.Remove(run.Zone);
      Runs.Remove(run.Zone);
      // Runs after the run is removed, so tombstones still in this freed block count as stranded
      // and go to the rescue point.
      RescueTombstones();
      Registry.Remove(run.Zone);
      Plugin.Log.LogInfo($"{run.Name}: место очищено и свободно.");
    }

    // Снимает зону с регистрации, чтобы она построилась заново; чужую локацию только помечает как не поставленную.
    private static void Unregister(Vector2s zone, string ourLocation)
    {
      // The generated-zone set is read by reflection on each call; removing the zone makes the
      // zone system treat it as not generated.
      var generated = (HashSet<Vector2s>)AccessTools.Field(typeof(ZoneSystem), "m_generatedZones").GetValue(ZoneSystem.instance);
      generated.Remove(zone);
      var system = ZoneSystem.instance;
      // A zone without a location instance needs nothing more.
      if (!system.m_locationInstances.TryGetValue(zone, out var instance)) return;
      // A location that is not ours stays registered but is marked unplaced, and the changed value
      // is written back to the dictionary so the change is kept.
      if (instance.m_location?.m_prefab.name != ourLocation)
      {
        instance.m_placed = false;
        system.m_locationInstances[zone] = instance;
        return;
      }
      // Our own location is removed fully, along with its entries in the location caches whose
      // positions fall in this zone, so it can be registered again at the next start.
      system.m_locationInstances.Remove(zone);
      foreach (var list in system.m_locationIDCache.Values)
        list.RemoveAll(l => ZoneSystem.GetZone(l.m_position) == zone);
      foreach (var list in system.m_locationGroupCache.Values.Concat(system.m_locationMaxGroupCache.Values))
        list.RemoveAll(l => ZoneSystem.GetZone(l.m_position) == zone);
    }

    /// <summary>
    /// Turns each registry slot without a live run into an orphan run in Closing, so TryReset and
    /// CompleteReset clear it and free the slot. Entries with an unknown type id are left alone.
    /// </summary>
    public static void SweepOrphans()
    {
      foreach (var entry in Registry.All)
      {
        if (Runs.ContainsKey(entry.Key)) continue;
        var type = Plugin.Types.FirstOrDefault(t => t.Id == entry.Value);
        if (type == null)
        {
          Plugin.Log.LogWarning($"Место {entry.Key}: неизвестный вид испытания {entry.Value} — не трогаю.");
          continue;
        }
        Runs[entry.Key] = new MineRun { Type = type, Zone = entry.Key, Orphan = true, Stage = Stage.Closing };
        Plugin.Log.LogInfo($"{type.Title}: на месте {entry.Key} брошенное испытание без портала — будет очищено.");
      }
    }

    private static bool IsTombstone(int hash)
    {
      if (!Tombstones.TryGetValue(hash, out var result))
      {
        var prefab = ZNetScene.instance.GetPrefab(hash);
        result = prefab != null && prefab.GetComponent<TombStone>() != null;
        Tombstones[hash] = result;
      }
      return result;
    }

    /// <summary>
    /// A Piece counts as a player building only when it has a non-zero creator ID.
    /// </summary>
    private static bool IsPlayerPiece(ZDO zdo)
    {
      var hash = zdo.GetPrefab();
      if (!Pieces.TryGetValue(hash, out var piece))
      {
        var prefab = ZNetScene.instance.GetPrefab(hash);
        piece = prefab != null && prefab.GetComponent<Piece>() != null;
        Pieces[hash] = piece;
      }
      return piece && zdo.GetLong(ZDOVars.s_creator, 0L) != 0L;
    }

    /// <summary>
    /// Not cached, unlike the other prefab checks; any prefab with a Player component counts.
    /// </summary>
    private static bool IsPlayer(int hash)
    {
      var prefab = ZNetScene.instance.GetPrefab(hash);
      return prefab != null && prefab.GetComponent<Player>() != null;
    }

    /// <summary>
    /// Returns a copy, so callers can iterate it while Tick changes Runs.
    /// </summary>
    internal static List<MineRun> AllRuns() => Runs.Values.ToList();

    /// <summary>
    /// Rebuilds a Ready run from the keys saved on a bound origin portal. An unknown type id
    /// retires the portal instead. Missing ReadyAt and LastPresence default to Now(), so the idle
    /// and abandon timers restart from load time.
    /// </summary>
    private static void Restore(ZDO origin, string typeId, Vector2s zone)
    {
      var type = Plugin.Types.FirstOrDefault(t => t.Id == typeId);
      if (type == null)
      {
        RetirePortal(origin, $"неизвестный вид испытания {typeId}");
        return;
      }
      // The inner portal is found through the origin's portal link that Generate set.
      var inner = origin.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
      var hasCenter = origin.GetVec3(CenterKey, out var center);
      var hasPhasePos = origin.GetVec3(PhasePosKey, out var phasePos);
      var run = new MineRun
      {
        Type = type,
        Zone = zone,
        Origin = origin.m_uid,
        Stage = Stage.Ready,
        Inner = inner,
        StartedAt = Time.time,
        HasHome = true,
        Home = origin.GetPosition(),
        HomeRot = origin.GetRotation(),
        HasCenter = hasCenter,
        Center = center,
        Populated = origin.GetInt(PopulatedKey, 0),
        Cleared = origin.GetInt(ClearedKey, 0) != 0,
        Visited = origin.GetInt(VisitedKey, 0) != 0,
        ReadyAt = origin.GetLong(ReadyAtKey, Now()),
        LastPresence = origin.GetLong(LastPresenceKey, Now()),
        PhaseSeen = origin.GetInt(PhaseKey, -1),
        HasPhasePos = hasPhasePos,
        PhasePos = phasePos
      };
      ReadIds(origin.GetString(MembersKey, ""), run.Members);
      ReadIds(origin.GetString(RewardedKey, ""), run.Rewarded);
      // Given holds item keys, not player IDs, so it is split here directly rather than through
      // ReadIds.
      run.Given.UnionWith(origin.GetString(GivenKey, "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
      ReadIds(origin.GetString(VisitorsKey, ""), run.Visitors);
      ReadZdoIds(origin.GetString(SpawnedKey, ""), run.Spawned);
      Runs[zone] = run;
      // chain is used only for the log; PhaseSeen is zero-based and shown plus one, so -1 before
      // any phase prints as phase 0.
      var chain = BossChain(type);
      Plugin.Log.LogInfo($"{run.Name}: восстановлено после перезапуска, мобов создано {run.Populated}, посещено {(run.Visited ? "да" : "нет")}, " +
        $"зачищено {(run.Cleared ? "да" : "нет")}, участников {run.Members.Count}, награждено {run.Rewarded.Count}" +
        (chain.Length != 0
          ? $", фаза босса {run.PhaseSeen + 1} из {chain.Length}" + (run.HasPhasePos ? $" (последнее место {Round(run.PhasePos)})" : "")
          : "") + ".");
      // Without an inner link or a saved center the build never finished; the run is added first,
      // so the slot is then cleared through the normal Closing path.
      if (inner.IsNone() || !run.HasCenter) Collapse(run, "сервер остановился во время постройки");
    }

    /// <summary>
    /// A slot already in the registry counts as usable. Otherwise a slot that already holds a
    /// location is refused. A slot whose block has generated zones is allowed only if the type
    /// allows visited slots and BlockClean passes.
    /// </summary>
    public static bool BlockUsable(MineType type, Vector2s slot)
    {
      if (Registry.Contains(slot)) return true;
      if (ZoneSystem.instance.ZoneHasLocation(slot)) return false;
      return !Pool.BlockZones(slot).Any(IsZoneGenerated) || type.AllowVisited.Value && BlockClean(slot);
    }

    /// <summary>
    /// True when no zone of the block holds a player-built piece or a tombstone.
    /// </summary>
    private static bool BlockClean(Vector2s slot)
      => Pool.BlockZones(slot).All(zone => !ZoneObjects(zone).Any(z => IsPlayerPiece(z) || IsTombstone(z.GetPrefab())));

    // Зоны вокруг места, уже построенные раньше, стираем, чтобы они построились заново.
    private static void PrepareVisited(MineType type, Vector2s slot)
    {
      var removed = 0;
      var zones = 0;
      // Only the 3×3 zones around the slot are checked. Each generated one loses every object
      // except players, tombstones included, and is unregistered so it is built again.
      for (var dx = -1; dx <= 1; dx++)
      {
        for (var dy = -1; dy <= 1; dy++)
        {
          var zone = new Vector2s(slot.x + dx, slot.y + dy);
          if (!IsZoneGenerated(zone)) continue;
          foreach (var zdo in ZoneObjects(zone).Where(z => !IsPlayer(z.GetPrefab())))
          {
            Destroy(zdo);
            removed++;
          }
          Unregister(zone, type.Location.Value);
          zones++;
        }
      }
      if (zones > 0)
        Plugin.Log.LogInfo($"{type.Title}: место {slot} посещалось — перед испытанием стёрто зон {zones}, объектов {removed}; они будут построены заново.");
    }

    /// <summary>
    /// Scans the type's slots in order and returns the first one with no run and no location. The
    /// slot must also either have no generated zone in its block, or allow visited slots and have
    /// no player in the block and a clean block. The visited rule is read from the SlotsFrom type
    /// when one is set.
    /// </summary>
    private static bool FindFreeSlot(MineType type, out Vector2s zone)
    {
      foreach (var slot in type.Slots)
      {
        if (Runs.ContainsKey(slot) || ZoneSystem.instance.ZoneHasLocation(slot)) continue;
        if (Pool.BlockZones(slot).Any(IsZoneGenerated)
            && (!(type.SlotsFrom ?? type).AllowVisited.Value || AnyPlayerInBlock(slot) || !BlockClean(slot)))
          continue;
        zone = slot;
        return true;
      }
      zone = default;
      return false;
    }

    /// <summary>
    /// Types sharing the same SlotsFrom share one cache entry. The first query has Until = -1, so
    /// it computes at once: a query at 100 s computes and holds the answer until 110 s.
    /// </summary>
    internal static bool HasFreeSlot(MineType type)
    {
      if (!Started || !Plugin.Ready) return false;
      var key = type.SlotsFrom ?? type;
      var now = Time.realtimeSinceStartup;
      if (!SlotCache.TryGetValue(key, out var check))
        SlotCache[key] = check = new SlotCheck { Until = -1f };
      if (now >= check.Until)
      {
        check.Free = FindFreeSlot(type, out _);
        check.Until = now + SlotCacheSeconds;
      }
      return check.Free;
    }

    /// <summary>
    /// Advances every run by one step per call. The copy of Runs.Values lets stages add or remove
    /// runs mid-loop. In Ready the steps go in order: check the inner portal once, top up its
    /// health, track players, count mobs (which may set Cleared), Finish on Cleared, then timeouts.
    /// An exception marks the run Failed and leaves its slot occupied.
    /// </summary>
    public static void Tick()
    {
      foreach (var run in new List<MineRun>(Runs.Values))
      {
        try
        {
          // Failed runs match no case and stay as they are until an admin reset.
          switch (run.Stage)
          {
            case Stage.Generating:
              Generate(run);
              break;
            case Stage.Ready:
              if (!run.PortalChecked) CheckInnerPortal(run);
              KeepSturdy(run);
              TrackPlayers(run);
              UpdateMobs(run);
              Finish(run);
              CheckTimeouts(run);
              break;
            // Closing still tracks players, so Inside and Returning empty out and cleared members
            // who leave are rewarded; TryReset waits for Returning to be empty.
            case Stage.Closing:
              TrackPlayers(run);
              TryReset(run);
              break;
            case Stage.Resetting:
              CompleteReset(run);
              break;
          }
        }
        catch (Exception e)
        {
          run.Stage = Stage.Failed;
          Plugin.Log.LogError($"{run.Name}: ошибка, попытка остановлена (место остаётся занятым): {e}");
        }
      }
    }

    /// <summary>
    /// Invokes the reflected zone-system method; it relies on Init having found it.
    /// </summary>
    private static bool IsZoneGenerated(Vector2s zone)
      => (bool)_isZoneGenerated.Invoke(ZoneSystem.instance, new object[] { zone });

    /// <summary>
    /// Builds the slot zone and turns it into a ready trial. Spawning is retried each tick until
    /// the zone reports generated or GenerateTimeout seconds pass since StartedAt. Then the entry
    /// is found (dungeon rooms for interior types, the location proxy otherwise), the inner portal
    /// is created, the area is populated and the portals are linked both ways. The state Restore
    /// needs is written to the origin before the stage becomes Ready.
    /// </summary>
    private static void Generate(MineRun run)
    {
      if (!IsZoneGenerated(run.Zone))
      {
        _spawnZone.Invoke(ZoneSystem.instance, new object[] { run.Zone, ZoneSystem.SpawnMode.Ghost, null });
        if (!IsZoneGenerated(run.Zone))
        {
          if (Time.time - run.StartedAt > Plugin.GenerateTimeout.Value)
          {
            Plugin.Log.LogError($"{run.Name}: зона не сгенерировалась за {Plugin.GenerateTimeout.Value} с.");
            Collapse(run, "зона не сгенерировалась");
          }
          return;
        }
        Plugin.Log.LogInfo($"{run.Name}: зона сгенерирована за {Time.time - run.StartedAt:0.0} с.");
      }

      Vector3 entry;
      Quaternion rot;
      var found = run.Type.Interior ? FindDungeonEntry(run, out entry, out rot) : FindAreaEntry(run, out entry, out rot);
      // A self-test stops here: it logs, populates and counts when an entry was found, then
      // collapses without creating any portal.
      if (run.SelfTest)
      {
        Plugin.Log.LogInfo($"Самопроверка: {run.Name} {(found ? $"— вход найден, портал встал бы в {entry}" : "— вход не найден")}.");
        if (found && run.Type.Interior) LogRooms(run);
        if (found)
        {
          Populate(run, entry);
          UpdateMobs(run);
        }
        Collapse(run, "самопроверка");
        return;
      }

      var origin = ZDOMan.instance.GetZDO(run.Origin);
      if (origin == null)
      {
        Collapse(run, "исходный портал исчез до готовности");
        return;
      }
      if (!found)
      {
        Collapse(run, "не найден вход");
        return;
      }
      // The inner portal gets the origin's tag, which Start built from the slot.
      var inner = CreateInnerPortal(run, entry, rot, origin.GetString(ZDOVars.s_tag, ""));
      if (inner == null)
      {
        Collapse(run, "не создан ответный портал");
        return;
      }
      Populate(run, entry);
      // Populated, Spawned and Center are saved before Ready so Restore can tell a finished build
      // (center and inner link present) from an interrupted one.
      origin.Set(PopulatedKey, run.Populated);
      origin.Set(SpawnedKey, WriteZdoIds(run.Spawned));
      origin.Set(CenterKey, run.Center);
      // Each portal is connected to the other; the origin's link to the inner ZDOID is what
      // Restore reads back.
      Connect(origin, inner.m_uid);
      Connect(inner, origin.m_uid);
      run.Inner = inner.m_uid;
      run.ReadyAt = run.LastPresence = Now();
      origin.Set(ReadyAtKey, run.ReadyAt);
      origin.Set(LastPresenceKey, run.LastPresence);
      run.Stage = Stage.Ready;
      // The portal was just placed at the computed entry, so CheckInnerPortal is marked done for
      // this run.
      run.PortalChecked = true;
      Plugin.Log.LogInfo($"{run.Name}: готово, ответный портал {inner.m_uid} в {entry}.");
    }

    // После перезапуска проверяет, стоит ли ответный портал у входа в подземелье, и переносит его при необходимости.
    private static void CheckInnerPortal(MineRun run)
    {
      // Marked first, so the check runs once per run even when it returns early.
      run.PortalChecked = true;
      if (!run.Type.Interior || run.Inner.IsNone()) return;
      var origin = ZDOMan.instance.GetZDO(run.Origin);
      var inner = ZDOMan.instance.GetZDO(run.Inner);
      // Recomputes the entry from the dungeon rooms; a portal within 2 m of it stays where it is.
      if (origin == null || inner == null || !FindDungeonEntry(run, out var pos, out var rot)) return;
      var distance = Vector3.Distance(inner.GetPosition(), pos);
      if (distance <= 2f) return;
      // The new portal is created and linked before the old one is destroyed, so the origin is not
      // left unlinked if creation fails.
      var moved = CreateInnerPortal(run, pos, rot, origin.GetString(ZDOVars.s_tag, ""));
      if (moved == null) return;
      Connect(origin, moved.m_uid);
      Connect(moved, origin.m_uid);
      Destroy(inner);
      run.Inner = moved.m_uid;
      // HasRelocation makes TrackPlayers teleport each peer in the area once to the new spot.
      run.HasRelocation = true;
      run.RelocatedPos = pos;
      run.RelocatedRot = rot;
      Plugin.Log.LogWarning($"{run.Name}: ответный портал стоял в {inner.GetPosition()}, в {distance:0} м от нужного места — перенесён в {pos} ({moved.m_uid}).");
    }

    /// <summary>
    /// Takes ownership, sets the portal link and forces a send so the new target goes out at once.
    /// </summary>
    private static void Connect(ZDO portal, ZDOID target)
    {
      portal.SetOwner(ZDOMan.GetSessionID());
      portal.SetConnection(ZDOExtraData.ConnectionType.Portal, target);
      ZDOMan.instance.ForceSendZDO(portal.m_uid);
    }

    /// <summary>
    /// Ownership is taken before DestroyZDO so the removal is made by this session.
    /// </summary>
    internal static void Destroy(ZDO zdo)
    {
      zdo.SetOwner(ZDOMan.GetSessionID());
      ZDOMan.instance.DestroyZDO(zdo);
    }

    /// <summary>
    /// Copies the ZDO list of one zone's sector from the reflected array. Callers may destroy
    /// objects while walking the copy; a zone outside the array or without a list gives an empty
    /// list.
    /// </summary>
    private static List<ZDO> ZoneObjects(Vector2s zone)
    {
      var sectors = (List<ZDO>[])_objectsBySector.GetValue(ZDOMan.instance);
      var index = ZoneSystem.SectorToIndex(zone).Sector;
      var list = index < sectors.Length ? sectors[index] : null;
      return list == null ? new List<ZDO>() : new List<ZDO>(list);
    }

    /// <summary>
    /// Collects objects that InArea accepts from the 3×3 zones around the slot; objects farther out
    /// are not seen even if they lie inside the area.
    /// </summary>
    private static List<ZDO> AreaObjects(MineRun run)
    {
      var result = new List<ZDO>();
      for (var dx = -1; dx <= 1; dx++)
      {
        for (var dy = -1; dy <= 1; dy++)
        {
          var zone = new Vector2s(run.Zone.x + dx, run.Zone.y + dy);
          result.AddRange(ZoneObjects(zone).Where(z => InArea(run, z.GetPosition())));
        }
      }
      return result;
    }

    /// <summary>
    /// For interior types, the point must be at or above InteriorMinY and inside the padded room
    /// bounds, or in the slot zone when there are no bounds. For surface types, it must be below
    /// InteriorMinY and within AreaRadius of the center horizontally. For example, center (100, 30,
    /// 200) with radius 40 and point (130, 35, 220) gives 36 m, which counts.
    /// </summary>
    private static bool InArea(MineRun run, Vector3 p)
    {
      if (run.Type.Interior)
      {
        if (p.y < InteriorMinY) return false;
        // Room bounds are loaded lazily once; RoomsTried prevents retries when no generator is
        // found.
        if (!run.RoomsTried) LoadRooms(run);
        if (!run.HasRoomBounds) return ZoneSystem.GetZone(p) == run.Zone;
        return p.x >= run.RoomMin.x && p.x <= run.RoomMax.x && p.z >= run.RoomMin.y && p.z <= run.RoomMax.y;
      }
      if (!run.HasCenter || p.y >= InteriorMinY) return false;
      var offset = new Vector2(p.x - run.Center.x, p.z - run.Center.z);
      return offset.magnitude <= run.Type.AreaRadius.Value;
    }

    /// <summary>
    /// Empty when the dungeon database is missing or does not know the hash.
    /// </summary>
    private static string RoomName(int hash)
    {
      var room = DungeonDB.instance != null ? DungeonDB.instance.GetRoom(hash) : null;
      return room == null ? "" : room.m_prefab.name;
    }

    // Удаляет внутри подземелий вокруг места всё, что осталось от прежних испытаний.
    private static void PurgeInteriorLeftovers(MineType type, Vector2s slot)
    {
      var removed = 0;
      var names = new List<string>();
      for (var dx = -1; dx <= 1; dx++)
      {
        for (var dy = -1; dy <= 1; dy++)
        {
          foreach (var zdo in ZoneObjects(new Vector2s(slot.x + dx, slot.y + dy)))
          {
            // Surface objects, players and tombstones are kept; everything else at interior height
            // in the 3×3 zones is destroyed.
            if (zdo.GetPosition().y < InteriorMinY || IsPlayer(zdo.GetPrefab()) || IsTombstone(zdo.GetPrefab())) continue;
            // Only generators (ZDOs with room data) and creatures are named in the log, but every
            // matching object is removed.
            if (zdo.GetByteArray(ZDOVars.s_roomData, out _) || KindOf(zdo.GetPrefab()) == PrefabKind.Creature)
              names.Add(PrefabName(zdo.GetPrefab()));
            Destroy(zdo);
            removed++;
          }
        }
      }
      if (removed > 0)
        Plugin.Log.LogWarning($"{type.Title} {slot}: перед постройкой удалены остатки прежних испытаний внутри подземелий — {removed} объектов" +
          (names.Count > 0 ? $" (генераторы и существа: {Summary(names)})" : "") + ".");
    }

    /// <summary>
    /// Matches a generator to the run's location by name. A leading DG_ is dropped and the rest
    /// must occur in the location name, ignoring case, so DG_Crypt gives Crypt, which matches a
    /// location named Crypt3.
    /// </summary>
    private static bool IsOwnGenerator(MineRun run, ZDO zdo)
    {
      var name = PrefabName(zdo.GetPrefab());
      var core = name.StartsWith("DG_") ? name.Substring(3) : name;
      return core.Length > 0 && run.Type.Location.Value.IndexOf(core, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    // Читает комнаты подземелья из roomData генератора и считает границы подземелья.
    private static ZDO LoadRooms(MineRun run)
    {
      // Set first, so InArea does not call this again even when no generator is found.
      run.RoomsTried = true;
      var generators = new List<ZDO>();
      for (var dx = -1; dx <= 1; dx++)
      {
        for (var dy = -1; dy <= 1; dy++)
        {
          // Generators are the ZDOs at interior height with roomData in the 3×3 zones around the
          // slot.
          generators.AddRange(ZoneObjects(new Vector2s(run.Zone.x + dx, run.Zone.y + dy))
            .Where(z => z.GetPosition().y >= InteriorMinY && z.GetByteArray(ZDOVars.s_roomData, out _)));
        }
      }
      // When the run's own generator is present, other generators that do not match the location
      // are destroyed, and the own one moves to the front so its rooms are read first.
      var own = generators.FirstOrDefault(z => IsOwnGenerator(run, z));
      if (own != null)
      {
        foreach (var zdo in generators.Where(z => z != own && !IsOwnGenerator(run, z)).ToList())
        {
          Plugin.Log.LogWarning($"{run.Name}: чужой генератор подземелья {PrefabName(zdo.GetPrefab())} {zdo.m_uid} в {Round(zdo.GetPosition())} удалён.");
          Destroy(zdo);
          generators.Remove(zdo);
        }
        generators.Remove(own);
        generators.Insert(0, own);
      }

      // The first generator whose roomData parses into at least one room wins; its rooms replace
      // run.Rooms and set the bounds.
      foreach (var generator in generators)
      {
        if (!generator.GetByteArray(ZDOVars.s_roomData, out var data)) continue;
        run.Rooms.Clear();
        using (var reader = new BinaryReader(new MemoryStream(data)))
        {
          var count = reader.ReadInt32();
          // Record size is inferred from the byte count: 4 bytes for the count, then count equal
          // records of at least 16 bytes (hash plus three position floats). For example, 2 rooms
          // in 68 bytes gives 32-byte records, and the extra 16 bytes of each are skipped.
          var size = count > 0 ? (data.Length - 4) / count : 0;
          if (size < 16 || 4 + size * count != data.Length)
          {
            Plugin.Log.LogError($"{run.Name}: неизвестный формат roomData ({data.Length} байт, комнат {count}).");
            continue;
          }
          for (var i = 0; i < count; i++)
          {
            var hash = reader.ReadInt32();
            var pos = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            reader.ReadBytes(size - 16);
            run.Rooms.Add(new KeyValuePair<int, Vector3>(hash, pos));
          }
        }
        if (run.Rooms.Count == 0) continue;
        // Bounds start at the generator's position so the entrance lies inside them, grow with
        // each room position, and are padded by RoomMargin on each side.
        var start = generator.GetPosition();
        var min = new Vector2(start.x, start.z);
        var max = min;
        foreach (var room in run.Rooms)
        {
          min = Vector2.Min(min, new Vector2(room.Value.x, room.Value.z));
          max = Vector2.Max(max, new Vector2(room.Value.x, room.Value.z));
        }
        run.RoomMin = min - Vector2.one * RoomMargin;
        run.RoomMax = max + Vector2.one * RoomMargin;
        run.HasRoomBounds = true;
        return generator;
      }
      return null;
    }

    /// <summary>
    /// Self-test helper: logs each room of the first generator in the slot zone with its name, size
    /// and flags, its offset from the generator and its rotation. A rotation quaternion is read
    /// after the position only for records of 32 bytes or more.
    /// </summary>
    private static void LogRooms(MineRun run)
    {
      foreach (var zdo in ZoneObjects(run.Zone))
      {
        if (zdo.GetPosition().y < InteriorMinY || !zdo.GetByteArray(ZDOVars.s_roomData, out var data)) continue;
        using (var reader = new BinaryReader(new MemoryStream(data)))
        {
          var count = reader.ReadInt32();
          var size = (data.Length - 4) / count;
          for (var i = 0; i < count; i++)
          {
            var hash = reader.ReadInt32();
            var pos = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            var rot = size >= 32
              ? new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle())
              : Quaternion.identity;
            if (size > 32) reader.ReadBytes(size - 32);
            if (size > 16 && size < 32) reader.ReadBytes(size - 16);
            var dbRoom = DungeonDB.instance.GetRoom(hash);
            var name = "?";
            if (dbRoom != null)
            {
              // The room prefab is loaded only to read its Room component and is released in
              // finally even if reading throws.
              dbRoom.m_prefab.Load();
              try
              {
                var room = dbRoom.RoomInPrefab;
                name = room == null
                  ? dbRoom.m_prefab.name
                  : $"{dbRoom.m_prefab.name} size {room.m_size} {(room.m_entrance ? "entrance " : "")}{(room.m_endCap ? "endcap " : "")}{(room.m_divider ? "divider" : "")}";
              }
              finally
              {
                dbRoom.m_prefab.Release();
              }
            }
            Plugin.Log.LogInfo($"{run.Name}: комната {i}: {name} в {Round(pos)} (от входа {pos - zdo.GetPosition()}), поворот {rot.eulerAngles.y:0}°.");
          }
          return;
        }
      }
    }

    /// <summary>
    /// Places the inner portal inside a generated dungeon. The generator position serves as the
    /// door and as the run center, and the portal stands EntryOffset metres from it toward the
    /// first room, EntryHeight up. Without room data it falls back to FindInteriorEntry.
    /// </summary>
    private static bool FindDungeonEntry(MineRun run, out Vector3 pos, out Quaternion rot)
    {
      pos = Vector3.zero;
      rot = Quaternion.identity;
      var generator = LoadRooms(run);
      if (generator == null)
      {
        if (FindInteriorEntry(run, out pos, out rot)) return true;
        Plugin.Log.LogError($"{run.Name}: не найден генератор подземелья (roomData выше {InteriorMinY} м).");
        return false;
      }
      var door = generator.GetPosition();
      var firstRoom = run.Rooms[0].Value;
      run.Door = door;
      run.Center = door;
      run.HasCenter = true;
      var dir = firstRoom - door;
      dir.y = 0f;
      // When the first room lies straight above or at the door, the generator's own forward
      // direction is used instead.
      dir = dir.sqrMagnitude > 0.01f ? dir.normalized : generator.GetRotation() * Vector3.forward;
      pos = door + dir * run.Type.EntryOffset.Value + Vector3.up * Plugin.EntryHeight.Value;
      rot = Quaternion.LookRotation(dir);
      var roomName = RoomName(run.Rooms[0].Key);
      // In this hall the floor is below the generator, so LairFloorOffset lowers the portal:
      // EntryHeight 0.5 puts it 1.1 m below the door height.
      if (roomName.IndexOf("bossroom_ENTRANCE", StringComparison.OrdinalIgnoreCase) >= 0)
      {
        pos = door + dir * run.Type.EntryOffset.Value + Vector3.up * (LairFloorOffset + Plugin.EntryHeight.Value);
        Plugin.Log.LogInfo($"{run.Name}: зал {roomName} — портал на полу зала в {run.Type.EntryOffset.Value:0} м от входа.");
      }
      var zonePos = ZoneSystem.GetZonePos(run.Zone);
      // reach is the largest distance from the zone center to a bound on either axis; above 32 m
      // it is only logged as leaving the zone.
      var reach = Mathf.Max(Mathf.Abs(run.RoomMin.x - zonePos.x), Mathf.Abs(run.RoomMax.x - zonePos.x),
        Mathf.Abs(run.RoomMin.y - zonePos.z), Mathf.Abs(run.RoomMax.y - zonePos.z));
      Plugin.Log.LogInfo($"{run.Name}: генератор {generator.m_uid} у входа {door}, комнат {run.Rooms.Count}, первая комната {firstRoom}; " +
        $"границы подземелья {run.RoomMin}–{run.RoomMax} (до {reach:0} м от центра зоны{(reach > 32f ? ", выходит за зону" : "")}).");
      return true;
    }

    /// <summary>
    /// For surface types, the location proxy in the slot zone gives the center. The portal stands
    /// EntryOffset metres from it toward the world origin and faces the center. For example, center
    /// (1000, 50, 0) with offset 20 puts the portal at (980, 50 + EntryHeight, 0).
    /// </summary>
    private static bool FindAreaEntry(MineRun run, out Vector3 pos, out Quaternion rot)
    {
      pos = Vector3.zero;
      rot = Quaternion.identity;
      var proxy = ZoneSystem.instance.m_locationProxyPrefab.name.GetStableHashCode();
      var proxyZdo = ZoneObjects(run.Zone).FirstOrDefault(z => z.GetPrefab() == proxy);
      if (proxyZdo == null)
      {
        Plugin.Log.LogError($"{run.Name}: не найден LocationProxy локации.");
        return false;
      }
      run.Center = proxyZdo.GetPosition();
      run.HasCenter = true;
      var toCenter = -new Vector3(run.Center.x, 0f, run.Center.z).normalized;
      pos = run.Center + toCenter * run.Type.EntryOffset.Value;
      pos.y = run.Center.y + Plugin.EntryHeight.Value;
      rot = Quaternion.LookRotation(-toCenter);
      // Terrain height is only logged for comparison; the portal height comes from the proxy.
      var height = WorldGenerator.instance.GetHeight(pos.x, pos.z);
      Plugin.Log.LogInfo($"{run.Name}: центр локации {run.Center}, портал в {pos} (высота рельефа по генератору {height:0.0}).");
      return true;
    }

    // Интерьер без генератора подземелья: вход ищется по двери (Teleport) в префабе локации.
    private static bool FindInteriorEntry(MineRun run, out Vector3 pos, out Quaternion rot)
    {
      pos = Vector3.zero;
      rot = Quaternion.identity;
      var name = run.Type.Location.Value;
      // The location is looked up by prefab name in the zone system's list; an invalid asset
      // reference ends the search with false.
      var location = ZoneSystem.instance.m_locations.FirstOrDefault(l => l != null && l.m_prefabName == name);
      if (location == null || !location.m_prefab.IsValid) return false;
      var bossName = run.Type.BossPrefab.Value.Trim();
      Vector3 door;
      float floor;
      // The asset is loaded only to read the door offset and is released in finally.
      location.m_prefab.Load();
      try
      {
        var asset = location.m_prefab.Asset;
        var loc = asset != null ? asset.GetComponent<Location>() : null;
        // Only locations that have an interior and no dungeon generator are handled here; others
        // return false.
        if (loc == null || !loc.m_hasInterior || loc.m_generator != null) return false;
        var interior = loc.m_interiorTransform != null ? loc.m_interiorTransform : asset.transform.Find("Interior");
        var teleport = interior != null ? interior.GetComponentsInChildren<Teleport>(true).FirstOrDefault() : null;
        if (teleport == null)
        {
          Plugin.Log.LogError($"{run.Name}: в интерьере локации {name} нет двери (Teleport).");
          return false;
        }
        var inverse = Quaternion.Inverse(asset.transform.rotation);
        // The door offset is taken in the location's own frame by undoing the asset root's
        // rotation, so the placed proxy's rotation can be applied to it below.
        door = inverse * (teleport.transform.position - asset.transform.position);
        floor = door.y;
        var boss = bossName == "" ? null : interior.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == bossName);
        // If the boss object in the interior stands lower than the door, its height is used as the
        // floor instead.
        if (boss != null) floor = Mathf.Min(floor, (inverse * (boss.position - asset.transform.position)).y);
      }
      finally
      {
        location.m_prefab.Release();
      }
      var proxyHash = ZoneSystem.instance.m_locationProxyPrefab.name.GetStableHashCode();
      var proxy = ZoneObjects(run.Zone).FirstOrDefault(z => z.GetPrefab() == proxyHash);
      if (proxy == null)
      {
        Plugin.Log.LogError($"{run.Name}: не найден LocationProxy локации {name}.");
        return false;
      }
      var locationRot = proxy.GetRotation();
      var doorPos = proxy.GetPosition() + locationRot * door;
      var zonePos = ZoneSystem.GetZonePos(run.Zone);
      // The center is the slot zone center raised to the door's height, and the portal is placed
      // from the door toward it.
      var center = new Vector3(zonePos.x, doorPos.y, zonePos.z);
      var dir = center - doorPos;
      dir.y = 0f;
      dir = dir.sqrMagnitude > 0.01f ? dir.normalized : locationRot * Vector3.forward;
      pos = doorPos + dir * run.Type.EntryOffset.Value;
      // Height is the proxy's y plus the local floor offset plus EntryHeight, not the door's world
      // height.
      pos.y = proxy.GetPosition().y + floor + Plugin.EntryHeight.Value;
      rot = Quaternion.LookRotation(dir);
      run.InteriorWithoutRooms = true;
      run.Door = doorPos;
      run.Center = center;
      run.HasCenter = true;
      Plugin.Log.LogInfo($"{run.Name}: интерьер без генератора — дверь {doorPos} (поворот локации {locationRot.eulerAngles.y:0}°), " +
        $"центр {center}, портал в {pos} (пол {floor:0.0} м над корнем).");
      return true;
    }

    /// <summary>
    /// Creates the configured portal prefab at the entry, tags it like the origin, marks it with
    /// InnerKey so ScanKeyPortals skips it, and gives it SturdyHealth. Returns null without
    /// creating anything when the prefab is missing or has no TeleportWorld.
    /// </summary>
    private static ZDO CreateInnerPortal(MineRun run, Vector3 pos, Quaternion rot, string tag)
    {
      var prefab = ZNetScene.instance.GetPrefab(Plugin.InnerPortalPrefab.Value);
      if (prefab == null || prefab.GetComponent<TeleportWorld>() == null)
      {
        Plugin.Log.LogError($"Префаб {Plugin.InnerPortalPrefab.Value} не найден или не портал.");
        return null;
      }
      var zdo = CreateObject(prefab, pos, rot);
      zdo.Set(ZDOVars.s_tag, tag);
      zdo.Set(InnerKey, 1);
      zdo.Set(ZDOVars.s_health, SturdyHealth);
      return zdo;
    }

    private static void KeepSturdy(MineRun run)
    {
      // With no inner portal, health falls back to SturdyHealth and nothing is written.
      var inner = run.Inner.IsNone() ? null : ZDOMan.instance.GetZDO(run.Inner);
      var health = inner != null ? inner.GetFloat(ZDOVars.s_health, -1f) : SturdyHealth;
      // Health is topped back up below half of SturdyHealth. Exactly zero is left alone; a missing
      // value reads −1 and is restored.
      if (inner != null && health != 0f && health < SturdyHealth / 2f) inner.Set(ZDOVars.s_health, SturdyHealth);
    }

    /// <summary>
    /// Looks up once a static Skip field on an optional type found by name and logs the result;
    /// later calls return the cached field or null.
    /// </summary>
    private static System.Reflection.FieldInfo EwpSkip
    {
      get
      {
        if (!_ewpChecked)
        {
          _ewpChecked = true;
          var type = AccessTools.TypeByName("ExpandWorld.Prefab.HandleCreated");
          _ewpSkip = type == null ? null : AccessTools.Field(type, "Skip");
          Plugin.Log.LogInfo(_ewpSkip != null
            ? "Expand World Prefabs найден: объекты испытаний не проходят его правила create."
            : "Expand World Prefabs не найден (или изменился) — флаг пропуска не используется.");
        }
        return _ewpSkip;
      }
    }

    /// <summary>
    /// Creates a bare ZDO for a prefab by name hash and sets its flags, prefab and rotation; no
    /// scene object is instantiated here. While CreateNewZDO runs, the optional Skip flag is set to
    /// true and then given back its earlier value.
    /// </summary>
    internal static ZDO CreateObject(GameObject prefab, Vector3 pos, Quaternion rot)
    {
      var view = prefab.GetComponent<ZNetView>();
      var hash = prefab.name.GetStableHashCode();
      ZDO zdo;
      var previous = EwpSkip?.GetValue(null);
      try
      {
        EwpSkip?.SetValue(null, true);
        zdo = ZDOMan.instance.CreateNewZDO(pos, hash);
      }
      finally
      {
        // The earlier value is restored only when one was read.
        if (previous != null) EwpSkip.SetValue(null, previous);
      }
      // Persistent, type and distant flags are copied from the prefab's ZNetView, which the prefab
      // must have.
      zdo.Persistent = view.m_persistent;
      zdo.Type = view.m_type;
      zdo.Distant = view.m_distant;
      zdo.SetPrefab(hash);
      zdo.SetRotation(rot);
      return zdo;
    }

    /// <summary>
    /// Decides whether a world key sent by a peer should be dropped. The peer's character position,
    /// or its reference position, is checked against each live non-test run and each recent clear.
    /// Returns true on the first match; the server's own session and unknown peers are not
    /// suppressed.
    /// </summary>
    internal static bool SuppressWorldKey(long sender, string key)
    {
      var peer = sender == ZDOMan.GetSessionID() ? null : ZNet.instance.GetPeer(sender);
      if (peer == null) return false;
      var player = peer.m_characterID.IsNone() ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
      var pos = player != null ? player.GetPosition() : peer.m_refPos;
      var now = Time.time;
      // Recent clears are pruned once WorldKeyGuard no longer guards their age.
      RecentClears.RemoveAll(c => !WorldKeyGuard.Guarding(false, now - c.At));
      foreach (var run in Runs.Values)
      {
        if (run.SelfTest) continue;
        // sinceClear is -1 for runs that were never cleared.
        var sinceClear = run.ClearedAt >= 0f ? now - run.ClearedAt : -1f;
        if (Drop(run.Type, run.Zone, run.Name, WorldKeyGuard.Guarding(run.Stage == Stage.Ready, sinceClear), key, peer, pos))
          return true;
      }
      foreach (var clear in RecentClears)
      {
        if (Drop(clear.Type, clear.Zone, clear.Name, true, key, peer, pos)) return true;
      }
      return false;
    }

    /// <summary>
    /// Leaves the decision to WorldKeyGuard.ShouldDrop, using the type's key list and whether the
    /// position lies in the slot's block, and logs each key dropped.
    /// </summary>
    private static bool Drop(MineType type, Vector2s zone, string name, bool guarding, string key, ZNetPeer peer, Vector3 p)
    {
      if (!WorldKeyGuard.ShouldDrop(key, type.SuppressWorldKeys.Value, true, guarding, Pool.InBlock(zone, p))) return false;
      Plugin.Log.LogInfo($"{name}: ключ мира «{key}» от {peer.m_playerName} не поставлен — победа в испытании мир не открывает.");
      return true;
    }

    /// <summary>
    /// Stamps the clear time and adds a RecentClears entry only for types that list world keys to
    /// suppress.
    /// </summary>
    private static void RememberClear(MineRun run)
    {
      run.ClearedAt = Time.time;
      if (run.Type.SuppressWorldKeys.Value.Trim() != "")
        RecentClears.Add(new ClearedRun { Type = run.Type, Zone = run.Zone, Name = run.Name, At = run.ClearedAt });
    }

    /// <summary>
    /// For each connected player it records new visitors, rewards cleared members who left the
    /// area, sends players to a relocated inner portal once, and keeps Inside and Returning up to
    /// date. A player who leaves the area but stays in the block is sent home on each tick until
    /// out of the block or ReturnTimeout passes. One who leaves the block at once is logged as gone
    /// through the portal or dead.
    /// </summary>
    private static void TrackPlayers(MineRun run)
    {
      foreach (var peer in ZNet.instance.GetPeers())
      {
        if (peer.m_characterID.IsNone()) continue;
        var player = ZDOMan.instance.GetZDO(peer.m_characterID);
        if (player == null) continue;
        var pos = player.GetPosition();
        var inBlock = Pool.InBlock(run.Zone, pos);
        var inArea = InArea(run, pos);
        var playerId = player.GetLong(ZDOVars.s_playerID, 0L);
        // Visitors holds player IDs, not peer IDs, and is saved to the origin only when a new one
        // is added.
        if (inArea && playerId != 0L && run.Visitors.Add(playerId))
          ZDOMan.instance.GetZDO(run.Origin)?.Set(VisitorsKey, WriteIds(run.Visitors));
        // Runs for every player outside the area once cleared; RewardOnExit itself skips
        // non-members and those already rewarded.
        if (run.Cleared && !inArea) RewardOnExit(run, playerId);
        if (inArea && run.HasRelocation && run.Relocated.Add(peer.m_uid))
        {
          var target = run.RelocatedPos + run.RelocatedRot * Vector3.forward * 1.5f + Vector3.up;
          ZRoutedRpc.instance.InvokeRoutedRPC(player.GetOwner(), peer.m_characterID, "RPC_TeleportTo", target, run.RelocatedRot, true);
          Plugin.Log.LogInfo($"{run.Name}: {peer.m_playerName} перенесён к новому месту ответного портала.");
        }

        if (inArea)
        {
          // Coming back into the area cancels a pending return.
          run.Returning.Remove(peer.m_uid);
          // Inside holds peer IDs; only the first tick of an entry gets past this and reaches the
          // messages below.
          if (!run.Inside.Add(peer.m_uid)) continue;
          MarkPresence(run, true);
          Plugin.Log.LogInfo($"{run.Name}: вошёл {peer.m_playerName}.");
          var reward = run.Type.RewardCount.Value > 1 ? $"получите {run.Type.RewardCount.Value} награды" : "получите награду";
          // A briefing is sent only while enemies are known and the run is ready and uncleared;
          // phased bosses get the phase count instead of the enemy count.
          if (!run.Cleared && run.LastMobs > 0 && run.Stage == Stage.Ready && BossChain(run.Type).Length != 0)
          {
            var phases = BossChain(run.Type).Length;
            Message(peer.m_uid, $"{run.Type.Title}. Победите {BossTitle(run.Type, true)} во всех {PhaseCount(phases)} обликах " +
              $"(уровень {PhaseOrdinal(phases)} — {run.Type.BossLevel.Value}) — {reward}.");
          }
          else if (!run.Cleared && run.LastMobs > 0 && run.Stage == Stage.Ready)
          {
            // The boss is mentioned only when its configured level is above 3 and a boss prefab is
            // set.
            var boss = run.Type.BossLevel.Value > 3 && run.Type.BossPrefab.Value != ""
              ? $" Босс уровня {run.Type.BossLevel.Value}."
              : "";
            Message(peer.m_uid, $"{run.Type.Title}. Врагов: {run.LastMobs}.{boss} Перебейте всех — {reward}.");
          }
          continue;
        }

        if (run.Inside.Remove(peer.m_uid))
        {
          if (!inBlock)
          {
            Plugin.Log.LogInfo($"{run.Name}: {peer.m_playerName} ушёл через портал или погиб.");
            continue;
          }
          // The deadline is ReturnTimeout seconds from leaving: leaving at 500 s means giving up
          // after 520 s.
          run.Returning[peer.m_uid] = Time.time + ReturnTimeout;
          Plugin.Log.LogInfo($"{run.Name}: {peer.m_playerName} вышел за пределы испытания, возвращаю к порталу.");
        }
        if (!run.Returning.TryGetValue(peer.m_uid, out var deadline)) continue;
        if (!inBlock)
        {
          run.Returning.Remove(peer.m_uid);
          Plugin.Log.LogInfo($"{run.Name}: {peer.m_playerName} возвращён, сейчас в {pos}.");
        }
        else if (Time.time > deadline)
        {
          run.Returning.Remove(peer.m_uid);
          Plugin.Log.LogWarning($"{run.Name}: не удалось вернуть {peer.m_playerName} за {ReturnTimeout} с, он остался в {pos}.");
        }
        else
        {
          ReturnHome(run, peer, player);
        }
      }
    }

    /// <summary>
    /// Teleports the player's character, through its owner, to 1.5 m in front of the origin portal
    /// and 1 m up, facing the portal's direction. Without a home the return is dropped with a
    /// warning.
    /// </summary>
    private static void ReturnHome(MineRun run, ZNetPeer peer, ZDO player)
    {
      if (!run.HasHome)
      {
        Plugin.Log.LogWarning($"{run.Name}: {peer.m_playerName} вышел, но точка возврата неизвестна.");
        run.Returning.Remove(peer.m_uid);
        return;
      }
      var rot = run.HomeRot;
      var target = run.Home + rot * Vector3.forward * 1.5f + Vector3.up;
      ZRoutedRpc.instance.InvokeRoutedRPC(player.GetOwner(), peer.m_characterID, "RPC_TeleportTo", target, rot, true);
    }

    /// <summary>
    /// Shows centered text on one peer's screen through a routed RPC.
    /// </summary>
    internal static void Message(long peerUid, string text)
      => ZRoutedRpc.instance.InvokeRoutedRPC(peerUid, "ShowMessage", (int)MessageHud.MessageType.Center, text);

    /// <summary>
    /// Parses comma-separated longs into the set, skipping blanks, unparsable parts and zeros:
    /// "12,,x,0,7" adds 12 and 7.
    /// </summary>
    private static void ReadIds(string text, HashSet<long> ids)
    {
      if (string.IsNullOrEmpty(text)) return;
      foreach (var part in text.Split(','))
      {
        if (long.TryParse(part, out var id) && id != 0L) ids.Add(id);
      }
    }

    /// <summary>
    /// Writes the inverse of ReadIds, in the set's enumeration order.
    /// </summary>
    private static string WriteIds(HashSet<long> ids) => string.Join(",", ids);

    /// <summary>
    /// Expects entries of the form UserID:ID as written by WriteZdoIds; malformed entries are
    /// ignored.
    /// </summary>
    private static void ReadZdoIds(string text, HashSet<ZDOID> ids)
    {
      if (string.IsNullOrEmpty(text)) return;
      foreach (var part in text.Split(','))
      {
        var pieces = part.Split(':');
        if (pieces.Length == 2 && long.TryParse(pieces[0], out var user) && uint.TryParse(pieces[1], out var id))
          ids.Add(new ZDOID(user, id));
      }
    }

    private static string WriteZdoIds(HashSet<ZDOID> ids)
      => string.Join(",", ids.Select(z => $"{z.UserID}:{z.ID}"));

    // Заменяет спавнеры локации созданными сразу мобами и ставит босса.
    private static void Populate(MineRun run, Vector3 entry)
    {
      // Listed prefabs are removed first, so they are neither counted nor replaced below.
      RemoveListed(run);
      var spawners = new List<KeyValuePair<ZDO, CreatureSpawner>>();
      // Only creature spawners inside the area are collected; nests are left alone.
      foreach (var zdo in AreaObjects(run))
      {
        if (KindOf(zdo.GetPrefab()) != PrefabKind.Spawner) continue;
        var spawner = ZNetScene.instance.GetPrefab(zdo.GetPrefab()).GetComponent<CreatureSpawner>();
        spawners.Add(new KeyValuePair<ZDO, CreatureSpawner>(zdo, spawner));
      }
      var created = 0;
      var skipped = 0;
      var levels = new int[8];
      var bossName = run.Type.BossPrefab.Value.Trim();
      var phased = BossChain(run.Type).Length != 0;
      // For phased bosses, a boss already standing is replaced with a fresh first-phase one;
      // otherwise the nearest existing boss is raised to BossLevel.
      var bossPlaced = bossName != "" && (phased ? ReplaceStandingBoss(run, bossName, entry) : PromoteExistingBoss(run, bossName));
      if (bossPlaced) created++;

      // ChooseSpawners yields the spawners that fire; each one fired creates one mob at its
      // position with a random yaw.
      foreach (var pair in ChooseSpawners(spawners))
      {
        var spawner = pair.Value;
        // Spawners with no creature, or whose global-key condition fails, are skipped.
        if (spawner.m_creaturePrefab == null || !GlobalKeysAllow(spawner))
        {
          skipped++;
          continue;
        }
        var pos = pair.Key.GetPosition();
        var isBoss = bossName != "" && spawner.m_creaturePrefab.name == bossName;
        // Once a boss is placed, further boss spawners are skipped, so only one boss is created
        // here.
        if (isBoss && bossPlaced)
        {
          skipped++;
          continue;
        }
        // The boss level comes from StartBossLevel; other mobs roll their level and are raised to
        // at least MinLevel.
        var level = isBoss ? StartBossLevel(run.Type) : RollLevel(spawner, run.Type.MinLevel.Value);
        if (isBoss)
        {
          bossPlaced = true;
          Plugin.Log.LogInfo($"{run.Name}: босс {bossName} уровня {level} на месте своего спавнера {Round(pos)}.");
        }
        var mob = CreateObject(spawner.m_creaturePrefab, pos, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        run.Spawned.Add(mob.m_uid);
        mob.Set(ZDOVars.s_level, level);
        if (spawner.m_setPatrolSpawnPoint)
        {
          mob.Set(ZDOVars.s_patrolPoint, pos);
          mob.Set(ZDOVars.s_patrol, true);
        }
        created++;
        // levels counts mobs per level, capped at index 7. Level 1 is logged as 0★, so two level-3
        // mobs show as "2★ — 2".
        levels[Mathf.Min(level, levels.Length - 1)]++;
      }
      // Every collected spawner is destroyed, skipped ones included, so none of them spawns more
      // creatures.
      foreach (var pair in spawners) Destroy(pair.Key);
      // When no boss came from the location or a spawner, SpawnBoss places one.
      if (!bossPlaced && SpawnBoss(run, entry)) created++;
      // Counts created creatures including the boss; UpdateMobs checks it together with Spawned to
      // decide whether the run was populated.
      run.Populated = created;
      var byLevel = string.Join(", ", Enumerable.Range(1, levels.Length - 1)
        .Where(l => levels[l] > 0)
        .Select(l => $"{l - 1}★ — {levels[l]}"));
      Plugin.Log.LogInfo($"{run.Name}: спавнеров {spawners.Count}, создано мобов {created} с боссом ({byLevel}), пропущено {skipped}; спавнеры удалены.");
    }

    /// <summary>
    /// Keeps the boss nearest the first room, or the door when there are no rooms, raises it to
    /// BossLevel (at least 1) and tracks it; any further copies are destroyed. Returns whether a
    /// boss was found.
    /// </summary>
    private static bool PromoteExistingBoss(MineRun run, string bossName)
    {
      var hash = bossName.GetStableHashCode();
      var found = false;
      var hall = run.Rooms.Count > 0 ? run.Rooms[0].Value : run.Door;
      foreach (var zdo in AreaObjects(run)
        .Where(z => z.GetPrefab() == hash)
        .OrderBy(z => new Vector2(z.GetPosition().x - hall.x, z.GetPosition().z - hall.z).magnitude))
      {
        if (found)
        {
          Destroy(zdo);
          Plugin.Log.LogWarning($"{run.Name}: лишний {bossName} {Round(zdo.GetPosition())} удалён.");
          continue;
        }
        var pos = zdo.GetPosition();
        // Upgrade recreates the ZDO, so the returned ID is the one tracked.
        var boss = Upgrade(zdo, Mathf.Max(run.Type.BossLevel.Value, 1));
        run.Spawned.Add(boss.m_uid);
        found = true;
        Plugin.Log.LogInfo($"{run.Name}: босс {bossName} подземелья {Round(pos)} поднят до уровня {run.Type.BossLevel.Value}.");
      }
      return found;
    }

    /// <summary>
    /// Phase prefab names parsed from the boss prefab and phase setting; an empty array means a
    /// single-phase boss.
    /// </summary>
    internal static string[] BossChain(MineType type)
      => BossPhases.Parse(type.BossPrefab.Value.Trim(), type.BossPhases.Value);

    /// <summary>
    /// Phased bosses start at level 1, and only the last phase is raised later by ApplyPhases;
    /// single bosses start at BossLevel.
    /// </summary>
    private static int StartBossLevel(MineType type)
      => BossChain(type).Length == 0 ? Mathf.Max(type.BossLevel.Value, 1) : 1;

    /// <summary>
    /// Destroys every area object whose prefab name matches RemovePrefabs and logs names and
    /// positions; an empty setting does nothing.
    /// </summary>
    private static void RemoveListed(MineRun run)
    {
      var patterns = run.Type.RemovePrefabs.Value;
      if (string.IsNullOrWhiteSpace(patterns)) return;
      var removed = new List<string>();
      foreach (var zdo in AreaObjects(run))
      {
        var name = PrefabName(zdo.GetPrefab());
        if (!BossPhases.MatchesAny(name, patterns)) continue;
        removed.Add($"{name} {Round(zdo.GetPosition())}");
        Destroy(zdo);
      }
      Plugin.Log.LogInfo($"{run.Name}: по RemovePrefabs удалено {removed.Count}" +
        (removed.Count > 0 ? ": " + string.Join(", ", removed) : "") + ".");
    }

    /// <summary>
    /// For phased bosses: uses the standing boss nearest the center as the spot, destroys every
    /// standing copy, and creates one at the starting level there. The spot becomes the phase
    /// position for later summons. Returns false and leaves the standing ones in place when none
    /// stand or the prefab is not a creature.
    /// </summary>
    private static bool ReplaceStandingBoss(MineRun run, string bossName, Vector3 entry)
    {
      var hash = bossName.GetStableHashCode();
      var standing = AreaObjects(run)
        .Where(z => z.GetPrefab() == hash)
        .OrderBy(z => new Vector2(z.GetPosition().x - run.Center.x, z.GetPosition().z - run.Center.z).magnitude)
        .ToList();
      if (standing.Count == 0)
      {
        Plugin.Log.LogWarning($"{run.Name}: в локации нет своего {bossName} — босс будет поставлен у центра.");
        return false;
      }
      var prefab = ZNetScene.instance.GetPrefab(hash);
      if (prefab == null || prefab.GetComponent<Character>() == null)
      {
        Plugin.Log.LogError($"{run.Name}: босс {bossName} не найден или не существо — без босса.");
        return false;
      }
      var pos = standing[0].GetPosition();
      var rot = standing[0].GetRotation();
      foreach (var zdo in standing) Destroy(zdo);
      var level = StartBossLevel(run.Type);
      var boss = CreateObject(prefab, pos, rot);
      boss.Set(ZDOVars.s_level, level);
      run.Spawned.Add(boss.m_uid);
      run.HasPhasePos = true;
      run.PhasePos = pos;
      Plugin.Log.LogInfo($"{run.Name}: стоявший в локации {bossName} ({standing.Count}) заменён своим уровня {level} в {Round(pos)}, " +
        $"в {Vector3.Distance(pos, entry):0} м от портала.");
      return true;
    }

    /// <summary>
    /// Places a boss when none came from the location. In a dungeon it goes in the largest ordinary
    /// room, facing the door and 0.5 m up. Otherwise it stands past the center on the line from the
    /// portal, at min(10, AreaRadius / 2) metres, facing back: radius 30 gives 10 m, radius 12
    /// gives 6 m.
    /// </summary>
    private static bool SpawnBoss(MineRun run, Vector3 entry)
    {
      var name = run.Type.BossPrefab.Value.Trim();
      if (name == "") return false;
      var prefab = ZNetScene.instance.GetPrefab(name);
      if (prefab == null || prefab.GetComponent<Character>() == null)
      {
        Plugin.Log.LogError($"{run.Name}: босс {name} не найден или не существо — без босса.");
        return false;
      }
      Vector3 pos;
      Vector3 look;
      string where;
      if (run.Type.Interior && !run.InteriorWithoutRooms)
      {
        if (!BossRoom(run, out pos))
        {
          Plugin.Log.LogError($"{run.Name}: не найдено подходящей комнаты для босса — без босса.");
          return false;
        }
        look = run.Door - pos;
        where = $"в комнате {pos} в {Vector3.Distance(pos, run.Door):0} м от входа";
        pos += Vector3.up * 0.5f;
      }
      else
      {
        var dir = run.Center - entry;
        dir.y = 0f;
        dir = dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.forward;
        pos = run.Center + dir * Mathf.Min(10f, run.Type.AreaRadius.Value * 0.5f) + Vector3.up;
        look = -dir;
        where = $"в {pos}, напротив портала";
      }
      look.y = 0f;
      var boss = CreateObject(prefab, pos, look.sqrMagnitude > 0.01f ? Quaternion.LookRotation(look) : Quaternion.identity);
      var level = StartBossLevel(run.Type);
      boss.Set(ZDOVars.s_level, level);
      run.Spawned.Add(boss.m_uid);
      run.HasPhasePos = true;
      run.PhasePos = pos;
      Plugin.Log.LogInfo($"{run.Name}: босс {name} уровня {level} {where}.");
      return true;
    }

    // Самая большая обычная комната подземелья; при равной площади — самая дальняя от входа.
    private static bool BossRoom(MineRun run, out Vector3 best)
    {
      best = Vector3.zero;
      var bestArea = 0f;
      var bestDistance = -1f;
      var areas = new Dictionary<int, float>();
      foreach (var room in run.Rooms)
      {
        if (!areas.TryGetValue(room.Key, out var area))
        {
          area = RoomArea(room.Key);
          areas[room.Key] = area;
        }
        var distance = Vector3.Distance(room.Value, run.Door);
        // Areas are cached per room hash. A room wins with a larger area, or with an equal area
        // when it is farther from the door; rooms with zero area never win.
        if (area > bestArea || area > 0f && Mathf.Approximately(area, bestArea) && distance > bestDistance)
        {
          best = room.Value;
          bestArea = area;
          bestDistance = distance;
        }
      }
      // False when no room has a positive area, and SpawnBoss then places no boss.
      return bestArea > 0f;
    }

    /// <summary>
    /// Floor area from the room's x and z size; entrances, end caps, dividers and unknown hashes
    /// give 0.
    /// </summary>
    private static float RoomArea(int hash)
    {
      var data = DungeonDB.instance.GetRoom(hash);
      if (data == null) return 0f;
      data.m_prefab.Load();
      try
      {
        var room = data.RoomInPrefab;
        if (room == null || room.m_entrance || room.m_endCap || room.m_divider) return 0f;
        return room.m_size.x * room.m_size.z;
      }
      finally
      {
        data.m_prefab.Release();
      }
    }

    // Спавнеры без группы срабатывают все; из группы соседних выбирается не больше m_maxGroupSpawned по весу.
    private static IEnumerable<KeyValuePair<ZDO, CreatureSpawner>> ChooseSpawners(List<KeyValuePair<ZDO, CreatureSpawner>> spawners)
    {
      var grouped = new HashSet<int>();
      // Grouped spawners are clustered by flood fill: from an unvisited spawner, others with the
      // same group ID join when they are within the larger of their two radii from any member
      // already in the group.
      for (var i = 0; i < spawners.Count; i++)
      {
        var spawner = spawners[i].Value;
        if (spawner.m_spawnGroupID == 0)
        {
          yield return spawners[i];
          continue;
        }
        if (grouped.Contains(i)) continue;
        var group = new List<int> { i };
        grouped.Add(i);
        for (var g = 0; g < group.Count; g++)
        {
          var member = spawners[group[g]];
          for (var j = 0; j < spawners.Count; j++)
          {
            var other = spawners[j];
            if (grouped.Contains(j) || other.Value.m_spawnGroupID != spawner.m_spawnGroupID) continue;
            var radius = Mathf.Max(member.Value.m_spawnGroupRadius, other.Value.m_spawnGroupRadius);
            if (Vector3.Distance(member.Key.GetPosition(), other.Key.GetPosition()) > radius) continue;
            grouped.Add(j);
            group.Add(j);
          }
        }
        // Up to m_maxGroupSpawned members (at least 1) are drawn by weight without repeats, with
        // weights below 0.01 counted as 0.01. Weights 1 and 3 give the second a 75% chance on the
        // first draw.
        var max = Mathf.Max(1, spawner.m_maxGroupSpawned);
        var pool = new List<int>(group);
        for (var n = 0; n < max && pool.Count > 0; n++)
        {
          var total = pool.Sum(k => Mathf.Max(0.01f, spawners[k].Value.m_spawnerWeight));
          var roll = UnityEngine.Random.Range(0f, total);
          // pick defaults to the last member, which covers a roll left just above zero by
          // rounding.
          var pick = pool[pool.Count - 1];
          foreach (var k in pool)
          {
            roll -= Mathf.Max(0.01f, spawners[k].Value.m_spawnerWeight);
            if (roll <= 0f)
            {
              pick = k;
              break;
            }
          }
          pool.Remove(pick);
          yield return spawners[pick];
        }
      }
    }

    /// <summary>
    /// A set blocking key prevents spawning and a required key must be set; empty strings mean no
    /// condition.
    /// </summary>
    private static bool GlobalKeysAllow(CreatureSpawner spawner)
    {
      if (spawner.m_blockingGlobalKey != "" && ZoneSystem.instance.GetGlobalKey(spawner.m_blockingGlobalKey)) return false;
      return spawner.m_requiredGlobalKey == "" || ZoneSystem.instance.GetGlobalKey(spawner.m_requiredGlobalKey);
    }

    /// <summary>
    /// Starts at the spawner's minimum and adds a level while a 0–100 roll is at most
    /// m_levelupChance, up to m_maxLevel, then lifts the result to minLevel. Min 1, max 3 and
    /// chance 10 reach level 3 about 1% of the time.
    /// </summary>
    private static int RollLevel(CreatureSpawner spawner, int minLevel)
    {
      var level = spawner.m_minLevel;
      if (spawner.m_maxLevel > 1)
      {
        while (level < spawner.m_maxLevel && UnityEngine.Random.Range(0f, 100f) <= spawner.m_levelupChance) level++;
      }
      return Mathf.Max(level, minLevel);
    }

    private static void UpdateMobs(MineRun run)
    {
      var mobs = 0;
      var spawners = 0;
      var upgraded = new List<string>();
      var alive = new List<ZDO>();
      var chain = BossChain(run.Type);
      // Scans the area once. Spawners and nests are counted apart and tamed creatures ignored. Any
      // other creature below MinLevel is recreated at MinLevel, unless this is a self-test or
      // BossPhases.KeepsLevel keeps its level.
      foreach (var zdo in AreaObjects(run))
      {
        var kind = KindOf(zdo.GetPrefab());
        if (kind == PrefabKind.Spawner || kind == PrefabKind.Nest)
        {
          spawners++;
          continue;
        }
        if (kind != PrefabKind.Creature || zdo.GetBool(ZDOVars.s_tamed)) continue;
        mobs++;
        alive.Add(zdo);
        if (zdo.GetInt(ZDOVars.s_level, 1) >= run.Type.MinLevel.Value || run.SelfTest
            || BossPhases.KeepsLevel(PrefabName(zdo.GetPrefab()), chain, run.Type.NoStarPrefabs.Value))
          continue;
        upgraded.Add(PrefabName(zdo.GetPrefab()));
        var raised = Upgrade(zdo, run.Type.MinLevel.Value);
        // Upgrade gives a new ZDOID, so a tracked creature's old ID is swapped for it and saved.
        if (!run.Spawned.Remove(zdo.m_uid)) continue;
        run.Spawned.Add(raised.m_uid);
        ZDOMan.instance.GetZDO(run.Origin)?.Set(SpawnedKey, WriteZdoIds(run.Spawned));
      }
      if (upgraded.Count > 0)
        Plugin.Log.LogInfo($"{run.Name}: пересозданы со звездой ({upgraded.Count}): {Summary(upgraded)}.");

      // A change resets the stall timer. When the count drops, players inside get an enemies-left
      // message at most every HintSeconds, for counts of 10 or fewer and for multiples of 10, such
      // as 40, 30, 9 and 8.
      if (mobs != run.LastMobs || spawners != run.LastSpawners)
      {
        var fewer = run.LastMobs > 0 && mobs < run.LastMobs;
        run.LastMobs = mobs;
        run.LastSpawners = spawners;
        run.MobsChangedAt = Time.time;
        run.StallReported = false;
        Plugin.Log.LogInfo($"{run.Name}: существ {mobs}, спавнеров и гнёзд {spawners}, игроков внутри {run.Inside.Count}.");
        if (fewer && mobs > 0 && !run.Cleared && (mobs <= 10 || mobs % 10 == 0) && Time.time - run.LastHintAt >= HintSeconds)
        {
          run.LastHintAt = Time.time;
          foreach (var uid in run.Inside) Message(uid, $"Осталось врагов: {mobs}.");
        }
      }
      else if (mobs > 0 && !run.Cleared && !run.StallReported && run.Inside.Count > 0 && run.Stage == Stage.Ready
               && Time.time - run.MobsChangedAt >= StallSeconds)
      {
        ReportStall(run, alive);
      }

      // Phased bosses decide clearing through ApplyPhases, not through the counts below.
      if (chain.Length != 0)
      {
        ApplyPhases(run, chain, alive);
        return;
      }
      // Clearing is checked only for a ready, populated, non-test run that is not yet cleared.
      if (run.Cleared || (run.Populated <= 0 && run.Spawned.Count == 0) || run.SelfTest || run.Stage != Stage.Ready) return;
      if (run.Type.Interior)
      {
        // Interior runs clear when no spawners or nests remain and either no creatures are left or
        // every tracked spawned creature is gone.
        var gone = run.Spawned.Count > 0 && run.Spawned.All(id => ZDOMan.instance.GetZDO(id) == null);
        if (spawners == 0 && (mobs == 0 || gone)) OnCleared(run);
        return;
      }
      // Surface runs clear when none of the tracked spawned ZDOs exist; if nothing was tracked,
      // they clear when no boss prefab remains in the area.
      var left = run.Spawned.Count(id => ZDOMan.instance.GetZDO(id) != null);
      if (run.Spawned.Count == 0)
      {
        var boss = run.Type.BossPrefab.Value.Trim().GetStableHashCode();
        left = AreaObjects(run).Count(z => z.GetPrefab() == boss);
      }
      if (left == 0) OnCleared(run);
    }

    // Следит за фазами многофазного босса: запоминает пройденные, поднимает уровень последней, вызывает пропавшую.
    private static void ApplyPhases(MineRun run, string[] chain, List<ZDO> creatures)
    {
      var present = new List<KeyValuePair<string, int>>();
      ZDO current = null;
      var currentIndex = -1;
      // current becomes the present creature with the highest phase index; present lists each
      // phase creature with its level for BossPhases.Step.
      foreach (var zdo in creatures)
      {
        var name = PrefabName(zdo.GetPrefab());
        var index = BossPhases.IndexOf(chain, name);
        if (index < 0) continue;
        present.Add(new KeyValuePair<string, int>(name, zdo.GetInt(ZDOVars.s_level, 1)));
        if (index > currentIndex)
        {
          currentIndex = index;
          current = zdo;
        }
      }
      var active = run.Stage == Stage.Ready && !run.Cleared && !run.SelfTest;
      // NoPhaseSince holds the time since no phase creature has been seen; missing is how long
      // that has lasted, and it feeds the gap check in Step.
      if (current != null) run.NoPhaseSince = -1f;
      else if (run.NoPhaseSince < 0f) run.NoPhaseSince = Time.time;
      var missing = current == null ? Time.time - run.NoPhaseSince : 0f;
      var finalLevel = Mathf.Max(run.Type.BossLevel.Value, 1);
      // Step is called even when the run is inactive, but nothing it returns is applied then.
      var step = BossPhases.Step(chain, run.PhaseSeen, present, finalLevel, missing, run.Type.PhaseGapSeconds.Value, active);
      if (!active) return;

      var origin = ZDOMan.instance.GetZDO(run.Origin);
      var changed = false;
      if (current != null)
      {
        run.HasPhasePos = true;
        run.PhasePos = current.GetPosition();
        // The phase position is saved only after it moves more than 2 m from the stored one.
        if (origin != null && (!origin.GetVec3(PhasePosKey, out var saved) || Vector3.Distance(saved, run.PhasePos) > 2f))
          origin.Set(PhasePosKey, run.PhasePos);
      }

      if (step.Seen > run.PhaseSeen)
      {
        var previous = run.PhaseSeen;
        run.PhaseSeen = step.Seen;
        origin?.Set(PhaseKey, run.PhaseSeen);
        // The creature of the newly seen phase is added to Spawned if it is not there yet.
        if (current != null && currentIndex == step.Seen && run.Spawned.Add(current.m_uid)) changed = true;
        Plugin.Log.LogInfo($"{run.Name}: фаза босса {step.Seen + 1} из {chain.Length} — {chain[step.Seen]}" +
          (current != null ? $" ур.{current.GetInt(ZDOVars.s_level, 1)} {Round(current.GetPosition())}" : "") + ".");
        // The form-change message is skipped for the first phase seen, where previous is -1.
        if (previous >= 0)
        {
          foreach (var uid in run.Inside)
            Message(uid, $"{BossTitle(run.Type, false)} меняет облик (фаза {step.Seen + 1} из {chain.Length}).");
        }
      }

      // Each last-phase creature below the final level is recreated at that level and its tracked
      // ID replaced.
      if (step.RaiseFinal)
      {
        var last = chain[chain.Length - 1];
        foreach (var zdo in creatures)
        {
          if (PrefabName(zdo.GetPrefab()) != last || zdo.GetInt(ZDOVars.s_level, 1) >= finalLevel) continue;
          var oldId = zdo.m_uid;
          var raised = Upgrade(zdo, finalLevel);
          run.Spawned.Remove(oldId);
          run.Spawned.Add(raised.m_uid);
          changed = true;
          Plugin.Log.LogInfo($"{run.Name}: последняя фаза {last} поднята до уровня {finalLevel} ({oldId} → {raised.m_uid}).");
        }
      }

      // A phase Step asks to summon is created at the last phase position (or the center) at the
      // given level and becomes the seen phase. An invalid prefab only restarts the gap timer.
      if (step.SpawnNext >= 0)
      {
        var next = chain[step.SpawnNext];
        var prefab = ZNetScene.instance.GetPrefab(next);
        if (prefab == null || prefab.GetComponent<Character>() == null)
        {
          run.NoPhaseSince = Time.time;
          Plugin.Log.LogError($"{run.Name}: фаза {next} не найдена или не существо — проверьте BossPhases.");
        }
        else
        {
          var pos = run.HasPhasePos ? run.PhasePos : run.Center;
          var spawned = CreateObject(prefab, pos, Quaternion.identity);
          spawned.Set(ZDOVars.s_level, step.SpawnLevel);
          run.Spawned.Add(spawned.m_uid);
          changed = true;
          run.PhaseSeen = step.SpawnNext;
          origin?.Set(PhaseKey, run.PhaseSeen);
          run.NoPhaseSince = -1f;
          Plugin.Log.LogWarning($"{run.Name}: фаза {next} не появилась за {run.Type.PhaseGapSeconds.Value:0} с — вызвана сервером " +
            $"уровня {step.SpawnLevel} в {Round(pos)} (фаза {step.SpawnNext + 1} из {chain.Length}).");
          foreach (var uid in run.Inside)
            Message(uid, $"{BossTitle(run.Type, false)} меняет облик (фаза {step.SpawnNext + 1} из {chain.Length}).");
        }
      }

      // Spawned is saved once, after all changes of this call.
      if (changed) origin?.Set(SpawnedKey, WriteZdoIds(run.Spawned));
      if (step.Cleared)
      {
        Plugin.Log.LogInfo($"{run.Name}: последняя фаза {chain[chain.Length - 1]} повержена.");
        OnCleared(run);
      }
    }

    /// <summary>
    /// Boss name for messages: a boss prefab starting with FrozenKing gets its own name, others a
    /// generic word, each in accusative or nominative form.
    /// </summary>
    internal static string BossTitle(MineType type, bool accusative)
    {
      if (type.BossPrefab.Value.Trim().StartsWith("FrozenKing", StringComparison.Ordinal))
        return accusative ? "Келла" : "Келл";
      return accusative ? "босса" : "Босс";
    }

    /// <summary>
    /// Counts 2–4 as words in the form the briefing needs; other counts as digits.
    /// </summary>
    internal static string PhaseCount(int n) => n switch
    {
      4 => "четырёх",
      3 => "трёх",
      2 => "двух",
      _ => n.ToString()
    };

    /// <summary>
    /// Ordinal of the phase whose level the briefing names; counts outside 2–4 fall back to the
    /// word for last.
    /// </summary>
    internal static string PhaseOrdinal(int n) => n switch
    {
      4 => "четвёртого",
      3 => "третьего",
      2 => "второго",
      _ => "последнего"
    };

    // Враги долго не убывают: пишет в лог, где они, и подсказывает игрокам направление к ближайшему.
    private static void ReportStall(MineRun run, List<ZDO> alive)
    {
      // Set before the empty check, so a stall is reported once until the count changes again.
      run.StallReported = true;
      if (alive.Count == 0) return;
      var origin = run.HasCenter ? run.Center : Vector3.zero;
      // The log lists up to 20 creatures, each with its distance from the run center.
      var list = string.Join("; ", alive.Take(20).Select(z =>
        $"{PrefabName(z.GetPrefab())} ур.{z.GetInt(ZDOVars.s_level, 1)} {Round(z.GetPosition())} " +
        $"({Vector3.Distance(z.GetPosition(), origin):0} м от {(run.Type.Interior ? "входа" : "центра")})"));
      Plugin.Log.LogInfo($"{run.Name}: врагов {alive.Count} без изменений {StallSeconds:0} с: {list}{(alive.Count > 20 ? "; …" : "")}.");
      foreach (var peer in ZNet.instance.GetPeers())
      {
        if (!run.Inside.Contains(peer.m_uid)) continue;
        var player = ZDOMan.instance.GetZDO(peer.m_characterID);
        if (player == null) continue;
        var pos = player.GetPosition();
        // Each player inside gets the horizontal distance and compass direction to the nearest
        // creature, plus a height note when it is more than 3 m above or below.
        var delta = alive.OrderBy(z => Vector3.Distance(z.GetPosition(), pos)).First().GetPosition() - pos;
        var distance = new Vector2(delta.x, delta.z).magnitude;
        var height = delta.y > 3f ? $", на {delta.y:0} м выше" : delta.y < -3f ? $", на {-delta.y:0} м ниже" : "";
        Message(peer.m_uid, $"Осталось врагов: {alive.Count}. Ближайший — {distance:0} м {Direction(delta)}{height}.");
      }
    }

    /// <summary>
    /// Maps a horizontal vector to one of eight directions, with +z as north and +x as east, by
    /// rounding the atan2(x, z) bearing to 45° steps. (1, 0, 1) is 45°, index 1, north-east; (-1,
    /// 0, 0) is 270°, index 6, west.
    /// </summary>
    private static string Direction(Vector3 d)
    {
      var names = new[] { "к северу", "к северо-востоку", "к востоку", "к юго-востоку", "к югу", "к юго-западу", "к западу", "к северо-западу" };
      var index = Mathf.RoundToInt((Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg + 360f) % 360f / 45f) % 8;
      return names[index];
    }

    /// <summary>
    /// Whole-number coordinates for logs.
    /// </summary>
    private static string Round(Vector3 p) => $"({p.x:0}; {p.y:0}; {p.z:0})";

    /// <summary>
    /// Falls back to the hash as text when the prefab is unknown.
    /// </summary>
    private static string PrefabName(int hash)
    {
      var prefab = ZNetScene.instance.GetPrefab(hash);
      return prefab != null ? prefab.name : hash.ToString();
    }

    /// <summary>
    /// Groups equal names, so A, A, B becomes "A ×2, B".
    /// </summary>
    private static string Summary(List<string> names)
      => string.Join(", ", names.GroupBy(n => n).Select(g => g.Count() > 1 ? $"{g.Key} ×{g.Count()}" : g.Key));

    // Пересоздаёт существо с нужным уровнем: уровень живого объекта сам не обновляется.
    private static ZDO Upgrade(ZDO zdo, int level)
    {
      // The copy keeps prefab, position and rotation but gets a new ZDOID and none of the
      // original's other stored values; callers that track the old ID switch to the returned one.
      var copy = CreateObject(ZNetScene.instance.GetPrefab(zdo.GetPrefab()), zdo.GetPosition(), zdo.GetRotation());
      copy.Set(ZDOVars.s_level, level);
      Destroy(zdo);
      return copy;
    }

    /// <summary>
    /// Classifies by component and caches the result: CreatureSpawner first, then SpawnArea as a
    /// nest, then a non-player Character as a creature, otherwise Other.
    /// </summary>
    private static PrefabKind KindOf(int hash)
    {
      if (Kinds.TryGetValue(hash, out var kind)) return kind;
      var prefab = ZNetScene.instance.GetPrefab(hash);
      kind = PrefabKind.Other;
      if (prefab != null)
      {
        if (prefab.GetComponent<CreatureSpawner>() != null) kind = PrefabKind.Spawner;
        else if (prefab.GetComponent<SpawnArea>() != null) kind = PrefabKind.Nest;
        else if (prefab.GetComponent<Character>() != null && prefab.GetComponent<Player>() == null) kind = PrefabKind.Creature;
      }
      Kinds[hash] = kind;
      return kind;
    }

    /// <summary>
    /// Marks the run cleared and remembers the clear for world-key suppression. Members become all
    /// recorded visitors plus each player now inside or returning, and those players are told to go
    /// back through the portal. State is saved before the chronicle is written.
    /// </summary>
    private static void OnCleared(MineRun run)
    {
      run.Cleared = true;
      RememberClear(run);
      run.Members.UnionWith(run.Visitors);
      foreach (var peer in ZNet.instance.GetPeers())
      {
        if (!run.Inside.Contains(peer.m_uid) && !run.Returning.ContainsKey(peer.m_uid)) continue;
        // Players without a character or with player ID 0 are messaged but not added.
        var playerId = ZDOMan.instance.GetZDO(peer.m_characterID)?.GetLong(ZDOVars.s_playerID, 0L) ?? 0L;
        if (playerId != 0L) run.Members.Add(playerId);
        Message(peer.m_uid, $"{run.Type.Title}: зачищено! Возвращайтесь через портал — награда ждёт.");
      }
      SaveState(run);
      Plugin.Log.LogInfo($"{run.Name}: зачищено, участников {run.Members.Count}: {string.Join(", ", run.Members)}.");
      WriteChronicle(run);
    }

    /// <summary>
    /// Appends a victory entry with the members and their current names (empty for members not
    /// online) to the world's chronicle file. A failure there is logged and does not stop the deed
    /// publish below.
    /// </summary>
    private static void WriteChronicle(MineRun run)
    {
      var names = new Dictionary<long, string>();
      try
      {
        foreach (var peer in ZNet.instance.GetPeers())
        {
          var zdo = peer.m_characterID.IsNone() ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
          var id = zdo?.GetLong(ZDOVars.s_playerID, 0L) ?? 0L;
          if (id != 0L) names[id] = peer.m_playerName;
        }
        var entry = new ChronicleEntry
        {
          Time = ZNet.instance.GetTimeSeconds(),
          Date = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
          Kind = "trial",
          Id = run.Type.Id,
          Result = "victory",
          Players = run.Members.Select(id => new ChroniclePlayer(id, names.TryGetValue(id, out var name) ? name : "")).ToList()
        };
        ChronicleFile.Append(ChronicleFile.PathFor(Paths.ConfigPath, ZNet.instance.GetWorldName()), entry);
      }
      catch (Exception e)
      {
        Plugin.Log.LogError($"{run.Name}: ошибка записи в летопись: {e}");
      }
      // Only known trial ids have a tier; elder_plus maps like elder to 2, and ids without a tier
      // are not published.
      var tier = TrialTier(run.Type.Id);
      if (tier <= 0) return;
      var ids = run.Members.ToArray();
      DeedBus.Publish("trial", run.Type.Id, tier, "victory", ids,
        ids.Select(id => names.TryGetValue(id, out var name) ? name : "").ToArray(),
        m => Plugin.Log.LogWarning(m));
    }

    /// <summary>
    /// The _plus suffix is removed before matching; null or unknown ids give 0.
    /// </summary>
    private static int TrialTier(string id) => (id ?? "").Replace("_plus", "") switch
    {
      "eikthyr" => 1,
      "elder" => 2,
      "bonemass" => 3,
      "moder" => 4,
      "yagluth" => 5,
      "queen" => 6,
      "fader" => 7,
      "kell" => 8,
      _ => 0
    };

    /// <summary>
    /// Rewards a cleared member once on leaving the area; ID 0, non-members and players already
    /// rewarded are skipped.
    /// </summary>
    private static void RewardOnExit(MineRun run, long playerId)
    {
      if (playerId == 0L || !run.Members.Contains(playerId) || run.Rewarded.Contains(playerId)) return;
      Reward(run, playerId);
    }

    /// <summary>
    /// Marks the player rewarded and saves before anything is queued, so queue failures are not
    /// retried later. Then it queues RewardCount items (at least one), each picked from the pool
    /// RewardPick gives for that index while avoiding items already given, followed by every bonus
    /// item.
    /// </summary>
    private static void Reward(MineRun run, long playerId)
    {
      var pool = RewardPick.Parse(run.Type.RewardPool.Value);
      var pool2 = RewardPick.Parse(run.Type.RewardPool2.Value);
      run.Rewarded.Add(playerId);
      SaveState(run);
      if (pool.Length == 0)
      {
        Plugin.Log.LogWarning($"{run.Name}: награда игроку {playerId} не выдана — список RewardPool пуст.");
        return;
      }
      var enqueue = RewardApi();
      if (enqueue == null)
      {
        Plugin.Log.LogError($"{run.Name}: награда игроку {playerId} не выдана — нет Event Rewards 0.5.19+ (ExternalRewards.Enqueue).");
        return;
      }
      // Each item gets a key built from type id, origin ZDOID and index: type:123:45 for the
      // first, type:123:45/2 for the second.
      for (var i = 1; i <= Math.Max(1, run.Type.RewardCount.Value); i++)
      {
        var item = RewardPick.Pick(RewardPick.PoolFor(i, pool, pool2), run.Given, Rng, out var exhausted);
        var key = $"{run.Type.Id}:{run.Origin.UserID}:{run.Origin.ID}" + (i > 1 ? $"/{i}" : "");
        var error = (string)enqueue.Invoke(null, new object[] { playerId, item, key });
        if (error != null)
        {
          Plugin.Log.LogError($"{run.Name}: награда {item} игроку {playerId} не выдана: {error}.");
          continue;
        }
        // Given is updated and saved only after a successful enqueue.
        run.Given.Add(RewardPick.ItemKey(item));
        ZDOMan.instance.GetZDO(run.Origin)?.Set(GivenKey, string.Join(",", run.Given));
        Plugin.Log.LogInfo($"{run.Name}: игроку {playerId} поставлена награда {item} ({key}){(exhausted ? "; неповторяющиеся закончились" : "")}.");
      }
      var bonus = RewardPick.Parse(run.Type.BonusRewards.Value);
      for (var i = 0; i < bonus.Length; i++)
      {
        var key = $"{run.Type.Id}:{run.Origin.UserID}:{run.Origin.ID}/bonus{i + 1}";
        var error = (string)enqueue.Invoke(null, new object[] { playerId, bonus[i], key });
        if (error != null)
          Plugin.Log.LogError($"{run.Name}: доп. награда {bonus[i]} игроку {playerId} не выдана: {error}.");
        else
          Plugin.Log.LogInfo($"{run.Name}: игроку {playerId} поставлена доп. награда {bonus[i]} ({key}).");
      }
    }

    /// <summary>
    /// Finds an external reward queue method by type name and exact signature once; null when it is
    /// absent.
    /// </summary>
    private static System.Reflection.MethodInfo RewardApi()
    {
      if (!_rewardApiChecked)
      {
        _rewardApiChecked = true;
        var type = AccessTools.TypeByName("EventRewards.ExternalRewards");
        _enqueueReward = type == null ? null : AccessTools.Method(type, "Enqueue", new[] { typeof(long), typeof(string), typeof(string) });
      }
      return _enqueueReward;
    }

    /// <summary>
    /// Once cleared and nobody is inside or returning, rewards each member not yet rewarded,
    /// destroys both portals and moves the run to Closing.
    /// </summary>
    private static void Finish(MineRun run)
    {
      if (!run.Cleared || run.Inside.Count > 0 || run.Returning.Count > 0) return;
      foreach (var id in run.Members.Where(id => !run.Rewarded.Contains(id)).ToList()) Reward(run, id);
      var inner = ZDOMan.instance.GetZDO(run.Inner);
      if (inner != null) Destroy(inner);
      var origin = ZDOMan.instance.GetZDO(run.Origin);
      if (origin != null) Destroy(origin);
      run.Stage = Stage.Closing;
      Plugin.Log.LogInfo($"{run.Name}: завершено, порталы разрушены; место будет очищено, когда рядом никого не будет.");
    }

    /// <summary>
    /// Writes the cleared flag, members and rewarded lists to the origin portal; does nothing if
    /// the portal is gone.
    /// </summary>
    private static void SaveState(MineRun run)
    {
      var zdo = ZDOMan.instance.GetZDO(run.Origin);
      if (zdo == null) return;
      zdo.Set(ClearedKey, run.Cleared ? 1 : 0);
      zdo.Set(MembersKey, WriteIds(run.Members));
      zdo.Set(RewardedKey, WriteIds(run.Rewarded));
    }

    /// <summary>
    /// Takes ownership, sets both position and spawn point to the target, and forces a send.
    /// </summary>
    internal static void MoveTombstone(ZDO zdo, Vector3 pos)
    {
      zdo.SetOwner(ZDOMan.GetSessionID());
      zdo.SetPosition(pos);
      zdo.Set(ZDOVars.s_spawnPoint, pos);
      ZDOMan.instance.ForceSendZDO(zdo.m_uid);
    }

    // Переносит в точку спасения надгробия из несгенерированных зон и со свободных мест испытаний.
    public static void RescueTombstones()
    {
      if (_tombstonePrefabs == null)
      {
        _tombstonePrefabs = ZNetScene.instance.m_prefabs
          .Where(p => p != null && p.GetComponent<TombStone>() != null)
          .Select(p => p.name)
          .ToList();
      }
      var found = new List<ZDO>();
      foreach (var name in _tombstonePrefabs)
      {
        var index = 0;
        // The iterative query is repeated until it reports completion, gathering every tombstone
        // of this prefab into found.
        while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(name, found, ref index))
        {
        }
      }
      var hasPoint = TryRescuePoint(out var point);
      var rescued = 0;
      // Distinct keeps a ZDO listed twice in found from being handled twice.
      foreach (var zdo in found.Distinct())
      {
        var pos = zdo.GetPosition();
        var zone = ZoneSystem.GetZone(pos);
        var ungenerated = !IsZoneGenerated(zone);
        var where = ungenerated ? $"несгенерированной зоны {zone}" : null;
        // In a generated zone, a tombstone is moved only if it lies in the block of a configured
        // slot whose run is neither Ready nor Generating; other tombstones stay.
        if (!ungenerated)
        {
          var type = Plugin.Types.FirstOrDefault(t => t.Slots.Any(s => Pool.InBlock(s, pos)));
          if (type == null) continue;
          var slot = type.Slots.First(s => Pool.InBlock(s, pos));
          if (Runs.TryGetValue(slot, out var run) && (run.Stage == Stage.Ready || run.Stage == Stage.Generating)) continue;
          where = $"места испытания {slot}";
        }
        var owner = zdo.GetString(ZDOVars.s_ownerName, "");
        if (!hasPoint)
        {
          Plugin.Log.LogWarning($"Надгробие {owner} у {where} ({Round(pos)}), а точка спасения (TombstoneRescuePoint) не задана — оставлено.");
          continue;
        }
        // Rescued tombstones scatter within 2 m of the point horizontally.
        var offset = UnityEngine.Random.insideUnitCircle * 2f;
        var target = point + new Vector3(offset.x, 0f, offset.y);
        MoveTombstone(zdo, target);
        rescued++;
        Plugin.Log.LogInfo($"Надгробие {owner} перенесено из {where} ({Round(pos)}) в точку спасения {Round(target)}.");
      }
      if (rescued > 0)
        Plugin.Log.LogInfo($"Спасено надгробий: {rescued}.");
      else
        Plugin.Log.LogInfo($"Потерянных надгробий нет (проверено {found.Count}).");
    }

    /// <summary>
    /// Parses x,y,z with invariant culture, such as "10.5, 40, -200"; anything other than three
    /// numbers means no point.
    /// </summary>
    private static bool TryRescuePoint(out Vector3 point)
    {
      point = Vector3.zero;
      var parts = Plugin.TombstoneRescuePoint.Value.Split(',');
      if (parts.Length != 3) return false;
      var values = new float[3];
      for (var i = 0; i < 3; i++)
      {
        if (!float.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])) return false;
      }
      point = new Vector3(values[0], values[1], values[2]);
      return true;
    }

    /// <summary>
    /// Until is a real-time deadline; Free is the cached answer.
    /// </summary>
    private sealed class SlotCheck
    {
      public float Until;
      public bool Free;
    }

    /// <summary>
    /// Entry kept in RecentClears; At is the Time.time of the clear.
    /// </summary>
    private sealed class ClearedRun
    {
      public MineType Type;
      public Vector2s Zone;
      public string Name;
      public float At;
    }

    /// <summary>
    /// Classes assigned by KindOf; Nest marks a SpawnArea.
    /// </summary>
    private enum PrefabKind
    {
      Other,
      Creature,
      Spawner,
      Nest
    }
  }
}
