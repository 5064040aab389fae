// Stand-in for the game host's library (NFMWorldLibrary.Files): reads the plain stage file format,
// and the opaque car model a saved time trial is recorded with.
using System.Globalization;
using FixedMathSharp;
using NFMWorldLibrary.Backend;

namespace NFMWorldLibrary.Files;

/// <summary>
/// A stage definition. The file holds one item a line, <c>#</c> starts a comment:
/// <c>laps N</c>, <c>start X Z HEADING</c>, <c>bounds MINX MINZ MAXX MAXZ</c>, <c>walls</c>,
/// <c>node KIND X Y Z</c> (the AI path in driving order), <c>fix X Y Z [special]</c>.
/// Y points down, the ground is at World.Ground.
/// </summary>
public sealed class StageLoader
{
    /// <summary>The stage's own lap count (1 when the file gives none).</summary>
    public ushort nlaps = 1;

    private StageLoader(string path) => Path = path;

    public string Path { get; }
    public Fixed64 StartX { get; private set; }
    public Fixed64 StartZ { get; private set; }
    public Fixed64 StartHeading { get; private set; }
    public Bounds? Fences { get; private set; }
    public bool HasWalls { get; private set; }
    public IReadOnlyList<(AiNodeKind Kind, Vector3d Position)> Nodes => _nodes;
    public IReadOnlyList<(Vector3d Position, bool Special)> Hoops => _hoops;

    private readonly List<(AiNodeKind, Vector3d)> _nodes = [];
    private readonly List<(Vector3d, bool)> _hoops = [];

    private static readonly Dictionary<string, AiNodeKind> Kinds = new()
    {
        ["road"] = AiNodeKind.Road,
        ["checkpoint"] = AiNodeKind.Checkpoint,
        ["turn"] = AiNodeKind.Turn,
        ["ramp"] = AiNodeKind.Ramp,
        ["rampjump"] = AiNodeKind.RampWithJump,
        ["fixstart"] = AiNodeKind.FixRoadStart,
        ["fixend"] = AiNodeKind.FixRoadEnd,
        ["halfpipe"] = AiNodeKind.HalfPipe,
        ["fixring"] = AiNodeKind.FixRing,
    };

    /// <summary>Loads a stage file; FileNotFoundException when it is missing, FormatException when a line is bad.</summary>
    public static BackendStage Load(string path)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException($"Stage file not found: {path}", path);
        return Parse(File.ReadAllText(path), path);
    }

    /// <summary>Reads stage text; <paramref name="path"/> becomes the stage's Path.</summary>
    public static BackendStage Parse(string text, string path)
    {
        var loader = new StageLoader(path);
        var lines = text.Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            var hash = line.IndexOf('#');
            if (hash >= 0)
                line = line[..hash];
            var words = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                continue;
            try
            {
                loader.Read(words);
            }
            catch (FormatException e)
            {
                throw new FormatException($"{path}:{i + 1}: {e.Message} in \"{line.Trim()}\"");
            }
        }
        if (loader.HasWalls && loader.Fences is null)
            throw new FormatException($"{path}: 'walls' needs a 'bounds' line");
        return new BackendStage(loader);
    }

    private void Read(string[] w)
    {
        switch (w[0].ToLowerInvariant())
        {
            case "laps":
                Count(w, 2);
                nlaps = ushort.TryParse(w[1], NumberStyles.None, CultureInfo.InvariantCulture, out var laps)
                    ? laps : throw new FormatException($"bad lap count '{w[1]}'");
                break;
            case "start":
                Count(w, 4);
                (StartX, StartZ, StartHeading) = (Number(w[1]), Number(w[2]), Number(w[3]));
                break;
            case "bounds":
                Count(w, 5);
                var b = new Bounds(Number(w[1]), Number(w[2]), Number(w[3]), Number(w[4]));
                Fences = b.MinX < b.MaxX && b.MinZ < b.MaxZ ? b : throw new FormatException("bounds need MINX < MAXX and MINZ < MAXZ");
                break;
            case "walls":
                Count(w, 1);
                HasWalls = true;
                break;
            case "node":
                Count(w, 5);
                if (!Kinds.TryGetValue(w[1].ToLowerInvariant(), out var kind))
                    throw new FormatException($"unknown node kind '{w[1]}' (expected {string.Join(", ", Kinds.Keys)})");
                _nodes.Add((kind, new Vector3d(Number(w[2]), Number(w[3]), Number(w[4]))));
                break;
            case "fix":
                if (w.Length is not (4 or 5) || w.Length == 5 && !w[4].Equals("special", StringComparison.OrdinalIgnoreCase))
                    throw new FormatException("expected 'fix X Y Z [special]'");
                _hoops.Add((new Vector3d(Number(w[1]), Number(w[2]), Number(w[3])), w.Length == 5));
                break;
            default:
                throw new FormatException($"unknown item '{w[0]}'");
        }
    }

    private static void Count(string[] w, int n)
    {
        if (w.Length != n)
            throw new FormatException($"'{w[0]}' takes {n - 1} value(s)");
    }

    private static Fixed64 Number(string s) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && Math.Abs(v) < 1e9
            ? (Fixed64)v : throw new FormatException($"bad number '{s}'");
}

/// <summary>The car model a saved time trial is recorded with (opaque to the parts).</summary>
public sealed class Rad;
