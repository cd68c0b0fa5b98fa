/*
 * Implements several game-server rules on the shared GameServer state: the refinery's slot rules
 * for item moves, rejoining over a new connection, repair benches in safe zones and the repairs
 * done on them, freeing players caught inside rock or sealed rooms, and the scientist NPCs that
 * guard large monuments. Per-player dictionaries hold the state that persists between ticks:
 * _rockStuck counts failed rock checks, and _airOpen keeps the last open-sky position.
 * TrackAirOpen must have recorded that position before LandedSealedIn can use it. Scientists live
 * both in _scientists and in Players, so spawning and removal update both collections and mark the
 * roster dirty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Numerics;
using System.Text;
using LiteNetLib;
using LiteNetLib.Utils;
using DorviTec.Combat;
using DorviTec.Items;
using DorviTec.Map;
using DorviTec.Net;
using DorviTec.Physics;

namespace DorviTec.Server
{
    public sealed partial class GameServer : INetEventListener
    {
        /// <summary>
        /// Returns true when a move touching a refinery's loot container is refused, after telling
        /// the player why and resending the container; false lets the caller go on with the move.
        /// ds is by reference: 255 stands for no chosen slot and is replaced by the slot
        /// Refining.SlotFor picks for the item.
        /// </summary>
        private bool RefineryRefuses(ServerPlayer p, ContainerId sc, int ss, ContainerId dc, ref int ds)
        {
            SEntity r = p.Looting;
            // Only moves while looting a refinery, with the loot container as source or
            // destination, are checked here; every other move passes through.
            if (r == null || !Refining.IsRefinery(r.Net) || sc != ContainerId.Loot && dc != ContainerId.Loot)
            {
                return false;
            }
            ItemContainer s = ContainerFor(p, sc);
            ItemContainer d = ContainerFor(p, dc);
            Item item = ((s != null) ? s[ss] : null);
            if (item == null || d == null)
            {
                return false;
            }
            string err = null;
            // Tidying what is already inside: refined fuel between the two refined slots.
            bool sameBin = sc == ContainerId.Loot && dc == ContainerId.Loot && ss >= 2 && ds >= 2 && ds != 255;
            // The messages below imply the layout: slot 0 takes wood, slot 1 takes crude oil, and
            // slots from 2 up hold the refined output that cannot be dropped into.
            if (dc == ContainerId.Loot && !sameBin)
            {
                if (ds == 255)
                {
                    ds = Refining.SlotFor(item.DefId);
                    // A negative slot means the item fits none of the input slots, so the move is
                    // refused with the list of accepted items.
                    if (ds < 0)
                    {
                        err = "The refinery takes wood (fuel) and crude oil.";
                    }
                }
                else if (!Refining.CanPlace(ds, item.DefId))
                {
                    err = ((ds < 2) ? ((ds == 0) ? "Only wood burns in the refinery." : "Only crude oil is refined.") : "That's where the refined fuel comes out.");
                }
            }
            // When taking an item out onto an occupied slot that holds a different item, the two
            // would swap, so the displaced item must be allowed in the refinery source slot ss.
            // For example, dragging crude oil from slot 1 onto a stack of wood would put wood into
            // slot 1, which CanPlace refuses.
            if (err == null && sc == ContainerId.Loot && ds != 255 && ds >= 0)
            {
                Item existing = d[ds];
                if (existing != null && existing.DefId != item.DefId && !sameBin && !Refining.CanPlace(ss, existing.DefId))
                {
                    err = "That can't go into the refinery.";
                }
            }
            if (err == null)
            {
                return false;
            }
            Notice(p, err);
            // Marking the inventory as unsent and resending the refinery container brings the
            // client, which may already show the move, back to the server's state.
            p.InvSentVersion = -1;
            SendContainer(p, r);
            return true;
        }
        /// <summary>
        /// Looks for a connected human player with the same token hash and detaches their old
        /// connection, so the same ServerPlayer can be handed to the new peer; returns null when
        /// there is none.
        /// </summary>
        private ServerPlayer TakeOverStale(string tokenHash)
        {
            ServerPlayer old = Players.Values.FirstOrDefault((ServerPlayer p) => p.TokenHash == tokenHash && p.Peer != null && !p.Bot && !p.Npc);
            if (old == null)
            {
                return null;
            }
            NetPeer stale = old.Peer;
            // The stale peer is unmapped and Peer is cleared before Disconnect, so a later
            // disconnect event for that peer no longer finds this player.
            _byPeer.Remove(stale);
            HookDisconnected(old);
            old.Peer = null;
            old.MapReady = false;
            old.WorldLoaded = false;
            if (old.Looting != null)
            {
                StopLooting(old);
            }
            // Alive in-match players are marked disconnected from now, which is the timestamp
            // AnswerRejoin counts the reconnect grace from.
            if (old.Alive && old.InMatch)
            {
                old.Disconnected = true;
                old.DisconnectedAt = Time;
            }
            // Commands queued from the old client are dropped so none are applied after the
            // switch.
            old.Inputs.Clear();
            // Failures while disconnecting the old peer are ignored; by this point the takeover is
            // already complete.
            try
            {
                stale.Disconnect(Reason("You joined again from another client"));
            }
            catch
            {
            }
            Log.Info($"{old.Name} (#{old.Id}) joined again with the same identity - the old connection is dropped");
            return old;
        }
        /// <summary>
        /// Answers an unconnected query carrying a token hash: whether the match still holds that player,
        /// whether they are alive, how much reconnect grace is left and what phase the match is in.
        /// Queries from non-local addresses are rate limited.
        /// </summary>
        private void AnswerRejoin(IPEndPoint remote, NetPacketReader r)
        {
            if (r.AvailableBytes <= 0)
            {
                return;
            }
            string hash = r.GetString(64);
            if (string.IsNullOrEmpty(hash))
            {
                return;
            }
            // Local addresses skip the throttle; every other address is rate limited per address
            // string.
            if (!IsLocal(remote.Address.ToString()) && !_rejoinThrottle.Allow(remote.Address.ToString(), Time))
            {
                return;
            }
            ServerPlayer holder = Players.Values.FirstOrDefault((ServerPlayer x) => x.TokenHash == hash && !x.Bot && !x.Npc && x.InMatch);
            // A held slot only counts while the match is Playing or Ended.
            bool match = holder != null && (_phase == MatchPhase.Playing || _phase == MatchPhase.Ended);
            // Worked example: with a grace of 120 s and a disconnect 45 s ago, left is 75; a
            // holder who is still connected reports the full grace, no match reports 0, and
            // Math.Max keeps the value from going below 0 once the grace has run out.
            float left = (match && holder.Disconnected) ? ((float)Math.Max(0.0, Cfg.ReconnectGrace - (Time - holder.DisconnectedAt))) : (match ? Cfg.ReconnectGrace : 0f);
            NetDataWriter w = new NetDataWriter();
            // The reply is written as tag, echoed hash, match flag, alive flag, seconds left,
            // phase byte and server name, and the reader must read it in that order.
            w.Put("DorviTec!rejoin");
            w.Put(hash);
            w.Put(match);
            w.Put(match && holder.Alive);
            w.Put(left);
            w.Put((byte)_phase);
            w.Put(Cfg.ServerName);
            _net.SendUnconnectedMessage(w, remote);
        }
        private bool PlaceRepairBench(Rng rng, SafeZone z)
        {
            ItemDef def = ItemDefs.Get("box.repair.bench");
            if (def?.Deploy == null)
            {
                return false;
            }
            // Bench spots defined by the zone win: one bench is added for each spot, and these are
            // the only benches created with State 1.
            if (z.RepairBenches.Count > 0)
            {
                foreach (var (benchPos, benchYaw) in z.RepairBenches)
                {
                    AddEntity(new NetEntity
                    {
                        Kind = EntKind.Deployable,
                        Def = def.Id,
                        Pos = benchPos,
                        Yaw = benchYaw,
                        Team = -1,
                        World = true,
                        State = 1,
                        Health = 500f,
                        MaxHealth = 500f
                    }, new ItemContainer(1));
                }
                return true;
            }
            Vector3? spot = null;
            // Tries up to 12 random points on a 2.6 m circle around the first kit position. A
            // point is taken when its ground is within 0.6 of the kit height and the band 0.2 to
            // 1.4 above that ground is clear for a 0.8 radius.
            if (_safeBenches.TryGetValue(z.Index, out List<Vector3> kit) && kit.Count > 0)
            {
                for (int tries = 0; tries < 12 && !spot.HasValue; tries++)
                {
                    float a = rng.Next() * ((float)Math.PI * 2f);
                    Vector3 probe = kit[0] + new Vector3(MathF.Cos(a) * 2.6f, 0f, MathF.Sin(a) * 2.6f);
                    float y = World.GroundHeight(probe.X, probe.Z, 0.8f, kit[0].Y + 2f, _probe);
                    if (!(Math.Abs(y - kit[0].Y) > 0.6f) && !World.MeshBlocks(new Vector3(probe.X, y, probe.Z), y + 0.2f, y + 1.4f, 0.8f))
                    {
                        spot = new Vector3(probe.X, y, probe.Z);
                    }
                }
            }
            if (!spot.HasValue)
            {
                // Falls back to a spot within min(18, 40% of the zone radius) of the centre, so a
                // zone of radius 30 gives 12, and then to FloorSpot.
                spot = RandomNear(rng, new Vector2(z.Pos.X, z.Pos.Z), Math.Min(18f, z.Radius * 0.4f)) ?? FloorSpot(rng, z);
            }
            if (!spot.HasValue)
            {
                return false;
            }
            // Each bench gets its own one-slot container; OnRepair reads the item to repair from
            // slot 0.
            AddEntity(new NetEntity
            {
                Kind = EntKind.Deployable,
                Def = def.Id,
                Pos = spot.Value,
                Yaw = rng.Next() * ((float)Math.PI * 2f),
                Team = -1,
                World = true,
                Health = 500f,
                MaxHealth = 500f
            }, new ItemContainer(1));
            return true;
        }
        private void OnRepair(ServerPlayer p)
        {
            SEntity ent = p.Looting;
            // A player looting something whose loot container cannot be resolved gets no repair.
            if (ent != null && ContainerFor(p, ContainerId.Loot) == null)
            {
                return;
            }
            if (ent == null || ent.Kind != EntKind.Deployable || ItemDefs.Get(ent.Net.Def)?.Deploy?.Kind != DeployKind.RepairBench || ent.Items == null)
            {
                return;
            }
            Item item = ent.Items[0];
            if (item == null)
            {
                Notice(p, "Put a worn weapon or tool on the bench.");
                return;
            }
            if (!Durability.Repairable(item.Def))
            {
                Notice(p, item.Def?.Name + " can't be repaired.");
                return;
            }
            // Condition 0.999 or above already counts as perfect, so float values just under 1 are
            // not repaired for materials.
            if (item.Condition >= 0.999f)
            {
                Notice(p, item.Def.Name + " is already in perfect condition.");
                return;
            }
            List<(ushort item, int count)> cost = Durability.RepairCost(item);
            // Builds one entry per short material: a cost of 50 with 20 in the inventory gives "30
            // " plus the item name.
            List<string> missing = (from c in cost
                where p.Inv.Count(c.item) < c.count
                select $"{c.count - p.Inv.Count(c.item)} {ItemDefs.Get(c.item)?.Name}").ToList();
            if (missing.Count > 0)
            {
                Notice(p, "Not enough materials: you need " + string.Join(", ", missing) + " more.");
                return;
            }
            // Materials are only taken once every check has passed, so a player never pays part of
            // a repair that is then refused.
            foreach (var (costItem, costCount) in cost)
            {
                p.Inv.Take(costItem, costCount);
            }
            item.Condition = 1f;
            // Bumping the container version and sending it to every looter shows the restored
            // condition to everyone who has the bench open.
            ent.Items.Version++;
            foreach (ServerPlayer o in ent.Looters)
            {
                SendContainer(o, ent);
            }
            ServerPlayer repairer = p;
            Notice(repairer, $"Repaired {item.Def.Name} ({string.Join(", ", from c in cost select $"{c.count} {ItemDefs.Get(c.item)?.Name}")}).");
            EventAll(new GameEvent
            {
                Kind = EvKind.ScientistHit,
                A = p.Id,
                Def = item.DefId,
                Pos = ent.Net.Pos,
                Flags = 11
            }, ent.Net.Pos, 30f);
        }
        private void CheckRockStuck(ServerPlayer p)
        {
            // Runs once every RockCheckTicks ticks, and adding the player id spreads these checks
            // for different players over different ticks.
            if (World == null || (Tick + p.Id) % RockCheckTicks != 0)
            {
                return;
            }
            if (!InRockNow(p))
            {
                _rockStuck.Remove(p.Id);
                return;
            }
            Vector3 pos = p.Move.Pos;
            // A push of up to 0.35 is tried first. On success, velocity and air peak are reset to
            // the new position, so the shift carries no momentum or fall height from before it.
            if (World.PushOutOfSolid(ref pos, MoveParams.HeightOf(ref p.Move), 0.35f))
            {
                p.Move.Pos = pos;
                p.Move.Vel = default(Vector3);
                p.Move.AirPeakY = pos.Y;
                p.Move.Grounded = false;
                _rockStuck.Remove(p.Id);
                return;
            }
            // NPCs only ever get the push, never the damage or the counter.
            if (p.Npc)
            {
                return;
            }
            // The counter rises by 0.1 for each check that finds the player still in rock, so
            // damage starts after ten checks in a row without a successful push.
            float stuck = _rockStuck.GetValueOrDefault(p.Id) + 0.10000001f;
            _rockStuck[p.Id] = stuck;
            if (!(stuck < 1f))
            {
                float dps = ((p.Move.Mode == MoveMode.Downed) ? RockDownedDps : RockDps);
                // Damage covers the ticks between checks at 1/30 s each: for example 5 dps with 3
                // ticks per check gives 0.5 per check.
                float damage = dps * RockCheckTicks * 0.033333335f;
                // Logs only when the whole-number part of the counter changes, for example going
                // from 1.9 to 2.0, so the log gets about one line per unit instead of one per
                // check.
                if ((int)(stuck / 1f) != (int)((stuck - 0.10000001f) / 1f))
                {
                    Log.Game($"{p.Name} stuck in rock at {p.Move.Pos.X:F1},{p.Move.Pos.Y:F1},{p.Move.Pos.Z:F1} for {stuck:F0} s (health {p.Health:F0})");
                }
                // The kill source is set to the rock only for this damage call, and finally
                // restores the previous value even if ApplyDamage throws.
                string was = _animalKiller;
                _animalKiller = "being stuck in a rock";
                try
                {
                    ApplyDamage(p, damage, null, 0, DamageType.Suicide, false, Vector3.UnitY);
                }
                finally
                {
                    _animalKiller = was;
                }
                if (!p.Alive)
                {
                    _rockStuck.Remove(p.Id);
                }
            }
        }
        private bool InRockNow(ServerPlayer p)
        {
            // Players who are dead, in a vehicle, riding or at a station are never counted as
            // being in rock.
            if (!p.Alive || p.Vehicle != null || p.Ride != null || p.Station != null)
            {
                return false;
            }
            MoveState s = p.Move;
            MoveMode mode = s.Mode;
            bool on = mode == MoveMode.Walk || mode == MoveMode.Downed;
            if (!on || s.Noclip || s.Climbing || s.ProneT > 0f || PlayerMovement.RidingElevator(World, s.Pos))
            {
                return false;
            }
            Vector3 p2 = s.Pos;
            // Open terrain 0.45 above the feet, or feet more than 1.5 below the terrain surface,
            // rule out the rock case.
            if (World.TerrainOpen(p2.X, p2.Z, p2.Y + 0.45f) || p2.Y < Map.Height(p2.X, p2.Z) - 1.5f)
            {
                return false;
            }
            // Tests a point at half the body height, capped at 0.9: a height of 1.8 tests at 0.9
            // and a height of 1.2 tests at 0.6.
            Vector3 hull = p2 + new Vector3(0f, Math.Min(0.9f, MoveParams.HeightOf(ref s) * 0.5f), 0f);
            return World.InsideSolid(hull);
        }
        /// <summary>
        /// Returns true when there is no world, noclip is on, the hull is clear, or the push freed
        /// the player; false only when the push failed.
        /// </summary>
        private bool NudgeOutOfRock(ref MoveState s)
        {
            if (World == null || s.Noclip)
            {
                return true;
            }
            Vector3 p = s.Pos;
            Vector3 hull = p + new Vector3(0f, Math.Min(0.9f, MoveParams.HeightOf(ref s) * 0.5f), 0f);
            if (World.TerrainOpen(p.X, p.Z, p.Y + 0.45f) || !World.InsideSolid(hull))
            {
                return true;
            }
            if (!World.PushOutOfSolid(ref p, MoveParams.HeightOf(ref s), 0.35f))
            {
                return false;
            }
            s.Pos = p;
            s.Vel = default(Vector3);
            s.AirPeakY = p.Y;
            return true;
        }
        private void TrackAirOpen(ServerPlayer p)
        {
            // Every 5 ticks, staggered by player id, records where the player last stood under
            // open sky for LandedSealedIn to use.
            if (World != null && (Tick + p.Id) % 5 == 0 && World.OpenSky(p.Move.Pos))
            {
                _airOpen[p.Id] = p.Move.Pos;
            }
        }
        /// <summary>
        /// Puts a player who has landed sealed in an airtight room onto the height the sealed-in check
        /// returns, using the last open-sky spot they stood on: checked only at a landing, and it does
        /// nothing when they are not sealed in.
        /// </summary>
        private void LandedSealedIn(ServerPlayer p)
        {
            // The recorded spot is removed on every landing, even when the checks below return
            // early, so each landing only sees positions tracked since the previous one.
            bool hadOpen = _airOpen.Remove(p.Id, out var open);
            if (World == null || p.Move.Mode != MoveMode.Walk || p.Move.Noclip || p.Vehicle != null)
            {
                return;
            }
            if (!World.SealedIn(p.Move.Pos, hadOpen ? ((Vector3?)open) : null, out var floor))
            {
                return;
            }
            Vector3 pos = p.Move.Pos;
            p.Move.Pos = new Vector3(pos.X, floor, pos.Z);
            p.Move.Vel = default(Vector3);
            p.Move.AirPeakY = floor;
            p.Move.Grounded = true;
            // The lift onto the floor height can itself end inside rock, so a nudge follows; its
            // result is not used.
            NudgeOutOfRock(ref p.Move);
            Log.Game($"{p.Name} landed shut in at {pos.X:F1},{pos.Y:F1},{pos.Z:F1}: put on the roof at {floor:F1}");
        }
        private void SpawnScientists(Rng rng)
        {
            // Scientists from any earlier spawn are cleared first, so calling this again replaces
            // them rather than adding more.
            RemoveScientists();
            if (_prefabCol == null)
            {
                return;
            }
            ItemDef suit = ItemDefs.Get("hazmatsuit_scientist") ?? ItemDefs.Get("hazmatsuit");
            int missed = 0;
            foreach (MapMonument m in from x in Map.Monuments
                where x.Tier >= 2
                select x)
            {
                // Only tier 2 and higher monuments outside every safe zone are considered, and
                // each of them gets guards with a 70% chance.
                if (Map.SafeZones.Any((SafeZone z) => z.Contains(m.Pos)) || !rng.Chance(0.7f))
                {
                    continue;
                }
                int count = ((m.Tier >= 3) ? rng.Range(3, 6) : rng.Range(2, 4));
                for (int i = 0; i < count; i++)
                {
                    // Guard spots are searched within max(12, half the monument radius): a radius
                    // of 40 gives 20.
                    Vector3? spot = GuardSpot(rng, m, Math.Max(12f, m.Radius * 0.5f));
                    if (!spot.HasValue)
                    {
                        missed++;
                        continue;
                    }
                    Vector3 pos = spot.Value;
                    // Takes the lowest player id from 1 upward that is not in use.
                    ushort id = 1;
                    while (Players.ContainsKey(id))
                    {
                        id++;
                    }
                    ServerPlayer ps = new ServerPlayer
                    {
                        Id = id,
                        Name = "Scientist",
                        Token = "npc:" + id,
                        TokenHash = "npc" + id,
                        Bot = true,
                        Npc = true,
                        Team = -2,
                        InMatch = true,
                        Ready = true,
                        MapReady = false
                    };
                    ps.Move = new MoveState
                    {
                        Mode = MoveMode.Walk,
                        Pos = pos,
                        Grounded = true
                    };
                    ps.Health = 60f;
                    ps.Calories = 400f;
                    ps.Hydration = 200f;
                    ItemDef gun = ItemDefs.Get(SciGuns[rng.Range(0, SciGuns.Length)]);
                    if (gun?.Weapon != null)
                    {
                        ps.Inv.Belt.Add(new Item(gun.Id, 1, gun.Weapon.MagSize), null);
                        ushort ammo = ItemDefs.AmmoItem(gun.Weapon.Ammo);
                        if (ammo != 0)
                        {
                            // Gives three magazines of ammo, capped at the ammo's stack size: a
                            // magazine of 30 with a stack of 128 gives 90.
                            ps.Inv.Give(new Item(ammo, Math.Min(ItemDefs.Get(ammo).MaxStack, gun.Weapon.MagSize * 3), 0));
                        }
                    }
                    if (suit != null)
                    {
                        ps.Inv.Wear.Add(new Item(suit.Id, 1, 0), null);
                    }
                    if (rng.Chance(0.5f))
                    {
                        ps.Inv.Give(new Item(ItemDefs.Bandage, rng.Range(1, 3), 0));
                    }
                    // Only tier 3 monuments can roll the elite loot table, with a 30% chance.
                    LootKind tier = ((m.Tier >= 3 && rng.Chance(0.3f)) ? LootKind.Elite : LootKind.Military);
                    foreach (Item li in Loot.Roll(tier, rng))
                    {
                        ps.Inv.Give(li);
                    }
                    ps.ActiveSlot = 0;
                    Players[id] = ps;
                    _scientists.Add(new Scientist
                    {
                        P = ps,
                        Home = pos,
                        Patrol = rng.Range(8f, 16f),
                        WanderTo = pos
                    });
                }
            }
            Log.Game($"{_scientists.Count} scientists guard the monuments ({Map.Monuments.Count((MapMonument m) => m.Tier >= 2)} big monuments, {missed} without a free spot)");
            if (_scientists.Count > 0)
            {
                // The roster is only marked dirty when at least one scientist was added.
                RosterDirty();
            }
        }
        private void RemoveScientists()
        {
            foreach (Scientist s in _scientists)
            {
                // Each scientist's player is removed from Players before the list is cleared;
                // otherwise they would stay in the match as players.
                Players.Remove(s.P.Id);
            }
            if (_scientists.Count > 0)
            {
                RosterDirty();
            }
            _scientists.Clear();
        }
        /// <summary>
        /// Returns the human a scientist should shoot at, or null. The scientist's own attacker
        /// from the last 20 s wins; otherwise the latest attacker of another non-dummy scientist
        /// within 45 m (2025 is 45 squared) is taken, because raising at makes only newer attacks
        /// replace it.
        /// </summary>
        private ServerPlayer SciShooter(Scientist s)
        {
            ServerPlayer p = s.P;
            ushort attacker = 0;
            double at = Time - 20.0;
            ServerPlayer victim = null;
            if (p.LastAttacker != 0 && p.LastAttackTime > at)
            {
                attacker = p.LastAttacker;
                at = p.LastAttackTime;
            }
            else
            {
                foreach (Scientist mate in _scientists)
                {
                    ServerPlayer m = mate.P;
                    if (mate != s && !mate.Dummy && m.LastAttacker != 0 && !(m.LastAttackTime <= at) && !(Vector3.DistanceSquared(m.Move.Pos, p.Move.Pos) > 2025f))
                    {
                        attacker = m.LastAttacker;
                        at = m.LastAttackTime;
                    }
                }
            }
            // The unsigned subtraction rejects victims whose move mode is 2, 3 or 4 in a single
            // comparison.
            if (attacker == 0 || !Players.TryGetValue(attacker, out victim) || victim.Npc || !victim.Alive || !victim.InMatch || (uint)(victim.Move.Mode - 2) <= 2u)
            {
                return null;
            }
            // 160000 is 400 squared, so targets farther than 400 m are dropped.
            if (!(Vector3.DistanceSquared(victim.Move.Pos, p.Move.Pos) <= 160000f))
            {
                return null;
            }
            return victim;
        }
        /// <summary>
        /// A scientist on a ledge only advances on targets within 4 m of height and 60 m on the
        /// flat. Any other scientist stays within max(120, 2.5 × Patrol) of home, and with spawned
        /// patrols of 8 to 16 that gives at most 40, so the limit is 120.
        /// </summary>
        private bool SciCanAdvance(Scientist s, ServerPlayer t)
        {
            ServerPlayer p = s.P;
            if (s.Ledge)
            {
                return Math.Abs(t.Move.Pos.Y - p.Move.Pos.Y) < 4f && MathX.Dist2D(t.Move.Pos, p.Move.Pos) < 60f;
            }
            return Vector3.Distance(p.Move.Pos, s.Home) < Math.Max(120f, s.Patrol * 2.5f);
        }
        private bool LedgeAhead(ServerPlayer p, InputCmd cmd)
        {
            if (p.Move.Mode != MoveMode.Walk || !p.Move.Grounded)
            {
                return false;
            }
            // Builds the move direction from the command's inputs; a squared length below 1 means
            // there is no movement input.
            Vector3 dir = MathX.FlatForward(cmd.Yaw) * (float)cmd.MoveZ + MathX.FlatRight(cmd.Yaw) * (float)cmd.MoveX;
            if (dir.LengthSquared() < 1f)
            {
                return false;
            }
            dir = Vector3.Normalize(dir);
            // Probes the ground 0.7 m and 1.4 m ahead; ground more than 1.3 below the feet counts
            // as a ledge.
            for (int k = 1; k <= 2; k++)
            {
                float d = (float)k * 0.7f;
                if (World.GroundHeight(p.Move.Pos.X + dir.X * d, p.Move.Pos.Z + dir.Z * d, 0.3f, p.Move.Pos.Y + 0.8f, _probe) < p.Move.Pos.Y - 1.3f)
                {
                    return true;
                }
            }
            return false;
        }
        private static bool IsRig(GameMap map, Vector3 c)
        {
            // A rig is a point where the water surface is more than 2 above the ground.
            return map.WaterLevel(c.X, c.Z) > map.Height(c.X, c.Z) + 2f;
        }
        private WalkReach MonumentReach(Vector3 centre, float radius)
        {
            // The cache is tied to a single map and is emptied whenever the map changes.
            if (_reachMap != Map)
            {
                _reach.Clear();
                _reachMap = Map;
            }
            // Centres are keyed on rounded X and Z, so monuments whose centres round to the same
            // values share one reach.
            string key = $"{centre.X:F0}:{centre.Z:F0}";
            if (_reach.TryGetValue(key, out WalkReach found))
            {
                return found;
            }
            Func<Vector3, bool> open;
            if (IsRig(Map, centre))
            {
                float sea = Map.WaterLevel(centre.X, centre.Z);
                // On a rig, the open spots are the tops of ladders within 67 m whose bottoms reach
                // down to within 2 of the sea, plus the helipad.
                List<Vector3> tops = (from b in World.Ladders
                    where MathX.Dist2D(b.Center, centre) < 67f && b.Bottom < sea + 2f
                    select new Vector3(b.Center.X, b.Top, b.Center.Z)).ToList();
                Vector3? pad = Helipad(centre);
                open = ((Vector3 c) => tops.Any((Vector3 t) => MathX.Dist2D(c, t) < 2.2f && Math.Abs(c.Y - t.Y) < 1.6f) || (pad.HasValue && MathX.Dist2D(c, pad.Value) < 4f && Math.Abs(c.Y - pad.Value.Y) < 1f));
                Log.Info($"scientist spots: the oil rig at {key} is reached by {tops.Count} ladders out of the sea{(pad.HasValue ? " and its helipad" : "")}");
            }
            else
            {
                open = ((Vector3 c) => WalkReach.OpenSky(World, c));
            }
            // The reach area extends 40 beyond the monument radius.
            WalkReach fresh = new WalkReach(World, open, new Vector2(centre.X, centre.Z), radius + 40f);
            _reach[key] = fresh;
            return fresh;
        }
        private MapMonument SciMonument(Vector3 p)
        {
            // Picks the nearest monument within its radius plus 10, where rigs count with a radius
            // of at least 42.
            MapMonument near = Map.Monuments.Where((MapMonument m) => MathX.Dist2D(m.Pos, p) < (IsRig(Map, m.Pos) ? Math.Max(m.Radius, 42f) : m.Radius) + 10f).OrderBy((MapMonument m) => MathX.Dist2D(m.Pos, p)).FirstOrDefault();
            if (near != null)
            {
                return near;
            }
            // Falls back to an oil rig monument prefab within 52, which is wrapped as a tier 3
            // monument of radius 42; it is not added to Map.Monuments.
            MapPrefab pad = Map.Prefabs.Where((MapPrefab q) => q.Path != null && q.Path.Contains("/monument/") && q.Path.Contains("oilrig", StringComparison.OrdinalIgnoreCase) && MathX.Dist2D(q.Pos, p) < 52f).OrderBy((MapPrefab q) => MathX.Dist2D(q.Pos, p)).FirstOrDefault();
            if (pad != null)
            {
                return new MapMonument
                {
                    Name = System.IO.Path.GetFileNameWithoutExtension(pad.Path),
                    Path = pad.Path,
                    Pos = pad.Pos,
                    Radius = 42f,
                    Tier = 3
                };
            }
            return null;
        }
        /// <summary>
        /// Returns null for a usable scientist spot, or the first reason it fails. The spot must
        /// snap to a floor within 0.6, leave room to stand, connect to floor a player walks to, and
        /// be visible from somewhere a player can reach.
        /// </summary>
        private string SciSpotProblem(WalkReach reach, Vector3 p)
        {
            Vector3? feet = reach.Snap(p);
            if (!feet.HasValue || Math.Abs(feet.Value.Y - p.Y) > 0.6f)
            {
                return "not on a floor";
            }
            if (StandSpot(p.X, p.Z, p.Y) == null)
            {
                return "no room to stand";
            }
            if (!reach.Connected(p, 600, true))
            {
                return "not on a floor a player walks to";
            }
            if (!reach.ShotFrom(p, 3f, 60f, 300).HasValue)
            {
                return "not seen from anywhere a player gets to";
            }
            return null;
        }
    }
}
