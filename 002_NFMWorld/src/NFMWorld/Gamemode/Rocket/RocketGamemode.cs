/*
 * Runs an arcade-style race on the client: a countdown, then a per-tick loop that reworks each
 * car's controls before the shared physics step and restores them afterwards, followed by
 * checkpoint, placement, HUD and finish handling. Begin must run first, since it builds the
 * PhysicsController and the per-car CarState entries in _cars that every later tick reads by
 * player index. ArmArcadeInputs runs for all players before _physics.GameTick and TidyArcadeInputs
 * after it, so physics sees the rewritten controls while the held keys survive to the next tick.
 * Server events and results can move _state at any time, and a server finish overrides a local
 * one.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using FixedMathSharp;

using NFMWorldLibrary;
using NFMWorldLibrary.Backend;
using NFMWorldLibrary.Backend.Gamemodes;
using NFMWorldLibrary.Gamemodes;
using NFMWorldLibrary.Gamemodes.DotNet;
using NFMWorldLibrary.Helpers;
using NFMWorldLibrary.Util;

using MemoryPack;


namespace NFMWorld.Gamemode.Rocket;

/// <summary>
/// Racers using an arcade control scheme. Left/right yaw the car while it is in the air
/// or stunting, one gamemode action jumps (twice before landing again) and another
/// boosts while the gauge lasts.
/// </summary>
public sealed class RocketGamemode : PluginGamemode
{
    /// <summary>
    /// Indices passed to control.GamemodeAction to read each arcade action.
    /// </summary>
    private const int JumpAction = 0;
    private const int BoostAction = 1;
    private const int RollLeftAction = 2;
    private const int RollRightAction = 3;

    // Boost drains `BoostDrainPerSecond` units and regains `BoostRegenPerSecond` units
    // per second out of a `MaxBoost` gauge that starts at `BoostStart`.
    public class RocketTuning
    {
        /// <summary>
        /// Each value is read fresh on every tick, so changing Tuning takes effect immediately.
        /// </summary>
        public double JumpImpulse = 160.0;
        public double AirYawRate = 1.0;          // air yaw per tick, scaled by the car's Airs stat
        public double BoostSpeed = 220.0;        // target speed while boosting, on the ground
        public double BoostSpeedInAir = 70.0;    // the (lower) airborne target
        public double BoostAcceleration = 20.0;  // thrust applied toward BoostSpeed on the ground
        public double BoostAccelerationInAir = 5.0;  // ... and in the air
        public double MaxBoost = 200.0;
        public double BoostRegenPerSecond = 6.0;   // scaled by the car's Powerloss stat
        public double BoostDrainPerSecond = 22.0;
        public double BoostStart = 100.0;
    }

    public RocketTuning Tuning { get; } = new RocketTuning();
    private RocketState _state = RocketState.Countdown;
    /// <summary>
    /// Sub-tick counter that StandardRace.TickCountdown refills from
    /// GamemodeUtils.CountdownInterval; _countdown holds the whole seconds shown on the HUD.
    /// </summary>
    private int _countdownInner;
    private int _countdown;
    private readonly UnlimitedArray<CarState> _cars = new();
    /// <summary>
    /// Counts InProgress ticks since Begin and is sent with each CheckpointEvent.
    /// </summary>
    private int _clientTick;
    /// <summary>
    /// Set once a RaceFinishedEvent arrives, so a later OnServerRaceFinished does not pick a winner
    /// again.
    /// </summary>
    private bool _receivedFinish;
    /// <summary>
    /// Revision from the last RaceFinishedEvent, echoed back by ConfirmFinish; it stays 0 when the
    /// race was finished locally.
    /// </summary>
    private int _finishRevision;
    private PhysicsController _physics = null!;
    private RocketFx? _fx;
    private float _clientBoost;   // display-only mirror of the predicted client's boost gauge

    /// <summary>
    /// Per-car arcade state kept in _cars, indexed by player.Index and rebuilt by SetupCars.
    /// </summary>
    private sealed class CarState
    {
        public float Boost;
        public bool JumpHeld;

        // Left/right inputs held back during air yaw, restored after the physics tick.
        public bool StoredLeft;
        public bool StoredRight;
        public bool Boosting;
        /// <summary>
        /// Refilled to 2 on every tick the car is grounded.
        /// </summary>
        public int JumpsLeft = 2;
    }

    public RocketGamemode(
        ClientGamemodeParameters clientGamemodeParameters,
        IGamemodeContext gamemodeContext,
        string gamemodeId,
        Dictionary<string, object>? config = null)
        : base(clientGamemodeParameters, gamemodeContext, gamemodeId, config)
    {
    }

    public override bool UsesStandardRaceCompletion => true;

    public override void Begin()
    {
        base.Begin();
        _physics = new PhysicsController(Players, CurrentStage);
        _state = RocketState.Countdown;
        _countdown = 3;
        _countdownInner = GamemodeUtils.CountdownInterval;
        _clientTick = 0;
        _receivedFinish = false;
        _finishRevision = 0;
        _clientBoost = (float)Tuning.BoostStart;
        HudState.StateText = null;
        HudState.ResultTitle = null;
        HudState.StateTextEndsAt = null;
        HudState.Finished = false;
        HudState.ClientWon = false;
        HudState.ClientLost = false;
        SetupCars();
    }

    public override void Reset()
    {
        base.Reset();
        // Begin rebuilds physics, cars, effects and HUD, so the race restarts from the countdown.
        Begin();
    }

    public override void Forfeit()
    {
        SendServerEvent<ClientToServerEvent>(new ForfeitEvent());
    }

    public override void ConfirmFinish()
    {
        // Only the client's own finish is confirmed, and only once the race has finished.
        if (_state == RocketState.Finished && ClientPlayer is not null)
        {
            SendServerEvent<ClientToServerEvent>(new ConfirmFinishEvent(_finishRevision));
        }
    }

    public override void GameTick()
    {
        base.GameTick();

        switch (_state)
        {
            case RocketState.Countdown:
            {
                HudState.CountdownTimer = _countdown;

                // The state switches to InProgress only when TickCountdown reports that the
                // countdown has run out.
                if (StandardRace.TickCountdown(ref _countdownInner, ref _countdown, GamemodeUtils.CountdownInterval))
                {
                    _state = RocketState.InProgress;
                    HudState.CountdownTimer = 0;
                }
            }
            break;

            case RocketState.InProgress:
            {
                // Control rewriting must happen before the physics step for the step to see it.
                foreach (var player in Players)
                    ArmArcadeInputs(player);

                _physics.GameTick();

                bool checkpointPassed = false;
                foreach (var player in Players)
                {
                    var car = player.Car;
                    if (car is null) continue;

                    TidyArcadeInputs(player);
                    FixHoopHelper.HandleFixHoops(CurrentStage, car);

                    // Checkpoints are evaluated only for cars this client simulates, but an event
                    // is sent only when the client's own car passes one.
                    if (IsLocallySimulated(player)
                        && CheckPointHelper.HandleCheckPoint(CurrentStage, car)
                        && ReferenceEquals(player, ClientPlayer))
                    {
                        checkpointPassed = true;
                    }
                }

                // With a single racer there is nothing to rank, so the placement stays as it was.
                if (Players.Count > 1)
                    CheckPointHelper.CalculatePositions(CurrentStage, Players);

                if (checkpointPassed)
                {
                    var local = ClientPlayer?.Car;
                    if (local is not null)
                        SendServerEvent<ClientToServerEvent>(new CheckpointEvent(
                            local.CurrentCheckpoint, local.CurrentLap, local.Placement, _clientTick));
                }

                _clientTick++;

                var clientCar = ClientPlayer?.Car;
                if (clientCar is not null)
                {
                    UpdateHudAndSounds(clientCar);
                    // Copies the gauge into a display field that the HUD widget's closure reads.
                    _clientBoost = _cars[ClientPlayer!.Index].Boost;
                    // Clamped so that crossing the last lap shows Nlaps instead of Nlaps + 1.
                    HudState.Lap = Math.Min(clientCar.CurrentLap + 1, CurrentStage.Nlaps);
                    HudState.Position = clientCar.Placement + 1;
                }

                if (_fx is { } fx)
                {
                    // Built in list order so the effects get one flag per car in that order.
                    var boosting = new bool[Players.Count];
                    for (var i = 0; i < Players.Count; i++)
                        boosting[i] = _cars[i].Boosting;

                    fx.GameTick(boosting);
                }

                HudState.TotalLaps = CurrentStage.Nlaps;
                HudState.TotalRacers = Players.Count;

                // The first car found with all laps done ends the race for everyone; the break
                // stops a second Finish call.
                foreach (var player in Players)
                {
                    var car = player.Car;
                    if (car is not null && car.CurrentLap >= CurrentStage.Nlaps)
                    {
                        Finish(player);
                        break;
                    }
                }
            }
            break;

            case RocketState.Finished:
                // Physics keeps ticking after the finish, but Finish has halted every car.
                _physics.GameTick();
                break;
        }
    }

    // After the physics tick: feeds the held-back left/right inputs back into the controls.
    private void TidyArcadeInputs(ClientSidePlayer player)
    {
        var car = player.Car!;
        var control = car.Control;
        var state = _cars[player.Index];

        // This is from the previous frames input, now the required control can be
        // fed back in
        if (state.StoredLeft)
        {
            control.Left = true;
            state.StoredLeft = false;
        }

        if (state.StoredRight)
        {
            control.Right = true;
            state.StoredRight = false;
        }
    }

    // Pre-physics processing.
    private void ArmArcadeInputs(ClientSidePlayer player)
    {
        var car = player.Car!;
        var physics = car.CarPhysics;
        var control = car.Control;
        var state = _cars[player.Index];

        (Fixed64 X, Fixed64 Y) stickInput =
        (
            (control.Right ? Fixed64.One : Fixed64.Zero) - (control.Left ? Fixed64.One : Fixed64.Zero),
            (control.Up ? Fixed64.One : Fixed64.Zero) - (control.Down ? Fixed64.One : Fixed64.Zero)
        );

        // Jump and air control.
        switch (physics.StuntState)
        {
            case 2:
            case -1:
                // Yaw per tick is AirYawRate times the car's Airs stat; with a rate of 1.0 and
                // Airs of 1, that is 1 unit of yaw per tick.
                Fixed64 stuntYawRate = (Fixed64)(Tuning.AirYawRate * (double)car.Stats.Airs);

                if (control.Left)
                {
                    // Left is cleared so physics does not also steer or roll with it; StoredLeft
                    // lets TidyArcadeInputs put it back after the step.
                    state.StoredLeft = true;
                    control.Left = false;
                    physics.TurnYaw(-stuntYawRate);
                }

                if (control.Right)
                {
                    state.StoredRight = true;
                    control.Right = false;
                    physics.TurnYaw(stuntYawRate);
                }

                // The roll actions turn Left/Right back on, so in the air physics only sees those
                // keys when a roll is asked for.
                if (control.GamemodeAction(RollLeftAction))
                    control.Left = true;

                if (control.GamemodeAction(RollRightAction))
                    control.Right = true;
                break;

            default:
                if (!physics.Grounded)
                {
                    Fixed64 airYawRate = (Fixed64)(Tuning.AirYawRate * (double)car.Stats.Airs);
                    if (control.Left)
                    {
                        state.StoredLeft = true;
                        control.Left = false;
                        physics.TurnYaw(-airYawRate);
                    }

                    if (control.Right)
                    {
                        state.StoredRight = true;
                        control.Right = false;
                        physics.TurnYaw(airYawRate);
                    }

                    if (control.GamemodeAction(RollLeftAction))
                        control.Left = true;

                    if (control.GamemodeAction(RollRightAction))
                        control.Right = true;
                }
                break;
        }

        var wantsJump = control.GamemodeAction(JumpAction);
        var grounded = physics.Grounded;
        // Reset happens before the jump check, so a grounded car always has both jumps available.
        if (grounded)
            state.JumpsLeft = 2;

        // JumpHeld makes the jump fire on the press only: holding the action jumps once, and a
        // second jump needs a release and another press.
        if (wantsJump && !state.JumpHeld && state.JumpsLeft > 0)
        {
            state.JumpsLeft--;

            var impulse = (Fixed64)Tuning.JumpImpulse;

            // Grounded it pops the car straight up; airborne it is the second jump,
            // pushed where the stick points.
            (Fixed64 X, Fixed64 Y) direction = grounded ? (Fixed64.Zero, Fixed64.Zero) : stickInput;
            // An airborne jump with no direction keys falls back to the same straight impulse as a
            // grounded one; with Right held, the local impulse is (160, 0) at the default
            // JumpImpulse.
            if (direction.X == Fixed64.Zero && direction.Y == Fixed64.Zero)
                physics.AddImpulse(Fixed64.Zero, -impulse, Fixed64.Zero);
            else physics.AddLocalImpulse(direction.X * impulse, direction.Y * impulse);

            _fx?.PlayJump(car);
        }
        state.JumpHeld = wantsJump;

        // Boost drains the gauge while held and regains it otherwise.
        float boostRate = (float)(Tuning.BoostDrainPerSecond / 63.0);
        float boostRegen = (float)(Tuning.BoostRegenPerSecond * (car.Stats.Powerloss / 3500000f) / 63.0);
        // Boosting stops when the action is released or the gauge is empty; a held action restarts
        // it as soon as regen lifts the gauge above 0.
        if (!control.GamemodeAction(BoostAction) || state.Boost <= 0f)
        {
            state.Boosting = false;
        }
        else if (!state.Boosting)
        {
            state.Boosting = true;
        }

        if (state.Boosting)
        {
            state.Boost = MathF.Max(0f, state.Boost - boostRate);

            // On the ground the target speed is BoostSpeed scaled by Swits[2] / 250. In the air it
            // is BoostSpeedInAir, unscaled.
            var target = (!physics.Grounded ? Tuning.BoostSpeedInAir : Tuning.BoostSpeed * car.Stats.Swits[2] / 250.0);
            var missing = target - (double)physics.ForwardSpeed;

            // Thrust shrinks as speed nears the target and is zero at or above it. For example, in
            // the air with a target of 70 and a forward speed of 35, the thrust is 5 × 35 / 70 =
            // 2.5.
            if (missing > 0 && target > 0)
            {
                physics.AddForwardThrust(
                    (Fixed64)((!physics.Grounded ? Tuning.BoostAccelerationInAir : Tuning.BoostAcceleration) * missing / target));
            }

            if (state.Boost <= 0f)
            {
                state.Boosting = false;
            }
        }
        else
        {
            // The gauge regains only on ticks without boost, and never goes above MaxBoost.
            state.Boost = MathF.Min((float)Tuning.MaxBoost, state.Boost + boostRegen);
        }
    }

    public override void Render()
    {
        _fx?.Render();
    }

    private bool IsLocallySimulated(ClientSidePlayer player)
    {
        // Bots with no owner, or owned by the client player, are simulated here as well as the
        // client's own car.
        return player.Info.IsClientPlayer
            || (player.Info.IsBot
                && (player.Info.OwnerId == Guid.Empty
                    || player.Info.OwnerId == ClientPlayer?.Info.Id));
    }

    public override void OnServerEvent(ReadOnlySpan<byte> payload)
    {
        base.OnServerEvent(payload);
        Apply(MemoryPackSerializer.Deserialize<ServerToClientEvent>(payload)!);
    }

    public override void OnServerState(ReadOnlySpan<byte> payload)
    {
        base.OnServerState(payload);
        Apply(MemoryPackSerializer.Deserialize<ServerToClientEvent>(payload)!);
    }

    private void Apply(ServerToClientEvent ev)
    {
        switch (ev)
        {
            case RaceFinishedEvent finished:
                _receivedFinish = true;
                _finishRevision = finished.Revision;
                // A winner slot outside the player list gives no winner. authoritative lets this
                // result replace a finish the client had already reached locally.
                Finish(finished.WinnerSlot >= 0 && finished.WinnerSlot < Players.Count
                    ? Players[finished.WinnerSlot]
                    : null,
                    authoritative: true);
                break;
            case CountdownGoEvent:
                HudState.CountdownTimer = 0;
                _state = RocketState.InProgress;
                break;
            case RaceStateEvent state:
                // Brings the client in line with the server's race phase and countdown, for
                // example after joining late.
                _state = state.InProgress ? RocketState.InProgress : RocketState.Countdown;
                _countdown = state.Countdown;
                HudState.CountdownTimer = state.Countdown;
                break;
        }
    }

    public override void OnServerRaceFinished(RaceResults results)
    {
        base.OnServerRaceFinished(results);
        if (_receivedFinish) return;

        // The winner is the standing at finish position 0, and only when it has a finish time.
        // Players with an empty Id never match it.
        var firstStanding = results.Standings.FirstOrDefault(standing => standing.FinishPosition == 0);
        var winner = firstStanding.FinishTime is null
            ? null
            : Players.FirstOrDefault(player =>
                player.Info.Id != Guid.Empty && player.Info.Id == firstStanding.PlayerId);

        if (_state != RocketState.Finished)
            Finish(winner);
    }

    private void Finish(
        ClientSidePlayer? winner = null,
        bool authoritative = false)
    {
        // A local finish is applied only once, but a server finish always overwrites the HUD
        // result.
        if (_state == RocketState.Finished && !authoritative) return;
        _state = RocketState.Finished;

        foreach (var player in Players)
        {
            var car = player.Car;
            if (car is not null)
                car.CarPhysics.Halted = true;
        }

        StandardRace.FinishHud(HudState, ClientPlayer, winner);
    }

    public override IReadOnlyList<GamemodeHudWidget> GetHudWidgets()
    {
        return
        [
            new GamemodeHudWidget(
                "topleft",
                "BOOST",
                () => _clientBoost / (float)Tuning.MaxBoost),
        ];
    }

    private void SetupCars()
    {
        for (var i = 0; i < Players.Count; i++)
        {
            var player = Players[i];
            var startTransform = CurrentStage.GetStartTransform(i, Players.Count);

            player.Car = new BackendCar(player.Info, i, startTransform.Position.X, startTransform.Position.Z)
            {
                CurrentCheckpoint = 0,
                CurrentLap = 0,
            };

            // The start height is lowered by the car's GroundAt.
            player.Car.Position = new(startTransform.Position.X, startTransform.Position.Y - player.Car.GroundAt, startTransform.Position.Z);
            player.Car.Rotation = startTransform.Rotation;

            // These stat overrides apply to every racer in this mode.
            player.Car.CarPhysics.Stat = player.Car.CarPhysics.Stat with { Airc = 0 };
            player.Car.CarPhysics.Stat = player.Car.CarPhysics.Stat with { Airs = (Fixed64)1 };
            player.Car.CarPhysics.IsHyperglidingEnabled = false;

            _cars[player.Index] = new CarState { Boost = (float)Tuning.BoostStart };
        }

        // Any effects from an earlier Begin are disposed before the cars are replaced. Effects are
        // only made when there is a client player, and until one is built _fx stays null, so every
        // _fx call is skipped.
        _fx?.Dispose();
        _fx = null;
        if (ClientPlayer is null) return;
        try
        {
            _fx = new RocketFx(Players.Select(p => p.Car!));
        }
        catch (InvalidOperationException)
        {
            // Effects are unavailable; the race runs without them.
        }
    }
}
