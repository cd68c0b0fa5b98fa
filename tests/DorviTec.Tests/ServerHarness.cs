using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using DorviTec.Net;
using DorviTec.Server;
using Xunit;

namespace DorviTec.Tests;

/// <summary>
/// A GameServer started in-process on free loopback ports, as Program.Main starts it, running on its
/// own thread; console commands go through EnqueueCommand like the console's.
/// </summary>
internal sealed class ServerHarness : IDisposable
{
    public readonly GameServer Server;
    public readonly ServerConfig Cfg;
    public readonly string Dir;
    public int Port => Cfg.Port;
    readonly Thread _run;

    public ServerHarness(string map = "procedural:1000:1", Action<ServerConfig>? setup = null, Action<string>? files = null)
    {
        Dir = Directory.CreateTempSubdirectory("dorvitec-").FullName;
        files?.Invoke(Dir);
        Cfg = new ServerConfig { Map = map, Public = false, BindAddress = "127.0.0.1", Port = FreePorts() };
        setup?.Invoke(Cfg);
        Log.Quiet = true;
        Server = new GameServer(Cfg, Dir);
        Server.Start();
        _run = new Thread(Server.Run) { IsBackground = true, Name = "server" };
        _run.Start();
    }

    /// <summary>A game port whose query port (the next one) is free too.</summary>
    static int FreePorts()
    {
        for (;;)
        {
            using var a = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            int port = ((IPEndPoint)a.Client.LocalEndPoint!).Port;
            if (port >= 65535) continue;
            try { using var b = new UdpClient(new IPEndPoint(IPAddress.Loopback, port + 1)); return port; }
            catch (SocketException) { }
        }
    }

    /// <summary>Runs a console command on the server's thread and returns its replies, joined by newlines.</summary>
    public string Command(string line, int timeoutMs = 10000)
    {
        var replies = new ConcurrentQueue<string>();
        Server.EnqueueCommand(line, replies.Enqueue);
        var clock = Stopwatch.StartNew();
        // Replies of one command come within a tick or two of each other.
        while (clock.ElapsedMilliseconds < timeoutMs && (replies.IsEmpty ? true : clock.ElapsedMilliseconds < 300)) Thread.Sleep(20);
        while (clock.ElapsedMilliseconds < timeoutMs && !replies.IsEmpty)
        {
            int n = replies.Count;
            Thread.Sleep(200);
            if (replies.Count == n) break;
        }
        return string.Join("\n", replies);
    }

    /// <summary>A client session connected to this server, polled until done holds or the time runs out.</summary>
    public ClientSession Connect(string name, Func<ClientSession, bool> done, int timeoutMs = 30000, Action<ClientSession>? setup = null)
    {
        var c = new ClientSession { PlayerName = name };
        setup?.Invoke(c);
        Assert.True(c.Connect("127.0.0.1", Port));
        Pump(c, done, timeoutMs);
        return c;
    }

    /// <summary>Polls the clients every 1/30 s until done holds; false when the time ran out.</summary>
    public static bool Pump(ClientSession c, Func<ClientSession, bool> done, int timeoutMs = 30000, params ClientSession[] others)
    {
        var clock = Stopwatch.StartNew();
        while (clock.ElapsedMilliseconds < timeoutMs)
        {
            foreach (var s in others.Prepend(c)) { s.Poll(1.0 / 30); s.Update(); }
            if (done(c)) return true;
            Thread.Sleep(33);
        }
        return false;
    }

    /// <summary>Waits until the condition holds on the server side; false when the time ran out.</summary>
    public static bool Wait(Func<bool> done, int timeoutMs = 30000)
    {
        var clock = Stopwatch.StartNew();
        while (clock.ElapsedMilliseconds < timeoutMs) { if (done()) return true; Thread.Sleep(50); }
        return false;
    }

    public void Dispose()
    {
        Server.Stop();
        _run.Join(10000);
        try { Directory.Delete(Dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
