using TightPack;

namespace NFMWorld.Gamemode.Pvp;

[TightPackable]
public partial record FixHoopSnapshotEvent(byte[] RaceState, int[] Remaining) : ServerToClientEvent;
