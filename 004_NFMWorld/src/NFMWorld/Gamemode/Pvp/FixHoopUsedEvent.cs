using MemoryPack;

namespace NFMWorld.Gamemode.Pvp
{
    /// <summary>
    /// Server -> client: a specific racer just used a fix hoop, so their remaining
    /// count changed.
    /// </summary>
    [MemoryPackable]
    public partial record FixHoopUsedEvent(
        int RacerSlot,
        int Hoop,
        int Remaining
    ) : ServerToClientEvent;
}
