using TightPack;

namespace NFMWorld.Gamemode.Pvp;

[TightPackable]
public partial record WallWarningEvent(int Seconds) : ServerToClientEvent;
