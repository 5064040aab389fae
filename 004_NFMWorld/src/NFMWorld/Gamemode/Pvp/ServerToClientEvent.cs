using MemoryPack;

namespace NFMWorld.Gamemode.Pvp
{
    /// <summary>
    /// Base of every message the server sends to a client.
    /// </summary>
    [MemoryPackable]
    [MemoryPackUnion(0, typeof(CountdownGoEvent))]
    [MemoryPackUnion(1, typeof(RaceStateEvent))]
    [MemoryPackUnion(2, typeof(RaceFinishedEvent))]
    [MemoryPackUnion(3, typeof(RaceResumedEvent))]
    [MemoryPackUnion(4, typeof(FixHoopUsedEvent))]
    [MemoryPackUnion(5, typeof(FixHoopSnapshotEvent))]
    [MemoryPackUnion(6, typeof(WallWarningEvent))]
    [MemoryPackUnion(7, typeof(FinishCheckpointSoundEvent))]
    public abstract partial record ServerToClientEvent;
}
