/*
 * Runs portal trials on the server: a portal whose tag matches a trial type claims a free pool
 * slot, a location is spawned there, and Tick advances each run through its stages every frame.
 * Runs live in a dictionary keyed by slot zone, and the durable part of each run is written to the
 * origin portal's ZDO so that Restore can rebuild it after a restart. Generate builds the zone,
 * finds an entry, creates and links an inner portal and populates creatures. UpdateMobs then
 * detects clearing, and Finish rewards members and destroys both portals. TryReset and
 * CompleteReset wipe the block, unregister its zones and free the slot, and Collapse ends failed
 * or abandoned runs through that same closing path. Init must resolve the reflected engine members
 * before any zone or object lookup is made.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace MinePortal
{
    /// <summary>Логика испытаний: пул мест, генерация, спавн мобов, победа, награды, восстановление.</summary>
    internal static class Mines
    {
        /// <summary>Начало тега исходного портала запущенного испытания.</summary>
        internal const string TagPrefix = "Испытание";

        /// <summary>Кэш: является ли префаб надгробием.</summary>
        private static readonly Dictionary<int, bool> Tombstones = new Dictionary<int, bool>();

        /// <summary>
        /// Cache from prefab hash to whether the prefab has a Piece component. IsPlayerPiece also
        /// requires a nonzero creator, so this cache alone does not decide ownership.
        /// </summary>
        private static readonly Dictionary<int, bool> Pieces = new Dictionary<int, bool>();

        /// <summary>Очищенные зоны блока по месту испытания.</summary>
        private static readonly Dictionary<Vector2s, List<Vector2s>> Wiped = new Dictionary<Vector2s, List<Vector2s>>();

        /// <summary>
        /// Tag written onto portals by RetirePortal when a run collapses or a portal is taken out
        /// of the mod.
        /// </summary>
        private const string CollapsedTag = "Испытание обрушилось";

        /// <summary>Сколько секунд после очистки блока удалять вновь появляющиеся объекты.</summary>
        private const float ResetWaitSeconds = 30;

        /// <summary>Как часто записывать в состояние, что внутри кто-то есть.</summary>
        private const float PresenceSaveSeconds = 60;
        /// <summary>
        /// Reflected engine members filled by Init. The three it checks are required. The
        /// simulation distance field may stay null, and CheckBlockRadius handles that case.
        /// </summary>
        private static System.Reflection.MethodInfo _spawnZone;
        private static System.Reflection.MethodInfo _isZoneGenerated;
        private static System.Reflection.FieldInfo _objectsBySector;
        private static System.Reflection.FieldInfo _simulationDistance;

        /// <summary>Высота, выше которой находятся интерьеры подземелий.</summary>
        private const float InteriorMinY = 3000;

        /// <summary>Сколько секунд пытаться вернуть к порталу игрока, вышедшего за пределы испытания.</summary>
        private const float ReturnTimeout = 20;

        /// <summary>
        /// Keys for state kept on the origin portal's ZDO. Each string goes through the game's
        /// stable hash, so the same integer addresses the same value after a restart.
        /// </summary>
        private static readonly int TypeKey = "elralix.MinePortal.type".GetStableHashCode();
        private static readonly int ZoneXKey = "elralix.MinePortal.zoneX".GetStableHashCode();
        private static readonly int ZoneYKey = "elralix.MinePortal.zoneY".GetStableHashCode();
        private static readonly int CenterKey = "elralix.MinePortal.center".GetStableHashCode();
        /// <summary>
        /// Set to 1 on inner portals. ScanKeyPortals reads it with a default of -1 and skips any
        /// portal where it is 0 or more, so inner portals never start or restore a run.
        /// </summary>
        private static readonly int InnerKey = "elralix.MinePortal.inner".GetStableHashCode();
        /// <summary>
        /// A value of 0 or more marks a portal in the older format, and ScanKeyPortals retires it.
        /// RetirePortal writes -1 so a retired portal is not matched again.
        /// </summary>
        private static readonly int LegacySlotKey = "elralix.MinePortal.slot".GetStableHashCode();
        private static readonly int PopulatedKey = "elralix.MinePortal.populated".GetStableHashCode();
        private static readonly int ClearedKey = "elralix.MinePortal.cleared".GetStableHashCode();
        private static readonly int MembersKey = "elralix.MinePortal.members".GetStableHashCode();
        private static readonly int RewardedKey = "elralix.MinePortal.rewarded".GetStableHashCode();
        private static readonly int GivenKey = "elralix.MinePortal.given".GetStableHashCode();
        private static readonly int VisitedKey = "elralix.MinePortal.visited".GetStableHashCode();

        /// <summary>
        /// Whole network seconds from Now, persisted so the idle and abandon timeouts in
        /// CheckTimeouts survive a restart.
        /// </summary>
        private static readonly int ReadyAtKey = "elralix.MinePortal.readyAt".GetStableHashCode();
        private static readonly int LastPresenceKey = "elralix.MinePortal.lastPresence".GetStableHashCode();

        /// <summary>Все игроки, побывавшие внутри испытания.</summary>
        private static readonly int VisitorsKey = "elralix.MinePortal.visitors".GetStableHashCode();

        /// <summary>
        /// ZDO IDs of creatures this run created or promoted, stored as a comma list of "user:id"
        /// pairs by WriteZdoIds.
        /// </summary>
        private static readonly int SpawnedKey = "elralix.MinePortal.spawned".GetStableHashCode();

        /// <summary>
        /// Active runs keyed by slot zone, so each slot holds at most one run. Kinds caches KindOf
        /// results per prefab hash.
        /// </summary>
        private static readonly Dictionary<Vector2s, MineRun> Runs = new Dictionary<Vector2s, MineRun>();
        private static readonly Dictionary<int, PrefabKind> Kinds = new Dictionary<int, PrefabKind>();
        /// <summary>
        /// Used only to pick reward items. Creature rotation, jitter and spawner rolls use
        /// UnityEngine.Random instead.
        /// </summary>
        private static readonly System.Random Rng = new System.Random();

        /// <summary>Запускалось ли</summary>
        public static bool Started;

        /// <summary>Запас вокруг границ комнат подземелья.</summary>
        private const float RoomMargin = 24;

        /// <summary>Поправка высоты портала в зале bossroom_ENTRANCE.</summary>
        private const float LairFloorOffset = -1.6f;

        /// <summary>Прочность ответного портала.</summary>
        private const float SturdyHealth = 10000000f;

        /// <summary>
        /// Lazily resolved by EwpSkip. The checked flag stops the type lookup from repeating even
        /// when it found nothing.
        /// </summary>
        private static System.Reflection.FieldInfo _ewpSkip;
        private static bool _ewpChecked;

        /// <summary>Как часто обновлять подсказку «осталось врагов».</summary>
        private const float HintSeconds = 5;

        /// <summary>Сколько секунд без изменения числа врагов считать застоем.</summary>
        private const float StallSeconds = 120;

        /// <summary>
        /// Resolved once by RewardApi. Null means no reward provider was found, and Reward logs an
        /// error for each player instead.
        /// </summary>
        private static System.Reflection.MethodInfo _enqueueReward;
        private static bool _rewardApiChecked;

        /// <summary>
        /// Network time truncated to whole seconds. Persisted timestamps use this clock, while
        /// in-session timers such as StartedAt and Returning deadlines use Time.time and are never
        /// saved.
        /// </summary>
        internal static long Now()
        {
            return (long)ZNet.instance.GetTimeSeconds();
        }

        /// <summary>Человек внутри или вошёл — портал больше не заброшен.</summary>
        private static void MarkPresence(MineRun run, bool entered)
        {
            // The in-memory time is updated on every call. Visited is set and written only on the
            // first entry, so later calls only refresh LastPresenceKey.
            run.LastPresence = Now();
            var zdo = ZDOMan.instance.GetZDO(run.Origin);
            if (entered && !run.Visited)
            {
                run.Visited = true;
                zdo?.Set(VisitedKey, 1);
            }
            zdo?.Set(LastPresenceKey, run.LastPresence);
        }

        /// <summary>Обрушить испытание, если исходный портал исчез, никто не вошёл вовремя или оно брошено незачищенным.</summary>
        private static void CheckTimeouts(MineRun run)
        {
            // Only Ready runs can time out. Generating runs have their own limit in Generate, and
            // Closing runs are already ending.
            if (run.Stage != Stage.Ready) return;
            // Есть кто-то или его ещё тянут к порталу — заброшенности нет.
            if (run.Inside.Count > 0 || run.Returning.Count > 0)
            {
                run.LastPresence = Now();
                // Время присутствия пишется в ZDO не чаще раза в минуту.
                if (Time.time - run.LastPresenceSave > PresenceSaveSeconds)
                {
                    run.LastPresenceSave = Time.time;
                    var zdo = ZDOMan.instance.GetZDO(run.Origin);
                    if (zdo == null)
                    {
                        // A missing origin skips the write. Once nobody is inside, the branch
                        // below finds the origin gone and collapses the run.
                        return;
                    }
                    zdo.Set(LastPresenceKey, run.LastPresence);
                }
                return;
            }
            long now = Now();
            // The run is anchored to its origin portal; without it there is no return point, and
            // state can no longer be saved.
            if (ZDOMan.instance.GetZDO(run.Origin) == null)
            {
                Collapse(run, "исходный портал разрушен");
                return;
            }
            // Никто не вошёл (0 — проверка отключена).
            if (!run.Visited && Plugin.IdleMinutes.Value > 0 && now - run.ReadyAt > Plugin.IdleMinutes.Value * 60L)
            {
                Collapse(run, $"никто не вошёл за {Plugin.IdleMinutes.Value} мин");
                return;
            }
            // Входили, но не зачистили и давно никого нет.
            if (run.Visited && !run.Cleared && Plugin.AbandonMinutes.Value > 0 && now - run.LastPresence > Plugin.AbandonMinutes.Value * 60L)
            {
                Collapse(run, $"брошено незачищенным: внутри никого {Plugin.AbandonMinutes.Value} мин");
            }
        }

        /// <summary>
        /// Обрушить испытание: исчезает внутренний портал, исходный отвязывается и получает метку «Испытание обрушилось».
        /// </summary>
        private static void Collapse(MineRun run, string reason)
        {
            // The IsNone checks avoid looking up empty IDs, so self-test and orphan runs, which
            // have no portals, pass straight through. Once the inner portal is destroyed nobody
            // can enter. Setting Closing hands the slot to TryReset, which waits until the block
            // is empty.
            var inner = run.Inner.IsNone() ? null : ZDOMan.instance.GetZDO(run.Inner);
            if (inner != null) Destroy(inner);
            var origin = run.Origin.IsNone() ? null : ZDOMan.instance.GetZDO(run.Origin);
            if (origin != null)
            {
                RetirePortal(origin, $"{run.Type.Title}: {reason}");
            }
            run.Stage = Stage.Closing;
            Plugin.Log.LogInfo($"{run.Name}: обрушено ({reason}); место будет очищено, когда рядом никого не будет.");
        }

        /// <summary>
        /// Вывести портал из испытания: взять во владение, отвязать, переименовать и снять отметки мода; игрокам рядом — сообщение.
        /// </summary>
        private static void RetirePortal(ZDO portal, string reason)
        {
            // The server takes ownership before editing, as every ZDO write in this file does.
            // ForceSendZDO then pushes the unlinked, renamed portal to clients immediately.
            portal.SetOwner(ZDOMan.GetSessionID());
            portal.SetConnection(ZDOExtraData.ConnectionType.Portal, ZDOID.None);
            portal.Set(ZDOVars.s_tag, CollapsedTag);
            // With the type cleared and the legacy slot set to -1, ScanKeyPortals no longer takes
            // the restore or retire branch for this portal.
            portal.Set(TypeKey, "");
            portal.Set(LegacySlotKey, -1);
            ZDOMan.instance.ForceSendZDO(portal.m_uid);
            NotifyNear(portal.GetPosition(), $"Испытание обрушилось: {reason}.");
            Plugin.Log.LogInfo($"Портал {portal.m_uid} у {portal.GetPosition()} отвязан и переименован: {reason}.");
        }

        /// <summary>Сообщение онлайн-игрокам ближе 50 м от точки.</summary>
        private static void NotifyNear(Vector3 pos, string text)
        {
            // Peers without a character, or whose character ZDO is missing, are skipped. Distance
            // is measured in 3D from the character ZDO's position.
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                ZDO zdo = peer.m_characterID.IsNone() ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
                if (zdo != null && Vector3.Distance(zdo.GetPosition(), pos) < 50)
                {
                    Message(peer.m_uid, text);
                }
            }
        }

        /// <summary>В блоке места есть онлайн-игрок — трогать блок нельзя.</summary>
        private static bool AnyPlayerInBlock(Vector2s slot)
        {
            // True as soon as one online character stands in the slot's block as judged by
            // Pool.InBlock. FindFreeSlot and TryReset use it to keep the block untouched while
            // occupied.
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                ZDO zdo = peer.m_characterID.IsNone() ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
                if (zdo != null && Pool.InBlock(slot, zdo.GetPosition()))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Никого не осталось — очистить блок места: объекты зон удалить, надгробия перенести к точке возврата,
        /// зоны с постройками игроков не трогать; затем дождаться завершения очистки.
        /// </summary>
        private static void TryReset(MineRun run)
        {
            // Called every tick while Closing, so it simply waits until no player is being
            // returned and nobody is in the block.
            if (run.Returning.Count > 0)
            {
                return;
            }
            if (AnyPlayerInBlock(run.Zone))
            {
                return;
            }
            var done = new List<Vector2s>();
            int removed = 0;
            int homed = 0;
            foreach (Vector2s zone in Pool.BlockZones(run.Zone))
            {
                // own is the slot zone itself, and interior is the 3×3 ring around it. For
                // example, with slot (10,5), zone (11,4) is interior, while (12,5) is in the block
                // but not interior.
                bool own = zone == run.Zone;
                bool interior = Math.Abs(zone.x - run.Zone.x) <= 1 && Math.Abs(zone.y - run.Zone.y) <= 1;
                // A neighbour that was never generated holds no surface objects to wipe. Only
                // objects above InteriorMinY are removed, and only in the 3×3 ring. Such zones are
                // not added to done, so CompleteReset leaves their registration alone.
                if (!own && !Mines.IsZoneGenerated(zone))
                {
                    // Несгенерированная соседняя зона: убрать только остатки интерьера над ней.
                    if (interior)
                    {
                        foreach (var zdo in ZoneObjects(zone).Where(z => z.GetPosition().y >= InteriorMinY && !IsPlayer(z.GetPrefab()) && !IsTombstone(z.GetPrefab())))
                        {
                            Destroy(zdo);
                            removed++;
                        }
                    }
                    continue;
                }
                var zdos = ZoneObjects(zone);
                // Player buildings below interior height protect a neighbour zone from being
                // wiped. The slot's own zone is wiped even if such buildings are present.
                if (!own && zdos.Any(z => IsPlayerPiece(z) && z.GetPosition().y < InteriorMinY))
                {
                    Plugin.Log.LogWarning($"{run.Name}: в зоне блока {zone} есть постройки игроков — зона не очищается.");
                    continue;
                }
                var rest = zdos.Where(z => IsTombstone(z.GetPrefab())).ToList();
                // Tombstones can only be moved when a home point is known. Self-test and orphan
                // runs have no home. If the own zone holds tombstones, the run becomes Failed;
                // Tick has no case for Failed, so the slot stays taken until handled by hand.
                if (rest.Count > 0 && !run.HasHome)
                {
                    Plugin.Log.LogWarning($"{run.Name}: в зоне {zone} {rest.Count} надгробий, а точка возврата неизвестна — зона не очищается.");
                    if (own)
                    {
                        run.Stage = Stage.Failed;
                        Plugin.Log.LogWarning($"{run.Name}: место остаётся занятым. Разобрать вручную.");
                        return;
                    }
                    continue;
                }
                foreach (var zdo in zdos)
                {
                    if (IsTombstone(zdo.GetPrefab()))
                    {
                        var jitter = UnityEngine.Random.insideUnitCircle * 2f;
                        // A tombstone is placed 2 m in front of the origin portal's position along
                        // its facing, 0.5 m higher, and up to 2 m sideways at random, so several
                        // tombstones do not stack.
                        MoveTombstone(zdo, run.Home + run.HomeRot * Vector3.forward * 2f + new Vector3(jitter.x, 0.5f, jitter.y));
                        homed++;
                    }
                    else if (!IsPlayer(zdo.GetPrefab()))
                    {
                        Destroy(zdo);
                        removed++;
                    }
                }
                done.Add(zone);
            }
            // The wiped zones are remembered per slot so that CompleteReset re-checks and
            // unregisters exactly these zones.
            Wiped[run.Zone] = done;
            run.Stage = Stage.Resetting;
            run.ResetStartedAt = Time.time;
            Plugin.Log.LogInfo($"{run.Name}: очистка блока: зон {done.Count}, удалено объектов {removed}, перенесено к порталу надгробий {homed}.");
        }

        /// <summary>
        /// Завершить очистку: пока не истекло время ожидания, удалять вновь появившиеся объекты; затем снять регистрацию зон и освободить место.
        /// </summary>
        private static void CompleteReset(MineRun run)
        {
            // Without a recorded list, only the slot zone is handled. Objects that reappear within
            // 30 s of the reset start are destroyed on each tick. For example, anything still
            // present at 31 s is only logged, and the slot is freed anyway.
            var zones = Wiped.TryGetValue(run.Zone, out var wiped) ? wiped : new List<Vector2s> { run.Zone };
            var left = zones.SelectMany(zone => ZoneObjects(zone)).Where(z => !IsPlayer(z.GetPrefab()) && !IsTombstone(z.GetPrefab())).ToList();
            if (left.Count > 0 && Time.time - run.ResetStartedAt < ResetWaitSeconds)
            {
                foreach (var zdo in left)
                {
                    Destroy(zdo);
                }
                return;
            }
            if (left.Count > 0)
            {
                var listed = string.Join(", ", left.GroupBy(z => PrefabName(z.GetPrefab())).Select(g => $"{g.Key} ×{g.Count()}"));
                Plugin.Log.LogWarning($"{run.Name}: после очистки осталось объектов {left.Count}: {listed}.");
            }
            // Unregistering marks each zone as not generated, so the next run on this slot gets
            // freshly built zones.
            foreach (var zone in zones)
            {
                Unregister(zone, run.Type.Location.Value);
            }
            // The slot zone is also unregistered when TryReset skipped it, so its location
            // registration is always dropped.
            if (!zones.Contains(run.Zone))
            {
                Unregister(run.Zone, run.Type.Location.Value);
            }
            Wiped.Remove(run.Zone);
            Runs.Remove(run.Zone);
            // The run is removed from Runs first, so tombstones in this block are no longer held
            // back by an active run during the rescue.
            RescueTombstones();
            Registry.Remove(run.Zone);
            Plugin.Log.LogInfo($"{run.Name}: место очищено и свободно.");
        }

        /// <summary>
        /// Снять с зоны отметку о генерации. Нашу локацию убрать из реестра и кэшей, чужую — пометить как неразмещённую.
        /// </summary>
        private static void Unregister(Vector2s zone, string ourLocation)
        {
            // m_generatedZones is read through reflection on each call. A location other than ours
            // stays registered but is marked unplaced so the game can place it again. Ours is
            // removed from the instance map and from every location cache whose entry position
            // falls in this zone.
            var generated = (HashSet<Vector2s>)AccessTools.Field(typeof(ZoneSystem), "m_generatedZones").GetValue(ZoneSystem.instance);
            generated.Remove(zone);
            var system = ZoneSystem.instance;
            if (!system.m_locationInstances.TryGetValue(zone, out var instance))
            {
                return;
            }
            var name = instance.m_location?.m_prefab.Name;
            if (name != ourLocation)
            {
                instance.m_placed = false;
                system.m_locationInstances[zone] = instance;
                return;
            }
            system.m_locationInstances.Remove(zone);
            foreach (var list in system.m_locationIDCache.Values)
            {
                list.RemoveAll(l => ZoneSystem.GetZone(l.m_position) == zone);
            }
            foreach (var list in system.m_locationGroupCache.Values.Concat(system.m_locationMaxGroupCache.Values))
            {
                list.RemoveAll(l => ZoneSystem.GetZone(l.m_position) == zone);
            }
        }

        /// <summary>
        /// Места из реестра без запущенного испытания — брошенные: поставить их на очистку.
        /// </summary>
        public static void SweepOrphans()
        {
            // A registry entry with no run belongs to a run lost without its portal. It becomes an
            // orphan Closing run with no origin and no home. TryReset wipes it, or marks it Failed
            // if its own zone holds tombstones.
            foreach (var entry in Registry.All)
            {
                if (!Runs.ContainsKey(entry.Key))
                {
                    var type = Plugin.Types.FirstOrDefault(t => t.Id == entry.Value);
                    if (type == null)
                    {
                        // Неизвестный вид: место остаётся занятым.
                        Plugin.Log.LogWarning($"Место {entry.Key}: неизвестный вид испытания {entry.Value} — не трогаю.");
                        continue;
                    }
                    Runs[entry.Key] = new MineRun { Type = type, Zone = entry.Key, Orphan = true, Stage = Stage.Closing };
                    Plugin.Log.LogInfo($"{type.Title}: на месте {entry.Key} брошенное испытание без портала — будет очищено.");
                }
            }
        }

        /// <summary>Префаб — надгробие (есть компонент TombStone).</summary>
        private static bool IsTombstone(int hash)
        {
            // Results are cached per prefab hash; a missing prefab caches false.
            if (!Tombstones.TryGetValue(hash, out bool found))
            {
                var prefab = ZNetScene.instance.GetPrefab(hash);
                found = prefab != null && prefab.GetComponent<TombStone>() != null;
                Tombstones[hash] = found;
            }
            return found;
        }

        /// <summary>Постройка игрока: префаб с Piece и ненулевым создателем.</summary>
        private static bool IsPlayerPiece(ZDO zdo)
        {
            var hash = zdo.GetPrefab();
            if (!Pieces.TryGetValue(hash, out bool found))
            {
                var prefab = ZNetScene.instance.GetPrefab(hash);
                found = prefab != null && prefab.GetComponent<Piece>() != null;
                Pieces[hash] = found;
            }
            // A Piece with creator 0 does not count as a player building. Only pieces with a
            // recorded creator block a zone wipe or make a block unclean.
            return found && zdo.GetLong(ZDOVars.s_creator) != 0L;
        }

        /// <summary>Префаб — игрок.</summary>
        private static bool IsPlayer(int hash)
        {
            // Not cached, unlike the other prefab checks, so each call looks the prefab up again.
            var prefab = ZNetScene.instance.GetPrefab(hash);
            return prefab != null && prefab.GetComponent<Player>() != null;
        }

        /// <summary>
        /// Must run before anything that touches zones or sectors. It returns false if SpawnZone,
        /// IsZoneGenerated or m_objectsBySector cannot be found; the simulation distance field is
        /// optional.
        /// </summary>
        public static bool Init()
        {
            _spawnZone = AccessTools.Method(typeof(ZoneSystem), "SpawnZone", new Type[] { typeof(Vector2s), typeof(ZoneSystem.SpawnMode), typeof(GameObject).MakeByRefType() });
            _isZoneGenerated = AccessTools.Method(typeof(ZoneSystem), "IsZoneGenerated", new Type[] { typeof(Vector2s) });
            _objectsBySector = AccessTools.Field(typeof(ZDOMan), "m_objectsBySector");
            _simulationDistance = AccessTools.Field(typeof(ZoneSystem), "m_simulationDistance");
            return _spawnZone != null && _isZoneGenerated != null && _objectsBySector != null;
        }

        /// <summary>Сравнить радиус, на котором сервер строит зоны вокруг игроков, с радиусом блока места.</summary>
        public static void CheckBlockRadius()
        {
            // The value is -1 when the field is unavailable, which never exceeds the block radius.
            // Example: simulation 4 with BlockRadius 3 logs a warning that suggests a spacing of
            // 2·4+2 = 10 or more.
            int simulation = _simulationDistance != null ? ((SimulationDistance)_simulationDistance.GetValue(ZoneSystem.instance)).TotalSimulationDistance : -1;
            if (simulation > Pool.BlockRadius)
            {
                Plugin.Log.LogWarning($"Сервер строит зоны на {simulation} вокруг игроков, а блок места — {Pool.BlockRadius}: увеличьте SlotSpacingZones до {2 * simulation + 2} и больше.");
            }
            else
            {
                Plugin.Log.LogInfo($"Радиус постройки зон вокруг игроков {simulation}, блок места {Pool.BlockRadius}.");
            }
        }

        private static MineType TypeOfTag(string tag)
        {
            return Plugin.Types.FirstOrDefault(t => t.IsKeyTag(tag));
        }

        /// <summary>
        /// Обойти порталы: восстановить испытания после перезапуска, снять порталы старой версии
        /// и запустить испытания для порталов с ключевым тегом.
        /// </summary>
        public static void ScanKeyPortals()
        {
            // Skipped: inner portals, portals at interior height, and portals more than 10000 m
            // from the world origin in the horizontal plane.
            foreach (var portal in ZDOMan.instance.GetPortalList())
            {
                var pos = portal.GetPosition();
                if (portal.GetInt(InnerKey, -1) >= 0 || pos.y >= InteriorMinY || new Vector2(pos.x, pos.z).magnitude > 10000f)
                {
                    continue;
                }
                var typeId = portal.GetString(TypeKey, "");
                // A type id marks a portal that already carries a run. It is restored only when no
                // run for its zone is in memory, so repeated scans leave live runs alone.
                if (typeId != "")
                {
                    var zone = new Vector2s(portal.GetInt(ZoneXKey), portal.GetInt(ZoneYKey));
                    if (!Runs.ContainsKey(zone))
                    {
                        Restore(portal, typeId, zone);
                    }
                    continue;
                }
                if (portal.GetInt(LegacySlotKey, -1) >= 0)
                {
                    RetirePortal(portal, "портал старой версии мода");
                    continue;
                }
                // Only untouched portals get this far, and their tag decides whether a run starts.
                var type = TypeOfTag(portal.GetString(ZDOVars.s_tag, ""));
                if (type != null)
                {
                    Start(type, portal);
                }
            }
        }

        /// <summary>Запустить испытание: найти место, зарегистрировать локацию и перенастроить исходный портал.</summary>
        private static void Start(MineType type, ZDO origin)
        {
            // The steps run in order: claim a slot, purge old interiors, wipe the visited 3×3
            // zones, then register the location. The origin is changed only after registration
            // succeeds, so a failed start leaves the portal as it was.
            if (!FindFreeSlot(type, out var zone))
            {
                Plugin.Log.LogWarning($"{type.Title}: нет свободных мест пула; портал оставлен как есть.");
                return;
            }
            var zoneCenter = ZoneSystem.GetZonePos(zone);
            PurgeInteriorLeftovers(type, zone);
            PrepareVisited(type, zone);
            if (!ZoneSystem.instance.SpawnLocationMidGame(type.Location.Value, zoneCenter, out var door))
            {
                Plugin.Log.LogError($"{type.Title}: не удалось зарегистрировать локацию {type.Location.Value} в {zoneCenter}.");
                return;
            }
            origin.SetOwner(ZDOMan.GetSessionID());
            // Once TypeKey is set, later scans take the restore branch instead of starting another
            // run from this portal.
            origin.Set(ZDOVars.s_tag, $"{TagPrefix}: {type.KeyTag.Value}·{zone.x},{zone.y}");
            origin.Set(TypeKey, type.Id);
            origin.Set(ZoneXKey, zone.x);
            origin.Set(ZoneYKey, zone.y);
            // The origin stays unlinked until Generate connects it to the inner portal, so nobody
            // can pass through a half-built trial.
            origin.SetConnection(ZDOExtraData.ConnectionType.Portal, ZDOID.None);
            ZDOMan.instance.ForceSendZDO(origin.m_uid);
            // StartedAt uses Time.time so that Generate can enforce GenerateTimeout. The home
            // point is the origin's position and rotation, used for returns and tombstones.
            var run = new MineRun { Type = type, Zone = zone, Origin = origin.m_uid, Stage = Stage.Generating, StartedAt = Time.time, HasHome = true, Home = origin.GetPosition(), HomeRot = origin.GetRotation() };
            Runs[zone] = run;
            // The registry holds slot→type id persistently, which lets SweepOrphans reclaim the
            // slot if the run is lost.
            Registry.Add(zone, type.Id);
            Plugin.Log.LogInfo($"{run.Name}: портал {origin.m_uid} у {origin.GetPosition()}, локация {type.Location.Value} ({door}).");
        }

        /// <summary>Самопроверка вида испытания без портала: построить локацию, найти вход, заселить и обрушить.</summary>
        public static void StartSelfTest(MineType type)
        {
            // A self-test prepares the slot the same way but has no origin. Generate logs what it
            // finds, populates, and collapses the run at once, so the slot then goes through the
            // normal reset.
            if (!type.Enabled.Value || !FindFreeSlot(type, out var zone))
            {
                Plugin.Log.LogWarning($"Самопроверка: {type.Title} выключен или нет свободных мест.");
                return;
            }
            var zoneCenter = ZoneSystem.GetZonePos(zone);
            PurgeInteriorLeftovers(type, zone);
            PrepareVisited(type, zone);
            if (!ZoneSystem.instance.SpawnLocationMidGame(type.Location.Value, zoneCenter, out var door))
            {
                Plugin.Log.LogError($"Самопроверка: не удалось зарегистрировать локацию {type.Location.Value} в {zoneCenter}.");
                return;
            }
            Runs[zone] = new MineRun { Type = type, Zone = zone, Stage = Stage.Generating, StartedAt = Time.time, SelfTest = true };
            Registry.Add(zone, type.Id);
            Plugin.Log.LogInfo($"Самопроверка: {type.Title} в зоне {zone} ({door}).");
        }

        /// <summary>
        /// Восстановить испытание из ZDO исходного портала после перезапуска; недостроенное — обрушить.
        /// </summary>
        private static void Restore(ZDO origin, string typeId, Vector2s zone)
        {
            // An unknown type id retires the portal instead of guessing. Restored runs start
            // directly in Ready, and missing time keys default to the current Now, which restarts
            // the timeout clocks.
            var type = Plugin.Types.FirstOrDefault(t => t.Id == typeId);
            if (type == null)
            {
                RetirePortal(origin, "неизвестный вид испытания " + typeId);
                return;
            }
            var inner = origin.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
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
                HasCenter = origin.GetVec3(CenterKey, out var center),
                Center = center,
                Populated = origin.GetInt(PopulatedKey, 0),
                Cleared = origin.GetInt(ClearedKey, 0) != 0,
                Visited = origin.GetInt(VisitedKey, 0) != 0,
                ReadyAt = origin.GetLong(ReadyAtKey, Now()),
                LastPresence = origin.GetLong(LastPresenceKey, Now()),
            };
            ReadIds(origin.GetString(MembersKey, ""), run.Members);
            ReadIds(origin.GetString(RewardedKey, ""), run.Rewarded);
            // Уже выданные предметы наград.
            run.Given.UnionWith(origin.GetString(GivenKey, "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
            ReadIds(origin.GetString(VisitorsKey, ""), run.Visitors);
            ReadZdoIds(origin.GetString(SpawnedKey, ""), run.Spawned);
            Runs[zone] = run;
            Plugin.Log.LogInfo($"{run.Name}: восстановлено после перезапуска, мобов создано {run.Populated}, посещено {(run.Visited ? "да" : "нет")}, " +
                               $"зачищено {(run.Cleared ? "да" : "нет")}, участников {run.Members.Count}, награждено {run.Rewarded.Count}.");
            // Generate writes the center and links the portals only at the end. A missing link or
            // center therefore means the restart interrupted generation, and the run collapses.
            if (inner.IsNone() || !run.HasCenter)
            {
                Collapse(run, "сервер остановился во время постройки");
            }
        }

        /// <summary>Можно ли использовать блок места для испытания.</summary>
        public static bool BlockUsable(MineType type, Vector2s slot)
        {
            // A slot already in the registry belongs to the mod and counts as usable. A foreign
            // location makes the slot unusable. Otherwise the block must be wholly ungenerated, or
            // visited slots must be allowed and the block clean.
            if (Registry.Contains(slot)) return true;
            var blockZones = Pool.BlockZones(slot);
            if (ZoneSystem.instance.ZoneHasLocation(slot)) return false;
            // Сгенерированный блок допустим, только если разрешены посещённые места и в нём нет построек и надгробий.
            return !blockZones.Any(Mines.IsZoneGenerated) || type.AllowVisited.Value && BlockClean(slot);
        }

        /// <summary>В зонах блока нет ни построек игроков, ни надгробий.</summary>
        private static bool BlockClean(Vector2s slot)
        {
            // Every zone of the block is scanned. A single player building or tombstone anywhere
            // makes the block unclean.
            return Pool.BlockZones(slot).All(zone => !ZoneObjects(zone).Any(z => IsPlayerPiece(z) || IsTombstone(z.GetPrefab())));
        }

        /// <summary>
        /// Стереть уже сгенерированные зоны 3×3 вокруг места, чтобы они были построены заново.
        /// </summary>
        private static void PrepareVisited(MineType type, Vector2s slot)
        {
            // Only the 3×3 around the slot is wiped, not the whole block. Every non-player object
            // in a generated zone there is destroyed, and the zone is unregistered so it is
            // rebuilt with the new location.
            int removed = 0;
            int cleared = 0;
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dy = -1; dy <= 1; dy++)
                {
                    // Zone coordinates are shorts, so neighbours are built with explicit casts.
                    var zone = new Vector2s((short)(slot.x + dx), (short)(slot.y + dy));
                    if (Mines.IsZoneGenerated(zone))
                    {
                        foreach (var zdo in ZoneObjects(zone).Where(z => !IsPlayer(z.GetPrefab())))
                        {
                            Destroy(zdo);
                            removed++;
                        }
                        Unregister(zone, type.Location.Value);
                        cleared++;
                    }
                }
            }
            if (cleared > 0)
            {
                Plugin.Log.LogInfo($"{type.Title}: место {slot} посещалось — перед испытанием стёрто зон {cleared}, объектов {removed}; они будут построены заново.");
            }
        }

        /// <summary>
        /// Первое свободное место пула: без испытания и чужой локации; сгенерированное — только если это разрешено, в блоке никого нет и он чист.
        /// </summary>
        private static bool FindFreeSlot(MineType type, out Vector2s zone)
        {
            // Slots are tried in configured order, and the first usable one wins. A type with
            // SlotsFrom set takes the AllowVisited setting from that type. A generated block also
            // needs no players inside and must be clean.
            foreach (var slot in type.Slots)
            {
                if (Runs.ContainsKey(slot) || ZoneSystem.instance.ZoneHasLocation(slot))
                {
                    continue; // занято своим испытанием или чужой локацией
                }
                if (Pool.BlockZones(slot).Any(Mines.IsZoneGenerated))
                {
                    if (!(type.SlotsFrom ?? type).AllowVisited.Value || AnyPlayerInBlock(slot) || !BlockClean(slot)) continue;
                }
                zone = slot;
                return true;
            }
            zone = default;
            return false;
        }

        /// <summary>Раз в кадр: продолжить генерацию и следить за входом игроков.</summary>
        public static void Tick()
        {
            // Iterates over a copy because CompleteReset removes runs from Runs during the loop.
            foreach (var run in new List<MineRun>(Runs.Values))
            {
                try
                {
                    switch (run.Stage)
                    {
                        case Stage.Generating:
                            Generate(run);
                            break;
                        // Order of steps matters. Finish may switch the run to Closing, after
                        // which CheckTimeouts returns at once. CheckInnerPortal runs only once per
                        // run.
                        case Stage.Ready:
                            if (!run.PortalChecked)
                            {
                                CheckInnerPortal(run);
                            }
                            KeepSturdy(run);
                            TrackPlayers(run);
                            UpdateMobs(run);
                            Finish(run);
                            CheckTimeouts(run);
                            break;
                        // Players are still tracked while Closing, so pending Returning entries
                        // drain before TryReset is allowed to wipe.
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

        /// <summary>Сгенерирована ли зона.</summary>
        private static bool IsZoneGenerated(Vector2s zone)
        {
            // Invokes the reflected ZoneSystem method, so Init must have succeeded.
            return (bool)_isZoneGenerated.Invoke(ZoneSystem.instance, new object[] { zone });
        }

        /// <summary>Сгенерировать зону места, найти вход, поставить ответный портал и заселить испытание; не успела за отведённое время — обрушить.</summary>
        private static void Generate(MineRun run)
        {
            // Retried on every tick. SpawnZone is invoked in Ghost mode with a null out
            // GameObject. If the zone is still not generated after GenerateTimeout seconds of
            // Time.time, the run collapses.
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
            // Interior types locate the dungeon generator, and surface types locate the
            // LocationProxy. Both also set Center and HasCenter.
            bool found = run.Type.Interior ? FindDungeonEntry(run, out var pos, out var rot) : FindAreaEntry(run, out pos, out rot);
            if (run.SelfTest)
            {
                Plugin.Log.LogInfo($"Самопроверка: {run.Name} {(found ? $"— вход найден, портал встал бы в {pos}" : "— вход не найден")}.");
                if (found && run.Type.Interior)
                {
                    LogRooms(run);
                }
                if (found)
                {
                    Populate(run, pos);
                    UpdateMobs(run);
                }
                Collapse(run, "самопроверка");
                return;
            }
            // The self-test branch has already returned, so a real run needs its origin to still
            // exist before the inner portal is created.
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
            var inner = CreateInnerPortal(run, pos, rot, origin.GetString(ZDOVars.s_tag));
            if (inner == null)
            {
                Collapse(run, "не создан ответный портал");
                return;
            }
            // Creatures are placed before the portals are linked, so the trial is populated before
            // anyone can pass. Center and the portal links are written last; Restore treats their
            // absence as an interrupted build.
            Populate(run, pos);
            origin.Set(PopulatedKey, run.Populated);
            origin.Set(SpawnedKey, WriteZdoIds(run.Spawned));
            origin.Set(CenterKey, run.Center);
            Connect(origin, inner.m_uid);
            Connect(inner, origin.m_uid);
            run.Inner = inner.m_uid;
            run.ReadyAt = run.LastPresence = Now();
            origin.Set(ReadyAtKey, run.ReadyAt);
            origin.Set(LastPresenceKey, run.LastPresence);
            run.Stage = Stage.Ready;
            // A freshly placed portal needs no relocation check. Restored runs keep PortalChecked
            // false and are checked once on their first Ready tick.
            run.PortalChecked = true;
            Plugin.Log.LogInfo($"{run.Name}: готово, ответный портал {inner.m_uid} в {pos}.");
        }

        /// <summary>Ответный портал подземелья стоит дальше 2 м от входа — поставить новый у входа и перевязать порталы.</summary>
        private static void CheckInnerPortal(MineRun run)
        {
            // The flag is set first, so the check happens once even when it returns early.
            run.PortalChecked = true;
            if (!run.Type.Interior || run.Inner.IsNone())
            {
                return;
            }
            var origin = ZDOMan.instance.GetZDO(run.Origin);
            var inner = ZDOMan.instance.GetZDO(run.Inner);
            if (origin == null || inner == null || !FindDungeonEntry(run, out var pos, out var rot))
            {
                return;
            }
            var distance = Vector3.Distance(inner.GetPosition(), pos);
            // Example: if the inner portal stands 5 m from the computed entry, then 5 > 2, so a
            // new portal is created there.
            if (distance <= 2f)
            {
                return;
            }
            var moved = CreateInnerPortal(run, pos, rot, origin.GetString(ZDOVars.s_tag));
            if (moved == null)
            {
                return;
            }
            // Both portals are relinked to the new one before the old inner portal is destroyed,
            // so the origin never points at a missing portal.
            Connect(origin, moved.m_uid);
            Connect(moved, origin.m_uid);
            Destroy(inner);
            run.Inner = moved.m_uid;
            // The relocation is recorded so that TrackPlayers teleports each player already inside
            // to the new portal, once per peer.
            run.HasRelocation = true;
            run.RelocatedPos = pos;
            run.RelocatedRot = rot;
            Plugin.Log.LogWarning($"{run.Name}: ответный портал стоял в {inner.GetPosition()}, в {distance:0} м от нужного места — перенесён в {pos} ({moved.m_uid}).");
        }

        private static void Connect(ZDO portal, ZDOID target)
        {
            portal.SetOwner(ZDOMan.GetSessionID());
            portal.SetConnection(ZDOExtraData.ConnectionType.Portal, target);
            ZDOMan.instance.ForceSendZDO(portal.m_uid);
        }

        /// <summary>
        /// Ownership is taken before destroying, matching the other ZDO changes in this file.
        /// </summary>
        internal static void Destroy(ZDO zdo)
        {
            zdo.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(zdo);
        }

        /// <summary>Копия списка объектов зоны.</summary>
        private static List<ZDO> ZoneObjects(Vector2s zone)
        {
            // Reads ZDOMan's sector array through reflection. An index past its end, or an empty
            // sector, gives an empty list. The result is a copy, so callers may destroy objects
            // while iterating.
            var sectors = (List<ZDO>[])_objectsBySector.GetValue(ZDOMan.instance);
            var index = ZoneSystem.SectorToIndex(zone).Sector;
            var list = index < sectors.Length ? sectors[index] : null;
            if (list == null)
            {
                return new List<ZDO>();
            }
            return new List<ZDO>(list);
        }

        /// <summary>Объекты в пределах испытания из зон 3×3 вокруг места.</summary>
        private static List<ZDO> AreaObjects(MineRun run)
        {
            var result = new List<ZDO>();
            // Only the 3×3 zones around the slot are searched. An object inside the area radius
            // but outside those zones is never counted.
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dy = -1; dy <= 1; dy++)
                {
                    result.AddRange(ZoneObjects(new Vector2s(run.Zone.x + dx, run.Zone.y + dy)).Where(z => InArea(run, z.GetPosition())));
                }
            }
            return result;
        }

        /// <summary>Точка внутри испытания: для подземелья — в границах комнат, для поверхности — в радиусе от центра.</summary>
        private static bool InArea(MineRun run, Vector3 p)
        {
            // For interiors, only points at interior height count. Rooms are loaded lazily, once.
            // Without room bounds the check falls back to the slot zone. RoomMin.y and RoomMax.y
            // hold world z values.
            if (run.Type.Interior)
            {
                if (p.y < InteriorMinY)
                {
                    return false;
                }
                if (!run.RoomsTried)
                {
                    LoadRooms(run);
                }
                if (!run.HasRoomBounds)
                {
                    return ZoneSystem.GetZone(p) == run.Zone;
                }
                return p.x >= run.RoomMin.x && p.x <= run.RoomMax.x && p.z >= run.RoomMin.y && p.z <= run.RoomMax.y;
            }
            if (!run.HasCenter || p.y >= InteriorMinY)
            {
                return false;
            }
            // Surface check uses horizontal distance only. Example: center (100, 30, 200) and
            // point (106, 31, 208) give an offset of 10, which is inside when AreaRadius is 10 or
            // more.
            var offset = new Vector2(p.x - run.Center.x, p.z - run.Center.z);
            return offset.magnitude <= run.Type.AreaRadius.Value;
        }

        private static string RoomName(int hash)
        {
            // Returns an empty string when the room database is absent or the hash is unknown, so
            // name checks simply fail to match.
            var room = DungeonDB.instance != null ? DungeonDB.instance.GetRoom(hash) : null;
            if (room == null)
            {
                return "";
            }
            return room.m_prefab.Name;
        }

        /// <summary>Удалить остатки прежних интерьеров над зонами 3×3 вокруг места.</summary>
        private static void PurgeInteriorLeftovers(MineType type, Vector2s slot)
        {
            // Removes every object at interior height in the 3×3 zones except players and
            // tombstones. The notable list, generators and creatures, only feeds the log.
            int removed = 0;
            var notable = new List<string>();
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dy = -1; dy <= 1; dy++)
                {
                    foreach (var zdo in ZoneObjects(new Vector2s(slot.x + dx, slot.y + dy)))
                    {
                        if (zdo.GetPosition().y < InteriorMinY || IsPlayer(zdo.GetPrefab()) || IsTombstone(zdo.GetPrefab()))
                        {
                            continue;
                        }
                        if (zdo.GetByteArray(ZDOVars.s_roomData, out _) || KindOf(zdo.GetPrefab()) == PrefabKind.Creature)
                        {
                            notable.Add(PrefabName(zdo.GetPrefab()));
                        }
                        Destroy(zdo);
                        removed++;
                    }
                }
            }
            if (removed > 0)
            {
                Plugin.Log.LogWarning($"{type.Title} {slot}: перед постройкой удалены остатки прежних испытаний внутри подземелий — {removed} объектов" +
                                      (notable.Count > 0 ? " (генераторы и существа: " + Summary(notable) + ")" : "") + ".");
            }
        }

        /// <summary>Генератор подземелья относится к локации этого вида испытания.</summary>
        private static bool IsOwnGenerator(MineRun run, ZDO zdo)
        {
            // A leading "DG_" is stripped, and the rest is matched case-insensitively anywhere in
            // the location name. For example, DG_Foo gives core Foo, which matches a location
            // named FooLair. An empty core never matches.
            var name = PrefabName(zdo.GetPrefab());
            var core = name.StartsWith("DG_") ? name.Substring(3) : name;
            return core.Length > 0 && run.Type.Location.Value.IndexOf(core, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Найти генератор подземелья места, удалить чужие генераторы, прочитать комнаты из roomData и вычислить границы.
        /// </summary>
        private static ZDO LoadRooms(MineRun run)
        {
            // Set first so InArea does not retry the load on every call, even when no generator is
            // found.
            run.RoomsTried = true;
            var generators = new List<ZDO>();
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dy = -1; dy <= 1; dy++)
                {
                    generators.AddRange(ZoneObjects(new Vector2s(run.Zone.x + dx, run.Zone.y + dy)).Where(z => z.GetPosition().y >= InteriorMinY && z.GetByteArray(ZDOVars.s_roomData, out _)));
                }
            }
            // The generator of this type's location is moved to the front and foreign generators
            // are destroyed. Without an own generator nothing is destroyed, and all candidates are
            // tried in found order.
            var own = generators.FirstOrDefault(z => IsOwnGenerator(run, z));
            if (own != null)
            {
                foreach (var other in generators.Where(z => z != own && !IsOwnGenerator(run, z)).ToList())
                {
                    Plugin.Log.LogWarning($"{run.Name}: чужой генератор подземелья {PrefabName(other.GetPrefab())} {other.m_uid} в {Round(other.GetPosition())} удалён.");
                    Destroy(other);
                    generators.Remove(other);
                }
                generators.Remove(own);
                generators.Insert(0, own);
            }
            foreach (var generator in generators)
            {
                if (!generator.GetByteArray(ZDOVars.s_roomData, out var data))
                {
                    continue;
                }
                run.Rooms.Clear();
                using (var reader = new BinaryReader(new MemoryStream(data)))
                {
                    int count = reader.ReadInt32();
                    // roomData is read as an int count followed by count records of equal size.
                    // Each record starts with a hash and three position floats (16 bytes), and the
                    // rest is skipped. Example: count 3 and 100 bytes give stride 32, and 4+96 =
                    // 100 passes; 101 bytes fail the check.
                    int stride = count > 0 ? (data.Length - 4) / count : 0;
                    if (stride < 16 || 4 + stride * count != data.Length)
                    {
                        Plugin.Log.LogError($"{run.Name}: неизвестный формат roomData ({data.Length} байт, комнат {count}).");
                        continue;
                    }
                    for (int i = 0; i < count; i++)
                    {
                        int hash = reader.ReadInt32();
                        var pos = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                        reader.ReadBytes(stride - 16);
                        run.Rooms.Add(new KeyValuePair<int, Vector3>(hash, pos));
                    }
                }
                // A generator with no rooms is passed over in favour of the next one.
                if (run.Rooms.Count == 0)
                {
                    continue;
                }
                // The bounds cover the generator and every room position, padded by 24 m. Example:
                // door (0,0) and rooms up to (40, 60) give bounds from (-24,-24) to (64, 84).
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

        /// <summary>Записать в лог комнаты подземелья места.</summary>
        private static void LogRooms(MineRun run)
        {
            // Logs only the first generator found in the slot zone itself, then returns.
            foreach (var zdo in ZoneObjects(run.Zone))
            {
                if (zdo.GetPosition().y < InteriorMinY || !zdo.GetByteArray(ZDOVars.s_roomData, out var data))
                {
                    continue;
                }
                using (var reader = new BinaryReader(new MemoryStream(data)))
                {
                    int count = reader.ReadInt32();
                    int stride = (data.Length - 4) / count;
                    for (int i = 0; i < count; i++)
                    {
                        int hash = reader.ReadInt32();
                        var pos = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                        // A rotation is read only when records are at least 32 bytes. Smaller
                        // records get identity, and their remaining bytes are skipped by the
                        // branches below.
                        var rot = stride >= 32 ? new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()) : Quaternion.identity;
                        if (stride > 32)
                        {
                            reader.ReadBytes(stride - 32);
                        }
                        if (stride > 16 && stride < 32)
                        {
                            reader.ReadBytes(stride - 16);
                        }
                        var room = DungeonDB.instance.GetRoom(hash);
                        var label = "?";
                        if (room != null)
                        {
                            // The room prefab is loaded so RoomInPrefab can be read, and it is
                            // always released again in finally.
                            room.m_prefab.Load();
                            try
                            {
                                var info = room.RoomInPrefab;
                                label = info == null
                                    ? room.m_prefab.Name
                                    : $"{room.m_prefab.Name} size {info.m_size} {(info.m_entrance ? "entrance " : "")}{(info.m_endCap ? "endcap " : "")}{(info.m_divider ? "divider" : "")}";
                            }
                            finally
                            {
                                room.m_prefab.Release();
                            }
                        }
                        Plugin.Log.LogInfo($"{run.Name}: комната {i}: {label} в {Round(pos)} (от входа {pos - zdo.GetPosition()}), поворот {rot.eulerAngles.y:0}°.");
                    }
                    return;
                }
            }
        }

        /// <summary>Вход подземелья: у генератора, лицом к первой комнате; в зале bossroom_ENTRANCE — на его полу.</summary>
        private static bool FindDungeonEntry(MineRun run, out Vector3 pos, out Quaternion rot)
        {
            // The outputs are zeroed so callers get defined values on failure. LoadRooms supplies
            // the generator and the room list, with this type's generator first.
            pos = Vector3.zero;
            rot = Quaternion.identity;
            var generator = LoadRooms(run);
            if (generator == null)
            {
                Plugin.Log.LogError($"{run.Name}: не найден генератор подземелья (roomData выше {InteriorMinY} м).");
                return false;
            }
            var door = generator.GetPosition();
            var firstRoom = run.Rooms[0].Value;
            run.Door = door;
            run.Center = door;
            run.HasCenter = true;
            // Inward is the horizontal direction from the door to the first room. If that is
            // almost zero (squared length 0.01 or less), the generator's forward is used. Example:
            // door (0, 5000, 0), room (0, 5000, 10), EntryOffset 3, EntryHeight 0.5 give (0,
            // 5000.5, 3).
            var inward = firstRoom - door;
            inward.y = 0f;
            inward = inward.sqrMagnitude > 0.01f ? inward.normalized : generator.GetRotation() * Vector3.forward;
            pos = door + inward * run.Type.EntryOffset.Value + Vector3.up * Plugin.EntryHeight.Value;
            rot = Quaternion.LookRotation(inward);
            var hall = RoomName(run.Rooms[0].Key);
            // An entrance hall named bossroom_ENTRANCE gets the portal 1.6 m lower on the same
            // line.
            if (hall.IndexOf("bossroom_ENTRANCE", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                pos = door + inward * run.Type.EntryOffset.Value + Vector3.up * (LairFloorOffset + Plugin.EntryHeight.Value);
                Plugin.Log.LogInfo($"{run.Name}: зал {hall} — портал на полу зала в {run.Type.EntryOffset.Value:0} м от входа.");
            }
            var zoneCenter = ZoneSystem.GetZonePos(run.Zone);
            // Reach is the largest distance of any bound edge from the zone center along x or z.
            // Values over 32 m are flagged in the log as leaving the zone.
            var reach = Mathf.Max(Mathf.Abs(run.RoomMin.x - zoneCenter.x), Mathf.Abs(run.RoomMax.x - zoneCenter.x), Mathf.Abs(run.RoomMin.y - zoneCenter.z), Mathf.Abs(run.RoomMax.y - zoneCenter.z));
            Plugin.Log.LogInfo($"{run.Name}: генератор {generator.m_uid} у входа {door}, комнат {run.Rooms.Count}, первая комната {firstRoom}; " +
                               $"границы подземелья {run.RoomMin}–{run.RoomMax} (до {reach:0} м от центра зоны{(reach > 32f ? ", выходит за зону" : "")}).");
            return true;
        }

        /// <summary>Вход поверхностной локации: от её центра в сторону центра мира, лицом к локации.</summary>
        private static bool FindAreaEntry(MineRun run, out Vector3 pos, out Quaternion rot)
        {
            pos = Vector3.zero;
            rot = Quaternion.identity;
            // The location's center is taken from the LocationProxy object in the slot zone,
            // identified by the hash of the proxy prefab's name.
            var proxy = ZoneSystem.instance.m_locationProxyPrefab.name.GetStableHashCode();
            var locationProxy = ZoneObjects(run.Zone).FirstOrDefault(z => z.GetPrefab() == proxy);
            if (locationProxy == null)
            {
                Plugin.Log.LogError($"{run.Name}: не найден LocationProxy локации.");
                return false;
            }
            run.Center = locationProxy.GetPosition();
            run.HasCenter = true;
            // The portal sits between the location and the world origin. Example: center (300, 40,
            // 400) gives direction (-0.6, 0, -0.8); with EntryOffset 10 the portal stands at x
            // 294, z 392, facing the location.
            var towardOrigin = -new Vector3(run.Center.x, 0f, run.Center.z).normalized;
            pos = run.Center + towardOrigin * run.Type.EntryOffset.Value;
            pos.y = run.Center.y + Plugin.EntryHeight.Value;
            rot = Quaternion.LookRotation(-towardOrigin);
            // The generator's terrain height is only logged, and the portal's height comes from
            // the location center.
            var ground = WorldGenerator.instance.GetHeight(pos.x, pos.z);
            Plugin.Log.LogInfo($"{run.Name}: центр локации {run.Center}, портал в {pos} (высота рельефа по генератору {ground:0.0}).");
            return true;
        }

        /// <summary>Создать ответный портал испытания.</summary>
        private static ZDO CreateInnerPortal(MineRun run, Vector3 pos, Quaternion rot, string tag)
        {
            // The configured prefab must carry TeleportWorld. The new portal copies the origin's
            // tag and is marked with InnerKey so scans skip it.
            var prefab = ZNetScene.instance.GetPrefab(Plugin.InnerPortalPrefab.Value);
            if (prefab == null || prefab.GetComponent<TeleportWorld>() == null)
            {
                Plugin.Log.LogError("Префаб " + Plugin.InnerPortalPrefab.Value + " не найден или не портал.");
                return null;
            }
            var portal = CreateObject(prefab, pos, rot);
            portal.Set(ZDOVars.s_tag, tag);
            portal.Set(InnerKey, 1);
            portal.Set(ZDOVars.s_health, SturdyHealth);
            return portal;
        }

        /// <summary>Поддерживать прочность ответного портала.</summary>
        private static void KeepSturdy(MineRun run)
        {
            // Health is restored to 10,000,000 when it drops below 5,000,000. A missing health
            // value reads as -1, which also counts as low. A value of exactly 0 is left alone.
            var innerZdo = run.Inner.IsNone() ? null : ZDOMan.instance.GetZDO(run.Inner);
            var health = innerZdo != null ? innerZdo.GetFloat(ZDOVars.s_health, -1f) : SturdyHealth;
            if (innerZdo != null && health != 0f && health < 5000000f)
            {
                innerZdo.Set(ZDOVars.s_health, SturdyHealth);
            }
        }

        /// <summary>Флаг пропуска правил create у Expand World Prefabs, если этот мод установлен.</summary>
        private static FieldInfo EwpSkip
        {
            get
            {
                // The type and field are looked up by name once. Null means the flag is not used,
                // and CreateObject skips setting it.
                if (!_ewpChecked)
                {
                    _ewpChecked = true;
                    var type = AccessTools.TypeByName("ExpandWorld.Prefab.HandleCreated");
                    _ewpSkip = type == null ? null : AccessTools.Field(type, "Skip");
                    Plugin.Log.LogInfo(_ewpSkip != null ? "Expand World Prefabs найден: объекты испытаний не проходят его правила create." : "Expand World Prefabs не найден (или изменился) — флаг пропуска не используется.");
                }
                return _ewpSkip;
            }
        }

        internal static ZDO CreateObject(GameObject prefab, Vector3 pos, Quaternion rot)
        {
            // A network object is created directly from the prefab hash without instantiating the
            // prefab. The skip flag is set during creation and restored only when a previous value
            // was read. Persistence, type and distance flags are then copied from the prefab's
            // ZNetView.
            var znv = prefab.GetComponent<ZNetView>();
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
                if (previous != null) EwpSkip.SetValue(null, previous);
            }
            zdo.Persistent = znv.m_persistent;
            zdo.Type = znv.m_type;
            zdo.Distant = znv.m_distant;
            zdo.SetPrefab(hash);
            zdo.SetRotation(rot);
            return zdo;
        }

        /// <summary>Онлайн-игроки в зоне места и вошедшие в подземелье.</summary>
        private static void TrackPlayers(MineRun run)
        {
            // inZone means the character is inside the slot's whole block, while inside means it
            // is within the trial area. These two tests drive the entry, exit and return logic
            // below.
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer.m_characterID.IsNone())
                {
                    continue;
                }
                ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (zdo == null)
                {
                    continue;
                }
                var pos = zdo.GetPosition();
                bool inZone = Pool.InBlock(run.Zone, pos);
                bool inside = InArea(run, pos);
                long playerId = zdo.GetLong(ZDOVars.s_playerID);
                // Each new player ID is written to the origin at once, so visitors survive a
                // restart and become members on clearing.
                if (inside && playerId != 0)
                {
                    if (run.Visitors.Add(playerId))
                    {
                        ZDOMan.instance.GetZDO(run.Origin)?.Set(VisitorsKey, WriteIds(run.Visitors));
                    }
                }
                // Участник зачищенного испытания получает награду, как только оказывается снаружи.
                if (run.Cleared && !inside)
                {
                    RewardOnExit(run, playerId);
                }
                // Ответный портал перенесён — игроков внутри один раз переносят к нему.
                if (inside && run.HasRelocation && run.Relocated.Add(peer.m_uid))
                {
                    var there = run.RelocatedPos + run.RelocatedRot * Vector3.forward * 1.5f + Vector3.up;
                    ZRoutedRpc.instance.InvokeRoutedRPC(zdo.GetOwner(), peer.m_characterID, "RPC_TeleportTo", new object[] { there, run.RelocatedRot, true });
                    Plugin.Log.LogInfo($"{run.Name}: {peer.m_playerName} перенесён к новому месту ответного портала.");
                }
                // Being inside cancels any pending return. The first entry marks presence and, for
                // an uncleared Ready run with a known enemy count, greets the player with the
                // count.
                if (inside)
                {
                    run.Returning.Remove(peer.m_uid);
                    if (run.Inside.Add(peer.m_uid))
                    {
                        MarkPresence(run, true);
                        Plugin.Log.LogInfo($"{run.Name}: вошёл {peer.m_playerName}.");
                        if (!run.Cleared && run.LastMobs > 0 && run.Stage == Stage.Ready)
                        {
                            // The boss is mentioned only for levels above 3 with a boss prefab
                            // set. The reward count is plural above 1.
                            var boss = run.Type.BossLevel.Value > 3 && run.Type.BossPrefab.Value != "" ? $" Босс уровня {run.Type.BossLevel.Value}." : "";
                            var reward = run.Type.RewardCount.Value > 1 ? $"получите {run.Type.RewardCount.Value} награды" : "получите награду";
                            Message(peer.m_uid, $"{run.Type.Title}. Врагов: {run.LastMobs}.{boss} Перебейте всех — {reward}.");
                        }
                    }
                    continue;
                }
                // Leaving the area: someone outside the whole block left through the portal or
                // died. Someone still in the block gets a 20 s return deadline.
                if (run.Inside.Remove(peer.m_uid))
                {
                    if (!inZone)
                    {
                        Plugin.Log.LogInfo($"{run.Name}: {peer.m_playerName} ушёл через портал или погиб.");
                        continue;
                    }
                    run.Returning[peer.m_uid] = Time.time + ReturnTimeout;
                    Plugin.Log.LogInfo($"{run.Name}: {peer.m_playerName} вышел за пределы испытания, возвращаю к порталу.");
                }
                // While a return is pending, the teleport is re-sent on every tick until the
                // player leaves the block or the deadline passes.
                if (run.Returning.TryGetValue(peer.m_uid, out float deadline))
                {
                    if (!inZone)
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
                        ReturnHome(run, peer, zdo);
                    }
                }
            }
        }

        /// <summary>Вернуть игрока к старому порталу испытания.</summary>
        private static void ReturnHome(MineRun run, ZNetPeer peer, ZDO player)
        {
            // Runs without a home point, such as orphans and self-tests, cannot return players, so
            // the entry is dropped.
            if (!run.HasHome)
            {
                Plugin.Log.LogWarning($"{run.Name}: {peer.m_playerName} вышел, но точка возврата неизвестна.");
                run.Returning.Remove(peer.m_uid);
                return;
            }
            var rot = run.HomeRot;
            // The target is 1.5 m in front of the origin and 1 m up, facing the portal's
            // direction.
            var target = run.Home + rot * Vector3.forward * 1.5f + Vector3.up;
            ZRoutedRpc.instance.InvokeRoutedRPC(player.GetOwner(), peer.m_characterID, "RPC_TeleportTo", new object[] { target, rot, true });
        }

        internal static void Message(long peerUid, string text)
        {
            // Sent to a single peer as a center-screen message.
            ZRoutedRpc.instance.InvokeRoutedRPC(peerUid, "ShowMessage", new object[] { (int)MessageHud.MessageType.Center, text });
        }

        /// <summary>
        /// Unparsable entries and zero IDs are skipped, so an empty or damaged string yields no
        /// members instead of an error.
        /// </summary>
        private static void ReadIds(string text, HashSet<long> ids)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            foreach (string s in text.Split(','))
            {
                if (long.TryParse(s, out long id) && id != 0)
                {
                    ids.Add(id);
                }
            }
        }

        private static string WriteIds(HashSet<long> ids)
        {
            return string.Join(",", ids);
        }

        /// <summary>Прочитать список ZDO-идентификаторов вида «пользователь:номер» через запятую.</summary>
        private static void ReadZdoIds(string text, HashSet<ZDOID> ids)
        {
            // Example: "123:45,7:8" yields two IDs. Entries without exactly one colon, or with
            // non-numeric parts, are skipped.
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            foreach (string s in text.Split(','))
            {
                var parts = s.Split(':');
                if (parts.Length == 2 && long.TryParse(parts[0], out long user) && uint.TryParse(parts[1], out uint id))
                {
                    ids.Add(new ZDOID(user, id));
                }
            }
        }

        private static string WriteZdoIds(HashSet<ZDOID> ids)
        {
            return string.Join(",", ids.Select(z => $"{z.UserID}:{z.ID}"));
        }

        /// <summary>Заполнить подземелье существами по расставленным в нём спавнерам.</summary>
        private static void Populate(MineRun run, Vector3 entry)
        {
            // Spawners are collected from the trial area and filtered by group through
            // ChooseSpawners. Each chosen one gets a single creature created directly at its
            // position.
            var spawners = new List<KeyValuePair<ZDO, CreatureSpawner>>();
            foreach (var zdo in AreaObjects(run))
            {
                if (KindOf(zdo.GetPrefab()) == PrefabKind.Spawner)
                {
                    var spawner = ZNetScene.instance.GetPrefab(zdo.GetPrefab()).GetComponent<CreatureSpawner>();
                    spawners.Add(new KeyValuePair<ZDO, CreatureSpawner>(zdo, spawner));
                }
            }
            int spawned = 0;
            int skipped = 0;
            // A level histogram with the index capped at 7. The log shows stars as level minus 1:
            // for example, three level-3 creatures print as "2★ — 3".
            int[] levels = new int[8];
            var bossName = run.Type.BossPrefab.Value.Trim();
            // Босс, уже стоящий в подземелье, поднимается до уровня босса на месте.
            var bossPromoted = bossName != "" && PromoteExistingBoss(run, bossName);
            if (bossPromoted) spawned++;
            foreach (var chosen in ChooseSpawners(spawners))
            {
                CreatureSpawner spawner = chosen.Value;
                // Spawners without a creature prefab, or whose global-key rules forbid spawning
                // now, produce nothing.
                if (spawner.m_creaturePrefab == null || !GlobalKeysAllow(spawner))
                {
                    skipped++;
                    continue;
                }
                var pos = chosen.Key.GetPosition();
                var isBoss = bossName != "" && spawner.m_creaturePrefab.name == bossName;
                // Босс уже есть — его спавнеры пропускаются.
                if (isBoss && bossPromoted)
                {
                    skipped++;
                    continue;
                }
                // A boss spawner uses the boss level, at least 1, and marks the boss as placed so
                // that SpawnBoss is skipped. Other creatures roll their level.
                int level = isBoss ? Mathf.Max(run.Type.BossLevel.Value, 1) : RollLevel(spawner, run.Type.MinLevel.Value);
                if (isBoss)
                {
                    bossPromoted = true;
                    Plugin.Log.LogInfo($"{run.Name}: босс {bossName} уровня {level} на месте своего спавнера {Round(pos)}.");
                }
                var mob = CreateObject(spawner.m_creaturePrefab, pos, Quaternion.Euler(0.0f, UnityEngine.Random.Range(0.0f, 360.0f), 0.0f));
                run.Spawned.Add(mob.m_uid);
                mob.Set(ZDOVars.s_level, level);
                if (spawner.m_setPatrolSpawnPoint)
                {
                    mob.Set(ZDOVars.s_patrolPoint, pos);
                    mob.Set(ZDOVars.s_patrol, true);
                }
                spawned++;
                levels[Mathf.Min(level, levels.Length - 1)]++;
            }
            // Every spawner found is destroyed, chosen or not, so only the creatures created here
            // remain.
            foreach (var pair in spawners)
            {
                Destroy(pair.Key);
            }
            // When neither an existing boss nor a boss spawner supplied one, a boss is placed by
            // SpawnBoss.
            if (!bossPromoted && SpawnBoss(run, entry))
            {
                spawned++;
            }
            run.Populated = spawned;
            var labels = string.Join(", ", Enumerable.Range(1, levels.Length - 1).Where(l => levels[l] > 0).Select(l => $"{l - 1}★ — {levels[l]}"));
            Plugin.Log.LogInfo($"{run.Name}: спавнеров {spawners.Count}, создано мобов {spawned} с боссом ({labels}), пропущено {skipped}; спавнеры удалены.");
        }

        /// <summary>Поднять до уровня босса ближайшего к первой комнате существа-босса, остальных таких же удалить.</summary>
        private static bool PromoteExistingBoss(MineRun run, string bossName)
        {
            // Bosses of this prefab in the area are sorted by horizontal distance to the first
            // room, or to the door without rooms. The nearest is recreated at boss level and
            // tracked, and any others are destroyed.
            var hash = bossName.GetStableHashCode();
            bool promoted = false;
            var hall = run.Rooms.Count > 0 ? run.Rooms[0].Value : run.Door;
            foreach (var boss in AreaObjects(run).Where(z => z.GetPrefab() == hash).OrderBy(z => { var p = z.GetPosition(); return new Vector2(p.x - hall.x, p.z - hall.z).magnitude; }))
            {
                if (promoted)
                {
                    Destroy(boss);
                    Plugin.Log.LogWarning($"{run.Name}: лишний {bossName} {Round(boss.GetPosition())} удалён.");
                    continue;
                }
                var pos = boss.GetPosition();
                var mob = Upgrade(boss, Mathf.Max(run.Type.BossLevel.Value, 1));
                run.Spawned.Add(mob.m_uid);
                promoted = true;
                Plugin.Log.LogInfo($"{run.Name}: босс {bossName} подземелья {Round(pos)} поднят до уровня {run.Type.BossLevel.Value}.");
            }
            return promoted;
        }

        /// <summary>Создать босса: в подземелье — в самой большой комнате лицом ко входу, на поверхности — напротив портала.</summary>
        private static bool SpawnBoss(MineRun run, Vector3 entry)
        {
            // The boss prefab must exist and have a Character component, otherwise the trial runs
            // without a boss.
            var name = run.Type.BossPrefab.Value.Trim();
            if (name == "")
            {
                return false;
            }
            var prefab = ZNetScene.instance.GetPrefab(name);
            if (prefab == null || prefab.GetComponent<Character>() == null)
            {
                Plugin.Log.LogError($"{run.Name}: босс {name} не найден или не существо — без босса.");
                return false;
            }
            Vector3 spot;
            Vector3 facing;
            string place;
            if (run.Type.Interior)
            {
                if (!BossRoom(run, out spot))
                {
                    Plugin.Log.LogError($"{run.Name}: не найдено подходящей комнаты для босса — без босса.");
                    return false;
                }
                // Indoors the boss faces the entrance from the chosen room and is lifted 0.5 m.
                facing = run.Door - spot;
                place = $"в комнате {spot} в {Vector3.Distance(spot, run.Door):0} м от входа";
                spot += Vector3.up * 0.5f;
            }
            else
            {
                // On the surface the boss stands beyond the center, seen from the portal, and
                // faces back toward it. The distance is min(10, AreaRadius/2): a radius of 30
                // gives 10 m and a radius of 12 gives 6 m.
                var sideways = run.Center - entry;
                sideways.y = 0;
                sideways = sideways.sqrMagnitude > 0.01f ? sideways.normalized : Vector3.forward;
                spot = run.Center + sideways * Mathf.Min(10f, run.Type.AreaRadius.Value * 0.5f) + Vector3.up * 1f;
                facing = -sideways;
                place = $"в {spot}, напротив портала";
            }
            facing.y = 0;
            var boss = CreateObject(prefab, spot, facing.sqrMagnitude > 0.01f ? Quaternion.LookRotation(facing) : Quaternion.identity);
            boss.Set(ZDOVars.s_level, Mathf.Max(run.Type.BossLevel.Value, 1));
            run.Spawned.Add(boss.m_uid);
            Plugin.Log.LogInfo($"{run.Name}: босс {name} уровня {run.Type.BossLevel.Value} {place}.");
            return true;
        }

        /// <summary>Комната с наибольшей площадью; при равной площади — дальняя от входа.</summary>
        private static bool BossRoom(MineRun run, out Vector3 best)
        {
            // Areas are cached per room hash. Rooms with area 0 are never chosen, so a dungeon
            // made only of entrances or dividers yields false.
            best = Vector3.zero;
            var bestArea = 0f;
            var bestDoor = -1f;
            var areas = new Dictionary<int, float>();
            foreach (var entry in run.Rooms)
            {
                if (!areas.TryGetValue(entry.Key, out float area))
                {
                    area = RoomArea(entry.Key);
                    areas[entry.Key] = area;
                }
                var doorDist = Vector3.Distance(entry.Value, run.Door);
                if (area > bestArea || (area > 0f && Mathf.Approximately(area, bestArea) && doorDist > bestDoor))
                {
                    best = entry.Value;
                    bestArea = area;
                    bestDoor = doorDist;
                }
            }
            return bestArea > 0f;
        }

        /// <summary>Площадь комнаты по её размеру; входы, заглушки и перегородки не считаются.</summary>
        private static float RoomArea(int hash)
        {
            // Unknown rooms and entrances, end caps and dividers count as 0. Otherwise the area is
            // size x times size z.
            var room = DungeonDB.instance.GetRoom(hash);
            if (room == null)
            {
                return 0f;
            }
            room.m_prefab.Load();
            try
            {
                var info = room.RoomInPrefab;
                if (info == null || info.m_entrance || info.m_endCap || info.m_divider)
                {
                    return 0f;
                }
                return info.m_size.x * info.m_size.z;
            }
            finally
            {
                room.m_prefab.Release();
            }
        }

        /// <summary>Из спавнеров одной группы выбрать не больше m_maxGroupSpawned по их весам.</summary>
        private static IEnumerable<KeyValuePair<ZDO, CreatureSpawner>> ChooseSpawners(List<KeyValuePair<ZDO, CreatureSpawner>> spawners)
        {
            // Ungrouped spawners pass through. Spawners sharing a group ID are chained into one
            // group whenever any pair is within the larger of their radii, so A–B and B–C join
            // even if A and C are far apart.
            var grouped = new HashSet<int>();
            for (int i = 0; i < spawners.Count; i++)
            {
                var spawner = spawners[i].Value;
                if (spawner.m_spawnGroupID == 0)
                {
                    yield return spawners[i];
                    continue;
                }
                if (grouped.Contains(i))
                {
                    continue;
                }
                var groupIndexes = new List<int> { i };
                grouped.Add(i);
                for (int a = 0; a < groupIndexes.Count; a++)
                {
                    var from = spawners[groupIndexes[a]];
                    for (int b = 0; b < spawners.Count; b++)
                    {
                        var to = spawners[b];
                        if (grouped.Contains(b) || to.Value.m_spawnGroupID != spawner.m_spawnGroupID)
                        {
                            continue;
                        }
                        var radius = Mathf.Max(from.Value.m_spawnGroupRadius, to.Value.m_spawnGroupRadius);
                        if (Vector3.Distance(from.Key.GetPosition(), to.Key.GetPosition()) <= radius)
                        {
                            grouped.Add(b);
                            groupIndexes.Add(b);
                        }
                    }
                }
                // Up to m_maxGroupSpawned picks, at least 1, are drawn without replacement,
                // weighted by spawner weight with a floor of 0.01.
                var max = Mathf.Max(1, spawner.m_maxGroupSpawned);
                var pool = new List<int>(groupIndexes);
                for (int pick = 0; pick < max && pool.Count > 0; pick++)
                {
                    // Example: weights 1 and 3 give a total of 4. A roll of 2.5 minus 1 leaves
                    // 1.5, then minus 3 leaves -1.5, so the second spawner is picked. The last
                    // candidate is the fallback.
                    var total = pool.Sum(k => Mathf.Max(0.01f, spawners[k].Value.m_spawnerWeight));
                    var roll = UnityEngine.Random.Range(0f, total);
                    var selected = pool[pool.Count - 1];
                    foreach (var candidate in pool)
                    {
                        roll -= Mathf.Max(0.01f, spawners[candidate].Value.m_spawnerWeight);
                        if (roll <= 0f)
                        {
                            selected = candidate;
                            break;
                        }
                    }
                    pool.Remove(selected);
                    yield return spawners[selected];
                }
            }
        }

        private static bool GlobalKeysAllow(CreatureSpawner spawner)
        {
            // A set blocking key forbids spawning, and a set required key must be present. Empty
            // strings mean no rule.
            if (spawner.m_blockingGlobalKey != "" && ZoneSystem.instance.GetGlobalKey(spawner.m_blockingGlobalKey))
            {
                return false;
            }
            return spawner.m_requiredGlobalKey == "" || ZoneSystem.instance.GetGlobalKey(spawner.m_requiredGlobalKey);
        }

        /// <summary>Уровень существа по правилам спавнера, не ниже заданного минимума.</summary>
        private static int RollLevel(CreatureSpawner spawner, int minLevel)
        {
            // Starting at m_minLevel, each step up succeeds with m_levelupChance percent until
            // m_maxLevel. Example: min 1, max 3, chance 10 usually gives 1. The result is then
            // raised to the trial's minimum.
            var level = spawner.m_minLevel;
            if (spawner.m_maxLevel > 1)
            {
                for (; level < spawner.m_maxLevel && UnityEngine.Random.Range(0f, 100f) <= spawner.m_levelupChance; level++)
                {
                }
            }
            return Mathf.Max(level, minLevel);
        }

        /// <summary>Сосчитать существ и спавнеры в испытании, поднять уровень слабых, подсказать игрокам, сколько осталось, и отметить зачистку.</summary>
        private static void UpdateMobs(MineRun run)
        {
            // Counts untamed creatures and spawners or nests in the area. The counts feed the
            // remaining-enemy hints, stall reports and the clearing check.
            var alive = 0;
            var spawners = 0;
            var upgraded = new List<string>();
            var aliveZdos = new List<ZDO>();
            foreach (var zdo in AreaObjects(run))
            {
                var kind = KindOf(zdo.GetPrefab());
                if (kind == PrefabKind.Creature)
                {
                    // Tamed creatures are neither counted nor upgraded.
                    if (zdo.GetBool(ZDOVars.s_tamed))
                    {
                        continue;
                    }
                    alive++;
                    aliveZdos.Add(zdo);
                    // A missing level reads as 1. Self-tests log counts without upgrading.
                    if (zdo.GetInt(ZDOVars.s_level, 1) < run.Type.MinLevel.Value && !run.SelfTest)
                    {
                        upgraded.Add(PrefabName(zdo.GetPrefab()));
                        // Weak creatures are recreated at the new level, not edited. The new
                        // object has a new ID, so a tracked creature's old ID is swapped for it
                        // and saved.
                        var raised = Upgrade(zdo, run.Type.MinLevel.Value);
                        if (run.Spawned.Remove(zdo.m_uid))
                        {
                            run.Spawned.Add(raised.m_uid);
                            ZDOMan.instance.GetZDO(run.Origin)?.Set(SpawnedKey, WriteZdoIds(run.Spawned));
                        }
                    }
                    continue;
                }
                if (kind == PrefabKind.Spawner || kind == PrefabKind.Nest)
                {
                    spawners++;
                }
            }
            if (upgraded.Count > 0)
            {
                Plugin.Log.LogInfo($"{run.Name}: пересозданы со звездой ({upgraded.Count}): {Summary(upgraded)}.");
            }
            // Any change resets the stall timer. After a kill, a hint goes to players inside when
            // 10 or fewer remain or the count is a multiple of 10, at most once per 5 s. For
            // example, going from 25 to 20 hints, but going to 23 does not.
            if (alive != run.LastMobs || spawners != run.LastSpawners)
            {
                bool killed = run.LastMobs > 0 && alive < run.LastMobs;
                run.LastMobs = alive;
                run.LastSpawners = spawners;
                run.MobsChangedAt = Time.time;
                run.StallReported = false;
                Plugin.Log.LogInfo($"{run.Name}: существ {alive}, спавнеров и гнёзд {spawners}, игроков внутри {run.Inside.Count}.");
                if (killed && alive > 0 && !run.Cleared && (alive <= 10 || alive % 10 == 0) && Time.time - run.LastHintAt >= 5)
                {
                    run.LastHintAt = Time.time;
                    foreach (var peer in run.Inside)
                    {
                        Message(peer, $"Осталось врагов: {alive}.");
                    }
                }
            }
            else if (alive > 0 && !run.Cleared && !run.StallReported && run.Inside.Count > 0 && run.Stage == Stage.Ready && Time.time - run.MobsChangedAt >= StallSeconds)
            {
                ReportStall(run, aliveZdos);
            }
            // The clearing check is skipped once cleared, when nothing was populated or tracked,
            // in a self-test, or outside the Ready stage.
            if (run.Cleared || run.Populated <= 0 && run.Spawned.Count == 0 || run.SelfTest || run.Stage != Stage.Ready)
            {
                return;
            }
            // Interior runs are cleared when no spawners or nests remain and either no creatures
            // are left or every tracked creature is gone.
            if (run.Type.Interior)
            {
                bool allGone = run.Spawned.Count > 0 && run.Spawned.All(id => ZDOMan.instance.GetZDO(id) == null);
                if (spawners == 0 && (alive == 0 || allGone))
                {
                    OnCleared(run);
                }
            }
            else
            {
                // Поверхность: считаются только созданные испытанием существа, а без них — боссы.
                var own = run.Spawned.Count(id => ZDOMan.instance.GetZDO(id) != null);
                if (run.Spawned.Count == 0)
                {
                    var boss = run.Type.BossPrefab.Value.Trim().GetStableHashCode();
                    own = AreaObjects(run).Count(z => z.GetPrefab() == boss);
                }
                if (own == 0)
                {
                    OnCleared(run);
                }
            }
        }

        /// <summary>Число врагов долго не меняется: список врагов в лог, игрокам внутри — расстояние и направление до ближайшего.</summary>
        private static void ReportStall(MineRun run, List<ZDO> alive)
        {
            // Marked first, so one report is sent per stall period. The log lists at most 20
            // enemies.
            run.StallReported = true;
            if (alive.Count == 0)
            {
                return;
            }
            var origin = run.HasCenter ? run.Center : Vector3.zero;
            var listed = string.Join("; ", alive.Take(20).Select(z => $"{PrefabName(z.GetPrefab())} ур.{z.GetInt(ZDOVars.s_level, 1)} {Round(z.GetPosition())} ({Vector3.Distance(z.GetPosition(), origin):0} м от {(run.Type.Interior ? "входа" : "центра")})"));
            Plugin.Log.LogInfo($"{run.Name}: врагов {alive.Count} без изменений {StallSeconds:0} с: {listed}{(alive.Count > 20 ? "; …" : "")}.");
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (!run.Inside.Contains(peer.m_uid))
                {
                    continue;
                }
                var zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (zdo == null)
                {
                    continue;
                }
                var from = zdo.GetPosition();
                var nearest = alive.OrderBy(z => Vector3.Distance(z.GetPosition(), from)).First();
                var delta = nearest.GetPosition() - from;
                var dist = new Vector2(delta.x, delta.z).magnitude;
                // Height is mentioned only when the nearest enemy is more than 3 m above or below.
                var h = delta.y > 3f ? $", на {delta.y:0} м выше" : delta.y < -3f ? $", на {-delta.y:0} м ниже" : "";
                Message(peer.m_uid, $"Осталось врагов: {alive.Count}. Ближайший — {dist:0} м {Direction(delta)}{h}.");
            }
        }

        private static string Direction(Vector3 d)
        {
            string[] names = { "к северу", "к северо-востоку", "к востоку", "к юго-востоку", "к югу", "к юго-западу", "к западу", "к северо-западу" };
            // The bearing is measured clockwise from +z toward +x and bucketed into 45° sectors.
            // Example: delta (1, 0, 1) is 45°, index 1, "northeast". (-1, 0, 0) is -90°, then
            // 270°, index 6, "west".
            int index = Mathf.RoundToInt((Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg + 360) % 360 / 45) % 8;
            return names[index];
        }

        private static string Round(Vector3 p)
        {
            return $"({p.x:0}; {p.y:0}; {p.z:0})";
        }

        private static string PrefabName(int hash)
        {
            var prefab = ZNetScene.instance.GetPrefab(hash);
            return prefab != null ? prefab.name : hash.ToString();
        }

        private static string Summary(List<string> names)
        {
            // Duplicates collapse into "name ×count", and single names stay plain.
            return string.Join(", ", names.GroupBy(n => n).Select(g => g.Count() > 1 ? $"{g.Key} ×{g.Count()}" : g.Key));
        }

        /// <summary>Пересоздать существо с заданным уровнем.</summary>
        private static ZDO Upgrade(ZDO zdo, int level)
        {
            // A new object with the same prefab, position and rotation replaces the old one, so
            // the creature gets a new ZDO ID. Only the level is set on it, and the old object is
            // destroyed.
            var mob = CreateObject(ZNetScene.instance.GetPrefab(zdo.GetPrefab()), zdo.GetPosition(), zdo.GetRotation());
            mob.Set(ZDOVars.s_level, level);
            Destroy(zdo);
            return mob;
        }

        private static PrefabKind KindOf(int hash)
        {
            // Precedence is spawner, then nest, then creature. Player prefabs never count as
            // creatures, and missing prefabs are cached as Other.
            if (!Kinds.TryGetValue(hash, out PrefabKind kind))
            {
                var prefab = ZNetScene.instance.GetPrefab(hash);
                kind = PrefabKind.Other;
                if (prefab != null)
                {
                    if (prefab.GetComponent<CreatureSpawner>() != null) kind = PrefabKind.Spawner;
                    else if (prefab.GetComponent<SpawnArea>() != null) kind = PrefabKind.Nest;
                    else if (prefab.GetComponent<Character>() != null && prefab.GetComponent<Player>() == null) kind = PrefabKind.Creature;
                }
                Kinds[hash] = kind;
            }
            return kind;
        }

        private enum PrefabKind { Other, Creature, Spawner, Nest }

        private static void OnCleared(MineRun run)
        {
            // Members are every visitor plus anyone inside or returning now. Those peers are told
            // the trial is cleared.
            run.Cleared = true;
            // Участники — все побывавшие внутри и те, кто сейчас внутри или возвращается к порталу.
            run.Members.UnionWith(run.Visitors);
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (run.Inside.Contains(peer.m_uid) || run.Returning.ContainsKey(peer.m_uid))
                {
                    var playerId = ZDOMan.instance.GetZDO(peer.m_characterID)?.GetLong(ZDOVars.s_playerID) ?? 0L;
                    if (playerId != 0)
                    {
                        run.Members.Add(playerId);
                    }
                    Message(peer.m_uid, $"{run.Type.Title}: зачищено! Возвращайтесь через портал — награда ждёт.");
                }
            }
            // Cleared state and members are saved on the origin before the chronicle is written,
            // so a chronicle failure cannot lose them.
            SaveState(run);
            Plugin.Log.LogInfo($"{run.Name}: зачищено, участников {run.Members.Count}: {string.Join(", ", run.Members)}.");
            WriteChronicle(run);
        }

        /// <summary>Записать победу в испытании в летопись мира.</summary>
        private static void WriteChronicle(MineRun run)
        {
            try
            {
                // Names are known only for online players; offline members are written with an
                // empty name. Any exception is logged, so a failed write never ends the run.
                var names = new Dictionary<long, string>();
                foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                {
                    var zdo = peer.m_characterID.IsNone() ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
                    var playerId = zdo == null ? 0 : zdo.GetLong(ZDOVars.s_playerID);
                    if (playerId != 0)
                    {
                        names[playerId] = peer.m_playerName;
                    }
                }
                var entry = new Elralix.Chronicle.ChronicleEntry
                {
                    Time = ZNet.instance.GetTimeSeconds(),
                    Date = DateTime.UtcNow.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                    Kind = "trial",
                    Id = run.Type.Id,
                    Result = "victory",
                    Players = run.Members.Select(id => new Elralix.Chronicle.ChroniclePlayer(id, names.TryGetValue(id, out var name) ? name : "")).ToList(),
                };
                var path = Elralix.Chronicle.ChronicleFile.PathFor(BepInEx.Paths.ConfigPath, ZNet.instance.GetWorldName());
                Elralix.Chronicle.ChronicleFile.Append(path, entry);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"{run.Name}: ошибка записи в летопись: {e}");
            }
        }

        private static void RewardOnExit(MineRun run, long playerId)
        {
            // Player ID 0, non-members and players already rewarded are ignored.
            if (playerId != 0 && run.Members.Contains(playerId) && !run.Rewarded.Contains(playerId))
            {
                Reward(run, playerId);
            }
        }

        /// <summary>Выдать игроку награды из списка вида испытания через Event Rewards, по возможности без повторов.</summary>
        private static void Reward(MineRun run, long playerId)
        {
            // The player is marked rewarded and saved before anything is queued. An empty pool, a
            // missing provider or a queueing error is therefore not retried. Items may be
            // separated by commas, semicolons or spaces.
            var rewardList = run.Type.RewardPool.Value.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            run.Rewarded.Add(playerId);
            SaveState(run);
            if (rewardList.Length == 0)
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
            // Draws RewardCount items, at least 1, preferring items whose key was not yet given in
            // this run. The identity is built from the type and origin ID, with "/r" appended from
            // the second reward on.
            for (int r = 1; r <= Math.Max(1, run.Type.RewardCount.Value); r++)
            {
                // Сначала предметы, которых ещё не выдавали.
                var fresh = rewardList.Where(id => !run.Given.Contains(ItemKey(id))).ToArray();
                var pick = fresh.Length > 0 ? fresh : rewardList;
                var item = pick[Rng.Next(pick.Length)];
                var identity = $"{run.Type.Id}:{run.Origin.UserID}:{run.Origin.ID}" + (r > 1 ? $"/{r}" : "");
                var error = (string)enqueue.Invoke(null, new object[] { playerId, item, identity });
                if (error != null)
                {
                    Plugin.Log.LogError($"{run.Name}: награда {item} игроку {playerId} не выдана: {error}.");
                    continue;
                }
                // Given is persisted after each successful item, so the preference for new items
                // survives a restart.
                run.Given.Add(ItemKey(item));
                ZDOMan.instance.GetZDO(run.Origin)?.Set(GivenKey, string.Join(",", run.Given));
                Plugin.Log.LogInfo($"{run.Name}: игроку {playerId} поставлена награда {item} ({identity}){(fresh.Length == 0 ? "; неповторяющиеся закончились" : "")}.");
            }
        }

        /// <summary>Ключ предмета награды без суффикса версии «_vN».</summary>
        internal static string ItemKey(string rewardId)
        {
            // Example: "sword_v12" becomes "sword". "sword_v" and "sword_vx" stay unchanged, as
            // does "_v3", because the suffix must follow at least one character.
            var version = rewardId.LastIndexOf("_v", StringComparison.Ordinal);
            return version > 0 && version + 2 < rewardId.Length && rewardId.Substring(version + 2).All(char.IsDigit) ? rewardId.Substring(0, version) : rewardId;
        }

        /// <summary>Метод ExternalRewards.Enqueue мода Event Rewards, если он установлен.</summary>
        private static MethodInfo RewardApi()
        {
            // Looked up by type name and signature once. A failed lookup is also remembered, as
            // null.
            if (!_rewardApiChecked)
            {
                _rewardApiChecked = true;
                var provider = AccessTools.TypeByName("EventRewards.ExternalRewards");
                _enqueueReward = provider == null ? null : AccessTools.Method(provider, "Enqueue", new[] { typeof(long), typeof(string), typeof(string) });
            }
            return _enqueueReward;
        }

        private static void Finish(MineRun run)
        {
            // Runs only after clearing, once nobody is inside or returning. Members still
            // unrewarded, such as offline visitors, are queued here. Both portals are then
            // destroyed and the slot moves to Closing.
            if (!run.Cleared || run.Inside.Count > 0 || run.Returning.Count > 0)
            {
                return;
            }
            // Участники, ещё не получившие награду.
            foreach (var id in run.Members.Where(id => !run.Rewarded.Contains(id)).ToList())
            {
                Reward(run, id);
            }
            var innerZdo = ZDOMan.instance.GetZDO(run.Inner);
            if (innerZdo != null)
            {
                Destroy(innerZdo);
            }
            var originZdo = ZDOMan.instance.GetZDO(run.Origin);
            if (originZdo != null)
            {
                Destroy(originZdo);
            }
            run.Stage = Stage.Closing;
            Plugin.Log.LogInfo($"{run.Name}: завершено, порталы разрушены; место будет очищено, когда рядом никого не будет.");
        }

        private static void SaveState(MineRun run)
        {
            // Without the origin nothing is saved, and the state stays only in memory.
            var origin = ZDOMan.instance.GetZDO(run.Origin);
            if (origin == null)
            {
                return;
            }
            origin.Set(ClearedKey, run.Cleared ? 1 : 0);
            origin.Set(MembersKey, WriteIds(run.Members));
            origin.Set(RewardedKey, WriteIds(run.Rewarded));
        }

        /// <summary>Перенести надгробие в точку и разослать изменение.</summary>
        internal static void MoveTombstone(ZDO zdo, Vector3 pos)
        {
            // The spawn point is moved along with the position, and the change is pushed to
            // clients immediately.
            zdo.SetOwner(ZDOMan.GetSessionID());
            zdo.SetPosition(pos);
            zdo.Set(ZDOVars.s_spawnPoint, pos);
            ZDOMan.instance.ForceSendZDO(zdo.m_uid);
        }

        /// <summary>Имена префабов с компонентом TombStone.</summary>
        private static List<string> _tombstonePrefabs;

        /// <summary>
        /// Перенести в точку спасения надгробия из несгенерированных зон и с мест испытаний, которые сейчас не идут.
        /// </summary>
        public static void RescueTombstones()
        {
            // Tombstone prefab names are gathered once. Each name's objects are fetched page by
            // page until the iterator returns true, and Distinct guards against duplicates in the
            // combined list.
            if (_tombstonePrefabs == null)
            {
                _tombstonePrefabs = ZNetScene.instance.m_prefabs.Where(p => p != null && p.GetComponent<TombStone>() != null).Select(p => p.name).ToList();
            }
            var zdos = new List<ZDO>();
            foreach (var name in _tombstonePrefabs)
            {
                int page = 0;
                while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(name, zdos, ref page))
                {
                    // Цикл по страницам
                }
            }
            bool havePoint = TryRescuePoint(out var point);
            int moved = 0;
            foreach (var zdo in zdos.Distinct())
            {
                var at = zdo.GetPosition();
                var zone = ZoneSystem.GetZone(at);
                // Tombstones in ungenerated zones are moved. In generated zones, only those within
                // a slot block whose run is not Ready or Generating are moved; all others are left
                // alone.
                var place = IsZoneGenerated(zone) ? null : $"несгенерированной зоны {zone}";
                if (place == null)
                {
                    var trial = Plugin.Types.FirstOrDefault(t => t.Slots.Any(s => Pool.InBlock(s, at)));
                    if (trial == null)
                    {
                        continue;
                    }
                    var slot = trial.Slots.First(s => Pool.InBlock(s, at));
                    if (Runs.TryGetValue(slot, out var run) && (run.Stage == Stage.Ready || run.Stage == Stage.Generating))
                    {
                        continue;
                    }
                    place = $"места испытания {slot}";
                }
                var owner = zdo.GetString(ZDOVars.s_ownerName);
                if (!havePoint)
                {
                    Plugin.Log.LogWarning($"Надгробие {owner} у {place} ({Round(at)}), а точка спасения (TombstoneRescuePoint) не задана — оставлено.");
                    continue;
                }
                var jitter = UnityEngine.Random.insideUnitCircle * 2f;
                var to = point + new Vector3(jitter.x, 0, jitter.y);
                MoveTombstone(zdo, to);
                moved++;
                Plugin.Log.LogInfo($"Надгробие {owner} перенесено из {place} ({Round(at)}) в точку спасения {Round(to)}.");
            }
            if (moved > 0)
            {
                Plugin.Log.LogInfo($"Спасено надгробий: {moved}.");
            }
            else
            {
                Plugin.Log.LogInfo($"Потерянных надгробий нет (проверено {zdos.Count}).");
            }
        }

        /// <summary>Точка спасения надгробий из настройки TombstoneRescuePoint («x,y,z»).</summary>
        private static bool TryRescuePoint(out Vector3 point)
        {
            // Parsed with the invariant culture. Example: "10, 35.5, -20" gives (10, 35.5, -20).
            // Any other part count or an unparsable part means no rescue point.
            point = Vector3.zero;
            var parts = Plugin.TombstoneRescuePoint.Value.Split(',');
            if (parts.Length != 3)
            {
                return false;
            }
            var value = new float[3];
            for (int i = 0; i < 3; i++)
            {
                if (!float.TryParse(parts[i].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value[i]))
                {
                    return false;
                }
            }
            point = new Vector3(value[0], value[1], value[2]);
            return true;
        }
    }
}
