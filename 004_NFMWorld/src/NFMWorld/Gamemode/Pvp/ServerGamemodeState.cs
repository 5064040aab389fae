/*
 * Adds WaitingToStart as value 0, the default, so each later phase sits one higher than in
 * GamemodeState.
 */
namespace NFMWorld.Gamemode.Pvp;

internal enum ServerGamemodeState
{
    WaitingToStart,
    Countdown,
    InProgress,
    Finished
}
