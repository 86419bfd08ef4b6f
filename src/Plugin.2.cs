/*
 * Entry point of the BepInEx plugin. Awake binds the general settings and registers every trial
 * type: five base types, "+" versions of each, and two types that share another type's slots. It
 * then checks Mines.Init and applies the Harmony patches. Update runs only on a server once
 * locations are generated, and at most once a second. Its first pass loads the registry and
 * distributes slots among the types. Every pass scans key portals and ticks Mines, and one pass
 * about 20 s after start sweeps orphans and rescues tombstones. A prefix on Game.ConnectPortals
 * also scans key portals once Mines.Started is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MinePortal
{
    [BepInPlugin(Guid, Name, Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "elralix.MinePortal";
        public const string Name = "Mine Portal";
        public const string Version = "0.10.0";

        /// <summary>
        /// Assigned first in Awake. Pool and Registry log through it, so it must be set before they
        /// run.
        /// </summary>
        internal static ManualLogSource Log;

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<string> InnerPortalPrefab;
        internal static ConfigEntry<int> SlotSpacingZones;
        internal static ConfigEntry<int> PoolSlots;
        internal static ConfigEntry<float> EntryHeight;
        internal static ConfigEntry<float> GenerateTimeout;
        internal static ConfigEntry<int> IdleMinutes;
        internal static ConfigEntry<int> AbandonMinutes;
        internal static ConfigEntry<bool> SelfTest;
        internal static ConfigEntry<string> TombstoneRescuePoint;

        /// <summary>
        /// Order matters: AddPlus refers to Types[0]..Types[4] by index, so the first five Adds
        /// must keep their order.
        /// </summary>
        internal static readonly List<MineType> Types = new List<MineType>();

        /// <summary>
        /// Throttles Update to one pass per second of Time.time.
        /// </summary>
        private float _nextTick;
        private bool _started;
        /// <summary>
        /// Set to 20 s after the first pass; together with _swept it makes the orphan sweep and
        /// tombstone rescue run once per session.
        /// </summary>
        private float _sweepAt;
        private bool _swept;

        private void Awake()
        {
            Log = Logger;

            Enabled = Config.Bind("General", "Enabled", true, "Включает мод. Действует сразу.");
            InnerPortalPrefab = Config.Bind("Pool", "InnerPortalPrefab", "portal_wood",
                "Префаб ответного портала.");
            // Pool.Spacing raises values below 6 to 6. For example, 12 gives a block radius of
            // 12/2−1 = 5 zones.
            SlotSpacingZones = Config.Bind("Pool", "SlotSpacingZones", 12,
                "Шаг сетки мест в зонах (64 м). Каждое место занимает блок (шаг/2−1) зон вокруг себя — " +
                "сервер строит соседние зоны вокруг игроков, при очистке стирается весь блок. Применяется после перезапуска.");
            PoolSlots = Config.Bind("Pool", "SlotsPerType", 16, "Сколько мест держать для каждого вида испытания.");
            EntryHeight = Config.Bind("Pool", "EntryHeight", 0f,
                "Поправка высоты ответного портала, м.");
            GenerateTimeout = Config.Bind("Pool", "GenerateTimeoutSeconds", 60f,
                "Сколько секунд ждать генерации зоны, прежде чем отменить попытку.");
            IdleMinutes = Config.Bind("Lifetime", "IdleMinutes", 30,
                "Если в готовое испытание никто не вошёл за столько минут игрового времени сервера — оно обрушивается: " +
                "портал игрока остаётся (ресурсы целы), но отвязан и переименован. 0 — не обрушивать.");
            AbandonMinutes = Config.Bind("Lifetime", "AbandonMinutes", 120,
                "Если испытание посещали, но не зачистили, и внутри никого столько минут — оно обрушивается без награды. 0 — не обрушивать.");
            TombstoneRescuePoint = Config.Bind("Pool", "TombstoneRescuePoint", "",
                "Точка «x,y,z», куда переносятся надгробия игроков, оставшиеся в местах испытаний без живой попытки " +
                "(проверка при запуске и после каждой очистки). Пусто — только предупреждение в журнале.");
            SelfTest = Config.Bind("Debug", "SelfTestOnStart", false,
                "Только для тестовой копии: при запуске сервер сам строит по одному испытанию каждого вида без портала, " +
                "пишет в журнал и сразу очищает.");

            // Argument order after the location is boss, boss level, entry offset, area radius,
            // then the ring's inner and outer radius. The interior mine uses area radius 0 and is
            // disabled by default.
            Types.Add(MineType.Bind(Config, "Mine", "mine", "Заражённый рудник", true,
                Heightmap.Biome.Mistlands, "рудник", "Mistlands_DvergrTownEntrance1",
                "SeekerQueen", 3, 4f, 0f, 8800f, 9800f,
                1, 3f, enabled: false));
            Types.Add(MineType.Bind(Config, "Yagluth", "yagluth", "Алтарь Яглута", false,
                Heightmap.Biome.Plains, "яглут", "GoblinKing", "GoblinKing", 3, 16f, 80f, 5000f, 9800f));
            Types.Add(MineType.Bind(Config, "Moder", "moder", "Логово Модер", false,
                Heightmap.Biome.Mountain, "модер", "Dragonqueen", "Dragon", 3, 10f, 120f, 5000f, 9800f));
            Types.Add(MineType.Bind(Config, "Fader", "fader", "Алтарь Фадера", false,
                Heightmap.Biome.AshLands, "фадер", "FaderLocation", "Fader", 3, 12f, 80f, 5000f, 9800f, allowVisited: true));
            // A negative margin lets the arena terrain lie down to 1.5 m below water level,
            // because DryAround compares against waterLevel + margin.
            Types.Add(MineType.Bind(Config, "Bonemass", "bonemass", "Логово Массы костей", false,
                Heightmap.Biome.Swamp, "масса", "Bonemass", "Bonemass", 3, 12f, 40f, 2500f, 9800f,
                dryMargin: -1.5f));

            // «+» — то же, но босс уровня 6 и 2 награды; места — общие с «обычным».
            AddPlus("MinePlus", "mine_plus", "Заражённый рудник+", "рудник+", Types[0], false);
            AddPlus("YagluthPlus", "yagluth_plus", "Алтарь Яглута+", "яглут+", Types[1]);
            AddPlus("ModerPlus", "moder_plus", "Логово Модер+", "модер+", Types[2]);
            AddPlus("FaderPlus", "fader_plus", "Алтарь Фадера+", "фадер+", Types[3]);
            AddPlus("BonemassPlus", "bonemass_plus", "Логово Массы костей+", "масса+", Types[4]);

            // Логово Королевы — места общие с рудником.
            var queen = MineType.Bind(Config, "Queen", "queen", "Логово Королевы", true,
                Heightmap.Biome.Mistlands, "королева", "Mistlands_DvergrBossEntrance1",
                "SeekerQueen", 3, 10f, 0f, 8800f, 9800f);
            // Shares the mine's slot list. Update copies it by reference only after the mine's own
            // slots are found.
            queen.SlotsFrom = Types[0];
            Types.Add(queen);
            // QueenPlus is added after queen, so in Update queen already holds the mine's list
            // when QueenPlus takes queen.Slots.
            AddPlus("QueenPlus", "queen_plus", "Логово Королевы+", "королева+", queen);

            var eikthyr = MineType.Bind(Config, "Eikthyr", "eikthyr", "Поляна Эйктюра", false,
                Heightmap.Biome.BlackForest, "эйктюр", "Eikthyrnir",
                "Eikthyr", 3, 12f, 60f, 2500f, 9800f);
            Types.Add(eikthyr);
            AddPlus("EikthyrPlus", "eikthyr_plus", "Поляна Эйктюра+", "эйктюр+", eikthyr);

            // Святилище Древнего — места общие с поляной Эйктюра.
            var elder = MineType.Bind(Config, "Elder", "elder", "Святилище Древнего", false,
                Heightmap.Biome.BlackForest, "древний", "GDKing",
                "gd_king", 3, 12f, 60f, 2500f, 9800f);
            elder.SlotsFrom = eikthyr;
            Types.Add(elder);
            AddPlus("ElderPlus", "elder_plus", "Святилище Древнего+", "древний+", elder);

            // Without the game methods Mines relies on, neither Harmony patches nor Update work
            // happens: the component is disabled, so Update no longer runs.
            if (!Mines.Init())
            {
                Log.LogError("Игра изменилась: не найдены нужные методы ZoneSystem/ZDOMan; мод ничего не делает.");
                // Disabling the component stops Unity from calling Update. The patches below are
                // not applied either.
                enabled = false;
                return;
            }

            // Patches only the methods declared in Patches.
            new Harmony(Guid).PatchAll(typeof(Patches));
            Log.LogInfo(Name + " " + Version + " загружен.");
        }

        // Версия «+» своего вида: те же настройки с другими значениями и приставкой «+» в имени; места — общие с базовым видом.
        private void AddPlus(string section, string id, string title, string keyTag, MineType b, bool enabled = true)
        {
            // The base type's current config values become the defaults of the "+" entries, and
            // BossLevel is fixed at 6. Once the "+" section exists in the config file, its stored
            // values take over.
            var p = MineType.Bind(Config, section, id, title, b.Interior, b.Biome, keyTag, b.Location.Value,
                b.BossPrefab.Value, 6, b.EntryOffset.Value, b.AreaRadius.Value, b.MinRadius.Value, b.MaxRadius.Value,
                2 /*RewardCount*/, b.DryMargin.Value, enabled);
            // Marks the type as sharing slots, so Update assigns b.Slots to it instead of
            // searching.
            p.SlotsFrom = b;
            Types.Add(p);
        }

        private void Update()
        {
            // Every tick needs a running server with all game singletons present and locations
            // generated; otherwise nothing happens.
            if (!Enabled.Value || ZNet.instance == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null ||
                ZDOMan.instance == null || WorldGenerator.instance == null || !ZoneSystem.instance.LocationsGenerated) return;
            if (Time.time < _nextTick) return;
            _nextTick = Time.time + 1f;

            if (!_started)
            {
                // Set before the work below, so the start block runs once even if a later step
                // throws.
                _started = true;
                _sweepAt = Time.time + 20f;
                Registry.Load();
                // Taken is static, so it is cleared before the types claim slots in this session.
                Pool.Reset();
                // Сначала виды со своими местами (пепельные земли и болота — первыми), затем виды с общими местами.
                foreach (var t in Types.Where(p => p.SlotsFrom == null).OrderBy(p => p.Biome == Heightmap.Biome.AshLands || p.Biome == Heightmap.Biome.Swamp ? 0 : 1)
                    .Concat(Types.Where(p => p.SlotsFrom != null)))
                {
                    if (t.SlotsFrom != null)
                    {
                        // Same list instance, so shared types see the base type's slots.
                        t.Slots = t.SlotsFrom.Slots;
                        Log.LogInfo(string.Format("{0}: места общие с «{1}» ({2}), босс уровня {3}, наград {4}.",
                            t.Title, t.SlotsFrom.Title, t.Slots.Count, t.BossLevel.Value, t.RewardCount.Value));
                    }
                    else
                        Pool.Find(t, Mines.BlockUsable);
                }
                // Opens the ConnectPortals prefix, which checks this flag.
                Mines.Started = true;
                Mines.CheckBlockRadius();
                if (SelfTest.Value)
                    foreach (var t in Types) Mines.StartSelfTest(t);
            }

            Mines.ScanKeyPortals();
            if (!_swept && Time.time >= _sweepAt)
            {
                _swept = true;
                Mines.SweepOrphans();
                Mines.RescueTombstones();
            }
            Mines.Tick();
        }
    }

    internal static class Patches
    {
        [HarmonyPatch(typeof(Game), "ConnectPortals")]
        [HarmonyPrefix]
        private static void ConnectPortalsPrefix()
        {
            // Runs the same portal scan as Update, but only on a server after startup.
            if (Plugin.Enabled.Value && ZNet.instance != null && ZNet.instance.IsServer() && Mines.Started)
                Mines.ScanKeyPortals();
        }
    }
}
