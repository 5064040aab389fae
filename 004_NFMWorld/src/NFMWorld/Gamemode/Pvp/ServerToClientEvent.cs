using TightPack;

namespace NFMWorld.Gamemode.Pvp
{
    /// <summary>
    /// Base of every message the server sends to a client.
    /// </summary>
    [TightPackable]
    [TightPackUnion(0, typeof(CountdownGoEvent))]
    [TightPackUnion(1, typeof(RaceStateEvent))]
    [TightPackUnion(2, typeof(RaceFinishedEvent))]
    [TightPackUnion(3, typeof(RaceResumedEvent))]
    [TightPackUnion(4, typeof(FixHoopUsedEvent))]
    [TightPackUnion(5, typeof(FixHoopSnapshotEvent))]
    [TightPackUnion(6, typeof(WallWarningEvent))]
    [TightPackUnion(7, typeof(FinishCheckpointSoundEvent))]
    public abstract partial record ServerToClientEvent;
}
