/*
 * Holds the collision world for movement and projectiles. It has a slot list of oriented boxes and
 * a list of mesh instances, each bucketed in an 8 m XZ grid, plus ladders, construction blockers
 * and the map's terrain. Box slots are reused through a free stack and listed per entity so they
 * can be removed together. Raycast walks grid cells for boxes, then runs a separate cell walk for
 * mesh instances, then marches terrain, keeping the nearest hit. Ground queries combine terrain,
 * rails, box tops and downward mesh rays, with fallbacks where the terrain is open. Scratch
 * buffers are thread-static, so each thread has its own.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using DorviTec.Map;

namespace DorviTec.Physics;

/// <summary>Terrain, box grid and mesh instances for player movement and projectiles.</summary>
public sealed partial class ColliderWorld
{
    /// <summary>
    /// Cell size in metres for every grid here: boxes, instances, portals, stairs, plants and
    /// trees.
    /// </summary>
    private const float Cell = 8f;
    /// <summary>
    /// Raycasts longer than this march the terrain first when TerrainFirst is set.
    /// </summary>
    private const float TerrainFirstMinDist = 64f;
    /// <summary>
    /// Returned as the ground height when no floor is found. GroundHeight compares against it to
    /// detect that case.
    /// </summary>
    private const float NoFloor = -501f;
    /// <summary>
    /// Depth below the terrain surface past which a map with holes treats a point as not closed by
    /// terrain.
    /// </summary>
    private const float DeepUnder = 1.5f;
    /// <summary>
    /// In WallPush, normals whose |Y| reaches this are floors or ceilings rather than walls.
    /// </summary>
    public const float WalkNy = 0.6f;

    /// <summary>Long rays march the terrain first and stop the grid walk at its crossing.</summary>
    public static bool TerrainFirst = true;

    /// <summary>
    /// Per-thread scratch buffers and visited-sets, so queries on different threads don't share
    /// them.
    /// </summary>
    [ThreadStatic] private static List<Box> _supBoxes;
    [ThreadStatic] private static StampSet _seen;
    [ThreadStatic] private static List<Box> _tmp;
    [ThreadStatic] private static HashSet<long> _raySeen;
    /// <summary>Set while a bullet ray runs: see-through geometry and trunks don't stop it.</summary>
    [ThreadStatic] private static bool _fineRay;
    [ThreadStatic] private static List<int> _digInsts;
    [ThreadStatic] private static List<int> _digTris;
    [ThreadStatic] private static List<Box> _digBoxes;
    [ThreadStatic] private static List<int> _boundsList;

    public readonly GameMap Map;
    public GadgetSet Gadgets;
    public TraversalSet Traversal = TraversalSet.Empty;

    /// <summary>
    /// For each construction origin: box centre, half extents in the placement frame, and yaw.
    /// </summary>
    private readonly List<(Vector3 origin, Vector3 toPos3d, Vector3 half, float yaw)> _blockers = [];

    public ColliderWorld(GameMap map)
    {
        Map = map;
    }

    /// <summary>Highest world-box top or mesh surface under (x, z) between <paramref name="minY"/> and <paramref name="maxY"/>.</summary>
    public float PrefabSurface(float x, float z, float maxY, float minY)
    {
        float best = float.MinValue;
        var boxes = _supBoxes ??= new List<Box>();
        Query(x, z, x, z, boxes);
        foreach (var b in boxes)
        {
            // Only static world boxes (entity 0) count. Their tops must lie in (minY, maxY] and
            // above the best so far, and the box must cover the point.
            if (b.Entity != 0 || b.Layer != ColLayer.World) continue;
            float top = b.Top;
            if (top > maxY || top <= minY || top <= best) continue;
            if (CircleOverlapsBox(in b, x, z, 0.001f)) best = top;
        }
        if (_insts.Count == 0) return best;
        _ilist ??= new List<int>();
        InstancesIn(x, z, x, z, _ilist);
        var o = new Vector3(x, maxY, z);
        var down = -Vector3.UnitY;
        // Mesh rays start at maxY and stop at the best floor so far, so each hit can only raise
        // the result.
        float floor = MathF.Max(minY, best);
        foreach (var id in _ilist)
        {
            var mi = _insts[id];
            if ((mi.Layer & ColLayer.World) == 0 || mi.Max.Y < floor || mi.Min.Y > maxY) continue;
            float t = maxY - floor;
            if (t > 0f && RayInst(in mi, o, down, ref t, 1, out _))
            {
                // t has shrunk to the hit distance, so the surface lies at maxY - t.
                floor = maxY - t;
                best = MathF.Max(best, floor);
            }
        }
        return best;
    }

    /// <summary>Terrain height, or a prefab surface above it.</summary>
    public float SupportHeight(float x, float z, float maxY)
    {
        float terrain = Map.Height(x, z);
        // Surfaces at or below the terrain are ignored, because PrefabSurface only returns tops
        // above minY.
        float prefab = PrefabSurface(x, z, maxY, terrain);
        return prefab > terrain ? prefab : terrain;
    }

    public int BlockerCount => _blockers.Count;

    /// <summary>Remember a completed construction's oriented box.</summary>
    public void AddBlocker(Vector3 origin, float yaw, ColMesh mesh, Matrix4x4 toWorld)
    {
        // Measure the mesh in placement space.
        if (mesh == null || mesh.TriCount == 0) return;
        // A unit box at the origin with this yaw serves only as a frame for converting points into
        // placement space.
        var basis = Box.Make(origin, Vector3.One, yaw, 0, ColLayer.Deployable);
        var min = new Vector3(float.MaxValue);
        var max = new Vector3(float.MinValue);
        for (int i = 0; i < 8; i++)
        {
            var c = new Vector3((i & 1) != 0 ? mesh.Max.X : mesh.Min.X,
                                (i & 2) != 0 ? mesh.Max.Y : mesh.Min.Y,
                                (i & 4) != 0 ? mesh.Max.Z : mesh.Min.Z);
            // Each corner of the mesh's local box goes to world space, then into the frame. Their
            // min and max give an axis-aligned box in that frame.
            var local = basis.ToLocal(Vector3.Transform(c, toWorld));
            min = Vector3.Min(min, local);
            max = Vector3.Max(max, local);
        }
        // A NaN or infinity in any component makes the sum non-finite, and such a blocker is
        // dropped.
        if (!float.IsFinite(min.X + min.Y + min.Z + max.X + max.Y + max.Z)) return;
        // Re-adding at the same origin widens rather than duplicates it.
        for (int i = 0; i < _blockers.Count; i++)
        {
            // A blocker within 0.1 m (0.01 squared) of this origin merges: its box in this frame
            // widens min and max, then its entry is removed.
            if (Vector3.DistanceSquared(_blockers[i].origin, origin) > 0.01f) continue;
            var o = _blockers[i];
            var lo = basis.ToLocal(o.toPos3d);
            min = Vector3.Min(min, lo - o.half);
            max = Vector3.Max(max, lo + o.half);
            _blockers.RemoveAt(i);
            break;
        }
        // Keep the box where the mesh is: recentre it on the measured bounds.
        var mid = (min + max) * 0.5f;
        // The stored centre is the origin plus the rotated midpoint. Bounds of -1..3 in X give
        // midpoint 1 and half extent 2.
        _blockers.Add((origin, origin + basis.DirToWorld(mid), (max - min) * 0.5f, yaw));
    }

    /// <summary>The oriented box of the blocker nearest <paramref name="at"/>, within a metre.</summary>
    public bool BlockerBox(Vector3 at, out Vector3 center, out Vector3 half, out float yaw)
    {
        // Returns the first blocker in insertion order whose origin is within 1 m.
        foreach (var (origin, pos, h, y) in _blockers)
            if (Vector3.DistanceSquared(origin, at) < 1f) { center = pos; half = h; yaw = y; return true; }
        half = center = default; yaw = 0; return false;
    }

    /// <summary>
    /// Live boxes are all slots minus those waiting on the free stack.
    /// </summary>
    public int BoxCount => _boxes.Count - _free.Count;

    private readonly List<Box> _boxes = [];
    /// <summary>Freed slots awaiting reuse.</summary>
    private readonly Stack<int> _free = new();
    private readonly Dictionary<long, List<int>> _grid = new();
    /// <summary>
    /// Box ids per entity, for RemoveEntity and EntityBoxes. Static boxes (entity 0) are not
    /// listed.
    /// </summary>
    private readonly Dictionary<uint, List<int>> _byEntity = new();
    /// <summary>Ladder volumes, kept apart from the world boxes so no ray ever stops on them.</summary>
    private readonly List<Box> _ladders = [];
    public List<PrefabColliders.MapDoor> MapDoors = new();
    /// <summary>Mesh colliders, indexed by an instance's mesh number.</summary>
    public readonly List<ColMesh> Meshes = new();
    private readonly List<MeshInst> _insts = [];
    /// <summary>
    /// Maps a cell key to instance ids. An instance is listed in every cell its XZ bounds touch.
    /// </summary>
    private readonly Dictionary<long, List<int>> _igrid = new();
    private readonly Dictionary<uint, MovingSet> _movingSets = [];
    /// <summary>
    /// Base index in Meshes for each prefab collider data already appended, shared by every entity
    /// using that data.
    /// </summary>
    private readonly Dictionary<PrefabColliders, int> _movingMeshBase = [];

    private static long Key(int cx, int cz) => CellKey.Of(cx, cz);

    public int Add(Box b)
    {
        int id;
        // Freed slots are reused first, so an id can refer to a different box after a remove and
        // an add.
        if (_free.Count > 0)
        {
            id = _free.Pop();
            _boxes[id] = b;
        }
        else
        {
            id = _boxes.Count;
            _boxes.Add(b);
        }
        NoteTop(b.Top);
        // A box is listed in every cell touched by the square of half-size Radius2D around its
        // centre. Cells it doesn't really cover may list it too.
        float r = b.Radius2D;
        ForCells(b.Center.X - r, b.Center.Z - r, b.Center.X + r, b.Center.Z + r, k =>
        {
            if (!_grid.TryGetValue(k, out var l)) _grid[k] = l = new List<int>(4);
            l.Add(id);
        });
        // Entity 0 marks a static box, which is not tracked per entity.
        if (b.Entity != 0)
        {
            if (!_byEntity.TryGetValue(b.Entity, out var list)) _byEntity[b.Entity] = list = new List<int>(2);
            list.Add(id);
        }
        return id;
    }

    public void RemoveEntity(uint entity)
    {
        // Portals and stairs keyed by this entity go too, even when it has no boxes.
        RemovePortal(entity);
        RemoveStairs(entity);
        if (!_byEntity.TryGetValue(entity, out var ids)) return;
        foreach (var id in ids) RemoveBox(id);
        _byEntity.Remove(entity);
    }

    private void RemoveBox(int id)
    {
        var b = _boxes[id];
        // Dead slots return early, so removing twice never pushes the id onto the free stack
        // twice.
        if (!b.Alive) return;
        float r = b.Radius2D;
        ForCells(b.Center.X - r, b.Center.Z - r, b.Center.X + r, b.Center.Z + r, k =>
        {
            if (_grid.TryGetValue(k, out var l)) l.Remove(id);
        });
        // The slot keeps its data with Alive false, and no grid cell lists it any more.
        b.Alive = false;
        _boxes[id] = b;
        _free.Push(id);
    }

    public bool HasEntity(uint e) => _byEntity.ContainsKey(e);

    public IEnumerable<Box> EntityBoxes(uint e)
    {
        // Yields each slot's current contents; a freed and reused slot yields whatever now sits
        // there.
        if (_byEntity.TryGetValue(e, out var ids))
            foreach (var id in ids)
                yield return _boxes[id];
    }

    private static void ForCells(float x0, float z0, float x1, float z1, Action<long> f)
    {
        // Visits every cell in the inclusive range covering the XZ rectangle. x from -1 to 9
        // covers cells -1..1.
        int cx0 = (int)MathF.Floor(x0 / Cell), cz0 = (int)MathF.Floor(z0 / Cell);
        int cx1 = (int)MathF.Floor(x1 / Cell), cz1 = (int)MathF.Floor(z1 / Cell);
        for (int cx = cx0; cx <= cx1; cx++)
            for (int cz = cz0; cz <= cz1; cz++)
                f(Key(cx, cz));
    }

    public void Query(float x0, float z0, float x1, float z1, List<Box> result)
    {
        result.Clear();
        (_seen ??= new StampSet()).Begin(_boxes.Count);
        int cx0 = (int)MathF.Floor(x0 / Cell), cz0 = (int)MathF.Floor(z0 / Cell);
        int cx1 = (int)MathF.Floor(x1 / Cell), cz1 = (int)MathF.Floor(z1 / Cell);
        for (int cx = cx0; cx <= cx1; cx++)
            for (int cz = cz0; cz <= cz1; cz++)
                if (_grid.TryGetValue(Key(cx, cz), out var ids))
                    foreach (var id in ids)
                        if (_seen.Add(id))
                        {
                            var b = _boxes[id];
                            if (b.Alive) result.Add(b);
                        }
    }

    /// <summary>A ray for a projectile: see-through, trunk and round boxes only stop it where they should.</summary>
    public RayHit BulletRay(Vector3 o, Vector3 dir, float maxDist, ColLayer mask = ColLayer.All, uint ignoreEntity = 0, bool hitWater = false)
    {
        // The flag is thread-static and reset in finally. Only this thread's Raycast sees the
        // bullet rules, even if it throws.
        _fineRay = true;
        try
        {
            return Raycast(o, dir, maxDist, mask, ignoreEntity, hitWater);
        }
        finally
        {
            _fineRay = false;
        }
    }

    private static bool RayNearAxis(Vector3 o, Vector3 dir, float cx, float cz, float r)
    {
        float dx = dir.X, dz = dir.Z;
        float ox = cx - o.X, oz = cz - o.Z;
        float l2 = dx * dx + dz * dz;
        // Tests whether the ray's infinite XZ line, in both directions, passes within r of (cx,
        // cz). A vertical ray compares its origin instead.
        if (l2 < 1e-8f) return ox * ox + oz * oz <= r * r;
        float t = (ox * dx + oz * dz) / l2;
        float px = ox - dx * t, pz = oz - dz * t;
        return px * px + pz * pz <= r * r;
    }

    public RayHit Raycast(Vector3 o, Vector3 dir, float maxDist, ColLayer mask = ColLayer.All, uint ignoreEntity = 0, bool hitWater = false)
    {
        float limit = maxDist;
        float terrainFirst = -1f;
        // For long rays, the terrain crossing bounds the box walk. limit becomes the march
        // distance at the crossing, which can be up to one step past the exact hit.
        if (TerrainFirst && maxDist > TerrainFirstMinDist)
        {
            terrainFirst = TerrainRay(o, dir, maxDist, out float upper);
            if (upper > 0f) limit = upper;
            else terrainFirst = -1f;
        }
        // best.Dist starts at the limit, so boxes beyond it are ignored.
        var best = new RayHit { Dist = limit };
        _tmp ??= new List<Box>();
        var seenCell = CellKey.Fresh(ref _raySeen);
        // Steps one cell at a time and scans the 3x3 cells around each sample, skipping cells
        // already visited. The walk stops a cell past the nearest hit.
        for (float t = 0f; t <= maxDist + Cell; t += Cell)
        {
            if (t > best.Dist + Cell) break;
            var p = o + dir * MathF.Min(t, maxDist);
            int cx = (int)MathF.Floor(p.X / Cell), cz = (int)MathF.Floor(p.Z / Cell);
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                {
                    long k = Key(cx + dx, cz + dz);
                    if (!seenCell.Add(k) || !_grid.TryGetValue(k, out var ids)) continue;
                    foreach (var id in ids)
                    {
                        var b = _boxes[id];
                        if (!b.Alive || (b.Layer & mask) == 0) continue;
                        if (ignoreEntity != 0 && b.Entity == ignoreEntity) continue;
                        // Bullet rays skip see-through and trunk boxes. Round boxes stop them only
                        // when the ray passes within the smaller half extent of the box's vertical
                        // axis.
                        if (_fineRay && (b.SeeThrough || b.Trunk
                            || b.Round && !RayNearAxis(o, dir, b.Center.X, b.Center.Z, MathF.Min(b.Half.X, b.Half.Z)))) continue;
                        float d = b.Ray(o, dir, best.Dist, out var n);
                        if (d >= 0f && d < best.Dist)
                            best = new RayHit { Hit = true, Dist = d, Point = o + dir * d, Normal = n, Entity = b.Entity, Layer = b.Layer };
                    }
                }
        }
        // Mesh instances are searched only up to the nearest box hit.
        float md = MeshRay(o, dir, best.Dist, mask, out var mn, out var ml);
        if (md >= 0f && md < best.Dist)
            best = new RayHit { Hit = true, Dist = md, Point = o + dir * md, Normal = mn, Layer = ml };
        // With no other hit, the terrain-first result is reused. Otherwise terrain is marched
        // again, up to the nearest hit.
        float td = terrainFirst >= 0f && !best.Hit ? terrainFirst : TerrainRay(o, dir, best.Dist);
        if (td >= 0f && td < best.Dist)
        {
            var tp = o + dir * td;
            best = new RayHit { Hit = true, Dist = td, Point = tp, Normal = Map.Normal(tp.X, tp.Z), Terrain = true };
        }
        // A miss reports maxDist, not the shorter terrain-first limit.
        if (!best.Hit) best.Dist = maxDist;
        if (hitWater && dir.Y < -0.0001f)
        {
            // Water is the plane y = 0. It counts only for downward rays and only where the map
            // reports a water level at the crossing.
            float wt = -o.Y / dir.Y;
            if (wt >= 0f && wt < best.Dist)
            {
                var wp = o + dir * wt;
                if (Map.WaterLevel(wp.X, wp.Z) > float.MinValue)
                    best = new RayHit { Hit = true, Dist = wt, Point = wp, Normal = Vector3.UnitY, Water = true };
            }
        }
        return best;
    }

    public float TerrainRay(Vector3 o, Vector3 dir, float maxDist) => TerrainRay(o, dir, maxDist, out _);

    /// <summary>March along the terrain; <paramref name="upper"/> is the march distance at the crossing.</summary>
    private float TerrainRay(Vector3 o, Vector3 dir, float maxDist, out float upper)
    {
        upper = -1f;
        // The step is three quarters of a height cell, at least 0.5 m. It grows by 1.5x up to 16 m
        // while a non-descending ray stays more than four steps above ground.
        float step = MathF.Max(Map.HeightCell * 0.75f, 0.5f);
        float prev = 0f;
        float h0 = o.Y - Map.Height(o.X, o.Z);
        // Starting under closed terrain reports a hit at distance 0.
        if (h0 < 0f && !TerrainOpen(o.X, o.Z, o.Y))
        {
            upper = 0f;
            return 0f;
        }
        bool below = h0 < 0f;
        for (float t = step; t <= maxDist + step; t += step)
        {
            float tt = MathF.Min(t, maxDist);
            var p = o + dir * tt;
            float h = p.Y - Map.Height(p.X, p.Z);
            // A sign change of height above terrain brackets a crossing. Eight bisections narrow
            // it to 1/256 of the step.
            if (h < 0f != below)
            {
                float lo = prev, hi = tt;
                for (int i = 0; i < 8; i++)
                {
                    float mid = (lo + hi) * 0.5f;
                    var q = o + dir * mid;
                    if (q.Y - Map.Height(q.X, q.Z) < 0f == h < 0f) hi = mid;
                    else lo = mid;
                }
                var hit = o + dir * hi;
                // Crossings in a hole or a terrain volume are not hits. The march goes on from the
                // other side.
                if (!Map.IsHole(hit.X, hit.Z) && !Map.InTerrainVolume(hit))
                {
                    upper = tt;
                    // Returns lo, the bisection end on the starting side; upper is the step's end.
                    return lo;
                }
                below = h < 0f;
            }
            prev = tt;
            if (tt >= maxDist) break;
            if (h > step * 4f && dir.Y >= 0f) step = MathF.Min(step * 1.5f, 16f);
        }
        return -1f;
    }

    public bool LineOfSight(Vector3 a, Vector3 b, uint ignore = 0)
    {
        var d = b - a;
        float len = d.Length();
        if (len < 0.01f) return true;
        // The ray covers World, Deployable and Door. A hit within 5 cm of b still counts as seen.
        var hit = Raycast(a, d / len, len, ColLayer.World | ColLayer.Deployable | ColLayer.Door, ignore);
        return !hit.Hit || hit.Dist >= len - 0.05f;
    }

    public float GroundHeight(float x, float z, float radius, float maxY, List<Box> scratch)
    {
        float terrain = Map.Height(x, z);
        bool open = TerrainOpen(x, z, maxY);
        // Open terrain gives no floor to start from; closed terrain starts from the terrain
        // height.
        float best = open ? NoFloor : terrain;
        if (Map.Rails.Count > 0 && Map.RailNet.SurfaceNear(x, z, 1.25f, maxY, out float rail) && rail > best)
            best = rail;
        Query(x - radius, z - radius, x + radius, z + radius, scratch);
        foreach (var b in scratch)
        {
            if ((b.Layer & (ColLayer.World | ColLayer.Deployable | ColLayer.Water | ColLayer.Door | ColLayer.Vehicle)) == 0) continue;
            float top = b.Top;
            if (top > maxY || top <= best) continue;
            // Solid-layer box tops at or below maxY raise the floor when the box overlaps a circle
            // of 70% of the radius.
            if (CircleOverlapsBox(in b, x, z, radius * 0.7f)) best = top;
        }
        float mesh = MeshGround(x, z, radius, maxY, best);
        if (mesh > best) best = mesh;
        // With open terrain and nothing found: no floor within 2 m falls back to NoFloorFallback,
        // otherwise SeamFloor searches around the gap.
        if (!open || best > NoFloor) return best;
        if (!FloorNearby(x, z, maxY, scratch)) return NoFloorFallback(x, z, maxY, terrain);
        return SeamFloor(x, z, maxY, scratch);
    }

    public static bool CircleOverlapsBox(in Box b, float x, float z, float r)
    {
        // The point goes into the box's local frame and is compared by distance in local XZ to the
        // clamped point, so height is ignored. Touching at exactly r does not count.
        var local = b.ToLocal(new Vector3(x, 0f, z));
        float cx = MathX.Clamp(local.X, -b.Half.X, b.Half.X);
        float cz = MathX.Clamp(local.Z, -b.Half.Z, b.Half.Z);
        float dx = local.X - cx, dz = local.Z - cz;
        return dx * dx + dz * dz < r * r;
    }

    public IEnumerable<MeshInst> MeshInstancesAt(float x, float z, float r)
    {
        var ids = new List<int>();
        InstancesIn(x - r, z - r, x + r, z + r, ids);
        foreach (var id in ids)
            yield return _insts[id];
    }

    /// <summary>One line explaining how the ground height under (x, z) was reached.</summary>
    public string GroundWhy(float x, float z, float maxY)
    {
        // Recomputes, with radius 0.35, the intermediate values that GroundHeight branches on, for
        // a one-line trace.
        var scratch = new List<Box>();
        bool open = TerrainOpen(x, z, maxY);
        float meshGround = MeshGround(x, z, 0.35f, maxY, NoFloor);
        bool nearby = FloorNearby(x, z, maxY, scratch);
        float down = MeshRay(new Vector3(x, maxY, z), -Vector3.UnitY, 60f, ColLayer.World | ColLayer.Deployable, out _, out _);
        bool vol = Map.InTerrainVolume(new Vector3(x, maxY - 0.45f, z));
        bool inBounds = InsideMeshBounds(new Vector3(x, maxY - 0.45f + 0.9f, z));
        return $"open {open} meshGround {meshGround:F2} floorNearby {nearby} rayDown {down:F2} vol {vol} inBounds {inBounds} -> {GroundHeight(x, z, 0.35f, maxY, scratch):F2}";
    }

    public static bool BigBox(in Box b, float size)
        => b.Radius2D > size || (b.Layer & (ColLayer.Deployable | ColLayer.Door)) != 0;

    private static bool BigInst(in MeshInst mi, float size)
    {
        float w = mi.Max.X - mi.Min.X, d = mi.Max.Z - mi.Min.Z;
        // Uses half the XZ diagonal of the bounds as radius; 6 by 8 bounds give 5.
        return MathF.Sqrt(w * w + d * d) * 0.5f > size || (mi.Layer & (ColLayer.Deployable | ColLayer.Door)) != 0;
    }

    /// <summary>"box", "mesh" or null: what solid geometry of the requested size class fills the cylinder.</summary>
    public string SolidIn(float x, float z, float r, float y0, float y1, bool big, float size)
    {
        var boxes = _digBoxes ??= new List<Box>();
        Query(x - r, z - r, x + r, z + r, boxes);
        foreach (var b in boxes)
            if (b.Alive && b.Layer != ColLayer.MeleeOnly && b.Bottom < y1 && b.Top > y0
                && BigBox(in b, size) == big && CircleOverlapsBox(in b, x, z, r))
                return "box";
        if (_insts.Count == 0) return null;
        var insts = _digInsts ??= new List<int>();
        var tris = _digTris ??= new List<int>();
        InstancesIn(x - r, z - r, x + r, z + r, insts);
        foreach (var id in insts)
        {
            var mi = _insts[id];
            if ((mi.Layer & (ColLayer.World | ColLayer.Deployable | ColLayer.Water | ColLayer.Door | ColLayer.MeleeOnly | ColLayer.Vehicle)) == 0) continue;
            if (mi.Max.Y < y0 || mi.Min.Y > y1 || BigInst(in mi, size) != big) continue;
            var m = Meshes[mi.Mesh];
            var lo = new Vector3(float.MaxValue);
            var hi = new Vector3(float.MinValue);
            for (int i = 0; i < 8; i++)
            {
                // The cylinder's bounding-box corners go into mesh space to fetch candidate
                // triangles.
                var corner = Vector3.Transform(new Vector3((i & 1) != 0 ? x + r : x - r,
                                                           (i & 2) != 0 ? y1 : y0,
                                                           (i & 4) != 0 ? z + r : z - r), mi.ToLocal);
                lo = Vector3.Min(lo, corner);
                hi = Vector3.Max(hi, corner);
            }
            m.Overlap(lo, hi, tris);
            foreach (var tri in tris)
            {
                m.Tri(tri, out var a, out var b, out var c);
                var wa = Vector3.Transform(a, mi.ToWorld);
                var wb = Vector3.Transform(b, mi.ToWorld);
                var wc = Vector3.Transform(c, mi.ToWorld);
                // A triangle counts when it pushes the cylinder as a wall, or when, like floors
                // and ceilings, it lies partly inside.
                if (WallPush(wa, wb, wc, new Vector3(x, 0f, z), y0, y1, r) != Vector2.Zero) return "mesh";
                if (TriInCylinder(wa, wb, wc, x, z, r, y0, y1)) return "mesh";
            }
        }
        return null;
    }

    private static bool TriInCylinder(Vector3 a, Vector3 b, Vector3 c, float x, float z, float r, float y0, float y1)
    {
        // Checks three cases: a vertex inside; the axis passing through the triangle within the
        // height range; or the XZ-nearest point of an edge to the axis lying inside.
        bool In(Vector3 v) => v.Y >= y0 && v.Y <= y1 && (v.X - x) * (v.X - x) + (v.Z - z) * (v.Z - z) <= r * r;
        bool Edge(Vector3 p, Vector3 q)
        {
            float ex = q.X - p.X, ez = q.Z - p.Z;
            float l2 = ex * ex + ez * ez;
            float t = l2 < 1e-9f ? 0f : Math.Clamp(((x - p.X) * ex + (z - p.Z) * ez) / l2, 0f, 1f);
            float px = p.X + ex * t, pz = p.Z + ez * t, py = p.Y + (q.Y - p.Y) * t;
            return py >= y0 && py <= y1 && (px - x) * (px - x) + (pz - z) * (pz - z) <= r * r;
        }
        if (In(a) || In(b) || In(c)) return true;
        // Barycentric weights of the axis point in the triangle's XZ projection. A triangle that
        // is degenerate in XZ, such as a vertical wall, skips this case.
        float det = (b.Z - c.Z) * (a.X - c.X) + (c.X - b.X) * (a.Z - c.Z);
        if (MathF.Abs(det) > 1e-9f)
        {
            float wa = ((b.Z - c.Z) * (x - c.X) + (c.X - b.X) * (z - c.Z)) / det;
            float wb = ((c.Z - a.Z) * (x - c.X) + (a.X - c.X) * (z - c.Z)) / det;
            float wc = 1f - wa - wb;
            if (wa >= 0f && wb >= 0f && wc >= 0f)
            {
                float y = wa * a.Y + wb * b.Y + wc * c.Y;
                if (y >= y0 && y <= y1) return true;
            }
        }
        return Edge(a, b) || Edge(b, c) || Edge(c, a);
    }

    /// <summary>True where the terrain does not close the point: a terrain volume or a hole.</summary>
    public bool TerrainOpen(float x, float z, float y)
    {
        // Inside a terrain volume the terrain never closes the point. On a map without holes, it
        // always does otherwise.
        if (Map.InTerrainVolume(new Vector3(x, y, z))) return true;
        if (!Map.HasHoles) return false;
        if (Map.IsHole(x, z)) return true;
        float depth = Map.Height(x, z) - y;
        // Below the surface counts as open when deeper than DeepUnder or near a hole. 1 m under,
        // away from holes, is closed.
        return depth > 0f && (depth > DeepUnder || Map.IsNearHole(x, z));
    }

    private bool FloorNearby(float x, float z, float maxY, List<Box> scratch)
    {
        // True for any box top within 2 m, or a mesh surface at any of eight points 2 m away.
        Query(x - 2f, z - 2f, x + 2f, z + 2f, scratch);
        foreach (var b in scratch)
            if (b.Top <= maxY && (b.Layer & (ColLayer.World | ColLayer.Deployable)) != 0 && CircleOverlapsBox(in b, x, z, 2f))
                return true;
        for (int i = 0; i < 8; i++)
        {
            float a = i * MathF.PI * 2f / 8f;
            if (MeshGround(x + MathF.Cos(a) * 2f, z + MathF.Sin(a) * 2f, 0.2f, maxY, NoFloor) > NoFloor) return true;
        }
        return false;
    }

    private float SeamFloor(float x, float z, float maxY, List<Box> scratch)
    {
        // A mesh within 60 m below means the gap lies over geometry, so no floor is reported.
        if (MeshRay(new Vector3(x, maxY, z), -Vector3.UnitY, 60f, ColLayer.World | ColLayer.Deployable, out _, out _) >= 0f)
            return NoFloor;
        float terrain = Map.Height(x, z);
        // When water stands above maxY and the terrain is more than 2 m below it, the fallback is
        // used.
        if (Map.WaterLevel(x, z) > maxY && terrain < maxY - 2f) return NoFloorFallback(x, z, maxY, terrain);
        float best = NoFloor;
        Query(x - 2f, z - 2f, x + 2f, z + 2f, scratch);
        foreach (var b in scratch)
            if (b.Top <= maxY && b.Top > best && (b.Layer & (ColLayer.World | ColLayer.Deployable)) != 0 && CircleOverlapsBox(in b, x, z, 2f))
                best = b.Top;
        // Takes the highest floor among box tops within 2 m and mesh surfaces on rings of 0.5, 1,
        // 1.5 and 2 m, with eight points each.
        for (float r = 0.5f; r <= 2.01f; r += 0.5f)
            for (int i = 0; i < 8; i++)
            {
                float a = i * MathF.PI * 2f / 8f;
                float g = MeshGround(x + MathF.Cos(a) * r, z + MathF.Sin(a) * r, 0.2f, maxY, best);
                if (g > best) best = g;
            }
        return best;
    }

    private float NoFloorFallback(float x, float z, float maxY, float terrain)
    {
        // Feet are taken 0.45 below maxY.
        float feet = maxY - 0.45f;
        float best = float.MinValue;
        for (int i = 0; i < 8; i++)
        {
            float a = i * MathF.PI * 2f / 8f;
            // A mesh surface within 0.6 m below the feet, found on a 0.35 m ring, keeps the body
            // on it.
            float g = MeshGround(x + MathF.Cos(a) * 0.35f, z + MathF.Sin(a) * 0.35f, 0.05f, maxY, feet - 0.6f);
            if (g > best) best = g;
        }
        if (best > feet - 0.6f) return best;
        // Feet no more than 1.5 m under the terrain snap up to it.
        if (feet >= terrain - 1.5f) return terrain;
        if (MeshRay(new Vector3(x, maxY, z), -Vector3.UnitY, 60f, ColLayer.World | ColLayer.Deployable, out _, out _) >= 0f)
            return NoFloor;
        // Outside a terrain volume and outside any mesh bounds, the result is the terrain.
        // Otherwise the feet keep their height.
        if (!Map.InTerrainVolume(new Vector3(x, feet, z)) && !InsideMeshBounds(new Vector3(x, feet + 0.9f, z)))
            return terrain;
        return feet;
    }

    private bool InsideMeshBounds(Vector3 p)
    {
        var ids = _boundsList ??= new List<int>();
        InstancesIn(p.X, p.Z, p.X, p.Z, ids);
        foreach (var id in ids)
        {
            var mi = _insts[id];
            // Bounds are grown 3 m downward but not upward.
            if (p.Y >= mi.Min.Y - 3f && p.Y <= mi.Max.Y) return true;
        }
        return false;
    }

    /// <summary>Below the terrain surface, at a spot the terrain leaves open.</summary>
    public bool Underground(Vector3 p)
        => p.Y < Map.Height(p.X, p.Z) && TerrainOpen(p.X, p.Z, p.Y);

    /// <summary>Water level over <paramref name="p"/>, or float.MinValue where no water counts.</summary>
    public float WaterAt(Vector3 p, float volumeUp = 1f)
    {
        // No water more than 1 m under terrain, underground, or where a water volume lies volumeUp
        // above p.
        if (p.Y < Map.Height(p.X, p.Z) - 1f || Underground(p) || Map.InWaterVolume(p + new Vector3(0f, volumeUp, 0f)))
            return float.MinValue;
        return Map.WaterLevel(p.X, p.Z);
    }

    public IReadOnlyList<Box> Ladders => _ladders;

    public void AddLadder(Vector3 center, Vector3 half, float yaw)
        => _ladders.Add(Box.Make(center, half, yaw, 0, 0));

    /// <summary>Which ladder the player is on (within reach <paramref name="r"/>), or -1.</summary>
    public int LadderAt(Vector3 p, float r = 0, float height = 1.8f)
    {
        for (int i = 0; i < _ladders.Count; i++)
        {
            var s = _ladders[i];
            // A quick circle test on Radius2D plus r comes first. Then the height range p.Y to p.Y
            // + height must overlap the ladder, and an exact overlap with radius at least 0.01 is
            // checked. The first match is returned.
            float dx = p.X - s.Center.X, dz = p.Z - s.Center.Z, d = s.Radius2D + r;
            if (dx * dx + dz * dz > d * d) continue;
            if (p.Y > s.Top || p.Y + height < s.Bottom) continue;
            if (CircleOverlapsBox(in s, p.X, p.Z, MathF.Max(r, 0.01f))) return i;
        }
        return -1;
    }

    public Box Ladder(int i) => _ladders[i];

    public int MeshInstanceCount => _insts.Count;
    public long MeshTriangles => Meshes.Sum(m => (long)m.TriCount);

    public void AddMeshInstance(int mesh, Matrix4x4 toWorld, ColLayer layer = ColLayer.World,
                                bool seeThrough = false)
    {
        var m = Meshes[mesh];
        // Empty meshes and non-invertible transforms are not added.
        if (m.TriCount == 0 || !Matrix4x4.Invert(toWorld, out var toLocal)) return;
        var min = new Vector3(float.MaxValue); var max = new Vector3(float.MinValue);
        for (int i = 0; i < 8; i++)
        {
            var p = new Vector3((i & 1) != 0 ? m.Max.X : m.Min.X,
                                (i & 2) != 0 ? m.Max.Y : m.Min.Y,
                                (i & 4) != 0 ? m.Max.Z : m.Min.Z);
            var w = Vector3.Transform(p, toWorld);
            min = Vector3.Min(min, w); max = Vector3.Max(max, w);
        }
        if (!float.IsFinite(min.X + min.Y + min.Z + max.X + max.Y + max.Z)) return;
        // Instances are only appended here, so an id is its list index.
        int id = _insts.Count;
        _insts.Add(new MeshInst { Mesh = mesh, ToWorld = toWorld, ToLocal = toLocal,
                                  Min = min, Max = max, Layer = layer, SeeThrough = seeThrough });
        NoteTop(max.Y);
        ForCells(min.X, min.Z, max.X, max.Z, k =>
        {
            if (!_igrid.TryGetValue(k, out var l)) _igrid[k] = l = new List<int>(4);
            l.Add(id);
        });
    }

    // ------- queries --------

    [ThreadStatic] private static StampSet _iseen;
    [ThreadStatic] private static List<int> _ilist;
    private void InstancesIn(float x0, float z0, float x1, float z1, List<int> res)
    {
        res.Clear();
        if (_insts.Count == 0) return;
        (_iseen ??= new StampSet()).Begin(_insts.Count);
        int cx0 = (int)MathF.Floor(x0 / Cell), cz0 = (int)MathF.Floor(z0 / Cell);
        int cx1 = (int)MathF.Floor(x1 / Cell), cz1 = (int)MathF.Floor(z1 / Cell);
        for (int cx = cx0; cx <= cx1; cx++)
            for (int cz = cz0; cz <= cz1; cz++)
                if (_igrid.TryGetValue(Key(cx, cz), out var ids))
                    foreach (var id in ids)
                        if (_iseen.Add(id))
                        {
                            // by reference: no MeshInst copy per cell entry
                            ref var mi = ref System.Runtime.InteropServices.CollectionsMarshal.AsSpan(_insts)[id];
                            // Cells can list an instance whose bounds touch the cell but not the
                            // rectangle; this test drops it.
                            if (mi.Max.X >= x0 && mi.Min.X <= x1 && mi.Max.Z >= z0 && mi.Min.Z <= z1)
                                res.Add(id);
                        }
    }

    private MeshInst Inst(int id) => _insts[id];

    private static Vector3 WorldNormal(ColMesh m, int tri, in Matrix4x4 w)
    {
        m.Tri(tri, out var x0, out var x1, out var x2);
        var wp = Vector3.Transform(x0, w);
        // Area-weighted cross product, normalised once.
        var n = Vector3.Cross(Vector3.Transform(x1, w) - wp, Vector3.Transform(x2, w) - wp);
        float len = n.Length();
        return len > 1e-12f ? n / len : Vector3.UnitY;  // degenerate face: any direction
    }

    /// <summary>Which side of a face counts as its back for the inside-solid test.</summary>
    public static float BackfaceSign = -1;

    private bool RayInst(in MeshInst mi, Vector3 o, Vector3 dir, ref float best, int filter, out Vector3 normal)
    {
        normal = default;
        // slab the world box first
        Vector3 inv = new(1f / (MathF.Abs(dir.X) > 1e-20f ? dir.X : 1e-20f),
                          1f / (MathF.Abs(dir.Y) > 1e-20f ? dir.Y : 1e-20f),
                          1f / (MathF.Abs(dir.Z) > 1e-20f ? dir.Z : 1e-20f));
        float t1 = (mi.Min.X - o.X) * inv.X, t2 = (mi.Max.X - o.X) * inv.X;
        float tmin = MathF.Min(t1, t2), tmax = MathF.Max(t1, t2);
        t1 = (mi.Min.Y - o.Y) * inv.Y; t2 = (mi.Max.Y - o.Y) * inv.Y;
        tmin = MathF.Max(tmin, MathF.Min(t1, t2)); tmax = MathF.Min(tmax, MathF.Max(t1, t2));
        t1 = (mi.Min.Z - o.Z) * inv.Z; t2 = (mi.Max.Z - o.Z) * inv.Z;
        tmin = MathF.Max(tmin, MathF.Min(t1, t2)); tmax = MathF.Min(tmax, MathF.Max(t1, t2));
        // Rejects when the world bounds are missed, lie wholly behind the origin, or begin beyond
        // the current best.
        if (tmax < MathF.Max(tmin, 0f) || tmin > best) return false;
        var m = Meshes[mi.Mesh];
        var lo = Vector3.Transform(o, mi.ToLocal);
        var ld = Vector3.TransformNormal(dir, mi.ToLocal);
        if (!m.Ray(lo, ld, ref best, out int tri, filter, in mi.ToWorld)) return false;
        normal = WorldNormal(m, tri, in mi.ToWorld);
        if (Vector3.Dot(normal, dir) > 0) normal = -normal;  // face the normal against the ray
        return true;
    }

    /// <summary>First mesh hit with normal; <paramref name="layer"/> receives the hit instance's
    /// collision layer.</summary>
    private float MeshRay(Vector3 o, Vector3 dir, float maxDist, ColLayer mask, out Vector3 normal, out ColLayer layer)
    {
        normal = default;
        layer = 0;
        if (_insts.Count == 0) return -1f;
        (_iseen ??= new StampSet()).Begin(_insts.Count);
        var seenCell = CellKey.Fresh(ref _meshRaySeen);
        float best = maxDist;
        bool any = false;
        for (float t = 0f; t <= maxDist + Cell; t += Cell)
        {
            if (t > best + Cell) break;
            var p = o + dir * MathF.Min(t, maxDist);
            int cx = (int)MathF.Floor(p.X / Cell), cz = (int)MathF.Floor(p.Z / Cell);
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                {
                    long lk = Key(cx + dx, cz + dz);
                    if (!seenCell.Add(lk) || !_igrid.TryGetValue(lk, out var ids)) continue;
                    foreach (var id in ids)
                    {
                        if (!_iseen.Add(id)) continue;
                        ref var mi = ref System.Runtime.InteropServices.CollectionsMarshal.AsSpan(_insts)[id];
                        if ((mi.Layer & mask) == 0) continue;
                        if (_fineRay && mi.SeeThrough) continue;  // a see-through mesh does not stop a bullet
                        // best shrinks with each hit, so later instances must be nearer to replace
                        // it.
                        if (RayInst(in mi, o, dir, ref best, 0, out var n))
                        {
                            any = true; normal = n; layer = mi.Layer;
                        }
                    }
                }
        }
        return any ? best : -1f;
    }

    /// <summary>Highest mesh surface under the feet between <paramref name="minY"/> and <paramref name="maxY"/>,
    /// probed at the centre and four points at 70% of the radius; float.MinValue if none.</summary>
    public float MeshGround(float x, float z, float radius, float maxY, float minY)
    {
        if (_insts.Count == 0 || maxY <= minY) return float.MinValue;
        _ilist ??= new List<int>();
        // Radius 0.5 puts the four outer probes 0.35 from the centre. floor rises with each hit,
        // so later rays are shorter.
        float r = radius * 0.7f;
        InstancesIn(x - r, z - r, x + r, z + r, _ilist);
        float best = float.MinValue;
        if (_ilist.Count == 0) return best;
        var down = -Vector3.UnitY;
        Span<Vector2> probes = stackalloc Vector2[]
        {
            new(x, z), new(x + r, z), new(x - r, z), new(x, z + r), new(x, z - r)
        };
        foreach (var probe in probes)
        {
            var p = new Vector3(probe.X, maxY, probe.Y);
            float floor = MathF.Max(minY, best);
            foreach (var id in _ilist)
            {
                ref var mi = ref System.Runtime.InteropServices.CollectionsMarshal.AsSpan(_insts)[id];
                if ((mi.Layer & (ColLayer.World | ColLayer.Deployable | ColLayer.Water | ColLayer.Door | ColLayer.Vehicle)) == 0) continue;
                if (mi.Max.Y < floor || mi.Min.Y > maxY) continue;
                if (probe.X < mi.Min.X || probe.X > mi.Max.X || probe.Y < mi.Min.Z || probe.Y > mi.Max.Z) continue;
                float t = maxY - floor;
                if (RayInst(in mi, p, down, ref t, 1, out _))
                {
                    floor = maxY - t;
                    best = MathF.Max(best, floor);
                }
            }
        }
        return best;
    }

    /// <summary>Lowest mesh surface overhead within <paramref name="maxUp"/>, or float.MaxValue.</summary>
    public float MeshCeiling(float x, float z, float fromY, float maxUp)
    {
        if (_insts.Count == 0) return float.MaxValue;
        _ilist ??= new List<int>();
        InstancesIn(x, z, x, z, _ilist);
        float best = maxUp;
        bool hit = false;
        var o = new Vector3(x, fromY, z);
        foreach (var id in _ilist)
        {
            ref var mi = ref System.Runtime.InteropServices.CollectionsMarshal.AsSpan(_insts)[id];
            if ((mi.Layer & (ColLayer.World | ColLayer.Deployable | ColLayer.Door | ColLayer.Water)) == 0) continue;
            if (mi.Max.Y < fromY) continue;
            // best shrinks on each hit, giving the lowest surface. The result is fromY plus that
            // distance.
            if (RayInst(in mi, o, Vector3.UnitY, ref best, 0, out _)) hit = true;
        }
        return hit ? fromY + best : float.MaxValue;
    }

    // Scratch for the per-tri overlap query, per thread.
    [ThreadStatic] private static List<int> _tris;
    [ThreadStatic] private static HashSet<long> _meshRaySeen;
    [ThreadStatic] private static Vector3[] _poly;
    [ThreadStatic] private static Vector3[] _ptmp;
    /// <summary>Half-width along the portal's wall within which the feet count as passing through.</summary>
    public const float PortalAlong = 0.5f;
    /// <summary>How far in front of a door's face the player can stand to use it.</summary>
    public const float DoorDeep = 0.8f;
    /// <summary>How far in front of a window frame the player can stand to use it.</summary>
    public const float WindowDeep = 0.5f;

    /// <summary>Push a vertical cylinder out of the mesh walls it overlaps, up to four passes.</summary>
    public Vector3 MeshPushOut(Vector3 p, float y0, float y1, float r, out bool touched, Vector3? from = null)
    {
        touched = false;
        if (_insts.Count == 0 || y1 <= y0) return p;
        _ilist ??= new List<int>();
        _tris ??= new List<int>();
        // Each pass refetches instances around the moved point. Passes stop early once nothing
        // moves.
        for (int pass = 0; pass < 4; pass++)
        {
            bool moved = false;
            InstancesIn(p.X - r, p.Z - r, p.X + r, p.Z + r, _ilist);
            foreach (var id in _ilist)
            {
                var mi = _insts[id];
                if ((mi.Layer & (ColLayer.World | ColLayer.Deployable | ColLayer.Water | ColLayer.Door | ColLayer.MeleeOnly | ColLayer.Vehicle)) == 0) continue;
                if (mi.Max.Y < y0 || mi.Min.Y > y1) continue;
                var m = Meshes[mi.Mesh];
                var lo = new Vector3(float.MaxValue);
                var hi = new Vector3(float.MinValue);
                for (int i = 0; i < 8; i++)
                {
                    var corner = Vector3.Transform(new Vector3((i & 1) != 0 ? p.X + r : p.X - r,
                                                               (i & 2) != 0 ? y1 : y0,
                                                               (i & 4) != 0 ? p.Z + r : p.Z - r), mi.ToLocal);
                    lo = Vector3.Min(lo, corner);
                    hi = Vector3.Max(hi, corner);
                }
                m.Overlap(lo, hi, _tris);
                foreach (var tri in _tris)
                {
                    m.Tri(tri, out var a, out var b, out var c);
                    var push = WallPush(Vector3.Transform(a, mi.ToWorld), Vector3.Transform(b, mi.ToWorld),
                                        Vector3.Transform(c, mi.ToWorld), p, y0, y1, r, from);
                    if (push != Vector2.Zero)
                    {
                        // Pushes apply one after another, so later triangles test the already
                        // moved point.
                        p = new Vector3(p.X + push.X, p.Y, p.Z + push.Y);
                        moved = touched = true;
                    }
                }
            }
            if (!moved) break;
        }
        return p;
    }

    /// <summary>True when a mesh wall or ceiling cuts into the cylinder.</summary>
    public bool MeshBlocks(Vector3 p, float y0, float y1, float r)
    {
        MeshPushOut(p, y0, y1, r, out bool touched);
        // Blocked when a wall touched the cylinder or a mesh ceiling lies below y1.
        return touched || MeshCeiling(p.X, p.Z, y0, y1 - y0) < y1;
    }

    /// <summary>Horizontal push that moves a cylinder out of one wall triangle; zero when it doesn't touch.</summary>
    private static Vector2 WallPush(Vector3 a, Vector3 b, Vector3 c, Vector3 p, float y0, float y1, float r, Vector3? from = null)
    {
        var n = Vector3.Cross(b - a, c - a);
        float len = n.Length();
        if (len < 1e-9f) return Vector2.Zero;
        n /= len;
        if (MathF.Abs(n.Y) >= WalkNy) return Vector2.Zero;  // floors and ceilings are not walls
        _poly ??= new Vector3[8];
        _ptmp ??= new Vector3[8];
        _poly[0] = a; _poly[1] = b; _poly[2] = c;
        // Clips the triangle to the slab y0..y1. Fewer than two points left means it misses the
        // cylinder's height.
        int count = ClipY(_poly, 3, y0, true);
        if (count < 2) return Vector2.Zero;
        count = ClipY(_poly, count, y1, false);
        if (count < 2) return Vector2.Zero;
        var q = new Vector2(p.X, p.Z);
        float bestD2 = float.MaxValue;
        Vector2 closest = default;
        // With three or more points, the cylinder centre is inside when it lies on the same side
        // of every edge in XZ.
        bool inside = count >= 3;
        float side = 0f;
        for (int i = 0; i < count; i++)
        {
            var s = new Vector2(_poly[i].X, _poly[i].Z);
            var e = new Vector2(_poly[(i + 1) % count].X, _poly[(i + 1) % count].Z) - s;
            float l2 = e.LengthSquared();
            float t = l2 > 1e-12f ? Math.Clamp(Vector2.Dot(q - s, e) / l2, 0f, 1f) : 0f;
            var w = s + e * t;
            float d2 = Vector2.DistanceSquared(q, w);
            if (d2 < bestD2) { bestD2 = d2; closest = w; }
            float cross = e.X * (q.Y - s.Y) - e.Y * (q.X - s.X);
            if (MathF.Abs(cross) > 1e-9f)
            {
                if (side == 0f) side = MathF.Sign(cross);
                else if (MathF.Sign(cross) != side) inside = false;
            }
        }
        if (side == 0f) inside = false;
        var flat = new Vector2(n.X, n.Z);
        float nxl = flat.Length();
        float PlaneDist(float y) => (n.X * p.X + n.Y * y + n.Z * p.Z - Vector3.Dot(n, a)) / nxl;
        // Inside the wall's footprint, the push goes along the flat normal. Its length is r minus
        // the smaller signed distance at top or bottom, capped at 2r. from picks the side when it
        // is more than 2 cm off the plane.
        if (inside && nxl > 1e-6f)
        {
            flat /= nxl;
            float d0 = PlaneDist(y0), d1 = PlaneDist(y1);
            float sgn = MathF.Sign(PlaneDist((y0 + y1) * 0.5f));
            if (sgn == 0f) sgn = 1f;
            if (from is Vector3 f)
            {
                float df = (n.X * f.X + n.Y * (y0 + y1) * 0.5f + n.Z * f.Z - Vector3.Dot(n, a)) / nxl;
                if (MathF.Abs(df) > 0.02f) sgn = MathF.Sign(df);
            }
            float push = r - MathF.Min(sgn * d0, sgn * d1);
            if (push <= 0f) return Vector2.Zero;
            push = MathF.Min(push, r * 2f);
            return flat * sgn * push;
        }
        // Outside the footprint, there is no push unless the closest edge point is within r.
        if (bestD2 >= r * r) return Vector2.Zero;
        if (from is Vector3 came && nxl > 1e-6f)
        {
            float mid = (y0 + y1) * 0.5f;
            float pd = Vector3.Dot(n, a);
            float dp = (n.X * p.X + n.Y * mid + n.Z * p.Z - pd) / nxl;
            float dc = (n.X * came.X + n.Y * mid + n.Z * came.Z - pd) / nxl;
            // If from and p are on opposite sides of the plane, the cylinder crossed the wall and
            // goes back to from's side.
            if (MathF.Abs(dc) > 0.02f && MathF.Sign(dc) != MathF.Sign(dp) && dp != 0f)
                return flat / nxl * (MathF.Sign(dc) * MathF.Min(r + MathF.Abs(dp), r * 2f));
        }
        float dist = MathF.Sqrt(bestD2);
        if (dist < 1e-5f)
            return nxl < 1e-6f ? Vector2.Zero : flat / nxl * r;
        // Otherwise the push is away from the closest point, out to distance r. Closest point 0.2
        // away with r 0.5 gives a 0.3 push.
        return (q - closest) / dist * (r - dist);
    }

    private static int ClipY(Vector3[] poly, int n, float y, bool keepAbove)
    {
        // Sutherland–Hodgman clip of the polygon against the plane at y, keeping one side. Output
        // goes through the shared _ptmp buffer, capped at seven points.
        int count = 0;
        for (int i = 0; i < n; i++)
        {
            var c = poly[i];
            var d = poly[(i + 1) % n];
            float ec = keepAbove ? c.Y - y : y - c.Y;
            float ed = keepAbove ? d.Y - y : y - d.Y;
            if (ec >= 0f && count < 7) _ptmp[count++] = c;
            // The edge crossing is interpolated where the signed distance reaches zero.
            if (ec >= 0f != ed >= 0f && count < 7) _ptmp[count++] = Vector3.Lerp(c, d, ec / (ec - ed));
        }
        for (int i = 0; i < count; i++) poly[i] = _ptmp[i];
        return count;
    }

    /// <summary>True when any mesh triangle of the given layers cuts into the oriented box.</summary>
    public bool MeshOverlapsBox(in Box box, ColLayer mask = ColLayer.World)
    {
        if (_insts.Count == 0) return false;
        _ilist ??= new List<int>();
        _tris ??= new List<int>();
        // The box's XZ square of half-size Radius2D collects instances and bounds the triangle
        // query.
        float r = box.Radius2D;
        InstancesIn(box.Center.X - r, box.Center.Z - r, box.Center.X + r, box.Center.Z + r, _ilist);
        foreach (var id in _ilist)
        {
            var mi = _insts[id];
            if ((mi.Layer & mask) == 0) continue;
            if (mi.Max.Y < box.Bottom || mi.Min.Y > box.Top) continue;
            var m = Meshes[mi.Mesh];
            var lo = new Vector3(float.MaxValue);
            var hi = new Vector3(float.MinValue);
            for (int i = 0; i < 8; i++)
            {
                var corner = Vector3.Transform(new Vector3(box.Center.X + ((i & 1) != 0 ? r : -r),
                                                           (i & 2) != 0 ? box.Top : box.Bottom,
                                                           box.Center.Z + ((i & 4) != 0 ? r : -r)), mi.ToLocal);
                lo = Vector3.Min(lo, corner);
                hi = Vector3.Max(hi, corner);
            }
            m.Overlap(lo, hi, _tris);
            foreach (var tri in _tris)
            {
                m.Tri(tri, out var a, out var b, out var c);
                // Triangle vertices go into the box's local frame for an axis-aligned test.
                var la = Local(in box, Vector3.Transform(a, mi.ToWorld));
                var lb = Local(in box, Vector3.Transform(b, mi.ToWorld));
                var lc = Local(in box, Vector3.Transform(c, mi.ToWorld));
                if (TriBox(la, lb, lc, box.Half)) return true;
            }
        }
        return false;
    }

    private static Vector3 Local(in Box b, Vector3 p) => b.ToLocal(p);

    /// <summary>Separating-axis test of a triangle against a box of half-extents <paramref name="h"/> at the origin.</summary>
    private static bool TriBox(Vector3 v0, Vector3 v1, Vector3 v2, Vector3 h)
    {
        // Tests the three box axes first, then the triangle normal, then the nine crosses of box
        // axes with edges. Any separating axis means no overlap.
        if (MathF.Max(v0.X, MathF.Max(v1.X, v2.X)) < -h.X || MathF.Min(v0.X, MathF.Min(v1.X, v2.X)) > h.X) return false;
        if (MathF.Max(v0.Y, MathF.Max(v1.Y, v2.Y)) < -h.Y || MathF.Min(v0.Y, MathF.Min(v1.Y, v2.Y)) > h.Y) return false;
        if (MathF.Max(v0.Z, MathF.Max(v1.Z, v2.Z)) < -h.Z || MathF.Min(v0.Z, MathF.Min(v1.Z, v2.Z)) > h.Z) return false;
        var e0 = v1 - v0;
        var e1 = v2 - v1;
        var e2 = v0 - v2;
        var normal = Vector3.Cross(e0, e1);
        float rad = h.X * MathF.Abs(normal.X) + h.Y * MathF.Abs(normal.Y) + h.Z * MathF.Abs(normal.Z);
        if (MathF.Abs(Vector3.Dot(normal, v0)) > rad) return false;
        Span<Vector3> axes = stackalloc Vector3[] { Vector3.UnitX, Vector3.UnitY, Vector3.UnitZ };
        Span<Vector3> edges = stackalloc Vector3[] { e0, e1, e2 };
        foreach (var u in axes)
            foreach (var e in edges)
            {
                var axis = Vector3.Cross(u, e);
                if (axis.LengthSquared() < 1e-12f) continue;
                float p0 = Vector3.Dot(v0, axis), p1 = Vector3.Dot(v1, axis), p2 = Vector3.Dot(v2, axis);
                float ar = h.X * MathF.Abs(axis.X) + h.Y * MathF.Abs(axis.Y) + h.Z * MathF.Abs(axis.Z);
                if (MathF.Min(p0, MathF.Min(p1, p2)) > ar || MathF.Max(p0, MathF.Max(p1, p2)) < -ar) return false;
            }
        return true;
    }

    /// <summary>
    /// Scratch list for InsideSolid's instance lookup, one per thread.
    /// </summary>
    [ThreadStatic] private static List<int> _solidList;
}
