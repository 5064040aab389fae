using System.Reflection;
using Example;
using FixedMathSharp;
using NFMWorld.Ai.Classic;
using NFMWorldLibrary.Backend;
using NFMWorldLibrary.Backend.Gamemodes;
using NFMWorldLibrary.Files;
using NFMWorldLibrary.Helpers;

namespace Tests;

/// <summary>A bare host: the classic AI drives the first car on a stage, then the physics, checkpoints and hoops run.</summary>
internal sealed class ClassicAiHost : BaseClientGamemode
{
    private readonly PhysicsController _physics;

    /// <summary>The first car (at x, z, heading) is the AI's bot; any other is a human's, driven by its Control.</summary>
    public ClassicAiHost(BackendStage stage, params int[] cars) : base([], stage)
    {
        for (var i = 0; i < cars.Length; i += 3)
        {
            var player = new ClientSidePlayer(new PlayerInfo { IsBot = i == 0 }, i / 3, false);
            player.Car = new BackendCar(player.Info, i / 3, cars[i], cars[i + 1]) { Rotation = new Euler(cars[i + 2]) };
            Players.Add(player);
        }
        Ai = new ClassicAi(Players[0], "classic", this);
        _physics = new PhysicsController(Players, stage);
    }

    public ClassicAi Ai { get; }
    public BackendCar Car => Players[0].Car!;
    internal DriverState Driver => (DriverState)typeof(ClassicAi).GetField("_driver", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Ai)!;

    public void Tick(bool ai = true)
    {
        if (ai) Ai.RunAi();
        _physics.GameTick();
        foreach (var p in Players)
        {
            CheckPointHelper.HandleCheckPoint(CurrentStage, p.Car!);
            FixHoopHelper.HandleFixHoops(CurrentStage, p.Car!);
        }
    }

    /// <summary>Ticks until <paramref name="done"/> holds, at most <paramref name="limit"/> ticks; says whether it held.</summary>
    public bool Until(Func<bool> done, int limit, Action? each = null)
    {
        for (var i = 0; i < limit && !done(); i++)
        {
            Tick();
            each?.Invoke();
        }
        return done();
    }
}

/// <summary>The classic AI's jobs, as a gamemode (through the example's session) or a bare host runs it.</summary>
public class ClassicAiJobTests
{
    private static BackendStage Loop() => StageLoader.Load(Run.Stage("loop.stage"));

    [Fact]
    public void RacingLine_EveryCarDrivesItsLapsAndTheRaceIsWon()
    {
        var s = Run.Start("pvp", bots: 3, drive: "classic");
        Assert.True(s.Until(() => s.RaceOver, 4000));
        Assert.False(s.Provisional);
        Assert.NotNull(s.Standings!.OrderBy(x => x.FinishPosition).First().FinishTime);
        var laps = s.Client.CurrentStage.Nlaps;
        Assert.Contains(s.Client.Players, p => p.Car!.CurrentLap == laps);
        // Every car has passed every checkpoint but the last one's finish.
        Assert.All(s.Client.Players, p => Assert.True(p.Car!.TotalCheckpoint >= laps * 5 - 1));
    }

    [Theory]
    [InlineData(-5000, 15000, 90)] // knocked off the line, facing away from it
    [InlineData(0, 40000, 0)] // past its next checkpoint (0, 30000): it turns back for it
    public void RacingLine_FindsItsWayBackToTheNextCheckpoint(int x, int z, int heading)
    {
        var host = new ClassicAiHost(Loop(), 0, 0, 0);
        host.Until(() => false, 40);
        host.Car.Position = new Vector3d(x, host.Car.Position.Y, z);
        host.Car.Rotation = new Euler(heading);
        Assert.True(host.Until(() => host.Car.CurrentCheckpoint == 1, 400));
    }

    [Fact]
    public void Stunts_FlipsOrRollsInTheAirAndLandsUpright()
    {
        var s = Run.Start("pvp", bots: 3, drive: "classic");
        var stunting = new bool[4];
        var landings = new List<bool>();
        s.Until(() =>
        {
            foreach (var p in s.Client.Players)
            {
                var m = p.Car!.CarPhysics;
                if (!m.Mtouch && m.StuntState == 2) stunting[p.Index] = true;
                else if (m.Mtouch && stunting[p.Index])
                {
                    stunting[p.Index] = false;
                    landings.Add(m.Wtouch);
                }
            }
            return s.RaceOver;
        }, 4000);
        Assert.NotEmpty(landings);
        Assert.All(landings, Assert.True);
        Assert.Contains(s.Lines, l => l.Contains(" air"));
    }

    [Theory]
    [InlineData(1, true)] // take: it aims at the ramp off to the side of its line
    [InlineData(-1, false)] // avoid: it aims past it
    public void Stunts_TheRampChoiceTakesTheRampOrStepsOverIt(int choice, bool takesOff)
    {
        var stage = StageLoader.Parse("laps 1\nnode road 0 0 6000\nnode ramp 1000 0 10000\nnode road 0 0 14000\nnode checkpoint 0 0 20000\n"
            + "node road -6000 0 10000\nnode checkpoint 0 0 0", "ramp");
        var host = new ClassicAiHost(stage, 0, 0, 0);
        host.Driver.RampChoice = choice;
        host.Driver.RethinkAfter = 1000; // no rethink draws a new choice
        Assert.True(host.Until(() => !host.Car.CarPhysics.Mtouch || host.Car.Position.Z > 12000, 200));
        Assert.Equal(takesOff, !host.Car.CarPhysics.Mtouch);
    }

    [Theory]
    [InlineData(StuntPhase.Lands, true)] // it straightens the car for the landing
    [InlineData(StuntPhase.NotHere, false)] // a jump without a stunt gets no air input: it lands on its roof
    public void Stunts_StraightensATiltedCarForTheLanding(int phase, bool upright)
    {
        var host = new ClassicAiHost(Loop(), 0, 0, 0);
        var car = host.Car;
        host.Tick();
        car.CarPhysics.AddImpulse(0, -150, 0);
        car.Control.Decode(2); // Down alone: pitched 90 degrees over in the air
        for (var i = 0; i < 10; i++) host.Tick(ai: false);
        host.Driver.StuntPhase = phase;
        Assert.True(host.Until(() => car.CarPhysics.Mtouch, 100));
        Assert.Equal(upright, car.CarPhysics.Wtouch);
    }

    [Fact]
    public void Unstuck_BacksOffTurningFromTheFenceItStandsAgainstAndDrivesItsLap()
    {
        // The car starts nose against the fence (max z = 40); its checkpoints lie behind it.
        var stage = StageLoader.Parse("laps 1\nbounds -20000 -20000 20000 40\nnode checkpoint 0 0 -8000\nnode road 4000 0 -14000\n"
            + "node checkpoint 8000 0 -8000\nnode road 4000 0 -2000", "fence");
        var host = new ClassicAiHost(stage, 0, 0, 0);
        bool turnedAtWall = false, backedOff = false;
        Assert.True(host.Until(() => host.Car.CurrentLap == 1, 600, () =>
        {
            var c = host.Car.Control;
            turnedAtWall |= c.Wall >= 0 && c.Up && c.Left != c.Right;
            backedOff |= c.Down && c.Left != c.Right && host.Car.CarPhysics.Speed < 0;
        }));
        Assert.True(turnedAtWall);
        Assert.True(backedOff);
    }

    [Theory]
    [InlineData("ramp", true)]
    [InlineData("road", false)] // a bot that has not taken off since its start does not attack
    public void Attack_ChasesAndRamsTheLappedHumanDrivingBesideIt(string first, bool rams)
    {
        // A ramp (the bot must have taken off once), four checkpoints, then a long straight to the last one.
        var stage = StageLoader.Parse($"laps 1\nnode {first} 0 0 2000\n" + string.Concat(new[] { 9, 12, 15, 18 }.Select(z => $"node checkpoint 0 0 {z}000\n"))
            + string.Concat(Enumerable.Range(2, 7).Select(z => $"node road 0 0 {z}0000\n")) + "node checkpoint 0 0 90000", "attack");
        var host = new ClassicAiHost(stage, 0, 0, 0, -9000, 0, 0);
        BackendCar bot = host.Car, you = host.Players[1].Car!;
        Assert.True(host.Until(() => bot.TotalCheckpoint == 4, 600));
        // The human, four checkpoints behind, drives alongside 400 off the bot's line.
        you.Position = new Vector3d(bot.Position.X + 400, bot.Position.Y, bot.Position.Z);
        you.CarPhysics.AddForwardThrust(bot.CarPhysics.Speed);
        you.Control.Up = true;
        int yours = you.DamagePoints, its = bot.DamagePoints;
        Assert.Equal(rams, host.Until(() => you.DamagePoints > yours, 200));
        Assert.Equal(rams, bot.DamagePoints > its);
    }

    [Theory]
    [InlineData(82, -20000, -14000, -90, 0, true)] // over 80 %: the nearest end of the fix road, here its far end, driven backwards
    [InlineData(82, -20000, -14000, -90, 0, false)] // the hoop is off, as with fixing=none
    [InlineData(60, -15000, 48000, 90, 2, true)] // over 50 %: a fix road that comes before the next checkpoint
    public void Fixing_DamagedCarTakesTheFixRoadToAnActiveHoopAndRacesOn(int percent, int x, int z, int heading, int checkpoint, bool active)
    {
        var stage = Loop();
        var host = new ClassicAiHost(stage, x, z, heading);
        var car = host.Car;
        car.CurrentCheckpoint = (ushort)checkpoint;
        // The walls close in while the car stands outside them, then open again.
        stage.Walls.Begin(1, stage.StageLoader);
        stage.Walls.Update(1);
        while (car.DamagePoints * 100 <= percent * car.CarPhysics.Stat.Maxmag) host.Tick(ai: false);
        stage.Walls.Update(0);
        stage.SetFixHoopActive(0, active);
        var near = false;
        void Near() => near |= FixHoopHelper.IsInRange(stage.FixHoops[0], car.Position, 3000);
        Assert.Equal(active, host.Until(() => car.DamagePoints == 0, 300, Near));
        Assert.Equal(active, car.IsFixing);
        Assert.True(host.Until(() => car.TotalCheckpoint > 0, 1200, Near));
        Assert.Equal(active, near); // to an inactive hoop it does not go
    }
}

/// <summary>The stage's track as the classic AI reads it (TrackPath).</summary>
public class ClassicAiTrackPathTests
{
    private static readonly Dictionary<char, string> Kinds = new()
    {
        ['r'] = "road", ['c'] = "checkpoint", ['R'] = "ramp", ['s'] = "fixstart", ['e'] = "fixend", ['f'] = "fixring",
    };

    /// <summary>A path from "kX,Z" nodes (k: r road, c checkpoint, R ramp, s fixstart, e fixend, f fixring), then more stage lines.</summary>
    private static TrackPath Path(string nodes, string more = "") => new(StageLoader.Parse("laps 1\n"
        + string.Concat(nodes.Split(' ').Select(n => $"node {Kinds[n[0]]} {n[1..].Replace(",", " 0 ")}\n")) + more, "t"));

    private static string Blocks(TrackPath p) => string.Concat(Enumerable.Range(0, p.Count).Select(i => p.InFixBlock(i) ? 'X' : '.'));

    [Theory]
    [InlineData("r0,0 f9000,0 c0,4000 s2000,6000 r2000,7000 e0,7000 r-2000,4000", "..XXX.")] // closed by its end; rings left out
    [InlineData("r0,0 s1000,1000 r1000,2000 s1000,3000 r1000,4000 e1000,5000 c0,6000", ".XXX...")] // closed by the next start, which opens none
    [InlineData("r0,0 c0,5000 s0,9000 r0,12000", "..XX")] // open past the last checkpoint: runs to the last point, which is kept
    [InlineData("r0,0 s0,2000 c0,5000 r0,9000 r0,12000", "...")] // open before the last checkpoint: no block; far points past it trimmed
    [InlineData("r0,0 c0,5000 r0,9000 r0,3000", "....")] // a last point near the first one stops the trimming
    public void FixRoadBlocksAndTrimming(string nodes, string blocks) => Assert.Equal(blocks, Blocks(Path(nodes)));

    [Fact]
    public void AdvanceNormalHopsAFixRoadBlockAndEverythingWraps()
    {
        var p = Path("r0,0 c0,4000 s2000,6000 r2000,7000 e0,7000 r-2000,4000");
        Assert.Equal(5, p.AdvanceNormal(1, 1));
        Assert.Equal(5, p.AdvanceNormal(3, 1));
        Assert.Equal(0, p.AdvanceNormal(1, 2));
        Assert.Equal(5, p.Advance(0, -1));
        Assert.Equal(5, p.Step(0, -3));
        Assert.Equal(2, p.ForwardDistance(5, 1));
        // A block ending on the last point wraps to the first.
        Assert.Equal(0, Path("r0,0 c0,5000 s0,9000 r0,12000").AdvanceNormal(1, 1));
    }

    [Fact]
    public void NearestPointSearchesAWindowAheadWrappingAround()
    {
        var p = Path("r0,0 r1000,0 r2000,0 r3000,0 r4000,0 r5000,0");
        var car = new BackendCar(new PlayerInfo(), 0, 1000, 300);
        Assert.Equal(1, p.NearestInWindow(car, 3, 4)); // 3, 4, 5, 0, 1
        Assert.Equal(3, p.NearestInWindow(car, 3, 1)); // 3, 4
        Assert.Equal(1, p.NearestInWindow(car, -1, 0)); // out of range: the whole path
        Assert.Equal(1, p.NearestInWindow(car, 6, 0));
        var between = new BackendCar(new PlayerInfo(), 0, 1500, 0);
        Assert.Equal(2, p.NearestInWindow(between, 2, 5)); // a tie keeps the first one searched
        Assert.Equal(1, p.NearestAnywhere(between));
    }

    [Fact]
    public void CheckpointOrdinalsWrapAroundTheSet()
    {
        var p = Path("c0,0 r0,2000 c0,4000 r0,6000 c0,7000");
        Assert.Equal(3, p.CheckpointCount);
        Assert.Equal(4, p.CheckpointPath(-1));
        Assert.Equal(0, p.CheckpointPath(3));
        Assert.Equal(2, p.CheckpointPath(-5));
        var none = Path("c0,0 r0,2000 c0,4000", "laps 0");
        Assert.Equal(0, none.CheckpointCount);
        Assert.Equal(0, none.CheckpointPath(1));
    }

    private const string Road = "r0,0 s3000,3000 r3000,6000 e3000,9000 c0,12000";

    [Theory]
    [InlineData(Road, "3000 -300 6000", 1, 3, true, false, false)] // its fix road start, and the road's end
    [InlineData("r0,0 s3000,3000 R3000,6000 r3000,9000 e3000,12000 c0,15000", "3000 -300 9000", 1, 4, true, true, false)] // a ramp on the road
    [InlineData("r0,0 R0,3000 r0,6000 c0,9000", "300 -300 6000", 1, -1, false, true, false)] // no road: the ramp behind it
    [InlineData("r0,0 r0,3000 r0,6000 c0,9000", "300 -300 6000", 2, -1, false, false, false)] // neither: its nearest point
    [InlineData(Road, "20000 -300 6000", 2, -1, false, false, true)] // far off the path: aerial, the nearest point only
    [InlineData(Road, "3000 -2000 6000", 1, 3, true, false, true)] // high above its point: aerial, road still worked out
    public void HoopApproach(string nodes, string hoop, int approach, int end, bool road, bool ramp, bool aerial)
    {
        var p = Path(nodes, "fix " + hoop);
        Assert.Equal((approach, end, road, ramp, aerial), (p.FixApproach[0], p.FixApproachEnd[0], p.FixRoad[0], p.FixRamp[0], p.FixAerial[0]));
    }
}
