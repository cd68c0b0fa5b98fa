using System.Runtime.InteropServices;
using DorviTec.Net;
using RalleRex.MapIO;
using Xunit;

namespace DorviTec.Tests;

/// <summary>End to end on loopback: what a client gets after and around a match (demo, mission videos, leaderboard, PvE missions).</summary>
public class PlayMatchTests
{
    [Fact]
    public void DemoOfTheMatchDownloadsAndPlays()
    {
        using var h = new ServerHarness();
        // snapshots come once the server has the client's map-loaded message
        var c = h.Connect("Viewer", s => s.State == SessionState.InGame && s.Last != null);
        Assert.Equal("starting", h.Command("start now"));
        Assert.True(ServerHarness.Pump(c, s => s.Match.Phase is MatchPhase.Plane or MatchPhase.Playing, 20000));
        Assert.Equal("killed", h.Command("kill " + c.MyId));
        h.Command("end");
        // the demo is offered a few seconds into the end screen; the client pulls it chunk by chunk
        Assert.True(ServerHarness.Pump(c, s => s.DemoBytes > 0, 15000));
        c.RequestDemo();
        Assert.True(ServerHarness.Pump(c, s => s.DemoFileBytes != null, 10000));
        Assert.EndsWith(".rrdemo", c.DemoName);

        var demo = DemoFile.Load(c.DemoFileBytes!);
        Assert.Equal("Viewer", Assert.Single(demo.Header.Players).Name);
        Assert.Equal(c.MyId, Assert.Single(demo.Header.Kills).Victim);
        // kept on the server's disk too
        Assert.Equal(c.DemoFileBytes, File.ReadAllBytes(Assert.Single(Directory.GetFiles(Path.Combine(h.Dir, h.Cfg.LogDir, "demos")))));

        var viewer = new ClientSession();
        Assert.Null(viewer.StartDemo(demo));
        Assert.True(ServerHarness.Pump(viewer, s => s.State == SessionState.InGame && s.Roster.ContainsKey(c.MyId), 20000));
        // playback runs on: time goes by and the recorded world is streamed in
        Assert.True(ServerHarness.Pump(viewer, s => s.DemoTime > 0.5f && s.Entities.Count > 0, 10000));
        int seen = viewer.Entities.Count;
        // played fast to its end, every recorded message is read without a fault
        viewer.DemoSpeed = 20;
        Assert.True(ServerHarness.Pump(viewer, s => s.DemoAtEnd, 10000));
        Assert.DoesNotContain("demo:", viewer.Status);
        // seeking back replays from the start up to the tick asked for
        viewer.DemoSeek(viewer.DemoFirstTick + 3);
        Assert.True(viewer.DemoTime < 0.5f);
        Assert.True(ServerHarness.Pump(viewer, s => s.Entities.Count == seen && s.Roster.ContainsKey(c.MyId), 5000), $"{viewer.Entities.Count} of {seen}");
        c.Disconnect();
    }

    [Fact]
    public void LeaderboardPageRanksTheFinishedMatch()
    {
        using var h = new ServerHarness();
        var c = h.Connect("Ranker", s => s.State == SessionState.InGame && s.Last != null, setup: s => s.Token = "ranker-token");
        Leaderboard? page = null;
        c.LeaderboardReceived += b => page = b;
        Assert.Equal("starting", h.Command("start now"));
        Assert.True(ServerHarness.Pump(c, s => s.Match.Phase is MatchPhase.Plane or MatchPhase.Playing, 20000));
        h.Command("end");
        Assert.True(ServerHarness.Pump(c, s => s.Match.Phase == MatchPhase.Ended, 10000));
        c.RequestLeaderboard(StatsBook.Sort.Kills);
        Assert.True(ServerHarness.Pump(c, _ => page != null, 10000));
        Assert.Equal(StatsBook.Sort.Kills, page!.Sort);
        var row = Assert.Single(page.Rows);
        Assert.Equal(("Ranker", 1, 1), (row.Name, row.Rank, row.Matches));
        Assert.Equal(1, page.Me?.Rank);
        c.Disconnect();
    }

    const string Hunt = """
        { "format": 1, "id": "hunt", "name": "Hunt", "description": "Two guards.",
          "stages": [
            { "id": "fight", "objective": "Kill the guards",
              "do": [ { "spawn": "scientist", "id": "guards", "count": 2, "at": { "pos": [0, 0, 0] } } ],
              "until": { "dead": "guards" } } ] }
        """;

    const string Late = """
        { "format": 1, "id": "late", "name": "Late",
          "stages": [
            { "id": "wait", "objective": "Hold on",
              "do": [ { "marker": "Camp", "id": "camp", "at": { "pos": [0, 0, 0] } }, { "give": "wood:10" }, { "set": "camped", "value": true } ],
              "until": { "timer": 1 }, "then": [ { "goto": "lose" } ] },
            { "id": "skipped", "do": [ { "win": true } ] },
            { "id": "lose", "do": [ { "fail": "Too slow" } ] } ] }
        """;

    static ServerHarness PveServer(Action<string>? more = null, string mission = Hunt) => new(setup: cfg => cfg.Mode = "pve", files: dir =>
    {
        Directory.CreateDirectory(Path.Combine(dir, "missions"));
        File.WriteAllText(Path.Combine(dir, "missions", "mission.json"), mission);
        more?.Invoke(Path.Combine(dir, "missions"));
    });

    /// <summary>The live scientists as the server's "fix sci" lists them: id and position text.</summary>
    static Dictionary<string, string> Scientists(ServerHarness h)
        => System.Text.RegularExpressions.Regex.Matches(h.Command("fix sci"), @"sci #(\d+) pos (\S+ \S+ \S+)")
            .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);

    [Fact]
    public void PveMissionStartsAndIsWonWhenItsScientistsDie()
    {
        using var h = PveServer();
        var c = h.Connect("Hunter", s => s.State == SessionState.InGame && s.Last != null);
        Assert.Equal("starting", h.Command("start now"));
        Assert.True(ServerHarness.Pump(c, s => s.Mission is { Active: true, Objective: "Kill the guards" }, 20000));
        Assert.Equal(("hunt", 1), (c.Mission!.Id, (int)c.Mission.Stages));
        // a player joining the running mission steps in beside one of the crew on the ground
        h.Command($"god {c.MyId} on");
        h.Command($"tp {c.MyId} 12 0");
        var late = h.Connect("Late", s => s.Mission is { Active: true } && s.Last?.Self.Mode == MoveMode.Walk, 20000);
        Assert.Equal("Kill the guards", late.Mission?.Objective);
        Assert.True(MathX.Dist2D(late.Last!.Self.Pos, new System.Numerics.Vector3(12, 0, 0)) < 5);
        var ids = Scientists(h).Keys.ToList();
        Assert.Equal(2, ids.Count);
        foreach (var id in ids) Assert.Equal("killed", h.Command("kill " + id));
        // the last stage's condition holds: the mission is won and the match ends on it
        Assert.True(ServerHarness.Pump(c, s => s.Mission?.Result == 1 && s.Match.Phase == MatchPhase.Ended, 10000, late));
    }

    [Fact]
    public void PveMissionFromTheMapsOwnFolderLetsTheMatchStart()
    {
        short[] heights = new short[65 * 65];
        Array.Fill(heights, (short)18000);
        var world = new WorldData { size = 256 };
        world.maps.Add(new MapData { name = "terrain", data = MemoryMarshal.AsBytes(heights.AsSpan()).ToArray() });
        // the server's missions folder stays empty: the mission lives beside the map, in <map>.missions
        using var h = new ServerHarness("flat.map", cfg => cfg.Mode = "pve", dir =>
        {
            MapFileWriter.Write(Path.Combine(dir, "flat.map"), world);
            Directory.CreateDirectory(Path.Combine(dir, "flat.map.missions"));
            File.WriteAllText(Path.Combine(dir, "flat.map.missions", "hunt.json"), Hunt);
        });
        Assert.Equal("adding 1 bots", h.Command("bots 1"));
        Assert.Equal("starting", h.Command("start now"));
        Assert.Contains("phase Plane", h.Command("status"));
    }

    [Fact]
    public void PveServerWithoutMissionsRefusesToStart()
    {
        using var h = new ServerHarness(setup: cfg => cfg.Mode = "pve");
        h.Command("bots 1");
        Assert.StartsWith("not started: This PVE server has no mission files", h.Command("start now"));
        Assert.Contains("phase Lobby", h.Command("status"));
    }

    [Fact]
    public void MissionStagesMarkGiveWaitJumpAndFail()
    {
        using var h = PveServer(mission: Late);
        var c = h.Connect("Slow", s => s.State == SessionState.InGame && s.Last != null);
        h.Command("start now");
        Assert.True(ServerHarness.Pump(c, s => s.Mission is { Active: true, Objective: "Hold on" } m && m.Markers.Count == 1
            && s.Main.Concat(s.Belt).Sum(i => i?.DefId == 400 ? i.Amount : 0) == 10, 20000));
        Assert.Equal("Camp", c.Mission!.Markers[0].Label);
        // a second later the timer moves on; "then" jumps past the winning stage to the failing one
        Assert.True(ServerHarness.Pump(c, s => s.Mission?.Result == 2 && s.Match.Phase == MatchPhase.Ended, 10000));
        Assert.Equal("Too slow", c.Mission!.EndText);
        // every action ran, the flag set from a literal too
        Assert.DoesNotContain(DorviTec.Server.Log.Recent, l => l.Contains("mission late: action"));
    }

    [Fact]
    public void ScientistsHuntAShooterAndShootAPlayerNearby()
    {
        using var h = PveServer();
        var c = h.Connect("Target", s => s.State == SessionState.InGame && s.Last != null);
        h.Command("start now");
        Assert.True(ServerHarness.Pump(c, s => s.Mission is { Active: true }, 20000));
        // shot at from out of their sight, a guard turns on the shooter and goes after him
        Assert.Equal("teleported", h.Command($"tp {c.MyId} 100 0"));
        var before = Scientists(h);
        var sci = before.Keys.First();
        Assert.StartsWith("scientist #" + sci, h.Command($"fix scihit {c.MyId} {sci} 5"));
        string list = "";
        Assert.True(ServerHarness.Wait(() => (list = h.Command("fix sci")).Contains($"hunt {c.MyId}"), 5000), list);
        Assert.True(ServerHarness.Wait(() => Scientists(h)[sci] != before[sci], 5000));
        // close by, they fire on him
        Assert.Equal("teleported", h.Command($"tp {c.MyId} 12 0"));
        Assert.True(ServerHarness.Pump(c, s => s.Health < 100, 10000));
    }

    [Fact]
    public void MissionIntroVideoIsAnnouncedInTheLobbyAndDownloads()
    {
        // an Ogg file beside the mission, named <id>_intro.ogv, bigger than one 32 KB piece
        var video = new byte[70000];
        new Random(5).NextBytes(video);
        "OggS"u8.CopyTo(video);
        using var h = PveServer(dir => File.WriteAllBytes(Path.Combine(dir, "hunt_intro.ogv"), video));
        var c = h.Connect("Watcher", s => s.MissionVideoPath != null, setup: s => { s.MissionVideoAuto = true; s.VideoCacheDir = Path.Combine(h.Dir, "client-videos"); });
        Assert.Equal(("hunt", "hunt_intro.ogv"), (c.MissionVideoMission, c.MissionVideoName));
        Assert.Equal(video, File.ReadAllBytes(c.MissionVideoPath!));
        c.Disconnect();
    }

    [Fact]
    public void MissionIntroInAnotherFormatIsConvertedWithFfmpegThenOffered()
    {
        // needs ffmpeg on the PATH (Debian's ffmpeg), as the server itself does
        using var h = PveServer(dir =>
        {
            var psi = new System.Diagnostics.ProcessStartInfo("ffmpeg") { RedirectStandardError = true };
            foreach (var a in new[] { "-hide_banner", "-loglevel", "error", "-f", "lavfi", "-i", "testsrc=size=160x120:rate=10", "-t", "1", "-c:v", "mpeg4", Path.Combine(dir, "hunt_intro.mp4") })
                psi.ArgumentList.Add(a);
            using var ff = System.Diagnostics.Process.Start(psi)!;
            Assert.True(ff.WaitForExit(20000) && ff.ExitCode == 0, ff.StandardError.ReadToEnd());
        });
        var c = h.Connect("Watcher", s => s.MissionVideoPath != null, 30000, s => { s.MissionVideoAuto = true; s.VideoCacheDir = Path.Combine(h.Dir, "client-videos"); });
        Assert.Equal("hunt_intro.ogv", c.MissionVideoName);
        Assert.True(File.Exists(Path.Combine(h.Dir, "missions", "hunt_intro.ogv")));
        Assert.Equal("OggS"u8.ToArray(), File.ReadAllBytes(c.MissionVideoPath!)[..4]);
        c.Disconnect();
    }
}
