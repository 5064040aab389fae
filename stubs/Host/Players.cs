// Stand-in for the game host's library (NFMWorldLibrary.Backend.Gamemodes): lobby players, the client's seats, and the client gamemode base an AI sees.
using Maxine.Extensions.Mathematics;
using NFMWorldLibrary.Backend;

namespace NFMWorldLibrary.Backend.Gamemodes;

public sealed class PlayerInfo
{
    public Guid Id { get; init; } = Guid.NewGuid();
    /// <summary>For a bot, the id of the client that simulates it; Guid.Empty for none.</summary>
    public Guid OwnerId { get; init; }
    public bool IsBot { get; init; }
    public bool IsClientPlayer { get; init; }
    public string? PlayerName { get; init; }
    public string? CarName { get; init; }
    public Color Color { get; init; }
}

public sealed class ClientSidePlayer(PlayerInfo info, int index, bool isFake)
{
    public PlayerInfo Info { get; } = info;
    /// <summary>Seat, equal to the position in the gamemode's Players and the server's Players.</summary>
    public int Index { get; } = index;
    public bool IsFake { get; } = isFake;
    public BackendCar? Car { get; set; }
}

/// <summary>What an AI sees of the client gamemode that owns it.</summary>
public abstract class BaseClientGamemode(List<ClientSidePlayer> players, BackendStage stage)
{
    /// <summary>Every racer on this client, in seat order.</summary>
    public List<ClientSidePlayer> Players { get; } = players;
    public BackendStage CurrentStage { get; } = stage;
}
