/*
 * Runs the server side of a player-versus-player race. Begin rebuilds the per-player records and
 * reads the rules from config, StartRace arms a three-step countdown, and GameTick drives the
 * state from Countdown through InProgress to Finished. Client events feed checkpoint progress,
 * forfeits, confirmations and fix-hoop use into the shared per-player dictionary. The wasting rule
 * and the standings order both read that dictionary. A last-car-standing finish stays provisional
 * while a wasted car could come back: later ticks watch for a revival, and a human's confirmation
 * or the last human leaving settles the result.
 */
using FixedMathSharp;

using NFMWorldLibrary.Backend;
using NFMWorldLibrary.Backend.Gamemodes;
using NFMWorldLibrary.Gamemodes;
using NFMWorldLibrary.Gamemodes.DotNet;
using NFMWorldLibrary.Helpers;
using NFMWorldLibrary.Multiplayer;
using NFMWorldLibrary.Util;

using MemoryPack;

namespace NFMWorld.Gamemode.Pvp;

public class PvpServerGamemode : PluginServerGamemode
{
    /// <summary>
    /// Filled in Begin for every entry of Players; ids added later fail TryGetValue and are ignored
    /// by the handlers that use it.
    /// </summary>
    private readonly Dictionary<Guid, PerPlayerGamemodeInfo> _perPlayer = [];

    private ServerGamemodeState _state = ServerGamemodeState.WaitingToStart;
    /// <summary>
    /// Ticks left in the current countdown step, reloaded from ServerCountdownInterval; with an
    /// interval of N the race starts after 3*N countdown ticks.
    /// </summary>
    private int                 _countdownInner;
    private int                 _countdown;

    /// <summary>
    /// Wasting enables the last-car-standing rule, and Racing enables checkpoint progress and
    /// progress-based ordering.
    /// </summary>
    private RaceConstraint _constraint = RaceConstraint.Both;
    /// <summary>
    /// Counts ticks in progress, and keeps counting during a provisional finish; it timestamps
    /// WastedAt and the fix-hoop lockout.
    /// </summary>
    private int            _serverTick;

    private double _wallCountdownSeconds;
    private int    _wallTicks;
    /// <summary>
    /// Index of the next unsent entry in WallWarnings; equal to its length once all are sent.
    /// </summary>
    private int    _nextWallWarning;

    /// <summary>
    /// Uses left per fix hoop. It stays empty when fixes per hoop is zero or less, so every hoop
    /// index then fails the bounds check in UseFixHoop.
    /// </summary>
    private int[] _remainingFixes = [];

    /// <summary>Seat (order in <see cref="Players"/>) of the race winner, -1 if unknown.</summary>
    private int _winnerSlot = -1;

    /// <summary>
    /// Set only by a last-car-standing finish where every other racer is wasted rather than
    /// forfeited.
    /// </summary>
    private bool _wastedVictory;
    private bool _lastCarStanding;

    /// <summary>Whether the race is over only <em>provisionally</em> — a wasted car may still come back,
    /// so the race can still <see cref="TryResumeRace">resume</see>.</summary>
    private bool _provisional;

    /// <summary>Distinguishes successive provisional finishes; clients echo it back.</summary>
    private int _finishRevision;

    public PvpServerGamemode(
        ServerGamemodeParameters parameters,
        IServerGamemodeContext context,
        string gamemodeId,
        Dictionary<string, object>? config = null
    ) : base(parameters, context, gamemodeId, config)
    {
    }

    /// <summary>
    /// Lap and Checkpoint hold the last accepted progress claim; NextFixTick is the first server
    /// tick at which the racer may use a hoop again.
    /// </summary>
    private sealed class PerPlayerGamemodeInfo
    {
        public byte   Lap;
        public ushort Checkpoint;
        public bool   Forfeited;
        public int    NextFixTick;

        /// <summary>The server tick the player's car became wasted, or -1 while it runs. Wasted cars have
        /// no position, so they are ordered by this instead.</summary>
        public int WastedAt = -1;
    }

    public override void Begin()
    {
        base.Begin();
        _perPlayer.Clear();

        _countdownInner = GamemodeUtils.ServerCountdownInterval;
        _countdown      = 3;
        _state          = ServerGamemodeState.WaitingToStart;

        // Read again on every Begin, so config changes take effect from the next race.
        _constraint = RaceConstraint.From(Config);

        // converging walls: a timed squeeze of the arena
        _wallCountdownSeconds = CurrentStage.Walls.Enabled
            ? ConvergingWalls.From(Config).Minutes * 60
            : 0;
        _nextWallWarning      = 0;

        // Written onto the stage because RecordCheckpoint and IsPlausibleProgress compare laps
        // against CurrentStage.Nlaps.
        CurrentStage.Nlaps = PvpRules.Laps(CurrentStage, _constraint, Config);

        var fixesPerHoop = PvpRules.FixesPerHoop(Config);

        _remainingFixes = fixesPerHoop > 0 ? new int[CurrentStage.FixHoops.Count] : [];

        // Filling an empty array does nothing, so a zero setting leaves no hoops.
        Array.Fill(_remainingFixes, fixesPerHoop);

        _winnerSlot           = -1;
        _wastedVictory        = false;
        _lastCarStanding      = false;
        _provisional          = false;
        _finishRevision       = 0;

        foreach (var player in Players)
        {
            _perPlayer[player.Id] = new PerPlayerGamemodeInfo();
        }
    }

    public override ReadOnlyMemory<byte>? CaptureState()
    {
        // before the countdown is out, this gamemode has no state beyond the client's own count of it
        if (_state == ServerGamemodeState.WaitingToStart)
        {
            // Returning null means the client's own countdown is all the state a joiner gets.
            return null;
        }

        // re-sent on top of the client's own countdown on every join
        ServerToClientEvent state = _state == ServerGamemodeState.Finished
            ? new RaceFinishedEvent(_winnerSlot, _wastedVictory, _lastCarStanding) { Revision = _finishRevision }
            : new RaceStateEvent(_state == ServerGamemodeState.InProgress,
                _state == ServerGamemodeState.Countdown ? _countdown : 0);

        // and refresh the match's fix hoops too, so a join mid-race sees only what is really left
        var stateData = MemoryPackSerializer.Serialize(in state);

        // When hoops exist, the serialized state event travels inside a FixHoopSnapshotEvent, so
        // one payload carries both.
        if (_remainingFixes.Length != 0)
        {
            ServerToClientEvent snapshot = new FixHoopSnapshotEvent(stateData, _remainingFixes);

            return MemoryPackSerializer.Serialize(in snapshot);
        }

        return stateData;
    }

    public override void StartRace()
    {
        base.StartRace();

        _state          = ServerGamemodeState.Countdown;
        _countdown      = 3;
        _countdownInner = GamemodeUtils.ServerCountdownInterval;
        // Both counters only advance after GO, so wall time and wasted timestamps measure race
        // time, not the countdown.
        _serverTick  = 0;
        _wallTicks   = 0;
    }

    public override void GameTick()
    {
        base.GameTick();

        switch (_state)
        {
            case ServerGamemodeState.Countdown:
            {
                _countdownInner--;

                if (_countdownInner <= 0)
                {
                    _countdownInner = GamemodeUtils.ServerCountdownInterval;
                    // Each step lasts one full interval, and the step reaching zero switches to
                    // InProgress in that same tick.
                    _countdown--;

                    if (_countdown <= 0)
                    {
                        _state = ServerGamemodeState.InProgress;
                        BroadcastEvent(new CountdownGoEvent());
                        // Sent at GO with zero wall ticks elapsed, so any mark at or above the
                        // whole wall time fires at once, for example the 60 mark of a one-minute
                        // wall.
                        BroadcastWallWarnings();
                    }
                }

                break;
            }

            case ServerGamemodeState.InProgress:
            {
                _serverTick++;
                _wallTicks++;

                BroadcastWallWarnings();
                // TrackWasted must update WastedAt before CheckConstraint counts the cars still
                // alive.
                TrackWasted();
                CheckConstraint();

                break;
            }

            case ServerGamemodeState.Finished:
            {
                // a provisional finish resumes racing as soon as a wasted car comes back
                if (_provisional)
                {
                    // The tick keeps advancing so that cars wasted during a provisional finish
                    // still get distinct timestamps.
                    _serverTick++;
                    TryResumeRace();
                }

                break;
            }
        }
    }

    /// <summary>
    /// Seconds of wall time remaining, in descending order, ending at the squeeze itself.
    /// </summary>
    private static readonly int[] WallWarnings = [60, 30, 10, 0];

    private void BroadcastWallWarnings()
    {
        if (_wallCountdownSeconds <= 0 || _nextWallWarning == WallWarnings.Length)
        {
            return;
        }

        // Example: a two-minute wall is 120 seconds; after 90 seconds, 30 remain, which passes the
        // 30 mark.
        var remaining = _wallCountdownSeconds - _wallTicks / TicksPerSecond;

        // Several marks can pass in one call, and they are sent in order.
        while (_nextWallWarning < WallWarnings.Length && remaining <= WallWarnings[_nextWallWarning])
        {
            var mark = WallWarnings[_nextWallWarning++];

            // a race shorter than a warning still reports its actual end — the 0 mark
            if (mark <= _wallCountdownSeconds)
            {
                BroadcastEvent(new WallWarningEvent(mark));
            }
        }
    }

    private void CheckConstraint()
    {
        // A single-entry dictionary or a disabled wasting rule never ends the race from this
        // check.
        if (!_constraint.Wasting || _perPlayer.Count <= 1)
            return;
        var alive = 0;

        foreach (var info in _perPlayer.Values)
        {
            if (!info.Forfeited && info.WastedAt < 0)
                alive++;
        }

        // last car standing (matches of 2+ cars); a solo match never ends by crashing out
        if (alive <= 1)
        {
            // When no car is alive the survivor is a default pair, and null is passed, so the race
            // ends with no winner.
            var survivor = _perPlayer.FirstOrDefault(player => !player.Value.Forfeited && player.Value.WastedAt < 0);

            EndRace(alive == 1 ? survivor.Key : null,
                lastCarStanding: true);
        }
    }

    private void EndRace(Guid? winner = null, bool lastCarStanding = false)
    {
        // Makes repeated end calls harmless; only TryResumeRace leaves the Finished state.
        if (_state == ServerGamemodeState.Finished)
            return;
        _state  = ServerGamemodeState.Finished;
        _winnerSlot = -1;

        // The winner is stored as its seat index in Players, and a null winner leaves -1.
        for (var i = 0; i < Players.Count; i++)
        {
            if (winner == Players[i].Id)
            {
                _winnerSlot = i;

                break;
            }
        }

        _lastCarStanding = lastCarStanding;
        // Provisional only if some car that has not forfeited is wasted, since only such a car
        // could recover.
        _provisional     = lastCarStanding && _perPlayer.Values.Any(info => !info.Forfeited && info.WastedAt >= 0);
        // A new revision on every finish lets a stale ConfirmFinishEvent from an earlier
        // provisional finish be rejected.
        _finishRevision++;

        // True only when each other racer is wasted and none forfeited.
        _wastedVictory = lastCarStanding && winner != null && _perPlayer.All(player =>
            player.Key == winner
            || (!player.Value.Forfeited && player.Value.WastedAt >= 0));

        BroadcastEvent(new RaceFinishedEvent(_winnerSlot, _wastedVictory, lastCarStanding) { Revision = _finishRevision });
        CompleteRace();
    }

    /// <summary>Resumes racing after a provisional finish if a wasted car has come back.</summary>
    private bool TryResumeRace()
    {
        // Nothing changes unless some wasted car has recovered.
        if (!TrackWasted())
            return false;
        // _finishRevision is kept, so the next EndRace still produces a fresh revision.
        _state           = ServerGamemodeState.InProgress;
        _provisional     = false;
        _winnerSlot      = -1;
        _wastedVictory   = false;
        _lastCarStanding = false;

        ResumeRace();
        BroadcastEvent(new RaceResumedEvent());

        return true;
    }

    /// <summary>
    /// A wasted car keeps the tick it was first seen wasted; a recovered car is cleared to -1, and
    /// the return value reports whether any car recovered.
    /// </summary>
    private bool TrackWasted()
    {
        var revived = false;

        foreach (var (id, info) in _perPlayer)
        {
            // Forfeited cars keep the forfeit tick in WastedAt.
            if (info.Forfeited)
                continue;

            switch (IsPlayerWasted(id))
            {
                case true:
                {
                    if (info.WastedAt < 0)
                        info.WastedAt = _serverTick;

                    break;
                }

                case false:
                {
                    revived  |= info.WastedAt >= 0;
                    info.WastedAt = -1;

                    break;
                }
            }
        }

        return revived;
    }

    /// <summary>
    /// FinishPosition is the zero-based rank from StandingOrder; cars still running get a zero
    /// time, while wasted or forfeited cars get none.
    /// </summary>
    public void CompleteRace()
    {
        FinishRace(TimeSpan.Zero,
            _perPlayer
                .OrderBy((kv) => StandingOrder(kv.Key, kv.Value))
                .Select((kv, index) => new RaceStanding
                {
                    PlayerId = kv.Key,

                    FinishPosition = index,

                    FinishTime =
                        !kv.Value.Forfeited && kv.Value.WastedAt < 0
                            ? TimeSpan.Zero
                            : null
                })
                .ToArray(),
                provisional: _provisional
        );
    }

    // ===== live standings =====

    public override RaceLiveState? GetLiveState()
    {
        // No standings exist before GO.
        if (_state is ServerGamemodeState.WaitingToStart or ServerGamemodeState.Countdown)
            return null;

        return new RaceLiveState
        {
            Standings = _perPlayer
                .OrderBy((kv) => StandingOrder(kv.Key, kv.Value))
                .Select((kv, index) =>
                {
                    // The display fields come from the Players entry with the same id.
                    var player = this.Players.FirstOrDefault((candidate) => candidate.Id == kv.Key);

                    return new RaceLiveStanding
                    {
                        PlayerId   = kv.Key,
                        PlayerName = player.PlayerName ?? "Player",
                        CarName    = player.CarName ?? "",
                        Color      = player.Color,
                        IsBot      = player.IsBot,

                        Position = index,
                        Lap        = kv.Value.Lap,
                        Checkpoint = kv.Value.Checkpoint,
                        Wasted     = kv.Value.WastedAt >= 0,
                        Forfeited  = kv.Value.Forfeited
                    };
                })
                .ToArray()
        };
    }

    // ------------------------------------------------------------
    // connection handling
    // ------------------------------------------------------------

    public override void OnClientDisconnected(Guid clientId)
    {
        // No wasting check between these forfeits (the next tick's runs once all are out), so a
        // racer leaving with this client is never left the last car standing.
        Forfeit(clientId, false);

        // the client's bots go with it
        foreach (var botId in Players.Where((candidate) => candidate.IsBot && candidate.OwnerId == clientId)
            .Select((candidate) => candidate.Id))
        {
            // Bots owned by the leaving client forfeit as well.
            Forfeit(botId, false);
        }

        // once no person is left to confirm a provisional finish, settle it now
        if (_provisional && this.Players.Where((player) => !player.IsBot).All((player) => _perPlayer[player.Id].Forfeited))
        {
            _provisional = false;

            CompleteRace();
        }
    }

    /// <summary>
    /// checkConstraint is false when a batch of forfeits is in progress, leaving the wasting rule
    /// to the next tick.
    /// </summary>
    private void Forfeit(Guid playerId, bool checkConstraint = true)
    {
        if (!_perPlayer.TryGetValue(playerId, out var info) || info.Forfeited)
            return;
        info.Forfeited = true;
        // The forfeit tick becomes the car's out time, which StandingOrder uses to rank it.
        info.WastedAt  = _serverTick;

        // everyone gone ends the race; otherwise the wasting rule decides
        if (_perPlayer.All((player) => player.Value.Forfeited))
        {
            EndRace();
        }
        else if (checkConstraint && _state == ServerGamemodeState.InProgress)
        {
            CheckConstraint();
        }
    }

    /// <summary>The winner, then racers by progress, then forfeited and wasted cars, the latest out first.</summary>
    private (int Group, int PrimaryKey, double Distance) StandingOrder(Guid playerId, PerPlayerGamemodeInfo info)
    {
        if (_winnerSlot >= 0 && Players[_winnerSlot].Id == playerId)
            return (-1, 0, 0);

        // The tick is negated so the latest car out ranks first; a car out at tick 500 gives -500,
        // which sorts ahead of a car out at tick 300 with -300.
        if (info.Forfeited || info.WastedAt >= 0)
            return (1, -Math.Max(info.WastedAt, 0), 0);

        // Without racing, every running car ties, and the stable OrderBy keeps them in dictionary
        // enumeration order.
        if (!_constraint.Racing)
            return (0, 0, 0);

        var checkpoints = CurrentStage.Checkpoints;

        // Example: with 8 checkpoints, lap 1 and checkpoint 3 make 11, which is negated so more
        // progress sorts first.
        var crossed = info.Lap * checkpoints.Count + info.Checkpoint;

        Vector3d? playerPosition;

        // With no position, or a checkpoint index past the end, the infinite distance puts the car
        // behind others with the same count.
        if (info.Checkpoint >= checkpoints.Count || (playerPosition = GetPlayerPosition(playerId)) is null)
            return (0, -crossed, double.PositiveInfinity);

        var position          = playerPosition.Value;
        var targetPosition = checkpoints[info.Checkpoint].Position;

        // Only X and Z are used, so height does not count; the smaller squared distance sorts
        // first.
        var dx                = (double)position.X - (double)targetPosition.X;
        var dz                = (double)position.Z - (double)targetPosition.Z;

        return (0, -crossed, dx * dx + dz * dz);
    }

    public override void OnClientEvent(Guid clientId, ReadOnlySpan<byte> payload)
    {
        base.OnClientEvent(clientId, payload);

        var evt = MemoryPackSerializer.Deserialize<ClientToServerEvent>(payload);

        switch (evt)
        {
            // a person confirms the provisional finish; it stands unless a wasted car has come back
            case ConfirmFinishEvent confirm:
            {
                // The && chain runs TryResumeRace last, after every other check has passed. If a
                // wasted car has come back, the race resumes and this confirmation does not settle
                // it.
                if (_state == ServerGamemodeState.Finished && _provisional &&
                    confirm.Revision == _finishRevision &&
                    this.Players.Any((player) => player.Id == clientId && !player.IsBot) &&
                    _perPlayer.TryGetValue(clientId, out var info) && !info.Forfeited &&
                    !TryResumeRace())
                {
                    _provisional = false;

                    CompleteRace();
                }

                break;
            }

            case ForfeitEvent:
            {
                Forfeit(clientId);

                break;
            }

            case UseFixHoopEvent use:
            {
                // Hoops stay usable during a provisional finish, since a wasted car may still come
                // back.
                if (_state == ServerGamemodeState.InProgress || _provisional)
                {
                    UseFixHoop(clientId, use);
                }
                break;
            }
        }

        // Progress claims count only while racing is live and the constraint enables it.
        if (_state != ServerGamemodeState.InProgress || !_constraint.Racing)
            return;

        switch (evt)
        {
            case CheckpointEvent progress:
            {
                RecordCheckpoint(clientId, progress);
                break;
            }

            case BotCheckpointEvent botProgress:
            {
                // Bot progress is credited only to a seat the sender owns; Guid.Empty from
                // OwnedRacer is rejected in RecordCheckpoint.
                RecordCheckpoint(OwnedRacer(clientId, botProgress.RacerSlot), botProgress.Progress);
                break;
            }
        }
    }

    private void RecordCheckpoint(Guid racer, CheckpointEvent progress)
    {
        if (racer == Guid.Empty || !_perPlayer.TryGetValue(racer, out var ps) ||
            ps.Forfeited || !IsPlausibleProgress(racer, ps, progress.Index, progress.Lap))
        {
            return;
        }

        ps.Lap        = progress.Lap;
        ps.Checkpoint = progress.Index;

        // On the last checkpoint of the final lap, with more than one checkpoint, a
        // one-in-a-hundred chance broadcasts a sound event for the previous index.
        if (progress.Lap == CurrentStage.Nlaps - 1 && CurrentStage.Checkpoints.Count > 1 &&
            progress.Index == CurrentStage.Checkpoints.Count - 1 && Random.Shared.Next(100) == 0)
        {
            BroadcastEvent(new FinishCheckpointSoundEvent((ushort)(progress.Index - 1)));
        }

        // Example: with Nlaps 3, the crossing from lap 2 at the last checkpoint to lap 3 at
        // checkpoint 0 reaches 3 and wins.
        if (ps.Lap >= CurrentStage.Nlaps)
        {
            EndRace(racer);
        }
    }

    /// <summary>The racer in a seat if the sender is that racer or owns it as a bot, else
    /// <see cref="Guid.Empty"/>.</summary>
    private Guid OwnedRacer(Guid sender, int slot)
    {
        // The unsigned cast rejects negative seats in the same comparison.
        if ((uint)slot >= (uint)Players.Count)
            return Guid.Empty;
        var racer = Players[slot];

        return racer.Id == sender || (racer.IsBot && racer.OwnerId == sender)
            ? racer.Id
            : Guid.Empty;
    }

    private void UseFixHoop(Guid sender, UseFixHoopEvent use)
    {
        // A hoop with no uses left, or any hoop when the array is empty, is ignored.
        if ((uint)use.Hoop >= (uint)_remainingFixes.Length || _remainingFixes[use.Hoop] == 0)
        {
            return;
        }

        var racer = OwnedRacer(sender, use.RacerSlot);

        if (racer == Guid.Empty || !_perPlayer.TryGetValue(racer, out var info) ||
            info.Forfeited || _serverTick < info.NextFixTick ||
            GetPlayerPosition(racer) is not { } position ||
            !FixHoopHelper.IsInRange(CurrentStage.FixHoops[use.Hoop], position, 1500))
        {
            return;
        }

        // short lockout per racer
        info.NextFixTick = _serverTick + 10;

        var remaining = --_remainingFixes[use.Hoop];

        // everyone sees the decrement at once
        BroadcastEvent(new FixHoopUsedEvent(use.RacerSlot, use.Hoop, remaining));
    }

    /// <summary>A genuine claim is the next checkpoint in order, made close to the one before it —
    /// enough to reject a stage-spanning teleport claim.</summary>
    private bool IsPlausibleProgress(Guid playerId, PerPlayerGamemodeInfo ps, ushort claimedCheckpoint, byte claimedLap)
    {
        var total = CurrentStage.Checkpoints.Count;

        if (total == 0)
            return false;
        var crossed = ps.Checkpoint + ps.Lap * total;

        // exactly one further checkpoint: duplicates of an already-counted one are ignored
        if (claimedCheckpoint + claimedLap * total != crossed + 1)
            return false;

        // sanity bounds only: the crossing that closes the final lap legitimately reaches the lap count
        if (claimedCheckpoint >= total || claimedLap > CurrentStage.Nlaps)
            return false;

        if (GetPlayerPosition(playerId) is not { } position)
            return false;

        // Checkpoint 0 follows the last checkpoint of the previous lap.
        var previous = claimedCheckpoint == 0 ? total - 1 : claimedCheckpoint - 1;
        var point = CurrentStage.Checkpoints[previous].Position;
        var dx    = (float)position.X - (float)point.X;
        var dz    = (float)position.Z - (float)point.Z;

        // The racer's current horizontal position must lie within 5000 units of the checkpoint
        // before the claimed one.
        return dx * dx + dz * dz <= 5000 * 5000;
    }
}
