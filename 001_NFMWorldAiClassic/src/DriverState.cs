/*
 * Keeps one car's driver memory as public mutable fields with no methods or checks, so any code
 * holding the instance can read or change any field in any order. Fields without an initializer
 * start at zero, false or the Fixed64 default.
 */
using NFMWorldLibrary.Backend;
using FixedMathSharp;

namespace NFMWorld.Ai.Classic;

// The per-car memory the classic driver keeps between ticks.
internal sealed class DriverState
{
    public Fixed64 AimHeading;
    public int AttackTicks;
    public int AttackedCar;
    public bool HasTakenOff;
    public int Fixing;
    public bool IgnoreMissed;
    /// <summary>
    /// Starts at -1, below every valid array index, rather than at 0.
    /// </summary>
    public int PathIndex = -1;
    public int FixDirection = 1;
    public int SteerFreeze;
    public int RethinkAfter;
    public int TicksSinceRethink;
    public int RampChoice;
    /// <summary>
    /// A whole-number default, converted implicitly from int to the fixed-point type.
    /// </summary>
    public Fixed64 SteerTolerance = 4;
    public int TurnStyleTicks;
    public bool GasInTurns;
    public int SharpTurn;
    public bool GroundByWheels;
    public bool LandsPerfectly;
    public Fixed64 LeadAhead;
    public Fixed64 LandingMargin = 30;
    /// <summary>
    /// The cast turns the double literal into a fixed-point value once, when the instance is built.
    /// </summary>
    public Fixed64 LandingSloppiness = (Fixed64)0.5;
    public Fixed64 StuntCaution = (Fixed64)0.5;
    public int StuntPhase;
    public bool LastTurnedLeft;
    public Fixed64 TakeoffXy;
    public Fixed64 TakeoffZy;
    public int AirTicks;

    public int Flip, Roll;
    public bool FlipReverses, RollReverses;
    public int FlipAfter, RollAfter;
    public bool PressedUp, PressedDown, PressedLeft, PressedRight;
    public bool RollSettled, PitchSettled, StraightenPitch, StraightenRoll;

    public int LandingStep;
    public int Point;
    public bool Missed;
    public bool TargetsFix;

    public bool WasInFixBlock;
    public bool FixLaneActive;
    public int FixCooldown;

    public int SampleTicks;
    public int StuckTicks;
    public Fixed64 LastSampleX;
    public Fixed64 LastSampleZ;
    public Fixed64 LastHeading;
    public int UnstickTicks;
    public bool UnstickLeft;
    public int RecoveryAttempts;
    public int GoodSamples;
}
