using LiteNetLib; using LiteNetLib.Utils; using System.Collections.Generic; using System.Linq; using System.Numerics; using DorviTec.Items; using DorviTec.Physics; using DorviTec.Map; using DorviTec.Vehicles; using System.Text.Json.Nodes;
namespace DorviTec.Server;

public sealed partial class GameServer : INetEventListener
{
    // A mission `pos` may be several things, optionally lifted to the ground along Y and nudged by
    // `radius`; null if it names nothing it can find right now:
    //   "name" another point or a $stored var · {pos:[x,y,z]} · {unity:[x,y,z]} Unity's left-handed axes ·
    //   {entity, point?} on a thing, "deck" riding a ship's deck · {thrown:"item"} where it was last thrown ·
    //   {players:...} the middle of the living players · {random_monument:{tier_min?, exclude?}} ·
    //   {monument, pick?:first|random|nearest|farthest, point?, offset?} on a monument · {yaw} · + "ground":false
    // `{radius}` nudges the spot it has found; `{ring:[...]}` keeps its own pick.
    Vector3? PlaceOf(JsonNode n, bool random = true)
    {
     Vector3 V(JsonNode a) { if (a is not JsonArray ja || ja.Count < 3) return default; return new((float)ja[0], (float)ja[1], (float)ja[2]); }
     // Cleared on every call so a yaw from an earlier placement never carries over; only `yaw` or
     // a monument point sets it again.
     _mPlaceYaw = float.NaN;
     if (n == null) return null;
     if (n is JsonValue sv && sv.TryGetValue<string>(out var name))
     {   // a string: a stored variable, or a point by name
         if (name.StartsWith("$")) { if (!_mVars.TryGetValue(name[1..], out var stored)) return null; if (stored is JsonNode sn) return PlaceOf(sn, random); return stored is Vector3 v ? v : null; }
         var named = _mission["points"]?[name]; return named == null ? null : PlaceOf(named, random);
     }
     if (n is not JsonObject o) return null;
     Vector3? p = null; bool snap = (bool?)o["ground"] ?? true;
     // The special forms are tried first, in this order, and the first that finds a spot wins
     // outright, skipping radius, ring, ground snap and yaw.
     if (MissionPlaceUnderground(o) is Vector3 mine) return mine;
     if (MissionPlaceUplinks(o) is Vector3 going) return going;
     if (PlaceMore(o) is Vector3 more) return more;
     if (MissionPlaceExcavators(o, random) is Vector3 busy) return busy;
     if (o["pos"] != null) p = V(o["pos"]);
     else if (o["unity"] != null) { var u = V(o["unity"]); p = new(u.X, u.Y, -u.Z); }   // Unity is left-handed: negate Z
     else if (o["entity"] is JsonValue ev && ev.TryGetValue<string>(out var carrier))
     {   // on a mission thing; on a ship's deck one of its deck spots
         p = ThingPos(carrier); snap = false;
         if ((string)o["point"] == "deck" && _mThings.TryGetValue(carrier, out var vt) && vt.Ship is { } car)
         {
             // When random, each call moves on to the next deck spot and wraps around, so
             // successive placements spread over the deck; otherwise it is always spot 0.
             var spot = CargoShipData.DeckSpots[random ? vt.DeckNext++ % CargoShipData.DeckSpots.Length : 0];
             return CargoShipData.ToWorld(car.State.Pos, car.State.Yaw, spot) + new Vector3(0, 0.05f, 0);
         }
     }
     else if (o["thrown"] is JsonValue tv && tv.TryGetValue<string>(out var iname))
     {   // wherever that item was last thrown or deployed
         var def = ItemDefs.Get(iname);
         // Newest throw first. An unknown item name leaves def null, so nothing matches and the
         // result is null.
         for (int i = _mThrown.Count - 1; i >= 0 && p == null; i--) if (def != null && _mThrown[i].Item1 == def.Id) p = _mThrown[i].Item2;
     }
     else if (o["players"] != null)
     {   // around the living players (however many there are at any moment)
         var live = MissionPlayers().Where(p0 => p0.Alive).ToList();
         if (live.Count == 0) return null;
         // A plain mean: players at X=0 and X=10 give X=5. Y is averaged too and then grounded
         // unless "ground" is false.
         p = new(live.Average(p0 => p0.Move.Pos.X), live.Average(p0 => p0.Move.Pos.Y), live.Average(p0 => p0.Move.Pos.Z));
     }
     else if (o["random_monument"] is JsonObject rm)
     {   // a random monument of at least `tier_min`, not one named in `exclude` and not in a safe zone
         var exclude = (rm["exclude"] as JsonArray)?.Select(x => (string)x).ToList() ?? new(); int tier = (int?)rm["tier_min"] ?? 0;
         // Exclusions match case-insensitively as substrings of either the name or the path.
         var pool = Map.Monuments.Where(m => m.Tier >= tier && !exclude.Any(e => (m.Name ?? "").Contains(e, StringComparison.OrdinalIgnoreCase) || (m.Path ?? "").Contains(e, StringComparison.OrdinalIgnoreCase))
             && !Map.SafeZones.Any(z => z.Contains(m.Pos))).ToList();
         // If the filters leave nothing, every monument is allowed again, ignoring tier,
         // exclusions and safe zones.
         if (pool.Count == 0) pool = Map.Monuments.ToList();
         if (pool.Count == 0) return null;
         // up to 12 of them at random, the first with open ground wins
         for (int t = 0; t < 12 && p == null && pool.Count > 0; t++)
         { int si = (int)(_mRng.Next() * pool.Count) % pool.Count; var mm = pool[si]; pool.RemoveAt(si);
           // The search radius is at least 30m, otherwise 80% of the monument's radius. A radius
           // of 50 gives 40.
           p = MissionOpenSpot(new(mm.Pos.X, mm.Pos.Z), MathF.Max(30f, mm.Radius * .8f)); }
         // After 12 misses, any monument may be used, including ones filtered out above.
         if (!p.HasValue) { Log.Warn($"mission {_missionId}: no open ground found at any monument for {o.ToJsonString()}"); var mm = Map.Monuments[(int)(_mRng.Next() * Map.Monuments.Count) % Map.Monuments.Count];
             var q = RandomNear(_mRng, new(mm.Pos.X, mm.Pos.Z), MathF.Max(10f, mm.Radius * .4f)); p = q ?? mm.Pos; }
         snap = false;                               // the spot above is already on open ground
     }
     else if (o["monument"] is JsonValue mv && mv.TryGetValue<string>(out var monName))
     {   // by name, picked among the monuments that match it
         monName = VarText(monName);
         var found = FindMonuments(monName);
         if (found.Count == 0) return null;
         string pick = (string)o["pick"] ?? "first";
         // With nobody alive this is the origin, and the Max(1, …) keeps the division from being
         // by zero.
         var centre = MissionPlayers().Where(pp => pp.Alive).Select(pp => pp.Move.Pos).DefaultIfEmpty(Vector3.Zero).Aggregate((a, b) => a + b) / (float)Math.Max(1, MissionPlayers().Count(pp => pp.Alive));
         (string name, Vector3 pos, Quaternion rot, float tier, MapMonument ent, MapPrefab prefab) mon = pick switch { "random" => found[(int)(_mRng.Next() * found.Count) % found.Count],
             "nearest" => found.OrderBy(f => Vector3.Distance(f.Item2, centre)).First(), "farthest" => found.OrderByDescending(f => Vector3.Distance(f.Item2, centre)).First(), _ => found[0] };
         // The offset's Z is negated like `unity`, then turned by the monument's rotation.
         if (o["offset"] != null) { var d = V(o["offset"]); p = mon.pos + Vector3.Transform(new(d.X, d.Y, -d.Z), mon.rot); }   // an offset along the monument's own axes
         else if (o["point"] is JsonValue pv && pv.TryGetValue<string>(out var point))
         {   // a point of this monument: one the script declares as "<point>@<name>" wins
             // The key's suffix after '@' only has to appear somewhere in the monument's name. The
             // first matching key in declared order wins.
             var hook = _mission["points"] is JsonObject pts ? pts.Select(k => k.Key).FirstOrDefault(k => k.StartsWith(point + "@", StringComparison.OrdinalIgnoreCase) && mon.name.Contains(k[(point.Length+1)..], StringComparison.OrdinalIgnoreCase)) : null;
             if (hook != null) return PlaceOf(_mission["points"][hook], random);
             return MonumentPoint(mon, point, random);
         }
         else p = mon.pos;
     }
     if (!p.HasValue) return null;
     var at = p.Value;
     // Taking the square root of the random draw spreads points evenly over the disc's area.
     // Radius 10 with a draw of 0.25 gives 5m. A nudged spot is always grounded afterwards.
     if (random && (float?)o["radius"] is float radius && radius > 0)
     {   float a = _mRng.Next() * MathF.Tau, r = radius * MathF.Sqrt(_mRng.Next());
         at += new Vector3(MathF.Cos(a) * r, 0f, MathF.Sin(a) * r); snap = true; }
     // A ring pick keeps its own height.
     if (random && o["ring"] is JsonArray ra) { var rp = PlaceRing(at, ra); if (rp != null) { at = rp.Value; snap = false; } }
     // The probe starts 3m above the spot. Water above the ground but below that start is used
     // instead, so with ground at -5, water at 0 and Y at 2, the result is Y=0.
     if (snap) { float g = World.GroundHeight(at.X, at.Z, 0.4f, at.Y + 3f, _probe); float w = Map.WaterLevel(at.X, at.Z); at.Y = MathF.Max(g, w > g && w < at.Y + 3 ? w : g); }
     if (o["yaw"] is JsonValue yv && yv.TryGetValue<float>(out var y0)) _mPlaceYaw = MathX.Rad(y0);
     return at;
    }

    // One of a monument's own spots: `crate` the hackable crate's loot spawn point, `barricade` and
    // `crate_door` the monument's blocker spot, `helipad` an open standing spot on its pad; anything
    // else is asked of MonumentPointMore, and failing that the monument's floor. A found spot is
    // remembered per monument (a random deck spot excepted), with its yaw if it has one.
    Vector3? MonumentPoint((string name, Vector3 p, Quaternion rot, float tier, MapMonument ent, MapPrefab prefab) mon, string point, bool random)
    {
        // Random deck spots are never stored, so each call can land somewhere new.
        if (point == "deck" && random && DeckSpot(mon) is Vector3 dspot) return dspot;   // a different deck spot each time, not the one remembered below
        // Rounded X and Z keep same-named monuments apart in the store.
        var key = $"_pt:{point}@{mon.name}:{mon.p.X:F0}:{mon.p.Z:F0}";
        if (point != "deck" || !random) if (_mVars.TryGetValue(key, out var stored) && stored is Vector3 sv) { _mPlaceYaw = _mVars.TryGetValue(key + ":yaw", out var syv) && syv is float fy ? fy : float.NaN; return sv; }
        Vector3? at = null; float yaw = float.NaN;
        if (mon.prefab != null && point == "crate") foreach (var set in LootSpawns.Of(mon.prefab.Path))
        {   if (set.Points.Count == 0) continue;
            if (set.Prefabs.Any(e => e.Item1.Contains("hackable", StringComparison.OrdinalIgnoreCase)))
            {   var (pos, rotQ) = LootSpawns.Place(set.Points[0], mon.prefab.Pos, MonumentEntities.UnityEuler(mon.prefab.Euler), mon.prefab.Scale);
                var g = RestPos(pos + new Vector3(0, 0.15f, 0), 0.4f);      // and snap it onto the floor if it isn't there already
                // With the crate at Y=10, a floor at 9.2 snaps it down, while a floor at 7 leaves
                // it at 10.
                at = pos.Y - g.Y < 1.5f ? g : pos;                          // keep crates well above that floor up where they are
                yaw = rotQ;
                break; }
        }
        else if (mon.prefab != null && (point == "barricade" || point == "crate_door") && MonumentBlockers.Of(mon.prefab) is var blk && blk != null)
        {   at = blk.Value.Pos; yaw = blk.Value.Yaw;
        }
        else if (point == "helipad") at = Helipad(mon.p);
        if (at == null && MonumentPointMore(mon, point) is var mp && mp != null) { at = mp.Value.Item1; yaw = mp.Value.Item2; }
        var q = at ?? MonumentFloor(mon.p, mon.tier, point == "helipad");
        // Stored so later asks for this point get the same spot.
        if (!(point == "deck" && random)) { _mVars[key] = q; if (!float.IsNaN(yaw)) _mVars[key + ":yaw"] = yaw; }
        _mPlaceYaw = yaw;
        return q;
    }

    // An open standing spot on a helipad deck over the water: a 3m grid within 60m of the centre,
    // keeping spots well above the water that are standable and clear overhead, then of the highest
    // of them the one nearest their middle.
    Vector3? Helipad(Vector3 centre)
    {   float eyeline = Map.WaterLevel(centre.X, centre.Z);
        // A centre whose water is not at least 2m above the terrain is not over the sea.
        if (_prefabCol == null || eyeline <= Map.Height(centre.X, centre.Z) + 2f) return null;
        var found = new List<Vector3>();
        // A 41×41 grid, which is 1681 probes.
        for (float ox = -60f; ox <= 60; ox += 3f) for (float oz = -60f; oz <= 60; oz += 3f)
        {   float x = centre.X + ox, z = centre.Z + oz; float g = World.GroundHeight(x, z, 0.4f, eyeline + 80f + 10f, _probe);
            if (g < eyeline + 8f) continue;                        // over the water
            bool standable = PadStandable(x, z, g, 6f, 0, 2) && PadStandable(x, z, g, 6f, 1, 2)
                && PadStandable(x, z, g, 3f, 0, 1);
            if (!standable) continue;
            if (World.MeshBlocks(new Vector3(x, g, z), g + 0.3f, g + 3f, 5f)) continue; // something overhead
            found.Add(new(x, g, z)); }
        if (found.Count == 0) return null;
        float top = found.Max(c => c.Y);                          // the highest deck level found
        // Anything within 0.6m of the top counts as the same deck level.
        var spots = found.Where(c => c.Y > top - .6f).ToList();
        var mid = new Vector3(spots.Average(c => c.X), top, spots.Average(c => c.Z));
        var f = spots.OrderBy(c => Vector3.Distance(c, mid)).First();              // nearest the middle of that level
        return new(f.X, f.Y + .02f, f.Z);
    }
}
