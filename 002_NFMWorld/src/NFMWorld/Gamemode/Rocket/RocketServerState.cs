/*
 * Four round phases, with a waiting phase that the client enum lacks.
 */
namespace NFMWorld.Gamemode.Rocket;

/// <summary>
/// Default underlying values run from 0 to 3 in the listed order.
/// </summary>
internal enum RocketServerState { WaitingToStart, Countdown, InProgress, Finished }
