// Stand-in for the game host's library (NFMWorldLibrary.Multiplayer): a server's per-racer progress and live standings.
using Maxine.Extensions.Mathematics;

namespace NFMWorldLibrary.Multiplayer;

public sealed class RaceProgress
{
    public Guid PlayerId { get; init; }
    /// <summary>Laps completed, by the accepted claims.</summary>
    public byte Lap { get; set; }
    /// <summary>Next checkpoint, by the accepted claims.</summary>
    public ushort Checkpoint { get; set; }
    /// <summary>The racer's placement (0 = leader), as the server ranks it.</summary>
    public int Position { get; set; }
    public bool Forfeited { get; set; }
    /// <summary>The server tick the car went out (wasted or forfeited), or -1 while it runs.</summary>
    public int WastedAt { get; set; } = -1;

    /// <summary>Feeds this tick's wasted state: keeps the first wasted tick, clears it on revival, and
    /// returns true when a wasted car has come back. Forfeited racers are left alone.</summary>
    public bool TrackWasted(bool wasted, int tick)
    {
        if (Forfeited)
            return false;
        if (wasted)
        {
            if (WastedAt < 0)
                WastedAt = tick;
            return false;
        }
        var revived = WastedAt >= 0;
        WastedAt = -1;
        return revived;
    }
}

public sealed class RaceLiveState
{
    public IReadOnlyList<RaceLiveStanding> Standings { get; init; } = [];
}

public sealed class RaceLiveStanding
{
    public Guid PlayerId { get; init; }
    public string PlayerName { get; init; } = "";
    public string CarName { get; init; } = "";
    public Color Color { get; init; }
    public bool IsBot { get; init; }
    /// <summary>0-based live position.</summary>
    public int Position { get; init; }
    public int Lap { get; init; }
    public int Checkpoint { get; init; }
    public bool Wasted { get; init; }
    public bool Forfeited { get; init; }
}
