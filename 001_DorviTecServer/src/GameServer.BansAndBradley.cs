/*
 * Keeps the map's prefab collision baked, runs the owner-deployed auto-turrets, holds the ban list
 * and drives the one armoured patrol vehicle. The bake check runs the game build headless and
 * waits for it, then judges success by the sidecar, not the exit code. Turrets enter _turrets
 * through TurretPlaced and are swept, targeted and fired by TickAutoTurrets. Bans sit in _bans
 * with notes in _banNotes, plus a _sharedBans set that a background download replaces whole; every
 * local change is written back by SaveBans. The vehicle lives in _bradley: SpawnBradley and
 * AdminBradley place it through PlaceBradley, TickBradley moves and aims it each tick, and
 * RemoveBradley clears its collider and object.
 */
using LiteNetLib;
using LiteNetLib.Utils;
using System.Numerics;
using DorviTec.Net;
using DorviTec.Items;
using DorviTec.Zone;
using DorviTec.Map;
using DorviTec.Combat;
using DorviTec.Physics;
using DorviTec.Vehicles;

namespace DorviTec.Server;

/// <summary>
/// The multiplayer game server: authoritative 30 Hz simulation, LiteNetLib (UDP) transport.
/// </summary>
public sealed partial class GameServer : INetEventListener
{
    /// <summary>
    /// Bakes the prefab colliders with the game build, run headless, when the map's collider sidecar
    /// is missing or old, or its pop file is not current. ROYALE_BAKER names the game executable
    /// (otherwise one is looked for in the server's folder and above it); ROYALE_BAKER_PATH, when set,
    /// is passed on as --path.
    /// </summary>
    static void AutoBakeIfNeeded(string mapPath)
    {
        // Any exception is logged as a warning, so a failed bake never stops the server from going
        // on with the map.
        try
        {
            string sidecar = PrefabColliders.SidecarOf(mapPath);
            // The bake is skipped only when the sidecar is current and there is no stale pop file;
            // a pop file that exists but is not current forces a bake even when the sidecar is
            // fine.
            if (PrefabColliders.IsCurrent(sidecar)
                && !(File.Exists(mapPath + ".pop") && !PopulationFile.IsCurrent(mapPath + ".pop")))
                return; // up to date, and no pop that a previous bake had declined to rewrite

            // ROYALE_BAKER is used only when it is set and names an existing file; otherwise the
            // search below runs.
            string? exe = Environment.GetEnvironmentVariable("ROYALE_BAKER");
            if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe))
            {
                exe = null;
                // Walks from the server's folder up through each parent to the root, trying both
                // executable names in each folder; break leaves only the inner loop, and the for
                // condition exe == null stops the walk at the first match.
                for (DirectoryInfo? up = new DirectoryInfo(AppContext.BaseDirectory);
                     up != null && exe == null; up = up.Parent)
                    foreach (string name in new[] { "DorviTec.exe", "DorviTec.console.exe" })
                        if (File.Exists(Path.Combine(up.FullName, name)))
                        { exe = Path.Combine(up.FullName, name); break; }
            }
            // With no executable the map goes on with whatever sidecar it has.
            if (exe == null) { Log.Warn(Path.GetFileName(sidecar) + " is missing or old and no game build was found to bake it (set ROYALE_BAKER to DorviTec.exe)"); return; }

            // Arguments go in ArgumentList, so each one, such as a map path with spaces, is passed
            // as a single argument.
            var start = new System.Diagnostics.ProcessStartInfo(exe) { UseShellExecute = false };
            start.ArgumentList.Add("--headless");
            string? project = Environment.GetEnvironmentVariable("ROYALE_BAKER_PATH");
            if (!string.IsNullOrWhiteSpace(project)) { start.ArgumentList.Add("--path"); start.ArgumentList.Add(project); }
            // --bake and the map path come after the bare --, apart from --headless and --path
            // before it.
            start.ArgumentList.Add("--");
            // The path is made absolute so the child does not resolve it against its own working
            // folder.
            start.ArgumentList.Add("--bake"); start.ArgumentList.Add(Path.GetFullPath(mapPath));

            Log.Info("baking the map's prefab collision with " + exe + " (first time only for this map)...");
            using System.Diagnostics.Process? p = System.Diagnostics.Process.Start(start);
            // Process.Start can return null; there is then nothing to wait for or report.
            if (p == null) return;
            // Waits at most 30 minutes (30 * 60 * 1000 ms); on timeout Kill(true) ends the process
            // and its child processes.
            if (!p.WaitForExit(30 * 60 * 1000)) { p.Kill(true); Log.Warn("collision bake timed out"); return; }
            Log.Info(PrefabColliders.IsCurrent(sidecar) ? "collision bake done" : $"collision bake failed (exit {p.ExitCode}; is Rust installed?)");
        }
        catch (Exception e) { Log.Warn("collision bake failed: " + e.Message); }
    }

    /// <summary>
    /// Puts a newly deployed turret on the list that TickAutoTurrets walks and gives it its
    /// starting ammunition.
    /// </summary>
    void TurretPlaced(SEntity e)
    {
        e.Ammo = 60; // the belt that comes with turrets this build deploys
        _turrets.Add(e.Id);
    }

    void TickAutoTurrets()
    {
        if (_turrets.Count == 0) return;
        // Every turret fires with rifle.semiauto's weapon data; if that item or its weapon is
        // missing, no turret fires this tick.
        ItemDef? gun = ItemDefs.Get("rifle.semiauto");
        WeaponDef? w = gun?.Weapon;
        if (w == null) return;
        // Walks backwards so RemoveAt(i) does not skip the entry after a removed one.
        for (int i = _turrets.Count - 1; i >= 0; i--)
        {
            uint id = _turrets[i];
            // A turret whose entity is gone or no longer an auto-turret is dropped, and its
            // sighting forgotten.
            if (!_entities.TryGetValue(id, out var e) || ItemDefs.Get(e.Net.Def)?.Deploy?.Kind != DeployKind.AutoTurret)
            { _turretSaw.Remove(id); _turrets.RemoveAt(i); continue; }
            if (e.Ammo <= 0) continue; // dry, carries on until somebody loads it

            Vector3 eye = AutoTurretRules.Muzzle(e.Net.Pos);
            // bestD starts at 30, so only players nearer than 30 m count, and each accepted one
            // shrinks the limit, leaving the nearest visible target.
            ServerPlayer? who = null; float bestD = 30f;
            foreach (ServerPlayer p in Players.Values)
            {
                // Dead players, the turret's own team and its owner are never targets.
                if (!p.Alive || p.Team == e.Net.Team || p.Id == e.Owner) continue;
                if (p.Move.Mode is not MoveMode.Walk) continue; // on foot only
                float d = Vector3.Distance(p.Move.Pos, e.Net.Pos);
                if (d >= bestD || ProtectingSafeZone(p.Move.Pos) != null) continue;
                // Line of sight is taken to chest height: 0.7 above the feet when crouched, 1.1
                // when standing.
                if (!World.LineOfSight(eye, p.Move.Pos + new Vector3(0, p.Move.Crouched ? 0.7f : 1.1f, 0), e.Id)) continue;
                bestD = d; who = p;
            }

            // Losing every target clears the sighting, so a returning player goes through the
            // warm-up again.
            if (who == null) { _turretSaw.Remove(e.Id); continue; }
            // A new or changed target records (player id, time) and pushes NextFire at least 0.8 s
            // ahead; Math.Max keeps a later NextFire already set.
            if (!_turretSaw.TryGetValue(e.Id, out var seen) || seen.Item1 != who.Id)
            { _turretSaw[e.Id] = (who.Id, Time); e.NextFire = Math.Max(e.NextFire, Time + 0.8f); continue; } // it has been looking at them for less than a second
            // Once the warm-up has passed, each shot uses one round and the next waits 0.39 s (0.4
            // - 0.01).
            if (Time < e.NextFire) continue;
            e.NextFire = Time + 0.4f - 0.01;
            e.Ammo--;

            // Leads the target by its velocity times an estimated flight time of distance over
            // projectile speed, with speed floored at 1; at 20 m and 100 m/s the lead is 0.2 s, so
            // a player running 5 m/s is aimed 1 m ahead.
            var aim = Vector3.Normalize(who.Move.Pos + new Vector3(0, who.Move.Crouched ? 0.7f : 1.1f, 0)
                    + who.Move.Vel * (bestD / MathF.Max(1, w.ProjectileSpeed)) - eye);
            // One seed goes into the broadcast Shot event and into Spread.Apply and
            // Ballistics.Speed, so the event and the simulated projectile share it.
            uint fseed = (uint)_rng.NextU64();
            EventAll(new GameEvent { Kind = EvKind.Shot, A = 0, Def = gun!.Id, Pos = eye, Dir = aim, Seed = fseed, Value = 3f }, eye, 900f, null, null);
            // The owner is credited only while present in Players (GetValueOrDefault gives null
            // otherwise); the projectile expires 3 s after firing.
            _projectiles.Add(new Projectile
            {
                Pos = eye, Vel = Spread.Apply(aim, 3f, fseed, 0, null) * Ballistics.Speed(w, fseed, 0),
                Owner = Players.GetValueOrDefault(e.Owner), Weapon = gun!.Id, IgnoreEntity = e.Id,
                Damage = w.Damage, HeadMul = w.HeadMul, DamageTypes = w.DamageTypes, Bones = w.Bones,
                Drag = w.Drag, GravityMul = w.GravityMul, Life = Time + 3, W = w,
            });
        }
    }

    /// <summary>
    /// True when the token hash, the address or any hardware id is in either the local or the
    /// shared set; an empty hw array leaves only the first two checks.
    /// </summary>
    bool Banned(string tokenHash, string addr, string[] hw)
    {
        var shared = _sharedBans; // a reference only ever swaps whole, so taking it once is safe
        if (_bans.Contains(tokenHash) || _bans.Contains(addr) || shared.Contains(tokenHash) || shared.Contains(addr))
            return true;
        foreach (string h in hw) if (_bans.Contains(h) || shared.Contains(h)) return true;
        return false;
    }

    /// <summary>Parses a ban list (one "value # note" per line; blank lines, lines that are only a
    /// comment and values longer than 64 characters are skipped) into (value, note).</summary>
    static IEnumerable<(string value, string note)> ParseBans(IEnumerable<string> lines)
    {
        foreach (string raw in lines)
        {
            int hash = raw.IndexOf('#');
            string v = (hash >= 0 ? raw[..hash] : raw).Trim();
            if (v.Length > 0 && v.Length <= 64) yield return (v, hash >= 0 ? raw[(hash + 1)..].Trim() : "");
        }
    }

    /// <summary>
    /// Adds to the sets rather than replacing them; a value listed twice keeps the note of its last
    /// line. Any read error is swallowed, leaving the bans as they were.
    /// </summary>
    void LoadBans()
    {
        try
        {
            string file = PathIn(Cfg.BansFile);
            if (File.Exists(file))
                foreach (var (v, note) in ParseBans(File.ReadAllLines(file)))
                    { _bans.Add(v); _banNotes[v] = note; }
        }
        catch { }
    }

    void SaveBans()
    {
        // Rewrites the whole file from _bans as "value # note" lines, the form ParseBans reads
        // back; notes from Ban and banip have '#' removed from the reason, so the first '#' on a
        // line is the separator.
        try { string file = PathIn(Cfg.BansFile); Directory.CreateDirectory(Path.GetDirectoryName(file)!); File.WriteAllLines(file, _bans.Select(v => v + " # " + (_banNotes.TryGetValue(v, out string? n) ? n : ""))); }
        catch (Exception e) { Log.Warn("bans file not written: " + e.Message); }
    }

    void TickSharedBans()
    {
        // Does nothing without a URL or before the next scheduled fetch.
        if (string.IsNullOrWhiteSpace(Cfg.BanListUrl) || Time < _sharedBansNext) return;
        // The next time is set before the download begins, so a slow or failing fetch is not
        // started again every tick; after a failure the wait is the full 600 s.
        _sharedBansNext = Time + 600; // at most every ten minutes
        string url = Cfg.BanListUrl.Trim();
        // The download runs on the thread pool, so the game loop never waits for it; the result
        // becomes visible by one reference assignment.
        Task.Run(async () =>
        {
            try
            {
                string text = await BanHttp.GetStringAsync(url);
                // Anything over 4,000,000 characters is refused and the previous list kept.
                if (text.Length > 4_000_000) return; // far too large to be a ban list
                // Splitting on '\n' leaves a '\r' on Windows line endings, which the Trim in
                // ParseBans removes; only values are kept, notes are dropped.
                var set = new HashSet<string>(ParseBans(text.Split('\n')).Select(b => b.value));
                // A successful fetch replaces the old list entirely, even with an empty one.
                _sharedBans = set;
                Log.Info($"shared ban list: {set.Count} entries from {url}");
            }
            catch (Exception e) { Log.Warn("shared ban list not read (" + url + "): " + e.Message); }
        });
    }

    /// <summary>Bans the player's identity, their address (unless it is local) and every machine and
    /// network adapter seen with that identity, then kicks them.</summary>
    public void Ban(ServerPlayer p, string reason = "")
    {
        // The note is the player's name, the local time in the universal sortable format and the
        // reason with any '#' turned into a space, so the saved line cannot be split early.
        string note = $"{p.Name} | {DateTime.Now:u}{(string.IsNullOrWhiteSpace(reason) ? "" : " | " + reason.Replace('#', ' ').Trim())}";
        AddBan(p.TokenHash, "identity");
        // Empty, "in-process" and local addresses are not banned.
        if (!string.IsNullOrEmpty(p.Address) && p.Address != "in-process" && !IsLocal(p.Address))
            AddBan(p.Address, "address");
        // Hardware ids seen with this token are labelled by prefix: "pc:" as a machine, anything
        // else as a network adapter.
        if (_hwByToken.TryGetValue(p.TokenHash, out string[]? hw))
            foreach (string h in hw)
                AddBan(h, h.StartsWith("pc:") ? "machine" : "network adapter");
        // The file is written before the kick.
        SaveBans();
        Kick(p, string.IsNullOrWhiteSpace(reason) ? "Banned" : "Banned: " + reason.Trim());

        // Each call overwrites any earlier note for the same value.
        void AddBan(string value, string kind)
        {
            _bans.Add(value);
            _banNotes[value] = kind + " | " + note;
        }
    }

    /// <summary>The console's ban commands: bans [filter], banip &lt;address&gt; [reason] and
    /// unban &lt;player name or value&gt;. False when the command is none of them.</summary>
    bool BanCommand(string[] a, Func<int, string> rest, Action<string> reply)
    {
        switch (a[0])
        {
            case "bans":
            {
                string filter = a.Length > 1 ? rest(1) : "";
                // Matches the filter against value or note, ignoring case; with no filter every
                // local entry is listed.
                var list = _bans.Select(v => (v, note: _banNotes.TryGetValue(v, out string? n) ? n : ""))
                    .Where(b => filter.Length == 0 || b.v.Contains(filter, StringComparison.OrdinalIgnoreCase)
                             || b.note.Contains(filter, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                // The count is of all local entries, not only the filtered ones; at most 40 lines
                // follow.
                reply($"{_bans.Count} ban entries{(_sharedBans.Count > 0 ? $" (+{_sharedBans.Count} from the shared list)" : "")}{(list.Count > 40 ? ", first 40" : "")}:");
                foreach (var (value, note) in list.Take(40))
                    reply("  " + value + "  -  " + note);
                return true;
            }
            case "banip":
            {
                if (a.Length < 2 || !System.Net.IPAddress.TryParse(a[1], out System.Net.IPAddress? ip))
                { reply("banip <address> [reason]"); return true; }
                // The parsed address's ToString form is what is stored and compared with each
                // player's Address.
                string v = ip.ToString();
                _bans.Add(v);
                _banNotes[v] = $"address | {DateTime.Now:u}{(a.Length > 2 ? " | " + rest(2) : "")}";
                SaveBans();
                // Matching connected players are copied to a list first, so Players is not
                // enumerated while they are kicked.
                foreach (ServerPlayer p in Players.Values.Where(q => q.Address == v && q.Peer != null).ToList())
                    Kick(p, "Banned");
                reply("banned " + v);
                return true;
            }
            case "unban":
            {
                if (a.Length < 2) { reply("unban <player name or a value from 'bans'>"); return true; }
                string what = rest(1).Trim();
                // Removes entries whose value equals the text or whose note has it as its second
                // '|' field. Ban writes notes as "kind | name | time | reason", so "unban Bob"
                // clears every identity, address and hardware entry made when Bob was banned.
                var gone = _bans.Where(v => v == what
                    || (_banNotes.TryGetValue(v, out string? n) && n.Split('|') is { Length: > 1 } parts && parts[1].Trim() == what))
                    .ToList();
                // Only local entries go; the shared list is untouched.
                foreach (string v in gone) { _bans.Remove(v); _banNotes.Remove(v); }
                if (gone.Count > 0) SaveBans();
                reply(gone.Count > 0 ? $"unbanned {what}: {gone.Count} entries removed" : "no ban entry for '" + what + "' (see 'bans')");
                return true;
            }
            default:
                return false;
        }
    }

    /// <summary>
    /// With extras on, the map's APC paths are offered and one index picked at random; with none,
    /// index 0 is passed.
    /// </summary>
    DorviTec.Vehicles.BradleyPatrol.Result? BradleyPlace(bool mustBeLaunch, out string why)
    {
        // the map's extra APC roads, if any; one of them is picked at random
        var extra = ExtrasOn ? Extras.ApcPaths.Select(p => (IReadOnlyList<Vector3>)p.Nodes).ToList() : null;
        return DorviTec.Vehicles.BradleyPatrol.Find(Map, World, extra, extra is { Count: > 0 } ? _rng.Range(0, extra.Count) : 0,
            mustBeLaunch, out why, s => Log.Warn("bradley: " + s));
    }

    /// <summary>Whether a tank can start a loop on this map, answered once per map.</summary>
    bool BradleyCanBePlaced(out string why)
    {
        // The answer is cached against the Map reference and recomputed only when a different map
        // is loaded; it always asks with mustBeLaunch set.
        if (_bradleyOkFor != Map)
        {
            _bradleyOkFor = Map;
            _bradleyOk = BradleyPlace(true, out _bradleyWhy) != null;
        }
        why = _bradleyWhy;
        return _bradleyOk;
    }

    /// <summary>
    /// Puts the armoured vehicle on the map (replacing any that is there), unless vehicles are off and
    /// this is not a mission; logs why when no loop is found for it.
    /// </summary>
    void SpawnBradley(bool mission = false)
    {
        // Any existing vehicle is removed first, even when no new one is then placed.
        RemoveBradley();
        if (!Cfg.Vehicles && !mission) return;
        // A mission passes true for mustBeLaunch; otherwise false.
        var r = BradleyPlace(mission, out string why);
        if (r == null) { Log.Info("bradley: " + why); return; }
        PlaceBradley(r.Loop, r.Where);
    }

    string AdminChinook(ServerPlayer p)
    {
        // Starts 25 m ahead of the player's facing and 22 m up; From and To are the same point,
        // and the flight lasts 60 s.
        var from = p.Move.Pos + MathX.FlatForward(p.Yaw) * 25f + new Vector3(0, 22, 0);
        var f = new Ch47Flight { From = from, To = from, Dir = MathX.FlatForward(p.Yaw), Start = Time, Zone = -1, Duration = 60 };
        f.Obj = new SObject { Id = NextId(), Def = 0, Kind = ObjKind.Chinook, Pos = from };
        _objects.Add(f.Obj); _ch47s.Add(f);
        return $"chinook {f.Obj.Id}";
    }

    string AdminBradley(ServerPlayer p, string[] a)
    {
        // a[2] chooses off, status, hit or here; anything else, or nothing, just places a new
        // vehicle on a ring around the player.
        if (a.Length > 2 && a[2] == "off") { RemoveBradley(); return "bradley removed"; }
        if (a.Length > 2 && a[2] == "status")
            return _bradley == null ? "no bradley"
                : $"phase {_phase} pos {_bradley.Pos.X:F0},{_bradley.Pos.Z:F0} hp {_bradley.Health:F0} target {_bradley.Target?.Name ?? "none"} seen {Time - _bradley.TargetSeen:F1}s ago path {_bradley.Path.Count} next coax {_bradley.NextCoax - Time:F1} los {World.LineOfSight(_bradley.Pos + new Vector3(0, 2.7f, 0), p.Move.Pos + new Vector3(0, 1.3f, 0), _bradley.Obj.Id)} safe {ProtectingSafeZone(p.Move.Pos)?.Name ?? "no"} alive {p.Alive} inmatch {p.InMatch} mode {p.Move.Mode}";
        // The damage amount in a[3] is parsed with the invariant culture, so "250.5" reads the
        // same everywhere.
        if (a.Length > 2 && a[2] == "hit") { if (_bradley == null) return "no bradley"; DamageBradley(float.Parse(a[3], System.Globalization.CultureInfo.InvariantCulture), p, _bradley.Pos); return $"health {(_bradley?.Health ?? 0):F0}"; }
        RemoveBradley();
        // The ring is sought around the player with radius 45.
        var ring = DorviTec.Vehicles.BradleyPatrol.Ring(Map, World, p.Move.Pos, 45, _bradScratch, 14, 10);
        // Fewer than three points cannot make a loop.
        if (ring.Count < 3) return $"no drivable ring here ({ring.Count} points)";
        SBradley? br = PlaceBradley(ring, "admin");
        if (br == null) return "no usable loop here";
        if (a.Length > 2 && a[2] == "here")
        {
            // "here" moves it 14 m ahead of the player, ground found from 2 m above the player;
            // the collider follows on the next TickBradley, since its stored pose no longer
            // matches.
            br.Pos = p.Move.Pos + MathX.FlatForward(p.Yaw) * 14f;
            br.Pos.Y = World.GroundHeight(br.Pos.X, br.Pos.Z, 2.0f, p.Move.Pos.Y + 2f, _bradScratch);
            br.Obj.Pos = br.Pos;
        }
        return $"bradley {br.Obj.Id} at {br.Pos.X:F0},{br.Pos.Z:F0} ({ring.Count} points)";
    }

    /// <summary>Places one on the given loop, at its first point and facing the second, with its
    /// collider; null when the loop is too short or starts off the map.</summary>
    SBradley? PlaceBradley(List<Vector3> ring, string where)
    {
        // Needs at least two points, with the first inside the map by a margin of 5.
        if (ring == null || ring.Count < 2 || !Map.InBounds(ring[0].X, ring[0].Z, 5))
            { Log.Warn("bradley: " + where + ": no usable loop"); return null; }
        var obj = new SObject { Id = NextId(), Kind = ObjKind.Bradley, Pos = ring[0] };
        // PathAt = 1 makes the second point the first goal; hull and turret both start facing it.
        var br = new SBradley { Obj = obj, Pos = ring[0], Path = ring, PathAt = 1,
            Yaw = BradleyYawTo(ring[0], ring[1]), TurretYaw = BradleyYawTo(ring[0], ring[1]) };
        _objects.Add(obj);
        _bradley = br;
        // force rebuilds the collider although no pose is cached yet.
        UpdateBradleyCollider(br, true);
        Log.Info($"bradley: {where}, {ring.Count} patrol points, spawned at {br.Pos.X:F0},{br.Pos.Z:F0}");
        return br;
    }

    void RemoveBradley()
    {
        // Safe to call with no vehicle; removes its collider by object id, then its object.
        if (_bradley == null) return;
        World.RemoveEntity(_bradley.Obj.Id);
        _objects.Remove(_bradley.Obj);
        _bradley = null;
    }

    /// <summary>
    /// Yaw 0 faces -Z: for b one unit along -Z from a, Atan2(0, 1) = 0; for b one unit along -X,
    /// Atan2(1, 0) = π/2.
    /// </summary>
    static float BradleyYawTo(Vector3 a, Vector3 b) => MathF.Atan2(-(b.X - a.X), -(b.Z - a.Z));

    bool BoxBlocks(Vector3 p, float y0, float y1, float r)
        => DorviTec.Vehicles.BradleyPatrol.BoxBlocks(World, p, y0, y1, r, _bradScratch);

    void TickBradley()
    {
        var b = _bradley;
        // Runs only while playing or in the plane phase; dt is one tick at 30 Hz.
        if (b == null || _phase is not (MatchPhase.Playing or MatchPhase.Plane)) return;
        float dt = 1f / 30;

        // Every 2 s, picks the nearest player within 100 m in line of sight; a scan that finds
        // nobody keeps the previous target.
        if (Time >= b.NextScan)
        {
            b.NextScan = Time + 2;
            var eye = b.Pos + new Vector3(0, 2.7f, 0);
            ServerPlayer? best = null; float bestD = float.MaxValue;
            foreach (ServerPlayer p in Players.Values)
            {
                if (p.Npc || !p.Alive || !p.InMatch || p.Move.Mode is MoveMode.Swim or MoveMode.VineClimb or MoveMode.Driving) continue;
                float d = Vector3.Distance(p.Move.Pos, b.Pos);
                if (d > 100f || d >= bestD || ProtectingSafeZone(p.Move.Pos) != null) continue; // the turret only reaches this far, and a protected body is not in the game to be shot
                if (!World.LineOfSight(eye, p.Move.Pos + new Vector3(0, 1.3f, 0), b.Obj.Id)) continue;
                best = p; bestD = d;
            }
            if (best != null) { b.Target = best; b.TargetSeen = Time; }
        }

        // A target is dropped when dead, out of the match, unseen for over 45 s or beyond about
        // 120 m, so one between 100 and 120 m can still be held.
        if (b.Target != null)
        {
            ServerPlayer t = b.Target;
            if (!t.Alive || !t.InMatch
                || Time - b.TargetSeen > 45d || Vector3.Distance(t.Move.Pos, b.Pos) > 120.00001f) // out of reach or unseen for long enough: drop them
                b.Target = null;
        }

        // drive: towards the current ring point, slow for turns
        var next = b.Path[b.PathAt];
        var toWp = next - b.Pos; toWp.Y = 0;
        // Within 3.5 m horizontally the goal steps by PathWay around the loop; adding Count keeps
        // the index non-negative when PathWay is negative, e.g. (0 - 1 + 10) % 10 = 9.
        if (toWp.Length() < 3.5f)
        {
            b.PathAt = (b.PathAt + b.PathWay + b.Path.Count) % b.Path.Count;
            next = b.Path[b.PathAt];
            toWp = next - b.Pos; toWp.Y = 0;
        }
        float desired = MathF.Atan2(-toWp.X, -toWp.Z);
        float dyaw = MathX.WrapAngle(desired - b.Yaw);
        // Hull yaw turns at most 0.55 rad/s, about 0.018 rad per tick.
        b.Yaw = MathX.WrapAngle(b.Yaw + MathX.Clamp(dyaw, -0.55f * dt, 0.55f * dt));
        // Target speed is 1 when the heading is off by more than 0.7 rad or a target is held, 2.5
        // otherwise; speed changes by at most 1.2 per second.
        float want = MathF.Abs(dyaw) > 0.7f ? 1f : b.Target != null ? 1f : 2.5f;
        b.Speed += Math.Clamp(want - b.Speed, -1.2f * dt, 1.2f * dt);

        var fwd = MathX.FlatForward(b.Yaw);
        var np = b.Pos + fwd * b.Speed * dt;
        {
            // The probe starts 1.1 m up and reaches 3.2 m plus this tick's step plus 0.2; terrain
            // hits do not stop it.
            var fromAbove = World.Raycast(b.Pos + new Vector3(0, 1.1f, 0), fwd, 3.2f + b.Speed * dt + 0.2f, ColLayer.Tree | ColLayer.Building, b.Obj.Id, false);
            if ((fromAbove.Hit && !fromAbove.Terrain) || BodiesBlockBradley(b, np)) { b.Speed = 0; np = b.Pos; } // a wall, or a vehicle in the road
            else { float gy = World.GroundHeight(np.X, np.Z, 2.5f, b.Pos.Y + 2.4f, _bradScratch); np.Y = MathX.Lerp(b.Pos.Y, gy, MathF.Min(1f, dt * 8)); }
        }
        var right = MathX.FlatRight(b.Yaw);
        // Pitch uses heights 2.8 m ahead and behind (5.6 m apart), roll heights 1.6 m left and
        // right (3.2 m apart); both ease in by dt * 3, a tenth of the gap per tick.
        float hF = Map.Height(np.X + fwd.X * 2.8f, np.Z + fwd.Z * 2.8f), hB = Map.Height(np.X - fwd.X * 2.8f, np.Z - fwd.Z * 2.8f);
        float hL = Map.Height(np.X - right.X * 1.6f, np.Z - right.Z * 1.6f), hR = Map.Height(np.X + right.X * 1.6f, np.Z + right.Z * 1.6f);
        b.Pitch = MathX.Lerp(b.Pitch, MathF.Atan2(hF - hB, 5.6f), dt * 3);
        b.Roll = MathX.Lerp(b.Roll, MathF.Atan2(hL - hR, 3.2f), dt * 3);
        b.Pos = np;
        b.Obj.Pos = np;
        // The collider is rebuilt only when position or yaw changed.
        UpdateBradleyCollider(b, false);

        // turret: swings towards the target at 1.2 rad/s, back to the hull's heading without one
        float wantYaw = b.Yaw, wantPitch = 0f;
        var pivot = b.Pos + new Vector3(0, 2.24f, 0);
        var tg = b.Target;
        if (tg != null)
        {
            // Aims at 1.2 m above the target's feet from a pivot 2.24 m up; the length is floored
            // at 0.1 and the ratio clamped so Asin stays defined.
            var to = tg.Move.Pos + new Vector3(0, 1.2f, 0) - pivot;
            wantYaw = MathF.Atan2(-to.X, -to.Z);
            wantPitch = MathF.Asin(Math.Clamp(to.Y / MathF.Max(0.1f, to.Length()), -1, 1));
        }
        b.TurretYaw = MathX.WrapAngle(b.TurretYaw + Math.Clamp(MathX.WrapAngle(wantYaw - b.TurretYaw), -1.2f * dt, 1.2f * dt));
        b.GunPitch += Math.Clamp(wantPitch - b.GunPitch, -1.2f * dt, 1.2f * dt);
        // Fires only within 1 s of a sighting and with the turret within 0.08 rad of its aim; a
        // scan finding the target at t = 10 allows fire until 11, then none until the scan at 12.
        if (b.Target != null && Time - b.TargetSeen < 1.0 && MathF.Abs(MathX.WrapAngle(wantYaw - b.TurretYaw)) < 0.08f)
        { BradleyCoax(b); BradleyCannon(b); }

        // Keys are copied to a list first because the dictionary cannot change while enumerated.
        if (_crateBurns.Count > 0)
            foreach (uint crate in _crateBurns.Where(kv => kv.Value <= Time).Select(kv => kv.Key).ToList()) _crateBurns.Remove(crate);
    }

    /// <summary>
    /// Blocked when the next position is within any vehicle's radius plus 3.2 m of it.
    /// </summary>
    bool BodiesBlockBradley(SBradley b, Vector3 next)
    {
        foreach (var v in _vehicles)
            if (VehicleDefs.DistanceTo(v.State.Pos, v.State.Yaw, v.Def, next) < v.Def.Radius + 3.2f) return true;
        return false;
    }

    // The collider box's centre: a little ahead of the hull's origin, its bottom on the ground.
    static Vector3 BradleyBoxCentre(Vector3 pos, float yaw)
        => pos + MathX.FlatForward(yaw) * 0.24f
            + new Vector3(0, BradleyData.HalfExtent.Y, 0);

    /// <summary>
    /// Exact equality against the stored pose; any change, or force, removes the old box and adds
    /// one at the new pose.
    /// </summary>
    void UpdateBradleyCollider(SBradley b, bool force)
    {
        if (!force && b.ColliderPos == b.Pos && b.ColliderYaw == b.Yaw) return;
        World.RemoveEntity(b.Obj.Id);
        World.Add(Box.Make(BradleyBoxCentre(b.Pos, b.Yaw), BradleyData.HalfExtent, b.Yaw, b.Obj.Id, ColLayer.Vehicle));
        b.ColliderPos = b.Pos; b.ColliderYaw = b.Yaw;
    }

    // The coaxial gun: bursts of 15 rounds 0.05 s apart, then a 1 s pause; a round that reaches the
    // target does 7 damage, down to 80% of that with range, less the chest's protection.
    void BradleyCoax(SBradley b)
    {
        // Nothing happens before NextCoax or without a target.
        if (Time < b.NextCoax || b.Target is not ServerPlayer p) return;
        // The muzzle is 1.13 m along the gun from the 2.24 m pivot.
        var muzzle = b.Pos + new Vector3(0, 2.24f, 0) + MathX.Forward(b.TurretYaw, b.GunPitch) * 1.13f;
        var to = p.Move.Pos + new Vector3(0, 1.1f, 0) - muzzle;
        float d = to.Length();
        if (d < 0.5f) return;
        float sp = 0.05235988f;
        // Up to sp is added at random on each axis before normalizing, scattering the rounds.
        var dir = Vector3.Normalize(to / d + new Vector3(_rng.Range(-sp, sp), _rng.Range(-sp, sp), _rng.Range(-sp, sp)));
        // Trees and buildings are cast against out to 6 m past the target, at most 110 m.
        var cast = World.Raycast(muzzle, dir, MathF.Min(d + 6, 110f), ColLayer.Tree | ColLayer.Building, b.Obj.Id, false);
        // The cross product with the unit direction gives the chest's perpendicular distance from
        // the round's line.
        float miss = Vector3.Cross(p.Move.Pos + new Vector3(0, 1.1f, 0) - muzzle, dir).Length();
        // A round counts when nothing blocks it before 0.4 m short of the target and it passes
        // within 0.65 m of the chest.
        if (!cast.Hit || cast.Dist > d - 0.4f)
        {
            if (miss < 0.65f)
            {
                // Falloff runs from 0 at 10 m to 1 at 100 m: at 55 m it is 0.5, so 7 * 0.9 = 6.3
                // before protection.
                float falloff = MathX.Clamp((d - 10f) / 90f, 0f, 1f);
                float dmg = 7f * MathX.Lerp(1f, 0.8f, falloff) * (1f - p.Inv.Protection(HitArea.Chest, false, false));
                ApplyDamage(p, dmg, null, 0, DamageType.Bullet, false, dir);
            }
        }
        // The tracer's length is the blocking hit's distance, or 6 m past the target.
        EventAll(new GameEvent { Kind = EvKind.CoaxTracer, Flags = 0, Pos = muzzle, Dir = dir, Value = cast.Hit ? cast.Dist : d + 6 }, muzzle, 400f, null, null);
        b.CoaxBurst++;
        // The fifteenth round ends the burst.
        if (b.CoaxBurst >= 15) { b.CoaxBurst = 0; b.NextCoax = Time + 1; }
        else b.NextCoax = Time + 0.05f;
    }

}
