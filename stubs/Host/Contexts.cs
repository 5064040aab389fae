// Stand-in for the game host's plug-in interface (NFMWorldLibrary.Gamemodes.DotNet): what the host hands a
// gamemode when it creates one, and what the gamemode bases ask of the host. The example's session implements both contexts.
using FixedMathSharp;
using NFMWorldLibrary.Backend;
using NFMWorldLibrary.Backend.AI;
using NFMWorldLibrary.Backend.Gamemodes;
using NFMWorldLibrary.Gamemodes;
using NFMWorldLibrary.Hud;

namespace NFMWorldLibrary.Gamemodes.DotNet;

public sealed class ClientGamemodeParameters(List<ClientSidePlayer> players, ClientSidePlayer? clientPlayer, BackendStage stage, bool isMultiplayer)
{
    public List<ClientSidePlayer> Players { get; } = players;
    public ClientSidePlayer? ClientPlayer { get; } = clientPlayer;
    public BackendStage Stage { get; } = stage;
    public bool IsMultiplayer { get; } = isMultiplayer;
}

public sealed class ServerGamemodeParameters(IReadOnlyList<PlayerInfo> players, BackendStage stage)
{
    public IReadOnlyList<PlayerInfo> Players { get; } = players;
    public BackendStage Stage { get; } = stage;
}

/// <summary>Host capabilities for a client gamemode.</summary>
public interface IGamemodeContext
{
    /// <summary>Queues a serialized client event for the server gamemode's OnClientEvent.</summary>
    void SendToServer(ReadOnlyMemory<byte> payload);

    /// <summary>Creates the registered AI <paramref name="aiId"/> for the player, or throws for an unknown id.</summary>
    PluginAi CreateAi(string aiId, ClientSidePlayer player, BaseClientGamemode gamemode);

    void ShowNotice(string text, HudMessageKind kind, float seconds);

    /// <summary>A host sound cue such as "wall_timer" or "finish_checkpoint 3".</summary>
    void PlaySound(string cue);
}

/// <summary>Host capabilities for the active server gamemode.</summary>
public interface IServerGamemodeContext
{
    /// <summary>Queues a serialized server event for every client's OnServerEvent.</summary>
    void Broadcast(ReadOnlyMemory<byte> payload);

    bool IsPlayerWasted(Guid playerId);

    Vector3d? GetPlayerPosition(Guid playerId);

    void FinishRace(TimeSpan elapsed, IReadOnlyList<RaceStanding> standings, bool provisional);

    void ResumeRace();
}
