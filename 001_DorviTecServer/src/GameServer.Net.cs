using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using LiteNetLib;
using LiteNetLib.Utils;
using DorviTec.Map;
using DorviTec.Net;
using DorviTec.Physics;
using DorviTec.Items;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.IO;

namespace DorviTec.Server
{
    public sealed partial class GameServer : INetEventListener
    {
        /// <summary>
        /// Count one disobedience; after enough of them the player is kicked.
        /// </summary>
        private void Strike(ServerPlayer p, string why)
        {
            p.Strikes++;
            Log.Warn($"{p.Name} (#{p.Id}) {why} (strike {p.Strikes})");
            if (p.Strikes >= 20) Kick(p, "Too many invalid requests");
        }

        /// <summary>
        /// Disconnect a player with a reason.
        /// </summary>
        public void Kick(ServerPlayer p, string reason)
        {
            if (p.Peer != null) p.Peer.Disconnect(Reason(reason));
        }

        // == game flow ==========================================================

        /// <summary>
        /// Send one chunk of the map, collision or population data to one player, starting at an offset.
        ///
        /// The chunks are 32 KB and go reliable but unordered on a channel picked by the offset; the client
        /// places each one by the offset it carries.
        /// </summary>
        private void SendMapChunk(ServerPlayer p, long off)
        {
            // The three data sets form one offset space: map file, then collision bytes, then
            // population bytes. With a map of 100000 bytes, 5000 collision and 2000 population
            // bytes, a = 100000, b = 105000 and c = 107000.
            long a = _mapLen, b = a + _colBytes.Length, c = b + _popBytes.Length;
            // Offsets outside that space are ignored, with no reply.
            if (off < 0 || off >= c) return;

            // A chunk never crosses into the next data set: stop is the end of the set that off
            // falls in. With a = 100000, off = 98304 gives len = min(32768, 1696) = 1696.
            long stop = off < a ? a : off < b ? b : c;
            int len = (int)Math.Min(32768, stop - off);
            _w.Reset();
            _w.Put((byte)101);
            _w.Put(off);
            _w.Put(len);
            if (off < a)
            {
                // Only the map part is read from the file; the buffer is made on first use and
                // reused for every chunk after.
                _chunkBuf ??= new byte[32768];
                int n = _mapFile?.Read(off, _chunkBuf.AsSpan(0, len)) ?? 0;
                // A short or failed read sends nothing at all for this offset.
                if (n != len) { Log.Warn($"map file read failed at {off} ({n} of {len} bytes)"); return; }
                _w.Put(_chunkBuf, 0, len);
            }
            else if (off < b) _w.Put(_colBytes, (int)(off - a), len);
            else              _w.Put(_popBytes, (int)(off - b), len);
            // The channel comes from the chunk index, off / 32768; an offset that is not a
            // multiple of 32768 still gets the index of the chunk it starts in.
            p.Peer.Send(_w, NetChannels.MapChannel(off / 32768), DeliveryMethod.ReliableUnordered);
        }

        /// <summary>
        /// Called after the map was loaded on the client.
        /// </summary>
        private void OnReady(ServerPlayer p)
        {
            // A repeated ready is ignored, so the join steps below run once per load.
            if (p.MapReady) return;
            p.MapReady = true;
            // The player's known set is emptied so that everything around them is sent again from
            // scratch.
            p.Known.Clear();
            p.NextAoi = 0;
            p.InvSentVersion = -1;             // the client's bag starts out empty and fills from zero
            // Bots and players already in the match are not moved to the lobby.
            if (InLobby && !p.Bot && !p.InMatch) PlaceInLobby(p);
            TrainingJoin(p);
            SendMatch(p);
            SendRoster(p);
            SendRules(p);
            if (_zone != null) SendZone(p);
            SendTraversal(p);
            SendLooks(p);
            SendSkins(p);
            SendTattoos(p);
            SendFelledTrees(p);
            SendDigsTo(p);
            MissionJoin(p);
            MissionVideoJoin(p);
            Log.Info($"{p.Name} (#{p.Id}) loaded the map");
        }

        // == broadcast ==========================================================

        /// <summary>
        /// Send to one player, once their map is loaded.
        /// </summary>
        public void SendTo(ServerPlayer p, NetDataWriter w, DeliveryMethod d = DeliveryMethod.ReliableOrdered)
        {
            // A player who is disconnected or still loading gets nothing, and no error is
            // reported.
            if (p.Connected && p.MapReady) p.Peer.Send(w, d);
        }

        /// <summary>
        /// Send to every player whose map is loaded.
        /// </summary>
        public void Broadcast(NetDataWriter w, DeliveryMethod d = DeliveryMethod.ReliableOrdered)
        {
            foreach (var p in Players.Values) SendTo(p, w, d);
        }

        /// <summary>
        /// Events the client may drop ride the cheap channel, not the ordered one shots and shouts use.
        /// A footstep left behind is funny; a shot left behind is a player who died for nothing.
        /// </summary>
        private static bool CosmeticEvent(EvKind k) => k is EvKind.Step or EvKind.Impact or EvKind.Tree or EvKind.Hmg;

        /// <summary>
        /// Dispatch one event to a single client.
        /// </summary>
        public void Event(ServerPlayer to, GameEvent e)
        {
            // _w is one shared writer that every message resets, so a message must be sent before
            // the next one is built.
            _w.Reset(); e.Write(_w);
            SendTo(to, _w, CosmeticEvent(e.Kind) ? DeliveryMethod.Unreliable : DeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// Send an event to every loaded player, or only to those within range of a point; it is recorded for
        /// the replay and the demo as well.
        /// </summary>
        public void EventAll(GameEvent e, Vector3? near = null, float range = 0f, ServerPlayer except = null,
                             ServerPlayer always = null)
        {
            // The replay and the demo get the event before the per-player filter, so they hold it
            // whoever received it.
            ReplayNote(e);
            DemoEvent(e, near, range);
            _w.Reset(); e.Write(_w);
            var how = CosmeticEvent(e.Kind) ? DeliveryMethod.Unreliable : DeliveryMethod.ReliableOrdered;
            foreach (var p in Players.Values)
            {
                // except wins over always when both name the same player.
                if (p == except || !p.MapReady) continue;
                //  measured from where the player sees the world from, not from their body
                if (p != always && near.HasValue && range > 0 && Vector3.DistanceSquared(ViewPos(p), near.Value) > range * range) continue;
                SendTo(p, _w, how);
            }
        }

        /// <summary>
        /// One line of text shown to a single player.
        /// </summary>
        public void Notice(ServerPlayer p, string text)
        {
            // Unlike SendTo, this does not wait for the map to load, and it has its own writer, so
            // _w is left untouched.
            if (p.Peer == null) return;
            var w = new NetDataWriter();
            w.Put((byte)114);
            w.Put(text);
            p.Peer.Send(w, LiteNetLib.DeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// Dispatch a server announcement event.
        /// </summary>
        public void Announce(string text)
        {
            EventAll(new GameEvent { Kind = EvKind.Announcement, Text = text }); 
            Log.Game(text);
        }

        /// <summary>
        /// Where the game world is as far as this connection is concerned: a watcher is at their subject, a plane
        /// passenger at the plane.
        /// </summary>
        public Vector3 ViewPos(ServerPlayer p)
        {
            // Order of precedence: watched subject, station view, spectated player, vehicle, then
            // the body.
            var watched = Watched(p); if (watched != null) return watched.Move.Pos;
            if (StationViewPos(p) is Vector3 station) return station;

            var m = p.Move.Mode;
            if ((m == MoveMode.Dead || m == MoveMode.Spectate) && Players.TryGetValue(p.Spectating, out var sub))
                return sub.Move.Pos;             // a subject who has since left does not strand the watcher in the middle of nowhere
            // In vehicle mode without a ride, the view is the plane.
            if (p.Move.Mode == MoveMode.InPlane) return p.Ride?.Obj.Pos ?? PlanePos();
            return p.Move.Pos;
        }

        // == the demo ===========================================================

        /// <summary>
        /// A demo starts with the match, with everything as it was when it began: what moved or changed after is in
        /// the stream after it, so starting one that did not begin here says nothing.
        /// </summary>
        private void DemoStart()
        {
            // Any earlier demo is dropped even when demos are now off or this is training.
            _demo = null;
            _demoDirty.Clear();
            _demoKills.Clear();
            _demoHeadshots.Clear();
            if (!Cfg.Demos || Training) return;     // the practice room is not recorded
            _demo = new DemoWriter(Tick);
            _demoStarted = Time;
            _demoStartedAt = DateTime.UtcNow;
            // Empty baselines mean the first DemoState always writes roster, looks and zone.
            _demoRoster = _demoZone = _demoLooks = Array.Empty<byte>();   // nobody's baseline from an earlier match
            _demoMatchTick = 0;
            //  the traversal data first
            try { _w.Reset(); _w.Put((byte)35); Trav.Write(_w); _demo.Raw(Tick, _w); }
            catch (Exception e) { Log.Warn("demo: traversal not recorded: " + e.Message); }
            // Spawns go out in a fixed order, by Order and then Id, so the same world gives the
            // same records.
            foreach (var e in _entities.Values.OrderBy(Order).ThenBy(e => e.Id)) _demo.Spawn(Tick, e.Net);
            DemoDigs();   // the worn ground before the state
            DemoState(force: true);
        }

        /// <summary>
        /// Only the written part of the writer is compared, not its whole buffer.
        /// </summary>
        private static bool SameBytes(byte[] was, NetDataWriter w)
            => was.Length == w.Length && was.AsSpan().SequenceEqual(w.Data.AsSpan(0, w.Length));

        /// <summary>
        /// The rest of the world description, recorded whenever it changes and not every tick: the zone moves and
        /// the roster and the looks do not, and writing them 20 times a second to buy "you can look up during a
        /// demo" would be a demo file made of that and little else.
        /// </summary>
        private void DemoState(bool force)
        {
            WriteRoster(null);
            // WriteRoster leaves the roster message in _w. The copy is kept because _w is reused
            // right after.
            if (force || !SameBytes(_demoRoster, _w)) { _demo.Raw(Tick, _w); _demoRoster = _w.CopyData(); }
            _w.Reset(); _w.Put((byte)130);
            _w.Put((ushort)Players.Count); foreach (var p in Players.Values) WriteLook(p);
            if (force || !SameBytes(_demoLooks, _w)) { _demo.Raw(Tick, _w); _demoLooks = _w.CopyData(); }
            if (_zone != null)
            {
                _w.Reset(); _w.PutZone(WireZone());
                if (force || !SameBytes(_demoZone, _w)) { _demo.Raw(Tick, _w); _demoZone = _w.CopyData(); }
            }
            // Match info goes out on every phase change and at least every 60 ticks even when
            // nothing changed.
            if (force || _phase != _demoPhase || Tick - _demoMatchTick >= 60)
            {
                _w.Reset(); BuildMatchInfo().Write(_w); _demo.Raw(Tick, _w);
                _demoPhase = _phase; _demoMatchTick = Tick;
            }
        }

        /// <summary>
        /// Records the entities that changed, on every second tick the players and objects, and on every 15th tick
        /// the rest of the state. A recording that grows too big is dropped.
        /// </summary>
        private void DemoTick()
        {
            if (_demo == null) return;
            // Once dropped, the demo stays null for the rest of the match, so DemoAfterEnd then
            // finishes nothing.
            if (_demo.RawBytes > DemoMaxRawBytes)
            {
                Log.Warn($"demo: this match has run past {400} MB of recording - the demo is dropped");
                _demo = null;
                _demoDirty.Clear();
                return;
            }
            if (_demoDirty.Count > 0)
            {
                // Entities destroyed since they were marked are skipped; DemoDestroyed also takes
                // them out of the set.
                foreach (var e in _demoDirty) if (_entities.ContainsKey(e.Id)) _demo.Update(Tick, e.Net);
                _demoDirty.Clear();
            }
            if (Tick % 2 == 0)
            {
                var ps = _demoPlayers; ps.Clear();
                foreach (var p in Players.Values)
                {
                    // Skipped players are simply absent from that frame.
                    if (p.Vanish || !p.InMatch || HiddenDead(p) || p.Move.Mode is MoveMode.Spectate or MoveMode.InPlane) continue;
                    ps.Add(new PlayerSnap
                    {
                        Id = p.Id, Pos = p.Move.Pos, Yaw = p.Yaw, Pitch = p.Pitch,
                        Mode = p.Move.Mode, Flags = Flags(p), Held = p.Held?.DefId ?? 0, Mods = p.Held?.Mods,
                        LookYaw = p.LastInput.LookYaw, LookPitch = p.LastInput.LookPitch,
                        //  a downed player shows their downed health
                        Hp = (byte)Math.Clamp((int)MathF.Ceiling(p.Move.Mode == MoveMode.Downed ? p.DownedHp : p.Health), 0, 255)
                    });
                }
                _demo.Frame(Tick, ps);
                var os = _demoObjects; os.Clear();
                foreach (var o in _objects) os.Add(o.Vehicle != null ? VehicleSnap(o.Vehicle)
                    : o.Kind is 5 ? TurretSnap(o)
                    : new ObjSnap { Id = o.Id, Def = o.Def, Kind = o.Dud ? (byte)7 : o.Kind, Pos = o.Pos });
                _demo.Objects(Tick, os);
            }
            if (Tick % 15 == 0) DemoState(force: false);
        }

        private void DemoSpawned(SEntity e) => _demo?.Spawn(Tick, e.Net);
        private void DemoUpdated(SEntity e) { if (_demo != null) _demoDirty.Add(e); }
        private void DemoDestroyed(SEntity e, byte fx) { if (_demo == null) return; _demoDirty.Remove(e); _demo.Destroy(Tick, e.Id, fx); }
        private void DemoEvent(GameEvent e, Vector3? near, float range)
            => _demo?.Event(Tick, e, near.HasValue ? MathF.Max(range, 1f) : 0f);
        private void DemoBroadcast(NetDataWriter w) => _demo?.Raw(Tick, w);

        /// <summary>
        /// Note a kill for the demo's header, and count headshots per killer.
        /// </summary>
        private void DemoKilled(ServerPlayer v, ServerPlayer killer, ushort weapon, bool headshot, string how)
        {
            // NPC deaths are not noted.
            if (_demo == null || v.Npc) return;
            _demoKills.Add(new DemoKill
            {
                T = (float)(Time - _demoStarted), Killer = killer?.Id ?? 0, Victim = v.Id,
                Weapon = ItemDefs.Get(weapon)?.Short ?? "", How = how ?? "", Headshot = headshot,
                Distance = killer != null ? Vector3.Distance(killer.Move.Pos, v.Move.Pos) : 0f
            });
            // A headshot counts only when there is a killer.
            if (headshot && killer != null) _demoHeadshots[killer.Id] = _demoHeadshots.GetValueOrDefault(killer.Id) + 1;
        }

        /// <summary>
        /// Finish the demo once a round has closed: write its header with the players and kills, name the file,
        /// then save, announce and upload it.
        /// </summary>
        private void DemoAfterEnd()
        {
            // Characters other than letters, digits, '-' and '_' become '_', and the result is cut
            // to 40 characters; null gives an empty string.
            string Clean(string k)
            {
                var b = new System.Text.StringBuilder();
                foreach (var ch in k ?? "") b.Append(char.IsLetterOrDigit(ch) || ch is '-' or '_' ? ch : '_');
                return b.Length <= 40 ? b.ToString() : b.ToString(0, 40);
            }
            if (_demo == null) return;
            // Until 4 seconds have passed since the phase began, this returns early and the
            // recording goes on, so it runs again on later calls.
            DemoTick();                  // the file's last frame is the match's last state, not 15 ticks before it
            //  a few seconds of the end screen go into it too
            if (Time - _phaseStart < 4) return;
            // The writer is detached before Finish, so a throw cannot leave it to be finished
            // twice.
            var d = _demo; _demo = null; _demoDirty.Clear();    // one writer per match, even if something threw

            try
            {
                var info = new DemoHeader
                {
                    Server = Cfg.ServerName, Map = _mapName, Mode = Modes.Name(_mode),
                    Started = _demoStartedAt.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                    Duration = (float)(Time - _demoStarted), WinnerTeam = _winnerTeam,
                    MapHash = _mapHash, MapBytes = _mapLen, ColHash = _colHash ?? "", ColBytes = _colBytes?.Length ?? 0,
                    PopHash = _popHash ?? "", PopBytes = _popBytes?.Length ?? 0,
                    ForestDensity = _forestDensity,
                    Kills = _demoKills.ToList(),
                };
                // Players with no placement (0) sort last; ties go to the one with more kills.
                foreach (var p in Players.Values.Where(p => p.InMatch && !p.Npc && !p.Vanish)
                             .OrderBy(p => p.Placement == 0 ? 999 : p.Placement).ThenByDescending(p => p.Kills))
                    info.Players.Add(new DemoPlayerStat { Id = p.Id, Name = p.Name, Bot = p.Bot,
                        // already hashed: lets a browser of demos find a player's matches again
                        Key = p.Bot ? "" : (p.TokenHash ?? ""),
                        Team = p.Team, Placement = p.Placement, Kills = p.Kills, Assists = p.Assists,
                        Headshots = _demoHeadshots.GetValueOrDefault(p.Id), Damage = p.DamageDealt, Survived = (float)p.Survived,
                        Won = _winnerTeam >= 0 && p.Team == _winnerTeam });
                var bytes = d.Finish(info);
                LastDemo = bytes;
                LastDemoSeconds = info.Duration;
                // The file name uses local time, while the header's start time is UTC.
                LastDemoName = $"{DateTime.Now:yyyyMMdd_HHmmss}_{Clean(_mapName)}_{Modes.Name(_mode).ToLowerInvariant()}{".rrdemo"}";
                Log.Game($"demo: {LastDemoName}, {bytes.Length / 1024.0:F0} KB for {info.Duration / 60f:F1} min " +
                         $"({d.Records} records, {d.RawBytes / 1024.0:F0} KB before compression, {bytes.Length * 8.0 / Math.Max(1, info.Duration) / 1000:F1} kbit/s)");
                DemoSave(bytes);
                DemoAnnounce();
                DemoUpload(bytes);
            }
            catch (Exception e) { Log.Warn("demo: not written: " + e.Message); }
        }

        /// <summary>
        /// Write the last demo under logs/demos and keep only the newest <c>DemoKeep</c> of them: a server that runs for months otherwise fills its disk with them.
        /// </summary>
        private void DemoSave(byte[] file)
        {
            // With DemoKeep at 0 or less, nothing is written to disk, but the announce and the
            // upload still happen.
            if (Cfg.DemoKeep <= 0) return;
            try
            {
                var dir = PathIn(Path.Combine(Cfg.LogDir, "demos"));
                Directory.CreateDirectory(dir);
                File.WriteAllBytes(Path.Combine(dir, LastDemoName), file);
                // Every .rrdemo file in the folder counts, newest first; all but the newest
                // DemoKeep are deleted.
                foreach (var old in new DirectoryInfo(dir).GetFiles("*.rrdemo").OrderByDescending(f => f.LastWriteTimeUtc).Skip(Cfg.DemoKeep))
                    old.Delete();
            }
            catch (Exception e) { Log.Warn("demo: not saved: " + e.Message); }
        }

        /// <summary>
        /// Tell every player that a demo of the last match is ready: its name, its size and its length in seconds.
        /// </summary>
        private void DemoAnnounce()
        {
            if (LastDemo == null) return;
            _w.Reset(); _w.Put((byte)120);
            _w.Put(LastDemoName); _w.Put(LastDemo.Length); _w.Put(LastDemoSeconds);
            Broadcast(_w);
        }

        /// <summary>
        /// One piece of the last demo, from an offset, of at most 32 KB. The offset it was asked for is echoed back, and the total length with it.
        /// </summary>
        private void OnDemoGet(ServerPlayer p, int offset)
        {
            // Bad or past-the-end offsets are ignored with no reply, and offset == length yields
            // nothing, so a client stops at the total it was sent.
            if (LastDemo == null || offset < 0 || offset >= LastDemo.Length || !p.Connected) return;
            // A demo of 70000 bytes is served at offsets 0, 32768 and 65536 as 32768, 32768 and
            // 4464 bytes.
            int n = Math.Min(32768, LastDemo.Length - offset);
            _w.Reset(); _w.Put((byte)121);
            _w.Put(offset); _w.Put(LastDemo.Length);
            _w.Put(LastDemo, offset, n);
            p.Peer.Send(_w, DeliveryMethod.ReliableOrdered);
        }

        /// <summary>Upload the demo to the master server in the background, when this is a public server that allows it.</summary>
        private void DemoUpload(byte[] file)
        {
            if (!Cfg.Public || !Cfg.DemoUpload || string.IsNullOrWhiteSpace(Cfg.MasterUrl)) return;
            string url;
            // The relative name replaces the last path segment of MasterUrl unless that URL ends
            // in '/'. A URL that cannot be parsed means no upload.
            try { var u = new Uri(Cfg.MasterUrl); url = new Uri(u, "demo_upload.php").ToString(); }
            catch { return; }
            // Name and port are captured now, so a later change to LastDemoName does not alter
            // this upload.
            var name = LastDemoName;
            var port = Cfg.Port;
            Task.Run(async () =>
            {
                try
                {
                    using var content = new ByteArrayContent(file);
                    content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                    var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
                    req.Headers.TryAddWithoutValidation("X-RR-Port", port.ToString());
                    req.Headers.TryAddWithoutValidation("X-RR-Name", name);
                    using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
                    var res = await http.SendAsync(req);
                    var body = await res.Content.ReadAsStringAsync();
                    if (res.IsSuccessStatusCode) Log.Info($"demo: sent to {url} ({file.Length / 1024} KB)");
                    else Log.Warn($"demo: {url} answered {(int)res.StatusCode} {(body.Length > 120 ? body[..120] : body)}");
                }
                catch (Exception e) { Log.Warn("demo: upload failed: " + e.Message); }
            });
        }

        // == hammering the ground ==============================================

        /// <summary>
        /// A hit report on worn ground. The ground itself belongs to the map and is safe to change for
        /// everyone: which blocks move is decided here, never by a client.
        /// </summary>
        private void DigHit(ServerPlayer p, Vector3 point)
        {
            if (!Cfg.Digging || !MatchRunning || p.Npc) return;
            var gridx = Map.Dig;
            // At the deepest level a hit does nothing, not even count.
            if (gridx.CellLevel(point.X, point.Z) >= gridx.MaxLevel) return;      // already at the deepest level

            var cell = gridx.CellCentre(point.X, point.Z);
            var cc   = Map.HeightCellOf(point.X, point.Z);
            // cx goes in the high 32 bits and cz in the low 32. Casting cz to uint keeps a
            // negative cz from filling the high half.
            long key = ((long)cc.cx << 32) | (uint)cc.cz;
            var why  = DigRules.Blocks(Map, World, cell.X, cell.Y);
            if (why != null)
            {
                //  a message only after a few refused swings in a row, not after one
                var refused = _digHits.GetValueOrDefault(key);
                // Refused hits stop adding up after DigForget seconds without one.
                if (Time - refused.at > DigForget) refused.hits = 0;
                refused.hits++;
                refused.at = Time;
                _digHits[key] = refused;
                // Bots never get the message, and a player gets it at most once per 8 seconds. The
                // default of -100 lets a player who was never told get it at once.
                if (refused.hits >= 3 && !p.Bot && Time - _digDenied.GetValueOrDefault(p.Id, -100) > 8)
                {
                    _digDenied[p.Id] = Time;
                    refused.hits = 0;              // and the count starts over: the message is not one per failed swing either
                    _digHits[key] = refused;
                    Notice(p, "The ground can't be dug here (" + why + ").");
                }
                return;
            }

            var now = _digHits.GetValueOrDefault(key);
            if (Time - now.at > DigForget) now.hits = 0;   // a long enough break really is a break
            now.hits++;
            now.at = Time;
            // A DigHits setting below 1 is treated as 1.
            if (now.hits < Math.Max(1, Cfg.DigHits)) { _digHits[key] = now; return; }

            // The counter is removed once the cell is dug, so the next level takes the full count
            // again.
            _digHits.Remove(key);
            DigAt(cell.X, cell.Y);
        }

        /// <summary>
        /// A rocket or a barrel: every land cell within reach of it, where this is not blocked.
        /// </summary>
        private void DigBlast(Vector3 pos, float radius)
        {
            if (!Cfg.Digging || !MatchRunning || radius < 2f) return;
            //  only a blast at the surface digs: not one in the air above it or below it
            var surface = Map.Height(pos.X, pos.Z);
            // The blast digs only between 1.2 m above and 1.5 m below the ground under it.
            if (pos.Y - surface > 1.2f || pos.Y < surface - 1.5f) return;
            float size = Map.HeightCell;
            // Radius 5 gives a reach of 2 m, and radius 10 is capped at 2.5 m.
            float reach = MathF.Min(radius * 0.4f, 2.5f);       // the ground is not harmed at the outer edge of an explosion's shockwave
            var cells = new HashSet<long>();
            // The 0.01 leeway keeps the last step from being lost to float error in the sum.
            for (float x = -reach; x <= reach + 0.01f; x += size)
                for (float z = -reach; z <= reach + 0.01f; z += size)
                {
                    if (x * x + z * z > reach * reach + 0.01f) continue;       // a round crater, not a square one
                    var c = Map.HeightCellOf(pos.X + x, pos.Z + z);
                    // Several sample points can fall in the same height cell; the set makes each
                    // cell dig once per blast.
                    if (!cells.Add(((long)c.cx << 32) | (uint)c.cz)) continue;
                    var centre = Map.Dig.CellCentre(pos.X + x, pos.Z + z);
                    if (DigRules.Blocks(Map, World, centre.X, centre.Y) != null) continue;
                    DigAt(centre.X, centre.Y);
                }
        }

        /// <summary>
        /// One cell goes down one step, for everyone; the changed cells are sent to all players.
        ///
        /// It is also when whatever lay on it settles: drops near it are moved to the new ground.
        /// </summary>
        private bool DigAt(float x, float z)
        {
            var changed = new List<(int cell, byte level)>();
            // When the grid refuses the dig, nothing is sent and no effect plays.
            if (!Map.Dig.Dig(x, z, changed)) return false;
            SendDigs(null, changed, false);
            // The height is read after the dig, so drops settle onto the new ground.
            var gone = new Vector3(x, Map.Height(x, z), z);
            SettleDropsNear(gone, Map.HeightCell * 2 + 1f);
            EventAll(new GameEvent { Kind = EvKind.Impact, Pos = gone, Dir = Vector3.UnitY, Flags = 4, Def = 0, Value = 2f }, gone, 80f);
            return true;
        }

        /// <summary>
        /// The changed cells, in batches of 400: each cell is five bytes, and a worn map is more than one datagram.
        /// An empty list still goes out: on connect it is what tells the client the grid's geometry.
        /// </summary>
        private void SendDigs(ServerPlayer to, List<(int cell, byte level)> list, bool reset)
        {
            // The loop runs at least once, so an empty list still sends one message. 900 entries
            // go as 400, 400 and 100.
            for (int from = 0; from == 0 || from < list.Count; from += 400)
            {
                var w = DigMessage(list, from, reset);
                // A message to one player is not recorded in the demo.
                if (to != null) { if (to.Connected) to.Peer.Send(w, DeliveryMethod.ReliableOrdered); continue; }

                foreach (var p in Players.Values)
                    if (p.Connected && p.MapReady) p.Peer.Send(w, DeliveryMethod.ReliableOrdered);
                //  recorded too, so a replay shows the ground as it was at that moment
                DemoBroadcast(w);
            }
        }

        /// <summary>The message for entries from..from+400. The geometry rides the batch the reset opens.</summary>
        private NetDataWriter DigMessage(List<(int cell, byte level)> list, int from, bool reset)
        {
            var w = new NetDataWriter();
            // A from past the end gives a count of 0, not a negative one.
            int n = Math.Max(0, Math.Min(400, list.Count - from));
            bool withGeometry = reset && from == 0;      //  only the first batch carries the geometry
            w.Put((byte)123);
            w.Put(withGeometry);
            if (withGeometry) { w.Put(Map.Dig.LevelDepth); w.Put((byte)Map.Dig.MaxLevel); }
            w.Put((ushort)n);
            for (int k = 0; k < n; k++) { w.Put(list[from + k].cell); w.Put(list[from + k].level); }
            if (withGeometry) w.Put(Map.Dig.PrefabDistance);
            return w;
        }

        /// <summary>
        /// The geometry as set at startup and through rcon. When only the distance from big things changed, what has been worn so far stays and is sent again with it.
        /// </summary>
        private void DigSettings()
        {
            if (Map?.Heights == null) return;
            float prefabsBefore = Map.Dig.PrefabDistance;
            Map.Dig.PrefabDistance = Cfg.DigPrefabDistance;
            // When Configure reports a change, the hit counters are cleared and an empty reset
            // carries the new geometry to everyone.
            if (!Map.Dig.Configure(Cfg.DigLevelDepth, Cfg.DigMaxLevels))
            {
                // The distance is compared exactly; any change at all resends every dent with it.
                if (prefabsBefore != Map.Dig.PrefabDistance)
                {
                    Log.Info($"digging: {Map.Dig.PrefabDistance:0.##} m from big things");
                    SendDigs(null, Map.Dig.All.ToList(), reset: true);
                }
                return;
            }
            _digHits.Clear();
            Log.Info($"digging: {Map.Dig.LevelDepth:0.##} m a level, {Map.Dig.MaxLevel} level(s) at most, {Map.Dig.PrefabDistance:0.##} m from big things");
            SendDigs(null, new List<(int, byte)>(), reset: true);
        }

        /// <summary>
        /// Every dent the match has had so far, as replay-file records, before the states around it.
        /// </summary>
        private void DemoDigs()
        {
            if (_demo == null || Map?.Heights == null) return;
            var list = Map.Dig.All.ToList();
            for (int from = 0; from == 0 || from < list.Count; from += 400)
                _demo.Raw(Tick, DigMessage(list, from, reset: true));  //  the first one carries the geometry
        }

        /// <summary>A player whose map just loaded gets every dent so far.</summary>
        private void SendDigsTo(ServerPlayer p) => SendDigs(p, Map.Dig.All.ToList(), reset: true);

        /// <summary>A new match starts from flat ground.</summary>
        private void ResetDigs()
        {
            _digHits.Clear();
            _digDenied.Clear();
            if (Map?.Heights == null) return;                      // there is no terrain in a test map
            // The reset goes out only when there were dents; DigSettings may send one of its own
            // after it.
            if (Map.Dig.Count > 0)
            {
                Map.Dig.Clear();
                SendDigs(null, new List<(int, byte)>(), reset: true);
            }
            DigSettings();
        }

        /// <summary>
        /// One entity per doorway on the map's prefabs, so clients are told about the doors and can open and close them.
        /// </summary>
        private void SpawnMapDoors()
        {
            _doorUsed.Clear();
            _locks.Clear();
            var doors = _prefabCol?.Doors;
            if (doors == null || doors.Count == 0) return;
            for (int i = 0; i < doors.Count; i++)
            {
                var d = doors[i];
                var pos = d.Center;
                // The sum is not finite when any part is NaN or infinite, so one test covers all
                // three.
                if (!float.IsFinite(pos.X + pos.Y + pos.Z)) continue;           // the door with a corrupted instance placement
                // Yaw comes from the door's local +Z after its transform; Atan2(x, z) gives 0 when
                // it points along +Z.
                var f = Vector3.TransformNormal(Vector3.UnitZ, d.Xf);
                AddEntity(new NetEntity
                {
                    Kind = EntKind.MapDoor, Pos = pos, Yaw = MathF.Atan2(f.X, f.Z),
                    Ref = (uint)i, State = 0,
                    Name = d.Name,
                }, null);
            }
            // The count includes doors skipped for a bad position.
            Log.Info($"monument doors: {doors.Count} (F opens / closes them), {_prefabCol.Ladders.Count} ladders");
        }
    }
}
