using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using NFMWorldLibrary.Backend.Gamemodes;
using NFMWorldLibrary.Gamemodes;
using NFMWorldLibrary.Gamemodes.DotNet;
using NFMWorldLibrary.Multiplayer;

namespace NFMWorld.Gamemode.TimeTrial;

/// <summary>
/// Server side of a time trial lobby: runs the countdown, stamps each racer's finish
/// with the server clock, and ranks the racers once everyone has finished or left.
/// </summary>
public class TimeTrialServerGamemode : PluginServerGamemode
{
    private TimeTrialState _state;

    private int _countdown;
    private int _countdownInner;

    /// <summary>
    /// Null means the racer has not finished yet. Only players present at Begin are keys, so events
    /// from anyone else are ignored.
    /// </summary>
    private readonly Dictionary<Guid, TimeSpan?> _finishes = new();
    private readonly HashSet<Guid> _left = new();
    private readonly Stopwatch _timer = new();

    public TimeTrialServerGamemode(
        ServerGamemodeParameters parameters,
        IServerGamemodeContext context,
        string gamemodeId,
        Dictionary<string, object>? config = null
    ) : base(parameters, context, gamemodeId, config) {}

    public override void Begin()
    {
        base.Begin();
        _state = TimeTrialState.NotStarted;
        _finishes.Clear();
        _left.Clear();
        _timer.Reset();
        foreach (var player in Players)
            _finishes[player.Id] = null;
    }

    public override void StartRace()
    {
        base.StartRace();
        _state = TimeTrialState.Countdown;
        _countdown = 3;
        _countdownInner = GamemodeUtils.ServerCountdownInterval;
        // Same flag the client runs read: simulation runs skip the countdown
        if (Config is { } cfg && cfg.TryGetValue("simulation", out var value) && value is bool { } b && b)
            StartDriving();
    }

    /// <summary>Lets clients that join mid-countdown or mid-race catch up with the race state.</summary>
    public override ReadOnlyMemory<byte>? CaptureState()
    {
        if (_state == TimeTrialState.NotStarted)
            return null;
        // The countdown value is only meaningful during the countdown. Both InProgress and
        // Finished report as in progress.
        var state = new RaceStateEvent(_state != TimeTrialState.Countdown, _state == TimeTrialState.Countdown ? _countdown : 0);
        return MemoryPack.MemoryPackSerializer.Serialize(in state);
    }

    public override void GameTick()
    {
        base.GameTick();
        if (_state != TimeTrialState.Countdown)
            return;

        if (--_countdownInner > 0)
            return;
        _countdownInner = GamemodeUtils.ServerCountdownInterval;

        // With a countdown of 3, driving starts after three intervals. After that the state is
        // InProgress and this method returns early.
        if (--_countdown <= 0)
            StartDriving();
    }

    private void StartDriving()
    {
        _state = TimeTrialState.InProgress;
        _timer.Start();
        BroadcastEvent(new RaceStateEvent(true, 0));
    }

    public override void OnClientEvent(Guid clientId, ReadOnlySpan<byte> payload)
    {
        base.OnClientEvent(clientId, payload);
        switch (MemoryPack.MemoryPackSerializer.Deserialize<ClientToServerEvent>(payload))
        {
            case ForfeitEvent:
                // A forfeit is treated exactly like leaving.
                OnClientDisconnected(clientId);
                break;

            case FinishedEvent:
                // Stages without checkpoints make clients unavailable, so finishes on them are not
                // accepted.
                if (_state != TimeTrialState.InProgress || CurrentStage.Checkpoints.Count <= 0)
                    return;
                // Duplicate finishes and finishes from racers who already left are dropped, so the
                // first stamped time stands.
                if (!_finishes.TryGetValue(clientId, out var finish) || finish.HasValue || _left.Contains(clientId))
                    return;
                _finishes[clientId] = _timer.Elapsed;
                CompleteIfDone();
                break;
        }
    }

    public override void OnClientDisconnected(Guid clientId)
    {
        // Once results are out, leaving no longer changes them. A racer who finished and then left
        // keeps their time.
        if (!_finishes.ContainsKey(clientId) || _state == TimeTrialState.Finished)
            return;
        _left.Add(clientId);
        CompleteIfDone();
    }

    /// <summary>
    /// Once every racer has either finished or left, the race ends and the standings
    /// go out ordered by finish time.
    /// </summary>
    private void CompleteIfDone()
    {
        foreach (var (id, time) in _finishes)
            if (!time.HasValue && !_left.Contains(id))
                return;

        _state = TimeTrialState.Finished;
        _timer.Stop();

        var ranked = _finishes
            .OrderBy(p => !p.Value.HasValue) // racers who left trail the finishers
            .ThenBy(p => p.Value)
            .Select((p, index) => new RaceStanding { PlayerId = p.Key, FinishPosition = index, FinishTime = p.Value })
            .ToArray();
        FinishRace(_timer.Elapsed, ranked, false);
    }
}
