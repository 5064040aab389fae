using MemoryPack;

namespace NFMWorld.Gamemode.Pvp
{
    /// <summary>
    /// Server -> client: whether the race is in progress and the current countdown.
    /// </summary>
    [MemoryPackable]
    public partial record RaceStateEvent(
        bool InProgress,
        int Countdown
    ) : ServerToClientEvent;
}
