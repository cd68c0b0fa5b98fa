using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using LiteNetLib;
using LiteNetLib.Utils;
using DorviTec.Items;
using DorviTec.Map;
using DorviTec.Net;
using DorviTec.Physics;

namespace DorviTec.Server;

public sealed partial class GameServer : INetEventListener
{
    /// <summary>Every open UI is a distance check against the eye, reference <c>LootRange</c>
    /// (4.7m). The container itself is re-checked on every move, the UI does not need to be.</summary>
    private void OnUse(ServerPlayer p, uint id)
    {
        if (!p.InMatch || !p.Standing) return;

        // Mission signs and the vehicle mission board answer before the vehicle actions.
        if ((id & VehicleRef) != 0 && (id & PlayerRef) == 0)
        {
            if (!MissionBoard(p, id & ~VehicleRef)) OnUseVehicle(p, id & ~VehicleRef);
            return;
        }

        // REVIVE: a crawling TEAMMATE instead of a loot entity.
        if ((id & PlayerRef) != 0)
        {
            if (!Players.TryGetValue((ushort)(id & 0xFFFF), out var mate)
                || mate.Move.Mode != MoveMode.Downed || mate.Team != p.Team
                || Vector3.Distance(mate.Move.Pos, p.Move.Pos) >= 2.6f
                || !PlayerMovement.ReachClear(World, p.Eye,
                    mate.Move.Pos + new Vector3(0, 0.4f, 0), 2.6f, 0))
                return;
            p.ReviveTarget = mate.Id;
            return;
        }

        if (!_entities.TryGetValue(id, out var e)) return;
        if (e.Kind == EntKind.Elevator) { UseCar(p, e); return; }
        // A body is reached with its own, wider box; machines reach further than a crate.
        if (e.Kind == EntKind.Container && e.Net.Sub == (byte)LootKind.Corpse
                ? !InReach(p, e.Net.Pos + new Vector3(0, 0.3f, 0), 3.2f, id, 2.2f, 0, 2.7f)
                : !InReach(p, e.Net.Pos + new Vector3(0, 0.3f, 0), 3.2f, id,
                    Items.Refining.IsRefinery(e.Net) || Items.PumpJack.IsPumpJack(e.Net) ? 1.7f
                        : e.Net.World && e.Net.State == 1 && e.Kind == EntKind.Deployable ? 1.5f : 1,
                    e.Kind == EntKind.Deployable ? e.Net.Ref : 0, 1.4f))
        { Notice(p, "Too far away."); return; }

        switch (e.Kind)
        {
            case EntKind.WorldItem:
            {
                var it = e.Items?[0];
                if (it == null) { DestroyEntity(e); return; }
                int taken = p.Inv.Give(it);
                if (taken <= 0) { DestroyEntity(e); return; }
                it.Amount = taken; e.Net.Amount = taken;
                MarkUpdated(e);
                Notice(p, "Inventory full.");
                break;
            }
            case EntKind.Collectible: PickCollectible(p, e); break;
            case EntKind.Gadget: UseGadget(p, e); break;
            case EntKind.Io: UseIo(p, e); break;
            case EntKind.MapDoor: ToggleMapDoor(p, e); break;
            case EntKind.Container:
            {
                // A barrel with no sub has to be broken first.
                if (e.Net.Sub == 0) { Notice(p, "Break the barrel to loot it."); break; }
                // A burning crate opens only once its fire is out.
                if (_crateBurns.TryGetValue(e.Id, out double fire) && fire > Time)
                { Notice(p, $"It is burning: {MathF.Ceiling((float)(fire - Time))} s until you can open it."); break; }
                if (MissionCrateUse(p, e) || ExcavatorUse(p, e) || CrateEventUse(p, e) || DropCrateUse(p, e)) break;
                StartLooting(p, e);
                break;
            }
            case EntKind.Deployable:
            {
                var dep = ItemDefs.Get(e.Net.Def)?.Deploy;
                if (dep?.Kind == DeployKind.Door)
                {
                    if (!DoorMayOpen(p, e)) break;
                    e.Net.State = e.Net.State == 0 ? DoorOpenState(e, p) : (byte)0;
                    EntityColliders.Refresh(e.Net, World, Buildings);
                    MarkUpdated(e);
                    EventAll(new GameEvent { Kind = EvKind.Door, Pos = e.Net.Pos, Flags = e.Net.State }, e.Net.Pos);
                }
                else if (dep?.Opens == true && e.Items != null)
                    StartLooting(p, e);
                break;
            }
        }
    }

    /// <summary>Opens a container for the player and sends its contents.</summary>
    private void StartLooting(ServerPlayer p, SEntity e)
    {
        if (e.Items == null) return;
        if (p.Looting != null && !ReferenceEquals(p.Looting, e)) StopLooting(p);
        p.Looting = e;
        e.Looters.Add(p);
        // A closed loot container shows itself opened.
        if (e.Kind == EntKind.Container && e.Net.State == 0)
        { e.Net.State = 1; MarkUpdated(e); }
        SendContainer(p, e);
    }

    private void SendContainer(ServerPlayer p, SEntity e)
    {
        if (!p.Connected) return;
        _w.Reset();
        _w.Put((byte)Msg.Container);
        _w.Put(e.Id);
        // A world BOX is titled by its definition, a world container by its kind.
        _w.Put(e.Kind == EntKind.Deployable ? (ItemDefs.Get(e.Net.Def)?.Name ?? "Box")
            : string.IsNullOrEmpty(e.Net.Name) ? LootName((LootKind)e.Net.Sub) : e.Net.Name);
        Wire.PutContainer(_w, e.Items!);
        p.Peer.Send(_w, DeliveryMethod.ReliableOrdered);
    }

    private static string LootName(LootKind k) => k switch
    {
        LootKind.Crate => "Crate", LootKind.Military => "Military Crate",
        LootKind.Elite => "Elite Crate", LootKind.Airdrop => "Supply Drop",
        LootKind.Corpse => "Body", _ => "Container"
    };

    private void StopLooting(ServerPlayer p)
    {
        var e = p.Looting;
        if (e == null) return;
        e.Looters.Remove(p);
        p.Looting = null;
        if (p.Connected) { _w.Reset(); _w.Put((byte)Msg.ContainerClosed); p.Peer.Send(_w, DeliveryMethod.ReliableOrdered); }
        // A shop container settles its trade when it is closed.
        if (e.Net.Sub is >= (byte)LootKind.Trade and <= (byte)LootKind.BotInventory
            && e.Kind == EntKind.Container) { TradeClosed(e); return; }
        // An emptied loot container leaves once its last looter is gone; the kept kinds stay.
        if (e.Looters.Count == 0 && e.Kind == EntKind.Container && e.Items!.IsEmpty
            && e.Net.Sub is not (>= (byte)LootKind.Storage and <= (byte)LootKind.BotInventory)
            && _entities.ContainsKey(e.Id)) DestroyEntity(e);
    }

    /// <summary>The container behind a slot address; the open world container is REACH-CHECKED
    /// on every move (again at the eye, a container must not be movable from afar).</summary>
    private ItemContainer? ContainerFor(ServerPlayer p, ContainerId cid)
    {
        if (cid == ContainerId.Loot)
        {
            var e = p.Looting;
            if (e == null || !_entities.ContainsKey(e.Id)) return null;
            if (Vector3.Distance(p.Eye, e.Net.Pos) > 4.7f) { StopLooting(p); return null; }
            return e.Items;
        }
        return p.Inv.Get(cid);
    }

    private void OnInvMove(ServerPlayer p, ContainerId sc, int ss, ContainerId dc, int ds, int amount)
    {
        if (!p.InMatch || !p.Alive && !p.Vanish || p.Move.Mode is MoveMode.Swim or MoveMode.Downed) return;
        var src = ContainerFor(p, sc); var dst = ContainerFor(p, dc);
        if (src == null || dst == null) return;
        // No item may be PUT INTO the items it lives inside.
        var choke = PlayerInventory.BackpackRule(sc, src[ss], dc, dst[ds]);
        if (choke != null) { Notice(p, choke); p.InvSentVersion = -1; return; }
        // The worn ammo pack has its own rule for what may go in and out.
        var burst = AmmoPack.Rule(p.Inv.Wear[8]?.DefId ?? 0, sc, src[ss], dc, dst[ds]);
        if (burst != null) { Notice(p, burst); p.InvSentVersion = -1; return; }
        // Machines refuse what does not belong in them.
        if (PumpJackRefuses(p, sc, ss, dc, ref ds)) return;
        if (TradeRefuses(p, sc, ss, dc, ref ds)) return;
        if (RefineryRefuses(p, sc, ss, dc, ref ds)) return;
        var before = p.Held;
        // Moving the held item voids the reload or use in flight.
        if ((sc == ContainerId.Belt && ss == p.ActiveSlot) || (dc == ContainerId.Belt && ds == p.ActiveSlot))
        { p.ReloadEnd = -1; p.UseEnd = -1; }
        // WORLD -> INVENTORY with no target slot: the stack goes wherever it fits, and an
        // amount of 0 means all of it.
        if (sc == ContainerId.Loot && dc is ContainerId.Main or ContainerId.Belt && ds == 255
            && src[ss] is { } wall && ItemDefs.BackpackSlots(wall.DefId) == 0)
        {
            int wmove = amount <= 0 || amount > wall.Amount ? wall.Amount : amount;
            var wpart = new Item(wall.DefId, wmove, wall.Ammo)
                { Mods = wall.Mods, Contents = wall.Contents, Condition = wall.Condition, AmmoDef = wall.AmmoDef };
            int wstored = wmove - p.Inv.Give(wpart);
            if (wstored <= 0) { Notice(p, "no room"); p.InvSentVersion = -1; return; }
            wall.Amount -= wstored; if (wall.Amount <= 0) src[ss] = null; else src.Version++;
            foreach (var lp in p.Looting!.Looters) SendContainer(lp, p.Looting);
            return;
        }
        // Wearing a piece that clashes with worn pieces takes those off first. The displaced
        // pieces come back on failure, or go to the inventory (or the ground) on success.
        # nullable disable
        var displaced = WearMakeRoom(src, ss, dst, ds, dc, sc);
        if (!PlayerInventory.Move(src, ss, dst, ds, amount, dstIsWear: dc == ContainerId.Wear,
                srcIsWear: sc == ContainerId.Wear, out var refuse))
        {
            if (displaced != null) foreach (var (it, i) in displaced) dst[i] = it;
            if (refuse != null && refuse != "empty slot") Notice(p, refuse);
            p.InvSentVersion = -1; return;
        }
        if (displaced != null)
            foreach (var (it, _) in displaced)
                if (p.Inv.Give(it) > 0)
                { DropItem(it, p.Move.Pos + MathX.FlatForward(p.Yaw) * 0.6f + new Vector3(0, 0.8f, 0));
                  Notice(p, $"No room for the {it.Def?.Name}: dropped."); }
        // Switching the held item costs the draw time.
        if (p.Held != null && !ReferenceEquals(p.Held, before))
            p.NextAttack = Math.Max(p.NextAttack, p.SimTime + 0.35);
        if (sc == ContainerId.Loot || dc == ContainerId.Loot)
        {
            var e = p.Looting!;
            foreach (var lp in e.Looters) SendContainer(lp, e);
        }
        # nullable restore
    }

    /// <summary>The displaced pieces of WearMakeRoom, for the failure path to put back.</summary>
    private static List<(Item Item, int Slot)>? WearMakeRoom(ItemContainer src, int ss,
        ItemContainer dst, int ds, ContainerId dc, ContainerId sc)
    {
        if (dc != ContainerId.Wear || ss < 0 || ss >= src.Size
            || src[ss]?.Def?.Attire is not { } attire) return null;
        int wantSlot = ds == 255 ? (int)attire.Slot : ds;
        if (wantSlot != (int)attire.Slot) return null;
        List<(Item Item, int Slot)>? taken = null;
        for (int guard = 0; guard < 12; guard++)
        {
            var conflict = WearOccupation.Conflict(dst, src[ss]!.Def, wantSlot, sc == ContainerId.Wear ? src[ss] : null);
            if (conflict == null) break;
            int ci = Array.IndexOf(dst.Slots, conflict);
            if (ci < 0 || ItemDefs.BackpackSlots(conflict.DefId) > 0)  // no room in the bag: refuse
            { if (taken != null) foreach (var (it, i) in taken) dst[i] = it; return null; }
            dst[ci] = null;
            (taken ??= new()).Add((conflict, ci));
        }
        return taken;
    }

    private void OnModAttach(ServerPlayer p, ContainerId mc, int ms, ContainerId gc, int gs)
    {
        if (!p.InMatch || !p.Alive || p.Move.Mode is MoveMode.Swim or MoveMode.Downed) return;
        var src = ContainerFor(p, mc); var dst = ContainerFor(p, gc);
        var mod = src?[ms]; var gun = dst?[gs];
        if (mod == null || gun == null) return;
        if (WeaponMods.CantAttach(gun, mod.Def) is { } why)
        { Notice(p, why); p.InvSentVersion = -1; return; }
        if (mod.Amount > 1) { mod.Amount--; src!.Version++; } else src![ms] = null;
        (gun.Mods ??= new()).Add(mod.DefId);
        dst!.Version++;
        // A mod on the weapon in hand moves the marks map: the reload in flight is void.
        if (gc == ContainerId.Belt && gs == p.ActiveSlot) p.ReloadEnd = -1;
        // Rounds above the weapon's magazine size after the change go back to the inventory.
        int cap1 = gun.Weapon?.MagSize ?? 0;
        if (gun.Ammo > cap1)
        { GiveOrDrop(p, new Item(AmmoTypes.Loaded(gun), gun.Ammo - cap1, 0)); gun.Ammo = cap1; }
        if (mc == ContainerId.Loot || gc == ContainerId.Loot)
            foreach (var lp in p.Looting!.Looters) SendContainer(lp, p.Looting);
    }

    private void OnModMove(ServerPlayer p, ContainerId gc, int gs, int index, ContainerId tc, int ts)
    {
        if (!p.InMatch || !p.Alive || p.Move.Mode is MoveMode.Swim or MoveMode.Downed) return;
        var src = ContainerFor(p, gc); var dst = ContainerFor(p, tc);
        var gun = src?[gs];
        var target = dst?[ts];
        if (gun?.Mods == null || index < 0 || index >= gun.Mods.Count || target == null || ReferenceEquals(gun, target)) return;
        ushort moving = gun.Mods[index];
        if (WeaponMods.CantAttach(target, ItemDefs.Get(moving)) is { } why)
        { Notice(p, why); p.InvSentVersion = -1; return; }
        gun.Mods.RemoveAt(index); if (gun.Mods.Count == 0) gun.Mods = null; src!.Version++;
        (target.Mods ??= new()).Add(moving); dst!.Version++;
        // A moved mod on the weapon in hand moves the marks map: the reload in flight is void.
        if ((gc == ContainerId.Belt && gs == p.ActiveSlot) || (tc == ContainerId.Belt && ts == p.ActiveSlot))
            p.ReloadEnd = -1;
        // BOTH weapons pour their surplus rounds back into the inventory.
        foreach (var g in new[] { gun, target })
        {
            int cap = g.Weapon?.MagSize ?? 0;
            if (g.Ammo > cap && g.Def?.Weapon != null)
            { GiveOrDrop(p, new Item(AmmoTypes.Loaded(g), g.Ammo - cap, 0)); g.Ammo = cap; }
        }
        if (gc == ContainerId.Loot || tc == ContainerId.Loot)
            foreach (var lp in p.Looting!.Looters) SendContainer(lp, p.Looting);
    }

    private void OnModDetach(ServerPlayer p, ContainerId gc, int gs, int index)
    {
        if (!p.InMatch || !p.Alive || p.Move.Mode is MoveMode.Swim or MoveMode.Downed) return;
        var cont = ContainerFor(p, gc);
        var gun = cont?[gs];
        if (gun?.Mods == null || index < 0 || index >= gun.Mods.Count) return;
        var mod = new Item(gun.Mods[index], 1, 0);
        gun.Mods.RemoveAt(index); if (gun.Mods.Count == 0) gun.Mods = null;
        cont!.Version++;
        // The reload the weapon was mid-way through is void: the mod map changed under it.
        if (gc == ContainerId.Belt && gs == p.ActiveSlot) p.ReloadEnd = -1;
        int cap = gun.Weapon?.MagSize ?? 0;
        if (gun.Ammo > cap) { GiveOrDrop(p, new Item(AmmoTypes.Loaded(gun), gun.Ammo - cap, 0)); gun.Ammo = cap; }
        if (p.Inv.Give(mod) > 0) DropItem(mod, p.Move.Pos + MathX.FlatForward(p.Yaw) * 0.9f + new Vector3(0, 0.5f, 0));
        if (gc == ContainerId.Loot) foreach (var lp in p.Looting!.Looters) SendContainer(lp, p.Looting);
    }

    /// <summary>Gives the item to the player; what does not fit lands in front of them.</summary>
    private void GiveOrDrop(ServerPlayer p, Item it)
    {
        int left = p.Inv.Give(it);
        if (left <= 0) return;
        it.Amount = left;
        DropItem(it, p.Move.Pos + MathX.FlatForward(p.Yaw) * 0.9f + new Vector3(0, 0.5f, 0));
    }

    /// <summary>The item context actions: eat, unload and split.</summary>
    private void OnItemAction(ServerPlayer p, ContainerId c, int slot, byte action)
    {
        if (!p.InMatch || !p.Alive || p.Move.Mode is MoveMode.Swim or MoveMode.Downed) return;
        var cont = ContainerFor(p, c); var item = cont?[slot];
        if (item == null) return;
        var def = item.Def;
        if (def == null) return;
        switch (action)
        {
            case 1: // EAT: one medical or food item is taken from the stack
                // A cooldown between two eats, so holding the key does not use a whole stack.
                if (def.Cat is ItemCat.Medical or ItemCat.Food && def.Med != null)
                {
                    if (Time < MoveGuardOf(p).NextEat) return;
                    MoveGuardOf(p).NextEat = Time + EatCooldown;
                    if (--item.Amount <= 0) cont[slot] = null; else cont.Version++;
                    ApplyConsumable(p, def);
                }
                break;
            case 2: // UNLOAD: the rounds count back into the pocket
                if (def.Weapon?.MagSize > 0 && item.Ammo > 0)
                {
                    var ammo = AmmoTypes.Loaded(item);
                    if (ammo != 0)
                    {
                        var back = new Item(ammo, item.Ammo, 0);
                        if (p.Inv.Give(back) > 0) DropItem(back, p.Move.Pos + MathX.FlatForward(p.Yaw) * 0.9f + new Vector3(0, 0.5f, 0));
                    }
                    item.Ammo = 0; cont.Version++;
                    if (c == ContainerId.Belt && slot == p.ActiveSlot) p.ReloadEnd = -1;
                }
                break;
            case 3: // SPLIT: half the stack into a free slot of the same container
                if (item.Amount > 1)
                {
                    int half = item.Amount / 2;
                    int free = Array.FindIndex(cont.Slots, x => x == null);
                    var tgt = cont;
                    if (free < 0) { tgt = p.Inv.Main; free = Array.FindIndex(tgt.Slots, x => x == null); }
                    if (free < 0) { Notice(p, "No free slot to split into."); return; }
                    item.Amount -= half; cont.Version++;
                    tgt[free] = new Item(item.DefId, half, 0) { Mods = item.Mods?.ToList(), Condition = item.Condition, AmmoDef = item.AmmoDef };
                }
                break;
        }
        if (c == ContainerId.Loot && p.Looting != null)
            foreach (var lp in p.Looting.Looters) SendContainer(lp, p.Looting);
    }

    /// <summary>Drops a slot, or part of its stack, in front of the player; from a loot
    /// container the item lands around the player instead.</summary>
    private void OnDrop(ServerPlayer p, ContainerId c, int slot, int amount)
    {
        if (!p.InMatch || !p.Alive || p.Move.Mode is MoveMode.Swim or MoveMode.Downed) return;
        var cont = ContainerFor(p, c); if (cont == null) return;
        // Only loot containers drop from the world slot, and not the kept kinds.
        if (c == ContainerId.Loot && (p.Looting == null || p.Looting.Kind != EntKind.Container
            || p.Looting.Net.Sub is >= (byte)LootKind.Storage and <= (byte)LootKind.BotInventory)) return;
        if (slot < 0 || slot >= cont.Size) return;
        var item = cont[slot]; if (item == null) return;
        if (amount <= 0 || amount >= item.Amount) cont[slot] = null;
        else { item.Amount -= amount; cont.Version++;
               item = new Item(item.DefId, amount, 0) { Mods = item.Mods?.ToList(), Condition = item.Condition, AmmoDef = item.AmmoDef }; }
        if (c == ContainerId.Belt && slot == p.ActiveSlot) { p.ReloadEnd = -1; p.UseEnd = -1; } // a mid-reload MUST NOT complete into the next stack
        if (c == ContainerId.Loot)
        {
            // Out of the loot container: spread around the player by slot.
            float dir = slot * 2.399f % 6.2831855f;
            DropItem(item, p.Move.Pos + new Vector3(MathF.Cos(dir), 0, MathF.Sin(dir)) * 0.7f
                           + new Vector3(0, 0.5f, 0));
            foreach (var lp in p.Looting!.Looters) SendContainer(lp, p.Looting);
            return;
        }
        DropItem(item, p.Move.Pos + MathX.FlatForward(p.Yaw) * 0.9f + new Vector3(0, 0.5f, 0));
    }

    /// <summary>An io node's state in one int: a fuel cell's fill percent, any other node's
    /// level with its timer in the bits above.</summary>
    private static int IoInfo(IoNode n) => n.Kind == IoKind.Wheel
        ? Math.Clamp((int)(n.Turn * 100), 0, 100)
        : n.Level | (Math.Clamp((int)MathF.Round(n.Timer), 0, 9999) << 8);
}
