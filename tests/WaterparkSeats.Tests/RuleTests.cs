/*
 * Drives the same host through HostRun scripts to check refusals, alternate branches and error
 * paths, reusing JobTests.Near via `using static`. Scripts are often built by appending the Sit
 * sequence to a placement. Some tests seed learned.txt or the body file with WithFile before Run
 * to check how existing data is read and kept. One test runs under a Russian locale.
 */
using Xunit;
using static WaterparkSeats.Tests.JobTests;

namespace WaterparkSeats.Tests;

/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
public class RuleTests
{
    /// <summary>
    /// After a placement and look, this waits for the highlight, presses E and waits 2 s, so a
    /// following `state` sees the held seated pose.
    /// </summary>
    private const string Sit = "wait 0.1\npress E\nwait 2\n";

    [Fact]
    public void AGuestsSlotIsNotOfferedAndTheNearerFreeSlotWins()
    {
        // From x 7.4 no prompt is offered, and pressing E leaves the player free to move. From x
        // -0.8 the sit takes Bench slot 1 and leaves slot 0 free.
        var run = new HostRun().Run("at 7.4 0\nlook 7.4 0.3 3\nwait 0.1\nstate\npress E\nwait 0.5\nstate\n"
            + "at -0.8 0\nlook -0.8 0.3 3\n" + Sit + "state\n");
        Assert.Equal("state prompt ''", run.Line(0, "prompt"));
        Assert.Equal("state slot BenchIdle 1 available True npc -", run.Line(1, "slot BenchIdle 1"));
        Assert.Contains("canMove True", run.Line(1, "camera"));
        Assert.Equal("state slot Bench 1 available False npc -", run.Line(2, "slot Bench 1"));
        Assert.Equal("state slot Bench 0 available True npc -", run.Line(2, "slot Bench 0"));
    }

    [Fact]
    public void NothingIsOfferedOutOfReachOrWithAnItemInHand()
    {
        // Three snapshots: from (0, -3), which is out of reach; from (0, 0) with item 1 in hand,
        // where E is pressed; and after `item 0` empties the hand.
        var run = new HostRun().Run("at 0 -3\nlook 0 0.3 3\nwait 0.1\nstate\nat 0 0\nlook 0 0.3 3\nitem 1\nwait 0.1\nstate\npress E\nitem 0\nwait 0.1\nstate\n");
        Assert.Equal("state prompt ''", run.Line(0, "prompt"));
        Assert.Equal("state prompt ''", run.Line(1, "prompt"));
        Assert.Equal("state prompt 'Sit'", run.Line(2, "prompt"));
        // The missing log shows that E pressed while holding an item started nothing.
        Assert.DoesNotContain("Seats: BenchInteraction", run.Output);
    }

    [Fact]
    public void ACouchWithoutBackrestFacesTheSideThePlayerCameFrom()
    {
        // Coming from z 6 toward a couch without a backrest, the player ends up facing yaw 0.
        var run = new HostRun().Run("at -12.4 6\nlook -12.4 0.3 3\n" + Sit + "state\n");
        Assert.Contains("furniture 'Couch': 4 seats", run.Output);
        Assert.Contains("(front = side the player stood on)", run.Output);
        Near((-12.43f, 0f, 3.25f), run.Vec(0, "body"));
        Assert.EndsWith("yaw 0", run.Line(0, "body"));
    }

    [Fact]
    public void TheHotTubPutsThePlayerBackWhereTheyStood()
    {
        // The player stands at (18, 0.5) and aims at the tub at x 18.8. After standing up, both
        // player and body are back on the spot where they stood.
        var run = new HostRun().Run("at 18 0.5\nlook 18.8 0.3 3\n" + Sit + "state\npress E\nwait 2.5\nstate\n");
        Assert.Contains("HotTubInteraction 'HotTub' seat 0", run.Output);
        Assert.Contains("Seats: stood up", run.Output);
        Near((18f, 0f, 0.5f), run.Vec(1, "player"));
        Near((18f, 0f, 0.5f), run.Vec(1, "body"));
    }

    [Fact]
    public void TheShowerWetsThePlayerAndEndsAtOnce()
    {
        // Snapshots: before the shower, 0.5 s into it, and just after pressing E again. The
        // wetness of 1.00 stays after the shower ends.
        var run = new HostRun().Run("at 30 0\nlook 30 1 3\nwait 0.1\nstate\npress E\nwait 0.5\nstate\npress E\nwait 0.1\nstate\n");
        Assert.Equal("state prompt 'Take a shower'", run.Line(0, "prompt"));
        Assert.Contains("wetness 0.00", run.Line(0, "camera"));
        Assert.Equal("state animator override of AC_Player clip Showering", run.Line(1, "animator"));
        Assert.Contains("wetness 1.00", run.Line(1, "camera"));
        Assert.Equal("state animator AC_Player clip StandIdle", run.Line(2, "animator"));
        Assert.Contains("wetness 1.00", run.Line(2, "camera"));
    }

    [Fact]
    public void ARagdollWhileSeatedStandsThePlayerUp()
    {
        var run = new HostRun().Run("look 0 0.3 3\n" + Sit + "ragdoll on\nwait 0.1\nstate\n");
        Assert.Contains("Seats: stood up", run.Output);
        Assert.Equal("state animator AC_Player clip StandIdle", run.Line(0, "animator"));
        Assert.Equal("state slot Bench 0 available True npc -", run.Line(0, "slot Bench 0"));
        // Only the start of the camera line is checked: first person, with movement still off
        // while ragdolled.
        Assert.StartsWith("state camera FIRST_PERSON canMove False", run.Line(0, "camera"));
    }

    [Fact]
    public void TheMenuRunsNothingNearTheCentreAndEscOrRightClickCloseIt()
    {
        // Three attempts: releasing C with the mouse only 20 from the centre, pressing Esc while C
        // is held (snapshot 1 is taken before release), and right-clicking before release. The
        // final `gui` is the only one in the script, so no boxes may appear.
        var run = new HostRun().Run("hold C\nwait 0.1\nmouse 20 20\nwait 0.1\nrelease C\nwait 0.1\nstate\n"
            + "hold C\nwait 0.1\nmouse 100 0\nwait 0.1\npress Esc\nstate\nrelease C\nwait 0.1\nstate\n"
            + "hold C\nwait 0.1\nmouse 100 0\nwait 0.1\nrightclick\nrelease C\nwait 0.1\nstate\ngui\n");
        foreach (var n in new[] { 0, 2, 3 })
            Assert.Equal("state animator AC_Player clip StandIdle", run.Line(n, "animator"));
        Assert.Contains("lockCamera False", run.Line(1, "camera"));
        Assert.Contains("lockCamera False", run.Line(3, "camera"));
        Assert.DoesNotContain("Seats: Pose", run.Output);
        Assert.DoesNotContain("gui box", run.Output);
    }

    [Fact]
    public void MeditationWithoutAYogiOnlyWarns()
    {
        // With the yogi inactive, meditation only logs a warning, movement stays on and the hips
        // bone stays at (0, 1, 0).
        var run = new HostRun().Run("active Yogi off\nhold C\nwait 0.1\nmouse 0 100\nwait 0.1\nrelease C\nwait 0.1\nstate\n");
        Assert.Contains("[Warning:Waterpark Seats] Seats: no animator runs AC_Yogi", run.Output);
        Assert.Equal("state camera FIRST_PERSON canMove True lockCamera False wetness 0.00", run.Line(0, "camera"));
        Assert.EndsWith("pos (0.00, 1.00, 0.00)", run.Line(0, "bone Bip01 Hips"));
    }

    [Fact]
    public void LearnedPosesAreReadUntilABadNumberSkippingCommentsAndShortLines()
    {
        // The seeded file has a comment, a two-field line, a valid sauna line, a bench line whose
        // x offset is not a number, and a shower line after it.
        var run = new HostRun().WithFile("WaterparkSeats/learned.txt",
            "# header|a|b|c\nshort|line\nSaunaInteraction|Customer_Sit_Chair_Idle|0,0,0.3|0,0,0,1\n"
            + "BenchInteraction|Customer_Sit_Chair_Idle|x,0,0|0,0,0,1\nShowerInteraction|Showering|0,0,0.4|0,0,0,1\n")
            .Run("at 24 0\nlook 24 0.3 3\n" + Sit + "state\npress E\nwait 2.5\nat 30 0\nlook 30 1 3\nwait 0.1\npress E\nwait 0.5\nstate\n");
        Assert.Contains("[Warning:Waterpark Seats] Seats: learned.txt unreadable", run.Output);
        Assert.Contains("SaunaInteraction 'Sauna' seat 0, clip 'Customer_Sit_Chair_Idle' after 'Customer_Sit_Chair_Enter_Front', offset (0.00, 0.00, 0.30) (learned=1)", run.Output);
        // The sauna's learned offset of 0.3 puts the body at z 2.7 instead of the slot's 3.
        Near((24f, 0f, 2.7f), run.Vec(0, "body"));
        // The shower line after the bad line is not read, so the body gets no 0.4 offset and stays
        // at z 3.
        Near((30f, 0f, 3f), run.Vec(1, "body"));
    }

    [Fact]
    public void TheFirstBodyReadingIsKeptAndPlacesTheEnterAndRestyledClips()
    {
        // The seeded enter-end reading of 0.5 upward and the lean-back start reading are in place
        // before the first sit.
        var run = new HostRun().WithFile("welvotra.waterparkseats.body.txt",
            "Customer_Sit_Chair_Enter_Front\tend\t0\t0.5\t0\nCustomer_Sit_Chair_Idle\tstart\t0\t0\t0\n"
            + "Customer_Sit_Chair_Idle_LeanBack\tstart\t0\t0.5\t0\n")
            .Run("at 24 0\nlook 24 0.3 3\nwait 0.1\npress E\nwait 0.5\nstate\nwait 2\n"
                + "hold C\nwait 0.1\nmouse 100 0\nwait 0.1\nrelease C\nwait 0.1\nstate\n");
        // The enter clip starts half a metre behind the seat, so that it ends where the pose begins.
        Near((24f, 0f, 3.5f), run.Vec(0, "body"));
        // Leaning back starts from where the upright pose held the body, then eases onto the seat.
        Assert.Contains("clip Customer_Sit_Chair_Idle_LeanBack", run.Line(1, "animator"));
        // Mid-ease, the body is anywhere between the upright pose's spot and the seat, hence a
        // range.
        Assert.InRange(run.Vec(1, "body").z, 3.3f, 3.5f);
        var body = File.ReadAllLines(run.ConfigFile("welvotra.waterparkseats.body.txt"));
        // The seeded enter-end line stays the only one of its key and stays first, so a new
        // reading does not replace it.
        Assert.Single(body, l => l.StartsWith("Customer_Sit_Chair_Enter_Front\tend\t"));
        Assert.Equal("Customer_Sit_Chair_Enter_Front\tend\t0\t0.5\t0", body[0]);
    }

    [Fact]
    public void ARussianSystemGetsTheRussianTexts()
    {
        // The locale is passed as LANG and LC_ALL to the host process.
        var run = new HostRun().Run("look 0 0.3 3\nwait 0.1\nstate\nhold C\nwait 0.1\ngui\n", "ru_RU.UTF-8");
        Assert.Equal("state prompt 'Сесть'", run.Line(0, "prompt"));
        Assert.Contains("gui box 'Медитация'", run.Output);
        Assert.Contains("gui label 'Отпустите C, чтобы выбрать'", run.Output);
    }
}
