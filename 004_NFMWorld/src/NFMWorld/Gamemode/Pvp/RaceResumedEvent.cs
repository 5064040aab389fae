using MemoryPack;

namespace NFMWorld.Gamemode.Pvp
{
    /// <summary>
    /// Server -> client: the race has started again after a round break.
    /// </summary>
    [MemoryPackable]
    public partial record RaceResumedEvent : ServerToClientEvent;
}
