// The host's input script: a line `TICKS [up] [down] [left] [right] [handb] [a0] [a1] [a2] [a3]` holds those keys
// for that many client ticks; `press KEY`, `forfeit`, `confirm`, `disconnect` and `reset` do the host's action once.
using NFMWorld.DriverInterface;

namespace Example;

public sealed class InputScript
{
    private static readonly Dictionary<string, CarKeys> KeyNames =
        Enum.GetValues<CarKeys>().Where(k => k != CarKeys.None).ToDictionary(k => k.ToString().ToLowerInvariant());

    private readonly List<(int Ticks, CarKeys Keys, Action<Session>? Command)> _steps = new();
    private int _index, _left = -1;

    /// <summary>True once every line has been played.</summary>
    public bool Done => _index >= _steps.Count;

    /// <summary>Reads the script; throws FormatException naming the first bad line.</summary>
    public static InputScript Parse(IEnumerable<string> lines)
    {
        var script = new InputScript();
        var number = 0;
        foreach (var raw in lines)
        {
            number++;
            var words = raw.Split('#')[0].Split(' ', '\t').Where(w => w.Length > 0).ToArray();
            if (words.Length == 0) continue;
            if (int.TryParse(words[0], out var ticks) && ticks >= 0)
            {
                var keys = CarKeys.None;
                foreach (var word in words.Skip(1))
                    keys |= KeyNames.TryGetValue(word.ToLowerInvariant(), out var k) ? k
                        : throw new FormatException($"input line {number}: unknown key '{word}' (up down left right handb a0 a1 a2 a3)");
                script._steps.Add((ticks, keys, null));
                continue;
            }
            Action<Session> command = words switch
            {
                ["forfeit"] => s => s.Forfeit(),
                ["confirm"] => s => s.Confirm(),
                ["disconnect"] => s => s.Disconnect(),
                ["reset"] => s => s.Reset(),
                ["press", var name] when Enum.TryParse<Key>(name, true, out var key) && !char.IsDigit(name[0]) => s => s.Press(key),
                _ => throw new FormatException(
                    $"input line {number}: '{raw.Trim()}' is neither 'TICKS [keys]' nor press R, forfeit, confirm, disconnect or reset"),
            };
            script._steps.Add((0, CarKeys.None, command));
        }
        return script;
    }

    /// <summary>Runs the commands that are due and sets the keys for the session's next tick.</summary>
    public void Step(Session session)
    {
        while (_index < _steps.Count)
        {
            var (ticks, keys, command) = _steps[_index];
            if (command != null)
            {
                command(session);
                _index++;
                continue;
            }
            if (_left < 0) _left = ticks;
            if (_left > 0)
            {
                _left--;
                session.HeldKeys = keys;
                return;
            }
            _index++;
            _left = -1;
        }
        session.HeldKeys = CarKeys.None;
    }
}
