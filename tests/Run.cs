using Example;

namespace Tests;

/// <summary>Starts and drives a gamemode through the example's session, as the program does.</summary>
internal static class Run
{
    public static string Stage(string name) => Path.Combine(AppContext.BaseDirectory, "stages", name);

    public static Session Start(string mode, int bots = 0, string? drive = null, bool multiplayer = false,
        int joinAfter = 0, string stage = "loop.stage", params (string Key, object Value)[] config)
    {
        var session = new Session(new SessionOptions
        {
            Mode = mode, Stage = Stage(stage), Bots = bots, Drive = drive, Multiplayer = multiplayer, JoinAfter = joinAfter,
            Config = config.ToDictionary(c => c.Key, c => c.Value),
        });
        session.Start();
        return session;
    }

    /// <summary>Holds the keys for <paramref name="ticks"/> ticks.</summary>
    public static void Ticks(this Session session, int ticks, CarKeys keys = CarKeys.None)
    {
        session.HeldKeys = keys;
        for (var i = 0; i < ticks; i++)
        {
            session.Tick();
        }
    }

    /// <summary>Ticks with the keys until <paramref name="done"/> holds, at most <paramref name="limit"/> ticks; says whether it held.</summary>
    public static bool Until(this Session session, Func<bool> done, int limit, CarKeys keys = CarKeys.None)
    {
        session.HeldKeys = keys;
        for (var i = 0; i < limit && !done(); i++)
        {
            session.Tick();
        }
        return done();
    }
}
