using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using DorviTec.Net;
using DorviTec.Physics;
using RalleRex.MapIO;
using Xunit;

namespace DorviTec.Tests;

/// <summary>
/// The server against the stand-ins for the services outside this repository (stubs/MasterServer, stubs/Baker),
/// both built beside the tests and started as processes; loopback only.
/// </summary>
public class OutsideServicesTests
{
    const string Key = "test-leaderboard-key";

    /// <summary>A stand-in's program, built beside the tests through their project references.</summary>
    static string Exe(string name) => Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? name + ".exe" : name);

    /// <summary>stubs/MasterServer on a free loopback port, with its own folder; ended on Dispose.</summary>
    sealed class MasterStandIn : IDisposable
    {
        public readonly string Dir = Directory.CreateTempSubdirectory("dorvitec-master-").FullName;
        public readonly string Url;
        readonly Process _p;

        public MasterStandIn()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            Url = $"http://127.0.0.1:{port}/";
            var start = new ProcessStartInfo(Exe("MasterServer"))
            { RedirectStandardOutput = true, UseShellExecute = false };
            start.ArgumentList.Add(port.ToString()); start.ArgumentList.Add(Dir); start.ArgumentList.Add(Key);
            _p = new Process { StartInfo = start };
            var listening = new ManualResetEventSlim();
            _p.OutputDataReceived += (_, e) =>
            {
                if (e.Data == null) return;
                _log.Enqueue(e.Data);
                // It says so once it listens.
                if (e.Data.StartsWith("listening")) listening.Set();
            };
            _p.Start();
            _p.BeginOutputReadLine();
            Assert.True(listening.Wait(10000), "the MasterServer stand-in did not start");
        }

        readonly System.Collections.Concurrent.ConcurrentQueue<string> _log = new();
        /// <summary>The requests it answered so far, for a failing assertion's message.</summary>
        public string Log => string.Join("\n", _log);

        public string File(string name) => Path.Combine(Dir, name);

        public void Dispose()
        {
            try { _p.Kill(); _p.WaitForExit(5000); } catch (InvalidOperationException) { }
            _p.Dispose();
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }

    [Fact]
    public void HeartbeatPostsTheStatus()
    {
        using var ms = new MasterStandIn();
        using var h = new ServerHarness(setup: c => { c.Public = true; c.MasterUrl = ms.Url + "servers.php"; c.ServerName = "Heartbeat test"; });
        Assert.True(ServerHarness.Wait(() => File.Exists(ms.File("heartbeat.json")), 10000));
        using var status = JsonDocument.Parse(File.ReadAllText(ms.File("heartbeat.json")));
        Assert.Equal("Heartbeat test", status.RootElement.GetProperty("name").GetString());
        Assert.Equal(h.Port, status.RootElement.GetProperty("port").GetInt32());
        Assert.Equal("procedural_1000_1", status.RootElement.GetProperty("map").GetString());
    }

    [Fact]
    public void AfterAMatchTheReportAndTheDemoArrive()
    {
        using var ms = new MasterStandIn();
        using var h = new ServerHarness(setup: c =>
        {
            c.Public = true; c.MasterUrl = ms.Url + "servers.php";
            c.LeaderboardUrl = ms.Url + "ledger"; c.LeaderboardKey = Key; c.LeaderboardServerId = "test-server";
        });
        // Careers are kept by account token, so the player brings one.
        var c = h.Connect("Reporter", s => s.State == SessionState.InGame, setup: s => s.Token = "reporter-token");
        Assert.Equal(SessionState.InGame, c.State);
        // The client is in the game a moment before the server hears its map is ready; until then a start finds nobody.
        string st = "";
        Assert.True(ServerHarness.Pump(c, _ => { h.Command("start", 500); st = h.Command("status", 500); return st.Contains("phase Plane") || st.Contains("phase Playing"); }, 20000), st);
        h.Command("end");
        Assert.True(ServerHarness.Pump(c, _ => File.Exists(ms.File("reports.jsonl")), 15000), ms.Log);
        using var report = JsonDocument.Parse(File.ReadAllLines(ms.File("reports.jsonl"))[0]);
        Assert.Equal("Reporter", report.RootElement.GetProperty("players")[0].GetProperty("name").GetString());
        Assert.True(ServerHarness.Pump(c, _ => Directory.Exists(ms.File("demos")) && Directory.GetFiles(ms.File("demos")).Length > 0, 15000));
        c.Disconnect();
    }

    [Fact]
    public void TheLedgerTakesOnlyCorrectlySignedReports()
    {
        using var ms = new MasterStandIn();
        using var http = new HttpClient();
        long ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        const string body = "{\"server\":\"s\",\"players\":[]}";
        HttpStatusCode Post(string json, string nonce, string sig)
        {
            var req = new HttpRequestMessage(HttpMethod.Post, ms.Url + "ledger?report=1") { Content = new StringContent(json, Encoding.UTF8, "application/json") };
            req.Headers.Add("X-RR-Timestamp", ts.ToString());
            req.Headers.Add("X-RR-Nonce", nonce);
            req.Headers.Add("X-RR-Signature", sig);
            return http.Send(req).StatusCode;
        }
        Assert.Equal(HttpStatusCode.OK, Post(body, "n1", StatsReport.Sign(Key, ts, "n1", body)));
        // The same signature over a changed body is refused.
        Assert.Equal(HttpStatusCode.Unauthorized, Post(body.Replace("[]", "[{}]"), "n2", StatsReport.Sign(Key, ts, "n2", body)));
    }

    [Fact]
    public void AValueOnTheSharedBanListKeepsAClientOut()
    {
        using var ms = new MasterStandIn();
        File.WriteAllText(ms.File("bans.txt"), "127.0.0.1 # a test\n");
        using var h = new ServerHarness(setup: c => c.BanListUrl = ms.Url + "bans.txt");
        Assert.True(ServerHarness.Wait(() => h.Command("bans").Contains("+1 from the shared list"), 10000));
        var c = h.Connect("Banned", s => s.State is SessionState.Failed or SessionState.Disconnected or SessionState.InGame, 10000);
        Assert.NotEqual(SessionState.InGame, c.State);
        Assert.Contains("banned", c.DisconnectReason);
    }

    [Fact]
    public void AFileMapWithoutCollisionIsBakedLoadedAndFetchedOverHttp()
    {
        using var ms = new MasterStandIn();
        // The map lies in the stand-in's folder, so the sidecar baked beside it is served by its hash too.
        string map = ms.File("tiny.map");
        var w = new WorldData { size = 256 };
        w.maps.Add(new MapData { name = "terrain", data = new byte[5 * 5 * 2] });
        MapFileWriter.Write(map, w);
        Environment.SetEnvironmentVariable("ROYALE_BAKER", Exe("Baker"));
        using var h = new ServerHarness(map, c => { c.MapUrl = ms.Url + "{hash}.map"; c.MapColUrl = ms.Url + "{hash}.col"; });
        Assert.True(PrefabColliders.IsCurrent(PrefabColliders.SidecarOf(map)));
        var cache = Directory.CreateTempSubdirectory("dorvitec-cache-").FullName;
        try
        {
            var c = h.Connect("Fetcher", s => s.State == SessionState.InGame, setup: s => s.MapCacheDir = cache);
            Assert.Equal(SessionState.InGame, c.State);
            // The server loaded the sidecar it had baked: it announces it to the joiner, who fetched both files over HTTP.
            Assert.Equal(PrefabColliders.HashOf(File.ReadAllBytes(PrefabColliders.SidecarOf(map))), c.ColHash);
            Assert.Equal(2, c.HttpMapResult.Split("; ").Count(n => n.StartsWith("ok ")));
            c.Disconnect();
        }
        finally { Directory.Delete(cache, true); }
    }
}
