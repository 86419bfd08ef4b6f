/*
 * Drives the example server through the less common endings of a run: collapse when it is
 * abandoned or its return portal is destroyed, a restart that cuts a build short, tombstone moves,
 * and the reset command's argument checks. Each test feeds a script to Host.Run and checks the
 * Russian log lines. Consecutive Run calls on one Host reuse the same folder, so each later call
 * is a server restart that sees the saved world.
 */
using Xunit;

namespace MinePortal.Tests;

/// <summary>The other branches of the lifetime, restart and admin paths, through the example.</summary>
public class BranchTests
{
    [Fact]
    public void Lifetime_AbandonedRunAndDestroyedInnerPortalCollapse()
    {
        // AbandonMinutes is cut to 1 so that the final wait 65 outlasts it once the second enter
        // has left nobody inside the run.
        var host = new Host(true, ("Lifetime", "AbandonMinutes", "1"));
        var output = host.Run("player Ann 60 40 60\nwait 2\nportal Ann яглут\nwait 3\nenter Ann\nwait 2\nenter Ann\nwait 65");
        Assert.Contains("обрушено (брошено незачищенным: внутри никого 1 мин)", output);
        output = host.Run("player Ann 60 40 60\nwait 2\nportal Ann масса\nwait 3\nenter Ann\nwait 2");
        // Host.Id pulls the return portal's ID from the previous output. Destroying that portal in
        // the restarted server must collapse the run.
        output += host.Run($"player Ann 60 40 60\nwait 3\nenter Ann\nwait 2\ndestroy {Host.Id(output, "ответный портал (\\S+) в")}\nwait 2");
        Assert.Contains("обрушено (ответный портал разрушен)", output);
    }

    [Fact]
    public void Restart_MidBuildRunsCollapseAndOrphanedPlacesAreSwept()
    {
        var host = new Host();
        // wait 0.5 ends the process before the build reports it is done, so the next Run starts
        // with a half-built run to collapse.
        var output = host.Run("player Ann 60 40 60\nwait 2\nportal Ann яглут\nwait 0.5");
        Assert.DoesNotContain("готово", output);
        output = host.Run("player Ann 60 40 60\nwait 3\nportal Ann масса\nwait 3");
        Assert.Contains("обрушено (сервер остановился во время постройки)", output);
        var origin = Host.Id(output, "портал «масса» (\\S+) в");
        // Destroying the other run's origin portal leaves its place without a portal. wait 25
        // covers the sweep that reports the place and then frees it.
        output = host.Run($"destroy {origin}\nwait 25");
        Assert.Contains("Логово Массы костей: на месте (-153, -5) брошенное испытание без портала — будет очищено.", output);
        Assert.Contains("Логово Массы костей (-153, -5): место очищено и свободно.", output);
    }

    [Fact]
    public void Tombstones_AreMovedHomeOrToTheRescuePointOrReported()
    {
        var host = new Host();
        var output = host.Run(@"player Ann 60 40 60 admin
            wait 2
            portal Ann яглут
            wait 3
            enter Ann
            wait 2
            die Ann
            wait 2
            admin Ann trials reset yagluth
            wait 3
            move Ann 3000 50 3000
            die Ann");
        // The death inside followed by the reset moves the tombstone to the portal. The later
        // death at 3000, 50, 3000 lands in a zone that has not been generated yet.
        Assert.Contains("перенесено к порталу надгробий 1", output);
        Assert.Contains("Надгробие Ann у несгенерированной зоны (47, 47) ((3000; 50; 3000)), а точка спасения (TombstoneRescuePoint) не задана — оставлено.",
            host.Run("wait 22"));
        // With a rescue point set, the next sweep moves the tombstone instead of leaving it.
        host.Set("Pool", "TombstoneRescuePoint", "0,40,0");
        Assert.Contains("Надгробие Ann перенесено из несгенерированной зоны (47, 47)", host.Run("wait 22"));

        // A place whose run collapsed while Bob stood in its block: at the restart it is swept, and the tombstone goes to the point.
        host = new Host(true, ("Pool", "TombstoneRescuePoint", "0,40,0"));
        // The second player stands at 25*64+150 = 1750 and -151*64 = -9664. This is the offset
        // that the Inside test uses to step outside zone (25, -151), so the player is in the
        // place's block but outside the trial.
        var output2 = host.Run("player Ann 60 40 60\nwait 2\nportal Ann яглут\nwait 3\nenter Ann\nwait 2\ndie Ann\nplayer Bob 1750 47 -9664\nwait 2");
        // The restart destroys the origin portal while that player is still there, which collapses
        // the run. The wait that follows lets the sweep move the tombstone out to the rescue
        // point.
        host.Run($"player Bob 1750 47 -9664\ndestroy {Host.Id(output2, "портал «яглут» (\\S+) в")}\nwait 2");
        Assert.Contains("Надгробие Ann перенесено из места испытания (25, -151)", host.Run("wait 22"));
    }

    [Fact]
    public void Admin_ResetNeedsARunAndTheZoneWhenThereAreSeveral()
    {
        // Reset is tried with no kind, an unknown kind and an empty zone before any run exists. It
        // is then tried on two yagluth runs, where the kind alone is ambiguous and only the zone
        // picks one.
        var output = new Host().Run(@"player Ann 60 40 60 admin
            wait 2
            admin Ann trials reset
            admin Ann trials reset kell
            admin Ann trials reset 1,2
            portal Ann яглут
            move Ann 90 40 60
            portal Ann яглут
            wait 3
            admin Ann trials reset yagluth
            admin Ann trials reset 25 -151");
        Assert.Contains("укажите испытание: вид или зону x,y из status", output);
        Assert.Contains("нет идущего испытания «kell»; есть: —", output);
        Assert.Contains("в зоне 1,2 испытания нет", output);
        Assert.Contains("испытаний «yagluth» несколько — укажите зону: 25,-151, 49,-145", output);
        Assert.Contains("yagluth 25,-151: обрушено без награды", output);
    }
}
