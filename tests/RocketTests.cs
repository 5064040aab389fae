/*
 * Tests the rocket gamemode by driving a full client and server session tick by tick with held
 * keys, then reading the HUD, the car's physics, the sound log lines and, through reflection,
 * private effect state. Each test starts its own session from Rocket, and the helpers below only
 * read that session, except Claim, which hands the server a checkpoint event as if sent by a
 * chosen seat's client. The HUD and sound assertions run after the session has been ticked, so the
 * client has caught up with the server's messages.
 */
using System.Numerics;
using System.Reflection;
using Example;
using NFMWorld.DriverInterface;
using NFMWorld.Gamemode.Rocket;
using NFMWorldLibrary.Backend;
using MemoryPack;

namespace Tests;

/// <summary>Rocket (002): its client and server halves joined by the example's session, then the rules they rest on.</summary>
public class RocketTests
{
    private const int Go = 189; // the first racing tick
    /// <summary>
    /// A0 and A1 are bound to jump and boost here; A2 and A3 are used directly below as the two
    /// roll actions.
    /// </summary>
    private const CarKeys Up = CarKeys.Up, Jump = CarKeys.A0, Boost = CarKeys.A1;

    /// <summary>
    /// Starts a session of the "rocket" gamemode; joinAfter delays the client's join by that many
    /// ticks, so a value past Go joins a race already running.
    /// </summary>
    private static Session Rocket(int bots = 0, string? drive = null, int joinAfter = 0) => Run.Start("rocket", bots, drive, joinAfter: joinAfter);
    private static BackendCar Car(Session s) => s.ClientPlayer.Car!;
    /// <summary>
    /// Single throws unless exactly one HUD widget is labelled BOOST, so a renamed or duplicated
    /// gauge fails loudly.
    /// </summary>
    private static float Gauge(Session s) => s.Client.GetHudWidgets().Single(w => w.Label == "BOOST").Value();
    private static double Speed(Session s) => (double)Car(s).CarPhysics.ForwardSpeed;
    /// <summary>
    /// Matches by suffix on the session's log lines and counts every match so far, so the expected
    /// counts are running totals.
    /// </summary>
    private static int Count(Session s, string text) => s.Lines.Count(l => l.EndsWith(text));
    /// <summary>
    /// A global counter rather than a per-session one, so tests compare it only between consecutive
    /// ticks of the same session.
    /// </summary>
    private static int Tris => DriverInterface.TheGraphics.G3D.TrianglesDrawn;
    /// <summary>
    /// The null-forgiving operators make a missing field throw here instead of passing a null on to
    /// the test.
    /// </summary>
    private static object Field(object o, string name) =>
        o.GetType().GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;

    /// <summary>Claims <paramref name="total"/> checkpoints passed, made at checkpoint <paramref name="at"/> (default: the one just passed),
    /// for the racer in <paramref name="seat"/> as if it were its own client, reporting first place.</summary>
    private static void Claim(Session s, int total, int at = -1, int seat = 0)
    {
        var checkpoints = s.Server.CurrentStage.Checkpoints;
        // With five checkpoints per lap, claim number total was passed at index (total - 1) % 5;
        // e.g. total 9 moves the car to checkpoint 3 unless at overrides it.
        s.Client.Players[seat].Car!.Position = checkpoints[at < 0 ? (total - 1) % 5 : at].Position;
        // Splits the running count into checkpoint and lap, e.g. total 10 becomes checkpoint 0 of
        // lap 2, which is the finishing claim of a two-lap race.
        ClientToServerEvent ev = new CheckpointEvent((ushort)(total % 5), (byte)(total / 5), 0, 0);
        s.Server.OnClientEvent(s.Players[seat].Id, MemoryPackSerializer.Serialize(in ev));
    }

    [Fact]
    public void Race_CountsDown_ShowsLapAndPosition_TheServerAcceptsEachCheckpoint_AndTheFirstToFinishWins()
    {
        var s = Rocket(bots: 1, drive: "classic");
        var hud = s.Client.HudState;
        s.Ticks(1);
        Assert.Equal(3, hud.CountdownTimer);
        // The countdown shows 3 after the first tick and 1 after tick 127.
        s.Ticks(126);
        Assert.Equal(1, hud.CountdownTimer);
        // Brings the total to Go + 63 ticks, one second into the race at the 63 ticks a second
        // that the boost test relies on.
        s.Ticks(Go - 127 + 63);
        Assert.Equal((0, 1, 2, 2), (hud.CountdownTimer, hud.Lap, hud.TotalLaps, hud.TotalRacers));
        Assert.True(s.Until(() => hud.Position == 1, 400)); // ahead of the bot, which never moves
        Assert.True(s.Until(() => Car(s).CurrentLap == 1, 1500));
        // The HUD shows the new lap only one tick after the car's own lap counter changes.
        s.Ticks(1);
        Assert.Equal(2, hud.Lap);
        // The server ends the race only on an accepted claim of the last lap, and accepts one checkpoint at a time.
        Assert.True(s.Until(() => s.RaceOver, 1500));
        // Gives the client time to receive the server's race-over result before the HUD is read.
        s.Ticks(2);
        Assert.True(hud.ClientWon);
        Assert.Equal(("YOU WON!", "You won!"), (hud.ResultTitle, hud.StateText));
        Assert.Equal((s.ClientId, 0), (s.Standings![0].PlayerId, s.Standings[0].FinishPosition));
        Assert.NotNull(s.Standings[0].FinishTime);
        Assert.Contains(s.Lines, l => l.Contains("final standings") && l.Contains("1.You"));
    }

    [Fact]
    public void Jump_PopsStraightUp_TheSecondGoesWhereTheStickPoints_NoThird_HoldingNeverRepeats_LandingRefills()
    {
        var s = Rocket();
        s.Ticks(Go);
        var start = Car(s).Position;
        s.Ticks(5, Jump);
        Assert.False(Car(s).CarPhysics.Grounded);
        Assert.True(Car(s).Position.Y < start.Y);
        Assert.Equal((start.X, start.Z), (Car(s).Position.X, Car(s).Position.Z));
        s.Ticks(5);
        s.Ticks(1, Up | Jump);
        // The second jump, taken with Up held, sets the forward speed to 160.
        Assert.Equal(160, Speed(s));
        s.Ticks(3);
        s.Ticks(3, Jump);
        // The third press changes neither the speed nor the count of jump sounds.
        Assert.Equal(160, Speed(s));
        Assert.Equal(2, Count(s, "sound play rocket_jump.wav"));
        // Held through the landing: no new jump.
        Assert.True(s.Until(() => Car(s).CarPhysics.Grounded, 80, Jump));
        s.Ticks(3, Jump);
        Assert.Equal(2, Count(s, "sound play rocket_jump.wav"));
        // One tick released re-arms the jump after the held landing.
        s.Ticks(1);
        s.Ticks(1, Jump);
        Assert.False(Car(s).CarPhysics.Grounded);
        Assert.Equal(3, Count(s, "sound play rocket_jump.wav"));
    }

    [Fact]
    public void AirControl_LeftAndRightYawInTheAir_NotOnTheGround_AndTheRollActionsRoll()
    {
        var s = Rocket();
        s.Ticks(Go);
        s.Ticks(10, CarKeys.Left); // standing on the ground: steering, which needs speed
        Assert.Equal(0, (double)Car(s).Rotation.Xz.Degrees);
        s.Ticks(1, Jump);
        s.Ticks(30, CarKeys.Left);
        var physics = Car(s).CarPhysics;
        Assert.Equal(30, (double)Car(s).Rotation.Xz.Degrees);
        Assert.Equal(0, (double)physics.Pxy); // yawed, not rolled
        // The car's Control.Left reads true even after the in-air yaw has run, which shows the
        // held key is restored.
        Assert.True(Car(s).Control.Left); // the held key is put back after the physics tick
        s.Ticks(15, CarKeys.Right);
        Assert.Equal(15, (double)Car(s).Rotation.Xz.Degrees);
        s.Ticks(5, CarKeys.A2);
        // The A2 roll action turns Pxy to -40 after five ticks, and A3 below turns it to +40 after
        // ten.
        Assert.Equal(-40, (double)physics.Pxy);
        s.Ticks(10, CarKeys.A3);
        Assert.Equal(40, (double)physics.Pxy);
        Assert.Equal(15, (double)Car(s).Rotation.Xz.Degrees);
    }

    [Fact]
    public void Boost_ThrustFallsOffTowardItsTarget_LowerInTheAir_CutsOffEmpty_AndRefillsToTheMaximum()
    {
        var air = Rocket();
        air.Ticks(Go);
        air.Ticks(1, Jump);
        air.Ticks(1, Boost);
        Assert.Equal(5, Speed(air)); // 5 * (70 - 0) / 70; no rolling loss in the air
        air.Ticks(40, Boost);
        Assert.InRange(Speed(air), 60, 70);
        // Above the air target nothing is added, but the gauge still drains.
        var fast = Rocket();
        fast.Ticks(Go);
        fast.Ticks(80, Up);
        fast.Ticks(1, Up | Jump);
        var (speed, gauge) = (Speed(fast), Gauge(fast));
        fast.Ticks(10, Boost);
        Assert.Equal(speed, Speed(fast));
        // Boost drains 22/200 of the gauge a second, so ten ticks take 10 * 22 / 63 / 200 even
        // though no speed is added.
        Assert.Equal(gauge - 10 * 22f / 63 / 200, Gauge(fast), 1e-4);
        var s = Rocket(); // last: the sound lines go to the latest session
        s.Ticks(Go);
        s.Ticks(1, Boost);
        // Each ground tick on the ground also loses 1 of speed to rolling.
        Assert.Equal(20 - 1, Speed(s)); // 20 * (220 - 0) / 220, less the rolling loss
        s.Ticks(1, Boost);
        // The second tick starts at 19: 19 + 20 * 201 / 220 - 1, about 36.27.
        Assert.Equal(19 + 20 * (220 - 19) / 220.0 - 1, Speed(s), 3);
        // Held until empty: the gauge stays at 0 and boosting and its sound stop, with the action still held.
        Assert.True(s.Until(() => Gauge(s) == 0, 400, Boost));
        s.Ticks(20, Boost);
        // Once empty, the gauge holds at most one tick of refill, 6 / 63 / 200, because refilling
        // and draining alternate while boost stays held.
        Assert.InRange(Gauge(s), 0, 6f / 63 / 200 + 1e-6);
        Assert.Equal((1, 1), (Count(s, "sound loop rocket_boost.wav"), Count(s, "sound stop rocket_boost.wav")));
        var empty = Gauge(s);
        s.Ticks(63);
        Assert.Equal(empty + 6f / 200, Gauge(s), 1e-3); // released, it refills at 6/200 a second
        // A full refill from empty takes about 200/6 seconds, some 2100 ticks, hence the 2200
        // limit.
        Assert.True(s.Until(() => Gauge(s) == 1, 2200));
        s.Ticks(10);
        Assert.Equal(1, Gauge(s));
    }

    [Fact]
    public void Effects_BoostFlamesAndLoopingSoundFollowTheCarAndStopWithIt_JumpSoundAndBurst_FinishedSoundsReleased()
    {
        var s = Rocket();
        s.Ticks(Go + 1);
        s.Ticks(10, Up | Boost);
        var fx = Field(s.Client, "_fx");
        // Reaches through the client's private effects object to the boost sound of the first
        // per-car state.
        var sound = (SoundClip)Field(((Array)Field(fx, "_states")).GetValue(0)!, "BoostSoundInstance");
        var tris = Tris;
        s.Ticks(1, Up | Boost);
        Assert.True(Tris > tris);
        var car = Car(s).Position;
        Assert.True(sound.Looping);
        // The looping boost sound is placed 20 units above the car on Y.
        Assert.Equal(new Vector3((float)car.X, (float)car.Y + 20, (float)car.Z), sound.Position);
        Assert.Equal(1, Count(s, "sound loop rocket_boost.wav"));
        s.Ticks(1, Up);
        Assert.False(sound.Playing);
        Assert.Equal(1, Count(s, "sound stop rocket_boost.wav"));
        s.Ticks(10, Up); // the last puffs fade
        tris = Tris;
        s.Ticks(1, Up);
        // Once the puffs have faded, an unchanged triangle count shows that no boost flames
        // remain.
        Assert.Equal(tris, Tris);
        s.Ticks(1, Up | Jump);
        Assert.Equal(1, Count(s, "sound play rocket_jump.wav"));
        // The ground burst of a jump adds exactly 8 triangles.
        Assert.Equal(tris + 8, Tris); // the ground burst
        var jumps = (List<ISoundClip>)Field(fx, "_jumpInstances");
        Assert.Single(jumps);
        s.Ticks(33);
        // After 33 ticks the finished jump sound has been taken out of the list.
        Assert.Empty(jumps);
    }

    [Fact]
    public void Protocol_ForfeitWaitsForEveryone_DisconnectForfeitsTheBots_ResetRestarts_LateJoinerCatchesUp()
    {
        var s = Rocket(bots: 1);
        s.Ticks(Go + 10, Up);
        // A forfeit alone does not end the race while another racer is still in.
        s.Forfeit();
        s.Ticks(30, Up);
        Assert.Null(s.Standings); // the bot is still in
        // Disconnecting forfeits the bot too, so the race ends with standings but no finish times
        // and nobody winning.
        s.Disconnect();
        s.Ticks(2);
        Assert.All(s.Standings!, standing => Assert.Null(standing.FinishTime));
        Assert.Equal("Nobody won the race.", s.Client.HudState.StateText);
        Assert.True(s.Client.HudState.ClientLost);

        var r = Rocket(bots: 1);
        r.Ticks(Go + 20, Up | Boost);
        var old = Car(r);
        // Reset stops the looping boost sound and replaces the car object.
        r.Reset();
        Assert.Equal(1, Count(r, "sound stop rocket_boost.wav"));
        Assert.NotSame(old, Car(r));
        r.Ticks(1, Up);
        Assert.Equal(3, r.Client.HudState.CountdownTimer);
        Assert.Equal(0, Speed(r));
        r.Ticks(Go, Up);
        Assert.True(Speed(r) > 0);

        var late = Rocket(joinAfter: 100);
        // Tick 101 falls within the countdown's 2 while the late client catches up.
        late.Ticks(101);
        Assert.Equal(2, late.Client.HudState.CountdownTimer);
        late.Ticks(Go - 101, Up); // the server's go
        late.Ticks(1, Up);
        Assert.Equal(0, late.Client.HudState.CountdownTimer);
        Assert.True(Speed(late) > 0);

        var over = Rocket(joinAfter: 300);
        over.Ticks(Go + 10);
        // This client joined after the start, yet disconnecting still leads its HUD to show the
        // race as finished.
        over.Disconnect();
        over.Ticks(200);
        Assert.True(over.Client.HudState.Finished);
    }

    [Fact]
    public void Server_AcceptsACheckpointOnlyWhenItIsTheNextOneAndClaimedNearTheOneBefore()
    {
        var s = Rocket();
        s.Ticks(Go);
        for (var total = 1; total <= 8; total++)
            Claim(s, total);
        // Total 10 after 8 is refused because it is not the next checkpoint.
        Claim(s, 10); // skips the ninth
        // The right number, but made at checkpoint 0 rather than near checkpoint 3, is refused.
        Claim(s, 9, at: 0); // far from checkpoint 3
        Assert.Null(s.Standings);
        Claim(s, 9);
        // Made at checkpoint 1 rather than checkpoint 4, so it is refused as well.
        Claim(s, 10, at: 1);
        Assert.Null(s.Standings);
        Claim(s, 10);
        Assert.Equal(s.ClientId, s.Standings![0].PlayerId);
        s.Ticks(1);
        Assert.True(s.Client.HudState.ClientWon);
    }

    [Fact]
    public void Server_RanksATieOnProgressByWhoGotThereFirst_NotByThePlacementClaimed()
    {
        var s = Rocket(bots: 2);
        s.Ticks(Go);
        Claim(s, 1, seat: 1);
        // Seat 0 reaches the same progress after seat 1, so it ranks behind seat 1 in the
        // standings.
        Claim(s, 1); // second there, though it reports first place
        for (var total = 1; total <= 10; total++)
            Claim(s, total, seat: 2);
        Assert.Equal(new[] { 2, 1, 0 }.Select(seat => s.Players[seat].Id), s.Standings!.Select(x => x.PlayerId));
    }

    [Fact]
    public void Server_ForfeitedClaimsAreRefused()
    {
        var s = Rocket(bots: 1);
        s.Ticks(Go);
        // The tick after the forfeit lets the server register it before any claims arrive.
        s.Forfeit();
        s.Ticks(1);
        for (var total = 1; total <= 10; total++)
            Claim(s, total);
        Assert.Null(s.Standings);
    }
}
