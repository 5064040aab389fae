/*
 * Runs a client-side race-and-combat gamemode that moves from countdown to in-progress to
 * finished. Begin reads the config through RaceConstraint, PvpRules and ConvergingWalls, places
 * the cars and resets the HUD. Each GameTick then counts down, or advances walls, physics, fix
 * hoops, respawns and checkpoints for the cars this client owns, sending checkpoint crossings to
 * the server. Server events decoded in Apply start the race, sync fix hoops, resume play or force
 * a finish. Finish halts every car and fills in the result HUD, and End puts the stage's fix hoops
 * and lap count back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NFMWorldLibrary.Backend;
using NFMWorldLibrary.Backend.Gamemodes;
using NFMWorldLibrary.Gamemodes;
using NFMWorldLibrary.Gamemodes.DotNet;
using NFMWorldLibrary.Helpers;
using NFMWorldLibrary.Hud;
using NFMWorldLibrary.Util;
using MemoryPack;

namespace NFMWorld.Gamemode.Pvp;

public class PvpGamemode : PluginGamemode
{
    /// <summary>
    /// Only server events (CountdownGoEvent, RaceStateEvent, RaceResumedEvent) move this to
    /// InProgress; the local countdown only lowers the displayed number.
    /// </summary>
    private GamemodeState _state;
    /// <summary>
    /// Countdown number shown on the HUD; it drops by one each time _countdownInner runs out.
    /// </summary>
    private int _countdown;
    /// <summary>
    /// Ticks left before _countdown drops; refilled to GamemodeUtils.CountdownInterval each time it
    /// reaches zero.
    /// </summary>
    private int _countdownInner;
    /// <summary>
    /// Counts InProgress ticks; it drives the wall timer and is stamped onto each checkpoint event.
    /// </summary>
    private int _clientTick;
    /// <summary>
    /// Set once the server's RaceFinishedEvent arrives, so OnServerRaceFinished does not finish the
    /// race a second time.
    /// </summary>
    private bool _receivedFinish;
    /// <summary>
    /// Revision from the server's finish, echoed back in ConfirmFinish.
    /// </summary>
    private int _finishRevision;
    /// <summary>
    /// True when the finish was last-car-standing; the Finished state then keeps handling fix hoops
    /// for owned cars.
    /// </summary>
    private bool _survivalFinish;
    private RaceConstraint _constraint = RaceConstraint.Both;
    /// <summary>
    /// Negative means fixing is handled locally by FixHoopHelper, zero disables hoops, and a
    /// positive count is tracked by the server through UseFixHoopEvent.
    /// </summary>
    private int _fixesPerHoop;
    /// <summary>
    /// Per slot, the hoop the car was inside on the previous tick, or -1 for none, so a use is
    /// requested only when a car enters a hoop.
    /// </summary>
    private int[] _hoopContacts = Array.Empty<int>();
    /// <summary>
    /// Per slot, ticks a car has stayed wasted; reset whenever it is not wasted.
    /// </summary>
    private int[] _respawnTicks = Array.Empty<int>();
    private bool _wallsBegun;
    private ConvergingWalls _walls = ConvergingWalls.Off;

    private readonly PhysicsController _physics;

    public PvpGamemode(ClientGamemodeParameters clientGamemodeParameters, IGamemodeContext gamemodeContext,
        string gamemodeId, Dictionary<string, object>? config = null)
        : base(clientGamemodeParameters, gamemodeContext, gamemodeId, config)
    {
        _physics = new PhysicsController(Players, CurrentStage);
    }

    /// <summary>Use standard race-completion logic.</summary>
    public override bool UsesStandardRaceCompletion => true;

    /// <summary>
    /// Wasted cars come back only when the constraint races without wasting as a win condition.
    /// </summary>
    public override bool RespawnsWastedCars => _constraint.Racing && !_constraint.Wasting;

    /// <summary>
    /// The warning appears only after the walls have begun and while the client's car is still
    /// racing outside them.
    /// </summary>
    public override string? ActiveRaceWarning =>
        _state == GamemodeState.InProgress && _wallsBegun &&
        ClientPlayer?.Car is { HasLeftRace: false } car && !CurrentStage.Walls.IsInBounds(car.Position.X, car.Position.Z)
            ? "Get back inside the stage"
            : null;

    /// <summary>
    /// Places each player's car at the start transform for its slot and lowers it by GroundAt so it
    /// sits on the ground. Bots with no owner or owned by this client get the "classic" driver
    /// attached.
    /// </summary>
    private void SetupCars()
    {
        for (var i = 0; i < Players.Count; i++)
        {
            var player = Players[i];
            var start = CurrentStage.GetStartTransform(i, Players.Count);

            var car = new BackendCar(player.Info, i, start.Position.X, start.Position.Z);
            car.Position = new FixedMathSharp.Vector3d(start.Position.X, start.Position.Y - car.GroundAt,
                start.Position.Z);
            car.Rotation = start.Rotation;
            player.Car = car;

            car.CurrentCheckpoint = 0;
            car.CurrentLap = 0;

            var localId = ClientPlayer?.Info.Id;

            if (player.Info.IsBot &&
                (player.Info.OwnerId == Guid.Empty || player.Info.OwnerId == localId))
            {
                AttachBot("classic", player);
            }
        }
    }

    public override void Begin()
    {
        base.Begin();

        // The constraint must be read first because PvpRules.Laps depends on it.
        _constraint = RaceConstraint.From(Config);
        CurrentStage.Nlaps = PvpRules.Laps(CurrentStage, _constraint, Config);
        _fixesPerHoop = PvpRules.FixesPerHoop(Config);
        // Hoops stay active for any fixing mode except "none" (0).
        for (var i = 0; i < CurrentStage.FixHoops.Count; i++)
            CurrentStage.SetFixHoopActive(i, _fixesPerHoop != 0);
        _hoopContacts = new int[Players.Count];
        // -1 marks every slot as not inside a hoop, so a car starting in one still counts as
        // entering it.
        Array.Fill(_hoopContacts, -1);
        _respawnTicks = new int[Players.Count];
        SetupCars();

        _state = GamemodeState.Countdown;
        _countdown = 3;
        _countdownInner = GamemodeUtils.CountdownInterval;
        _clientTick = 0;
        _receivedFinish = false;
        _finishRevision = 0;
        _survivalFinish = false;
        _walls = ConvergingWalls.From(Config);
        _wallsBegun = false;

        HudState.StateText = null;
        HudState.ResultTitle = null;
        HudState.StateTextEndsAt = null;
        HudState.Finished = false;
        HudState.ClientWon = false;
        HudState.ClientLost = false;
        HudState.TotalLaps = CurrentStage.Nlaps;
        // Lap shows 1 when the race has laps and 0 when the constraint does not race.
        HudState.Lap = CurrentStage.Nlaps > 0 ? 1 : 0;
    }

    /// <summary>
    /// Begin changed the stage's hoop activity and lap count, so both are restored here before the
    /// base teardown.
    /// </summary>
    public override void End()
    {
        for (var i = 0; i < CurrentStage.FixHoops.Count; i++)
            CurrentStage.SetFixHoopActive(i, true);
        CurrentStage.Nlaps = CurrentStage.StageLoader.nlaps;
        base.End();
    }

    public override void Reset()
    {
        base.Reset();

        // After the base reset, Begin rebuilds cars, config and HUD from scratch.
        Begin();
    }

    public override void Forfeit()
    {
        SendServerEvent<ClientToServerEvent>(new ForfeitEvent());
    }

    private void TickWalls()
    {
        // Walls run only when the config enables them and the stage has walls.
        if (!_walls.Enabled || !CurrentStage.Walls.Enabled) return;
        if (!_wallsBegun)
        {
            CurrentStage.Walls.Begin(_walls.Minutes, CurrentStage.StageLoader);
            _wallsBegun = true;
        }
        // Elapsed minutes, treating 63 ticks as one second: 3780 ticks / 63 / 60 = 1.0.
        CurrentStage.Walls.Update(_clientTick / 63d / 60d);
    }

    public override void ConfirmFinish()
    {
        if (_state == GamemodeState.Finished && ClientPlayer is not null)
            SendServerEvent<ClientToServerEvent>(new ConfirmFinishEvent(_finishRevision));
    }

    /// <summary>
    /// Owned means the client's own player, a bot whose owner is the client, or, in single player
    /// only, a bot with no owner.
    /// </summary>
    private bool Owns(ClientSidePlayer player) =>
        ClientPlayer is { } client && (ReferenceEquals(player, client) ||
                                       (player.Info.IsBot && (player.Info.OwnerId == client.Info.Id ||
                                                              (!IsMultiplayer &&
                                                               player.Info.OwnerId == Guid.Empty))));

    private void TickFixHoop(ClientSidePlayer player, BackendCar car)
    {
        // With local fixing every car is handled here, whoever owns it.
        if (_fixesPerHoop < 0)
        {
            FixHoopHelper.HandleFixHoops(CurrentStage, car);
            return;
        }
        if (_fixesPerHoop == 0 || !Owns(player) || car.HasLeftRace) return;
        var current = FixHoopHelper.FindFixHoop(CurrentStage, car.Position);
        var previous = _hoopContacts[player.Index];
        _hoopContacts[player.Index] = current;
        // A use is sent only on entering a different hoop, while not already fixing, and only if
        // the car is wasted or damaged.
        if (current >= 0 && current != previous && !car.IsFixing && (car.Wasted || car.CarPhysics.DamagePoints > 0))
            SendServerEvent<ClientToServerEvent>(new UseFixHoopEvent(player.Index, current));
    }

    private void TickRespawn(int slot, BackendCar car)
    {
        if (!car.Wasted || car.HasLeftRace)
        {
            _respawnTicks[slot] = 0;
            return;
        }
        // Math.Ceiling(3 * 63.0) is 189 ticks, three seconds at 63 ticks per second.
        if (++_respawnTicks[slot] >= Math.Ceiling(3 * 63.0))
        {
            _respawnTicks[slot] = 0;
            car.RespawnInPlace();
        }
    }

    public override void GameTick()
    {
        base.GameTick();

        switch (_state)
        {
            case GamemodeState.Countdown:
            {
                _countdownInner--;
                HudState.CountdownTimer = _countdown;
                if (_countdownInner <= 0)
                {
                    _countdownInner = GamemodeUtils.CountdownInterval;
                    _countdown--;
                }
                break;
            }
            case GamemodeState.InProgress:
            {
                TickWalls();
                _physics.GameTick();

                // Bitmask by slot index: if slots 0 and 2 cross a checkpoint this tick, crossed is
                // 0b101 = 5.
                var crossed = 0;
                foreach (var player in Players)
                {
                    if (player.Car is not { } car) continue;
                    TickFixHoop(player, car);
                    if (!Owns(player)) continue;
                    if (RespawnsWastedCars) TickRespawn(player.Index, car);

                    if (_constraint.Racing && !car.Wasted && !car.HasLeftRace &&
                        CheckPointHelper.HandleCheckPoint(CurrentStage, car))
                        crossed |= 1 << player.Index;
                }

                // Placements are recalculated after every car's checkpoint is handled, so the
                // events sent below carry this tick's Placement.
                if (Players.Count > 1)
                    CheckPointHelper.CalculatePositions(CurrentStage, Players);

                foreach (var player in Players)
                {
                    if ((crossed & (1 << player.Index)) == 0) continue;
                    if (player.Car is not { } car) continue;
                    var cp = new CheckpointEvent(car.CurrentCheckpoint, car.CurrentLap, car.Placement, _clientTick);
                    // Bot crossings are wrapped with their slot so the server can tell which car
                    // they belong to.
                    ClientToServerEvent ev = player.Info.IsBot ? new BotCheckpointEvent(player.Index, cp) : cp;
                    SendServerEvent(ev);
                }

                _clientTick++;

                var clientCar = ClientPlayer?.Car;
                if (clientCar is not null)
                {
                    UpdateHudAndSounds(clientCar);
                    // Clamped so a finished car does not show one lap too many: with 3 laps and
                    // CurrentLap 3, Min(4, 3) gives 3.
                    HudState.Lap = Math.Min(clientCar.CurrentLap + 1, CurrentStage.Nlaps);
                    HudState.Position = clientCar.Placement + 1;
                }

                HudState.TotalLaps = CurrentStage.Nlaps;
                HudState.TotalRacers = Players.Count;

                ClientSidePlayer? winner = null;
                foreach (var player in Players)
                {
                    // Takes the first player in list order who has completed all laps.
                    if (player.Car is { CurrentLap: var l } && l >= CurrentStage.Nlaps)
                    {
                        winner = player;
                        break;
                    }
                }

                // Only single player finishes locally; in multiplayer the server's
                // RaceFinishedEvent decides.
                if (winner is not null && _constraint.Racing && !IsMultiplayer) Finish(winner);
                break;
            }
            case GamemodeState.Finished:
                // Physics keeps ticking after the finish even though Finish halted every car.
                _physics.GameTick();
                if (_survivalFinish)
                    foreach (var player in Players)
                        if (player.Car is { } car && Owns(player)) TickFixHoop(player, car);
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    public override void OnServerEvent(ReadOnlySpan<byte> payload)
    {
        base.OnServerEvent(payload);
        // Events and state snapshots are decoded as the same ServerToClientEvent union.
        Apply(MemoryPackSerializer.Deserialize<ServerToClientEvent>(payload));
    }

    public override void OnServerState(ReadOnlySpan<byte> payload)
    {
        base.OnServerState(payload);
        Apply(MemoryPackSerializer.Deserialize<ServerToClientEvent>(payload));
    }

    private void Apply(ServerToClientEvent ev)
    {
        switch (ev)
        {
            case RaceFinishedEvent e:
                _receivedFinish = true;
                _finishRevision = e.Revision;
                // An out-of-range winner slot becomes no winner; authoritative lets the server's
                // result replace a finish made locally.
                Finish(e.WinnerSlot >= 0 && e.WinnerSlot < Players.Count ? Players[e.WinnerSlot] : null,
                    e.WastedVictory, e.LastCarStanding, true);
                break;
            // Undoes a finish: clears results and HUD outcome and lets every car move again.
            case RaceResumedEvent:
                _state = GamemodeState.InProgress;
                _receivedFinish = false;
                _finishRevision = 0;
                _survivalFinish = false;
                Results = null;
                HudState.Finished = false;
                HudState.ClientWon = false;
                HudState.ClientLost = false;
                HudState.ResultTitle = null;
                HudState.StateText = null;
                HudState.StateTextEndsAt = null;
                foreach (var player in Players)
                    if (player.Car is { } car) car.CarPhysics.Halted = false;
                break;
            case CountdownGoEvent:
                HudState.CountdownTimer = 0;
                _state = GamemodeState.InProgress;
                break;
            case WallWarningEvent e:
                AnnounceRaceNotice(
                    e.Seconds == 0 ? "The walls are closing in!" : $"{e.Seconds} seconds before the walls close!",
                    e.Seconds == 0 ? HudMessageKind.Error : HudMessageKind.Warning, 4f);
                PlayWallTimerNotification();
                break;
            case FinishCheckpointSoundEvent e:
                PlayFinishCheckpointSound(e.Index);
                break;
            case RaceStateEvent e:
                _state = e.InProgress ? GamemodeState.InProgress : GamemodeState.Countdown;
                _countdown = e.Countdown;
                HudState.CountdownTimer = e.Countdown;
                break;
            case FixHoopSnapshotEvent e:
                // Only hoops whose remaining count is zero are switched off, then the embedded
                // race state is applied through this same method.
                for (var i = 0; i < Math.Min(e.Remaining.Length, CurrentStage.FixHoops.Count); i++)
                    if (e.Remaining[i] == 0) CurrentStage.SetFixHoopActive(i, false);
                Apply(MemoryPackSerializer.Deserialize<ServerToClientEvent>(e.RaceState));
                break;
            case FixHoopUsedEvent e:
                if (Players[e.RacerSlot].Car is { } usedCar) usedCar.Fix();
                if (e.Remaining == 0) CurrentStage.SetFixHoopActive(e.Hoop, false);
                AnnounceRaceNotice(e.Remaining == 0 ? "Fix hoops have expired!" : $"Fix hoop uses left: {e.Remaining}");
                break;
        }
    }

    public override void OnServerRaceFinished(RaceResults results)
    {
        base.OnServerRaceFinished(results);
        // A finish already delivered by RaceFinishedEvent takes precedence over these results.
        if (_receivedFinish) return;

        // The winner is the standing in position 0, but only if it has a finish time and matches a
        // player with a non-empty id.
        var first = results.Standings.FirstOrDefault(standing => standing.FinishPosition == 0);
        var winner = first.FinishTime is not null
            ? Players.FirstOrDefault(player => player.Info.Id != Guid.Empty && player.Info.Id == first.PlayerId)
            : null;
        if (_state != GamemodeState.Finished) Finish(winner);
    }

    private void Finish(ClientSidePlayer? winner = null, bool wastedVictory = false, bool lastCarStanding = false,
        bool authoritative = false)
    {
        // A second local finish is ignored, while an authoritative one still overwrites the
        // outcome.
        if (_state == GamemodeState.Finished && !authoritative) return;
        _state = GamemodeState.Finished;
        _survivalFinish = lastCarStanding;

        foreach (var player in Players)
            if (player.Car is { } car) car.CarPhysics.Halted = true;

        // Wasted and last-car-standing victories get their own messages; otherwise FinishHud
        // receives nulls.
        StandardRace.FinishHud(HudState, ClientPlayer, winner,
            wastedVictory ? "You won, all other cars have been wasted!" :
            lastCarStanding ? "You won, you're the last car standing!" : null,
            lastCarStanding ? $"{winner?.Info.PlayerName} is the last car standing, race over!" : null,
            wastedVictory ? "YOU WASTED 'EM!" : null);
    }
}
