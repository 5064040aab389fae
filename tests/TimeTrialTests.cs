using Example;
using NFMWorld.DriverInterface;
using NFMWorld.Gamemode.TimeTrial;
using NFMWorldLibrary.Backend;
using NFMWorldLibrary.Files;
using NFMWorldLibrary.Gamemodes.DotNet;
using NFMWorldLibrary.Hud;
using MemoryPack;

namespace Tests;

/// <summary>The time trial (003) through the example's session, its client and server halves joined as the program joins them.</summary>
public class TimeTrialTests
{
    public TimeTrialTests() => SavedTimeTrial.Folder = Directory.CreateTempSubdirectory("timetrial-").FullName;

    private static Session Start(string? drive = "classic", bool multiplayer = false, int bots = 0, int joinAfter = 0,
        string stage = "loop.stage", params (string, object)[] config) =>
        Run.Start("timetrial", bots, drive, multiplayer, joinAfter, stage, config);

    private static HudState Hud(Session s) => s.Client.HudState;
    private static BackendCar Car(Session s) => s.ClientPlayer.Car!;
    private static BackendCar Ghost(Session s) => s.Client.Players.Single(p => p.IsFake).Car!;
    private static bool Done(BackendCar car, Session s) => car.CurrentLap >= s.Client.CurrentStage.Nlaps;
    private static SavedTimeTrial Best(Session s) => SavedTimeTrial.Load("car", s.Options.Stage)!;
    /// <summary>The finish text's time (mm:ss.fff, zero-padded) in milliseconds.</summary>
    private static int Shown(Session s)
    {
        var m = System.Text.RegularExpressions.Regex.Match(Hud(s).StateText!, @"^Finished! Time: (\d\d):(\d\d)\.(\d{3})(\n|$)");
        Assert.True(m.Success, Hud(s).StateText);
        return (int.Parse(m.Groups[1].Value) * 60 + int.Parse(m.Groups[2].Value)) * 1000 + int.Parse(m.Groups[3].Value);
    }

    private static Session Finish(Session s)
    {
        Assert.True(s.Until(() => Hud(s).StateText!.StartsWith("Finished!"), 3000));
        return s;
    }

    /// <summary>A slower run: the car stands for 100 ticks after the countdown, then the classic AI drives it.</summary>
    private static Session SlowRun()
    {
        var s = Start(drive: null);
        s.Ticks(289);
        s.Client.AttachBot("classic", s.ClientPlayer);
        return s;
    }

    private static double Distance(BackendCar car, ushort checkpoint, Session s)
    {
        var c = s.Client.CurrentStage.Checkpoints[checkpoint].Position;
        double dx = (double)(car.Position.X - c.X), dz = (double)(car.Position.Z - c.Z);
        return dx * dx + dz * dz;
    }

    [Fact]
    public void TimedRun_CountsDown_RunsTheLapTime_SplitsAtCheckpoints_HaltsAndSavesTheFirstRunAsBest()
    {
        var s = Start();
        Assert.Equal(3, Hud(s).CountdownTimer);
        s.Ticks(127);
        Assert.Equal(1, Hud(s).CountdownTimer);
        s.Ticks(61);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        s.Ticks(1); // the go
        Assert.Equal(0, Hud(s).CountdownTimer);
        s.RealTime = true; // a second at the host's rate: at least 62/63 s, however busy the machine
        s.Ticks(63);
        s.RealTime = false;
        var second = Hud(s).LapTime;
        Assert.InRange(second, 950, clock.ElapsedMilliseconds);

        Finish(s);
        var lap = Hud(s).LapTime;
        Assert.InRange(Shown(s) - lap, 0, 1000); // the clock stops just after the last lap time is shown
        Assert.EndsWith("\nPress R to restart", Hud(s).StateText);
        Assert.Contains(s.Lines, l => l.EndsWith("new best"));
        var best = Best(s);
        Assert.Equal(2 * s.Client.CurrentStage.Checkpoints.Count, best.Splits.Count);
        Assert.True(best.Splits.Zip(best.Splits.Skip(1)).All(p => second <= p.First && p.First <= p.Second) && best.Splits[^1] <= lap);

        var at = Car(s).Position;
        s.Ticks(20);
        Assert.Equal(at, Car(s).Position);
        Assert.Equal(lap, Hud(s).LapTime);
    }

    [Fact]
    public void NextRun_RacesATranslucentGhostReplayingTheBestExactly_TiesGoToThePlayer_AndRRestartsTheReplay()
    {
        Finish(Start());
        var s = Start();
        Assert.Equal(0.5f, ClientCallbacks.GetClientCarCallbacks(Ghost(s)).AlphaOverride);
        Assert.Equal((1, 2), (Hud(s).Position, Hud(s).TotalRacers));

        // The same AI drives the same run again, so the ghost is on the car every tick and finishes on the same tick.
        var path = new List<FixedMathSharp.Vector3d>();
        s.Ticks(189);
        while (!Done(Car(s), s))
        {
            s.Tick();
            path.Add(Ghost(s).Position);
            Assert.Equal(Car(s).Position, Ghost(s).Position);
        }
        Assert.True(Done(Ghost(s), s));
        Finish(s).Ticks(5);
        Assert.Equal((1, 2), (Hud(s).Position, Hud(s).TotalRacers));
        Assert.DoesNotContain(s.Lines, l => l.EndsWith("new best"));

        s.Press(Key.R);
        Assert.Equal((3, "", false), (Hud(s).CountdownTimer, Hud(s).StateText, Hud(s).Finished));
        s.Ticks(189);
        for (var i = 0; i < 300; i++)
        {
            s.Tick();
            Assert.Equal(path[i], Ghost(s).Position);
        }
    }

    /// <summary>Runs to the finish checking the position every tick: ahead by checkpoints passed, or on the same count
    /// nearer the car's next checkpoint (a tie goes to the car); behind once the ghost has finished.</summary>
    private static Session RaceTheGhost(Session s, HashSet<(int, bool)> seen)
    {
        while (!Done(Car(s), s))
        {
            s.Tick();
            BackendCar car = Car(s), ghost = Ghost(s);
            var nearer = Distance(car, car.CurrentCheckpoint, s) <= Distance(ghost, car.CurrentCheckpoint, s);
            var lead = Math.Sign(car.TotalCheckpoint - ghost.TotalCheckpoint);
            seen.Add((lead, nearer));
            if (!Done(car, s))
                Assert.Equal(Done(ghost, s) || lead < 0 || (lead == 0 && !nearer) ? 2 : 1, Hud(s).Position);
        }
        return Finish(s);
    }

    [Fact]
    public void FasterRunReplacesTheBest_SlowerDoesNot_AndPositionGoesByCheckpointsPassedThenDistance()
    {
        var slow = Best(Finish(SlowRun())).TickCount;
        var seen = new HashSet<(int, bool)>();
        var s = RaceTheGhost(Start(), seen);
        Assert.Contains(s.Lines, l => l.EndsWith("new best"));
        var fast = Best(s).TickCount;
        Assert.True(fast < slow);

        s = RaceTheGhost(SlowRun(), seen);
        Assert.DoesNotContain(s.Lines, l => l.EndsWith("new best"));
        Assert.Equal(fast, Best(s).TickCount);
        Assert.Equal(2, Hud(s).Position);
        // Both leads, a lead by checkpoints against the distance, and the distance both ways came up.
        Assert.Superset(new HashSet<(int, bool)> { (1, true), (-1, true), (-1, false), (0, true), (0, false) }, seen);
    }

    [Fact]
    public void Multiplayer_TheServerStartsTheRace_AndRanksOnceEveryRacerFinishedOrLeft_RDoesNothing()
    {
        var s = Start(multiplayer: true, bots: 1);
        s.Ticks(189); // (single player has counted down to 0 by now)
        Assert.Equal(1, Hud(s).CountdownTimer);
        s.Tick(); // the server's RaceStateEvent
        Assert.Equal(0, Hud(s).CountdownTimer);

        Assert.True(s.Until(() => Done(Car(s), s), 3000));
        s.Ticks(2);
        Assert.InRange(Shown(s) - Hud(s).LapTime, 0, 1000);
        var finished = Hud(s).StateText!.Split('\n')[0];
        Assert.Equal(finished + "\nWaiting for other players...", Hud(s).StateText);
        Assert.Null(s.Standings);
        var car = Car(s);
        s.Press(Key.R);
        s.Tick();
        Assert.Same(car, Car(s));
        Assert.Equal(finished + "\nWaiting for other players...", Hud(s).StateText);

        s.Server.OnClientDisconnected(s.Players[1].Id); // the other racer leaves
        s.Tick();
        Assert.Equal((true, finished), (Hud(s).Finished, Hud(s).StateText));
        Assert.Equal([s.ClientId, s.Players[1].Id], s.Standings!.OrderBy(r => r.FinishPosition).Select(r => r.PlayerId));
        // Stamped by the server's clock, which started the race before the client heard of it and stopped after its finish.
        Assert.True(s.Standings![0].FinishTime!.Value.TotalMilliseconds > Hud(s).LapTime);
        Assert.Null(s.Standings![1].FinishTime);
    }

    [Theory]
    [InlineData(100, 2, 190)] // mid-countdown: the server's count, then the server's start
    [InlineData(300, 0, 301)] // mid-race: driving at once
    public void LateJoiner_GetsTheRaceState(int joinAfter, int count, int movesAfter)
    {
        var s = Start(drive: null, multiplayer: true, joinAfter: joinAfter);
        s.Ticks(joinAfter);
        Assert.Equal(count, Hud(s).CountdownTimer);
        Assert.True(s.Until(() => Hud(s).Speed > 0, 200, CarKeys.Up));
        Assert.Equal(movesAfter, s.TickCount);
    }

    [Fact]
    public void Server_KeepsTheFirstFinish_DropsEarlyDuplicateLeaversAndLateFinishes_AndRanksLeaversLast()
    {
        var s = Start(drive: null, bots: 2, joinAfter: int.MaxValue); // the server alone; the test plays its clients
        Guid you = s.Players[0].Id, a = s.Players[1].Id, b = s.Players[2].Id;
        void Send(Guid id, ClientToServerEvent e) => s.Server.OnClientEvent(id, MemoryPackSerializer.Serialize(in e));

        Send(a, new FinishedEvent()); // during the countdown
        s.Ticks(189);
        s.RealTime = true; // two seconds at the host's rate
        Send(b, new FinishedEvent());
        s.Ticks(63);
        Send(b, new FinishedEvent());
        Send(you, new ForfeitEvent());
        Send(you, new FinishedEvent());
        Assert.Null(s.Standings);
        s.Ticks(63);
        s.RealTime = false;
        Send(a, new FinishedEvent());
        Send(you, new FinishedEvent());
        s.Server.OnClientDisconnected(a);

        Assert.Single(s.Lines, l => l.Contains("final standings"));
        var ranked = s.Standings!.OrderBy(r => r.FinishPosition).ToArray();
        Assert.Equal([b, a, you], ranked.Select(r => r.PlayerId));
        // Two seconds at the host's rate lie between the two finishes: at least 125/63 s, however busy the machine.
        Assert.True(ranked[1].FinishTime - ranked[0].FinishTime > TimeSpan.FromSeconds(1.9));
        Assert.Null(ranked[2].FinishTime);
    }

    [Fact]
    public void StageWithoutCheckpoints_SaysSo_AndNothingRuns()
    {
        var s = Start(stage: "arena.stage");
        s.Ticks(300, CarKeys.Up);
        s.Press(Key.R);
        s.Ticks(10);
        Assert.Equal("Time trial unavailable: this stage has no checkpoints.", Hud(s).StateText);
        Assert.Equal((0, 0, 0), (Hud(s).CountdownTimer, Hud(s).LapTime, Hud(s).TotalRacers));
        Assert.All(s.Client.Players, p => Assert.Null(p.Car));
    }

    [Fact]
    public void Simulation_StartsAtOnceOnBothHalves_AndRecordsNothing()
    {
        var s = Start(config: ("simulation", true));
        var start = Car(s).Position;
        Assert.Equal(0, Hud(s).CountdownTimer);
        s.Ticks(5);
        Assert.NotEqual(start, Car(s).Position);

        Finish(s);
        Assert.EndsWith("Press R to restart", Hud(s).StateText);
        Assert.DoesNotContain(s.Lines, l => l.Contains("timetrial completed"));
        Assert.Empty(Directory.GetFileSystemEntries(SavedTimeTrial.Folder));

        // The server runs at once too: a finish a tick in is taken (during a countdown it is dropped).
        s = Start(drive: null, config: ("simulation", true));
        s.Tick();
        ClientToServerEvent finished = new FinishedEvent();
        s.Server.OnClientEvent(s.ClientId, MemoryPackSerializer.Serialize(in finished));
        Assert.NotNull(s.Standings);
    }
}
