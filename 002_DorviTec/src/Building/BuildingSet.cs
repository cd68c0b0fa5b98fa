/*
 * Keeps the map's buildings, their blocks and a socket index, works out how well each block is
 * held up, and turns a player's aim into a checked placement plan. Support spreads outward from
 * foundations: Supported scores one block from its neighbours, and Recompute repeats that over a
 * building until the scores settle, then stores them in Block.Stability. Resolve picks the
 * building, cell and edge under the aim and hands each candidate to Validate. Validate reads those
 * stored Stability values through StabilityIfPlaced, so they are current only if Recompute has run
 * since the last change. All methods share the dictionaries below, which AddBlock and RemoveBlock
 * keep in step.
 */
using System.Numerics;
using DorviTec.Map;
using DorviTec.Physics;

namespace DorviTec.Building;

/// <summary>Every building on the map, plus structural support.</summary>
public sealed partial class BuildingSet
{
    public readonly Dictionary<uint, BuildingInfo> Buildings = new();
    public readonly Dictionary<uint, Block> Blocks = new();
    /// <summary>
    /// Maps a building id and socket key to the id of the block occupying that socket, so At can
    /// find the occupant without scanning Blocks.
    /// </summary>
    readonly Dictionary<(uint, BlockKey), uint> _socket = new();
    /// <summary>
    /// Block ids per building, in insertion order; Recompute and NearestBuilding walk these lists
    /// rather than all of Blocks.
    /// </summary>
    public readonly Dictionary<uint, List<uint>> BlocksOf = new();
    /// <summary>
    /// Tool cupboard position and owning team, read by HasPrivilege.
    /// </summary>
    public readonly Dictionary<uint, (Vector3 Pos, int Team)> Cupboards = new();
    public readonly Dictionary<uint, uint> DoorOn = new();

    /// <summary>
    /// Scratch lists reused by Validate to avoid allocating on each call; being thread-static they
    /// start null on every thread, hence the ??= in Validate.
    /// </summary>
    [ThreadStatic]
    static List<Box> _boxes;
    [ThreadStatic]
    static List<BuildGeo.Part> _parts;

    /// <summary>
    /// Extra height above a probe point that SupportHeight may still report as a surface.
    /// </summary>
    const float SupportHeadroom = 1.5f;

    // ----------------------------------------------------------------- state

    public void AddBuilding(BuildingInfo b)
    {
        // Replaces any entry with the same id, but an existing block list is kept so blocks added
        // before their building stay attached.
        Buildings[b.Id] = b;
        if (!BlocksOf.ContainsKey(b.Id))
        {
            BlocksOf[b.Id] = new List<uint>();
        }
    }

    /// <summary>
    /// Creates the building's block list if the building has not been added yet. A block whose
    /// building and key match an existing one takes over that socket entry.
    /// </summary>
    public void AddBlock(Block k)
    {
        Blocks[k.Id] = k;
        _socket[(k.Building, k.Key)] = k.Id;
        if (!BlocksOf.TryGetValue(k.Building, out var l))
        {
            BlocksOf[k.Building] = l = new List<uint>();
        }

        l.Add(k.Id);
    }

    public void RemoveBlock(uint id)
    {
        // An unknown id returns quietly; the building's list stays in place even when it becomes
        // empty.
        if (!Blocks.Remove(id, out var k))
        {
            return;
        }

        _socket.Remove((k.Building, k.Key));
        if (BlocksOf.TryGetValue(k.Building, out var l))
        {
            l.Remove(id);
        }
    }

    /// <summary>
    /// Null when the socket is free or its id is no longer in Blocks.
    /// </summary>
    public Block At(uint building, BlockKey key) =>
        _socket.TryGetValue((building, key), out var id) && Blocks.TryGetValue(id, out var k) ? k : null;

    public Block At(uint building, int i, int k, int l, byte edge) => At(building, new BlockKey(i, k, l, edge));

    /// <summary>
    /// Edge 0 is the cell's own socket, the one foundations, floors and stairs are looked up by
    /// here.
    /// </summary>
    Block CellBlock(uint b, int i, int k, int l) => At(b, i, k, l, 0);

    /// <summary>
    /// The four axis-aligned neighbour offsets in the (I, K) grid.
    /// </summary>
    static readonly (int, int)[] N4 = { (1, 0), (-1, 0), (0, 1), (0, -1) };

    // ------------------------------------------------------------- support

    /// <summary>How much this block is bearing weight, from 0 (no support) to 1 (foundation).</summary>
    float Supported(Block k, Func<Block, float> stab)
    {
        uint b = k.Building;
        switch (k.Type)
        {
            // Foundations are the fixed source every other score flows from.
            case BlockType.Foundation:
                return 1f;
            case BlockType.Floor:
            case BlockType.FloorFrame:
            {
                float s = 0f;
                // The four edge sockets of the cell one level down; a full wall there carries the
                // floor at its own score, low walls carry nothing.
                foreach (Block e in CellEdges(b, k.I, k.K, k.L - 1))
                {
                    if (e is { IsWallType: true, Type: not BlockType.LowWall })
                    {
                        s = MathF.Max(s, stab(e));
                    }
                }

                // A neighbouring floor at the same level lends half its score, so a run out from a
                // floor at 1 goes 0.5, 0.25, 0.125, and the third falls under Validate's 0.2
                // limit.
                foreach ((int dx, int dz) in N4)
                {
                    Block f = CellBlock(b, k.I + dx, k.K + dz, k.L);
                    if (f is { IsFloorType: true })
                    {
                        s = MathF.Max(s, stab(f) * 0.5f);
                    }
                }

                return s;
            }
            case BlockType.Stairs:
            {
                // Stairs lean on whatever fills their cell's own socket at the same level, at 95%:
                // a foundation there gives 0.95.
                Block st = CellBlock(b, k.I, k.K, k.L);
                return st == null ? 0f : stab(st) * 0.95f;
            }
            default:
            {
                // Edge pieces take full support from a foundation or floor in either flanking
                // cell, or 92% from a full wall on the same edge below; a stack of walls on a
                // floor at 1 gets 1, 0.92, then 0.8464.
                float s = 0f;
                (int ax, int az, int bx, int bz) = EdgeCells(k);
                foreach ((int i, int m) in new[] { (ax, az), (bx, bz) })
                {
                    Block f = CellBlock(b, i, m, k.L);
                    if (f != null && (f.Type == BlockType.Foundation || f.IsFloorType))
                    {
                        s = MathF.Max(s, stab(f));
                    }
                }

                Block wall = At(b, k.I, k.K, k.L - 1, k.Edge);
                if (wall is { IsWallType: true, Type: not BlockType.LowWall })
                {
                    s = MathF.Max(s, stab(wall) * 0.92f);
                }

                return s;
            }
        }
    }

    /// <summary>The two cells that flank an edge socket.</summary>
    public static (int, int, int, int) EdgeCells(Block k) =>
        k.Edge == 1 ? (k.I, k.K, k.I + 1, k.K) : (k.I, k.K, k.I, k.K + 1);

    /// <summary>
    /// The four edge sockets around a cell: edge 1 of the cell and of its I-1 neighbour, edge 2 of
    /// the cell and of its K-1 neighbour. Empty sockets yield null, which the caller's pattern
    /// match skips.
    /// </summary>
    IEnumerable<Block> CellEdges(uint b, int i, int k, int l)
    {
        yield return At(b, i, k, l, 1);
        yield return At(b, i - 1, k, l, 1);
        yield return At(b, i, k, l, 2);
        yield return At(b, i, k - 1, l, 2);
    }

    /// <summary>Recomputes every block's stability, returning the ones that have fallen.</summary>
    public List<Block> Recompute(uint building)
    {
        var fall = new List<Block>();
        // An unknown building has nothing to fall.
        if (!BlocksOf.TryGetValue(building, out var ids))
        {
            return fall;
        }

        // Blocks[id] throws if an id in the list has left Blocks; RemoveBlock removes from both to
        // keep this lookup good.
        var ks = ids.Select(id => Blocks[id]).ToList();
        // Iterate a few times so support propagates up the structure.
        var sv = new Dictionary<uint, float>();
        foreach (Block k in ks)
        {
            // Seed values: foundations at 1, everything else at 0, so support has to climb up from
            // the ground.
            sv[k.Id] = k.Type == BlockType.Foundation ? 1f : 0f;
        }

        // At most 40 passes. Sorting by level lets lower blocks update first, so within one pass a
        // block already sees the new values of those below. Sideways chains still advance one step
        // per pass; the loop stops early once no score moves by more than 0.0001.
        for (int iter = 0; iter < 40; iter++)
        {
            bool changed = false;
            foreach (Block k in ks.OrderBy(x => x.L))
            {
                if (k.Type == BlockType.Foundation)
                {
                    continue;
                }

                // Neighbours outside this building's list read as 0.
                float s = Supported(k, x => sv.GetValueOrDefault(x.Id));
                if (MathF.Abs(s - sv[k.Id]) > 0.0001f)
                {
                    sv[k.Id] = s;
                    changed = true;
                }
            }

            if (!changed)
            {
                break;
            }
        }

        foreach (Block k in ks)
        {
            // Scores are written back for StabilityIfPlaced to use. Blocks flagged World are never
            // reported as fallen, whatever their score.
            k.Stability = sv[k.Id];
            if (!k.World && k.Stability < 0.05f)
            {
                fall.Add(k);
            }
        }

        return fall;
    }

    /// <summary>The stability a block placed here would have.</summary>
    public float StabilityIfPlaced(Block k) => Supported(k, x => x.Stability);

    /// <summary>
    /// 625 is 25 squared, so any other team's cupboard within 25 units blocks building; the
    /// caller's own team's cupboards never do.
    /// </summary>
    public bool HasPrivilege(int team, Vector3 p)
    {
        foreach ((Vector3 pos, int t) in Cupboards.Values)
        {
            if (t != team && Vector3.DistanceSquared(pos, p) < 625f)
            {
                return false;
            }
        }

        return true;
    }

    // -------------------------------------------------------------- placing

    /// <summary>What building piece the aim should build, and whether it fits.</summary>
    public sealed class Plan
    {
        /// <summary>
        /// Set by Validate; Reason holds the first failed check, or is empty when valid.
        /// </summary>
        public bool Valid;
        public BlockType Type;
        public uint Building;
        public BuildingInfo NewBuilding;
        public int I, K, L;
        public byte Rot;
        public string Reason = "";

        /// <summary>
        /// With a new building, its id (0 until placed) is used in place of Building.
        /// </summary>
        public Block AsBlock() => new()
        {
            Building = NewBuilding?.Id ?? Building,
            Type = Type,
            I = I,
            K = K,
            L = L,
            Rot = Rot
        };

        /// <summary>
        /// The building the plan's cell coordinates are relative to: the new one, or the existing
        /// one by id (null if gone).
        /// </summary>
        public BuildingInfo Frame(BuildingSet set) =>
            NewBuilding ?? (set.Buildings.TryGetValue(Building, out BuildingInfo b) ? b : null);
    }

    /// <summary>
    /// Works out what is being built: a new foundation on the ground (or next to an
    /// existing foundation), or a piece snapped onto the socket the player is looking at.
    /// </summary>
    public Plan Resolve(BlockType type, byte rot, Vector3 eye, Vector3 dir, float playerYaw, int team,
        ColliderWorld world, GameMap map)
    {
        var plan = new Plan { Type = type, Rot = rot };
        // The aim reaches 5 units and sees only world geometry and building pieces.
        RayHit aim = world.Raycast(eye, dir, 5f, ColLayer.World | ColLayer.Building);

        // The building the aim is on (or near).
        BuildingInfo b = null;
        if (aim.Hit && !aim.Terrain && aim.Layer == ColLayer.Building && Blocks.TryGetValue(aim.Entity, out Block hit))
        {
            b = Buildings.GetValueOrDefault(hit.Building);
        }

        if (b == null)
        {
            // With no building piece hit, the nearest building within 4.5 of the hit point, or of
            // the ray's far end, is used.
            Vector3 aimPoint = aim.Hit ? aim.Point : eye + dir * 5f;
            b = NearestBuilding(aimPoint, 4.5f);
        }

        if (b != null && b.World && type != BlockType.Foundation)
        {
            plan.Reason = "Can't build onto map structures";
            return plan;
        }

        // A foundation next to a map structure starts a building of its own.
        if (b is { World: true })
        {
            // Dropping the map structure makes the foundation fall through to the new-building
            // path below.
            b = null;
        }

        if (type == BlockType.Foundation)
        {
            // Snap to the edge of an existing foundation?
            if (b != null && aim.Hit)
            {
                // The point is pushed 0.3 along the view to land past the face hit; cells are 3
                // units, so local X 4.4 rounds 1.47 to cell 1.
                Vector3 l = b.ToLocal(aim.Point + dir * 0.3f);
                int ci = (int)MathF.Round(l.X / 3f), ck = (int)MathF.Round(l.Z / 3f);
                // Snapping needs an empty level-0 cell with at least one foundation beside it.
                if (CellBlock(b.Id, ci, ck, 0) == null && N4.Any(n =>
                    {
                        Block nb = CellBlock(b.Id, ci + n.Item1, ck + n.Item2, 0);
                        return nb != null && nb.Type == BlockType.Foundation;
                    }))
                {
                    plan.Building = b.Id;
                    plan.I = ci;
                    plan.K = ck;
                    plan.L = 0;
                    return Validate(plan, team, world, map);
                }
            }

            // Otherwise a new foundation on the ground or on a map prefab.
            Vector3 at;
            if (aim.Hit)
            {
                // A hit on a building piece or a non-prefab entity is refused; a miss is accepted
                // if the ray end is within 2.6 above the support below it.
                if (aim.Terrain || OnPrefab(aim))
                {
                    at = aim.Point;
                }
                else
                {
                    plan.Reason = "Aim at the ground";
                    return plan;
                }
            }
            else
            {
                at = eye + dir * 5f;
                if (at.Y - world.SupportHeight(at.X, at.Z, at.Y) > 2.6f)
                {
                    plan.Reason = "Aim at the ground";
                    return plan;
                }
            }

            // The player's yaw plus rot quarter turns.
            float yaw = playerYaw + rot * MathF.PI / 2f;
            FootprintSupport(at, yaw, at.Y + SupportHeadroom, world, map, out float topH, out float botH);
            float horiz = new Vector2(at.X - eye.X, at.Z - eye.Z).Length();
            // Reach grows from 0.3 at 1.5 units away to 1.3 at 4.5. Example: topH 10, botH 9,
            // horizontal 3, with a hit: reach 0.8, bottom 10.8, cap 9 + 2.65 = 11.65, so Origin.Y
            // is 10.8.
            float reach = 0.3f + Math.Clamp((horiz - 1.5f) / 3f, 0f, 1f);
            float bottom = MathF.Max(topH + reach, aim.Hit ? float.MinValue : at.Y);
            bottom = MathF.Min(bottom, botH + 3f - 0.35f);

            plan.NewBuilding = new BuildingInfo
            {
                Id = 0, // assigned when it is placed
                Origin = new Vector3(at.X, MathF.Max(bottom, topH + 0.1f), at.Z),
                Yaw = yaw,
                Team = team
            };
            plan.I = plan.K = plan.L = 0;
            // More than 2.7 between the highest and lowest support under the footprint is refused.
            if (topH - botH > 2.7f)
            {
                plan.Reason = "Too steep";
                return plan;
            }

            return Validate(plan, team, world, map);
        }

        if (b == null)
        {
            plan.Reason = "Needs a foundation";
            return plan;
        }

        plan.Building = b.Id;
        Vector3 hit2 = aim.Hit ? aim.Point : eye + dir * 5f;
        Vector3 local = b.ToLocal(hit2);
        // The view direction in the building's frame, used to nudge probe points toward or away
        // from the eye.
        Vector3 lx = MathX.InvRotY(dir, b.Yaw);

        switch (type)
        {
            case BlockType.Floor:
            case BlockType.FloorFrame:
            {
                // Floors sit at level 1 or above. Points 0.4 behind and ahead along the view are
                // tried in turn; if neither validates, the plan returned carries the Reason from
                // the second try.
                int l = Math.Max(1, (int)MathF.Round(local.Y / 3f));
                Vector3 a = local - lx * 0.4f, bpos = local + lx * 0.4f;
                foreach (Vector3 p in new[] { a, bpos })
                {
                    plan.I = (int)MathF.Round(p.X / 3f);
                    plan.K = (int)MathF.Round(p.Z / 3f);
                    plan.L = l;
                    // A stairs socket (edge 3) on the level below turns a floor into a floor
                    // frame.
                    plan.Type = type == BlockType.Floor && At(b.Id, plan.I, plan.K, l - 1, 3) != null
                        ? BlockType.FloorFrame // under a stairwell
                        : type;
                    Plan q = Validate(plan, team, world, map);
                    if (q.Valid)
                    {
                        return q;
                    }
                }

                return plan;
            }

            case BlockType.Stairs:
            {
                plan.L = Math.Max(0, (int)MathF.Floor((local.Y + 0.5f) / 3f));
                Vector3 p2 = local + lx * 0.2f;
                plan.I = (int)MathF.Round(p2.X / 3f);
                plan.K = (int)MathF.Round(p2.Z / 3f);
                float off = MathX.WrapAngle(playerYaw - b.Yaw);
                // The player's facing relative to the building is rounded to quarter turns and rot
                // added; the +4 offsets C#'s negative remainder. Example: off = -π/2 gives -1,
                // then (-1 + 4 + 0) % 4 = 3.
                plan.Rot = (byte)((((int)MathF.Round(off / (MathF.PI / 2f))) % 4 + 4 + rot) % 4);
                return Validate(plan, team, world, map);
            }

            default:
            {
                // The point is pulled 0.05 back toward the eye; ax and az are its offsets from the
                // cell centre, each within ±1.5. The four candidates are the +X side (edge 0 of
                // this cell), -X side (edge 0 of the I-1 cell), +Z side (edge 1) and -Z side (edge
                // 1 of the K-1 cell), scored by distance to that side. Example: ax 1.2, az -0.3
                // scores 0.3, 2.7, 1.8, 1.2, so +X is tried first.
                int l = Math.Max(0, (int)MathF.Floor((local.Y + 0.25f) / 3f));
                Vector3 p = local - lx * 0.05f;
                int ci = (int)MathF.Round(p.X / 3f), ck = (int)MathF.Round(p.Z / 3f);
                float ax = p.X - ci * 3f, az = p.Z - ck * 3f;
                var edges = new List<(float, int, int, byte)>
                {
                    (MathF.Abs(ax - 1.5f), ci, ck, 0),
                    (MathF.Abs(ax + 1.5f), ci - 1, ck, 0),
                    (MathF.Abs(az - 1.5f), ci, ck, 1),
                    (MathF.Abs(az + 1.5f), ci, ck - 1, 1)
                };
                foreach ((_, int i, int k, byte e) in edges.OrderBy(c => c.Item1))
                {
                    plan.I = i;
                    plan.K = k;
                    plan.L = l;
                    // An odd rot flips bit 1 of the outward facing, turning the piece by half.
                    plan.Rot = (byte)(WallFacing.FacedOut(this, plan.Building, i, k, l, e) ^ ((rot & 1) << 1));
                    Plan q = Validate(plan, team, world, map);
                    if (q.Valid)
                    {
                        return q;
                    }
                }

                (_, plan.I, plan.K, byte be) = edges.OrderBy(c => c.Item1).First();
                plan.Rot = (byte)(WallFacing.FacedOut(this, plan.Building, plan.I, plan.K, l, be) ^ ((rot & 1) << 1));
                return Validate(plan, team, world, map);
            }
        }
    }

    /// <summary>
    /// Distance is measured to the centre of each foundation or floor cell minus 2.1, floored at 0,
    /// and must be strictly under maxDist; buildings with no block list are skipped.
    /// </summary>
    public BuildingInfo NearestBuilding(Vector3 p, float maxDist)
    {
        BuildingInfo best = null;
        float bestD = maxDist;
        foreach (BuildingInfo b in Buildings.Values)
        {
            if (!BlocksOf.TryGetValue(b.Id, out List<uint> ids))
            {
                continue;
            }

            foreach (uint id in ids)
            {
                Block k = Blocks[id];
                if (k.Type != BlockType.Foundation && !k.IsFloorType)
                {
                    continue;
                }

                Vector3 c = b.ToWorld(BuildGeo.CellLocal(k.I, k.K, k.L));
                float d = MathF.Max(0f, Vector3.Distance(c, p) - 2.1f);
                if (d < bestD)
                {
                    bestD = d;
                    best = b;
                }
            }
        }

        return best;
    }

    /// <summary>
    /// A world-layer hit with entity 0 is treated as a map prefab.
    /// </summary>
    public static bool OnPrefab(in RayHit hit) =>
        hit.Hit && !hit.Terrain && hit.Layer == ColLayer.World && hit.Entity == 0;

    /// <summary>
    /// Samples support on a square grid spanning ±1.5 around the point, turned by yaw. Side 3 gives
    /// offsets -1.5, 0 and 1.5; i = 5 maps to (1.5, 0). If any sample is above the terrain, a 5x5
    /// grid is also probed, and top and bottom keep the extremes over both passes.
    /// </summary>
    static void FootprintSupport(Vector3 at, float yaw, float maxY, ColliderWorld world, GameMap map,
        out float top, out float bottom)
    {
        top = float.MinValue;
        bottom = float.MaxValue;
        bool overTerrain = false;
        // Probe the footprint on a 3x3 grid, then on a finer 5x5 one if it rests above the terrain.
        for (int side = 3; side <= 5; side += 2)
        {
            for (int i = 0; i < side * side; i++)
            {
                var o = new Vector3((i % side * 2f / (side - 1) - 1f) * 1.5f, 0,
                    (i / side * 2f / (side - 1) - 1f) * 1.5f);
                Vector3 p = MathX.RotY(o, yaw);
                float x = at.X + p.X, z = at.Z + p.Z;
                float h = world.SupportHeight(x, z, maxY);
                top = MathF.Max(top, h);
                bottom = MathF.Min(bottom, h);
                if (h > map.Height(x, z))
                {
                    overTerrain = true;
                }
            }

            if (!overTerrain)
            {
                break;
            }
        }
    }

    /// <summary>
    /// True if any of the building's foundations has its level-0 cell centre in monument topology.
    /// </summary>
    bool RaisedInMonument(uint building, GameMap map)
    {
        if (!Buildings.TryGetValue(building, out BuildingInfo info) ||
            !BlocksOf.TryGetValue(building, out List<uint> ks))
        {
            return false;
        }

        foreach (uint id in ks)
        {
            if (!Blocks.TryGetValue(id, out Block b) || b.Type != BlockType.Foundation)
            {
                continue;
            }

            Vector3 p = info.ToWorld(BuildGeo.CellLocal(b.I, b.K, 0));
            if ((map.TopologyAt(p.X, p.Z) & (int)Topo.Monument) != 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Checks it fits and is allowed.</summary>
    public Plan Validate(Plan plan, int team, ColliderWorld world, GameMap map)
    {
        // Mutates and returns the same plan. Checks run in order, and the first failure sets
        // Reason.
        plan.Valid = false;
        BuildingInfo b = plan.Frame(this);
        if (b == null)
        {
            plan.Reason = "No building";
            return plan;
        }

        Block k = plan.AsBlock();
        // A new building has nothing in it yet, so occupancy is not checked.
        if (plan.NewBuilding == null && At(b.Id, k.Key) != null)
        {
            plan.Reason = "Occupied";
            return plan;
        }

        if (plan.L > 12)
        {
            plan.Reason = "Too high";
            return plan;
        }

        // Structural rules.
        if (plan.Type != BlockType.Foundation)
        {
            // Stairs under a plain floor are refused, and a plain floor over stairs (edge 3 on the
            // level below) is refused.
            if (plan.Type == BlockType.Stairs)
            {
                Block above = CellBlock(b.Id, plan.I, plan.K, plan.L + 1);
                if (above is { Type: BlockType.Floor })
                {
                    plan.Reason = "Floor above (use a floor frame)";
                    return plan;
                }
            }

            // A floor over stairs has to be a floor frame.
            if (plan.Type == BlockType.Floor && At(b.Id, plan.I, plan.K, plan.L - 1, 3) != null)
            {
                plan.Reason = "Stairs below";
                return plan;
            }

            // Foundations skip all of these. Others need at least 0.2 from their neighbours;
            // exactly 0 reports no support at all.
            float sv = StabilityIfPlaced(k);
            if (sv < 0.2f)
            {
                plan.Reason = sv <= 0f ? "Not supported" : "Not stable enough";
                return plan;
            }
        }

        Vector3 at = b.ToWorld(BuildGeo.CellLocal(plan.I, plan.K, plan.L));
        // The cell centre must lie inside the map with a 20-unit margin.
        if (!map.InBounds(at.X, at.Z, 20f))
        {
            plan.Reason = "Out of bounds";
            return plan;
        }

        // Whether the foundation rests on something above the terrain.
        bool onTerrain = false;
        if (plan.Type == BlockType.Foundation)
        {
            // Has to sit on something, within a bounded drop.
            for (int i = 0; i < 9; i++)
            {
                Vector3 sp = b.ToWorld(BuildGeo.CellLocal(plan.I, plan.K, 0) +
                                       new Vector3((i % 3 - 1) * 1.45f, 0, (i / 3 - 1) * 1.45f));
                float h = world.SupportHeight(sp.X, sp.Z, at.Y + SupportHeadroom);
                if (h > at.Y + 0.6f)
                {
                    plan.Reason = "Terrain in the way";
                    return plan;
                }

                if (h < at.Y - 3f + 0.2f)
                {
                    plan.Reason = "Too high above the ground";
                    return plan;
                }

                if (h > map.Height(sp.X, sp.Z))
                {
                    onTerrain = true;
                }
            }
        }

        if (world.WaterAt(at, 0.3f) > at.Y)
        {
            plan.Reason = "In water";
            return plan;
        }

        // Foundations and floor-like pieces keep 4.5 from rail lines, other pieces 3; maps with no
        // lines skip the test.
        bool nearTrack = map.RailNet.Lines.Count > 0 && map.RailNet.Near(at,
            plan.Type is BlockType.Foundation or BlockType.Floor or BlockType.FloorFrame or BlockType.Stairs ? 4.5f : 3f);

        if (nearTrack)
        {
            plan.Reason = "Too close to the train tracks";
            return plan;
        }

        foreach (SafeZone z in map.SafeZones)
        {
            if (z.Contains(at))
            {
                plan.Reason = "Safe zone";
                return plan;
            }
        }

        // On raised support, monument ground does not apply. Otherwise a new building there is
        // refused, and an existing one may grow only if one of its foundations already stands in a
        // monument.
        if ((map.TopologyAt(at.X, at.Z) & (int)Topo.Monument) != 0 && !onTerrain)
        {
            // Inside a monument only a building that already stands raised there may grow.
            if (plan.NewBuilding != null || !RaisedInMonument(b.Id, map))
            {
                plan.Reason = "Monument";
                return plan;
            }
        }

        if (!HasPrivilege(team, at))
        {
            plan.Reason = "Building blocked (enemy Tool Cupboard)";
            return plan;
        }

        _boxes ??= new List<Box>();
        _parts ??= new List<BuildGeo.Part>();
        BuildGeo.Parts(b, k, _parts);
        foreach (BuildGeo.Part part in _parts)
        {
            BuildGeo.Part p = part;
            // Half-extents shrink by 0.12 so pieces that merely touch do not count as blocked.
            Box col = Box.Make(p.Center, p.Half - new Vector3(0.12f), p.Yaw, 0, ColLayer.Building);
            // A foundation collides only with what hangs over its top.
            if (k.Type == BlockType.Foundation)
            {
                // Foundation tests use a slab 0.25 in half-height, centred 1.2 above the part
                // centre.
                col = Box.Make(p.Center + new Vector3(0, 1.2f, 0),
                    new Vector3(p.Half.X - 0.12f, 0.25f, p.Half.Z - 0.12f), p.Yaw, 0, ColLayer.Building);
            }
            // On raised support only a thin slab near the top is tested.
            Box meshBox = onTerrain
                ? Box.Make(p.Center + new Vector3(0, p.Half.Y - 0.15f, 0),
                    new Vector3(p.Half.X - 0.12f, 0.13f, p.Half.Z - 0.12f), p.Yaw, 0, ColLayer.Building)
                : col;
            // Collects the boxes in a square of the box's 2D radius around its centre.
            float r = col.Radius2D;
            world.Query(col.Center.X - r, col.Center.Z - r, col.Center.X + r, col.Center.Z + r, _boxes);
            foreach (Box other in _boxes)
            {
                if ((other.Layer & (ColLayer.World | ColLayer.Building | ColLayer.Trains | ColLayer.Animal | ColLayer.Player)) == 0)
                {
                    continue;
                }

                // When extending a building, its own pieces are ignored; a new building is tested
                // against every building box.
                if (other.Layer == ColLayer.Building && Blocks.TryGetValue(other.Entity, out Block ob) &&
                    ob.Building == b.Id && plan.NewBuilding == null)
                {
                    continue; // snapped edges overlap a little; that's allowed
                }

                // Map prefabs are tested against the slab.
                Box a = other.Entity == 0 && other.Layer == ColLayer.World ? meshBox : col;
                if (BoxesOverlap(a, other))
                {
                    plan.Reason = "Blocked";
                    return plan;
                }
            }

            // World meshes reaching into the piece block it.
            if (world.MeshOverlapsBox(meshBox, ColLayer.World))
            {
                plan.Reason = "Blocked";
                return plan;
            }

            // Parts other than foundations are refused where the terrain rises above the middle of
            // their upper half.
            if (k.Type != BlockType.Foundation && map.Height(p.Center.X, p.Center.Z) > p.Center.Y + p.Half.Y * 0.5f)
            {
                plan.Reason = "Terrain in the way";
                return plan;
            }
        }

        plan.Valid = true;
        plan.Reason = "";
        return plan;
    }

    /// <summary>Separating-axis test of two boxes rotated about Y: their heights overlap and no
    /// box edge direction separates their footprints.</summary>
    static bool BoxesOverlap(in Box a, in Box b)
    {
        // Heights must overlap first; boxes that only touch vertically do not count.
        if (a.Top <= b.Bottom || b.Top <= a.Bottom) return false;
        // Each box's local X and Z directions in the XZ plane, built from its Cos and Sin.
        Span<Vector2> axes = stackalloc Vector2[] { new(a.Cos, -a.Sin), new(a.Sin, a.Cos), new(b.Cos, -b.Sin), new(b.Sin, b.Cos) };
        var d = new Vector2(b.Center.X - a.Center.X, b.Center.Z - a.Center.Z);
        foreach (Vector2 n in axes)
        {
            float ra = a.Half.X * MathF.Abs(Vector2.Dot(n, new(a.Cos, -a.Sin))) + a.Half.Z * MathF.Abs(Vector2.Dot(n, new(a.Sin, a.Cos)));
            float rb = b.Half.X * MathF.Abs(Vector2.Dot(n, new(b.Cos, -b.Sin))) + b.Half.Z * MathF.Abs(Vector2.Dot(n, new(b.Sin, b.Cos)));
            // Two unturned boxes with half-width 1, centres 2 apart along X, give 2 >= 1 + 1 and
            // count as separate, so touching is not overlap.
            if (MathF.Abs(Vector2.Dot(d, n)) >= ra + rb) return false;
        }
        return true;
    }
}
