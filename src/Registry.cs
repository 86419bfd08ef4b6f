/*
 * Keeps a zone → type id map saved to a per-world text file in the BepInEx config folder, one "id
 * x z" line per entry. Load sets the file path and must run before Add or Remove, because every
 * change rewrites the whole file.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MinePortal
{
    // Журнал занятых мест мода: зона → вид испытания, отдельный файл на каждый мир.
    internal static class Registry
    {
        private static readonly Dictionary<Vector2s, string> Slots = new Dictionary<Vector2s, string>();
        private static string _path;

        /// <summary>
        /// Returns a copy, so callers may Add or Remove while iterating.
        /// </summary>
        public static IEnumerable<KeyValuePair<Vector2s, string>> All { get { return Slots.ToList(); } }

        public static void Load()
        {
            var worldName = ZNet.instance.GetWorldName();
            var folder = Path.Combine(BepInEx.Paths.ConfigPath, "elralix.MinePortal");
            Directory.CreateDirectory(folder);
            // Characters that are invalid in file names are removed by splitting on them and
            // rejoining the pieces.
            _path = Path.Combine(folder, string.Concat(worldName.Split(Path.GetInvalidFileNameChars())) + ".slots.txt");
            Slots.Clear();
            if (!File.Exists(_path)) return;
            foreach (var line in File.ReadAllLines(_path))
            {
                // Lines without exactly three parts or with bad numbers are skipped. For a
                // repeated zone, the last line wins.
                var parts = line.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length != 3) continue;
                int x, z;
                if (!int.TryParse(parts[1], out x) || !int.TryParse(parts[2], out z)) continue;
                Slots[new Vector2s(x, z)] = parts[0];
            }
            Plugin.Log.LogInfo("Занятых мест по журналу мода: " + Slots.Count + " (" + _path + ").");
        }

        public static bool Contains(Vector2s zone) { return Slots.ContainsKey(zone); }

        public static void Add(Vector2s zone, string typeId)
        {
            Slots[zone] = typeId;
            Save();
        }

        public static void Remove(Vector2s zone)
        {
            // Skips writing when the zone was not registered.
            if (!Slots.Remove(zone)) return;
            Save();
        }

        private static void Save()
        {
            try
            {
                // A write failure is only logged; the in-memory map keeps the change.
                File.WriteAllLines(_path, Slots.Select(p => p.Value + " " + p.Key.x + " " + p.Key.y));
            }
            catch (System.Exception e) { Plugin.Log.LogError("Не удалось записать " + _path + ": " + e.Message); }
        }
    }
}
