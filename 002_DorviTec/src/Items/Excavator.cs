using System;
using System.Numerics;

namespace DorviTec.Items
{
    /// <summary>
    /// The Excavator's arm.
    ///
    /// It runs on diesel in its own engine and digs metal onto its output pile.
    /// </summary>
    public static class Excavator
    {
        public const string MonumentFile = "excavator_1.prefab";

        public const string EngineName = "Excavator Engine";
        public const string ControlsName = "Excavator Controls";
        public const string PileName = "Excavator Output Pile";

        public const int EngineSlots = 6;
        public const int PileSlots = 18;

        /// <summary>Seconds between bites of the bucket.</summary>
        public const float CycleSeconds = 2f;

        /// <summary>Seconds of digging one diesel buys.</summary>
        public const float SecondsPerDiesel = 90f;

        /// <summary>Metal each bite puts on the pile.</summary>
        public const int OutputPerCycle = 6;

        public const string OutputItem = "metal.refined";

        /// <summary>Metal one diesel digs.</summary>
        public static int OutputPerDiesel => (int)(SecondsPerDiesel / CycleSeconds * OutputPerCycle);

        public static readonly Vector3 EngineLocal = new Vector3(45.75f, 2.12f, 37.89f);
        public static readonly Vector3 ControlsLocal = new Vector3(45.75f, 17.63f, 43.44f);
        public static readonly Vector3 PileLocal = new Vector3(62.538f, 2.152f, -46.237f);
        /// <summary>The slewing ring.</summary>
        public static readonly Vector3 PivotLocal = new Vector3(46.49f, 18.01f, 38.13f);

        public enum Result : byte { Running, OutOfFuel, OutputFull }

        public static int DieselFor(int output)
        {
            // Rounds up, so 271 metal needs 2 diesel, and 0 metal needs 0.
            return (int)MathF.Ceiling((float)output / OutputPerDiesel);
        }

        private static ushort _out;
        public static ushort Output
        {
            // Looked up once and cached. 0 also means the def is missing, so in that case it is
            // looked up again on every read.
            get { if (_out == 0) { ItemDef d = ItemDefs.Get(OutputItem); _out = d == null ? (ushort)0 : d.Id; } return _out; }
        }

        /// <summary>The fuel - the same diesel the pump jack uses.</summary>
        public static ushort Diesel { get { return PumpJack.Diesel; } }

        /// <summary>
        /// What one excavator has burnt and dug so far.
        /// </summary>
        public sealed class State
        {
            public float Work;      // seconds of digging left on the diesel already burnt
            public int Burnt;       // diesel burnt
            public int Mined;       // metal dug
            public int Fuelled;     // diesel put aboard
            public bool EngineOn;
            public bool Mining;
        }

        /// <summary>
        /// One cycle. Returns why it could not, if it could not.
        ///
        /// A new diesel is only taken from the engine once the last one is spent.
        /// </summary>
        public static Result Cycle(ItemContainer engine, ItemContainer pile, State s)
        {
            // Room is checked before any fuel is taken, so a full pile never burns diesel.
            if (!Fits(pile, OutputPerCycle)) return Result.OutputFull;

            // A new diesel is taken only when the banked seconds cannot cover one bite. 90 seconds
            // covers exactly 45 bites, with nothing left over.
            if (s.Work < CycleSeconds)
            {
                Item fuel = engine[0];
                if (fuel == null || fuel.DefId != Diesel || fuel.Amount <= 0) return Result.OutOfFuel;
                // Clearing the slot through the indexer bumps Version itself. A partly used stack
                // is changed in place, so it needs a bump by hand.
                if (--fuel.Amount <= 0) engine[0] = null; else engine.Version++;
                s.Work += SecondsPerDiesel;
                s.Burnt++;
            }
            s.Work -= CycleSeconds;

            Put(pile, OutputPerCycle);
            s.Mined += OutputPerCycle;
            return Result.Running;
        }

        private static bool Fits(ItemContainer c, int amount)
        {
            // If the output def is missing, each slot counts for 1.
            int max = ItemDefs.Get(Output)?.MaxStack ?? 1;
            int free = 0;
            // Slot 0 of the pile is never counted. Put skips it as well, so the two agree.
            for (int i = 1; i < c.Size; i++)
                free += c[i] == null ? max : (c[i].DefId == Output ? max - c[i].Amount : 0);
            return free >= amount;
        }

        private static void Put(ItemContainer c, int amount)
        {
            int max = ItemDefs.Get(Output)?.MaxStack ?? 1;
            for (int i = 1; i < c.Size && amount > 0; i++)
                if (c[i] != null && c[i].DefId == Output && c[i].Amount < max)
                {
                    int n = Math.Min(amount, max - c[i].Amount);
                    c[i].Amount += n;
                    amount -= n;
                    // Topped-up stacks are changed in place, so Version has to be bumped here. The
                    // new items below go through the indexer, which bumps it.
                    c.Version++;
                }
            // Partial stacks are filled before empty slots, the same room Fits counted, so an
            // amount that Fits accepted is always placed.
            for (int i = 1; i < c.Size && amount > 0; i++)
                if (c[i] == null)
                {
                    int n = Math.Min(amount, max);
                    c[i] = new Item(Output, n);
                    amount -= n;
                }
        }

        public static bool IsPart(Net.NetEntity e)
        {
            // Covers any pump-jack entity whose name starts with "Excavator ", including parts
            // with no constant here.
            return PumpJack.IsPumpJack(e) && e.Name != null && e.Name.StartsWith("Excavator ", StringComparison.Ordinal);
        }
        public static bool IsEngine(Net.NetEntity e)   { return PumpJack.IsPumpJack(e) && e.Name == EngineName; }
        public static bool IsControls(Net.NetEntity e) { return PumpJack.IsPumpJack(e) && e.Name == ControlsName; }
        public static bool IsPile(Net.NetEntity e)     { return PumpJack.IsPumpJack(e) && e.Name == PileName; }

        /// <summary>What the engine's button reads; null anywhere else.</summary>
        public static string ButtonText(Net.NetEntity e)
        {
            if (IsEngine(e))   return e.State == 3 ? "Stop the engine" : "Start the engine";
            return null;
        }

        public static string Note(Net.NetEntity e)
        {
            if (IsEngine(e))
                return "1st slot: diesel fuel. Start the engine here, then start the "
                    + $"digging at the controls up by the arm.\nA diesel digs for "
                    + $"{SecondsPerDiesel:F0} seconds: {OutputPerDiesel} High Quality Metal, "
                    + $"at the output pile.";
            if (IsPile(e)) return "What the excavator digs comes out here.";
            // Other parts get an empty string, while ButtonText gives null.
            return "";
        }

        public static bool HasFuel(ItemContainer engine, Excavator.State s)
        {
            // True while enough seconds are banked, even with an empty hatch. It checks only the
            // kind of item in slot 0, not its amount.
            return s.Work >= CycleSeconds || engine[0]?.DefId == Diesel;
        }

        /// <summary>Diesel left in the engine.</summary>
        public static int InHatch(ItemContainer engine)
        {
            Item f = engine[0];
            return f == null || f.DefId != Diesel ? 0 : f.Amount;
        }
    }
}
