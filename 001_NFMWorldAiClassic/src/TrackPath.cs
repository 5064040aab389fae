using NFMWorldLibrary;
using NFMWorldLibrary.Backend;
using NFMWorldLibrary.Util;
using FixedMathSharp;

namespace NFMWorld.Ai.Classic;

// The stage's track objects, as the driver sees them: the spline points with
// their types and heights, the lap checkpoints in placement order, and the fix
// hoops with the stretch of track each approach uses.
internal sealed class TrackPath
{
    // The spline point types the driver distinguishes: positive values are the
    // lap checkpoints, negative ones are the ramps, the half pipes and the fix
    // road markers.
    public const int Road = 0;
    /// <summary>
    /// Only this type is positive, so a "type &gt; 0" test picks out exactly the lap checkpoints.
    /// </summary>
    public const int Checkpoint = 1;
    public const int Turn = -1;
    public const int Ramp = -2;
    public const int FixRoadStart = -3;
    public const int Halfpipe = -4;
    public const int FixRoadEnd = -5;

    private readonly Fixed64[] _x, _y, _z;
    private readonly int[] _typ;

    // The end of the fix road each point belongs to, or -1.
    private readonly int[] _fixBlockEnd;

    /// <summary>
    /// Per fix hoop, the point headed for: its Fix Road Start, else the nearest ramp behind it,
    /// else its nearest point.
    /// </summary>
    public int[] FixApproach { get; }

    /// <summary>
    /// The last point of the approach's fix road block, or -1 when there is no road or the start
    /// opened no block.
    /// </summary>
    public int[] FixApproachEnd { get; }

    /// <summary>
    /// Set when the hoop is over 8000 units from the path over the ground, or more than 1500 above
    /// or below its nearest point.
    /// </summary>
    public bool[] FixAerial { get; }

    public bool[] FixRamp { get; }
    public bool[] FixRoad { get; }

    public bool[] FixIsSpecial { get; }

    public int Count => _typ.Length;

    // The lap checkpoints in placement order.
    public int CheckpointCount => _checkpointPath.Length;
    private readonly int[] _checkpointPath;

    public Fixed64 X(int index) => _x[index];
    public Fixed64 Y(int index) => _y[index];
    public Fixed64 Z(int index) => _z[index];
    public int Typ(int index) => _typ[index];

    // Whether an index falls inside a fix road block.
    public bool InFixBlock(int index) => index >= 0 && index < _fixBlockEnd.Length && _fixBlockEnd[index] >= 0;

    // The point a number of steps on from an index, hopping over every fix
    // road block in one go rather than walking it.
    public int AdvanceNormal(int index, int steps)
    {
        // An empty path yields 0, which is not a valid index.
        if (Count == 0)
            return 0;
        int p = index;
        for (int s = 0; s < steps; s++)
        {
            p = Advance(p, 1);
            // Landing anywhere inside a block jumps past its end. A block ending on the last point
            // wraps to 0.
            int end = _fixBlockEnd[p];
            if (end >= 0)
                p = Advance(end, 1);
        }
        return p;
    }

    public TrackPath(BackendStage stage)
    {
        UnlimitedArray<StageObject> nodes = stage.Nodes;
        var nodePositions = new System.Collections.Generic.List<int>(nodes.Count);
        // Fix ring nodes are left out, so path indices do not match node indices.
        for (int i = 0; i < nodes.Count; i++)
            if (nodes[i].Kind != AiNodeKind.FixRing)
                nodePositions.Add(i);
        int count = nodePositions.Count;
        _x = new Fixed64[count]; _y = new Fixed64[count]; _z = new Fixed64[count];
        _typ = new int[count];
        for (int i = 0; i < count; i++)
        {
            StageObject o = nodes[nodePositions[i]];
            _x[i] = o.Position.X; _y[i] = o.Position.Y; _z[i] = o.Position.Z;
            _typ[i] = TypeOf(o.Kind);
        }
        // The fix road stretches: from each Fix Road Start to the next start or
        // end marker after it. One with no marker after it runs to the last
        // point, unless it starts at or before the last checkpoint.
        _fixBlockEnd = new int[count];
        for (int p = 0; p < _fixBlockEnd.Length; p++)
            _fixBlockEnd[p] = -1;
        // The index of the last checkpoint, or -1 when there is none.
        int closer = -1;
        for (int p = 0; p < _typ.Length; p++)
            if (_typ[p] > 0)
                closer = p;
        for (int p = 0; p < _typ.Length; p++)
        {
            if (_typ[p] != FixRoadStart)
                continue;
            int end = -1;
            for (int q = p + 1; q < _typ.Length; q++)
            {
                int e = _typ[q];
                if (e == FixRoadStart || e == FixRoadEnd)
                {
                    end = q;
                    break;
                }
            }
            if (end < 0)
            {
                // A start with no closing marker at or before the last checkpoint opens no block
                // at all.
                if (p <= closer)
                    continue;
                end = _typ.Length - 1;
            }
            for (int q = p; q <= end; q++)
                _fixBlockEnd[q] = end;
            // Resuming after the end means a Fix Road Start that closes a block never opens a new
            // one.
            p = end;
        }
        // Trailing points past the last checkpoint, outside any fix road and far
        // from the first point, are trimmed off.
        int closerEnd = count;
        // At least one point always stays. Trimming stops at the last checkpoint, at a fix road
        // point, or within 8000 units of point 0.
        while (closerEnd > 1 && closerEnd - 1 > closer && _fixBlockEnd[closerEnd - 1] < 0
            && DistanceSquared10(_x[closerEnd - 1], _z[closerEnd - 1], _x[0], _z[0]) > 800 * 800)
            closerEnd--;
        // The arrays are copied only when something was trimmed.
        if (closerEnd < _x.Length)
        {
            var nx = new Fixed64[closerEnd]; var ny = new Fixed64[closerEnd]; var nz = new Fixed64[closerEnd];
            var ntyp = new int[closerEnd]; var nfixBlockEnd = new int[closerEnd];
            for (int i = 0; i < closerEnd; i++)
            {
                nx[i] = _x[i]; ny[i] = _y[i]; nz[i] = _z[i];
                ntyp[i] = _typ[i]; nfixBlockEnd[i] = _fixBlockEnd[i];
            }
            _x = nx; _y = ny; _z = nz; _typ = ntyp; _fixBlockEnd = nfixBlockEnd;
        }
        var checkpoints = new System.Collections.Generic.List<int>();
        for (int i = 0; i < _typ.Length; i++)
            if (_typ[i] > 0)
                checkpoints.Add(i);
        // With no laps the list is empty, and CheckpointPath then always returns 0.
        _checkpointPath = stage.Nlaps > 0 ? [.. checkpoints] : System.Array.Empty<int>();

        UnlimitedArray<StageObject> fixes = stage.FixHoops;
        FixApproach = new int[fixes.Count];
        FixApproachEnd = new int[fixes.Count];
        FixAerial = new bool[fixes.Count];
        FixRamp = new bool[fixes.Count];
        FixRoad = new bool[fixes.Count];
        FixIsSpecial = new bool[fixes.Count];
        for (int f = 0; f < fixes.Count; f++)
        {
            StageObject hoop = fixes[f];
            FixIsSpecial[f] = hoop.IsSpecial;
            FixApproachEnd[f] = -1;
            int nearest = NearestPoint(hoop.Position.X, hoop.Position.Z);
            // A fix far off the path over the ground counts as aerial, with no
            // ramp or road of its own.
            if (DistanceSquared10(hoop.Position.X, hoop.Position.Z, _x[nearest], _z[nearest]) > 800 * 800)
            {
                FixApproach[f] = nearest;
                FixAerial[f] = true;
                FixRamp[f] = false;
                FixRoad[f] = false;
                continue;
            }
            // A hoop near the path can still count as aerial by height alone, and its ramp and
            // road are still worked out.
            FixAerial[f] = FixedMathSharp.FixedMath.Abs(hoop.Position.Y - _y[nearest]) > 1500;
            // Look back up to twelve points for a Fix Road Start and the nearest ramp.
            int roadStart = -1;
            int turnRamp = -1;
            // Thirteen points in all, counting the nearest. Later hits overwrite roadStart, so it
            // keeps the farthest start back. turnRamp keeps the closest ramp.
            for (int i = 0; i <= 12; i++)
            {
                int q = Advance(nearest, -i);
                if (_typ[q] == FixRoadStart)
                    roadStart = q;
                if (turnRamp < 0 && _typ[q] == Ramp)
                    turnRamp = q;
            }
            if (roadStart >= 0)
            {
                int road = -1;
                // Walks forward from the road start to the hoop's nearest point, looking for a
                // ramp on the road.
                for (int i = 0, n = ForwardDistance(roadStart, nearest); i <= n; i++)
                {
                    int q = Advance(roadStart, i);
                    if (_typ[q] == Ramp) { road = q; break; }
                }
                FixRamp[f] = road >= 0;
                FixApproach[f] = roadStart;
                FixApproachEnd[f] = _fixBlockEnd[roadStart] >= 0 ? _fixBlockEnd[roadStart] : -1;
            }
            else
            {
                FixRamp[f] = turnRamp >= 0;
                FixApproach[f] = turnRamp >= 0 ? turnRamp : nearest;
            }
            FixRoad[f] = roadStart >= 0;
        }
    }

    /// <summary>
    /// Both ramp kinds share one type. Any kind not listed becomes Road.
    /// </summary>
    private static int TypeOf(AiNodeKind kind) => kind switch
    {
        AiNodeKind.Checkpoint => Checkpoint,
        AiNodeKind.Turn => Turn,
        AiNodeKind.Ramp => Ramp,
        AiNodeKind.RampWithJump => Ramp,
        AiNodeKind.FixRoadStart => FixRoadStart,
        AiNodeKind.FixRoadEnd => FixRoadEnd,
        AiNodeKind.HalfPipe => Halfpipe,
        _ => Road,
    };

    // The path position of a lap checkpoint; the ordinal wraps around the set.
    public int CheckpointPath(int ordinal)
    {
        if (_checkpointPath.Length == 0)
            return 0;
        // C# % keeps the sign. With 4 checkpoints, -1 % 4 is -1, and adding 4 gives 3.
        if (ordinal < 0 || ordinal >= _checkpointPath.Length)
            ordinal %= _checkpointPath.Length;
        if (ordinal < 0)
            ordinal += _checkpointPath.Length;
        return _checkpointPath[ordinal];
    }

    // The next path position along, backwards for a negative direction.
    public int Step(int index, int direction) => Advance(index, direction < 0 ? -1 : 1);

    public int Advance(int index, int steps)
    {
        if (Count == 0)
            return 0;
        // Wraps both ways. With Count 10, 8 + 3 gives 1, and 0 - 1 gives -1, then 9.
        int i = (index + steps) % Count;
        if (i < 0)
            i += Count;
        return i;
    }

    public int ForwardDistance(int from, int to)
    {
        if (Count == 0)
            return 0;
        // From 8 to 2 with Count 10: -6 becomes 4 steps forward.
        int d = (to - from) % Count;
        if (d < 0)
            d += Count;
        return d;
    }

    // The path position closest to the car over the ground, searched forward
    // from a point; a strict improvement test keeps the first of equal ones.
    public int NearestInWindow(BackendCar car, int around, int window)
    {
        if (Count == 0)
            return 0;
        if (around < 0 || around >= Count)
            return NearestAnywhere(car);
        int best = around;
        Fixed64 bestDist = Fixed64.MaxValue;
        // Checks window + 1 points, wrapping. A window of Count or more revisits points, and the
        // earlier one is kept.
        for (int i = 0; i <= window; i++)
        {
            int p = Advance(around, i);
            Fixed64 d = DistanceSquared10(car.Position.X, car.Position.Z, _x[p], _z[p]);
            if (d < bestDist)
            {
                bestDist = d;
                best = p;
            }
        }
        return best;
    }

    public int NearestAnywhere(BackendCar car)
    {
        if (Count == 0)
            return 0;
        int best = 0;
        Fixed64 bestDist = Fixed64.MaxValue;
        for (int i = 0; i < Count; i++)
        {
            Fixed64 d = DistanceSquared10(car.Position.X, car.Position.Z, _x[i], _z[i]);
            if (d < bestDist)
            {
                bestDist = d;
                best = i;
            }
        }
        return best;
    }

    // The squared ground-only distance between two points, with each axis
    // scaled down by ten so it fits comfortably in a Fixed64.
    private static Fixed64 DistanceSquared10(Fixed64 x1, Fixed64 z1, Fixed64 x2, Fixed64 z2)
    {
        // Dividing before squaring keeps the square small. 8000 units becomes 800, squared 640000,
        // which is the 800 * 800 threshold used above.
        Fixed64 dx = (x1 - x2) / 10, dz = (z1 - z2) / 10;
        return dx * dx + dz * dz;
    }

    /// <summary>
    /// Like NearestAnywhere but for a bare point. On ties the lowest index wins.
    /// </summary>
    private int NearestPoint(Fixed64 x, Fixed64 z)
    {
        if (Count == 0)
            return 0;
        int best = 0;
        Fixed64 bestDist = Fixed64.MaxValue;
        for (int i = 0; i < Count; i++)
        {
            Fixed64 d = DistanceSquared10(x, z, _x[i], _z[i]);
            if (d < bestDist)
            {
                bestDist = d;
                best = i;
            }
        }
        return best;
    }
}
