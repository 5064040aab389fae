// Stand-in for the game host's library (NFMWorldLibrary.Backend): the stage object built from a stage file
// (AI path nodes, checkpoints, fix hoops, fences, converging walls, start grid).
using FixedMathSharp;
using NFMWorldLibrary.Files;
using NFMWorldLibrary.Util;

namespace NFMWorldLibrary.Backend;

public enum AiNodeKind
{
    Road,
    Checkpoint,
    Turn,
    Ramp,
    RampWithJump,
    FixRoadStart,
    FixRoadEnd,
    HalfPipe,
    FixRing,
}

/// <summary>A path node, checkpoint or fix hoop.</summary>
public sealed class StageObject(AiNodeKind kind, Vector3d position, int nodeIndex = -1, bool isSpecial = false)
{
    public AiNodeKind Kind { get; } = kind;
    public Vector3d Position { get; } = position;
    /// <summary>Index in BackendStage.Nodes (-1 for fix hoops).</summary>
    public int NodeIndex { get; } = nodeIndex;
    public bool IsSpecial { get; } = isSpecial;
    public bool IsFixHoopActive { get; internal set; } = true;
}

/// <summary>An axis-aligned rectangle on the ground plane.</summary>
public readonly record struct Bounds(Fixed64 MinX, Fixed64 MinZ, Fixed64 MaxX, Fixed64 MaxZ)
{
    public bool Contains(Fixed64 x, Fixed64 z) => x >= MinX && x <= MaxX && z >= MinZ && z <= MaxZ;
}

public readonly record struct Angle(Fixed64 Degrees);

/// <summary>Orientation; only the heading (Xz) is kept.</summary>
public readonly record struct Euler(Angle Xz)
{
    public Euler(Fixed64 headingDegrees) : this(new Angle(headingDegrees))
    {
    }
}

public readonly record struct StartTransform(Vector3d Position, Euler Rotation);

/// <summary>The converging walls: from the stage's fences toward a small square at their centre.</summary>
public sealed class StageWalls(bool enabled, Bounds? fences)
{
    /// <summary>Half the side of the square the walls close to.</summary>
    public const int ClosedHalfSize = 1000;

    private Bounds? _from;
    private double _minutes;

    /// <summary>The stage allows converging walls (the file says <c>walls</c>).</summary>
    public bool Enabled { get; } = enabled;
    public bool Begun { get; private set; }
    /// <summary>The walls' current rectangle (the fences until begun).</summary>
    public Bounds? Current { get; private set; } = fences;

    /// <summary>Starts the walls at the stage definition's fences, to close over <paramref name="minutes"/>.</summary>
    public void Begin(double minutes, StageLoader stageLoader)
    {
        if (!Enabled || stageLoader.Fences is not { } b)
            return;
        _from = Current = b;
        _minutes = minutes;
        Begun = true;
    }

    /// <summary>Moves the walls to <paramref name="elapsedMinutes"/> (closed at the minutes given to Begin).</summary>
    public void Update(double elapsedMinutes)
    {
        if (!Begun || _from is not { } b)
            return;
        var t = _minutes <= 0 ? Fixed64.One : (Fixed64)Math.Clamp(elapsedMinutes / _minutes, 0, 1);
        Fixed64 cx = (b.MinX + b.MaxX) / 2, cz = (b.MinZ + b.MaxZ) / 2;
        Current = new Bounds(
            b.MinX + (cx - ClosedHalfSize - b.MinX) * t,
            b.MinZ + (cz - ClosedHalfSize - b.MinZ) * t,
            b.MaxX - (b.MaxX - cx - ClosedHalfSize) * t,
            b.MaxZ - (b.MaxZ - cz - ClosedHalfSize) * t);
    }

    public bool IsInBounds(Fixed64 x, Fixed64 z) => Current is not { } c || c.Contains(x, z);
}

public sealed class BackendStage
{
    internal BackendStage(StageLoader loader)
    {
        StageLoader = loader;
        Path = loader.Path;
        Nlaps = loader.nlaps;
        Fences = loader.Fences;
        Walls = new StageWalls(loader.HasWalls, loader.Fences);
        foreach (var (kind, position) in loader.Nodes)
        {
            var node = new StageObject(kind, position, Nodes.Count);
            Nodes.Add(node);
            if (kind == AiNodeKind.Checkpoint)
                Checkpoints.Add(node);
        }
        foreach (var (position, special) in loader.Hoops)
            FixHoops.Add(new StageObject(AiNodeKind.FixRing, position, -1, special));
    }

    /// <summary>The AI path in driving order.</summary>
    public UnlimitedArray<StageObject> Nodes { get; } = new();
    /// <summary>The checkpoint nodes in order; the last one is the finish line.</summary>
    public UnlimitedArray<StageObject> Checkpoints { get; } = new();
    public UnlimitedArray<StageObject> FixHoops { get; } = new();
    public ushort Nlaps { get; set; }
    public string Path { get; }
    public StageLoader StageLoader { get; }
    public StageWalls Walls { get; }
    /// <summary>The fences (the file's <c>bounds</c>), or null for none.</summary>
    public Bounds? Fences { get; }

    /// <summary>Racers in pairs behind the start, 600 apart side by side and 700 apart front to back; one racer stands on the start.</summary>
    public StartTransform GetStartTransform(int index, int count)
    {
        Fixed64 heading = StageLoader.StartHeading;
        var (fx, fz) = CarPhysics.Forward(heading);
        Fixed64 side = count <= 1 ? Fixed64.Zero : new Fixed64(index % 2 == 0 ? -300 : 300);
        Fixed64 back = new Fixed64(index / 2 * 700);
        // The right-hand vector is (fz, -fx).
        var x = StageLoader.StartX + side * fz - back * fx;
        var z = StageLoader.StartZ - side * fx - back * fz;
        return new StartTransform(new Vector3d(x, World.Ground, z), new Euler(heading));
    }

    public void SetFixHoopActive(int index, bool active)
    {
        if (index >= 0 && index < FixHoops.Count)
            FixHoops[index].IsFixHoopActive = active;
    }
}
