// Stand-in for the game host's library (NFMWorldLibrary.Backend): a car, its controls and its stats.
// One car type with fixed stats; the physics is in Physics.cs.
using FixedMathSharp;
using NFMWorldLibrary.Backend.Gamemodes;
using NFMWorldLibrary.Files;

namespace NFMWorldLibrary.Backend;

/// <summary>The keys held this tick, written by the gamemode, the AI or the host before the physics runs.</summary>
public sealed class CarControl
{
    public bool Up { get; set; }
    public bool Down { get; set; }
    public bool Left { get; set; }
    public bool Right { get; set; }
    public bool Handb { get; set; }
    /// <summary>The gamemode's action buttons (Rocket: 0 jump, 1 boost, 2 roll left, 3 roll right).</summary>
    public bool[] Actions { get; } = new bool[4];
    /// <summary>The fence touched this tick: 0 min x, 1 max x, 2 min z, 3 max z; -1 for none.</summary>
    public int Wall { get; internal set; } = -1;
    /// <summary>Whether the heading reads half a turn off. The stand-in keeps pitch and roll apart from the heading
    /// (Rotation is always the way the car drives), so this is always false.</summary>
    public bool Zyinv => false;

    public bool GamemodeAction(int action) => action >= 0 && action < Actions.Length && Actions[action];

    /// <summary>One byte a tick: bits 0-4 Up, Down, Left, Right, Handb; bits 5-7 actions 0-2.</summary>
    public byte Encode() => (byte)((Up ? 1 : 0) | (Down ? 2 : 0) | (Left ? 4 : 0) | (Right ? 8 : 0) | (Handb ? 16 : 0)
        | (Actions[0] ? 32 : 0) | (Actions[1] ? 64 : 0) | (Actions[2] ? 128 : 0));

    /// <summary>Sets every key from an <see cref="Encode"/>d byte (action 3 is released).</summary>
    public void Decode(byte encoded)
    {
        Up = (encoded & 1) != 0;
        Down = (encoded & 2) != 0;
        Left = (encoded & 4) != 0;
        Right = (encoded & 8) != 0;
        Handb = (encoded & 16) != 0;
        Actions[0] = (encoded & 32) != 0;
        Actions[1] = (encoded & 64) != 0;
        Actions[2] = (encoded & 128) != 0;
        Actions[3] = false;
    }
}

/// <summary>The car definition's stats.</summary>
public sealed class CarStats
{
    /// <summary>Gear speeds; [2] is the top speed.</summary>
    public int[] Swits { get; } = [80, 160, 250];
    /// <summary>Air control strength (Rocket's air yaw scale).</summary>
    public Fixed64 Airs { get; } = Fixed64.One;
    /// <summary>Power loss: the power meter drains Powerloss / 100,000,000 a tick.</summary>
    public int Powerloss { get; } = 3_500_000;
}

/// <summary>The physics' copy of the stats (replaced whole with <c>with</c>).</summary>
/// <param name="Swits">Gear speeds X, Y, Z; Z is the top speed.</param>
/// <param name="Airs">Scales the air rotation rate.</param>
/// <param name="Airc">Added to the base air rotation rate of 8 degrees a tick.</param>
/// <param name="Maxmag">Damage that wastes the car.</param>
public sealed record CarPhysicsStat(Vector3d Swits, Fixed64 Airs, int Airc, int Maxmag)
{
    public static CarPhysicsStat Default { get; } = new(new Vector3d(80, 160, 250), Fixed64.One, 2, 2000);
}

public sealed class Wheel(Vector3d position)
{
    /// <summary>Model-space position (x right, y down, z forward); wheels 2 and 3 are the rear ones.</summary>
    public Vector3d Position { get; } = position;
}

public sealed class BackendCar
{
    private static readonly IReadOnlyList<Wheel> FourWheels =
    [
        new(new Vector3d(-45, CarPhysics.RestHeight, 75)), new(new Vector3d(45, CarPhysics.RestHeight, 75)),
        new(new Vector3d(-45, CarPhysics.RestHeight, -75)), new(new Vector3d(45, CarPhysics.RestHeight, -75)),
    ];

    /// <summary>A new car for <paramref name="player"/> in seat <paramref name="index"/>, resting on the ground at (x, z), heading 0 (+z).</summary>
    public BackendCar(PlayerInfo player, int index, Fixed64 x, Fixed64 z)
    {
        Player = player;
        Index = index;
        Rad = new Rad();
        CarPhysics = new CarPhysics(this);
        Position = new Vector3d(x, World.Ground - GroundAt, z);
        Rotation = new Euler(Fixed64.Zero);
    }

    /// <summary>A copy of <paramref name="source"/> (same place, heading and stats) for seat <paramref name="index"/>,
    /// with fresh controls, damage and checkpoint progress (its only caller passes false for <paramref name="copyProgress"/>).</summary>
    public BackendCar(BackendCar source, int index, bool copyProgress)
        : this(source.Player, index, source.Position.X, source.Position.Z)
    {
        Rad = source.Rad;
        Position = source.Position;
        Rotation = source.Rotation;
        CarPhysics.Stat = source.CarPhysics.Stat;
    }

    public PlayerInfo Player { get; }
    /// <summary>The seat (the player's index); also the physics' Im.</summary>
    public int Index { get; }
    public CarPhysics CarPhysics { get; }
    public CarControl Control { get; } = new();
    public CarStats Stats { get; } = new();
    public Rad Rad { get; }
    public IReadOnlyList<Wheel> Wheels => FourWheels;

    public Vector3d Position { get; set; }

    /// <summary>Heading in degrees (Xz), kept within -180..180.</summary>
    public Euler Rotation
    {
        get => new(CarPhysics.Heading);
        set => CarPhysics.SetHeading(value.Xz.Degrees);
    }

    /// <summary>Height of the car's origin above its resting contact: a resting car has Position.Y == World.Ground - GroundAt.</summary>
    public Fixed64 GroundAt => CarPhysics.RestHeight;

    /// <summary>The next checkpoint to reach.</summary>
    public ushort CurrentCheckpoint { get; set; }
    /// <summary>Completed laps.</summary>
    public byte CurrentLap { get; set; }
    /// <summary>0 = leader.</summary>
    public int Placement { get; set; }
    /// <summary>Checkpoints passed in the whole race.</summary>
    public int TotalCheckpoint { get; internal set; }
    /// <summary>Node index of the last checkpoint passed, -1 before the first.</summary>
    public int LastCheckpointNode { get; internal set; } = -1;

    public bool Wasted => CarPhysics.Wasted;
    public int DamagePoints => CarPhysics.DamagePoints;
    public bool IsFixing => CarPhysics.FixTicks > 0;
    /// <summary>Set by the host when the player forfeits or leaves; such cars no longer touch others.</summary>
    public bool HasLeftRace { get; set; }
    public bool DamagesStageObjects { get; init; } = true;

    /// <summary>The fix hoop the car was in last tick (FixHoopHelper), -1 for none.</summary>
    internal int FixHoopContact = -1;

    /// <summary>One physics tick of this car on <paramref name="stage"/>.</summary>
    public void Drive(BackendStage stage) => CarPhysics.Step(stage);

    /// <summary>Clears the damage and un-wastes the car; IsFixing holds for a short while.</summary>
    public void Fix() => CarPhysics.Repair(false);

    /// <summary>Like Fix, and puts the car back on its wheels, at rest, where it stands.</summary>
    public void RespawnInPlace() => CarPhysics.Repair(true);
}
