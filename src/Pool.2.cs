/*
 * Chooses the slots for each trial type. Find scans every second zone inside the type's ring and
 * keeps zones whose surroundings are entirely the type's biome and, for outdoor types, dry. It
 * orders them farthest first and skips any whose block would overlap a slot already taken by any
 * type or that the callback rejects, stopping at SlotsPerType. Taken is shared by all types until
 * Reset clears it. InBlock and BlockZones give the square zone block around a slot.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MinePortal
{
    // Перечень мест испытаний: каждое место — блок зон и круг арены.
    internal static class Pool
    {
        /// <summary>
        /// At least 6, so BlockRadius is at least 2.
        /// </summary>
        public static int Spacing { get { return Mathf.Max(6, Plugin.SlotSpacingZones.Value); } }     // шаг сетки, зон
        /// <summary>
        /// For example, spacing 12 gives radius 5, an 11×11 zone block. Slots 12 zones apart leave
        /// one free zone between blocks.
        /// </summary>
        public static int BlockRadius { get { return Spacing / 2 - 1; } }                              // блок зон вокруг места

        public static void Reset() { Taken.Clear(); }

        // Занятые места всех видов: блоки зон не пересекаются.
        private static readonly List<Vector2s> Taken = new List<Vector2s>();

        public static void Find(MineType type, System.Func<MineType, Vector2s, bool> blockUntouched)
        {
            type.Slots.Clear();
            float min = type.MinRadius.Value;
            float max = type.MaxRadius.Value;
            // For example, max 9800 m gives ceil(153.1)+1 = 155. Zones then run from -155 to 155
            // in steps of 2.
            int range = Mathf.CeilToInt(max / 64f) + 1;
            // Сначала дальние — ближние к спавну остаются.
            var cand = new List<KeyValuePair<float, Vector2s>>();
            int ok = 0;
            for (int X = -range; X <= range; X += 2)
            {
                for (int Z = -range; Z <= range; Z += 2)
                {
                    var zone = new Vector2s(X, Z);
                    var center = ZoneSystem.GetZonePos(zone);
                    var d = new Vector2(center.x, center.z).magnitude;
                    // d is the distance of the zone centre from the world origin, checked against
                    // the ring.
                    if (d < min || d > max) continue;
                    if (!BiomeAround(center, type.Biome)) continue;
                    ok++;
                    // Interior types skip the dryness check; rejected zones still count in ok.
                    if (type.Interior || DryAround(center, type.AreaRadius.Value, type.DryMargin.Value))
                        cand.Add(new KeyValuePair<float, Vector2s>(-d, zone));
                }
            }
            var total = cand.Count;
            int taken = 0;
            foreach (var zone in cand.OrderBy(p => p.Key).Select(p => p.Value))
            {
                if (type.Slots.Count >= Plugin.PoolSlots.Value) break;
                // Слишком близко к другому месту (блоки зон пересеклись бы) — мимо.
                if (Taken.Any(t => Mathf.Abs(t.x - zone.x) < Spacing && Mathf.Abs(t.y - zone.y) < Spacing)) continue;
                // taken counts callback rejections only; these zones are not added to Taken.
                if (!blockUntouched(type, zone)) { taken++; continue; }
                type.Slots.Add(zone);
                Taken.Add(zone);
            }
            Plugin.Log.LogInfo(string.Format("{0}: мест {1} (биом {2}, кольцо {3}–{4} м; зон биома {5}, из них подходящих {6}, ",
                type.Title, type.Slots.Count, type.Biome, min, max, ok, total) +
                string.Format("отброшено из-за посещённых блоков {0}): ", taken) +
                string.Join(" ", type.Slots.Select(z => z.ToString()).ToArray()));
            if (type.Slots.Count == 0)
                Plugin.Log.LogError(string.Format("{0}: в кольце {1}–{2} м нет ",
                    type.Title, min, max) + (type.AllowVisited.Value ? "мест без построек игроков" : "нетронутых мест") +
                    string.Format(" с биомом {0} — испытание недоступно.", type.Biome));
        }

        private static bool BiomeAround(Vector3 c, Heightmap.Biome biome)
        {
            // Checks nine points at the centre and ±30 m on each axis, and all nine must be the
            // biome.
            for (int X = -1; X <= 1; X++)
                for (int Z = -1; Z <= 1; Z++)
                    if (WorldGenerator.instance.GetBiome(c.x + X * 30f, c.z + Z * 30f) != biome)
                        return false;
            return true;
        }

        // Рельеф в круге арены — 25 точек, ни одна не должна оказаться ниже воды с запасом.
        private static bool DryAround(Vector3 c, float radius, float margin)
        {
            // The 5×5 grid steps radius/2, covering ±radius as a square. For example, radius 80
            // samples -80, -40, 0, 40 and 80 on each axis against waterLevel+margin.
            float min = ZoneSystem.instance.m_waterLevel + margin;
            for (int X = -2; X <= 2; X++)
                for (int Z = -2; Z <= 2; Z++)
                    if (WorldGenerator.instance.GetHeight(c.x + X * radius / 2f, c.z + Z * radius / 2f) < min)
                        return false;
            return true;
        }

        // Точка в блоке зон места.
        public static bool InBlock(Vector2s slot, Vector3 pos)
        {
            // Chebyshev distance in zones, so the block is a square of side 2·BlockRadius+1.
            var z = ZoneSystem.GetZone(pos);
            return Mathf.Abs(z.x - slot.x) <= BlockRadius && Mathf.Abs(z.y - slot.y) <= BlockRadius;
        }

        // Все зоны блока места.
        public static IEnumerable<Vector2s> BlockZones(Vector2s slot)
        {
            int r = BlockRadius;
            for (int dx = -r; dx <= r; dx++)
                for (int dz = -r; dz <= r; dz++)
                    yield return new Vector2s((short)(slot.x + dx), (short)(slot.y + dz));
        }
    }
}
