/*
 * Runs server-side animal movement, animal bites on players, and the damage, death and corpse
 * harvesting that follow from hits on animals. StepAnimal advances one animal per call: it bites a
 * valid target in reach, chases it, or walks toward its goal at a limited turn rate, and sidesteps
 * through Steer/SteerUntil when terrain or nearby structure boxes block the way.
 * RefreshAnimalSolids fills each animal's Solids list, which SolidDepth, OpenSide and CanBiteAt
 * then read. Projectile, melee and explosion hits find animals with a rewound ray-capsule test and
 * pass into DamageAnimal, which kills the animal or sets it fleeing or angry. SendAnimals streams
 * nearby animals to each player every third tick.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Numerics;
using LiteNetLib;
using DorviTec.Animals;
using DorviTec.Combat;
using DorviTec.Items;
using DorviTec.Map;
using DorviTec.Net;
using DorviTec.Physics;

namespace DorviTec.Server;

public sealed partial class GameServer : INetEventListener
{
    void StepAnimal(SAnimal a, float dt)
    {
        AnimalDef d = a.D;
        // Horizontal offset to the goal; Y is zeroed so height differences on slopes don't count
        // toward the 0.4 arrival distance below.
        Vector3 to = a.Goal - a.Pos; to.Y = 0;
        float dist = to.Length();
        ServerPlayer? t = a.Target;
        // A target is chased or bitten only while AnimalCanTarget accepts it; otherwise a
        // lingering Attack pose turns to Run once AttackUntil passes.
        if (t != null && AnimalCanTarget(t))
        {
            Vector3 tp = t.Move.Pos - a.Pos; tp.Y = 0;
            // Half the body length is added so a long animal bites from its front end, e.g.
            // AttackRange 1.5 and Length 2 give a reach of 2.5.
            float reach = d.AttackRange + d.Length * .5f;
            // Besides range and a 2-unit height window, the line-of-sight result is cached in
            // BiteClear and only re-checked with CanBiteAt once the cooldown has expired; a failed
            // check pushes NextAttack 0.5 s out, so a blocked bite is retried twice a second
            // rather than every tick.
            if (tp.Length() < reach && MathF.Abs(t.Move.Pos.Y - a.Pos.Y) < 2
                && (Time < a.NextAttack ? a.BiteClear : (a.BiteClear = CanBiteAt(a, t))))
            {
                // While in reach the animal turns at twice its normal rate to face the target, and
                // the early return keeps it from walking.
                a.Yaw = TurnTo(a.Yaw, MathF.Atan2(-tp.X, -tp.Z), d.TurnRate * 2 * dt);
                if (Time >= a.NextAttack) Bite(a, t);
                // The Attack pose lasts until AttackUntil, which Bite sets 0.6 s ahead; after that
                // the animal idles in place.
                a.Anim = Time < a.AttackUntil ? AnimalAnim.Attack : AnimalAnim.Idle;
                return;
            }
            // Out of reach, the target's current position becomes the goal each tick, so the walk
            // below chases it.
            a.Goal = t.Move.Pos;
            if (Time > a.AttackUntil) a.Anim = AnimalAnim.Run;
        }
        else if (Time > a.AttackUntil && a.Anim == AnimalAnim.Attack) a.Anim = AnimalAnim.Run;
        // A speed of zero or arrival within 0.4 ends the step; Walk or Run fall back to Idle, but
        // not while an attack pose is still playing.
        if (a.Speed <= 0 || dist < .4f)
        {
            if (a.Anim is AnimalAnim.Walk or AnimalAnim.Run && Time > a.AttackUntil) a.Anim = AnimalAnim.Idle;
            return;
        }

        float want = MathF.Atan2(-to.X, -to.Z);
        if (Time < a.SteerUntil) want += a.Steer;           // stepping around a wall the old way kept hitting
        // Running faster than 1.5 times walk speed turns 1.5 times as fast, e.g. WalkSpeed 2 and
        // Speed 4 (over 3) get the boost.
        a.Yaw = TurnTo(a.Yaw, want, d.TurnRate * (a.Speed > d.WalkSpeed * 1.5f ? 1.5f : 1f) * dt);
        // The angle still left after this tick's turn, wrapped to the short way round, decides the
        // speed penalty.
        float turn = MathF.Abs(MathX.WrapAngle(want - a.Yaw));
        // Sharp turns cost speed. Over 1.2 rad it uses the 0.3 factor, over 0.5 rad it
        // uses 0.7; at a turn of 0.8 rad, speed 4 becomes 2.8.
        float spd = a.Speed * (turn > 1.2f ? 0.3f : turn > .5f ? .7f : 1f);

        Vector3 fwd = MathX.FlatForward(a.Yaw);
        // The forward probe raycasts, so it runs at most every 0.2 s; between probes only the
        // per-step checks below guard the move.
        if (Time >= a.NextProbe)
        {
            a.NextProbe = Time + 0.2;
            // Look distance is half the length plus the radius plus at least 1, growing with
            // speed; Length 2, Radius 0.5 and spd 4 give 1 + 0.5 + 1.4 = 2.9.
            float look = d.Length * .5f + d.Radius + MathF.Max(1f, spd * .35f);
            // The ray starts at half the animal's height, but never lower than 0.35 above its
            // feet.
            Vector3 eye = a.Pos + new Vector3(0, MathF.Max(.35f, d.Height * .5f), 0);
            if (World.Raycast(eye, fwd, look).Hit || !AnimalFootOk(a, a.Pos + fwd * look) || HitsSolid(a, a.Pos + fwd * look, fwd))
            {
                // A fresh block picks a side with OpenSide and commits for 1.2 s; a repeat block
                // inside that window flips the side and widens it by 1.3, so 1.1 becomes -1.43,
                // then 1.86, -2.42, 3.14.
                if (Time >= a.SteerUntil) { a.Steer = OpenSide(a, look); a.SteerUntil = Time + 1.2; }
                else a.Steer = -a.Steer * 1.3f;
                // Past 2.6 rad the animal gives up sidestepping: it heads 6 units back the way it
                // came, with steering cleared and GoalUntil set 3 s ahead; from 1.1 this happens
                // on the fifth block in a row.
                if (MathF.Abs(a.Steer) > 2.6f) { a.Goal = a.Pos - fwd * 6; a.Steer = 0; a.SteerUntil = 0; a.GoalUntil = Time + 3; }
                return;
            }
        }
        // The next position for this tick, with spd already cut for sharp turns.
        Vector3 at = a.Pos + fwd * spd * dt;
        // Bad footing right at the next step starts a random 1.3 rad sidestep for 1 s and skips
        // the move.
        if (!AnimalFootOk(a, at)) { a.SteerUntil = Time + 1; a.Steer = _rng.Chance(.5f) ? 1.3f : -1.3f; return; }
        float depth = SolidDepth(a, at, fwd);
        // A step is refused only if it ends inside a structure at least as deep as now, so a step
        // that reduces the overlap is allowed and a wedged animal can work itself free; the 1e-4
        // tolerance counts equal depth as no better.
        if (depth > 0 && depth >= SolidDepth(a, a.Pos, fwd) - 1e-4f)
        {
            // An active steer keeps its side and only an expired one picks a new side; either way
            // the window runs 1 s from now.
            if (Time >= a.SteerUntil) a.Steer = OpenSide(a, 1f + d.Length * .5f);
            a.SteerUntil = Time + 1; return;
        }
        // Y is not integrated; the animal is snapped onto the terrain height at its new spot.
        float gy = Map.Height(at.X, at.Z);
        a.Pos = new Vector3(at.X, gy, at.Z);
    }

    /// Near structures are cheap to check and expensive to ignore.
    void RefreshAnimalSolids(SAnimal a)
    {
        // Clearing first means turning solids off empties every list on refresh, which makes
        // SolidDepth return 0 and lets CanBiteAt skip its raycast.
        a.Solids.Clear();
        if (!_animalSolidsOn) return;
        // Queries a 12 by 12 square around the animal into _probe, the scratch list StructureAt
        // also fills.
        World.Query(a.Pos.X - 6, a.Pos.Z - 6, a.Pos.X + 6, a.Pos.Z + 6, _probe);
        // Only boxes owned by an entity, on the building or world layer, and overlapping a band
        // from 2 below the feet to 2 above the head are kept.
        foreach (Box b in _probe)
            if (b.Entity != 0 && (b.Layer & (ColLayer.Building | ColLayer.World)) != 0
                && b.Bottom < a.Pos.Y + a.D.Height + 2 && b.Top > a.Pos.Y - 2) a.Solids.Add(b);
    }

    static bool HitsSolid(SAnimal a, Vector3 at, Vector3 fwd) => SolidDepth(a, at, fwd) > 0;

    /// How far a circle at one body's centre, front or rear, with its own body's width, has pushed
    /// into what is solid.
    static float SolidDepth(SAnimal a, Vector3 at, Vector3 fwd)
    {
        if (a.Solids.Count == 0) return 0;
        AnimalDef d = a.D;
        // Front and rear circles sit off units from the centre, half the length less 0.6 of the
        // radius; Length 2 and Radius 0.5 give 0.7.
        float off = MathF.Max(0, d.Length * .5f - d.Radius * .6f);
        float r = d.Radius;
        float pen = 0;
        Vector3 f = at + fwd * off, hd = at - fwd * off;
        foreach (Box b in a.Solids)
        {
            // Boxes whose top is less than 0.1 above the feet, or whose bottom is at or above head
            // height, cannot block.
            if (b.Top <= at.Y + 0.1f || b.Bottom >= at.Y + d.Height) continue;
            pen = MathF.Max(pen, MathF.Max(CircleDepth(b, at.X, at.Z, r), MathF.Max(CircleDepth(b, f.X, f.Z, r), CircleDepth(b, hd.X, hd.Z, r))));
        }
        return pen;
    }

    static float CircleDepth(in Box b, float x, float z, float r)
    {
        // The point is taken into the box's own frame, so only X and Z are compared against its
        // half extents.
        var p = b.ToLocal(new Vector3(x, 0, z));
        float dx = MathF.Abs(p.X), dz = MathF.Abs(p.Z);
        // With the centre inside the footprint, depth is the radius plus the distance to the
        // nearest face, so deeper means larger; r 0.5 at 0.2 from a face gives 0.7.
        if (dx <= b.Half.X && dz <= b.Half.Z) return r + MathF.Min(b.Half.X - dx, b.Half.Z - dz);
        // Outside, depth is the radius less the distance to the nearest point of the rectangle;
        // 0.3 away with r 0.5 gives 0.2, and no contact gives 0.
        float cx = MathF.Max(0, dx - b.Half.X), cz = MathF.Max(0, dz - b.Half.Z);
        float d2 = cx * cx + cz * cz;
        return d2 < r * r ? r - MathF.Sqrt(d2) : 0;
    }

    /// Side to step when something is in the way: onto whichever side is open, else the first one tried.
    float OpenSide(SAnimal a, float look)
    {
        // The side is random at ±1.1 rad; with no solids nearby it is returned unchecked.
        float s = _rng.Chance(.5f) ? 1.1f : -1.1f;
        if (a.Solids.Count == 0) return s;
        Vector3 l = MathX.FlatForward(a.Yaw + s), r = MathX.FlatForward(a.Yaw - s);
        // s is kept when its side is clear or when both sides are blocked; only a blocked s with
        // an open other side flips it. Terrain is not checked here.
        return !HitsSolid(a, a.Pos + l * look, l) || HitsSolid(a, a.Pos + r * look, r) ? s : -s;
    }

    bool StructureAt(Vector3 p, float r)
    {
        World.Query(p.X - r, p.Z - r, p.X + r, p.Z + r, _probe);
        foreach (Box b in _probe)
        {
            Box bb = b;
            // The copy bb is needed because CircleOverlapsBox takes its box by ref and a foreach
            // variable cannot be passed that way.
            if (b.Entity != 0 && (b.Layer & (ColLayer.Building | ColLayer.World)) != 0 && ColliderWorld.CircleOverlapsBox(ref bb, p.X, p.Z, r))
                return true;
        }
        return false;
    }

    /// <summary>
    /// With no solids nearby a bite is always allowed without a raycast; otherwise sight runs from
    /// 0.6 of the animal's height to one unit above the player. The third operand only sets
    /// NextAttack 0.5 s ahead and always yields false.
    /// </summary>
    bool CanBiteAt(SAnimal a, ServerPlayer t) =>
        a.Solids.Count == 0 || World.LineOfSight(a.Pos + new Vector3(0, a.D.Height * .6f, 0), t.Move.Pos + Vector3.UnitY, 0)
            || (a.NextAttack = Time + .5) != 0 && false;

    bool AnimalFootOk(SAnimal a, Vector3 p)
    {
        if (!Map.IsLand(p.X, p.Z)) return false;
        float ground = Map.Height(p.X, p.Z);
        float sea = Map.WaterLevel(p.X, p.Z);
        // A water level of float.MinValue is treated as no water; otherwise ground less than 0.1
        // above the water is refused.
        if (sea > float.MinValue && sea > ground - .1f) return false;
        float run = MathX.Dist2D(p, a.Pos);
        // Rise over horizontal run above 1.1 (about 48°) is too steep to climb; runs under 0.01
        // skip the ratio to avoid dividing by almost zero.
        if (run > .01f && MathF.Abs(ground - a.Pos.Y) / run > 1.1f) return false;
        // A surface normal with Y below 0.55 counts as too steep to stand on.
        if (1 - Map.Normal(p.X, p.Z).Y > 0.45f) return false;
        // Animals keep 5 units outside every safe zone's radius.
        foreach (SafeZone z in Map.SafeZones)
            if (Vector2.Distance(new Vector2(z.Pos.X, z.Pos.Z), new Vector2(p.X, p.Z)) < z.Radius + 5) return false;
        return true;
    }

    static float TurnTo(float yaw, float want, float max) =>
        MathX.WrapAngle(yaw + Math.Clamp(MathX.WrapAngle(want - yaw), -max, max));

    void Bite(SAnimal a, ServerPlayer t)
    {
        AnimalDef d = a.D;
        // The cooldown is never under 0.5 s, whatever AttackRate is.
        a.NextAttack = Time + MathF.Max(.5f, d.AttackRate);
        a.AttackUntil = Time + 0.6;
        float dmg = DamageModel.Player(d.Damage, HitArea.Head, 1f, t.Inv, DamageType.Melee);
        Vector3 push = t.Move.Pos - a.Pos; push.Y = 0;
        // Knockback is flat; when the two positions coincide, UnitZ replaces a zero vector that
        // cannot be normalized.
        push = push.LengthSquared() > 1e-4f ? Vector3.Normalize(push) : Vector3.UnitZ;
        EventAll(new GameEvent { Kind = EvKind.AnimalAttack, A = a.Id, B = t.Id, Def = (ushort)d.Type, Pos = a.Pos + new Vector3(0, d.Height, 0), Value = dmg }, a.Pos, 80f);
        _animalKiller = "a " + d.Name.ToLowerInvariant();
        // _animalKiller is set only around ApplyDamage, and the finally clears it even if that
        // call throws.
        try { ApplyDamage(t, dmg, null, 0, DamageType.Melee, false, push); } finally { _animalKiller = null; }
        // Bleeding needs a living, non-swimming, non-god target, an animal that bleeds and at
        // least 2 damage; the rate stacks, capped at 3.
        if (t.Alive && t.Move.Mode != MoveMode.Swim && d.Bleed > 0 && dmg >= 2 && !t.God)
        { t.Bleeding = true; t.BleedRate = MathF.Min(3, t.BleedRate + d.Bleed); }
        // A dead or swimming target is dropped; the animal stops and stays put with GoalUntil 8 s
        // ahead.
        if (!t.Alive || t.Move.Mode == MoveMode.Swim) { a.Target = null; a.Speed = 0; a.Anim = AnimalAnim.Idle; a.GoalUntil = Time + 8; a.Goal = a.Pos; }
    }

    static (Vector3 a, Vector3 b, float r) AnimalCapsule(SAnimal s, Vector3 pos, float yaw)
    {
        AnimalDef d = s.D;
        Vector3 fwd = MathX.FlatForward(yaw);
        // The whole corpse is the target once it has been shot down; alive, it's the ribs.
        float rr = s.Dead ? MathF.Max(0.2f, d.Height * .4f) : MathF.Max(.15f, d.Height * .42f);
        // The segment ends are pulled in by 0.6 of the radius; Height 1 and Length 2 give rr 0.42
        // and seg 0.748.
        float seg = MathF.Max(0, d.Length * .5f - rr * .6f);
        Vector3 middle = pos + new Vector3(0, s.Dead ? rr * .9f : d.Height * .62f, 0);
        return (middle - fwd * seg, middle + fwd * seg, rr);
    }

    /// Distance along the ray to where it enters the capsule, -1 on a miss.
    static float RayCapsule(Vector3 o, Vector3 dir, float maxDist, Vector3 a, Vector3 b, float r)
    {
        // Finds the closest points between the ray segment o to o+p and the axis a to b, with s
        // and t0 as their parameters in 0..1.
        Vector3 p = dir * maxDist, q = b - a, w = o - a;
        float pp = Vector3.Dot(p, p), qq = Vector3.Dot(q, q), qw = Vector3.Dot(q, w);
        float s, t0;
        // A zero-length axis makes the capsule a sphere, so only the point on the ray nearest a is
        // needed.
        if (qq <= 1e-6f) { t0 = 0; s = pp > 1e-6f ? Math.Clamp(-Vector3.Dot(p, w) / pp, 0, 1) : 0; }
        else
        {
            float pw = Vector3.Dot(p, w), pq = Vector3.Dot(p, q), den = pp * qq - pq * pq;
            // Near-parallel segments (den about 0) start from s = 0.
            s = den > 1e-8f ? Math.Clamp((pq * qw - pw * qq) / den, 0, 1) : 0;
            t0 = (pq * s + qw) / qq;
            // When the axis parameter falls past an end, it is clamped there and s is recomputed
            // against that end point.
            if (t0 < 0) { t0 = 0; s = Math.Clamp(-pw / pp, 0, 1); }
            else if (t0 > 1) { t0 = 1; s = Math.Clamp((pq - pw) / pp, 0, 1); }
        }
        Vector3 on = o + p * s, cl = a + q * t0;
        float gap2 = Vector3.DistanceSquared(on, cl);
        if (gap2 > r * r) return -1;
        // Entry is the closest-approach distance less the half chord: closest at 10 with gap 0.3
        // and r 0.5 gives 10 - 0.4 = 9.6; an origin inside gives 0.
        return MathF.Max(0, s * maxDist - MathF.Sqrt(MathF.Max(0, r * r - gap2)));
    }

    /// Nearest animal the ray passes through, with each animal taken where it stood at atTick.
    SAnimal? RayAnimal(Vector3 o, Vector3 dir, float maxDist, uint atTick, out float dist)
    {
        SAnimal? best = null;
        dist = maxDist;
        Vector3 mid = o + dir * (maxDist * .5f);
        // A sphere around the ray's midpoint, with radius half the length plus 3, skips far
        // animals before the capsule test.
        float reach = maxDist * .5f + 3;
        foreach (SAnimal s in _animals)
        {
            // Each animal is tested at its pose for the given tick, not its current one.
            var (pos, yaw) = s.At(atTick);
            if (Vector3.DistanceSquared(pos, mid) > reach * reach) continue;
            var (a, b, r) = AnimalCapsule(s, pos, yaw);
            // dist shrinks with each hit, so only closer animals replace best.
            float t = RayCapsule(o, dir, dist, a, b, r);
            if (t < 0 || t >= dist) continue;
            dist = t; best = s;
        }
        return best;
    }

    /// Dart or arrow that found an animal; true if it did, so no structure had the ray.
    bool ProjectileAnimal(Projectile pr, Vector3 o, Vector3 dir, float len, uint atTick, float before)
    {
        if (_animals.Count == 0) return false;
        SAnimal? s = RayAnimal(o, dir, MathF.Min(len, before), atTick, out float d);
        // before is the distance to whatever else the ray struck; an animal counts only if
        // strictly nearer.
        if (s == null || d >= before) return false;
        Vector3 at = o + dir * d;
        EventAll(new GameEvent { Kind = EvKind.Impact, Pos = at, Dir = -dir, Flags = 1 }, at, 200f);
        // Corpses stop the projectile but take no damage.
        if (s.Dead) return true;
        WeaponDef? wep = ItemDefs.Get(pr.Weapon)?.Weapon;
        // Falloff uses the projectile's whole travel including this leg.
        float fall = wep != null ? DamageModel.Falloff(wep, pr.Traveled + d) : 1f;
        // Summed per-type damage replaces flat Damage when present.
        float dmg = (pr.DamageTypes != null ? pr.DamageTypes.Sum() : pr.Damage) * fall;
        DamageAnimal(s, dmg, pr.Owner, at, dir);
        return true;
    }

    /// What a melee blade hits: an animal's body instead of a player's. True when one was there,
    /// so that what is behind it goes unhit too.
    bool SwingAnimal(ServerPlayer p, Item it, WeaponDef w, Vector3 eye, Vector3 dir, float reach, uint rewind, float before)
    {
        if (_animals.Count == 0) return false;
        SAnimal? s = RayAnimal(eye, dir, MathF.Min(reach, before), Tick - rewind, out float d);
        if (s == null || d >= before) return false;
        Vector3 at = eye + dir * d;
        // Striking a corpse harvests it instead of damaging it.
        if (s.Dead) { HarvestCorpse(p, it, s, at); return true; }
        // A hammer is stopped by a living animal but deals no damage and raises no impact event.
        if (it.DefId == ItemDefs.Hammer) return true;
        float dmg = w.DamageTypes != null ? w.DamageTypes.Sum() : w.Damage;
        EventAll(new GameEvent { Kind = EvKind.Impact, Pos = at, Dir = -dir, Flags = 1 }, at, 60f);
        DamageAnimal(s, dmg, p, at, dir);
        return true;
    }

    /// Explosions against animals: linear falloff over the radius, and the damage counts as the thrower's.
    void ExplodeAnimals(Vector3 pos, float damage, float radius, ServerPlayer? owner)
    {
        if (damage <= 0 || radius <= 0) return;
        foreach (SAnimal s in _animals.ToList())
        {
            if (s.Dead) continue;
            // Distance is taken from 0.6 of the animal's height; at 4 units from a radius-10 blast
            // it takes 60% of the damage.
            float d = Vector3.Distance(s.Pos + new Vector3(0, s.D.Height * .6f, 0), pos);
            if (d > radius) continue;
            // The small upward offset keeps the push direction non-zero when the blast is at the
            // animal's feet.
            DamageAnimal(s, damage * (1 - d / radius), owner, pos, Vector3.Normalize(s.Pos - pos + new Vector3(0, .01f, 0)));
        }
    }

    void DamageAnimal(SAnimal s, float dmg, ServerPlayer? by, Vector3 at, Vector3 dir)
    {
        if (s.Dead || dmg <= 0) return;
        // Every hit on an animal comes through here, so the safe zone covers them all at once.
        if (by != null && !by.Npc && ProtectingSafeZone(by.Move.Pos) != null) return;
        // Damage is capped at remaining health, so the Hit event reports only what was removed.
        dmg = MathF.Min(dmg, s.Health);
        s.Health -= dmg; s.HurtBy = by; s.HurtAt = Time; s.Awake = true;
        if (by != null) Event(by, new GameEvent { Kind = EvKind.Hit, A = by.Id, B = 0, Value = dmg });
        if (s.Health <= 0) { KillAnimal(s, by); return; }
        EventAll(new GameEvent { Kind = EvKind.AnimalHurt, A = s.Id, Def = (ushort)s.D.Type, Pos = at, Value = dmg }, at, 80f);
        AnimalDef d = s.D;
        // Timid animals always flee; others flee below the FleeBelow share of full health, e.g.
        // under 30 for Health 100 and FleeBelow 0.3. Unattributed damage also causes flight, away
        // from the hit point.
        bool shy = d.Temper == AnimalTemper.Timid || s.Health < d.Health * d.FleeBelow;
        if (by == null || shy) { s.FleeFrom = by?.Move.Pos ?? at; s.FleeUntil = Time + _rng.Range(6, 12); s.Target = null; }
        else if (AnimalCanTarget(by)) { s.Target = by; s.AngryUntil = Time + 20; s.FleeUntil = 0; }
        // NextThink set to now makes the animal reconsider on its next think.
        s.NextThink = Time;
    }

    void KillAnimal(SAnimal s, ServerPlayer? by)
    {
        s.Dead = true; s.DiedAt = Time; s.Health = 0; s.Anim = AnimalAnim.Dead; s.Speed = 0; s.Target = null;
        // The corpse gets its own gather health and a harvest state that HarvestCorpse draws from.
        s.GatherHp = s.D.CorpseHealth; s.Left = AnimalHarvest.Start(s.D);
        EventAll(new GameEvent { Kind = EvKind.AnimalKilled, A = s.Id, B = by?.Id ?? 0, Def = (ushort)s.D.Type, Pos = s.Pos }, s.Pos, 120f);
        if (by != null) Log.Game($"{by.Name} killed a {s.D.Name.ToLowerInvariant()}");
    }

    void HarvestCorpse(ServerPlayer p, Item it, SAnimal s, Vector3 at)
    {
        // An empty hand (DefId 0) is passed as null; a null result means the item cannot harvest.
        RGather? flesh = AnimalHarvest.Flesh(it.DefId == 0 ? null : it.Def);
        EventAll(new GameEvent { Kind = EvKind.Impact, Pos = at, Dir = Vector3.UnitY, Flags = 1 }, at, 60f);
        if (flesh == null)
        { Notice(p, $"Use a rock or a sharp tool (hatchet, pickaxe, machete, knife...) to harvest the {s.D.Name.ToLowerInvariant()}."); return; }
        // Hit fills _gathered with this strike's yield and returns false when there is none.
        if (!AnimalHarvest.Hit(s.D, s.Left, ref s.GatherHp, flesh, _gathered)) return;
        foreach (var (item, amt) in _gathered)
        {
            ItemDef? d = ItemDefs.Get(item);
            if (d == null) continue;
            int left = p.Inv.Give(new Item(d.Id, amt));
            // Whatever the inventory cannot take is dropped in front of the player, and the Gather
            // event reports only what was stored.
            if (left > 0) DropItem(new Item(d.Id, left), p.Move.Pos + MathX.FlatForward(p.Yaw) + new Vector3(0, .5f, 0));
            Event(p, new GameEvent { Kind = EvKind.Gather, Def = d.Id, Value = amt - left, Pos = at });
        }
        // An emptied corpse is back-dated past CorpseSeconds.
        if (AnimalHarvest.Empty(s.Left)) s.DiedAt = Time - CorpseSeconds - 1;
    }

    void SendAnimals(ServerPlayer p)
    {
        // Every third tick, offset by player id so players are spread across ticks.
        if ((Tick + p.Id) % 3 != 0 || !p.Connected || !p.MapReady) return;
        if (_animals.Count == 0)
        {
            // With no animals, a player who last held a list gets one empty list and is then
            // forgotten.
            if (_animalSentTo.Remove(p.Id)) { _animalSnaps.Clear(); SendAnimalList(p); }
            return;
        }
        Vector3 view = ViewPos(p);
        _animalSnaps.Clear();
        foreach (SAnimal s in _animals)
        {
            // Only animals within 220 units are sent, at most 120 per list.
            if (Vector3.DistanceSquared(s.Pos, view) > 220f * 220f) continue;
            _animalSnaps.Add(new AnimalSnap { Id = s.Id, Type = s.D.Type, Anim = s.Anim, Pos = s.Pos, Yaw = s.Yaw, Target = s.Target?.Id ?? 0,
                Hp = (byte)Math.Clamp((int)MathF.Round((s.Dead ? AnimalHarvest.Fraction(s.D, s.GatherHp) : s.Health / s.D.Health) * 255f), s.Dead ? 1 : 0, 255) });
            if (_animalSnaps.Count >= 120) break;
        }
        // Animals out of range go away, and an empty list is the news that they did; but no
        // update at all to someone who was never sent one is just noise.
        if (_animalSnaps.Count == 0 && !_animalSentTo.Contains(p.Id)) return;
        // _animalSentTo tracks who currently holds a non-empty list.
        if (_animalSnaps.Count > 0) _animalSentTo.Add(p.Id); else _animalSentTo.Remove(p.Id);
        SendAnimalList(p);
    }

    /// <summary>
    /// The shared writer is reset per send; Sequenced delivery lets the client drop an older list
    /// that arrives late.
    /// </summary>
    void SendAnimalList(ServerPlayer p) { _w.Reset(); AnimalStream.Write(_w, Tick, _animalSnaps); p.Peer.Send(_w, DeliveryMethod.Sequenced); }

    void AdminAnimal(string[] a, Action<string> reply)
    {
        if (a.Length < 2 || a[1] == "list")
        { reply($"{_animals.Count(x => !x.Dead)} animals, {_animals.Count(x => x.Dead)} corpses: {string.Join(", ", _animals.GroupBy(x => x.D.Name).Select(g => $"{g.Count()} {g.Key}"))}"); return; }
        // Converts accumulated Stopwatch ticks to average microseconds per measured tick, then
        // resets the counters.
        if (a[1] == "cost")
        { reply($"animals: {(_animalCostTicks == 0 ? 0 : (double)_animalCost * 1e6 / Stopwatch.Frequency / _animalCostTicks):F1} us/tick over {_animalCostTicks} ticks, {_animals.Count(x => !x.Dead && x.Awake)} awake, {_animals.Count(x => x.Solids.Count > 0)} near structures, solids {(_animalSolidsOn ? "on" : "off")}"); _animalCost = 0; _animalCostTicks = 0; return; }
        // Any word other than off turns solids on.
        if (a[1] == "solids" && a.Length > 2) { _animalSolidsOn = a[2] != "off"; reply("animal solids " + (_animalSolidsOn ? "on" : "off")); return; }
        if (a[1] == "kill")
        {
            // Without a name, the first living non-NPC player is used; the nearest living animal
            // must be within 60 units.
            ServerPlayer? near = a.Length > 2 ? Find(a[2]) : Players.Values.FirstOrDefault(x => x.Alive && !x.Npc);
            SAnimal? best = near == null ? null : _animals.Where(x => !x.Dead).OrderBy(x => Vector3.Distance(x.Pos, near.Move.Pos)).FirstOrDefault();
            if (best == null || Vector3.Distance(best.Pos, near!.Move.Pos) > 60f) { reply("no animal near"); return; }
            KillAnimal(best, null);
            reply($"killed the {best.D.Name.ToLowerInvariant()} (#{best.Id})");
            return;
        }
        AnimalDef? d = AnimalDefs.Get(a[1]);
        if (d == null) { reply("animal boar|wolf|bear|polarbear|stag|chicken [player] [distance] | animal kill [player] | animal list"); return; }
        ServerPlayer? p = a.Length > 2 ? Find(a[2]) : Players.Values.FirstOrDefault(x => x.Alive && !x.Npc);
        if (p == null) { reply("no such player"); return; }
        // The spawn distance defaults to 6 and is parsed with the invariant culture.
        float d2 = a.Length > 3 && float.TryParse(a[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : 6;
        Vector3 at = p.Move.Pos + MathX.FlatForward(p.Yaw) * d2;
        at.Y = Map.Height(at.X, at.Z);
        // The animal spawns facing back toward the player.
        SAnimal animal = AddAnimal(d, at, p.Yaw + MathF.PI);
        animal.Awake = true; animal.NextThink = Time;   // sleeping ones wait for their next think
        if (!Cfg.Animals) _animalTarget = 0;
        reply($"a {d.Name.ToLowerInvariant()} (#{animal.Id}) at {at.X:F0} {at.Z:F0}");
    }
}
