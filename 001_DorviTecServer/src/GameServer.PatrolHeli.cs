/*
 * Runs the single attack helicopter kept in `_heli`, and also holds a few other per-tick server
 * jobs. Spawning places the helicopter outside the map centre it targets. Each tick it steers
 * toward an orbit around that centre or its target, rebuilds its collision box in `World`, and
 * fires gun bursts and rocket volleys. Bullets and explosions pass their damage through
 * `DamagePatrolHeli`, which starts the death fall; `HeliFall` ends in a crash blast and loot
 * crates and clears `_heli`. The rest covers bot loot hand-over, per-stage tick timing reports,
 * the plane-rider count broadcast, plane jumps, player input budgeting and light flags.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text;
using LiteNetLib;
using DorviTec.Bots;
using DorviTec.Combat;
using DorviTec.Items;
using DorviTec.Net;
using DorviTec.Physics;
using DorviTec.Vehicles;

namespace DorviTec.Server;

public sealed partial class GameServer : INetEventListener
{
    /// <summary>A bot sent to fetch items hands over everything it carries in its main inventory, except the ammo its belt weapons use.</summary>
    void HandOver(ServerPlayer bot, ushort toId)
    {
        // Only a bot on a Loot order given by this recipient hands anything over. An early return
        // here leaves the order in place.
        if (bot.Order.Kind != BotOrderKind.Loot || bot.Order.By != toId) return;
        if (!Players.TryGetValue(toId, out ServerPlayer to) || !to.Alive || Vector3.Distance(to.Move.Pos, bot.Move.Pos) > TradeReach) return;

        // Ammo ids of every belt weapon are kept back so the bot can still fire. An ammo id of 0
        // means there is no ammo item and is not added.
        var keepAmmo = new HashSet<ushort>();
        foreach (Item belt in bot.Inv.Belt.Items)
        {
            WeaponDef weapon = belt.Def?.Weapon;
            if (weapon is not null)
            {
                ushort ammo = ItemDefs.AmmoItem(weapon.Ammo);
                if (ammo != 0) keepAmmo.Add(ammo);
            }
        }

        int given = 0;
        var names = new List<string>();
        for (int slot = 0; slot < bot.Inv.Main.Size; slot++)
        {
            Item item = bot.Inv.Main[slot];
            if (item is null || keepAmmo.Contains(item.DefId)) continue;
            int before = item.Amount;
            // Give returns the amount it could not place. Example: with a stack of 30, a return of
            // 10 leaves 10 in the slot, a return of 30 skips the slot, and a return of 0 empties
            // it.
            int left = to.Inv.Give(item);
            if (left >= before) continue;
            if (left <= 0) bot.Inv.Main[slot] = null;
            else
            {
                item.Amount = left;
                // The slot is not reassigned when only the amount changes, so the version is
                // raised by hand to mark the inventory as changed.
                bot.Inv.Main.Version++;
            }
            given++;
            // At most four names are listed and the rest are only counted. Six stacks given gives
            // four names plus " and 2 more".
            if (names.Count < 4) names.Add(item.Def?.Name ?? "item");
        }
        // The order is cleared even when nothing moved, so the bot does not keep the loot order.
        bot.Order = default;

        string message = given != 0
            ? $"{bot.Name} brought you {string.Join(", ", names)}{(given > names.Count ? $" and {given - names.Count} more" : "")}."
            : bot.Name + " is back: it found nothing you can carry.";
        Notice(to, message);
    }

    SPatrolHeli SpawnPatrolHeli(Vector3 centre, float health = 0f)
    {
        // Only one helicopter exists at a time, so any current one and its world entity are
        // removed first.
        RemovePatrolHeli();
        float angle = _rng.Next() * 6.2831855f;
        Vector3 dir = new Vector3(MathF.Cos(angle), 0f, MathF.Sin(angle));
        // The start lies on the far side of a random heading from the centre. It is at most 900
        // units away, or 90% of the map half-size if that is smaller, then clamped to 97% of the
        // half-size.
        Vector3 start = centre - dir * MathF.Min(900f, Map.Half * 0.9f);
        start.X = Math.Clamp(start.X, -Map.Half * 0.97f, Map.Half * 0.97f);
        start.Z = Math.Clamp(start.Z, -Map.Half * 0.97f, Map.Half * 0.97f);
        // The start height is at least 62 above the centre (the orbit height of 32 plus 30) and at
        // least 30 above the map's maximum height.
        start.Y = MathF.Max(centre.Y + 32f + 30f, Map.MaxHeight + 30f);

        var heli = new SPatrolHeli
        {
            Pos = start,
            Centre = centre,
            Health = health > 0f ? health : 1500f,
            Angle = MathF.Atan2(start.Z - centre.Z, start.X - centre.X),
            Way = _rng.Chance(0.5f) ? 1 : -1,
        };
        heli.MaxHealth = heli.Health;
        heli.Yaw = MathF.Atan2(-(centre.X - start.X), -(centre.Z - start.Z));
        // Kind 5 and Def 1 match the values `HeliSnap` reports.
        heli.Obj = new SObject { Id = NextId(), Kind = 5, Def = 1, Pos = start };
        _objects.Add(heli.Obj);
        _heli = heli;
        Log.Game($"patrol helicopter: on its way to {centre.X:F0},{centre.Z:F0} from {start.X:F0},{start.Z:F0}, {heli.Health:F0} health");
        return heli;
    }

    void RemovePatrolHeli()
    {
        if (_heli == null) return;
        World.RemoveEntity(_heli.Obj.Id);
        _objects.Remove(_heli.Obj);
        _heli = null;
    }

    string AdminHeli(ServerPlayer p, string[] args)
    {
        // Subcommands are read from args[2]: "off", "status", "hit" with an amount in args[3], and
        // "here". Anything else spawns the helicopter over the caller.
        if (args.Length > 2 && args[2] == "off")
        {
            RemovePatrolHeli();
            return "helicopter removed";
        }
        if (args.Length > 2 && args[2] == "status")
        {
            if (_heli != null)
                return $"pos {_heli.Pos.X:F0},{_heli.Pos.Y:F0},{_heli.Pos.Z:F0} hp {_heli.Health:F0} of {_heli.MaxHealth:F0} arrived {_heli.Arrived} dying {_heli.Dying} target {_heli.Target?.Name ?? "none"} speed {_heli.Vel.Length():F1}";
            return "no helicopter";
        }
        if (args.Length > 3 && args[2] == "hit")
        {
            if (_heli == null) return "no helicopter";
            // The amount is parsed with invariant culture, so the decimal mark is always '.'.
            DamagePatrolHeli(float.Parse(args[3], CultureInfo.InvariantCulture), p, _heli.Pos);
            return $"health {_heli?.Health ?? 0f:F0}";
        }
        SPatrolHeli heli = SpawnPatrolHeli(p.Move.Pos);
        if (args.Length > 2 && args[2] == "here")
        {
            // "here" skips the approach: the helicopter is put straight onto the 55-radius,
            // 32-high orbit around the caller. Because Arrived is set here, the arrival branch in
            // the tick never runs, so its announcement and first weapon delays are skipped.
            heli.Pos = PatrolHeliData.OrbitPoint(p.Move.Pos, heli.Angle, 55f, 32f);
            heli.Obj.Pos = heli.Pos;
            heli.Arrived = true;
        }
        return $"helicopter {heli.Obj.Id} at {heli.Pos.X:F0},{heli.Pos.Y:F0},{heli.Pos.Z:F0}";
    }

    void TickPatrolHeli()
    {
        SPatrolHeli heli = _heli;
        // Nothing moves outside the Playing and Plane phases. Motion uses a fixed 1/30 s step per
        // call, not measured elapsed time.
        if (heli == null || _phase is not (MatchPhase.Playing or MatchPhase.Plane)) return;
        const float dt = 1f / 30f;
        if (heli.Dying)
        {
            HeliFall(heli, dt);
            return;
        }

        Vector3 muzzle = HeliMuzzle(heli);
        // Every 0.7 s the nearest eligible player within 260 is picked: alive, in the match, not
        // an NPC, not in the air, not under a safe zone, and in line of sight at chest height.
        if (Time >= heli.NextScan)
        {
            heli.NextScan = Time + 0.7f;
            ServerPlayer best = null;
            float bestDist = float.MaxValue;
            foreach (ServerPlayer r in Players.Values)
            {
                if (r.Npc || r.Vanish || !r.Alive || !r.InMatch) continue;
                if (r.Move.Mode is MoveMode.InPlane or MoveMode.Freefall or MoveMode.Parachute) continue;
                float dist = Vector3.Distance(r.Move.Pos, heli.Pos);
                // The distance test runs before the safe-zone and line-of-sight checks, so those
                // costlier checks only run for closer candidates.
                if (dist > 260f || dist >= bestDist) continue;
                if (ProtectingSafeZone(r.Move.Pos) is not null) continue;
                if (!World.LineOfSight(muzzle, r.Move.Pos + new Vector3(0f, 1.2f, 0f), heli.Obj.Id)) continue;
                best = r;
                bestDist = dist;
            }
            // Finding no one keeps the old target. A target is dropped only by the death, match or
            // 12-second-unseen check below.
            if (best != null)
            {
                heli.Target = best;
                heli.TargetSeen = Time;
            }
        }
        ServerPlayer target = heli.Target;
        if (target != null && (!target.Alive || !target.InMatch || Time - heli.TargetSeen > 12d)) heli.Target = null;

        // The helicopter orbits the target only while the target is within 500 of the centre, so a
        // fleeing player cannot drag it away. The focus height is raised to ground or water level.
        Vector3 focus = heli.Target != null && Vector3.Distance(heli.Target.Move.Pos, heli.Centre) < 500f ? heli.Target.Move.Pos : heli.Centre;
        focus.Y = MathF.Max(focus.Y, MathF.Max(Map.Height(focus.X, focus.Z), Map.WaterLevel(focus.X, focus.Z)));
        // Arrival is horizontal distance under 115. The first gun burst follows 6 s later and
        // rockets 16 s later.
        if (!heli.Arrived && MathX.Dist2D(heli.Pos, heli.Centre) < 115f)
        {
            heli.Arrived = true;
            heli.NextGun = Time + 6d;
            heli.NextRocket = Time + 6d + 10d;
            Announce("The attack helicopter is here. Shoot it down!");
        }
        // 16/55 rad/s on a 55-radius orbit gives about 16 units/s along the circle. Way sets the
        // direction.
        if (heli.Arrived) heli.Angle += heli.Way * 16f / 55f * dt;

        Vector3 goal = PatrolHeliData.OrbitPoint(focus, heli.Angle, 55f, 32f);
        // The speed argument is 42 while approaching and 24 once orbiting.
        heli.Vel = PatrolHeliData.Steer(heli.Pos, heli.Vel, goal, heli.Arrived ? 24f : 42f, dt);
        // The floor is the highest of terrain one velocity-second ahead, terrain below and water,
        // plus 18. Below it, vertical speed becomes at least min(8, 2·gap+1); a gap of 3 gives 7.
        float floor = MathF.Max(Map.Height(heli.Pos.X + heli.Vel.X, heli.Pos.Z + heli.Vel.Z), MathF.Max(Map.Height(heli.Pos.X, heli.Pos.Z), Map.WaterLevel(heli.Pos.X, heli.Pos.Z))) + 18f;
        if (heli.Pos.Y < floor) heli.Vel.Y = MathF.Max(heli.Vel.Y, MathF.Min(8f, (floor - heli.Pos.Y) * 2f + 1f));
        heli.Pos += heli.Vel * dt;
        heli.Obj.Pos = heli.Pos;

        float wantYaw = heli.Yaw;
        if (heli.Target != null)
        {
            Vector3 toTarget = heli.Target.Move.Pos - heli.Pos;
            wantYaw = MathF.Atan2(-toTarget.X, -toTarget.Z);
        }
        else if (heli.Vel.X * heli.Vel.X + heli.Vel.Z * heli.Vel.Z > 4f)
            wantYaw = MathF.Atan2(-heli.Vel.X, -heli.Vel.Z);
        // The helicopter turns at most 1.6 rad/s. It faces the target, or else its travel
        // direction when horizontal speed exceeds 2 (squared speed 4); otherwise it keeps its yaw.
        heli.Yaw = MathX.WrapAngle(heli.Yaw + MathX.Clamp(MathX.WrapAngle(wantYaw - heli.Yaw), -1.6f * dt, 1.6f * dt));
        Vector3 forward = MathX.FlatForward(heli.Yaw);
        Vector3 right = MathX.FlatRight(heli.Yaw);
        // Pitch and roll ease toward tilts set by forward and sideways speed. Example: forward
        // speed 20 gives a pitch target of −0.24, inside the −0.4 to 0.25 clamp.
        heli.Pitch = MathX.Lerp(heli.Pitch, MathX.Clamp(-0.012f * Vector3.Dot(heli.Vel, forward), -0.4f, 0.25f), MathF.Min(1f, dt * 2.5f));
        heli.Roll = MathX.Lerp(heli.Roll, MathX.Clamp(0.02f * Vector3.Dot(heli.Vel, right), -0.4f, 0.4f), MathF.Min(1f, dt * 2.5f));

        // The collision box is rebuilt every tick at the new pose, carrying the object id that
        // `PatrolHeliBulletHit` matches hits against.
        World.RemoveEntity(heli.Obj.Id);
        World.Add(Box.Make(PatrolHeliData.BoxCentre(heli.Pos, heli.Yaw), PatrolHeliData.HalfExtent, heli.Yaw, heli.Obj.Id, ColLayer.Vehicle));

        // It fires only while the target was seen in the last 1.5 s. TargetSeen is refreshed by a
        // scan pick or by taking damage from that player.
        if (heli.Target != null && heli.Arrived && Time - heli.TargetSeen < 1.5)
        {
            HeliGuns(heli);
            HeliRockets(heli);
        }
    }

    static Vector3 HeliMuzzle(SPatrolHeli h) => h.Pos + MathX.FlatForward(h.Yaw) * 3.6f + new Vector3(0f, 0.2f, 0f);

    void HeliGuns(SPatrolHeli h)
    {
        // Each call fires at most one round: 9 rounds 0.11 s apart, then a 6 s pause.
        if (Time < h.NextGun || h.Target is not { } target) return;
        Vector3 muzzle = HeliMuzzle(h);
        Vector3 toTarget = target.Move.Pos + new Vector3(0f, 1.1f, 0f) - muzzle;
        float dist = toTarget.Length();
        if (dist < 3f || dist > 160f) return;

        // The spread is 2.8 degrees in radians, added per axis before normalising.
        float spread = 0.04886922f;
        Vector3 dir = Vector3.Normalize(toTarget / dist + new Vector3(_rng.Range(-spread, spread), _rng.Range(-spread, spread), _rng.Range(-spread, spread)));
        RayHit hit = World.Raycast(muzzle, dir, dist + 8f, ColLayer.All, h.Obj.Id, false);
        // miss is the distance between the shot ray and the chest point. Damage lands only if
        // nothing blocks the ray short of the target (within 0.4) and miss is under 0.65. It is 5,
        // reduced by chest protection.
        float miss = Vector3.Cross(target.Move.Pos + new Vector3(0f, 1.1f, 0f) - muzzle, dir).Length();
        if ((!hit.Hit || hit.Dist > dist - 0.4f) && miss < 0.65f)
            ApplyDamage(target, 5f * (1f - target.Inv.Protection(HitArea.Chest, false, false)), null, 0, DamageType.Bullet, false, dir);

        // A tracer is sent for every round, hit or not, ending at the hit or at dist+8.
        EventAll(new GameEvent { Kind = EvKind.PatrolHeli, Flags = 4, Pos = muzzle, Dir = dir, Value = hit.Hit ? hit.Dist : dist + 8f }, muzzle, 500f, null, null);
        h.GunBurst++;
        if (h.GunBurst >= 9)
        {
            h.GunBurst = 0;
            h.NextGun = Time + 6d;
            return;
        }
        h.NextGun = Time + 0.11f;
    }

    void HeliRockets(SPatrolHeli h)
    {
        if (Time < h.NextRocket || h.Target is not { } target) return;
        float dist = Vector3.Distance(target.Move.Pos, h.Pos);
        // Rockets are used only between 25 and 150 units from the target.
        if (dist < 25f || dist > 150f) return;

        if (h.RocketBurst == 0)
        {
            // Before the first rocket of a volley there is a 3 s warning. RocketAt goes back to −1
            // after each volley so the next volley warns again.
            if (h.RocketAt < 0d)
            {
                h.RocketAt = Time + 3d;
                EventAll(new GameEvent { Kind = EvKind.PatrolHeli, Flags = 8, Pos = h.Pos }, h.Pos, 700f, null, null);
                Notice(target, "The helicopter is about to fire rockets at you: take cover!");
            }
            // While the warning runs, NextRocket is not changed, so this is checked again each
            // tick.
            if (Time < h.RocketAt) return;
        }

        float scatter = 5f;
        // Aim is scattered up to 5 units sideways. Rockets alternate between 2.4 units right and
        // left, fly at 34 with an 8 s fuse, and come three per volley 0.35 s apart, then 24 s of
        // rest.
        Vector3 aim = target.Move.Pos + new Vector3(_rng.Range(-scatter, scatter), 0.2f, _rng.Range(-scatter, scatter));
        Vector3 from = h.Pos + new Vector3(0f, -0.6f, 0f) + MathX.FlatRight(h.Yaw) * (h.RocketBurst % 2 == 0 ? 2.4f : -2.4f);
        Vector3 dir = Vector3.Normalize(aim - from);
        // `ExplodePatrolHeli` ignores the `HeliRocket` shell, so these rockets never damage the
        // helicopter.
        _objects.Add(new SObject { Id = NextId(), Kind = 1, Def = ItemDefs.Rockets, Pos = from + dir * 1.5f, Vel = dir * 34f, Fuse = Time + 8d, Shell = HeliRocket });
        EventAll(new GameEvent { Kind = EvKind.PatrolHeli, Flags = 5, Pos = from, Dir = dir }, from, 800f, null, null);
        h.RocketBurst++;
        if (h.RocketBurst >= 3)
        {
            h.RocketBurst = 0;
            h.RocketAt = -1d;
            h.NextRocket = Time + 24d;
            return;
        }
        h.NextRocket = Time + 0.35f;
    }

    bool PatrolHeliBulletHit(Projectile pr, RayHit hit)
    {
        SPatrolHeli heli = _heli;
        if (heli == null || hit.Entity != heli.Obj.Id) return false;
        WeaponDef weapon = ItemDefs.Get(pr.Weapon)?.Weapon;
        // Damage falls off with distance travelled when the weapon definition is found; otherwise
        // no falloff applies. Returning true marks the hit as taken by the helicopter.
        float falloff = weapon is not null ? DamageModel.Falloff(weapon, pr.Traveled) : 1f;
        DamagePatrolHeli(PatrolHeliData.BulletDamage(pr.DamageTypes, pr.Damage, falloff), pr.Owner, hit.Point);
        return true;
    }

    void ExplodePatrolHeli(Vector3 pos, ExplosiveDef ex, ServerPlayer owner)
    {
        SPatrolHeli heli = _heli;
        if (heli == null || heli.Dying || ReferenceEquals(ex, HeliRocket) || ReferenceEquals(ex, HeliDeathBlast)) return;
        // This box uses id 0 and is never added to `World`; it only converts the blast point to
        // box space.
        Box box = Box.Make(PatrolHeliData.BoxCentre(heli.Pos, heli.Yaw), PatrolHeliData.HalfExtent, heli.Yaw, 0u, ColLayer.Vehicle);
        Vector3 local = box.ToLocal(pos);
        Vector3 nearest = new Vector3(MathX.Clamp(local.X, -box.Half.X, box.Half.X), MathX.Clamp(local.Y, -box.Half.Y, box.Half.Y), MathX.Clamp(local.Z, -box.Half.Z, box.Half.Z));
        // The distance runs to the nearest point on the box, and is 0 inside it. Example: local X
        // 5 with half-width 2 gives 3.
        float dist = Vector3.Distance(local, nearest);
        if (dist > ex.Radius) return;
        DamagePatrolHeli(PatrolHeliData.ExplosionDamage(ex, dist), owner, pos);
    }

    void DamagePatrolHeli(float dmg, ServerPlayer by, Vector3 at)
    {
        SPatrolHeli heli = _heli;
        // A dying helicopter and non-positive damage are ignored.
        if (heli == null || heli.Dying || dmg <= 0f) return;
        heli.Health -= dmg;
        if (by != null) Event(by, new GameEvent { Kind = EvKind.Hit, A = by.Id, B = 0, Value = dmg, Flags = 4 });
        // Damage is logged at most once every 0.5 s.
        if (Time > heli.NextHitLog)
        {
            heli.NextHitLog = Time + 0.5;
            Log.Info($"patrol helicopter: -{dmg:F0}, {heli.Health:F0} of {heli.MaxHealth:F0} left");
        }
        // A living human attacker becomes the target at once, even beyond scan range, and
        // TargetSeen is reset.
        if (by != null && !by.Npc && by.Alive)
        {
            heli.Target = by;
            heli.TargetSeen = Time;
        }
        if (heli.Health > 0f) return;

        heli.Health = 0f;
        heli.Dying = true;
        heli.DyingAt = Time;
        heli.KilledBy = by;
        heli.Target = null;
        // The collision box is removed at death but `_heli` stays set, so the tick keeps calling
        // `HeliFall` and snapshots report it as not running.
        World.RemoveEntity(heli.Obj.Id);
        EventAll(new GameEvent { Kind = EvKind.PatrolHeli, Flags = 6, Pos = heli.Pos, Seed = heli.Obj.Id }, heli.Pos, 3000f, null, null);
        Announce("The attack helicopter is going down" + (by != null ? " - shot down by " + by.Name : "") + "!");
    }

    void HeliFall(SPatrolHeli h, float dt)
    {
        // During the fall, gravity is 7, horizontal speed decays 30% per second, and the spin is
        // 3.2 rad/s.
        h.Vel.Y -= 7f * dt;
        h.Vel.X *= 1f - 0.3f * dt;
        h.Vel.Z *= 1f - 0.3f * dt;
        h.Yaw = MathX.WrapAngle(h.Yaw + 3.2f * dt);
        h.Pitch = MathX.Lerp(h.Pitch, -0.25f, dt);
        h.Roll = MathX.Lerp(h.Roll, 0.3f, dt);
        h.Pos += h.Vel * dt;
        h.Obj.Pos = h.Pos;

        float ground = MathF.Max(World.GroundHeight(h.Pos.X, h.Pos.Z, 1.5f, h.Pos.Y + 1f, _heliScratch), Map.WaterLevel(h.Pos.X, h.Pos.Z));
        // The crash happens within 1.2 of ground or water, or 7 s after death, whichever comes
        // first.
        if (h.Pos.Y > ground + 1.2f && Time - h.DyingAt < 7d) return;

        Vector3 crash = new Vector3(h.Pos.X, MathF.Max(h.Pos.Y, ground + 1f), h.Pos.Z);
        EventAll(new GameEvent { Kind = EvKind.PatrolHeli, Flags = 7, Pos = crash, A = h.KilledBy?.Id ?? (ushort)0, Value = h.Yaw, Seed = h.Obj.Id }, crash, 3000f, null, null);
        _objects.Remove(h.Obj);
        // `_heli` is cleared before the blast, so `ExplodePatrolHeli` returns at its null check.
        _heli = null;
        Explode(crash, HeliDeathBlast, h.KilledBy, 0, 0);

        // Crates spawn only if the crash is on land (terrain above water level minus 0.3). There
        // are two, about π apart plus up to 0.8 rad, and 3.5–6 units out.
        bool onLand = Map.Height(crash.X, crash.Z) > Map.WaterLevel(crash.X, crash.Z) - 0.3f;
        for (int i = 0; onLand && i < 2; i++)
        {
            float angle = i * 6.2831855f / 2f + _rng.Next() * 0.8f;
            Vector3 spot = crash + new Vector3(MathF.Cos(angle), 0f, MathF.Sin(angle)) * _rng.Range(3.5f, 6f);
            spot.Y = RestPos(new Vector3(spot.X, crash.Y + 1f, spot.Z), 0f).Y;
            List<Item> items = Loot.RollTier("tier_highest", _rng);
            HookLoot(LootKind.Military, spot, items);
            SEntity crate = CreateContainer(LootKind.Military, spot, _rng.Next() * 6.2831855f, "Helicopter Crate", 36, items);
            // An entry 8 s ahead is stored for the crate, matching the Value 8 sent in the event
            // below.
            _crateBurns[crate.Id] = Time + 8d;
            EventAll(new GameEvent { Kind = EvKind.PatrolHeli, Flags = 3, Pos = spot, Value = 8f }, spot, 900f, null, null);
        }
        Announce("The attack helicopter has been destroyed.");
        Log.Game($"patrol helicopter destroyed by {h.KilledBy?.Name ?? "?"} at {crash.X:F0},{crash.Z:F0}");
        _mCheckAt = 0d;
    }

    /// <summary>
    /// Hp is health as a percentage rounded up and clamped to 0–100, with MaxHealth floored at 1; 1
    /// of 1500 gives 1.
    /// </summary>
    ObjSnap HeliSnap(SPatrolHeli h) => new ObjSnap
    {
        Id = h.Obj.Id,
        Kind = 5,
        Def = 1,
        Pos = h.Pos,
        Yaw = h.Yaw,
        Pitch = h.Pitch,
        Roll = h.Roll,
        Hp = (byte)Math.Clamp((int)MathF.Ceiling(100f * h.Health / MathF.Max(1f, h.MaxHealth)), 0, 100),
        Running = !h.Dying,
    };

    ObjSnap TurretSnap(SObject o)
    {
        // The helicopter and Bradley objects get full pose snapshots; other objects get id, def,
        // kind and position only.
        if (_heli != null && ReferenceEquals(o, _heli.Obj)) return HeliSnap(_heli);
        if (_bradley != null && ReferenceEquals(o, _bradley.Obj)) return BradleySnap(_bradley);
        return new ObjSnap { Id = o.Id, Def = o.Def, Kind = o.Kind, Pos = o.Pos };
    }

    void StageStart() => _stageT = Stopwatch.GetTimestamp();

    /// <summary>
    /// The timer restarts at each end, so consecutive StageEnd calls time consecutive stages after
    /// one StageStart.
    /// </summary>
    void StageEnd(int i)
    {
        long now = Stopwatch.GetTimestamp();
        double ms = (now - _stageT) * 1000d / Stopwatch.Frequency;
        _stageSum[i] += ms;
        if (ms > _stageMax[i]) _stageMax[i] = ms;
        _stageT = now;
    }

    void StageTickDone()
    {
        _stageTicks++;
        // Every 900 completed ticks the totals are logged (only when players are present) and
        // reset.
        if (_stageTicks < 900) return;
        if (Players.Count > 0) Log.Info("perf: stages " + StageReport());
        StageReset();
    }

    void StageReset()
    {
        Array.Clear(_stageSum);
        Array.Clear(_stageMax);
        _stageTicks = 0;
        _stageSince = Stopwatch.GetTimestamp();
        // If the network statistics cannot be read, the old byte and packet baselines are kept.
        try
        {
            _stageBytes0 = _net.Statistics.BytesSent;
            _stagePackets0 = _net.Statistics.PacketsSent;
        }
        catch
        {
        }
    }

    public string StageReport()
    {
        CultureInfo inv = CultureInfo.InvariantCulture;
        var sb = new StringBuilder();
        // The stage line shows the average per tick and the maximum. Max(1) avoids dividing by
        // zero ticks.
        int ticks = Math.Max(1, _stageTicks);
        for (int i = 0; i < StageNames.Length; i++)
            sb.Append(inv, $"{StageNames[i]} {_stageSum[i] / ticks:F2}/{_stageMax[i]:F1} | ");

        // A zero start stamp means no reset has happened yet, so no rate is printed.
        double seconds = _stageSince == 0L ? 0d : Stopwatch.GetElapsedTime(_stageSince).TotalSeconds;
        int clients = Players.Values.Count(p => p.Peer is not null && p.Connected);
        long bytes = 0L, packets = 0L;
        try
        {
            bytes = _net.Statistics.BytesSent - _stageBytes0;
            packets = _net.Statistics.PacketsSent - _stagePackets0;
        }
        catch
        {
        }
        if (seconds > 0d)
            sb.Append(inv, $"out {bytes / seconds / 1024d:F0} KB/s, {packets / seconds:F0} packets/s, {clients} clients ({(clients > 0 ? bytes / seconds / 1024d / clients : 0d):F1} KB/s each)");
        sb.Append(inv, $" | {_stageTicks} ticks (ms avg/max a tick)");
        return sb.ToString();
    }

    int PlaneRiders()
    {
        if (_phase is not (MatchPhase.Playing or MatchPhase.Plane)) return 0;
        return Players.Values.Count(p => p.InMatch && !p.Npc && p.Ride == null && p.Move.Mode == MoveMode.InPlane);
    }

    void TickPlaneCount()
    {
        int riders = PlaneRiders();
        // A change is broadcast at most every 0.25 s, but a drop to zero is sent at once.
        if (riders == _inPlaneSent || Time - _inPlaneSentAt < 0.25 && riders != 0) return;
        _inPlaneSent = riders;
        _inPlaneSentAt = Time;
        BroadcastMatch();
    }

    bool PlaneJumpReady(ServerPlayer p, Buttons held, Buttons pressed)
    {
        bool jump = (held & Buttons.Jump) != 0;
        // Bots, and players following a same-team leader already out of the plane, jump on any
        // held or pressed jump. Others go through `PlaneJump.Step` with their hold time.
        if (p.Bot || p.Following != 0 && Players.TryGetValue(p.Following, out ServerPlayer leader) && leader.Team == p.Team && leader.Move.Mode != MoveMode.InPlane)
        {
            p.PlaneJumpHeld = jump ? p.PlaneJumpHeld + 1f / 30f : 0f;
            return jump || (pressed & Buttons.Jump) != 0;
        }
        return PlaneJump.Step(ref p.PlaneJumpHeld, jump, 1f / 30f);
    }

    void TickPlayer(ServerPlayer p)
    {
        MoveGuard guard = MoveGuardOf(p);
        bool stalled = false;
        // The budget sets how many queued inputs run this tick. Afterwards at most 10 are left
        // queued.
        int budget = PlayerMovement.BudgetTick(ref p.InputTokens, ref guard.Starved, p.Inputs.Count, out stalled);
        for (int i = 0; i < budget; i++) ProcessInput(p, p.Inputs.Dequeue(), false);
        while (p.Inputs.Count > 10) p.Inputs.Dequeue();

        if (budget == 0 && p.InMatch)
        {
            // When no input runs, disconnected or peerless non-bot players get a synthetic input
            // holding their view so they keep being simulated.
            if (p.Disconnected || p.Peer is null && !p.Bot)
                ProcessInput(p, new InputCmd { Yaw = p.Yaw, Pitch = p.Pitch }, true);
            else if (stalled && p.Peer is not null && !p.Bot && p.MapReady && PlayerMovement.Airborne(ref p.Move))
            {
                // A stalled, airborne, connected player gets an idle command. The previous buttons
                // are restored so that command does not overwrite them.
                Buttons prev = p.PrevButtons;
                ProcessInput(p, PlayerMovement.IdleCmd(ref p.LastInput), true);
                p.PrevButtons = prev;
            }
        }
        // Status effects apply only to players in the match.
        if (!p.InMatch) return;
        StatusEffects(p);
    }

    byte LightsOf(ServerPlayer p)
    {
        if (!p.LightsOn) return 0;
        MoveMode mode = p.Move.Mode;
        bool shown = !(mode is MoveMode.InPlane or MoveMode.Swim or MoveMode.Spectate or MoveMode.Dead);
        // Passengers in a driven vehicle count as on foot.
        bool onFoot = mode is MoveMode.Walk || mode == MoveMode.Driving && IsPassenger(p);
        Item held = p.Held;
        byte lights = PlayerLights.OfHeld(held?.Def, held?.Mods);
        for (int slot = 0; slot < 9; slot++) lights |= PlayerLights.OfWorn(p.Inv.Wear[slot]);
        // Flags from the held item and all 9 worn slots are combined, then filtered by `Shining`
        // and masked to the low 5 bits.
        return (byte)(PlayerLights.Shining(lights, onFoot, shown) & 31);
    }
}
