using MemoryPack;

namespace NFMWorld.Gamemode.Pvp
{
    /// <summary>
    /// Server -> client: the race just ended and someone won.
    ///
    /// <para><see cref="WastedVictory"/> and <see cref="LastCarStanding"/> tell the
    /// client how the race was won.</para>
    /// </summary>
    [MemoryPackable]
    public partial record RaceFinishedEvent(
        int WinnerSlot,
        bool WastedVictory,
        bool LastCarStanding
    ) : ServerToClientEvent
    {
        /// <summary>
        /// Not a constructor parameter, so set it with an initializer; it still counts toward
        /// record equality.
        /// </summary>
        public int Revision { get; set; }
    }
}
