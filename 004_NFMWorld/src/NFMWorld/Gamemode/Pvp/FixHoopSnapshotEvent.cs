using MemoryPack;

namespace NFMWorld.Gamemode.Pvp;

[MemoryPackable]
public partial record FixHoopSnapshotEvent(byte[] RaceState, int[] Remaining) : ServerToClientEvent;
