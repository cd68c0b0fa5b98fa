/*
 * Rebuilds the game world for a new round and fills it with content. ResetWorld tells every player
 * to drop the entities they knew. It then clears the entity, cell, projectile, object and house
 * tables and builds a fresh ColliderWorld from the map, with rock health carried over from the old
 * one. Next it places houses, loot, trees and ore, and finally the map's fixed features. LandKm2
 * sizes the spawn counts. InPrefab, NearHouse and RandomNear filter candidate spots. Template and
 * Perimeter describe house layouts, and InTheWay, HouseWalkable and DoorsReachable test them. The
 * prop and forest colliders are registered before any spawning, because InPrefab reads them.
 */
using System.Diagnostics;
using System.Globalization;
using System.Numerics;
using System.Text.Json;
using LiteNetLib;
using LiteNetLib.Utils;
using DorviTec.Bots;
using DorviTec.Building;
using DorviTec.Map;
using DorviTec.Items;
using DorviTec.Net;
using DorviTec.Physics;

namespace DorviTec.Server;

public sealed partial class GameServer : INetEventListener
{
    private void ResetWorld()
    {
        ResetDigs();
        foreach (var pl in Players.Values)
        {
            // Every id the player knew is queued for destruction before Known is cleared, so the
            // client drops the whole old world. The flush only runs for players who are connected
            // and have their map loaded.
            foreach (uint id in pl.Known) pl.PendingDestroy.Add((id, 0));
            pl.Known.Clear(); pl.PendingSpawn.Clear(); pl.PendingUpdate.Clear(); pl.Looting = null;
            if (pl.Connected && pl.MapReady) FlushEntityMessages(pl);
        }
        RemoveBradley();                                      // its old placement in the old world is void
        _crateBurns.Clear();
        RemovePatrolHeli();
        ClearCargoShips();
        _entities.Clear(); _cells.Clear(); _projectiles.Clear(); _objects.Clear();
        _houseSpots.Clear(); _houseDoors.Clear(); ClearCh47s();
        var before = World;                                   // alive rocks keep their hp across rounds
        World = new ColliderWorld(Map);
        Buildings = new BuildingSet();
        _prefabCol?.Register(World);                      // the map's collidered props first
        Map.Objects?.RegisterCollision(World, _prefabCol);
        // The map's own forest, converted into cover too: every round's new world gets the same
        // trunks back.
        ApplyForest();
        ResetFelledTrees();                               // the trunks are up again
        // The previous collider world, saved before the swap, is the source for rock health; by
        // this point the props and forest are already registered in the new world.
        World.InheritRocks(before);
        World.WarmRocks();
        var sw = Stopwatch.StartNew();
        // The round gets a new generator seeded from the server's main one, and the stopwatch
        // times the whole population pass for the final log line.
        var rng = new Rng(_rng.NextU64());
        // Training grounds are a flat island with safe zones and nothing else.
        if (GameMap.IsTrainingName(_mapName))
        {
            // The training branch returns early, so nothing below runs there, including the
            // population log.
            SetupSafeZones(rng);
            _vehicles.Clear();
            Log.Info("world: the training ground's flat island, empty");
            return;
        }
        // The land area in km² scales every density-driven count below.
        float km2 = LandKm2();
        int houses = 0;
        // A procedural map gets much more loot and resources around the world.
        var proc = _mapHash == "procedural";
        float lootMul = proc ? 4f : 1f;     // ground loot dropped per km²
        float resMul = proc ? 9f : 1f;      // trees
        // SpawnMonumentLoot runs only when prefab colliders exist, and it skips the monuments that
        // already get Rust's own loot list.
        int rustLoot = Cfg.RustLootSpots ? SpawnRustLoot(rng) : 0;
        int lootSpawned = rustLoot
                           + (_prefabCol != null ? SpawnMonumentLoot(rng) : 0);
        if (_prefabCol != null) SpawnOilRigLoot(rng);
        // Buildings on the named monuments first, more of them the bigger the monument's tier
        foreach (var mon in Map.Monuments)
        {
            // Tier 0 gets 2 house attempts, tier 1 gets 3, tier 2 gets 5 and any higher tier 6;
            // houses counts only the attempts that succeed. On other maps the last argument is
            // mon.Radius * 0.9 + 8, so a 50 m monument passes 53.
            int n = mon.Tier switch { 0 => 2, 1 => 3, 2 => 5, _ => 6 };
            for (int i = 0; i < n; i++)
                if (TryPlaceHouse(rng, new Vector2(mon.Pos.X, mon.Pos.Z),
                                  proc ? MathF.Max(40f, mon.Radius) : 70f, mon.Tier,
                                  proc ? 0f : mon.Radius * 0.9f + 8f))
                    houses++;
            // Crates with no land spot found by RandomNear within its 20 tries are skipped. At
            // tier 3 and up each crate is Elite with chance 0.4, otherwise Military.
            int crates = _rustLootMonuments.Contains(mon) ? 0               // Rust's list only: no vanilla crates
                                 : mon.Tier >= 2 ? rng.Range(2, 5) : rng.Range(0, 2);
            for (int i = 0; i < crates; i++)
                if (RandomNear(rng, new Vector2(mon.Pos.X, mon.Pos.Z), mon.Radius * 0.8f) is { } cp)
                    SpawnMonumentCrate(rng, cp, mon, mon.Tier >= 3 && rng.Chance(0.4f) ? LootKind.Elite : LootKind.Military, float.NaN);
        }
        // For example, 2 houses per km² on 10 km² of procedural land gives 2 * 10 * 2.5 = 50.
        int targetHouses = (int)(Cfg.HousesPerKm2 * km2 * (proc ? 2.5f : 1f));
        int tries = 0;
        // Each cluster lowers the target by at least 1, even when nothing was placed, so the loop
        // runs at most targetHouses times. The 1200 cap bounds it as well.
        while (targetHouses > 0 && tries++ < 1200)
        {
            var c = Map.RandomLand(rng, 0.85f, 400, 0.15f);        // town 400 m from any named monument
            // A cluster never asks for more houses than are still wanted.
            int cluster = Math.Min(targetHouses, rng.Range(3, 6));        // neighbourhoods, like town grids
            int added = 0;
            for (int i = 0; i < cluster; i++)
                if (TryPlaceHouse(rng, new Vector2(c.X, c.Z), 70f, rng.Chance(0.2f) ? 1 : 0, 0f))
                    added++;
            targetHouses -= Math.Max(1, added);
            houses += added;
        }

        // Loot: containers along roads plus a few on open land
        int roadLoot = 0;
        foreach (var rd in Map.Roads)
        {
            // acc carries leftover distance from one segment into the next, so containers are
            // tried every 45 m of road. With two 30 m segments, one try happens on the second
            // segment and 15 m is carried on. acc restarts at zero for each road.
            float acc = 0f;
            for (int i = 1; i < rd.Length; i++)
            {
                var a = rd[i - 1]; var b = rd[i];
                float seg = Vector3.Distance(a, b);
                acc += seg;
                while (acc > 45f)
                {
                    acc -= 45f;
                    // A failed roll still uses up its 45 m.
                    if (!rng.Chance(0.45f * Cfg.LootDensity)) continue;
                    var dir = Vector3.Normalize(b - a);
                    // perp is the segment direction turned 90° in the ground plane, pointing to a
                    // random side and 5 to 9 m long. The spot lies at a random point along the
                    // current segment.
                    var perp = new Vector3(-dir.Z, 0, dir.X) * (rng.Chance(0.5f) ? 1 : -1) * rng.Range(5f, 9f);
                    var p = Vector3.Lerp(a, b, rng.Next()) + perp;
                    if (Map.IsLand(p.X, p.Z) && !InPrefab(p, 0.6f))
                    { SpawnLootContainer(rng, new Vector3(p.X, Map.Height(p.X, p.Z), p.Z), LootKind.Barrel); roadLoot++; }
                }
            }
        }
        // The count is 8 per km², times density and lootMul. Spots inside prefabs are dropped, not
        // retried, so fewer may spawn. The mix works out to 80% barrels, 17% crates and 3%
        // military.
        for (int i = 0; i < (int)(8f * km2 * Cfg.LootDensity * lootMul); i++)
        {
            var p = Map.RandomLand(rng, 0.92f, 30, 0.35f);
            if (InPrefab(p, 0.8f)) continue;
            SpawnLootContainer(rng, p,
                rng.Chance(0.8f) ? LootKind.Barrel : rng.Chance(0.85f) ? LootKind.Crate : LootKind.Military); roadLoot++;
        }
        int trees = 0, ores = 0;
        // For example, 10 km² at density 1 on a normal map gives 1100 candidate spots. Most
        // non-wooded ones are then discarded.
        for (int i = 0; i < (int)(110f * km2 * Cfg.ResourceDensity * resMul); i++)
        {
            var p = Map.RandomLand(rng, 0.95f, 20, 0.35f);
            int topo = Map.TopologyAt(p.X, p.Z); int sp = Map.SplatAt(p.X, p.Z);
            bool wooded = (topo & 32) != 0 || sp is 4 or 5;                                // forest or forest ground
            if (!wooded && !rng.Chance(proc ? 0.08f : 0.15f)) continue;                    // meadows still get some wood
            if ((topo & 0x200C00) != 0) continue;                                          // no standing in water
            if (NearHouse(new Vector2(p.X, p.Z), 6f) || InPrefab(p, 1.2f)) continue;
            // Trees are sunk 0.2 m into the ground, get a random yaw and have 300 health.
            AddEntity(new NetEntity { Kind = EntKind.Node, Sub = (byte)NodeType.Tree, Pos = p - new Vector3(0, 0.2f, 0),
                Yaw = rng.Next() * MathF.PI * 2, Health = 300, MaxHealth = 300 }, null);
            trees++;
        }
        // ore: stone about half, metal most of the rest, sulfur the remainder
        for (int i = 0; i < (int)(45f * km2 * Cfg.ResourceDensity * (proc ? 2f : 1f)); i++)
        {
            var p = Map.RandomLand(rng, 0.95f, 20, 0.5f);
            // Ore keeps 6 m clear of houses and 1.5 m clear of prefabs, and skips topology bit
            // 0x800.
            if (NearHouse(new Vector2(p.X, p.Z), 6f) || (Map.TopologyAt(p.X, p.Z) & 0x800) != 0 || InPrefab(p, 1.5f)) continue;
            float r = rng.Next();
            // A roll below 0.55 gives stone, below 0.92 gives metal (37%), and the remaining 8% is
            // sulfur. Sulfur has 40 health, the others 500.
            var kind = r < 0.55f ? NodeType.Stone : r < 0.92f ? NodeType.Metal : NodeType.Sulfur;
            float max = kind == NodeType.Sulfur ? 40 : 500;
            AddEntity(new NetEntity { Kind = EntKind.Node, Sub = (byte)kind, Pos = p - new Vector3(0, 0.3f, 0),
                Yaw = rng.Next() * MathF.PI * 2, Health = max, MaxHealth = max }, null);
            ores++;
        }

        // From here on the map's fixed features are placed, after all random scattering.
        SetupSafeZones(rng);
        int built = SpawnMonumentBenches();
        if (built > 0) Log.Info($"monument benches: {built} workbenches / repair benches usable");
        SpawnShops(rng);
        SpawnRecyclers();
        SpawnPumpJacks();
        SpawnExcavators();
        SpawnRefineries();
        SpawnTraversal();
        SpawnMapDoors();
        SpawnMonumentBlockers();
        SpawnGadgets();
        SpawnIo();
        SpawnMapLocks();
        SpawnVehicles(rng, km2);
        int mapCars = SpawnMapVehicles();
        int profileLoot = SpawnProfileLoot(rng);
        int crateEvents = SpawnCrateEvents(rng);
        ResetCh47Route();
        if (ExtrasOn) Log.Info($"map extras: {profileLoot} loot containers on a profile, " +
            $"{mapCars} of the map's vehicle spawns, {crateEvents} crate events; {ExtrasReport()}");
        ClearVehiclePads();
        SpawnAnimals(rng, km2);
        int greenery = SpawnCollectibles(rng);
        Log.Info($"world populated: {greenery} collectibles (hemp, mushrooms, berries, ore pickups...), " +
                 $"{lootSpawned} monument loot spots ({rustLoot} of them Rust's own), {roadLoot} barrels/crates, {trees} trees, {ores} ore nodes, " +
                 $"{_entities.Count} entities, {World.BoxCount} colliders, land {km2:F1} km² ({sw.ElapsedMilliseconds} ms)");
        Log.Info(HousesReport());
    }

    private float LandKm2()
    {
        int land = 0, total = 0;
        // The map is sampled on a 64 x 64 grid at cell centres. A 4000 m map with 2048 of its 4096
        // samples on land gives 16 * 0.5 = 8 km². Math.Max keeps the division away from zero.
        float step = Map.Size / 64f;
        for (float x = -Map.Half + step / 2; x < Map.Half; x += step)
            for (float z = -Map.Half + step / 2; z < Map.Half; z += step)
            { total++; if (Map.IsLand(x, z)) land++; }
        return Map.Size * Map.Size / 1_000_000f * land / Math.Max(1, total);
    }

    private bool NearHouse(Vector2 p, float pad)
    {
        // True when p lies within some recorded house spot's MaxR plus pad. With no spots recorded
        // it returns false.
        return _houseSpots.Any(h => Vector2.Distance(h.C, p) < h.MaxR + pad);
    }

    private string HousesReport()
    {
        int houses = 0, blocks = 0;
        float close = float.MaxValue; string which = "";
        foreach (var e in _entities.Values)
        {
            // Only entities flagged as world entities are counted.
            if (!e.Net.World) continue;
            if (e.Kind == EntKind.Building) houses++;
            else if (e.Kind == EntKind.Block)
            {
                blocks++;
                // which zone edge the block ended up closest to
                foreach (var z in Map.SafeZones)
                {
                    // The distance is from the block to the zone centre minus the zone's radius,
                    // so a negative value means the block is inside the zone. With no blocks or no
                    // zones the report shows "n/a" and "none".
                    float d = Vector2.Distance(new Vector2(e.Net.Pos.X, e.Net.Pos.Z), new Vector2(z.Pos.X, z.Pos.Z)) - z.Radius;
                    if (d < close) { close = d; which = z.Name; }
                }
            }
        }
        return $"houses: {houses} buildings ({_housesSteep} spots refused: a doorway too high over the slope; {_housesSealed} built and taken away: no way in), {blocks} blocks, " +
               $"{Map.SafeZones.Count} safe zones, closest block {(close == float.MaxValue ? "n/a" : close.ToString("F1", CultureInfo.InvariantCulture))} m from the edge of {(which == "" ? "none" : which)}";
    }

    private bool InSafeZoneMargin(Vector2 c, float radius)
    {
        // The test circle is widened by SafeZoneBuildMargin beyond both the zone radius and the
        // given radius.
        return Map.SafeZones.Any(z => Vector2.Distance(new Vector2(z.Pos.X, z.Pos.Z), c)
                                      < z.Radius + radius + SafeZoneBuildMargin);
    }

    private Vector3? RandomNear(Rng rng, Vector2 c, float r)
    {
        for (int a = 0; a < 20; a++)
        {
            // Taking the square root of a uniform value spreads the tries evenly over the disc's
            // area. After 20 misses the method returns null, and the spot it returns sits at
            // terrain height.
            float ang = rng.Next() * MathF.PI * 2, d = r * MathF.Sqrt(rng.Next());
            float x = c.X + MathF.Cos(ang) * d, z = c.Y + MathF.Sin(ang) * d;
            if (Map.IsLand(x, z) && !NearHouse(new Vector2(x, z), 2f)
                && !InPrefab(new Vector3(x, 0f, z), 0.9f))       // a pile never lands inside a monument
                return new Vector3(x, Map.Height(x, z), z);
        }
        return null;
    }

    /// <summary>Does a circle at the terrain height at this point hit any non-entity collider standing
    /// above the ground (a prefab wall, a structure), or a collider mesh?</summary>
    private bool InPrefab(Vector3 p, float r)
    {
        // Without prefab colliders, no spot counts as inside a prefab.
        if (_prefabCol == null) return false;
        float gh = Map.Height(p.X, p.Z);
        World.Query(p.X - r, p.Z - r, p.X + r, p.Z + r, _probe);
        foreach (var bx in _probe)
        {
            // The copy is needed because a foreach variable cannot be passed by ref.
            var b = bx;
            // ground-level touches read as terrain
            if (b.Entity != 0 || b.Top <= gh + 0.3f || b.Bottom >= gh + 2.5f) continue;
            if (ColliderWorld.CircleOverlapsBox(ref b, p.X, p.Z, r)) return true;
        }
        return World.MeshBlocks(new Vector3(p.X, gh, p.Z), gh + 0.3f, gh + 2.5f, r);
    }

    private int SpawnMonumentLoot(Rng rng)
    {
        int n = 0;
        foreach (var mon in Map.Monuments)
        {
            if (_rustLootMonuments.Contains(mon)) continue;       // the list spawns whole (SpawnRustLoot)
            // Tier spots are 6, 10, 16 or 22, times density and truncated. Each spot allows six
            // attempts, so tier 1 at density 0.5 gives 5 spots and 30 attempts.
            int tierSpots = mon.Tier switch { 0 => 6, 1 => 10, 2 => 16, _ => 22 };
            int spots = (int)(tierSpots * Cfg.LootDensity);
            for (int a = 0, cap = spots * 6; a < cap && spots > 0; a++)
            {
                float ang = rng.Next() * MathF.PI * 2, d = mon.Radius * 0.9f * MathF.Sqrt(rng.Next());
                float x = mon.Pos.X + MathF.Cos(ang) * d, z = mon.Pos.Z + MathF.Sin(ang) * d;
                if (!Map.IsLand(x, z)) continue;
                float gh = Map.Height(x, z);
                // The height is probed down from 12 m above the terrain, so a spot can land on a
                // monument floor or roof. The 0.15 to 1.8 m headroom check that follows works from
                // that height.
                float y = World.GroundHeight(x, z, 0.4f, gh + 12f, _probe);
                World.Query(x - 0.6f, z - 0.6f, x + 0.6f, z + 0.6f, _probe);
                bool blocked = false;
                foreach (var bx in _probe)
                {
                    var b = bx;
                    if (b.Bottom < y + 1.8f && b.Top > y + 0.15f && ColliderWorld.CircleOverlapsBox(ref b, x, z, 0.5f))
                    { blocked = true; break; }
                }
                if (blocked || World.MeshBlocks(new Vector3(x, y, z), y + 0.15f, y + 1.8f, 0.5f)) continue;  // a wall or roof mesh edge
                var pp = new Vector3(x, y + 0.02f, z);
                // A roll below 0.25 places a crate, whose kind depends on tier; a roll below 0.4
                // places a barrel. Anything else drops a ground-loot roll, with items scattered up
                // to 0.4 m sideways and 0.3 m up.
                float roll = rng.Next();
                if (roll < 0.25f) SpawnMonumentCrate(rng, pp, mon, mon.Tier >= 3 && rng.Chance(0.35f) ? LootKind.Elite : mon.Tier >= 2 ? LootKind.Military : LootKind.Crate, float.NaN);
                else if (roll < 0.4f) SpawnLootContainer(rng, pp, LootKind.Barrel);
                else foreach (var it in Loot.Roll(LootKind.Ground, rng))
                    DropItem(it, pp + new Vector3(rng.Range(-0.4f, 0.4f), 0.3f, rng.Range(-0.4f, 0.4f)));
                n++;
                if (--spots <= 0) break;
            }
        }
        return n;
    }

    /// <summary>A box or barrel placed in the world: the loot table is rolled per container, so every
    /// spawn carries its own contents (<see cref="CreateContainer"/>).</summary>
    private void SpawnLootContainer(Rng rng, Vector3 p, LootKind k, bool anywhere = false)
    {
        if (!anywhere)
        {
            // Unless anywhere is set, a spot is refused when the water is more than 0.3 m above
            // it. It is also refused when it lies within 1.5 m of the terrain and either the
            // ground point or the point 0.5 m below it is inside a terrain volume.
            if (Map.WaterLevel(p.X, p.Z) > p.Y + 0.3f) return;
            float gh = Map.Height(p.X, p.Z);
            if (MathF.Abs(p.Y - gh) < 1.5f && (Map.InTerrainVolume(new Vector3(p.X, gh, p.Z))
                                               || Map.InTerrainVolume(new Vector3(p.X, gh - 0.5f, p.Z))))
                return;
        }
        // A barrel that becomes an oil barrel returns before any loot is rolled.
        if (k == LootKind.Barrel && TrySpawnOilBarrel(rng, p)) return;
        var items = Loot.Roll(k, rng);
        HookLoot(k, p, items);
        int slots = k switch { LootKind.Barrel => 6, LootKind.Crate => 8, LootKind.Military => 10,
            LootKind.Elite => 12, _ => 12 };
        CreateContainer(k, p, rng.Next() * MathF.PI * 2, "", slots, items);
    }

    /// <summary>The walls around a w x d block of cells on one level, in a fixed order: the two
    /// side columns row by row, then the front and back rows. <paramref name="pick"/> chooses each
    /// wall's type from its running index.</summary>
    private static IEnumerable<Piece> Perimeter(int w, int d, int L, Func<int, BlockType> pick)
    {
        // The two side walls of a row come as one pair (I = -1 and I = w-1, Rot 0), then the front
        // and back walls (K = -1 and K = d-1, Rot 1). That makes 2(w+d) slots in all: 8 for 2x2
        // and 10 for 3x2.
        int n = 0;
        for (int k = 0; k < d; k++)
        {
            yield return new Piece(pick(n++), -1, k, L, 0);
            yield return new Piece(pick(n++), w - 1, k, L, 0);
        }
        for (int i = 0; i < w; i++)
        {
            yield return new Piece(pick(n++), i, -1, L, 1);
            yield return new Piece(pick(n++), i, d - 1, L, 1);
        }
    }

    /// <summary>A random doorway slot that is not one of the two walls beside the stairs.</summary>
    private static int DoorClearOfStairs(Rng rng, int slots, int d)
    {
        // Slot 0 is the side wall at k = 0 and slot 2d is the front wall at i = 0; both border
        // cell (0,0), where the stairs sit. After 40 misses the method falls back to slot 1.
        for (int a = 0; a < 40; a++)
        {
            int s = rng.Range(0, slots);
            if (s != 0 && s != 2 * d) return s;
        }
        return 1;
    }

    private bool HouseGroundBad(float x, float z)
    {
        // Ground is rejected for the topology mask, or when the point at ground level, 0.5 m below
        // it or 1.5 m above it lies inside a terrain volume.
        if ((Map.TopologyAt(x, z) & 0x280C00) != 0) return true;
        float gh = Map.Height(x, z);
        return Map.InTerrainVolume(new Vector3(x, gh, z))
               || Map.InTerrainVolume(new Vector3(x, gh - 0.5f, z))
               || Map.InTerrainVolume(new Vector3(x, gh + 1.5f, z));
    }

    /// <summary>The block list of one house layout: foundations, floors, stairs and the walls of
    /// every level, with the doorways picked at random.</summary>
    private static List<Piece> Template(int kind, Rng rng, out int w, out int d)
    {
        int door;
        var pieces = new List<Piece>();
        // Kind 0 is 2x2 on one level. Kind 1 is 3x2 with a second storey, reached by stairs at
        // (0,0) under a floor frame. Kind 2 is 4x3 on one level with two doorways. Any other kind
        // is a 2x2 tower of four levels.
        switch (kind)
        {
            case 0:
                w = 2; d = 2;
                door = rng.Range(0, 8);
                for (int i = 0; i < w; i++)
                    for (int k = 0; k < d; k++)
                    {
                        pieces.Add(new Piece(BlockType.Foundation, i, k, 0, 0));
                        pieces.Add(new Piece(BlockType.Floor, i, k, 1, 0));
                    }
                // With door 4, the doorway is slot 4 and the windows are slots 1 and 7.
                pieces.AddRange(Perimeter(w, d, 0, n => n == door ? BlockType.Doorway : n % 3 == 1 ? BlockType.Window : BlockType.Wall));
                break;
            case 1:
                w = 3; d = 2;
                door = DoorClearOfStairs(rng, 10, d);
                for (int i = 0; i < w; i++)
                    for (int k = 0; k < d; k++)
                    {
                        pieces.Add(new Piece(BlockType.Foundation, i, k, 0, 0));
                        pieces.Add(new Piece(i == 0 && k == 0 ? BlockType.FloorFrame : BlockType.Floor, i, k, 1, 0));
                        pieces.Add(new Piece(BlockType.Floor, i, k, 2, 0));
                    }
                pieces.Add(new Piece(BlockType.Stairs, 0, 0, 0, 3));
                pieces.AddRange(Perimeter(w, d, 0, n => n == door ? BlockType.Doorway : n % 4 == 2 ? BlockType.Window : BlockType.Wall));
                pieces.AddRange(Perimeter(w, d, 1, n => n % 2 == 1 ? BlockType.Window : BlockType.Wall));
                break;
            case 2:
                w = 4; d = 3;
                door = rng.Range(0, 14);
                for (int i = 0; i < w; i++)
                    for (int k = 0; k < d; k++)
                    {
                        pieces.Add(new Piece(BlockType.Foundation, i, k, 0, 0));
                        pieces.Add(new Piece(BlockType.Floor, i, k, 1, 0));
                    }
                // The second doorway sits 7 slots along, halfway round the 14; door 3 pairs with
                // 10. Windows take slots 3, 8 and 13 unless a doorway is already there.
                pieces.AddRange(Perimeter(w, d, 0, n => n == door || n == (door + 7) % 14 ? BlockType.Doorway
                                                        : n % 5 == 3 ? BlockType.Window : BlockType.Wall));
                break;
            default:
                w = 2; d = 2;
                door = DoorClearOfStairs(rng, 8, d);
                for (int i = 0; i < w; i++)
                    for (int k = 0; k < d; k++)
                    {
                        pieces.Add(new Piece(BlockType.Foundation, i, k, 0, 0));
                        for (int l = 1; l <= 3; l++)
                        {
                            // the stair openings alternate corners from level to level
                            bool open = l % 2 == 1 ? i == 0 && k == 0 : i == 1 && k == 1;
                            pieces.Add(new Piece(open ? BlockType.FloorFrame : BlockType.Floor, i, k, l, 0));
                        }
                    }
                pieces.Add(new Piece(BlockType.Stairs, 0, 0, 0, 3));
                pieces.Add(new Piece(BlockType.Stairs, 1, 1, 1, 1));
                pieces.Add(new Piece(BlockType.Stairs, 0, 0, 2, 3));
                pieces.AddRange(Perimeter(w, d, 0, n => n == door ? BlockType.Doorway : BlockType.Wall));
                pieces.AddRange(Perimeter(w, d, 1, n => n % 2 == 0 ? BlockType.Window : BlockType.Wall));
                pieces.AddRange(Perimeter(w, d, 2, n => BlockType.Window));
                pieces.AddRange(Perimeter(w, d, 3, n => BlockType.LowWall));
                break;
        }
        return pieces;
    }

    /// <summary>Would something put at this spot block a doorway of that level, or the stairs
    /// on or just below it?</summary>
    private static bool InTheWay(List<Piece> pieces, BuildingInfo b, int level, Vector3 spot)
    {
        foreach (var p in pieces)
        {
            // A spot blocks when it is within 2 m, measured flat, of a doorway on the same level,
            // or within 2.6 m of a stair cell on this level or the one below.
            if (p.T == BlockType.Doorway && p.L == level
                && MathX.Dist2D(b.ToWorld(BuildGeo.EdgeLocal(new Block { Type = p.T, I = p.I, K = p.K, L = p.L, Rot = p.Rot })), spot) < 2f)
                return true;
            if (p.T == BlockType.Stairs && (p.L == level || p.L == level - 1)
                && MathX.Dist2D(b.ToWorld(BuildGeo.CellLocal(p.I, p.K, p.L)), spot) < 2.6f)
                return true;
        }
        return false;
    }

    /// <summary>Can a bot route out of the house from a ground-floor cell that holds no stairs?</summary>
    private bool HouseWalkable(List<Piece> pieces, BuildingInfo b)
    {
        // The start is the middle foundation cell without stairs. With no such cell the house
        // passes as walkable.
        var free = pieces.Where(p => p.T == BlockType.Foundation && p.L == 0
                                     && !pieces.Any(q => q.T == BlockType.Stairs && q.I == p.I && q.K == p.K && q.L == 0)).ToList();
        if (free.Count == 0) return true;
        var mid = free[free.Count / 2];
        var start = b.ToWorld(BuildGeo.CellLocal(mid.I, mid.K, 0)) + new Vector3(0, 0.02f, 0);
        BotNav.ForgetCells(World);
        return BotNav.RoutesIn(World, start, Time, 10f, true) > 0;
    }

    /// <summary>Does every outer ground-floor doorway have terrain outside it no further below the
    /// threshold than <see cref="DoorStepMax"/>?</summary>
    private bool DoorsReachable(List<Piece> pieces, Vector3 origin, float yaw)
    {
        foreach (var p in pieces)
        {
            if (p.T != BlockType.Doorway || p.L != 0) continue;
            var blk = new Block { Type = p.T, I = p.I, K = p.K, L = 0, Rot = p.Rot };
            var edge = BuildGeo.EdgeLocal(blk);
            // For edge 1 the probe steps across along X and runs along Z; for any other edge the
            // axes swap.
            var across = blk.Edge == 1 ? new Vector3(1f, 0f, 0f) : new Vector3(0f, 0f, 1f);
            var (ai, ak, bi, bk) = BuildingSet.EdgeCells(blk);
            bool inA = pieces.Any(q => q.T == BlockType.Foundation && q.L == 0 && q.I == ai && q.K == ak);
            bool inB = pieces.Any(q => q.T == BlockType.Foundation && q.L == 0 && q.I == bi && q.K == bk);
            if (inA & inB) continue;                              // an inner doorway
            // The probe goes 1.2 m out, with the sign chosen by whether cell A holds the
            // foundation. Three points, 0.5 m apart along the edge, take the lowest terrain
            // height.
            float side = inA ? 1.2f : -1.2f;
            float low = float.MaxValue;
            var along = blk.Edge == 1 ? new Vector3(0f, 0f, 1f) : new Vector3(1f, 0f, 0f);
            foreach (float t in new[] { -0.5f, 0f, 0.5f })
            {
                var c = origin + MathX.RotY(edge + across * side + along * t, yaw);
                low = MathF.Min(low, Map.Height(c.X, c.Z));
            }
            // With the origin at 20 and the lowest point at 18.5, the drop is 1.5 m, and the house
            // fails if that exceeds DoorStepMax.
            if (origin.Y - low > DoorStepMax) return false;
        }
        return true;
    }
}
