using System.Collections.Concurrent;

namespace DorviTec.Server;

public static class Log
{
    static readonly object _lock = new();
    static StreamWriter? _file;
    static string? _dir;
    static DateTime _day;
    public static readonly ConcurrentQueue<string> Recent = new();
    public static bool Quiet;   // mutes INFO lines on the console (the log file still gets them): transport discards, replay completions

    public static void Init(string dir)
    {
        _dir = dir;
        Directory.CreateDirectory(dir);
        Open();
    }
    static void Open()
    {
        _day = DateTime.Now.Date;
        // The previous day's writer is closed before the next file is opened.
        _file?.Dispose();
        string p = Path.Combine(_dir!, $"server-{_day:yyyyMMdd}.log");
        // Several processes may append to one date. Share what Windows lets us, and give a second opener its own
        // name rather than fighting for one file.
        try { _file = new StreamWriter(new FileStream(p, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)) { AutoFlush = true }; }
        catch (IOException) { _file = new StreamWriter(Path.Combine(_dir!, $"server-{_day:yyyyMMdd}-{Environment.ProcessId}.log"), true) { AutoFlush = true }; }
    }
    public static void Info(string msg) => Write("INFO", msg, ConsoleColor.Gray);
    public static void Game(string msg) => Write("GAME", msg, ConsoleColor.Cyan);
    public static void Warn(string msg) => Write("WARN", msg, ConsoleColor.Yellow);
    /// <summary>
    /// Padded to four characters so the level column lines up with INFO, GAME and WARN.
    /// </summary>
    public static void Error(string msg) => Write("ERR ", msg, ConsoleColor.Red);

    static void Write(string level, string msg, ConsoleColor col)
    {
        // millisecond timestamps, one message per line
        string line = $"{DateTime.Now:HH:mm:ss.fff} [{level}] {msg}";
        // One lock covers the console colour, the file and Recent, so one thread's colour change
        // cannot leak onto another thread's line.
        lock (_lock)
        {
            // Quiet mutes only INFO; GAME, WARN and ERR always reach the console.
            if (!Quiet || level != "INFO")
            {
                // A missing or broken console must not stop the line reaching the file and Recent.
                try
                {
                    var prev = Console.ForegroundColor;
                    Console.ForegroundColor = col;
                    Console.WriteLine(line);
                    Console.ForegroundColor = prev;
                }
                catch { }
            }
            try
            {
                // This is checked on every write, so the new day's file opens with the first line
                // after midnight. Before Init, lines reach only the console and Recent.
                if (_dir != null && DateTime.Now.Date != _day) Open();   // one file per day, not per restart
                _file?.WriteLine(line);
            }
            catch { }
            // Once more than 200 lines are held, the oldest drop first.
            Recent.Enqueue(line);
            while (Recent.Count > 200) Recent.TryDequeue(out _);
        }
    }
}
