// Stand-in for the game host's library (NFMWorldLibrary.Files): a recorded time-trial run and its file.
// A run is one control byte a tick (CarControl.Encode) plus the checkpoint splits; it finishes on its last
// recorded tick. One small binary file per car and stage lives under Folder.
using System.Text;
using NFMWorldLibrary.Backend;

namespace NFMWorldLibrary.Files;

public sealed class SavedTimeTrial
{
    private readonly List<long> _splits = [];
    private readonly List<byte> _ticks = [];

    /// <summary>Where runs are saved (default <c>timetrials</c> in the working directory).</summary>
    public static string Folder { get; set; } = "timetrials";

    public SavedTimeTrial(string carName, string stagePath, StageLoader stageLoader, Rad rad) : this(carName, stagePath)
    {
    }

    private SavedTimeTrial(string carName, string stagePath)
    {
        CarName = carName ?? "";
        StageName = stagePath ?? "";
    }

    public string CarName { get; }
    /// <summary>The stage path the run was made on.</summary>
    public string StageName { get; }
    /// <summary>Race time in milliseconds at each checkpoint passed.</summary>
    public IReadOnlyList<long> Splits => _splits;
    /// <summary>Recorded ticks; the run finishes on the last one.</summary>
    public int TickCount => _ticks.Count;
    public TimeSpan Time => TimeSpan.FromMilliseconds(Math.Round(TickCount * 1000.0 / 63));
    public string FilePath => FileFor(CarName, StageName);

    public void RecordSplit(long elapsedMilliseconds) => _splits.Add(elapsedMilliseconds);

    public void RecordTick(BackendCar car) => _ticks.Add(car.Control.Encode());

    /// <summary>The controls recorded for a tick, or null past the end.</summary>
    public byte? GetTick(int tick) => (uint)tick < (uint)_ticks.Count ? _ticks[tick] : null;

    /// <summary>Whether this run finished in fewer ticks than <paramref name="other"/>.</summary>
    public bool IsFasterThan(SavedTimeTrial other) => TickCount < other.TickCount;

    /// <summary>Writes the run to its file under Folder and gives the file's path.</summary>
    public string Save()
    {
        var path = FilePath;
        Directory.CreateDirectory(Folder);
        using var writer = new BinaryWriter(File.Create(path), Encoding.UTF8);
        writer.Write(CarName);
        writer.Write(StageName);
        writer.Write(_splits.Count);
        foreach (var split in _splits)
            writer.Write(split);
        writer.Write(_ticks.Count);
        writer.Write(_ticks.ToArray());
        return path;
    }

    /// <summary>The saved run for this car and stage, or null when there is none (or it cannot be read).</summary>
    public static SavedTimeTrial? Load(string carName, string stagePath)
    {
        var path = FileFor(carName ?? "", stagePath ?? "");
        if (!File.Exists(path))
            return null;
        try
        {
            using var reader = new BinaryReader(File.OpenRead(path), Encoding.UTF8);
            var run = new SavedTimeTrial(reader.ReadString(), reader.ReadString());
            if (run.CarName != (carName ?? "") || run.StageName != (stagePath ?? ""))
                return null;
            for (var i = reader.ReadInt32(); i > 0; i--)
                run._splits.Add(reader.ReadInt64());
            var count = reader.ReadInt32();
            var ticks = reader.ReadBytes(count);
            if (ticks.Length != count)
                return null;
            run._ticks.AddRange(ticks);
            return run;
        }
        catch (Exception e) when (e is IOException or FormatException or ArgumentException)
        {
            return null;
        }
    }

    // Car name and stage file name, with anything but letters, digits, '-' and '.' made '_'.
    private static string FileFor(string carName, string stagePath) =>
        Path.Combine(Folder, $"{Safe(carName)}_{Safe(Path.GetFileNameWithoutExtension(stagePath))}.ttr");

    private static string Safe(string name) =>
        string.Concat(name.Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' ? c : '_')).TrimStart('.');
}
