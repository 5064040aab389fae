using TightPack;

namespace NFMWorld.Gamemode.Pvp
{
    /// <summary>
    /// Server -> client: the countdown reached 0, go!
    /// </summary>
    [TightPackable]
    public partial record CountdownGoEvent : ServerToClientEvent;
}
