/*
 * Resolves melee swings and moves bullets, arrows, rockets and thrown explosives, applying their
 * hits to players, animals, entities, terrain and pre-placed trees. A swing and each projectile
 * segment follow the same order. First the nearest rewound player hitbox is found, then a world
 * ray is cast, and animals get first claim on anything nearer than both. Only after that is a
 * player damaged or the struck entity dispatched by kind. TickProjectiles advances each projectile
 * by one 1/30 s ballistic step and hands the segment to StepProjectile, which decides whether it
 * ended. TickObjects flies rockets and thrown objects until contact or fuse, and pre-placed tree
 * wood is tracked by index across _popTrees, _popTreeGrid and _popTreeWood.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using LiteNetLib;
using DorviTec.Building;
using DorviTec.Combat;
using DorviTec.Items;
using DorviTec.Map;
using DorviTec.Net;
using DorviTec.Physics;
namespace DorviTec.Server
{
public sealed partial class GameServer : INetEventListener
{
    void Swing(ServerPlayer p, Item it, WeaponDef w, in InputCmd cmd)
    {
        var from = p.Eye;
        var dir = MathX.Forward(cmd.Yaw, cmd.Pitch);
        // When the weapon has no RMelee data the swing radius is 0.3, so a reach of 1.5 gives a
        // meleeRange of 1.8.
        float attackRadius = w.RMelee?.AttackRadius ?? 0.3f;
        float meleeRange = w.Reach + attackRadius;
        // Victims are sampled RewindTicks in the past, so the attacker hits players where it saw
        // them.
        uint rw = RewindTicks(p);
        // vDist starts 0.4 beyond meleeRange as the acceptance bound and shrinks to each closer
        // hit, so the loop ends holding the nearest victim.
        ServerPlayer victim = null; float vDist = meleeRange + 0.4f; HitArea hb = default;
        (Vector3 at, MoveMode mode, bool ducked, float pitch) hit = default;
        foreach (var o in Players.Values)
        {
            if (o == p || !o.Alive || o.Move.Mode == MoveMode.InPlane) continue;
            // Teammates are skipped unless friendly fire is on or the mode is Solo.
            if (!Cfg.FriendlyFire && o.Team == p.Team && _mode != GameMode.Solo) continue;
            var (at, mode, ducked) = o.At(Tick - rw);
            // This is a cheap cull of anyone whose rewound position is more than 3 m (9 squared)
            // from the attacker's current position.
            if ((at - p.Move.Pos).LengthSquared() > 9f) continue;
            float pitchNow = o.PronePitchAt(Tick - rw, out float atcm);
            // A non-NaN pitch, or swimming, lengthens the test ray by 0.4 m.
            float height = !float.IsNaN(pitchNow) || mode == MoveMode.Swim ? 0.4f : 0f;
            HitArea ph = default;
            float t = Hitbox.Ray(from, dir, w.Reach + height, at, mode, ducked,
                                 out ph, atcm, pitchNow, attackRadius);
            if (t >= 0 && t < vDist) { vDist = t; victim = o; hb = ph; hit = (at, mode, ducked, pitchNow); }
        }

        // The world ray only tests construction, props and static geometry, not players or
        // animals.
        var rh = World.Raycast(from, dir, meleeRange, ColLayer.Construction | ColLayer.Prop | ColLayer.Static);

        // Animals are offered the swing up to the nearer of the player hit and the world hit; if
        // they take it, nothing else is struck.
        if (SwingAnimal(p, it, w, from, dir, meleeRange, rw,
                        MathF.Min(victim != null ? vDist : float.MaxValue, rh.Hit ? rh.Dist : float.MaxValue))) return;

        // A player wins if the world ray missed or the player is no farther than the world hit. A
        // terrain hit up to 0.6 m in front also doesn't block: player at 1.2, terrain at 0.8 gives
        // 1.2 <= 1.4, so the player is hit.
        if (victim != null
            && (!rh.Hit || vDist <= rh.Dist || (rh.Terrain && vDist <= rh.Dist + 0.6f))
            && MeleeLineClear(from, dir, vDist, hit.at, hit.mode, hit.ducked, hit.pitch))
        {
            // The hammer never damages players, and the swing ends here without reaching anything
            // behind them.
            if (it.DefId == ItemDefs.Hammer) return;
            // The per-type damage table is used when present; otherwise flat damage with the head
            // multiplier is typed as Melee.
            float dmg = w.DamageTypes != null
                ? DamageModel.Player(w.DamageTypes, hb, w.Bones, victim.Inv) : DamageModel.Player(w.Damage, hb, w.HeadMul, victim.Inv, DamageType.Melee);
            ApplyDamage(victim, dmg, p, it.DefId, DamageType.Melee, hb == HitArea.Head, dir);
            return;
        }
        if (!rh.Hit) return;

        var e = _entities.GetValueOrDefault(rh.Entity);
        // Resource nodes are excluded here because Gather broadcasts its own impact with the node
        // type.
        if (e == null || e.Kind != EntKind.Node)
            EventAll(new GameEvent { Kind = EvKind.Impact, Pos = rh.Point, Dir = rh.Normal, Flags = 4, Def = MeleeMaterial(e, rh.Terrain) },
                     rh.Point, 60f, null);

        if (rh.Terrain) { DigHit(p, rh.Point); return; }
        // A collider with no tracked entity may be a pre-placed tree, tried only for weapons that
        // gather wood.
        if (!_entities.ContainsKey(rh.Entity) && w.GatherWood > 0 && GatherPopTree(p, w, rh.Point)) return;
        if (!_entities.TryGetValue(rh.Entity, out var ent)) return;
        if (it.DefId == ItemDefs.Hammer) { HammerHit(p, ent); return; }
        switch (ent.Kind)
        {
            case EntKind.Node: Gather(p, ent, w, rh.Point); break;
            // Case order matters. Containers with Sub 0 match here and take 1.5x damage, while
            // other containers fall to the shared case below. Buildings flagged World match no
            // case and take nothing.
            case EntKind.Container when ent.Net.Sub == 0:
                DamageEntity(ent, w.Damage * 1.5f, p, rh.Point);
                break;
            case EntKind.Building when !ent.Net.World:
                // Building damage is Damage x BuildingMul x 10 x grade multiplier before
                // StructureDamage, e.g. 20 x 0.5 x 10 = 100 times the grade factor.
                DamageEntity(ent, StructureDamage(ent, w.DamageTypes,
                    w.Damage * w.BuildingMul * 10f * DamageModel.MeleeGradeMul((int)ent.Net.Grade)), p, rh.Point);
                break;
            case EntKind.Container:
            case EntKind.Deployable:
                // Deployables also run ReflectBarricade before taking damage.
                if (ent.Kind == EntKind.Deployable) ReflectBarricade(p, ent);
                DamageEntity(ent, MeleeStructureDamage(ent, w), p, rh.Point);
                break;
        }
    }

    /// <summary>Hit sound/smoke material for what a melee swing struck.</summary>
    static ushort MeleeMaterial(SEntity e, bool terrain)
    {
        // Terrain maps to Bush, and a hit with no tracked entity maps to Stone.
        if (terrain) return (ushort)EffectMat.Bush;
        if (e == null) return (ushort)EffectMat.Stone;
        switch (e.Kind)
        {
            case EntKind.Building: return (ushort)(e.Net.Grade is Grade.Metal or Grade.Armored ? EffectMat.Metal
                : e.Net.Grade == Grade.Stone ? EffectMat.Concrete : EffectMat.Wood);
            case EntKind.Deployable:
                return DeployMaterial(ItemDefs.Get(e.Net.Def)?.Short ?? "");
            case EntKind.Container:
                // A container with Sub 0 sounds as flesh. Crate, storage and trade loot sound as
                // wood, and any other loot kind as metal.
                return (ushort)(e.Net.Sub == 0 ? EffectMat.Flesh
                    : ((LootKind)e.Net.Sub is LootKind.Crate or LootKind.Storage or LootKind.Trade) ? EffectMat.Wood : EffectMat.Metal);
            default: return (ushort)EffectMat.Wood;
        }
    }
    /// <summary>
    /// This is a substring match on the short name. Metal markers are tested before concrete, so a
    /// name with both counts as metal; anything unmatched is wood.
    /// </summary>
    static ushort DeployMaterial(string sh) => sh.Contains("metal") || sh.Contains("toptier") || sh == "guntrap" ? (ushort)EffectMat.Metal
                             : sh.Contains("concrete") ? (ushort)EffectMat.Concrete : (ushort)EffectMat.Wood;
    /// <summary>
    /// Only p is moved. It is pushed horizontally out to 0.7 m from each walking or swimming player
    /// whose height differs by at most about 1.62 m.
    /// </summary>
    void PushOutOfPlayers(ServerPlayer p)
    {
        if (p.Move.Mode is not (MoveMode.Walk or MoveMode.Swim)) return;
        foreach (var o in Players.Values)
        {
            if (o == p || !o.Alive || o.Move.Mode is not (MoveMode.Walk or MoveMode.Swim)) continue;
            var d = p.Move.Pos - o.Move.Pos;
            if (MathF.Abs(d.Y) > 1.6199999f) continue;
            d.Y = 0; float dist = d.Length();
            if (dist >= 0.7f) continue;
            // Players overlapping within 1 mm have no direction between them, so p is pushed
            // backwards from its own yaw.
            var dir = dist > 0.001f ? d / dist : MathX.FlatForward(p.Yaw + MathF.PI);
            // This restores exactly 0.7 m of spacing: at dist 0.5, p moves 0.2 m.
            var target = p.Move.Pos + dir * (0.7f - dist);
            // Refuse the push if it would shove the pusher through a wall
            var eye = new Vector3(0, 0.9f, 0);   // chest height, not eye
            // The sight line reaches 0.35 m past the target so p isn't left pressed against the
            // wall.
            if (World.LineOfSight(p.Move.Pos + eye, target + dir * 0.35f + eye))
                p.Move.Pos = target;
        }
    }

    static int GatherAmount(NodeType t, WeaponDef w)
    {
        // Trees use GatherWood; every other node type uses GatherStone.
        float raw = t == NodeType.Tree ? w.GatherWood : w.GatherStone;
        if (raw <= 0) return 0;
        if (w.RMelee != null) raw *= 0.5f;
        // Metal yields 0.8x, sulfur 0.12x with a minimum of 1, and all others 1.6x, truncated.
        // GatherStone 50 gives stone 80, metal 40, sulfur 6; with RMelee the raw value halves to
        // 25, giving sulfur 3.
        return t switch { NodeType.Metal => (int)(raw * 0.8f), NodeType.Sulfur => Math.Max(1, (int)(raw * 0.12f)), _ => (int)(raw * 1.6f) };
    }

    /// <summary>Parse population.txt's trees once so swinging at one can consume its wood.</summary>
    void BuildPopTrees(List<PopulationFile.Spawn> spawns)
    {
        // Both collections are rebuilt. The grid maps 8 m X/Z cells to indices in _popTrees, and
        // tree scale is floored at 0.5. An exception stops parsing and keeps the trees read so
        // far.
        _popTreeGrid = new(); _popTrees = new();
        try { foreach (var s in spawns) if (PopulationFile.IsTree(s))
            {
                int i = _popTrees.Count;
                _popTrees.Add((s.Pos, MathF.Max(0.5f, s.Scale.Y)));
                var key = ((int)MathF.Floor(s.Pos.X / 8f), (int)MathF.Floor(s.Pos.Z / 8f));
                if (!_popTreeGrid.TryGetValue(key, out var l)) _popTreeGrid[key] = l = new();
                l.Add(i);
            } }
        catch (Exception e) { Log.Warn("population trees: " + e.Message); }
    }
    /// <summary>A swing landing within 1.6 m (horizontally) of a pre-placed tree takes wood from it;
    /// larger trees hold more. A tree with no wood left is felled.</summary>
    bool GatherPopTree(ServerPlayer p, WeaponDef w, Vector3 at)
    {
        // Returning false before BuildPopTrees has run lets the swing fall through to the entity
        // checks.
        if (_popTreeGrid == null) return false;
        int hit = -1; float bd = 1.6f * 1.6f; // 1.6 m
        int gx = (int)MathF.Floor(at.X / 8f), gz = (int)MathF.Floor(at.Z / 8f);
        // Cells are 8 m, larger than the 1.6 m search radius, so the 3x3 block around the hit cell
        // covers every candidate.
        for (int dx = -1; dx <= 1; dx++) for (int dz = -1; dz <= 1; dz++)
                if (_popTreeGrid.TryGetValue((gx + dx, gz + dz), out var l)) foreach (var i in l)
                    {
                        var t = _popTrees[i].Pos;
                        // A tree counts only when the hit is between 1 m below its base and 40 m
                        // above it.
                        if (at.Y < t.Y - 1 || at.Y > t.Y + 40) continue;
                        float d = (t.X - at.X) * (t.X - at.X) + (t.Z - at.Z) * (t.Z - at.Z);
                        if (d < bd) { bd = d; hit = i; }
                    }
        if (hit < 0) return false;
        if (!_popTreeWood.TryGetValue(hit, out int left))
            left = (int)(Cfg.PopTreeWood * Math.Clamp(_popTrees[hit].Scale, 0.6f, 1.6f));
        // Returning true consumes the swing even when no wood is given.
        if (left <= 0) { Notice(p, "This tree has no wood left."); return true; }
        int wanted = Math.Min(GatherAmount(NodeType.Tree, w), left);
        if (wanted <= 0) return true;
        _popTreeWood[hit] = left - wanted;
        // The entry stays at zero after felling, so later swings at the same spot get the notice.
        if (left - wanted <= 0) FellPopTree(hit, p);
        // As in Gather, Give's return is used as the amount that did not fit. That amount is
        // dropped in front of the player, and the event reports only what was stored.
        int given = p.Inv.Give(new Item(ItemDefs.Wood, wanted));
        if (given > 0) DropItem(new Item(ItemDefs.Wood, given), p.Move.Pos + MathX.FlatForward(p.Yaw));
        Event(p, new GameEvent { Kind = EvKind.Gather, Def = ItemDefs.Wood, Value = wanted - given, Pos = at });
        EventAll(new GameEvent { Kind = EvKind.Impact, Pos = at, Flags = 2, Def = (ushort)NodeType.Tree, A = HitStyle(p) },
                 at, 60f, null);
        return true;
    }
    /// <summary>How the hit chips: pickaxe/icepick/jackhammer→dust (2), blades→split (1), else pieces (0).</summary>
    static ushort HitStyle(ServerPlayer p)
    {
        var sh = p.Held?.Def?.Short ?? "";
        // "pickaxe" is tested before "axe", so pickaxes chip as dust rather than split. No held
        // item gives 0.
        return sh.Contains("pickaxe") || sh.Contains("icepick") || sh.Contains("jackhammer")
            ? (ushort)2
            : sh.Contains("hatchet") || sh.Contains("axe") || sh.Contains("sword") || sh.Contains("machete") || sh.Contains("knife") || sh.Contains("chainsaw") || sh.Contains("cleaver") ? (ushort)1 : (ushort)0;
    }

    void Gather(ServerPlayer p, SEntity node, WeaponDef w, Vector3 at)
    {
        var type = (NodeType)node.Net.Sub;
        // Tree, Stone and Metal have their own resources; any other node type yields ItemDefs.HQM.
        ushort res = type switch { NodeType.Tree => ItemDefs.Wood, NodeType.Stone => ItemDefs.Stones,
                                   NodeType.Metal => ItemDefs.MetalFrags, _ => ItemDefs.HQM };
        int want = GatherAmount(type, w);
        if (want <= 0) return;
        // Node health is the remaining resource, so yield is capped by it: health 30 against a
        // want of 80 gives 30.
        want = (int)MathF.Min(want, node.Net.Health);
        node.Net.Health -= want;
        int left = p.Inv.Give(new Item(res, want));
        if (left > 0) DropItem(new Item(res, left), p.Move.Pos + MathX.FlatForward(p.Yaw));
        Event(p, new GameEvent { Kind = EvKind.Gather, Def = res, Value = want - left, Pos = at });
        EventAll(new GameEvent { Kind = EvKind.Impact, Pos = at, Flags = 2, Def = node.Net.Sub, A = HitStyle(p) },
                 at, 60f, null);
        if (node.Net.Health <= 0)
        {
            // Trees get a felling effect before the node is destroyed.
            if (type == NodeType.Tree) FellTreeEntity(node, p);
            DestroyEntity(node, 1);
        }
        else MarkUpdated(node);
    }

    void HammerHit(ServerPlayer p, SEntity e)
    {
        // Only non-World buildings and deployables can be repaired.
        if (e.Kind is not (EntKind.Building or EntKind.Deployable) || e.Net.World) return;
        if (e.Net.Team != p.Team) { Notice(p, "You can only repair your team's structures."); return; }
        if (Time - e.LastDamaged < 8) { Notice(p, "Recently damaged - can't repair yet."); return; }
        if (e.Net.Health >= e.Net.MaxHealth) return;
        // Each hit heals up to 20% of max health, capped at the missing amount. At max 500, health
        // 450 heals 50 and health 100 heals 100.
        float healAmt = MathF.Min(e.Net.MaxHealth - e.Net.Health, e.Net.MaxHealth * 0.2f);
        if (e.Kind == EntKind.Building)
        {
            // Only buildings cost materials; deployables are repaired free.
            var (m, a) = BuildRules.RepairCost(Buildings.Blocks[e.Id], healAmt);
            if (p.Inv.Count(m) < a) { Notice(p, $"Need {a} {ItemDefs.Get(m).Name} to repair."); return; }
            p.Inv.Take(m, a);
        }
        e.Net.Health += healAmt;
        MarkUpdated(e);
    }

    void TickProjectiles()
    {
        float dt = 1f / 30f;
        // Iteration runs backwards so RemoveAt does not shift entries still to be visited.
        for (int i = _projectiles.Count - 1; i >= 0; i--)
        {
            var pr = _projectiles[i];
            // Expired projectiles, or ones past 1200 m of travel, land where they are with an
            // upward normal.
            if (Time > pr.Life || pr.Traveled > 1200f) { LandThrown(pr, pr.Pos, Vector3.UnitY); _projectiles.RemoveAt(i); continue; }
            var np = pr.Pos; var nv = pr.Vel;
            var step = Ballistics.Step(ref np, ref nv, pr.GravityMul, pr.Drag, dt);
            pr.Vel = nv;
            // Velocity is committed before the hit test. Below 2 m/s (4 squared) the projectile is
            // treated as landed.
            if (nv.LengthSquared() < 4f) { LandThrown(pr, pr.Pos, Vector3.UnitY); _projectiles.RemoveAt(i); continue; } // no longer in flight: lands where it is
            float len = step.Length();
            var dir = step / MathF.Max(len, 1e-4f);
            if (len < 1e-4f) { LandThrown(pr, pr.Pos, Vector3.UnitY); _projectiles.RemoveAt(i); continue; }
            // Position and distance advance only when the segment hit nothing.
            if (StepProjectile(pr, pr.Pos, dir, len)) _projectiles.RemoveAt(i);
            else { if (pr.Obj != null) pr.Obj.Pos = pr.Pos + step + pr.Obj.Vel * MathF.Max(0, 1 - (float)((Time - pr.Obj.Fuse) / 0.25)); pr.Pos += step; pr.Traveled += len; }
        }
    }

    bool StepProjectile(Projectile pr, Vector3 o, Vector3 dir, float len)
    {
        var owner = pr.Owner;
        // pr.Rewind is subtracted from the current tick and floored at 0, giving the tick players
        // are sampled at.
        uint rw = (uint)Math.Max(0, (int)Tick - pr.Rewind);
        ServerPlayer victim = null; float vDist = len;
        HitArea hb = default;
        foreach (var p in Players.Values)
        {
            if (p == owner || !p.Alive || p.Move.Mode == MoveMode.InPlane) continue;
            if (!Cfg.FriendlyFire && owner != null && p.Team == owner.Team && _mode != GameMode.Solo) continue;
            var (at, mode, ducked) = p.At(rw);
            // This culls players whose point 1 m above their feet lies outside a sphere around the
            // segment midpoint of radius half-length + 2.5. A 30 m segment gives 17.5 m.
            if ((at + new Vector3(0, 1f, 0) - (o + dir * (len * 0.5f))).LengthSquared()
                > (len * 0.5f + 2.5f) * (len * 0.5f + 2.5f)) continue;
            float atcm = p.PronePitchAt(rw, out var pitch);
            HitArea ph = default;
            float t = Hitbox.Ray(o, dir, vDist, at, mode, ducked, out ph, pitch, atcm, 0f);
            if (t >= 0 && t < vDist) { vDist = t; victim = p; hb = ph; }
        }
        // The world ray covers every layer including animals and skips the projectile's ignored
        // entity.
        var hit = World.BulletRay(o, dir, len, ColLayer.All | ColLayer.Animal, pr.IgnoreEntity);
        if (ProjectileAnimal(pr, o, dir, len, rw,
                             MathF.Min(victim != null ? vDist : float.MaxValue, hit.Hit ? hit.Dist : float.MaxValue))) return true;

        // Unlike melee, a player must be strictly nearer than the world hit.
        if (victim != null && (!hit.Hit || vDist < hit.Dist))
        {
            var w = pr.W ?? ItemDefs.Get(pr.Weapon).Weapon;
            // Falloff is measured over the whole flight, earlier travel plus the distance into
            // this segment.
            float dist = pr.Traveled + vDist;
            float fall = DamageModel.Falloff(w, dist);
            float dmg = pr.DamageTypes != null ? DamageModel.Player(pr.DamageTypes, hb, pr.Bones, victim.Inv, fall)
                                               : DamageModel.Player(pr.Damage * fall, hb, pr.HeadMul, victim.Inv, pr.Arrow ? DamageType.Arrow : DamageType.Bullet);
            var at = o + dir * vDist;
            ApplyDamage(victim, dmg, owner, pr.Weapon, pr.Arrow ? DamageType.Arrow : DamageType.Bullet, hb == HitArea.Head, dir);
            EventAll(new GameEvent { Kind = EvKind.Impact, Pos = at, Dir = -dir, Flags = 1, Value = pr.Burns ? 1 : 0 },
                     at, 200, null, owner);
            LandThrown(pr, at, -dir);
            AmmoHit(pr, at, victim);
            return true;
        }
        if (hit.Hit)
        {
            _entities.TryGetValue(hit.Entity, out var e);
            EventAll(new GameEvent { Kind = EvKind.Impact, Pos = hit.Point, Dir = hit.Normal, Flags = (byte)(hit.Terrain ? 0 : 3), Def = BulletMaterial(e, hit.Terrain), Value = pr.Burns ? 1 : 0 },
                     hit.Point, 200, null, owner);
            LandThrown(pr, hit.Point, hit.Normal);
            // Bradley and patrol helicopter handlers take the hit first; if either handles it, no
            // entity damage follows.
            if (!hit.Terrain && BradleyBulletHit(pr, hit)) return true;
            if (!hit.Terrain && PatrolHeliBulletHit(pr, hit)) return true;
            if (!hit.Terrain && _entities.TryGetValue(hit.Entity, out var se))
            {
                // Here falloff uses only pr.Traveled, and it scales the per-type table passed to
                // StructureDamage.
                float fall = DamageModel.Falloff(pr.W ?? ItemDefs.Get(pr.Weapon).Weapon, pr.Traveled);
                float[] tb = pr.DamageTypes == null ? null : Array.ConvertAll(pr.DamageTypes, v => v * fall);
                // Buildings scale flat damage by bullet grade, Sub-0 containers take falloff
                // damage, and deployables take 5%. Other kinds take none.
                if (se.Kind == EntKind.Building && !se.Net.World)
                    DamageEntity(se, StructureDamage(se, tb, pr.Damage * DamageModel.BulletGradeMul((int)se.Net.Grade)), owner, hit.Point);
                else if (se.Kind == EntKind.Container && se.Net.Sub == 0)
                    DamageEntity(se, pr.Damage * fall, owner, hit.Point);
                else if (se.Kind == EntKind.Deployable)
                    DamageEntity(se, StructureDamage(se, tb, pr.Damage * 0.05f), owner, hit.Point);
            }
            // The ammo effect is placed 5 cm off the surface along the normal.
            AmmoHit(pr, hit.Point + hit.Normal * 0.05f, null);
            return true;
        }
        return false;
    }

    /// <summary>Thrown explosives and rockets: fly, stick or bounce, then go off (or fizzle) at their fuse.</summary>
    void TickObjects()
    {
        float dt = 1f / 30f;
        for (int i = _objects.Count - 1; i >= 0; i--)
        {
            var o = _objects[i];
            // Kind 2 is handled by TickAirdrop, and kinds 3–6 are not advanced here.
            if (o.Kind == 2) { if (TickAirdrop(o)) _objects.RemoveAt(i); continue; }
            if (o.Kind is >= 3 and <= 6) continue;
            if (o.Kind == 1)
            {
                var v0 = o.Vel;
                // Shells always use a 0.25 gravity scale. Other rockets use their explosive's
                // Gravity when positive, else 0.25.
                float grav = o.Shell == null && ItemDefs.Get(o.Def)?.Explosive is { Gravity: > 0f } ex ? ex.Gravity : 0.25f;
                o.Vel += new Vector3(0, -9.81f * grav * dt, 0);
                // Averaging old and new velocity gives a trapezoid step for the frame.
                var step = (v0 + o.Vel) * 0.5f * dt;
                float len = step.Length();
                var dir = step / MathF.Max(len, 1e-5f);
                var rh = World.Raycast(o.Pos, dir, len, ColLayer.All | ColLayer.Animal, o.IgnoreEntity, true);
                // Contact also counts when a living non-owner player's point 1 m above their feet
                // is within 1 m.
                bool touched = Players.Values.Any(p => p.Alive && p != o.Owner
                                                       && Vector3.Distance(p.Move.Pos + new Vector3(0, 1f, 0), o.Pos) < 1f);
                if (rh.Hit || touched || Time > o.Fuse)
                {
                    // The blast is pulled back 0.2 m along the flight from the surface hit. The
                    // explosive falls back from shell to item to rockets, and shells report Def 0.
                    Explode(rh.Hit ? rh.Point - dir * 0.2f : o.Pos,
                            o.Shell ?? ItemDefs.Get(o.Def)?.Explosive ?? ItemDefs.Get(ItemDefs.Rockets).Explosive,
                            o.Owner, o.Shell != null ? (ushort)0 : o.Def, 0);
                    _objects.RemoveAt(i);
                }
                else o.Pos += step;
                continue;
            }

            if (!o.Stuck)
            {
                var v0 = o.Vel;
                o.Vel += new Vector3(0, -9.81f * dt, 0);
                var step = (v0 + o.Vel) * 0.5f * dt;
                float len = step.Length();
                if (len > 1e-5f)
                {
                    var dir = step / len;
                    // The ray runs 0.05 m past the step so the object stops just short of
                    // surfaces, then sits 5 cm off them.
                    var rh = World.Raycast(o.Pos, dir, len + 0.05f, ColLayer.All | ColLayer.Animal);
                    var def = ItemDefs.Get(o.Def);
                    if (rh.Hit)
                    {
                        o.Pos = rh.Point + rh.Normal * 0.05f;
                        if (def.Explosive.Sticky) { o.Stuck = true; o.StuckTo = rh.Entity; o.Vel = Vector3.Zero; }
                        else
                        {
                            // Each bounce keeps 35% of speed, and the object settles after more
                            // than 8 bounces or below 0.5 m/s: 10 → 3.5 → 1.225 → about 0.43,
                            // which stops it.
                            o.Vel = Vector3.Reflect(o.Vel, rh.Normal) * 0.35f;
                            if (++o.Bounces > 8 || o.Vel.Length() < 0.5f) { o.Vel = Vector3.Zero; o.Stuck = true; }
                        }
                    }
                    else o.Pos += step;
                }
            }
            else if (o.StuckTo != 0 && !_entities.ContainsKey(o.StuckTo)) { o.Stuck = false; o.StuckTo = 0; }

            if (Time < o.Fuse) continue;
            var item = ItemDefs.Get(o.Def);
            // An object already marked dud is removed silently when its extended fuse runs out.
            if (o.Dud) { _objects.RemoveAt(i); continue; }
            // DudChance wins when positive; otherwise the Dud flag gives certainty. ForceDud only
            // raises a nonzero chance to 1.
            float dud = item.Explosive.DudChance > 0f ? item.Explosive.DudChance : item.Explosive.Dud ? 1f : 0f;
            if (dud > 0f && ForceDud.Contains(item.Short)) dud = 1f;
            // A dud stays in the world for 30 more before removal.
            if (dud > 0f && _rng.Chance(dud)) { o.Dud = true; o.Fuse = Time + 30; continue; }
            MissionThrown(o.Def, o.Pos);
            if (item.Explosive.Flare)
                EventAll(new GameEvent { Kind = EvKind.Flare, Pos = o.Pos, Flags = 3 }, o.Pos, 1500f, null);
            else if (item.Explosive.Signal)
                SupplySignal(o.Pos, o.Owner);
            else
                Explode(o.Pos, item.Explosive, o.Owner, o.Def, 0);
            _objects.RemoveAt(i);
        }
    }
}
}
