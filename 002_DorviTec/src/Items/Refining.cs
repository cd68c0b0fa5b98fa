// Small oil refinery: wood in the fuel slot, crude oil in the input slot, output from slot 2.
// Each half-second cycle burns fuel and cooks crude into low grade fuel; burnt wood may leave
// charcoal.
using System;
using System.Collections.Generic;
using System.Numerics;
using DorviTec.Net;

namespace DorviTec.Items
{
    /// <summary>
    /// Cycle works on a State that the caller keeps for each refinery. Fuel is the burn left on the
    /// current wood and Cook is the progress towards the next crude. The caller also passes in the
    /// random roll for charcoal.
    /// </summary>
    public static class Refining
    {
        /// <summary>
        /// Slots from FirstOutput up to the container size are outputs, and Fits and Put touch only
        /// those slots.
        /// </summary>
        public const int FuelSlot = 0, InputSlot = 1, FirstOutput = 2, Slots = 5;
        public const float CycleSeconds = 0.5f;
        public const float SmeltSpeed = 3f;
        public const float Temperature = 1500f;
        public const float WoodFuel = 10f;
        public const float CharcoalChance = 0.75f;
        public const float CrudeCookTime = 10f;
        public const int LowGradePerCrude = 3;
        public const int StartupWood = 100;
        // per half-second cycle
        public const float FuelPerCycle = 3.75f;
        /// <summary>
        /// At 1.5 per cycle, Cook reaches CrudeCookTime after 7 cycles (10.5), which is 3.5 seconds
        /// per crude. The 0.5 surplus carries over to the next crude.
        /// </summary>
        public const float CookPerCycle = 1.5f;
        public const string OilBarrelName = "Oil Barrel";
        public const string OilBarrelPrefab = "assets/bundled/prefabs/radtown/oil_barrel.prefab";
        public const string StaticPrefab = "assets/bundled/prefabs/static/small_refinery_static.prefab";
        public const string DeployedPrefab = "assets/prefabs/deployable/oil refinery/refinery_small_deployed.prefab";
        /// <summary>
        /// Zero also means an id has not been resolved yet, so a failed lookup is retried on every
        /// access.
        /// </summary>
        private static ushort _wood, _crude, _lgf, _charcoal;
        public static ushort Wood => _wood == 0 ? _wood = ItemDefs.Get("wood")?.Id ?? 0 : _wood;
        public static ushort Crude => _crude == 0 ? _crude = ItemDefs.Get("crude.oil")?.Id ?? 0 : _crude;
        public static ushort LowGrade => _lgf == 0 ? _lgf = ItemDefs.Get("lowgradefuel")?.Id ?? 0 : _lgf;
        public static ushort Charcoal => _charcoal == 0 ? _charcoal = ItemDefs.Get("charcoal")?.Id ?? 0 : _charcoal;

        public sealed class State { public float Fuel, Cook; }

        // a static refinery container, or a deployed one
        public static bool IsRefinery(NetEntity e) =>
            e != null && (e.Kind == EntKind.Container && e.Sub == 9 ||
                e.Kind == EntKind.Deployable && ItemDefs.Get(e.Def)?.Deploy?.Kind == DeployKind.Refinery);
        public static bool IsOn(NetEntity e) => IsRefinery(e) && e.State == 3;

        public static bool IsOilBarrel(NetEntity e) => e?.Kind == EntKind.Container && e.Sub == 0 && e.Name == OilBarrelName;
        public static bool CanPlace(int slot, ushort def) => slot == FuelSlot ? def == Wood : slot == InputSlot && def == Crude;

        public enum Result : byte { Burning, OutOfFuel, OutputFull }
        public static int SlotFor(ushort def) => def == Wood ? FuelSlot : def == Crude ? InputSlot : -1;

        // `roll` decides whether a burnt-out wood leaves charcoal. Charcoal is an output, so
        // a full output is OutputFull.
        public static Result Cycle(ItemContainer c, State s, float roll)
        {
            // Without wood the method returns before cooking, so crude does not cook and Cook is
            // kept as it was.
            if (c[FuelSlot] is not { DefId: var w } wood || w != Wood || wood.Amount <= 0) return Result.OutOfFuel;
            // Fresh wood starts at WoodFuel. At 3.75 per cycle one wood lasts three cycles (10,
            // 6.25, 2.5, then -1.25), which is 1.5 seconds.
            if (s.Fuel <= 0) s.Fuel = WoodFuel;
            if (c[InputSlot] is { DefId: var cd } cr && cd == Crude)
            {
                s.Cook += CookPerCycle;
                // Each pass turns one crude into three low grade fuel. The loop can run more than
                // once only if Cook has built up past one crude's worth.
                while (s.Cook >= CrudeCookTime && cr.Amount > 0)
                {
                    // On a full output, Cook is held at exactly one crude's worth, so cooking
                    // resumes as soon as there is room. The method returns before any fuel is
                    // burnt this cycle.
                    if (!Fits(c, LowGrade, LowGradePerCrude)) { s.Cook = CrudeCookTime; return Result.OutputFull; }
                    s.Cook -= CrudeCookTime;
                    // When the last crude is used, the slot is cleared and the leftover cook
                    // progress is dropped.
                    if (--cr.Amount <= 0) { c[InputSlot] = null; s.Cook = 0; } else c.Version++;
                    Put(c, LowGrade, LowGradePerCrude);
                }
            }
            else s.Cook = 0;
            // Fuel burns whenever wood is present, whether or not crude is cooking.
            s.Fuel -= FuelPerCycle;
            if (s.Fuel <= 0)
            {
                // A roll below CharcoalChance leaves charcoal. If the charcoal item does not
                // resolve, its id is 0 and no charcoal is made.
                bool product = roll < CharcoalChance && Charcoal != 0;
                // If the charcoal cannot fit, the wood is kept and OutputFull is returned before
                // the wood count changes.
                if (product && !Fits(c, Charcoal, 1)) return Result.OutputFull;
                if (--wood.Amount <= 0) c[FuelSlot] = null; else c.Version++;
                if (product) Put(c, Charcoal, 1);
                s.Fuel = WoodFuel;
                // OutOfFuel is reported in the same cycle that burns the last wood.
                if (c[FuelSlot] == null) return Result.OutOfFuel;
            }
            return Result.Burning;
        }

        // Oil barrel loot: 15-20 crude oil and 5-10 low grade fuel.
        public static List<Item> OilBarrelLoot(Rng rng)
        {
            List<Item> loot = new List<Item>();
            // Each loot item is added only when its definition resolves, so the list can hold
            // fewer than two entries.
            if (Crude != 0) loot.Add(new Item(Crude, rng.Range(15, 21)));
            if (LowGrade != 0) loot.Add(new Item(LowGrade, rng.Range(5, 11)));
            return loot;
        }

        /// <summary>
        /// This method is public and takes the item id, so it serves both low grade fuel and
        /// charcoal. It counts room the same way the pump jack's own Fits does.
        /// </summary>
        public static bool Fits(ItemContainer c, ushort def, int amount)
        {
            int max = ItemDefs.Get(def)?.MaxStack ?? 1, room = 0;
            for (int i = FirstOutput; i < c.Size; i++) room += c[i] == null ? max : c[i].DefId == def ? max - c[i].Amount : 0;
            return room >= amount;
        }

        /// <summary>
        /// Callers check Fits first, and any amount left after both passes is not placed.
        /// </summary>
        private static void Put(ItemContainer c, ushort def, int amount)
        {
            int max = ItemDefs.Get(def)?.MaxStack ?? 1;
            // top up existing stacks first
            for (int i = FirstOutput; i < c.Size && amount > 0; i++)
                if (c[i] != null && c[i].DefId == def && c[i].Amount < max)
                {
                    int put = Math.Min(amount, max - c[i].Amount);
                    c[i].Amount += put; amount -= put; c.Version++;
                }
            for (int i = FirstOutput; i < c.Size && amount > 0; i++)
                if (c[i] == null)
                {
                    int put = Math.Min(amount, max);
                    c[i] = new Item(def, put); amount -= put;
                }
        }
    }
}
