using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Globalization;
using System.Net.Http;
using System.Net.Sockets;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using LiteNetLib;
using LiteNetLib.Utils;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using DorviTec.Map;
using DorviTec.Physics;
using DorviTec.Items;
using DorviTec.Vehicles;
using DorviTec.Net;

namespace DorviTec.Server;

//========================================================================
//  GAME SERVER
//========================================================================
public sealed partial class GameServer : INetEventListener
{
    //-------------------------------------------------------------------
    //  UNDERGROUND CREWS
    //
    //  A "station_crews" mission puts scientists at underground stations
    //  and, optionally, more of them down the tunnels beside each station.
    //  Tunnel spots come from Rust's own dweller points, snapped to the
    //  floor and kept only when a walk from them reaches the track.
    //-------------------------------------------------------------------
private List<Vector3> UTunnelSpots(UStation st, float within = 440f)
{
    var branches = new List<List<Vector3>>();
    var net = Map.RailNet;
    foreach (MapPrefab t in Map.Prefabs.Where(p => MathX.Dist2D(p.Pos, st.Track) < within).OrderBy(p => MathX.Dist2D(p.Pos, st.Track)))
    {
        List<Vector3> rust = RustUndergroundNpcPoints(t, stationSpawner: false);
        if (rust.Count == 0) continue;

        var track = new List<Vector3>();
        foreach (RailNetwork.Line ln in net.Lines)
        {
            // Cheap bounding-box test before the per-metre sampling below. It skips lines that are
            // not prefab lines or that lie wholly outside TurretRange of the piece.
            if (!ln.Prefab || ln.Max.X < t.Pos.X - 70f || ln.Min.X > t.Pos.X + 70f ||
                ln.Max.Z < t.Pos.Z - 70f || ln.Min.Z > t.Pos.Z + 70f) continue;
            // Samples the line every unit of length. A sample is kept when it is within 70 m
            // across and 3 m in height of the piece.
            for (float f = 0; f <= ln.Length; f++)
            {
                Vector3 w = RailNetwork.Point(ln, f);
                if (MathX.Dist2D(w, t.Pos) < 70f && MathF.Abs(w.Y - t.Pos.Y) < 3f) track.Add(w);
            }
        }

        int searched = 0;
        var walked = new List<Vector3>();
        foreach (Vector3 rp in rust)
        {
            Vector3? cast = URustSpot(rp);
            if (cast is not Vector3 p || !UFree(p)) continue;
            // Floods from the spot over up to 2500 cells within 25 m. It reaches the track when a
            // cell lies within 2 m of a track sample (squared distance under 4). The cell counts
            // are summed only for the log.
            searched += UFlood(new[] { p }, p, 25f, 2500, q => track.Any(w => Vector3.DistanceSquared(w, q) < 4f), out bool reachesTrack).Count;
            if (reachesTrack) walked.Add(p);
        }
        Log.Game($"mission {_missionId}: tunnel piece {Path.GetFileNameWithoutExtension(t.Path)} at {t.Pos.X:F0},{t.Pos.Z:F0}: {walked.Count} of Rust's {rust.Count} dweller points walked to from the track ({searched} floor cells searched, {track.Count} track points)");
        // Fisher–Yates shuffle. Math.Min keeps j within 0..i even when the draw times (i+1)
        // reaches i+1.
        for (int i = walked.Count - 1; i > 0; i--)
        {
            int j = Math.Min(i, (int)(_mRng.Next() * (i + 1)));
            (walked[i], walked[j]) = (walked[j], walked[i]);
        }
        if (walked.Count > 0) branches.Add(walked);
        // Pieces come nearest first, so at most the three nearest pieces with a reachable spot are
        // used.
        if (branches.Count >= 3) break;
    }

    // Round-robin across the branches, so the spots alternate between tunnel pieces.
    var spots = new List<Vector3>();
    // Takes one spot from each branch in turn. Branches of 3, 1 and 2 spots give a0, b0, c0, a1,
    // c1, a2.
    for (int i = 0; branches.Any(b => b.Count > i); i++)
        foreach (var b in branches)
            if (b.Count > i) spots.Add(b[i]);
    return spots;
}

    // The way down nearest a place: a station or the top of a stairwell, at ground height.
    private Vector3? UWayDown(Vector3 near)
    {
        Vector3? bestPos = null;
        float best = float.MaxValue;
        foreach (var p in Map.Prefabs)
        {
            if (p.Path == null) continue;
            // Keeps stations, and stairwells whose path names a stairwell but not its bottom.
            // Gives null when no prefab qualifies.
            var k = DorviTec.Map.UndergroundRail.Classify(p.Path);
            if (k != DorviTec.Map.UndergroundRail.Kind.Entrance &&
                !(k == DorviTec.Map.UndergroundRail.Kind.WayDown &&
                  p.Path.Contains("stairwell", StringComparison.OrdinalIgnoreCase) &&
                  !p.Path.Contains("bottom", StringComparison.OrdinalIgnoreCase))) continue;
            float d = MathX.Dist2D(p.Pos, near);
            if (d < best) { best = d; bestPos = new Vector3(p.Pos.X, Map.Height(p.Pos.X, p.Pos.Z), p.Pos.Z); }
        }
        return bestPos;
    }

    // An underground station a cast can start at.
    private UStation? UStationPick(JsonObject o)
    {
        var all = UStations();
        if (all.Count == 0) return null;
        string how = (string?)o["pick"] ?? "random";

        // "$name" takes the station nearest the place bound to that name.
        if (how.StartsWith("$"))
        {
            // An unbound name, or one not bound to a place, gives null with no fallback to another
            // pick.
            if (!_mVars.TryGetValue(how[1..], out var vo) || vo is not Vector3 kept) return null;
            return all.OrderBy(s => Vector3.DistanceSquared(s.Track, kept)).First();
        }

        var alive = MissionPlayers().Where(p => p.Alive).Select(p => p.Move.Pos).ToList();
        // Centre of the living mission players, or the origin when none are alive.
        Vector3 centre = alive.Count > 0 ? alive.Aggregate((a, b) => a + b) / alive.Count : Vector3.Zero;

        // Prefer a station outside every safe zone that has a platform; if
        // there is none, any station still serves the mission rather than failing outright.
        var ok = all.Where(s => s.Track != s.Pre.Pos &&
                                !Map.SafeZones.Any(z => z.Contains(s.Track)) &&
                                UPlatform(s).Count > 0).ToList();
        if (ok.Count == 0) ok = all;
        UStation s = how switch
        {
            "nearest"  => ok.OrderBy(s => MathX.Dist2D(s.Track, centre)).First(),
            "farthest" => ok.OrderByDescending(s => MathX.Dist2D(s.Track, centre)).First(),
            _          => ok[(int)(_mRng.Next() * ok.Count) % ok.Count],
        };
        return s;
    }

    // Where a mission's act goes — a place, not an item.
    //   {"thrown":"explosive.timed","surface":true}
    //     the latest thrown item of that kind that lies above ground
    //   {"underground":"station"}
    //     at the station picked by "pick", which defaults to random;
    //   "point": "track" (the default), "platform" or "entrance"
    private Vector3? MissionPlaceUnderground(JsonObject o)
    {
        if (o["thrown"] is JsonValue um && (bool?)o["surface"] is true) {
            var rd = ItemDefs.Get((string)um!);
            if (rd == null) return null;
            // Scans from the end, so the latest matching throw wins.
            for (int i = _mThrown.Count - 1; i >= 0; i--)
                if (_mThrown[i].Item1 == rd.Id && AboveGround(_mThrown[i].Item2)) return _mThrown[i].Item2;
            return null;
        }
        if (o["underground"] is not JsonValue w || (string?)w != "station") return null;
        var s = UStationPick(o);
        if (s == null) return null;
        switch ((string?)o["point"] ?? "track")
        {
            // With no platform spot free, this falls back to the prefab centre at floor height.
            case "platform": return UNextSpot(s) ?? new Vector3(s.Pre.Pos.X, s.Floor, s.Pre.Pos.Z);
            case "entrance": return UWayDown(s.Track);  // the way down nearest the station, at ground height
            default: return s.Track;                    // a point ON the line, so it is walkable by track from any other station
        }
    }
    /// <summary>
    /// Anything higher than 4 m below the terrain height counts as above ground.
    /// </summary>
    private bool AboveGround(Vector3 p) => p.Y > Map.Height(p.X, p.Z) - 4f;

    // Whether a thrown item of the given kind lies above ground, optionally
    // within a radius of a place.
    private bool? MissionTestUnderground(JsonObject o)
    {
        if (o["thrown"] is JsonValue ject && (bool?)o["surface"] is true)
        {
            var rd = ItemDefs.Get((string)ject!);
            if (rd == null) return false;
            Vector3? at = null; float radius = 0;
            if (o["at"] != null) {
                at = PlaceOf(o["at"], false);
                if (at == null) return false;
                radius = (float?)o["radius"] ?? PlaceRadius(o["at"]);
            }
            foreach (var t in _mThrown) if (t.Item1 == rd.Id && AboveGround(t.Item2) &&
                (at == null || MathX.Dist2D(t.Item2, at.Value) <= radius)) return true;
            return false;
        }
        // Null means this is not a thrown-item test. An unknown item kind above returns false
        // instead.
        return null;
    }
    private bool MissionActionUnderground(JsonObject o)
    {
        // False means this is not a station_crews action, so other handlers can take it.
        if (o["spawn"] is not JsonValue sp || (string?)sp != "station_crews") return false;
        string id = (string?)o["id"] ?? "crews";
        var mt = new MissionThing { Id = id, Kind = "scientist", Spec = o, Seen = true };
        int stations = Math.Clamp((int?)o["stations"] ?? 3, 1, 12);
        int each = Math.Clamp((int?)o["count"] ?? 4, 1, 12);
        Vector3? from = PlaceOf(o["from"], false);
        var home = UCrewStations(from, stations);
        // Returns true because the action was handled, even though nothing spawned.
        if (home.Count == 0) { Log.Warn($"mission {_missionId}: no underground station for {id}"); return true; }
        bool heavy = (string?)o["kind"] == "heavy";
        int n = 0;
        foreach (var s in home)
        {
            var g = new List<ServerPlayer>();
            for (int i = 0; i < each; i++)
            {
                Vector3? sp2 = UNextSpot(s);
                Vector3 at = sp2 ?? new Vector3(s.Pre.Pos.X, s.Floor, s.Pre.Pos.Z);
                var sci = AddScientist(at, heavy, (string?)o["gun"], (float?)o["health"] ?? 0, (float?)o["roam"] ?? 6f, _mRng, ledge: true);
                // Carried items go only to the first scientist of the last station.
                if (i == 0 && n == home.Count - 1 && o["carry"] is JsonArray carry)
                    foreach (JsonNode? ci in carry) { var (el, amt) = ItemSpec((string)ci!); if (el != null) sci.Inv.Give(new Item(el.Id, amt)); }
                mt.Npcs.Add(sci);
                g.Add(sci);
            }
            if (o["marker"] is JsonValue lab)
            {
                string mid = $"of:{id}:{n}";
                // Drops any marker with the same id first, so running the action again does not
                // duplicate it.
                _mMarkers.RemoveAll(m => m.Id == mid);
                _mMarkers.Add(new MissionMarker { Id = mid, Label = (string)lab!, Stage = _mStage, Keep = (bool?)o["keep"] == true, Pos = new Vector3(s.Pre.Pos.X, s.Floor, s.Pre.Pos.Z) });
                _uCrewMarks.Add((mid, g)); // cleared when the whole crew is down
            }
            Log.Game(string.Create(CultureInfo.InvariantCulture, $"mission {_missionId}: {each} scientists at the station at {s.Pre.Pos.X:F0},{s.Floor:F1},{s.Pre.Pos.Z:F0} ({Math.Min(each, s.RustCount)} on Rust's own dweller points)"));
            n++;
        }
        _mThings[id] = mt;

        int tn = Math.Clamp((int?)o["tunnel"] ?? 0, 0, 12);
        if (tn > 0)
        {
            // Some more down the tunnels beside each station.
            string tid = (string?)o["tunnel_id"] ?? $"{id}_tunnel";
            var mtc = new MissionThing { Id = tid, Kind = "scientist", Spec = o, Seen = true };
            var used = new List<Vector3>();
            foreach (var s in home)
            {
                int made = 0;
                foreach (var spot in UTunnelSpots(s))
                {
                    // tn caps the scientists per station. Extra spots are dropped.
                    if (made >= tn) break;
                    // The used list spans all stations, so stations that share tunnel pieces do
                    // not stack scientists. HazardCell is compared against squared distance.
                    if (used.Any(u => Vector3.DistanceSquared(u, spot) < 16f)) continue;
                    var sci = AddScientist(spot, heavy, (string?)o["gun"], (float?)o["health"] ?? 0, 4f, _mRng, ledge: true);
                    mtc.Npcs.Add(sci);
                    used.Add(spot); made++;
                }
                Log.Game($"mission {_missionId}: {made} scientists in the tunnels by the station at {s.Pre.Pos.X:F0},{s.Pre.Pos.Z:F0}");
            }
            _mThings[tid] = mtc;
        }
        return true;
    }
    private List<UStation> UCrewStations(Vector3? from, int want)
    {
        var all = UStations();
        var ok = all.Where(s => s.Track != s.Pre.Pos &&
                                !Map.SafeZones.Any(z => z.Contains(s.Track))).ToList();   // see UStationPick
        RailNetwork net = Map.RailNet;
        // With no start place, or one off the rail network, this takes the first stations in
        // UStations order.
        if (from == null || !net.Nearest(from.Value, out int ci, out float cf))
            return ok.Take(want).ToList();

        // Stations the crew can reach by rail from where they are, cheapest
        // ride first. A ride counts only when it ends within a few metres of
        // the station's track point; the station right beside them needs no ride.
        var home = ok.OrderBy(s => Vector3.DistanceSquared(s.Track, from.Value)).FirstOrDefault();
        var reach = new List<(UStation S, float D)>();
        Vector3 land = default;
        float cost = default;
        foreach (var s in ok)
        {
            if (s == home && Vector3.Distance(s.Track, from.Value) < 120f) continue; // here, or a step away: no ride
            float best = float.MaxValue;
            // Tries both directions along the line and keeps the cheaper ride.
            foreach (int dir in new[] { 1, -1 })
            {
                Vector3 tgt = s.Track;
                // land and cost are read only when Route found a path, since a failed call may
                // leave them from an earlier try.
                if (net.Route(ci, cf, dir, p => Vector3.Distance(p, tgt), 6000f, out land, out cost) != null &&
                    Vector3.Distance(land, tgt) < 15f)
                    best = MathF.Min(best, cost);
            }
            if (best < float.MaxValue) reach.Add((s, best));
        }
        var pick = reach.OrderBy(x => x.D).Select(x => x.S).Take(want).ToList();
        // When no station is reachable by rail, this takes the nearest stations by straight
        // distance, other than home.
        if (pick.Count == 0) pick = ok.OrderBy(s => Vector3.DistanceSquared(s.Track, from.Value)).Where(s => s != home).Take(want).ToList();
        Log.Game($"mission {_missionId}: {reach.Count} stations by rail from {from.Value.X:F0},{from.Value.Y:F0},{from.Value.Z:F0}; crews at {pick.Count}");
        return pick;
    }
    // When every scientist of a marked crew is dead, its station marker comes down.
    private void MissionTickUnderground()
    {
        // a cleared station takes its marker down too, so the map does not keep pointing at nothing
        for (int i = _uCrewMarks.Count - 1; i >= 0; i--)
            if (!_uCrewMarks[i].Crew.Any(n => n.Alive))
            {
                string mid = _uCrewMarks[i].Mark;
                // Announces only when a marker was still there to remove.
                if (_mMarkers.RemoveAll(m => m.Id == mid) > 0) { Announce("A station is cleared."); _mDirty = true; }
                _uCrewMarks.RemoveAt(i);
            }
    }
    private void MissionClearUnderground() => _uCrewMarks.Clear();
    // Put a player beside a living mission scientist, for checking a crew in place.
    // `tunnel` picks one from the tunnel crews; anything else one from the station crews.
    private string UndergroundTp(ServerPlayer? p, string which)
    {
        if (p == null) return "no such player";
        // Tunnel crews are found only by an id ending in "_tunnel". Station crews are found only
        // when they carry a marker.
        ServerPlayer? n = (which == "tunnel"
            ? _mThings.Where(kv => kv.Key.EndsWith("_tunnel")).SelectMany(kv => kv.Value.Npcs)
            : _uCrewMarks.SelectMany(c => c.Crew)).FirstOrDefault(n => n.Alive);
        if (n == null) return "no living " + which + " scientist";
        Vector3 at = n.Move.Pos;
        Vector3? stand = null;
        // Tries 8 points 45° apart on a 4 m circle, and the first standable one wins.
        for (int i = 0; i < 8 && stand == null; i++)
        {
            float a = i * MathF.PI / 4;
            stand = StandSpot(at.X + MathF.Cos(a) * 4, at.Z + MathF.Sin(a) * 4, at.Y);
        }
        // Without a standing spot, this lands 0.5 m above the scientist.
        p.Move.Pos = stand ?? at + new Vector3(0, 0.5f, 0);
        // Zeroes velocity so the player keeps no momentum from before the jump.
        p.Move.Vel = System.Numerics.Vector3.Zero;
        return string.Create(CultureInfo.InvariantCulture, $"teleported beside {which} scientist #{n.Id} at {at.X:F1},{at.Y:F1},{at.Z:F1}");
    }

}
