/*
 * Keeps a per-world file of occupied zones, picks rewards without repeats, orders trial entries
 * into panel rows, serves that list to clients over an RPC, and answers admin console commands
 * about running trials. On the server, TrialNet builds entries from Plugin.Types and Mines state,
 * sorts them with TrialList.Sort and serializes them with Write. The client decodes them with Read
 * in the same field order. NewConnectionPatch wires each new connection: server peers get the
 * request handler, and client connections are handed to TrialWindow. Registry.Save writes to the
 * path that Registry.Load sets, so Load has to run first; before that, the write fails and the
 * failure is only logged.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace MinePortal;

// Реестр занятых зон. Папка config/elralix.MinePortal, файл <мир>.slots.txt, по строке «тип x y».
// Пишется при каждом изменении.
internal static class Registry
{
    /// <summary>
    /// Keyed by zone, with the type id as value, so each zone holds one type and a later entry for
    /// the same zone replaces the earlier one.
    /// </summary>
    private static readonly Dictionary<Vector2s, string> Slots = new();

    private static string _path;

    /// <summary>
    /// Returns a copied list, so callers can iterate while Add or Remove change the dictionary.
    /// </summary>
    public static IEnumerable<KeyValuePair<Vector2s, string>> All => Slots.ToList();

    public static void Load()
    {
        var world = ZNet.instance.GetWorldName();
        var dir = Path.Combine(Paths.ConfigPath, "elralix.MinePortal");
        Directory.CreateDirectory(dir);
        // Invalid file-name characters are dropped by splitting on them and joining the pieces,
        // e.g. world "a/b" gives "ab.slots.txt".
        _path = Path.Combine(dir, string.Concat(world.Split(Path.GetInvalidFileNameChars())) + ".slots.txt");

        // Clearing before the existence check means a world without a file starts empty instead of
        // inheriting zones from the previously loaded world.
        Slots.Clear();
        if (!File.Exists(_path)) return;
        foreach (var line in File.ReadAllLines(_path))
        {
            // A line is kept only if it has exactly three space-separated tokens and both
            // coordinates parse as integers. Other lines are skipped silently, and if a zone
            // repeats, the last line wins.
            var parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 3 && int.TryParse(parts[1], out var x) && int.TryParse(parts[2], out var y))
                Slots[new Vector2s(x, y)] = parts[0];
        }
        Plugin.Log.LogInfo($"Занятых мест по журналу мода: {Slots.Count} ({_path}).");
    }

    public static bool Contains(Vector2s zone) => Slots.ContainsKey(zone);

    public static void Add(Vector2s zone, string typeId)
    {
        // Overwrites any type already recorded for the zone, and rewrites the file on every call.
        Slots[zone] = typeId;
        Save();
    }

    // Место снова свободно.
    public static void Remove(Vector2s zone)
    {
        // The file is rewritten only when the zone was actually present.
        if (Slots.Remove(zone)) Save();
    }

    private static void Save()
    {
        try
        {
            // Rewrites the whole file in the "type x y" form that Load parses back.
            File.WriteAllLines(_path, Slots.Select(p => $"{p.Value} {p.Key.x} {p.Key.y}"));
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Не удалось записать {_path}: {e.Message}");
        }
    }
}

// Выбор наград участнику.
internal static class RewardPick
{
    private static readonly char[] Separators = { ',', ';', ' ' };

    /// <summary>
    /// Null is treated as empty. For example, "a, b;;c" yields a, b and c, because repeated
    /// separators produce no empty ids.
    /// </summary>
    public static string[] Parse(string list) => (list ?? "").Split(Separators, StringSplitOptions.RemoveEmptyEntries);

    // Первая награда — из основного запаса, следующие — из запасного, если он есть.
    public static string[] PoolFor(int n, string[] first, string[] second) => n <= 1 || second.Length == 0 ? first : second;

    // Награда без повторов: ключ — id без суффикса версии (rewardberylring_v1
    // и rewardberylring_v2 — одно и то же). Если свежих нет, выбор идёт из всего запаса.
    public static string Pick(string[] pool, ICollection<string> given, System.Random rng, out bool exhausted)
    {
        // given holds item keys, not raw ids, so each pool id is reduced with ItemKey before the
        // check. This makes a _v2 count as already given after its _v1.
        var fresh = pool.Where(id => !given.Contains(ItemKey(id))).ToArray();
        exhausted = fresh.Length == 0;
        // With an empty pool, roll is also empty and the indexing below throws, so callers must
        // pass a non-empty pool.
        var roll = exhausted ? pool : fresh;
        return roll[rng.Next(roll.Length)];
    }

    public static string ItemKey(string rewardId)
    {
        // The suffix is stripped only when "_v" is not at the start and is followed by one or more
        // digits. "ring_v12" gives "ring", while "ring_v", "ring_vx" and "_v1" stay unchanged.
        var cut = rewardId.LastIndexOf("_v", StringComparison.Ordinal);
        return cut > 0 && cut + 2 < rewardId.Length && rewardId.Substring(cut + 2).All(char.IsDigit)
            ? rewardId.Substring(0, cut) : rewardId;
    }
}

// Строка панели испытаний.
internal sealed class TrialEntry
{
    public string Id = "";
    public string BaseId = ""; // у плюса — id испытания, версией которого он является
    public bool Plus; // плюсовая версия своего испытания
    public string Title = "";
    public string Key = ""; // метка ключа; пусто — ключ без метки
    public int Biome; // биом числом
    public int BossLevel;  // уровень босса; у испытания без босса — 0
    public int Rewards; // сколько наград выдаётся участнику
    public bool HasSlot; // есть свободное место для этого вида
}

// Ряд панели: испытание и его плюсовая версия.
internal sealed class TrialRow
{
    public TrialEntry Base; // само испытание
    public TrialEntry Plus; // его плюсовая версия

    /// <summary>
    /// A row that only has a plus version is shown through that plus entry.
    /// </summary>
    public TrialEntry Main => Base ?? Plus;
}

internal static class TrialList
{
    // Боссы в порядке прохождения.
    private static readonly string[] Order =
        { "eikthyr", "elder", "bonemass", "moder", "yagluth", "queen", "fader", "kell" };

    // Ряд испытания: плюс идёт в ряд своего испытания.
    private static string RowId(TrialEntry e) => e.Plus && !string.IsNullOrEmpty(e.BaseId) ? e.BaseId : e.Id;

    /// <summary>
    /// Ids outside Order get rank 8, after every boss. A plus entry whose BaseId is "moder" shares
    /// rank 3 with "moder" itself.
    /// </summary>
    private static int Rank(TrialEntry e)
    {
        var i = Array.IndexOf(Order, RowId(e));
        return i < 0 ? Order.Length : i;
    }

    // Боссы по порядку; прочие — в конце, в порядке первого появления. В одном ряду
    // своё испытание идёт перед плюсом.
    public static List<TrialEntry> Sort(IEnumerable<TrialEntry> entries)
    {
        var list = entries.ToList();
        var firstSeen = new Dictionary<string, int>();
        // Records the index where each row id first occurs, so non-boss rows keep their
        // first-appearance order.
        for (var i = 0; i < list.Count; i++) if (!firstSeen.ContainsKey(RowId(list[i]))) firstSeen[RowId(list[i])] = i;
        // Example: [custom, queen_plus (base queen), eikthyr, queen] sorts to eikthyr, queen,
        // queen_plus, custom. The original index is the last key, so equal entries keep their
        // input order.
        return list
            .Select((e, i) => new KeyValuePair<int, TrialEntry>(i, e))
            .OrderBy(p => Rank(p.Value))
            .ThenBy(p => firstSeen[RowId(p.Value)])
            .ThenBy(p => p.Value.Plus ? 1 : 0)
            .ThenBy(p => p.Key)
            .Select(p => p.Value).ToList();
    }

    // Ряды в порядке первого появления: испытание и его плюс в одном ряду.
    public static List<TrialRow> Rows(IEnumerable<TrialEntry> entries)
    {
        var rows = new List<TrialRow>();
        var byId = new Dictionary<string, TrialRow>();
        foreach (var e in entries)
        {
            var rowId = RowId(e);
            if (!byId.TryGetValue(rowId, out var row))
            {
                byId[rowId] = row = new TrialRow();
                rows.Add(row);
            }
            // Only the first base and the first plus of each row are kept; later entries with the
            // same row id are dropped.
            if (e.Plus) row.Plus ??= e;
            else row.Base ??= e;
        }
        return rows;
    }
}

internal static class TrialNet
{
    public const string ListRequest = "MinePortal_TrialListRequest";
    public const string ListReply = "MinePortal_TrialListReply";

    /// <summary>
    /// Minimum gap between replies to one connection, measured with Time.realtimeSinceStartup.
    /// </summary>
    private const float ReplySeconds = 1f;

    internal static void OnListRequest(ZRpc rpc)
    {
        try
        {
            // Requests are ignored unless the connection belongs to a peer that is already ready.
            if (ZNet.instance?.GetPeers().Find(p => p.m_rpc == rpc) is not { } peer || !peer.IsReady()) return;
            var now = Time.realtimeSinceStartup;
            // A repeat request within one second of the last reply to the same connection gets no
            // answer at all.
            if (LastReply.TryGetValue(rpc, out var last) && now - last < ReplySeconds) return;
            // The map is pruned only after it grows past 64 connections. Entries for connections
            // that are no longer peers are then removed.
            if (LastReply.Count > 64)
            {
                var live = new HashSet<ZRpc>(ZNet.instance.GetPeers().Select(p => p.m_rpc));
                foreach (var dead in LastReply.Keys.Where(r => !live.Contains(r)).ToList()) LastReply.Remove(dead);
            }
            // The time is recorded before the reply is sent, so a failed send still counts toward
            // the one-second gap.
            LastReply[rpc] = now;
            rpc.Invoke(ListReply, Write(ServerEntries()));
        }
        catch (Exception e) { Plugin.Log.LogError("Список испытаний: " + e); }
    }

    /// <summary>
    /// If the module or window is disabled, or the mod is not ready or the mines have not started,
    /// an empty list is sent. Disabled types are never listed. BossLevel is 0 when no boss prefab
    /// is set. Rewards is 0 for an empty pool and otherwise at least 1, so a RewardCount of 0 is
    /// shown as 1.
    /// </summary>
    private static List<TrialEntry> ServerEntries() =>
        Plugin.Enabled.Value && Plugin.WindowEnabled.Value && Plugin.Ready && Mines.Started
            ? TrialList.Sort(Plugin.Types.Where(t => t.Enabled.Value).Select(t => new TrialEntry
            {
                Id = t.Id,
                BaseId = t.PlusOf?.Id ?? "", Plus = t.PlusOf != null,
                Title = t.Title,
                Key = t.KeyTag.Value.Trim(), Biome = (int)t.Biome,
                BossLevel = t.BossPrefab.Value.Trim() == "" ? 0 : t.BossLevel.Value,
                Rewards = RewardPick.Parse(t.RewardPool.Value).Length == 0 ? 0 : Math.Max(1, t.RewardCount.Value),
                HasSlot = Mines.HasFreeSlot(t),
            }))
            : new List<TrialEntry>();

    /// <summary>
    /// The field order here must match Read exactly; ZPackage carries no field names.
    /// </summary>
    private static ZPackage Write(List<TrialEntry> entries)
    {
        var pkg = new ZPackage();
        pkg.Write(entries.Count);
        foreach (var e in entries)
        {
            pkg.Write(e.Id);
            pkg.Write(e.BaseId);
            pkg.Write(e.Plus);
            pkg.Write(e.Title);
            pkg.Write(e.Key);
            pkg.Write(e.Biome);
            pkg.Write(e.BossLevel);
            pkg.Write(e.Rewards);
            pkg.Write(e.HasSlot);
        }
        return pkg;
    }

    internal static List<TrialEntry> Read(ZPackage pkg)
    {
        var n = pkg.ReadInt();
        // Only the preallocation is capped at 64; the loop still reads n entries, and a negative n
        // reads none.
        var entries = new List<TrialEntry>(Mathf.Clamp(n, 0, 64));
        for (var i = 0; i < n; i++)
            entries.Add(new TrialEntry
            {
                Id = pkg.ReadString(),
                BaseId = pkg.ReadString(),
                Plus = pkg.ReadBool(),
                Title = pkg.ReadString(),
                Key = pkg.ReadString(),
                Biome = pkg.ReadInt(),
                BossLevel = pkg.ReadInt(), Rewards = pkg.ReadInt(), HasSlot = pkg.ReadBool(),
            });
        return entries;
    }

    private static readonly Dictionary<ZRpc, float> LastReply = new();
}

// Сервер принимает у каждого пира запрос списка испытаний; клиент регистрирует сервер у окна.
[HarmonyPatch(typeof(ZNet), "OnNewConnection")]
internal static class NewConnectionPatch
{
    /// <summary>
    /// Runs after each new connection. A headless client skips the window registration because it
    /// has no panel.
    /// </summary>
    private static void Postfix(ZNet __instance, ZNetPeer peer)
    {
        try
        {
            if (peer?.m_rpc == null) return;
            // Registered per peer connection, so only a peer's own connection can reach
            // OnListRequest.
            if (__instance.IsServer()) peer.m_rpc.Register(TrialNet.ListRequest, (ZRpc.RpcMethod.Method)TrialNet.OnListRequest);
            else if (!Application.isBatchMode) TrialWindow.RegisterServer(peer.m_rpc);
        }
        catch (Exception e) { Plugin.Log.LogError($"Испытания: OnNewConnection: {e}"); }
    }
}

// Команды консоли: ответ — одна строка; «status», «help», «reset», «ui»; неизвестное
// имя не выполняется.
internal static class TrialsAdmin
{
    /// <summary>
    /// Passed to AdminProtocol.Unknown when a verb is not recognized.
    /// </summary>
    internal static readonly string[] Verbs = { "status", "help", "reset", "ui" };

    private const string HelpText =
        "status — идущие испытания: вид, зона, стадия, внутри, побывали/участники/награждены, " +
        "зачищено ли, сколько минут назад готово и были игроки, фаза босса (у келла); занятые места\n" +
        "reset <вид|x,y> — обрушить пустое готовое или сломанное испытание без награды; " +
        "вид — id из status (yagluth, queen_plus…), зона — x,y из status\n" +
        "ui — данные для окна Elralix Admin (машинный ответ): идущие испытания и можно ли их сбросить";

    /// <summary>
    /// help, status and ui answer at once. reset passes through checks in order: Ready, Enabled,
    /// Started, an argument given, and a run found by Find.
    /// </summary>
    public static string Handle(string line, string admin, string adminId)
    {
        var cmd = Elralix.Admin.AdminCommand.Parse(line);
        switch (cmd.Verb)
        {
            case "help":
                return HelpText;
            case "status":
                return Status();
            case "ui":
                return Ui();
            case "reset":
                if (!Plugin.Ready) return NotRunning;
                break;
            default:
                return Elralix.Admin.AdminProtocol.Unknown(cmd.Verb, Verbs);
        }
        if (!Plugin.Enabled.Value) return "модуль выключен в настройках (Enabled = false)";
        if (!Mines.Started) return Loading;
        if (cmd.Args.Count == 0) return "укажите испытание: вид или зону x,y из status";
        // Find returns null on success, so AdminReset runs only when a run was found; otherwise
        // Find's message is the reply.
        return Find(cmd.Argument, out var run) ?? Mines.AdminReset(run, admin);
    }

    private const string NotRunning =
        "мод не запущен: игра изменилась, нужные методы ZoneSystem/ZDOMan не найдены (см. журнал запуска)";

    private const string Loading = "испытания ещё не запущены: мир загружается";


    /// <summary>
    /// When the module is disabled but running, the report is still produced, with a prefix saying
    /// so.
    /// </summary>
    private static string Status()
    {
        if (!Plugin.Ready) return NotRunning;
        var off = Plugin.Enabled.Value ? "" : "выключен в настройках; ";
        if (!Mines.Started) return off + Loading;
        // Runs are sorted the same way as in ui and Find, so zones listed here match what reset
        // accepts.
        var runs = Sorted(Mines.AllRuns());
        var now = Mines.Now();
        var lines = new List<string> { off + (runs.Count == 0 ? "испытаний нет" : $"испытаний {runs.Count}") };
        lines.AddRange(runs.Select(r => Line(r, now)));
        lines.Add("места (занято/всего): " + Slots(runs));
        return string.Join("\n", lines);
    }

    // Данные для окна Elralix Admin: по строке на идущее испытание.
    private static string Ui()
    {
        if (!Plugin.Ready) return Elralix.Admin.AdminUi.Note(NotRunning);
        if (!Mines.Started) return Elralix.Admin.AdminUi.Note(Loading);
        return Elralix.Admin.AdminUi.Text(
            Sorted(Mines.AllRuns()).Select(r => Elralix.Admin.AdminUi.Row("run",
                r.Type.Id, Zone(r.Zone), StageName(r.Stage), r.Inside.Count, r.Type.Title, Mines.CanReset(r))));
    }

    private static string Line(MineRun r, long now) =>
        $"{r.Type.Id} {Zone(r.Zone)} «{r.Type.Title}»: {StageName(r.Stage)}; внутри {r.Inside.Count}, " +
        $"побывали {r.Visitors.Count}, участники {r.Members.Count}, награждены {r.Rewarded.Count}; " +
        (r.Cleared ? "зачищено" : "не зачищено") + "; " +
        $"готово {Ago(r.ReadyAt, now)}, игроки были {Ago(r.LastPresence, now)}" +
        Phase(r) + (r.SelfTest ? " (самопроверка)" : "");

    // Фаза босса. Без босса — пусто.
    private static string Phase(MineRun r)
    {
        // PhaseSeen is zero-based, so it is shown plus one, e.g. "phase 2 of 3" when PhaseSeen is
        // 1 and the chain has three bosses.
        var n = Mines.BossChain(r.Type).Length;
        return n > 0 ? $"; фаза босса {r.PhaseSeen + 1} из {n}" : "";
    }

    /// <summary>
    /// Times are in seconds and divided by 60 with integer division, so 150 seconds ago shows as 2
    /// minutes. Future times clamp to 0, and a time of 0 or less shows a dash.
    /// </summary>
    private static string Ago(long t, long now) => t > 0
        ? $"{Math.Max(0, now - t) / 60} мин назад" : "—";

    // Зона как «x,y» в инвариантной культуре.
    internal static string Zone(Vector2s z) =>
        z.x.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," + z.y.ToString(System.Globalization.CultureInfo.InvariantCulture);

    // Стадия словами; неизвестная — своим именем.
    internal static string StageName(Stage s) => s switch
    {
        Stage.Generating => "строится",
        Stage.Ready => "готово",
        Stage.Closing => "обрушено, ждёт очистки",
        Stage.Resetting => "очищается",
        Stage.Failed => "сломано",
        _ => s.ToString(),
    };

    // Порядок: вид, затем зона.
    private static List<MineRun> Sorted(IEnumerable<MineRun> runs) =>
        runs.OrderBy(r => r.Type.Id, StringComparer.Ordinal).ThenBy(r => r.Zone.x).ThenBy(r => r.Zone.y).ToList();

    // Места по корням цепочки SlotsFrom: корень, виды на его местах, занято/всего.
    private static string Slots(List<MineRun> runs)
    {
        // Types without SlotsFrom are roots. Every type whose SlotsFrom chain ends at a root uses
        // that root's slots, and busy counts the runs of all of them, e.g. "queen (queen_plus)
        // 1/3".
        var groups = new List<string>();
        foreach (var root in Plugin.Types.Where(t => t.SlotsFrom == null))
        {
            var members = Plugin.Types.Where(t => t != root && Root(t) == root).Select(t => t.Id).ToList();
            var busy = runs.Count(r => Root(r.Type) == root);
            // Roots with no slots and no running trials are left out of the report.
            if (root.Slots.Count == 0 && busy == 0) continue;
            groups.Add((root.Id + (members.Count > 0 ? " (" + string.Join(", ", members) + ")" : "")) +
                       $" {busy}/{root.Slots.Count}");
        }
        return groups.Count > 0 ? string.Join("; ", groups) : "—";
    }

    /// <summary>
    /// Walks SlotsFrom until it reaches a type that has none.
    /// </summary>
    private static MineType Root(MineType t)
    {
        while (t.SlotsFrom != null) t = t.SlotsFrom;
        return t;
    }

    // Испытание по зоне «x,y» (разделители — запятая, пробел, «;») или по виду.
    private static string Find(string arg, out MineRun run)
    {
        run = null;
        var runs = Sorted(Mines.AllRuns());
        arg = arg.Trim();
        // Exactly two integer tokens are read as a zone, so "3,-5", "3 -5" and "3;-5" all select
        // zone 3,-5. Anything else is treated as a type id.
        var coord = arg.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries);
        if (coord.Length == 2 && int.TryParse(coord[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var x)
            && int.TryParse(coord[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var y))
        {
            run = runs.FirstOrDefault(r => r.Zone.x == x && r.Zone.y == y);
            return run != null ? null : $"в зоне {x},{y} испытания нет";
        }
        // The type id match ignores case. One match is used directly; several matches ask for a
        // zone; no match lists every running trial with its zone.
        var byType = runs.Where(r => string.Equals(r.Type.Id, arg, StringComparison.OrdinalIgnoreCase)).ToList();
        if (byType.Count == 1) { run = byType[0]; return null; }
        if (byType.Count > 1)
            return $"испытаний «{arg}» несколько — укажите зону: " + string.Join(", ", byType.Select(r => Zone(r.Zone)));
        return $"нет идущего испытания «{arg}»; есть: " +
               (runs.Count == 0 ? "—" : string.Join(", ", runs.Select(r => r.Type.Id + " " + Zone(r.Zone))));
    }
}
