using MemoryPack;

namespace NFMWorld.Gamemode.TimeTrial;

[MemoryPackable]
[MemoryPackUnion(0, typeof(FinishedEvent))]
[MemoryPackUnion(1, typeof(ForfeitEvent))]
public abstract partial record ClientToServerEvent;
