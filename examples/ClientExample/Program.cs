using System.Diagnostics;
using System.Globalization;
using DorviTec;
using DorviTec.Net;

namespace ClientExample;

/// <summary>
/// The library's example: one ClientSession joins a server, fetches and loads its map, readies up
/// and prints what the server tells it until Ctrl+C, a disconnect or the end of --seconds.
/// Usage: ClientExample host:port [name] [password] [--seconds N]
/// </summary>
internal static class Program
{
    private static volatile bool _stop;

    private static int Main(string[] args)
    {
        // --seconds N may stand anywhere; the rest are host:port, name and password in that order.
        var words = new List<string>();
        double seconds = 0;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] != "--seconds") { words.Add(args[i]); continue; }
            if (i + 1 >= args.Length || !double.TryParse(args[++i], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds)) return Usage();
        }
        int colon = words.Count > 0 ? words[0].LastIndexOf(':') : -1;
        if (colon <= 0 || !int.TryParse(words[0][(colon + 1)..], out int port) || port is < 1 or > 65535) return Usage();
        string host = words[0][..colon];

        var session = new ClientSession
        {
            PlayerName = words.Count > 1 ? words[1] : "Survivor",
            Password = words.Count > 2 ? words[2] : ""
        };
        // InputProvider stays null: each step the session sends a standing-still input of its own.
        MatchPhase? phase = null;
        session.Welcomed += () => Say($"welcome: we are #{session.MyId} on \"{session.ServerName}\", {session.Mode}, map {session.MapName} ({session.MapHash}, {session.MapBytes} bytes)");
        session.MapReady += () =>
        {
            Say($"map ready: {session.Map!.Name}, {session.Map.Size} m, {session.Entities.Count} entities");
            // The world is built, so the server needn't wait for us, and we want to play.
            session.LobbyOp(LobbyOp.WorldLoaded);
            session.LobbyOp(LobbyOp.Ready);
        };
        session.MatchChanged += () =>
        {
            // Every countdown tick resends the match; only a new phase is worth a line.
            if (session.Match.Phase == phase) return;
            phase = session.Match.Phase;
            var m = session.Match;
            Say($"match: {m.Phase}, {m.TotalPlayers} players ({m.MinPlayers}-{m.MaxPlayers}), {m.AlivePlayers} alive, countdown {m.Countdown:F0} s");
        };
        session.RosterChanged += () => Say("roster: " + string.Join(", ", session.Roster.Values.Select(e =>
            $"{e.Name}#{e.Id} team {e.Team}{(e.Ready ? " ready" : "")}{(e.Bot ? " bot" : "")}{(e.Alive ? "" : " dead")}")));
        session.Notice += text => Say("notice: " + text);
        session.GameEventReceived += e =>
        {
            if (e.Kind == EvKind.Chat) Say($"chat{(e.Flags == 1 ? " (team)" : "")} {NameOf(session, e.A)}: {e.Text}");
            else if (e.Kind == EvKind.Announcement) Say("announcement: " + e.Text);
            else if (e.Kind == EvKind.PlayerKilled) Say($"killed: {NameOf(session, e.B)} by {(e.A == 0 ? "the world" : NameOf(session, e.A))}");
        };
        session.ResultsReceived += () => Say($"results: team {session.ResultsWinnerTeam} won; " + string.Join(", ", session.Results!
            .OrderBy(r => r.Placement).Take(5).Select(r => $"#{r.Placement} {r.Name} ({r.Kills} kills)")));
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; _stop = true; };

        if (!session.Connect(host, port))
        {
            Say($"can't connect to {host}:{port}");
            return 1;
        }
        var state = session.State;
        string status = "";
        (int Phase, bool Shrinking)? zone = null;
        var clock = Stopwatch.StartNew();
        double last = 0, statusAt = -1;
        Say($"{state}: {session.Status}");
        while (!_stop && (seconds <= 0 || clock.Elapsed.TotalSeconds < seconds))
        {
            double now = clock.Elapsed.TotalSeconds;
            session.Poll(now - last);
            last = now;
            // Update takes over the map once its loader thread is done.
            session.Update();
            if (session.State != state)
            {
                state = session.State;
                status = session.Status;
                Say($"{state}: {status}");
            }
            else if (session.Status != status && now - statusAt >= 1)
            {
                // Download progress changes with every chunk: a line a second is enough.
                status = session.Status;
                statusAt = now;
                Say(status);
            }
            // The zone is resent often; a new phase or the start/end of a shrink gets a line.
            if (session.HasZone && zone != (session.Zone.Phase, session.Zone.Shrinking))
            {
                var z = session.Zone;
                zone = (z.Phase, z.Shrinking);
                Say($"zone: phase {z.Phase}{(z.Shrinking ? " shrinking" : "")}{(z.Final ? " final" : "")}, radius {z.CurRadius:F0} m at ({z.CurCenter.X:F0}, {z.CurCenter.Y:F0}) -> {z.NextRadius:F0} m, {z.Dps:F1} dps outside");
            }
            if (state is SessionState.Disconnected or SessionState.Failed) break;
            Thread.Sleep(15);
        }
        if (session.State is not (SessionState.Disconnected or SessionState.Failed)) session.Disconnect();
        Say("disconnected: " + session.DisconnectReason);
        return session.State == SessionState.Failed ? 1 : 0;
    }

    private static string NameOf(ClientSession session, ushort id) => session.Roster.TryGetValue(id, out var e) ? e.Name : "#" + id;

    private static void Say(string line) => Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] {line}");

    private static int Usage()
    {
        Console.Error.WriteLine("usage: ClientExample host:port [name] [password] [--seconds N]");
        return 2;
    }
}
