using MemoryPack;

namespace NFMWorld.Gamemode.Pvp;

[MemoryPackable]
public partial record WallWarningEvent(int Seconds) : ServerToClientEvent;
