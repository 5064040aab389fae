/*
 * Runs the server side of a Rocket race as a state machine. Begin makes a progress record for each
 * player, StartRace starts a countdown, and GameTick turns that into a live race that counts
 * server ticks and tracks each player's wasted status. Client events feed it: checkpoint crossings
 * update lap, checkpoint and position after a plausibility check, and reaching the lap count ends
 * the race with that client as winner. Forfeits and disconnects mark players out, and the race
 * ends with no winner once all are out. Ending bumps a revision that confirmations must match,
 * broadcasts the result and reports standings to the host, while CaptureState snapshots the
 * current phase.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using FixedMathSharp;
using Maxine.Extensions.Mathematics;
using NFMWorld.DriverInterface;
using NFMWorldLibrary.Backend;
using NFMWorldLibrary.Backend.Gamemodes;
using NFMWorldLibrary.Gamemodes;
using NFMWorldLibrary.Gamemodes.DotNet;
using NFMWorldLibrary.Multiplayer;
using MemoryPack;

namespace NFMWorld.Gamemode.Rocket;

/// <summary>
/// Authoritative server-side rules for Rocket races.
/// </summary>
public sealed class RocketServerGamemode : PluginServerGamemode
{
    /// <summary>
    /// GameTick, CaptureState and the event handlers all branch on this, and EndRace keeps it at
    /// Finished until Begin or a resume changes it.
    /// </summary>
    private RocketServerState _state;
    /// <summary>
    /// Sub-ticks left before the next countdown step; StandardRace.TickCountdown reloads it from
    /// ServerCountdownInterval.
    /// </summary>
    private int _countdownInner;
    private int _countdown;
    /// <summary>
    /// Counts only while InProgress and is reset to zero by StartRace; it stamps wasted tracking
    /// and forfeit times.
    /// </summary>
    private int _serverTick;
    private bool _provisional;
    /// <summary>
    /// Bumped by every EndRace and sent with RaceFinishedEvent. A ConfirmFinishEvent with a
    /// different Revision is ignored, so a confirmation of an earlier finish cannot complete a
    /// later one.
    /// </summary>
    private int _finishRevision;
    private readonly Dictionary<Guid, PerPlayerGamemodeInfo> _perPlayer = new();
    /// <summary>
    /// Index into Players of the winner, or -1 for none; CompleteRace maps it back to an id.
    /// </summary>
    private int _winnerSlot = -1;

    private sealed class PerPlayerGamemodeInfo
    {
        public RaceProgress Progress = null!;
    }

    /// <summary>
    /// Creates a Rocket server instance.
    /// </summary>
    /// <param name="parameters">Static server parameters supplied by the host.</param>
    /// <param name="context">Host capabilities for the active server gamemode.</param>
    /// <param name="gamemodeId">Stable gamemode id assigned by the host.</param>
    /// <param name="config">Optional gamemode-defined configuration.</param>
    public RocketServerGamemode(
        ServerGamemodeParameters parameters,
        IServerGamemodeContext context,
        string gamemodeId,
        Dictionary<string, object>? config = null)
        : base(parameters, context, gamemodeId, config)
    {
    }

    /// <inheritdoc />
    public override void Begin()
    {
        base.Begin();
        _perPlayer.Clear();
        _countdownInner = GamemodeUtils.ServerCountdownInterval;
        _countdown = 3;
        _state = RocketServerState.WaitingToStart;
        _winnerSlot = -1;
        _provisional = false;
        _finishRevision = 0;
        // Only players present when Begin runs get an entry; the handlers below skip ids without
        // one.
        foreach (var player in Players)
            _perPlayer[player.Id] = new PerPlayerGamemodeInfo { Progress = new RaceProgress { PlayerId = player.Id } };
    }

    /// <inheritdoc />
    public override void StartRace()
    {
        base.StartRace();
        _state = RocketServerState.Countdown;
        _countdown = 3;
        _countdownInner = GamemodeUtils.ServerCountdownInterval;
        _serverTick = 0;
    }

    /// <inheritdoc />
    public override void GameTick()
    {
        base.GameTick();
        switch (_state)
        {
            case RocketServerState.Countdown:
                // TickCountdown returns false until the countdown runs out; only then does the
                // race go live and clients get the go signal.
                if (!StandardRace.TickCountdown(ref _countdownInner, ref _countdown, GamemodeUtils.ServerCountdownInterval)) break;
                _state = RocketServerState.InProgress;
                BroadcastEvent<ServerToClientEvent>(new CountdownGoEvent());
                break;
            case RocketServerState.InProgress:
                _serverTick++;
                foreach (var (id, info) in _perPlayer)
                    info.Progress.TrackWasted(IsPlayerWasted(id), _serverTick);
                break;
        }
    }

    /// <inheritdoc />
    public override ReadOnlyMemory<byte>? CaptureState()
    {
        if (_state == RocketServerState.WaitingToStart) return null;
        // A finished race reports winner slot and revision. Otherwise it reports whether racing
        // has begun and the countdown, which is sent as 0 outside Countdown.
        ServerToClientEvent ev = _state == RocketServerState.Finished
            ? new RaceFinishedEvent(_winnerSlot) { Revision = _finishRevision }
            : new RaceStateEvent(_state == RocketServerState.InProgress, _state == RocketServerState.Countdown ? _countdown : 0);
        return MemoryPackSerializer.Serialize(in ev);
    }

    /// <inheritdoc />
    public override void OnClientEvent(Guid clientId, ReadOnlySpan<byte> payload)
    {
        base.OnClientEvent(clientId, payload);
        switch (MemoryPackSerializer.Deserialize<ClientToServerEvent>(payload))
        {
            case ConfirmFinishEvent c:
                // The race must be finished and provisional, the revision must match, and the
                // sender must be a human player who has not forfeited. TryResumeRace runs last, so
                // only after all of these pass, and a resumed race is not completed.
                if (_state == RocketServerState.Finished && _provisional && c.Revision == _finishRevision
                    && Players.Any(player => player.Id == clientId && !player.IsBot)
                    && _perPlayer.TryGetValue(clientId, out var finisher) && !finisher.Progress.Forfeited
                    && !TryResumeRace())
                {
                    _provisional = false;
                    CompleteRace();
                }
                return;
            case ForfeitEvent:
                Forfeit(clientId);
                return;
            case CheckpointEvent { Index: var index, Lap: var lap }:
                // Crossings from unknown or forfeited players, or after the finish, change
                // nothing.
                if (!_perPlayer.TryGetValue(clientId, out var info) || info.Progress.Forfeited || _state == RocketServerState.Finished) return;
                var progress = info.Progress;
                if (!StandardRace.IsPlausibleCheckpoint(index, lap, progress.Checkpoint, progress.Lap, CurrentStage.Checkpoints.Count, CurrentStage.Nlaps,
                        GetPlayerPosition(clientId), CurrentStage.Checkpoints)) return;
                progress.Lap = lap;
                progress.Checkpoint = index;
                // Ties on progress go by arrival: every racer already at or past this checkpoint is ahead.
                progress.Position = _perPlayer.Values.Count(other => other != info && (other.Progress.Lap, other.Progress.Checkpoint).CompareTo((lap, index)) >= 0);
                if (lap >= CurrentStage.Nlaps) EndRace(clientId);
                break;
        }
    }

    /// <inheritdoc />
    public override void OnClientDisconnected(Guid clientId)
    {
        Forfeit(clientId);
        foreach (var player in Players)
            if (player.IsBot && player.OwnerId == clientId) Forfeit(player.Id);
        // Once every human has forfeited, nobody is left to confirm, so the results are reported
        // with the provisional flag cleared.
        if (_provisional && Players.Where(player => !player.IsBot).All(player => _perPlayer[player.Id].Progress.Forfeited))
        {
            _provisional = false;
            CompleteRace();
        }
    }

    private void Forfeit(Guid playerId)
    {
        // Repeat forfeits are no-ops, so WastedAt keeps the first tick.
        if (!_perPlayer.TryGetValue(playerId, out var info) || info.Progress.Forfeited) return;
        info.Progress.Forfeited = true;
        info.Progress.WastedAt = _serverTick;
        // Players.Count is beyond any position a checkpoint can give, since at most Count - 1
        // others are counted.
        info.Progress.Position = Players.Count;
        if (_perPlayer.Values.All(p => p.Progress.Forfeited)) EndRace();
    }

    private void EndRace(Guid? winner = null)
    {
        // Stops a later finisher or forfeit from overwriting the winner or bumping the revision
        // again.
        if (_state == RocketServerState.Finished) return;
        _state = RocketServerState.Finished;
        _winnerSlot = -1;
        for (int i = 0; i < Players.Count; i++)
            if (winner == Players[i].Id) { _winnerSlot = i; break; }
        _finishRevision++;
        BroadcastEvent<ServerToClientEvent>(new RaceFinishedEvent(_winnerSlot) { Revision = _finishRevision });
        CompleteRace();
    }

    private bool TryResumeRace()
    {
        bool resumed = false;
        // Uses |= rather than || so every player's progress is updated even after one call returns
        // true.
        foreach (var (id, info) in _perPlayer)
            resumed |= info.Progress.TrackWasted(IsPlayerWasted(id), _serverTick);
        if (!resumed) return false;
        _state = RocketServerState.InProgress;
        _provisional = false;
        _winnerSlot = -1;
        ResumeRace();
        BroadcastEvent<ServerToClientEvent>(new RaceResumedEvent());
        return true;
    }

    private void CompleteRace()
    {
        var progress = _perPlayer.Values.Select(v => v.Progress).ToArray();
        Guid? winner = _winnerSlot < 0 ? null : Players[_winnerSlot].Id;
        // Elapsed time is always zero here; standings come from every progress record plus the
        // winner id.
        FinishRace(TimeSpan.Zero, StandardRace.BuildStandings(Players, progress, winner), _provisional);
    }
}
