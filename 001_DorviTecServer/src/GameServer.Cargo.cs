/*
 * Runs the Bradley APC's main gun, takes its damage from bullets and blasts, handles its death and
 * builds its snapshot. It also serves the player commands that place, upgrade, rotate and remove
 * building blocks and deployables, and keeps the records for cargo ship hulls. Bullet hits and
 * blasts both go through DamageBradley, which lowers health, makes the attacker the target and
 * calls KillBradley at zero; KillBradley clears _bradley, so later hits return early. The building
 * commands share CanAct, a held-tool check, OwnedTarget for reach and team, and per-player
 * cooldown dictionaries keyed by player id. Each cargo hull has one CargoState in _cargos, found
 * by linear search, and its colliders are written by CargoColliders and taken out by
 * RemoveCargoShip or ClearCargoShips.
 */
using System.Numerics;
using DorviTec.Building;
using DorviTec.Combat;
using DorviTec.Items;
using DorviTec.Map;
using DorviTec.Net;
using DorviTec.Physics;
using DorviTec.Vehicles;

namespace DorviTec.Server;

/// <summary>
/// The Bradley APC's cannon, damage, death and snapshot; the build, upgrade, rotate, demolish and
/// deploy commands; and cargo ships: the <see cref="CargoState"/> per live hull, its deck
/// colliders, the arrival horn and the count of NPCs on deck.
/// </summary>
public sealed partial class GameServer
{
    /// <summary>Fires the main gun at the current target in bursts of four, holding fire while the shot would hit the hull.</summary>
    private void BradleyCannon(SBradley b)
    {
        // NextMain gates both the spacing of shots within a burst and the longer pause after a
        // burst.
        if (Time < b.NextMain) return;
        var target = b.Target;
        if (target == null) return;
        // Targets closer than 5 m to the hull's origin are not fired on at all.
        if (Vector3.Distance(target.Move.Pos, b.Pos) < 5f) return;
        // The aim point is 1 m above the target's position. Random jitter of up to ±0.6
        // horizontally and ±0.3 vertically is added before normalizing, so the angular spread
        // shrinks as range grows.
        var barrel = b.Pos + new Vector3(0, 2.24f, 0);
        var dir = Vector3.Normalize(target.Move.Pos + new Vector3(0, 1, 0) - barrel
            + new Vector3(_rng.Range(-0.6f, 0.6f), _rng.Range(-0.3f, 0.3f), _rng.Range(-0.6f, 0.6f)));
        var muzzle = barrel + dir * 2.74f;
        var hull = Box.Make(BradleyBoxCentre(b.Pos, b.Yaw), BradleyData.HalfExtent, b.Yaw, 0u, ColLayer.Vehicle);
        // Eight probes run from 0.5 m to 4 m past the muzzle in 0.5 m steps. If one lies in the
        // hull (with a -0.1 margin) and more than 0.3 m below barrel height, the shot is held and
        // retried after 0.5 s without counting toward the burst.
        for (var f = 0.5f; f <= 4f; f += 0.5f)
        {
            var probe = muzzle + dir * f;
            if (hull.Contains(probe, -0.1f) && probe.Y < b.Pos.Y + 2.24f - 0.3f)
            {
                b.NextMain = Time + 0.5;
                return;
            }
        }
        // IgnoreEntity keeps the shell from striking the Bradley that fired it. It flies at 100
        // m/s and has an 8 s fuse.
        _objects.Add(new SObject
        {
            Id = NextId(), Kind = 1, Def = ItemDefs.Rockets, Pos = muzzle, Vel = dir * 100f,
            Fuse = Time + 8, Shell = BradleyShell, IgnoreEntity = b.Obj.Id,
        });
        EventAll(new GameEvent { Kind = EvKind.Fx, Flags = 1, Pos = muzzle, Dir = dir }, muzzle, 800f);
        // Shots in a burst are 0.25 s apart, and the fourth starts a 5 s pause. Example: shots at
        // t, t+0.25, t+0.5 and t+0.75, then the next burst at t+5.75.
        b.MainBurst++;
        if (b.MainBurst >= 4)
        {
            b.MainBurst = 0;
            b.NextMain = Time + 5;
            return;
        }
        b.NextMain = Time + 0.25;
    }

    /// <summary>Applies a bullet that struck the Bradley; false when the hit was not on it.</summary>
    private bool BradleyBulletHit(Projectile pr, RayHit hit)
    {
        var b = _bradley;
        // Returning false lets the caller treat the hit as landing on something else.
        if (b == null || hit.Entity != b.Obj.Id) return false;
        var weapon = ItemDefs.Get(pr.Weapon)?.Weapon;
        // Range falloff applies only when the projectile's weapon definition is found; otherwise
        // the factor is 1.
        var fall = weapon != null ? DamageModel.Falloff(weapon, pr.Traveled) : 1f;
        // When no per-type array is sent, the whole damage goes in as type 9. The falloff factor
        // scales only the per-type array.
        var types = pr.DamageTypes == null
            ? DamageModel.OneType(9, pr.Damage)
            : Array.ConvertAll(pr.DamageTypes, t => t * fall);
        // The protection table folds the per-type values into the single damage figure that
        // DamageBradley takes.
        DamageBradley(DamageModel.Protected(types, BradleyData.Protection, 1f), pr.Owner, hit.Point);
        return true;
    }

    /// <summary>Damages the Bradley from a blast whose radius reaches its hull; its own shells are skipped.</summary>
    private void ExplodeBradley(Vector3 pos, ExplosiveDef ex, ServerPlayer owner)
    {
        var b = _bradley;
        // Shells fired by the Bradley's own cannon are excluded, so its gun never damages itself.
        if (b == null || ex == BradleyShell) return;
        var hull = Box.Make(BradleyBoxCentre(b.Pos, b.Yaw), BradleyData.HalfExtent, b.Yaw, 0u, ColLayer.Vehicle);
        // The distance is measured in hull-local space to the nearest point of the box, found by
        // clamping each axis to the half extents. It is zero inside the box. Example: half X of 2
        // and local X of 5 give a nearest X of 2, so the distance is 3.
        var local = hull.ToLocal(pos);
        var nearest = new Vector3(
            MathX.Clamp(local.X, -hull.Half.X, hull.Half.X),
            MathX.Clamp(local.Y, -hull.Half.Y, hull.Half.Y),
            MathX.Clamp(local.Z, -hull.Half.Z, hull.Half.Z));
        var dist = Vector3.Distance(local, nearest);
        if (dist > ex.Radius) return;
        DamageBradley(BradleyData.ExplosionDamage(ex, dist), owner, pos);
    }

    /// <summary>
    /// This is where all Bradley damage ends up, from bullets and from blasts.
    /// </summary>
    private void DamageBradley(float dmg, ServerPlayer by, Vector3 at)
    {
        var b = _bradley;
        // Zero or negative damage is dropped before any hit event, log line or retarget.
        if (b == null || dmg <= 0f) return;
        b.Health -= dmg;
        if (by != null)
            Event(by, new GameEvent { Kind = EvKind.Hit, A = by.Id, B = 0, Value = dmg, Flags = 4 });
        // Logging is throttled to once per 0.5 s. The 720 here is the same full-health figure the
        // snapshot uses.
        if (Time > b.NextHitLog)
        {
            b.NextHitLog = Time + 0.5;
            Log.Info($"bradley: -{dmg:F0}, {b.Health:F0} of 720 left");
        }
        if (by != null)
        {
            // Any player who deals damage becomes the target, replacing the current one.
            b.Target = by;
            b.TargetSeen = Time;
        }
        if (b.Health <= 0f) KillBradley(b, by);
    }

    /// <summary>Blows up the Bradley and rings it with three burning crates of top-tier loot.</summary>
    private void KillBradley(SBradley b, ServerPlayer by)
    {
        // The death effect and blast sit 1.4 m above the hull's origin.
        var at = b.Pos + new Vector3(0, 1.4f, 0);
        EventAll(new GameEvent
        {
            Kind = EvKind.Fx, Flags = 2, Pos = at, A = by != null ? by.Id : (ushort)0, Value = b.Yaw, Seed = b.Obj.Id,
        }, at, 3000f);
        Explode(at, BradleyDeathBlast, by, 0, 0);
        // The entity, its object and _bradley are cleared before the crates spawn. Later hits in
        // the same tick then find no Bradley.
        World.RemoveEntity(b.Obj.Id);
        _objects.Remove(b.Obj);
        _bradley = null;
        for (var k = 0; k < 3; k++)
        {
            // The three crates are spaced 120° apart, each turned by a random amount scaled by 0.8
            // rad, at 3.5–6.5 m from the hull.
            var ang = k * MathF.Tau / 3f + _rng.Next() * 0.8f;
            var pos = b.Pos + new Vector3(MathF.Cos(ang), 0, MathF.Sin(ang)) * _rng.Range(3.5f, 6.5f);
            // The crate's height comes from RestPos, probed from 2 m above the hull's base.
            pos.Y = RestPos(new Vector3(pos.X, b.Pos.Y + 2f, pos.Z), 0f).Y;
            var items = Loot.RollTier("tier_highest", _rng);
            HookLoot(LootKind.Military, pos, items);
            var crate = CreateContainer(LootKind.Military, pos, _rng.Next() * MathF.Tau, "Bradley Crate", 36, items);
            // Each crate gets a 20 s burn timer, which matches the Value of 20 sent with its
            // effect.
            _crateBurns[crate.Id] = Time + 20;
            EventAll(new GameEvent { Kind = EvKind.Fx, Flags = 3, Pos = pos, Value = 20f }, pos, 900f);
        }
        Announce("The Bradley APC has been destroyed" + (by != null ? " by " + by.Name : "") + ".");
        Log.Game($"bradley destroyed by {by?.Name ?? "?"}, 3 crates of tier_highest loot");
    }

    /// <summary>
    /// Hp is health as a percent of 720, rounded up and clamped to 0–100. Example: 360 gives 50,
    /// and 1 gives ceil(0.14)=1, so a live Bradley never shows 0.
    /// </summary>
    private ObjSnap BradleySnap(SBradley b)
    {
        return new ObjSnap
        {
            Id = b.Obj.Id, Kind = 5, Pos = b.Pos, Yaw = b.Yaw, Pitch = b.Pitch, Roll = b.Roll,
            TurretYaw = b.TurretYaw, GunPitch = b.GunPitch,
            Hp = (byte)Math.Clamp((int)MathF.Ceiling(100f * b.Health / 720f), 0, 100),
            Running = b.Speed > 0.2f,
        };
    }

    /// <summary>
    /// Bots wait 0.4 s between placements and humans 0.15 s.
    /// </summary>
    private double BuildCooldown(ServerPlayer p) => p.Bot ? 0.4 : 0.15;

    /// <summary>
    /// The player must be in the match and standing, during the Playing or Plane phase.
    /// </summary>
    private bool CanAct(ServerPlayer p) =>
        p.InMatch && p.Standing && (_phase is MatchPhase.Playing or MatchPhase.Plane);

    /// <summary>The aim direction, falling back to the player's own view when the sent one is insane or strays too far from it.</summary>
    private Vector3 ValidatedAim(ServerPlayer p, ref float yaw, float pitch)
    {
        // The sent aim is rejected as a whole if it fails SaneAim or if yaw (wrapped) or pitch
        // differs from the server's by more than 0.35 rad. Yaw comes back through ref, so the
        // caller places with the same yaw it aimed with.
        if (!PlayerMovement.SaneAim(yaw, pitch)
            || MathF.Abs(MathX.WrapAngle(yaw - p.Yaw)) > 0.35f
            || MathF.Abs(pitch - p.Pitch) > 0.35f)
        {
            yaw = p.Yaw;
            pitch = p.Pitch;
        }
        return MathX.Forward(yaw, MathX.Clamp(pitch, -1.55f, 1.55f));
    }

    private void OnBuild(ServerPlayer p, BlockType type, byte rot, float yaw, float pitch)
    {
        // Building needs the building plan in hand.
        if (!CanAct(p) || p.Held?.DefId != ItemDefs.BuildingPlan) return;
        if (!Enum.IsDefined(type))
        {
            Strike(p, "bad block type");
            return;
        }
        // The cooldown is stamped before the plan is resolved, so rejected attempts also use it
        // up.
        if (Time < _nextBuild.GetValueOrDefault(p.Id)) return;
        _nextBuild[p.Id] = Time + BuildCooldown(p);
        var aim = ValidatedAim(p, ref yaw, pitch);
        // Rotation is masked to 0–3.
        var plan = Buildings.Resolve(type, (byte)(rot & 3), p.Eye, aim, yaw, p.Team, World, Map);
        // The build hook is asked only for valid plans, at a point 3 m along the aim.
        if (plan.Valid && !HookBuild(p, type.ToString(), p.Eye + aim * 3f))
        {
            Notice(p, "You can't build here.");
            return;
        }
        if (!plan.Valid)
        {
            Notice(p, plan.Reason);
            return;
        }
        var (item, amount) = BuildRules.Cost(plan.Type, Grade.Twig);
        // Training makes every piece free, but the later count check still runs and passes at 0.
        if (Training) amount = 0;
        if (p.Inv.Count(item) < amount)
        {
            Notice(p, $"Need {amount} {ItemDefs.Get(item).Name}.");
            return;
        }
        var frame = plan.Frame(Buildings);
        var block = plan.AsBlock();
        // A part blocks placement when its box overlaps a live, non-noclip player's 0.1–1.8 m
        // height band and a 0.35 m circle around their feet. OnRotate and BarsBlockedByPlayer use
        // the same test.
        foreach (var part in BuildGeo.Parts(frame, block, null))
        {
            var box = Box.Make(part.Center, part.Half, part.Yaw, 0u, ColLayer.Building);
            foreach (var other in Players.Values)
            {
                if (other.Alive && !other.Move.Noclip
                    && box.Top > other.Move.Pos.Y + 0.1f && box.Bottom < other.Move.Pos.Y + 1.8f
                    && ColliderWorld.CircleOverlapsBox(ref box, other.Move.Pos.X, other.Move.Pos.Z, 0.35f))
                {
                    Notice(p, "A player is in the way.");
                    return;
                }
            }
        }
        // Materials are taken only after every check has passed.
        p.Inv.Take(item, amount);
        var building = plan.Building;
        // A new building entity is created first so that the block can refer to its id.
        if (plan.NewBuilding != null)
        {
            building = AddEntity(new NetEntity
            {
                Kind = EntKind.Building, Pos = plan.NewBuilding.Origin, Yaw = plan.NewBuilding.Yaw, Team = p.Team,
            }, null).Id;
        }
        var net = new NetEntity
        {
            Kind = EntKind.Block, Ref = building, Type = plan.Type, I = plan.I, K = plan.K, L = plan.L, Rot = plan.Rot,
            Grade = Grade.Twig,
            Health = BuildRules.MaxHealth(plan.Type, Grade.Twig),
            MaxHealth = BuildRules.MaxHealth(plan.Type, Grade.Twig),
            Team = p.Team,
            Pos = Buildings.Buildings[building].ToWorld(BuildGeo.CellLocal(plan.I, plan.K, plan.L)),
            Yaw = Buildings.Buildings[building].Yaw,
        };
        AddEntity(net, null).Owner = p.Id;
        // Recompute runs after the block is added so the building's derived data includes it.
        Buildings.Recompute(building);
        EventAll(new GameEvent { Kind = EvKind.Build, A = p.Id, Pos = net.Pos, Flags = 0 }, net.Pos, 60f);
    }

    /// <summary>A block or deployable of the player's team within reach, or null (with a notice when too far or foreign).</summary>
    private SEntity? OwnedTarget(ServerPlayer p, uint id, float range)
    {
        // Entities flagged World are never valid targets.
        if (!_entities.TryGetValue(id, out var e) || e.Net.World) return null;
        if (e.Kind is not (EntKind.Block or EntKind.Deployable)) return null;
        // Reach is checked before team, so a far foreign piece reports "Too far away."
        if (ClosestDistance(e, p.Eye) > range)
        {
            Notice(p, "Too far away.");
            return null;
        }
        if (e.Net.Team != p.Team)
        {
            Notice(p, "Not your team's structure.");
            return null;
        }
        return e;
    }

    private void OnUpgrade(ServerPlayer p, uint id, Grade grade)
    {
        if (!CanAct(p) || p.Held?.DefId != ItemDefs.Hammer) return;
        var e = OwnedTarget(p, id, 5f);
        if (e == null || e.Kind != EntKind.Block) return;
        // Only upward grade changes are accepted. An equal or lower grade is ignored silently.
        if (!Enum.IsDefined(grade) || grade <= e.Net.Grade) return;
        if (!Buildings.HasPrivilege(p.Team, e.Net.Pos))
        {
            Notice(p, "Building blocked (enemy Tool Cupboard).");
            return;
        }
        // Blocks damaged in the last 15 s cannot be upgraded.
        if (Time - e.LastDamaged < 15)
        {
            Notice(p, "Recently damaged - can't upgrade yet.");
            return;
        }
        var (item, amount) = BuildRules.Cost(e.Net.Type, grade);
        if (Training) amount = 0;
        if (p.Inv.Count(item) < amount)
        {
            Notice(p, $"Need {amount} {ItemDefs.Get(item).Name}.");
            return;
        }
        if (amount > 0) p.Inv.Take(item, amount);
        // The health fraction is carried to the new grade with a floor of 50% and at least 1 hp.
        // Example: 30/100 upgraded to a max of 500 gives max(0.3, 0.5)·500 = 250.
        var frac = e.Net.Health / MathF.Max(1f, e.Net.MaxHealth);
        e.Upgraded = Time;
        e.Net.Grade = grade;
        e.Net.MaxHealth = BuildRules.MaxHealth(e.Net.Type, grade);
        e.Net.Health = MathF.Max(1f, e.Net.MaxHealth * MathF.Max(frac, 0.5f));
        // The building system's copy of the block is kept in step with the network entity.
        if (Buildings.Blocks.TryGetValue(e.Id, out var block))
        {
            block.Grade = grade;
            block.MaxHealth = e.Net.MaxHealth;
            block.Health = e.Net.Health;
        }
        MarkUpdated(e);
        EventAll(new GameEvent { Kind = EvKind.Build, A = p.Id, Pos = e.Net.Pos, Flags = (byte)(1 + (int)grade) }, e.Net.Pos, 60f);
    }

    private void OnRotate(ServerPlayer p, uint id)
    {
        if (!CanAct(p) || p.Held?.DefId != ItemDefs.Hammer) return;
        // The rotate cooldown is spent before the target is checked.
        if (Time < _nextRotate.GetValueOrDefault(p.Id)) return;
        _nextRotate[p.Id] = Time + RotateCooldown;
        var e = OwnedTarget(p, id, 5f);
        if (e == null || e.Kind != EntKind.Block || !Buildings.Blocks.TryGetValue(e.Id, out var block)) return;
        if (!BuildRules.CanRotate(block.Type))
        {
            Notice(p, "That piece can't be rotated.");
            return;
        }
        if (!Buildings.HasPrivilege(p.Team, e.Net.Pos))
        {
            Notice(p, "Building blocked (enemy Tool Cupboard).");
            return;
        }
        if (Time - e.LastDamaged < 15)
        {
            Notice(p, "Recently damaged - can't rotate yet.");
            return;
        }
        // Rotation is allowed only within RotateWindow of the later of creation and last upgrade.
        if (Time - Math.Max(e.Created, e.Upgraded) > RotateWindow)
        {
            Notice(p, "Too long since it was placed or upgraded - can't rotate it now.");
            return;
        }
        // A block with a door or bars fitted must be cleared before it can turn.
        if (Buildings.DoorOn.ContainsKey(block.Id))
        {
            Notice(p, "Take the door or bars off first.");
            return;
        }
        var rot = BuildRules.RotatedOnce(block);
        // Only stairs are checked for players in the way. The check uses a copy with the new
        // rotation, so the live block stays untouched until it passes.
        if (block.Type == BlockType.Stairs)
        {
            var turned = new Block { Building = block.Building, Type = block.Type, I = block.I, K = block.K, L = block.L, Rot = rot };
            foreach (var part in BuildGeo.Parts(Buildings.Buildings[block.Building], turned, null))
            {
                var box = Box.Make(part.Center, part.Half, part.Yaw, 0u, ColLayer.Building);
                foreach (var other in Players.Values)
                {
                    if (other.Alive && !other.Move.Noclip
                        && box.Top > other.Move.Pos.Y + 0.1f && box.Bottom < other.Move.Pos.Y + 1.8f
                        && ColliderWorld.CircleOverlapsBox(ref box, other.Move.Pos.X, other.Move.Pos.Z, 0.35f))
                    {
                        Notice(p, "A player is in the way.");
                        return;
                    }
                }
            }
        }
        // The block and net rotation change together, then colliders are refreshed and the
        // building is recomputed.
        block.Rot = rot;
        e.Net.Rot = rot;
        EntityColliders.Refresh(e.Net, World, Buildings);
        Buildings.Recompute(block.Building);
        MarkUpdated(e);
        EventAll(new GameEvent { Kind = EvKind.Build, A = p.Id, Pos = e.Net.Pos, Flags = (byte)(1 + (int)block.Grade) }, e.Net.Pos, 60f);
    }

    /// <summary>Takes down a block with a partial refund by remaining health, or picks an empty deployable back up.</summary>
    private void OnDemolish(ServerPlayer p, uint id)
    {
        if (!CanAct(p) || p.Held?.DefId != ItemDefs.Hammer) return;
        var e = OwnedTarget(p, id, 5f);
        if (e == null) return;
        if (e.Kind == EntKind.Block)
        {
            var (item, amount) = BuildRules.Cost(e.Net.Type, e.Net.Grade);
            // The refund is half the cost times the health fraction, truncated. Example: a cost of
            // 300 at 50% health gives 75. Training refunds nothing.
            var refund = Training ? 0 : (int)(amount * 0.5f * e.Net.Health / MathF.Max(1f, e.Net.MaxHealth));
            if (refund > 0)
            {
                var left = p.Inv.Give(new Item(item, refund, 0));
                // Whatever does not fit in the inventory is dropped at the player's feet.
                if (left > 0) DropItem(new Item(item, left, 0), p.Move.Pos);
            }
            DestroyBlock(e, 2);
            return;
        }
        var def = ItemDefs.Get(e.Net.Def);
        // A deployable with anything in its container is refused.
        if (e.Items != null && !e.Items.IsEmpty)
        {
            Notice(p, "Empty it first.");
            return;
        }
        // A deployable always comes back as one item, whatever its health.
        if (p.Inv.Give(new Item(def.Id, 1, 0)) > 0)
            DropItem(new Item(def.Id, 1, 0), p.Move.Pos);
        DestroyEntity(e, 0);
    }

    /// <summary>Whether a living player stands where window bars would go.</summary>
    private bool BarsBlockedByPlayer(Block win, bool metal)
    {
        foreach (var part in BuildGeo.WindowBarParts(Buildings.Buildings[win.Building], win, metal, null))
        {
            // The bar parts are tested on the Deployable layer, with the same player clearance
            // test as building.
            var box = Box.Make(part.Center, part.Half, part.Yaw, 0u, ColLayer.Deployable);
            foreach (var other in Players.Values)
            {
                if (other.Alive && !other.Move.Noclip
                    && box.Top > other.Move.Pos.Y + 0.1f && box.Bottom < other.Move.Pos.Y + 1.8f
                    && ColliderWorld.CircleOverlapsBox(ref box, other.Move.Pos.X, other.Move.Pos.Z, 0.35f))
                    return true;
            }
        }
        return false;
    }

    private void OnDeploy(ServerPlayer p, int slot, byte rot, float yaw, float pitch)
    {
        // The request must name the active belt slot.
        if (!CanAct(p) || slot != p.ActiveSlot) return;
        var held = p.Held;
        var def = held?.Def;
        if (def?.Deploy == null) return;
        // The hook is asked at the eye position, before the cooldown is touched.
        if (!HookBuild(p, def.Short, p.Eye))
        {
            Notice(p, "You can't place that here.");
            return;
        }
        if (Time < _nextBuild.GetValueOrDefault(p.Id)) return;
        // Deploys use the same _nextBuild dictionary as building, so the two throttle each other.
        _nextBuild[p.Id] = Time + 0.3;
        var aim = ValidatedAim(p, ref yaw, pitch);
        var plan = DeployPlanner.Resolve(def, p.Eye, aim, yaw, (byte)(rot & 3), p.Team, World, Buildings, Map);
        if (!plan.Valid)
        {
            Notice(p, plan.Reason);
            return;
        }
        var dep = def.Deploy;
        // The bars check runs only when the plan's doorway is a known block. The metal flag is
        // whether the def id equals 524.
        if (dep.Kind == DeployKind.WindowBars && Buildings.Blocks.TryGetValue(plan.Doorway, out var win)
            && BarsBlockedByPlayer(win, def.Id == 524))
        {
            Notice(p, "A player is in the way.");
            return;
        }
        var net = new NetEntity
        {
            Kind = EntKind.Deployable, Def = def.Id, Pos = plan.Pos, Yaw = plan.Yaw, Ref = plan.Doorway,
            Team = p.Team, Health = dep.Health, MaxHealth = dep.Health,
        };
        // A container is made only for deployables that open.
        var items = dep.Opens ? new ItemContainer(dep.Slots) : null;
        var e = AddEntity(net, items);
        e.Owner = p.Id;
        if (dep.Kind == DeployKind.ShotgunTrap) e.Ammo = 30;
        if (dep.Kind == DeployKind.AutoTurret) TurretPlaced(e);
        // One item is used up, the slot is nulled when it runs out, and Version is bumped after
        // the belt change.
        held.Amount--;
        if (held.Amount <= 0) p.Inv.Belt[slot] = null;
        p.Inv.Belt.Version++;
        EventAll(new GameEvent { Kind = EvKind.Build, A = p.Id, Def = def.Id, Pos = plan.Pos, Flags = 10 }, plan.Pos, 60f);
    }

    /// <summary>The cargo state of a hull, or null.</summary>
    private CargoState? CargoOf(SVehicle v)
    {
        // Hulls are matched by reference.
        foreach (var c in _cargos) if (c.V == v) return c;
        return null;
    }

    /// <summary>
    /// The state for a cargo hull, making one for a hull that does not have one yet. The hull is
    /// first dropped onto the water surface where it is. Null for any other hull.
    /// </summary>
    private CargoState? CargoAdopt(SVehicle v)
    {
        // Any hull that is not a cargo ship gets null and no state.
        if (v.Def.Type != VehicleType.CargoShip) return null;
        var c = CargoOf(v);
        if (c != null) return c;
        var water = Map.WaterLevel(v.State.Pos.X, v.State.Pos.Z);
        // A water level of float.MinValue means there is no water here, and the hull keeps its
        // height.
        if (water > float.MinValue)
        {
            v.State.Pos.Y = water;
            // The object's position is synced so it matches the lowered hull.
            v.Obj.Pos = v.State.Pos;
        }
        c = new CargoState { V = v };
        _cargos.Add(c);
        CargoColliders(c);
        Log.Game($"cargo ship {v.Obj.Id}: taken on (made outside a mission) at {v.State.Pos.X:F0},{v.State.Pos.Z:F0}");
        return c;
    }

    /// <summary>
    /// Puts a cargo ship at this anchor, floating at the water level there, with its colliders in
    /// the world, and sounds its horn. Returns the hull.
    /// </summary>
    private SVehicle SpawnCargoShip(Vector3 pos, float yaw)
    {
        var water = Map.WaterLevel(pos.X, pos.Z);
        // The anchor is lifted or lowered to the water surface when there is water; otherwise its
        // given height stands.
        if (water > float.MinValue) pos.Y = water;
        var v = AddVehicle(VehicleDefs.Get(VehicleType.CargoShip), pos, yaw);
        var c = new CargoState { V = v };
        _cargos.Add(c);
        CargoColliders(c);
        CargoHorn(v);
        // The logged depth is the water level minus the terrain height at the anchor.
        Log.Game($"cargo ship {v.Obj.Id}: at anchor at {pos.X:F0},{pos.Z:F0}, " +
                 $"{Map.WaterLevel(pos.X, pos.Z) - Map.Height(pos.X, pos.Z):F0} m of water under it");
        return v;
    }

    /// <summary>The arrival horn, sounded 30 m over the hull and heard far out over the water.</summary>
    private void CargoHorn(SVehicle v)
    {
        // The horn is placed 30 m above the hull and sent to players within 4500.
        var at = v.State.Pos + new Vector3(0, 30, 0);
        EventAll(new GameEvent
        {
            Kind = EvKind.Fx, Flags = 9, Pos = at,
        }, at, 4500f);
    }

    /// <summary>Takes the driver off the helm, clears the hull's colliders and drops it from the cargo, vehicle and object lists.</summary>
    private void RemoveCargoShip(SVehicle v)
    {
        var c = CargoOf(v);
        // A hull with no cargo state is left alone and is not removed from any list.
        if (c == null) return;
        // The driver leaves the helm before the colliders go.
        if (v.Driver != null) CargoLeaveHelm(v.Driver, v);
        CargoShipData.RemoveColliders(World, v.Obj.Id);
        _cargos.Remove(c);
        _vehicles.Remove(v);
        _objects.Remove(v.Obj);
    }

    /// <summary>Drops every hull's colliders and empties <see cref="_cargos"/>, the hint times and the harbor docks.</summary>
    private void ClearCargoShips()
    {
        // Only colliders and cargo records are cleared here. Hulls stay in _vehicles and _objects.
        foreach (var c in _cargos)
            CargoShipData.RemoveColliders(World, c.V.Obj.Id);
        _cargos.Clear();
        _cargoHintAt.Clear();
        _harborDocks.Clear();
    }

    /// <summary>Puts a hull's colliders where the hull is now; skips when the pose has not moved since they were last written.</summary>
    private void CargoColliders(CargoState c)
    {
        var v = c.V.State;
        // The pose is compared exactly, so any movement or turn rewrites the colliders under the
        // hull's object id.
        if (c.ColPos == v.Pos && c.ColYaw == v.Yaw) return;
        CargoShipData.AddColliders(World, c.V.Obj.Id, v.Pos, v.Yaw);
        c.ColPos = v.Pos;
        c.ColYaw = v.Yaw;
    }

    /// <summary>Living NPCs on a hull's deck.</summary>
    private int CargoHostiles(SVehicle v)
    {
        var n = 0;
        foreach (var bot in Players.Values)
            if (bot.Npc && bot.Alive && CargoShipData.OnDeck(v.State.Pos, v.State.Yaw, bot.Move.Pos)) n++;
        return n;
    }
}
