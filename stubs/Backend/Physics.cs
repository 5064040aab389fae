// Stand-in for the game host's library (NFMWorldLibrary.Backend): a plain, deterministic car physics in Fixed64.
// Units: distances in world units, speeds in units a tick (63 ticks a second); y points down; heading h drives
// along (-sin h, cos h) on the x, z plane. Air angles in degrees.
using FixedMathSharp;
using NFMWorldLibrary.Backend.Gamemodes;

namespace NFMWorldLibrary.Backend;

public sealed class CarPhysics
{
    /// <summary>Height of the car's origin above the ground when it rests (BackendCar.GroundAt).</summary>
    public const int RestHeight = 30;
    /// <summary>Added to the vertical velocity each tick in the air (a jump of 160 lands after 64 ticks).</summary>
    public const int Gravity = 5;
    public const int Brake = 6, HandBrake = 9, Reverse = 2, Rolling = 1, ReverseTop = 80;
    /// <summary>Ground turn rate: degrees a tick per unit of speed (a turning circle of radius ~1400), at most MaxTurn
    /// (from speed 112 on the circle widens, to ~3200 at top speed); the handbrake turns half as sharp again.</summary>
    public static readonly Fixed64 TurnRate = (Fixed64)0.04, MaxTurn = (Fixed64)4.5;
    /// <summary>A ramp node launches a grounded car within this horizontal distance going faster than RampMinSpeed.</summary>
    public const int RampRadius = 600, RampMinSpeed = 40;
    /// <summary>Tilt (degrees off upright, pitch or roll) from which a landing is bad.</summary>
    public const int BadTilt = 60, SoftTilt = 30;
    public const int StunTicks = 40, FixTicksOnFix = 40;
    /// <summary>Impact or closing speed below which fences and cars do no damage; above it, damage per unit of speed.</summary>
    public const int ImpactFree = 10, ImpactDamage = 2;
    /// <summary>Damage a tick outside converging walls that have begun.</summary>
    public const int OutsideWallsDamage = 4;
    /// <summary>Cars touch when their centres are closer than twice this (horizontally).</summary>
    public const int CarRadius = 120;
    public static readonly Fixed64 FullPower = 98;

    private readonly BackendCar _car;
    internal Fixed64 Vx, Vy, Vz;
    internal Fixed64 Heading, Fx, Fz = Fixed64.One;
    internal bool InAir;
    internal int Stun, FixTicks;
    private int _onRamp = -1;

    internal CarPhysics(BackendCar car) => _car = car;

    public CarPhysicsStat Stat { get; set; } = CarPhysicsStat.Default;
    /// <summary>The body is on the ground.</summary>
    public bool Mtouch => !InAir;
    /// <summary>The wheels are on the ground (not while the car lies stunned after a bad landing).</summary>
    public bool Wtouch => !InAir && Stun == 0;
    public bool Grounded => !InAir;
    public bool Wasted { get; private set; }
    /// <summary>In the air and tilted BadTilt or more: it would land on its roof or side.</summary>
    public bool BadLanding => InAir && Tilt >= BadTilt;
    public int Im => _car.Index;
    /// <summary>0 on the ground, 1 in the air, 2 in the air while a flip or roll is under way.</summary>
    public int StuntState { get; private set; }
    public int DamagePoints { get; private set; }
    /// <summary>Speed along the nose (negative when reversing).</summary>
    public Fixed64 Speed => Vx * Fx + Vz * Fz;
    public Fixed64 ForwardSpeed => Speed;
    /// <summary>0..98, starts full; drains with Powerloss, refills with rotation done in the air.</summary>
    public Fixed64 Power { get; private set; } = FullPower;
    /// <summary>Roll in degrees, accumulated in the air (Right adds, Left takes away); 0 upright.</summary>
    public Fixed64 Pxy { get; private set; }
    /// <summary>Pitch in degrees, accumulated in the air (Down adds, Up takes away); 0 upright.</summary>
    public Fixed64 Pzy { get; private set; }
    // How far the car is tilted each way from the nearest upright (Down/Right: a positive Pzy/Pxy). While BadLanding
    // holds, each axis counts instead on the side of the key that rights it the short way (a car rolled 20 to the
    // right has RightComponent 20, but LeftComponent 20 while BadLanding), so pressing the other key than the larger
    // component's, or that key itself while BadLanding, rights the car.
    public Fixed64 DownComponent => Side(Pzy, true);
    public Fixed64 UpComponent => Side(Pzy, false);
    public Fixed64 RightComponent => Side(Pxy, true);
    public Fixed64 LeftComponent => Side(Pxy, false);
    /// <summary>The velocity summed over the four wheels (4 x the car's velocity).</summary>
    public Vector3d SummedWheelVelocity => new(Vx * 4, Vy * 4, Vz * 4);
    public Vector3d NoseDirection
    {
        get
        {
            var p = Pzy * FixedMath.PI / 180;
            Fixed64 c = FixedMath.Cos(p);
            return new Vector3d(Fx * c, FixedMath.Sin(p), Fz * c);
        }
    }
    /// <summary>Holds the car still (no movement, input ignored) while the physics keeps ticking.</summary>
    public bool Halted { get; set; }
    /// <summary>The stand-in has no hyperglide; the switch is only kept.</summary>
    public bool IsHyperglidingEnabled { get; set; } = true;

    private Fixed64 Side(Fixed64 angle, bool positive)
    {
        var n = Norm(angle);
        if (BadLanding)
            n = -n;
        return Max(positive ? n : -n, 0);
    }

    private Fixed64 Tilt => Max(FixedMath.Abs(Norm(Pzy)), FixedMath.Abs(Norm(Pxy)));

    /// <summary>Yaws the car by <paramref name="amount"/> degrees to the right (negative: left).</summary>
    public void TurnYaw(Fixed64 amount) => SetHeading(Heading - amount);

    /// <summary>Adds a world-space velocity ((0, -v, 0) is straight up).</summary>
    public void AddImpulse(Fixed64 x, Fixed64 y, Fixed64 z)
    {
        Vx += x;
        Vy += y;
        Vz += z;
    }

    /// <summary>Adds a velocity in the car's frame: x to the right, y forward.</summary>
    public void AddLocalImpulse(Fixed64 x, Fixed64 y)
    {
        Vx += x * Fz + y * Fx;
        Vz += -x * Fx + y * Fz;
    }

    public void AddForwardThrust(Fixed64 amount)
    {
        Vx += amount * Fx;
        Vz += amount * Fz;
    }

    /// <summary>Turns a model-space offset (x right, y down, z forward) by the heading into a world offset.</summary>
    public Vector3d ModelOffsetToWorld(Vector3d offset) =>
        new(offset.X * Fz + offset.Z * Fx, offset.Y, -offset.X * Fx + offset.Z * Fz);

    /// <summary>The unit forward vector (x, z) of a heading in degrees.</summary>
    public static (Fixed64 X, Fixed64 Z) Forward(Fixed64 heading)
    {
        var r = heading * FixedMath.PI / 180;
        return (-FixedMath.Sin(r), FixedMath.Cos(r));
    }

    internal void SetHeading(Fixed64 degrees)
    {
        Heading = Norm(degrees);
        (Fx, Fz) = Forward(Heading);
    }

    internal void Damage(int points)
    {
        if (Wasted || points <= 0)
            return;
        DamagePoints = Math.Min(Stat.Maxmag, DamagePoints + points);
        if (DamagePoints >= Stat.Maxmag)
            Wasted = true;
    }

    internal void Repair(bool putBack)
    {
        DamagePoints = 0;
        Wasted = false;
        FixTicks = FixTicksOnFix;
        if (!putBack)
            return;
        Vx = Vy = Vz = Fixed64.Zero;
        Land();
        Stun = 0;
    }

    internal void Step(BackendStage stage)
    {
        var control = _car.Control;
        control.Wall = -1;
        if (FixTicks > 0)
            FixTicks--;
        Power = Max(Power - (Fixed64)_car.Stats.Powerloss / 100_000_000, 0);
        if (Halted)
        {
            Vx = Vy = Vz = Fixed64.Zero;
            return;
        }
        bool keys = !Wasted;
        var pos = _car.Position;
        if (!InAir)
        {
            DriveOnGround(control, keys && Stun == 0);
            if (Stun > 0)
                Stun--;
            if (Vy < 0)
                InAir = true;
            else
                Vy = Fixed64.Zero;
        }
        else
        {
            Vy += Gravity;
            Fixed64 turned = Fixed64.Zero;
            if (keys)
            {
                var rate = (8 + Stat.Airc) * Stat.Airs;
                Fixed64 pitch = (control.Down ? rate : Fixed64.Zero) - (control.Up ? rate : Fixed64.Zero);
                Fixed64 roll = (control.Right ? rate : Fixed64.Zero) - (control.Left ? rate : Fixed64.Zero);
                Pzy += pitch;
                Pxy += roll;
                turned = FixedMath.Abs(pitch) + FixedMath.Abs(roll);
                Power = Min(Power + turned / 12, FullPower);
            }
            StuntState = turned > 0 || Tilt > 10 ? 2 : 1;
        }
        pos = new Vector3d(pos.X + Vx, pos.Y + Vy, pos.Z + Vz);
        if (stage.Fences is { } b)
            pos = HitFences(pos, b, control);
        _car.Position = pos;

        if (InAir && pos.Y >= World.Ground - RestHeight)
            Touchdown();
        CheckRamps(stage);
        if (stage.Walls.Begun && !stage.Walls.IsInBounds(pos.X, pos.Z))
            Damage(OutsideWallsDamage);
    }

    private void DriveOnGround(CarControl c, bool keys)
    {
        Fixed64 s = Speed, lateral = Vx * Fz - Vz * Fx;
        var swits = Stat.Swits;
        if (!keys)
            s = Toward(s, HandBrake);
        else if (c.Handb)
            s = Toward(s, HandBrake);
        else if (c.Up && !c.Down)
            s = s < swits.Z ? Min(s + (s < swits.X ? 4 : s < swits.Y ? (Fixed64)2.5 : (Fixed64)1.5), swits.Z) : Max(s - Rolling, swits.Z);
        else if (c.Down && !c.Up)
            s = s > 0 ? Max(s - Brake, 0) : Max(s - Reverse, -ReverseTop);
        else
            s = Toward(s, Rolling);

        if (keys && c.Left != c.Right)
        {
            var rate = Max(Min(s * TurnRate, MaxTurn), -MaxTurn);
            if (c.Handb)
                rate = rate * 3 / 2;
            SetHeading(Heading + (c.Left ? rate : -rate));
        }
        // Grip: sideways sliding dies away quickly.
        lateral = Toward(lateral, Max(FixedMath.Abs(lateral) / 4, 6));
        Vx = s * Fx + lateral * Fz;
        Vz = s * Fz - lateral * Fx;
        StuntState = 0;
    }

    private Vector3d HitFences(Vector3d pos, Bounds b, CarControl control)
    {
        Fixed64 x = pos.X, z = pos.Z, impact = Fixed64.Zero;
        if (x < b.MinX) { impact = Max(impact, -Vx); x = b.MinX; Vx = Fixed64.Zero; control.Wall = 0; }
        if (x > b.MaxX) { impact = Max(impact, Vx); x = b.MaxX; Vx = Fixed64.Zero; control.Wall = 1; }
        if (z < b.MinZ) { impact = Max(impact, -Vz); z = b.MinZ; Vz = Fixed64.Zero; control.Wall = 2; }
        if (z > b.MaxZ) { impact = Max(impact, Vz); z = b.MaxZ; Vz = Fixed64.Zero; control.Wall = 3; }
        if (impact > ImpactFree)
            Damage((int)((impact - ImpactFree) * ImpactDamage));
        return new Vector3d(x, pos.Y, z);
    }

    private void Touchdown()
    {
        var tilt = (int)Tilt;
        if (tilt >= BadTilt)
        {
            Damage(tilt * 4);
            Stun = StunTicks;
            Vx /= 2;
            Vz /= 2;
        }
        else if (tilt > SoftTilt)
            Damage((tilt - SoftTilt) * 2);
        Land();
    }

    private void Land()
    {
        InAir = false;
        Vy = Fixed64.Zero;
        Pxy = Pzy = Fixed64.Zero;
        StuntState = 0;
        _car.Position = new Vector3d(_car.Position.X, World.Ground - RestHeight, _car.Position.Z);
    }

    private void CheckRamps(BackendStage stage)
    {
        var nodes = stage.Nodes;
        int inside = -1;
        for (var i = 0; i < nodes.Count && inside < 0; i++)
        {
            var kind = nodes[i].Kind;
            if (kind is AiNodeKind.Ramp or AiNodeKind.RampWithJump or AiNodeKind.HalfPipe
                && Near(_car.Position, nodes[i].Position, RampRadius))
                inside = i;
        }
        var speed = FixedMath.Abs(Speed);
        if (inside >= 0 && inside != _onRamp && !InAir && !Halted && speed > RampMinSpeed)
        {
            var lift = nodes[inside].Kind switch
            {
                AiNodeKind.Ramp => (Fixed64)0.55,
                AiNodeKind.RampWithJump => (Fixed64)0.7,
                _ => (Fixed64)0.85,
            };
            Vy = -speed * lift;
            InAir = true;
            StuntState = 1;
        }
        _onRamp = inside;
    }

    /// <summary>Whether a and b are within r of each other on the ground plane (safe from overflow).</summary>
    internal static bool Near(Vector3d a, Vector3d b, Fixed64 r)
    {
        Fixed64 dx = FixedMath.Abs(a.X - b.X), dz = FixedMath.Abs(a.Z - b.Z);
        return dx <= r && dz <= r && dx * dx + dz * dz <= r * r;
    }

    internal static Fixed64 Norm(Fixed64 degrees)
    {
        degrees = Rem(degrees);
        if (degrees > 180) degrees -= 360;
        if (degrees <= -180) degrees += 360;
        return degrees;
    }

    /// <summary>What is left after whole turns, with the sign of the angle.</summary>
    private static Fixed64 Rem(Fixed64 degrees) => Fixed64.FromRaw(degrees.Raw % new Fixed64(360).Raw);

    private static Fixed64 Toward(Fixed64 v, Fixed64 step) => v > step ? v - step : v < -step ? v + step : Fixed64.Zero;
    private static Fixed64 Min(Fixed64 a, Fixed64 b) => a < b ? a : b;
    private static Fixed64 Max(Fixed64 a, Fixed64 b) => a > b ? a : b;
}

/// <summary>Drives every player's car one tick, then resolves car-to-car contact.</summary>
public sealed class PhysicsController(IReadOnlyList<ClientSidePlayer> players, BackendStage stage)
{
    public void GameTick()
    {
        var cars = new List<BackendCar>();
        foreach (var player in players)
        {
            if (player.Car is not { } car)
                continue;
            car.Drive(stage);
            if (!car.HasLeftRace && !car.CarPhysics.Halted)
                cars.Add(car);
        }
        for (var i = 0; i < cars.Count; i++)
            for (var j = i + 1; j < cars.Count; j++)
                Touch(cars[i], cars[j]);
    }

    private void Touch(BackendCar a, BackendCar b)
    {
        const int reach = CarPhysics.CarRadius * 2;
        Fixed64 dx = b.Position.X - a.Position.X, dz = b.Position.Z - a.Position.Z;
        if (!CarPhysics.Near(a.Position, b.Position, reach) || FixedMath.Abs(b.Position.Y - a.Position.Y) > 150)
            return;
        var d = FixedMath.Sqrt(dx * dx + dz * dz);
        Fixed64 nx = Fixed64.One, nz = Fixed64.Zero;
        if (d > 0)
        {
            nx = dx / d;
            nz = dz / d;
        }
        // Push apart along the line between them, half each.
        var push = (reach - d) / 2;
        a.Position = Fence(new Vector3d(a.Position.X - nx * push, a.Position.Y, a.Position.Z - nz * push));
        b.Position = Fence(new Vector3d(b.Position.X + nx * push, b.Position.Y, b.Position.Z + nz * push));
        // Closing speed along the line: the cars trade it (partly) and both take damage by it.
        CarPhysics pa = a.CarPhysics, pb = b.CarPhysics;
        var closing = (pa.Vx - pb.Vx) * nx + (pa.Vz - pb.Vz) * nz;
        if (closing <= 0)
            return;
        var share = closing * 3 / 4;
        pa.Vx -= share * nx; pa.Vz -= share * nz;
        pb.Vx += share * nx; pb.Vz += share * nz;
        var damage = (int)((closing - CarPhysics.ImpactFree) * CarPhysics.ImpactDamage);
        pa.Damage(damage);
        pb.Damage(damage);
    }

    private Vector3d Fence(Vector3d p) => stage.Fences is { } f
        ? new Vector3d(p.X < f.MinX ? f.MinX : p.X > f.MaxX ? f.MaxX : p.X, p.Y, p.Z < f.MinZ ? f.MinZ : p.Z > f.MaxZ ? f.MaxZ : p.Z)
        : p;
}
