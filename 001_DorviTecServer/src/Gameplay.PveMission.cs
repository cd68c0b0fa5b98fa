/*
 * Runs the PVE mission of a match: it loads mission JSON from the server's missions folder and
 * from a "<map path>.missions" folder beside the map, keeps the ones this map can support, picks
 * one, and walks its stages until a win or a failure. MissionStart first calls MissionClear, which
 * resets all shared mission state (_mission, _mStage, _mResult, markers, things, vars) and sets
 * _mStage to -1, so stage 0 begins with no stage to leave. MissionStage runs the "then" of the
 * stage being left before the "do" of the next one, and MissionEnd acts only once per mission
 * because it sets _mResult. The Excavators members add excavator, submarine and underwater-lab
 * conditions, placeholders, places, map checks and cleanup. Best finishing times are kept in a
 * JSON file beside the server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json.Nodes;
using DorviTec.Items;
using DorviTec.Map;
using DorviTec.Net;
using DorviTec.Vehicles;

namespace DorviTec.Server;

public sealed partial class GameServer
{
    /// <summary>Excavator and submarine conditions: fuel deposited, engine running, mining, or a mission submarine at a place. Null when the condition is none of these.</summary>
    private bool? MissionTestExcavators(JsonObject o)
    {
        // A deposited condition passes only when the named item resolves to the excavator's diesel
        // and the fuel counter reaches "count", which defaults to 1. For example, count 5 with
        // Fuelled 4 gives false.
        if (o["deposited"] is JsonValue deposited && deposited.TryGetValue(out string? dItem))
        {
            var x = ExcavatorFor(o["in"]);
            // A missing excavator or any other item gives false rather than null, so the condition
            // is still treated as an excavator condition, just unmet.
            if (x == null || ItemDefs.Get(dItem)?.Id != Excavator.Diesel) return false;
            return x.St.Fuelled >= MissionNumber(o["count"], 1);
        }
        // The value of "running" or "mining" is passed as is to ExcavatorFor to choose the
        // machine.
        if (o["running"] is JsonValue run) { var x = ExcavatorFor(run); return x != null && x.St.EngineOn; }
        if (o["mining"] is JsonValue mn)   { var x = ExcavatorFor(mn); return x != null && x.St.Mining; }
        if (o["vehicle"] is JsonValue vv && vv.TryGetValue(out string? vid))
        {
            // The condition fails when the id has no mission submarine entry or when no "at" place
            // is given.
            if (!_mSubs.TryGetValue(vid, out var ms) || o["at"] == null) return false;
            // An explicit radius takes priority over the place's own radius from PlaceRadius.
            float r = (float?)o["radius"] ?? PlaceRadius(o["at"]!);
            bool surfaced = (bool?)o["surfaced"] == true;
            var spots = new List<Vector3>();
            // A bare monument reference, with no offset or point, collects every monument matching
            // the name, so a submarine near any copy counts. Any other place resolves to at most
            // one spot.
            if (o["at"] is JsonObject near && near["offset"] == null && near["point"] == null
                && near["monument"] is JsonValue mon && mon.TryGetValue(out string? what))
                spots.AddRange(FindMonuments(VarText(what)).Select(f => f.Pos));
            else if (PlaceOf(o["at"], false) is Vector3 p)
                spots.Add(p);
            foreach (var sv in ms.Vehicles)
            {
                // Submarines no longer in the server's vehicle list are skipped.
                if (!_vehicles.Contains(sv)) continue;
                if (surfaced && !SubmarineData.Surfaced(Map, sv.State.Pos)) continue;
                // The distance is horizontal only, so depth is ignored here. Only the surfaced
                // flag looks at height.
                foreach (var spot in spots)
                    if (MathX.Dist2D(sv.State.Pos, spot) <= r) return true;
            }
            return false;
        }
        // Null, unlike false, marks the condition as none of the kinds handled here.
        return null;
    }

    /// <summary>Mission text with the excavator's counters filled in.</summary>
    private string MissionTextExcavators(string s)
    {
        // Text without any excavator placeholder is returned unchanged, without looking up the
        // excavator.
        if (!s.Contains(".excavator}")) return s;
        // Each counter reads 0 when ExcavatorFor returns no excavator, or when the pile or its
        // items are missing.
        var x = ExcavatorFor(null);
        return s.Replace("{fuel.excavator}", (x?.St.Fuelled ?? 0).ToString())
                .Replace("{mined.excavator}", (x?.St.Mined ?? 0).ToString())
                .Replace("{inpile.excavator}", (x?.Pile?.Items?.Count(Excavator.Output) ?? 0).ToString());
    }

    /// <summary>Where a mission refers to: a machine bit (engine, controls, output pile, guard spot) or a lab spot, scattered within a radius when random.</summary>
    private Vector3? MissionPlaceExcavators(JsonObject o, bool random)
    {
        Vector3? spot = null;
        if (o["machine"] != null)
        {
            var x = ExcavatorFor(o["machine"]);
            if (x == null) return null;
            // The point defaults to "engine", and unknown point names also fall through to the
            // engine.
            string bit = (string?)o["point"] ?? "engine";
            // For the guard point, a random place comes from ExcavatorGuardSpot and a fixed place
            // is the engine. It returns before the radius scatter below.
            if (bit == "guard") return random ? ExcavatorGuardSpot(x) : x.Engine.Net.Pos;
            spot = bit switch
            {
                "controls" => x.Controls.Net.Pos,
                "pile" or "output" => x.Pile.Net.Pos,
                _ => x.Engine.Net.Pos,
            };
        }
        else if (o["lab"] is JsonNode labNode)
        {
            // For a lab, the point defaults to "pool".
            spot = LabPlace(labNode, (string?)o["point"] ?? "pool", random);
        }
        if (spot == null) return null;
        var at = spot.Value;
        // Scattering happens only for random places with a positive radius. Taking the square root
        // of the draw spreads points evenly over the disc instead of bunching them at the centre.
        // For example, a draw of 0.25 gives d = 0.5 × radius.
        if (random && o["radius"] is { } rn && (float?)rn is { } rad && rad > 0)
        {
            float ang = _mRng.Next() * MathF.PI * 2;
            float d = rad * MathF.Sqrt(_mRng.Next());
            var p = new Vector3(at.X + MathF.Cos(ang) * d, at.Y, at.Z + MathF.Sin(ang) * d);
            // The new height is the higher of the terrain and a ground probe started 3 units above
            // the terrain, so a spot over a structure lands on it rather than at terrain level.
            p.Y = MathF.Max(Map.Height(p.X, p.Z), World.GroundHeight(p.X, p.Z, 0.4f, Map.Height(p.X, p.Z) + 3f, _probe));
            return p;
        }
        return at;
    }

    /// <summary>
    /// Gives a mission submarine's position. Among those still in the vehicle list it prefers
    /// undriven ones, then the one nearest its berth, and it falls back to the berth when none are
    /// left.
    /// </summary>
    private Vector3? MissionThingPosExcavators(MissionThing t)
    {
        if (t.Kind != "submarine" || !_mSubs.TryGetValue(t.Id, out var ms)) return null;
        var v = ms.Vehicles.Where(v => _vehicles.Contains(v))
                           .OrderBy(v => v.Driver != null ? 1 : 0)
                           .ThenBy(v => MathX.Dist2D(v.State.Pos, ms.Berth)).FirstOrDefault();
        return v == null ? ms.Berth : v.State.Pos;
    }

    /// <summary>Why a mission cannot run on this map (nothing is reported when it can).</summary>
    private void MissionCanRunExcavators(JsonObject o, Action<string> no)
    {
        // An excavator is needed when "machine" is a plain value, or when any deposited, running
        // or mining condition is present.
        bool needsExc = (o["machine"] is JsonValue) || o["deposited"] != null || o["running"] != null || o["mining"] != null;
        if (needsExc)
        {
            // The excavator prefab is recognised by a case-insensitive path suffix.
            bool any = Map.Prefabs.Any(p => p.Path != null && p.Path.EndsWith("excavator_1.prefab", StringComparison.OrdinalIgnoreCase));
            // The collision file is only reported once the prefab exists, so each feature yields
            // at most one reason.
            if (!any) no("the map has no excavator");
            else if (_prefabCol == null) no("the map has no collision file (.col) for its excavator");
        }
        if (o["lab"] != null)
        {
            if (!Map.Prefabs.Any(p => UnderwaterLab.IsMoonPool(p.Path))) no("the map has no underwater lab");
            else if (_prefabCol == null) no("the map has no collision file (.col) for its underwater lab");
        }
    }

    private void MissionClearExcavators()
    {
        // Scatter entities that still exist are destroyed before the list is cleared, because the
        // list holds their only net ids.
        foreach (var (_, netId, _) in _mScatter)
            if (_entities.TryGetValue(netId, out var e)) DestroyEntity(e, 0);
        _mScatter.Clear();
        foreach (var ms in _mSubs.Values)
            foreach (var v in ms.Vehicles) RemoveSubmarine(v);
        _mSubs.Clear();
        // Lab floors and excavator guard spots are cleared so none carry into the next mission.
        _labFloors.Clear();
        _excGuardSpots.Clear();
    }

    private void MissionRemoveExcavators(string id)
    {
        // Destroys every scatter entity of one mission thing and drops its markers. The scatter
        // entries and the thing's submarines are removed afterwards.
        foreach (var s in _mScatter.Where(s => s.Id == id).ToList())
        {
            if (_entities.TryGetValue(s.NetId, out var e)) DestroyEntity(e, 0);
            _mMarkers.RemoveAll(m => m.Id == s.Marker);
        }
        _mScatter.RemoveAll(s => s.Id == id);
        if (_mSubs.Remove(id, out var ms))
            foreach (var v in ms.Vehicles) RemoveSubmarine(v);
    }

    /// <summary>Scatter pick-ups a player took are gone.</summary>
    private void MissionTickExcavators()
    {
        // The loop walks backwards so RemoveAt does not skip the next entry. An entity missing
        // from _entities means the pick-up is gone, so its marker is dropped and the mission state
        // is flagged as changed.
        for (int i = _mScatter.Count - 1; i >= 0; i--)
            if (!_entities.ContainsKey(_mScatter[i].NetId))
            {
                string mk = _mScatter[i].Marker;
                _mMarkers.RemoveAll(m => m.Id == mk);
                _mScatter.RemoveAt(i);
                _mDirty = true;
            }
        TickMissionSubs();
    }

    /// <summary>
    /// A point counts as indoors when the water surface is more than 2 units above it and the point
    /// 1 unit higher lies in a water volume. For example, at Y = -10 with water level 0, 0 &gt; -8
    /// holds.
    /// </summary>
    private bool MissionIndoors(Vector3 at)
        => Map.WaterLevel(at.X, at.Z) > at.Y + 2f && Map.InWaterVolume(at + new Vector3(0, 1, 0));

    /// <summary>Dresses a player in the clothing the mission lists.</summary>
    private void MissionWear(ServerPlayer n, JsonObject o)
    {
        // A missing or empty list leaves the clothes as they are. Otherwise all current wear is
        // replaced, and ids that are unknown or are not attire are skipped.
        if (o["wear"] is not JsonArray wear || wear.Count == 0) return;
        n.Inv.Wear.Clear();
        foreach (var it in wear)
        {
            var d = ItemDefs.Get((string?)it);
            if (d?.Attire != null)
                n.Inv.Wear.Add(new Item(d.Id, 1, 0));
        }
        RosterDirty();
    }

    /// <summary>Missions are what a PVE server (and a host's PVE run) plays.</summary>
    private bool Pve => _mode == GameMode.Pve;
    private string MissionsDir => PathIn("missions");

    /// <summary>Missions that pass the shape and action checks, with where each one lives.</summary>
    private List<JsonObject> LoadMissions()
    {
        var list = new List<JsonObject>();
        // Defaults are restored and the words are set up before MissionFiles.List, which checks
        // each file against MissionActions and MissionConditions.
        MissionDefaults.Restore(MissionsDir);
        MissionWordsVehicles();
        MissionWordsExcavators();
        var dirs = new List<string> { MissionsDir };
        if (!string.IsNullOrEmpty(_mapPath) && Directory.Exists(_mapPath + ".missions")) dirs.Add(_mapPath + ".missions");
        foreach (var e in MissionFiles.List(dirs, MissionActions, MissionConditions))
        {
            // Files that fail the checks are logged and left out, never offered.
            if (!e.Ok) { Log.Warn($"mission {e.FileName}: {e.Problem}: not offered"); continue; }
            // Each mission records the folder and file it came from as _dir and _file.
            e.Json["_dir"] = e.Dir;
            e.Json["_file"] = e.File;
            list.Add(e.Json);
        }
        return list;
    }

    /// <summary>Why a file under <c>missions</c> won't do, or null when it will.</summary>
    private static string? MissionProblem(JsonObject m) => MissionFiles.Problem(m, MissionActions, MissionConditions);

    private void MissionStart()
    {
        // The clear happens before the PVE test, so leftovers are removed in every mode.
        MissionClear();
        if (!Pve) return;
        // Mission randomness gets its own generator, seeded from the server's main one.
        _mRng = new Rng(_rng.NextU64());
        var all = LoadMissions();
        // An empty Cfg.Mission admits every mission; otherwise only the matching id is kept,
        // compared case-insensitively.
        var candidates = all.Where(m => (string.IsNullOrEmpty(Cfg.Mission) || string.Equals((string?)m["id"], Cfg.Mission, StringComparison.OrdinalIgnoreCase))
                                      && MissionCanRun(m)).ToList();
        if (candidates.Count == 0)
        {
            Announce(MissionProblemHere(all));
            Log.Warn($"missions: {all.Count} loaded, none can run on {_mapName}");
            return;
        }
        // A pre-picked mission wins. Otherwise the index is scaled from a draw, and the modulo
        // keeps it below the count. For example, 3 candidates with a draw of 0.5 give index 1.
        _mission = MissionPrePicked(candidates) ?? candidates[(int)(_mRng.Next() * candidates.Count) % candidates.Count];
        MissionVideoStarted(_mission);
        _missionId = (string?)_mission["id"] ?? "mission";
        _mStart = Time;
        _mResult = 0;
        _mEndText = "";
        Log.Game($"mission: {_missionId} ({(string?)_mission["name"]}), {((JsonArray)_mission["stages"]!).Count} stages");
        Announce("Mission: " + ((string?)_mission["name"] ?? _missionId) + ". " + (string?)_mission["description"]);
        // _mStage is -1 after MissionClear, so this runs no "then" of a previous stage.
        MissionStage(0);
    }

    /// <summary>Why a lobby gets no match, shown before anyone presses play: no mission file, a wanted mission that is not there, or a mission the map cannot support. Null while a mission can run here.</summary>
    private string? MissionProblemHere(List<JsonObject>? all = null)
    {
        // When no list is passed, missions are loaded again from disk.
        all ??= LoadMissions();
        if (all.Count == 0) return "This PVE server has no mission files: its missions folder is empty. Put a mission (<id>.json) in it; the game's own missions are hosted from the game (HOST & PLAY > PVE).";
        var wanted = string.IsNullOrEmpty(Cfg.Mission) ? all
            : all.Where(m => string.Equals((string?)m["id"], Cfg.Mission, StringComparison.OrdinalIgnoreCase)).ToList();
        if (wanted.Count == 0)
            return $"There is no mission \"{Cfg.Mission}\" in the server's missions folder ({string.Join(", ", all.Select(m => (string?)m["id"]))}).";
        var why = new List<string>();
        foreach (var m in wanted)
        {
            // One runnable wanted mission clears the problem. _mWhyNot is read right after each
            // call because every call overwrites it.
            if (MissionCanRun(m)) return null;
            why.Add(((string?)m["name"] ?? (string?)m["id"]) + ": " + _mWhyNot);
        }
        return (wanted.Count == 1 ? "The mission cannot run on this map. " : "None of the missions can run on this map. ")
             + string.Join("; ", why) + ". Host a generated Rust map (the game makes one with what the mission needs) or choose a map that has it.";
    }

    /// <summary>Whether a mission can run on this map; the reasons it cannot are kept in <c>_mWhyNot</c>.</summary>
    private bool MissionCanRun(JsonObject m)
    {
        // The Bradley check is passed as a callback that returns null when placement works, or the
        // reason when it does not.
        var why = MissionMapRule.Missing(m, Map, new MissionMapRule.Options
        {
            HasCollision = _prefabCol != null,
            Shops = Cfg.Shops, Vehicles = Cfg.Vehicles,
            BradleyProblem = () => { string? bp; return BradleyCanBePlaced(out bp) ? null : bp; },
        });
        _mWhyNot = string.Join(", ", why);
        foreach (var w in why) Log.Info($"mission {(string?)m["id"]}: {w}");
        return why.Count == 0;
    }

    /// <summary>The lobby's mission problem, looked up again when the map changes or at most every 30 seconds.</summary>
    private string? MissionLobbyProblem()
    {
        if (!Pve) return null;
        // The problem is recomputed when the map object changes, after 30 seconds, or when Time
        // has gone backwards.
        if (!ReferenceEquals(_mLobbyFor, Map) || Time - _mLobbyAt > 30 || Time < _mLobbyAt)
        {
            _mLobbyFor = Map;
            _mLobbyAt = Time;
            _mLobbyProblem = MissionProblemHere();
        }
        return _mLobbyProblem;
    }

    /// <summary>Whether the match must not start because no mission can run; tells the players at most every 20 seconds.</summary>
    private bool MissionRefusesStart()
    {
        string? why = MissionLobbyProblem();
        if (why == null) return false;
        // Only the log and announcement are throttled; the start is refused on every call while a
        // problem stands.
        if (Time - _mRefusedAt > 20)
        {
            _mRefusedAt = Time;
            Log.Warn("missions: the match is not started: " + why);
            Announce("The match cannot start. " + why);
        }
        return true;
    }

    private static string MonumentWord(string name) => MissionMapRule.MonumentWord(name);

    private static bool LooksLikeMonument(string s) => MissionMapRule.LooksLikeMonument(s);

    /// <summary>Whether a monument should answer to its name here: it has to stand on the map, and an oil rig also needs its collision file (without one nothing can stand on it and the mission waits forever).</summary>
    private bool MonumentUsable(string name)
    {
        // A monument that is not on the map never answers. An oil rig on a map without a collision
        // file is refused and logged.
        if (FindMonuments(name).Count == 0) return false;
        if (_prefabCol == null && name.Contains("oilrig", StringComparison.OrdinalIgnoreCase))
        {
            Log.Info($"missions: {name} is on this map, but the map has no collision file (.col) beside it: nothing can stand on an oil rig");
            return false;
        }
        return true;
    }

    /// <summary>The monument placements whose game name or prefab contains the text.</summary>
    private List<(string Name, Vector3 Pos, Quaternion Rot, float Radius, MapMonument? Monument, MapPrefab? Prefab)> FindMonuments(string text)
    {
        var hits = new List<(string, Vector3, Quaternion, float, MapMonument?, MapPrefab?)>();
        foreach (var m in Map.Monuments)
        {
            if (!(m.Name ?? "").Contains(text, StringComparison.OrdinalIgnoreCase)
             && !(m.Path ?? "").Contains(text, StringComparison.OrdinalIgnoreCase)) continue;
            // A prefab with the same path within 2 units (distance squared below 4) supplies the
            // rotation; otherwise the identity is used.
            var pref = Map.Prefabs.FirstOrDefault(p => p.Path == m.Path && Vector3.DistanceSquared(p.Pos, m.Pos) < 4f);
            hits.Add((m.Name!, m.Pos, pref != null ? MonumentEntities.UnityEuler(pref.Euler) : Quaternion.Identity, m.Radius, m, pref));
        }
        // When no monument entry matches, prefabs under "/monument/" are searched by file name
        // instead, each given a radius of 45.
        if (hits.Count == 0)
            foreach (var pref in Map.Prefabs)
                if (pref.Path != null && pref.Path.Contains("/monument/")
                 && Path.GetFileNameWithoutExtension(pref.Path).Contains(text, StringComparison.OrdinalIgnoreCase))
                    hits.Add((Path.GetFileNameWithoutExtension(pref.Path), pref.Pos,
                        MonumentEntities.UnityEuler(pref.Euler), 45f, null, pref));
        return hits;
    }

    private void MissionClear()
    {
        // Mission NPCs are removed and mission entities destroyed, skipping ids already gone and
        // blocker entities.
        foreach (var t in _mThings.Values)
        {
            foreach (var n in t.Npcs) RemoveMissionNpc(n);
            if (t.Entity != null && _entities.ContainsKey(t.Entity.Id) && !_blockerIds.Contains(t.Entity.Id))
                DestroyEntity(t.Entity, 0);
        }
        // The patrol helicopter is removed once if any mission thing is one.
        if (_mThings.Values.Any(t => t.Kind == "patrol_heli")) RemovePatrolHeli();
        foreach (var t in _mThings.Values)
            if (t.Ship != null) RemoveCargoShip(t.Ship);
        MissionClearMore();
        MissionClearExcavators();
        MissionClearUplinks();
        MissionClearUnderground();
        _mBought.Clear();
        _mObjectiveSent = "";
        _mThrown.Clear();
        // -1 means no stage jump is pending.
        _mGoto = -1;
        _mInThen = false;
        _mThings.Clear();
        _mMarkers.Clear();
        _mVars.Clear();
        _mDecks.Clear();
        _mBoardedFrom.Clear();
        _mission = null;
        // -1 makes the next MissionStage start with no stage to leave.
        _mStage = -1;
        _mResult = 0;
        _missionId = "";
    }

    private void RemoveMissionNpc(ServerPlayer n)
    {
        _scientists.RemoveAll(s => s.P == n);
        if (Players.Remove(n.Id)) RosterDirty();
    }

    /// <summary>
    /// Returns null when there is no mission, the index is out of range, or the entry is not an
    /// object.
    /// </summary>
    private JsonObject? StageAt(int i)
        => (_mission?["stages"] as JsonArray) is { } a && i >= 0 && i < a.Count ? a[i] as JsonObject : null;

    private void MissionStage(int i)
    {
        // The old stage's "then" runs with _mInThen set, and the finally block clears the flag
        // even if an action throws.
        var leaving = StageAt(_mStage);
        int oldAt = _mStage;
        if (leaving != null)
        {
            _mGoto = -1;
            _mInThen = true;
            try { MissionDo(leaving["then"] as JsonArray); }
            finally { _mInThen = false; }
            // Markers of the stage being left are dropped unless they are marked Keep.
            _mMarkers.RemoveAll(m => m.Stage == oldAt && !m.Keep);
            // A goto set during "then" overrides the requested stage.
            if (_mGoto >= 0) { i = _mGoto; }
        }
        // "then" may have ended the mission, in which case no stage starts.
        if (_mResult != 0) return;
        var st = StageAt(i);
        // Moving past the last stage wins the mission. For example, with 3 stages, i = 3 finds no
        // stage and calls MissionEnd(true).
        if (st == null) { MissionEnd(true, ""); return; }
        _mStage = i;
        _mStageAt = Time;
        _mDirty = true;
        Log.Game($"mission {_missionId}: stage {(string?)st["id"] ?? i.ToString()}");
        MissionDo(st["do"] as JsonArray);
        // The objective is announced only when "do" neither ended the mission nor moved it to
        // another stage.
        if (_mResult == 0 && _mStage == i)
        {
            string? o = Text((string?)st["objective"]);
            if (o is { Length: > 0 }) Announce("Objective: " + o);
        }
    }

    private void MissionEnd(bool won, string text)
    {
        // Only the first end of a mission counts, and nothing happens without a mission.
        if (_mResult != 0 || _mission == null) return;
        // _mResult holds 1 for a win and 2 for a failure.
        _mResult = won ? (byte)1 : (byte)2;
        _mEndText = text ?? "";
        _mEndClock = (float)(Time - _mStart);
        _mDirty = true;
        Log.Game($"mission {_missionId}: {(won ? "won" : "failed")} after {DorviTec.Net.MissionState.ClockText(_mEndClock)} {text}");
        if (won)
        {
            // MissionBest already stores this run. The 0.5 s margin treats near-ties as a new
            // best. For example, an end of 100 s with a stored 99.8 s is announced as the best
            // time.
            float best = MissionBest(_missionId, _mEndClock);
            Announce("Mission complete in " + DorviTec.Net.MissionState.ClockText(_mEndClock)
                   + (best < _mEndClock - 0.5f ? " (best on this server: " + DorviTec.Net.MissionState.ClockText(best) + ")" : " - the best time on this server!"));
            _winnerTeam = 0;
            foreach (var c in _ch47s)
                if (c.Mission && c.Landed && !c.Leaving && c.Riders.Any(r => r.Ride == c))
                {
                    c.Leaving = true; c.LeftAt = Time; c.Obj.Def = 0;
                    Announce("The Chinook takes off.");
                }
        }
        else
        {
            Announce("Mission failed. " + text);
            _winnerTeam = -1;
            // On a failure, every living human player still in the match gets placement 2.
            foreach (var n in Players.Values) if (n.InMatch && !n.Npc && n.Alive) n.Placement = 2;
        }
        SendMission(null);
        // The match is ended only while it is in the Playing or Plane phase.
        if (_phase is MatchPhase.Playing or MatchPhase.Plane) EndMatch();
    }

    private void MissionAfterEnd()
    {
        foreach (var c in _ch47s)
        {
            if (c.Leaving)
            {
                float age = (float)(Time - c.LeftAt);
                // The Chinook climbs at up to 6 units/s from 3 s on, and forward speed starts at
                // 2.5 s and caps at 45 at 11.5 s. Each call applies 1/30 of that velocity. For
                // example, at age 4 the step is (0, 0.2, 0) + Dir × 0.25.
                c.Obj.Pos += (new Vector3(0, MathF.Min(6f, age * 2f), 0) + c.Dir * Math.Clamp((age - 2.5f) * 5f, 0, 45f)) * (1f / 30f);
                foreach (var r in c.Riders)
                    if (r.Ride == c && r.Move.Mode == MoveMode.InPlane) r.Move.Pos = c.Obj.Pos + new Vector3(0, 1.5f, 0);
            }
        }
    }

    // ------------------------------------------------------------------ best times
    private float MissionBest(string id, float time)
    {
        // Any failure to read, parse or write the file makes this return the given time, so the
        // end announcement still goes out.
        try
        {
            string path = PathIn("mission_times.json");
            var d = File.Exists(path)
                ? System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, float>>(File.ReadAllText(path)) ?? new()
                : new Dictionary<string, float>();
            // The stored value is the lower of the old best and this run, or this run when the id
            // is new.
            float best = d.TryGetValue(id, out float old) ? MathF.Min(old, time) : time;
            d[id] = best;
            File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(d));
            return best;
        }
        catch { return time; }
    }
};
