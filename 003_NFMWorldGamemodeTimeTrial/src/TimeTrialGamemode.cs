/*
 * Runs one client's time trial as a state machine that moves from countdown to in progress to
 * finished. Begin and Reset rebuild the run, and each GameTick then dispatches on the current
 * state. While the run is in progress, the client's car goes through fix hoops and checkpoints,
 * its splits and inputs are recorded into the current SavedTimeTrial, and in solo play a ghost
 * replays the best saved run on the same tick counter. In multiplayer, RaceStateEvent payloads
 * from the server drive the countdown and the start, a FinishedEvent reports the local finish, and
 * the server's race-finished callback halts every car. On completion the run is compared with the
 * best run and reported through ClientCallbacks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using FixedMathSharp;
using NFMWorldLibrary.Backend;
using NFMWorldLibrary.Backend.Gamemodes;
using NFMWorldLibrary.Files;
using NFMWorldLibrary.Gamemodes;
using NFMWorldLibrary.Gamemodes.DotNet;
using NFMWorldLibrary.Helpers;
using NFMWorldLibrary.Util;
using Key = NFMWorld.DriverInterface.Key;
using Keys = NFMWorld.DriverInterface.Keys;

namespace NFMWorld.Gamemode.TimeTrial;

public class TimeTrialGamemode : PluginGamemode
{
    /// <summary>
    /// Read once from the config; simulation runs skip the countdown, recording and ghost, and
    /// ignore server race state.
    /// </summary>
    private readonly bool _simulation;
    private readonly bool _multiplayer;

    private TimeTrialState _state;

    /// <summary>
    /// Whole countdown steps shown on the HUD; _countdownInner counts the ticks left before the
    /// next step, refilled from GamemodeUtils.CountdownInterval.
    /// </summary>
    private int _countdown;
    private int _countdownInner;

    /// <summary>
    /// Ticks spent in progress; the ghost reads the best run's recorded inputs at this index, so
    /// both cars share one timeline.
    /// </summary>
    private int _tick;
    /// <summary>
    /// Set to _tick when the ghost completes all laps; after that the ghost is no longer driven and
    /// UpdatePosition compares finish ticks.
    /// </summary>
    private int? _ghostFinishTick;
    private int? _ghostIndex;

    /// <summary>
    /// Guards TickFinished so completion is reported and the finish text is rendered once per run.
    /// </summary>
    private bool _written;

    /// <summary>
    /// The saved best run for this car and stage, kept across resets; _current is the run being
    /// recorded and is null in simulation or without a client car.
    /// </summary>
    private SavedTimeTrial? _best;
    private SavedTimeTrial? _current;

    private readonly Stopwatch _timer = new();

    public TimeTrialGamemode(
        ClientGamemodeParameters clientGamemodeParameters,
        IGamemodeContext gamemodeContext,
        string gamemodeId,
        Dictionary<string, object>? config = null
    ) : base(clientGamemodeParameters, gamemodeContext, gamemodeId, config)
    {
        // True only when the config exists, has a "simulation" key and that value is a boolean
        // true; a missing key or any other type gives false.
        _simulation = Config is { } c && c.TryGetValue("simulation", out var value) && value is bool { } b && b;
        _multiplayer = IsMultiplayer;
    }

    public override bool UsesStandardRaceCompletion => true;

    public override void Begin()
    {
        if (!ValidateStage())
            return;
        base.Begin();
        SetupRun();
    }

    public override void Reset()
    {
        // Restarting is solo only; in multiplayer the server owns the race, so R and Reset do
        // nothing.
        if (_multiplayer || !ValidateStage())
            return;
        base.Reset();
        SetupRun();
    }

    private void SetupRun()
    {
        _tick = 0;
        _ghostFinishTick = null;
        _ghostIndex = null;
        _written = false;
        _timer.Reset();

        // Simulation runs have no countdown, so the stopwatch starts at once.
        if (_simulation)
        {
            _state = TimeTrialState.InProgress;
            _timer.Start();
        }
        else
        {
            _state = TimeTrialState.Countdown;
            _countdown = 3;
            _countdownInner = GamemodeUtils.CountdownInterval;
        }

        // Strip fake boost players, reset all cars
        RemoveFakePlayers();
        for (int i = 0; i < Players.Count; i++)
        {
            var p = Players[i];
            p.Car = new BackendCar(p.Info, i, Fixed64.Zero, Fixed64.Zero);
            // Every car but the client's own is drawn half transparent.
            if (p != ClientPlayer)
                ClientCallbacks.GetClientCarCallbacks(p.Car).AlphaOverride = 0.5f;
        }

        // Must run before SetupGhost, which reads the _best value that SetupPlayer loads.
        SetupPlayer();
        SetupGhost();
        UpdatePosition();
    }

    // ---------------- Ticking ----------------

    public override void GameTick()
    {
        // An unavailable run does no ticking at all, not even the base tick.
        if (_state == TimeTrialState.Unavailable)
            return;
        base.GameTick();
        switch (_state)
        {
            case TimeTrialState.Countdown:
                TickCountdown();
                break;
            case TimeTrialState.InProgress:
                TickInProgress();
                break;
            case TimeTrialState.Finished:
                TickFinished();
                break;
            default:
                // States other than these three throw here.
                throw new ArgumentOutOfRangeException();
        }
    }

    public override void KeyPressed(Key key, in Keys keys)
    {
        base.KeyPressed(key, in keys);
        // In multiplayer this only reaches Reset, which returns at once.
        if (key == Key.R)
            Reset();
    }

    /// <summary>
    /// A time trial needs checkpoints to measure anything. Stages without
    /// them mark the run as unavailable and show a message instead.
    /// </summary>
    private bool ValidateStage()
    {
        if (CurrentStage.Checkpoints.Count > 0)
            return true;
        _state = TimeTrialState.Unavailable;
        _timer.Reset();
        HudState.CountdownTimer = 0;
        HudState.LapTime = 0;
        HudState.Position = 0;
        HudState.TotalRacers = 0;
        HudState.StateText = "Time trial unavailable: this stage has no checkpoints.";
        HudState.StateTextEndsAt = null;
        return false;
    }

    /// <summary>
    /// Example with CountdownInterval N: the HUD shows 3 for N ticks, then 2, then 1, and driving
    /// starts when the count reaches 0.
    /// </summary>
    private void TickCountdown()
    {
        _countdownInner--;
        HudState.CountdownTimer = _countdown;
        if (_countdownInner > 0)
            return;

        _countdownInner = GamemodeUtils.CountdownInterval;
        // In multiplayer the count floors at 1, so the client never starts by itself and waits for
        // the server's RaceStateEvent.
        _countdown = Math.Max(_multiplayer ? 1 : 0, _countdown - 1);
        if (_countdown > 0)
            return;

        HudState.CountdownTimer = 0;
        _state = TimeTrialState.InProgress;
        _timer.Start();
    }

    /// <summary>Tells the server that this client gives up the race</summary>
    public override void Forfeit()
    {
        // Without a client player nothing is sent.
        if (ClientPlayer != null)
            SendServerEvent<ClientToServerEvent>(new ForfeitEvent());
    }

    public override void OnServerEvent(ReadOnlySpan<byte> payload) => ApplyServerState(payload);
    public override void OnServerState(ReadOnlySpan<byte> payload) => ApplyServerState(payload);

    /// <summary>
    /// Follows the server's race state: in multiplayer the countdown and the start of
    /// driving come from the server, which also catches late joiners up.
    /// </summary>
    private void ApplyServerState(ReadOnlySpan<byte> payload)
    {
        // Ignored in solo, in simulation, on an unavailable stage, or when the payload
        // deserializes to null.
        if (!_multiplayer || _simulation || _state == TimeTrialState.Unavailable
            || MemoryPack.MemoryPackSerializer.Deserialize<RaceStateEvent>(payload) is not { } state)
        {
            return;
        }

        _countdown = state.Countdown;
        _countdownInner = GamemodeUtils.CountdownInterval;
        HudState.CountdownTimer = state.Countdown;

        // A client that has already finished stays finished even if the server still reports the
        // race as running.
        if (state.InProgress && _state != TimeTrialState.Finished)
        {
            _state = TimeTrialState.InProgress;
            _timer.Start();
        }
        else if (!state.InProgress)
        {
            // Back to countdown; the HUD count was already copied from the server above.
            _state = TimeTrialState.Countdown;
        }
    }

    /// <summary>
    /// The server has ended the race: stop the timer and halt every car.
    /// </summary>
    public override void OnServerRaceFinished(RaceResults results)
    {
        if (_state == TimeTrialState.Unavailable)
            return;
        _state = TimeTrialState.Finished;
        _timer.Stop();
        HudState.Finished = true;
        foreach (var p in Players)
        {
            var car = p.Car;
            if (car != null)
                car.CarPhysics.Halted = true;
        }

        var clientCar = ClientPlayer?.Car;
        // The time is shown only if the client completed every lap; a race the server ends early
        // just says "Finished!".
        if (clientCar is { CurrentLap: var lap } && lap >= CurrentStage.Nlaps)
            RenderFinishedText();
        else
            HudState.StateText = "Finished!";
    }

    /// <summary>
    /// Drives the cars of the other real players; their standings arrive from the server,
    /// so they don't go through the checkpoint logic here.
    /// </summary>
    private void TickRemoteCars()
    {
        foreach (var p in Players)
        {
            // The client's car is driven by TickInProgress or TickFinished instead, and fake
            // players are skipped.
            if (p == ClientPlayer || p.IsFake)
                continue;
            var car = p.Car;
            if (car == null)
                continue;
            FixHoopHelper.HandleFixHoops(CurrentStage, car);
            car.Drive(CurrentStage);
        }
    }

    private void TickInProgress()
    {
        TickRemoteCars();

        if (ClientPlayer?.Car is { } car)
        {
            FixHoopHelper.HandleFixHoops(CurrentStage, car);
            // HandleCheckPoint returns true when a checkpoint is passed, and the elapsed
            // milliseconds are stored as a split.
            if (CheckPointHelper.HandleCheckPoint(CurrentStage, car))
                _current?.RecordSplit((long)_timer.Elapsed.TotalMilliseconds);
            car.Drive(CurrentStage);

            UpdateHudAndSounds(car);
            // CurrentLap counts completed laps, so it is shown one higher and capped; with Nlaps 3
            // and CurrentLap 3 the HUD shows lap 3.
            HudState.Lap = Math.Min(car.CurrentLap + 1, CurrentStage.Nlaps);
            HudState.LapTime = (int)_timer.Elapsed.TotalMilliseconds;

            // Recorded after Drive and before the ghost steps, both at the current _tick.
            _current?.RecordTick(car);
            ApplyGhost();

            // Leaving InProgress here means _tick is not incremented for this tick, so it stays at
            // the finishing tick that UpdatePosition compares.
            if (car.CurrentLap >= CurrentStage.Nlaps)
            {
                _state = TimeTrialState.Finished;
                car.CarPhysics.Halted = true;
                SendServerEvent<ClientToServerEvent>(new FinishedEvent());
                _timer.Stop();
            }
        }

        UpdatePosition();
        if (_state == TimeTrialState.InProgress) _tick++;
    }

    private void TickFinished()
    {
        TickRemoteCars();
        UpdatePosition();

        var car = ClientPlayer?.Car;
        if (car == null)
            return;
        car.Drive(CurrentStage);
        // Completion is written once, and only when the client actually completed all laps.
        if (_written || car.CurrentLap < CurrentStage.Nlaps)
            return;
        _written = true;
        NotifyCompleted();
        RenderFinishedText();
    }

    // ---------------- Players ----------------

    private void SetupPlayer()
    {
        var prevBest = _best;
        _best = null;
        _current = null;

        HudState.Finished = false;
        HudState.ClientWon = false;
        HudState.ClientLost = false;
        HudState.Lap = 1;
        HudState.TotalLaps = CurrentStage.Nlaps;
        HudState.LapTime = 0;
        HudState.Speed = 0f;
        HudState.CountdownTimer = _simulation ? 0 : _countdown;
        HudState.Position = 1;
        HudState.TotalRacers = 1;
        HudState.StateText = "";
        HudState.StateTextEndsAt = null;
        ClientCallbacks.ResetCheckpointGlow();

        // Simulation runs have nothing to record
        if (_simulation || ClientPlayer?.Car is not { } car)
            return;

        // The previous best is reused only when both car name and stage path match; otherwise it
        // is loaded again from storage.
        _best = prevBest is { CarName: var carName, StageName: var path } && carName == car.Player.CarName && path == CurrentStage.Path
            ? prevBest
            : SavedTimeTrial.Load(car.Player.CarName, CurrentStage.Path);

        _current = new SavedTimeTrial(car.Player.CarName, CurrentStage.Path, CurrentStage.StageLoader, car.Rad);
    }

    #region Ghost

    private void SetupGhost()
    {
        // No ghost in multiplayer or simulation runs, nor without a saved best run
        if (_multiplayer || _simulation || _best == null || ClientPlayer?.Car is not { } source)
            return;

        // The ghost is appended, so its index is the old player count.
        var index = Players.Count;
        // Built from the client's car, starting at lap 0 and not damaging stage objects.
        var ghost = new BackendCar(source, index, false)
        {
            CurrentLap = 0,
            DamagesStageObjects = false
        };
        Players.Add(new ClientSidePlayer(source.Player, index, true)
        {
            Car = ghost
        });
        _ghostIndex = index;
        ClientCallbacks.GetClientCarCallbacks(ghost).AlphaOverride = 0.5f;
    }

    /// <summary>Drive the ghost from its recorded input off the client's tick timeline</summary>
    private void ApplyGhost()
    {
        // The ghost stops once it has finished, or if its index no longer exists.
        if (_best == null || _ghostIndex is not { } index || index >= Players.Count || _ghostFinishTick.HasValue)
            return;
        if (Players[index].Car is not { } ghost)
            return;

        // When the recording has no entry for this tick, the ghost keeps its previous controls.
        if (_best.GetTick(_tick) is { } controls)
            ghost.Control.Decode(controls);
        FixHoopHelper.HandleFixHoops(CurrentStage, ghost);
        CheckPointHelper.HandleCheckPoint(CurrentStage, ghost);
        ghost.Drive(CurrentStage);

        if (ghost.CurrentLap >= CurrentStage.Nlaps)
        {
            _ghostFinishTick = _tick;
            ghost.CarPhysics.Halted = true;
        }
    }

    #endregion

    private void UpdatePosition()
    {
        if (_multiplayer)
        {
            if (Players.Count > 1)
                CheckPointHelper.CalculatePositions(CurrentStage, Players);
            HudState.TotalRacers = Players.Count;
            // Placement is zero-based, so one is added; with no client car the position shows 0.
            HudState.Position = ClientPlayer?.Car?.Placement + 1 ?? 0;
            return;
        }
        HudState.Position = 1;
        HudState.TotalRacers = 1;

        if (ClientPlayer?.Car is not { } player || _ghostIndex is not { } index || index >= Players.Count || Players[index].Car is not { } ghost)
            return;

        HudState.TotalRacers = 2;
        if (_ghostFinishTick.HasValue)
        {
            // When the ghost has finished, the client is first only if it also finished on that
            // same tick; if it finished later, _tick is frozen past the ghost's tick, giving 2. If
            // the client finishes first, the ghost is never driven again, so this branch never
            // runs and the 1 set above stays.
            HudState.Position = player.CurrentLap >= CurrentStage.Nlaps && _ghostFinishTick.Value == _tick ? 1 : 2;
        }
        else if (player.CurrentLap < CurrentStage.Nlaps)
        {
            // Comparing on progress, not the wrapped index.
            if (player.TotalCheckpoint != ghost.TotalCheckpoint)
            {
                // Compare on progress, not the wrapped index - a checkpoint reset would flip an index compare
                HudState.Position = player.TotalCheckpoint > ghost.TotalCheckpoint ? 1 : 2;
            }
            else if (player.CurrentCheckpoint < CurrentStage.Checkpoints.Count)
            {
                var target = CurrentStage.Checkpoints[player.CurrentCheckpoint].Position;
                var pDx = (double)(player.Position.X - target.X);
                var pDz = (double)(player.Position.Z - target.Z);
                var gDx = (double)(ghost.Position.X - target.X);
                var gDz = (double)(ghost.Position.Z - target.Z);

                var pDist = pDx * pDx + pDz * pDz;
                var gDist = gDx * gDx + gDz * gDz;

                HudState.Position = pDist <= gDist ? 1 : 2;
            }
        }

        // The two zero-based placements always split into 0 and 1.
        player.Placement = HudState.Position - 1;
        ghost.Placement = 1 - player.Placement;
    }

    private void NotifyCompleted()
    {
        if (_simulation || _current is not { } current)
            return;
        // Clearing _current makes any later call a no-op.
        _current = null;
        // With no saved best, any completed run counts as an improvement.
        var improved = _best == null || current.IsFasterThan(_best);
        if (improved)
            _best = current;
        ClientCallbacks.TimeTrialCompleted(current, improved);
    }

    private void RenderFinishedText()
    {
        // Example: 83456 ms gives 83456/60000 = 1 minute, 23456/1000 = 23 seconds and 456 ms,
        // shown as "01:23.456".
        var timeMs = (long)_timer.Elapsed.TotalMilliseconds;
        // In multiplayer, "Waiting for other players..." is shown until the server's race-finished
        // call sets HudState.Finished; solo runs get the restart hint instead.
        var hint = _multiplayer
            ? HudState.Finished ? "" : "\nWaiting for other players..."
            : "\nPress R to restart";
        HudState.StateText = $"Finished! Time: {timeMs / 60000:D2}:{(timeMs % 60000) / 1000:D2}.{timeMs % 1000:D3}" + hint;
        HudState.StateTextEndsAt = null;
    }

    private void RemoveFakePlayers()
    {
        // Walks backwards so RemoveAt does not shift entries that are still to be checked.
        for (var i = Players.Count - 1; i >= 0; i--)
        {
            if (Players[i].IsFake)
                Players.RemoveAt(i);
        }
    }
}
