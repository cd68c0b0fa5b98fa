// Lights a player can carry lit:
//   - torch         held
//   - flashlight    held
//   - gun light     weapon.mod.flashlight attached to a held gun
//   - candle hat    hat.candle worn
//   - miner's hat   hat.miner worn
//   - night vision  nightvisiongoggles worn, while the battery lasts
using System;
using System.Collections.Generic;

namespace DorviTec.Items
{
    public static class PlayerLights
    {
        /// <summary>
        /// Each kind is its own bit, so one byte holds any mix; two bits are still free.
        /// </summary>
        public const byte Torch = 1;
        public const byte Flashlight = 2;
        public const byte GunLight = 4;
        public const byte Candle = 8;
        public const byte Miner = 16;
        public const byte NightVision = 32;
        /// <summary>
        /// NightVision is left out of this mask.
        /// </summary>
        public const byte Seen =
            Torch | Flashlight | GunLight | Candle | Miner;

        public const string TorchShort = "torch";
        public const string FlashlightShort = "flashlight.held";
        public const string GunLightShort = "weapon.mod.flashlight";
        public const string CandleShort = "hat.candle";
        public const string MinerShort = "hat.miner";
        public const string NvgShort = "nightvisiongoggles";

        /// <summary>
        /// Returns at most one held kind. Torch and flashlight win over any gun mod, and null mods
        /// mean no gun light.
        /// </summary>
        public static byte OfHeld(ItemDef held, IReadOnlyList<ushort> mods)
        {
            if (held == null) return 0;
            if (held.Short == TorchShort) return Torch;
            if (held.Short == FlashlightShort) return Flashlight;
            // A weapon light counts only when attached to a gun.
            if (held.Weapon is { Kind: WeaponKind.Gun } && mods != null)
                foreach (ushort m in mods)
                    if (ItemDefs.Get(m)?.Short == GunLightShort) return GunLight;
            return 0;
        }

        public static byte OfWorn(ItemDef worn)
        {
            switch (worn?.Short)
            {
                case CandleShort: return Candle;
                case MinerShort: return Miner;
                case NvgShort: return NightVision;
                default: return 0;
            }
        }

        // A dead battery burns nothing.
        public static byte OfWorn(Item worn)
            => worn != null && IsNvg(worn.Def) && worn.Condition <= 0 ? (byte)0 : OfWorn(worn?.Def);

        public static bool IsNvg(ItemDef d) => d?.Short == NvgShort;

        // The goggles' battery in seconds of use: the item's max condition, else fifteen minutes.
        public static float NvgSeconds
            => ItemDefs.Get(NvgShort)?.R?.MaxCondition is float b && b > 0 ? b : 15f * 60f;

        public static Item WornNvg(PlayerInventory inv)
        {
            // Takes the first worn goggles with charge left. Spent ones are skipped, so the tick
            // after a 2 returns 0.
            for (int i = 0; i < inv.Wear.Size; i++)
                if (inv.Wear[i] is { } w && IsNvg(w.Def) && w.Condition > 0) return w;
            return null;
        }

        // One server tick of the battery.
        // state: 0 nothing worn, 1 the battery ran this tick, 2 it ran out (switch off now).
        // Rate 0 draws nothing. When the visible charge changes, the main container's
        // version is bumped so it is sent again.
        public static int RunNvg(PlayerInventory inv, float dt, float rate = 1f)
        {
            Item w = WornNvg(inv);
            if (w == null) return 0;
            // Returns before the condition is touched, so the goggles still count as running.
            if (rate <= 0) return 1;
            // Charge is compared in 255ths, rounded up so any charge left reads at least 1. With
            // 900 s of battery one step lasts about 3.5 s, so the container is resent that often
            // rather than every tick.
            int c = (int)MathF.Ceiling(w.Condition * 255);
            w.Condition = MathF.Max(0f, w.Condition - dt * rate / NvgSeconds);
            if ((int)MathF.Ceiling(w.Condition * 255) != c) inv.Main.Version++;
            return w.Condition <= 0 ? 2 : 1;
        }

        public static byte Of(ItemDef held, IReadOnlyList<ushort> mods, IEnumerable<ItemDef> worn)
        {
            byte m = OfHeld(held, mods);
            // OR-ing merges duplicates; a null list counts as nothing worn.
            if (worn != null) foreach (ItemDef w in worn) m |= OfWorn(w);
            return m;
        }

        // Nothing shines out of the world; unless the hands are free, only worn lights shine.
        public static byte Shining(byte kinds, bool handsFree, bool inWorld)
        {
            if (!inWorld) return 0;
            // Only the torch, flashlight and gun light bits are cleared; worn lights pass through.
            return handsFree ? kinds : (byte)(kinds & ~(Torch | Flashlight | GunLight));
        }

        public static string Names(byte b)
        {
            List<string> o = new List<string>();
            if ((b & Torch) != 0) o.Add("torch");
            if ((b & Flashlight) != 0) o.Add("flashlight");
            if ((b & GunLight) != 0) o.Add("weapon light");
            if ((b & Candle) != 0) o.Add("candle hat");
            if ((b & Miner) != 0) o.Add("miner's hat");
            if ((b & NightVision) != 0) o.Add("night vision");
            // Names follow bit order; an empty mask reads "none".
            return o.Count == 0 ? "none" : string.Join(", ", o);
        }
    }
}
