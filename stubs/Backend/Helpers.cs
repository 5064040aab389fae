// Stand-in for the game host's library (NFMWorldLibrary.Helpers): checkpoint passing, race positions and fix hoops.
using FixedMathSharp;
using NFMWorldLibrary.Backend;
using NFMWorldLibrary.Backend.Gamemodes;

namespace NFMWorldLibrary.Helpers;

public static class CheckPointHelper
{
    /// <summary>A car passes its next checkpoint within this distance of it on the ground plane.</summary>
    public const int Radius = 1500;

    /// <summary>Passes the car's next checkpoint when it is within Radius: advances CurrentCheckpoint (wrapping to 0
    /// and adding a lap after the last), TotalCheckpoint and LastCheckpointNode, and returns true that tick.</summary>
    public static bool HandleCheckPoint(BackendStage stage, BackendCar car)
    {
        var count = stage.Checkpoints.Count;
        if (count == 0)
            return false;
        var checkpoint = stage.Checkpoints[car.CurrentCheckpoint % count];
        if (!CarPhysics.Near(car.Position, checkpoint.Position, Radius))
            return false;
        var next = car.CurrentCheckpoint % count + 1;
        if (next >= count)
        {
            next = 0;
            car.CurrentLap++;
        }
        car.CurrentCheckpoint = (ushort)next;
        car.TotalCheckpoint++;
        car.LastCheckpointNode = checkpoint.NodeIndex;
        return true;
    }

    /// <summary>Sets every car's Placement (0 = leader): most checkpoints passed first, then nearest to its next
    /// checkpoint, then seat order.</summary>
    public static void CalculatePositions(BackendStage stage, IReadOnlyList<ClientSidePlayer> players)
    {
        var cars = players.Select(p => p.Car).OfType<BackendCar>().ToList();
        var order = cars
            .OrderByDescending(c => c.TotalCheckpoint)
            .ThenBy(c => DistanceSquared(stage, c))
            .ToList();
        for (var i = 0; i < order.Count; i++)
            order[i].Placement = i;
    }

    private static Int128 DistanceSquared(BackendStage stage, BackendCar car)
    {
        var count = stage.Checkpoints.Count;
        if (count == 0)
            return 0;
        var target = stage.Checkpoints[car.CurrentCheckpoint < count ? car.CurrentCheckpoint : 0].Position;
        Int128 dx = (car.Position.X - target.X).Raw, dz = (car.Position.Z - target.Z).Raw;
        return dx * dx + dz * dz;
    }
}

public static class FixHoopHelper
{
    /// <summary>A position is inside a hoop within this distance of its centre.</summary>
    public const int Radius = 1000;

    /// <summary>The index of an active hoop holding the position, or -1.</summary>
    public static int FindFixHoop(BackendStage stage, Vector3d position)
    {
        for (var i = 0; i < stage.FixHoops.Count; i++)
            if (stage.FixHoops[i].IsFixHoopActive && IsInRange(stage.FixHoops[i], position, Radius))
                return i;
        return -1;
    }

    /// <summary>Fixes a damaged or wasted car when it enters an active hoop (once per entry).</summary>
    public static void HandleFixHoops(BackendStage stage, BackendCar car)
    {
        var hoop = FindFixHoop(stage, car.Position);
        var entered = hoop >= 0 && hoop != car.FixHoopContact;
        car.FixHoopContact = hoop;
        if (entered && (car.DamagePoints > 0 || car.Wasted))
            car.Fix();
    }

    /// <summary>Whether the position is within <paramref name="range"/> of the hoop (in three dimensions).</summary>
    public static bool IsInRange(StageObject hoop, Vector3d position, int range)
    {
        Int128 dx = (position.X - hoop.Position.X).Raw, dy = (position.Y - hoop.Position.Y).Raw, dz = (position.Z - hoop.Position.Z).Raw;
        Int128 r = new Fixed64(range).Raw;
        return dx * dx + dy * dy + dz * dz <= r * r;
    }
}
