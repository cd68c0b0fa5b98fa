using System.Numerics;
using System.Text.RegularExpressions;
using LiteNetLib;
using LiteNetLib.Utils;
using DorviTec.Building;
using DorviTec.Items;
using DorviTec.Map;
using DorviTec.Net;
using DorviTec.Physics;
using DorviTec.Zone;

namespace DorviTec.Server;

/// <summary>The multiplayer world server: lobby, matches, mode logic, the world tick.</summary>
public sealed partial class GameServer : INetEventListener {
    /// <summary>Walk a walker through its construct_map teleport, if they're on one. Two-way
    /// pairs both face the same way at both ends, so arriving keeps the mover's own yaw.</summary>
    bool MapTeleport(ServerPlayer p, Vector3 doorAt) {
        if (!ExtrasOn || Extras.Teleports.Count == 0) {
            return false;
        }
        foreach (ExtTeleport t in Extras.Teleports) {
            ExtTeleportEnd to = null;
            // Within 1.5 m, compared squared. The first teleport in list order whose end matches
            // wins.
            if (Vector3.DistanceSquared(t.A.Pos, doorAt) < 1.5f * 1.5f) {
                to = t.B;
            } else if (t.TwoWay && Vector3.DistanceSquared(t.B.Pos, doorAt) < 1.5f * 1.5f) {
                to = t.A;
            }
            if (to != null) {
                if (p.Move.Mode is not MoveMode.Walk) {
                    // The press is still used up here, so the caller won't treat it as a normal
                    // door use.
                    return true;    // on the pad, but not on foot: nothing moves
                }
                // Touching down on the far pad: stand on the deck just above it, standing still.
                p.Move.Pos = to.Arrive + new Vector3(0f, t.Up + 0.1f, 0f);
                p.Move.Vel = Vector3.Zero;
                if (t.Name.Length > 0) {
                    Notice(p, t.Name);
                }
                return true;
            }
        }
        return false;
    }
    /// <summary>The construct_map features this server carries, on one line, for the admin web
    /// page and the start-up log. Empty when the map carries none.</summary>
    string ExtrasReport() => Extras is { Any: true } ? Extras.Summary().Replace("\n", " | ").TrimEnd(' ', '|') : "";
    /// <summary>Lock each map door a lock prefab sits at: a key lock never opens (nobody has
    /// that key on a fresh map), a code lock takes the code the map's extras give it.</summary>
    void SpawnMapLocks() {
        // Cleared first so a map without extras, or with extras turned off, keeps no locks from
        // before.
        _mapLocks.Clear();
        if (!Cfg.MapExtras || Map?.Extras == null) {
            return;
        }
        List<MapPrefab> panels = Map.Prefabs.Where(p => p.Path != null && (p.Path.EndsWith("/lock.code.prefab", StringComparison.OrdinalIgnoreCase) || p.Path.EndsWith("/lock.key.prefab", StringComparison.OrdinalIgnoreCase))).ToList();
        if (panels.Count == 0) {
            return;
        }
        List<SEntity> doors = _entities.Values.Where(e => e.Kind == EntKind.MapDoor && !IsElevatorDoor(e)).ToList();
        List<PrefabColliders.MapDoor> geo = _prefabCol?.Doors;
        int paired = 0;
        // Greedy 1:1 by distance against each door's both ends (a hinge isn't its center).
        List<(float d, MapPrefab panel, SEntity door)> cand = new();
        foreach (MapPrefab lp in panels) {
            foreach (SEntity d in doors) {
                // Uses the door's collider position only when its Ref indexes the collider list;
                // otherwise it falls back to the entity position.
                Vector3 mid = geo != null && d.Net.Ref < geo.Count ? geo[(int)d.Net.Ref].Xf.Translation : d.Net.Pos;
                float dist = MathF.Min(Vector3.Distance(lp.Pos, d.Net.Pos), Vector3.Distance(lp.Pos, mid));
                if (dist < 1.6f) {
                    cand.Add((dist, lp, d));
                }
            }
        }
        HashSet<MapPrefab> used = new();
        foreach ((_, MapPrefab panel, SEntity best) in cand.OrderBy(x => x.d)) {
            if (used.Contains(panel) || _mapLocks.ContainsKey(best.Id)) {
                continue;
            }
            used.Add(panel);
            bool key = panel.Path.EndsWith("/lock.key.prefab", StringComparison.OrdinalIgnoreCase);
            string code = Map.Extras.Entities.FirstOrDefault(e => ReferenceEquals(e.Match, panel))?.Code ?? "";
            // The panel is already marked used, so a code lock with an invalid code is not paired
            // with another door either.
            if (!key && !Locks.ValidCode(code)) {
                continue; // a code lock without a valid code: the door stays unlocked
            }
            _mapLocks[best.Id] = new MapLock { Key = key, Code = code };
            if (!key) {
                paired++;
            }
            if (best.Net.State != 0) {
                best.Net.State = 0;     // every locked door starts shut
                EntityColliders.Refresh(best.Net, World, Buildings);
            }
        }
        Log.Info($"map locks: {panels.Count} lock prefabs, {_mapLocks.Count} doors locked ({paired} with a code, {_mapLocks.Count - paired} key locks nobody opens)");
    }

    /// <summary>An open press on a map door with a lock behind it: a key lock never opens,
    /// a coded one opens once the player has typed its code, and a bot never gets through.</summary>
    bool MapLockAllows(ServerPlayer p, SEntity door) {
        if (!_mapLocks.TryGetValue(door.Id, out MapLock l)) {
            return true;            // no lock on this door
        }
        if (l.Key) {
            Notice(p, "Locked. Nobody has this lock's key.");
            MapLockFx(door, 5);     // denied
            return false;
        }
        // Opened is per player: each player has to type the code once for themselves.
        if (l.Opened.Contains(p.Id)) {
            return true;            // this player already typed the code once
        }
        if (p.Bot) {
            return false;
        }
        SendLockPrompt(p, door.Id, false);
        MapLockFx(door, 5);
        return false;
    }
    /// <summary>A lock event at the door, heard by every player nearby.</summary>
    void MapLockFx(SEntity door, byte what) => EventAll(new GameEvent {
        Kind = EvKind.MapLock,
        Pos = door.Net.Pos + new Vector3(0f, 1f, 0f),
        Flags = what,
        A = (ushort)(Locks.Sub(LockKind.Code, true) & 3)
    }, door.Net.Pos, 30f);
    /// <summary>A keypad code arrived: open the door on the right code, count a wrong one, or
    /// keep the keypad locked out after too many wrong codes.</summary>
    bool MapLockCode(ServerPlayer p, uint doorId, string code) {
        // False only when the door or its lock is unknown; every other outcome reports the code as
        // handled.
        if (!_mapLocks.TryGetValue(doorId, out MapLock l) || !_entities.TryGetValue(doorId, out SEntity door)) {
            return false;
        }
        if (l.Key || !p.Standing) {
            return true;            // a keyed lock has no code; a dead one has nothing to type into
        }
        // 5.7 m from the door entity's position.
        if (Vector3.Distance(p.Move.Pos, door.Net.Pos) > 5.7f) {
            Notice(p, "Too far away.");
            return true;            // left the keypad while the panel was open
        }
        // A player's first try gets (0, 0), so the lockout test below never fires for them. A
        // lockout refuses even the right code, because it is checked before the compare.
        var (n, until) = l.Tries.GetValueOrDefault(p.Id);
        if (Time < until) {
            MapLockFx(door, 1);     // still locked out: buzz
            Notice(p, "The keypad is locked out for a while (too many wrong codes).");
            return true;
        }
        if (code == l.Code) {
            l.Opened.Add(p.Id);
            l.Tries.Remove(p.Id);
            MapLockFx(door, 0);                 // grant
            // Opens only a shut door. A door someone already opened is left as it is, but the
            // grant is still recorded for this player.
            if (door.Net.State == 0) {
                door.Net.State = 1;
                _doorUsed[door.Id] = Time;
                EntityColliders.Refresh(door.Net, World, Buildings);
                MarkUpdated(door);
            }
            return true;
        }
        // The fifth wrong code resets the count and locks this player out of this keypad for 60 s.
        // The count then starts again from 0, so five more wrong codes bring the next lockout.
        n++;
        if (n >= 5) {
            n = 0;
            until = Time + 60.0;
        }
        l.Tries[p.Id] = (n, until);
        MapLockFx(door, 2);
        MapLockFx(door, 1);             // wrong code reads as denial: buzz
        Notice(p, "Wrong code.");
        return true;
    }
    /// <summary>(door entity, keyed, code) for every map door with a lock - the board row per door.</summary>
    public IEnumerable<(uint id, bool keyed, string code)> MapLockStates() => _mapLocks.Select(kv => (kv.Key, kv.Value.Key, kv.Value.Code));
    bool MatchRunning => _phase is MatchPhase.Playing or MatchPhase.Plane;

    /// <summary>Bytes/s for map transfer right now: 0 = unlimited (no match underway), -1 =
    /// paused (a match is running and MapUploadMatchKbps is 0).</summary>
    float MapUploadRate {
        get {
            if (!MatchRunning) {
                return MathF.Max(0f, Cfg.MapUploadKbps);
            }
            // Inside a match 0 or less means paused (-1), while outside a match 0 means unlimited
            // and a negative setting is clamped to unlimited.
            return Cfg.MapUploadMatchKbps <= 0f ? -1f : Cfg.MapUploadMatchKbps;
        }
    }

    /// <summary>The queued pace: chunk-sized turns across joiners still downloading, a small
    /// budget when none is already behind on its channel's window, paused mid-match when the
    /// override says so. Finished or vanished queues drop out.</summary>
    void TickMapQueues() {
        if (_mapPumping.Count == 0) {
            _mapBudget = 0;     // idle ticks never bank bytes for a whole new transfer
            return;
        }
        for (int i = _mapPumping.Count - 1; i >= 0; i--) {
            // Walked backwards so RemoveAt doesn't skip the next entry.
            if (!_mapPumping[i].Connected) {
                Guard(_mapPumping[i]).MapQueue.Clear();
                _mapPumping.RemoveAt(i);
            }
        }
        float rate = MapUploadRate;
        if (rate < 0f) {
            _mapBudget = 0;
            TellMapWaiting();
            return;
        }
        if (rate > 0f) {
            double bytesPerSecond = rate * 125.0;
            // Kbps times 125 gives bytes/s, banked per 1/30 s tick. Example: 800 Kbps is 100,000
            // B/s, about 3,333 B per tick, so one 32 KB turn every ~10 ticks. Banking is capped at
            // the larger of 64 KB or RotateCooldown seconds' worth.
            _mapBudget = Math.Min(_mapBudget + bytesPerSecond * (1f / 30f), Math.Max(64 * 1024, bytesPerSecond * 0.25));
        }
        bool progressed = true;
        while (progressed && _mapPumping.Count > 0) {
            progressed = false;
            // Each pass gives every queue at most one turn, and the outer loop repeats while any
            // send happened. Unlimited (rate 0) drains until every queue is empty or every channel
            // window is full.
            for (int visits = _mapPumping.Count; visits > 0 && _mapPumping.Count > 0; visits--) {
                // the pace applies the bytes BEFORE a send, so one turn may overdraw the budget
                // by at most a chunk - the pump never runs dry between two 32 KB sends
                if (rate > 0f && _mapBudget < 32 * 1024) {
                    return;
                }
                // The turn counter carries over between ticks, so the round-robin resumes where it
                // stopped instead of always favouring the first joiner.
                ServerPlayer owner = _mapPumping[_mapTurn++ % _mapPumping.Count];
                PlayerGuard g = Guard(owner);
                // a peer with a full reliable queue lets everyone else take a turn
                if (g.MapQueue.Count > 0
                    && owner.Peer.GetPacketsCountInReliableQueue(NetChannels.MapChannel(g.MapQueue.Peek() / (32 * 1024)), false) < MaxMapPacketsQueued) {
                    SendMapChunk(owner, g.MapQueue.Dequeue());
                    progressed = true;
                    if (rate > 0f) {
                        _mapBudget -= 32 * 1024;
                    }
                }
                if (g.MapQueue.Count == 0) {
                    g.MapFlooded = false;
                    _mapPumping.Remove(owner);
                }
            }
        }
    }

    /// <summary>One line to a joiner caught in a match: maps cannot download inside a running
    /// match (the upload is paused), so they know the next match is theirs.</summary>
    void TellMapWaiting() {
        // Sent at most once every 5 s, and only to joiners still downloading.
        if (Time - _mapWaitToldAt < 5.0) {
            return;
        }
        _mapWaitToldAt = Time;
        int players = Players.Values.Count(p => p.Alive && !p.Npc);
        string line = $"A match is running on this server ({players} player{(players == 1 ? "" : "s")} left). The map downloads when it ends: you join the next match.";
        NetDataWriter w = new();
        w.Put((byte)122);
        w.Put(line);
        foreach (ServerPlayer p in _mapPumping) {
            if (p.Connected && !p.MapReady) {
                p.Peer.Send(w, DeliveryMethod.ReliableOrdered);
            }
        }
    }

    /// <summary>MsgMapUrls: tell a joiner where to fetch this world's map, collider and
    /// population files.</summary>
    void SendMapUrls(NetPeer peer) {
        // A file of size 0 is not advertised; "{hash}" in the configured URL is replaced with that
        // file's hash.
        string U(string url, string hash, long bytes) => bytes > 0
            ? ClientSession.SafeUrl((url ?? "").Replace("{hash}", hash)) : "";
        if (_mapHash == "procedural") {
            return;     // procedural maps share no constant asset to download
        }
        string map = U(Cfg.MapUrl, _mapHash, _mapLen), col = U(Cfg.MapColUrl, _colHash, _colBytes.Length), pop = U(Cfg.MapPopUrl, _popHash, _popBytes.Length);
        if (map == "" && col == "" && pop == "") {
            return;
        }
        _w.Reset();
        _w.Put((byte)117);  // MsgMapUrls
        _w.Put(map);        // the .obm
        _w.Put(col);        // the .col physics stream
        _w.Put(pop);        // the .pop prefab population
        peer.Send(_w, DeliveryMethod.ReliableOrdered);
    }

    // ---- team markers (map markers, shared with your team) ----
    /// <summary>The team a marker is shared with: the assigned team in a running match, the
    /// picked team in the lobby.</summary>
    int MarkerTeam(ServerPlayer p) => _phase is MatchPhase.Lobby or MatchPhase.Countdown ? p.RequestedTeam : p.Team;

    void OnMarker(ServerPlayer p, bool set, Vector3 at) {
        // Setting needs a spot inside the world; clearing needs a marker to clear.
        if (set ? !TeamMarkers.Valid(at, Map.Half) : p.Marker == null) {
            return; // fabricated spot off the world, or a clear that has nothing to clear
        }
        p.Marker = set ? at : null;
        _markersLive = true;
        if (!_markerDirty.Contains(p)) {
            _markerDirty.Add(p);
        }
    }

    /// <summary>Debounce the marker resends (a hurried teammate can't flood a match with
    /// whole-team frames), then rebroadcast.</summary>
    void TickMarkers() {
        for (int i = _markerDirty.Count - 1; i >= 0; i--) {
            ServerPlayer owner = _markerDirty[i];
            // Each owner is rebroadcast at most every 0.2 s. A waiting entry stays in the list
            // until its time comes.
            if (!(Time - owner.MarkerAt >= 0.2)) {
                continue;
            }
            _markerDirty.RemoveAt(i);
            owner.MarkerAt = Time;
            // Also drops the frame if the id now belongs to a different player.
            if (!Players.TryGetValue(owner.Id, out ServerPlayer o) || o != owner) {
                continue; // they left while this frame waited
            }
            int team = MarkerTeam(owner);
            foreach (ServerPlayer viewer in Players.Values) {
                if (TeamMarkers.Shares(owner.Id, team, viewer.Id, MarkerTeam(viewer), Solo)) {
                    SendMarkers(viewer);
                }
            }
        }
    }

    /// <summary>One viewer's markers frame: the markers of every player sharing a team with
    /// them, or an empty frame to erase the stale pins.</summary>
    void SendMarkers(ServerPlayer to) {
        if (!to.Connected || !to.MapReady) {
            return;
        }
        int mine = MarkerTeam(to);
        // The count goes out ahead of the entries, so this pass and the writing pass below must
        // use the same filter or the frame is read wrong. A count of 0 sends an empty frame that
        // erases the viewer's pins.
        int count = 0;
        foreach (ServerPlayer p in Players.Values) {
            if (p.Marker.HasValue && TeamMarkers.Shares(p.Id, MarkerTeam(p), to.Id, mine, Solo)) {
                count++;
            }
        }
        _w.Reset();
        _w.Put((byte)118);
        _w.Put((ushort)count);
        foreach (ServerPlayer p in Players.Values) {
            if (p.Marker is Vector3 at && TeamMarkers.Shares(p.Id, MarkerTeam(p), to.Id, mine, Solo)) {
                _w.Put(p.Id);
                NetEntity.PutV(_w, at);
            }
        }
        to.Peer.Send(_w, DeliveryMethod.ReliableOrdered);
    }

    /// <summary>Resend every viewer's markers frame while any marker changed or is live.</summary>
    void SendAllMarkers() {
        if (!_markersLive) {
            return; // no marker anywhere: nothing to resend
        }
        foreach (ServerPlayer p in Players.Values) {
            SendMarkers(p);
        }
        // A cleared marker keeps this true for one more pass, so the empty frames go out before
        // resends stop.
        _markersLive = Players.Values.Any(p => p.Marker != null);
    }

    /// <summary>Anyone's current marker spot (the board's per-player column).</summary>
    public Vector3? MarkerOf(ushort id) => Players.TryGetValue(id, out ServerPlayer p) ? p.Marker : null;

    public MatchPhase Phase => _phase;
    public GameMode Mode => _mode;
    public ZoneController Zone => _zone;
    bool InLobby => _phase is MatchPhase.Lobby or MatchPhase.Countdown;
    /// <summary>A player on foot in the lobby this exact tick.</summary>
    bool LobbyWalker(ServerPlayer p) => !p.InMatch && InLobby && p.Move.Mode is MoveMode.Walk;

    /// <summary>A dry, flat, open pad near the land's centre for lobby spawns, searched in rings
    /// outward; flatness and distance from the centre score it.</summary>
    Vector3 LobbySpot() {
        if (_lobbySpotSet) {
            return _lobbySpot;
        }
        // Set before the search so even the fallback result is cached and the search runs once per
        // map.
        _lobbySpotSet = true;
        (Vector2 c, float r) = Map.LandBounds();
        Vector3 fb = new(c.X, Map.Height(c.X, c.Y), c.Y);
        float best = float.MaxValue;
        for (float dist = 0f; dist <= r; dist += 40f) {
            // About one sample per 40 m of ring circumference. At 0 m this gives 1 sample, at 200
            // m (int)(31.4) = 31 samples.
            int n = Math.Max(1, (int)(2f * MathF.PI * dist / 40f));
            for (int k = 0; k < n; k++) {
                float a = k * 2f * MathF.PI / n;
                float x = c.X + MathF.Cos(a) * dist, z = c.Y + MathF.Sin(a) * dist;
                if (!Map.IsLand(x, z)) {
                    continue;
                }
                float ground = Map.Height(x, z);
                float lo = ground, hi = ground;
                bool ok = true;
                // Eight samples on a 14 m circle. All must be land and span at most 3 m of height.
                for (int k2 = 0; k2 < 8 && ok; k2++) {
                    float a2 = k2 * 2f * MathF.PI / 8;
                    float nx = x + MathF.Cos(a2) * 14f, nz = z + MathF.Sin(a2) * 14f;
                    if (!Map.IsLand(nx, nz)) {
                        ok = false;
                        break;
                    }
                    float h = Map.Height(nx, nz);
                    lo = MathF.Min(lo, h);
                    hi = MathF.Max(hi, h);
                }
                if (!ok || hi - lo > 3f) {
                    continue; // the ring runs off the land, or the ground is rough
                }
                // Casting from 60 m above down 70 m reaches 10 m below the ground, so any overhang
                // within that range is seen.
                RayHit f = World.Raycast(new Vector3(x, ground + 60f, z), -Vector3.UnitY, 70f);
                if (f.Hit && !f.Terrain) {
                    continue; // rock/wood over the pad: the spot stays on the map's own ground
                }
                // 1 m of height spread costs as much as 20 m more distance from the centre.
                float score = (hi - lo) * 20f + dist;
                if (score < best) {
                    best = score;
                    fb = new Vector3(x, ground, z);
                }
            }
            // The first ring past 200 m ends the search once any pad was found. With none, the
            // land-bounds centre is used even if it fails every test.
            if (best < float.MaxValue && dist > 200f) {
                break; // a pad found and the search is past 200 m
            }
        }
        _lobbySpot = fb;
        Log.Game($"lobby spot {fb.X:F0},{fb.Z:F0}");
        return fb;
    }
    void PlaceInLobby(ServerPlayer p) {
        Vector3 spot = LobbySpot();
        for (int i = 0; i < 12; i++) {
            float a = _rng.Next() * 2f * MathF.PI, r = _rng.Range(0f, 14f);
            float x = spot.X + MathF.Cos(a) * r, z = spot.Z + MathF.Sin(a) * r;
            // The twelfth try is accepted even off land or inside rock.
            if (Map.IsLand(x, z) || i >= 11) {
                p.Move = new MoveState { Mode = MoveMode.Walk, Pos = new(x, Map.Height(x, z) + 0.05f, z) };
                if (NudgeOutOfRock(ref p.Move) || i >= 11) {
                    break; // a rock-free spot; the last try takes whatever it is
                }
            }
        }
        p.Health = 100f;
    }
    void EnterLobby() {
        MissionClear();
        SendMission(null);
        _phase = MatchPhase.Lobby;
        _phaseStart = Time;
        _zone = null;
        _startNow = false;
        _adminStart = false;
        _winnerTeam = -1;
        _teamEliminations.Clear();
        ResetWorld();
        foreach (ServerPlayer p in Players.Values) {
            ResetPlayerForLobby(p);
        }
        // vanished clients (kicked / timed out) can't hold their slots into the empty lobby
        foreach (ServerPlayer p in Players.Values.Where(p => p.Peer is null && !p.Bot).ToList()) {
            Players.Remove(p.Id);
        }
        RemoveScientists();
        Log.Game("lobby open: " + Modes.Name(_mode) + " on " + _mapName);
        BroadcastMatch();
        RosterDirty();
    }
    void ResetPlayerForLobby(ServerPlayer p) {
        if (p.Marker != null) {
            p.Marker = null; // the markers clear with the world
            _markersLive = true; // the next resend has viewers to clear
        }
        p.InMatch = false;
        p.Team = -1;
        p.Ready = p.Bot;
        // Parked dead above the origin. Only connected, map-ready humans are then placed in the
        // lobby; everyone else stays parked.
        p.Move = new MoveState { Mode = MoveMode.Dead, Pos = new Vector3(0, Map.Height(0, 0) + 50, 0) };
        if (p.MapReady && p.Connected && !p.Bot) {
            PlaceInLobby(p);
        }
        p.Health = 100f;
        p.HealPending = 0;
        p.Bleeding = false;
        p.Inv.Clear();
        p.Crafts.Clear();
        p.Calories = _rng.Range(Metabolism.CaloriesStartMin, Metabolism.CaloriesStartMax);
        p.Hydration = _rng.Range(Metabolism.HydrationStartMin, Metabolism.HydrationStartMax);
        p.InvSentVersion = -1;
        p.Kills = p.Assists = 0;
        p.DamageDealt = 0;
        p.Placement = 0;
        p.DamageFrom.Clear();
        p.KnockCount = 0;
        p.Looting = null;
        p.Vehicle = null;
        p.ReloadEnd = p.UseEnd = -1;
        p.Inputs.Clear();
        p.Disconnected = false;
        p.Spectating = 0;
        p.LastAttacker = 0;
        p.ReviveTarget = 0;
        p.ReviveProgress = 0;
        p.WeaponsAway = p.InSafeZone = false;
        p.RearmAt = -1;
        p.BurnLeft = 0;
        p.BurnBy = null;
        if (p.Connected) {
            _w.Reset();
            _w.Put((byte)108);
            p.Peer.Send(_w, DeliveryMethod.ReliableOrdered);
        }
    }

    /// <summary>
    /// Humans count only once their map is ready; bots count unless they are NPCs.
    /// </summary>
    int ConnectedCount => Players.Values.Count(p => (p.Connected && p.MapReady) || (p.Bot && !p.Npc));
    /// <summary>One match beat: the lobby start, the countdown and load wait, the running
    /// match and the results screen.</summary>
    void TickMatch() {
        if (_demoStartDue) {
            _demoStartDue = false;
            DemoStart();
        }
        switch (_phase) {
            case MatchPhase.Lobby:
                // The conditional binds loosest: under ManualStart only the admin flag starts the
                // countdown and _startNow is ignored; otherwise reaching the minimum or _startNow
                // does it.
                if (Cfg.ManualStart ? _adminStart : ConnectedCount >= Math.Max(1, Cfg.MinPlayers) || _startNow) {
                    if (MissionRefusesStart()) {
                        _adminStart = false;
                        _startNow = false;
                        break;  // a mission needs more seats than are filled: stay in the lobby
                    }
                    _phase = MatchPhase.Countdown;
                    _countdown = Training ? 0.1f : (Cfg.ManualStart ? MathF.Min(Cfg.LobbyCountdown, Cfg.ManualCountdown) : Cfg.LobbyCountdown);
                    _phaseStart = Time;
                    BroadcastMatch();
                    Log.Game($"countdown started ({_countdown:F0}s)");
                }
                break;
            case MatchPhase.Countdown:
                // losing the minimum mid-countdown aborts it
                if (Cfg.ManualStart ? !_adminStart : ConnectedCount < Math.Max(1, Cfg.MinPlayers) && !_startNow) {
                    _phase = MatchPhase.Lobby;
                    _loading = 0;
                    BroadcastMatch();
                    Log.Game(Cfg.ManualStart ? "countdown stopped by an admin" : "countdown stopped: not enough players");
                } else if (_countdown > 0) {
                    // One tick is 1/30 s, so a 10 s countdown takes 300 ticks. Reaching zero
                    // starts the load wait.
                    _countdown -= 1f / 30f;
                    if (_countdown <= 0) {
                        _countdown = 0;
                        _loadWaitStart = Time;
                    }
                } else {
                    int unloaded = Players.Values.Count(p => p.Connected && !p.Bot && !p.WorldLoaded && !LoadWaitWaived(p));
                    // The match starts once everyone has loaded, or after LoadWaitMax seconds with
                    // whoever has. Bots and waived players are never waited on.
                    if (unloaded > 0 && Time - _loadWaitStart < Cfg.LoadWaitMax) {
                        if (unloaded != _loading) {
                            _loading = unloaded;
                            BroadcastMatch();
                            Log.Game($"lobby: waiting for {unloaded} player(s) to load");
                        }
                    } else {
                        if (unloaded > 0) {
                            Log.Game($"lobby: starting without {unloaded} player(s) still loading (waited {Cfg.LoadWaitMax:F0}s)");
                        }
                        _loading = 0;
                        MarkLoadFailures();
                        StartMatch();
                    }
                }
                break;
            case MatchPhase.Playing:
            case MatchPhase.Plane:
                TickPlaying();
                TrainingTick();
                // Checked again because the tick above can end the match.
                if (_phase is MatchPhase.Playing or MatchPhase.Plane) {
                    ReplayRecord();
                    DemoTick();
                }
                break;
            case MatchPhase.Ended:
                MissionAfterEnd();
                ReplayAfterEnd();
                DemoAfterEnd();
                if (Time - _phaseStart > Cfg.ResultsSeconds) {
                    NextMatch();
                }
                break;
        }
        TickMarkers();
        TickTeamBodies();
        TickOrders();
        // Roster broadcasts go out at most every 0.5 s, however often they are marked dirty.
        if (_rosterDirty && Time - _rosterSentAt > 0.5) {
            _rosterDirty = false;
            _rosterSentAt = Time;
            BroadcastRoster();
        }
    }

    /// <summary>Next match (the results screen's timer behind it): the rotation's next mode and
    /// map load here, then the lobby opens.</summary>
    void NextMatch() {
        _matchIndex++;
        // The mode changes only when the rotation entry parses and differs from the current mode.
        if (Cfg.ModeRotation.Count > 0 && Modes.TryParse(Cfg.ModeRotation[_matchIndex % Cfg.ModeRotation.Count], out GameMode next) && next != _mode) {
            _mode = next;
            Log.Game("mode rotation: next mode " + Modes.Name(next));
        }
        if (Cfg.MapRotation.Count > 0) {
            string pick = Cfg.MapRotation[_matchIndex % Cfg.MapRotation.Count];
            try {
                LoadMap(pick);
                // everyone re-downloads and reconnects against the new map
                foreach (ServerPlayer p in Players.Values.Where(p => p.Connected).ToList()) {
                    Kick(p, "Map changed - please reconnect");
                }
            } catch (Exception e) {
                Log.Error("map rotation failed: " + e.Message);
            }
        }
        EnterLobby();
    }

    /// <summary>Admin: skip the wait and start the match.</summary>
    public void ForceStart() {
        // Starts at once, skipping both the countdown and the load wait.
        if (_phase is MatchPhase.Lobby or MatchPhase.Countdown && !MissionRefusesStart()) {
            StartMatch();
        }
    }
    /// <summary>Admin: end the match now.</summary>
    public void ForceEnd() {
        if (_phase is MatchPhase.Playing or MatchPhase.Plane) {
            EndMatch();
        }
    }
    /// <summary>Admin: switch the game mode (takes effect for the next match).</summary>
    public void SetMode(GameMode m) {
        _mode = m;
        if (_phase is MatchPhase.Lobby or MatchPhase.Countdown) {
            foreach (ServerPlayer p in Players.Values) {
                // Clearing the picks before SeatParties lets it reseat everyone under the new
                // mode.
                p.RequestedTeam = -1;   // old team pick may not exist in the new mode
            }
            SeatParties(0, -1);
            RosterDirty();
            BroadcastMatch();
        }
    }
}
