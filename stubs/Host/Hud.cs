// Stand-in for the game host's library (NFMWorldLibrary.Hud): the HUD model a client gamemode fills and the host shows.
namespace NFMWorldLibrary.Hud;

public enum HudMessageKind
{
    Info,
    Warning,
    Error,
}

public sealed class HudState
{
    public string? StateText { get; set; }
    public string? ResultTitle { get; set; }
    /// <summary>When StateText expires; null shows it until it changes.</summary>
    public DateTime? StateTextEndsAt { get; set; }
    public bool Finished { get; set; }
    public bool ClientWon { get; set; }
    public bool ClientLost { get; set; }
    /// <summary>Countdown number shown; 0 hides it.</summary>
    public int CountdownTimer { get; set; }
    public int Lap { get; set; }
    public int TotalLaps { get; set; }
    /// <summary>1-based position.</summary>
    public int Position { get; set; }
    public int TotalRacers { get; set; }
    /// <summary>Race time in milliseconds.</summary>
    public int LapTime { get; set; }
    public float Speed { get; set; }
}
