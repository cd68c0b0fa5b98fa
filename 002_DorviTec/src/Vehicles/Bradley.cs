/*
 * Holds the Bradley's tuning constants and damage arithmetic, and works out a closed patrol loop
 * for it on a map. BradleyPatrol.Find is the entry point: it tries each supplied map path through
 * FromMapPath, then each launch site through AtMonument, then large monuments through Ring. Every
 * candidate point passes OkHere, which tests land, bounds, ground height, slope and hull clearance
 * and snaps the height, and Run, which samples the straight stretch between two points. One
 * scratch box list is created per search and handed down to every collider query beneath it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using DorviTec.Combat;
using DorviTec.Items;
using DorviTec.Map;
using DorviTec.Physics;

namespace DorviTec.Vehicles;

public static class BradleyData
{
    public const string Prefab = "assets/prefabs/npc/m2bradley/bradleyapc.prefab";
    public const string CratePrefab = "assets/prefabs/npc/m2bradley/bradley_crate.prefab";
    public const string GibsPrefab = "assets/prefabs/npc/m2bradley/servergibs_bradley.prefab";
    public const string ExplosionFx = "assets/prefabs/npc/m2bradley/effects/bradley_explosion.prefab";
    public const string CoaxFx = "assets/prefabs/npc/m2bradley/effects/coaxmgattack.prefab";
    public const string MainGunFx = "assets/prefabs/npc/m2bradley/effects/maincannonattack.prefab";
    public const string ShellHitFx = "assets/prefabs/npc/m2bradley/effects/maincannonshell_explosion.prefab";
    public const string FireFx = "assets/bundled/prefabs/oilfireballsmall.prefab";
    public const float Health = 720f;
    public const float SearchRange = 100f;
    public const float Memory = 45f;
    public const float SightUpdate = 2f;
    public const float Speed = 2.5f;
    public const float SpeedEngaged = 1f;
    public const float Accel = 1.2f;
    public const float TurnRate = 0.55f;
    public const float TurretRate = 1.2f;
    public const float EyeHeight = 2.7f;
    public const float TurretHeight = 2.24f;
    public const float CannonMuzzle = 2.74f;
    public const float CoaxMuzzle = 1.13f;
    public const float CoaxFireRate = 0.05f;
    public const float CoaxCone = 3f;
    public const float CoaxDamage = 7f;
    public const float CoaxBurstPause = 1f;
    public const float CoaxFarMul = 0.8f;
    public const float CoaxNear = 10f;
    public const float CoaxFar = 100f;
    public const int CoaxBurstLength = 15;
    public const float MainFireRate = 0.25f;
    public const float MainBurstPause = 5f;
    public const float MainMinRange = 5f;
    public const int MainBurstLength = 4;
    public const float ShellSpeed = 100f;
    public const float ShellLife = 8f;
    public const float ShellRadius = 8f;
    public const float ShellMinRadius = 2f;
    public const int Crates = 3;
    public const LootKind CrateTier = LootKind.Airdrop;
    public const string CrateName = "Bradley Crate";
    public const float CrateBurnSeconds = 20f;
    public const int MinPatrolPoints = 6;
    public const float BodyHalfWidth = 2.2f;
    public const float BodyRadius = 3.2f;
    public const float BodyCentreForward = 0.24f;

    public static readonly Vector3 HalfExtent = new(1.83f, 1.66f, 3.31f);

    /// <summary>
    /// Per-type shell damage, 28 entries like the protection table, with only index 11 set, to 40.
    /// </summary>
    public static readonly float[] ShellDamage = ShellTypes();

    /// <summary>Protection per damage type.</summary>
    public static readonly float[] Protection = ProtectionTable();

    /// <summary>
    /// Indexed by damage type, 28 entries, matching the length of ShellTypes; ExplosionDamage also
    /// reads index 16 directly for explosives without per-type damage.
    /// </summary>
    static float[] ProtectionTable() => [0.98f, 0, 0, 0, 0, 1.0f, 0, 0, 0, 1.0f, 1.0f, 1.0f, 0, 1.0f, 1.0f, 1.0f, 0.65f, 0, 0, 0, 0, 1.0f, 0.5f, 1.0f, 0, 0, 1.0f, 1.0f];

    /// <summary>Damage one explosive does to the Bradley at a distance: its per-type damage,
    /// scaled by the radius falloff and run through the protection table; without per-type
    /// damage, its building damage against the explosion protection.</summary>
    public static float ExplosionDamage(ExplosiveDef? ex, float dist)
    {
        // A null explosive, or a distance beyond its radius, does nothing; exactly at the radius
        // still counts.
        if (ex == null || dist > ex.Radius)
            return 0;
        if (ex.DamageTypes != null)
        {
            // Every damage type is scaled by the same falloff factor for this distance before
            // protection is applied.
            float[] scaled = Array.ConvertAll(ex.DamageTypes, v => v * DamageModel.RadiusFalloff(dist, ex.MinRadius, ex.Radius));
            return DamageModel.Protected(scaled, Protection, 1.0f);
        }
        // Linear falloff to half strength at the edge of the radius. Example: building damage 100,
        // radius 4, distance 2 gives 100 × 0.75 × (1 − 0.65) = 26.25.
        return ex.BuildingDamage * (1f - dist / ex.Radius * 0.5f) * (1f - Protection[16]);
    }

    static float[] ShellTypes()
    {
        var t = new float[28];
        t[11] = 40f;
        return t;
    }

    /// <summary>How many point-blank blasts of one explosive it takes to kill the Bradley;
    /// 0 if it does no damage.</summary>
    public static int HitsToKill(ExplosiveDef? ex)
    {
        float per = ExplosionDamage(ex, 0);
        // The small epsilon keeps an exact division from rounding up a hit. Example: 240 per blast
        // gives 720/240 = 3, and a float result a hair above 3 still yields 3 rather than 4; 100
        // per blast gives 7.2, so 8 hits.
        return per <= 0 ? 0 : (int)MathF.Ceiling(BradleyData.Health / per - 1e-4f);
    }
}
/// <summary>The Bradley's own patrol path: drivable ring checks and monument fallback.</summary>
public static class BradleyPatrol
{
    /// <summary>Whether the Bradley can stand at a point: on land inside the map, on ground
    /// close to the terrain, not too steep, and with nothing blocking its hull there;
    /// the point's height is snapped to the ground.</summary>
    public static bool OkHere(GameMap map, ColliderWorld world, ref Vector3 p, List<Box> scratch, float maxSlope = 0.2f)
    {
        // A margin of 20 from the map edge is required, as well as land under the point.
        if (!map.IsLand(p.X, p.Z) || !map.InBounds(p.X, p.Z, 20))
            return false;
        var from = map.Height(p.X, p.Z);
        // Collider ground is searched from 2.5 above the terrain; if it differs from the terrain
        // by more than 1.6, the point sits on top of or under something and is rejected.
        var ground = world.GroundHeight(p.X, p.Z, 3f, from + 2.5f, scratch);
        if (MathF.Abs(ground - from) > 1.6f)
            return false;

        var normal = map.Normal(p.X, p.Z);
        // Rise is 1 minus the normal's vertical part, so the default 0.2 accepts normals with Y ≥
        // 0.8, roughly 37° of slope at most.
        var rise = 1f - normal.Y;

        if (rise > maxSlope)
            return false;
        // The height is written back before the clearance tests, so a point that fails those still
        // comes back snapped.
        p.Y = ground;
        const float clearance = 2.2f;

        // The hull is tested as a 2.2 m circle between 0.9 and 2.6 above the ground, against
        // meshes and then against boxes.
        return !world.MeshBlocks(p, ground + 0.9f, ground + 2.6f, clearance)
            && !BoxBlocks(world, p, ground + 0.9f, ground + 2.6f, clearance, scratch);
    }

    /// <summary>Whether any static or terrain box lies within the given circle and height band.</summary>
    public static bool BoxBlocks(ColliderWorld world, Vector3 p, float y0, float y1, float r, List<Box> scratch)
    {
        world.Query(p.X - r, p.Z - r, p.X + r, p.Z + r, scratch);
        foreach (var b in scratch)
        {
            // Only static footprint and terrain boxes block; other layers are ignored.
            if ((b.Layer & (ColLayer.StaticFoot | ColLayer.Terrain)) == 0)
                continue;
            // Boxes lying wholly below or wholly above the height band are skipped.
            if (b.Top <= y0 || b.Bottom >= y1)
                continue;
            if (ColliderWorld.CircleOverlapsBox(in b, p.X, p.Z, r))
                return true;
        }

        return false;
    }

    /// <summary>Whether the straight run between two points is drivable, checked every 3 m.</summary>
    public static bool Run(GameMap map, ColliderWorld world, Vector3 a, Vector3 b, List<Box> scratch)
    {
        var len = Vector3.Distance(a, b);

        // Stretches longer than 80 are refused outright rather than sampled.
        if (len > 80)
            return false;
        // Samples fall at 3, 6, 9… short of the far end, and neither end is tested. Example: 10 m
        // gives samples at 3, 6 and 9; runs of 3 m or less pass unchecked. The sample is a local
        // copy, so snapping it leaves a and b as they were.
        for (float t = 3; t < len; t += 3)
        {
            var s = Vector3.Lerp(a, b, t / len);

            if (!OkHere(map, world, ref s, scratch))
                return false;
        }

        return true;
    }

    /// <summary>A drivable loop around a centre, tried at several radii; the longest one found.</summary>
    public static List<Vector3> Ring(GameMap map, ColliderWorld world, Vector3 centre, float radius, List<Box> scratch, float minR = 14f, int want = 10)
    {
        var best = new List<Vector3>();

        // Radii are tried middle first, then smaller, larger and smallest, each floored at minR.
        // Example: radius 60 gives 30, 21, 42, then 15.
        foreach (var scale in (float[])[0.5f, 0.35f, 0.7f, 0.25f])
        {
            var r = MathF.Max(minR, radius * scale);
            var ring = new List<Vector3>();

            // Twenty spokes 18° apart; a spoke with no usable point is skipped, leaving a gap in
            // the loop.
            for (var i = 0; i < 20; i++)
            {
                var a = MathF.Tau * i / 20f;
                Vector3? pick = null;

                // Distances along the spoke are tried nearest to the base radius first,
                // alternating inward and outward. A point is taken only if it can be driven to
                // from the last point added.
                foreach (var k in (float[])[1f, 0.85f, 1.2f, 0.7f, 1.4f, 0.55f])
                {
                    var p = new Vector3(centre.X + MathF.Cos(a) * r * k, 0, centre.Z + MathF.Sin(a) * r * k);

                    if (!OkHere(map, world, ref p, scratch)) continue;
                    if (ring.Count == 0 || Run(map, world, ring[^1], p, scratch)) { pick = p; break; }
                }

                if (pick != null)
                    ring.Add(pick.Value);
            }

            // Points are dropped from the end until the last one can drive back to the first; a
            // list of two or fewer is left as it is.
            while (ring.Count >= 3 && !Run(map, world, ring[^1], ring[0], scratch))
                ring.RemoveAt(ring.Count - 1);
            if (ring.Count > best.Count) best = ring;

            // Searching ends as soon as the longest ring has at least `want` points.
            if (best.Count >= want)
                break;
        }

        return best;
    }

    /// <summary>The map's own Bradley path, filled in every 8 m and snapped to the ground.</summary>
    public static List<Vector3>? FromMapPath(GameMap map, ColliderWorld world, IReadOnlyList<Vector3> nodes, List<Box> scratch, out string? why)
    {
        why = null;

        var pts = new List<Vector3>();

        if (nodes == null || nodes.Count < 2)
        {
            why = "it has fewer than two nodes";

            return null;
        }
        var n = nodes.Count;
        for (var i = 0; i < n; i++)
        {
            var a = nodes[i];
            var b = nodes[(i + 1) % n];
            // One point per full 8 m, at least one, and each segment omits its end, which is the
            // next segment's start. Example: a 20 m segment gives points at 0 and 10 m. The modulo
            // joins the last node back to the first, closing the loop.
            var steps = Math.Max(1, (int)(MathX.Dist2D(a, b) / 8f));

            for (var j = 0; j < steps; j++)
                pts.Add(Vector3.Lerp(a, b, (float)j / steps));
        }
        if (pts.Count < BradleyData.MinPatrolPoints)
        {
            why = $"it is only {pts.Count} points long";

            return null;
        }
        var off = 0;

        for (var i = 0; i < pts.Count; i++)
        {
            var p = pts[i];
            var want = p.Y;

            if (!map.InBounds(p.X, p.Z, 20) || !map.IsLand(p.X, p.Z)) { off++; continue; }
            var from = map.Height(p.X, p.Z);
            var ground = world.GroundHeight(p.X, p.Z, 3f, from + 2.5f, scratch);

            // The path's own height must lie within 6 of the terrain, on top of the same ground
            // test OkHere uses; a single failing point rejects the whole path.
            if (MathF.Abs(ground - from) > 1.6f || MathF.Abs(want - from) > 6f) { off++; continue; }
            p.Y = ground;
            pts[i] = p;
        }
        if (off > 0)
        {
            why = $"{off} of its {pts.Count} points are not on the map's ground";

            return null;
        }
        var spread = 0f;
        
        // Spread is the largest flat distance from the first point, so a path that never strays 12
        // m from its start is rejected.
        foreach (var p in pts) spread = MathF.Max(spread, MathX.Dist2D(p, pts[0]));
        if (spread < 12)
        {
            why = $"its nodes all lie on one spot";

            return null;
        }

        return pts;
    }

    /// <summary>A patrol at one monument: a ring around its middle, else a smaller loop on its
    /// flat ground, else a straight run there and back; null if none fits.</summary>
    public static Result? AtMonument(GameMap map, ColliderWorld world, Vector3 centre, float radius, string name, List<Box>? scratch = null)
    {
        scratch ??= [];
        // Small monuments are treated as radius 35 at least.
        radius = MathF.Max(35f, radius);

        var ring = Ring(map, world, centre, radius, scratch);

        if (ring.Count >= 10)
            return new Result { Loop = ring, Where = name };
        var best = ring;
        var bestC = centre;
        // Example: radius 35 gives step 18, so offsets −35, −17, 1 and 19 on each axis, kept only
        // inside the circle.
        var step = MathF.Max(18f, radius / 5f);
        var grid = new List<Vector3>();

        for (float x = -radius; x <= radius; x += step)
        
            for (float z = -radius; z <= radius; z += step)
                if (x * x + z * z <= radius * radius)
                    grid.Add(new Vector3(centre.X + x, 0, centre.Z + z));
        // Sorting by distance puts loops near the monument's middle first.
        grid.Sort((a, b) => MathX.Dist2D(a, centre).CompareTo(MathX.Dist2D(b, centre)));
        foreach (var c in grid)
        {
            foreach (var s in (float[])[60f, 36f, 22f])
            {
                // Smaller loops are allowed here: minimum radius 8, aiming for 12 points.
                var r = Ring(map, world, c, s, scratch, 8f, 12);

                if (r.Count > best.Count) { best = r; bestC = c; }
            }

            if (best.Count >= 12) break;
        }

        if (best.Count >= BradleyData.MinPatrolPoints)
            return new Result { Loop = best, Where = ReferenceEquals(best, ring) ? name : $"{name} (a loop on its flat ground, {MathX.Dist2D(bestC, centre):F0} m from its middle)" };

        {
            Vector3? a = null;
            Vector3 b = default;
            var reach = 0f;

            foreach (var c in grid)
            {
                var p = c;

                if (!OkHere(map, world, ref p, scratch)) continue;
                for (var k = 0; k < 8; k++)
                {
                    var ang = k * MathF.PI / 4;

                    // Lengths 30, 23, 16 and 9 are tried, longest first, and the first drivable
                    // one is kept for the direction. If it cannot beat the current reach, nothing
                    // shorter can either, so the loop stops.
                    for (float l = 30f; l >= 9f; l -= 7)
                    {
                        var q = new Vector3(p.X + MathF.Cos(ang) * l, 0, p.Z + MathF.Sin(ang) * l);

                        if (!OkHere(map, world, ref q, scratch)) continue;
                        if (!Run(map, world, p, q, scratch)) continue;
                        if (l <= reach) break;
                        reach = l; a = p; b = q;
                        break;
                    }
                }

                if (reach >= 30) break;
            }

            if (a is Vector3 o)
            {
                var run = new List<Vector3>();
                // Example: a reach of 30 gives 5 segments, so 6 points out and run[4] to run[1]
                // back, 10 points in all. A reach of 9 gives 4 points, which is still returned.
                var half = Math.Max(2, (int)(reach / 6));

                for (var k = 0; k <= half; k++)
                {
                    var s = Vector3.Lerp(o, b, (float)k / half);
                    // Called only to snap each point's height; its verdict is ignored.
                    OkHere(map, world, ref s, scratch);
                    run.Add(s);
                }

                // The return leg repeats the inner points backwards, leaving out both ends so the
                // turn points are not doubled.
                for (var k = half - 1; k >= 1; k--) run.Add(run[k]);

                return new Result { Loop = run, Where = $"{name} (a {reach:F0} m run there and back: no room for a loop)" };
            }
        }

        return null;
    }

    /// <summary>
    /// Launch sites are monuments whose name or path contains "launch_site", in any case.
    /// </summary>
    public static List<(string Name, Vector3 Pos, float Radius)> LaunchSites(GameMap map)
    {
        var r = new List<(string, Vector3, float)>();

        foreach (var m in map.Monuments)
        {
            if (!(m.Name ?? "").Contains("launch_site", StringComparison.OrdinalIgnoreCase) && !(m.Path ?? "").Contains("launch_site", StringComparison.OrdinalIgnoreCase)) continue;
            r.Add((m.Name, m.Pos, m.Radius));
        }

        // Without a listed launch site monument, one is taken from a placed monument prefab's file name.
        if (r.Count == 0)
            foreach (var p in map.Prefabs)
            {
                if (p.Path == null || !p.Path.Contains("/monument/") || !p.Path.Contains("launch_site", StringComparison.OrdinalIgnoreCase)) continue;
                // The radius of 150 is fixed here because a prefab carries none.
                r.Add((Path.GetFileNameWithoutExtension(p.Path), p.Pos, 150));
            }

        return r;
    }

    public sealed class Result
    {
        /// <summary>
        /// Patrol points in driving order; the last point joins back to the first.
        /// </summary>
        public List<Vector3> Loop;

        /// <summary>
        /// Human-readable account of where the loop was placed.
        /// </summary>
        public string Where = "";
    }

    /// <summary>The Bradley's patrol: the map's own paths first, starting at `first`; then a
    /// launch site; then, unless a launch site is required, the largest monument with a
    /// drivable ring. The result says which was used.</summary>
    public static Result? Find(GameMap map, ColliderWorld world, IReadOnlyList<IReadOnlyList<Vector3>>? mapPaths, int first, bool mustBeLaunch, out string? why, Action<string>? note = null)
    {
        why = null;

        var scratch = new List<Box>();

        if (mapPaths != null)
        
            for (var k = 0; k < mapPaths.Count; k++)
            {
                // Paths are tried starting at index `first` and wrapping around, so every path
                // gets one try.
                var v = (first + k) % mapPaths.Count;
                var pts = FromMapPath(map, world, mapPaths[v], scratch, out var unused);

                if (pts != null)
                    return new Result { Loop = pts, Where = "the map's Bradley path" };

                // Each rejected path is reported with the reason FromMapPath gave.
                note?.Invoke($"the map's Bradley path {v} is not used: {unused}");
            }

        var launch = LaunchSites(map);

        foreach (var s in launch)
        
        {
            var r = AtMonument(map, world, s.Pos, s.Radius, s.Name, scratch);

            if (r != null)
                return r;
        }

        // A map with a launch site that gives no patrol fails here, without falling back to other
        // monuments, whatever mustBeLaunch says.
        if (launch.Count > 0)
        {
            why = "the launch site has no ground the Bradley can drive on";

            return null;
        }

        if (mustBeLaunch)
        {
            why = "the map has no launch site";

            return null;
        }

        // Without a launch site, the loop is built around a large monument instead.
        {
            // Only tier 2 and above, excluding names containing "tunnel", "silo" or "underwater"
            // (case-sensitive), highest tier first, then the largest radius.
            foreach (var m in map.Monuments.Where(m => m.Tier >= 2 && !(m.Name ?? "").Contains("tunnel") && !(m.Name ?? "").Contains("silo") && !(m.Name ?? "").Contains("underwater")).OrderByDescending(m => m.Tier).ThenByDescending(m => m.Radius))
            {
                var ring = Ring(map, world, m.Pos, MathF.Max(35f, m.Radius), scratch);

                if (ring.Count >= BradleyData.MinPatrolPoints)
                    return new Result { Loop = ring, Where = m.Name };
            }
        }
        why = "no launch site and no monument with a drivable ring";
        return null;
    }
}
