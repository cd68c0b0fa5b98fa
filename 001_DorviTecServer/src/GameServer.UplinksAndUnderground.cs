using System.Globalization;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using LiteNetLib;
using LiteNetLib.Utils;
using DorviTec.Items;
using DorviTec.Map;
using DorviTec.Net;
using DorviTec.Physics;
using DorviTec.Vehicles;

namespace DorviTec.Server;

public sealed partial class GameServer
{
    // === the satellite uplinks: a box at each spot of the satellite dish nearest the mission's place ===
    private bool SpawnUplinks(MissionThing t, JsonObject o)
    {
        // a dish without spots of its own gets a single box right at the dish
        var at = PlaceOf(o["at"], false) ?? Vector3.Zero;
        // Nearest dish by ground distance. Without a place, the map origin is used.
        var dish = Enumerable.OrderBy(FindMonuments("satellite_dish"), m => MathX.Dist2D(m.Pos, at)).ToList();
        if (dish.Count == 0) { Log.Warn($"mission {_missionId}: no satellite dish for {t.Id}"); return false; }
        var spots = DishSpots(dish[0]);
        if (spots == null) { spots = new List<Vector3> { dish[0].Pos }; }
        var name = (string?)o["name"] ?? UplinkName;
        // Each box gets a random yaw.
        var boxes = spots.Select(sp => CreateContainer(LootKind.Storage, sp, _mRng.Next() * MathF.PI * 2f, name, 12)).ToList();
        _mUplinks[t.Id] = boxes;
        t.Entity = boxes[0];
        if (o["marker"] is JsonValue mk) for (var i = 0; i < boxes.Count; i++) _mMarkers.Add(new MissionMarker
        { Id = "of:" + t.Id + (i == 0 ? "" : ":" + i), Label = (string?)mk!, At = new JsonObject { ["pos"] = new JsonArray(boxes[i].Net.Pos.X, boxes[i].Net.Pos.Y, boxes[i].Net.Pos.Z) }, Stage = _mStage, Keep = (bool?)o["keep"] ?? false, Pos = boxes[i].Net.Pos });
        Log.Game(string.Create(CultureInfo.InvariantCulture, $"mission {_missionId}: {boxes.Count} {name} boxes at the satellite dish: {string.Join("; ",
            boxes.Select(b => $"{b.Net.Pos.X:F1},{b.Net.Pos.Y:F1},{b.Net.Pos.Z:F1}"))}"));
        return true;
    }

    // === the satellite: a rocket started high in the sky, aimed so that it falls onto the mission's place ===
    private bool SpawnSatellite(MissionThing t, JsonObject o)
    {
        if (PlaceOf(o["at"], true) is not Vector3 impact) { Log.Warn($"mission {_missionId}: the satellite {t.Id} has no place"); return false; }
        var ang = _mRng.Next() * MathF.PI * 2f;
        // how far off straight down it falls
        const float downEdge = 0.18f;
        // A sideways part of 0.18 against -1 down tilts the path about 10° off vertical, in a
        // random direction.
        var vel = Vector3.Normalize(new Vector3(MathF.Cos(ang) * downEdge, -1f, MathF.Sin(ang) * downEdge)) * SatelliteSpeed;
        const float lead = 9f;                        // seconds of flight to the impact
        var gravity = new Vector3(0, -2.4525f, 0);
        // Backs the start off along the velocity and undoes the fall for the same 9 s. Gravity
        // alone lifts it 0.5 × 2.4525 × 81 ≈ 99.3 m. The velocity adds about 0.984 ×
        // SatelliteSpeed × 9 m more.
        var pos = impact - vel * lead - 0.5f * gravity * lead * lead;   // where it starts, so that it hits the place after that flight
        var obj = new SObject { Id = NextId(), Kind = 1, Def = ItemDefs.Rockets, Pos = pos, Vel = vel,
            Fuse = Time + lead + 8, Shell = SatelliteBlast };
        _objects.Add(obj);
        _mSats[t.Id] = new MSat { Obj = obj, Impact = impact, Due = Time + lead };
        MissionMarkerOf(t.Id, o, impact);
        Log.Game(string.Create(CultureInfo.InvariantCulture, $"mission {_missionId}: the satellite {t.Id} falls onto {impact.X:F0},{impact.Y:F1},{impact.Z:F0} from {pos.Y - impact.Y:F0} m up"));
        return true;
    }

    // === the state of the rails mission for the monitor: trains, crews, keycard swipes, uplinks and satellites ===
    private string RailsStatus()
    {
        var inv = CultureInfo.InvariantCulture;
        var s = new System.Text.StringBuilder();
        foreach (var t in _mThings.Values.Where(t => t.Kind == "train" && t.Veh != null))
            s.Append(string.Create(inv, $"train {t.Id} at {t.Veh!.State.Pos.X:F1} {t.Veh.State.Pos.Y:F1} {t.Veh.State.Pos.Z:F1} speed {t.Veh.State.Speed:F1} line {t.Veh.State.RailLine} driver {(t.Veh.Driver == null ? "none" : t.Veh.Driver.Npc ? "npc" : "player")} crew {t.Npcs.Count(n => n.Alive)}/{t.Npcs.Count} aboard {t.Npcs.Count(n => n.Alive && n.Vehicle == t.Veh)}; "));
        foreach (var t in _mTrains.Values)
            s.Append($"crew of {t.Id}: {string.Join(" ", t.Crew.Select(c => $"#{c.Id}{(c.Alive ? "" : " dead")}{(c.Inv.AllItems().Any(i => i.Def?.Short?.StartsWith("keycard") == true) ? " card" : "")}"))}; ");
        // Several swipes at one door count once.
        s.Append($"swipes {_mSwipes.Select(s => s.Door).Distinct().Count()}; ");
        foreach (var (p, q) in _mUplinks) s.Append(string.Create(inv, $"uplink {p}: {string.Join(", ", q.Select(b => $"{b.Id} at {b.Net.Pos.X:F1} {b.Net.Pos.Y:F1} {b.Net.Pos.Z:F1}"))}; "));
        foreach (var (p, q) in _mSats) s.Append(string.Create(inv, $"satellite {p} {(q.Landed ? "landed" : "falling")} at {q.Impact.X:F1} {q.Impact.Y:F1} {q.Impact.Z:F1}; "));
        return s.ToString();
    }

    // every underground station on the map, with its floor height and the nearest track point (kept for as long as the map is)
    private List<UStation> UStations()
    {
        // Cached per map object; a different map rebuilds the list.
        if (_uStations != null && ReferenceEquals(_uStationsFor, Map)) return _uStations;
        _uStationsFor = Map; _uStations = new List<UStation>();
        var net = Map.RailNet;
        foreach (var p in Map.Prefabs)
            if (p.Path != null && p.Path.Contains("/tunnel-station/", StringComparison.OrdinalIgnoreCase))
            {
                // A "-we" piece runs along X unless it is turned near a quarter turn (|sin yaw| >
                // 0.7, yaw within about 45° of 90° or 270°), which swaps the axis.
                var s = new UStation { Pre = p, AlongX = Path.GetFileNameWithoutExtension(p.Path).Contains("-we", StringComparison.OrdinalIgnoreCase) ^ MathF.Abs(MathF.Sin(MathX.Rad(p.Euler.Y))) > 0.7f };
                s.Floor = World.GroundHeight(p.Pos.X, p.Pos.Z, 0.4f, p.Pos.Y + 6f, _probe);
                s.Track = p.Pos;                                      // the station itself when no track is within 30 m
                if (net.Nearest(p.Pos, out var ri, out var rt) && Vector3.Distance(RailNetwork.Point(net.Lines[ri], rt), p.Pos) < 30)
                    s.Track = RailNetwork.Point(net.Lines[ri], rt) + new Vector3(0, 0.26f, 0);
                _uStations.Add(s);
            }
        return _uStations;
    }

    // the dweller points of a station or a straight tunnel piece in world coordinates, turned by the piece's name and variant
    private static List<Vector3> RustUndergroundNpcPoints(MapPrefab p, bool stationSpawner)
    {
        var pts = new List<Vector3>();
        if (p.Path == null) return pts;
        var name = Path.GetFileNameWithoutExtension(p.Path).ToLowerInvariant();
        var cut = name.LastIndexOf('-');
        // Only names ending in "-<number>" have points.
        if (cut < 0 || !int.TryParse(name[(cut + 1)..], out var variant)) return pts;
        var mirror = name.Contains("-we-");
        var highSeed = (variant & 1) == 1;          // odd variants are turned the other way
        Vector3[]? local = null;
        if (p.Path.Contains("/tunnel-station/", StringComparison.OrdinalIgnoreCase))
            local = stationSpawner ? RustStationNpc : RustStationStrip;
        else if (p.Path.Contains("/autospawn/tunnel/", StringComparison.OrdinalIgnoreCase) && name.StartsWith("straight-") && !stationSpawner)
            local = (variant is 0 or 1) ? RustStraightA : (variant is 4 or 5) ? RustStraightC : null;
        if (local == null) return pts;
        foreach (var q in local)
        {
            // An odd variant is turned half round. A "-we-" piece is turned a quarter turn, one
            // way or the other by the variant.
            var d = !mirror ? (highSeed ? new Vector3(-q.X, q.Y, -q.Z) : q)
                            : (highSeed ? new Vector3(-q.Z, q.Y, q.X) : new Vector3(q.Z, q.Y, -q.X));
            pts.Add(MonumentEntities.ToWorld(p, d));
        }
        return pts;
    }

    // a floor to stand on at a point, or else the first one found in rings of 0.5, 1 and 1.5 m around it
    private Vector3? URustSpot(Vector3 w)
    {
        // Looks from just below the point, so a floor at its own height counts.
        var down = StandSpot(w.X, w.Z, w.Y - 0.1f);
        if (down.HasValue) return down.Value;
        foreach (var r in new[] { 0.5f, 1.0f, 1.5f })
            for (var i = 0; i < 8; i++)
            {
                // Eight directions 45° apart on each ring.
                var a = i * MathF.PI / 4f;
                var s = StandSpot(w.X + MathF.Cos(a) * r, w.Z + MathF.Sin(a) * r, w.Y - 0.1f);
                if (s.HasValue) return s;
            }
        return null;
    }

    // a flood over the walkable floor cells reachable from the seeds, a metre grid within `radius` of `centre`, up to `cap` cells
    private HashSet<long> UFlood(IEnumerable<Vector3> seeds, Vector3 centre, float radius, int cap = 15000)
        => UFlood(seeds, centre, radius, cap, null, out _);

    // the same flood, stopping at the first cell that meets `goal`
    private HashSet<long> UFlood(IEnumerable<Vector3> seeds, Vector3 centre, float radius, int cap, Func<Vector3, bool>? goal, out bool found)
    {
        found = false;
        var seen = new HashSet<long>();
        var q = new Queue<Vector3>();
        var sc = new List<Box>();
        // room to stand: nothing between half a metre and 1.7 m above the cell
        bool Fits(Vector3 c) => !BradleyPatrol.BoxBlocks(World, c, c.Y + 0.5f, c.Y + 1.7f, 0.3f, sc) && !World.MeshBlocks(c, c.Y + 0.5f, c.Y + 1.7f, 0.3f);
        foreach (var s in seeds)
        {
            var x = MathF.Round(s.X); var z = MathF.Round(s.Z);
            var y = World.GroundHeight(x, z, 0.3f, s.Y + 0.6f, sc);
            // Skips a seed whose floor lies more than 0.8 m from its own height, such as one over
            // a drop.
            if (MathF.Abs(y - s.Y) > 0.8f) continue;
            var c = new Vector3(x, y, z);
            if (seen.Add(UCellKey(c))) q.Enqueue(c);
        }
        // The cap is checked against seen cells, queued ones included, so one expansion can take
        // the set a few cells past it.
        while (q.Count > 0 && seen.Count < cap)
        {
            var c = q.Dequeue();
            // The goal is tested as cells leave the queue, so cells queued after the found one are
            // still in the returned set.
            if (goal != null && goal(c)) { found = true; break; }
            foreach (var d in new (int dx, int dz)[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
            {
                var nx = c.X + d.dx; var nz = c.Z + d.dz;
                if (MathX.Dist2D(new Vector3(nx, 0, nz), centre) > radius) continue;
                // the step: the floor half-way and at the next cell no more than 0.7 m down
                var mid = World.GroundHeight((c.X + nx) / 2f, (c.Z + nz) / 2f, 0.3f, c.Y + 0.525f, sc);
                if (mid < c.Y - 0.7f) continue;
                var ny = World.GroundHeight(nx, nz, 0.3f, mid + 0.525f, sc);
                if (ny < mid - 0.7f) continue;
                var next = new Vector3(nx, ny, nz);
                if (seen.Contains(UCellKey(next)) || !Fits(next)) continue;
                // and a clear line over the step at 0.9 m and at 1.5 m up
                var top = MathF.Max(c.Y, ny);
                if (!World.LineOfSight(new Vector3(c.X, top + 0.9f, c.Z), new Vector3(nx, top + 0.9f, nz))) continue;
                if (!World.LineOfSight(new Vector3(c.X, top + 1.5f, c.Z), new Vector3(nx, top + 1.5f, nz))) continue;
                seen.Add(UCellKey(next));
                q.Enqueue(next);
            }
        }
        return seen;
    }
    // grid key for a flood cell: X and Z rounded to metres (offset by 1,000,000), floor height in half-metres
    private static long UCellKey(Vector3 p) => ((long)((int)MathF.Round(p.X) + 1_000_000) << 38) | ((long)((int)MathF.Round(p.Z) + 1_000_000) << 17) | (uint)((int)MathF.Round(p.Y * 2) + 50_000);
    // a spot is in the flood when a flood cell lies within a metre of it and half a metre up or down
    private static bool UInFlood(HashSet<long> flood, Vector3 p)
    {
        for (var dx = -1; dx <= 1; dx++) for (var dz = -1; dz <= 1; dz++) for (var dy = -1; dy <= 1; dy++)
            if (flood.Contains(UCellKey(new Vector3(MathF.Round(p.X) + dx, p.Y + dy * 0.5f, MathF.Round(p.Z) + dz)))) return true;
        return false;
    }

    // a station's standing places: Rust's dweller points and loot strip points that have a floor and head room, each group
    // shuffled; a station with none of them gets the grid at once
    private List<Vector3> UPlatform(UStation st)
    {
        if (st.Spots != null) return st.Spots;
        st.Spots = new List<Vector3>();
        var net = Map.RailNet;
        var pts = RustUndergroundNpcPoints(st.Pre, true)!;
        var strip = RustUndergroundNpcPoints(st.Pre, false)!;
        var inner = new List<Vector3>();
        var stand = new List<Vector3>();
        foreach (var w in pts)
            if (URustSpot(w) is Vector3 f && UFree(f)) inner.Add(f);
        foreach (var w in strip)
            if (URustSpot(w) is Vector3 f && UFree(f) && !net.Near(f, 2.2f)) stand.Add(f);
        // each group in a shuffled order, so the dwellers do not clump at the first points of the list
        UShuffle(inner); UShuffle(stand);
        st.Spots.AddRange(inner); st.Spots.AddRange(stand);
        st.RustCount = st.Spots.Count;
        Log.Game($"mission {_missionId}: station at {st.Pre.Pos.X:F0},{st.Pre.Pos.Z:F0}: {inner.Count} of Rust's dweller points + {stand.Count} loot strip points, floor {st.Floor:F1}");
        if (st.Spots.Count == 0) UPlatformGrid(st);
        return st.Spots;
    }

    private void UShuffle(List<Vector3> l)
    {
        for (var i = l.Count - 1; i > 0; i--)
        {
            // Math.Min keeps j within 0..i should the draw come out at exactly 1.
            var j = Math.Min(i, (int)(_mRng.Next() * (i + 1)));
            (l[i], l[j]) = (l[j], l[i]);
        }
    }

    // more standing places of a station: a grid 160 m along it and 32 m across, kept where the flood from the points it has reaches
    private void UPlatformGrid(UStation st)
    {
        if (st.GridDone) return;   // once per station
        st.GridDone = true;
        var net = Map.RailNet;
        var members = st.Spots!.ToList();
        // A 90 m radius covers the farthest grid corner, about 81.6 m out (80 along, 16 across).
        // With no points to flood from, every grid spot that passes is kept.
        var flood = members.Count > 0 ? UFlood(members, st.Pre.Pos, 90f) : null;
        var gridded = new List<Vector3>();
        var shut = 0;
        for (var a = -80f; a <= 80f; a += 4f)
            for (var b = -16f; b <= 16f; b += 2f)
            {
                var x = st.Pre.Pos.X + (st.AlongX ? a : b);
                var z = st.Pre.Pos.Z + (st.AlongX ? b : a);
                if (StandSpot(x, z, st.Floor) is not Vector3 g) continue;
                if (net.Near(g, 3.2f) || !UFree(g)) continue;
                if (flood != null && !UInFlood(flood, g)) { shut++; continue; }
                gridded.Add(g);
            }
        UShuffle(gridded);
        st.Spots.AddRange(gridded);
        Log.Game($"mission {_missionId}: station at {st.Pre.Pos.X:F0},{st.Pre.Pos.Z:F0}: {gridded.Count} more platform spots ({shut} shut off; {flood?.Count ?? 0} floor cells walked to from Rust's points)");
    }

    /// <summary>
    /// Head room: nothing from 1.6 m to 2.8 m above the spot.
    /// </summary>
    private bool UFree(Vector3 s) => !World.Raycast(s + new Vector3(0, 1.6f, 0), Vector3.UnitY, 1.2f).Hit;

    // the next standing place of a station, in turn
    private Vector3? UNextSpot(UStation st)
    {
        var spots = UPlatform(st);
        // once the turn has gone round, the grid spots are added
        if (st.Next >= spots.Count) UPlatformGrid(st);
        if (spots.Count == 0) return null;
        // Modulo wraps the turn once every spot has been used.
        return spots[st.Next++ % spots.Count];
    }
}
