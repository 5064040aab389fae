namespace NFMWorld.Gamemode.Rocket;

[TightPack.TightPackable]
[TightPack.TightPackUnion(0, typeof(CountdownGoEvent))]
[TightPack.TightPackUnion(1, typeof(RaceStateEvent))]
[TightPack.TightPackUnion(2, typeof(RaceFinishedEvent))]
[TightPack.TightPackUnion(3, typeof(RaceResumedEvent))]
public abstract partial record ServerToClientEvent;

[TightPack.TightPackable]
public partial record CountdownGoEvent : ServerToClientEvent;

// In progress flag and the current countdown.
[TightPack.TightPackable]
public partial record RaceStateEvent(bool InProgress, int Countdown) : ServerToClientEvent;

// Race finished, with winner identified by driver slot.
[TightPack.TightPackable]
public partial record RaceFinishedEvent(int WinnerSlot) : ServerToClientEvent { public int Revision { get; set; } = 0; };

[TightPack.TightPackable]
public partial record RaceResumedEvent : ServerToClientEvent;
