// The host's part: one client gamemode joined to its server gamemode. Their messages wait in queues and are
// delivered once a tick; the session also plays the host's contexts and writes what the host would show.
using System.Text;
using FixedMathSharp;
using Maxine.Extensions.Mathematics;
using NFMWorld.Ai.Classic;
using NFMWorld.DriverInterface;
using NFMWorld.Gamemode.Pvp;
using NFMWorld.Gamemode.Rocket;
using NFMWorld.Gamemode.TimeTrial;
using NFMWorldLibrary.Backend;
using NFMWorldLibrary.Backend.AI;
using NFMWorldLibrary.Backend.Gamemodes;
using NFMWorldLibrary.Files;
using NFMWorldLibrary.Gamemodes;
using NFMWorldLibrary.Gamemodes.DotNet;
using NFMWorldLibrary.Hud;

namespace Example;

/// <summary>The client car's keys for a tick; A0-A3 are the gamemode's actions.</summary>
[Flags]
public enum CarKeys { None = 0, Up = 1, Down = 2, Left = 4, Right = 8, Handb = 16, A0 = 32, A1 = 64, A2 = 128, A3 = 256 }

/// <summary>
/// Holds the values Program fills from the command line; Session reads them once in its constructor
/// and again while it runs.
/// </summary>
public sealed class SessionOptions
{
    public string Mode { get; set; } = "pvp";
    public string Stage { get; set; } = DefaultStage;
    public int Bots { get; set; }
    /// <summary>An AI id (such as "classic") that drives the client's own car; null: the host's keys drive it.</summary>
    public string? Drive { get; set; }
    public bool Multiplayer { get; set; }
    /// <summary>Server ticks that run before the client joins.</summary>
    public int JoinAfter { get; set; }
    /// <summary>
    /// Each gamemode half gets its own copy of this dictionary (see the constructor), so a change
    /// one half makes is not seen by the other.
    /// </summary>
    public Dictionary<string, object> Config { get; set; } = new();

    /// <summary>
    /// The default stage is resolved next to the built program, not the working directory.
    /// </summary>
    public static string DefaultStage => Path.Combine(AppContext.BaseDirectory, "stages", "loop.stage");
}

public sealed class Session : IGamemodeContext, IServerGamemodeContext
{
    public delegate PluginGamemode ClientFactory(ClientGamemodeParameters parameters, IGamemodeContext context, string id, Dictionary<string, object>? config);
    public delegate PluginServerGamemode ServerFactory(ServerGamemodeParameters parameters, IServerGamemodeContext context, string id, Dictionary<string, object>? config);

    /// <summary>
    /// Maps each mode name to a pair of factories, one for the client half and one for the server
    /// half. Program checks the mode against these keys before it builds a session.
    /// </summary>
    public static readonly Dictionary<string, (ClientFactory Client, ServerFactory Server)> Modes = new()
    {
        ["pvp"] = ((p, c, id, cfg) => new PvpGamemode(p, c, id, cfg), (p, c, id, cfg) => new PvpServerGamemode(p, c, id, cfg)),
        ["rocket"] = ((p, c, id, cfg) => new RocketGamemode(p, c, id, cfg), (p, c, id, cfg) => new RocketServerGamemode(p, c, id, cfg)),
        ["timetrial"] = ((p, c, id, cfg) => new TimeTrialGamemode(p, c, id, cfg), (p, c, id, cfg) => new TimeTrialServerGamemode(p, c, id, cfg)),
    };

    /// <summary>
    /// This table is used both to check SessionOptions.Drive in the constructor and to serve
    /// CreateAi.
    /// </summary>
    public static readonly Dictionary<string, Func<ClientSidePlayer, string, BaseClientGamemode, PluginAi>> Ais = new()
    {
        ["classic"] = (player, id, gamemode) => new ClassicAi(player, id, gamemode),
    };

    /// <summary>
    /// The queue holds either event bytes or a RaceResults object; Tick tells the two apart by type
    /// when it delivers them.
    /// </summary>
    private readonly Queue<object> _toClient = new(); // event bytes or RaceResults
    private readonly Queue<byte[]> _toServer = new();
    /// <summary>
    /// Once set by Disconnect, it makes SendToServer drop everything, while the client itself keeps
    /// ticking.
    /// </summary>
    private bool _disconnected;
    /// <summary>
    /// The last HUD key that Report wrote; a change in it forces a status line between the
    /// once-a-second lines.
    /// </summary>
    private string? _lastHud;

    public Session(SessionOptions options)
    {
        if (!Modes.TryGetValue(options.Mode, out var mode))
            throw new ArgumentException($"unknown mode '{options.Mode}' (pvp, rocket or timetrial)");
        if (options.Drive != null && !Ais.ContainsKey(options.Drive))
            throw new ArgumentException($"unknown AI '{options.Drive}' (classic)");
        Options = options;
        // The client's own player is always first, so it becomes seat 0.
        var you = new PlayerInfo { IsClientPlayer = true, PlayerName = "You", CarName = "car", Color = new Color(255, 80, 40) };
        var players = new List<PlayerInfo> { you };
        for (var i = 1; i <= options.Bots; i++)
            players.Add(new PlayerInfo { IsBot = true, OwnerId = you.Id, PlayerName = $"Bot {i}", CarName = "car", Color = new Color(40, (byte)(40 * i % 256), 255) });
        Players = players;
        // The seat index is the position in the players list, so seat i in the tests is
        // Players[i].
        var seats = players.Select((info, i) => new ClientSidePlayer(info, i, false)).ToList();
        ClientPlayer = seats[0];
        // The stage file is loaded twice, once for the server here and once for the client below,
        // and each half is given its own copy of Config.
        Server = mode.Server(new ServerGamemodeParameters(players, StageLoader.Load(options.Stage)), this, options.Mode, new(options.Config));
        Client = mode.Client(new ClientGamemodeParameters(seats, ClientPlayer, StageLoader.Load(options.Stage), options.Multiplayer),
            this, options.Mode, new(options.Config));
    }

    public SessionOptions Options { get; }
    public PluginGamemode Client { get; }
    public PluginServerGamemode Server { get; }
    public IReadOnlyList<PlayerInfo> Players { get; }
    public ClientSidePlayer ClientPlayer { get; }
    public Guid ClientId => ClientPlayer.Info.Id;
    /// <summary>Ticks run so far; the label of the lines the next tick writes.</summary>
    public int TickCount { get; private set; }
    public bool Joined { get; private set; }
    /// <summary>Keys put on the client's car before each client tick (ignored while an AI drives it).</summary>
    public CarKeys HeldKeys { get; set; }
    /// <summary>Every line written, each prefixed with its tick.</summary>
    public List<string> Lines { get; } = new();
    public Action<string>? LineWritten { get; set; }
    /// <summary>The standings of the server's last FinishRace (null before it, and again after ResumeRace).</summary>
    public IReadOnlyList<RaceStanding>? Standings { get; private set; }
    public bool Provisional { get; private set; }
    /// <summary>Ticks at the host's rate, 63 a second, as a game host does; otherwise as fast as it can.</summary>
    public bool RealTime { get; set; }
    private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
    private TimeSpan _nextTick;
    /// <summary>
    /// The race counts as over when the joined client's HUD shows it finished, or when the server
    /// has given final, not provisional, standings.
    /// </summary>
    public bool RaceOver => (Joined && Client.HudState.Finished) || (Standings != null && !Provisional);

    public void Start()
    {
        // Routes DriverInterface output into the tick-labelled lines; End clears it again.
        DriverInterface.Output = Write;
        Write($"{Options.Mode} on {Path.GetFileName(Options.Stage)}: you and {Options.Bots} bot(s)"
              + (Options.Drive != null ? $", the {Options.Drive} AI drives you" : ""));
        Server.Begin();
        Server.StartRace();
        // With JoinAfter 0 the client joins at once; otherwise Tick joins it once TickCount
        // reaches JoinAfter.
        if (Options.JoinAfter <= 0) Join();
    }

    /// <summary>One tick: server messages to the client, input, client tick and render, client messages to the server, server tick.</summary>
    public void Tick()
    {
        if (RealTime)
        {
            // When a tick is early, the session sleeps until its slot. When it is late, the next
            // slot counts from now, so missed ticks are not run in a burst to catch up. Slots are
            // 1/63 s (about 15.9 ms) apart.
            var wait = _nextTick - _clock.Elapsed;
            if (wait > TimeSpan.Zero) Thread.Sleep(wait);
            _nextTick = (wait > TimeSpan.Zero ? _nextTick : _clock.Elapsed) + TimeSpan.FromSeconds(1 / 63.0);
        }
        if (Joined)
        {
            // The count is taken once, so only messages queued before this tick are delivered now;
            // anything queued meanwhile waits for the next tick.
            for (var n = _toClient.Count; n > 0; n--)
            {
                var message = _toClient.Dequeue();
                if (message is RaceResults results) Client.OnServerRaceFinished(results);
                else Client.OnServerEvent((byte[])message);
            }
            ApplyKeys();
            Client.GameTick();
            Client.Render();
            // Client messages reach the server in the same tick, before its GameTick, so what the
            // client sent this tick is handled at once.
            for (var n = _toServer.Count; n > 0; n--) Server.OnClientEvent(ClientId, _toServer.Dequeue());
        }
        // The server ticks whether or not the client has joined, so with JoinAfter it runs ahead
        // of the client.
        Server.GameTick();
        Report();
        TickCount++;
        // The join happens after the increment. With JoinAfter 100, the hundredth call sets
        // TickCount to 100 and joins, so the client first ticks in the 101st call.
        if (!Joined && TickCount >= Options.JoinAfter) Join();
    }

    public void Press(Key key) { Write($"host: press {key}"); Client.KeyPressed(key, default); }
    /// <summary>
    /// The car is marked as having left before the client's own Forfeit runs.
    /// </summary>
    public void Forfeit() { Write("host: forfeit"); LeaveRace(p => p == ClientPlayer); Client.Forfeit(); }
    public void Confirm() { Write("host: confirm"); Client.ConfirmFinish(); }

    /// <summary>Offline the host runs the race, so a reset starts both halves again from the countdown.</summary>
    public void Reset()
    {
        Write("host: reset");
        // Online only the client resets and the server's race carries on. Offline the server
        // starts over from Begin and StartRace.
        if (!Options.Multiplayer)
        {
            // Messages from the old race are dropped, so none of them reach the new one.
            _toClient.Clear();
            _toServer.Clear();
            (Standings, Provisional) = (null, false);
            Server.Begin();
            Server.StartRace();
        }
        Client.Reset();
    }

    public void Disconnect()
    {
        Write("host: disconnect");
        _disconnected = true;
        // Marks the client's car and every bot it owns. Joined stays true, so server broadcasts
        // are still queued for it.
        LeaveRace(p => p == ClientPlayer || p.Info.OwnerId == ClientId);
        Server.OnClientDisconnected(ClientId);
    }

    /// <summary>Marks the cars of players who forfeit or leave, as the host does.</summary>
    private void LeaveRace(Func<ClientSidePlayer, bool> leaves)
    {
        foreach (var p in Client.Players)
            if (leaves(p) && p.Car is { } car) car.HasLeftRace = true;
    }

    public void End()
    {
        // The client is only ended if it ever began, which happens in Join.
        if (Joined) Client.End();
        Write(RaceOver ? "end: race over" : "end: race not over");
        DriverInterface.Output = null;
    }

    private void Join()
    {
        Joined = true;
        Client.Begin();
        // The AI is attached after Begin.
        if (Options.Drive != null) Client.AttachBot(Options.Drive, ClientPlayer);
        // A client joining late catches up from the server's captured state; a null state sends
        // nothing.
        if (Server.CaptureState() is { } state) Client.OnServerState(state.Span);
        Write("client joined");
    }

    private void ApplyKeys()
    {
        // Held keys are ignored while an AI drives or before the client has a car.
        if (Options.Drive != null || ClientPlayer.Car is not { } car) return;
        var c = car.Control;
        c.Up = HeldKeys.HasFlag(CarKeys.Up);
        c.Down = HeldKeys.HasFlag(CarKeys.Down);
        c.Left = HeldKeys.HasFlag(CarKeys.Left);
        c.Right = HeldKeys.HasFlag(CarKeys.Right);
        c.Handb = HeldKeys.HasFlag(CarKeys.Handb);
        // Shifting A0 by i gives the action flags in order: i = 2 gives 32 << 2 = 128, which is
        // A2.
        for (var i = 0; i < 4; i++) c.Actions[i] = HeldKeys.HasFlag((CarKeys)((int)CarKeys.A0 << i));
    }

    private void Write(string text)
    {
        // Tick writes before TickCount increments, so the first tick's lines read t=0000. The
        // "client joined" line written after the increment carries the new count.
        var line = $"[t={TickCount:0000}] {text}";
        Lines.Add(line);
        LineWritten?.Invoke(line);
    }

    private void Report()
    {
        // True on tick 0 and on every 63rd tick after it, once a second at the host's rate.
        var second = TickCount % 63 == 0;
        var hud = Joined ? Client.HudState : null;
        // Only the countdown, text, title and finished state form the key. A change in speed or
        // lap alone waits for the next once-a-second line.
        var key = hud == null ? null : $"{hud.CountdownTimer}|{hud.StateText}|{hud.ResultTitle}|{hud.Finished}";
        if (hud != null && (second || key != _lastHud))
        {
            _lastHud = key;
            var tris = 0;
            // Reads the triangle counter and resets it to zero in one swap, so the value is what
            // was drawn since the last second.
            if (second) (tris, DriverInterface.TheGraphics.G3D.TrianglesDrawn) = (DriverInterface.TheGraphics.G3D.TrianglesDrawn, 0);
            Write(Status(tris));
        }
        // Live standings are written once a second even before the client joins, with the 0-based
        // Position shown from 1.
        if (second && Server.GetLiveState() is { } live)
            Write("live: " + string.Join(", ", live.Standings.Select(s =>
                $"{s.Position + 1}.{s.PlayerName} L{s.Lap} C{s.Checkpoint}{(s.Wasted ? " wasted" : "")}{(s.Forfeited ? " out" : "")}")));
    }

    private string Status(int triangles)
    {
        var h = Client.HudState;
        var sb = new StringBuilder("hud");
        if (h.CountdownTimer != 0) sb.Append($" count={h.CountdownTimer}");
        // LapTime is divided by 1000 to show seconds: 61500 shows as 61.50s.
        sb.Append($" lap={h.Lap}/{h.TotalLaps} pos={h.Position}/{h.TotalRacers} speed={h.Speed:0} time={h.LapTime / 1000.0:0.00}s");
        if (!string.IsNullOrEmpty(h.StateText)) sb.Append($" text=\"{h.StateText.ReplaceLineEndings(" / ")}\"");
        if (!string.IsNullOrEmpty(h.ResultTitle)) sb.Append($" title=\"{h.ResultTitle}\"");
        if (h.Finished) sb.Append(h.ClientWon ? " WON" : h.ClientLost ? " LOST" : " FINISHED");
        if (Client.ActiveRaceWarning is { } warning) sb.Append($" warning=\"{warning}\"");
        foreach (var widget in Client.GetHudWidgets()) sb.Append($" {widget.Label}={widget.Value():0.00}");
        if (triangles > 0) sb.Append($" tris={triangles}");
        sb.Append(" |");
        foreach (var p in Client.Players)
        {
            if (p.Car is not { } car) continue;
            var physics = car.CarPhysics;
            // Damage is shown as a share of Maxmag: 50 points of 200 give 25%. Math.Max keeps a
            // Maxmag of 0 from dividing by zero.
            sb.Append($" {p.Index}{(p.IsFake ? "ghost" : "")}:L{car.CurrentLap}C{car.CurrentCheckpoint}"
                      + $" d{physics.DamagePoints * 100 / Math.Max(1, physics.Stat.Maxmag)}%");
            if (car.Wasted) sb.Append(" wasted");
            if (!physics.Mtouch && !physics.Wtouch) sb.Append(" air");
            if (car.IsFixing) sb.Append(" fixing");
            if (car.HasLeftRace) sb.Append(" left");
            if (ClientCallbacks.GetClientCarCallbacks(car).AlphaOverride is { } alpha) sb.Append($" alpha={alpha:0.##}");
        }
        return sb.ToString();
    }

    /// <summary>
    /// A player that is not in Players is shown by the first eight characters of its id.
    /// </summary>
    private string Name(Guid id) => Players.FirstOrDefault(p => p.Id == id)?.PlayerName ?? id.ToString()[..8];

    /// <summary>
    /// The minutes are truncated and the fraction is in hundredths: 83.456 s shows as 1:23.45.
    /// </summary>
    private static string Time(TimeSpan t) => $"{(int)t.TotalMinutes}:{t.Seconds:00}.{t.Milliseconds / 10:00}";

    /// <summary>
    /// Gives null before the join, and skips fake (ghost) seats, so only a real player's car is
    /// found for an id.
    /// </summary>
    private BackendCar? CarOf(Guid id) => Joined ? Client.Players.FirstOrDefault(p => !p.IsFake && p.Info.Id == id)?.Car : null;

    // IGamemodeContext
    public void SendToServer(ReadOnlyMemory<byte> payload)
    {
        // ToArray copies the bytes, so the queued message does not change if the caller reuses its
        // buffer.
        if (!_disconnected) _toServer.Enqueue(payload.ToArray());
    }

    public PluginAi CreateAi(string aiId, ClientSidePlayer player, BaseClientGamemode gamemode) =>
        Ais.TryGetValue(aiId, out var create) ? create(player, aiId, gamemode) : throw new ArgumentException($"unknown AI id '{aiId}'");

    public void ShowNotice(string text, HudMessageKind kind, float seconds) => Write($"notice {kind} {seconds:0.#}s: {text}");

    public void PlaySound(string cue) => Write($"sound {cue}");

    // IServerGamemodeContext
    public void Broadcast(ReadOnlyMemory<byte> payload)
    {
        // Broadcasts before the join are dropped; Join gives the client the captured state
        // instead.
        if (Joined) _toClient.Enqueue(payload.ToArray());
    }

    /// <summary>
    /// An unknown id, or any id before the join, counts as not wasted.
    /// </summary>
    public bool IsPlayerWasted(Guid playerId) => CarOf(playerId)?.Wasted ?? false;

    public Vector3d? GetPlayerPosition(Guid playerId) => CarOf(playerId)?.Position;

    public void FinishRace(TimeSpan elapsed, IReadOnlyList<RaceStanding> standings, bool provisional)
    {
        // The standings are copied, so later changes to the server's list do not alter what the
        // session reports.
        Standings = standings.ToArray();
        Provisional = provisional;
        Write($"{(provisional ? "provisional " : "")}final standings after {Time(elapsed)}: " + string.Join(", ",
            Standings.OrderBy(s => s.FinishPosition).Select(s => $"{s.FinishPosition + 1}.{Name(s.PlayerId)} {(s.FinishTime is { } t ? Time(t) : "DNF")}")));
        // The results go through the same queue as events, so the client sees them after earlier
        // broadcasts, on the next tick.
        if (Joined) _toClient.Enqueue(new RaceResults(Standings));
    }

    /// <summary>
    /// Clearing both makes RaceOver false again, unless the client's HUD still shows it finished.
    /// </summary>
    public void ResumeRace()
    {
        Standings = null;
        Provisional = false;
        Write("race resumed");
    }
}
