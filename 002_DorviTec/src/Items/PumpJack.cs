// Pump jack: diesel in the fuel slot; while on, each 2s cycle draws 40 work from the fuel
// (1000 per diesel) and puts low grade fuel into the output slots.
using System;
using System.Numerics;
using DorviTec.Net;

namespace DorviTec.Items
{
    /// <summary>
    /// Cycle spends work banked in a State that the caller keeps for each pump jack. Each
    /// successful call adds FuelPerCycle low grade fuel to the output slots.
    /// </summary>
    public static class PumpJack
    {
        public const int FuelSlot = 0;
        public const int FirstOutput = 1;
        public const int Slots = 6;
        public const float CycleSeconds = 2f;
        public const float WorkPerCycle = 40f;
        public const float WorkPerFuel = 1000f;
        public const int FuelPerCycle = 4;
        public const string Name = "Pump Jack";
        public const string StaticPrefab = "assets/bundled/prefabs/static/pumpjack-static.prefab";
        public const string DieselCollectable = "assets/content/structures/excavator/prefabs/diesel_collectable.prefab";

        public static ushort Output => Refining.LowGrade;
        /// <summary>
        /// Zero also means the id has not been looked up yet, so if the lookup fails it is retried
        /// on every access.
        /// </summary>
        private static ushort _diesel;
        public static ushort Diesel
            => _diesel == 0 ? _diesel = ItemDefs.Get("diesel_barrel")?.Id ?? 0 : _diesel;
        public static readonly Vector3 ControlLocal = new(4.4f, 3.03f, 1.28f);

        public sealed class State { public float Work; }   // work left from diesel already burnt

        /// <summary>
        /// A pump jack is recognised only by its entity kind and sub-kind value. IsOn also requires
        /// a state value of 3.
        /// </summary>
        public static bool IsPumpJack(NetEntity e) =>
            e != null && e.Kind == EntKind.Container && e.Sub == 10;
        public static bool IsOn(NetEntity e) => IsPumpJack(e) && e.State == 3;

        public enum Result : byte { Running, OutOfFuel, OutputFull }

        public static bool CanPlace(int slot, ushort def) => slot == FuelSlot && def == Diesel;
        public static int SlotFor(ushort def) => def == Diesel ? FuelSlot : -1;

        // work banked for the next cycle, or diesel in the slot
        public static bool HasFuel(ItemContainer c, State s) => s.Work >= WorkPerCycle || c[FuelSlot]?.DefId == Diesel;

        /// <summary>
        /// Worked example: one diesel banks 1000 work, which pays for 25 cycles at 40 each, or 50
        /// seconds and 100 low grade fuel. On the first call Work is 0, so one diesel is taken,
        /// Work becomes 1000, and the cycle leaves it at 960.
        /// </summary>
        public static Result Cycle(ItemContainer c, State s)
        {
            // Room is checked before any fuel is taken, so a full output never burns diesel or
            // spends banked work.
            if (!Fits(c, FuelPerCycle)) return Result.OutputFull;
            if (s.Work < WorkPerCycle)
            {
                if (c[FuelSlot] is not { DefId: var d } f || d != Diesel || f.Amount <= 0) return Result.OutOfFuel;
                // Taking the last diesel clears the slot. Otherwise the count changes and the
                // container's version is bumped.
                if (--f.Amount <= 0) c[FuelSlot] = null; else c.Version++;
                s.Work += WorkPerFuel;
            }
            s.Work -= WorkPerCycle;
            Put(c, FuelPerCycle);
            return Result.Running;
        }

        // Refining's own pattern: scoped to the output slots only.
        static bool Fits(ItemContainer c, int amount)
        {
            int max = ItemDefs.Get(Output)?.MaxStack ?? 1, room = 0;
            // Each empty output slot counts as a full stack of room, and each low grade stack
            // counts its free space. Slots holding other items count nothing. If MaxStack is
            // unknown, max falls back to 1.
            for (int i = FirstOutput; i < c.Size; i++) room += c[i] == null ? max : c[i].DefId == Output ? max - c[i].Amount : 0;
            return room >= amount;
        }

        static void Put(ItemContainer c, int amount)
        {
            int max = ItemDefs.Get(Output)?.MaxStack ?? 1;
            // The first pass tops up existing low grade stacks and the second fills empty slots.
            // Cycle calls this only after Fits has passed, and any amount that does not fit is not
            // placed.
            for (int i = FirstOutput; i < c.Size && amount > 0; i++)
                if (c[i] != null && c[i].DefId == Output && c[i].Amount < max)
                {
                    int put = Math.Min(amount, max - c[i].Amount);
                    c[i].Amount += put; amount -= put; c.Version++;
                }
            for (int i = FirstOutput; i < c.Size && amount > 0; i++)
                if (c[i] == null)
                {
                    int put = Math.Min(amount, max);
                    c[i] = new Item(Output, put); amount -= put;
                }
        }
    }
}
