/*
 * Drives one computer car. RunAi is called once per tick: it clears the controls, finds the car's
 * place on a TrackPath that is built lazily for the current stage, then runs either the air
 * routine (takeoff, stunts, landing) or the ground routine. On the ground it can reverse out of
 * being stuck, re-plan every so often through Rethink, pick a spline point or chase a rammed car,
 * then press gas and steer. All per-driver memory lives in the shared DriverState, and each random
 * choice draws from one generator seeded with a constant. TrackPathPoint runs first each tick
 * because the point choosers read the PathIndex, Point and Missed it sets.
 */
using System;
using FixedMathSharp;
using FixedMathSharp.Utility;
using NFMWorldLibrary;
using NFMWorldLibrary.Backend;
using NFMWorldLibrary.Backend.Gamemodes;
using NFMWorldLibrary.Gamemodes;

namespace NFMWorld.Ai.Classic
{
    /// <summary>
    /// A classic-style computer driver: follow the track's racing line, pull
    /// stunts off ramps and land them, ram the rival car, and go to the fix
    /// hoops when the car is badly damaged.
    /// </summary>
    public sealed class ClassicAi : NFMWorldLibrary.Backend.AI.PluginAi
    {
        // How many spline points ahead of the car the driver looks when it tracks
        // its position on the line.
        private const int PathWindow = 4;
        /// <summary>
        /// Compared against DistanceSquared10, which squares tenths of a distance, so 90000 means a
        /// raw distance of 3000 units (sqrt 90000 = 300, times 10).
        /// </summary>
        private const int FixLaneCaptureSquared = 90000;
        /// <summary>
        /// A squared tenth-distance of 250000 is a raw distance of 5000 units; farther than that
        /// from the windowed nearest point, the driver searches the whole path again.
        /// </summary>
        private const int FarFromPathSquared = 250000;
        /// <summary>
        /// TrackStuck compares positions once every 15 grounded calls, not every call.
        /// </summary>
        private const int StuckSampleTicks = 15;
        /// <summary>
        /// Four still samples in a row, 60 grounded calls in all, start an unstick manoeuvre.
        /// </summary>
        private const int StuckSamplesToUnstick = 4;
        /// <summary>
        /// A squared tenth-distance of 64 is 80 raw units of movement between two samples.
        /// </summary>
        private const int StuckMoveSquared = 64;
        /// <summary>
        /// Base length of a reverse-and-turn manoeuvre; TrackStuck adds 20 per repeated attempt and
        /// caps at 120, and StartAttack also uses it as 40 per checkpoint of difference.
        /// </summary>
        private const int UnstickTicks = 40;
        /// <summary>
        /// A squared tenth-distance of 200000 is about 4472 raw units; a hoop approach nearer than
        /// that puts the driver into CloseIn.
        /// </summary>
        private const int FixCloseSquared = 200000;

        /// <summary>
        /// Counts calls 1, 2, 3 and then wraps to 0, so slower work runs on one call in three.
        /// </summary>
        private int _tickCounter;
        /// <summary>
        /// Cached path and the stage it was built from; they are compared by reference, so a new
        /// stage object forces a rebuild.
        /// </summary>
        private TrackPath _path;
        private BackendStage _pathStage;
        /// <summary>
        /// Set the first time physics reports Mtouch and never cleared in this class; until then a
        /// driver that does not ground by wheels counts as grounded.
        /// </summary>
        private bool _settled;
        /// <summary>
        /// True on the call where the counter reaches 3; cooldowns, ranking, rethink timing and
        /// attack timers tick only then.
        /// </summary>
        private bool _thirdCall;
        private readonly DriverState _driver = new DriverState();
        /// <summary>
        /// Every Sim() call advances this generator, so adding, removing or reordering draws
        /// changes every later decision.
        /// </summary>
        private DeterministicRandom _random = new DeterministicRandom(6840123409045651457ul);
        /// <summary>
        /// Starts at -1, so the first checkpoint node the car reports, unless it is also -1, clears
        /// the missed flags.
        /// </summary>
        private int _lastCheckpointNode = -1;

        public ClassicAi(ClientSidePlayer player, string aiId, BaseClientGamemode gamemode)
            : base(player, aiId, gamemode)
        {
        }

        /// <summary>
        /// One tick of driving. Controls are rebuilt from scratch, and steps later in the method
        /// override keys pressed by earlier ones.
        /// </summary>
        public override void RunAi()
        {
            var car = Car;
            // No car yet, so there is nothing to drive.
            if (car is null)
            {
                return;
            }

            // All keys are released before any early return, so a wasted car or an empty path
            // leaves nothing pressed, and the later steps only need to press keys.
            var control = car.Control;
            control.Up = false;
            control.Down = false;
            control.Left = false;
            control.Right = false;
            control.Handb = false;

            if (car.Wasted)
            {
                return;
            }

            // The driver re-plans itself on its own schedule.
            _thirdCall = ++_tickCounter >= 3;
            // The counter resets on the same call, and FixCooldown drops only here, so a cooldown
            // of 120 lasts 360 calls.
            if (_thirdCall)
            {
                _tickCounter = 0;
                if (_driver.FixCooldown > 0)
                {
                    _driver.FixCooldown--;
                }
            }

            // Reading Path may rebuild it and reset the driver's path state when the stage has
            // changed.
            TrackPath path = Path;
            // An empty path gives no points to aim at, so the car coasts with all keys released.
            if (path.Count == 0)
            {
                return;
            }

            CarPhysics physics = car.CarPhysics;
            // Placements feed Rank, which ConsiderAttacking reads during rethinks.
            if (_thirdCall)
            {
                RankCars();
            }

            // Reaching a new checkpoint node clears both missed flags, so checkpoint clamping and
            // fix detours apply again.
            if (car.LastCheckpointNode != _lastCheckpointNode)
            {
                _lastCheckpointNode = car.LastCheckpointNode;
                _driver.IgnoreMissed = false;
                _driver.Missed = false;
            }

            if (physics.Mtouch)
            {
                _settled = true;
            }

            // A driver that grounds by wheels needs Wtouch. Otherwise Mtouch counts, and so does
            // any call before the first Mtouch; for example GroundByWheels false, Mtouch false and
            // _settled false still gives true.
            bool grounded = _driver.GroundByWheels ? physics.Wtouch : physics.Mtouch || !_settled;

            // Must run before the choosers below, which read the PathIndex, Point and Missed it
            // updates.
            TrackPathPoint(car, path);

            // In the air the stuck sampler is reset, the stunt routine runs, and the gas is never
            // pressed by the ground code.
            if (!grounded)
            {
                TrackStuck(car, physics, false);
                FlyStunts(car);
                return;
            }

            // Touching down rearms the stunt state machine, so the next time the car is airborne
            // TakeOff is evaluated first.
            if (_driver.StuntPhase != StuntPhase.TakeOff)
            {
                _driver.StuntPhase = StuntPhase.TakeOff;
            }

            if (physics.Mtouch)
            {
                // An unstick manoeuvre in progress takes over the whole tick; the stuck sampler
                // does not run while it lasts.
                if (_driver.UnstickTicks > 0)
                {
                    DriveUnstuck(car);
                    return;
                }
                // TicksSinceRethink only grows on every third call, so a RethinkAfter of 10 needs
                // 11 increments, about 33 calls.
                if (_driver.TicksSinceRethink > _driver.RethinkAfter)
                {
                    Rethink(car);
                }
                else if (_thirdCall)
                {
                    _driver.TicksSinceRethink++;
                }
                // TrackStuck may start a manoeuvre on this very call, so it is checked again and
                // acted on at once.
                TrackStuck(car, physics, true);
                if (_driver.UnstickTicks > 0)
                {
                    DriveUnstuck(car);
                    return;
                }
            }

            // A driver heading for or closing in on a fix hoop drops any ram in progress.
            if (_driver.Fixing is FixStage.Going or FixStage.CloseIn)
            {
                _driver.AttackTicks = 0;
            }

            // Cleared each tick; ChoosePathPoint and HeadForFix set it again when the chosen point
            // is a fix target, and AimAtPathPoint reads it.
            _driver.TargetsFix = false;
            int point = _driver.Point;

            if (_driver.AttackTicks == 0)
            {
                // Order matters: the lane choice comes first, HeadForFix may replace it with a
                // hoop approach, and only the final point is stored and aimed at.
                point = ChoosePathPoint(car, point);
                point = HeadForFix(car, point);
                _driver.Point = point;
                AimAtPathPoint(car, point);
            }
            else
            {
                ChaseTarget(car);
            }

            // Gas is pressed before steering so SteerToAim can release it in sharp turns, and wall
            // handling runs last so its keys win.
            control.Up = true;
            SteerToAim(car);
            BounceOffWalls(car);
        }

        /// <summary>
        /// Lazily builds the path for the current stage and, on a stage change, resets every
        /// DriverState field that refers to path indices or past samples.
        /// </summary>
        private TrackPath Path
        {
            get
            {
                BackendStage stage = CurrentStage;
                if (_path is null || !ReferenceEquals(_pathStage, stage))
                {
                    _path = new TrackPath(stage);
                    _pathStage = stage;
                    // -1 is out of range, which makes TrackPathPoint do a full nearest-point
                    // search on the next tick.
                    _driver.PathIndex = -1;
                    _driver.Point = 0;
                    _driver.Missed = false;
                    _driver.UnstickTicks = 0;
                    _driver.StuckTicks = 0;
                    _driver.SampleTicks = 0;
                    _driver.LastSampleX = Fixed64.Zero;
                    _driver.LastSampleZ = Fixed64.Zero;
                    _driver.LastHeading = Fixed64.Zero;
                    _driver.WasInFixBlock = false;
                    _driver.FixCooldown = 0;
                    _driver.FixDirection = 1;
                    _driver.FixLaneActive = false;
                }
                return _path;
            }
        }

        /// <summary>
        /// One random draw; every call advances the shared generator.
        /// </summary>
        private Fixed64 Sim() => _random.NextFixed6401();

        /// <summary>
        /// Divides each difference by 10 before squaring, so the result is one hundredth of the
        /// true squared distance; dx 300 and dz 400 give 30² + 40² = 2500 where the true value is
        /// 250000. All squared thresholds here are in these units.
        /// </summary>
        private static Fixed64 DistanceSquared10(Fixed64 x1, Fixed64 z1, Fixed64 x2, Fixed64 z2)
        {
            Fixed64 dx = ((x1 - x2) / new Fixed64(10));
            Fixed64 dz = ((z1 - z2) / new Fixed64(10));
            return dx * dx + dz * dz;
        }

        /// <summary>
        /// One tenth of the true distance: a raw distance of 500 returns 50.
        /// </summary>
        private static Fixed64 Distance10(Fixed64 x1, Fixed64 z1, Fixed64 x2, Fixed64 z2)
            => FixedMath.Sqrt(DistanceSquared10(x1, z1, x2, z2));

        /// <summary>The direction the car is pointing, 0 along +X, in degrees.</summary>
        private static Fixed64 Heading(BackendCar car)
        {
            // Zyinv turns the reported angle by half a turn before normalising.
            var degrees = car.Rotation.Xz.Degrees;
            if (car.Control.Zyinv)
            {
                degrees += new Fixed64(180);
            }
            return Normalize(degrees);
        }

        /// <summary>
        /// Wraps an angle into the range -180 to 180 by whole turns; 370 becomes 10 and -190
        /// becomes 170, while exactly 180 and -180 are left as they are.
        /// </summary>
        private static Fixed64 Normalize(Fixed64 degrees)
        {
            while (degrees < new Fixed64(-180))
            {
                degrees += new Fixed64(360);
            }
            while (degrees > new Fixed64(180))
            {
                degrees -= new Fixed64(360);
            }
            return degrees;
        }

        /// <summary>
        /// atan2 of dz over dx, converted to degrees: +X gives 0, +Z gives 90.
        /// </summary>
        private static Fixed64 Direction(Fixed64 dx, Fixed64 dz)
            => FixedMath.Atan2(dz, dx) * (new Fixed64(180) / FixedMath.PI);

        /// <summary>
        /// Shifts the world direction by 90 degrees and floors it to whole degrees, so a target
        /// straight along +Z gives 0. The result is not normalised; callers normalise differences.
        /// </summary>
        private static int HeadingTo(BackendCar car, Fixed64 x, Fixed64 z)
            => (int)FixedMath.Floor(Direction(x - car.Position.X, z - car.Position.Z) - new Fixed64(90));

        /// <summary>
        /// The first player that is neither a bot nor fake and has a car. With none, the driver's
        /// own car comes back, which no other car can equal in ConsiderAttacking and which ties
        /// with itself in ChooseLandingCare.
        /// </summary>
        private BackendCar RivalCar(BackendCar car)
        {
            for (int i = 0; i < Players.Count; i++)
            {
                var who = Players[i];
                if (who.Info.IsBot || who.IsFake)
                {
                    continue;
                }

                BackendCar rival = who.Car;
                if (rival is not null)
                {
                    return rival;
                }
            }
            return car;
        }

        /// <summary>
        /// Finds the first car whose Im matches; null means the attacked car is gone, and
        /// ChaseTarget then ends the attack.
        /// </summary>
        private BackendCar CarAt(int im)
        {
            for (int i = 0; i < Players.Count; i++)
            {
                BackendCar other = Players[i].Car;
                if (other is not null && other.CarPhysics.Im == im)
                {
                    return other;
                }
            }
            return null;
        }

        /// <summary>
        /// Counts only players that currently have a car; Rank divides by this count minus one.
        /// </summary>
        private int RacersWithCars()
        {
            int ret = 0;
            for (int i = 0; i < Players.Count; i++)
            {
                if (Players[i].Car is not null)
                {
                    ret++;
                }
            }
            return ret;
        }

        /// <summary>
        /// Where is the car on the racing line? The driver searches near its
        /// last point and falls back to a full search when far off the line,
        /// marks the next checkpoint as missed once the car has passed it, and
        /// follows the fix loop while it is fixing.
        /// </summary>
        private void TrackPathPoint(BackendCar car, TrackPath path)
        {
            // Reads the index from the previous tick, before it is updated below.
            bool fixing = _driver.Fixing != FixStage.NotFixing && path.InFixBlock(_driver.PathIndex);
            // An index of -1 after a path reset, or any stale index, falls back to a search over
            // the whole path.
            if (_driver.PathIndex < 0 || _driver.PathIndex >= path.Count)
            {
                _driver.PathIndex = path.NearestAnywhere(car);
            }
            else
            {
                int nearest = path.NearestInWindow(car, _driver.PathIndex, PathWindow);
                // On the fix loop, the windowed result is ignored: the driver stays on its index
                // until within 3000 raw units of it, then steps one point in FixDirection. Within
                // that radius the loop index advances every tick.
                if (fixing)
                {
                    nearest = DistanceSquared10(car.Position.X, car.Position.Z, path.X(_driver.PathIndex), path.Z(_driver.PathIndex)) > new Fixed64(FixLaneCaptureSquared)
                        ? _driver.PathIndex : path.Step(_driver.PathIndex, _driver.FixDirection);
                }

                Fixed64 distance = DistanceSquared10(car.Position.X, car.Position.Z, path.X(nearest), path.Z(nearest));
                // A window result more than 5000 raw units away triggers a full search, except
                // while on the fix loop.
                _driver.PathIndex = fixing || distance <= new Fixed64(FarFromPathSquared) ? nearest : path.NearestAnywhere(car);
            }

            // Marks the checkpoint as missed when ForwardDistance counts the car's point 1 to
            // margin points past the checkpoint's point. The margin is a quarter of the path
            // clamped to 1..3: 8 points give 2, 40 give 3, 3 give 1. Being exactly on it does not
            // count.
            if (path.CheckpointCount > 0 && !_driver.Missed)
            {
                int checkpoint = path.CheckpointPath(car.CurrentCheckpoint % path.CheckpointCount);
                int ahead = path.ForwardDistance(checkpoint, _driver.PathIndex);
                int margin = Math.Max(1, Math.Min(3, path.Count / 4));
                if (ahead > 0 && ahead <= margin)
                {
                    _driver.Missed = true;
                }
            }

            // Stop fixing once the car has left the fix block.
            bool fixingNow = _driver.Fixing != FixStage.NotFixing && path.InFixBlock(_driver.PathIndex);
            // Leaving the fix block ends fixing and starts a cooldown of 120 third-call ticks,
            // which ChooseWhetherToFix respects before fixing again.
            if (_driver.WasInFixBlock && !fixingNow)
            {
                _driver.Fixing = FixStage.NotFixing;
                _driver.FixCooldown = 120;
                _driver.FixDirection = 1;
                _driver.FixLaneActive = false;
            }
            // Remembered so that leaving is detected only on the tick after the driver was inside
            // the block while fixing.
            _driver.WasInFixBlock = fixingNow;

            // The next point is one step along the fix loop in FixDirection while fixing,
            // otherwise the next normal point.
            _driver.Point = fixingNow
                ? path.Step(_driver.PathIndex, _driver.FixDirection)
                : path.AdvanceNormal(_driver.PathIndex, 1);
        }

        /// <summary>
        /// Don't aim past the next checkpoint. Until the car has missed it, the
        /// point it aims at never goes beyond the checkpoint's spline point.
        /// </summary>
        private int ClampToCheckpoint(BackendCar car, int point)
        {
            TrackPath path = Path;
            if (_driver.Missed || path.CheckpointCount == 0)
            {
                return point;
            }

            int checkpoint = path.CheckpointPath(car.CurrentCheckpoint % path.CheckpointCount);
            // Example: PathIndex 10, point 14, checkpoint at 12: 4 points ahead is farther than 2,
            // so the checkpoint point 12 is returned.
            if (path.ForwardDistance(_driver.PathIndex, point) <= path.ForwardDistance(_driver.PathIndex, checkpoint))
            {
                return point;
            }
            return checkpoint;
        }

        /// <summary>
        /// Steer at a point ahead of the car. When the car is already close to
        /// it, the driver looks one point further along the line.
        /// </summary>
        private void AimAtPathPoint(BackendCar car, int point)
        {
            TrackPath path = Path;
            if (path.Count == 0)
            {
                return;
            }
            // An invalid point falls back to the car's own path index.
            if (point < 0 || point >= path.Count)
            {
                point = _driver.PathIndex;
            }

            Fixed64 speed = FixedMath.Abs(car.CarPhysics.Speed);
            // The look-ahead radius grows with speed: at speed 100 it is 1200 + 600 = 1800 raw
            // units, or 180² = 32400 in tenth units. Inside that radius the driver aims one point
            // further.
            Fixed64 seek = new Fixed64(1200) + speed * new Fixed64(6);
            Fixed64 seekSquared = seek / new Fixed64(10) * (seek / new Fixed64(10));
            // Skipping ahead is off after a missed checkpoint, while aiming at a fix target, on a
            // point whose Typ is above zero, and on a one-point path.
            if (!_driver.Missed && !_driver.TargetsFix
                && path.Typ(point) <= 0 && path.Count > 1
                && DistanceSquared10(car.Position.X, car.Position.Z, path.X(point), path.Z(point)) < seekSquared)
            {
                point = path.Advance(point, 1);
            }

            // Stored as whole degrees; SteerToAim, BounceOffWalls and TrackStuck compare the car's
            // heading against it.
            _driver.AimHeading = new Fixed64(HeadingTo(car, path.X(point), path.Z(point)));
        }

        /// <summary>
        /// A driver stuck in one place will never win. Watch where the car goes:
        /// if it sits still for too long while still driving, it needs help.
        /// </summary>
        private void TrackStuck(BackendCar car, CarPhysics physics, bool grounded)
        {
            // In the air or when wasted, counters are zeroed and the reference position is moved
            // to the car, so sampling restarts from the touchdown spot.
            if (!grounded || physics.Wasted)
            {
                _driver.SampleTicks = 0;
                _driver.StuckTicks = 0;
                _driver.LastSampleX = car.Position.X;
                _driver.LastSampleZ = car.Position.Z;
                return;
            }

            // Only every 15th grounded call compares positions.
            if (++_driver.SampleTicks < StuckSampleTicks)
            {
                return;
            }
            _driver.SampleTicks = 0;

            Fixed64 movement = DistanceSquared10(car.Position.X, car.Position.Z, _driver.LastSampleX, _driver.LastSampleZ);
            _driver.LastSampleX = car.Position.X;
            _driver.LastSampleZ = car.Position.Z;
            Fixed64 heading = Heading(car);
            // Heading change since the last sample, normalised so a turn across 180 degrees counts
            // as small; more than 8 degrees counts as progress.
            Fixed64 headed = FixedMath.Abs(Normalize(heading - _driver.LastHeading));
            _driver.LastHeading = heading;

            // A car that has moved or turned enough since the last sample is
            // not stuck.
            if (movement >= new Fixed64(StuckMoveSquared) || headed > new Fixed64(8))
            {
                _driver.StuckTicks = 0;
                // Eight good samples in a row forgive earlier recovery attempts, so the next
                // manoeuvre starts at the base length again.
                if (++_driver.GoodSamples >= 8)
                {
                    _driver.GoodSamples = 0;
                    _driver.RecoveryAttempts = 0;
                }
                return;
            }

            _driver.GoodSamples = 0;
            // Any good sample resets the streak; four still samples in a row are needed.
            if (++_driver.StuckTicks < StuckSamplesToUnstick)
            {
                return;
            }

            _driver.StuckTicks = 0;
            // Each repeat lasts longer: attempt 0 gives 40 ticks, 1 gives 60, 4 or more hit the
            // cap of 120.
            _driver.UnstickTicks = UnstickTicks + _driver.RecoveryAttempts * 20;
            if (_driver.UnstickTicks > 120)
            {
                _driver.UnstickTicks = 120;
            }

            // Back away while turning. If it keeps going nowhere, the next
            // attempt lasts longer and, when the car points roughly at its aim,
            // turns the other way.
            Fixed64 gap = Normalize(Heading(car) - _driver.AimHeading);
            // With the aim more than 20 degrees off, steer the side SteerToAim would use, left for
            // a negative gap. Otherwise alternate by attempt: even attempts go left, odd ones
            // right.
            _driver.UnstickLeft = FixedMath.Abs(gap) > new Fixed64(20) ? gap < Fixed64.Zero : _driver.RecoveryAttempts % 2 == 0;
            _driver.RecoveryAttempts++;
        }

        /// <summary>
        /// Reverses with one steering key held for the manoeuvre's length; when it ends, the
        /// still-sample streak is cleared so detection starts over.
        /// </summary>
        private void DriveUnstuck(BackendCar car)
        {
            var control = car.Control;
            control.Down = true;
            control.Up = false;
            if (_driver.UnstickLeft)
            {
                control.Left = true;
            }
            else
            {
                control.Right = true;
            }
            if (--_driver.UnstickTicks <= 0)
            {
                _driver.UnstickTicks = 0;
                _driver.StuckTicks = 0;
            }
        }

        /// <summary>
        /// Turn toward the aim direction unless the car is within the steering
        /// tolerance. Sharp turns at speed are taken the way the driver's turn
        /// style says.
        /// </summary>
        private void SteerToAim(BackendCar car)
        {
            var control = car.Control;
            var physics = car.CarPhysics;
            // Negative gap means the aim is to the left, matching the key pressed below.
            Fixed64 gap = Normalize(Heading(car) - _driver.AimHeading);
            // Touching a wall drops the steering tolerance.
            if (control.Wall != -1 && _driver.SteerFreeze == 0)
            {
                _driver.SteerTolerance = Fixed64.Zero;
            }
            Fixed64 absolute = FixedMath.Abs(gap);
            // While SteerFreeze is non-zero, BounceOffWalls owns the steering and this method
            // presses nothing.
            if (_driver.SteerFreeze != 0 || absolute < _driver.SteerTolerance)
            {
                return;
            }

            if (gap < Fixed64.Zero)
            {
                control.Left = true;
                _driver.LastTurnedLeft = true;
            }
            else
            {
                control.Right = true;
                _driver.LastTurnedLeft = false;
            }

            // Sharp-turn handling applies only above 50 degrees off the aim and above the car's
            // Swits.X speed. Plus adds the brake only beyond 80 degrees, HandBrake holds the
            // handbrake, and any other style only affects the gas.
            if (absolute > new Fixed64(ShortcutMinSave) && physics.Speed > physics.Stat.Swits.X && _driver.SharpTurn != SharpTurn.None)
            {
                switch (_driver.SharpTurn)
                {
                    case SharpTurn.Plus:
                        if (absolute > new Fixed64(80))
                        {
                            control.Down = true;
                        }
                        break;
                    case SharpTurn.HandBrake:
                        control.Handb = true;
                        break;
                }

                // Unless GasInTurns is set, the gas pressed in RunAi is released for the sharp
                // turn.
                if (!_driver.GasInTurns)
                {
                    control.Up = false;
                }
            }
        }

        /// <summary>
        /// Hit a wall, turn away.
        /// </summary>
        private void BounceOffWalls(BackendCar car)
        {
            var control = car.Control;
            // A Wall of -1 is treated as no contact; the freeze then drains by one per tick, so
            // steering resumes at most 3 ticks after leaving the wall.
            if (control.Wall == -1)
            {
                if (_driver.SteerFreeze != 0)
                {
                    _driver.SteerFreeze--;
                }
                return;
            }

            Fixed64 gap = Normalize(Heading(car) - _driver.AimHeading);
            // Beyond the tolerance, steer toward the aim and clear the opposite key that
            // SteerToAim may have pressed; within it, keep turning the same way as last time to
            // swing away.
            if (FixedMath.Abs(gap) > _driver.SteerTolerance)
            {
                if (gap < Fixed64.Zero)
                {
                    control.Left = true;
                    control.Right = false;
                    _driver.LastTurnedLeft = true;
                }
                else
                {
                    control.Right = true;
                    control.Left = false;
                    _driver.LastTurnedLeft = false;
                }
            }
            else if (_driver.LastTurnedLeft)
            {
                control.Left = true;
            }
            else
            {
                control.Right = true;
            }

            // Each contact tick raises the freeze, capped at 3.
            _driver.SteerFreeze++;
            if (_driver.SteerFreeze > 3)
            {
                _driver.SteerFreeze = 3;
            }
        }

        /// <summary>
        /// The air half of the driver: takeoff, flight, and landing. The landing
        /// half steers the car flat by pressing the controls in the right order.
        /// </summary>
        private void FlyStunts(BackendCar car)
        {
            // NotHere has no case, so after a takeoff without a stunt the car flies with all keys
            // released until it grounds.
            switch (_driver.StuntPhase)
            {
                case StuntPhase.TakeOff:
                    TakeOff(car);
                    break;
                case StuntPhase.InAir:
                    FlyAndWaitForLanding(car);
                    break;
                case StuntPhase.Lands:
                    Land(car);
                    break;
            }
        }

        private void TakeOff(BackendCar car)
        {
            CarPhysics physics = car.CarPhysics;
            // Lift scales the wheels' upward speed by height above ground: velocity Y -20 at
            // height 35 gives 20 × 40 / 40 = 20.
            Fixed64 height = World.Ground - car.Position.Y;
            Fixed64 lift = -physics.SummedWheelVelocity.Y * (height + 5) / 40;
            // The driver only pulls stunts when the jump is tall enough and it
            // is feeling adventurous enough.
            if (lift > new Fixed64(7) && Sim() > _driver.StuntCaution / 3)
            {
                _driver.TakeoffXy = physics.Pxy;
                _driver.TakeoffZy = physics.Pzy;
                _driver.AirTicks = 0;
                _driver.Flip = 0;
                _driver.Roll = 0;
                _driver.FlipReverses = false;
                _driver.RollReverses = false;
                _driver.StuntPhase = StuntPhase.InAir;
                // The handbrake is held from the moment of takeoff, and FlyAndWaitForLanding keeps
                // holding it.
                car.Control.Handb = true;
                ChooseFlipsAndRolls(lift);
            }
            else
            {
                _driver.StuntPhase = StuntPhase.NotHere;
            }

            // HasTakenOff is set on every takeoff, stunt or not; ConsiderAttacking requires it.
            _driver.HasTakenOff = true;
            // A car jumping while closing in on a hoop switches to Jumped, which lets HeadForFix
            // ignore missed checkpoints, and the next rethink is delayed by 30 more third-call
            // ticks.
            if (_driver.Fixing == FixStage.CloseIn)
            {
                _driver.Fixing = FixStage.Jumped;
                _driver.RethinkAfter += 30;
            }
        }

        private void ChooseFlipsAndRolls(Fixed64 lift)
        {
            // A low hop gets a backward flip right away; higher jumps get a
            // random flip or roll, sometimes both.
            if (lift < new Fixed64(16))
            {
                _driver.Flip = -1;
                _driver.FlipAfter = 0;
                _driver.FlipReverses = false;
                return;
            }

            // Two draws decide whether a flip or a roll comes first; the first stunt's delay is 10
            // × draw × caution, so a negative caution gives a negative delay and it starts at
            // once.
            if (Sim() > Sim())
            {
                _driver.Flip = Sim() > Sim() ? -1 : 1;
                _driver.FlipAfter = (int)FixedMath.Floor(new Fixed64(10) * Sim() * _driver.StuntCaution);
                if (Sim() > new Fixed64(0.85f))
                {
                    _driver.FlipReverses = true;
                }

                // The second axis is added only when a draw beats caution plus 0.3, with a delay
                // of up to 30 × draw ticks.
                if (Sim() > _driver.StuntCaution + new Fixed64(0.3f))
                {
                    _driver.Roll = Sim() > Sim() ? -1 : 1;
                    _driver.RollAfter = (int)FixedMath.Floor(new Fixed64(30) * Sim());
                    if (Sim() > new Fixed64(0.75f))
                    {
                        _driver.RollReverses = true;
                    }
                }
            }
            else
            {
                _driver.Roll = Sim() > Sim() ? -1 : 1;
                _driver.RollAfter = (int)FixedMath.Floor(new Fixed64(10) * Sim() * _driver.StuntCaution);
                if (Sim() > new Fixed64(0.75f))
                {
                    _driver.RollReverses = true;
                }

                if (Sim() > _driver.StuntCaution + new Fixed64(0.3f))
                {
                    _driver.Flip = Sim() > Sim() ? -1 : 1;
                    _driver.FlipAfter = (int)FixedMath.Floor(new Fixed64(30) * Sim());
                    if (Sim() > new Fixed64(0.85f))
                    {
                        _driver.FlipReverses = true;
                    }
                }
            }
        }

        private void FlyAndWaitForLanding(BackendCar car)
        {
            CarPhysics physics = car.CarPhysics;
            var control = car.Control;
            _driver.AirTicks++;
            control.Handb = true;

            // A roll runs once AirTicks passes RollAfter, holding Left for -1 and Right otherwise;
            // a reversing roll flips direction once, when Pxy has moved more than 180 from
            // takeoff.
            if (_driver.Roll != 0 && _driver.AirTicks > _driver.RollAfter)
            {
                if (_driver.RollReverses && FixedMath.Abs(physics.Pxy - _driver.TakeoffXy) > new Fixed64(180))
                {
                    _driver.Roll = -_driver.Roll;
                    _driver.RollReverses = false;
                }
                control.Handb = true;
                if (_driver.Roll == -1)
                {
                    control.Left = true;
                }
                else
                {
                    control.Right = true;
                }
            }

            // A flip holds Down for -1 and Up for 1 after FlipAfter, with the same one-time
            // reversal on Pzy.
            if (_driver.Flip != 0 && _driver.AirTicks > _driver.FlipAfter)
            {
                if (_driver.FlipReverses && FixedMath.Abs(physics.Pzy - _driver.TakeoffZy) > new Fixed64(180))
                {
                    _driver.Flip = -_driver.Flip;
                    _driver.FlipReverses = false;
                }
                control.Handb = true;
                if (_driver.Flip == -1)
                {
                    control.Down = true;
                }
                else
                {
                    control.Up = true;
                }
            }

            Fixed64 height = World.Ground - car.Position.Y;
            // Landing starts once vy × 100 / (height + 5) exceeds LandingMargin; with margin 10
            // and vy 3, height 25 gives 300 / 30 = 10 and keeps flying, height 15 gives 15 and
            // lands.
            if (physics.SummedWheelVelocity.Y * new Fixed64(100) / (height + 5) <= _driver.LandingMargin)
            {
                return;
            }

            // Every landing flag is cleared so the Land state machine starts at step 0.
            _driver.PressedUp = false;
            _driver.PressedDown = false;
            _driver.PressedLeft = false;
            _driver.PressedRight = false;
            _driver.RollSettled = false;
            _driver.PitchSettled = false;
            _driver.StraightenPitch = false;
            _driver.StraightenRoll = false;
            _driver.StuntPhase = StuntPhase.Lands;
            _driver.LandingStep = 0;
        }

        /// <summary>
        /// Step 0 decides which axes need straightening, step 1 waits for wheel contact, and step 2
        /// handles a bounce after contact. Step 3 is final. The straighten routines run on every
        /// tick whatever the step.
        /// </summary>
        private void Land(BackendCar car)
        {
            CarPhysics physics = car.CarPhysics;

            if (_driver.LandingStep == 0)
            {
                // Any non-zero pitch component marks pitch for straightening, and any non-zero
                // roll component marks roll.
                if (physics.UpComponent != Fixed64.Zero || physics.DownComponent != Fixed64.Zero)
                {
                    _driver.StraightenPitch = true;
                }
                if (physics.LeftComponent != Fixed64.Zero || physics.RightComponent != Fixed64.Zero)
                {
                    _driver.StraightenRoll = true;
                }
                _driver.LandingStep = 1;
            }

            if (physics.Wtouch)
            {
                if (_driver.LandingStep == 1)
                {
                    _driver.LandingStep = 2;
                }
            }
            else if (_driver.LandingStep == 2)
            {
                // On a bad landing the driver may swap which axis it
                // straightens.
                if (physics.BadLanding && Sim() > _driver.LandingSloppiness)
                {
                    bool swap = _driver.StraightenPitch;
                    _driver.StraightenPitch = _driver.StraightenRoll;
                    _driver.StraightenRoll = swap;
                }
                _driver.LandingStep = 3;
            }

            if (_driver.StraightenPitch)
            {
                StraightenPitch(car);
            }
            if (_driver.StraightenRoll)
            {
                StraightenRoll(car);
            }
        }

        private void StraightenPitch(BackendCar car)
        {
            CarPhysics physics = car.CarPhysics;
            var control = car.Control;
            // Pitch error from level: Pzy 30 gives |90 - 30| = 60, below 90, so corrections press
            // Up; Pzy -60 gives 150, so they press Down.
            Fixed64 angle = FixedMath.Abs(Normalize(-physics.Pzy + new Fixed64(90)));
            // Pitch counts as settled once a pitch key has been recorded and the left and right
            // components differ by less than 5.
            if (FixedMath.Abs(physics.LeftComponent - physics.RightComponent) < new Fixed64(5))
            {
                if (_driver.PressedDown || _driver.PressedUp)
                {
                    _driver.PitchSettled = true;
                }
            }

            // On a bad landing the key matching the larger component is pressed until recorded or
            // settled, then corrections follow the angle. On a good landing, a settled driver
            // corrects only if it lands perfectly and the angle is more than 30 from 90; an
            // unsettled one presses the opposite key when a draw beats LandingSloppiness.
            if (physics.DownComponent > physics.UpComponent)
            {
                if (physics.BadLanding)
                {
                    if (_driver.PitchSettled)
                    {
                        if (angle < new Fixed64(90))
                        {
                            control.Up = true;
                        }
                        else
                        {
                            control.Down = true;
                        }
                    }
                    else if (!_driver.PressedDown)
                    {
                        control.Down = true;
                    }
                }
                else
                {
                    if (_driver.PitchSettled)
                    {
                        if (_driver.LandsPerfectly && FixedMath.Abs(angle - new Fixed64(90)) > new Fixed64(30))
                        {
                            if (angle < new Fixed64(90))
                            {
                                control.Up = true;
                            }
                            else
                            {
                                control.Down = true;
                            }
                        }
                    }
                    else if (Sim() > _driver.LandingSloppiness)
                    {
                        control.Up = true;
                    }
                    _driver.PressedDown = true;
                }
            }
            else if (physics.BadLanding)
            {
                if (_driver.PitchSettled)
                {
                    if (angle < new Fixed64(90))
                    {
                        control.Up = true;
                    }
                    else
                    {
                        control.Down = true;
                    }
                }
                else if (!_driver.PressedUp)
                {
                    control.Up = true;
                }
            }
            else
            {
                if (_driver.PitchSettled)
                {
                    if (_driver.LandsPerfectly && FixedMath.Abs(angle - new Fixed64(90)) > new Fixed64(30))
                    {
                        if (angle < new Fixed64(90))
                        {
                            control.Up = true;
                        }
                        else
                        {
                            control.Down = true;
                        }
                    }
                }
                else if (Sim() > _driver.LandingSloppiness)
                {
                    control.Down = true;
                }
                _driver.PressedUp = true;
            }
        }

        private void StraightenRoll(BackendCar car)
        {
            CarPhysics physics = car.CarPhysics;
            var control = car.Control;
            // Roll error from level, turned by half a turn under Zyinv: Pxy 20 gives 110, above
            // 90, so corrections press Left; Pxy -40 gives 50 and presses Right.
            Fixed64 angle = physics.Pxy + new Fixed64(90);
            if (car.Control.Zyinv)
            {
                angle += new Fixed64(180);
            }
            angle = FixedMath.Abs(Normalize(angle));

            // Roll counts as settled with a tolerance of 10, looser than pitch's 5, once a roll
            // key has been recorded.
            if (FixedMath.Abs(physics.LeftComponent - physics.RightComponent) < new Fixed64(10))
            {
                if (_driver.PressedLeft || _driver.PressedRight)
                {
                    _driver.RollSettled = true;
                }
            }

            // Mirrors StraightenPitch with Left and Right: the larger of the left and right
            // components picks the branch, bad landings press that side until recorded, and good
            // landings optionally press the other side.
            if (physics.LeftComponent > physics.RightComponent)
            {
                if (physics.BadLanding)
                {
                    if (_driver.RollSettled)
                    {
                        if (angle > new Fixed64(90))
                        {
                            control.Left = true;
                        }
                        else
                        {
                            control.Right = true;
                        }
                    }
                    else if (!_driver.PressedLeft)
                    {
                        control.Left = true;
                    }
                }
                else
                {
                    if (_driver.RollSettled)
                    {
                        if (_driver.LandsPerfectly && FixedMath.Abs(angle - new Fixed64(90)) > new Fixed64(30))
                        {
                            if (angle > new Fixed64(90))
                            {
                                control.Left = true;
                            }
                            else
                            {
                                control.Right = true;
                            }
                        }
                    }
                    else if (Sim() > _driver.LandingSloppiness)
                    {
                        control.Right = true;
                    }
                    _driver.PressedLeft = true;
                }
            }
            else if (physics.BadLanding)
            {
                if (_driver.RollSettled)
                {
                    if (angle > new Fixed64(90))
                    {
                        control.Left = true;
                    }
                    else
                    {
                        control.Right = true;
                    }
                }
                else if (!_driver.PressedRight)
                {
                    control.Right = true;
                }
            }
            else
            {
                if (_driver.RollSettled)
                {
                    if (_driver.LandsPerfectly && FixedMath.Abs(angle - new Fixed64(90)) > new Fixed64(30))
                    {
                        if (angle > new Fixed64(90))
                        {
                            control.Left = true;
                        }
                        else
                        {
                            control.Right = true;
                        }
                    }
                }
                else if (Sim() > _driver.LandingSloppiness)
                {
                    control.Left = true;
                }
                _driver.PressedRight = true;
            }
        }

        // --- decisions -------------------------------------------------------

        /// <summary>
        /// Re-plan everything from the current state: ramps, turn style,
        /// landings, stunts, attacks and fixing.
        /// </summary>
        private void Rethink(BackendCar car)
        {
            ChooseRamps(car);
            ChooseTurnStyle();
            ChooseLandingCare(car);
            ChooseStuntCaution(car);
            ChooseLandingHabits(car);
            ChooseWhomToAttack(car);
            ChooseWhetherToFix(car);
            _driver.SteerTolerance = new Fixed64(4);
            _driver.TicksSinceRethink = 0;
            // The next rethink comes after floor(20 × draw) more third-call ticks, plus one.
            _driver.RethinkAfter = (int)FixedMath.Floor(new Fixed64(20) * Sim());
        }

        /// <summary>
        /// Pick the spline point to steer at. Normally that is the lane, but
        /// inside a fix block the driver follows the fix loop.
        /// </summary>
        private int ChoosePathPoint(BackendCar car, int point)
        {
            TrackPath path = Path;
            // Inside the fix block while fixing, the fix loop wins: ramps are taken and the point
            // uses the same 3000-unit capture rule as TrackPathPoint.
            if (_driver.Fixing != FixStage.NotFixing && path.InFixBlock(_driver.PathIndex))
            {
                _driver.TargetsFix = true;
                _driver.RampChoice = Ramps.Take;
                return DistanceSquared10(car.Position.X, car.Position.Z, path.X(_driver.PathIndex), path.Z(_driver.PathIndex)) > new Fixed64(FixLaneCaptureSquared)
                    ? _driver.PathIndex : path.Step(_driver.PathIndex, _driver.FixDirection);
            }
            if (_driver.Missed)
            {
                // After a missed checkpoint the driver aims straight at that checkpoint's point,
                // skipping ramps and shortcuts.
                return path.CheckpointCount > 0 ? path.CheckpointPath(car.CurrentCheckpoint % path.CheckpointCount) : point;
            }

            point = TakeOrAvoidRamps(car, point);
            // Ramp choice comes before the checkpoint clamp, so a ramp past the checkpoint is cut
            // back; TryShortcut checks the checkpoint itself.
            point = ClampToCheckpoint(car, point);
            return TryShortcut(car, point);
        }

        /// <summary>
        /// Used as 50 tenth-units (500 raw) of saved distance in ShortcutClear, as 50 degrees in
        /// SteerToAim, as a 50 percent damage line and as a power line of 50.
        /// </summary>
        private const int ShortcutMinSave = 50;
        /// <summary>
        /// Corridor half-width in thousandths of a unit, 1200 raw units; its square, 1.44, is
        /// compared in ShortcutClear.
        /// </summary>
        private static readonly Fixed64 ShortcutCorridor = new Fixed64(1.2f);
        private static readonly Fixed64 PowerNeededToAttack = new Fixed64(60);

        /// <summary>
        /// Cut a bend by aiming two or three points ahead, unless the car has
        /// missed a checkpoint, is fixing, is half wrecked, or the cut would
        /// pass the next checkpoint, a ramp or a fix block.
        /// </summary>
        private int TryShortcut(BackendCar car, int point)
        {
            TrackPath path = Path;
            // No cutting on a point whose Typ is above zero, or when damage points exceed half of
            // Maxmag.
            if (_driver.Missed || _driver.Fixing != FixStage.NotFixing || path.Typ(point) > 0
                || car.CarPhysics.DamagePoints * 2 > car.CarPhysics.Stat.Maxmag)
            {
                return point;
            }

            int nearest = _driver.PathIndex;
            int toCheckpoint = path.CheckpointCount > 0
                ? path.ForwardDistance(nearest, path.CheckpointPath(car.CurrentCheckpoint % path.CheckpointCount))
                : int.MaxValue;
            // Tries the longer cut first. A skip that reaches the checkpoint is dropped: with the
            // checkpoint 3 points ahead only a skip of 2 is tried.
            for (int skip = 3; skip >= 2; skip--)
            {
                if (skip >= toCheckpoint)
                {
                    continue;
                }
                int candidate = path.AdvanceNormal(nearest, skip);
                // The candidate itself must be an ordinary point, not a fix road start or inside a
                // fix block.
                if (path.Typ(candidate) > 0 || path.Typ(candidate) == TrackPath.FixRoadStart || path.InFixBlock(candidate))
                {
                    continue;
                }
                if (ShortcutClear(car, path, nearest, candidate, skip))
                {
                    return candidate;
                }
            }
            return point;
        }

        /// <summary>
        /// A cut is taken only when the car is already aimed roughly at the
        /// candidate, the straight line saves enough distance over the points
        /// it skips, and every skipped point is an ordinary one lying close to
        /// that straight line.
        /// </summary>
        private static bool ShortcutClear(BackendCar car, TrackPath path, int nearest, int candidate, int skip)
        {
            // The car must already point within 90 degrees of the candidate.
            if (FixedMath.Abs(Normalize(Heading(car) - new Fixed64(HeadingTo(car, path.X(candidate), path.Z(candidate))))) > new Fixed64(90))
            {
                return false;
            }

            // The distance along the line through the skipped points, against
            // the straight distance to the candidate.
            int next = path.AdvanceNormal(nearest, 1);
            Fixed64 toNext = Distance10(car.Position.X, car.Position.Z, path.X(next), path.Z(next));
            Fixed64 toCandidate = Distance10(car.Position.X, car.Position.Z, path.X(candidate), path.Z(candidate));
            // Path length through the skipped points: for a skip of 3, car to n1 plus n1 to n2
            // plus n2 to n3, against the straight car-to-n3 distance, all in tenth units.
            Fixed64 skipped = toNext;
            for (int step = 2; step <= skip; step++)
            {
                int previous = path.AdvanceNormal(nearest, step - 1);
                int after = path.AdvanceNormal(nearest, step);
                skipped += Distance10(path.X(previous), path.Z(previous), path.X(after), path.Z(after));
            }
            if (skipped - toCandidate < new Fixed64(ShortcutMinSave))
            {
                return false;
            }

            // The corridor test: each skipped point must lie close to the
            // chord from the car to the candidate.
            Fixed64 dx = (path.X(candidate) - car.Position.X) / new Fixed64(1000);
            Fixed64 dz = (path.Z(candidate) - car.Position.Z) / new Fixed64(1000);
            // Coordinates are scaled to thousandths, and a zero chord is rejected before dividing
            // by it.
            Fixed64 chordSquared = dx * dx + dz * dz;
            if (chordSquared == Fixed64.Zero)
            {
                return false;
            }
            for (int step = 1; step < skip; step++)
            {
                int point = path.AdvanceNormal(nearest, step);
                if (path.Typ(point) > 0 || path.Typ(point) == TrackPath.FixRoadStart || path.InFixBlock(point))
                {
                    return false;
                }
                Fixed64 px = (path.X(point) - car.Position.X) / new Fixed64(1000);
                Fixed64 pz = (path.Z(point) - car.Position.Z) / new Fixed64(1000);
                // Each skipped point is projected onto the chord with the projection clamped to
                // the segment. With chord (3, 0), a point at (1.5, 1.0) projects to 0.5 and lies
                // 1.0 squared away, inside 1.44; (1.5, 1.3) gives 1.69 and the cut is rejected.
                Fixed64 along = (px * dx + pz * dz) / chordSquared;
                if (along < Fixed64.Zero)
                {
                    along = Fixed64.Zero;
                }
                if (along > Fixed64.One)
                {
                    along = Fixed64.One;
                }
                Fixed64 ex = dx * along - px;
                Fixed64 ez = dz * along - pz;
                if (ex * ex + ez * ez > ShortcutCorridor * ShortcutCorridor)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Take or skip a ramp on the line, as chosen at the last rethink.
        /// A ramp right before the next checkpoint is not taken on purpose.
        /// </summary>
        private int TakeOrAvoidRamps(BackendCar car, int point)
        {
            TrackPath path = Path;
            bool normal = _driver.Fixing == FixStage.NotFixing;
            // With Take, a ramp on the next point is preferred to the current point unless it is
            // within 2 points of the checkpoint; when fixing, stepping uses Advance rather than
            // AdvanceNormal.
            if (_driver.RampChoice == Ramps.Take && path.Typ(point) <= 0)
            {
                int beyond = normal ? path.AdvanceNormal(point, 1) : path.Advance(point, 1);
                bool nearCheckpoint = path.CheckpointCount > 0
                    && path.ForwardDistance(beyond, path.CheckpointPath(car.CurrentCheckpoint % path.CheckpointCount)) <= 2;
                if (path.Typ(beyond) == TrackPath.Ramp && !nearCheckpoint)
                {
                    point = beyond;
                }
            }
            // With Avoid, a point that is a ramp is replaced by the point after it. Any other
            // choice leaves the point alone.
            if (_driver.RampChoice == Ramps.Avoid && path.Typ(point) == TrackPath.Ramp)
            {
                point = normal ? path.AdvanceNormal(point, 1) : path.Advance(point, 1);
            }
            return point;
        }

        /// <summary>
        /// When the car is damaged the driver takes a detour to an active fix
        /// hoop that lies ahead. It does not detour after missing a checkpoint
        /// or right before the next one, unless it is already jumping for a hoop.
        /// </summary>
        private int HeadForFix(BackendCar car, int point)
        {
            if (_driver.Fixing == FixStage.NotFixing)
            {
                return point;
            }

            TrackPath path = Path;
            // Once on a fix road, the fix loop in ChoosePathPoint already steers, so nothing here
            // changes the point.
            if (_driver.FixLaneActive && path.InFixBlock(_driver.PathIndex))
            {
                return point;
            }

            // A missed checkpoint or being within 3 points of the next one blocks a detour, unless
            // a special hoop set IgnoreMissed or the car has already jumped for a hoop.
            if (_driver.Missed && !_driver.IgnoreMissed && _driver.Fixing != FixStage.Jumped)
            {
                return point;
            }
            if (NearNextCheckpoint(car) && _driver.Fixing != FixStage.Jumped)
            {
                return point;
            }
            if (path.FixApproach.Length == 0)
            {
                return point;
            }

            // Badly damaged: go for the nearest reachable hoop approach, from
            // either end of its fix road.
            if (_driver.Fixing == FixStage.Going)
            {
                Fixed64 nearest = Fixed64.Zero;
                int nearestFix = -1;
                int nearestApproach = -1;
                int nearestDirection = 1;
                bool nearestRoad = false;
                bool nearestRamp = false;
                void Consider(int index, int approach, int direction, bool road, bool ramp)
                {
                    if (approach < 0 || !CurrentStage.FixHoops[index].IsFixHoopActive)
                    {
                        return;
                    }
                    if (path.FixAerial[index] && !ramp && !road)
                    {
                        return; // an aerial hoop is only reached by a ramp or a fix road
                    }
                    // A plain lane approach more than half a lap ahead is too far; road approaches
                    // skip this check.
                    if (!road && path.ForwardDistance(_driver.PathIndex, approach) > path.Count / 2)
                    {
                        return; // more than half a lap ahead
                    }
                    if (!FixAhead(path, approach, road))
                    {
                        return;
                    }
                    Fixed64 distance = DistanceSquared10(car.Position.X, car.Position.Z,
                        path.X(approach), path.Z(approach));
                    if (nearestFix >= 0 && distance >= nearest)
                    {
                        return;
                    }
                    nearest = distance;
                    nearestFix = index;
                    nearestApproach = approach;
                    nearestDirection = direction;
                    nearestRoad = road;
                    nearestRamp = ramp;
                }
                for (int i = 0; i < path.FixApproach.Length; i++)
                {
                    Consider(i, path.FixApproach[i], 1, path.FixRoad[i], path.FixRamp[i]);
                    Consider(i, path.FixApproachEnd[i], -1, true, path.FixRamp[i]);
                }
                if (nearestFix >= 0)
                {
                    point = nearestApproach;
                    // A special hoop lets the detour continue past a missed checkpoint.
                    _driver.IgnoreMissed = path.FixIsSpecial[nearestFix];
                    _driver.TargetsFix = true;
                    _driver.FixDirection = nearestDirection;
                    if (nearestRamp)
                    {
                        _driver.RampChoice = Ramps.Take;
                    }
                    if (nearestRoad)
                    {
                        // A road approach moves the path index onto the road at once, so the next
                        // TrackPathPoint follows the fix loop from there.
                        _driver.PathIndex = point;
                        _driver.FixLaneActive = true;
                    }
                }
                else
                {
                    // With no reachable hoop the driver drops to Fresh, and the block below runs
                    // in this same call.
                    _driver.Fixing = FixStage.Fresh;
                }
            }

            // Otherwise take a road or ramp approach that comes before the next checkpoint.
            if (_driver.Fixing != FixStage.Going)
            {
                // Takes the first hoop in index order, not the nearest, that is active, has a road
                // or ramp, lies ahead, and comes before the next checkpoint.
                for (int i = 0; i < path.FixApproach.Length; i++)
                {
                    if (!CurrentStage.FixHoops[i].IsFixHoopActive || !path.FixRoad[i] && !path.FixRamp[i])
                    {
                        continue;
                    }
                    int approach = path.FixApproach[i];
                    if (!FixAhead(path, approach, false))
                    {
                        continue;
                    }
                    if (path.CheckpointCount > 0
                        && path.ForwardDistance(_driver.PathIndex, approach)
                        >= path.ForwardDistance(_driver.PathIndex, path.CheckpointPath(car.CurrentCheckpoint % path.CheckpointCount)))
                    {
                        continue;
                    }
                    point = approach;
                    _driver.TargetsFix = true;
                    _driver.FixDirection = 1;
                    if (path.FixRoad[i])
                    {
                        _driver.PathIndex = approach;
                        _driver.FixLaneActive = true;
                    }
                    if (path.FixRamp[i])
                    {
                        _driver.RampChoice = Ramps.Take;
                    }
                    break;
                }
            }

            // Close to a reachable hoop: steer tightly toward it.
            for (int i = 0; i < path.FixApproach.Length; i++)
            {
                if (!CurrentStage.FixHoops[i].IsFixHoopActive)
                {
                    continue;
                }
                int approach = path.FixApproach[i];
                if (path.FixAerial[i] && !path.FixRamp[i] && !path.FixRoad[i])
                {
                    continue;
                }
                if (!FixAhead(path, approach, false))
                {
                    continue;
                }
                if (DistanceSquared10(car.Position.X, car.Position.Z, path.X(approach), path.Z(approach)) >= new Fixed64(FixCloseSquared))
                {
                    continue;
                }
                _driver.IgnoreMissed = false;
                _driver.SharpTurn = SharpTurn.HandBrake;
                _driver.SteerTolerance = new Fixed64(2);
                _driver.Fixing = FixStage.CloseIn;
                _driver.RampChoice = path.FixRamp[i] ? Ramps.Take : Ramps.Either;
            }

            return point;
        }

        private bool FixAhead(TrackPath path, int approach, bool explicitRoad)
        {
            if (path.Count == 0 || _driver.PathIndex < 0)
            {
                return false;
            }
            // When Going, road approaches, including approach ends, always count as ahead.
            if (explicitRoad && _driver.Fixing == FixStage.Going)
            {
                return true;
            }
            // Otherwise the approach must be within 16 points and within half the path: a 20-point
            // path allows 10.
            return path.ForwardDistance(_driver.PathIndex, approach) <= Math.Min(16, path.Count / 2);
        }

        /// <summary>
        /// Drive after the car being rammed, aiming ahead of it along its
        /// heading.
        /// </summary>
        private void ChaseTarget(BackendCar car)
        {
            car.Control.Up = true;
            BackendCar target = CarAt(_driver.AttackedCar);
            if (target is null)
            {
                _driver.AttackTicks = 0;
                return;
            }

            // Lead is half the tenth-unit distance times LeadAhead, added straight to world
            // coordinates: 1000 raw units apart with LeadAhead 0.5 gives 100 / 2 × 0.5 = 25.
            Fixed64 lead = Distance10(car.Position.X, car.Position.Z, target.Position.X, target.Position.Z) / new Fixed64(2) * _driver.LeadAhead;
            Fixed64 heading = Heading(target) * (FixedMath.PI / new Fixed64(180));
            // The offset follows HeadingTo's convention, where heading 0 points along +Z: a target
            // at heading 0 is led by moving the aim lead units along +Z.
            Fixed64 aimX = target.Position.X - lead * FixedMath.Sin(heading);
            Fixed64 aimZ = target.Position.Z + lead * FixedMath.Cos(heading);
            _driver.AimHeading = new Fixed64(HeadingTo(car, aimX, aimZ));

            // The attack timer drops only on every third call, so 120 ticks last about 360 calls;
            // a wasted target ends it at once.
            if (_thirdCall)
            {
                _driver.AttackTicks--;
            }
            if (_driver.AttackTicks <= 0)
            {
                _driver.AttackTicks = 0;
            }
            if (target.Wasted)
            {
                _driver.AttackTicks = 0;
            }
        }

        private Fixed64 Rank(BackendCar car)
        {
            int racers = RacersWithCars();
            if (racers <= 1)
            {
                return Fixed64.Zero;
            }
            // Scales placement to 0..6 across the field: with 4 racers, placement 3 gives 3 × 6 /
            // 3 = 6 and the leader gets 0. A lone racer gets 0.
            return new Fixed64(car.Placement) * new Fixed64(6) / new Fixed64(racers - 1);
        }

        /// <summary>
        /// Number the cars by progress: wasted cars last, then by checkpoints
        /// passed, then by which car is closer to the next checkpoint.
        /// </summary>
        private void RankCars()
        {
            BackendStage stage = CurrentStage;
            int checkpoints = Path.CheckpointCount;

            // Writes Placement on every car in the race, not just this driver's, so the value
            // counts how many cars are ahead.
            for (int i = 0; i < Players.Count; i++)
            {
                BackendCar car = Players[i].Car;
                if (car is not null)
                {
                    car.Placement = 0;
                }
            }

            for (int i = 0; i < Players.Count; i++)
            {
                BackendCar first = Players[i].Car;
                if (first is null)
                {
                    continue;
                }
                for (int j = i + 1; j < Players.Count; j++)
                {
                    BackendCar second = Players[j].Car;
                    if (second is null)
                    {
                        continue;
                    }

                    // For each pair, the car behind gets one more: a wasted car loses to a live
                    // one, and fewer total checkpoints lose.
                    if (first.Wasted != second.Wasted)
                    {
                        if (first.Wasted)
                        {
                            first.Placement++;
                        }
                        else
                        {
                            second.Placement++;
                        }
                        continue;
                    }

                    if (first.TotalCheckpoint != second.TotalCheckpoint)
                    {
                        if (first.TotalCheckpoint < second.TotalCheckpoint)
                        {
                            first.Placement++;
                        }
                        else
                        {
                            second.Placement++;
                        }
                        continue;
                    }

                    // Without checkpoints, a tie goes against the later player in the list.
                    if (checkpoints == 0)
                    {
                        second.Placement++;
                        continue;
                    }

                    ushort checkpoint = first.CurrentCheckpoint;
                    // An out-of-range checkpoint index wraps to 0, and both cars are measured to
                    // the first car's current checkpoint; the farther one loses, and equal
                    // distances go against the second.
                    if (checkpoint >= checkpoints)
                    {
                        checkpoint = 0;
                    }
                    StageObject target = stage.Checkpoints[checkpoint];
                    if (DistanceSquared10(first.Position.X, first.Position.Z, target.Position.X, target.Position.Z)
                        > DistanceSquared10(second.Position.X, second.Position.Z, target.Position.X, target.Position.Z))
                    {
                        first.Placement++;
                    }
                    else
                    {
                        second.Placement++;
                    }
                }
            }
        }

        /// <summary>
        /// Pick whether to take ramps, skip them, or not care; the car's power
        /// overrides the choice for the strongest and weakest cars.
        /// </summary>
        private void ChooseRamps(BackendCar car)
        {
            CarPhysics physics = car.CarPhysics;
            // A random integer from floor(4 × draw - 2), then power overrides it.
            _driver.RampChoice = (int)FixedMath.Floor(Sim() * new Fixed64(4) - new Fixed64(2));
            // Order matters: power exactly 98 forces Avoid, under 75 turns Avoid into Either, and
            // under 60 forces Take, so power 55 ends on Take whatever was drawn.
            if (physics.Power == new Fixed64(98))
            {
                _driver.RampChoice = Ramps.Avoid;
            }
            if (physics.Power < new Fixed64(75) && _driver.RampChoice == Ramps.Avoid)
            {
                _driver.RampChoice = Ramps.Either;
            }
            if (physics.Power < new Fixed64(60))
            {
                _driver.RampChoice = Ramps.Take;
            }
        }

        private void ChooseTurnStyle()
        {
            // The style is redrawn only when its counter is zero and then kept for the next 5
            // rethinks.
            if (_driver.TurnStyleTicks != 0)
            {
                _driver.TurnStyleTicks--;
                return;
            }
            _driver.GasInTurns = false;
            _driver.SharpTurn = (int)FixedMath.Floor(Sim() * new Fixed64(4));
            _driver.TurnStyleTicks = 5;
            // During an attack the handbrake style is forced.
            if (_driver.AttackTicks != 0)
            {
                _driver.SharpTurn = SharpTurn.HandBrake;
            }
        }

        private void ChooseLandingCare(BackendCar car)
        {
            Fixed64 power = car.CarPhysics.Power;
            // A weaker car gets a larger landing margin: power 58 with a draw of 0.5 gives
            // floor(40 × 0.5 × 0.75) = 15, and the result is capped at 20.
            int worst = (int)FixedMath.Floor((new Fixed64(98) - power) * new Fixed64(0.5f) * (Sim() * new Fixed64(0.5f) + new Fixed64(0.5f)));
            _driver.LandingMargin = new Fixed64(Math.Min(20, worst));
            _driver.LandingSloppiness = Sim() / new Fixed64(2) - new Fixed64(0.25f);
            // Above power 50, a car behind its rival in checkpoints doubles its margin, which can
            // exceed 20, and otherwise lands with zero sloppiness; with no human rival the car is
            // compared with itself and takes the zero branch. Weaker cars lower their sloppiness
            // by 0.5.
            if (power > new Fixed64(ShortcutMinSave))
            {
                if (car.TotalCheckpoint < RivalCar(car).TotalCheckpoint)
                {
                    _driver.LandingMargin *= new Fixed64(2);
                }
                else
                {
                    _driver.LandingSloppiness = Fixed64.Zero;
                }
            }
            else
            {
                _driver.LandingSloppiness -= new Fixed64(0.5f);
            }
        }

        private void ChooseStuntCaution(BackendCar car)
        {
            // A driver under 60 power gets no caution at all.
            Fixed64 caution = (car.CarPhysics.Power - new Fixed64(38)) / new Fixed64(ShortcutMinSave) - Sim() * new Fixed64(0.5f);
            _driver.StuntCaution = car.CarPhysics.Power < new Fixed64(60) ? new Fixed64(-1) : caution;
        }

        private void ChooseLandingHabits(BackendCar car)
        {
            CarPhysics physics = car.CarPhysics;
            // Stronger cars less often require wheel contact to count as grounded: power 70 needs
            // a draw above 0.7.
            _driver.GroundByWheels = Sim() > physics.Power / new Fixed64(100);
            // Lands perfectly unless a draw exceeds the damage fraction, so a car with 30 percent
            // damage does so when the draw is 0.3 or less; above 60 percent damage it always does.
            _driver.LandsPerfectly = !(Sim() > new Fixed64(physics.DamagePoints) / new Fixed64(physics.Stat.Maxmag));
            if (new Fixed64(100) * physics.DamagePoints / physics.Stat.Maxmag > new Fixed64(60))
            {
                _driver.LandsPerfectly = true;
            }
        }

        /// <summary>
        /// Go fixing when the damage meter is high, but not right after a fix.
        /// </summary>
        private void ChooseWhetherToFix(BackendCar car)
        {
            CarPhysics physics = car.CarPhysics;
            // Every rethink starts from not fixing, so fixing only continues while damage stays
            // high.
            _driver.Fixing = FixStage.NotFixing;
            if (_driver.FixCooldown > 0)
            {
                return;
            }
            // Damage as a percentage of Maxmag: over 50 makes the driver Fresh, ready for a hoop
            // on its way, and over 80 makes it Going, willing to detour; 85 ends on Going.
            Fixed64 damage = new Fixed64(100) * physics.DamagePoints / physics.Stat.Maxmag;
            if (damage > new Fixed64(ShortcutMinSave))
            {
                _driver.Fixing = FixStage.Fresh;
            }
            if (damage > new Fixed64(80))
            {
                _driver.Fixing = FixStage.Going;
            }
        }

        /// <summary>
        /// Consider ramming the rival car, unless an attack is already going on.
        /// </summary>
        private void ChooseWhomToAttack(BackendCar car)
        {
            // An attack in progress is never replaced.
            if (_driver.AttackTicks != 0)
            {
                return;
            }
            for (int i = 0; i < Players.Count; i++)
            {
                BackendCar other = Players[i].Car;
                if (other is not null && !ReferenceEquals(other, car) && !other.Wasted)
                {
                    ConsiderAttacking(car, other);
                }
            }
        }

        private void ConsiderAttacking(BackendCar car, BackendCar other)
        {
            // Only the rival car from RivalCar can be rammed, so bots never pick one another.
            if (!ReferenceEquals(other, RivalCar(car)))
            {
                return;
            }
            if (_driver.Missed || NearNextCheckpoint(car))
            {
                return;
            }
            CarPhysics physics = car.CarPhysics;
            // A badly damaged car does not attack.
            if (new Fixed64(100) * physics.DamagePoints / physics.Stat.Maxmag > new Fixed64(ShortcutMinSave))
            {
                return;
            }
            Fixed64 heading = Heading(car);
            Fixed64 aim = Normalize(new Fixed64(HeadingTo(car, other.Position.X, other.Position.Z)));
            Fixed64 angle = FixedMath.Abs(Normalize(heading - aim));
            // The ram range and angle grow with the checkpoint gap g: with g = 0 the other car
            // must be within 2000 tenth units squared, about 447 raw units, and within 100 degrees
            // of the heading.
            Fixed64 distanceSquared = new Fixed64(2000) * (Math.Abs(other.TotalCheckpoint - car.TotalCheckpoint) + 1);
            Fixed64 aimLimit = new Fixed64(85) + new Fixed64(15) * (Math.Abs(other.TotalCheckpoint - car.TotalCheckpoint) + 1);
            if (angle >= aimLimit
                || DistanceSquared10(car.Position.X, car.Position.Z, other.Position.X, other.Position.Z) >= distanceSquared
                || !_driver.HasTakenOff
                || car.CarPhysics.Power <= PowerNeededToAttack)
            {
                return;
            }
            // chance is 35 - 10g with a floor of 1, so a gap of 3 or more gives 5 and then 1, and
            // attacks get likelier.
            Fixed64 chance = new Fixed64(35) - new Fixed64(Math.Abs(other.TotalCheckpoint - car.TotalCheckpoint)) * new Fixed64(10);
            if (chance < Fixed64.One)
            {
                chance = Fixed64.One;
            }
            // Trailing cars attack leaders: with g = 0, a rank of 2 against a rank of 4 gives 3 ×
            // 3 / 35 ≈ 0.26. If the rival ranks ahead of this car the chance is zero, and it never
            // exceeds 0.7.
            Fixed64 attack = (Rank(car) + 1) * (new Fixed64(7) - Rank(other)) / chance;
            if (Rank(RivalCar(car)) < Rank(car))
            {
                attack = Fixed64.Zero;
            }
            if (attack > new Fixed64(0.7f))
            {
                attack = new Fixed64(0.7f);
            }
            if (Sim() < attack)
            {
                StartAttack(car, other);
            }
        }

        private bool NearNextCheckpoint(BackendCar car)
        {
            TrackPath path = Path;
            if (path.CheckpointCount == 0 || _driver.PathIndex < 0)
            {
                return false;
            }
            int checkpoint = path.CheckpointPath(car.CurrentCheckpoint % path.CheckpointCount);
            // Within 3 points of the next checkpoint, as counted by ForwardDistance.
            return path.ForwardDistance(_driver.PathIndex, checkpoint) <= 3;
        }

        private void StartAttack(BackendCar car, BackendCar other)
        {
            // Lasts 40 third-call ticks per checkpoint of gap plus one, capped at 500: g = 0 gives
            // 40.
            _driver.AttackTicks = UnstickTicks * (Math.Abs(other.TotalCheckpoint - car.TotalCheckpoint) + 1);
            if (_driver.AttackTicks > 500)
            {
                _driver.AttackTicks = 500;
            }
            _driver.LeadAhead = Sim();
            _driver.AttackedCar = other.CarPhysics.Im;
            // The turn style is floor(1 + 2 × draw), and LiftOff is swapped for HandBrake.
            _driver.SharpTurn = (int)FixedMath.Floor(Fixed64.One + Sim() * new Fixed64(2));
            if (_driver.SharpTurn == SharpTurn.LiftOff)
            {
                _driver.SharpTurn = SharpTurn.HandBrake;
            }
        }
    }
}
