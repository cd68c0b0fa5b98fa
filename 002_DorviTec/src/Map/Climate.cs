using System;
using System.Collections.Generic;
using System.Numerics;
using DorviTec.Items;
using DorviTec.Net;

namespace DorviTec.Map
{
    /// <summary>Cold and heat exposure: what the biome, shelter, fire and clothing make of
    /// a spot, and how exposure moves toward it and weighs on food and water.</summary>
    public static class Climate
    {
        /// <summary>
        /// Exposure grows at 1/60 per second, so it takes 60s to go from 0 to -1.
        /// </summary>
        public const float OnsetSeconds = 60f;
        /// <summary>
        /// Exposure recovers at 1/12 per second, so it takes 12s from -1 back to 0.
        /// </summary>
        public const float RecoverSeconds = 12f;
        public const float ColdCaloriesMul = 4f;
        public const float AridHydrationMul = 1.5f;
        public const float HeatHydrationMul = 4f;
        /// <summary>
        /// Four ordinary pieces at the default 0.5 reach full warmth, and so does one suit alone
        /// (0.5 × 4).
        /// </summary>
        public const float FullWarmth = 2f;
        public const float DefaultPieceCold = 0.5f;
        public const int SuitPieces = 4;
        public const float CampfireReach = 4f;

        /// <summary>How many pieces are worn.</summary>
        public static int Worn(IEnumerable<Item> wear)
        {
            int count = 0;
            if (wear != null)
                foreach (var item in wear)
                    if (item != null) count++;
            return count;
        }

        /// <summary>The cold protection one piece gives; a suit counts for a whole outfit.</summary>
        public static float ColdProtection(ItemDef d)
        {
            var attire = d?.Attire;
            if (attire == null) return 0f;
            // Index 18 of the protection array is read as cold; a null or shorter array gives the
            // default.
            float cold = attire.Prot != null && attire.Prot.Length > 18 ? attire.Prot[18] : DefaultPieceCold;
            return IsSuit(d) ? cold * SuitPieces : cold;
        }

        public static bool IsSuit(ItemDef d)
            => d?.Attire != null && d.Short != null
               && (d.Short.StartsWith("hazmatsuit", StringComparison.Ordinal)
                   || d.Short.EndsWith("suit", StringComparison.Ordinal));

        /// <summary>The worn pieces' cold protection, 0 to 1.</summary>
        public static float Warmth(IEnumerable<Item> wear)
        {
            float sum = 0f;
            if (wear != null)
                foreach (var item in wear)
                    if (item != null) sum += ColdProtection(item.Def);
            // Three pieces at 0.5 sum to 1.5, which gives a warmth of 0.75.
            return Math.Clamp(sum / FullWarmth, 0f, 1f);
        }

        public static bool IsHeatEntity(NetEntity e)
            => e != null && ((e.Kind == EntKind.Deployable && e.Def == 543)
                             || (e.State == 3 && Refining.IsRefinery(e)));

        /// <summary>Whether a fire warms the spot in the cold biome.</summary>
        public static bool Warmed(GameMap map, Vector3 pos, bool byCampfire = false)
            => map != null && map.BiomeAt(pos.X, pos.Z) == 3 && (byCampfire || map.NearFire(pos));

        /// <summary>The exposure the spot pulls toward: below 0 cold, above 0 heat.</summary>
        public static float Target(GameMap map, Vector3 pos, int worn, float warmth, bool byCampfire = false)
        {
            if (map == null) return 0f;
            // Shelter outranks the biome: deep underground the target is always 0.
            if (Sheltered(map, pos)) return 0f;
            int biome = map.BiomeAt(pos.X, pos.Z);
            if (biome == 3)
                return !byCampfire && !map.NearFire(pos) ? -Math.Clamp(1f - warmth, 0f, 1f) : 0f;
            if (biome == 0)
                return Math.Clamp((worn - 3) / 3f, 0f, 1f);
            return 0f;
        }

        public static float Target(GameMap map, Vector3 pos, IEnumerable<Item> wear, bool byCampfire = false)
            => Target(map, pos, Worn(wear), Warmth(wear), byCampfire);

        /// <summary>Far enough under the ground to be out of the weather.</summary>
        public static bool Sheltered(GameMap map, Vector3 pos)
            => map != null && pos.Y < map.Height(pos.X, pos.Z) - 8f;

        /// <summary>Moves exposure toward the target: slowly while it grows, quickly while
        /// it recovers.</summary>
        public static float Step(float exposure, float target, float dt)
        {
            // The slow rate applies while exposure grows, or when the target crosses to the other
            // side of zero. Exposure -0.5 heading to 0.3 moves slowly; -0.5 heading to 0 recovers
            // fast.
            float rate = MathF.Abs(target) > MathF.Abs(exposure)
                         || (MathF.Sign(target) != MathF.Sign(exposure) && target != 0f)
                ? 1f / OnsetSeconds : 1f / RecoverSeconds;
            float diff = target - exposure;
            float step = rate * dt;
            // The step snaps to the target rather than overshoot. With dt 1, going from -0.5
            // toward 0 gives -0.4167.
            return MathF.Abs(diff) <= step ? target : exposure + MathF.Sign(diff) * step;
        }

        /// <summary>
        /// Full cold quadruples calorie use; exposure -0.5 gives 2.5.
        /// </summary>
        public static float CaloriesMul(float exposure)
            => exposure < 0f ? 1f + (ColdCaloriesMul - 1f) * -exposure : 1f;

        /// <summary>
        /// In biome 0 at full heat the two factors multiply, 1.5 × 4 = 6.
        /// </summary>
        public static float HydrationMul(GameMap map, Vector3 pos, float exposure)
            => (map != null && map.BiomeAt(pos.X, pos.Z) == 0 ? AridHydrationMul : 1f)
               * (exposure > 0f ? 1f + (HeatHydrationMul - 1f) * exposure : 1f);
    }
}
