/*
 * Runs pvp races through the example's Session: each test starts one with Run.Start, steps it with
 * Ticks or Until, and checks the client's HUD, the server's live and final standings, and the
 * lines the session wrote. Server rules are probed by serializing client events with MemoryPack
 * and handing them straight to Server.OnClientEvent, past the session's queue, so they act at once
 * with no tick in between. Cars are moved by hand to place them near checkpoints and hoops, or to
 * set up crashes. The last group calls PvpRules directly on config dictionaries.
 */
using Example;
using FixedMathSharp;
using NFMWorld.Gamemode.Pvp;
using NFMWorldLibrary.Backend;
using NFMWorldLibrary.Files;
using NFMWorldLibrary.Gamemodes;
using MemoryPack;

namespace Tests;

/// <summary>Pvp (004): its client and server halves joined by the example's session, then the rules they rest on.</summary>
public class PvpTests
{
    /// <summary>
    /// Ticks(Go - 1) leaves the HUD on count 1, and one more tick starts the racing.
    /// </summary>
    private const int Go = 190; // ticks until the client has run its first racing tick (the server's go comes at 189)

    private static Session Pvp(int bots = 0, string? drive = null, bool multiplayer = false, int joinAfter = 0,
        string stage = "loop.stage", params (string, object)[] config) => Run.Start("pvp", bots, drive, multiplayer, joinAfter, stage, config);
    private static BackendCar Car(Session s, int seat) => s.Client.Players[seat].Car!;
    private static Guid Id(Session s, int seat) => s.Players[seat].Id;
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the text "notice" alone counts every notice line; any
    /// other text counts the lines ending with it.
    /// </summary>
    private static int Count(Session s, string text) => s.Lines.Count(l => l.EndsWith(text) || text == "notice" && l.Contains(text));

    private static void Send(Session s, ClientToServerEvent ev, Guid? from = null) =>
        s.Server.OnClientEvent(from ?? s.ClientId, MemoryPackSerializer.Serialize(in ev));

    private static void Put(BackendCar car, Vector3d at, int dx = 0, int dz = 0) =>
        car.Position = new Vector3d(at.X + dx, car.Position.Y, at.Z + dz);

    /// <summary>Claims checkpoint <paramref name="index"/> of <paramref name="lap"/> for a seat, its car put at checkpoint
    /// <paramref name="near"/> (plus <paramref name="dz"/>); seat 0 as the client's own, others as its bots.</summary>
    private static void Claim(Session s, int seat, int index, int lap, int near, int dz = 0, Guid? from = null)
    {
        Put(Car(s, seat), s.Server.CurrentStage.Checkpoints[near].Position, dz: dz);
        var progress = new CheckpointEvent((ushort)index, (byte)lap, 0, 0);
        // Seat 0 with no sender given sends a plain CheckpointEvent. Any other seat, or any given
        // sender, sends it wrapped as a bot event for that seat.
        Send(s, seat == 0 && from == null ? progress : new BotCheckpointEvent(seat, progress), from);
    }

    private static (int, int) Progress(Session s, int seat)
    {
        // Single throws unless the seat's player appears exactly once in the live standings.
        var standing = s.Server.GetLiveState()!.Standings.Single(x => x.PlayerId == Id(s, seat));
        return (standing.Lap, standing.Checkpoint);
    }

    /// <summary>Makes car <paramref name="mover"/> ram the resting car <paramref name="target"/> on the next tick, both
    /// made frail enough (Maxmag 100) to be wasted by it.</summary>
    private static void Ram(Session s, int mover, int target)
    {
        var car = Car(s, mover);
        foreach (var frail in new[] { car, Car(s, target) })
            frail.CarPhysics.Stat = frail.CarPhysics.Stat with { Maxmag = 100 };
        var nose = car.CarPhysics.NoseDirection;
        // The mover starts 350 units plus its speed behind the target, along its own nose: at
        // speed 0, that is 350 units back. The 300 thrust then carries it into the target.
        var back = (Fixed64)(350 + (double)car.CarPhysics.Speed);
        car.Position = Car(s, target).Position - new Vector3d(nose.X * back, 0, nose.Z * back);
        car.CarPhysics.AddForwardThrust(300);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Race_StartsOnTheGo_CountsTheConfiguredLaps_AndTheFirstToFinishWins(bool multiplayer)
    {
        // Three bots and the classic AI driving the client make four racers, over one lap.
        var s = Pvp(bots: 3, drive: "classic", multiplayer: multiplayer, config: [("laps", "1")]);
        var hud = s.Client.HudState;
        s.Ticks(Go - 1);
        Assert.Equal(1, hud.CountdownTimer);
        s.Ticks(1);
        Assert.Equal((0, 1, 1, 4), (hud.CountdownTimer, hud.Lap, hud.TotalLaps, hud.TotalRacers));
        // The test waits for the server's FinishRace, which sets Standings.
        Assert.True(s.Until(() => s.Standings != null, 1500));
        // offline the client sees the finish itself, in the same tick; online it waits for the server's word
        Assert.Equal(!multiplayer, hud.Finished);
        // One more tick delivers the queued RaceResults to the client, which online is what marks
        // it finished.
        s.Ticks(1);
        var winner = s.Standings!.Single(x => x.FinishPosition == 0);
        var seat = s.Players.ToList().FindIndex(p => p.Id == winner.PlayerId);
        Assert.Equal(1, Car(s, seat).CurrentLap);
        Assert.Equal(seat == 0 ? "You won!" : $"{s.Players[seat].PlayerName} won the race!", hud.StateText);
        Assert.Equal(4, s.Standings!.Count);
        Assert.InRange(hud.Position, 1, 4);
        // A live standings line is written once a second during the race.
        Assert.Contains(s.Lines, l => l.Contains("live: 1."));
        Assert.False(s.Provisional);
    }

    [Fact]
    public void LateJoiner_LeavesTheCountdownOnTheServersGo_AndGetsTheHoopCountsLeft()
    {
        // The client joins after 100 server ticks.
        var s = Pvp(bots: 1, joinAfter: 100, config: [("fixing", "limited"), ("fix_limit", "1")]);
        var hud = s.Client.HudState;
        s.Ticks(101);
        Assert.Equal(2, hud.CountdownTimer);
        // Together the two steps make Go ticks in all; the server's go ends the late client's
        // countdown.
        s.Ticks(Go - 101); // its own count would still show 1
        Assert.Equal(0, hud.CountdownTimer);
        Put(Car(s, 0), s.Server.CurrentStage.FixHoops[0].Position);
        // With fix_limit 1, this single use, sent straight to the server, uses the hoop up.
        Send(s, new UseFixHoopEvent(0, 0));
        s.Ticks(1);
        var hoop = s.Client.CurrentStage.FixHoops[0];
        Assert.False(hoop.IsFixHoopActive);
        // The hoop is switched back on locally, then the captured state is applied; the hoop going
        // off again shows that the state carries hoop use.
        s.Client.CurrentStage.SetFixHoopActive(0, true);
        s.Client.OnServerState(s.Server.CaptureState()!.Value.Span); // what a client joining now gets
        Assert.False(hoop.IsFixHoopActive);
    }

    [Theory]
    [InlineData("unlimited", true, null)]
    [InlineData("none", false, null)]
    [InlineData("limited", true, "Fix hoops have expired!")]
    public void FixHoops_FixADamagedCarDrivingThrough_AsTheConfigSays(string fixing, bool fixes, string? notice)
    {
        var s = Pvp(stage: "arena.stage", config: [("fixing", fixing), ("fix_limit", "1")]);
        s.Ticks(Go - 1);
        // A single fix_limit of 1 makes the limited case expire after its first fix.
        s.Ticks(35, CarKeys.Up | CarKeys.Left); // toward the west fence, through the hoop
        s.Ticks(200, CarKeys.Up);
        // The car must be damaged by the fence but not by its full 2000 points.
        Assert.InRange(Car(s, 0).CarPhysics.DamagePoints, 1, 1999);
        s.Ticks(200, CarKeys.Down); // back through the hoop, damaged
        Assert.Equal(fixes, Car(s, 0).CarPhysics.DamagePoints == 0);
        Assert.Equal(notice == null ? 0 : 1, Count(s, "notice"));
        // Only unlimited fixing leaves the hoop switched on after a fix.
        Assert.Equal(fixing == "unlimited", s.Client.CurrentStage.FixHoops[0].IsFixHoopActive);
    }

    [Fact]
    public void HoopRationing_ChecksRangeAndThePerRacerLockout_CountsDown_AndSwitchesAUsedUpHoopOff()
    {
        var s = Pvp(bots: 1, stage: "arena.stage", config: [("fixing", "limited"), ("fix_limit", "3")]);
        s.Ticks(Go);
        var at = s.Server.CurrentStage.FixHoops[0].Position;
        // The range limit lies between this 1500 and the 1450 below.
        Put(Car(s, 0), at, dx: 1500); // 1500 across, 270 below: out of range
        Send(s, new UseFixHoopEvent(0, 0));
        Put(Car(s, 1), at);
        // The event comes from a sender that does not own the bot, so it is not counted.
        Send(s, new UseFixHoopEvent(1, 0), Guid.NewGuid()); // not the sender's bot
        Send(s, new UseFixHoopEvent(1, 1)); // no such hoop
        s.Ticks(1);
        Assert.Equal(0, Count(s, "notice"));
        Put(Car(s, 0), at, dx: 1450);
        Send(s, new UseFixHoopEvent(0, 0));
        Send(s, new UseFixHoopEvent(0, 0)); // locked out
        Put(Car(s, 1), at);
        Send(s, new UseFixHoopEvent(1, 0)); // the lockout is per racer
        s.Ticks(1);
        // The two accepted uses count down the shared limit of 3 to 2 and then 1. The second use
        // in the same tick was locked out.
        Assert.Equal(new[] { 2, 1, 1 }, new[] { Count(s, "notice"), Count(s, "Fix hoop uses left: 2"), Count(s, "Fix hoop uses left: 1") });
        s.Ticks(9);
        Send(s, new UseFixHoopEvent(0, 0));
        s.Ticks(10);
        Send(s, new UseFixHoopEvent(0, 0)); // used up
        s.Ticks(1);
        Assert.Equal(1, Count(s, "Fix hoops have expired!"));
        // In all there are three notices: the two counts and one expiry, after which the client
        // switches the hoop off.
        Assert.Equal(3, Count(s, "notice"));
        Assert.False(s.Client.CurrentStage.FixHoops[0].IsFixHoopActive);
    }

    [Fact]
    public void Wasting_TheLastCarStandingWins_AProvisionalWastedVictory_ResumedWhenACarComesBack_SettledByConfirm()
    {
        // With wasting only, laps are not counted.
        var s = Pvp(bots: 2, config: [("constraint", "wasting")]);
        var hud = s.Client.HudState;
        s.Ticks(Go);
        Assert.Equal(0, hud.TotalLaps); // racing is off
        // Bot 2 rams bot 1 and wastes both, leaving the client the only car alive.
        Ram(s, 2, 1);
        s.Ticks(2);
        Assert.True(Car(s, 1).Wasted && Car(s, 2).Wasted);
        Assert.Equal(("YOU WASTED 'EM!", "You won, all other cars have been wasted!"), (hud.ResultTitle, hud.StateText));
        Assert.True(s.Provisional);
        Assert.Equal(s.ClientId, s.Standings!.Single(x => x.FinishPosition == 0).PlayerId);

        // Fixing a wasted car brings it back, which reopens the race.
        Car(s, 1).Fix(); // a wasted car comes back
        s.Ticks(2);
        Assert.Contains(s.Lines, l => l.EndsWith("race resumed"));
        Assert.Null(s.Standings);
        Assert.False(hud.Finished);
        Assert.Null(hud.StateText);
        Assert.False(Car(s, 0).CarPhysics.Halted);

        Ram(s, 1, 2);
        s.Ticks(2);
        Assert.True(s.Provisional);
        // A confirm carrying the first finish's revision is stale and leaves the result
        // provisional.
        Send(s, new ConfirmFinishEvent(1)); // the first finish's revision
        Assert.True(s.Provisional);
        // The host's confirm goes through the client and the queue, so one tick passes before the
        // result is final.
        s.Confirm();
        s.Ticks(1);
        Assert.False(s.Provisional);
        Assert.NotNull(s.Standings);
    }

    [Fact]
    public void LastCarStanding_NoneAliveHasNoWinnerUntilNoPersonIsLeft_OneAliveOverAForfeitIsNoWastedVictory()
    {
        var s = Pvp(bots: 1);
        s.Ticks(Go);
        // The bot rams the client and both are wasted, so no car is alive and nobody wins.
        Ram(s, 1, 0);
        s.Ticks(2);
        Assert.Equal("Nobody won the race.", s.Client.HudState.StateText);
        Assert.True(s.Provisional);
        s.Disconnect();
        // Disconnect reaches the server directly, so no tick is needed to make the result final.
        Assert.False(s.Provisional);
        Assert.All(s.Standings!, x => Assert.Null(x.FinishTime));

        var t = Pvp(bots: 1);
        t.Ticks(Go);
        // The forfeit is sent under the bot's own id, as a person would send it.
        Send(t, new ForfeitEvent(), Id(t, 1)); // as if the rival were a person leaving
        t.Ticks(1);
        Assert.Equal(("YOU WON!", "You won, you're the last car standing!"), (t.Client.HudState.ResultTitle, t.Client.HudState.StateText));
        Assert.False(t.Provisional);
    }

    [Fact]
    public void Respawn_WithRacingAndNoWasting_AWastedCarComesBackInPlaceAfterThreeSeconds()
    {
        var s = Pvp(bots: 1, config: [("constraint", "racing")]);
        s.Ticks(Go);
        Ram(s, 1, 0);
        // 188 ticks after the ram the car is still wasted; on the next tick, the 189th (three
        // seconds at 63 a second), it is back in the same place.
        s.Ticks(188);
        Assert.True(Car(s, 0).Wasted);
        var at = Car(s, 0).Position;
        s.Ticks(1);
        Assert.False(Car(s, 0).Wasted);
        Assert.Equal(at, Car(s, 0).Position);
        Assert.Null(s.Standings);
    }

    [Fact]
    public void Walls_WarnAt30And10SecondsAndAt0_SkipTheLongerWarning_CloseIn_AndWarnACarOutside()
    {
        // With walls at 0.5, the 30-second warning comes at the go and the 60-second warning is
        // skipped.
        var s = Pvp(stage: "arena.stage", config: [("walls", "0.5")]);
        s.Ticks(Go);
        Assert.Equal(1, Count(s, "30 seconds before the walls close!"));
        Assert.False(s.Lines.Exists(l => l.Contains("60 seconds")));
        Assert.True(s.Until(() => s.Client.ActiveRaceWarning == "Get back inside the stage", 1000));
        // Runs up to one tick before 30 seconds after the go (1890 + 189 = 2079), where the
        // 10-second warning has come but the walls have not yet closed.
        s.Ticks(30 * 63 + Go - 1 - s.TickCount);
        Assert.Equal(1, Count(s, "10 seconds before the walls close!"));
        Assert.Equal(0, Count(s, "The walls are closing in!"));
        s.Ticks(1);
        Assert.Equal(1, Count(s, "The walls are closing in!"));
        // One timer sound plays for each of the three warnings.
        Assert.Equal(3, Count(s, "sound wall_timer"));
    }

    [Fact]
    public void Leaving_ForfeitAndDisconnectEndTheRaceWithoutAWinner_ResetStartsAgain_EndGivesTheStageBack()
    {
        var s = Pvp(bots: 2, drive: "classic");
        s.Ticks(Go + 10);
        s.Forfeit();
        s.Ticks(2);
        Assert.True(s.Server.GetLiveState()!.Standings.Single(x => x.PlayerId == s.ClientId).Forfeited);
        Assert.Null(s.Standings);
        s.Disconnect(); // the bots go too, and neither is left the last car standing
        s.Ticks(1);
        // Every racer is left without a finish time.
        Assert.All(s.Standings!, x => Assert.Null(x.FinishTime));
        Assert.Equal("Nobody won the race.", s.Client.HudState.StateText);

        var r = Pvp(bots: 1, config: [("laps", "5"), ("fixing", "none")]);
        // The car drives for 60 ticks past the go, then the race is reset.
        r.Ticks(Go + 60, CarKeys.Up);
        r.Reset();
        r.Ticks(Go - 1, CarKeys.Up);
        // Holding Up through the new countdown leaves the car at speed 0 until the go.
        Assert.Equal((1, 0), (r.Client.HudState.CountdownTimer, (int)Car(r, 0).CarPhysics.Speed));
        r.Ticks(1, CarKeys.Up);
        Assert.True(Car(r, 0).CarPhysics.Speed > 0);
        var stage = r.Client.CurrentStage;
        Assert.Equal((5, false), (stage.Nlaps, stage.FixHoops[0].IsFixHoopActive));
        r.End();
        // End gives the stage back its own two laps and its active hoops.
        Assert.Equal((2, true), (stage.Nlaps, stage.FixHoops[0].IsFixHoopActive));
    }

    [Fact]
    public void Rules_FixingAndFixLimit_LapsWithinBounds()
    {
        Dictionary<string, object> C(params (string, object)[] kv) => kv.ToDictionary(x => x.Item1, x => x.Item2);
        // Both null config and an unknown fixing value give -1.
        Assert.Equal(-1, PvpRules.FixesPerHoop(null));
        Assert.Equal(-1, PvpRules.FixesPerHoop(C(("fixing", "sometimes"))));
        Assert.Equal(0, PvpRules.FixesPerHoop(C(("fixing", "none"), ("fix_limit", "5"))));
        // Limited fixing gives 3 by default, and a fix_limit from 1 to 10 is accepted, whether
        // given as text or as an int.
        Assert.Equal(3, PvpRules.FixesPerHoop(C(("fixing", "limited"))));
        Assert.Equal(10, PvpRules.FixesPerHoop(C(("fixing", "limited"), ("fix_limit", "10"))));
        Assert.Equal(1, PvpRules.FixesPerHoop(C(("fixing", "limited"), ("fix_limit", 1))));
        // 0, 11 and text that is not a number all fall back to the default of 3.
        foreach (var limit in new[] { "0", "11", "x" })
            Assert.Equal(3, PvpRules.FixesPerHoop(C(("fixing", "limited"), ("fix_limit", limit))));

        var stage = StageLoader.Load(Run.Stage("loop.stage"));
        ushort Laps(object laps, string constraint = "both") =>
            PvpRules.Laps(stage, RaceConstraint.From(C(("constraint", constraint))), C(("laps", laps)));
        // Laps from 1 to 20 are kept. 0, 21 and "x" fall back to the loop stage's 2, and wasting
        // alone gives 0.
        Assert.Equal(new[] { 1, 20, 2, 2, 2, 0 }, new int[] { Laps("1"), Laps("20"), Laps("0"), Laps("21"), Laps("x"), Laps("3", "wasting") });
    }

    [Fact]
    public void Checkpoints_OnlyTheNextOne_NearTheOneBefore_WrappingAtTheLapsEnd()
    {
        var s = Pvp(bots: 1, config: [("laps", "1")]);
        s.Ticks(Go - 2);
        // A claim during the countdown is ignored.
        Claim(s, 0, 1, 0, 0); // still counting down
        Put(Car(s, 0), s.Server.CurrentStage.Checkpoints[4].Position); // back at the start
        s.Ticks(2);
        Assert.Equal((0, 0), Progress(s, 0));
        // The distance limit from the previous checkpoint lies between this 5001 and the 4999
        // below.
        Claim(s, 0, 1, 0, 0, dz: 5001); // too far from checkpoint 0
        Claim(s, 0, 2, 0, 1); // skips one
        Assert.Equal((0, 0), Progress(s, 0));
        Claim(s, 0, 1, 0, 0, dz: 4999);
        Claim(s, 0, 2, 0, 1);
        Claim(s, 0, 1, 0, 0); // already counted
        Assert.Equal((0, 2), Progress(s, 0));
        Claim(s, 0, 3, 0, 2);
        Claim(s, 0, 4, 0, 3);
        Assert.Equal((0, 4), Progress(s, 0));
        // The index follows on from 4, but the loop stage has no checkpoint 5, so the claim is
        // ignored.
        Claim(s, 0, 5, 0, 4); // the count adds up, but there is no checkpoint 5
        Assert.Equal((0, 4), Progress(s, 0));
        Claim(s, 0, 0, 1, 4); // past the last one: checkpoint 0 of the next lap, the race's end
        Assert.Equal(s.ClientId, s.Standings!.Single(x => x.FinishPosition == 0).PlayerId);
    }

    [Fact]
    public void BotCheckpoints_CountOnlyForSeatsTheSenderOwns()
    {
        var s = Pvp(bots: 1);
        s.Ticks(Go);
        // A claim from a sender that does not own the bot is ignored.
        Claim(s, 1, 1, 0, 0, from: Guid.NewGuid());
        Send(s, new BotCheckpointEvent(2, new CheckpointEvent(1, 0, 0, 0)));
        // Seat 2 does not exist with one bot, and seat -1 is never a seat.
        Send(s, new BotCheckpointEvent(-1, new CheckpointEvent(1, 0, 0, 0)));
        Assert.Equal((0, 0), Progress(s, 1));
        Claim(s, 1, 1, 0, 0);
        Assert.Equal((0, 1), Progress(s, 1));
        Put(Car(s, 0), s.Server.CurrentStage.Checkpoints[0].Position);
        // The client's own seat cannot be claimed through a bot event.
        Send(s, new BotCheckpointEvent(0, new CheckpointEvent(1, 0, 0, 0))); // its own seat
        Assert.Equal((0, 1), Progress(s, 0));
    }

    [Fact]
    public void Standings_TheWinner_ThenByProgress_ThenTheLatestOutFirst()
    {
        var s = Pvp(bots: 4, config: [("laps", "1")]);
        s.Ticks(Go);
        Claim(s, 2, 1, 0, 0);
        Claim(s, 1, 1, 0, 0);
        Claim(s, 1, 2, 0, 1);
        Send(s, new ForfeitEvent(), Id(s, 3));
        s.Ticks(5);
        Send(s, new ForfeitEvent(), Id(s, 4));
        for (var i = 1; i <= 5; i++)
            Claim(s, 0, i % 5, i / 5, i - 1);
        // The client wins, then seat 1 (two checkpoints), then seat 2 (one checkpoint). Of the
        // forfeits, seat 4, which left later, ranks ahead of seat 3.
        Assert.Equal(new[] { 0, 1, 2, 4, 3 }.Select(i => Id(s, i)), s.Standings!.OrderBy(x => x.FinishPosition).Select(x => x.PlayerId));
    }
}
