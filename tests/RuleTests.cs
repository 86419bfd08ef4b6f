/*
 * Calls the pure rule helpers directly, without starting the example, and checks their results on
 * edge values. Covered are boss phase stepping and chain parsing, the world-key guard, key
 * matching, reward picks, the window's trial list, the network list format and admin command
 * parsing.
 */
using System.Collections.Generic;
using System.Linq;
using Elralix.Admin;
using Xunit;

namespace MinePortal.Tests;

/// <summary>The rules the jobs rest on: boss phases, the world-key guard, keys, rewards, the window's list and the admin commands.</summary>
public class RuleTests
{
    private static readonly string[] Chain = { "A", "B", "C" };

    /// <summary>
    /// Fixes the rest of BossPhases.Step: chain A, B, C, boss level 3 and a 20 s limit for a
    /// missing phase.
    /// </summary>
    private static PhaseStep Step(int seen, float missing, bool ready = true, params (string, int)[] alive)
        => BossPhases.Step(Chain, seen, alive.Select(a => new KeyValuePair<string, int>(a.Item1, a.Item2)), 3, missing, 20f, ready);

    [Fact]
    public void BossPhases_StepFollowsTheChain()
    {
        // When not ready, a live B is still reported, but the seen index stays 0 and nothing is
        // spawned.
        var waiting = Step(0, 0f, false, ("B", 1));
        Assert.True(waiting.AnyAlive);
        Assert.Equal(0, waiting.Seen);
        Assert.Equal(-1, waiting.SpawnNext);

        Assert.Equal(1, Step(0, 0f, true, ("B", 1)).Seen);
        // The final phase alive at level 1 must be raised to boss level 3; when it is already at 3
        // it is left alone.
        Assert.True(Step(1, 0f, true, ("C", 1)).RaiseFinal);
        Assert.False(Step(1, 0f, true, ("C", 3)).RaiseFinal);

        // 19 s missing is under the 20 s limit. At 20 s the next phase spawns, index 1 at level 1,
        // and the last, index 2, at boss level 3.
        Assert.Equal(-1, Step(0, 19f).SpawnNext);
        var second = Step(0, 20f);
        Assert.Equal((1, 1), (second.SpawnNext, second.SpawnLevel));
        var last = Step(1, 20f);
        Assert.Equal((2, 3), (last.SpawnNext, last.SpawnLevel));
        // A seen index of -1 never spawns, however long the phase has been missing.
        Assert.Equal(-1, Step(-1, 60f).SpawnNext);

        // Cleared only once the last index has been seen with nothing alive; an empty chain never
        // clears.
        Assert.True(Step(2, 0f).Cleared);
        Assert.False(Step(1, 0f).Cleared);
        Assert.False(BossPhases.Step(new string[0], -1, null, 3, 60f, 20f, true).Cleared);
    }

    [Fact]
    public void BossPhases_ChainAndLevelExemptions()
    {
        // The first argument leads the chain, duplicates and blank entries are dropped, and a
        // blank list gives no chain at all.
        Assert.Equal(new[] { "A", "B", "C" }, BossPhases.Parse("A", "B, A,C,,B"));
        Assert.Empty(BossPhases.Parse("A", " "));
        // Chain members keep their level. Other names must match a pattern: a trailing * matches
        // names starting with the part before it, so "Aspect" misses "Aspect_*", and an empty name
        // never keeps its level.
        Assert.True(BossPhases.KeepsLevel("B", Chain, ""));
        Assert.True(BossPhases.KeepsLevel("Aspect_Ice", Chain, "Skeleton, Aspect_*"));
        Assert.False(BossPhases.KeepsLevel("Aspect", Chain, "Aspect_*"));
        Assert.False(BossPhases.KeepsLevel("", Chain, "*"));
    }

    [Fact]
    public void WorldKeyGuard_DropsOnlyListedKeysFromPlayersInsideAGuardingRun()
    {
        // Guarding holds whenever the first flag is set. Otherwise it holds for 10 but not for 61
        // or -1.
        Assert.True(WorldKeyGuard.Guarding(true, -1f));
        Assert.True(WorldKeyGuard.Guarding(false, 10f));
        Assert.False(WorldKeyGuard.Guarding(false, 61f));
        Assert.False(WorldKeyGuard.Guarding(false, -1f));

        const string keys = "defeated_frozenking, Defeated_FrozenKing_p3";
        // Listed keys compare case-insensitively, all three flags must be set, and an empty list
        // drops nothing.
        Assert.True(WorldKeyGuard.ShouldDrop("defeated_frozenking_p3", keys, true, true, true));
        Assert.False(WorldKeyGuard.ShouldDrop("defeated_bonemass", keys, true, true, true));
        Assert.False(WorldKeyGuard.ShouldDrop("defeated_frozenking", keys, true, true, false));
        Assert.False(WorldKeyGuard.ShouldDrop("defeated_frozenking", keys, true, false, true));
        Assert.False(WorldKeyGuard.ShouldDrop("defeated_frozenking", keys, false, true, true));
        Assert.False(WorldKeyGuard.ShouldDrop("defeated_frozenking", "", true, true, true));
    }

    [Fact]
    public void KeyMatch_IgnoresCaseSpacesYoAndReadsPlus()
    {
        // Case, spacing and ё versus е are ignored, and the word "плюс" matches "+". The whole key
        // must still match, and null never matches.
        Assert.True(KeyMatch.Matches(" Ёлка  ПЛЮС", "елка+"));
        Assert.Equal("плюс", KeyMatch.Normalize("Плюс"));
        Assert.False(KeyMatch.Matches("яглут2", "яглут"));
        Assert.False(KeyMatch.Matches(null, ""));
    }

    [Fact]
    public void RewardPick_NoRepeatsByItemUntilThePoolRunsOut()
    {
        // ItemKey strips a trailing _v plus digits, but only when a name comes before it.
        Assert.Equal("ring", RewardPick.ItemKey("ring_v2"));
        Assert.Equal("ring_vx", RewardPick.ItemKey("ring_vx"));
        Assert.Equal("_v1", RewardPick.ItemKey("_v1"));
        var given = new HashSet<string> { "ring" };
        // "ring" is already given, so both ring variants are skipped and cape is chosen. A pool
        // whose keys are all given reports itself exhausted.
        Assert.Equal("cape", RewardPick.Pick(new[] { "ring_v1", "cape", "ring_v2" }, given, new System.Random(1), out var exhausted));
        Assert.False(exhausted);
        RewardPick.Pick(new[] { "ring_v1" }, given, new System.Random(1), out exhausted);
        Assert.True(exhausted);
        // PoolFor returns the first pool for 1 and the second for 2, falling back to the first
        // when the second is empty.
        Assert.Equal("a", RewardPick.PoolFor(1, new[] { "a" }, new[] { "b" })[0]);
        Assert.Equal("b", RewardPick.PoolFor(2, new[] { "a" }, new[] { "b" })[0]);
        Assert.Equal("a", RewardPick.PoolFor(2, new[] { "a" }, new string[0])[0]);
    }

    /// <summary>
    /// Plus is set exactly when a base id is given.
    /// </summary>
    private static TrialEntry Entry(string id, string baseId = "") => new() { Id = id, BaseId = baseId, Plus = baseId != "" };

    [Fact]
    public void TrialList_SortsByBossOrderAndRowsPairBaseWithPlus()
    {
        // Known bosses sort by boss order, a plus variant right after its base, and unknown ids
        // come last.
        var sorted = TrialList.Sort(new[] { Entry("queen_plus", "queen"), Entry("custom"), Entry("eikthyr"), Entry("queen") });
        Assert.Equal(new[] { "eikthyr", "queen", "queen_plus", "custom" }, sorted.Select(e => e.Id));
        // A plus variant with its base shares one row. A plus variant whose base is absent gets
        // its own row as Main.
        var rows = TrialList.Rows(new[] { Entry("yagluth"), Entry("kell_plus", "kell"), Entry("yagluth_plus", "yagluth") });
        Assert.Equal(2, rows.Count);
        Assert.Equal(("yagluth", "yagluth_plus"), (rows[0].Base.Id, rows[0].Plus.Id));
        Assert.Equal("kell_plus", rows[1].Main.Id);
    }

    [Fact]
    public void TrialNet_ReadsTheListInWireOrder()
    {
        // Writes one entry in the order Read expects. The order is count, id, base id, plus flag,
        // title and key, then biome, boss level, reward count and the free-place flag.
        var pkg = new ZPackage();
        pkg.Write(1);
        pkg.Write("kell_plus");
        pkg.Write("kell");
        pkg.Write(true);
        pkg.Write("Чертог Келла+");
        pkg.Write("келл+");
        pkg.Write(64);
        pkg.Write(6);
        pkg.Write(2);
        pkg.Write(true);
        var e = Assert.Single(TrialNet.Read(new ZPackage(pkg.GetArray())));
        Assert.Equal(("kell_plus", "kell", true, "Чертог Келла+", "келл+"), (e.Id, e.BaseId, e.Plus, e.Title, e.Key));
        Assert.Equal((64, 6, 2, true), (e.Biome, e.BossLevel, e.Rewards, e.HasSlot));
        var none = new ZPackage();
        // A negative count yields an empty list.
        none.Write(-3);
        Assert.Empty(TrialNet.Read(new ZPackage(none.GetArray())));
    }

    [Fact]
    public void AdminCommand_ParsesVerbArgumentsAndRefusesUnknownVerbs()
    {
        // The verb is trimmed and lowercased. The rest splits on spaces into three parts, while
        // Argument keeps the whole trimmed rest.
        var cmd = AdminCommand.Parse("  RESET  3 , 5 ");
        Assert.Equal(("reset", 3, "3 , 5"), (cmd.Verb, cmd.Args.Count, cmd.Argument));
        Assert.Equal("", AdminCommand.Parse("   ").Verb);
        Assert.Equal("неизвестная команда «frob»; команды: status, help", AdminProtocol.Unknown("frob", new[] { "status", "help" }));
        // An empty verb gets a "no command given" answer instead of the unknown-command message.
        Assert.StartsWith("команда не указана", AdminProtocol.Unknown("", new[] { "status" }));
        // ForLog puts multi-line text on one line, and Row joins fields with tabs and writes true
        // as 1.
        Assert.Equal("a b", AdminProtocol.ForLog("a\nb"));
        Assert.Equal("run\tx\t1\t0", AdminUi.Row("run", "x", true, 0));
    }
}
