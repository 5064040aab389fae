// Stand-in for the game host's library (NFMWorldLibrary.Gamemodes): race settings, results and the standard race helpers.
using System.Globalization;
using FixedMathSharp;
using NFMWorldLibrary.Backend;
using NFMWorldLibrary.Backend.Gamemodes;
using NFMWorldLibrary.Hud;
using NFMWorldLibrary.Multiplayer;
using NFMWorldLibrary.Util;

namespace NFMWorldLibrary.Gamemodes;

public static class GamemodeUtils
{
    /// <summary>Client ticks per countdown step (one second).</summary>
    public const int CountdownInterval = 63;

    /// <summary>Server ticks per countdown step; as long as the clients' step.</summary>
    public const int ServerCountdownInterval = 63;
}

/// <summary>What decides a race: laps (Racing), wasting (last car standing), or both. Config key <c>constraint</c>.</summary>
public readonly record struct RaceConstraint(bool Racing, bool Wasting)
{
    public static RaceConstraint Both => new(true, true);

    public static RaceConstraint From(IReadOnlyDictionary<string, object>? config) =>
        config?.GetValueOrDefault("constraint")?.ToString()?.ToLowerInvariant() switch
        {
            "racing" => new(true, false),
            "wasting" => new(false, true),
            _ => Both,
        };
}

/// <summary>Converging walls from the config: key <c>walls</c> = minutes until they close; missing or not positive is off.</summary>
public readonly record struct ConvergingWalls(bool Enabled, double Minutes)
{
    public static ConvergingWalls Off => new(false, 0);

    public static ConvergingWalls From(IReadOnlyDictionary<string, object>? config)
    {
        var minutes = config?.GetValueOrDefault("walls") switch
        {
            string s => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0,
            bool => 0,
            IConvertible c => c.ToDouble(CultureInfo.InvariantCulture),
            _ => 0,
        };
        return minutes > 0 && double.IsFinite(minutes) ? new(true, minutes) : Off;
    }
}

public record struct RaceStanding
{
    public Guid PlayerId { get; init; }
    /// <summary>0-based final position (0 = winner).</summary>
    public int FinishPosition { get; init; }
    /// <summary>Null for a racer that did not finish.</summary>
    public TimeSpan? FinishTime { get; init; }
}

public sealed class RaceResults(IReadOnlyList<RaceStanding> standings)
{
    public IReadOnlyList<RaceStanding> Standings { get; } = standings;
}

/// <summary>An extra HUD gauge: where (not shown here), its label, and a getter polled for its value (a fraction 0..1).</summary>
public sealed class GamemodeHudWidget(string anchor, string label, Func<float> value)
{
    public string Label { get; } = label;
    public Func<float> Value { get; } = value;
}

public static class StandardRace
{
    /// <summary>One countdown tick: every <paramref name="interval"/> ticks the count drops by one;
    /// true on the tick it reaches 0.</summary>
    public static bool TickCountdown(ref int inner, ref int countdown, int interval)
    {
        if (--inner > 0)
            return false;
        inner = interval;
        return --countdown <= 0;
    }

    /// <summary>A claim is plausible when it is exactly one checkpoint past the recorded progress, in range,
    /// and made within 5000 units (horizontally) of the checkpoint before the claimed one.</summary>
    public static bool IsPlausibleCheckpoint(ushort claimedCheckpoint, byte claimedLap, ushort checkpoint, byte lap,
        int checkpointCount, int laps, Vector3d? position, UnlimitedArray<StageObject> checkpoints)
    {
        if (checkpointCount == 0)
            return false;
        if (claimedCheckpoint + claimedLap * checkpointCount != checkpoint + lap * checkpointCount + 1)
            return false;
        if (claimedCheckpoint >= checkpointCount || claimedLap > laps || position is not { } at)
            return false;
        var previous = claimedCheckpoint == 0 ? checkpointCount - 1 : claimedCheckpoint - 1;
        var point = checkpoints[previous].Position;
        var dx = (float)at.X - (float)point.X;
        var dz = (float)at.Z - (float)point.Z;
        return dx * dx + dz * dz <= 5000 * 5000;
    }

    /// <summary>Final standings in seat order of <paramref name="players"/>: the winner, then racers by laps and
    /// checkpoints (ties by their position), then forfeited or wasted cars, the latest out first.
    /// The winner and every car still running get a finish time; the cars out get none.</summary>
    public static RaceStanding[] BuildStandings(IReadOnlyList<PlayerInfo> players, IReadOnlyList<RaceProgress> progress, Guid? winner) =>
        players
            .Select(player => progress.FirstOrDefault(p => p.PlayerId == player.Id))
            .OfType<RaceProgress>()
            .OrderBy(p => p.PlayerId == winner ? (-1, 0, 0, 0)
                : p.Forfeited || p.WastedAt >= 0 ? (1, -Math.Max(p.WastedAt, 0), 0, 0)
                : (0, -p.Lap, -p.Checkpoint, p.Position))
            .Select((p, index) => new RaceStanding
            {
                PlayerId = p.PlayerId,
                FinishPosition = index,
                FinishTime = p.PlayerId == winner || (!p.Forfeited && p.WastedAt < 0) ? TimeSpan.Zero : null,
            })
            .ToArray();

    /// <summary>The end-of-race HUD for the local player. The optional texts replace the defaults: the
    /// winner's text and title, and the text when another car won.</summary>
    public static void FinishHud(HudState hud, ClientSidePlayer? clientPlayer, ClientSidePlayer? winner,
        string? winText = null, string? loseText = null, string? resultTitle = null)
    {
        var won = winner is not null && ReferenceEquals(winner, clientPlayer);
        hud.Finished = true;
        hud.ClientWon = won;
        hud.ClientLost = !won && clientPlayer is not null;
        hud.StateTextEndsAt = null;
        (hud.ResultTitle, hud.StateText) = won ? (resultTitle ?? "YOU WON!", winText ?? "You won!")
            : winner is not null ? ("RACE OVER", loseText ?? $"{winner.Info.PlayerName ?? "Player"} won the race!")
            : ("RACE OVER", "Nobody won the race.");
    }
}
