using MemoryPack;

namespace NFMWorld.Gamemode.Pvp;

[MemoryPackable]
[MemoryPackUnion(0, typeof(CheckpointEvent))]
[MemoryPackUnion(1, typeof(ForfeitEvent))]
[MemoryPackUnion(2, typeof(ConfirmFinishEvent))]
[MemoryPackUnion(3, typeof(UseFixHoopEvent))]
[MemoryPackUnion(4, typeof(BotCheckpointEvent))]
public abstract partial record ClientToServerEvent;

/// <summary>
/// Reaching a checkpoint by colliding as a hoop or by reaching the end of the track beyond the last hoop.
/// </summary>
/// <param name="Index">0 - 65535</param>
/// <param name="Lap">0 - 255</param>
/// <param name="Placement">0 - 16777215</param>
/// <param name="Tick">0 - 16777215, ~39 hours at 120 Hz</param>
[MemoryPackable]
public partial record CheckpointEvent
(
    ushort Index,
    byte Lap,
    int Placement,
    int Tick
) : ClientToServerEvent;

[MemoryPackable]
public partial record BotCheckpointEvent
(
    int RacerSlot,
    CheckpointEvent Progress
) : ClientToServerEvent;

[MemoryPackable]
public partial record UseFixHoopEvent
(
    int RacerSlot,
    int Hoop
) : ClientToServerEvent;

[MemoryPackable]
public partial record ForfeitEvent() : ClientToServerEvent;

/// <summary>
/// Confirming that the racer has finished on the client.
/// </summary>
/// <param name="Revision">0 - 2147483647</param>
[MemoryPackable]
public partial record ConfirmFinishEvent
(
    int Revision
) : ClientToServerEvent;
