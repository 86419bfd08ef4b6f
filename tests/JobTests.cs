/*
 * Each test drives the example server through one job a user would do and checks the Russian log
 * lines it prints. The jobs are loading settings, finding places, starting a run from a key
 * portal, guiding visitors, clearing and rewarding, boss phases, world keys, lifetimes, restarts,
 * self-test, the admin channel, the selection window and portal pairing. A Host built with
 * settings runs the example once to create the config, edits it, and only then runs the script. A
 * second Run on the same Host is a restart that reloads the saved runs, and zones and portal IDs
 * are read back from earlier output.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace MinePortal.Tests;

/// <summary>One run of the example per job, as a user would try it.</summary>
public class JobTests
{
    [Fact]
    public void Load_WritesSettingsAndUsesAnEditedValueAtNextStart()
    {
        // The default Host is dedicated, hence the server mark in the load line.
        var host = new Host();
        Assert.Contains("Mine Portal 0.15.0 загружен (сервер)", host.Run("wait 5"));
        var sections = Regex.Matches(File.ReadAllText(Path.Combine(host.Config, "elralix.MinePortal.cfg")), @"(?m)^\[(\w+)\]$")
            .Select(m => m.Groups[1].Value).ToList();
        // The five fixed sections come first; every section after them is one trial type, and 18
        // distinct ones must follow.
        Assert.Equal(new[] { "General", "Window", "Pool", "Lifetime", "Debug" }, sections.Take(5));
        Assert.Equal(18, sections.Skip(5).Distinct().Count());
        // The edited KeyTag is only read at the next start, which the following Run is. A portal
        // named with the new tag must then become a trial portal.
        host.Set("Yagluth", "KeyTag", "алтарь");
        Assert.Contains("Испытание: алтарь·", host.Run("player Ann 60 40 60\nwait 2\nportal Ann алтарь\nwait 5\nlook Ann"));
    }

    [Fact]
    public void Places_EveryBaseTypeFindsItsPlacesAndSharingTypesReuseThem()
    {
        var host = new Host();
        Directory.CreateDirectory(Path.Combine(host.Config, "elralix.MinePortal"));
        // Pre-seeds the mod's place log with one yagluth place, which the load must count as
        // occupied.
        File.WriteAllText(Path.Combine(host.Config, "elralix.MinePortal", "MineWorld.slots.txt"), "yagluth 25 -151\n");
        var output = host.Run("wait 3");
        // Each of the seven biomes must report 16 places.
        foreach (var biome in new[] { "Mistlands", "Plains", "Mountain", "AshLands", "Swamp", "BlackForest", "DeepNorth" })
            Assert.Contains($"мест 16 (биом {biome}, кольцо", output);
        // Eleven types reuse another type's places instead of finding their own, and all of that
        // is reported before the block of place 5.
        Assert.Equal(11, Host.Count(output, "места общие с"));
        Assert.True(output.IndexOf("блок места 5.") > output.LastIndexOf("места общие с"));
        Assert.Contains("Занятых мест по журналу мода: 1", output);
    }

    [Fact]
    public void KeyPortal_StartsARunAndLeavesOtherPortalsAlone()
    {
        // With one place per type, the second yagluth key portal finds no free place and is left
        // untouched.
        var host = new Host(true, ("Pool", "SlotsPerType", "1"));
        // The key matches despite odd case and spacing, and the "плюс" suffix starts the plus
        // variant. The mine key starts nothing.
        var output = host.Run(@"player Ann 60 40 60
            wait 2
            portal Ann Я гЛУт
            move Ann 100 40 60
            portal Ann масса плюс
            move Ann 140 40 60
            portal Ann рудник
            move Ann 180 40 60
            portal Ann ЯГЛУТ
            wait 5
            look Ann
            move Ann 60 40 60
            enter Ann");
        Assert.Matches(@"Алтарь Яглута \(-?\d+, -?\d+\): портал .* локация GoblinKing", output);
        Assert.Contains("спавнеров 9, создано мобов 9 с боссом", output);
        // The base boss comes at level 3 and the plus variant at level 6.
        Assert.Matches(@"Алтарь Яглута \(.*\): босс GoblinKing уровня 3", output);
        Assert.Matches(@"Логово Массы костей\+ \(.*\): босс Bonemass уровня 6", output);
        Assert.Contains("Алтарь Яглута: нет свободных мест пула; портал оставлен как есть.", output);
        // Only the log after the look command is searched, so the refused portal must still show
        // its original name.
        Assert.Contains("«ЯГЛУТ»", output.Substring(output.LastIndexOf("> look")));
        Assert.DoesNotContain("Заражённый рудник (", output);
        var (x, y) = Host.Zone(output, "Алтарь Яглута");
        // Entering renames the portal to the key tag followed by the zone coordinates.
        Assert.Contains($"Ann прошёл портал «Испытание: яглут·{x},{y}» в", output);
    }

    [Fact]
    public void Inside_VisitorsAreToldPulledBackHintedAndShownTheWay()
    {
        var host = new Host();
        // The first Run builds the run. The script below runs after a restart and relies on the
        // restored run.
        var (x, y) = Host.Zone(host.Run("player Ann 60 40 60\nwait 2\nportal Ann яглут\nwait 3"), "Алтарь Яглута");
        var output = host.Run($@"player Ann 60 40 60
            wait 3
            enter Ann
            wait 2
            move Ann {x * 64 + 150} 47 {y * 64}
            wait 3
            enter Ann
            wait 2
            kill Ann Goblin
            wait 125");
        Assert.Contains("Ann <- сообщение: Алтарь Яглута. Врагов: 9. Перебейте всех — получите награду.", output);
        Assert.Contains("Ann вышел за пределы испытания, возвращаю к порталу.", output);
        Assert.Contains("Ann <- перенос в (60, 41, 62)", output);
        // After the kill, 3 enemies remain. The long wait lets a later reminder add the direction
        // of the nearest one.
        Assert.Contains("Ann <- сообщение: Осталось врагов: 3.", output);
        Assert.Contains("Ann <- сообщение: Осталось врагов: 3. Ближайший — ", output);
    }

    [Fact]
    public void ClearAndReward_MembersGetRewardsWithoutRepeatsAndThePlaceIsFreed()
    {
        // Two picks from a four-name pool plus one bonus item give each of the two members three
        // rewards.
        var host = new Host(true, ("Yagluth", "RewardPool", "ring_v1, ring_v2, cape, axe"), ("Yagluth", "RewardCount", "2"),
            ("Yagluth", "BonusRewards", "dynamite"));
        var output = host.Run(@"player Ann 60 40 60
            player Bob 62 40 60
            wait 2
            portal Ann яглут
            wait 3
            enter Ann
            enter Bob
            wait 2
            kill Ann
            wait 2
            enter Ann
            wait 2
            enter Bob
            wait 40");
        // The clear message asks players to come back through the portal, and the later enter
        // commands do that, which triggers the rewards.
        Assert.Contains("Ann <- сообщение: Алтарь Яглута: зачищено! Возвращайтесь через портал — награда ждёт.", output);
        var rewards = Regex.Matches(output, @"\[Event Rewards\] (\S+) -> (\d+)").Select(m => (Item: m.Groups[1].Value, Player: m.Groups[2].Value)).ToList();
        // Rewards are logged member by member, so the bonus item is the third entry of each
        // member, at indices 2 and 5.
        Assert.Equal(6, rewards.Count);
        Assert.Equal(new[] { "dynamite", "dynamite" }, new[] { rewards[2].Item, rewards[5].Item });
        Assert.All(rewards.GroupBy(r => r.Player), member => Assert.Equal(3, member.Count()));
        // No repeats across members until the pool runs out: Ann's two and Bob's first are the three items.
        Assert.Equal(3, new[] { rewards[0], rewards[1], rewards[3] }.Select(r => RewardPick.ItemKey(r.Item)).Distinct().Count());
        Assert.Matches(@"\[Деяния\] trial yagluth ступень 5: victory — Ann \(\d+\), Bob \(\d+\)", output);
        Assert.Contains("место очищено и свободно", output);
        // The chronicle must hold exactly one line for this victory, and the slot log must no
        // longer list the freed place.
        var chronicle = File.ReadAllLines(Path.Combine(host.Config, "elralix.Chronicle", "MineWorld.jsonl"));
        Assert.Contains("\"id\":\"yagluth\"", Assert.Single(chronicle));
        Assert.DoesNotContain("yagluth", File.ReadAllText(Path.Combine(host.Config, "elralix.MinePortal", "MineWorld.slots.txt")));
    }

    [Fact]
    public void Kell_MissingPhasesAreCalledAndTheLastClearsTheRun()
    {
        // The player is an admin, so the status command between the phases is answered.
        var output = new Host().Run(@"player Kai 60 40 60 admin
            wait 2
            portal Kai келл
            wait 3
            enter Kai
            wait 2
            kill Kai FrozenKing
            wait 25
            admin Kai trials status
            kill Kai FrozenKing_p2
            wait 25
            kill Kai FrozenKing_p3
            wait 2
            enter Kai
            wait 3");
        // Before the fight the run removes the altar object and replaces the location's own boss
        // with one at level 1.
        Assert.Contains("по RemovePrefabs удалено 1: offeraltar_FrozenKing_bossroom", output);
        Assert.Contains("стоявший в локации FrozenKing (1) заменён своим уровня 1", output);
        Assert.Contains("Kai <- сообщение: Чертог Келла. Победите Келла во всех трёх обликах (уровень третьего — 3)", output);
        // Each wait 25 outlasts the 20 s a phase may take to appear. The server then spawns the
        // second phase at level 1 and the third at the run's level 3.
        Assert.Contains("фаза FrozenKing_p2 не появилась за 20 с — вызвана сервером уровня 1", output);
        Assert.Contains("Kai <- сообщение: Келл меняет облик (фаза 2 из 3).", output);
        Assert.Contains("фаза босса 2 из 3", output);
        Assert.Contains("фаза FrozenKing_p3 не появилась за 20 с — вызвана сервером уровня 3", output);
        Assert.Contains("последняя фаза FrozenKing_p3 повержена.", output);
        Assert.Contains("награда игроку", output);
        // The reward pool is empty by default, so the reward becomes a log line instead of an
        // item.
        Assert.Contains("не выдана — список RewardPool пуст.", output);
    }

    [Fact]
    public void WorldKeys_ATrialKeyFromInsideIsNotSetOnADedicatedServer()
    {
        // The second player never enters. On the dedicated server that player's key is set while
        // the same key from inside the run is refused, and keys not on the list pass.
        const string script = @"player Kai 60 40 60
            player Bob 80 40 60
            wait 2
            portal Kai келл
            wait 3
            enter Kai
            wait 2
            key Kai defeated_frozenking
            key Kai defeated_bonemass
            key Bob defeated_frozenking";
        var output = new Host().Run(script);
        Assert.Contains("ключ мира «defeated_frozenking» от Kai не поставлен", output);
        Assert.Contains("ключ мира поставлен: defeated_bonemass", output);
        Assert.Contains("ключ мира поставлен: defeated_frozenking", output.Substring(output.IndexOf("> key Bob")));
        // Without --dedicated, and without the outside player's key command, the key sent from
        // inside the run is set.
        var listen = new Host(false).Run(script.Replace("key Bob defeated_frozenking", ""));
        Assert.Contains("ключ мира поставлен: defeated_frozenking", listen);
    }

    [Fact]
    public void Lifetime_AnUnvisitedRunCollapsesAndADestroyedOriginAtOnce()
    {
        var host = new Host();
        // 1810 s is just past the 30 minutes a run may wait for its first visitor.
        var output = host.Run(@"player Ann 60 40 60
            wait 2
            portal Ann яглут
            wait 1810
            look Ann
            move Ann 100 40 60
            portal Ann масса");
        Assert.Contains("обрушено (никто не вошёл за 30 мин)", output);
        Assert.Contains("«Испытание обрушилось»", output.Substring(output.IndexOf("> look")));
        Assert.Contains("Алтарь Яглута (25, -151): место очищено и свободно.", output);
        var origin = Host.Id(output, "портал «масса» (\\S+) в");
        // After a restart, destroying the second run's origin portal collapses it at once, and
        // wait 40 covers freeing its place.
        output = host.Run($"player Ann 100 40 60\nwait 3\ndestroy {origin}\nwait 40");
        Assert.Contains("обрушено (исходный портал разрушен)", output);
        Assert.Contains("Логово Массы костей (-153, -5): место очищено и свободно.", output);
    }

    [Fact]
    public void Restart_ARunIsRestoredAndGoesOnToItsReward()
    {
        // A boss below MinLevel is recreated with a star and a new ID; the run keeps tracking it.
        var host = new Host(true, ("Yagluth", "RewardPool", "cape"), ("Yagluth", "BossLevel", "1"), ("Lifetime", "AbandonMinutes", "3"));
        // Bob stays inside a second run until the quit, long past AbandonMinutes: its presence mark is kept fresh too.
        host.Run("player Ann 60 40 60\nplayer Bob 300 40 300\nwait 2\nportal Ann яглут\nportal Bob модер\nwait 3\nenter Ann\nenter Bob\nwait 2\nkill Ann Goblin\nwait 200");
        // The restarted server must restore both runs with their counts. Once the remaining
        // enemies are killed, it must pay the single pooled reward.
        var output = host.Run("player Ann 60 40 60\nwait 3\nenter Ann\nwait 2\nkill Ann GoblinBrute\nwait 3\nkill Ann\nwait 2\nenter Ann\nwait 40");
        Assert.Matches(@"GoblinKing ×1[\s\S]*зачищено!", output);
        Assert.Contains("Алтарь Яглута (25, -151): восстановлено после перезапуска, мобов создано 9, посещено да, зачищено нет", output);
        Assert.Contains("Логово Модер (-145, -49): восстановлено после перезапуска", output);
        Assert.DoesNotContain("обрушено", output);
        Assert.Contains("Ann <- сообщение: Алтарь Яглута. Врагов: 3.", output);
        Assert.Contains("[Event Rewards] cape -> ", output);
        Assert.Contains("место очищено и свободно", output);
    }

    [Fact]
    public void SelfTest_EachEnabledTypeIsBuiltOnceThenWiped()
    {
        // wait 45 gives the self-test time to build and wipe every enabled type.
        var output = new Host(true, ("Debug", "SelfTestOnStart", "true")).Run("wait 45");
        Assert.Contains("Самопроверка: Заражённый рудник выключен или нет свободных мест.", output);
        // Sixteen types are built and wiped; the disabled mine type is only reported.
        Assert.Equal(16, Host.Count(output, "— вход найден, портал встал бы в"));
        Assert.Contains("Логово Королевы (153, -5): комната 2: dvergrboss_bossroom", output);
        Assert.Equal(16, Host.Count(output, "обрушено (самопроверка)"));
        Assert.Equal(16, Host.Count(output, "место очищено и свободно"));
    }

    [Fact]
    public void Admin_TheTrialsChannelAnswersAdminsAndRefusesOthers()
    {
        var host = new Host();
        // The first player is an admin and the second is not, so the last status is refused and
        // logged.
        var output = host.Run(@"player Ann 60 40 60 admin
            player Bob 80 40 60
            wait 2
            portal Ann яглут
            wait 3
            admin Ann trials help
            admin Ann trials status
            admin Ann trials ui
            admin Ann trials frob
            enter Ann
            wait 2
            admin Ann trials reset yagluth
            enter Ann
            wait 2
            admin Ann trials reset yagluth
            admin Bob trials status
            wait 40");
        Assert.Contains("Ann <- ElralixAdmin_Reply: trials | status — идущие испытания", output);
        Assert.Contains("yagluth 25,-151 «Алтарь Яглута»: готово; внутри 0, побывали 0, участники 0, награждены 0; не зачищено; готово 0 мин назад", output);
        Assert.Contains("места (занято/всего): mine (mine_plus, queen, queen_plus) 0/16; yagluth (yagluth_plus) 1/16", output);
        Assert.Contains("trials | run\tyagluth\t25,-151\tготово\t0\tАлтарь Яглута\t1", output);
        Assert.Contains("неизвестная команда «frob»; команды: status, help, reset, ui", output);
        // The first reset comes while the player is inside and is refused. The second, after the
        // player has come back out, collapses the run and unlinks the player's portal.
        Assert.Contains("yagluth 25,-151: внутри игроков 1, возвращаются 0 — сброс запрещён", output);
        Assert.Contains("yagluth 25,-151: обрушено без награды; портал игрока отвязан", output);
        Assert.Contains("Bob <- ElralixAdmin_Reply: trials | отказано", output);
        Assert.Contains("команда «status» от Bob", output);
        Assert.Contains("Алтарь Яглута (25, -151): место очищено и свободно.", output);

        // A command file in the config folder lets commands come from outside the game. The
        // running server consumes it, deletes it and writes the reply to a replies file, and since
        // the run is already gone, status reports none.
        File.WriteAllText(Path.Combine(host.Config, "elralix.MinePortal.commands.txt"), "status\n");
        host.Run("wait 3");
        Assert.False(File.Exists(Path.Combine(host.Config, "elralix.MinePortal.commands.txt")));
        Assert.Contains("> status\nиспытаний нет", File.ReadAllText(Path.Combine(host.Config, "elralix.MinePortal.replies.txt")));
    }

    [Fact]
    public void Window_ShiftEListsTheTrialsAndAChoiceRenamesThePortal()
    {
        // Not dedicated, so the example has a local player and a screen to draw the window on.
        var host = new Host(false);
        // hover shows the portal hints and Shift+E opens the list. Escape and a hit each close it,
        // and a final click on a trial picks it.
        var output = host.Run(@"player Lea 60 40 60
            portal Lea дом
            wait 2
            hover
            click Закрыть
            use shift
            wait 1
            screen
            press Escape
            screen
            use shift
            wait 1
            hit
            screen
            use shift
            wait 1
            click Алтарь Яглута
            wait 3");
        Assert.Contains("[E] Задать имя\n[Shift+E] Выбрать испытание", output);
        var window = output.Substring(output.IndexOf("> screen"));
        // The list follows boss order, with each plus variant right after its base and its level
        // and slot state beneath it.
        Assert.Contains("[Испытания]\n  <Поляна Эйктюра>\n  босс ур. 3, без награды, место есть\n  <Поляна Эйктюра+>\n  босс ур. 6, без награды, место есть\n  <Святилище Древнего>", window);
        Assert.True(window.IndexOf("<Логово Массы костей>") < window.IndexOf("<Логово Модер>"));
        Assert.Contains("меню открыто: да; ввод игрока: нет, управления: нет", window);
        Assert.Contains("> press Escape\n> screen\nменю открыто: нет; ввод игрока: да, управления: да", output);
        Assert.Contains("> hit\nLea: получен удар\n> screen\nменю открыто: нет", output);
        // Choosing a trial in the window renames the portal and starts a run at a place.
        Assert.Contains("Алтарь Яглута (25, -151): портал", output);

        // With the window disabled, Shift+E falls back to the plain name field.
        host.Set("Window", "Enabled", "false");
        output = host.Run("player Lea 60 40 80\nportal Lea дом\nwait 2\nhover\nuse shift");
        Assert.DoesNotContain("Shift+E", output);
        Assert.Contains("Lea: открыто поле имени портала «дом»", output);
    }

    [Fact]
    public void Pairing_TheGamePairsEqualNamesButNotKeyPortals()
    {
        // Built between two of the mod's scans, just before the game's pass: only the prefix claims them in time.
        var output = new Host().Run(@"player Ann 60 40 60
            wait 4.5
            portal Ann дом
            portal Ann яглут
            move Ann 100 40 60
            portal Ann дом
            portal Ann яглут
            wait 7");
        // The game pairs the two plain portals by name. The key portals are claimed first, so each
        // gets its own return portal and none are paired.
        Assert.Contains("[Игра] порталы «дом» связаны", output);
        Assert.DoesNotContain("порталы «яглут» связаны", output);
        Assert.Equal(2, Host.Count(output, "ответный портал"));
    }
}
