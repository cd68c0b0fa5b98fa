using System.Numerics;
using System.Text.Json.Nodes;
using LiteNetLib;
using DorviTec.Items;
using DorviTec.Map;
using DorviTec.Net;
using DorviTec.Physics;
using DorviTec.Vehicles;

namespace DorviTec.Server;

public sealed partial class GameServer : INetEventListener
{
    /// <summary>One clause of a mission: a group ("all" / "any" of clauses, "not") or one test.</summary>
    private bool MissionTest(JsonNode? c)
    {
        if (c is not JsonObject o) return false;
        // An empty "all" list is true and an empty "any" list is false, as LINQ's All and Any give
        // on empty input.
        if (o["all"] is JsonArray allOf) return allOf.All(MissionTest);
        if (o["any"] is JsonArray anyOf) return anyOf.Any(MissionTest);
        if (o["not"] != null) return !MissionTest(o["not"]);
        // These tests are tried first, in this order; the first non-null result decides the
        // clause, and null passes it on to the keys below.
        if (MissionTestUnderground(o) is { } rd) return rd;
        if (MissionTestUplinks(o) is { } rc) return rc;
        if (MissionTestVehicles(o) is { } ra) return ra;
        if (MissionTestExcavators(o) is { } rb) return rb;
        if (o["timer"] is JsonValue t) return Time - _mStageAt >= (double)t!;
        if (o["all_dead"] != null)
        {
            var all = MissionPlayers().ToList();
            // With no mission players at all this is false, because All alone would be true on an
            // empty list.
            return all.Count > 0 && all.All(p => !p.Alive);
        }
        if (o["dead"] is JsonValue dd) // the whole wave of a spawner is dead
        {
            // This counts only once the spawner has been seen, has no respawn left and spawned at
            // least one NPC, so an empty or refilling wave never counts.
            return _mThings.TryGetValue((string)dd!, out var th) && th.Seen
                && th.Respawn == null && th.Npcs.Count > 0 && th.Npcs.All(n => !n.Alive);
        }
        if (o["destroyed"] is JsonValue dst)
        {
            if (!_mThings.TryGetValue((string)dst!, out var th) || !th.Seen) return false;
            // The Bradley and the patrol helicopter are tracked by their own fields rather than by
            // an entity.
            if (th.Kind is "bradley") return _bradley == null;
            if (th.Kind is "patrol_heli") return _heli == null;
            // A thing without an entity never counts as destroyed.
            return th.Entity != null && !_entities.ContainsKey(th.Entity.Id);
        }
        if (o["have"] is JsonValue have) // someone has at least "count" of this item
        {
            var def = ItemDefs.Get((string)have!);
            if (def == null) return false;
            int need = MissionNumber(o["count"], 1);
            var alive = MissionPlayers().Where(p => p.Alive).ToList();
            // Any "who" other than "all", including none, compares the team's total with "count".
            if ((string?)o["who"] != "all")
            {
                // Dropped items of this kind count, too.
                int total = alive.Sum(p => p.Inv.Count(def.Id)) + _objects.Count(ob => ob.Kind == 0 && ob.Def == def.Id);
                return total >= need;
            }
            // With "who": "all", each living player must hold the count alone, and at least one
            // must be alive.
            return alive.Count > 0 && alive.All(p => p.Inv.Count(def.Id) >= need);
        }
        if (o["bought"] is JsonValue bought) // a mission asked for at the vending machine
            return _mBought.Contains(((string)bought!).ToLowerInvariant());
        if (o["ship"] is JsonValue sh) // a cargo ship arrived at a place
        {
            if (!_mThings.TryGetValue((string)sh!, out var th) || th.Ship == null || o["at"] == null) return false;
            // docked at the monument's port
            if ((bool?)o["dock"] == true && o["at"] is JsonObject da && da["monument"] is JsonValue dmn
                && dmn.TryGetValue(out string? dmon))
            {
                float dmr = (float?)o["radius"] ?? 30f;
                return FindMonuments(VarText(dmon)).Any(mm => CargoAtDock(th.Ship, mm.Pos, mm.Radius, dmr));
            }
            float mr = (float?)o["radius"] ?? PlaceRadius(o["at"]);
            // The radius is measured on the ground, from a point on the deck or from the ship's position.
            var anchor = CargoShipData.ToWorld(th.Ship.State.Pos, th.Ship.State.Yaw, new System.Numerics.Vector3(0, 0, -82.1f));
            var spots = new List<System.Numerics.Vector3>();
            // A bare monument name matches every monument found with that name.
            if (o["at"] is JsonObject a && a["offset"] == null && a["point"] == null
                && a["monument"] is JsonValue am && am.TryGetValue(out string? amon))
                spots.AddRange(FindMonuments(VarText(amon)).Select(f => f.Pos));
            else if (PlaceOf(o["at"], random: false) is { } sp1)
                spots.Add(sp1);
            foreach (var s in spots)
                if (MathX.Dist2D(anchor, s) <= mr || MathX.Dist2D(th.Ship.State.Pos, s) <= mr)
                    return true;
            return false;
        }
        if (o["thrown"] is JsonValue thrown) // an item was thrown; optionally where
        {
            var def = ItemDefs.Get((string)thrown!);
            if (def == null) return false;
            System.Numerics.Vector3? at = null; float r = 0;
            if (o["at"] != null)
            {
                // An "at" that resolves to no place fails the clause instead of meaning anywhere.
                if (PlaceOf(o["at"], random: false) is not { } p) return false;
                at = p; r = (float?)o["radius"] ?? PlaceRadius(o["at"]);
            }
            foreach (var (item, pos, _) in _mThrown)
                if (item == def.Id && (at == null || MathX.Dist2D(pos, at.Value) <= r)) return true;
            return false;
        }
        if (o["near"] != null) // someone is at the place ("who": "all" = everyone)
        {
            if (PlaceOf(o["near"], random: false) is not { } at) return false;
            float r = (float?)o["radius"] ?? 20;
            var alive = MissionPlayers().Where(p => p.Alive).ToList();
            // This uses 3D distance, so height counts here, unlike the 2D distances used for ships
            // and throws.
            return (string?)o["who"] == "all"
                ? alive.Count > 0 && alive.All(p => Vector3.Distance(p.Move.Pos, at) <= r)
                : alive.Any(p => Vector3.Distance(p.Move.Pos, at) <= r);
        }
        if (o["started"] is JsonValue st) // the locked crate was unlocked (the countdown is running)
        {
            // A negative CrateStarted means the countdown has not started.
            return _mThings.TryGetValue((string)st!, out var th) && th.CrateStarted >= 0;
        }
        if (o["opened"] is JsonValue op) // the locked crate came open
        {
            return _mThings.TryGetValue((string)op!, out var th) && th.CrateOpened;
        }
        if (o["landed"] is JsonValue ld) // the CH-47 came down
        {
            return _mThings.TryGetValue((string)ld!, out var th) && th.Heli is { } f && f.Landed;
        }
        if (o["aboard"] is JsonValue bd) // the Chinook is down and the players are in it
        {
            if (!_mThings.TryGetValue((string)bd!, out var th) || th.Heli is not { } f0 || !f0.Landed) return false;
            bool any = (string?)o["who"] == "any";
            // Each player gives whether the Chinook waits for them and whether they ride it; bots
            // never count as riding.
            return MissionRules.Ch47Leaves(
                MissionPlayers().Select(p => (
                    MissionRules.Ch47WaitsFor(p.Alive, p.Move.Mode == MoveMode.Downed, p.Bot, p.Connected),
                    ReferenceEquals(p.Ride, f0) && !p.Bot)),
                any);
        }
        // An unrecognised clause is false.
        return false;
    }

    /// <summary>E at the locked crate: it starts its countdown; E while that runs: says how
    /// long is left.</summary>
    private bool MissionCrateUse(ServerPlayer p, SEntity e)
    {
        foreach (var th in _mThings.Values)
        {
            // Crates that are already open or have no countdown keep their normal use.
            if (!ReferenceEquals(th.Entity, e) || th.CrateOpened || th.CrateSeconds <= 0) continue;
            if (th.CrateStarted < 0)
            {
                th.CrateStarted = Time; _mDirty = true;
                Announce($"{p.Name} started the locked crate: it opens in {th.CrateSeconds:F0} seconds.");
            }
            else
                Notice(p, $"The crate is unlocking: {Math.Max(0, th.CrateSeconds - (Time - th.CrateStarted)):F0} s left.");
            // Returns true so the use goes no further, whether the countdown started or was only
            // reported.
            return true;
        }
        return false;
    }

    /// <summary>Whether this entity ignores the damage: a mission thing taken only by
    /// explosives outside an explosion, or a monument barricade.</summary>
    private bool MissionShrugsOff(SEntity e)
    {
        if (_mThings.Count > 0)
        {
            // A mission thing decides on its own even if it is also a barricade; explosive-only
            // things take damage only while an explosion is applied.
            foreach (var th in _mThings.Values) if (ReferenceEquals(th.Entity, e))
                return th.ExplosiveOnly && !_inExplosion;
        }
        // Monument barricades take no damage through this path.
        return _blockerIds.Contains(e.Id);
    }

    /// <summary>Places a barricade at every crate-room doorway spot the map has (MonumentBlockers).</summary>
    private void SpawnMonumentBlockers()
    {
        _blockerIds.Clear();
        foreach (var sp in MonumentBlockers.Find(this.Map))
            AddMonumentBlocker(sp);
        if (_blockerIds.Count > 0)
            Log.Info($"monument barricades: {_blockerIds.Count} (in front of the oil rigs' crate rooms; a mission's explosives break them)");
    }

    /// <summary>One barricade placed at a rig's crate-room doorway.</summary>
    private SEntity? AddMonumentBlocker(MonumentBlockers.Spot sp)
    {
        var def = ItemDefs.Get("barricade.concrete");
        if (def?.Deploy == null) return null;
        var e = AddEntity(new NetEntity
        {
            Kind = EntKind.Deployable, Def = def.Id, Pos = sp.Pos, Yaw = sp.Yaw,
            Team = -2, State = 2, Health = def.Deploy.Health, MaxHealth = def.Deploy.Health,
        });
        _blockerIds.Add(e.Id);
        return e;
    }

    /// <summary>The barricade standing within 1.5 m of a point; if there is none but a doorway
    /// spot is there, a barricade is placed at it again.</summary>
    private SEntity? MonumentBarricadeAt(Vector3 at)
    {
        foreach (uint id in _blockerIds)
            if (_entities.TryGetValue(id, out var e) && Vector3.DistanceSquared(e.Net.Pos, at) < 1.5f * 1.5f)
                return e;
        // When no barricade stands at a doorway spot, one is placed there again, so a broken
        // barricade comes back when asked for.
        foreach (var spot in MonumentBlockers.Find(this.Map))
            if (Vector3.DistanceSquared(spot.Pos, at) < 1.5f * 1.5f)
                return AddMonumentBlocker(spot);
        return null;
    }

    /// <summary>Opens the doors within "radius" of "at".</summary>
    private void MissionOpenDoors(JsonObject o)
    {
        if (PlaceOf(o["at"], random: false) is not { } p) { Log.Warn($"mission {_missionId}: open: no place"); return; }
        float r = (float?)o["radius"] ?? 6f;
        int n = 0;
        // The matching doors are copied to a list first, because the loop changes their state.
        foreach (var e in _entities.Values.Where(e => e.Kind == EntKind.MapDoor
                 && Vector3.DistanceSquared(e.Net.Pos, p) <= r * r).ToList())
            if (e.Net.State != 1 && !IsElevatorDoor(e)) // 1: open
            { e.Net.State = 1; _doorUsed[e.Id] = Time;
                // Colliders are refreshed so the opened door stops blocking movement.
                EntityColliders.Refresh(e.Net, World, Buildings); MarkUpdated(e); n++; }
        Log.Game($"mission {_missionId}: {n} doors opened");
    }

    /// <summary>E at a CH-47: boards a landed mission Chinook. Returns false if the object is
    /// no Chinook flight, so another object keeps its own use.</summary>
    private bool MissionBoard(ServerPlayer p, uint objId)
    {
        Ch47Flight? f = null;
        foreach (var x in _ch47s) if (x.Obj.Id == objId) { f = x; break; }
        if (f == null) return false;
        // Returns true so the use stops here even when this Chinook cannot be boarded.
        if (!f.Mission || !f.Land) return true; // on its way: a raid bird takes nobody
        if (!f.Landed) { Notice(p, "The Chinook has not landed yet."); return true; }
        if (ReferenceEquals(p.Ride, f)) return true;
        if (!MissionRules.Ch47InReach(p.Move.Pos, f.Obj.Pos))
        { Notice(p, "Too far from the Chinook."); return true; }
        if (p.Looting != null) StopLooting(p);
        // The boarding spot is kept so that leaving puts the player back there.
        _mBoardedFrom[p.Id] = p.Move.Pos;
        p.Ride = f;
        if (!f.Riders.Contains(p)) f.Riders.Add(p);
        p.Move = new MoveState { Mode = MoveMode.InPlane, Pos = f.Obj.Pos + new Vector3(0, 1.5f, 0) };
        // Any reload, use or revive in progress is cancelled on boarding.
        p.ReloadEnd = p.UseEnd = -1; p.ReviveTarget = 0;
        Announce($"{p.Name} is aboard the Chinook.");
        _mDirty = true; _mCheckAt = 0;
        return true;
    }

    /// <summary>Get off a landed mission Chinook: back to where you boarded from.</summary>
    private void MissionLeave(ServerPlayer p)
    {
        var f = p.Ride;
        // Leaving is refused once the match has a result or is no longer being played.
        if (f == null || !f.Mission || !f.Landed || _mResult != 0 || _phase != MatchPhase.Playing) return;
        p.Ride = null;
        f.Riders.Remove(p);
        Vector3 at = _mBoardedFrom.Remove(p.Id, out var was) ? was : f.LandAt + new Vector3(4, 0.3f, 0);
        // The player starts airborne 0.1 above the spot, with AirPeakY set to that height.
        p.Move = new MoveState { Mode = MoveMode.Walk, Pos = at + new Vector3(0, 0.1f, 0), Grounded = false, AirPeakY = at.Y + 0.1f };
        _mDirty = true;
    }

    /// <summary>In a PVE server: picks the next match's mission once per lobby, announces a
    /// freshly converted video and sends the video to the joiners asking for it.</summary>
    private void TickMissionVideo()
    {
        if (!Pve) return;
        if (InLobby)
        {
            // A mission is picked once per lobby; the flag resets when the lobby ends, so the next
            // lobby picks again.
            if (!_mPicked) { _mPicked = true; MissionPreview(); }
        }
        else _mPicked = false;
        if (_mvConverted)
        {
            _mvConverted = false;
            // A converted video arrives after the pick: announce it again.
            if (_mNextId != null || _mission != null) MissionVideoAnnounce(_mission ?? _mvMissionJson);
        }
        if (_mvSending.Count > 0) PumpMissionVideo();
    }

    /// <summary>The next match's mission, picked at random among those the configuration and
    /// the map allow, and its video announced to everyone.</summary>
    private void MissionPreview()
    {
        try
        {
            var all = LoadMissions();
            // Warns once, then again only after missions have appeared and gone.
            if (all.Count == 0 && !_mNoneWarned)
            {
                _mNoneWarned = true;
                Log.Warn($"missions: no mission files in {MissionsDir}: a PVE match cannot start until one is put there (docs/MISSIONS.md; the game's own missions are hosted from the game)");
            }
            else if (all.Count > 0) _mNoneWarned = false;
            var missions = all.Where(m =>
                (string.IsNullOrEmpty(Cfg.Mission) || string.Equals((string)m["id"], Cfg.Mission, StringComparison.OrdinalIgnoreCase))
                && MissionCanRun(m)).ToList();
            // With nothing to pick, clients get the empty announcement.
            if (missions.Count == 0) { _mNextId = null; _mvMissionJson = null; MissionVideoAnnounce(null); return; }
            var pick = missions[(int)(_rng.Next() * missions.Count) % missions.Count];
            _mNextId = (string)pick["id"]!;
            _mvMissionJson = pick;
            MissionVideoAnnounce(pick);
        }
        catch (Exception e) { Log.Warn("mission video: " + e.Message); }
    }

    /// <summary>The mission MissionPreview picked, if it is among those that can run; the
    /// pick is used up either way.</summary>
    private JsonObject? MissionPrePicked(List<JsonObject> can)
    {
        var pick = _mNextId == null
            ? null
            : can.FirstOrDefault(x => string.Equals((string?)x["id"], _mNextId, StringComparison.OrdinalIgnoreCase));
        // The pick is cleared even when it is not in the list, so a stale pick is never reused.
        _mNextId = null;
        return pick;
    }

    /// <summary>A match starting: its mission's video is announced unless it already is.</summary>
    private void MissionVideoStarted(JsonObject? m)
    {
        if (m == null) return;
        if (_mv == null || !string.Equals(_mv.Mission, (string)m["id"], StringComparison.OrdinalIgnoreCase))
            MissionVideoAnnounce(m);
    }

    /// <param name="m">The picked mission's definition (from the files), or null for none.</param>
    private void MissionVideoAnnounce(JsonObject? m)
    {
        var v = m == null
            ? null
            : ResolveMissionVideo(m);
        // The same file as the one already announced: keep it, and the sends in progress.
        if (v != null && _mv != null && v.Hash == _mv.Hash && v.Path == _mv.Path) v = _mv;
        else { _mv = v; _mvSending.Clear(); }
        if (v != null) Log.Info($"mission video: {v.Mission} -> {v.Name} ({v.Bytes / 1024} KB, {v.Hash[..12]})");
        foreach (var p in Players.Values)
            if (p.Connected && p.MapReady && !p.Bot) SendMissionVideoInfo(p);
    }

    private void MissionVideoJoin(ServerPlayer p)
    {
        if (Pve && !p.Bot) SendMissionVideoInfo(p);
    }

    private void SendMissionVideoInfo(ServerPlayer p)
    {
        if (!p.Connected || p.Peer == null) return;
        var w = new LiteNetLib.Utils.NetDataWriter();
        w.Put((byte)Msg.MissionVideo);
        // Empty strings and a size of 0 mean there is no video.
        w.Put(_mv?.Mission ?? "");
        w.Put(_mv?.Name ?? "");
        w.Put(_mv?.Bytes ?? 0);
        w.Put(_mv?.Hash ?? "");
        p.Peer.Send(w, LiteNetLib.DeliveryMethod.ReliableOrdered);
    }

    /// <summary>A client asking the intro video's contents from an offset.</summary>
    private void OnMissionVideoGet(ServerPlayer p, string hash, int offset)
    {
        // Requests for another hash, offsets outside the file and requests from bots are dropped.
        if (_mv == null || hash != _mv.Hash || offset < 0 || offset >= _mv.Bytes || p.Bot) return;
        // The file is read once and then shared by every client's send.
        try { _mv.Data ??= File.ReadAllBytes(_mv.Path); }
        catch (Exception e) { Log.Warn($"mission video {_mv.Path}: {e.Message}"); return; }
        // The size is compared with the size recorded when the video was announced.
        if (_mv.Data.Length != _mv.Bytes) // the file changed under the server: announce it again
        {
            Log.Warn($"mission video {_mv.Path} changed on disk: announced again");
            _mv = null;
            MissionVideoAnnounce(_mission ?? _mvMissionJson);
            return;
        }
        // A player has at most one send; a new request restarts it from the given offset.
        _mvSending[p.Id] = offset;
    }

    /// <summary>Sends the waiting joiners the next pieces of the intro video, within the
    /// upload rate and while their reliable queue is short.</summary>
    private void PumpMissionVideo()
    {
        float rate = MapUploadRate;
        if (rate < 0 || _mv?.Data == null) return;
        // A rate of 0 means no limit and a negative rate stops all sending. The budget is shared
        // by all players in one call, and is never below 32768, so at least one whole chunk goes
        // out. For example, a rate of 8000 gives 8000 × 125 / 30 ≈ 33333 bytes.
        long budget = rate > 0 ? Math.Max(32768L, (long)(rate * 125d * (1f / 30f))) : long.MaxValue;
        // The keys are copied so entries can be removed or updated inside the loop.
        foreach (ushort id in _mvSending.Keys.ToList())
        {
            if (!Players.TryGetValue(id, out var p) || !p.Connected || p.Peer == null)
            {
                _mvSending.Remove(id);
                continue;
            }
            int at = _mvSending[id];
            // More pieces are added only while the peer's reliable queue on channel 0 holds fewer
            // than 48 packets, in pieces of at most 32768 bytes.
            while (at < _mv.Bytes && budget > 0 && p.Peer.GetPacketsCountInReliableQueue(0, true) < 48)
            {
                int n = Math.Min(32768, _mv.Bytes - at);
                var w = new LiteNetLib.Utils.NetDataWriter();
                w.Put((byte)Msg.MissionVideoChunk);
                w.Put(at);
                w.Put(_mv.Bytes);
                w.Put(_mv.Data, at, n);
                p.Peer.Send(w, LiteNetLib.DeliveryMethod.ReliableOrdered);
                at += n; budget -= n;
            }
            if (at >= _mv.Bytes)
            {
                _mvSending.Remove(id);
                Log.Info($"mission video {_mv.Name} sent to {p.Name}");
            }
            else _mvSending[id] = at;
        }
    }

    /// <summary>The intro video file a mission names, as Ogg Theora: converted with ffmpeg when
    /// the mission has another format. A missing, unknown, too large or non-Ogg file gives no
    /// video, with a warning said once per text (WarnVideo).</summary>
    private MissionVideoFile? ResolveMissionVideo(JsonObject m)
    {
        string id = (string?)m["id"] ?? "", dir = (string?)m["_dir"] ?? MissionsDir;
        var iv = m["intro"] as JsonValue;
        string? name = iv != null && iv.TryGetValue(out string? given) ? given?.Trim() : null;
        bool named = !string.IsNullOrEmpty(name);
        if (named)
        {
            // Only a bare file name in the mission's folder is accepted.
            if (name != Path.GetFileName(name) || name!.Contains("..") || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            { WarnVideo($"mission {id}: \"intro\": \"{name}\" must be a bare file name in the mission's folder ({dir}): no video"); return null; }
        }
        // Else <id>_intro.ogv, or <id>_intro in a form that can be converted, in the mission's folder.
        else if ((name = (new[] { ".ogv" }.Concat(VideoSources)).Select(x => id + "_intro" + x).FirstOrDefault(f => File.Exists(Path.Combine(dir, f)))) == null)
            return null;
        string path = Path.Combine(dir, name);
        string ext = Path.GetExtension(name).ToLowerInvariant();
        if (ext != ".ogv")
        {
            if (!VideoSources.Contains(ext))
            { WarnVideo($"mission {id}: the intro video {name} is not a video the server knows (.ogv, or {string.Join(" ", VideoSources)} to convert): no video"); return null; }
            string ogv = Path.ChangeExtension(path, ".ogv");
            bool srcOk = File.Exists(path), haveOgv = File.Exists(ogv);
            if (!srcOk && !haveOgv) { WarnVideo($"mission {id}: the intro video {path} is missing: no video"); return null; }
            // The video is converted when there is no .ogv yet or the .ogv is older than the
            // source.
            if (srcOk && (!haveOgv || File.GetLastWriteTimeUtc(ogv) < File.GetLastWriteTimeUtc(path)))
            {
                var ff = FindFfmpeg();
                if (ff == null)
                {
                    if (haveOgv)
                        WarnVideo($"mission {id}: {name} is newer than {Path.GetFileName(ogv)} and there is no ffmpeg to convert it again: the old .ogv is used");
                    else
                    { WarnVideo($"mission {id}: {name} needs converting to Ogg Theora and there is no ffmpeg (put it in {PathIn(Path.Combine("tools", "ffmpeg"))} or on the PATH), or put {Path.GetFileName(ogv)} beside it: no video"); return null; }
                }
                else
                {
                    ConvertVideo(ff, path, ogv, id);
                    if (!haveOgv) return null; // no .ogv yet: nothing to announce until the conversion is done
                }
            }
            // From here on the .ogv is used, even an older one while a new conversion runs.
            path = ogv;
            name = Path.GetFileName(ogv);
        }
        if (!File.Exists(path)) { WarnVideo($"mission {id}: the intro video {path} is missing: no video"); return null; }
        try
        {
            var fi = new FileInfo(path);
            // Empty files and files over 64 MiB (67,108,864 bytes) are rejected, which also keeps
            // the length within the int used below.
            if (fi.Length <= 0 || fi.Length > MaxMissionVideoBytes)
            { WarnVideo($"mission {id}: the intro video {name} is {fi.Length / 1048576} MB, more than the 64 MB a video may be: no video"); return null; }
            using (var fs = File.OpenRead(path))
            {
                var magic = new byte[4];
                // Every Ogg page starts with the capture pattern "OggS".
                if (fs.Read(magic, 0, 4) != 4 || magic[0] != 'O' || magic[1] != 'g' || magic[2] != 'g' || magic[3] != 'S')
                { WarnVideo($"mission {id}: {name} is not an Ogg Theora video (.ogv): no video"); return null; }
            }
            // The hash is kept per file until its length or time of writing changes.
            string hash;
            // Hashes are cached by path and reused only while the length and the write time stay
            // the same.
            if (_mvHashes.TryGetValue(path, out var h) && h.Length == fi.Length && h.Modified == fi.LastWriteTimeUtc)
                hash = h.Hash;
            else
            {
                using var hf = File.OpenRead(path);
                hash = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(hf)).ToLowerInvariant();
                _mvHashes[path] = (fi.Length, fi.LastWriteTimeUtc, hash);
            }
            return new MissionVideoFile { Mission = id, Name = name, Path = path, Hash = hash, Bytes = (int)fi.Length };
        }
        catch (Exception e) { WarnVideo($"mission {id}: the intro video {name}: {e.Message}: no video"); return null; }
    }

    /// <summary>
    /// Each distinct text is logged once, so the same problem in another mission or file is still
    /// reported.
    /// </summary>
    private void WarnVideo(string text) { if (_mvWarned.Add(text)) Log.Warn(text); }
}
