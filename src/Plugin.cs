/*
 * Entry point of the BepInEx plugin: Awake binds the global settings, builds the fixed list of
 * trial kinds with their plus variants, applies Harmony patches and starts Mines, while Update
 * drives the client window every frame and the server logic about once per second. The server part
 * waits until the world's locations exist, then on its first tick loads the registry and assigns
 * grid slots to every kind. Later ticks scan portals, serve the admin command file, run a single
 * orphan and tombstone sweep shortly after startup, and call Mines.Tick. Patches also scans key
 * portals just before the game links portals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;
using Logger = BepInEx.Logging.Logger;

namespace MinePortal;

[BepInPlugin(Guid, Name, Version)]
[BepInDependency("com.jotunn.jotunn")]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Used as the Harmony id and as the id passed when checking the admin command file.
    /// </summary>
    public const string Guid = "elralix.MinePortal";
    public const string Name = "Mine Portal";
    public const string Version = "0.15.0";

    /// <summary>
    /// Assigned first in Awake; code that runs before Awake would find it null.
    /// </summary>
    internal static global::BepInEx.Logging.ManualLogSource Log;

    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<bool> WindowEnabled;
    internal static ConfigEntry<string> InnerPortalPrefab;
    internal static ConfigEntry<int> SlotSpacingZones;
    internal static ConfigEntry<int> PoolSlots;
    internal static ConfigEntry<float> EntryHeight;
    internal static ConfigEntry<float> GenerateTimeout;
    internal static ConfigEntry<int> IdleMinutes;
    internal static ConfigEntry<int> AbandonMinutes;
    internal static ConfigEntry<bool> SelfTest;

    /// <summary>
    /// Order matters: AddPlus calls index Types[0] to Types[4], so the first five base kinds must
    /// stay first and in this order, and the startup slot pass keeps list order among kinds that
    /// share slots.
    /// </summary>
    internal static readonly List<MineType> Types = new();

    /// <summary>
    /// Becomes true only after Mines.Init succeeds; Update then serves only the admin file while it
    /// stays false.
    /// </summary>
    internal static bool Ready;
    /// <summary>
    /// Time.time before which Update skips the server work; each run pushes it one second ahead.
    /// </summary>
    private float _nextTick;
    /// <summary>
    /// Guards the one-time startup block in Update.
    /// </summary>
    private bool _started;
    /// <summary>Разовый обход сирот и надгробий после запуска.</summary>
    private float _sweepAt;
    private bool _swept;

    /// <summary>Точка, куда переносятся надгробия, оставшиеся в местах испытаний без живой попытки.</summary>
    internal static ConfigEntry<string> TombstoneRescuePoint;

    /// <summary>
    /// Bound entries keep their values from the config file; the defaults here apply only when an
    /// entry is missing.
    /// </summary>
    private void Awake()
    {
        Log = Logger;
        Enabled = Config.Bind("General", "Enabled", true, "Включает мод. Действует сразу.");
        WindowEnabled = Config.Bind("Window", "Enabled", true,
            "Окно выбора испытания у портала по Shift+E и строка подсказки о нём. На сервере false — список испытаний не отдаётся никому; на клиенте false — подсказки и окна нет у этого игрока. Испытания по имени портала работают в любом случае. Действует сразу.");
        InnerPortalPrefab = Config.Bind("Pool", "InnerPortalPrefab", "portal_wood", "Префаб ответного портала.");
        SlotSpacingZones = Config.Bind("Pool", "SlotSpacingZones", 12,
            "Шаг сетки мест в зонах (64 м). Каждое место занимает блок (шаг/2−1) зон вокруг себя — сервер строит соседние зоны вокруг игроков, при очистке стирается весь блок. Применяется после перезапуска.");
        PoolSlots = Config.Bind("Pool", "SlotsPerType", 16, "Сколько мест держать для каждого вида испытания.");
        EntryHeight = Config.Bind("Pool", "EntryHeight", 0f,
            "Поправка высоты ответного портала, м.");
        GenerateTimeout = Config.Bind("Pool", "GenerateTimeoutSeconds", 60f,
            "Сколько секунд ждать генерации зоны, прежде чем отменить попытку.");
        IdleMinutes = Config.Bind("Lifetime", "IdleMinutes", 30,
            "Если в готовое испытание никто не вошёл за столько минут игрового времени сервера — оно обрушивается: портал игрока остаётся (ресурсы целы), но отвязан и переименован. 0 — не обрушивать.");
        AbandonMinutes = Config.Bind("Lifetime", "AbandonMinutes", 120,
            "Если испытание посещали, но не зачистили, и внутри никого столько минут — оно обрушивается без награды. 0 — не обрушивать.");
        SelfTest = Config.Bind("Debug", "SelfTestOnStart", false,
            "Только для тестовой копии: при запуске сервер сам строит по одному испытанию каждого вида без портала, пишет в журнал и сразу очищает.");
        TombstoneRescuePoint = Config.Bind("Pool", "TombstoneRescuePoint", "",
            "Точка «x,y,z», куда переносятся надгробия игроков, оставшиеся в местах испытаний без живой попытки (проверка при запуске и после каждой очистки). Пусто — только предупреждение в журнале.");

        // Types[0]; this kind is disabled by default, and its plus variant is also created
        // disabled.
        Types.Add(MineType.Bind(Config, "Mine", "mine", "Заражённый рудник", true, Heightmap.Biome.Mistlands, "рудник",
            "Mistlands_DvergrTownEntrance1", "SeekerQueen", 3, entryOffset: 4f, areaRadius: 0f, minRadius: 8800f, maxRadius: 9800f, enabled: false, minLevel: 2));
        Types.Add(MineType.Bind(Config, "Yagluth", "yagluth", "Алтарь Яглута", false, Heightmap.Biome.Plains, "яглут",
            "GoblinKing", "GoblinKing", 3, entryOffset: 16f, areaRadius: 80f, minRadius: 5000f, maxRadius: 9800f, minLevel: 2));
        Types.Add(MineType.Bind(Config, "Moder", "moder", "Логово Модер", false, Heightmap.Biome.Mountain, "модер",
            "Dragonqueen", "Dragon", 3, entryOffset: 10f, areaRadius: 120f, minRadius: 5000f, maxRadius: 9800f, minLevel: 2));
        Types.Add(MineType.Bind(Config, "Fader", "fader", "Алтарь Фадера", false, Heightmap.Biome.AshLands, "фадер",
            "FaderLocation", "Fader", 3, entryOffset: 12f, areaRadius: 80f, minRadius: 5000f, maxRadius: 9800f, allowVisited: true, minLevel: 2));
        Types.Add(MineType.Bind(Config, "Bonemass", "bonemass", "Логово Массы костей", false, Heightmap.Biome.Swamp, "масса",
            "Bonemass", "Bonemass", 3, entryOffset: 12f, areaRadius: 40f, minRadius: 2500f, maxRadius: 9800f, dryMargin: -1.5f, minLevel: 2));

        // Плюс-варианты: места и радиусы — те же, что у базового
        AddPlus("MinePlus", "mine_plus", "Заражённый рудник+", "рудник+", Types[0], false);
        // Indexes 1–4 are Yagluth, Moder, Fader and Bonemass as added above; each plus kind is
        // appended after all five bases, so these indexes stay valid.
        AddPlus("YagluthPlus", "yagluth_plus", "Алтарь Яглута+", "яглут+", Types[1]);
        AddPlus("ModerPlus", "moder_plus", "Логово Модер+", "модер+", Types[2]);
        AddPlus("FaderPlus", "fader_plus", "Алтарь Фадера+", "фадер+", Types[3]);
        AddPlus("BonemassPlus", "bonemass_plus", "Логово Массы костей+", "масса+", Types[4]);

        // The Queen takes its places from the mine through SlotsFrom, so Pool.Find never runs for
        // it; QueenPlus then points at the Queen, and because the Queen comes first in Types it
        // receives the mine's list before QueenPlus copies it from the Queen.
        var queen = MineType.Bind(Config, "Queen", "queen", "Логово Королевы", true, Heightmap.Biome.Mistlands,
            "королева", "Mistlands_DvergrBossEntrance1", "SeekerQueen", 3, entryOffset: 10f,
            areaRadius: 0f, minRadius: 8800f, maxRadius: 9800f, minLevel: 2);
        queen.SlotsFrom = Types[0];
        Types.Add(queen);
        AddPlus("QueenPlus", "queen_plus", "Логово Королевы+", "королева+", queen);

        var eik = MineType.Bind(Config, "Eikthyr", "eikthyr", "Поляна Эйктюра", false, Heightmap.Biome.BlackForest,
            "эйктюр", "Eikthyrnir", "Eikthyr", 3, entryOffset: 12f, areaRadius: 60f, minRadius: 2500f, maxRadius: 9800f, minLevel: 2);
        Types.Add(eik);
        AddPlus("EikthyrPlus", "eikthyr_plus", "Поляна Эйктюра+", "эйктюр+", eik);
        // Elder shares Eikthyr's places the same way, and ElderPlus, added after it, ends up with
        // that same list.
        var elder = MineType.Bind(Config, "Elder", "elder", "Святилище Древнего", false, Heightmap.Biome.BlackForest,
            "древний", "GDKing", "gd_king", 3, entryOffset: 12f, areaRadius: 60f, minRadius: 2500f, maxRadius: 9800f, minLevel: 2);
        elder.SlotsFrom = eik;
        Types.Add(elder);
        AddPlus("ElderPlus", "elder_plus", "Святилище Древнего+", "древний+", elder);

        // Kell is the only kind with phases, no-star prefabs, removed prefabs and suppressed keys
        // by default; its plus variant inherits all four through AddPlus.
        var kell = MineType.Bind(Config, "Kell", "kell", "Чертог Келла", true, Heightmap.Biome.DeepNorth, "келл",
            "DN_Bossroom", "FrozenKing", 3, entryOffset: 6f, areaRadius: 0f, minRadius: 6000f, maxRadius: 9800f, minLevel: 1,
            phases: "FrozenKing_p2,FrozenKing_p3", noStar: "Aspect_*",
            removePrefabs: "offeraltar_FrozenKing_bossroom", suppressKeys: "defeated_frozenking,defeated_frozenking_p3");
        Types.Add(kell);
        AddPlus("KellPlus", "kell_plus", "Чертог Келла+", "келл+", kell);

        var harmony = new Harmony(Guid);
        // A failure in any of these patches is only logged, and Awake goes on to the admin channel
        // and Mines.Init. The connection patch is applied in every mode; the window and input
        // patches only when there is a display.
        try
        {
            harmony.PatchAll(typeof(NewConnectionPatch));
            if (!Application.isBatchMode)
            {
                harmony.PatchAll(typeof(PortalHoverPatch));
                harmony.PatchAll(typeof(PortalInteractPatch));
                harmony.PatchAll(typeof(LocalPlayerHitPatch));
                harmony.PatchAll(typeof(ControllerInputPatch));
                harmony.PatchAll(typeof(PlayerInputPatch));
                harmony.PatchAll(typeof(MenuPatch));
            }
        }
        catch (Exception e)
        {
            Log.LogError("Окно выбора испытания не подключено (игра изменилась?): " + e);
        }

        // Registered before Mines.Init, so the admin channel exists even when Init fails and the
        // mod otherwise does nothing.
        global::Elralix.Admin.AdminChannel.Register("trials", TrialsAdmin.Verbs, TrialsAdmin.Handle, Log);

        // On failure Awake returns here: Ready stays false, and neither Patches nor
        // WorldKeyGuardPatch is applied.
        if (!Mines.Init())
        {
            Log.LogError("Игра изменилась: не найдены нужные методы ZoneSystem/ZDOMan; мод ничего не делает.");
            return;
        }

        Ready = true;
        harmony.PatchAll(typeof(Patches));
        // The world key guard is applied only on a dedicated (batch mode) server.
        if (Application.isBatchMode)
            harmony.PatchAll(typeof(WorldKeyGuardPatch));
        Log.LogInfo($"Mine Portal {Version} загружен ({(Application.isBatchMode ? "сервер" : "клиент: испытания ведёт сервер, здесь только окно выбора")}).");
    }

    /// <summary>Плюс-вариант: место, кольцо и радиусы — от базового, босс уровня 6, наград две.</summary>
    private void AddPlus(string section, string id, string title, string keyTag, MineType b, bool enabled = true)
    {
        var t = MineType.Bind(Config, section, id, title, b.Interior, b.Biome, keyTag, b.Location.Value,
            b.BossPrefab.Value, 6, b.EntryOffset.Value, b.AreaRadius.Value, b.MinRadius.Value, b.MaxRadius.Value,
            2, b.DryMargin.Value, enabled, minLevel: b.MinLevel.Value,
            phases: b.BossPhases.Value, noStar: b.NoStarPrefabs.Value, removePrefabs: b.RemovePrefabs.Value,
            suppressKeys: b.SuppressWorldKeys.Value);
        // With SlotsFrom set, startup never calls Pool.Find for a plus kind.
        t.SlotsFrom = b;
        t.PlusOf = b;
        Types.Add(t);
    }

    /// <summary>
    /// Runs every frame on both client and server; only the part after the throttle is server work.
    /// </summary>
    private void Update()
    {
        if (!Application.isBatchMode)
        {
            try
            {
                TrialWindow.Update();
            }
            catch (Exception e)
            {
                Log.LogError("Окно испытаний: Update: " + e);
            }
        }

        // The admin channel ticks every frame, before any server check, so it also runs on
        // clients.
        global::Elralix.Admin.AdminChannel.Tick();
        // Server work starts only when every game singleton exists and location generation has
        // finished; until then the startup block below cannot run.
        if (!Enabled.Value || ZNet.instance == null || !ZNet.instance.IsServer() ||
            ZoneSystem.instance == null || ZDOMan.instance == null || WorldGenerator.instance == null ||
            !ZoneSystem.instance.LocationsGenerated)
        {
            return;
        }

        // Example: at Time.time 10.3 the next run is set to 11.3, so calls in between return here.
        if (Time.time < _nextTick)
            return;
        _nextTick = Time.time + 1f;
        // Without Mines.Init only the command file is served; TrialsAdmin answers that the mod is not running.
        if (!Ready)
        {
            global::Elralix.Admin.AdminChannel.CheckFile(Guid, "Испытания", TrialsAdmin.Handle);
            return;
        }

        if (!_started)
        {
            _started = true;
            // The orphan sweep is scheduled 20 s of Time.time after startup.
            _sweepAt = Time.time + 20f;
            Registry.Load();
            Pool.Reset();
            // Kinds with their own places go first, AshLands and Swamp kinds ahead of the rest;
            // OrderBy is stable, so the remaining order follows Types. Pool's taken list is
            // shared, so earlier kinds get first pick of overlapping grid positions. Kinds with
            // SlotsFrom come last, when their source lists are already filled.
            foreach (var t in Types.Where(t => t.SlotsFrom == null)
                         .OrderBy(t => t.Biome == Heightmap.Biome.AshLands || t.Biome == Heightmap.Biome.Swamp ? 0 : 1)
                         .Concat(Types.Where(t => t.SlotsFrom != null)))
            {
                if (t.SlotsFrom != null)
                {
                    // Assigns the list reference itself, so the two kinds share one list rather
                    // than hold copies.
                    t.Slots = t.SlotsFrom.Slots;
                    Log.LogInfo($"{t.Title}: места общие с «{t.SlotsFrom.Title}» ({t.Slots.Count}), босс уровня {t.BossLevel.Value}, наград {t.RewardCount.Value}.");
                }
                else
                {
                    // Mines.BlockUsable decides whether a candidate block may be used.
                    Pool.Find(t, Mines.BlockUsable);
                }
            }

            // Set only after every kind has places; the ConnectPortals prefix waits for it.
            Mines.Started = true;
            Mines.CheckBlockRadius();
            if (SelfTest.Value)
            {
                foreach (var t in Types)
                    Mines.StartSelfTest(t);
            }
        }

        Mines.ScanKeyPortals();
        global::Elralix.Admin.AdminChannel.CheckFile(Guid, "Испытания", TrialsAdmin.Handle);
        // Runs once: the first tick at or after _sweepAt.
        if (!_swept && Time.time >= _sweepAt)
        {
            _swept = true;
            Mines.SweepOrphans();
            Mines.RescueTombstones();
        }
        Mines.Tick();
    }

    /// <summary>Draws the trial window with the engine's immediate GUI; a dedicated server (batch mode) has none.</summary>
    private void OnGUI()
    {
        if (Application.isBatchMode)
            return;
        try
        {
            TrialWindow.OnGUI();
        }
        catch (Exception e)
        {
            Log.LogError("Окно испытаний: OnGUI: " + e);
        }
    }
}

/// <summary>Патчи игры, нужные серверу испытаний.</summary>
internal static class Patches
{
    /// <summary>
    /// A Harmony prefix, so the scan runs before the game's own ConnectPortals, and only on the
    /// server after startup has finished.
    /// </summary>
    [HarmonyPatch(typeof(Game), "ConnectPortals")]
    [HarmonyPrefix]
    private static void ConnectPortalsPrefix()
    {
        if (Plugin.Enabled.Value && ZNet.instance != null && ZNet.instance.IsServer() && Mines.Started)
            Mines.ScanKeyPortals();
    }
}
