using System;
using System.Numerics;

namespace DorviTec.Items
{
    /// <summary>
    /// Diving gear - the tank on the back and the air it holds, the mask and the fins.
    /// </summary>
    public static class Diving
    {
        public const string Tank = "diving.tank";
        public const string Mask = "diving.mask";
        public const string Fins = "diving.fins";
        public const string Wetsuit = "diving.wetsuit";

        /// <summary>Seconds of breath a diver gets.</summary>
        public const float BreathSeconds = 30f;

        /// <summary>How much faster you swim with fins on.</summary>
        public const float FinsSwimScale = 2.0f;
        /// <summary>How fast you walk with fins on, against without.</summary>
        public const float FinsLandScale = 0.65f;

        /// <summary>
        /// How long the worn tank lasts - the tank's own MaxCondition, or ten
        /// minutes when it has none.
        /// </summary>
        public static float TankSeconds
        {
            // Falls back to 600 seconds when the def or its MaxCondition is missing or not above
            // zero.
            get { float f = ItemDefs.Get(Tank)?.R?.MaxCondition ?? 0f; return f > 0 ? f : 10 * 60; }
        }

        private static ushort _tank;

        public static ushort TankId
        {
            // Cached on first success. 0 means missing, and the lookup is retried on every read.
            get { if (_tank == 0) { ItemDef d = ItemDefs.Get(Tank); _tank = d == null ? (ushort)0 : d.Id; } return _tank; }
        }

        public static bool IsTank(ItemDef d)
        {
            // The Id check stops an id-0 item from matching while no tank def exists.
            return d != null && d.Id == TankId && d.Id != 0;
        }

        /// <summary>
        /// The worn tank that still holds air, or null. The item's own condition
        /// is the air left.
        /// </summary>
        public static Item WornTank(PlayerInventory inv)
        {
            ushort tank = TankId;
            if (tank == 0) return null;
            for (int i = 0; i < inv.Wear.Size; i++)
            {
                Item it = inv.Wear[i];
                // A tank with no air is skipped, so a second worn tank that still has air is used.
                if (it != null && it.DefId == tank && it.Condition > 0) return it;
            }
            return null;
        }

        /// <summary>Whether a tank with air left is worn.</summary>
        public static bool HasTank(PlayerInventory inv) { return WornTank(inv) != null; }

        /// <summary>How long one breath lasts.</summary>
        public static float BreathFor(PlayerInventory inv)
        {
            return BreathSeconds;
        }

        /// <summary>
        /// Spends dt seconds of the worn tank's air, and says whether there was any left to spend.
        /// </summary>
        public static bool Breathe(PlayerInventory inv, float dt)
        {
            Item tank = WornTank(inv);
            if (tank == null) return false;
            // Only a change in the figure clients are sent is worth a version bump.
            int was = (int)MathF.Ceiling(tank.Condition * 255);
            // Floored at 0. Once empty, WornTank skips the tank and Breathe returns false.
            tank.Condition = MathF.Max(0, tank.Condition - dt / TankSeconds);
            if ((int)MathF.Ceiling(tank.Condition * 255) != was) inv.Main.Version++;
            return true;
        }

        private static ushort _mask;

        public static ushort MaskId
        {
            get { if (_mask == 0) { ItemDef d = ItemDefs.Get(Mask); _mask = d == null ? (ushort)0 : d.Id; } return _mask; }
        }

        /// <summary>Whether a diving mask is worn.</summary>
        public static bool MaskOn(Item[] wear)
        {
            ushort id = MaskId;
            if (id == 0 || wear == null) return false;
            foreach (Item it in wear)
                if (it?.DefId == id) return true;
            return false;
        }

        private static ushort _fins;

        public static ushort FinsId
        {
            get { if (_fins == 0) { ItemDef d = ItemDefs.Get(Fins); _fins = d == null ? (ushort)0 : d.Id; } return _fins; }
        }

        public static float SwimScale(Item[] wear)
        {
            ushort id = FinsId;
            if (id == 0 || wear == null) return 1;
            foreach (Item it in wear)
                if (it?.DefId == id) return FinsSwimScale;
            return 1;
        }

        public static float LandScale(Item[] wear)
        {
            ushort id = FinsId;
            if (id == 0 || wear == null) return 1;
            foreach (Item it in wear)
                if (it?.DefId == id) return FinsLandScale;
            return 1;
        }
    }
}
