using Example;
using FixedMathSharp;
using NFMWorld.Ai.Classic;
using NFMWorldLibrary.Backend;
using NFMWorldLibrary.Backend.Gamemodes;
using NFMWorldLibrary.Files;
using NFMWorldLibrary.Helpers;

namespace Tests;

/// <summary>The classic AI's jobs, as Pvp runs it on its bots and (--drive classic) on your car, through the example's session.</summary>
public class ClassicAiJobTests
{
    private static Session Pvp(int bots = 0, string? drive = "classic", string stage = "loop.stage", params (string, object)[] config) =>
        Run.Start("pvp", bots, drive, stage: stage, config: config);

    [Fact]
    public void RacingLine_EveryCarDrivesItsLapsAndTheRaceIsWon_FlippingOrRollingInTheAirAndLandingUpright()
    {
        var s = Pvp(bots: 3);
        var stunting = new bool[4];
        var landings = new List<(int Car, bool Upright)>();
        Assert.True(s.Until(() =>
        {
            foreach (var p in s.Client.Players)
            {
                var m = p.Car!.CarPhysics;
                if (!m.Mtouch && m.StuntState == 2) stunting[p.Index] = true;
                else if (m.Mtouch && stunting[p.Index])
                {
                    stunting[p.Index] = false;
                    landings.Add((p.Index, m.Wtouch));
                }
            }
            return s.RaceOver;
        }, 4000));
        Assert.False(s.Provisional);
        Assert.NotNull(s.Standings!.OrderBy(x => x.FinishPosition).First().FinishTime);
        var laps = s.Client.CurrentStage.Nlaps;
        Assert.Contains(s.Client.Players, p => p.Car!.CurrentLap == laps);
        // Every car has passed every checkpoint but the last one's finish, and has landed a stunt upright.
        Assert.All(s.Client.Players, p => Assert.True(p.Car!.TotalCheckpoint >= laps * 5 - 1));
        Assert.Equal(4, landings.Select(l => l.Car).Distinct().Count());
        Assert.All(landings, l => Assert.True(l.Upright));
    }

    [Fact]
    public void RacingLine_TurnsBackForTheCheckpointItWasPutPast()
    {
        var s = Pvp();
        var car = s.ClientPlayer.Car!;
        s.Ticks(230); // 40 ticks past the go
        car.Position = new Vector3d(0, car.Position.Y, 40000); // its next checkpoint is at (0, 30000)
        Assert.True(s.Until(() => car.CurrentCheckpoint == 1, 400));
    }

    [Fact]
    public void Unstuck_BacksOffTurningFromTheFenceItPressesIntoAndWins()
    {
        // Your car starts nose to the bottom fence (z = -20000); the path lies behind it.
        var stage = Path.GetTempFileName();
        File.WriteAllText(stage, File.ReadAllText(Run.Stage("loop.stage")).Replace("start 0 0 0", "start 0 -19900 200"));
        var s = Pvp(stage: stage, config: [("laps", "1")]);
        File.Delete(stage);
        var c = s.Client.Players[0].Car!.Control;
        int fence = 0, backing = 0, longest = 0;
        Assert.True(s.Until(() =>
        {
            if (c.Wall >= 0) fence++;
            backing = c.Down && c.Left != c.Right ? backing + 1 : 0;
            longest = Math.Max(longest, backing);
            return s.RaceOver;
        }, 2000));
        Assert.True(s.Client.HudState.ClientWon);
        Assert.True(fence > 0);
        Assert.True(longest >= 40);
    }

    [Fact]
    public void Attack_BotsRamTheCarTheyHaveLapped()
    {
        // Your car stands on the start line; the bots lap it and, far enough ahead, come back to ram it.
        var s = Pvp(bots: 2, drive: null, config: [("laps", "5")]);
        var you = s.Client.Players[0].Car!;
        var bots = s.Client.Players.Skip(1).Select(p => p.Car!).ToList();
        Assert.True(s.Until(() => bots.All(b => b.CurrentLap == 1), 1500));
        var damage = you.DamagePoints; // from the go, when the bot behind it drives into it
        Assert.True(s.Until(() => you.DamagePoints > damage, 3000));
        Assert.Contains(bots, b => b.CurrentLap == 4); // on their last lap
    }

    [Theory]
    [InlineData("unlimited", true)]
    [InlineData("none", false)] // the hoop is off: no car heads for it, none is ever fixing
    public void Fixing_PastHalfDamageEveryCarTakesTheFixRoadToAnActiveHoop(string fixing, bool active)
    {
        // The walls close in over the laps, damaging every car each time round.
        var s = Pvp(bots: 2, config: [("laps", "6"), ("walls", "3"), ("fixing", fixing)]);
        var start = new StageObject(AiNodeKind.FixRoadStart, new Vector3d(-26000, 0, 30000)); // loop.stage's
        var last = new int[3];
        var fixes = new Dictionary<int, int>(); // car: its damage the tick before the hoop fixed it
        var enter = new HashSet<int>(); // cars that turned in at the fix road's start; the racing line runs 4000 off it
        s.Until(() =>
        {
            foreach (var p in s.Client.Players)
            {
                if (FixHoopHelper.IsInRange(start, p.Car!.Position, 1500)) enter.Add(p.Index);
                if (p.Car.IsFixing && p.Car.DamagePoints == 0) fixes.TryAdd(p.Index, last[p.Index]);
                last[p.Index] = p.Car.DamagePoints;
            }
            return fixes.Count == 3 || s.RaceOver;
        }, 5000);
        Assert.Equal((active ? 3 : 0, active ? 3 : 0), (enter.Count, fixes.Count));
        Assert.All(fixes.Values, d => Assert.True(d * 2 > s.ClientPlayer.Car!.CarPhysics.Stat.Maxmag));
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
