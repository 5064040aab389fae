// Stand-in for the game host's plug-in bases (NFMWorldLibrary.Gamemodes.DotNet): the client and server gamemode
// bases and the client callbacks. They reach the host only through the contexts in Contexts.cs.
using FixedMathSharp;
using NFMWorld.DriverInterface;
using NFMWorldLibrary.Backend;
using NFMWorldLibrary.Backend.AI;
using NFMWorldLibrary.Backend.Gamemodes;
using NFMWorldLibrary.Files;
using NFMWorldLibrary.Hud;
using NFMWorldLibrary.Multiplayer;
using System.Runtime.CompilerServices;
using MemoryPack;
using Driver = NFMWorld.DriverInterface.DriverInterface;

namespace NFMWorldLibrary.Gamemodes.DotNet;

public abstract class PluginGamemode(ClientGamemodeParameters parameters, IGamemodeContext context, string gamemodeId,
    Dictionary<string, object>? config = null) : BaseClientGamemode(parameters.Players, parameters.Stage)
{
    private readonly List<PluginAi> _bots = [];

    public ClientSidePlayer? ClientPlayer { get; } = parameters.ClientPlayer;
    public bool IsMultiplayer { get; } = parameters.IsMultiplayer;
    public Dictionary<string, object>? Config { get; } = config;
    public HudState HudState { get; } = new();
    /// <summary>The last results from the server; null before a finish and after a resume.</summary>
    public RaceResults? Results { get; set; }

    public virtual bool UsesStandardRaceCompletion => false;
    public virtual bool RespawnsWastedCars => false;
    /// <summary>A warning the host shows while it is not null.</summary>
    public virtual string? ActiveRaceWarning => null;

    public virtual void Begin() => Results = null;
    public virtual void End() { }
    public virtual void Reset() { }

    /// <summary>Advances the sound clock one tick and, once the countdown is over, runs every attached AI once;
    /// subclasses call it first.</summary>
    public virtual void GameTick()
    {
        Driver.Ticks++;
        if (HudState.CountdownTimer != 0) return;
        foreach (var bot in _bots)
            bot.RunAi();
    }

    public virtual void Render() { }
    public virtual void Forfeit() { }
    public virtual void ConfirmFinish() { }
    public virtual void KeyPressed(Key key, in Keys keys) { }
    public virtual void OnServerEvent(ReadOnlySpan<byte> payload) { }
    public virtual void OnServerState(ReadOnlySpan<byte> payload) { }
    public virtual void OnServerRaceFinished(RaceResults results) => Results = results;
    public virtual IReadOnlyList<GamemodeHudWidget> GetHudWidgets() => [];

    protected void SendServerEvent<T>(T ev) => context.SendToServer(MemoryPackSerializer.Serialize(in ev));

    /// <summary>Creates the AI <paramref name="aiId"/> through the host and drives <paramref name="player"/> with it,
    /// replacing any AI the player had.</summary>
    public void AttachBot(string aiId, ClientSidePlayer player)
    {
        var ai = context.CreateAi(aiId, player, this);
        var at = _bots.FindIndex(bot => bot.Player == player);
        if (at >= 0) _bots[at] = ai;
        else _bots.Add(ai);
    }

    protected void UpdateHudAndSounds(BackendCar car) => HudState.Speed = (float)FixedMath.Abs(car.CarPhysics.Speed);

    protected void AnnounceRaceNotice(string text, HudMessageKind kind = HudMessageKind.Info, float seconds = 3) =>
        context.ShowNotice(text, kind, seconds);

    protected void PlayWallTimerNotification() => context.PlaySound("wall_timer");

    protected void PlayFinishCheckpointSound(ushort checkpointIndex) => context.PlaySound($"finish_checkpoint {checkpointIndex}");
}

public abstract class PluginServerGamemode(ServerGamemodeParameters parameters, IServerGamemodeContext context,
    string gamemodeId, Dictionary<string, object>? config = null)
{
    /// <summary>Lobby players in seat order.</summary>
    public IReadOnlyList<PlayerInfo> Players { get; } = parameters.Players;
    public BackendStage CurrentStage { get; } = parameters.Stage;
    public Dictionary<string, object>? Config { get; } = config;
    public int TicksPerSecond => 63;

    public virtual void Begin() { }
    public virtual void StartRace() { }
    public virtual void GameTick() { }
    /// <summary>A snapshot for a client that joins, or null for nothing to send.</summary>
    public virtual ReadOnlyMemory<byte>? CaptureState() => null;
    /// <summary>Live standings, or null while there are none.</summary>
    public virtual RaceLiveState? GetLiveState() => null;
    public virtual void OnClientEvent(Guid clientId, ReadOnlySpan<byte> payload) { }
    public virtual void OnClientDisconnected(Guid clientId) { }

    /// <summary>A record is sent as its union base, if it has one, so that clients read it as that base.</summary>
    protected void BroadcastEvent<T>(T ev) => context.Broadcast(MemoryPackSerializer.Serialize(
        typeof(T).BaseType is { } baseType && baseType.IsDefined(typeof(MemoryPackUnionAttribute), false) ? baseType : typeof(T), ev));
    protected bool IsPlayerWasted(Guid playerId) => context.IsPlayerWasted(playerId);
    protected Vector3d? GetPlayerPosition(Guid playerId) => context.GetPlayerPosition(playerId);
    protected void ResumeRace() => context.ResumeRace();

    protected void FinishRace(TimeSpan elapsed, IReadOnlyList<RaceStanding> standings, bool provisional) =>
        context.FinishRace(elapsed, standings, provisional);
}

/// <summary>The renderer's per-car settings.</summary>
public sealed class ClientCarCallbacks
{
    /// <summary>Draw the car translucent at this alpha; null draws it normally.</summary>
    public float? AlphaOverride { get; set; }
}

public static class ClientCallbacks
{
    private static readonly ConditionalWeakTable<BackendCar, ClientCarCallbacks> Cars = new();

    public static ClientCarCallbacks GetClientCarCallbacks(BackendCar car) => Cars.GetValue(car, _ => new());

    /// <summary>Clears the renderer's checkpoint highlight; nothing is drawn here, so there is nothing to clear.</summary>
    public static void ResetCheckpointGlow() { }

    /// <summary>Reports a finished run to the host's output and saves it when it improved.</summary>
    public static void TimeTrialCompleted(SavedTimeTrial run, bool improved)
    {
        Driver.Output?.Invoke($"timetrial completed {run.CarName} on {run.StageName}: {run.TickCount} ticks ({run.Time.TotalSeconds:0.000} s){(improved ? ", new best" : "")}");
        if (improved)
            Driver.Output?.Invoke($"timetrial saved {run.Save()}");
    }
}
