/*
 * Covers several world interactions for the game server. Melee swings cost stamina. Felled trees
 * are broadcast to clients, and forest trees are also recorded in _felledPop so they can be
 * replayed to joiners and reset on map load. Spiked barricades hurt players who walk into or hit
 * them. The file also holds the `fix` admin command, the collapse of unsupported deployables, and
 * monument gadgets. Elevator movement is a two-step handshake: CallElevator sets a pending order
 * on a CarRun in _cars, and TickGadgets later commits it into the car entity's State/Sub/Amount
 * fields and detects arrival. SpawnGadgets fills _cars and _elevatorDoors, and station sessions
 * live on player fields that StationKeep checks every tick.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Sockets;
using System.Numerics;
using LiteNetLib;
using LiteNetLib.Utils;
using DorviTec.Combat;
using DorviTec.Items;
using DorviTec.Map;
using DorviTec.Net;
using DorviTec.Physics;

namespace DorviTec.Server;

public sealed partial class GameServer : INetEventListener
{
    /// <summary>
    /// A dead player with a stored _deathWear entry reports that list; anyone else reports the
    /// first eight worn item def ids, in wear order.
    /// </summary>
    ushort[] RosterWear(ServerPlayer p) => p.Move.Mode == MoveMode.Dead && _deathWear.TryGetValue(p.Id, out var w) ? w : p.Inv.Wear.Items.Select(i => i.DefId).Take(8).ToArray();

    /// <summary>
    /// Dead players stay visible for three seconds after death, while training dummies are hidden
    /// as soon as they die.
    /// </summary>
    bool HiddenDead(ServerPlayer p) => p.Move.Mode == MoveMode.Dead && (Time - p.DeathTime > 3 || IsTrainDummy(p));

    // A swing costs stamina; swinging while too tired leaves the player winded and slows the swing
    float SwingStamina(ServerPlayer p, ushort defId, WeaponDef w)
    {
        float cost = MeleeStamina.Cost(w, defId);
        // Zero-cost weapons and NPCs never pay stamina and swing at the normal factor of 1.
        if (cost <= 0 || p.Npc) return 1;
        // Tiredness is judged before the cost is taken: with stamina 10 and cost 15 the swing is
        // too tired, stamina drops to 0 (not -5), and 1.8 is returned.
        bool tooTired = p.Move.Stamina < cost;
        p.Move.Stamina = MathF.Max(0, p.Move.Stamina - cost);
        p.Move.StaminaIdle = 0;
        if (!tooTired) return 1;
        p.Move.Winded = true;
        // The returned factor is 1 for a normal swing and 1.8 for a winded one.
        return 1.8f;
    }

    // A tree falls away from whoever felled it, flat along the ground
    static Vector3 FallDir(Vector3 tree, ServerPlayer? by)
    {
        // The horizontal direction runs from the feller to the trunk, so the tree falls away from
        // them; with no feller it defaults to +X.
        Vector3 d = by != null ? tree - by.Move.Pos : new Vector3(1, 0, 0);
        d.Y = 0;
        // When the feller stands within about 1 cm of the trunk the difference is too short to
        // normalise, so their facing is used instead.
        return d.LengthSquared() > 1e-4f ? Vector3.Normalize(d) : MathX.FlatForward(by?.Yaw ?? 0);
    }

    /// <summary>
    /// Entity trees send Flags 0 with the entity id as Seed, limited by the tree's position and
    /// Cfg.StreamRadius + 50; forest trees instead pass a default position and 0.
    /// </summary>
    void FellTreeEntity(SEntity node, ServerPlayer by) => EventAll(new GameEvent
    {
        Kind = EvKind.TreeFell, Pos = node.Net.Pos,
        Dir = FallDir(node.Net.Pos, by), Flags = 0, Seed = node.Id
    }, node.Net.Pos, Cfg.StreamRadius + 50f);

    // A forest tree is server data, not an entity: remove its colliders and tell every client
    void FellPopTree(int i, ServerPlayer? by)
    {
        // _popTrees is indexed by i; the rotation value is what ColliderWorld.TreeRadius turns
        // into the height sent to clients.
        var (pos, rotation) = _popTrees[i];
        Vector3 dir = FallDir(pos, by);
        float height = ColliderWorld.TreeRadius(rotation);
        // RemoveTreeAt returns how many colliders it removed, a count used only in the log line.
        int toolt = World.RemoveTreeAt(pos, height);
        // The record lets SendFelledTrees replay this fall to players who join later.
        _felledPop.Add((pos, dir, height));
        // Flags 1 marks a live forest-tree fall, as opposed to the Flags 2 replay and the Flags 3
        // reset.
        EventAll(new GameEvent { Kind = EvKind.TreeFell, Pos = pos, Dir = dir, Value = height, Flags = 1 }, default, 0);
        Log.Info($"{by?.Name} felled a forest tree at {pos.X:F0},{pos.Z:F0} ({toolt} colliders removed)");
    }

    // A joining player gets every forest tree felled so far
    void SendFelledTrees(ServerPlayer p)
    {
        // Each recorded fall is sent only to the joining player, with Flags 2 marking it as a
        // replay rather than a fresh fall.
        foreach (var (pos, dir, height) in _felledPop)
            Event(p, new GameEvent { Kind = EvKind.TreeFell, Pos = pos, Dir = dir, Value = height, Flags = 2 });
    }

    // Map load: every forest tree is standing again
    void ResetFelledTrees()
    {
        // The Flags 3 reset is broadcast only when at least one forest tree was felled, and it
        // carries no position.
        if (_felledPop.Count > 0)
            EventAll(new GameEvent { Kind = EvKind.TreeFell, Flags = 3 }, default, 0);
        _felledPop.Clear();
        // _popTreeWood is the same cache the treewood admin command clears, so it is emptied along
        // with the felled list.
        _popTreeWood.Clear();
    }

    // Barricades with spikes: wood, metal and wood with wire
    static bool Spiked(ItemDef? d) => d is { Deploy.Kind: DeployKind.Barricade } &&
        d.Short is "barricade.wood" or "barricade.metal" or "barricade.woodwire";

    // Walking into a spiked barricade hurts and starts bleeding, at most once every half second
    void CheckBarricades(ServerPlayer p)
    {
        // Only living players who are walking or downed can be hurt by barricade contact.
        if (!p.Alive || (p.Move.Mode != MoveMode.Walk && p.Move.Mode != MoveMode.Downed)) return;
        // Each player has their own cooldown, and a missing entry reads as 0, so the first contact
        // always passes.
        if (Time < _barricadeNext.GetValueOrDefault(p.Id)) return;
        foreach (var n in EntitiesNear(p.Move.Pos, 2.5f))
        {
            if (n.Kind != EntKind.Deployable) continue;
            var d = ItemDefs.Get(n.Net.Def);
            if (!Spiked(d)) continue;
            // the barricade's box, resting on its anchor
            Vector3 half = d!.Deploy!.Half;
            // The box is centred half its height above the anchor, so its bottom rests on the
            // anchor point.
            var b = Box.Make(n.Net.Pos + new Vector3(0, half.Y, 0), half, n.Net.Yaw, 0, ColLayer.Deployable);
            // A vertical overlap test using a 1.8 m tall player: skip if the feet are more than
            // 0.1 above the box top or the head is below its bottom.
            if (p.Move.Pos.Y > b.Top + 0.1f || p.Move.Pos.Y + 1.8f < b.Bottom) continue;
            // A horizontal test treats the player as a 0.47 m circle against the rotated box.
            if (!ColliderWorld.CircleOverlapsBox(ref b, p.Move.Pos.X, p.Move.Pos.Z, 0.47f)) continue;
            bool metal = d.Short == "barricade.metal";
            // The push is horizontal; the tiny Y keeps the vector non-zero so Normalize still
            // works when the player stands exactly on the anchor, in which case it becomes
            // straight up.
            var outward = p.Move.Pos - n.Net.Pos; outward.Y = 0.001f;
            // The barricade's owner is credited with the damage only when they are on a different
            // team from the victim.
            var owner = Players.GetValueOrDefault(n.Owner);
            ApplyDamage(p, DamageModel.Player(DamageModel.OneType(15, 5f), HitArea.Arm, null, p.Inv, 1f),
                owner != null && owner.Team != p.Team ? owner : null,
                n.Net.Def, DamageType.Trap, false, Vector3.Normalize(outward));
            // Bleeding starts only if the player survived and is not downed. Each hit adds 0.15 to
            // the rate, capped at 3, so 2.9 becomes 3.
            if (p.Alive && p.Move.Mode is not MoveMode.Downed) { p.Bleeding = true; p.BleedRate = MathF.Min(3f, p.BleedRate + 0.15f); }
            // Flags is 0 for metal barricades and 2 for the wooden kinds.
            Event(p, new GameEvent { Kind = EvKind.Nail, A = p.Id, Pos = p.Move.Pos, Flags = (byte)(metal ? 0 : 2) });
            // One hit per check: the cooldown is set and the loop ends at the first barricade
            // touched.
            _barricadeNext[p.Id] = Time + 0.5;
            return;
        }
    }

    // Hitting a spiked barricade hurts the attacker back
    void ReflectBarricade(ServerPlayer p, SEntity e)
    {
        if (!Spiked(ItemDefs.Get(e.Net.Def))) return;
        // Reflected damage is 5 scaled randomly between 3.75 and 6.25, credits no attacker, and
        // pushes straight up.
        ApplyDamage(p, 5f * _rng.Range(0.75f, 1.25f), null, e.Net.Def, DamageType.Trap, false, Vector3.UnitY);
        Event(p, new GameEvent { Kind = EvKind.Nail, A = p.Id, Pos = p.Move.Pos, Flags = 2 });
    }

    // `fix` admin command: repair and test actions
    void AdminFix(string[] a, Action<string> reply)
    {
        // a[1] picks the action and a[2] usually names the target player; treewood reads a[2] as a
        // number instead.
        var t = a.Length > 2 ? Find(a[2]) : null;
        switch (a.Length > 1 ? a[1] : "")
        {
            case "break":
                {
                    // Only belt slots 0 to 5 count as held; any other ActiveSlot leaves nothing to
                    // break.
                    var held = t is { ActiveSlot: >= 0 and < 6 } ? t.Inv.Belt[t.ActiveSlot] : null;
                    if (held == null) { reply("fix break <id>: nothing held"); return; }
                    held.Condition = 0;
                    // Bumping Version marks the belt as changed after the condition edit.
                    t!.Inv.Belt.Version++;
                    reply($"{held.Def?.Name} broken");
                    return;
                }
            case "tank":
                {
                    if (t == null || a.Length < 4) { reply("fix tank <id> <air 0..1>"); return; }
                    float air = Math.Clamp(float.Parse(a[3], CultureInfo.InvariantCulture), 0f, 1f);
                    int set = 0;
                    for (int i = 0; i < t.Inv.Wear.Size; i++)
                        if (t.Inv.Wear[i] is Item it && Diving.IsTank(it.Def)) { it.Condition = air; set++; }
                    t.Inv.Main.Version++;
                    reply($"tank air {air:F2} ({set} worn)");
                    return;
                }
            case "nvg":
                {
                    if (t == null || a.Length < 4) { reply("fix nvg <id> <battery 0..1>"); return; }
                    float battery = Math.Clamp(float.Parse(a[3], CultureInfo.InvariantCulture), 0f, 1f);
                    int set = 0;
                    for (int i = 0; i < t.Inv.Wear.Size; i++)
                        if (t.Inv.Wear[i] is Item it && PlayerLights.IsNvg(it.Def)) { it.Condition = battery; set++; }
                    t.Inv.Main.Version++;
                    reply($"nvg battery {battery:F3} ({set} worn)");
                    return;
                }
            case "food":
                {
                    if (t == null || a.Length < 5) { reply("fix food <id> <calories> <hydration>"); return; }
                    t.Calories = float.Parse(a[3], CultureInfo.InvariantCulture);
                    t.Hydration = float.Parse(a[4], CultureInfo.InvariantCulture);
                    // The reply shows the stamina value Metabolism derives from the new calories
                    // and hydration.
                    reply($"food {t.Calories:F0} water {t.Hydration:F0} -> stamina {Metabolism.Stamina(t.Calories, t.Hydration)}");
                    return;
                }
            case "scientist":   // spawn a scientist in front of <id> (default 4 m ahead)
                {
                    if (t == null) { reply("fix scientist <id> [distance]"); return; }
                    float dist = a.Length > 3 ? float.Parse(a[3], CultureInfo.InvariantCulture) : 4f;
                    var npos = t.Move.Pos + MathX.FlatForward(t.Yaw) * dist;
                    // The spawn height is the higher of terrain and the world ground probe taken
                    // from 1.5 m above the target's feet, so the scientist lands on floors above
                    // the terrain too.
                    npos.Y = Math.Max(Map.Height(npos.X, npos.Z), World.GroundHeight(npos.X, npos.Z, 0.3f, t.Move.Pos.Y + 1.5f, []));
                    // The scientist takes the lowest free player id, starting from 1.
                    ushort nid = 1; while (Players.ContainsKey(nid)) nid++;
                    var s = new ServerPlayer { Id = nid, Name = "Scientist", Token = "npc:" + nid, TokenHash = "npc" + nid,
                        Bot = true, Npc = true, Team = -2, InMatch = true, Ready = true, MapReady = false };
                    s.Move = new() { Mode = MoveMode.Walk, Pos = npos, Grounded = true };
                    // Adding PI to the target's yaw makes the scientist face back toward the
                    // target.
                    s.Health = SciHealth; s.Calories = 400; s.Hydration = 200; s.Yaw = t.Yaw + MathF.PI;
                    // If the scientist suit def is missing, the plain hazmat suit is used; if both
                    // are missing, no suit is worn.
                    var suit = ItemDefs.Get("hazmatsuit_scientist") ?? ItemDefs.Get("hazmatsuit");
                    if (suit != null) s.Inv.Wear.Add(new Item(suit.Id), null);
                    var smg = ItemDefs.Get("smg.mp5");
                    if (smg != null) s.Inv.Belt.Add(new Item(smg.Id), null);
                    Players[nid] = s;
                    _scientists.Add(new() { P = s, Home = npos, Patrol = 0.5f, WanderTo = npos, PauseUntil = double.MaxValue, NextLook = double.MaxValue });
                    // RosterDirty is called because a new entry has just been added to Players.
                    RosterDirty();
                    reply($"scientist #{nid} at {npos.X:F1},{npos.Y:F1},{npos.Z:F1}");
                    return;
                }
            case "sci":         // every live scientist's state
                // Dead scientists and dummies are skipped; invariant culture keeps '.' as the
                // decimal separator in the positions.
                foreach (var z in _scientists.Where(s => s.P.Alive && !s.Dummy))
                    reply(string.Create(CultureInfo.InvariantCulture, $"sci #{z.P.Id} pos {z.P.Move.Pos.X:F1} {z.P.Move.Pos.Y:F1} {z.P.Move.Pos.Z:F1} target {z.Target} hunt {z.Hunt} ammo {z.P.Held?.Ammo ?? 0} gun {z.P.Held?.Def?.Short ?? "-"} ledge {(z.Ledge ? 1 : 0)} mode {z.P.Move.Mode}"));
                // A closing line marks the end of the list, even when no scientist was listed.
                reply("sci end");
                return;
            case "scihit":      // damage a scientist as if <player> had hit it
                {
                    // The id in a[3] must parse and belong to a player flagged Npc; otherwise the
                    // usage text is returned.
                    var sci = a.Length > 3 && ushort.TryParse(a[3], out var nsid) && Players.TryGetValue(nsid, out var ns) && ns.Npc ? ns : null;
                    if (t == null || sci == null || a.Length < 5) { reply("fix scihit <player> <scientist id> <damage>"); return; }
                    // The damage is credited to the named player as a bullet hit, pointing from
                    // that player toward the scientist.
                    ApplyDamage(sci, float.Parse(a[4], CultureInfo.InvariantCulture), t, 0, DamageType.Bullet, false,
                        Vector3.Normalize(sci.Move.Pos - t.Move.Pos));
                    reply($"scientist #{sci.Id}: {sci.Health:F0} hp");
                    return;
                }
            case "treewood":    // how much wood a forest tree yields
                if (a.Length < 3 || !int.TryParse(a[2], out int w)) { reply("fix treewood <wood>"); return; }
                Cfg.PopTreeWood = w;
                // The cache is cleared so the new Cfg.PopTreeWood value takes effect.
                _popTreeWood.Clear();
                reply($"forest trees have {w} wood");
                return;
            default:
                reply("fix break|food|scientist|sci|scihit|treewood ...");
                return;
        }
    }

    // Deployables near the given points that lost their support break; a box drops its contents
    void BreakUnsupported(List<Vector3> around)
    {
        if (around.Count == 0) return;
        // A single list is reused for every GroundHeight probe in this pass.
        var solid = new List<Box>();      // scratch list for the ground probes
        // The 6 m neighbourhoods of nearby points overlap, and the set makes sure each deployable
        // is judged only once.
        var seen = new HashSet<uint>();
        foreach (var pos in around)
            foreach (var n in EntitiesNear(pos, 6f).ToList())
            {
                // The _entities check skips deployables already destroyed earlier in this pass,
                // such as ones anchored to a box that just broke.
                if (n.Kind != EntKind.Deployable || !seen.Add(n.Id) || !_entities.ContainsKey(n.Id)) continue;
                var d = ItemDefs.Get(n.Net.Def)?.Deploy;
                if (d == null) continue;
                // anchored to another entity: falls once that entity is gone; otherwise it falls
                // when the ground below it has dropped away
                bool fell = n.Net.Ref != 0 ? !_entities.ContainsKey(n.Net.Ref)
                    : n.Net.Pos.Y - World.GroundHeight(n.Net.Pos.X, n.Net.Pos.Z, MathF.Min(MathF.Min(d.Half.X, d.Half.Z) * 0.8f, 0.4f), n.Net.Pos.Y + 0.25f, solid) > 0.4f;
                if (!fell) continue;
                // A non-empty container drops a "Broken box" loot pile, placed 0.1 up and settled
                // by RestPos, holding its items.
                if (n.Items is { IsEmpty: false })
                    CreateContainer(LootKind.Ground, RestPos(n.Net.Pos + new Vector3(0, 0.1f, 0), 0.35f), 0f, "Broken box", n.Items.Size, n.Items.Items.ToList());
                DestroyEntity(n, 2);
            }
    }

    // Monument gadgets (light switches, elevators, computer stations, CCTV), built once per map
    GadgetSet Gadgets
    {
        get
        {
            // The gadget set is rebuilt whenever Map refers to a different map object, and cached
            // otherwise.
            if (_gadgets == null || _gadgetMap != Map) { _gadgetMap = Map; _gadgets = GadgetSet.Build(Map); }
            return _gadgets;
        }
    }

    void SpawnGadgets()
    {
        // Car runs, landing doors and cooldowns from the previous map are cleared before they are
        // rebuilt.
        _cars.Clear();
        _elevatorDoors.Clear();
        _gadgetUsed.Clear();
        World.Gadgets = Gadgets;
        int sw = 0, erb = 0, sb = 0;
        foreach (var g in Gadgets.Gadgets)
        {
            // Sub stores the gadget kind and Ref its index, which UseGadget and StationViewPos use
            // to look it up again.
            AddEntity(new NetEntity
            {
                Kind = EntKind.Gadget, Sub = (byte)g.Kind, Ref = (uint)g.Index, Pos = g.Pos, Yaw = g.Yaw, Name = g.Name
            }, null);
            // Anything that is neither a light switch nor a call button is counted as a computer
            // station.
            if (g.Kind == GadgetKind.LightSwitch) sw++;
            else if (g.Kind == GadgetKind.ElevatorButton) erb++;
            else sb++;
        }
        foreach (var e in Gadgets.Elevators)
        {
            byte bottom = (byte)(e.Floors.Length - 1);   // cars start at the last floor
            e.SetState(bottom, bottom, 0, Tick);
            var car = AddEntity(new NetEntity
            {
                Kind = EntKind.Elevator, Ref = (uint)e.Index, State = bottom, Sub = bottom, Amount = 0,
                Pos = e.Axis, Yaw = e.Yaw, Name = e.CarPrefab
            }, null);
            // Doors is indexed by floor, and an entry of 0 means that floor has no landing door.
            var run = new CarRun { E = e, Ent = car, Doors = new uint[e.Floors.Length] };
            foreach (var d in _entities.Values.Where(x => x.Kind == EntKind.MapDoor && x.Net.Name.Contains("elevator_door", StringComparison.OrdinalIgnoreCase)))
            {
                // landing doors of this shaft: within 3 m of the car's axis, one per floor
                var col = new Vector3(d.Net.Pos.X, 0, d.Net.Pos.Z);
                if (Vector3.Distance(col, new(e.Axis.X, 0, e.Axis.Z)) > 3f) continue;
                for (int f = 0; f < e.Floors.Length; f++)
                    if (MathF.Abs(d.Net.Pos.Y - e.Floors[f] - 1.1f) < DoorStepMax && run.Doors[f] == 0)
                    { run.Doors[f] = d.Id; _elevatorDoors.Add(d.Id); }
            }
            _cars.Add(run);
            // At spawn, the door at the bottom floor, where the car waits, starts open.
            SetLandingDoor(run, bottom, true);
        }
        Log.Info($"monument gadgets: {sw} light switches, {Gadgets.Elevators.Count} elevators ({erb} call buttons, {_elevatorDoors.Count} landing doors), {sb} computer stations, {Gadgets.Cameras.Count} CCTV cameras");
    }

    void SetLandingDoor(CarRun run, int floor, bool open)
    {
        // Nothing happens if the floor has no door or the door entity no longer exists.
        if (run.Doors[floor] == 0 || !_entities.TryGetValue(run.Doors[floor], out var d)) return;
        byte s = (byte)(open ? 1 : 0);
        // If the door is already in the wanted state, colliders are not refreshed and no update is
        // sent.
        if (d.Net.State == s) return;
        d.Net.State = s;
        EntityColliders.Refresh(d.Net, World, Buildings);
        MarkUpdated(d);
    }

    // Landing doors are map doors driven by the elevators
    bool IsElevatorDoor(SEntity e) => _elevatorDoors.Contains(e.Id);

    void TickGadgets()
    {
        // car position: State names the commanded floor, Sub the floor the car left
        foreach (var run in _cars)
        {
            var e = run.E;
            var ent = run.Ent;
            // A pending order is committed only once the door-close delay set by CallElevator has
            // passed.
            if (run.Going >= 0 && Time >= run.MoveAt)
            {
                ent.Net.Sub = ent.Net.State;                       // departing from the old target
                ent.Net.State = (byte)run.Going;
                // Amount records the departure tick, which SetState uses with the floors to place
                // the car.
                ent.Net.Amount = (int)Tick;
                run.Going = -1;
                EntityColliders.Refresh(ent.Net, World, Buildings);
                MarkUpdated(ent);
            }
            // The elevator model is re-synced from the entity fields every tick, so Moving and the
            // car position follow them.
            e.SetState(ent.Net.Sub, ent.Net.State, ent.Net.Amount, Tick);
            // arrival: the doors open and the car's use cooldown restarts
            if (ent.Net.Sub != ent.Net.State && !e.Moving && run.Going < 0 && (long)Tick > ent.Net.Amount)
            {
                ent.Net.Sub = ent.Net.State;
                SetLandingDoor(run, ent.Net.State, true);
                EventAll(new GameEvent { Kind = EvKind.LiftCall, Pos = new Vector3(e.Axis.X, e.TargetY, e.Axis.Z), Flags = 0 }, e.Axis, 60f);
                // The arrival time is written to _gadgetUsed, so UseCar's 1 s cooldown runs from
                // arrival.
                _gadgetUsed[ent.Id] = Time;
                MarkUpdated(ent);
            }
        }
        // end station sessions whose user no longer qualifies
        foreach (var p in Players.Values)
        {
            // Each tick every active station session is rechecked and ended if its user no longer
            // qualifies.
            if (p.Station != null) StationKeep(p);
        }
    }

    // Shared trigger cooldown: every use has a defined rate; first use passes, repeats within `t` are dropped
    bool GadgetCooldown(SEntity e, double t)
    {
        // Returns true to block the use. A blocked try does not update the timestamp: with t = 1
        // and a last use at 5.0, a try at 5.6 is dropped and a try at 6.0 passes.
        if (_gadgetUsed.TryGetValue(e.Id, out double last) && Time - last < t) return true;
        _gadgetUsed[e.Id] = Time;
        return false;
    }

    void CallElevator(ServerPlayer p, int index, int floor)
    {
        // An out-of-range elevator index or floor is ignored without telling the player.
        if (index < 0 || index >= _cars.Count) return;
        var run = _cars[index];
        if (floor < 0 || floor >= run.E.Floors.Length) return;
        // no new order while the car is on its way
        if (run.Going >= 0 || run.Ent.Net.Sub != run.Ent.Net.State) { Notice(p, "The elevator is moving."); return; }
        if (run.Ent.Net.State == floor) { SetLandingDoor(run, floor, true); return; }   // same floor: just open
        // The current floor's door shuts now, and TickGadgets moves the car after DoorCloseTime
        // has passed.
        SetLandingDoor(run, run.Ent.Net.State, false);       // the current floor's shut
        run.Going = floor;
        run.MoveAt = Time + DoorCloseTime;
        // Flags 1 announces the departure at the car's current height.
        EventAll(new GameEvent
        {
            Kind = EvKind.LiftCall, Pos = new Vector3(run.E.Axis.X, run.E.CarY, run.E.Axis.Z),
            Flags = 1
        }, run.E.Axis, 60f);
    }

    // Using the car from inside sends it to the other end of the shaft
    void UseCar(ServerPlayer p, SEntity car)
    {
        // For a car entity, Ref holds the elevator index.
        var e = Gadgets.Elevators[(int)car.Net.Ref];
        // The player must be inside the car, allowing a 0.3 margin.
        if (!e.InCar(p.Move.Pos, 0.3f)) return;
        if (GadgetCooldown(car, 1.0)) return;
        // In a three-floor shaft, a car commanded to floor 0 is sent to floor 2; from any other
        // floor it goes to floor 0.
        int floor = car.Net.State == 0 ? e.Floors.Length - 1 : 0;   // State names the commanded floor
        CallElevator(p, e.Index, floor);
    }

    // Light switches toggle their whole group, call buttons call the elevator,
    // computer stations open the camera view
    void UseGadget(ServerPlayer p, SEntity e)
    {
        // A Ref outside the gadget list is ignored.
        if (e.Net.Ref >= Gadgets.Gadgets.Count) return;
        var g = Gadgets.Gadgets[(int)e.Net.Ref];
        switch (g.Kind)
        {
            case GadgetKind.LightSwitch:
                if (GadgetCooldown(e, 0.3)) break;
                // The new state is the opposite of the pressed switch's state, and every switch in
                // the same group is set to it.
                byte open = (byte)(e.Net.State == 0 ? 1 : 0);
                foreach (var x in _entities.Values)
                    if (x.Kind == EntKind.Gadget && x.Net.Sub == (byte)GadgetKind.LightSwitch
                        && x.Net.Ref < Gadgets.Gadgets.Count && Gadgets.Gadgets[(int)x.Net.Ref].Group == g.Group
                        && x.Net.State != open)
                    { x.Net.State = open; MarkUpdated(x); }
                // The pressed switch is set explicitly as well, in case the group scan did not
                // change it.
                if (e.Net.State != open) { e.Net.State = open; MarkUpdated(e); }
                EventAll(new GameEvent { Kind = EvKind.LiftCall, Pos = e.Net.Pos, Flags = 2 }, e.Net.Pos, 25);
                break;
            case GadgetKind.ElevatorButton:
                if (GadgetCooldown(e, 1.0)) break;
                CallElevator(p, g.Elevator, g.Floor);
                EventAll(new GameEvent { Kind = EvKind.LiftCall, Pos = e.Net.Pos, Flags = 3 }, e.Net.Pos, 20);
                break;
            case GadgetKind.ComputerStation:
                // A station with no linked cameras cannot be entered, which also keeps OnStation's
                // modulo away from zero.
                if (g.Cameras.Length == 0) { Notice(p, "No cameras are connected to this station."); break; }
                // one user per station
                if (Players.Values.Any(o => o.Station == e && o != p))
                { Notice(p, "Someone is using this station."); break; }
                // The position and health recorded here are what StationKeep compares against on
                // every tick.
                p.Station = e; p.StationCam = 0; p.StationAt = p.Move.Pos; p.StationHp = p.Health;
                // Flags 1 = enter; A carries the gadget index
                Event(p, new GameEvent { Kind = EvKind.Station, A = (ushort)g.Index, Flags = 1, Pos = e.Net.Pos });
                break;
        }
    }

    /// <summary>
    /// Returns the position of the camera currently selected at the player's station, or null when
    /// there is no station or the camera index is out of range.
    /// </summary>
    Vector3? StationViewPos(ServerPlayer p)
    {
        if (p.Station == null || p.Station.Net.Ref >= Gadgets.Gadgets.Count) return null;
        var g = Gadgets.Gadgets[(int)p.Station.Net.Ref];
        int ci = p.StationCam < g.Cameras.Length ? g.Cameras[p.StationCam] : -1;
        return ci < 0 ? null : Gadgets.Cameras[ci].Pos;
    }

    /// <summary>
    /// Clearing Station and sending Flags 0 tells the client to leave the camera view.
    /// </summary>
    void EndStation(ServerPlayer p)
    {
        if (p.Station == null) return;
        p.Station = null;
        Event(p, new GameEvent { Kind = EvKind.Station, Flags = 0 });
    }

    // cam cmd: 1 next camera, 2 previous camera, 3 leave the station
    void OnStation(ServerPlayer p, byte op)
    {
        if (p.Station == null) return;
        if (op == 3) { EndStation(p); return; }
        if (op != 1 && op != 2) return;
        var g = Gadgets.Gadgets[(int)p.Station.Net.Ref];
        // Cameras cycle with wrap-around. Going back is done by adding Length - 1, so with three
        // cameras, previous from camera 0 gives (0 + 2) % 3 = 2.
        p.StationCam = (p.StationCam + (op == 1 ? 1 : g.Cameras.Length - 1)) % g.Cameras.Length;
        // Flags carries the camera index + 1, so camera 0 is sent as 1, the same value the enter
        // event uses.
        Event(p, new GameEvent { Kind = EvKind.Station, A = (ushort)g.Index, Flags = (byte)(p.StationCam + 1), Pos = p.Station.Net.Pos });
    }

    // Leaving the match, dying, moving away, taking damage or losing the station ends the session
    void StationKeep(ServerPlayer p)
    {
        // 2.25 is 1.5 m squared. Any health drop over 0.01 since entering ends the session, as
        // does the station entity disappearing.
        if (!p.InMatch || !p.Alive || p.Move.Mode != MoveMode.Walk
            || Vector3.DistanceSquared(p.Move.Pos, p.StationAt) > 2.25f
            || p.Health < p.StationHp - 0.01f
            || !_entities.ContainsKey(p.Station!.Id)) EndStation(p);
    }
}
