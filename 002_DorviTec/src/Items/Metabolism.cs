// Calories and hydration. Start and max values come from the game data when it has them.
using System;

namespace DorviTec.Items
{
    /// <summary>
    /// Shared static tuning for calories and hydration. The static constructor runs before any
    /// member is used, so Stamina and any other reader of the max values see the values loaded from
    /// the game data.
    /// </summary>
    public static class Metabolism
    {
        public static float CaloriesStartMin;
        public static float CaloriesStartMax;
        public static float CaloriesMax;
        public static float HydrationStartMin;
        public static float HydrationStartMax;
        public static float HydrationMax;

        /// <summary>
        /// Defaults are set first, so a missing player entry, a missing key or an array shorter
        /// than four leaves them in place. Only entries 0, 1 and 3 of each array are read, as start
        /// min, start max and max.
        /// </summary>
        static Metabolism()
        {
            CaloriesStartMin = 100f; CaloriesStartMax = 125f;  CaloriesMax    = 500f;
            HydrationStartMin = 75f; HydrationStartMax = 100f; HydrationMax   = 250f;
            var m = RustData.Current?.Player?.Metabolism;
            if (m == null) return;
            if (m.TryGetValue("calories", out var c) && c.Length >= 4)
            {
                CaloriesStartMin = c[0]; CaloriesStartMax = c[1]; CaloriesMax = c[3];
            }
            if (m.TryGetValue("hydration", out var h) && h.Length >= 4)
            {
                HydrationStartMin = h[0]; HydrationStartMax = h[1]; HydrationMax = h[3];
            }
        }
        public const float CaloriesPerSec = 0.05f;   // 100 over 33m20s
        public const float HydrationPerSec = 0.04f;  // 250 over 1h44m
        public const float SprintMul = 1.6f;
        public const float StarveDps = 0.25f;        // at either zero
        public const float StaminaMin = 35f;
        public const float StaminaFull = 120f;
        public const float RegenMin = 3f;
        public const float RegenFull = 30f;
        public const float UnhurtFloor = 0.5f;

        public static (float Max, float Regen) Stamina(float calories, float hydration)
        {
            // the lower of the two, each full at 80% of its max
            (float a, float b) = (0.8f * CaloriesMax, 0.8f * HydrationMax);
            // Worked example with the default maxima of 500 and 250: a is 400 and b is 200. At 200
            // calories and 200 hydration, f = min(0.5, 1) = 0.5, so the scarcer counter decides.
            float f = MathF.Min(Math.Clamp(calories / a, 0f, 1f), Math.Clamp(hydration / b, 0f, 1f));
            // Continuing the example, max stamina is 35 + 85*0.5 = 77.5 and regen is 3 + 27*0.5 =
            // 16.5. At f = 1 these reach StaminaFull and RegenFull, and at f = 0 they fall to
            // StaminaMin and RegenMin.
            return (StaminaMin + 85f * f, RegenMin + 27f * f);
        }

        public static bool Starving(float calories) => calories <= 0f;
        public static bool Dehydrated(float hydration) => hydration <= 0f;

        /// <summary>
        /// Each empty counter adds StarveDps, so both at zero give 0.5 per second. This is a rate,
        /// while Tick returns harm already multiplied by dt.
        /// </summary>
        public static float HarmPerSec(float calories, float hydration)
            => (Starving(calories) ? StarveDps : 0f) + (Dehydrated(hydration) ? StarveDps : 0f);

        // Both counters fall (faster while sprinting) and stop at zero; each one at zero harms.
        public static float Tick(ref float calories, ref float hydration, float dt, bool sprinting)
        {
            // Sprinting multiplies both drains. For example, one second of sprinting takes 0.08
            // calories and 0.064 hydration.
            float m = sprinting ? SprintMul : 1f;
            calories  = MathF.Max(0f, calories  - CaloriesPerSec  * m * dt);
            hydration = MathF.Max(0f, hydration - HydrationPerSec * m * dt);
            float harm = 0f;
            // The check runs after the clamp, so a tick that drains a counter to zero already
            // harms for the whole dt.
            if (calories <= 0f) harm += StarveDps * dt;
            if (hydration <= 0f) harm += StarveDps * dt;
            return harm;
        }
    }
}
