/*
 * Each test starts the host as a fresh process through HostRun, feeds it a newline-separated
 * command script and checks the whole output plus the snapshots taken by each `state` command.
 * Snapshots are numbered from zero in script order, so Line(n, key) and Vec(n, key) read the n-th
 * `state` of the script. Positions are compared with Near to one decimal place. The tests that
 * check saved data read files from the run's temporary BepInEx/config directory.
 */
using Xunit;

namespace WaterparkSeats.Tests;

/// <summary>One test for each job of shared/jobs.md, run through the host program.</summary>
public class JobTests
{
    /// <summary>
    /// Each component goes through xUnit's precision overload, which rounds both values to one
    /// decimal before comparing. So 0.54 against 0.5 passes (both round to 0.5), but 0.56 fails (it
    /// rounds to 0.6). RuleTests uses this helper through `using static`.
    /// </summary>
    internal static void Near((float x, float y, float z) want, (float x, float y, float z) got)
    {
        Assert.Equal(want.x, got.x, 1);
        Assert.Equal(want.y, got.y, 1);
        Assert.Equal(want.z, got.z, 1);
    }

    [Fact]
    public void LoadsRegistersAndReportsTickTimes()
    {
        // The regex expects a frame count from 600 to 699 in the tick report logged during the
        // 10.2 second wait.
        var run = new HostRun().Run("wait 10.2\n");
        Assert.Contains("[Info   :Waterpark Seats] Waterpark Seats 0.0.1 loaded (", run.Output);
        Assert.Matches(@"Seats tick: average [\d.]+ ms, max [\d.]+ ms over 6\d\d frames", run.Output);
    }

    [Fact]
    public void AimingAtASpotHighlightsItAndShowsThePrompt()
    {
        // The first look aims at the bench spot at (0, 0.3, 3). The second aims high and far off,
        // so the second snapshot shows an empty prompt and nothing highlighted.
        var run = new HostRun().Run("look 0 0.3 3\nwait 0.1\nstate\nlook 0 5 10\nwait 0.1\nstate\n");
        Assert.Equal("state prompt 'Sit'", run.Line(0, "prompt"));
        Assert.Equal("state highlighted Bench", run.Line(0, "highlighted"));
        Assert.Equal("state prompt ''", run.Line(1, "prompt"));
        // TrimEnd lets an empty highlight value with a trailing space still match.
        Assert.Equal("state highlighted", run.Line(1, "highlighted").TrimEnd());
    }

    [Fact]
    public void SittingOnABenchPlaysEnterPoseAndExitAndStandingUpRestoresAll()
    {
        // Four snapshots: 0.5 s into the enter clip, the held pose 2 s later, 0.5 s into the exit
        // clip, and standing 2.5 s after that.
        var run = new HostRun().Run("look 0 0.3 3\nwait 0.1\npress E\nwait 0.5\nstate\nwait 2\nstate\npress E\nwait 0.5\nstate\nwait 2.5\nstate\n");
        Assert.Contains("clip Customer_Sit_Chair_Enter_Front", run.Line(0, "animator"));
        // The idle pose is one of two variants, and the regex accepts either.
        Assert.Matches("override of AC_Player clip Customer_Sit_Chair_Idle_(LeanBack|CrossLegs)$", run.Line(1, "animator"));
        Assert.Equal("state camera THIRD_PERSON canMove False lockCamera False wetness 0.00", run.Line(1, "camera"));
        Assert.Equal("state slot Bench 0 available False npc -", run.Line(1, "slot Bench 0"));
        // While seated, the body sits on bench slot 0 at (0.5, 0, 3) with yaw 180, not at the
        // point the player aimed at.
        Near((0.5f, 0f, 3f), run.Vec(1, "body"));
        Assert.EndsWith("yaw 180", run.Line(1, "body"));
        Assert.Contains("clip Customer_Sit_Chair_Exit_Front", run.Line(2, "animator"));
        Assert.Equal("state animator AC_Player clip StandIdle", run.Line(3, "animator"));
        Assert.Equal("state camera FIRST_PERSON canMove True lockCamera False wetness 0.00", run.Line(3, "camera"));
        Assert.Equal("state slot Bench 0 available True npc -", run.Line(3, "slot Bench 0"));
        // The exit clip ended on the seat, and the body is back on the player's root.
        Near((0.5f, 0f, 3f), run.Vec(3, "player"));
        // The body is compared with the player's own reading rather than a fixed point.
        Near(run.Vec(3, "player"), run.Vec(3, "body"));
        // A bench taken away while seated still lets the exit clip end and the player stand up.
        var gone = new HostRun().Run("look 0 0.3 3\nwait 0.1\npress E\nwait 2\nactive Bench off\npress E\nwait 2.5\nstate\n");
        // The second run's script has a single `state`, so index 0 is the snapshot taken after
        // standing up.
        Assert.Equal("state animator AC_Player clip StandIdle", gone.Line(0, "animator"));
        Assert.Contains("canMove True", gone.Line(0, "camera"));
    }

    [Fact]
    public void SofaSeatsAreMeasuredAndFaceAwayFromTheBackrest()
    {
        // The player stands at (-6, 0) and aims at the left part of the sofa. The snapshots are:
        // before sitting, seated, and after pressing E again.
        var run = new HostRun().Run("at -6 0\nlook -6.5 0.3 3\nwait 0.1\nstate\npress E\nwait 2\nstate\npress E\nwait 2\nstate\n");
        Assert.Contains("furniture 'Sofa': 3 seats", run.Output);
        Assert.Contains("(backrest from shape)", run.Output);
        Assert.Equal("state prompt 'Sit'", run.Line(0, "prompt"));
        Assert.Contains("Seats: Furniture 'Sofa' seat 0", run.Output);
        Near((-6.7f, 0.15f, 2.8f), run.Vec(1, "body"));
        Assert.EndsWith("yaw 180", run.Line(1, "body"));
        // Exactly one stand-up log proves that the second press ended the seat only once.
        Assert.Equal(1, run.Count("Seats: stood up"));
        Assert.Equal("state animator AC_Player clip StandIdle", run.Line(2, "animator"));
    }

    [Fact]
    public void DivingFliesFromTheBoardIntoThePool()
    {
        // Snapshots: aiming at the board, 0.3 s after E at the dive position, and 3 s later in the
        // water.
        var run = new HostRun().Run("at 42 1\nlook 42 0.55 3.5\nwait 0.1\nstate\npress E\nwait 0.3\nstate\nwait 3\nstate\n");
        Assert.Equal("state prompt 'Dive'", run.Line(0, "prompt"));
        Near((42f, 0.55f, 6f), run.Vec(1, "player"));
        // Any of several dive start clips is accepted. The escaped `\|` matches the literal bar
        // inside some clip names.
        Assert.Matches("clip (dive1_start|Root_male\\|rig_dive2_start|rig_dive3_start|Root_male\\|rig_dive4_start|ShortDive)$", run.Line(1, "animator"));
        Assert.Contains("Seats: dive done, in the water", run.Output);
        // A metre above the pool floor, 3.5 m ahead of the dive position.
        Near((42f, -2f, 9.5f), run.Vec(2, "player"));
        Assert.Equal("state camera FIRST_PERSON canMove True lockCamera False wetness 0.00", run.Line(2, "camera"));
    }

    [Fact]
    public void TheMenuRunsTheItemTheMousePointsAt()
    {
        // Holding C opens the menu and locks the camera for snapshot 0. `gui` dumps the drawn
        // boxes, and pointing 100 to the right before releasing C runs the wall lean.
        var run = new HostRun().Run("hold C\nwait 0.1\nstate\ngui\nmouse 100 0\nwait 0.1\nrelease C\nwait 0.1\nstate\n");
        Assert.Contains("gui box 'Meditate'", run.Output);
        Assert.Contains("gui box 'Lean on a wall'", run.Output);
        Assert.Contains("gui label 'Release C to choose'", run.Output);
        Assert.Contains("lockCamera True", run.Line(0, "camera"));
        Assert.Equal("state animator override of AC_Player clip Leaning_BackToWall_Start", run.Line(1, "animator"));
        Assert.Contains("lockCamera False", run.Line(1, "camera"));
    }

    [Fact]
    public void TheSeatedMenuChangesTheSittingStyleInPlace()
    {
        // After sitting, the menu is opened and the mouse is moved 100 down before release, which
        // picks the upright style.
        var run = new HostRun().Run("look 0 0.3 3\nwait 0.1\npress E\nwait 2\nstate\nhold C\nwait 0.1\ngui\nmouse 0 100\nwait 0.1\nrelease C\nwait 0.5\nstate\n");
        string[] labels = { "Upright", "Lean back", "Legs crossed", "Stand up" };
        foreach (var l in labels) Assert.Contains($"gui box '{l}'", run.Output);
        // The idle variant chosen at random decides which box must be drawn in the highlight
        // colour.
        string current = run.Line(0, "animator").Contains("LeanBack") ? "Lean back" : "Legs crossed";
        Assert.Matches($"gui box '{current}' .* RGBA\\(0.550, 0.850, 1.000, 1.000\\)", run.Output);
        Assert.Equal("state animator override of AC_Player clip Customer_Sit_Chair_Idle", run.Line(1, "animator"));
        // The body line is identical before and after the restyle, so the style changes without
        // moving the body.
        Assert.Equal(run.Line(0, "body"), run.Line(1, "body"));
        Assert.Contains("Seats: sitting style -> 'Customer_Sit_Chair_Idle'", run.Output);
    }

    [Fact]
    public void AFreePosePlaysWhereThePlayerStandsUntilStandUp()
    {
        // First round: pointing left from (3, -2) starts the railing lean. Second round: pointing
        // down while posed stands the player up. Each round takes one snapshot at 0.3 s and one
        // 1.5 s later.
        var run = new HostRun().Run("at 3 -2\nhold C\nwait 0.1\nmouse -100 0\nwait 0.1\nrelease C\nwait 0.3\nstate\nwait 1.5\nstate\n"
            + "hold C\nwait 0.1\nmouse 0 100\nwait 0.1\nrelease C\nwait 0.3\nstate\nwait 1.5\nstate\n");
        Assert.Contains("clip Leaning_Railing_BothArms_Start", run.Line(0, "animator"));
        Assert.Contains("clip Leaning_Railing_BothArms_Loop", run.Line(1, "animator"));
        Near((3f, 0f, -2f), run.Vec(1, "body"));
        Assert.Contains("clip Leaning_Railing_BothArms_End", run.Line(2, "animator"));
        Assert.Equal("state animator AC_Player clip StandIdle", run.Line(3, "animator"));
        Assert.Contains("canMove True", run.Line(3, "camera"));
    }

    [Fact]
    public void MeditationCopiesTheYogisPoseUntilStandUp()
    {
        // Pointing down in the standing menu starts meditation. In the menu opened while
        // meditating, the same direction ends it.
        var run = new HostRun().Run("hold C\nwait 0.1\nmouse 0 100\nwait 0.1\nrelease C\nwait 0.2\nstate\n"
            + "hold C\nwait 0.1\ngui\nmouse 0 100\nwait 0.1\nrelease C\nwait 0.1\nstate\n");
        Assert.Contains("Seats: meditating like 'Yogi': 6 bones paired, hips found", run.Output);
        // Snapshot 0 shows the yogi's bone rotations copied onto the player's bones.
        Assert.Contains("rot (280.00, 0.00, 0.00)", run.Line(0, "bone Bip01 L Thigh"));
        Assert.Contains("rot (10.00, 0.00, 0.00)", run.Line(0, "bone Bip01 Spine"));
        // The hips sit as high above the player's root as the yogi's above its own.
        Assert.EndsWith("pos (0.00, 0.50, 0.00)", run.Line(0, "bone Bip01 Hips"));
        Assert.Equal("state camera THIRD_PERSON canMove False lockCamera False wetness 0.00", run.Line(0, "camera"));
        Assert.Contains("gui box 'Stand up'", run.Output);
        Assert.Contains("Seats: stopped meditating", run.Output);
        Assert.Equal("state camera FIRST_PERSON canMove True lockCamera False wetness 0.00", run.Line(1, "camera"));
    }

    [Fact]
    public void PosesLearnedFromGuestsAreSavedReadBackAndUsed()
    {
        // The 1.5 s wait lets the guests' poses be learned and written to learned.txt, whose first
        // line is a comment header.
        var run = new HostRun().Run("wait 1.5\n");
        var learned = File.ReadAllLines(run.ConfigFile("WaterparkSeats/learned.txt"));
        Assert.StartsWith("# type|clip", learned[0]);
        Assert.Contains("LoungerInteraction|interactions_laydown|0,0.05,-0.3|0,0,0,1", learned);
        Assert.Contains(learned, l => l.StartsWith("BenchIdleInteraction|Customer_Sit_Chair_Idle|"));
        Assert.Contains(learned, l => l.StartsWith("HotTubInteraction|Customer_Sit_Chair_Idle|"));
        // Run again on the same HostRun reuses its directory, so the file written above is loaded.
        // Output and States are replaced, so index 0 now means the first `state` of this second
        // script.
        run.Run("at 12.7 0\nlook 12.7 0.3 3\nwait 0.1\npress E\nwait 0.5\nstate\n");
        Assert.Contains("Seats: loaded 3 learned poses", run.Output);
        Assert.Contains("clip 'interactions_laydown'", run.Output);
        // The lounger's slot with the guest's offset, turned with the slot.
        Near((12.7f, 0.05f, 3.3f), run.Vec(0, "body"));
    }

    [Fact]
    public void BodyOffsetsAreStoredOncePerClipAndEnd()
    {
        // The same sit-and-stand sequence on the seat at (24, 0) runs twice in one process.
        var run = new HostRun().Run("at 24 0\nlook 24 0.3 3\nwait 0.1\npress E\nwait 2\npress E\nwait 2.5\n"
            + "at 24 0\nlook 24 0.3 3\nwait 0.1\npress E\nwait 2\npress E\nwait 2.5\n");
        Assert.Equal(2, run.Count("Seats: stood up"));
        var body = File.ReadAllLines(run.ConfigFile("welvotra.waterparkseats.body.txt"));
        // The body file is tab-separated. Each clip-and-edge key must appear exactly once after
        // the two sessions.
        foreach (var key in new[] { "Customer_Sit_Chair_Enter_Front\tstart", "Customer_Sit_Chair_Enter_Front\tend", "Customer_Sit_Chair_Idle\tstart", "Customer_Sit_Chair_Exit_Front\tstart", "Customer_Sit_Chair_Exit_Front\tend" })
            Assert.Single(body, l => l.StartsWith(key + "\t"));
    }

    [Fact]
    public void F9WritesTheSeatProbe()
    {
        // F9 is pressed after a short wait, and the report is read back from seats-latest.txt.
        var run = new HostRun().Run("wait 0.1\npress F9\n");
        var report = File.ReadAllText(run.ConfigFile("WaterparkSeats/seats-latest.txt"));
        Assert.Contains("probe (F9)", report);
        Assert.Contains("player go=Player", report);
        Assert.Contains("BenchInteraction 'Bench'", report);
        Assert.Contains("objects: DivingBoard", report);
        Assert.Contains("- Guest_Lounger state='Resting' on LoungerInteraction 'Lounger'", report);
        Assert.Contains("PLAYER animator on 'Player/Model'", report);
        // GetDirectoryName of a dummy file path gives the WaterparkSeats directory. Only two files
        // there may match seats-*.txt.
        Assert.Equal(2, Directory.GetFiles(Path.GetDirectoryName(run.ConfigFile("WaterparkSeats/x")), "seats-*.txt").Length);
        Assert.Contains("Seat probe written:", run.Output);
    }
}
