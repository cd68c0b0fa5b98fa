/*
 * Loads maps, runs the fixed 30 Hz server loop and handles LiteNetLib connection and packet
 * callbacks for the authoritative game server. LoadMap resets all per-map state, then builds the
 * terrain, collision sidecar, population bytes, collider world and building set that later ticks
 * and the Welcome message read. Run drives RunLoop: each iteration polls network events, drains
 * queued console commands, runs up to five catch-up ticks of DoTick, then sleeps 1 ms, and calls
 * Shutdown once Running turns false. Incoming connections are validated in OnConnectionRequest,
 * mapped peer to player in _byPeer, and their packets dispatched by message type in
 * OnNetworkReceive.
 */
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using LiteNetLib;
using LiteNetLib.Utils;
using DorviTec.Building;
using DorviTec.Items;
using DorviTec.Map;
using DorviTec.Net;
using DorviTec.Physics;

namespace DorviTec.Server;

/// <summary>Authoritative dedicated server: ticks the simulation, sends per-player snapshots.</summary>
public sealed partial class GameServer : INetEventListener
{
    /// <summary>Switch the running match to another map without restarting the process:
    /// clear all simulation state, reload, then everyone reconnects into the new round.</summary>
    public void LoadMap(string spec)
    {
        // Times the whole load only for the summary line at the end of the method.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        _lobbySpotSet = false;      // the new map has its own lobby tower
        // Procedural and training maps keep these empty; only the file branch and the sidecar
        // block below fill them again.
        _popBytes = []; _popHash = ""; _mapPath = ""; // recomputed below for file-backed maps
        // Releases the previous map's file reader before any branch runs, so procedural maps
        // announce a map length of 0 in the Welcome message.
        _mapFile?.Dispose(); _mapFile = null; _mapLen = 0;
        // Spec form is "training[:size]". For example, "training:5000" is clamped to 2000,
        // "training:100" becomes 400, and a missing or non-numeric size gives 700.
        if (spec != null && spec.StartsWith("training", System.StringComparison.OrdinalIgnoreCase))
        {
            var parts = spec.Split(':');
            int size = parts.Length > 1 && int.TryParse(parts[1], out var s) ? Math.Clamp(s, 400, 2000) : 700;
            Map = GameMap.CreateTraining(size);
            _mapName = Map.Name; _mapHash = "procedural";
        }
        else if (string.IsNullOrWhiteSpace(spec) || spec.StartsWith("procedural", System.StringComparison.OrdinalIgnoreCase))
        {
            // A null or blank spec is treated as "procedural". For example, "procedural:4000:7"
            // gives size 4000 and seed 7, while missing parts default to size 3000 and seed 1.
            // Unlike training, the size is not clamped here.
            var parts = (spec ?? "procedural").Split(':');
            int size = parts.Length > 1 && int.TryParse(parts[1], out var s) ? s : 3000;
            // The parsed ulong passes through a long cast and back to ulong, so its bits are kept
            // unchanged.
            ulong seed = (ulong)(parts.Length > 2 && ulong.TryParse(parts[2], out var sd) ? (long)sd : 1);
            Map = GameMap.CreateProcedural(size, seed, false);
            // A hash of "procedural" marks the map as generated, and the check below uses it to
            // skip the collision and population sidecars.
            _mapName = $"procedural_{size}_{seed}"; _mapHash = "procedural";
        }
        else
        {
            // The file check happens before any reader is opened, so a bad path throws without
            // allocating a handle.
            string path = PathIn(spec);
            if (!File.Exists(path)) throw new FileNotFoundException("map not found: " + path);
            // .map: served to clients as raw bytes straight from disk, one chunk at a time
            // as they request them.
            var mfr = new MapFileReader(path);
            // The reader is opened first and disposed if GameMap.Load throws, so a failed load
            // leaves no open file; on success _mapFile owns it until the next LoadMap disposes it.
            try { Map = GameMap.Load(path, Pool); }
            catch { mfr.Dispose(); throw; }
            _mapFile = mfr; _mapLen = mfr.Length; _mapPath = path;
            _mapName = Path.GetFileNameWithoutExtension(path); _mapHash = Map.Hash;
            // 1048576 bytes per MB.
            Log.Info($"map file: {_mapLen / 1048576.0:F1} MB, served from disk");
        }

        // Collision: the .physics sidecar beside the map (baked when missing), else none.
        _prefabCol = null;
        // Cleared together with _prefabCol so a map without a sidecar sends an empty collision
        // hash and a length of 0 to clients.
        _colBytes = [];
        _colHash = "";
        // Only file-backed maps have sidecars beside them.
        if (_mapHash != "procedural")
        {
            // Baking has to run before TryLoadFor, so that a sidecar missing on disk can still be
            // loaded in the same call.
            AutoBakeIfNeeded(PathIn(spec));
            // The map hash is passed along so the loader can tie the sidecar to this map; whyNo
            // carries the reason whenever null comes back.
            _prefabCol = PrefabColliders.TryLoadFor(PathIn(spec), _mapHash, out var whyNo);
            // A sidecar older than version 9 still loads; it only triggers this warning.
            if (_prefabCol != null && _prefabCol.Version < 9)
                Log.Warn($"{Path.GetFileName(PrefabColliders.SidecarOf(PathIn(spec)))} is from an older bake (version {_prefabCol.Version}): re-bake it for the monuments' working doors and ladders (DorviTec.exe -- --bake <map>)");
            if (_prefabCol != null) Log.Info("prefab collision: " + _prefabCol.Summary);
            if (_prefabCol != null)
            {
                // These bytes and this hash are what the Welcome message advertises to clients as
                // the collision download.
                _colBytes = _prefabCol.Bytes; _colHash = _prefabCol.Hash;
                Log.Info($"prefab collision: {_prefabCol.Boxes.Count} boxes ({_colBytes.Length / 1024} KB)");
            }
            else Log.Warn("map prefabs have no collision: " + whyNo);

            // Rust's population (<map>.pop beside the map): forest vegetation, hashed so
            // clients can cache it.
            _popBytes = [];
            _popHash = "";
            // The population file sits beside the map under the map's full path plus ".pop".
            string popPath = PathIn(spec) + ".pop";
            if (File.Exists(popPath))
            {
                _popBytes = File.ReadAllBytes(popPath);
                // Lowercase hex SHA-1 of the file contents, so any change to the file changes the
                // hash clients compare against.
                _popHash = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(_popBytes)).ToLowerInvariant();
                Log.Info($"Rust population: {_popBytes.Length / 1024} KB");
            }
            else Log.Warn("map has no Rust population (forests): bake it with the game (--bake map.map)");
        }

        // Each load builds a fresh collider world and building set, so no colliders or buildings
        // carry over from the previous map.
        World = new ColliderWorld(Map);
        Buildings = new BuildingSet();
        // Prefab colliders are registered first, and map objects then receive _prefabCol when they
        // register their own collision.
        _prefabCol?.Register(World);
        Map.Objects?.RegisterCollision(World, _prefabCol);
        if (Map.Objects != null)
        {
            Log.Info("map objects: " + Map.Objects.Summary);
            foreach (var b in Map.Objects.Problems) Log.Warn("map objects: " + b);
            // Dropped only after collision has been registered, because the server keeps only what
            // the simulation needs.
            Map.Objects.DropRenderData();       // client-only render rows
        }
        _forestLogged = false;                  // per-map logging guard
        // Population and traversal setup run only after World and Buildings have been rebuilt for
        // this map.
        PreparePopulation();
        SpawnTraversal();
        Log.Info($"map {_mapName}: {Map.Size} m, height res {Map.HeightRes}, {Map.Prefabs.Count} prefabs, {Map.Monuments.Count} monuments, {Map.Roads.Count} roads ({sw.ElapsedMilliseconds} ms)");
    }

    /// <summary>Fixed-timestep loop with catch-up, then a clean shutdown.</summary>
    public void Run()
    {
        // Paired with timeEndPeriod in the finally, so the timer resolution is restored even if
        // RunLoop throws.
        if (OperatingSystem.IsWindows()) timeBeginPeriod(1);    // 1ms scheduler ticks for Thread.Sleep
        try { RunLoop(); }
        finally
        {
            if (OperatingSystem.IsWindows()) timeEndPeriod(1);
        }
    }

    private void RunLoop()
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // The schedule lives in stopwatch seconds; each due tick advances it by exactly 1/30 s.
        double nextTick = sw.Elapsed.TotalSeconds;

        while (Running)
        {
            // Polled first, so inputs and connection events received since the last iteration are
            // applied before the ticks below.
            _net.PollEvents();

            // External commands (console or the host app's APIs): applied here, on the
            // game thread, where every mutation is order-safe
            while (_commands.TryDequeue(out var cmd))
            {
                // network: false marks the command as local, and a failing command reports through
                // its reply instead of breaking the loop.
                try { ExecCommand(cmd.Cmd, cmd.Reply, network: false); }
                catch (Exception e) { cmd.Reply("error: " + e.Message); }
            }

            double now = sw.Elapsed.TotalSeconds;
            int steps = 0;
            // At most five ticks run per iteration. For example, after a 100 ms pause about three
            // ticks of 33.3 ms each are due, and they run back to back.
            while (now >= nextTick && steps++ < 5)
            {
                long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
                // _lastTickStart is 0 only before the first tick, so no gap is measured then.
                if (_lastTickStart != 0)
                {
                    double gap = System.Diagnostics.Stopwatch.GetElapsedTime(_lastTickStart, t0).TotalMilliseconds;
                    _tickGapMin = Math.Min(_tickGapMin, gap); _tickGapMax = Math.Max(_tickGapMax, gap);
                }
                _lastTickStart = t0;
                // A tick that throws is logged, and the loop keeps going and still records its
                // timing.
                try { DoTick(); }
                catch (Exception e) { Log.Error($"tick {Tick} failed: {e}"); }
                // End-to-end tick cost: up to 5 catch-up ticks can run back to back in one
                // iteration, so a periodic Sleep-based spike is invisible to MaxTickMs
                double msTick = System.Diagnostics.Stopwatch.GetElapsedTime(t0).TotalMilliseconds;
                LastTickMs = msTick;
                _tickMsSum += msTick; _tickMsMax = Math.Max(_tickMsMax, msTick); _tickCount++;
                // 900 ticks at 30 Hz is one 30 s window; the averages are published and all
                // counters are reset together.
                if (_tickCount >= 900)      // 30s per window
                {
                    AvgTickMs = _tickMsSum / _tickCount; MaxTickMs = _tickMsMax;
                    if (Players.Count > 0)
                        Log.Info($"perf: {Players.Count} players, {_entities.Count} entities, {World.BoxCount} colliders, tick avg {AvgTickMs:F2} ms max {MaxTickMs:F2} ms (budget {1000.0 / 30:F1}), tick gap {_tickGapMin:F1}..{_tickGapMax:F1} ms, out {_net.Statistics.BytesSent / 1048576} MB, cull {_cullMs / _tickCount:F3} ms/tick max {_cullMsMax:F2} ({_cullPairs} checks, {_cullOverBudget} over budget)");
                    _tickMsSum = 0; _tickMsMax = 0; _tickCount = 0;
                    _tickGapMin = double.MaxValue; _tickGapMax = 0;
                    _cullMs = 0; _cullMsMax = 0; _cullPairs = 0; _cullOverBudget = 0;
                }
                // Stepping by a fixed amount rather than setting the value to now is what lets
                // late ticks catch up on the next pass.
                nextTick += 1f / 30;
            }
            // More than 1 s behind even after five steps, the schedule jumps to now and the missed
            // ticks are dropped. For example, a 3 s stall leaves about 90 ticks due, but only five
            // run.
            if (now - nextTick > 1) nextTick = now;    // don't spiral after a stall

            // 1ms on Windows (timeBeginPeriod above): Thread.Sleep(0) yielded without scheduling
            // work and the loop spun at 100% CPU
            Thread.Sleep(1);
        }
        // Runs on the loop thread once Running is false.
        Shutdown();
    }

    /// <summary>
    /// Only clears the flag: the current iteration finishes, then RunLoop calls Shutdown.
    /// </summary>
    public void Stop() => Running = false;

    private void Shutdown()
    {
        try
        {
            StopListing();
            Log.Info("shutting down");
            // Iterates a ToList snapshot, so kicking works on a copy rather than on the live
            // Players collection.
            foreach (var p in Players.Values.ToList())
                if (p.Peer != null) Kick(p, "Server shutting down");
            // Polls once more and then pauses briefly before _net.Stop, after the kicks have gone
            // out.
            _net.PollEvents();
            Stats.Save();
            Thread.Sleep(100);
            _net.Stop();
            StopBots();
            Log.Info("shut down");
        }
        finally { ShutDown.Set(); }     // always, or the host app waits out its whole timeout
    }

    /// <summary>Queue a console command for the game thread (host apps and plugins with no
    /// term console share the exact command path RCON uses).</summary>
    public void EnqueueCommand(string cmd, Action<string> reply) => _commands.Enqueue((cmd, reply));

    // ------------------------------------------------------------------ tick

    private void DoTick()
    {
        // Simulation time advances by a fixed 1/30 s per tick, not by wall time, so catch-up ticks
        // advance it just as normal ticks do.
        Tick++;
        Time += 1f / 30;

        // Stage boundaries are marked with StageEnd indexes 0 through 12 in this fixed order, then
        // closed by StageTickDone.
        StageStart();
        TickMatch();                  // Building/Idle/FinalForm/Ended
        StageEnd(0); TickPlugins();
        TickListing();
        TickAdminEsp();               // box queries for watching admins
        TickSharedBans();
        StageEnd(1);

        TickScientists();             // bot scan/think/path
        StageEnd(2);

        // Walks a snapshot of the players; load activity is noted before each player's own tick.
        foreach (var p in Players.Values.ToList())
        {
            NoteLoadActivity(p);
            TickPlayer(p);
        }
        StageEnd(3);
        TickProjectiles();
        StageEnd(4);
        TickObjects();                // map slots: rotators spin, jukeboxes advance, satchels fuse (touches players)
        StageEnd(5);
        TickEntities();
        StageEnd(6);
        TickAnimals();                // wanderers + herbivore AI (bears hunt), after the tick's building work and before packets go out
        StageEnd(7);

        // Per-tick records, and a roster refresh when worn items change
        foreach (var p in Players.Values)
        {
            // Only players in the match are recorded each tick.
            if (p.InMatch) p.Record(Tick);
            // When the worn-items version differs from the last one sent, it is stored and the
            // roster is marked dirty once per change.
            if (p.Inv.Wear.Version != p.WearSentVersion) { p.WearSentVersion = p.Inv.Wear.Version; RosterDirty(); }
        }
        StageEnd(8);

        TickMapQueues();       // background chunk reads -> per-player queues (once per tick)
        TickMissionVideo();    // bounded disk reads for replay clients
        StageEnd(9);
        // Only connected players whose map is ready receive traffic. Per player, spectate
        // enforcement and AOI streaming come before the snapshot and the other sends.
        foreach (var p in Players.Values)
            if (p.MapReady && p.Connected) { EnforceSpectate(p); StreamAoi(p); SendSnapshot(p); FlushEntityMessages(p); SendInventoryIfChanged(p); SendAnimals(p); }
        EndCullTick();
        StageEnd(10);

        // Every 30 ticks, which is once per simulated second.
        if (Tick % 30 == 0) BroadcastPeriodic();
        StageEnd(11);
        TickBots();
        StageEnd(12);
        StageTickDone();
    }

    // ------------------------------------------------------------------ network

    public void OnConnectionRequest(ConnectionRequest request)
    {
        try
        {
            // The fields are read in a fixed order: magic, version, name, token, an optional
            // password of up to 256 characters, up to 5 look bytes, then an optional hardware id
            // of up to 400. A packet that is too short throws, and the catch rejects it.
            var r = request.Data;
            string magic = r.GetString();
            int version = r.GetInt();
            string name = r.GetString();
            string token = r.GetString();
            string password = r.AvailableBytes > 0 ? r.GetString(256) : "";   // empty on public servers
            // For example, with 10 bytes left, 5 are taken as the look and the rest stay for the
            // hardware id.
            byte[] look = new byte[Math.Clamp(r.AvailableBytes, 0, 5)];      // appearance bytes
            r.GetBytes(look, look.Length);
            string addr = request.RemoteEndPoint.Address.ToString();

            if (magic != "DorviTec") { request.Reject(Reason("Wrong game")); return; }
            if (version != 42) { request.Reject(Reason($"Version mismatch (server {42}, client {version})")); return; }
            // Loopback addresses are exempt from the connect throttle.
            if (!IsLocal(addr) && !_connectThrottle.Allow(addr, Time))
            { request.Reject(Reason("Too many connection attempts - wait a moment and try again")); return; }

            name = SanitizeName(name);
            // Identity is derived server-side from the key when one is supplied
            string th = HashToken(string.IsNullOrEmpty(token) ? addr + name : token);

            // Hardware ids travel with the connect so shared bans can be enforced
            var hw = HardwareId.Parse(r.AvailableBytes > 0 ? r.GetString(400) : "");
            // Bans are checked against the token hash, the address and the hardware id, before any
            // password handling.
            if (Banned(th, addr, hw))
            { Log.Info($"refused {name} from {addr}: banned"); request.Reject(Reason("You are banned from this server")); return; }
            // The hardware id is stored per identity before the password check runs.
            _hwByToken[th] = hw;

            if (!string.IsNullOrEmpty(Cfg.Password))
            {
                // While an address is locked out, the reply shows the remaining wait rounded up;
                // for example, 4.2 s is shown as 5 s.
                if (_joinFails.Locked(addr, Time, out double wait))
                { request.Reject(Reason($"Too many wrong passwords - try again in {Math.Ceiling(wait):F0} s")); return; }
                if (password != Cfg.Password)
                {
                    _joinFails.Fail(addr, Time);
                    request.Reject(Reason(string.IsNullOrEmpty(password)
                        ? "PASSWORD: this match is private - it needs a password"
                        : "PASSWORD: wrong password"));
                    return;
                }
                // A correct password clears the failure record for that address.
                _joinFails.Success(addr);
            }

            // Reconnect: the body may still be standing in the world where the player left it
            var existing = Players.Values.FirstOrDefault(p => p.TokenHash == th && p.Peer == null && !p.Bot)
                           ?? TakeOverStale(th);
            if (TooManyFromAddress(addr, existing)) { request.Reject(Reason("Too many connections from your address")); return; }
            // Capacity counts connected peers plus bots. A reconnect that found an existing player
            // skips this check.
            if (existing == null && Players.Values.Count(p => p.Peer != null || p.Bot) >= Cfg.MaxPlayers)
            { request.Reject(Reason("Server is full")); return; }
            if (Players.Values.Any(p => p.TokenHash == th && p.Connected))
            { request.Reject(Reason("Already connected with this identity")); return; }

            // The peer is accepted only after every rejection check above has passed.
            var peer = request.Accept();
            ServerPlayer sp;
            if (existing != null)
            {
                sp = existing;
                sp.Peer = peer; sp.Disconnected = false; sp.MapReady = false; sp.WorldLoaded = false;
                // Per-connection state is reset: known entities, the input sequence and queued
                // inputs. InvSentVersion is set to -1 so the stored version no longer matches the
                // last one sent.
                sp.Known.Clear(); sp.InvSentVersion = -1; sp.Address = addr; sp.LastSeq = 0; sp.Inputs.Clear();
                Log.Info($"{sp.Name} (#{sp.Id}) reconnected from {addr}");
            }
            else
            {
                // Takes the lowest free id from 1 upward; for example, with 1, 2 and 4 taken it
                // picks 3.
                ushort id = 1;
                while (Players.ContainsKey(id)) id++;
                // Names are compared case-insensitively; 24 is passed to UniqueName along with the
                // name.
                name = TextGuard.UniqueName(name, n => Players.Values.Any(p => p.Name.Equals(n, StringComparison.OrdinalIgnoreCase)), 24);
                sp = new ServerPlayer { Peer = peer, Id = id, Name = name, Token = token, TokenHash = th, Address = addr };
                sp.Move.Mode = MoveMode.Lobby;     // lobby
                Players[id] = sp;
                Log.Info($"{name} (#{id}) connected from {addr} - {Players.Count} players");
                HookConnected(sp);
                // A player who joins after the countdown phase starts as a spectator instead of in
                // the lobby.
                if (_phase > MatchPhase.Countdown)
                {
                    sp.Move.Mode = MoveMode.Spectate;   // late join: watch the fight, play next match
                    Notice(sp, "A match is running: you are spectating until the next one.");
                }
            }
            // This mapping is what OnNetworkReceive and OnPeerDisconnected use to find the player.
            _byPeer[peer] = sp;
            SetLook(sp, look);
            BroadcastLook(sp);

            // Fresh per-connection guard state
            var g = Guard(sp);
            g.ConnectedAt = Time;
            g.MapServed.Clear();
            // The guard state is reset for every connection, whether new or reconnecting.
            g.MapQueue.Clear();       // chunks from a previous connection can't match this one's cache
            g.MapAbuse = 0; g.MapFlooded = false;
            g.LoadSeenSeq = 0; g.LoadActiveInputs = 0; g.PlayedWhileLoading = false;

            SendMapUrls(peer);
            // _w is a shared writer, so it is reset before building the message. The field order
            // here must match the order the client reads them in.
            _w.Reset();
            _w.Put((byte)Msg.Welcome);
            _w.Put(sp.Id);
            _w.Put(Cfg.ServerName);
            _w.Put((byte)_mode);
            _w.Put(_mapName);
            _w.Put(_mapHash);
            _w.Put(_mapLen);
            _w.Put(_colHash);
            _w.Put((long)_colBytes.Length);
            _w.Put(_popHash);
            _w.Put((long)_popBytes.Length);
            _w.Put(Tick);
            _w.Put((ushort)_forestDensity);
            peer.Send(_w, DeliveryMethod.ReliableOrdered);
            RosterDirty();
        }
        catch (Exception e)
        {
            Log.Warn("bad connection request: " + e.Message);
            // Any failure while handling the request rejects it without a reason payload.
            request.Reject();
        }
    }

    /// <summary>
    /// Only these two loopback literals count as local.
    /// </summary>
    private static bool IsLocal(string addr) => addr == "127.0.0.1" || addr == "::1";

    private static NetDataWriter Reason(string s) { var w = new NetDataWriter(); w.Put(s); return w; }

    // SHA-256 of the key: a different key gets a different player
    private static string HashToken(string t)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(t))).Substring(0, 24).ToLowerInvariant();

    // Shared with the client so they keep agreeing on what a name is allowed to be.
    private static string SanitizeName(string n) => NameRules.Clean(n);

    public void OnPeerConnected(NetPeer peer) { /* handshake continues in OnConnectionRequest */ }

    public void OnPeerDisconnected(NetPeer peer, DisconnectInfo info)
    {
        // Peers that were never mapped, or were already removed, are ignored.
        if (!_byPeer.Remove(peer, out var p)) return;
        HookDisconnected(p);
        p.Peer = null;
        p.MapReady = false;
        p.WorldLoaded = false;
        if (p.Looting != null) StopLooting(p);
        // A living player who is in the match keeps their body in the world, flagged with the
        // disconnect time; anyone else is removed from Players right away.
        if (p.Alive && p.InMatch)
        {
            // The body stays in the world where it was left vulnerable
            p.Disconnected = true;
            p.DisconnectedAt = Time;
            Log.Info($"{p.Name} (#{p.Id}) disconnected ({info.Reason}) - body stays for {Cfg.ReconnectGrace:F0}s");
        }
        else
        {
            Players.Remove(p.Id);
            Log.Info($"{p.Name} (#{p.Id}) left ({info.Reason}) - {Players.Count} players");
        }
        RosterDirty();
    }

    public void OnNetworkError(System.Net.IPEndPoint endPoint, System.Net.Sockets.SocketError socketError)
        => Log.Warn($"network error {socketError} from {endPoint}");

    public void OnNetworkLatencyUpdate(NetPeer peer, int latency) { }

    /// <summary>Discovery for the server browser: answer any status query.</summary>
    public void OnNetworkReceiveUnconnected(System.Net.IPEndPoint remote, NetPacketReader reader, UnconnectedMessageType type)
    {
        try
        {
            // Packets shorter than 2 bytes are ignored before any string is read.
            if (reader.AvailableBytes < 2) return;
            string magic = reader.GetString();
            if (magic == "DorviTec?rejoin") { AnswerRejoin(remote, reader); return; }
            if (magic == "DorviTec?host" || magic == "DorviTec?hoststop") { AnswerHost(remote, reader, magic == "DorviTec?hoststop"); return; }
            // Any other magic gets no reply.
            if (magic != "DorviTec?") return;
            var w = new NetDataWriter();
            w.Put("DorviTec!");
            w.Put(42);
            w.Put(Cfg.ServerName);
            w.Put((byte)_mode);
            w.Put(_mapName);
            // The reply fields go out in a fixed order for the browser; the player count includes
            // bots just as the capacity check does.
            w.Put(Players.Values.Count(p => p.Peer != null || p.Bot));  // bots are players, live here too
            w.Put(Cfg.MaxPlayers);
            w.Put((byte)_phase);
            w.Put(Cfg.Port);
            w.Put(!string.IsNullOrEmpty(Cfg.Password));     // lock icon for the client browser
            _net.SendUnconnectedMessage(w, remote);
        }
        catch { }
    }

    public void OnNetworkReceive(NetPeer peer, NetPacketReader r, byte channel, DeliveryMethod method)
    {
        // Packets from peers with no mapped player are dropped.
        if (!_byPeer.TryGetValue(peer, out var p)) return;
        try
        {
            var msg = (Msg)r.GetByte();
            // Input, map requests and tattoo uploads bypass the per-second message cap; every
            // other message counts toward it.
            if (msg != Msg.Input && msg != Msg.MapRequest && msg != Msg.TattooUp && !RateOk(p)) return;
            // For a vanished player the listed world-changing messages are dropped silently,
            // before any of their fields are read.
            if (p.Vanish) switch (msg)      // a vanished player can't touch the world
            {
                case Msg.Use: case Msg.InvDrop: case Msg.Build: case Msg.Upgrade: case Msg.Demolish: case Msg.Deploy:
                case Msg.Craft: case Msg.ShopBuy: case Msg.CallBack: case Msg.ItemAction: case Msg.RecyclerToggle:
                case Msg.Repair: case Msg.LockPlace: case Msg.LockCode:
                    return;
            }
            switch (msg)
            {
                case Msg.Input: OnInput(p, r); break;
                case Msg.MapRequest: QueueMapChunk(p, r.GetLong()); break;
                case Msg.MapLoaded: OnReady(p); break;
                case Msg.Use: OnUse(p, r.GetUInt()); break;
                // C# evaluates arguments left to right, so the reads in each call follow the wire
                // order.
                case Msg.InvMove: OnInvMove(p, (ContainerId)r.GetByte(), r.GetByte(), (ContainerId)r.GetByte(), r.GetByte(), r.GetUShort()); break;
                case Msg.InvDrop: OnDrop(p, (ContainerId)r.GetByte(), r.GetByte(), r.GetUShort()); break;
                case Msg.CloseLoot: StopLooting(p); break;
                case Msg.Build: OnBuild(p, (BlockType)r.GetByte(), r.GetByte(), r.GetFloat(), r.GetFloat()); break;
                case Msg.Upgrade: OnUpgrade(p, r.GetUInt(), (Grade)r.GetByte()); break;
                case Msg.Demolish: OnDemolish(p, r.GetUInt()); break;
                case Msg.Deploy: OnDeploy(p, r.GetByte(), r.GetByte(), r.GetFloat(), r.GetFloat()); break;
                case Msg.Station: OnStation(p, r.GetByte()); break;
                case Msg.Rotate: OnRotate(p, r.GetUInt()); break;
                case Msg.Lobby: OnLobby(p, (LobbyOp)r.GetByte(), r.GetInt()); break;
                case Msg.Chat: OnChat(p, r.GetBool(), r.GetString(256)); break;
                case Msg.Spectate: OnSpectate(p, r.GetSByte()); break;
                case Msg.Leave: Kick(p, "Left the server"); break;
                case Msg.Admin: OnAdmin(p, r.GetString(256), r.GetString(256)); break;
                case Msg.Craft: OnCraft(p, r.GetUShort(), r.GetByte()); break;
                case Msg.ShopBuy: OnShopBuy(p, r.GetUInt(), r.GetByte()); break;
                case Msg.CallBack: OnCallBack(p, r.GetUInt(), r.GetUShort()); break;
                case Msg.ModAttach: OnModAttach(p, (ContainerId)r.GetByte(), r.GetByte(), (ContainerId)r.GetByte(), r.GetByte()); break;
                case Msg.ItemAction: OnItemAction(p, (ContainerId)r.GetByte(), r.GetByte(), r.GetByte()); break;
                case Msg.RecyclerToggle: OnRecyclerToggle(p); break;
                case Msg.DemoGet: OnDemoGet(p, r.GetInt()); break;
                // The file name is read into a local first, making its read order explicit before
                // the int.
                case Msg.MissionVideoGet: { var file = r.GetString(256); OnMissionVideoGet(p, file, r.GetInt()); break; }
                case Msg.TrainPick: OnTrainPick(p, r.GetUShort()); break;
                case Msg.AmmoPick: OnAmmoPick(p, r.GetUShort()); break;
                case Msg.Skins: OnSkins(p, r); break;                 // reads its own framing
                case Msg.TattooUp: OnTattoo(p, r); break;          // reads its own framing
                case Msg.SkinPackWant: OnSkinPackWant(p, r); break;
                case Msg.SkinPack: OnSkinPack(p, r); break;           // reads its own framing
                case Msg.Order: { byte t = r.GetByte(); var pt = NetEntity.GetV(r); OnOrder(p, t, pt, r.GetUShort()); break; }
                // The vector is present on the wire only when the leading bool is true.
                case Msg.Marker: { bool c = r.GetBool(); OnMarker(p, c, c ? NetEntity.GetV(r) : default); break; }
                case Msg.Repair: OnRepair(p); break;
                case Msg.LockPlace: OnLockPlace(p, r.GetUInt(), r.GetByte()); break;
                case Msg.LockCode: OnLockCode(p, r.GetUInt(), r.GetString(8), r.GetBool()); break;
                case Msg.ModDetach: OnModDetach(p, (ContainerId)r.GetByte(), r.GetByte(), r.GetByte()); break;
                // Destination fields come first on the wire, then the source container and slot.
                case Msg.ModMove: { var to = (ContainerId)r.GetByte(); byte tf = r.GetByte(), tt = r.GetByte();
                    var fromC = (ContainerId)r.GetByte(); byte fs = r.GetByte(); OnModMove(p, to, tf, tt, fromC, fs); break; }
                case Msg.Voice: OnVoice(p, r); break;                 // own per-packet reads
                case Msg.LeaderboardGet: OnLeaderboard(p, r.GetByte()); break;
                // Unknown message types count as a strike against the sender.
                default: Strike(p, $"unknown message {msg}"); break;
            }
        }
        catch (Exception e)
        {
            // Truncated / malformed packets must never take the server down
            Strike(p, "malformed packet: " + e.Message);
        }
    }

    private bool RateOk(ServerPlayer p)
    {
        // A new 1 s window starts once more than a second has passed since the current one began.
        if (Time - p.MsgWindow > 1) { p.MsgWindow = Time; p.MsgCount = 0; }
        // For example, the 80th message in a window passes, the 81st strikes the sender once, and
        // the 82nd onward are dropped without another strike.
        if (++p.MsgCount <= 80) return true;
        if (p.MsgCount == 81) Strike(p, "message flood");
        return false;
    }
}
