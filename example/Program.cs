// The start: reads the command line, builds a session and ticks it until the input is done and the race is over.
using Example;
using NFMWorldLibrary.Files;

// Each value names the mode first, then the options, in the order the loop below accepts them.
const string usage = "usage: dotnet run --project example -- pvp|rocket|timetrial [--stage FILE] [--bots N] [--drive classic]"
                     + " [--input FILE|-] [--config key=value]... [--multiplayer] [--join-after N] [--ticks N] [--saves DIR]";
// At 63 ticks a second the safety cap is 37800 ticks (ten minutes). The grace is 126 ticks (two
// seconds) that keep running once the script and the race are both done.
const int safetyCap = 63 * 60 * 10, graceTicks = 2 * 63;

var options = new SessionOptions();
// An empty script stands in until --input replaces it.
var script = InputScript.Parse([]);
int? limit = null;
Session session;
try
{
    if (args.Length == 0) throw new ArgumentException("no mode given");
    options.Mode = Session.Modes.ContainsKey(args[0]) ? args[0] : throw new ArgumentException($"unknown mode '{args[0]}'");
    for (var i = 1; i < args.Length; i++)
    {
        var option = args[i];
        // The local function moves the shared loop index, so an option's value is used up and is
        // never read as the next option.
        string Value() => ++i < args.Length ? args[i] : throw new ArgumentException($"{option} needs a value");
        int Number()
        {
            var text = Value();
            // Negative numbers and text that is not an integer are both rejected, with the
            // option's name in the message.
            return int.TryParse(text, out var n) && n >= 0 ? n : throw new ArgumentException($"{option}: '{text}' is not a number");
        }
        switch (option)
        {
            case "--stage": options.Stage = Value(); break;
            case "--bots": options.Bots = Number(); break;
            case "--drive": options.Drive = Value(); break;
            case "--input":
                var file = Value();
                script = InputScript.Parse(file == "-" ? ReadAll(Console.In) : File.ReadAllLines(file));
                break;
            case "--config":
                var pair = Value();
                // The pair splits at the first '=', so "a=b=c" gives the key "a" and the value
                // "b=c". An index of -1 (no '=') or 0 (empty key) is rejected.
                var eq = pair.IndexOf('=');
                if (eq <= 0) throw new ArgumentException($"--config: '{pair}' is not key=value");
                var value = pair[(eq + 1)..];
                // Only the exact texts "true" and "false" become booleans; every other value stays
                // a string.
                options.Config[pair[..eq]] = value switch { "true" => true, "false" => false, _ => value };
                break;
            case "--multiplayer": options.Multiplayer = true; break;
            case "--join-after": options.JoinAfter = Number(); break;
            case "--ticks": limit = Number(); break;
            case "--saves": SavedTimeTrial.Folder = Value(); break;
            default: throw new ArgumentException($"unknown option '{option}'");
        }
    }
    // The stage is checked here, so a missing file is reported with the usage text and exit code
    // 2, before any session is built.
    if (!File.Exists(options.Stage)) throw new FileNotFoundException($"stage file not found: {options.Stage}");
    session = new Session(options);
}
catch (Exception e) when (e is ArgumentException or FormatException or IOException)
{
    Console.Error.WriteLine($"error: {e.Message}");
    Console.Error.WriteLine(usage);
    return 2;
}

session.LineWritten = Console.WriteLine;
session.RealTime = true;
session.Start();
var grace = graceTicks;
// With --ticks, exactly that many ticks run and the grace below is never used. Without it, the
// loop runs until the grace ends or the safety cap is reached.
while (session.TickCount < (limit ?? safetyCap))
{
    // The script only steps once the client has joined, so --join-after delays the input as well.
    if (session.Joined) script.Step(session);
    session.Tick();
    // Because of short-circuiting, the grace counts down only on ticks where the script is done
    // and the race is over.
    if (limit == null && script.Done && session.RaceOver && --grace == 0) break;
}
// Grace still above zero without --ticks means the loop ended at the cap and not at the break.
if (limit == null && grace > 0) Console.WriteLine($"[t={session.TickCount:0000}] stopped at the safety cap of {safetyCap} ticks");
session.End();
return 0;

static IEnumerable<string> ReadAll(TextReader reader)
{
    while (reader.ReadLine() is { } line) yield return line;
}
