/*
 * Runs a match from lobby to results. In the lobby, OnLobby records team requests and SeatParties
 * keeps parties together. StartMatch picks the participants, seats them with AssignTeams, builds
 * the zone and the plane path, resets each player and moves to the Plane phase, or straight to
 * Playing in training. TickPlaying then advances the zone and world systems each tick, carries
 * plane riders and applies zone damage, and calls CheckEnd. When CheckEnd finds a winner, EndMatch
 * broadcasts the results and writes a JSON record. These methods share _phase, _zone, the plane
 * fields, _teamEliminations and _winnerTeam, and every message built here is written into the
 * reused writer _w.
 */
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using LiteNetLib;
using LiteNetLib.Utils;
using DorviTec.Items;
using DorviTec.Map;
using DorviTec.Physics;
using DorviTec.Net;
using DorviTec.Zone;

namespace DorviTec.Server;

public sealed partial class GameServer
{
    /// <summary>
    /// Sets Team on every participant in three passes. Explicit requests are honoured first-come
    /// until a team holds size players. PartyRules.Seat then regroups parties on a copy of the team
    /// array. Anyone still at -1 is placed last. In Solo, the first two passes are skipped
    /// entirely.
    /// </summary>
    private void AssignTeams(List<ServerPlayer> ps)
    {
        int size = Modes.TeamSize(_mode);
        // The player count given to TeamCount is never below ps.Count, so more participants than
        // Cfg.MaxPlayers still reach Modes.TeamCount.
        int count = Modes.TeamCount(_mode, Math.Max(Cfg.MaxPlayers, ps.Count));
        // Maps a team index to the seats taken in it; a team with nobody in it has no entry rather
        // than a zero.
        var filled = new Dictionary<int, int>();
        foreach (var p in ps) p.Team = -1;
        if (_mode != GameMode.Solo)
            foreach (var p in ps.Where(p => p.RequestedTeam >= 0 && p.RequestedTeam < count))
            {
                // n is 0 when the team has no entry yet; a request past size leaves the player at
                // -1 for the final pass.
                filled.TryGetValue(p.RequestedTeam, out int n);
                if (n < size) { p.Team = p.RequestedTeam; filled[p.RequestedTeam] = n + 1; }
            }
        if (_mode != GameMode.Solo)
        {
            // Bots are passed as party 0, so their Party value never affects seating.
            var parties = ps.Select(p => p.Bot ? 0 : p.Party).ToArray();
            var teams = ps.Select(p => p.Team).ToArray();
            // Seat edits the teams array in place and may move players who were already seated, so
            // its result is adopted only on success and filled is then rebuilt from scratch.
            if (PartyRules.Seat(parties, teams, size, count, 0, -1))
            {
                for (int i = 0; i < ps.Count; i++) ps[i].Team = teams[i];
                filled.Clear();
                foreach (var p in ps)
                    if (p.Team >= 0) filled[p.Team] = filled.GetValueOrDefault(p.Team) + 1;
            }
        }
        // Players without a seat go, in random order, to the fullest team that still has room.
        foreach (var p in ps.Where(p => p.Team < 0).OrderBy(_ => _rng.Next()))
        {
            int team = -1;
            // Team mode differs from the rule above: the player joins whichever of teams 0 and 1
            // has fewer seats, ties going to 0, so 3 against 2 sends them to team 1.
            if (_mode == GameMode.Team)
                team = filled.GetValueOrDefault(0) > filled.GetValueOrDefault(1) ? 1 : 0;
            else
            {
                foreach (var kv in filled.OrderByDescending(k => k.Value))
                    if (kv.Value < size) { team = kv.Key; break; }
                // No partly filled team has room, so take the lowest team index that nobody
                // occupies yet.
                if (team < 0)
                    for (int t = 0; t < count; t++)
                        if (!filled.ContainsKey(t)) { team = t; break; }
            }
            // If every team is at size, the player still lands in team 0, beyond size.
            if (team < 0) team = 0;
            p.Team = team;
            filled[team] = filled.GetValueOrDefault(team) + 1;
        }
    }

    /// <summary>
    /// Regroups lobby parties by rewriting RequestedTeam, not Team; AssignTeams reads those
    /// requests at match start. JoinTeam passes the pulled party and its target team as
    /// preferences. If Seat fails, nothing changes and the roster is not refreshed.
    /// </summary>
    private void SeatParties(int preferParty = 0, int preferTeam = -1)
    {
        if (_mode == GameMode.Solo || _phase is not (MatchPhase.Lobby or MatchPhase.Countdown)) return;
        // NPCs are excluded, but bots are seated too.
        var ps = Players.Values.Where(p => !p.Npc).ToList();
        var parties = ps.Select(p => p.Bot ? 0 : p.Party).ToArray();
        var req = ps.Select(p => p.RequestedTeam).ToArray();
        if (!PartyRules.Seat(parties, req, Modes.TeamSize(_mode), Modes.TeamCount(_mode, Cfg.MaxPlayers), preferParty, preferTeam)) return;
        for (int i = 0; i < ps.Count; i++)
            if (ps[i].RequestedTeam != req[i]) { ps[i].RequestedTeam = req[i]; Notice(ps[i], $"You are on team {req[i] + 1} with your party."); }
        RosterDirty();
    }

    private void StartMatch()
    {
        ReplayReset();
        RemoveScientists();
        // Participants are connected players with the map loaded, plus bots that are not NPCs.
        var ps = Players.Values.Where(p => (p.MapReady && p.Connected) || (p.Bot && !p.Npc)).ToList();
        // With nobody to play, the server returns to the lobby and clears the admin start flag.
        if (ps.Count == 0) { _phase = MatchPhase.Lobby; _adminStart = false; return; }
        AssignTeams(ps);
        _startingPlayers = ps.Count;
        // Counted after seating; CheckEnd ends on elimination only when this is above 1.
        _startingTeams = ps.Select(p => p.Team).Distinct().Count();
        // The zone gets a fresh seed and is sized for at least 2 players.
        _zone = new ZoneController(Cfg.Zone, Map, _rng.NextU64(), Math.Max(2, _startingPlayers));
        _lastZonePhase = -1;

        // Battle-bus start: everyone boards the plane.
        var (c, rad) = Map.LandBounds();
        float ang = _rng.Next() * MathF.PI * 2;
        var dir = new Vector3(MathF.Cos(ang), 0, MathF.Sin(ang));
        // Shifts the flight line sideways by up to 35% of the land radius either way, so it need
        // not cross the centre.
        var perp = new Vector3(-dir.Z, 0, dir.X) * _rng.Range(-rad * 0.35f, rad * 0.35f);
        // Flies at least 250 units above the highest terrain, or higher if the configured altitude
        // is higher.
        float alt = MathF.Max(Map.MaxHeight + 250, Cfg.PlaneAltitude);
        var mid = new Vector3(c.X, alt, c.Y) + perp;
        // The path runs half-length min(rad*1.15, Half*0.98) either side of mid; with rad 1000 and
        // Half 1000 that is 980, giving _planeLen 1960.
        _planeStart = mid - dir * MathF.Min(rad * 1.15f, Map.Half * 0.98f);
        _planeEnd = mid + dir * MathF.Min(rad * 1.15f, Map.Half * 0.98f);
        _planeLen = (MathF.Min(rad * 1.15f, Map.Half * 0.98f)) * 2;
        _planeStartTime = Time;

        foreach (var p in ps)
        {
            p.InMatch = true;
            // Every participant starts aboard at the plane start; TickPlaying moves them from
            // there.
            p.Move = new MoveState { Mode = MoveMode.InPlane, Pos = _planeStart };
            p.Health = 100f;
            p.Inv.Clear(); p.Crafts.Clear();
            p.MatchStart = Time;
            p.Calories = _rng.Range(Metabolism.CaloriesStartMin, Metabolism.CaloriesStartMax);
            p.Hydration = _rng.Range(Metabolism.HydrationStartMin, Metabolism.HydrationStartMax);
            p.Kills = 0; p.DamageDealt = 0; p.Placement = 0; p.ActiveSlot = 0;
            GiveStartingItems(p);
            p.Oxygen = 1.0f;
        }
        // Anyone not taking part drops back to lobby movement.
        foreach (var p in Players.Values.Except(ps)) { p.InMatch = false; p.Move.Mode = MoveMode.Lobby; }
        if (Training) TrainingStart(ps);
        else { SpawnScientists(new Rng(_rng.NextU64())); SpawnMapNpcs(); SpawnBradley(false); MissionStart(); }
        BeginMatchStats(ps);
        // Training has no plane, so it starts directly in Playing.
        _phase = Training ? MatchPhase.Playing : MatchPhase.Plane;
        _phaseStart = Time;
        _matchStart = Time;
        HookMatchStart();
        Log.Game($"match started: {Modes.Name(_mode)}, {_startingPlayers} players in {_startingTeams} teams, " +
                 $"zone total {_zone.TotalZoneTime / 60f:F0} min, kill bonus {_zone.KillBonus:F0}s");
        Announce(Training ? "Training ground open. K: take any weapon. Ammunition, crafting and building are free, nothing hurts you; the targets tell you your damage, the scientists beside them are there to be shot."
                          : $"Match started - {_startingPlayers} players. Jump with SPACE.");
        BroadcastMatch();
        RosterDirty();
        foreach (var p in Players.Values) SendZone(p);
        DigSettings();
        _demo = null; _demoStartDue = true;
    }

    /// <summary>
    /// Each StartingItems entry is "id" or "id:amount". Unknown ids are skipped, and a missing or
    /// unparsable amount gives 1.
    /// </summary>
    private void GiveStartingItems(ServerPlayer p)
    {
        foreach (var s in Cfg.StartingItems)
        {
            var parts = s.Split(':');
            var def = ItemDefs.Get(parts[0]);
            if (def == null) continue;
            int amt = parts.Length > 1 && int.TryParse(parts[1], out var a) ? a : 1;
            // def.Weapon?.MagSize, or 0 for an item without a weapon, goes in as the third Item
            // argument.
            p.Inv.Give(new Item(def.Id, amt, def.Weapon?.MagSize ?? 0));
        }
        GiveMapLoadout(p);
    }

    public Vector3 PlanePos() => PlanePosAt(Time - _planeStartTime);
    /// <summary>
    /// Moves along the line at Cfg.PlaneSpeed and stops at the end; at speed 50 and t = 10 the
    /// plane is 500 units from the start. A path shorter than 1 unit returns the start.
    /// </summary>
    private Vector3 PlanePosAt(double t)
    {
        var span = _planeEnd - _planeStart;
        float len = span.Length();
        if (len < 1f) return _planeStart;
        return _planeStart + span / len * MathF.Min(len, (float)t * Cfg.PlaneSpeed);
    }
    public Vector3 PlaneDir => Vector3.Normalize(_planeEnd - _planeStart);

    private void TickPlaying()
    {
        // The zone advances a fixed 1/30 s per tick, scaled by Speed clamped to 0.05..10; Speed 2
        // advances it 1/15 s. ZoneHeld freezes it.
        if (!ZoneHeld) _zone.Update((1f / 30f) * Math.Clamp(Cfg.Zone.Speed, 0.05f, 10f));
        TickSafeZones();
        TickCh47s();
        MissionTick();
        TickRecyclers(); TickGadgets(); TickIo(); TickProfileLoot();
        TickMapNpcs(); TickCrateEvents(); TickCh47Route(); TickPumpJacks(); TickExcavators(); TickRefineries();
        TickVehicles(); TickBradley(); TickPatrolHeli();
        var z = _zone.State;
        // Announcements, airdrops and zone resends happen only when the phase or shrinking state
        // changes, not on every tick.
        if (z.Phase != _lastZonePhase || z.Shrinking != _lastZoneShrinking)
        {
            // _lastZonePhase is -1 right after StartMatch, so the first marked zone is not
            // announced unless it is already shrinking.
            if (_lastZonePhase >= 0 || z.Shrinking)
                Announce(z.Shrinking ? $"The zone is shrinking (phase {z.Phase + 1})"
                                     : $"Phase {z.Phase + 1}: new zone marked - {z.SecondsToNext:F0}s until it shrinks");
            // An airdrop needs a non-shrinking phase with phase+1 at or past AirdropFromPhase,
            // outside the last two phases, and a new phase index. The change back from shrinking
            // within the same phase does not qualify.
            if (!z.Shrinking && z.Phase + 1 >= Cfg.AirdropFromPhase && z.Phase < _zone.PhaseCount - 2 && _lastZonePhase != z.Phase)
                SpawnAirdrop();
            if (z.Shrinking && !_lastZoneShrinking) HookZonePhase(z.Phase);
            _lastZonePhase = z.Phase; _lastZoneShrinking = z.Shrinking;
            foreach (var p in Players.Values) SendZone(p);
        }

        // Uses the same elapsed-distance test as PlanePosAt's clamp, so the end of the flight and
        // the plane's arrival at _planeEnd coincide.
        bool planeDone = (Time - _planeStartTime) * Cfg.PlaneSpeed >= _planeLen;
        TickLateLoaders(planeDone);
        foreach (var p in Players.Values)
        {
            if (!p.InMatch) continue;
            // Players with a Ride set are not carried or ejected here.
            if (p.Move.Mode == MoveMode.InPlane && p.Ride == null)
            {
                p.Move.Pos = PlanePos();
                if (planeDone) Eject(p);
            }
            // Zone damage is Dps/30 per tick. It skips plane riders and players still loading.
            if (p.Alive && p.Move.Mode != MoveMode.InPlane && _zone.Outside(p.Move.Pos) && !StillLoading(p))
                ApplyDamage(p, z.Dps * (1f / 30f), null, 0, DorviTec.Combat.DamageType.Zone, false, Vector3.Zero);
        }
        TickPlaneCount();

        if (_phase == MatchPhase.Plane && planeDone)
        {
            // Plane becomes Playing only after the flight is over and no player at all remains
            // aboard.
            if (Players.Values.All(p => p.Move.Mode != MoveMode.InPlane)) { _phase = MatchPhase.Playing; BroadcastMatch(); }
        }

        CheckEnd();
    }

    private void Eject(ServerPlayer p)
    {
        // The guard keeps a repeated call from resetting someone already falling.
        if (p.Move.Mode != MoveMode.InPlane) return;
        p.Move.Mode = MoveMode.Freefall;
        p.Move.Pos = PlaneDoor.Exit(PlanePos(), PlaneDir);
        // The jumper keeps 25 units/s of the plane's heading.
        p.Move.Vel = PlaneDir * 25f;
        p.Move.AirPeakY = p.Move.Pos.Y;
        p.Move.JumpHeld = true; // parachute on
    }

    /// <summary>
    /// Downed players still count as alive here, unlike the standing list in CheckEnd.
    /// </summary>
    public IEnumerable<int> AliveTeams() => Players.Values.Where(p => p.Alive && !p.Npc).Select(p => p.Team).Distinct();

    private void CheckEnd()
    {
        if (_phase is not (MatchPhase.Playing or MatchPhase.Plane)) return;
        // Last team standing ends the match - knocked-down players of an eliminated team bleed out now
        // rather than hanging around as spectators while the survivors wait (and time runs).
        var standing = Players.Values.Where(p => p.Alive && !p.Npc && p.Move.Mode != MoveMode.Downed)
            .Select(p => p.Team).Distinct().ToList();
        // Bleeding out only happens once at most one team still has anyone on their feet, and only
        // in matches that began with several teams.
        if (standing.Count <= 1 && _startingTeams > 1)
            foreach (var p in Players.Values.Where(p => p.Alive && !p.Npc && p.Move.Mode == MoveMode.Downed && !standing.Contains(p.Team)).ToList())
                Kill(p, Players.GetValueOrDefault(p.Knocker), p.LastAttackWeapon, Combat.DamageType.Bleed, false, "bled out");
        var alive = AliveTeams().ToList();
        if (alive.Count <= 1 && _startingTeams > 1)
        {
            // The winner is the one team left; if none is left, it is the last team recorded as
            // eliminated, else -1.
            _winnerTeam = alive.Count == 1 ? alive[0] : (_teamEliminations.Count > 0 ? _teamEliminations[^1].Team : -1);
            EndMatch();
            return;
        }
        // Covers matches that started with a single team, which end only when everyone is dead or
        // on timeout.
        if (alive.Count == 0) { _winnerTeam = _teamEliminations.Count > 0 ? _teamEliminations[^1].Team : -1; EndMatch(); return; }
        // The timeout fires 120 s after Cfg.Zone.MaxMatchSeconds.
        if (Time - _matchStart > Cfg.Zone.MaxMatchSeconds + 120)
        {
            // Timeout fallback: most HP wins.
            _winnerTeam = Players.Values.Where(p => p.Alive).OrderByDescending(p => p.Health).First().Team;
            EndMatch();
        }
    }

    /// <summary>
    /// Records survival time. When the last living member of a team falls and that team is not yet
    /// listed, every match member of the team gets placement equal to living teams + 1; with 3
    /// teams still alive, that is 4.
    /// </summary>
    private void OnPlayerEliminated(ServerPlayer p)
    {
        p.Survived = Time - p.MatchStart;
        int alive = AliveTeams().Count();
        if (!Players.Values.Any(o => o != p && o.Team == p.Team && o.Alive) &&
            !_teamEliminations.Any(t => t.Team == p.Team))
        {
            _teamEliminations.Add((p.Team, Time));
            // Standings placement: eliminated teammates share placement count + 1.
            int place = alive + 1;
            foreach (var o in Players.Values.Where(o => o.Team == p.Team && o.InMatch)) o.Placement = place;
            if (_mode != GameMode.Solo) Announce($"{Modes.TeamName(_mode, p.Team)} eliminated - {alive} teams left");
        }
        RosterDirty();
    }

    private void EndMatch()
    {
        _phase = MatchPhase.Ended; _phaseStart = Time;
        // A loss mid-event ends it as an attempt, not a win.
        if (Pve && _mission != null && _mResult == 0)
            MissionEnd(false, Players.Values.Any(p => p.InMatch && !p.Npc && p.Alive) ? "The match ended." : "Everyone is dead.");
        // Set when the mission was completed (_mResult 1); no team is named as winner then.
        bool cleared = Pve && _mission != null && _mResult == 1;
        if (cleared) _winnerTeam = -1; // the objective won, not a team
        ReplayMatchEnded();
        foreach (var p in Players.Values) p.Bleeding = false;
        foreach (var p in Players.Values.Where(p => p.InMatch && !p.Npc))
        {
            // Survivors get placement 1, or 2 after a completed mission. The winner override and
            // the mission override follow in that order.
            if (p.Alive) { p.Survived = Time - p.MatchStart; p.Placement = Pve && _mResult == 1 ? 2 : 1; }
            if (p.Team == _winnerTeam) p.Placement = 1;
            if (cleared) p.Placement = 2; // a team survived the event, so nobody takes first
        }
        // Placement 0 means never set, so those players sort last; ties are broken by most kills.
        // Vanished players are left out.
        var players = Players.Values.Where(p => p.InMatch && !p.Npc && !p.Vanish)
            .OrderBy(p => p.Placement == 0 ? 999 : p.Placement).ThenByDescending(p => p.Kills).ToList();
        double duration = Time - _matchStart;
        string names = string.Join(", ", players.Where(p => p.Team == _winnerTeam).Select(p => p.Name));
        HookMatchEnd();
        Log.Game($"match over after {duration / 60:F1} min: winner {(_winnerTeam >= 0 ? Modes.TeamName(_mode, _winnerTeam) : "nobody")} ({names}); enemy kills {_zone?.EnemyKills}");
        Announce(_winnerTeam >= 0
            ? (_mode == GameMode.Solo ? "WINNER WINNER: " + names : $"{Modes.TeamName(_mode, _winnerTeam)} wins: {names}")
            : "Match over - no survivors");

        // Results layout: message id, winner team as ushort with -1 sent as 0, player count, then
        // per player id, name, team, placement, kills, assists, damage, survived seconds and bot
        // flag. A reader must keep this order.
        _w.Reset(); _w.Put((byte)Msg.Results);
        _w.Put((ushort)Math.Max(0, _winnerTeam)); _w.Put((ushort)players.Count);
        foreach (var p in players)
        {
            _w.Put(p.Id); _w.Put(p.Name); _w.Put((short)p.Team); _w.Put((short)p.Placement);
            _w.Put((short)p.Kills); _w.Put((short)p.Assists); _w.Put(p.DamageDealt);
            _w.Put((float)p.Survived); _w.Put(p.Bot);
        }
        Broadcast(_w, DeliveryMethod.ReliableOrdered);
        DemoBroadcast(_w);
        BroadcastMatch();

        RecordMatchStats();

        // Result record in match_*.json (mode, map, duration, teams, standings).
        try
        {
            // Writes the record under the log directory; any failure is only logged and does not
            // stop the match from ending.
            var dir = PathIn(Path.Combine(Cfg.LogDir, "matches"));
            Directory.CreateDirectory(dir);
            var rec = new
            {
                time = DateTime.Now, mode = Modes.Name(_mode), map = _mapName,
                durationMin = Math.Round(duration / 60, 2), startPlayers = _startingPlayers,
                startTeams = _startingTeams, enemyKills = _zone?.EnemyKills, winnerTeam = _winnerTeam,
                standings = players.Select(p => new { p.Name, p.Team, p.Placement, p.Kills, damage = Math.Round(p.DamageDealt), survived = Math.Round(p.Survived), p.Bot })
            };
            File.WriteAllText(Path.Combine(dir, $"match_{DateTime.Now:yyyyMMdd_HHmmss}.json"),
                JsonSerializer.Serialize(rec, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception e) { Log.Warn("match record not written: " + e.Message); }

        // Open loot sessions are closed once the match ends.
        foreach (var p in Players.Values) if (p.Looting != null) StopLooting(p);
    }

    // ------------------------------------------------------------------ lobby UI
    private void OnLobby(ServerPlayer p, LobbyOp op, int arg)
    {
        // WorldLoaded, Spectate and SetParty are accepted in any phase; every other op only in
        // lobby or countdown.
        if (op == LobbyOp.WorldLoaded)
        {
            // Logged and cleared from _loadFailed only the first time.
            if (!p.WorldLoaded) { p.WorldLoaded = true; _loadFailed.Remove(p.TokenHash); Log.Info($"{p.Name} (#{p.Id}) finished loading the world"); }
            return;
        }
        // An arg outside 1..65535 clears the follow target to 0.
        if (op == LobbyOp.Spectate) { p.Following = arg > 0 && arg <= ushort.MaxValue ? (ushort)arg : (ushort)0; return; }
        if (op == LobbyOp.SetParty)
        {
            // Parties are reseated only when the value really changes.
            if (p.Party != arg) { p.Party = arg; SeatParties(); }
            return;
        }
        if (_phase is not (MatchPhase.Lobby or MatchPhase.Countdown)) return;
        int size = Modes.TeamSize(_mode), count = Modes.TeamCount(_mode, Cfg.MaxPlayers);
        switch (op)
        {
            case LobbyOp.JoinTeam:
                if (_mode == GameMode.Solo) return;
                if (arg < 0 || arg >= count) return;
                // The sender's own request is not counted, so picking the team you already asked
                // for always succeeds.
                if (Players.Values.Count(o => o != p && o.RequestedTeam == arg) >= size) { Notice(p, "That team is full."); return; }
                p.RequestedTeam = arg;
                if (p.Party != 0) SeatParties(p.Party, arg); // pulling one member takes the whole party
                break;
            case LobbyOp.JoinRandom:
            // Both clear the request, leaving placement to AssignTeams at match start.
            case LobbyOp.LeaveTeam: p.RequestedTeam = -1; break;
            case LobbyOp.Ready: p.Ready = true; break;
            case LobbyOp.Unready: p.Ready = false; break;
            case LobbyOp.StartNow: OnStartNow(p); break;
        }
        RosterDirty();
    }

    private void OnChat(ServerPlayer p, bool team, string text)
    {
        // Chat passes the rate check, is cleaned, dropped if empty and cut to 160 characters
        // before it is logged.
        if (!ChatRateOk(p)) return;
        text = TextGuard.Clean(text);
        if (text.Length == 0) return;
        if (text.Length > 160) text = text[..160];
        Log.Info($"[chat{(team ? "/team" : "")}] {p.Name}: {text}");
        // Oxide's chat hook may cancel the message (e.g. a server mute or profanity filter).
        if (!HookChat(p, text, team)) return;
        var ev = new GameEvent { Kind = EvKind.Chat, A = p.Id, Text = text, Flags = team ? (byte)1 : (byte)0 };
        _w.Reset(); ev.Write(_w);
        // While the match runs, a dead sender reaches only dead players.
        bool deadOnly = _phase is MatchPhase.Playing or MatchPhase.Plane && !p.Alive;
        int marker = MarkerTeam(p);
        foreach (var o in Players.Values)
            if ((!team || o == p || (marker >= 0 && MarkerTeam(o) == marker)) && (!deadOnly || !o.Alive))
                SendTo(o, _w, DeliveryMethod.ReliableOrdered);
    }

    private void OnSpectate(ServerPlayer p, int dir)
    {
        // While any teammate lives, only teammates can be watched; otherwise anyone alive,
        // teammates first, then by Id.
        if (p.Alive || p.Vanish) return;
        var teammatesAlive = p.InMatch && Players.Values.Any(o => o.Alive && o != p && !o.Npc && o.Team == p.Team);
        var targets = Players.Values.Where(o => o.Alive && o != p && !o.Npc && (!teammatesAlive || o.Team == p.Team))
            .OrderBy(o => o.Team == p.Team ? 0 : 1).ThenBy(o => o.Id).ToList();
        if (targets.Count == 0) { p.Spectating = 0; return; }
        int i = targets.FindIndex(o => o.Id == p.Spectating);
        // Wraps in both directions; with 3 targets, +1 from index 2 gives 0 and -1 from 0 gives 2.
        // An unknown current target restarts at index 0.
        i = (i < 0 ? 0 : (i + dir) % targets.Count + targets.Count) % targets.Count;
        p.Spectating = targets[i].Id;
    }

    // ------------------------------------------------------------------ rosters
    private void RosterDirty() => _rosterDirty = true;
    private void SendRoster(ServerPlayer to)
    {
        // Before the map exists the client has no camera to run the roster in anyway; building it here
        // costs the whole tick while someone connects.
        if (!to.Connected || !to.MapReady) return;
        // The roster is built into the shared writer _w; markers follow only while _markersLive is
        // set.
        WriteRoster(to);
        to.Peer.Send(_w, DeliveryMethod.ReliableOrdered);
        if (_markersLive) SendMarkers(to);
        to.BodiesSent = -1;
    }
}
