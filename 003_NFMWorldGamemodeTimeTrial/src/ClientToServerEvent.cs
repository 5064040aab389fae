using TightPack;

namespace NFMWorld.Gamemode.TimeTrial;

[TightPackable]
[TightPackUnion(0, typeof(FinishedEvent))]
[TightPackUnion(1, typeof(ForfeitEvent))]
public abstract partial record ClientToServerEvent;
