/*
 * Runs the scenario loop of a PvE mission. A throttled tick brings wiped squads back, opens timed
 * crates, checks fail conditions and stage goals, and moves markers. Any change sets a dirty flag,
 * and SendMission clears that flag after it broadcasts a snapshot. The snapshot also records the
 * objective text and boss key it sent, so the tick can compare live values against them. A joining
 * player gets the current state and, if there is room, is placed beside a living crew member or at
 * the plane start.
 */
using System.Globalization;
using System.Numerics;
using LiteNetLib;
using LiteNetLib.Utils;
using DorviTec.Net;
using DorviTec.Physics;
using DorviTec.Items;
using DorviTec.Vehicles;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
namespace DorviTec.Server;

// The authoritative game server.
public sealed partial class GameServer : INetEventListener
{
    private void MissionTick()
    {
        // A nonzero result means the mission has ended, so nothing is evaluated after that.
        if (_mission == null || _mResult != 0) return;
        // Limits the tick to four checks a second; MissionBought sets _mCheckAt to 0 so a purchase
        // is checked on the very next tick.
        if (Time < _mCheckAt) return; _mCheckAt = Time + 0.25;

        MissionTickExcavators(); MissionTickUplinks(); MissionTickUnderground();

        // Squads that come back once they are wiped out.
        foreach (var t in _mThings.Values)
        {
            // Only squads that have a respawn spec and no living NPC left are handled.
            if (t.Respawn == null || t.Npcs.Any(n => n.Alive)) continue;
            // The spec is dropped for good once the stage reaches RespawnUntil, or, with no limit
            // but a RespawnStage, once the stage differs from it. Otherwise the first wiped tick
            // schedules the return after "seconds" (15 if missing), and a later tick past that
            // time respawns the squad.
            if (t.RespawnUntil >= 0 ? _mStage >= t.RespawnUntil : t.RespawnStage >= 0 && _mStage != t.RespawnStage)
                t.Respawn = null;
            else if (t.RespawnAt < 0)
                t.RespawnAt = Time + ((double?)t.Respawn["seconds"] ?? 15);
            else if (Time >= t.RespawnAt)
            {
                t.RespawnAt = -1;
                // Dead NPCs are removed from the world before the list is cleared, so no bodies
                // are orphaned.
                foreach (var n in t.Npcs) RemoveMissionNpc(n);
                t.Npcs.Clear();
                // The respawn spec's own "at" wins and falls back to the squad's original spawn
                // point.
                SpawnMissionScientists(t, t.Spec, t.Respawn["at"] ?? t.Spec["at"]);
                _mDirty = true;
            }
        }

        // Locked crates open once their timer runs out.
        foreach (var t in _mThings.Values)
            if (t.Kind == "crate" && t.CrateStarted >= 0 && !t.CrateOpened && Time - t.CrateStarted >= t.CrateSeconds)
            { t.CrateOpened = true; Announce("The locked crate is open."); _mDirty = true; }

        // While a crate countdown runs, an objective showing a "{x.left}" clock is resent about
        // once a second so the clock keeps ticking on clients.
        if (Time - _mSentAt >= 1)                             // after the last (250 ms) resend = show the true value
            if (((string)StageAt(_mStage)?["objective"])?.Contains(".left}") == true)
                if (_mThings.Values.Any(t => t.CrateStarted >= 0 && !t.CrateOpened)) _mDirty = true;
        // The objective itself may track a value.
        if (Time - _mSentAt >= 0.5)
            if (((string)StageAt(_mStage)?["objective"])?.Contains('{') == true)
                if ((Text((string)StageAt(_mStage)["objective"]) ?? "") != _mObjectiveSent) _mDirty = true;

        // The battle health bar: while a boss is alive its health has to keep reaching the
        // clients (debounced, so it adds no traffic when nothing changes).
        if (Time - _mSentAt >= 0.3)
        {
            // The live boss key is rebuilt every 0.3 s and compared with the key the last snapshot
            // recorded.
            var bs = new List<(string, float, float, Vector3)>();
            MissionBosses(bs);
            if (MissionBossKey(bs) != _mBossSent) _mDirty = true;
        }

        var members = MissionPlayers().ToList();
        // A "fail" list replaces the default wipe check: the first entry whose "when" test passes
        // ends the mission with its text. Without the list, failure needs at least one member, all
        // dead; an empty roster never fails.
        if (_mission["fail"] is JsonArray fails)
        {
            foreach (var n in fails)
                if (n is JsonObject f && f["when"] != null && MissionTest(f["when"]))
                { MissionEnd(false, Text((string)f["text"]) ?? ""); return; }
        }
        else if (members.Count > 0 && members.All(p => !p.Alive))
        { MissionEnd(false, "Everyone is dead."); return; }

        var stage = StageAt(_mStage);
        // A stage without "until" advances at once, and at most one stage advances per tick.
        if (stage != null)
            if (stage["until"] == null || MissionTest(stage["until"]))
                MissionStage(_mStage + 1);

        foreach (var m in _mMarkers)
        {
            // Moves under 0.5 m (squared distance 0.25) are ignored. A larger move updates the
            // position but forces a resend only if the last send is over a second old.
            var pos = PlaceOf(m.At, false);
            if (pos.HasValue && Vector3.DistanceSquared(pos.Value, m.Pos) > 0.25f)
            { m.Pos = pos.Value; if (Time - _mSentAt > 1) _mDirty = true; }
        }
        // Even with no change, a snapshot goes out at least every 5 seconds.
        if (_mDirty || Time - _mSentAt > 5) SendMission(null);
    }

    IEnumerable<ServerPlayer> MissionPlayers() => Players.Values.Where(p => p.InMatch && !p.Npc && !p.Vanish);

    MissionState MissionSnapshot()
    {
        var s = new MissionState { Active = _mission != null };
        if (_mission == null) return s;
        var st = StageAt(_mStage);
        s.Id = _missionId; s.Name = (string)_mission["name"] ?? _missionId;
        // An ended mission shows no objective; recording it in _mObjectiveSent gives the tick its
        // comparison value.
        s.Objective = _mResult != 0 ? "" : Text((string)st?["objective"]) ?? "";
        _mObjectiveSent = s.Objective;
        s.EndText = _mEndText;
        s.Result = _mResult;
        s.Clock = (float)(_mResult != 0 ? _mEndClock : Time - _mStart);
        // The stage is sent one-based and clamped to fit a byte.
        s.Stage = (byte)Math.Clamp(_mStage + 1, 0, 255);
        s.Stages = (byte)Math.Clamp(((JsonArray)_mission["stages"]).Count, 0, 255);
        MissionBosses(s.Bosses);
        _mBossSent = MissionBossKey(s.Bosses);        // the client holds this; no need to resend until it changes
        foreach (var m in _mMarkers)
            if (m.Placed) s.Markers.Add((Text(m.Label) ?? "", m.Pos));
        return s;
    }

    // The bosses of a scenario for the battle health bar: its bradley and its attack
    // helicopter while still alive, labelled by their marker (or the marker their spec names).
    void MissionBosses(List<(string Label, float Hp, float Max, Vector3 Pos)> into)
    {
        foreach (var t in _mThings.Values)
        {
            // A marker with id "of:" plus the thing's id labels it, else the spec's "marker" name,
            // else a default.
            var label = _mMarkers.FirstOrDefault(m => m.Id == "of:" + t.Id)?.Label ?? (string)t.Spec?["marker"];
            // The bradley's maximum is fixed at 720 and its health floored at zero; the
            // helicopter's maximum is kept at least 1.
            if (t.Kind == "bradley" && _bradley is { } br)
                into.Add((label ?? "Bradley", MathF.Max(0, br.Health), 720f, br.Pos));
            else if (t.Kind == "patrol_heli" && _heli is { Dying: false, } h)
                into.Add((label ?? "Attack helicopter", MathF.Max(0, h.Health), MathF.Max(1f, h.MaxHealth), h.Pos));
        }
    }
    /// <summary>
    /// Health is rounded up, so 359.2 becomes "Bradley:360"; fractional damage inside one point
    /// does not change the key.
    /// </summary>
    static string MissionBossKey(List<(string, float, float, Vector3)> l) =>
        string.Join("|", l.Select(b => $"{b.Item1}:{MathF.Ceiling(b.Item2)}"));

    void SendMission(ServerPlayer to)
    {
        var w = new NetDataWriter(); MissionSnapshot().Write(w);
        // A single-player send returns early without touching _mSentAt or _mDirty, so the
        // scheduled broadcast still happens.
        if (to != null)
        { if (to.Connected) to.Peer.Send(w, DeliveryMethod.ReliableOrdered); return; }

        foreach (var p in Players.Values)
            if (p.Connected && p.MapReady) p.Peer.Send(w, DeliveryMethod.ReliableOrdered);
        DemoBroadcast(w);
        _mSentAt = Time; _mDirty = false;
    }

    // A player walks into a running mission.
    void MissionJoin(ServerPlayer p)
    {
        if (!Pve)
        {   // a dormant server knows nothing — say so, or that player's client keeps the
            // ghost mission it was holding (a new client already starts that way)
            if (p.Connected)
            {
                // An empty MissionState has Active false, which clears the mission the client
                // held.
                var w = new NetDataWriter(); new MissionState().Write(w);
                p.Peer.Send(w, DeliveryMethod.ReliableOrdered);
            }
            return;
        }
        SendMission(p);
        if (InLobby && !p.Bot && p.Connected)
        {
            string why = MissionProblemHere(null);          // warn about a wrong map — once per 30 s server-wide
            if (why != null) { Notice(p, why); if (Time - _mWarnedAt > 30) { _mWarnedAt = Time; Announce(why); } }
        }
        // Entry is only possible for non-bots not yet in the match, while a mission is running and
        // unfinished, during the plane or playing phase.
        if (_mission == null || _mResult != 0 || p.InMatch || p.Bot ||
            _phase is not (MatchPhase.Plane or MatchPhase.Playing)) return;
        if (MissionPlayers().Count() >= Cfg.MaxPlayers) return;

        // Step in at a crew member who is still up, or above the entry point.
        var alive = MissionPlayers().Where(o => o.Alive && o.Move.Mode is MoveMode.Walk or MoveMode.Swim).ToList();
        // The player is reset as a fresh team-0 member with starting items.
        p.InMatch = true;
        p.Team = 0;
        p.MatchStart = Time;
        p.Inv.Clear();
        p.Kills = 0; p.DamageDealt = 0; p.Placement = 0;
        p.Health = 100f;
        GiveStartingItems(p);
        if (alive.Count > 0)
        {
            // Spawns 1.5 m off the first walking or swimming member and 0.3 m up, ungrounded, then
            // nudged out of any rock.
            var up = alive[0].Move.Pos + new Vector3(1.5f, 0.3f, 1.5f);
            p.Move = new MoveState { Mode = MoveMode.Walk, Pos = up, Grounded = false, AirPeakY = up.Y };
            NudgeOutOfRock(ref p.Move);
        }
        else
            p.Move = new MoveState { Mode = MoveMode.Freefall, Pos = _planeStart };
        Notice(p, "You joined the mission: " + (string)_mission["name"] + ".");
        RosterDirty();
    }

    // --- scenario text & data ----------------------------------------------------

    string Text(string s)
    {
        // Null, empty or brace-free strings come back unchanged.
        if (string.IsNullOrEmpty(s) || !s.Contains('{')) return s;
        // Only string and numeric variables are substituted, in invariant culture, so 2.5 always
        // prints as "2.5".
        foreach (var v in _mVars)
            if (v.Value is string || v.Value is int || v.Value is float || v.Value is double)
                s = s.Replace("{" + v.Key + "}", Convert.ToString(v.Value, CultureInfo.InvariantCulture));
        if (s.Contains("{have.") || s.Contains("{price.") || s.Contains("{left."))
            s = Regex.Replace(s, @"\{(have|price|left)\.([^}]+)\}", m =>
            {
                // "have" sums the item across living members ("0" for an unknown item); "left"
                // counts living NPCs of the named thing.
                switch (m.Groups[1].Value)
                {
                    case "have":
                        var d = ItemDefs.Get(m.Groups[2].Value);
                        return d == null ? "0" : MissionPlayers().Where(p => p.Alive).Sum(p => p.Inv.Count(d.Id)).ToString();
                    case "price":
                        return MissionPrice(m.Groups[2].Value).ToString();
                    default:
                        return _mThings.TryGetValue(m.Groups[2].Value, out var b) ? b.Npcs.Count(n => n.Alive).ToString() : "0";
                }
            });
        s = TextMore(s);
        s = MissionTextExcavators(s);
        // An unstarted crate shows its full time, an opened one zero; a 60 s crate started 12.4 s
        // ago shows 48 s, never below zero.
        if (s.Contains(".left}"))
            foreach (var t in _mThings.Values)
                if (t.CrateSeconds > 0)
                    s = s.Replace("{" + t.Id + ".left}",
                        MissionState.ClockText(t.CrateOpened ? 0 : t.CrateStarted < 0 ? (float)t.CrateSeconds : (float)Math.Max(0, Math.Ceiling(t.CrateSeconds - (Time - t.CrateStarted)))));
        return s;
    }

    /// <summary>
    /// Names are matched case-insensitively; any other vehicle costs 0.
    /// </summary>
    int MissionPrice(string vehicle) => vehicle.ToLowerInvariant() switch
    {
        "rhib"        => Cfg.RhibPrice,
        "rowboat"     => Cfg.RowboatPrice,
        "minicopter"  => Cfg.MinicopterPrice,
        _ => 0
    };

    /// <summary>
    /// Accepts an int, a double truncated toward zero, or a "price.x" string: "price.rhib" yields
    /// Cfg.RhibPrice; anything else gives the fallback.
    /// </summary>
    int MissionNumber(JsonNode n, int fallback)
    {
        if (n is not JsonValue v) return fallback;
        if (v.TryGetValue(out int i)) return i;
        if (v.TryGetValue(out double d)) return (int)d;
        if (v.TryGetValue(out string s) && s.StartsWith("price."))
            return MissionPrice(s[6..]);
        return fallback;
    }

    void MissionBought(VehicleType type)
    {
        if (_mission == null || _mResult != 0) return;
        // Stored lowercased, the same form MissionPrice matches.
        _mBought.Add(type.ToString().ToLowerInvariant());
        _mCheckAt = 0;
    }

    // A "$name" that names a text variable stands for its value; anything else stays as written.
    string VarText(string s)
        => s != null && s.StartsWith("$") && _mVars.TryGetValue(s[1..], out var o) && o is string t ? t : s;
}
