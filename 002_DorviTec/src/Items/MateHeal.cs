// One press heals a teammate you're looking at, within reach.
using System.Numerics;

namespace DorviTec.Items
{
    public static class MateHeal
    {
        public const float Range = 3f;
        public const float AimDot = 0.9f;

        public static bool Item(ItemDef d) => d?.Med != null && d.Cat == ItemCat.Medical;

        public static bool Aimed(Vector3 eye, float yaw, float pitch, Vector3 chest)
        {
            Vector3 to = chest - eye;
            float d = to.Length();
            if (d > Range) return false;
            // Also keeps the division below away from a zero length.
            if (d < 0.25f) return true;   // on top of them
            // With a unit forward vector, 0.9 accepts up to about 26 degrees off the line to the
            // chest.
            return Vector3.Dot(MathX.Forward(yaw, pitch), to / d) >= AimDot;
        }
    }
}
