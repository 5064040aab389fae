using TightPack;

namespace NFMWorld.Gamemode.Pvp
{
    /// <summary>
    /// Server -> client: the race has started again after a round break.
    /// </summary>
    [TightPackable]
    public partial record RaceResumedEvent : ServerToClientEvent;
}
