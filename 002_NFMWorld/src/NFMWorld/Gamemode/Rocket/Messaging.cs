using NFMWorldLibrary.Multiplayer;
using TightPack;

namespace NFMWorld.Gamemode.Rocket;

/// <summary>
/// Client-to-server messaging for Rocket race state.
/// </summary>
[TightPackable(GenerateType.Automatic)]
[TightPackUnion(0, typeof(CheckpointEvent))]
[TightPackUnion(1, typeof(ForfeitEvent))]
[TightPackUnion(2, typeof(ConfirmFinishEvent))]
public abstract partial record ClientToServerEvent
{
}

/// <summary>
/// Client-to-server notification of a checkpoint crossing.
/// </summary>
[TightPackable(GenerateType.Automatic)]
public partial record CheckpointEvent(ushort Index, byte Lap, int Placement, int Tick) : ClientToServerEvent;

/// <summary>
/// Client-to-server notification that the player forfeited.
/// </summary>
[TightPackable(GenerateType.Automatic)]
public partial record ForfeitEvent : ClientToServerEvent;

/// <summary>
/// Client-to-server notification that a provisional race completion was confirmed.
/// </summary>
[TightPackable(GenerateType.Automatic)]
public partial record ConfirmFinishEvent(int Revision) : ClientToServerEvent;
