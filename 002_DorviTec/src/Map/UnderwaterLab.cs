using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using DorviTec.Physics;

namespace DorviTec.Map
{
    /// <summary>The Underwater Lab's moon pools: the base's own pool and the moon-pool modules, with their
    /// floor, top, berth and a standing spot on the rim, plus the tests and searches built on them.</summary>
    public static class UnderwaterLab
    {
        public const string ModuleFolder = "/underwater-lab-";
        public const float BaseLift = 8f;                   // height of the base's pool above its prefab origin
        public const float FloorLocalY = -1.42f;            // expected pool floor, relative to the pool origin
        public const float PoolTopLocalY = -1.6f;           // pool top of a bi-level pool, relative to the pool origin
        public const float PoolBottomLocalY = -2.7f;
        public const float BerthLocalY = -4.7f;             // berth depth, relative to the pool origin
        public const float ClimbFromLocalY = -4.6f;         // lower end of the band counted as in the pool
        public const float ClimbToLocalY = -2.4f;           // ... and its upper end

        public static bool IsModule(string path) => path != null && path.Contains(ModuleFolder, StringComparison.OrdinalIgnoreCase);
        public static bool IsBase(string path) => path != null && path.Contains("/monument/underwater_lab/underwater_lab_", StringComparison.OrdinalIgnoreCase);
        public static bool IsMoonPool(string path) => IsBase(path) || (IsModule(path) && path.Contains("moonpool", StringComparison.OrdinalIgnoreCase));

        public readonly record struct MoonPool(Vector3 Module, Vector3 Top, float Floor, Vector3 Berth,
            float Yaw, bool Large, bool Open, Vector3 Stand);

        /// <summary>Measures one pool from the colliders around its origin.</summary>
        public static MoonPool PoolOf(GameMap map, ColliderWorld world, MapPrefab p)
        {
            var solid = new List<Box>();
            var tops = new List<float>();
            // The base's pool sits BaseLift above its prefab origin; module pools sit at the
            // origin itself.
            float lift = IsBase(p.Path) ? BaseLift : 0f;
            Vector3 module = MonumentEntities.ToWorld(p, new Vector3(0, lift, 0));

            // The floor is the median of the samples near the expected floor height across the footprint.
            for (int x = -4; x <= 4; x++) for (int z = -4; z <= 4; z++)
            {
                Vector3 m = MonumentEntities.ToWorld(p, new Vector3(x, lift, z));
                float g = world.GroundHeight(m.X, m.Z, .25f, module.Y + .4f, solid);
                // Only samples within 0.5 of the expected floor count, so walls and deep holes
                // don't pull the median.
                if (MathF.Abs(g - (module.Y + FloorLocalY)) < .5f) tops.Add(g);
            }
            tops.Sort();
            // Median of the kept samples, index Count/2: with 10 samples this is tops[5]. With no
            // samples it falls back to the expected floor.
            float floorY = tops.Count > 0 ? tops[tops.Count / 2] : module.Y + FloorLocalY;

            // Bi-level: the centre and its neighbours are not all up at the high deck.
            int hi = 0;
            foreach (var (px, pz) in new[] { (0f, 0f), (.7f, 0f), (-.7f, 0f), (0f, .7f), (0f, -.7f) })
                if (world.GroundHeight(module.X + px, module.Z + pz, .35f, module.Y + .4f, solid) > module.Y + PoolTopLocalY - .7f) hi++;
            // Bi-level when fewer than 4 of the 5 probes reach the high deck (above PoolTopLocalY
            // - 0.7 = -2.3 local), or when the centre itself is below it.
            bool biLevel = hi < 4 || world.GroundHeight(module.X, module.Z, .35f, module.Y + .4f, solid) < module.Y + PoolTopLocalY - .7f;
            // A single-level pool's top is the ground measured at its centre.
            float topY = biLevel ? module.Y + PoolTopLocalY
                                 : world.GroundHeight(module.X, module.Z, .35f, module.Y + .4f, solid);

            float height = map.Height(module.X, module.Z);
            Vector3 outward = Vector3.Transform(-Vector3.UnitZ, MonumentEntities.UnityEuler(p.Euler));

            // The stand is the nearest floor spot where a body fits; the top is the fallback.
            Vector3 top = new(module.X, topY + .03f, module.Z);
            Vector3 bestSpot = top; float bestDist = float.MaxValue;
            // A 29 x 29 grid at 0.5 spacing covers ±7 around the pool origin.
            for (int gx = -14; gx <= 14; gx++) for (int gz = -14; gz <= 14; gz++)
            {
                Vector3 feet = new(module.X + gx * .5f, 0, module.Z + gz * .5f);
                float d = MathX.Dist2D(feet, module);
                // The cheap distance test comes before the ground probes. A bi-level pool's stand
                // never lies within 1.5 of its centre.
                if (d >= bestDist || (biLevel && d < 1.5f)) continue;
                feet.Y = world.GroundHeight(feet.X, feet.Z, .3f, module.Y + .4f, solid);
                if (MathF.Abs(feet.Y - floorY) > .4f || !Inside(map, feet) || PlayerMovement.StandingBlocked(world, feet)) continue;
                bool clear = true;   // a body fits here without its head in a wall
                for (int k = 0; k < 4 && clear; k++)
                {
                    float a = k * MathF.PI / 2f;
                    clear = MathF.Abs(world.GroundHeight(feet.X + MathF.Cos(a) * .5f, feet.Z + MathF.Sin(a) * .5f, .25f, feet.Y + .4f, solid) - feet.Y) <= .4f;
                }
                if (!clear) continue;
                bestDist = d;
                bestSpot = feet + new Vector3(0, .03f, 0);
            }

            // Never below the terrain: the berth is raised to at least 0.4 above the map height.
            Vector3 berth = new(module.X, MathF.Max(module.Y + BerthLocalY, height + .4f), module.Z);
            return new MoonPool(module, top, floorY, berth,
                MathF.Atan2(-outward.X, -outward.Z), !p.Path.Contains("900x900", StringComparison.Ordinal), biLevel, bestSpot);
        }

        /// <summary>Every moon pool on the map.</summary>
        public static List<MoonPool> Pools(GameMap map, ColliderWorld world)
        {
            var pools = new List<MoonPool>();
            foreach (var p in map.Prefabs)
                if (IsMoonPool(p.Path)) pools.Add(PoolOf(map, world, p));
            return pools;
        }

        /// <summary>In the pool's vertical band and within its round footprint.</summary>
        public static bool InPool(ColliderWorld world, MoonPool pool, Vector3 feet)
        {
            float dy = feet.Y - pool.Module.Y;
            if (dy < ClimbFromLocalY || dy > ClimbToLocalY) return false;
            // A closed pool only counts its central 1.4 radius.
            if (!pool.Open) return MathX.Dist2D(feet, pool.Module) <= 1.4f;
            // Footprint and depth: the ground under the feet must lie well below the pool floor.
            return MathX.Dist2D(feet, pool.Module) <= (pool.Large ? 9f : 4f)
                && world.GroundHeight(feet.X, feet.Z, .2f, pool.Floor + .4f, new List<Box>()) < pool.Floor - 1f;
        }

        /// <summary>Nearest spot on the pool floor where a body fits and that can be seen from `from`,
        /// preferring spots in the facing direction; the fallback is the pool's stand.</summary>
        public static Vector3 RimSpot(GameMap map, ColliderWorld world, MoonPool pool, Vector3 from, float yaw)
        {
            var solid = new List<Box>();
            Vector3 fwd = MathX.FlatForward(yaw);
            // Eye height is fixed at floor + 0.9, whatever the height of `from`.
            var eye = new Vector3(from.X, pool.Floor + .9f, from.Z);
            Vector3 best = pool.Stand;
            float bestScore = float.MaxValue;
            // A 21 x 21 grid at 0.35 spacing, cut to a 3.5 radius.
            for (int gx = -10; gx <= 10; gx++) for (int gz = -10; gz <= 10; gz++)
            {
                Vector3 feet = new Vector3(from.X + gx * .35f, 0, from.Z + gz * .35f);
                Vector3 step = feet - from; step.Y = 0;
                float dist = step.Length();
                if (dist > 3.5f) continue;
                // Facing lowers a score by up to 0.8. A spot 1 ahead scores 0.2 and a spot 1
                // behind scores 1.8, so the spot ahead wins.
                float score = dist - (dist > .01f ? Vector3.Dot(step / dist, fwd) * .8f : 0);
                // Scores can only improve, so the probes run only for a candidate that could beat
                // the current best.
                if (score >= bestScore) continue;
                feet.Y = world.GroundHeight(feet.X, feet.Z, .3f, pool.Floor + .4f, solid);
                if (MathF.Abs(feet.Y - pool.Floor) > .4f || !Inside(map, feet) || PlayerMovement.StandingBlocked(world, feet)) continue;
                bool clear = true;
                for (int k = 0; k < 4 && clear; k++)
                {
                    float a = k * MathF.PI / 2f;
                    clear = MathF.Abs(world.GroundHeight(feet.X + MathF.Cos(a) * .45f, feet.Z + MathF.Sin(a) * .45f, .25f, feet.Y + .4f, solid) - feet.Y) <= .4f;
                }
                if (!clear || !world.LineOfSight(eye, feet + new Vector3(0, .9f, 0), 0)) continue;
                best = feet + new Vector3(0, .03f, 0);
                bestScore = score;
            }
            return best;
        }

        /// <summary>
        /// Feet must be below -2 world height, with the point 1 above them inside a water volume.
        /// </summary>
        public static bool Inside(GameMap map, Vector3 feet) =>
            feet.Y < -2f && map.InWaterVolume(feet + new Vector3(0, 1f, 0));

        /// <summary>Flood-fill the floor of the pool from its stand, stepping between heights a body can
        /// climb, and return spread-out spots at least `keep` from the pool top. If that leaves fewer than
        /// four spots, the fill is repeated with a keep of 2.2.</summary>
        public static List<Vector3> ReachableFloor(GameMap map, ColliderWorld world, MoonPool pool, float range, int max, float keep = 5f)
        {
            var pts = FloorFrom(map, world, pool, range, max, keep);
            // The retry runs at most once, because a keep of 2.2 never passes the keep > 2.2 test.
            return pts.Count < 4 && keep > 2.2f ? FloorFrom(map, world, pool, range, max, 2.2f) : pts;
        }

        static List<Vector3> FloorFrom(GameMap map, ColliderWorld world, MoonPool pool, float range, int max, float keep)
        {
            var solid = new List<Box>();
            var seen = new HashSet<(int, int, int)>();
            var queue = new Queue<Vector3>();
            var floor = new List<Vector3>();
            queue.Enqueue(pool.Stand);
            // Caps the work at 60000 visited cells on very large floors.
            while (queue.Count > 0 && seen.Count < 60000)
            {
                Vector3 p = queue.Dequeue();
                // The seed stand is added without the Inside or blocking checks used for
                // neighbours.
                floor.Add(p);
                for (int k = 0; k < 8; k++)
                {
                    float a = k * MathF.PI / 4f;
                    var n = new Vector3(p.X + MathF.Cos(a) * .5f, 0, p.Z + MathF.Sin(a) * .5f);
                    if (MathX.Dist2D(n, pool.Top) > range) continue;
                    // The probe starts 0.5 above the current point, so a step of up to about 0.5
                    // can be climbed.
                    float g = world.GroundHeight(n.X, n.Z, .3f, p.Y + .9f * 0.5f + .05f, solid);
                    if (g < p.Y - .9f) continue;   // a drop: cannot step off the edge
                    n.Y = g;
                    if (!Inside(map, n)) continue;
                    // Cells are 0.5 x 0.6 x 0.5. Blocked cells are still marked seen, so they are
                    // never retried.
                    var key = ((int)MathF.Round(n.X / .5f), (int)MathF.Round(n.Y / .6f), (int)MathF.Round(n.Z / .5f));
                    if (seen.Add(key) && !PlayerMovement.StandingBlocked(world, n)) queue.Enqueue(n);
                }
            }
            // A point is a place only where the ground around it is level and free, and it keeps 2.5m
            // from every point already taken.
            var pts = new List<Vector3>();
            foreach (Vector3 p in floor)
            {
                // Keep is a 3D distance to the top, while range is a 2D distance.
                if (Vector3.Distance(p, pool.Top) < keep) continue;
                bool clear = true;
                for (int k = 0; k < 8 && clear; k++)
                {
                    float a = k * MathF.PI / 4f;
                    var s = new Vector3(p.X + MathF.Cos(a) * .8f, p.Y, p.Z + MathF.Sin(a) * .8f);
                    if (MathF.Abs(world.GroundHeight(s.X, s.Z, .25f, p.Y + .5f, solid) - p.Y) > .4f
                        || PlayerMovement.StandingBlocked(world, s))
                        clear = false;
                }
                // 6.25 = 2.5². Points are taken in fill order, so spots nearer the stand win.
                if (clear && !pts.Any(o => Vector3.DistanceSquared(o, p) < 6.25f))
                    pts.Add(p + new Vector3(0, .02f, 0));
            }
            if (pts.Count <= max) return pts;
            // Spread, not truncation.
            var spread = new List<Vector3>();
            // Even stride through the list: 10 points with max 4 take indices 0, 2, 5 and 7.
            for (int i = 0; i < max; i++) spread.Add(pts[i * pts.Count / max]);
            return spread;
        }
    }
}
