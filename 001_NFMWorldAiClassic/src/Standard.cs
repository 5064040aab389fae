using NFMWorldLibrary.Backend;
using FixedMathSharp;

namespace NFMWorld.Ai.Classic;

internal static class Fix
{
    public const int None = 0;
    public const int OnTheWay = 1;
    public const int Nearest = 2;
    public const int Close = 3;
    public const int Jumping = 4;
}

internal static class Ramps
{
    /// <summary>
    /// The sign gives the preference, and zero leaves the choice open.
    /// </summary>
    public const int Avoid = -1;
    public const int Either = 0;
    public const int Take = 1;
}

internal static class SharpTurn
{
    public const int Steer = 0;
    public const int Brake = 1;
    public const int Handbrake = 2;
    public const int LiftGas = 3;
}

internal static class StuntPhase
{
    /// <summary>
    /// None is -1, so the phases count 0 to 2 in order.
    /// </summary>
    public const int None = -1;
    public const int Takeoff = 0;
    public const int Flipping = 1;
    public const int Landing = 2;
}
