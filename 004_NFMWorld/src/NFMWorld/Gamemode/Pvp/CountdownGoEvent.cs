using MemoryPack;

namespace NFMWorld.Gamemode.Pvp
{
    /// <summary>
    /// Server -> client: the countdown reached 0, go!
    /// </summary>
    [MemoryPackable]
    public partial record CountdownGoEvent : ServerToClientEvent;
}
