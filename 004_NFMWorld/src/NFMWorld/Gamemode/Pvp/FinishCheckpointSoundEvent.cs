using MemoryPack;

namespace NFMWorld.Gamemode.Pvp;

[MemoryPackable]
public partial record FinishCheckpointSoundEvent(ushort Index) : ServerToClientEvent;
