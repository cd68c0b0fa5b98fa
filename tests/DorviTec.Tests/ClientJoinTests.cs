/*
 * Drives an in-process GameServer, through ServerHarness, against real ClientSession instances on
 * loopback: connectionless status and rejoin queries, the query-port JSON and host link, generated
 * and downloaded maps, join refusals and takeovers, lobby operations through to results, and
 * input-driven movement. Each test owns its harness inside a using block. Every session made by
 * Joined, Connecting or Refused goes into _clients, so Dispose can disconnect whatever is still
 * running once the test ends. Unconnected opens a short-lived LiteNetLib NetManager of its own,
 * sends tagged queries, and returns the replies keyed by their answer tag.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DorviTec.Net;
using DorviTec.Physics;
using LiteNetLib;
using LiteNetLib.Utils;
using RalleRex.MapIO;
using Xunit;

namespace DorviTec.Tests;

/// <summary>A game client's path from its first packet to a running match: GameServer and ClientSession on loopback.</summary>
public class ClientJoinTests : IDisposable
{
    /// <summary>
    /// Holds every session the helpers create, so each one is reached by Dispose even when an
    /// assertion throws partway through a test.
    /// </summary>
    private readonly List<ClientSession> _clients = new();

    public void Dispose()
    {
        // Only sessions whose network is still running get disconnected; ones already failed,
        // refused or replaced are skipped.
        foreach (var c in _clients) if (c.Net.IsRunning) c.Disconnect();
    }

    [Fact]
    public void ConnectionlessQueriesAreAnswered()
    {
        // AskNow with this exact string is answered as the same host, while the test's other
        // 20-character token is not.
        const string token = "0123456789abcdef0123";
        using var h = new ServerHarness(setup: c => c.HostToken = token);

        // The browser/LAN query and the rejoin check go to the game port as unconnected messages.
        var got = Unconnected(h.Port, "DorviTec?", "DorviTec?rejoin 00112233445566778899aabb");
        // A NetDataReader reads in sequence, so each Get below must match the type and order the
        // server wrote; a skipped or reordered field misreads everything after it.
        var status = got["DorviTec!"];
        Assert.Equal(42, status.GetInt());
        Assert.Equal(h.Cfg.ServerName, status.GetString());
        // This byte is not checked, but it must still be read so the map name, counts, phase and
        // port that follow stay aligned.
        status.GetByte();
        Assert.Equal("procedural_1000_1", status.GetString());
        Assert.Equal(0, status.GetInt());
        Assert.Equal(h.Cfg.MaxPlayers, status.GetInt());
        Assert.Equal((byte)MatchPhase.Lobby, status.GetByte());
        Assert.Equal(h.Port, status.GetInt());
        var rejoin = got["DorviTec!rejoin"];
        Assert.Equal("00112233445566778899aabb", rejoin.GetString());
        // No body exists under this key yet, so the flag reads false; the lobby test shows the
        // same answer reading true.
        Assert.False(rejoin.GetBool());

        // The query port answers RRQUERY with the status JSON.
        using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        {
            // With a timeout, Receive throws SocketException instead of blocking, the lambda
            // returns false, and the next attempt sends the query again, which covers a query
            // listener that is not up yet.
            udp.Client.ReceiveTimeout = 3000;
            // The query port is the game port plus one.
            var remote = new IPEndPoint(IPAddress.Loopback, h.Port + 1);
            JsonDocument? json = null;
            Assert.True(ServerHarness.Wait(() =>
            {
                // The count 7 is the byte length of "RRQUERY".
                udp.Send("RRQUERY"u8.ToArray(), 7, remote);
                // Receive overwrites remote with the endpoint that answered, which is why it is
                // passed by ref.
                try { json = JsonDocument.Parse(udp.Receive(ref remote)); return true; }
                catch (SocketException) { return false; }
            }, 10000));
            Assert.Equal(h.Cfg.ServerName, json!.RootElement.GetProperty("name").GetString());
            Assert.Equal("procedural_1000_1", json.RootElement.GetProperty("map").GetString());
        }

        // The host link: a foreign token is told it isn't ours; ours is, and hoststop stops the server.
        Assert.False(HostLink.AskNow(h.Port, "ffffffffffffffffffff", 2000)!.Same);
        var mine = HostLink.AskNow(h.Port, token, 2000);
        Assert.True(mine!.Same);
        // The server runs inside the test process, so the host link reports this process's own id.
        Assert.Equal(Environment.ProcessId, mine.Pid);
        Assert.True(HostLink.AskNow(h.Port, token, 2000, stop: true)!.Stopping);
        // The stop request is answered with Stopping first; Running then turns false within five
        // seconds.
        Assert.True(ServerHarness.Wait(() => !h.Server.Running, 5000));
    }

    /// <summary>
    /// Specs are colon-separated and names underscore-separated: "training:600" becomes
    /// "training_600".
    /// </summary>
    [Theory]
    [InlineData("procedural:1000:1", "procedural_1000_1")]
    [InlineData("training:600", "training_600")]
    public void JoinBuildsTheServersGeneratedMapAndListsThePlayer(string spec, string name)
    {
        using var h = new ServerHarness(spec);
        bool welcomed = false;
        // The Welcomed handler is attached in setup, before the connection starts, so the event
        // cannot fire unobserved.
        var c = Joined(h, "Tester", s => s.Welcomed += () => welcomed = true);
        Assert.True(welcomed);
        Assert.Equal(name, c.MapName);
        // A generated map is named, not hashed: the client's own build must be the server's island.
        Assert.Equal("procedural", c.MapHash);
        Assert.Equal(h.Server.Map.Size, c.Map!.Size);
        // Heights are compared element by element, and monuments by position in order, so the
        // client's own build must match the server's exactly.
        Assert.Equal(h.Server.Map.Heights, c.Map.Heights);
        Assert.Equal(h.Server.Map.Monuments.Select(m => m.Pos), c.Map.Monuments.Select(m => m.Pos));
        // Pumps the client until its own roster entry carries the name and the match reports the
        // server's player limit.
        Assert.True(ServerHarness.Pump(c, s => s.Me?.Name == "Tester" && s.Match.MaxPlayers == h.Cfg.MaxPlayers, 10000));
    }

    [Fact]
    public void RefusalsReachTheClientAsItsReason()
    {
        // With MaxPlayers at 1, a second identity is refused once one player is in, even with the
        // right password.
        using var h = new ServerHarness(setup: c => { c.Password = "secret"; c.MaxPlayers = 1; });
        var wrong = Refused(h, "Wrong", "nope");
        // DisconnectReason keeps the server's text as sent, including its "PASSWORD:" prefix.
        Assert.Equal("PASSWORD: wrong password", wrong.DisconnectReason);

        // The token is what marks the identity; joining again with the same token reaches the same
        // body.
        var first = Joined(h, "First", s => { s.Password = "secret"; s.Token = "first-key"; });
        Assert.Equal("Server is full", Refused(h, "Second", "secret").DisconnectReason);

        // The same identity again takes the body over; the old connection learns why.
        var again = Joined(h, "First", s => { s.Password = "secret"; s.Token = "first-key"; });
        Assert.True(ServerHarness.Pump(first, s => s.State == SessionState.Disconnected, 10000));
        Assert.Equal("You joined again from another client", first.DisconnectReason);

        // The ban is issued by name; the refusal below reaches the same name and token.
        Assert.StartsWith("banned", h.Command("ban First"));
        Assert.Equal("You are banned from this server", Refused(h, "First", "secret", "first-key").DisconnectReason);
    }

    [Fact]
    public void FileMapIsDownloadedWithItsSidecarsAndLoaded()
    {
        // A 129 × 129 grid of 16-bit heights is 33,282 bytes; seeded random values keep the file
        // the same on every run.
        const int res = 129;
        var rng = new Random(5);
        short[] heights = new short[res * res];
        for (int i = 0; i < heights.Length; i++) heights[i] = (short)(17000 + rng.Next(2000));
        var world = new WorldData { size = 512 };
        world.maps.Add(new MapData { name = "terrain", data = MemoryMarshal.AsBytes(heights.AsSpan()).ToArray() });
        // The third argument writes the map and its sidecars into the harness's directory before
        // the server starts from "small.map".
        using var h = new ServerHarness("small.map", c => c.LobbyCountdown = 1, dir =>
        {
            string map = Path.Combine(dir, "small.map");
            MapFileWriter.Write(map, world);
            var col = new PrefabColliders();
            col.YawBoxes.Add((new Vector3(0, 0, 0), new Vector3(4, 3, 4), 0.5f));
            // The collider sidecar goes to the path SidecarOf derives from the map path, next to
            // the map.
            col.Save(PrefabColliders.SidecarOf(map));
            // The using declaration disposes the gzip stream when the lambda returns, flushing the
            // population file before it is needed.
            using var pop = new BinaryWriter(new GZipStream(File.Create(map + ".pop"), CompressionLevel.Fastest));
            pop.Write(0x3250_4F52u);
            pop.Write(1); pop.Write("assets/bundled/prefabs/autospawn/resource/v3_temp_forest/oak_b.prefab");
            pop.Write(1); pop.Write((byte)0); pop.Write((ushort)0);
            foreach (float f in new[] { 10f, 5f, 10f, 0f, 0f, 0f, 1f, 1f, 1f, 1f }) pop.Write(f);
        });
        // A fresh cache directory, removed in the finally block, so no cached map from another run
        // can replace the download.
        string cache = Directory.CreateTempSubdirectory("dorvitec-cache-").FullName;
        try
        {
            var c = Joined(h, "Loader", s => s.MapCacheDir = cache);
            // More bytes than one ChunkSize means the map arrives over several chunks.
            Assert.True(c.MapBytes > ClientSession.ChunkSize);
            Assert.True(c.ColBytes > 0 && c.PopBytes > 0);
            // A file map is identified by its hash, unlike the procedural one, which is named.
            Assert.Equal(h.Server.Map.Hash, c.MapHash);
            Assert.Equal(c.MapHash, c.Map!.Hash);
            Assert.Equal(c.ColHash, c.PrefabCol!.Hash);
            // The cached copy is stored under its hash and must be byte-identical to the server's
            // file.
            Assert.Equal(File.ReadAllBytes(Path.Combine(h.Dir, "small.map")), File.ReadAllBytes(Path.Combine(cache, c.MapHash + ".map")));
            Assert.Equal(c.PopBytes, new FileInfo(Path.Combine(cache, c.PopHash + ".pop")).Length);

            // While a match runs the upload pauses and a newcomer is told so; the map follows once it ends.
            c.LobbyOp(LobbyOp.WorldLoaded);
            // WorldLoaded is sent before StartNow, in the same order as the lobby test.
            c.LobbyOp(LobbyOp.StartNow);
            Assert.True(ServerHarness.Pump(c, s => s.Match.Phase == MatchPhase.Plane, 10000));
            // Connecting returns without waiting for InGame, so the newcomer can be watched while
            // it is still downloading.
            var late = Connecting(h, "Late", s => s.MapCacheDir = Path.Combine(cache, "late"));
            Assert.True(ServerHarness.Pump(late, s => s.Status.StartsWith("A match is running"), 10000, c));
            Assert.Equal(SessionState.DownloadingMap, late.State);
            // Ending the match lets the upload resume, after which the late client finishes and
            // has the same map hash.
            h.Command("end");
            Assert.True(ServerHarness.Pump(late, s => s.State == SessionState.InGame, 20000, c));
            Assert.Equal(c.MapHash, late.Map!.Hash);
        }
        finally { Directory.Delete(cache, true); }
    }

    [Fact]
    public void LobbyReadyThenStartRunsTheMatchToResults()
    {
        // Results stay up for 30 seconds, long enough for the Ended phase and its results to be
        // seen.
        using var h = new ServerHarness(setup: c => { c.LobbyCountdown = 1; c.ResultsSeconds = 30; });
        var c = Joined(h, "Player", s => s.Token = "player-key");
        c.LobbyOp(LobbyOp.WorldLoaded);
        c.LobbyOp(LobbyOp.Ready);
        // Each ready change is confirmed by reading the client's own roster entry back from the
        // server.
        Assert.True(ServerHarness.Pump(c, s => s.Me?.Ready == true, 5000));
        c.LobbyOp(LobbyOp.Unready);
        Assert.True(ServerHarness.Pump(c, s => s.Me?.Ready == false, 5000));
        c.LobbyOp(LobbyOp.StartNow);
        Assert.True(ServerHarness.Pump(c, s => s.Match.Phase == MatchPhase.Countdown, 5000));
        // After the countdown the client must see the plane or the playing phase, a zone, and
        // itself alive.
        Assert.True(ServerHarness.Pump(c, s => s.Match.Phase is MatchPhase.Plane or MatchPhase.Playing && s.HasZone && s.Me?.Alive == true, 15000));
        Assert.StartsWith("ended", h.Command("end"));
        Assert.True(ServerHarness.Pump(c, s => s.Match.Phase == MatchPhase.Ended && s.Results != null, 10000));
        Assert.Contains(c.Results!, r => r.Name == "Player");

        // The rejoin check finds the player's body by the hash of its key: in the match and alive.
        c.Disconnect();
        // The key is hashed with SHA-256 over UTF-8, written as upper-case hex, cut to its first
        // 24 characters (12 bytes) and lowered, the same shape as the hash in the first test.
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("player-key")))[..24].ToLowerInvariant();
        var rejoin = Unconnected(h.Port, "DorviTec?rejoin " + hash)["DorviTec!rejoin"];
        Assert.Equal(hash, rejoin.GetString());
        Assert.True(rejoin.GetBool());
        Assert.True(rejoin.GetBool());
    }

    [Fact]
    public void InputsMoveThePlayerAndSnapshotsBringItBack()
    {
        using var h = new ServerHarness();
        var c = Joined(h, "Walker");
        Assert.True(ServerHarness.Pump(c, s => s.Last != null, 5000));
        var start = c.Last!.Self.Pos;
        // The provider moves forward at full MoveZ on every tick until it is replaced.
        c.InputProvider = () => new InputCmd { MoveZ = 127 };
        // Movement is judged from the server's snapshot of the client, so it proves the server
        // applied the inputs.
        Assert.True(ServerHarness.Pump(c, s => Vector3.Distance(s.Last!.Self.Pos, start) > 2f, 10000));
        // Prediction replays the same inputs the server applied, so our own copy walks along.
        Assert.True(Vector3.Distance(c.Predicted.Pos, start) > 2f);
    }

    private ClientSession Joined(ServerHarness h, string name, Action<ClientSession>? setup = null)
    {
        // Failed and Disconnected end the wait early as well, so a refused join fails the
        // assertion below at once instead of after 30 seconds.
        var c = h.Connect(name, s => s.State is SessionState.InGame or SessionState.Failed or SessionState.Disconnected, 30000, setup);
        _clients.Add(c);
        Assert.Equal(SessionState.InGame, c.State);
        return c;
    }

    /// <summary>Sends one unconnected message per query ("tag" or "tag argument") and returns each answer past its tag.</summary>
    private static Dictionary<string, NetDataReader> Unconnected(int port, params string[] queries)
    {
        var got = new ConcurrentDictionary<string, NetDataReader>();
        var listener = new EventBasedNetListener();
        // Replies are keyed by their first string; the rest is copied into a reader of its own, so
        // it can still be read after the handler returns. A second reply with the same tag
        // overwrites the first.
        listener.NetworkReceiveUnconnectedEvent += (_, r, _) => got[r.GetString()] = new NetDataReader(r.GetRemainingBytes());
        // Unconnected messages are off by default, so replies would be dropped without this; the
        // target is IPv4 loopback only.
        var net = new NetManager(listener) { UnconnectedMessagesEnabled = true, IPv6Enabled = false };
        net.Start();
        try
        {
            foreach (string q in queries)
            {
                var w = new NetDataWriter();
                // Each space-separated part goes out as its own string, so a tag and its argument
                // are read separately.
                foreach (string part in q.Split(' ')) w.Put(part);
                net.SendUnconnectedMessage(w, new IPEndPoint(IPAddress.Loopback, port));
            }
            // Events are raised only inside PollEvents, so polling happens within the wait. Two
            // queries answered with the same tag leave fewer keys than queries, and the wait times
            // out.
            Assert.True(ServerHarness.Wait(() => { net.PollEvents(); return got.Count >= queries.Length; }, 5000));
        }
        finally { net.Stop(); }
        // Copied after Stop, so the caller gets a plain dictionary no further event can change.
        return new Dictionary<string, NetDataReader>(got);
    }

    private ClientSession Connecting(ServerHarness h, string name, Action<ClientSession> setup)
    {
        // Built directly rather than through the harness, so setup runs before Connect and nothing
        // waits for a later state.
        var c = new ClientSession { PlayerName = name };
        setup(c);
        _clients.Add(c);
        Assert.True(c.Connect("127.0.0.1", h.Port));
        return c;
    }

    private ClientSession Refused(ServerHarness h, string name, string password, string token = "")
    {
        var c = h.Connect(name, s => s.State is SessionState.Failed or SessionState.Disconnected or SessionState.InGame, 10000,
            s => { s.Password = password; s.Token = token; });
        _clients.Add(c);
        // A refused client must end in Failed; Disconnected or InGame fail this assertion.
        Assert.Equal(SessionState.Failed, c.State);
        return c;
    }
}
