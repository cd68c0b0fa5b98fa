using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;

namespace DorviTec.Items
{
    /// <summary>
    /// An item instance - a definition, and what that particular one holds and
    /// how worn it is.
    /// </summary>
    public sealed class Item
    {
        /// <summary>
        /// Increment happens before use, so the first Uid handed out is 2. The parameterless
        /// constructor leaves Uid at 0.
        /// </summary>
        private static uint _nextUid = 1;
        public uint Uid;

        public ushort DefId;
        public ItemDef Def => ItemDefs.Get(DefId);

        public int Amount = 1;
        /// <summary>
        /// 0..1 - how much of its life is left. At 0 it is worn out.
        /// </summary>
        public float Condition = 1;

        /// <summary>Rounds left in the magazine/chamber - server-tracked for weapons.</summary>
        public int Ammo;
        /// <summary>0 while it holds the kind of round its gun fires, otherwise the item it holds.</summary>
        public ushort AmmoDef;
        /// <summary>
        /// Attachments fitted to a WEAPON. Ignored for anything else.
        ///
        /// Null when the gun has nothing on it, which is nearly always.
        /// </summary>
        public List<ushort> Mods;

        /// <summary>
        /// What is inside this one, for items that hold others.
        /// Null almost always; most items are not containers.
        /// </summary>
        public ItemContainer Contents;

        /// <summary>
        /// The gun as it stands now, resolved through its mods on every read.
        /// </summary>
        public WeaponDef Weapon => WeaponMods.Effective(this);

        public Item() { }
        /// <summary>
        /// Interlocked keeps Uids unique when items are made on several threads.
        /// </summary>
        public Item(ushort def, int amount = 1, int ammo = 0) { Uid = Interlocked.Increment(ref _nextUid); DefId = def; Amount = amount; Ammo = ammo; }

        public Item Clone()
        {
            var i = new Item(DefId, Amount, Ammo);
            // Mods gets its own list, so fitting a mod to the clone leaves the original alone.
            // Contents is deliberately shared.
            i.Mods = Mods?.ToList();
            i.Contents = Contents;      // a pile is one thing however many hands hold it
            i.Condition = Condition;
            i.AmmoDef = AmmoDef;
            return i;
        }

        public override string ToString() => $"{Def?.Name ?? DefId.ToString()} x{Amount}";
    }

    /// <summary>
    /// A fixed bag of slots holding items - player main/belt, or a box,
    /// or a monument crate.
    /// </summary>
    public sealed class ItemContainer
    {
        public readonly Item[] Slots;
        /// <summary>Bumped whenever anything in here changes - the client compares it to see what moved.</summary>
        public int Version;

        public ItemContainer(int size) { Slots = new Item[size]; }

        public int Size => Slots.Length;
        /// <summary>
        /// Reading out of range gives null, but writing out of range throws. Every write bumps
        /// Version.
        /// </summary>
        public Item this[int i] { get => (i < 0 || i >= Slots.Length) ? null : Slots[i]; set { Slots[i] = value; Version++; } }

        /// <summary>Whether every slot is empty.</summary>
        public bool IsEmpty => Slots.All(s => s == null);

        public IEnumerable<Item> Items => Slots.Where(s => s != null);

        /// <summary>Total amount of one kind held here.</summary>
        public int Count(ushort def) => Slots.Where(s => s != null && s.DefId == def).Sum(s => s.Amount);

        /// <summary>Adds as much as fits, returns the amount that did NOT fit.</summary>
        public int Add(Item it, Func<int, bool> slotAllowed = null)
        {
            // An unknown def adds nothing and returns the whole amount.
            var def = it.Def; if (def == null) return it.Amount;
            int rem = it.Amount;
            if (def.Stackable)
            {
                // top up existing partial stacks first
                for (int i = 0; i < Slots.Length && rem > 0; i++)
                {
                    var s = Slots[i];
                    if (s != null && s.DefId == it.DefId && s.Amount < def.MaxStack)
                    { int a = Math.Min(rem, def.MaxStack - s.Amount); s.Amount += a; rem -= a; Version++; }
                }
            }
            for (int i = 0; i < Slots.Length && rem > 0; i++)
            {
                if (Slots[i] != null) continue;
                if (slotAllowed != null && !slotAllowed(i)) continue;
                int a = Math.Min(rem, def.MaxStack);
                // New stacks share the Mods list and Contents with the item passed in.
                // Non-stackables have MaxStack 1, so 3 of them take 3 slots.
                Slots[i] = new Item(it.DefId, a, it.Ammo) { Mods = it.Mods, Contents = it.Contents, Condition = it.Condition, AmmoDef = it.AmmoDef };
                rem -= a; Version++;
                // Zeroes Ammo on the caller's item, so it changes after the first stack.
                if (rem > 0) it.Ammo = 0; // ammo stays on the first stack only
            }
            return rem;
        }

        /// <summary>Removes up to amount, returns how much was removed.</summary>
        public int Take(ushort def, int amount)
        {
            int got = 0;
            // Takes from the last slot backwards. If there is not enough, it returns what it found
            // instead of failing.
            for (int i = Slots.Length - 1; i >= 0 && got < amount; i--)
            {
                var s = Slots[i];
                if (s == null || s.DefId != def) continue;
                int a = Math.Min(amount - got, s.Amount);
                s.Amount -= a; got += a;
                if (s.Amount <= 0) Slots[i] = null;
                Version++;
            }
            return got;
        }

        public void Clear() { Array.Clear(Slots, 0, Slots.Length); Version++; }
    }

    /// <summary>
    /// A player's inventory: main (6x4), belt (6), wear (9).
    /// The server is authoritative - the client never edits this directly, it
    /// sends move requests and applies whatever comes back.
    /// </summary>
    public sealed class PlayerInventory
    {
        public readonly ItemContainer Main = new(24);
        public readonly ItemContainer Belt = new(6);
        public readonly ItemContainer Wear = new(9);
        /// <summary>
        /// The backpack you are wearing - its own bag, kept as the pack item's
        /// contents and sized by the pack. An empty bag when there is none.
        /// </summary>
        public ItemContainer Pack
        {
            get
            {
                // Wear slot 8 is the backpack slot.
                Item pack = Wear[8];
                int n = pack == null ? 0 : ItemDefs.BackpackSlots(pack.DefId);
                if (n <= 0) return NoPack;
                // The bag is made on first read and kept on the pack item, so it moves with the
                // pack.
                return pack.Contents ??= new ItemContainer(n);
            }
        }
        /// <summary>
        /// A shared zero-slot bag. Adding to it returns the whole amount, and taking from it
        /// returns 0.
        /// </summary>
        private static readonly ItemContainer NoPack = new(0);

        /// <summary>
        /// Changes whenever any of the containers does.
        /// </summary>
        public int Version => Main.Version + Belt.Version * 7 + Wear.Version * 131 + Pack.Version * 1031;

        public ItemContainer Get(ContainerId c) => c switch { ContainerId.Main => Main, ContainerId.Belt => Belt, ContainerId.Wear => Wear, ContainerId.Pack => Pack, _ => null };

        /// <summary>
        /// Worn items are not counted.
        /// </summary>
        public int Count(ushort def) => Main.Count(def) + Belt.Count(def) + Pack.Count(def);

        public int Take(ushort def, int amount)
        {
            int got = Main.Take(def, amount);
            if (got < amount) got += Belt.Take(def, amount - got);
            if (got < amount) got += Pack.Take(def, amount - got);
            return got;
        }

        /// <summary>
        /// Whether the worn pack will take this - an ammo pack only takes what
        /// it is made for.
        /// </summary>
        public bool PackTakes(ItemDef d)
        {
            // Only a pack with id 712 is picky. Any other pack, or no pack, takes anything, and
            // with no pack Pack has no slots anyway.
            return Wear[8]?.DefId != 712 || AmmoPack.Holds(d);
        }

        /// <summary>
        /// Where a pickup goes - weapons, tools, medicine, deployables, explosives
        /// and food to the belt first, everything else to the pocket first, and
        /// the pack only when neither has room. Returns what did not fit.
        /// </summary>
        public int Give(Item it)
        {
            var d = it.Def; if (d == null) return it.Amount;
            // Only the empty-slot search prefers the belt. Topping up always goes belt, then main,
            // then pack.
            bool preferBelt = d.Cat == ItemCat.Weapon || d.Cat == ItemCat.Medical || d.Cat == ItemCat.Tool || d.Cat == ItemCat.Deployable || d.Cat == ItemCat.Explosive || d.Cat == ItemCat.Food;
            if (d.Stackable)
            {
                // Top up a partial stack ANYWHERE before touching an empty
                // slot - belt, then main, then pack.
                var topOrder = PackTakes(d)
                    ? new[] { Belt, Main, Pack }
                    : new[] { Belt, Main };
                foreach (var c in topOrder)
                    for (int i = 0; i < c.Size && it.Amount > 0; i++)
                    {
                        var s = c[i];
                        if (s != null && s.DefId == d.Id && s.Amount < d.MaxStack)
                        { int a = Math.Min(it.Amount, d.MaxStack - s.Amount); s.Amount += a; it.Amount -= a; c.Version++; }
                    }
            }
            // Everything fit into existing stacks.
            if (it.Amount <= 0) return 0;
            ItemContainer preferred = preferBelt ? Belt : Main, other = preferBelt ? Main : Belt;
            int rem = preferred.Add(it);
            // Amount is reset to the remainder first, because Add reads it.Amount.
            if (rem > 0) { it.Amount = rem; rem = other.Add(it); }
            // Pack only when nothing fits anywhere else, and never a pack in a pack.
            if (rem > 0 && Pack.Size > 0 && ItemDefs.BackpackSlots(it.DefId) == 0
                && PackTakes(d))
            { it.Amount = rem; rem = Pack.Add(it); }
            return rem;
        }

        public IEnumerable<Item> AllItems() => Main.Items.Concat(Belt.Items).Concat(Wear.Items).Concat(Pack.Items);

        public void Clear()
        {
            // The pack's bag lives on the item in Wear[8], so Wear.Clear drops it along with the
            // pack.
            Main.Clear();
            Belt.Clear();
            Wear.Clear();
        }

        /// <summary>
        /// What the worn attire adds up to against each damage type - for one
        /// body area, or over the whole body when no area is given.
        /// </summary>
        public float[] ProtectionFor(HitArea? area)
        {
            // One entry per damage-type index; Prot tables longer than this are cut off.
            float[] prot = new float[28];
            foreach (Item it in Wear.Items)
            {
                AttireDef a = it.Def?.Attire;
                if (a == null) continue;
                // Area -1 covers every area. With no area given, every piece counts.
                if (area.HasValue && a.Area != -1 && (a.Area & (byte)area.Value) == 0) continue;
                if (a.Prot != null)
                {
                    for (int i = 0; i < prot.Length && i < a.Prot.Length; i++)
                        prot[i] += a.Prot[i];
                }
                else
                {
                    // With no area given, the chest band stands for the whole body.
                    int band = area switch
                    {
                        null => 1,
                        HitArea.Head => 0,
                        HitArea.Chest => 1,
                        HitArea.Stomach or HitArea.Arm or HitArea.Hand => 2,
                        _ => 3
                    };
                    // Protection reads index 9 for projectiles, 10 for melee and 16 for
                    // explosions, so these must stay in step with it.
                    prot[9] += a.Projectile[band];
                    prot[21] += a.Projectile[band];
                    prot[10] += a.Melee[band];
                    prot[11] += a.Melee[band];
                    prot[15] += a.Melee[band];
                    prot[16] += a.Explosion;
                }
            }
            return prot;
        }

        /// <summary>Protection against one kind of hit, clamped to -1..1.</summary>
        public float Protection(HitArea area, bool melee, bool explosion)
        {
            // Explosions are always measured over the whole body.
            float[] prot = ProtectionFor(explosion ? (HitArea?)null : area);
            return MathX.Clamp(explosion ? prot[16] : melee ? prot[10] : prot[9], -1f, 1f);
        }

        /// <summary>
        /// Why these two slots cannot swap, or null if they can - a backpack
        /// inside another backpack.
        /// </summary>
        public static string BackpackRule(ContainerId sc, Item moving, ContainerId dc, Item target)
        {
            if (moving != null && ItemDefs.BackpackSlots(moving.DefId) > 0 && dc == ContainerId.Pack)
                return "A backpack doesn't fit in a backpack.";
            // Blocks a swap that would send a backpack back into the pack. A matching stackable
            // target is exempt, since that move is a top-up, not a swap.
            if (target != null && sc == ContainerId.Pack && ItemDefs.BackpackSlots(target.DefId) > 0
                && (moving == null || target.DefId != moving.DefId || !moving.Def.Stackable))
                return "A backpack doesn't fit in a backpack.";
            return null;
        }

        public static bool Move(ItemContainer src, int srcSlot, ItemContainer dst, int dstSlot, int amount, bool dstIsWear, bool srcIsWear, out string error)
        {
            // `dstSlot` 0xFF = any slot.
            error = null;
            if (src == null || dst == null) { error = "no container"; return false; }
            if (srcSlot < 0 || srcSlot >= src.Size) { error = "bad slot"; return false; }
            var moving = src[srcSlot];
            if (moving == null) { error = "empty slot"; return false; }
            // Zero, negative or too-large amounts all mean the whole stack.
            if (amount <= 0 || amount > moving.Amount) amount = moving.Amount;

            if (dstSlot == 255)
            {
                // Into the item's own wear slot, if it has one.
                if (dstIsWear)
                {
                    dstSlot = moving.Def?.Attire == null ? -1 : (byte)moving.Def.Attire.Slot;
                    if (dstSlot < 0) { error = "not wearable"; return false; }
                    // fall through to the wear case below
                }
                else
                {
                    // The copy shares Mods and Contents with the source. Add may place only part
                    // of it, and the rest stays behind in the source slot.
                    var clone = new Item(moving.DefId, amount, moving.Ammo) { Mods = moving.Mods, Contents = moving.Contents, Condition = moving.Condition, AmmoDef = moving.AmmoDef };
                    int left = dst.Add(clone);
                    int taken = amount - left;
                    // Fails only when nothing at all moved; a partial move succeeds.
                    if (taken <= 0) { error = "no room"; return false; }
                    moving.Amount -= taken;
                    if (moving.Amount <= 0) src[srcSlot] = null; else src.Version++;
                    return true;
                }
            }

            if (dstSlot < 0 || dstSlot >= dst.Size) { error = "bad slot"; return false; }
            // Dropping onto itself succeeds with no change.
            if (src == dst && srcSlot == dstSlot) return true;
            // A wear slot takes only attire made for that slot.
            if (dstIsWear && (moving.Def?.Attire == null || (byte)moving.Def.Attire.Slot != dstSlot))
            { error = "can't wear there"; return false; }

            // Some attire cannot be worn together.
            Item dstItem = dst[dstSlot];
            if (dstIsWear)
            {
                // When moving within wear, the item being moved is passed in so it does not clash
                // with itself.
                Item bad = WearOccupation.Conflict(dst, moving.Def, dstSlot, src == dst ? moving : null);
                if (bad != null) { error = "Can't wear " + moving.Def.Name + " with " + bad.Def?.Name; return false; }
            }

            if (dstItem == null)
            {
                // Whole stack, or peel some off (right-drag).
                if (amount == moving.Amount) { src[srcSlot] = null; dst[dstSlot] = moving; }
                else { moving.Amount -= amount; src.Version++; dst[dstSlot] = new Item(moving.DefId, amount) { Mods = moving.Mods?.ToList(), Condition = moving.Condition, AmmoDef = moving.AmmoDef }; }
                return true;
            }
            // Same kind: top up the stack.
            if (dstItem.DefId == moving.DefId && moving.Def.Stackable)
            {
                int a = Math.Min(amount, moving.Def.MaxStack - dstItem.Amount);
                // A full target stack fails and changes nothing.
                if (a <= 0) { error = "stack full"; return false; }
                dstItem.Amount += a; moving.Amount -= a;
                dst.Version++;
                if (moving.Amount <= 0) src[srcSlot] = null; else src.Version++;
                return true;
            }
            // A part-stack cannot swap with a different item.
            if (amount != moving.Amount) { error = "can't split onto another item"; return false; }
            // Swap - but a displaced item that cannot be worn in the slot the
            // moving one came from goes to the first free slot instead.
            if (srcIsWear && (dstItem.Def?.Attire == null || (byte)dstItem.Def.Attire.Slot != srcSlot))
            {
                // The displaced item goes to the first empty slot of the target container, which
                // must be a different container.
                int free = Array.FindIndex(dst.Slots, s => s == null);
                if (src == dst || free < 0) { error = "can't swap into wear slot"; return false; }
                src[srcSlot] = null; dst[free] = dstItem; dst[dstSlot] = moving;
                return true;
            }
            src[srcSlot] = dstItem; dst[dstSlot] = moving;
            return true;
        }
    }
}
