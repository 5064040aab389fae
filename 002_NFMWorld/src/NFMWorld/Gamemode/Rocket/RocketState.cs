namespace NFMWorld.Gamemode.Rocket;

/// <summary>
/// Client-side round phase.
/// </summary>
internal enum RocketState { Countdown, InProgress, Finished }
