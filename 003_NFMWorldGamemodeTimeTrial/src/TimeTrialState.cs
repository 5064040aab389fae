namespace NFMWorld.Gamemode.TimeTrial;

/// <summary>
/// The local state of the mod actually
/// </summary>
enum TimeTrialState
{
    /// <summary>
    /// Being first, this is the enum's default value.
    /// </summary>
    NotStarted,
    Unavailable,
    Countdown,
    InProgress,
    Finished
}
