/*
 * Holds the mutable state of one trial attempt: its type and slot zone, two portal ids, player
 * sets, timers and positions. It has no behaviour of its own apart from composing Name, so other
 * code reads and writes all of these fields directly.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MinePortal
{
    internal sealed class MineRun
    {
        /// <summary>
        /// Joins the type's Title and the slot zone with a single space.
        /// </summary>
        public string Name { get { return string.Format("{0} {1}", Type.Title, Zone); } }

        public MineType Type;
        public Vector2s Zone;
        public Stage Stage;
        /// <summary>
        /// Both portal ids start as ZDOID.None and stay that way until assigned.
        /// </summary>
        public ZDOID Origin = ZDOID.None;
        public ZDOID Inner = ZDOID.None;
        /// <summary>
        /// The player sets and dictionaries are readonly references. They can be cleared or filled,
        /// but never replaced by another instance.
        /// </summary>
        public readonly HashSet<long> Inside = new HashSet<long>();
        public readonly Dictionary<long, float> Returning = new Dictionary<long, float>();
        public float StartedAt;
        public float MobsChangedAt;
        public float LastHintAt;
        /// <summary>
        /// Both counters start at -1, a value no count can take, so the first real count (even 0)
        /// differs from it.
        /// </summary>
        public int LastMobs = -1;
        public int LastSpawners = -1;
        public bool StallReported;
        public bool SelfTest;
        public bool Orphan;
        public bool HasHome;
        public Vector3 Home;
        /// <summary>
        /// Defaults to identity so the field is a valid rotation before any home is stored.
        /// </summary>
        public Quaternion HomeRot = Quaternion.identity;
        public float ResetStartedAt;
        public bool HasCenter;
        public Vector3 Center;
        public Vector3 Door;
        public bool RoomsTried;
        public readonly List<KeyValuePair<int, Vector3>> Rooms = new List<KeyValuePair<int, Vector3>>();
        public bool PortalChecked;
        public bool HasRelocation;
        public Vector3 RelocatedPos;
        public Quaternion RelocatedRot;
        public bool HasRoomBounds;
        public Vector2 RoomMin;
        public Vector2 RoomMax;
        public int Populated;
        public readonly HashSet<long> Relocated = new HashSet<long>();
        public readonly HashSet<long> Members = new HashSet<long>();
        public readonly HashSet<long> Rewarded = new HashSet<long>();
        // Выданные в этой попытке награды (по идентификатору), чтобы в одной попытке они не повторялись.
        public readonly HashSet<string> Given = new HashSet<string>();
        public long ReadyAt;
        public bool Cleared;
        public bool Visited;
        // UID игроков, бывавших в этой попытке.
        public readonly HashSet<long> Visitors = new HashSet<long>();
        public long LastPresence;
        public float LastPresenceSave;
        // Точки спавна сгенерированной локации.
        public readonly HashSet<ZDOID> Spawned = new HashSet<ZDOID>();
    }
}
