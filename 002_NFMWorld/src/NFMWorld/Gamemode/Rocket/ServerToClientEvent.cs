namespace NFMWorld.Gamemode.Rocket;

[MemoryPack.MemoryPackable]
[MemoryPack.MemoryPackUnion(0, typeof(CountdownGoEvent))]
[MemoryPack.MemoryPackUnion(1, typeof(RaceStateEvent))]
[MemoryPack.MemoryPackUnion(2, typeof(RaceFinishedEvent))]
[MemoryPack.MemoryPackUnion(3, typeof(RaceResumedEvent))]
public abstract partial record ServerToClientEvent;

[MemoryPack.MemoryPackable]
public partial record CountdownGoEvent : ServerToClientEvent;

// In progress flag and the current countdown.
[MemoryPack.MemoryPackable]
public partial record RaceStateEvent(bool InProgress, int Countdown) : ServerToClientEvent;

// Race finished, with winner identified by driver slot.
[MemoryPack.MemoryPackable]
public partial record RaceFinishedEvent(int WinnerSlot) : ServerToClientEvent { public int Revision { get; set; } = 0; };

[MemoryPack.MemoryPackable]
public partial record RaceResumedEvent : ServerToClientEvent;
