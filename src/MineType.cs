/*
 * Describes one kind of trial: its fixed identity (id, title, interior flag, biome) plus one
 * BepInEx config entry per tunable, all bound under that kind's own config section by Bind. Plugin
 * creates each kind once at startup, links plus variants to their base through SlotsFrom and
 * PlusOf, and lets Pool.Find fill Slots. IsKeyTag is the check for whether a portal name opens
 * this kind.
 */
using System.Collections.Generic;
using BepInEx.Configuration;

namespace MinePortal;

/// <summary>Один вид испытания: свои ключ, локация, босс и место.</summary>
internal sealed class MineType
{
    /// <summary>
    /// Id, Title, Interior and Biome come straight from Bind's arguments and have no config entry,
    /// so a config file cannot change them.
    /// </summary>
    public string Id;
    public string Title;
    public bool Interior;
    public Heightmap.Biome Biome;
    public ConfigEntry<bool> Enabled;

    public ConfigEntry<string> KeyTag;
    public ConfigEntry<string> Location;
    public ConfigEntry<string> BossPrefab;

    public ConfigEntry<int> BossLevel;
    public ConfigEntry<int> MinLevel;
    public ConfigEntry<string> RewardPool;
    public ConfigEntry<string> RewardPool2;
    public ConfigEntry<string> BonusRewards;
    public ConfigEntry<float> EntryOffset;
    public ConfigEntry<float> AreaRadius;
    public ConfigEntry<float> MinRadius;
    public ConfigEntry<float> MaxRadius;
    public ConfigEntry<int> RewardCount;
    public ConfigEntry<float> DryMargin;
    public ConfigEntry<bool> AllowVisited;
    public ConfigEntry<string> BossPhases;
    public ConfigEntry<float> PhaseGapSeconds;
    public ConfigEntry<string> NoStarPrefabs;
    public ConfigEntry<string> RemovePrefabs;
    public ConfigEntry<string> SuppressWorldKeys;

    /// <summary>Общие места берутся у указанного вида (плюс-вариант делит места с базовым).</summary>
    public MineType SlotsFrom;
    /// <summary>
    /// Pool.Find clears and refills this list; a kind with SlotsFrom has it replaced at startup by
    /// the very same list object as its source, so both kinds see one shared list.
    /// </summary>
    public List<Vector2s> Slots = new();
    /// <summary>
    /// Set only by Plugin.AddPlus to the base kind; null on every base kind.
    /// </summary>
    public MineType PlusOf;

    /// <summary>
    /// Every argument after biome is only the default of its config entry; once the entry is stored
    /// in the config file, BepInEx returns the stored value and ignores the argument. Several keys
    /// differ from the field names: DryMargin is stored as "MinGroundAboveWater", MinRadius and
    /// MaxRadius as "PoolMinRadius" and "PoolMaxRadius", and AllowVisited as "AllowVisitedPlaces".
    /// RewardPool, RewardPool2 and BonusRewards have no parameter and always default to an empty
    /// string. PhaseGapSeconds always defaults to 20, limited to 5–300.
    /// </summary>
    public static MineType Bind(ConfigFile config, string section, string id, string title, bool interior,
        Heightmap.Biome biome, string keyTag, string location, string boss, int bossLevel,
        float entryOffset, float areaRadius, float minRadius, float maxRadius,
        int rewardCount = 1, float dryMargin = 3f, bool enabled = true, bool allowVisited = false,
        int minLevel = 2, string phases = "", string noStar = "", string removePrefabs = "",
        string suppressKeys = "")
    {
        // The interior flag changes only the description text of DryMargin, EntryOffset,
        // AreaRadius and MinRadius here; their values are bound the same either way.
        return new MineType
        {
            Id = id,
            Title = title,
            Interior = interior,
            Biome = biome,
            Enabled = config.Bind(section, "Enabled", enabled, $"Включает «{title}»."),
            KeyTag = config.Bind(section, "KeyTag", keyTag,
                "Имя портала, которое открывает испытание. При сверке не учитываются регистр, пробелы (в том числе внутри), «ё» и «е» считаются одной буквой, слово «плюс» в конце равно «+»."),
            Location = config.Bind(section, "Location", location, "Локация, создаваемая для каждой попытки (имя из ZoneSystem)."),
            BossPrefab = config.Bind(section, "BossPrefab", boss,
                "Босс каждой новой попытки (префаб); его убийство нужно для зачистки. Пусто — без босса. Добыча и ключ мира — ванильные."),
            BossLevel = config.Bind(section, "BossLevel", bossLevel, new ConfigDescription(
                "Уровень босса: 1 — без звезды, 2 — одна, 3 — две звезды (здоровье ×3, урон ×2), 6 — «пять звёзд» (здоровье ×6, урон ×3,5). У босса с фазами (BossPhases) — уровень последней фазы, прежние фазы без звёзд.",
                new AcceptableValueRange<int>(1, 10))),
            MinLevel = config.Bind(section, "MinLevel", minLevel, new ConfigDescription(
                "Минимальный уровень остальных мобов: 2 — одна звезда.", new AcceptableValueRange<int>(1, 3))),
            RewardPool = config.Bind(section, "RewardPool", "",
                "Идентификаторы наград Event Rewards через запятую; каждому участнику зачистки — RewardCount случайных, в одной попытке без повторов. Пусто — без награды. Если задан RewardPool2 — отсюда только первая награда."),
            RewardPool2 = config.Bind(section, "RewardPool2", "",
                "Идентификаторы наград для второй и следующих наград участника (у плюс-испытаний — вещи следующего биома). Пусто — все награды из RewardPool."),
            BonusRewards = config.Bind(section, "BonusRewards", "",
                "Идентификаторы наград Event Rewards через запятую, которые каждый участник зачистки получает все сразу, сверх RewardCount (например, стопка динамита). Пусто — без них."),
            DryMargin = config.Bind(section, "MinGroundAboveWater", dryMargin,
                interior ? "Не используется." : "На сколько метров над водой должен быть рельеф во всём круге арены при выборе места. Применяется после перезапуска."),
            RewardCount = config.Bind(section, "RewardCount", rewardCount, new ConfigDescription(
                "Сколько наград получает каждый участник зачистки.", new AcceptableValueRange<int>(1, 5))),
            EntryOffset = config.Bind(section, "EntryOffset", entryOffset,
                interior ? "На сколько метров от входной двери вглубь первой комнаты ставить ответный портал." : "На сколько метров от центра локации ставить ответный портал."),
            AreaRadius = config.Bind(section, "AreaRadius", areaRadius,
                interior
                    ? "Не используется: внутри — всё подземелье."
                    : "Радиус области испытания от центра локации, м: мобы в нём считаются для зачистки, вышедшего за него игрока возвращает к порталу."),
            MinRadius = config.Bind(section, "PoolMinRadius", minRadius,
                $"Места для испытания ищутся в кольце от этого радиуса (м) до PoolMaxRadius, только в биоме {biome}"
                + (interior ? "" : ", на суше (круг AreaRadius не ниже воды + 3 м)")
                + " и только там, где весь блок зон ещё ни разу не строился (с AllowVisitedPlaces — или где в блоке нет построек игроков и надгробий). Применяется после перезапуска."),
            MaxRadius = config.Bind(section, "PoolMaxRadius", maxRadius,
                "Внешний радиус кольца, м. Применяется после перезапуска."),
            AllowVisited = config.Bind(section, "AllowVisitedPlaces", allowVisited,
                "Разрешить места в блоках, где игроки уже бывали, если во всём блоке нет построек игроков (в том числе порталов, кораблей, телег) и надгробий. Перед испытанием зона места и соседние стираются и строятся заново, после испытания блок очищается, как обычно. У плюс-версии действует настройка базового испытания. Применяется после перезапуска."),
            BossPhases = config.Bind(section, "BossPhases", phases,
                "Преемники босса через запятую — фазы, которыми игра заменяет босса при его смерти (Келл: FrozenKing_p2,FrozenKing_p3). Пусто — босс в одну фазу, зачистка как прежде. С фазами испытание зачищено, когда умерла последняя фаза; если следующая фаза не появилась (владелец ушёл из игры), сервер вызывает её сам через PhaseGapSeconds. Применяется после перезапуска."),
            PhaseGapSeconds = config.Bind(section, "PhaseGapSeconds", 20f, new ConfigDescription(
                "Сколько секунд без живой фазы ждать, прежде чем сервер вызовет следующую сам. Игра меняет фазы Келла за 0–3,4 с, смерть последней длится около 10 с — меньше 15 не ставить.",
                new AcceptableValueRange<float>(5, 300))),
            NoStarPrefabs = config.Bind(section, "NoStarPrefabs", noStar,
                "Префабы через запятую ('*' в конце — по началу имени), которые не получают звёзд по MinLevel (Келл: Aspect_* — их вызывает сам босс). Пусто — звёзды по MinLevel всем, кроме фаз босса."),
            RemovePrefabs = config.Bind(section, "RemovePrefabs", removePrefabs,
                "Префабы через запятую ('*' в конце — по началу имени), которые удаляются из области испытания при постройке (Келл: offeraltar_FrozenKing_bossroom — алтарь, призывающий второго Келла). Пусто — ничего не удалять."),
            SuppressWorldKeys = config.Bind(section, "SuppressWorldKeys", suppressKeys,
                "Мировые ключи через запятую, которые не ставятся, если их прислал игрок внутри блока идущего испытания этого вида (Келл: defeated_frozenking,defeated_frozenking_p3 — победа в испытании не открывает мир). Личные ключи игрока не трогаются. Пусто — ключи ванильные."),
        };
    }

    /// <summary>Подходит ли портал с таким именем.</summary>
    public bool IsKeyTag(string tag)
    {
        // A disabled kind never matches, whatever the tag; otherwise the comparison against the
        // configured tag is left entirely to KeyMatch.Matches.
        return Enabled.Value && KeyMatch.Matches(tag, KeyTag.Value);
    }
}
