using MemoryPack;
using NFMWorldLibrary;

namespace NFMWorld.Gamemode.TimeTrial;

/// <summary>
/// Reports that the player finished the race
/// </summary>
[MemoryPackable]
public partial record FinishedEvent() : ClientToServerEvent;
/// <summary>
/// Reports that the player forfeited the race
/// </summary>
[MemoryPackable]
public partial record ForfeitEvent() : ClientToServerEvent;
/// <summary>
/// Reports the race's state to the player
/// </summary>
[MemoryPackable]
public partial record RaceStateEvent(bool InProgress, int Countdown);
