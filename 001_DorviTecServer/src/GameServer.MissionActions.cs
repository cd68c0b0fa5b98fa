using System.Collections.Concurrent;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using LiteNetLib;
using LiteNetLib.Utils;
using DorviTec.Items;
using DorviTec.Map;
using DorviTec.Net;
using DorviTec.Physics;

namespace DorviTec.Server;

public sealed partial class GameServer : INetEventListener
{
    // Stand spots on a sea monument's deck beside its loot points, worked out once per monument, shuffled and
    // handed out one per call. Open doors and hackable-crate points are kept clear.
    private Vector3? DeckSpot((string Name, Vector3 Pos, Quaternion Rot, float Radius, MapMonument Mon, MapPrefab? Pfb) mon)
    {
        // The position is rounded to whole metres, so two monuments of the same name at different
        // places keep separate lists.
        var key = $"{mon.Name}:{mon.Pos.X:F0}:{mon.Pos.Z:F0}";
        if (!_mDecks.TryGetValue(key, out var left))
        {
            // The empty list is stored before the checks below, so a monument that fails them is
            // not worked out again. Later calls find the empty list and return null at the count
            // test.
            _mDecks[key] = left = new();
            var level = Map.WaterLevel(mon.Pos.X, mon.Pos.Z);
            // Only sea monuments get spots: water must stand more than 2 m above the terrain
            // there.
            if (mon.Pfb == null || _prefabCol == null || level <= Map.Height(mon.Pos.X, mon.Pos.Z) + 2f) return null;
            var rot = MonumentEntities.UnityEuler(mon.Pfb.Euler);
            var sets = LootSpawns.Of(mon.Pfb.Path);
            // open doors within 150 m and the hackable-crate points stay free of spots
            var used = new List<Vector3>();
            foreach (var d in _prefabCol.Doors) if ((d.Flags & 1) != 0 && Vector3.DistanceSquared(d.Center, mon.Pos) < 150f * 150f) used.Add(d.Center);
            foreach (var s in sets) if (s.Prefabs.Any(p => p.Item1.Contains("hackable", StringComparison.OrdinalIgnoreCase)))
                foreach (var p in s.Points) used.Add(LootSpawns.Place(p, mon.Pfb.Pos, rot, mon.Pfb.Scale).Pos);
            foreach (var s in sets)
            foreach (var p in s.Points)
            {
                var pos = LootSpawns.Place(p, mon.Pfb.Pos, rot, mon.Pfb.Scale).Pos;
                var y = World.GroundHeight(pos.X, pos.Z, 0.4f, pos.Y + 0.6f, _probe);
                if (MathF.Abs(y - pos.Y) > 1f) continue;       // the point has to sit on solid floor
                if (y < level + 4f) continue;   // well above the water
                if (used.Any(u => Vector3.DistanceSquared(u, pos) < 7f * 7f)) continue;
                for (int i = 0; i < 8; i++) // try eight headings in 45° steps until one leaves room to stand
                {
                    // The 0.4 rad offset keeps the headings off the map axes. For example, i = 2
                    // gives a = π/2 + 0.4, 1.4 m out from the loot point.
                    float a = i * MathF.PI / 4 + 0.4f, r = 1.4f;
                    var sp = StandSpot(pos.X + MathF.Cos(a) * r, pos.Z + MathF.Sin(a) * r, y);
                    if (sp == null) continue;
                    // Break, not continue: if the first standable heading lands within 1.5 m of an
                    // earlier spot, this loot point gives no spot at all.
                    if (left.Any(q => Vector3.DistanceSquared(q, sp.Value) < 1.5f * 1.5f)) break;
                    left.Add(sp.Value);
                    break;
                }
            }
            // Fisher–Yates shuffle. Math.Min keeps j at or below i even if the draw comes out at
            // 1, which would otherwise index one past the end.
            for (int i = left.Count - 1; i > 0; i--) { int j = Math.Min(i, (int)(_mRng.Next() * (i + 1))); (left[i], left[j]) = (left[j], left[i]); }
            Log.Game($"mission {_missionId}: {left.Count} deck spots on {mon.Name}");
        }
        if (left.Count == 0) return null;
        var last = left[^1]; left.RemoveAt(left.Count - 1);
        // A drained list is dropped, so the next call for this monument builds and shuffles a
        // fresh set. A list that was empty from the start stays cached.
        if (left.Count == 0) _mDecks.Remove(key);
        return last;
    }

    private bool OnDeck(Vector3 p) => p.Y > MathF.Max(Map.Height(p.X, p.Z), Map.WaterLevel(p.X, p.Z)) + 1.5f;

    // open stand point: flat all around at deck height, no wall/prop over it
    private Vector3? StandSpot(float x, float z, float level)
    {
        var y = World.GroundHeight(x, z, 0.4f, level + 0.6f, _probe);
        if (MathF.Abs(y - level) > 0.5f) return null;
        // floor at the same height in all four directions
        for (int i = 0; i < 4; i++)
        {
            float a = i * MathF.PI / 2;
            if (MathF.Abs(World.GroundHeight(x + MathF.Cos(a) * 0.9f, z + MathF.Sin(a) * 0.9f, 0.4f, y + 0.6f, _probe) - y) > 0.6f) return null;
        }
        // The loop below reads _probe as this query fills it, so no other probe call may sit
        // between the two.
        World.Query(x - 0.6f, z - 0.6f, x + 0.6f, z + 0.6f, _probe);
        foreach (var b in _probe)
        {
            // A local copy is needed because a foreach variable can't be passed by ref.
            var b2 = b;
            if (b2.Bottom < y + 1.8f && b2.Top > y + 0.15f && ColliderWorld.CircleOverlapsBox(ref b2, x, z, 0.5f)) return null;
        }
        if (World.MeshBlocks(new Vector3(x, y, z), y + 0.15f, y + 1.8f, 0.5f)) return null;
        return new Vector3(x, y + 0.02f, z);
    }

    // anchor point around a monument: on land any open spot near the centre; over water a clear floor within reach
    // of the centre, the highest flat one with open sky when asked for, otherwise a random early pick
    private Vector3 MonumentFloor(Vector3 centre, float radius, bool highest)
    {
        var water = Map.WaterLevel(centre.X, centre.Z);
        if (water <= Map.Height(centre.X, centre.Z) + 2f)
            return RandomNear(_mRng, new Vector2(centre.X, centre.Z), MathF.Max(10f, radius * 0.4f)) ?? centre;
        var anchor = centre + new Vector3(0, 30, 0);
        float best = float.MinValue; int seen = 0;
        for (int i = 0; i < 400; i++)
        {
            // The square root spreads the draws evenly over the disc's area rather than bunching
            // them at the centre.
            float a = _mRng.Next() * MathF.PI * 2, r = RigReach * MathF.Sqrt(_mRng.Next());
            float cx = centre.X + MathF.Cos(a) * r, cz = centre.Z + MathF.Sin(a) * r;
            // A random probe height between 4 and 80 m above water, so GroundHeight lands on
            // different floors of stacked decks.
            float y = water + 4 + _mRng.Next() * 76;
            float h = World.GroundHeight(cx, cz, 0.4f, y, _probe);
            if (h < water + 4 || World.MeshBlocks(new Vector3(cx, h, cz), h + 0.15f, h + 1.8f, 0.5f)) continue;
            if (highest)
            {
                bool flat = true;
                for (int j = 0; j < 8 && flat; j++)
                {
                    float s = j * MathF.PI / 4;
                    if (MathF.Abs(World.GroundHeight(cx + MathF.Cos(s) * 4, cz + MathF.Sin(s) * 4, 0.4f, h + 1.5f, _probe) - h) > 0.6f) flat = false;
                }
                if (!flat || World.Raycast(new Vector3(cx, h + 2, cz), Vector3.UnitY, 40, ColLayer.All).Hit) continue;
            }
            seen++;
            // When highest is false, the first candidate is always taken and later ones replace it
            // at 15%. The loop ends after seven accepted. If nothing qualifies, the anchor stays
            // 30 m above the centre.
            if (highest ? h > best : seen == 1 || _mRng.Chance(0.15f)) { best = h; anchor = new Vector3(cx, h + 0.02f, cz); }
            if (!highest && seen > 6) break;
        }
        return anchor;
    }

    private Vector3? MissionOpenSpot(Vector2 c, float r)
    {
        for (int i = 0; i < 80; i++)
        {
            float a = _mRng.Next() * MathF.PI * 2, d = r * MathF.Sqrt(_mRng.Next());
            if (OpenGround(c.X + MathF.Cos(a) * d, c.Y + MathF.Sin(a) * d, out var p)) return p;
        }
        return null;
    }

    // land inside the map border, with nothing but terrain under a downward ray
    private bool BareGround(float x, float z, out float h)
    {
        h = Map.Height(x, z);
        if (!Map.IsLand(x, z) || !Map.InBounds(x, z, 25)) return false;
        // The ray runs from 90 m above to 10 m below map height. Any listed layer hit before
        // terrain, or terrain more than 0.5 m off map height, fails the test.
        var r = World.Raycast(new(x, h + 90, z), -Vector3.UnitY, 100, ColLayer.Terrain | ColLayer.World | ColLayer.Prefab | ColLayer.Wall);
        return r.Hit && r.Terrain && MathF.Abs(r.Point.Y - h) < 0.5f;
    }

    // a placement an actor can use: bare, gently sloped, away from houses, prefabs and safe zones, nothing in
    // its body space, and bare level ground with a clear view in at least three of eight headings
    private bool OpenGround(float x, float z, out Vector3 p)
    {
        p = default;
        if (!BareGround(x, z, out var h)) return false;
        // A normal with Y below 0.78 means a slope steeper than about 39°.
        if (1 - Map.Normal(x, z).Y > 0.22f) return false;
        p = new Vector3(x, h, z);
        if (NearHouse(new Vector2(x, z), 2)) return false;
        if (InPrefab(p, 0.9f)) return false;
        if (World.MeshBlocks(p, h + 0.25f, h + 1.8f, 0.6f) || BoxBlocks(p, h + 0.25f, h + 1.8f, 0.6f)) return false;
        if (Map.SafeZones.Any(sz => sz.Contains(new Vector3(x, h, z)))) return false;
        int seen = 0;
        for (int i = 0; i < 8; i++)
        {
            float a = i * MathF.PI / 4;
            var d = new Vector3(MathF.Cos(a), 0, MathF.Sin(a));
            bool ok = true;
            float prev = h;
            // Steps of 2 m out to 18 m. Each step may rise or fall less than 1.1 m from the last,
            // and body space is checked only at 6, 12 and 18 m.
            for (float s = 2; s <= 18 && ok; s += 2)
            {
                ok = BareGround(x + d.X * s, z + d.Z * s, out var gh) && MathF.Abs(gh - prev) < 1.1f;
                if (ok && s % 6 == 0 && (World.MeshBlocks(new(x + d.X * s, gh, z + d.Z * s), gh + 0.4f, gh + 1.7f, 0.4f) ||
                    BoxBlocks(new(x + d.X * s, gh, z + d.Z * s), gh + 0.4f, gh + 1.7f, 0.4f))) ok = false;
                prev = gh;
            }
            if (ok)
            {
                var far = new Vector3(x + d.X * 15, 0, z + d.Z * 15);
                far.Y = Map.Height(far.X, far.Z) + 1;
                ok = World.LineOfSight(new Vector3(x, h + 1, z), far, 0);
            }
            if (ok) seen++;
        }
        return seen >= 3; // most headings bare, so an edge or a single obstruction doesn't break the scatter
    }

    // where a Chinook sets down near a target: a free landing zone in widening rings, first at the target's height,
    // then at any height up to 45 m above it; a spot on a raised floor is only the fallback
    private Vector3 Ch47LandingSpot(Vector3 to)
    {
        float topFloor = to.Y + 70;
        Vector3? fallback = null;
        for (int pass = 0; pass < 2; pass++)
        {
            for (float ring = 0; ring <= 72; ring += 6)
                for (int i = 0; i < (ring == 0 ? 1 : 12); i++)
            {
                // ring × 0.13 rotates each ring so its twelve points don't line up with the ring
                // inside it.
                float a = i * MathF.PI * 2 / 12 + ring * 0.13f;
                float x = to.X + MathF.Cos(a) * ring, z = to.Z + MathF.Sin(a) * ring;
                float y = Floor(x, z, out bool floor);
                // Pass 0 takes only spots within 3 m of the target's height. Pass 1 takes any
                // height up to 45 m above it.
                if (y > to.Y + 45 || (pass == 0 && MathF.Abs(y - to.Y) > 3)) continue;
                if (!LzFree(x, z, y)) continue;
                if (!floor) return new Vector3(x, y + 0.02f, z);
                fallback ??= new Vector3(x, y, z);
            }
        }
        if (fallback is Vector3 f) return f;
        float terrain = Floor(to.X, to.Z, out _);
        return new Vector3(to.X, terrain, to.Z);

        float Floor(float x, float z, out bool floor)
        {
            float g = World.GroundHeight(x, z, 0.4f, topFloor + 6, _probe);
            foreach (var b in _probe)
            {
                var b2 = b;
                // A collider straddling topFloor counts as a raised floor, and its height is
                // reported as topFloor.
                if (b2.Top > topFloor && b2.Bottom < topFloor && ColliderWorld.CircleOverlapsBox(ref b2, x, z, 0.4f))
                { floor = true; return topFloor; }
            }
            floor = false;
            return g;
        }
    }

    // radius of a place node: a named point or variable resolves to its own; a bare monument reference takes the
    // monument's radius, at least 40 m; anything else 30 m
    private float PlaceRadius(JsonNode n)
    {
        if (n is JsonValue v && v.TryGetValue<string>(out var s))
        {
            // A $name whose variable holds a JsonNode resolves through it. Otherwise the whole
            // string, $ included, is looked up as a point id.
            if (s.StartsWith('$') && _mVars.TryGetValue(s[1..], out var sv) && sv is JsonNode jn) return PlaceRadius(jn);
            var pt = _mission?["points"]?[s];
            return pt != null ? PlaceRadius(pt) : 30f;
        }
        // An offset or point key sends the node to the 30 m default even when a monument is named.
        if (n is JsonObject o && o["offset"] == null && o["point"] == null
            && o["monument"] is JsonValue ms && ms.TryGetValue<string>(out var m) && FindMonuments(VarText(m)) is { Count: > 0 } mf)
            return MathF.Max(40, mf[0].Radius);
        return 30f;
    }

    // thrown items are remembered (the last 64) for throw tests in the mission script
    private void MissionThrown(ushort def, Vector3 pos)
    {
        if (_mission == null || _mResult != 0) return;
        _mThrown.Add((def, pos, Time));
        // Oldest first out; the list never holds more than 64.
        if (_mThrown.Count > 64) _mThrown.RemoveAt(0);
        _mCheckAt = 0; // a throw outcome reacts the same tick
    }

    private Vector3? ThingPos(string id)
    {
        if (id.EndsWith(".drop")) id = id[..^5] + ".drop";
        if (!_mThings.TryGetValue(id, out var t)) return null;
        if (t.Veh is { } tv) return _vehicles.Contains(tv) ? tv.State.Pos : null; // a destroyed map vehicle has no position
        if (MissionThingPosUplinks(t) is { } mc) return mc;
        if (MissionThingPosExcavators(t) is { } mb) return mb;
        if (t.Kind == "bradley") return _bradley?.Pos;
        if (t.Kind == "patrol_heli") return _heli?.Pos;
        // Raised 9.5 m from the ship's origin.
        if (t.Ship != null) return t.Ship.State.Pos + new Vector3(0, 9.5f, 0);
        if (t.Heli is { } h) return h.Obj.Pos;
        if (t.Entity is { } ent) return _entities.ContainsKey(ent.Id) ? ent.Net.Pos : null;
        var live = t.Npcs.FirstOrDefault(n => n.Alive);
        if (live != null) return live.Move.Pos;                // the first one still alive
        if (t.Npcs.Count > 0) return t.Npcs[^1].Move.Pos;       // all down: where the last one fell
        return null;
    }

    private void MissionDo(JsonArray? actions)
    {
        if (actions == null) return;
        var jump = _mJumps;
        foreach (var a in actions)
        {
            // A goto in any earlier action bumps _mJumps, and the rest of this list is abandoned.
            // A stage jump starts its own lists.
            if (jump != _mJumps) return;
            // Once the mission has a result, the remaining actions are skipped.
            if (a is not JsonObject o || _mResult != 0) continue;
            // A failing action is logged and the rest of the list still runs.
            try { MissionAction(o); }
            catch (Exception e) { Log.Warn($"mission {_missionId}: action {o.ToJsonString()}: {e.Message}"); }
        }
    }

    private void MissionAction(JsonObject o)
    {
        if (o["if"] is { } cond && !MissionTest(cond)) return; // conditional action
        _mDirty = true;                 // server_state goes out after the action list, once per tick
        if (MissionActionUnderground(o)) return;
        if (MissionActionUplinks(o)) return;
        if (MissionActionExcavators(o)) return;
        if (o["call"] is JsonValue nc && (string)nc == "ch47") { MissionCh47(o); return; }
        if (o["spawn"] is JsonValue spv) { MissionSpawn((string)spv, o); return; }
        if (o["set"] is JsonValue v && v.TryGetValue<string>(out var varName))
        {
            // pick: the variable takes a random draw from the listed point ids / monument paths
            if (o["pick"] is JsonArray pick)
            {
                // point ids are all kept; monument paths only when this map has a usable one
                var names = pick.Select(p => (string)p!).Where(p => !LooksLikeMonument(p) || MonumentUsable(p)).ToList();
                // The modulo guards a draw of exactly 1. An empty filtered list leaves the
                // variable unchanged.
                if (names.Count > 0) _mVars[varName] = names[(int)(_mRng.Next() * names.Count) % names.Count];
            }
            // value: a literal — {"set":"taken","value":false} for flags the script waits on
            else if (o["value"] is JsonValue lit) _mVars[varName] = lit.TryGetValue<string>(out var s) ? s : lit.TryGetValue<bool>(out var bv) ? bv : (object)(double)lit;
            // place: a spot computed now, anchored to a named point, monument or thing
            else if (o["place"] != null) { if (PlaceOf(o["place"], true) is { } pl) _mVars[varName] = pl; }
            // from + names: another variable's value mapped through a name table, or kept as it is
            else if (o["from"] is JsonValue fr && o["names"] is JsonObject names)
                _mVars[varName] = (_mVars.TryGetValue((string)fr, out var kv) && kv is string k2) && names[k2] is JsonValue nv
                    ? (string)nv : (_mVars.TryGetValue((string)fr, out var kv2) ? kv2 as string : null) ?? "";
        }
        else if (o["say"] is JsonValue say)
            Announce(Text((string)say));
        else if (o["open"] != null) MissionOpenDoors(o);
        else if (o["goto"] is JsonValue g)
        {
            var idx = (_mission["stages"] as JsonArray)!.ToList().FindIndex(s => (string?)s?["id"] == (string)g);
            if (idx < 0) { Log.Warn($"mission {_missionId}: goto: no stage {(string)g}"); return; }
            // The counter is raised before MissionStage runs, so the enclosing MissionDo sees the
            // change and stops.
            _mJumps++;
            // Inside a then-list the jump is only recorded; the tick applies it after the list.
            if (_mInThen) _mGoto = idx; else MissionStage(idx); // then-lists run when the tick walks them
        }
        // { "ground": id } settles a spawned cargo ship where it sits
        else if (o["ground"] is JsonValue ground)
        {
            if (_mThings.TryGetValue((string)ground, out var gt) && gt.Ship != null) CargoGround(gt.Ship);
        }
        else if (o["win"] != null) MissionEnd(true, "");
        else if (o["fail"] is JsonValue fail)
            MissionEnd(false, Text(fail.TryGetValue<string>(out var fs) ? fs : ""));
        // a map pin: "marker" is its label, "id" names it, "at" is the place it shows (resolved now), "keep"
        // holds it past its stage; "unmark" takes it down
        else if (o["unmark"] is JsonValue um) _mMarkers.RemoveAll(m => m.Id == (string)um);
        else if (o["marker"] is JsonValue mk)
        {
            // DeepClone gives the marker its own node, since a JsonNode can belong to only one
            // parent.
            var m = new MissionMarker { Label = (string)mk, Id = (string?)o["id"] ?? "m" + _mMarkers.Count, At = o["at"]?.DeepClone(), Stage = _mStage, Keep = (bool?)o["keep"] == true };
            // The place is resolved once here. If it can't be resolved, Pos stays unset.
            if (PlaceOf(m.At, false) is { } mp) m.Pos = mp;
            _mMarkers.RemoveAll(x => x.Id == m.Id);
            _mMarkers.Add(m);
        }
        // give: items into every living participant's inventory
        else if (o["give"] is JsonValue give)
        {
            var (def, amt) = ItemSpec((string)give);
            if (def != null)
                foreach (var p in MissionPlayers().Where(p => p.Alive))
                {
                    var it = new Item(def.Id, amt, 0);
                    // Give returns how many didn't fit.
                    int left = p.Inv.Give(it);
                    if (left <= 0) continue;
                    it.Amount = left;
                    DropItem(it, p.Move.Pos + new Vector3(0, 0.5f, 0)); // a full inventory leaves the stack on the ground under you
                }
        }
        else if (o["remove"] is JsonValue rm)
        {
            // The guards and the pin below are cleared even when no thing has this id.
            if (_mThings.Remove((string)rm, out var rmT))
            {
                foreach (var n in rmT.Npcs) RemoveMissionNpc(n);
                if (rmT.Entity != null && _entities.ContainsKey(rmT.Entity.Id)) DestroyEntity(rmT.Entity, 0);
                if (rmT.Kind == "patrol_heli") RemovePatrolHeli();
                if (rmT.Ship != null) RemoveCargoShip(rmT.Ship);
            }
            // its guards go too
            MissionRemoveGuards((string)rm);
            _mMarkers.RemoveAll(m => m.Id == "of:" + (string)rm); // the thing's own pin goes with it
        }
    }

    private static (ItemDef?, int) ItemSpec(string s)
    {
        // "name:amount". A missing or unparsable amount gives 1, and any amount is raised to at
        // least 1.
        var parts = (s ?? "").Split(':');
        return (ItemDefs.Get(parts[0]), parts.Length > 1 && int.TryParse(parts[1], out var n) ? Math.Max(1, n) : 1);
    }
}
