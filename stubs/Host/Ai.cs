// Stand-in for the game host's library (NFMWorldLibrary.Backend.AI): the base of a computer driver.
using NFMWorldLibrary.Backend.Gamemodes;

namespace NFMWorldLibrary.Backend.AI;

/// <summary>A computer driver bound to one player; RunAi is called once a client tick.</summary>
public abstract class PluginAi(ClientSidePlayer player, string aiId, BaseClientGamemode gamemode)
{
    public ClientSidePlayer Player { get; } = player;
    /// <summary>The player's current car (Begin and Reset replace it).</summary>
    public BackendCar? Car => Player.Car;
    public IReadOnlyList<ClientSidePlayer> Players => gamemode.Players;
    public BackendStage CurrentStage => gamemode.CurrentStage;

    public abstract void RunAi();
}
