/*
 * Defines integer codes as static classes of constants, compared as plain ints rather than enums.
 * Within each class the values are distinct and consecutive, and Ramps and StuntPhase begin at -1.
 */
using NFMWorldLibrary.Backend;
using FixedMathSharp;

namespace NFMWorld.Ai.Classic;

internal static class FixStage
{
    public const int NotFixing = 0;
    public const int Fresh = 1;
    public const int Going = 2;
    public const int CloseIn = 3;
    public const int Jumped = 4;
}

internal static class Ramps
{
    public const int Avoid = -1;
    public const int Either = 0;
    public const int Take = 1;
}

internal static class SharpTurn
{
    /// <summary>
    /// Zero here equals the default of an int field that was never set.
    /// </summary>
    public const int None = 0;
    public const int Plus = 1;
    public const int HandBrake = 2;
    public const int LiftOff = 3;
}

internal static class StuntPhase
{
    /// <summary>
    /// NotHere is -1, so the phases count 0 to 2 in order.
    /// </summary>
    public const int NotHere = -1;
    public const int TakeOff = 0;
    public const int InAir = 1;
    public const int Lands = 2;
}
