/*
 * Builds further spatial lookups on the shared grids. Portals are bucketed by cell. A cached set
 * classifies mesh instances as map rock; it is built lazily under a lock and rebuilt when the
 * instance count changes. InsideSolid restricts its back-face ray tests to those rock instances,
 * and PushOutOfSolid and Exit build on it to move a body back to standable ground. Sampling
 * helpers, enclosed-space detection and stair link removal also live here.
 */
using System.Numerics;
using System.Text.RegularExpressions;
using DorviTec.Map;

namespace DorviTec.Physics;

public sealed partial class ColliderWorld
{
    // ------- portals ---------------------------------------------------------------------

    private readonly Dictionary<uint, Portal> _portals = new();
    /// <summary>
    /// Each portal is listed only in the cell holding its centre, so PortalAt scans the surrounding
    /// 3x3 cells.
    /// </summary>
    private readonly Dictionary<long, List<uint>> _portalGrid = new();

    public struct Portal
    {
        public uint Entity;
        public Vector3 Center;
        public Vector3 N;
        public Vector3 T;
        public bool Window;
    }

    public int PortalCount => _portals.Count;

    public void AddPortal(Portal p)
    {
        // Adding an entity again replaces its earlier portal and grid entry.
        RemovePortal(p.Entity);
        _portals[p.Entity] = p;
        long k = Key((int)MathF.Floor(p.Center.X / Cell), (int)MathF.Floor(p.Center.Z / Cell));
        if (!_portalGrid.TryGetValue(k, out var l)) _portalGrid[k] = l = new List<uint>(2);
        l.Add(p.Entity);
    }

    public void RemovePortal(uint entity)
    {
        if (!_portals.Remove(entity, out var p)) return;
        long k = Key((int)MathF.Floor(p.Center.X / Cell), (int)MathF.Floor(p.Center.Z / Cell));
        if (_portalGrid.TryGetValue(k, out var l)) l.Remove(entity);
    }

    /// <summary>A portal whose opening the feet position stands in (within its height, width and depth).</summary>
    public bool PortalAt(float x, float z, float y, out Portal portal)
    {
        portal = default;
        if (_portals.Count == 0) return false;
        int cx = (int)MathF.Floor(x / Cell), cz = (int)MathF.Floor(z / Cell);
        for (int dx = -1; dx <= 1; dx++)
            for (int dz = -1; dz <= 1; dz++)
                if (_portalGrid.TryGetValue(Key(cx + dx, cz + dz), out var l))
                    foreach (var e in l)
                        if (_portals.TryGetValue(e, out var p) && y >= p.Center.Y - 1.2f && y <= p.Center.Y + 1.6f
                            && MathF.Abs((x - p.Center.X) * p.T.X + (z - p.Center.Z) * p.T.Z) <= PortalAlong
                            && MathF.Abs((x - p.Center.X) * p.N.X + (z - p.Center.Z) * p.N.Z) <= (p.Window ? WindowDeep : DoorDeep))
                        { portal = p; return true; }
        return false;
    }

    // ------- bodies inside geometry -----------------------------------------------------

    private const float SolidReach = 120f;
    private const float SealedReach = 150f;
    private const float SkyReach = 600f;
    /// <summary>
    /// SealedIn and PushOutOfSolid both cast this many horizontal rays, 22.5 degrees apart.
    /// </summary>
    private const int SealedRays = 16;

    [ThreadStatic] private static List<Box> _solidBoxes;
    [ThreadStatic] private static List<Box> _sealScratch;

    /// <summary>
    /// InsideInstance uses only the first four, horizontal entries; UnitY is the fifth.
    /// </summary>
    private static readonly Vector3[] SolidDirs = { Vector3.UnitX, -Vector3.UnitX, Vector3.UnitZ, -Vector3.UnitZ, Vector3.UnitY };

    /// <summary>Folder or prefab says rock formation.</summary>
    private static readonly Regex RockPrefab = new(@"rock_formation|/rock_|cliff_|coastal_rocks|/canyon/|canyon_|shore_ice|iceberg|ice_sheet|/mountains?/",
                                                   RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>True when <paramref name="p"/> is inside a map rock instance.</summary>
    public bool InsideSolid(Vector3 p)
    {
        // Only instances whose XZ bounds contain p, that are classified as rock, on the World
        // layer and spanning p's height, get the ray test.
        if (_insts.Count == 0) return false;
        _solidList ??= new List<int>();
        InstancesIn(p.X, p.Z, p.X, p.Z, _solidList);
        var rocks = RockInstances();
        foreach (var id in _solidList)
            if (rocks.Contains(id))
            {
                ref var mi = ref System.Runtime.InteropServices.CollectionsMarshal.AsSpan(_insts)[id];
                if ((mi.Layer & ColLayer.World) != 0 && p.Y >= mi.Min.Y && p.Y <= mi.Max.Y
                    && InsideInstance(in mi, p)) return true;
            }
        return false;
    }

    /// <summary>Take over the first rock classification of a world on the same map, used if this
    /// world's instance count matches when it is first asked.</summary>
    public void InheritRocks(ColliderWorld previous)
    {
        // Only a different world on the same map that has already classified its rocks can seed
        // this one. RockInstances uses the seed only if the instance counts match.
        if (previous == null || previous == this || previous.Map != Map || previous._rockFirst == null)
            return;
        _rockSeed = previous._rockFirst;
        _rockSeedCount = previous._rockFirstCount;
    }

    /// <summary>Classify the rock instances now rather than on first use.</summary>
    public void WarmRocks() => RockInstances();

    /// <summary>Which instance ids are map rock/cliff instances. Cached until the instance count changes.</summary>
    private HashSet<int> _rockInsts;
    /// <summary>
    /// -1 never equals a count, so classification runs on first use.
    /// </summary>
    private int _rockInstCount = -1;
    private HashSet<int> _rockSeed;
    private int _rockSeedCount = -1;
    private HashSet<int> _rockFirst;
    private int _rockFirstCount = -1;

    private HashSet<int> RockInstances()
    {
        var cached = _rockInsts;
        // The fast path reads the cached set without locking. The check repeats under the lock, so
        // concurrent first callers build it once.
        if (cached != null && _rockInstCount == _insts.Count) return cached;
        lock (_insts)
        {
            if (_rockInsts != null && _rockInstCount == _insts.Count) return _rockInsts;
            // The inherited seed is taken once, before any classification and only when the counts
            // match, and is then dropped.
            if (_rockInsts == null && _rockSeed != null && _rockSeedCount == _insts.Count)
            {
                _rockInsts = _rockFirst = _rockSeed;
                _rockInstCount = _rockFirstCount = _rockSeedCount;
                _rockSeed = null;
                return _rockInsts;
            }
            // Uses half-metre cells (coordinates times 2). Each rock prefab marks its own cell and
            // the eight around it. A prefab at x = 10.3 has cell 20 and marks 19..21, covering x
            // from 9.5 to 11. An instance whose translation falls there is rock.
            var cells = new HashSet<(int, int)>();
            foreach (var prefab in Map.Prefabs)
            {
                if (prefab.Path == null || !RockPrefab.IsMatch(prefab.Path)) continue;
                for (int dx = -1; dx <= 1; dx++)
                    for (int dz = -1; dz <= 1; dz++)
                        cells.Add(((int)MathF.Floor(prefab.Pos.X * 2f) + dx, (int)MathF.Floor(prefab.Pos.Z * 2f) + dz));
            }
            var set = new HashSet<int>();
            for (int i = 0; i < _insts.Count; i++)
            {
                var t = _insts[i].ToWorld.Translation;
                if (cells.Contains(((int)MathF.Floor(t.X * 2f), (int)MathF.Floor(t.Z * 2f)))) set.Add(i);
            }
            AddChildRockMeshes(set);
            _rockInstCount = _insts.Count;
            _rockInsts = set;
            // _rockFirst keeps the first classification for InheritRocks, even after later
            // rebuilds.
            if (_rockFirst == null)
            {
                _rockFirst = set;
                _rockFirstCount = _insts.Count;
            }
            return set;
        }
    }

    /// <summary>Rock prefabs whose own instances sit off their pivot: take the instances around the
    /// prefab, then everything inside their combined bounds, leaving out monument footprints.</summary>
    private void AddChildRockMeshes(HashSet<int> set)
    {
        // Half-metre cells of the instances already classified, used to find rock prefabs that no
        // instance matched.
        var cells = new HashSet<(int, int)>();
        foreach (var id in set)
        {
            var t = _insts[id].ToWorld.Translation;
            cells.Add(((int)MathF.Floor(t.X * 2f), (int)MathF.Floor(t.Z * 2f)));
        }
        var monuments = new List<Vector3>();
        // Monuments are prefab paths containing "monument" that don't also match the rock pattern.
        // Instances whose XZ bounds cover a monument position are left out.
        foreach (var prefab in Map.Prefabs)
            if (prefab.Path != null && prefab.Path.Contains("monument", StringComparison.OrdinalIgnoreCase) && !RockPrefab.IsMatch(prefab.Path))
                monuments.Add(prefab.Pos);
        bool OverMonument(in MeshInst inst)
        {
            foreach (var c in monuments)
                if (c.X >= inst.Min.X && c.X <= inst.Max.X && c.Z >= inst.Min.Z && c.Z <= inst.Max.Z) return true;
            return false;
        }
        var near = new List<int>();
        foreach (var prefab in Map.Prefabs)
        {
            if (prefab.Path == null || !RockPrefab.IsMatch(prefab.Path)) continue;
            // Prefabs with an instance origin within about a cell of their pivot are already
            // covered and skipped.
            bool known = false;
            for (int dx = -1; dx <= 1 && !known; dx++)
                for (int dz = -1; dz <= 1 && !known; dz++)
                    known = cells.Contains(((int)MathF.Floor(prefab.Pos.X * 2f) + dx, (int)MathF.Floor(prefab.Pos.Z * 2f) + dz));
            if (known) continue;
            near.Clear();
            InstancesIn(prefab.Pos.X - 2f, prefab.Pos.Z - 2f, prefab.Pos.X + 2f, prefab.Pos.Z + 2f, near);
            var min = new Vector3(float.MaxValue);
            var max = new Vector3(float.MinValue);
            bool found = false;
            foreach (var id in near)
            {
                var mi = _insts[id];
                if ((mi.Layer & ColLayer.World) == 0) continue;
                // A candidate's bounds must reach within 1 m of the pivot in XZ and within 6 m
                // vertically. It must also not cover a monument and be under 400 m across.
                if (prefab.Pos.X < mi.Min.X - 1f || prefab.Pos.X > mi.Max.X + 1f
                    || prefab.Pos.Z < mi.Min.Z - 1f || prefab.Pos.Z > mi.Max.Z + 1f
                    || prefab.Pos.Y < mi.Min.Y - 6f || prefab.Pos.Y > mi.Max.Y + 6f) continue;
                if (OverMonument(in mi)) continue;
                var size = mi.Max - mi.Min;
                if (size.X > 400f || size.Z > 400f) continue;
                set.Add(id);
                min = Vector3.Min(min, mi.Min);
                max = Vector3.Max(max, mi.Max);
                found = true;
            }
            if (!found) continue;
            near.Clear();
            // The second pass takes every world instance fitting inside the candidates' combined
            // bounds, with 1 m slack in XZ and 3 m in Y.
            InstancesIn(min.X, min.Z, max.X, max.Z, near);
            foreach (var id in near)
            {
                var mi = _insts[id];
                if ((mi.Layer & ColLayer.World) == 0) continue;
                if (mi.Min.X < min.X - 1f || mi.Max.X > max.X + 1f || mi.Min.Z < min.Z - 1f || mi.Max.Z > max.Z + 1f
                    || mi.Min.Y < min.Y - 3f || mi.Max.Y > max.Y + 3f) continue;
                if (OverMonument(in mi)) continue;
                set.Add(id);
            }
        }
    }

    private bool RockMeshAt(HashSet<int> rocks, Vector3 pos, List<int> scratch)
    {
        scratch.Clear();
        InstancesIn(pos.X - 2f, pos.Z - 2f, pos.X + 2f, pos.Z + 2f, scratch);
        foreach (var id in scratch)
        {
            if (!rocks.Contains(id)) continue;
            var mi = _insts[id];
            // A rock counts at pos when its origin is within 1.5 m in XZ, or when its bounds,
            // grown 1 m sideways and 6 m vertically, contain pos.
            if (Vector2.Distance(new Vector2(mi.ToWorld.Translation.X, mi.ToWorld.Translation.Z), new Vector2(pos.X, pos.Z)) < 1.5f)
                return true;
            if (pos.X >= mi.Min.X - 1f && pos.X <= mi.Max.X + 1f && pos.Z >= mi.Min.Z - 1f && pos.Z <= mi.Max.Z + 1f
                && pos.Y >= mi.Min.Y - 6f && pos.Y <= mi.Max.Y + 6f)
                return true;
        }
        return false;
    }

    public int RockInstanceCount => RockInstances().Count;

    /// <summary>Per rock prefab name: how many are placed and how many have no rock mesh found at them.</summary>
    public List<(string name, int count, int missing)> RockPrefabCoverage()
    {
        var rocks = RockInstances();
        var scratch = new List<int>();
        var byName = new Dictionary<string, (int count, int missing)>();
        foreach (var prefab in Map.Prefabs)
        {
            if (prefab.Path == null || !RockPrefab.IsMatch(prefab.Path)) continue;
            bool hasMesh = RockMeshAt(rocks, prefab.Pos, scratch);
            // The name is the text after the last slash. A path without a slash is used whole,
            // since LastIndexOf gives -1.
            string name = prefab.Path.Substring(prefab.Path.LastIndexOf('/') + 1);
            var c = byName.GetValueOrDefault(name);
            byName[name] = (c.count + 1, c.missing + (hasMesh ? 0 : 1));
        }
        // Sorted with the most missing first, then by placement count.
        return byName.Select(kv => (name: kv.Key, count: kv.Value.count, missing: kv.Value.missing))
                     .OrderByDescending(x => x.missing).ThenByDescending(x => x.count).ToList();
    }

    /// <summary>Points deep inside the largest rock instances, above the terrain.</summary>
    public IEnumerable<Vector3> DeepRockSamples(int count, Rng rng)
    {
        // Takes up to 200 rock instances by bounds volume, largest first. Sample k uses instance k
        // mod that count, so instances repeat once count exceeds it.
        var big = RockInstances().OrderByDescending(i =>
        {
            var d = _insts[i].Max - _insts[i].Min;
            return d.X * d.Y * d.Z;
        }).Take(200).ToList();
        for (int k = 0; k < count && big.Count > 0; k++)
        {
            var mi = _insts[big[k % big.Count]];
            // Points stay in the central half of X and Z and the central 60% of Y. Points not 1 m
            // above terrain or not inside rock are dropped, so fewer than count may be yielded.
            var p = new Vector3(MathX.Lerp(mi.Min.X, mi.Max.X, 0.25f + 0.5f * rng.Next()),
                                MathX.Lerp(mi.Min.Y, mi.Max.Y, 0.2f + 0.6f * rng.Next()),
                                MathX.Lerp(mi.Min.Z, mi.Max.Z, 0.25f + 0.5f * rng.Next()));
            if (p.Y > Map.Height(p.X, p.Z) + 1f && InsideSolid(p)) yield return p;
        }
    }

    /// <summary>Pairs of a rock top surface point and the point 1.5 m below it.</summary>
    public IEnumerable<(Vector3, Vector3)> RockInteriorSamples(int count, Rng rng)
    {
        var ids = RockInstances().ToList();
        for (int i = 0; i < count && ids.Count > 0; i++)
        {
            var mi = _insts[ids[(int)(rng.Next() * ids.Count) % ids.Count]];
            var c = (mi.Min + mi.Max) * 0.5f;
            float sx = (mi.Max.X - mi.Min.X) * 0.25f, sz = (mi.Max.Z - mi.Min.Z) * 0.25f;
            var o = new Vector3(c.X + (rng.Next() - 0.5f) * sx, mi.Max.Y + 0.5f, c.Z + (rng.Next() - 0.5f) * sz);
            // The ray starts 0.5 m above the bounds and reaches 0.5 m below them, since its length
            // is the height plus 1.
            float t = mi.Max.Y - mi.Min.Y + 1f;
            if (!RayInst(in mi, o, -Vector3.UnitY, ref t, 0, out _)) continue;
            var top = o - new Vector3(0f, t, 0f);
            // Tops less than 2 m above the terrain are skipped.
            if (top.Y < Map.Height(top.X, top.Z) + 2f) continue;
            yield return (top, top - new Vector3(0f, 1.5f, 0f));
        }
    }

    /// <summary>Up and at least one horizontal direction both leave the mesh through a back face.</summary>
    private bool InsideInstance(in MeshInst mi, Vector3 p)
    {
        var m = Meshes[mi.Mesh];
        // p goes into mesh space once, and FromBehind converts each world direction itself.
        var lo = Vector3.Transform(p, mi.ToLocal);
        if (!FromBehind(m, in mi, lo, Vector3.UnitY)) return false;
        for (int i = 0; i < 4; i++)
            if (FromBehind(m, in mi, lo, SolidDirs[i])) return true;
        return false;
    }

    private static bool FromBehind(ColMesh m, in MeshInst mi, Vector3 lo, Vector3 worldDir)
    {
        var ld = Vector3.TransformNormal(worldDir, mi.ToLocal);
        float best = SolidReach;
        if (!m.Ray(lo, ld, ref best, out int tri, 0, in mi.ToWorld)) return false;
        m.Tri(tri, out var a, out var b, out var c);
        // The hit triangle's winding normal, times BackfaceSign, must point along the ray. A miss
        // within SolidReach means not inside.
        return Vector3.Dot(Vector3.Cross(b - a, c - a), ld) * BackfaceSign > 0f;
    }

    /// <summary>Bounds of the largest (but not map-sized) instance near <paramref name="p"/>.</summary>
    public (Vector3, Vector3)? BoundsNear(Vector3 p, float radius)
    {
        _ilist ??= new List<int>();
        InstancesIn(p.X - radius, p.Z - radius, p.X + radius, p.Z + radius, _ilist);
        (Vector3, Vector3)? best = null;
        float bestVol = 0f;
        foreach (var id in _ilist)
        {
            var mi = _insts[id];
            var size = mi.Max - mi.Min;
            float vol = size.X * size.Y * size.Z;
            // Volumes of 1e7 or more count as map-sized and are skipped; 300 x 150 x 300 = 1.35e7
            // is ignored.
            if (vol > bestVol && vol < 1e7f)
            {
                bestVol = vol;
                best = (mi.Min, mi.Max);
            }
        }
        return best;
    }

    /// <summary>Move feet stuck inside rock to the nearest standable spot outside it.</summary>
    public bool PushOutOfSolid(ref Vector3 feet, float height, float radius)
    {
        if (_insts.Count == 0) return false;
        var chest = feet + new Vector3(0f, MathF.Min(0.9f, height * 0.5f), 0f);
        // Nothing happens when terrain is open under the feet or the chest point is not inside
        // rock.
        if (TerrainOpen(feet.X, feet.Z, feet.Y + 0.45f) || !InsideSolid(chest)) return false;
        var scratch = _solidBoxes ??= new List<Box>(32);
        Span<(float dist, Vector3 dir)> exits = stackalloc (float, Vector3)[SealedRays + 1];
        int n = 0;
        // One exit straight up plus sixteen around. Even entries are flat; odd ones tilt up by 0.7
        // before normalising, about 35 degrees.
        exits[n++] = (Exit(chest, Vector3.UnitY), Vector3.UnitY);
        for (int i = 0; i < SealedRays; i++)
        {
            float a = i * MathF.PI * 2f / 16f;
            var flat = new Vector3(MathF.Cos(a), 0f, MathF.Sin(a));
            var dir = i % 2 == 0 ? flat : Vector3.Normalize(flat + new Vector3(0f, 0.7f, 0f));
            exits[n++] = (Exit(chest, dir), dir);
        }
        // Nearest exits are tried first. Directions with no exit carry float.MaxValue and end the
        // loop.
        exits.Sort((x, y) => x.dist.CompareTo(y.dist));
        foreach (var (dist, dir) in exits)
        {
            if (dist >= float.MaxValue) break;
            // The target lies past the exit by the radius plus 0.15. Its ground must be within 40
            // m of the old feet, the chest there must be outside rock, and no mesh wall or ceiling
            // may cut the body.
            var to = chest + dir * (dist + radius + 0.15f);
            float ground = GroundHeight(to.X, to.Z, radius, to.Y + 1f, scratch);
            var chestAt = new Vector3(to.X, ground + (chest.Y - feet.Y), to.Z);
            if (MathF.Abs(ground - feet.Y) > 40f || InsideSolid(chestAt)) continue;
            if (MeshBlocks(new Vector3(to.X, ground, to.Z), ground + 0.45f, ground + MathF.Max(height, 0.6f), radius * 0.9f)) continue;
            feet = new Vector3(to.X, ground, to.Z);
            return true;
        }
        return false;
    }

    /// <summary>Distance along <paramref name="dir"/> to where the chest leaves the rock, or float.MaxValue.</summary>
    private float Exit(Vector3 chest, Vector3 dir)
    {
        // Steps through at most six surfaces, moving 0.05 past each hit. The first point 0.3
        // further that is outside rock ends the search. A miss on the first cast gives no exit; a
        // later miss returns the distance reached.
        float t = 0f;
        for (int i = 0; i < 6; i++)
        {
            float d = MeshRay(chest + dir * t, dir, SolidReach - t, ColLayer.World, out _, out _);
            if (d < 0f) return i != 0 ? t : float.MaxValue;
            t += d + 0.05f;
            if (t >= SolidReach) return float.MaxValue;
            if (!InsideSolid(chest + dir * (t + 0.3f))) return t - 0.05f;
        }
        return float.MaxValue;
    }

    /// <summary>Highest world Y any box or mesh instance ever reaches. Monotonic
    /// (only ever adds), so it's a safe upper bound the snap ray can shorten.</summary>
    private float _topY = float.MinValue;
    public float TopY => _topY;
    private void NoteTop(float y) { if (y > _topY) _topY = y; }

    public bool OpenSky(Vector3 feet)
        => !Raycast(feet + new Vector3(0f, 1.8f, 0f), Vector3.UnitY, SkyReach, ColLayer.World | ColLayer.Deployable).Hit;

    /// <summary>True when the feet stand in a closed space: roofed, walled on every side (a door counts
    /// as open), out of sight of <paramref name="cameFrom"/>, with a floor above them as <paramref name="top"/>.</summary>
    public bool SealedIn(Vector3 feet, Vector3? cameFrom, out float top)
    {
        top = feet.Y;
        // Open terrain, or feet more than 1.5 m below the terrain, rule out a sealed space.
        if (TerrainOpen(feet.X, feet.Z, feet.Y + 0.45f) || feet.Y < Map.Height(feet.X, feet.Z) - 1.5f) return false;
        var chest = feet + new Vector3(0f, 0.9f, 0f);
        var up = Raycast(chest, Vector3.UnitY, SkyReach, ColLayer.World | ColLayer.Deployable);
        // The roof must be a box or mesh, not terrain.
        if (!up.Hit || up.Terrain) return false;
        if (cameFrom is Vector3 from && LineOfSight(from + new Vector3(0f, 0.9f, 0f), chest)) return false;
        for (int i = 0; i < SealedRays; i++)
        {
            float a = i * (MathF.PI / 8f);
            var h = Raycast(chest, new Vector3(MathF.Sin(a), 0f, MathF.Cos(a)), SealedReach, ColLayer.World | ColLayer.Deployable | ColLayer.Door);
            // Every 22.5-degree ray must hit a wall within SealedReach. A miss or a door means the
            // space is open.
            if (!h.Hit || h.Layer == ColLayer.Door) return false;
        }
        _sealScratch ??= new List<Box>(64);
        // Ground height from 1e6 down finds the highest floor over the column. It counts only when
        // it is more than 1.8 m above the feet.
        top = GroundHeight(feet.X, feet.Z, 0.35f, 1e6f, _sealScratch);
        return top > feet.Y + 1.8f;
    }

    // ------- stairs ------------------------------------------------------------------------

    private readonly Dictionary<uint, StairLink> _stairs = new();
    private readonly Dictionary<long, List<uint>> _stairGrid = new();

    public struct StairLink
    {
        public uint Entity;
        public Vector3 Bottom;
        public Vector3 Top;
        public Vector3[] Via;
    }

    public void RemoveStairs(uint entity)
    {
        if (!_stairs.Remove(entity, out var s)) return;
        // Both ends were bucketed by their own cells, so both cells are cleaned.
        foreach (var p in new[] { s.Bottom, s.Top })
        {
            long k = Key((int)MathF.Floor(p.X / Cell), (int)MathF.Floor(p.Z / Cell));
            if (_stairGrid.TryGetValue(k, out var l)) l.Remove(entity);
        }
    }

    private sealed class MovingSet
    {
        public PrefabColliders Data;
        /// <summary>
        /// Index in Meshes where this prefab's meshes start. Instance mesh numbers are offset by
        /// it.
        /// </summary>
        public int MeshBase;
        public Vector3 Pos;
        /// <summary>
        /// Starts as NaN, which never equals any yaw.
        /// </summary>
        public float Yaw = float.NaN;
        /// <summary>
        /// One entry per data.Instances item: the instance id, or -1.
        /// </summary>
        public readonly List<int> Insts = new();
        public readonly List<int> Ladders = new();
    }
}
