// Swinging a melee weapon costs stamina, scaled by how slow the weapon is.
using System;

namespace DorviTec.Items
{
    // The hammer and motorized tools cost nothing.
    public static class MeleeStamina
    {
        public const float TiredMul = 1.8f;

        /// <summary>
        /// A 1 s repeat delay costs 9. Fast swings floor at 3, and delays above about 1.46 s cap at
        /// 12.
        /// </summary>
        public static float Cost(WeaponDef w, ushort defId)
            => w == null || w.Kind != WeaponKind.Melee || defId == ItemDefs.Hammer || Motorized(defId) ? 0f
            : Math.Clamp(2.5f + 6.5f * w.RepeatDelay, 3f, 12f);

        public static bool Motorized(ushort defId)
        {
            // Id 0 is never motorized and skips the lookup.
            if (defId == 0) return false;
            string s = ItemDefs.Get(defId)?.Short;
            return s == "chainsaw" || s == "jackhammer";
        }
    }
}
