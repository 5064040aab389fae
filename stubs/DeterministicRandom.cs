// Stand-in for FixedMathSharp.Utility: a small seeded generator (splitmix64); the same seed gives the same sequence.
namespace FixedMathSharp.Utility;

public struct DeterministicRandom(ulong seed)
{
    private ulong _state = seed;

    private ulong Next()
    {
        ulong z = _state += 0x9E3779B97F4A7C15UL;
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
        return z ^ (z >> 31);
    }

    /// <summary>A uniform draw in [0, 1], both ends included.</summary>
    public Fixed64 NextFixed6401() => Fixed64.FromRaw((long)(Next() % ((1UL << 32) + 1)));
}
