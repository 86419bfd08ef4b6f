using System.Collections.Generic;
using BepInEx.Configuration;

namespace MinePortal
{
    // Один вид испытания: где его искать, как называется, кто внутри и какая за него награда.
    internal sealed class MineType
    {
        public string Id;          // идентификатор вида
        public string Title;       // название испытания
        public bool Interior;      // внутри: подземелье
        public Heightmap.Biome Biome;
        public ConfigEntry<bool> Enabled;
        public ConfigEntry<string> KeyTag;     // ключ испытания (по имени портала), без учёта регистра и пробелов
        public ConfigEntry<string> Location;   // локация, создаваемая на каждую попытку
        public ConfigEntry<string> BossPrefab; // босс каждой попытки; его смерть — зачистка. Пусто — без босса.
        public ConfigEntry<int> BossLevel;     // уровень босса: 1 — без звезды, 2 — одна звезда, 3 — две.
        public ConfigEntry<int> MinLevel;      // минимальный уровень остальных мобов
        public ConfigEntry<string> RewardPool; // идентификаторы Event Rewards через запятую; каждому участнику — RewardCount случайных, в одной попытке без повторов
        public ConfigEntry<float> EntryOffset; // насколько от входа (центра локации) ставить ответный портал, м
        public ConfigEntry<float> AreaRadius;     // для неподземелий: область испытания от центра локации, м — в ней мобы считаются, за ней игрока возвращают
        public ConfigEntry<float> MinRadius;      // поиск места: внутренний радиус кольца от (0,0), м
        public ConfigEntry<float> MaxRadius;      // …и внешний. Между ними — только биом Biome
        public ConfigEntry<int> RewardCount;      // сколько наград получает каждый участник зачистки (1—5)
        public ConfigEntry<float> DryMargin;      // насколько круг AreaRadius целиком выше воды, м
        public ConfigEntry<bool> AllowVisited;
        public List<Vector2s> Slots = new List<Vector2s>();
        // Вид, с которым места общие.
        public MineType SlotsFrom;

        public static MineType Bind(ConfigFile config, string section, string id, string title, bool interior, Heightmap.Biome biome,
            string keyTag, string location, string boss, int bossLevel, float entryOffset, float areaRadius,
            float minRadius, float maxRadius, int rewardCount = 1, float dryMargin = 3f, bool enabled = true,
            bool allowVisited = false)
        {
            // Every setting lives in its own config section, so each type, including a plus
            // variant, keeps separate values under the same key names.
            return new MineType
            {
                Id = id,
                Title = title,
                Interior = interior,
                Biome = biome,
                Enabled = config.Bind(section, "Enabled", enabled, "Включает «" + title + "»."),
                KeyTag = config.Bind(section, "KeyTag", keyTag, "Имя портала, которое открывает испытание (без учёта регистра и пробелов по краям)."),
                Location = config.Bind(section, "Location", location, "Локация, создаваемая для каждой попытки (имя из ZoneSystem)."),
                BossPrefab = config.Bind(section, "BossPrefab", boss,
                    "Босс каждой новой попытки (префаб); его убийство нужно для зачистки. Пусто — без босса. Добыча и ключ мира — ванильные."),
                BossLevel = config.Bind(section, "BossLevel", bossLevel,
                    new ConfigDescription("Уровень босса: 1 — без звезды, 2 — одна, 3 — две звезды (здоровье ×3, урон ×2), 6 — «пять звёзд» (здоровье ×6, урон ×3,5).",
                        new AcceptableValueRange<int>(1, 10))),
                MinLevel = config.Bind(section, "MinLevel", 2,
                    new ConfigDescription("Минимальный уровень остальных мобов: 2 — одна звезда.",
                        new AcceptableValueRange<int>(1, 3))),
                RewardPool = config.Bind(section, "RewardPool", "",
                    "Идентификаторы наград Event Rewards через запятую; каждому участнику зачистки — RewardCount случайных, в одной попытке без повторов. Пусто — без награды."),
                DryMargin = config.Bind(section, "MinGroundAboveWater", dryMargin,
                    interior ? "Не используется." :
                    "На сколько метров над водой должен быть рельеф во всём круге арены при выборе места. Применяется после перезапуска."),
                RewardCount = config.Bind(section, "RewardCount", rewardCount, new ConfigDescription(
                    "Сколько наград получает каждый участник зачистки.", new AcceptableValueRange<int>(1, 5))),
                EntryOffset = config.Bind(section, "EntryOffset", entryOffset,
                    interior ? "На сколько метров от входной двери вглубь первой комнаты ставить ответный портал." :
                               "На сколько метров от центра локации ставить ответный портал."),
                AreaRadius = config.Bind(section, "AreaRadius", areaRadius,
                    interior ? "Не используется: внутри — всё подземелье." :
                    "Радиус области испытания от центра локации, м: мобы в нём считаются для зачистки, " +
                    "вышедшего за него игрока возвращает к порталу."),
                MinRadius = config.Bind(section, "PoolMinRadius", minRadius,
                    string.Format("Места для испытания ищутся в кольце от этого радиуса (м) до PoolMaxRadius, " +
                    "только в биоме {0}", biome) +
                    (interior ? "" : ", на суше (круг AreaRadius не ниже воды + 3 м)") +
                    " и только там, где весь блок зон ещё ни разу не строился (с AllowVisitedPlaces — или где в блоке нет построек игроков и надгробий). " +
                    "Применяется после перезапуска."),
                MaxRadius = config.Bind(section, "PoolMaxRadius", maxRadius, "Внешний радиус кольца, м. Применяется после перезапуска."),
                AllowVisited = config.Bind(section, "AllowVisitedPlaces", allowVisited,
                    "Разрешить места в блоках, где игроки уже бывали, если во всём блоке нет построек игроков (в том числе порталов, кораблей, телег) и надгробий. " +
                    "Перед испытанием зона места и соседние стираются и строятся заново, после испытания блок очищается, как обычно. " +
                    "У плюс-версии действует настройка базового испытания. Применяется после перезапуска."),
            };
        }

        /// <summary>
        /// Matching ignores case and surrounding spaces on both sides; a disabled type never
        /// matches, and a null tag never matches.
        /// </summary>
        public bool IsKeyTag(string tag)
        {
            return Enabled.Value && tag != null && string.Equals(tag.Trim(), KeyTag.Value.Trim(), System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
