// Stand-in for the FixedMathSharp library: Q32.32 fixed-point numbers, vectors and the maths functions.
using System.Numerics;

namespace FixedMathSharp;

public readonly struct Fixed64
{
    private const int Shift = 32;
    private const double Scale = 4294967296.0;

    /// <summary>The value times 2^32.</summary>
    public long Raw { get; }

    private Fixed64(long raw, bool _) => Raw = raw;

    public Fixed64(int value) => Raw = (long)value << Shift;

    public Fixed64(double value) => Raw = (long)Math.Round(value * Scale, MidpointRounding.AwayFromZero);

    public static Fixed64 FromRaw(long raw) => new(raw, true);

    public static Fixed64 Zero => default;
    public static Fixed64 One => new(1);
    public static Fixed64 MaxValue => FromRaw(long.MaxValue);

    public static Fixed64 operator +(Fixed64 a, Fixed64 b) => FromRaw(a.Raw + b.Raw);
    public static Fixed64 operator -(Fixed64 a, Fixed64 b) => FromRaw(a.Raw - b.Raw);
    public static Fixed64 operator -(Fixed64 a) => FromRaw(-a.Raw);
    public static Fixed64 operator *(Fixed64 a, Fixed64 b) => FromRaw((long)(((Int128)a.Raw * b.Raw) >> Shift));
    public static Fixed64 operator /(Fixed64 a, Fixed64 b) => FromRaw((long)(((Int128)a.Raw << Shift) / b.Raw));

    public static bool operator ==(Fixed64 a, Fixed64 b) => a.Raw == b.Raw;
    public static bool operator !=(Fixed64 a, Fixed64 b) => a.Raw != b.Raw;
    public static bool operator <(Fixed64 a, Fixed64 b) => a.Raw < b.Raw;
    public static bool operator >(Fixed64 a, Fixed64 b) => a.Raw > b.Raw;
    public static bool operator <=(Fixed64 a, Fixed64 b) => a.Raw <= b.Raw;
    public static bool operator >=(Fixed64 a, Fixed64 b) => a.Raw >= b.Raw;

    public static implicit operator Fixed64(int value) => new(value);
    public static explicit operator Fixed64(double value) => new(value);
    /// <summary>The integer part, toward minus infinity.</summary>
    public static explicit operator int(Fixed64 value) => (int)(value.Raw >> Shift);
    public static explicit operator float(Fixed64 value) => (float)(value.Raw / Scale);
    public static explicit operator double(Fixed64 value) => value.Raw / Scale;
}

public readonly struct Vector3d(Fixed64 x, Fixed64 y, Fixed64 z)
{
    public Fixed64 X { get; } = x;
    public Fixed64 Y { get; } = y;
    public Fixed64 Z { get; } = z;

    public static Vector3d operator -(Vector3d a, Vector3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

    public static explicit operator Vector3(Vector3d value) => new((float)value.X, (float)value.Y, (float)value.Z);
}

public static class FixedMath
{
    public static Fixed64 PI => (Fixed64)Math.PI;

    public static Fixed64 Abs(Fixed64 value) => value.Raw < 0 ? -value : value;

    public static Fixed64 Floor(Fixed64 value) => Fixed64.FromRaw(value.Raw & ~0xFFFFFFFFL);

    public static Fixed64 Sqrt(Fixed64 value) => value.Raw <= 0 ? Fixed64.Zero : (Fixed64)Math.Sqrt((double)value);

    public static Fixed64 Atan2(Fixed64 y, Fixed64 x) => (Fixed64)Math.Atan2((double)y, (double)x);

    public static Fixed64 Sin(Fixed64 radians) => (Fixed64)Math.Sin((double)radians);

    public static Fixed64 Cos(Fixed64 radians) => (Fixed64)Math.Cos((double)radians);
}
