/*
 * Picks each trial kind's places on a coarse zone grid. It scans every second zone of the square
 * that covers the kind's ring, keeps zones inside the ring whose biome checks pass and, for
 * outdoor kinds, whose ground stays above water. It then accepts them farthest first until the
 * per-kind limit is reached. Taken is shared by all Find calls until Reset, so places of different
 * kinds stay at least Spacing zones apart on some axis. InBlock and BlockZones describe the same
 * square block of zones around a slot.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MinePortal;

/// <summary>Сетка мест: кольцо вокруг спавна, только там, где есть суша и нетронутая земля.</summary>
internal static class Pool
{
    /// <summary>
    /// Every slot accepted by any kind since the last Reset.
    /// </summary>
    private static readonly List<Vector2s> Taken = new();

    /// <summary>
    /// Never below 6, so BlockRadius is at least 2.
    /// </summary>
    public static int Spacing => Mathf.Max(6, Plugin.SlotSpacingZones.Value);

    /// <summary>Сколько зон вокруг центра места сервер считает собственностью активной попытки: блок из (шаг/2 − 1) зон в стороне. Шаг 12 — 5, шаг 8 — 3.</summary>
    public static int BlockRadius => Spacing / 2 - 1;

    public static void Reset()
    {
        Taken.Clear();
    }

    public static void Find(MineType type, System.Func<MineType, Vector2s, bool> blockUntouched)
    {
        type.Slots.Clear();
        float minR = type.MinRadius.Value;
        float maxR = type.MaxRadius.Value;
        // Example: maxR 9800 gives ceil(153.1) + 1 = 155, so x and y run −155, −153, …, 155, which
        // covers only odd zone coordinates.
        int extent = Mathf.CeilToInt(maxR / 64f) + 1;
        var found = new List<KeyValuePair<float, Vector2s>>();
        int candidates = 0;
        for (int x = -extent; x <= extent; x += 2)
        {
            for (int y = -extent; y <= extent; y += 2)
            {
                var zone = new Vector2s(x, y);
                var pos = ZoneSystem.GetZonePos(zone);
                // Distance in metres from the world origin to the zone's centre.
                float dist = new Vector2(pos.x, pos.z).magnitude;
                if (dist < minR || dist > maxR || !BiomeAround(pos, type.Biome))
                    continue;
                candidates++;
                // Interior kinds skip the dryness test and take every candidate that passes the
                // biome check.
                if (type.Interior || DryAround(pos, type.AreaRadius.Value, type.DryMargin.Value))
                    found.Add(new KeyValuePair<float, Vector2s>(-dist, zone));
            }
        }

        int candidatesWithData = found.Count;
        int rejected = 0;
        foreach (var zone in found.OrderBy(p => p.Key).Select(p => p.Value))
        {
            if (type.Slots.Count >= Plugin.PoolSlots.Value)
                break;
            // A zone is skipped when it is closer than Spacing on both axes to any taken slot;
            // with Spacing 12, (11, 11) blocks (21, 1) but not (23, 1).
            if (Taken.Any(t => Mathf.Abs(t.x - zone.x) < Spacing && Mathf.Abs(t.y - zone.y) < Spacing))
                continue;
            // The callback runs only for zones that passed the spacing test; rejected counts only
            // its refusals.
            if (!blockUntouched(type, zone))
            {
                rejected++;
                continue;
            }
            type.Slots.Add(zone);
            Taken.Add(zone);
        }

        Plugin.Log.LogInfo($"{type.Title}: мест {type.Slots.Count} (биом {type.Biome}, кольцо {minR}–{maxR} м; зон биома {candidates}, " +
                           $"из них подходящих {candidatesWithData}, отброшено из-за посещённых блоков {rejected}): " +
                           string.Join(" ", type.Slots.Select(z => z.ToString())));
        if (type.Slots.Count == 0)
        {
            Plugin.Log.LogError($"{type.Title}: в кольце {minR}–{maxR} м нет " +
                                (type.AllowVisited.Value ? "мест без построек игроков" : "нетронутых мест") +
                                $" с биомом {type.Biome} — испытание недоступно.");
        }
    }

    private static bool BiomeAround(Vector3 c, Heightmap.Biome biome)
    {
        for (int x = -1; x <= 1; x++)
        {
            for (int z = -1; z <= 1; z++)
            {
                // Samples a 3×3 grid 30 m apart around the zone centre; one sample of another
                // biome rejects the zone.
                if (WorldGenerator.instance.GetBiome(c.x + x * 30f, c.z + z * 30f, 0.02f, false) != biome)
                    return false;
            }
        }
        return true;
    }

    private static bool DryAround(Vector3 c, float radius, float margin)
    {
        // A negative margin allows ground below water level: with −1.5 the ground may lie 1.5 m
        // under it.
        float lowest = ZoneSystem.instance.m_waterLevel + margin;
        for (int x = -2; x <= 2; x++)
        {
            for (int z = -2; z <= 2; z++)
            {
                // Samples a 5×5 grid at steps of radius/2, spanning ±radius; radius 80 gives
                // offsets −80, −40, 0, 40 and 80. With radius 0, all 25 samples fall on the
                // centre.
                if (WorldGenerator.instance.GetHeight(c.x + x * radius / 2f, c.z + z * radius / 2f) < lowest)
                    return false;
            }
        }
        return true;
    }

    /// <summary>Лежит ли точка в блоке зон места.</summary>
    public static bool InBlock(Vector2s slot, Vector3 pos)
    {
        var z = ZoneSystem.GetZone(pos);
        // Both bounds are inclusive, so a block is (2r+1)² zones; with Spacing 12 that is 11×11 =
        // 121.
        return Mathf.Abs(z.x - slot.x) <= BlockRadius && Mathf.Abs(z.y - slot.y) <= BlockRadius;
    }

    /// <summary>Зоны блока вокруг центра места.</summary>
    public static IEnumerable<Vector2s> BlockZones(Vector2s slot)
    {
        // Yields exactly the zones for which InBlock is true, row by row.
        int r = BlockRadius;
        for (int dx = -r; dx <= r; dx++)
        {
            for (int dz = -r; dz <= r; dz++)
                yield return new Vector2s(slot.x + dx, slot.y + dz);
        }
    }
}
