using NFMWorldLibrary.Multiplayer;
using MemoryPack;

namespace NFMWorld.Gamemode.Rocket;

/// <summary>
/// Client-to-server messaging for Rocket race state.
/// </summary>
[MemoryPackable(GenerateType.Object)]
[MemoryPackUnion(0, typeof(CheckpointEvent))]
[MemoryPackUnion(1, typeof(ForfeitEvent))]
[MemoryPackUnion(2, typeof(ConfirmFinishEvent))]
public abstract partial record ClientToServerEvent
{
}

/// <summary>
/// Client-to-server notification of a checkpoint crossing.
/// </summary>
[MemoryPackable(GenerateType.Object)]
public partial record CheckpointEvent(ushort Index, byte Lap, int Placement, int Tick) : ClientToServerEvent;

/// <summary>
/// Client-to-server notification that the player forfeited.
/// </summary>
[MemoryPackable(GenerateType.Object)]
public partial record ForfeitEvent : ClientToServerEvent;

/// <summary>
/// Client-to-server notification that a provisional race completion was confirmed.
/// </summary>
[MemoryPackable(GenerateType.Object)]
public partial record ConfirmFinishEvent(int Revision) : ClientToServerEvent;
