using System.Collections;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Numerics;
using System.Text.Json;
using System.Text.RegularExpressions;
using LiteNetLib;
using LiteNetLib.Utils;
using DorviTec.Items;
using DorviTec.Map;
using DorviTec.Net;
using DorviTec.Physics;
using DorviTec.Server.Plugins;

namespace DorviTec.Server;

public sealed partial class GameServer : INetEventListener
{
    // ============================================================== state

    // the battery / fuse / card puzzle network, built once per round from the map. Null = the map has no wiring
    // and nothing here ticks.
    Dictionary<IoNode, SEntity> _ioEnts = new();     // the part entities players can use, by node
    Dictionary<IoNode, SEntity> _ioDoor = new();     // the controller's door, where it has one
    Dictionary<uint, IoNode> _ioByEnt = new();       // entity id -> its node, for the use press
    HashSet<uint> _ioDoors = new();                  // door ids a controller drives
    HashSet<uint> _ioSlideDoors = new();             // door ids a wheel drives, whatever the door type
    Dictionary<ServerPlayer, IoNode> _wheelHold = new(); // who is holding each wheel
    IoNet? _io;                                      // the wiring, and how far it has been simulated
    double _ioAt;

    void SpawnIo()
    {
        // Everything is reset before the early returns, so a map without wiring keeps nothing from
        // the last round and _io stays null.
        _ioEnts.Clear(); _ioDoor.Clear(); _ioByEnt.Clear();
        _ioDoors.Clear(); _ioSlideDoors.Clear();
        _wheelHold.Clear();
        _io = null;
        _ioAt = Time;
        if (!Cfg.IoPuzzles || GameMap.IsTrainingName(_mapName)) return;
        var net = IoNet.Build(Map);
        if (net.Nodes.Count == 0) return;

        var doors = _entities.Values.Where(e => e.Kind == EntKind.MapDoor && !IsElevatorDoor(e)).ToList();
        // a controller opens its own door, and nothing else: the nearest door, if it lies within 2.5 m of the
        // controller (1.5 m of the door point the controller names), and only if no other controller has taken it.
        int taken = 0, unpaired = 0;
        // Controllers claim doors in node order. A door already taken leaves the later controller
        // unpaired; it does not fall back to the next nearest door.
        foreach (IoNode n in net.Nodes)
            if (n.Kind is IoKind.Slide or IoKind.Door)
            {
                var list = _prefabCol?.Doors;
                SEntity? near = null; float dist = float.MaxValue;
                foreach (var d in doors)
                {
                    // The prefab transform is used only when Ref indexes the prefab door list;
                    // otherwise both distances are the same.
                    var from = list != null && d.Net.Ref < list.Count ? list[(int)d.Net.Ref].Xf.Translation : d.Net.Pos;
                    // measured to both the door's prefab transform and its entity position, the nearer counts
                    var focus = n.DoorAt ?? n.Pos;
                    float df = MathF.Min( Vector3.Distance(from, focus), Vector3.Distance(d.Net.Pos, focus));
                    if (df < dist) { dist = df; near = d; }
                }
                // A controller that names a door point gets the tighter reach.
                float ownReach = n.DoorAt != null ? 1.5f : 2.5f;
                if (near == null || dist > ownReach || _ioDoors.Contains(near.Id)) { unpaired++; continue; }
                _ioDoor[n] = near; _ioDoors.Add(near.Id);
                taken++;
                if (n.Kind == IoKind.Slide)
                {
                    _ioSlideDoors.Add(near.Id);
                    // The open time is clamped: 0.2 s becomes 1 s and 45 s becomes 30 s.
                    if (list != null && near.Net.Ref < list.Count) n.Timer = Math.Clamp(list[(int)near.Net.Ref].OpenTime, 1f, 30f);
                }
                // A paired door starts closed, and its collider is rebuilt to match.
                if (near.Net.State != 0) { near.Net.State = 0; EntityColliders.Refresh(near.Net, World, Buildings); }
            }

        // where the door-control entities stand
        List<Vector3> doorCtl = _entities.Values.Where(e => e.Kind == EntKind.Gadget).Select(e => e.Net.Pos).ToList();
        foreach (IoNode n in net.Nodes)
        {
            if (!n.Interactive) continue;
            // a button on a door-control entity gets no part entity of its own
            if (n.Kind == IoKind.Button && doorCtl.Any(g => Vector3.DistanceSquared(g, n.Pos) < 0.16f)) continue;
            SEntity e = AddEntity(new NetEntity
            {
                Kind = EntKind.Io, Sub = (byte)n.Kind, Ref = n.PrefabId,
                Pos = n.UseAt, Yaw = n.Yaw, State = n.StateBits, Amount = IoInfo(n), Name = n.Name,
            }, null);
            // Both maps are kept so IoApply can go from node to entity and UseIo from entity id to
            // node.
            _ioEnts[n] = e;
            _ioByEnt[e.Id] = n;
        }
        _io = net;
        Log.Info($"electricity: {net.Summary()}; " +
                 $"{taken} doors on door controllers ({unpaired} controllers found no door), {_ioEnts.Count} parts to use");
    }

    // the wiring is simulated at most ten times a second
    void TickIo()
    {
        if (_io == null || Time - _ioAt < 0.1) return;
        // dt is capped at 0.5 s, so a 2 s stall advances the wiring by only 0.5 s.
        float dt = (float)Math.Min(0.5, Time - _ioAt);
        _ioAt = Time;
        if (_wheelHold.Count > 0)
        {
            // The holders are copied first because entries are removed while iterating. A holder
            // is dropped when dead, gone, no longer holding use, or 3.2 m or more from the wheel.
            foreach (var (p, n) in _wheelHold.ToList())
                if (!p.Alive || !p.Move.UseHeld || !Players.ContainsKey(p.Id) || Vector3.Distance(p.Move.Pos + new Vector3(0, 1, 0), n.UseAt) >= 3.2f)
                    _wheelHold.Remove(p);
                else _io.HoldWheel(n);
        }
        var changed = _io.Step(dt);
        if (changed.Count > 0) IoApply(changed);
    }

    void IoApply(List<IoNode> changed)
    {
        foreach (IoNode n in changed)
        {
            // An order is one-shot and is cleared once read.
            if (n.Order is bool want)
            {
                n.Order = null;
                // an order to close is not carried out on a door that GarageStaysOpen keeps open
                if (_ioDoor.TryGetValue(n, out var door) && door.Net.State == 1 != want
                    && (want || !GarageStaysOpen(door)))
                {
                    door.Net.State = (byte)(want ? 1 : 0);
                    _doorUsed[door.Id] = Time;
                    EntityColliders.Refresh(door.Net, World, Buildings);
                    MarkUpdated(door);
                }
            }
            // the controller's slide goes to clients as the door entity's state, and its collider follows
            if (n.Kind == IoKind.Slide && _ioDoor.TryGetValue(n, out var wdoor) && wdoor.Net.State != n.Slide)
            {
                wdoor.Net.State = n.Slide;
                _doorUsed[wdoor.Id] = Time;
                EntityColliders.Refresh(wdoor.Net, World, Buildings);
                MarkUpdated(wdoor);
            }
            // A wheel's Amount is compared too, because IoInfo can change while its state bits do
            // not.
            if (_ioEnts.TryGetValue(n, out var e) && (e.Net.State != n.StateBits || (n.Kind == IoKind.Wheel && e.Net.Amount != IoInfo(n))))
            {
                e.Net.State = n.StateBits; e.Net.Amount = IoInfo(n);
                MarkUpdated(e);
            }
        }
    }

    bool IoHoldsDoor(SEntity door) => _ioDoors.Contains(door.Id);
    // a door a wheel drives
    bool IoWheelDoor(SEntity door) => _ioSlideDoors.Contains(door.Id);

    void UseIo(ServerPlayer p, SEntity e)
    {
        if (_io == null || !_ioByEnt.TryGetValue(e.Id, out IoNode n)) return;
        // Yaw 0 faces -Z.
        Vector3 front = new(-MathF.Sin(n.Yaw), 0, -MathF.Cos(n.Yaw));

        // a player is refused a part they stand behind; a wheel is used from any side
        Vector3 toD = p.Move.Pos - n.Pos; toD.Y = 0;
        // 0.04 is 0.2 m squared: closer than that, no side check is done. A dot below -0.25 means
        // more than about 104° from the front.
        if (!p.Bot && n.Kind != IoKind.Wheel && toD.LengthSquared() > 0.04f && Vector3.Dot(Vector3.Normalize(toD), front) < -0.25f) return;

        string why;
        if (n.Kind == IoKind.Wheel)
        {
            // holding the wheel raises its slide door, and a press on a raised door lets it down
            if (Vector3.Distance(p.Move.Pos + new Vector3(0, 1, 0), n.UseAt) > 3.2f) return;
            IoNode? raised = IoNet.SlideOf(n);
            bool up = raised != null && raised.On;
            // The cooldown applies only to letting a raised door down.
            if (up && GadgetCooldown(e, 1.0)) return;
            if (!_io.Use(n, out why))
            {
                if (why.Length > 0) Notice(p, why);
                return;
            }
            if (up)
            {
                Notice(p, "You let the door down.");
            }
            else
            {
                // TickIo keeps the wheel held each step for as long as this entry survives.
                _wheelHold[p] = n;
                IoNode? now = IoNet.SlideOf(n);
                if (now != null && now.Turn <= 0) EventAll(new GameEvent { Kind = EvKind.IoChange, Pos = n.UseAt, Flags = 3 }, null, 0f, null, null);
            }
            // Step(0) applies the use at once without advancing time.
            IoApply(_io.Step(0f));
            return;
        }
        // Every part other than a wheel shares a 0.4 s cooldown.
        if (GadgetCooldown(e, 0.4)) return;

        switch (n.Kind)
        {
            case IoKind.Card:
                if (n.On) return;        // already open
                var card = ItemDefs.Get(IoNode.CardItems[n.Level]);
                if (!n.Powered)
                {
                    Notice(p, $"The card reader has no power. Look for its fuse box and switch.");
                    return;
                }
                if (card == null) return;
                // Bots swipe without holding a card.
                if (!p.Bot && p.Held?.DefId != card.Id)
                {
                    Notice(p, p.Inv.Count(card.Id) > 0
                        ? $"Hold the {IoNode.CardNames[n.Level]} keycard in your hand to swipe it."
                        : $"You need a {IoNode.CardNames[n.Level]} keycard.");
                    return;
                }
                break;
            case IoKind.Fuse:
                var fuse = ItemDefs.Get("fuse");
                if (fuse == null) return;
                if (!n.Fuse)
                {
                    // God players use a fuse box without a fuse and keep their inventory.
                    if (p.Inv.Count(fuse.Id) <= 0 && !p.God)
                    {
                        Notice(p, "You need an electric fuse.");
                        return;
                    }
                    if (!p.God) p.Inv.Take(fuse.Id, 1);
                }
                else if (n.FuseLeft > 0)
                    GiveOrDrop(p, new Item(fuse.Id));  // out before it has burnt itself out: it can still be used
                break;
        }

        if (!_io.Use(n, out why))
        {
            if (why.Length > 0) Notice(p, why);
            return;
        }
        EventAll(new GameEvent { Kind = EvKind.IoChange, Pos = n.UseAt, Flags = 3 }, null, 0f, null, null);
        IoApply(_io.Step(0f));
        // The part's state is synced even when Step did not report it as changed.
        if (e.Net.State != n.StateBits) { e.Net.State = n.StateBits; MarkUpdated(e); }
        if (n.Kind == IoKind.Card) { Notice(p, "Access granted."); MissionSwiped(n); if (!p.Bot && !p.God)
            {
                // the keycard in the hand wears a little with every swipe
                Item? held = p.Held;
                if (held != null && held.DefId == ItemDefs.Get(IoNode.CardItems[n.Level])?.Id)
                {
                    // Wear per swipe is 1 / MaxCondition, with at least 1 as the divisor: a
                    // MaxCondition of 4 takes 0.25 a swipe, so a full card lasts four swipes.
                    held.Condition -= 1f / MathF.Max(1f, held.Def?.R?.MaxCondition ?? 4f);
                    // The 0.01 margin absorbs float rounding, for example 1 - 3 × (1/3) landing
                    // just above zero.
                    if (held.Condition <= 0.01f)
                    {
                        // The worn card is removed from the active belt slot.
                        p.Inv.Belt[p.ActiveSlot] = null;
                        Notice(p, "The keycard is worn out.");
                    }
                    else p.Inv.Belt.Version++;             // so the client sees the new condition
                }
            } }
        else if (n.Kind == IoKind.Fuse) { Notice(p, n.Fuse ? "Fuse in." : "Fuse out."); MissionFused(n); }
        // a switch says nothing: its lights coming on is the answer
    }

    /// <summary>The usable part entities with their kind, state, level and position.</summary>
    public IEnumerable<(uint id, IoKind kind, byte state, int level, Vector3 pos)> IoStates() =>
        _ioEnts.Select(kv => (kv.Value.Id, kv.Key.Kind, kv.Key.StateBits, kv.Key.Level, kv.Key.Pos));

    // =============================================== kill replays

    // A short recording of the last seconds of the match, and when the round ends, the final kill cut from it
    // goes to every player.
    List<(uint tick, PlayerSnap[] snaps)> _replayFrames = new();
    List<(uint tick, GameEvent e)> _replayEvents = new();
    (uint tick, ushort killerId, ushort victimId, ushort weapon, bool headshot, string killer, string victim, string how)? _lastKill;
    bool _replayDue; uint _replayEndTick;

    void ReplayReset() { _replayFrames.Clear(); _replayEvents.Clear(); _lastKill = null; _replayDue = false; }

    // every second tick; players in the plane and the dead are left out, downed players carry their downed health
    void ReplayRecord()
    {
        // Only even ticks are recorded, so the 240-tick window holds about 120 frames.
        if (Tick % 2 != 0) return;
        // The scratch list is reused each call; ToArray gives every frame its own copy.
        var snaps = _replayScratch;
        snaps.Clear();
        foreach (ServerPlayer p in Players.Values)
        {
            bool hidden = p.Vanish || !p.InMatch || HiddenDead(p);
            // Swimmers are left out as well.
            if (!hidden && p.Move.Mode is MoveMode.InPlane or MoveMode.Swim or MoveMode.Dead) hidden = true;
            if (hidden) continue;
            snaps.Add(new PlayerSnap { Id = p.Id, Pos = p.Move.Pos, Yaw = p.Yaw, Pitch = p.Pitch,
                Mode = p.Move.Mode, Flags = Flags(p), Held = p.Held?.DefId ?? 0, Mods = p.Held?.Mods,
                LookYaw = p.LastInput.LookYaw, LookPitch = p.LastInput.LookPitch,
                Hp = (byte)Math.Clamp((int)(p.Move.Mode == MoveMode.Downed ? p.DownedHp : p.Health), 0, 255) });
        }
        _replayFrames.Add((Tick, snaps.ToArray()));
        const uint keep = 20u * 12;            // the last 240 ticks
        int drop = 0;
        while (drop < _replayFrames.Count && Tick - _replayFrames[drop].tick > keep) drop++;
        if (drop > 0) _replayFrames.RemoveRange(0, drop);
        drop = 0;
        while (drop < _replayEvents.Count && Tick - _replayEvents[drop].tick > keep) drop++;
        if (drop > 0) _replayEvents.RemoveRange(0, drop);
    }

    void ReplayNote(GameEvent e)
    {
        // only from the plane on, and after the round only while the replay is still due
        if (_phase is not (MatchPhase.Plane or MatchPhase.Playing or MatchPhase.Ended)) return;
        if (_phase == MatchPhase.Ended && !_replayDue) return;
        // Only these event kinds are kept for the replay.
        if (e.Kind is EvKind.Impact or EvKind.Shot or EvKind.Flash or EvKind.Airstrike or EvKind.Explosion) _replayEvents.Add((Tick, e));
    }

    void ReplayKill(ServerPlayer v, ServerPlayer? killer, ushort weapon, bool headshot, string how)
    {
        if (v.Npc) return;
        // a death with no killer shortly after a credited kill keeps the credited one
        if (killer == null && _lastKill is { } lk && lk.killerId != 0 && Tick - lk.tick < 30) return;
        _lastKill = (Tick, killer?.Id ?? 0, v.Id, weapon, headshot, killer?.Name ?? "", v.Name, how ?? "");
    }

    void ReplayMatchEnded()
    {
        _replayDue = true; _replayEndTick = Tick;
    }

    // the replay goes out 47 ticks after the round has ended
    void ReplayAfterEnd()
    {
        if (!_replayDue) return;
        // Recording goes on after the end, so the replay also holds what followed the kill.
        ReplayRecord();
        // Until 47 ticks have passed, frames keep being added.
        if (Tick - _replayEndTick < 47) return;
        _replayDue = false;
        KillReplay? rp = BuildKillReplay();
        _w.Reset();
        // The bool flag lets clients tell an empty replay from a real one.
        _w.Put((byte)Msg.KillReplay); _w.Put(rp != null); rp?.Write(_w);
        Broadcast(_w, DeliveryMethod.ReliableOrdered);
        DemoBroadcast(_w);
        Log.Game(rp != null ? $"final kill replay sent: {rp.Seconds:F1} s, {rp.Tracks.Count} players, {rp.Events.Count} events, {_w.Length} bytes" : "no final kill to replay");
        _replayFrames.Clear(); _replayEvents.Clear();
    }

    KillReplay? BuildKillReplay()
    {
        // The kill must fall within 90 ticks of the round's end, or nothing is replayed.
        if (_lastKill == null || _replayEndTick - _lastKill.Value.tick > 90) return null;
        var (tick, killerId, victimId, weapon, headshot, killer, victim, how) = _lastKill.Value;
        var rp = KillReplay.Build(_replayFrames, _replayEvents, tick, killerId, victimId);
        if (rp == null) return null;
        rp.Weapon = weapon; rp.Headshot = headshot; rp.KillerName = killer; rp.VictimName = victim; rp.How = how;
        return rp;
    }

    /// <summary>The final kill replay as it would be built now, without sending it.</summary>
    public KillReplay? PeekKillReplay() => BuildKillReplay();

    /// <summary>Whether a player is still on the loading screen, and so still under load protection.</summary>
    bool StillLoading(ServerPlayer p)
    {
        if (!p.Connected || p.Bot || p.Npc || !p.InMatch || p.WorldLoaded) return false;
        PlayerGuard g = Guard(p);
        // counted from the match start or from when they connected, whichever is later
        return !g.PlayedWhileLoading && Time - Math.Max(_matchStart, g.ConnectedAt) <= Math.Max(LoadProtectSeconds, _planeLen / MathF.Max(1f, Cfg.PlaneSpeed) + 30f);
    }

    /// <summary>Counts the active commands an unloaded player sends; enough of them ends their load protection.</summary>
    void NoteLoadActivity(ServerPlayer p)
    {
        if (p.WorldLoaded || p.Bot || !p.InMatch || p.Inputs.Count == 0 || !p.Connected) return;
        PlayerGuard g = Guard(p);
        if (g.PlayedWhileLoading) return;
        for (int i = 0; i < p.Inputs.Count; i++)
        {
            InputCmd ic = p.Inputs.ElementAt(i);
            // Seq filtering counts each input once, even when it arrives again.
            if (ic.Seq <= g.LoadSeenSeq) continue;
            g.LoadSeenSeq = ic.Seq;
            // Only inputs with movement or a button count as activity.
            if (ic.MoveX != 0 || ic.MoveZ != 0 || ic.Buttons != 0) g.LoadActiveInputs++;
        }
        if (g.LoadActiveInputs >= LoadPlayInputs)
        {
            g.PlayedWhileLoading = true;
            Log.Warn($"{p.Name} (#{p.Id}) is playing without having loaded the world: no more load protection");
        }
    }

    // Whether the wait for a player still loading is waived: their token, or their non-local address, failed to load recently.
    bool LoadWaitWaived(ServerPlayer p) => Failed(p.TokenHash) || (!IsLocal(p.Address) && Failed(p.Address));

    // A key that failed to load in the last round or the one before.
    bool Failed(string key) => _loadFailed.TryGetValue(key, out int r) && _loadRound - r <= 1;

    /// <summary>
    /// The failure is stored with the current round and the counter then moves on. Stored as 5, the
    /// counter becomes 6 and Failed holds; at 7 it lapses.
    /// </summary>
    void MarkLoadFailures()
    {
        foreach (ServerPlayer p in Players.Values)
            if (p.Connected && !p.Bot && !p.WorldLoaded)
            {
                _loadFailed[p.TokenHash] = _loadRound;
                if (!IsLocal(p.Address)) _loadFailed[p.Address] = _loadRound;
            }
        _loadRound++;
        // don't let this grow for ever
        if (_loadFailed.Count > 2048)
            foreach (string k in _loadFailed.Where(kv => _loadRound - kv.Value > 1).Select(kv => kv.Key).ToList()) _loadFailed.Remove(k);
    }

    void TickLateLoaders(bool planeDone)
    {
        // Once the drop is done, a loader still in plane mode with no plane to ride is set down near the end of the flight.
        foreach (ServerPlayer p in Players.Values)
        {
            // Players who are done loading lose their zone record.
            if (!StillLoading(p)) { _lateZone.Remove(p.Id); continue; }
            if (p.Move.Mode == MoveMode.InPlane && p.Ride == null && planeDone)
                LateDrop(p, new Vector2(_planeEnd.X, _planeEnd.Z), except: -1);
        }

        // Once a second, a loader on their feet in a zone that has since closed is set down again in the nearest one still open.
        if (Time < _nextLateCheck) return;
        _nextLateCheck = Time + 1;
        foreach (ServerPlayer p in Players.Values)
        {
            if (!StillLoading(p) || !_lateZone.TryGetValue(p.Id, out int zone)) continue;
            if (p.Move.Mode is not MoveMode.Walk) continue;   // only those standing on the ground
            // Zone -1, a centre drop, is never re-dropped. The closed zone is passed as except.
            if (zone >= 0 && zone < _safeState.Length && _safeState[zone] != 0) LateDrop(p, new Vector2(p.Move.Pos.X, p.Move.Pos.Z), zone);
        }
    }

    /// <summary>Parachutes a player still on the loading screen into the nearest safe zone that is still open, or near the
    /// zone's centre when none is.</summary>
    void LateDrop(ServerPlayer p, Vector2 from, int except)
    {
        SafeZone? z = null;
        float best = float.MaxValue;
        foreach (SafeZone c in Map.SafeZones)
        {
            if (c.Index == except) continue;
            // A zone index beyond _safeState counts as open.
            if (c.Index < _safeState.Length && _safeState[c.Index] != 0) continue;
            float d = Vector2.Distance(from, new Vector2(c.Pos.X, c.Pos.Z));
            if (d < best) { best = d; z = c; }
        }
        Vector2 c2;
        if (z != null) { c2 = new Vector2(z.Pos.X, z.Pos.Z); _lateZone[p.Id] = z.Index; }
        else { c2 = _zone.State.CurCenter; _lateZone[p.Id] = -1; }
        float ang = _rng.Next() * MathF.PI * 2;
        // Example: radius 40 gives 10 m, while radius 100 is capped at 15 m. With no open zone the
        // drop is 20 m from the centre.
        float reach = z != null ? MathF.Min(15f, z.Radius * 0.25f) : 20f;
        var sp = new Vector2(c2.X + MathF.Cos(ang) * reach, c2.Y + MathF.Sin(ang) * reach);
        // The drop height is taken from the ground or the water, whichever is higher.
        float y = MathF.Max(Map.Height(sp.X, sp.Y), Map.WaterLevel(sp.X, sp.Y));
        p.Move.Mode = MoveMode.Parachute;
        p.Move.Pos = new Vector3(sp.X, y + 140f, sp.Y);
        p.Move.Vel = Vector3.Zero;
        p.Move.ChuteCut = false; p.Move.ChuteT = 1f; p.Move.AirPeakY = p.Move.Pos.Y;
        p.Move.Grounded = false;
        p.Ride = null;
        Log.Game($"{p.Name} is still loading: parachuted into the {(z != null ? z.Name : "zone")}");
    }
    // =============================================================== listing

    public int QueryPort => Cfg.QueryPort > 0 ? Cfg.QueryPort : Cfg.Port + 1;

    // UDP query port: answers pings with the status JSON.
    void StartListing()
    {
        try
        {
            // A bad bind address or a busy port throws here. It is caught below, and only the
            // listing is lost.
            _query = new UdpClient(new IPEndPoint(IPAddress.Parse(Cfg.BindAddress), QueryPort));
            // The loop runs unawaited.
            _ = QueryLoop();
            Log.Info($"query port {QueryPort} (UDP)" + (Cfg.Public ? $" | public: listed at {Cfg.MasterUrl}" : " | not public (server.json \"public\": true lists it)"));
        }
        catch (Exception ex) { Log.Warn($"query port {QueryPort}: {ex.Message} (the server list can't ping this server)"); }
    }

    string StatusJson()
    {
        string state = _phase switch { MatchPhase.Lobby => "Lobby", MatchPhase.Countdown => "Starting", MatchPhase.Plane => "In match (plane)", MatchPhase.Playing => "In match", _ => "Round over" };
        // Bots count in both players and bots. Only humans with a peer count as players, and NPCs
        // never do.
        return JsonSerializer.Serialize(new { name = Cfg.ServerName, description = Cfg.Description, port = Cfg.Port, query = QueryPort,
            protocol = 42, mode = Modes.Name(_mode), map = _mapName, mapSize = Map?.Size ?? 0,
            players = Players.Values.Count(p => (p.Peer != null || p.Bot) && !p.Npc),
            bots = Players.Values.Count(p => p.Bot),
            max = Cfg.MaxPlayers, state,
            alive = Players.Values.Count(p => p.Alive && !p.Npc), needPassword = !string.IsNullOrEmpty(Cfg.Password),
            plugins = _plugins?.All.Select(p => p.Name).ToArray() ?? Array.Empty<string>() });
    }
}
