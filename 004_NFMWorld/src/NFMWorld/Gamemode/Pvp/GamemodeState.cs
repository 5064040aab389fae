/*
 * Three match phases; with no explicit values, Countdown is 0, InProgress 1, Finished 2.
 */
namespace NFMWorld.Gamemode.Pvp;

internal enum GamemodeState
{
    Countdown,
    InProgress,
    Finished
}
