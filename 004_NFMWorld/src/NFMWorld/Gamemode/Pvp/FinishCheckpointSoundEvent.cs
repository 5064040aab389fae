using TightPack;

namespace NFMWorld.Gamemode.Pvp;

[TightPackable]
public partial record FinishCheckpointSoundEvent(ushort Index) : ServerToClientEvent;
