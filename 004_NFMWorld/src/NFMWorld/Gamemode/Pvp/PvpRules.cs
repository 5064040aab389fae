/*
 * Turns the gamemode config into the fix-hoop limit and lap count that PvpGamemode.Begin applies.
 */
using System.Collections.Generic;
using NFMWorldLibrary.Backend;
using NFMWorldLibrary.Gamemodes;

namespace NFMWorld.Gamemode.Pvp;

internal static class PvpRules
{
    /// <summary>
    /// "limited" gives fix_limit when it is 1–10, else 3; "none" gives 0; anything else gives -1,
    /// meaning unlimited.
    /// </summary>
    public static int FixesPerHoop(IReadOnlyDictionary<string, object>? config)
    {
        var value = config?.GetValueOrDefault("fixing")?.ToString();
        return value == "limited"
            ? int.TryParse(config?.GetValueOrDefault("fix_limit")?.ToString(), out var parsed) && parsed is >= 1 and <= 10 ? parsed : 3
            : value == "none"
                ? 0
                : -1;
    }

    /// <summary>
    /// Racing uses "laps" when it is 1–20, else the stage's own count; non-racing modes get 0 laps.
    /// </summary>
    public static ushort Laps(BackendStage stage, RaceConstraint constraint, IReadOnlyDictionary<string, object>? config) =>
        constraint.Racing
            ? ushort.TryParse(config?.GetValueOrDefault("laps")?.ToString(), out var parsed) && parsed is >= 1 and <= 20 ? parsed : stage.StageLoader.nlaps
            : (ushort)0;
}
