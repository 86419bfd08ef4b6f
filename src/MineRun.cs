/*
 * Holds all mutable state of one running trial, with its kind, its grid slot and its current
 * Stage, while higher-level code reads and updates the fields. Player ids sit in the sets and the
 * dictionary, spawned objects in Spawned, and timestamps in the float and long fields.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MinePortal;

internal enum Stage
{
    Generating,
    Ready,
    Closing,
    Resetting,
    Failed
}

/// <summary>Активное испытание одного вида: его место, его попытка и прочее состояние.</summary>
internal sealed class MineRun
{
    public MineType Type;
    public Vector2s Zone;
    public Stage Stage;

    public ZDOID Origin = ZDOID.None;
    public ZDOID Inner = ZDOID.None;

    public readonly HashSet<long> Inside = new();
    public readonly Dictionary<long, float> Returning = new();
    public readonly HashSet<long> Relocated = new();
    public readonly HashSet<long> Members = new();
    public readonly HashSet<long> Rewarded = new();
    public readonly HashSet<string> Given = new();
    public readonly HashSet<long> Visitors = new();

    public float StartedAt;
    public float MobsChangedAt;
    /// <summary>
    /// Starts at -1, which no real count can equal, so the first count read always differs from it.
    /// </summary>
    public int LastMobs = -1;
    /// <summary>
    /// Same -1 start as LastMobs, for the spawner count.
    /// </summary>
    public int LastSpawners = -1;
    public float LastHintAt;
    public bool StallReported;

    /// <summary>Испытание из самопроверки — без игрока и портала.</summary>
    public bool SelfTest;
    public bool Orphan;

    public bool HasHome;
    public Vector3 Home;
    public Quaternion HomeRot = Quaternion.identity;
    public float ResetStartedAt;
    public bool HasCenter;
    public Vector3 Center;
    public Vector3 Door;
    public readonly List<KeyValuePair<int, Vector3>> Rooms = new();
    public bool RoomsTried;
    public bool PortalChecked;
    public bool HasRelocation;
    public Vector3 RelocatedPos;
    public Quaternion RelocatedRot;

    public bool HasRoomBounds;
    public Vector2 RoomMin;
    public Vector2 RoomMax;
    public readonly HashSet<ZDOID> Spawned = new();
    public int Populated;

    public bool Cleared;
    public bool Visited;
    /// <summary>
    /// -1 until a clear time is stored; a real time value is never negative.
    /// </summary>
    public float ClearedAt = -1;
    public long ReadyAt;
    public long LastPresence;
    public float LastPresenceSave;
    public bool InteriorWithoutRooms;

    public bool HasPhasePos;
    public Vector3 PhasePos;
    /// <summary>
    /// -1 until a phase has been counted.
    /// </summary>
    public int PhaseSeen = -1;
    /// <summary>Начало периода без живых фаз (-1, если живая есть).</summary>
    public float NoPhaseSince = -1;

    /// <summary>
    /// Combines the kind's Title with the slot zone, so two runs of one kind in different slots get
    /// different names; needs Type set first, or reading it throws.
    /// </summary>
    public string Name => $"{Type.Title} {Zone}";
}
