// Stand-in for the game host's driver interface (NFMWorld.DriverInterface): sounds, 3-D drawing and keys.
// Nothing is heard or drawn: every sound play, loop and stop and every host report goes to Output,
// and drawn triangles are counted.
using System.Numerics;
using Maxine.Extensions.Mathematics;

namespace NFMWorld.DriverInterface;

public static class DriverInterface
{
    /// <summary>Where sound events and host reports go (the host prints them).</summary>
    public static Action<string>? Output { get; set; }

    /// <summary>The sound clock in ticks of 1/63 s; each PluginGamemode.GameTick() advances it by one.</summary>
    public static long Ticks { get; set; }

    public static Graphics TheGraphics { get; } = new();

    public interface IBackend
    {
        static IBackend Backend { get; } = new WavBackend();

        /// <summary>The WAV file at <paramref name="path"/> (relative to the program's folder), or null when missing.</summary>
        ISoundClip GetSound(string path);
    }

    private sealed class WavBackend : IBackend
    {
        public ISoundClip GetSound(string path)
        {
            var file = Path.Combine(AppContext.BaseDirectory, path);
            return File.Exists(file) ? new SoundClip(Path.GetFileName(path), WavLengthTicks(File.ReadAllBytes(file))) : null!;
        }

        // Reads the fmt and data chunks: length = data bytes / bytes per second, rounded up to ticks.
        private static long WavLengthTicks(byte[] wav)
        {
            if (wav.Length < 12 || BitConverter.ToUInt32(wav, 0) != 0x46464952 || BitConverter.ToUInt32(wav, 8) != 0x45564157)
                throw new InvalidDataException("Not a WAV file.");
            long byteRate = 0, dataSize = 0;
            for (var at = 12; at + 8 <= wav.Length; at += 8 + (int)((BitConverter.ToUInt32(wav, at + 4) + 1) & ~1u))
            {
                var id = System.Text.Encoding.ASCII.GetString(wav, at, 4);
                if (id == "fmt " && at + 20 <= wav.Length) byteRate = BitConverter.ToUInt32(wav, at + 16);
                else if (id == "data") dataSize = BitConverter.ToUInt32(wav, at + 4);
            }
            if (byteRate == 0) throw new InvalidDataException("WAV file without a format.");
            return (dataSize * 63 + byteRate - 1) / byteRate;
        }
    }
}

/// <summary>A loaded clip or one of its instances. Play() plays once (an instance created with loop repeats); Loop() repeats until Stop().</summary>
public interface ISoundClip : IDisposable
{
    ISoundClip CreateSpatialInstance(bool loop);
    void SetPosition(Vector3 position);
    void Play();
    void Loop();
    void Stop();
    bool IsActive { get; }
}

public sealed class SoundClip(string name, long lengthTicks, bool loop = false) : ISoundClip
{
    private long _started;

    public bool Playing { get; private set; }
    public bool Looping { get; private set; }
    public Vector3 Position { get; private set; }

    public bool IsActive => Playing && (Looping || DriverInterface.Ticks - _started < lengthTicks);

    public ISoundClip CreateSpatialInstance(bool loop) => new SoundClip(name, lengthTicks, loop);

    public void SetPosition(Vector3 position) => Position = position;

    public void Play() => Start(loop, "play");

    public void Loop() => Start(true, "loop");

    private void Start(bool loop, string verb)
    {
        Playing = true;
        Looping = loop;
        _started = DriverInterface.Ticks;
        DriverInterface.Output?.Invoke($"sound {verb} {name}");
    }

    /// <summary>Stops an active sound (and says so); does nothing otherwise.</summary>
    public void Stop()
    {
        if (IsActive) DriverInterface.Output?.Invoke($"sound stop {name}");
        Playing = Looping = false;
    }

    public void Dispose() => Stop();
}

public sealed class Graphics
{
    public Graphics3D G3D { get; } = new();
}

public sealed class Graphics3D
{
    /// <summary>Triangles drawn since the host last reset it.</summary>
    public int TrianglesDrawn { get; set; }

    public void DrawTriangles(ReadOnlySpan<Vector3> positions, ReadOnlySpan<Color> colors, ReadOnlySpan<int> indices)
    {
        if (colors.Length != positions.Length || indices.Length % 3 != 0)
            throw new ArgumentException("One colour per position and three indices per triangle are needed.");
        foreach (var index in indices)
            if ((uint)index >= (uint)positions.Length) throw new ArgumentOutOfRangeException(nameof(indices));
        TrianglesDrawn += indices.Length / 3;
    }
}

public enum Key
{
    R,
}

/// <summary>The key state when a key is pressed (the gamemodes read nothing from it).</summary>
public readonly struct Keys;
