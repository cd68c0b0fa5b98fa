using System.Numerics; using DorviTec.Building; using DorviTec.Items; using DorviTec.Map; using DorviTec.Net; using DorviTec.Physics;
namespace DorviTec.Bots;
public sealed partial class BotBrain
{
    float ItemValue(ushort defId, int amount)
    {
        var d = ItemDefs.Get(defId); if (d == null) return 0;
        if (d.Weapon is { } w && d.Cat == ItemCat.Weapon)
        {
            if (w.Kind == WeaponKind.Throwable) return 0.6f;
            if (w.Kind == WeaponKind.Launcher) return 0.2f;
            if (w.Kind == WeaponKind.Melee)
            {
                float bow = 0f;
                // Best melee damage already carried, the hammer left out. A carried weapon is
                // compared with itself, so it scores 1.2 only when it beats everything else by
                // 20%: against a best of 40 it needs more than 48.
                foreach (var i in AllItems()) if (i.Def?.Weapon is { Kind: WeaponKind.Melee } wm && i.DefId != ItemDefs.Hammer) bow = MathF.Max(bow, i.Def.Weapon.Damage);
                return w.Damage > bow * 1.2f ? 1.2f : 0.1f;
            }
            float best = 0f; int ready = 0; bool gunReady = false;
            foreach (var i in AllItems())
                if (i.Def?.Weapon is { Kind: WeaponKind.Gun or WeaponKind.Bow } o && !Durability.Broken(i) && i.Ammo + Count(ItemDefs.AmmoItem(o.Ammo)) > 0)
                {
                    ready++; gunReady |= o.Kind == WeaponKind.Gun;
                    // Sustained damage is damage × pellets ÷ repeat delay. Pellets of 0 count as
                    // 1, and the 0.05 floor keeps a zero delay from dividing by zero. For example,
                    // 10 × 8 ÷ 0.8 gives 100.
                    best = MathF.Max(best, o.Damage * MathF.Max(1, o.Pellets) / MathF.Max(0.05f, o.RepeatDelay));
                }
            float dps = w.Damage * MathF.Max(1, w.Pellets) / MathF.Max(0.05f, w.RepeatDelay);
            if (ready == 0) return 5f; // nothing to shoot with right now
            if (w.Kind == WeaponKind.Gun && !gunReady) return 4.5f; // arrows are no use against players
            // A carried weapon counts among ready and best, so it never beats itself by 15%. It
            // keeps 1.5 only while it is the sole ready one.
            return dps > best * 1.15f ? 4.5f : ready < 2 ? 1.5f : 0.15f;
        }
        if (d.Cat == ItemCat.Ammo)
        {
            // Ammo is worth 3.5 only while a matching gun or bow is carried and under 200 rounds
            // are held. It returns on the first match.
            foreach (var i in AllItems()) if (i.Def?.Weapon is { Kind: WeaponKind.Gun or WeaponKind.Bow } gw && ItemDefs.AmmoItem(gw.Ammo) == defId) return Count(defId) < 200 ? 3.5f : 0.8f;
            return 0.5f;
        }
        if (d.Attire is { } a)
        {
            var cur = _b.Wear.Length > (byte)a.Slot ? _b.Wear[(byte)a.Slot] : null;
            if (!WearOccupation.Fits(_b.Wear, d, (byte)a.Slot)) return 0.1f;
            if (cur == null) return 3.5f;
            // Needs 10% more protection than what is worn. ManageInventory uses the same margin,
            // so what is valued here also gets put on.
            return Protection(d) > Protection(cur.Def) * 1.1f ? 3f : 0.1f;
        }
        if (d.Med is { } med && d.Cat != ItemCat.Food)
            return BotHealthRules.MedValue(_b.Health, _b.HealPending, MedsCarried(), HealOf(med));
        if (d.Cat == ItemCat.Food && d.Med is { } food)
        {
            // Poisonous or radioactive food stays at 0.1 whatever the need.
            if (food.PoisonChange > 0 || food.RadChange > 0) return 0.1f;
            float fv = BotHealthRules.FoodValue(_b.Health, _b.HealPending, HealOf(food));
            if (WantFood(d)) return MathF.Max(2.4f, fv); // looking for some, grab whatever is nearby
            int n = 0; foreach (var i in AllItems()) if (i.Def is { } f && f.Cat == ItemCat.Food) n += i.Amount;
            // With 6 or more food units carried, the floor drops from 1.6 to 0.3.
            return MathF.Max(fv, n >= 6 ? 0.3f : 1.6f);
        }
        if (WeaponMods.IsMod(d)) { foreach (var i in AllItems()) if (i.Def?.Weapon is { Kind: WeaponKind.Gun } && WeaponMods.CantAttach(i, d) == null) return 3f; return 0.2f; }
        if (d.Deploy is { Kind: DeployKind.Barricade }) return Count(defId) < 3 ? 2.2f : 0.3f; // covering the way in
        if (defId == ItemDefs.Wood) return Count(defId) >= 500 ? 0.1f : 0.8f;
        var craftable = CraftMaterialValue(d);
        if (craftable > 0) return craftable; // parts for field craft keep a little value
        if (defId == ItemDefs.BuildingPlan) return 0.5f;
        if (d.Cat == ItemCat.Explosive) return 0.5f;
        return 0.05f;
    }

    /// <summary>
    /// Projectile protection counts fully, melee ×0.3, explosion ×0.2 and the rest ×0.1. For
    /// example, 20 + 10×0.3 + 5×0.2 + 10×0.1 gives 25. A null def or non-attire gives 0.
    /// </summary>
    static float Protection(ItemDef? d) => d?.Attire is not { } a ? 0 : a.Projectile.Sum() + a.Melee.Sum() * 0.3f + a.Explosion * 0.2f + (a.Prot?.Sum() ?? 0) * 0.1f;

    /// <summary>
    /// Does at most one inventory action per call. Every branch that moves, attaches or drops
    /// returns, so armour comes before mods, mods before the belt, and the belt before dropping.
    /// </summary>
    void ManageInventory(double now)
    {
        // Set before anything else because DropWorst stamps _letGo with this time.
        _brainNow = now;
        // Put on better armour if we have it in a bag.
        foreach (var (cid, items) in Containers())
            for (int i = 0; i < items.Length; i++)
                if (items[i]?.Def is { Attire: { } a } && (byte)a.Slot < _b.Wear.Length && WearOccupation.Fits(_b.Wear, items[i].Def, (byte)a.Slot))
                {
                    var cur = _b.Wear[(byte)a.Slot];
                    if (cur == null || Protection(items[i].Def) > Protection(cur.Def) * 1.1f)
                    { _b.MoveItem(cid, i, ContainerId.Wear, (byte)a.Slot, 1); Interlocked.Increment(ref Worn); return; }
                }
        // Put backpack mods onto a gun that doesn't already have one.
        foreach (var (cid, items) in Containers())
            for (int i = 0; i < items.Length; i++)
                if (items[i]?.Def is { } d && WeaponMods.IsMod(d))
                {
                    for (int s = 0; s < 6; s++)
                    { var bw = Belt(s); if (bw?.Def?.Weapon is { Kind: WeaponKind.Gun } && WeaponMods.CantAttach(bw, d) == null) { _b.ModAttach(cid, i, ContainerId.Belt, s); Interlocked.Increment(ref ModsOn); return; } }
                }
        // the hatchet and anything else worth a hand stays on the belt somewhere
        int free = FreeBeltSlot();
        for (int i = 0; i < _b.Main.Length; i++)
        {
            var it = _b.Main[i];
            if (it == null) continue;
            var d = it.Def;
            if (d == null) continue;
            bool useful = (d.Weapon is { Kind: WeaponKind.Gun or WeaponKind.Bow } && WeaponScore(it, 30f) > 0)
                || (d.Med is not null && d.Cat == ItemCat.Medical)
                || d.Deploy is { Kind: DeployKind.Barricade }
                || (d.Weapon is { Kind: WeaponKind.Melee } && FindBelt(x => x.Def is { Weapon: { Kind: WeaponKind.Melee } } ) < 0); // a melee weapon when the belt has none
            if (!useful) continue;
            if (free >= 0) { _b.MoveItem(ContainerId.Main, i, ContainerId.Belt, free, it.Amount); return; }
            // belt is full: swap in when this one ranks higher than what's on it
            int worst = -1; float wv = float.MaxValue;
            for (int s = 0; s < 6; s++) { var q = Belt(s); if (q == null) continue; float v = BeltValue(q); if (v < wv) { wv = v; worst = s; } }
            // The newcomer must beat the weakest belt item by more than 1. A gun (4+) replaces a
            // melee weapon (2.5), but a med (3.5) does not replace a barricade (3).
            if (worst >= 0 && BeltValue(it) > wv + 1f)
            { _b.MoveItem(ContainerId.Main, i, ContainerId.Belt, worst, it.Amount); return; }
        }
        // below the pickup gate, put the least useful thing down to make room; something with a job is never let go
        if (FreeMainSlots() < 3) DropWorst(0.3f);
        // if the belt picture changed, keep a useful weapon in hand
        if (_target == 0) { int s = BestWeaponSlot(30f); if (s >= 0) _slot = (byte)s; }
    }

    float BeltValue(Item it)
    {
        var d = it.Def;
        if (d == null) return 0;
        // Guns stay at 4 or above, with WeaponScore only ordering guns among themselves.
        if (d.Weapon is { Kind: WeaponKind.Gun or WeaponKind.Bow } g) return 4f + WeaponScore(it, 30f) * 0.01f;
        if (d.Med is not null && d.Cat == ItemCat.Medical) return 3.5f;
        if (d.Deploy is { Kind: DeployKind.Barricade }) return 3f;
        if (d.Weapon is { Kind: WeaponKind.Melee } && d.Id != ItemDefs.Hammer) return 2.5f;
        if (d.Id == ItemDefs.BuildingPlan) return 1f;
        return 0.2f;
    }

    // Drops the least useful carried thing, if it is worth less than the given value.
    bool DropWorst(float below)
    {
        // The threshold starts at below, so only items worth strictly less are dropped. If none
        // is, this returns false and nothing moves.
        var loc = (ContainerId.Main, -1); float worst = below; var main = _b.Main;
        for (int i = 0; i < main.Length; i++)
        {
            if (main[i] == null || main[i].DefId == 700) continue;
            // A working gun or bow scoring at least as well as the best gun is never dropped.
            if (main[i].Def?.Weapon is { Kind: WeaponKind.Gun or WeaponKind.Bow } && !Durability.Broken(main[i]) && WeaponScore(main[i], 30) >= BestGunScore()) continue;
            float v = ItemValue(main[i].DefId, main[i].Amount);
            // The +0.3 for attire, ammo and medical matches LeastCarried, so both rank items the
            // same way.
            if (main[i].Def?.Attire != null || main[i].Def?.Cat is ItemCat.Ammo or ItemCat.Medical) v += 0.3f;
            if (v < worst) { worst = v; loc = (ContainerId.Main, i); }
        }
        if (loc.Item2 < 0) return false;
        _letGo[main[loc.Item2].DefId] = _brainNow + 240;
        _b.Drop(loc.Item1, loc.Item2, main[loc.Item2].Amount);
        Interlocked.Increment(ref Dropped); return true;
    }

    // What the least useful carried thing is worth, used to decide whether to pick something else up.
    float LeastCarried()
    {
        // An empty main container gives float.MaxValue.
        float v = float.MaxValue;
        foreach (var i in _b.Main)
            if (i != null && i.DefId != 700)
            {
                float x = ItemValue(i.DefId, i.Amount);
                if (i.Def?.Attire != null || i.Def?.Cat is ItemCat.Ammo or ItemCat.Medical) x += 0.3f;
                v = MathF.Min(v, x);
            }
        return v;
    }

    bool HasGun()
    {
        for (int i = 0; i < 6; i++)
        { var it = Belt(i); var w = it?.Def?.Weapon; if (w is { Kind: WeaponKind.Gun or WeaponKind.Bow } && !Durability.Broken(it) && WeaponScore(it, 30) > 0) return true; }
        return false;
    }
    /// <summary>
    /// An out-of-range index gives null rather than throwing.
    /// </summary>
    Item? Belt(int i) { var b = _b.Belt; return i < 0 || i >= b.Length ? null : b[i]; }
    /// <summary>
    /// Only the first six belt slots are searched.
    /// </summary>
    int FindBelt(Func<Item, bool> f) { var b = _b.Belt; for (int i = 0; i < b.Length && i < 6; i++) if (b[i] != null && f(b[i]!)) return i; return -1; }
    (ContainerId, int) FindInv(Func<Item, bool> f) { var m = _b.Main; for (int i = 0; i < m.Length; i++) if (m[i] != null && f(m[i]!)) return (ContainerId.Main, i); return (ContainerId.Main, -1); }
    // First belt slot with nothing in it, or -1
    int FreeBeltSlot() { var b = _b.Belt; for (int i = 0; i < b.Length && i < 6; i++) if (b[i] == null) return i; return -1; }
    int FreeMainSlots() { int n = 0; foreach (var i in _b.Main) if (i == null) n++; return n; }
    IEnumerable<(ContainerId, Item[])> Containers() { yield return (ContainerId.Main, _b.Main); yield return (ContainerId.Belt, _b.Belt); }
    IEnumerable<Item> AllItems() { foreach (var i in _b.Main) if (i != null) yield return i; foreach (var i in _b.Belt) if (i != null) yield return i; }
    int Count(ushort def) { int n = 0; foreach (var i in AllItems()) if (i.DefId == def) n += i.Amount; return n; }
    /// Raises a small base from stockpiled wood with a plan on the belt: a foundation, then low walls with a doorway.
    bool TryBuild(double now)
    {
        if (_buildAt < 0)
        {
            // Only now and then, with wood to spare.
            if (Count(ItemDefs.Wood) >= 400 && _rng.Chance(0.0015f))
            {
                if (FindBelt(i => i.DefId == ItemDefs.BuildingPlan) >= 0
                    && _b.Self.Grounded)
                { _buildAt = now; _buildStep = 0; }
            }
            return false;
        }
        int plan = FindBelt(i => i.DefId == ItemDefs.BuildingPlan);
        // Abandons the build when the plan leaves the belt, after steps 0 to 5, or after 10 s.
        // Resetting _buildAt to -1 makes the next call idle again.
        if (plan < 0 || _buildStep > 5 || now - _buildAt > 10) { _buildAt = -1; return false; }
        _slot = (byte)plan; _mz = 0; _lastMz = 0;
        // Step n fires 0.4 + 1.2n seconds after the start, so step 5 lands at 6.4 s, inside the 10
        // s limit. It also waits until the plan is actually the active slot.
        if (now - _buildAt > 0.4 + _buildStep * 1.2 && _b.ActiveSlot == plan)
        {
            // Step 0 lays the foundation looking down. Later steps turn a quarter turn each, and
            // step 4 places the doorway.
            if (_buildStep == 0) { _pitch = -0.6f; _b.Build(BlockType.Foundation, 0, _yaw, _pitch); }
            else { _pitch = -0.1f; _yaw += MathF.PI / 2; _b.Build(_buildStep == 4 ? BlockType.Doorway : BlockType.LowWall, 0, _yaw, _pitch); }
            _buildStep++;
        }
        Doing = "building"; return true;
    }
    public void SetDifficulty(BotDifficulty d)
    {
        Tier = BotDifficultyRules.Pick(d, _rng);
        var (lo, hi) = BotDifficultyRules.SkillRange(Tier);
        Skill = _rng.Range(lo, hi);
    }
    public static string TierReport()
    {
        var parts = new List<string>();
        for (int t = 0; t < 3; t++)
        {
            if (TierBots[t] == 0) continue;
            long k = Interlocked.Read(ref TierKills[t]), d = Interlocked.Read(ref TierDeaths[t]);
            // With no deaths, the K/D shown is the kill count, so 7 kills give 7.00.
            parts.Add($"{BotDifficultyRules.Name((BotTier)t)} {TierBots[t]} bots: {k} kills, {d} deaths (K/D {(d == 0 ? (double)k : (double)k / d):F2})");
        }
        return parts.Count == 0 ? "tiers: none" : "tiers: " + string.Join("; ", parts);
    }
    /// A door or gate in the way gets opened instead of walked into.
    void OpenDoorAhead(Vector3 wp)
    {
        double now = _b.Clock;
        if (now < _doorUseAt) return;
        var st = _b.Self;
        var dir = wp - st.Pos; dir.Y = 0;
        // A waypoint straight above or below gives no horizontal heading, and normalizing a zero
        // vector would give NaN.
        if (dir.LengthSquared() < 1e-4f) return;
        dir = Vector3.Normalize(dir);
        _doorScan.Clear();
        _b.Entities(st.Pos, 2.8f, _doorScan);
        foreach (var e in _doorScan)
        {
            if (e.Kind != EntKind.Deployable || e.State != 0 || ItemDefs.Get(e.Def) is not { Deploy.Kind: DeployKind.Door }) continue;
            var to = e.Pos - st.Pos;
            // Only doors from 1.6 m below to 1.2 m above are considered.
            if (to.Y > 1.2f || to.Y < -1.6f) continue; // same storey only
            to.Y = 0;
            float len = to.Length();
            // Within 0.6 m a door counts from any side. Farther out, it must lie within about 70°
            // of the heading (dot ≥ 0.35).
            if (len > 2.3f || (len > 0.6f && Vector3.Dot(to / len, dir) < 0.35f)) continue; // on the way, not behind
            // The 1.2 s cooldown is set for locked doors too, so the path is not invalidated every
            // tick.
            _doorUseAt = now + 1.2;
            // A locked door sends the path finder round another way.
            if (Locks.KindOf(e.Sub) != LockKind.None) { _nav.Invalidate(_b, st.Pos, dir, now); return; }
            _b.Use(e.Id);
            return;
        }
    }
    /// <summary>
    /// True when more than 2.9 m above the terrain at that point. A null map gives false.
    /// </summary>
    public static bool UpperFloor(GameMap map, Vector3 p) => map != null && p.Y - map.Height(p.X, p.Z) > 2.9f;
    /// Counts loot taken on upper floors, and meds picked up while hurt.
    void NoteLootUse(NetEntity ge)
    {
        bool up = UpperFloor(_b.Map!, ge.Pos);
        if (ge.Kind is EntKind.WorldItem or EntKind.Collectible)
        { if (up) Interlocked.Increment(ref UpperPicked); if (ItemDefs.Get(ge.Def)?.Med != null && _b.Health < 95f) Interlocked.Increment(ref HurtPicks); }
        else if (ge.Kind == EntKind.Container && up) Interlocked.Increment(ref UpperOpened);
    }
    void DropGoal(double now, double seconds)
    {
        if (_goal != 0)
        {
            // a floor higher is not unseen, it is just not reachable, so do not keep looking at it for a while
            var g = _b.Entity(_goal);
            // A goal more than 2 m above or below is also barred from the upper-floor search for
            // 240 s, beyond the ignore time.
            if (g != null && MathF.Abs(g.Pos.Y - _b.Self.Pos.Y) > 2f) { Interlocked.Increment(ref UpperGaveUp); NoWayUp[_goal] = now + 240; }
            _ignore[_goal] = now + seconds;
        }
        _goal = 0;
    }
    static bool NoWayThere(uint id, double now)
    {
        if (!NoWayUp.TryGetValue(id, out double until)) return false;
        if (until > now) return true;
        // Expired entries are removed when read.
        NoWayUp.TryRemove(id, out _);
        return false;
    }
    /// The ladders this tick, and which ones lead up where we are going.
    bool LadderUpTo(MoveState st, NetEntity ge, double now)
    {
        var world = _b.World!;
        // Only one ladder attempt per goal id; a new goal allows another.
        if (_ladderTried == ge.Id || st.Mode != MoveMode.Walk || world.Ladders.Count == 0) return false;
        _ladderTried = ge.Id;
        // Starting at FloorNear keeps only ladders whose centre is nearer than that to the goal.
        int found = -1; float best = FloorNear;
        for (int i = 0; i < world.Ladders.Count; i++)
        {
            var l = world.Ladder(i);
            // The ladder top must end between 1.2 m below and 3 m above the goal.
            if (!BotWayRules.LadderLeadsUp(l.Bottom, l.Top, st.Pos.Y) || l.Top < ge.Pos.Y - 1.2f || l.Top > ge.Pos.Y + 3f) continue; // wrong way, or the upper floor is elsewhere
            if (_ladderSkip.TryGetValue(i, out double until) && now < until) continue; // climbed it and it did not work out
            float d = MathX.Dist2D(l.Center, ge.Pos);
            if (d < best && MathX.Dist2D(l.Center, st.Pos) < 60f) { best = d; found = i; }
        }
        if (found < 0) return false;
        // Allows 45 s to climb. Clearing _route forces a fresh path.
        _ladder = found; _ladderUntil = now + 45; _ladderGoal = ge.Id; _route = null;
        Interlocked.Increment(ref LaddersUp);
        return true;
    }
    /// Heading to an upper floor: get on the ladder and up, then walk on over to the thing.
    bool LadderForGoal(MoveState st, double now) { if (_ladderGoal == 0) return false; long t0 = BotTiming.Start(); try { return LadderForGoalNow(st, now); } finally { BotTiming.Add(BotStage.Floors, t0); } }
    bool LadderForGoalNow(MoveState st, double now)
    {
        var world = _b.World!;
        // If the goal changed, the ladder plan no longer applies.
        if (_ladderGoal == 0 || _ladderGoal != _goal) return false;
        bool climbing = _ladder >= 0 && _ladder < world.Ladders.Count && now <= _ladderUntil
            && BotWayRules.LadderLeadsUp(world.Ladder(_ladder).Bottom, world.Ladder(_ladder).Top, st.Pos.Y);
        if (!climbing)
        {
            // A ladder whose time ran out is skipped for 90 s.
            if (_ladder >= 0 && now > _ladderUntil) _ladderSkip[_ladder] = now + 90;
            _ladder = -1; _ladderGoal = 0;
            return false;
        }
        if (!ClimbOut(st, now)) { _ladderGoal = 0; return false; } // off at the top, and then the floor picks the way to it
        Doing += " (to a crate up there)";
        return true;
    }
    public static string FloorReport() => $"upper floors: opened {UpperOpened}, picked up {UpperPicked}, gave up {UpperGaveUp}, ladders {LaddersUp}; meds/food picked up hurt {HurtPicks}";
    /// Worth eating or drinking: food that is neither poisonous nor radioactive.
    static bool IsGoodFood(ushort def)
    { var d = ItemDefs.Get(def); return d is { Cat: ItemCat.Food, Med: { } m } && m.PoisonChange <= 0 && m.RadChange <= 0; }
    bool HurtEnoughToEat() => BotHealthRules.EatToHeal(_b.Health, _b.Calories, 1f);
    /// True when this food is useful to us right now, so a stray piece on the ground can be worth a step.
    bool WantFood(ItemDef d)
    {
        var m = d.Med!;
        // Calories or hydration below 60% of their maximum make matching food wanted.
        if (_b.Calories < Metabolism.CaloriesMax * 0.6f && m.Calories > 0) return true;
        if (_b.Hydration < Metabolism.HydrationMax * 0.6f && m.Hydration > 0) return true;
        return HurtEnoughToEat() && (m.Instant + m.OverTime) > 0;
    }
    /// A step further is worth it for food we want, and for valuable gear: wear that fits, or ammo.
    bool NeededFoodHere(NetEntity e, float distance) =>
        e.Kind is EntKind.WorldItem or EntKind.Collectible && distance < 35f && IsGoodFood(e.Def) && WantFood(ItemDefs.Get(e.Def)!);
    bool NeededGearHere(NetEntity e, float value, float distance)
    {
        // The 3.5 cut matches ItemValue for attire filling an empty slot and for ammo that is
        // running low. Only world items count here, not collectibles.
        if (e.Kind != EntKind.WorldItem || distance > 35f || value < 3.5f) return false;
        var d = ItemDefs.Get(e.Def);
        if (d == null) return false;
        if (d.Attire is { } a) return WearOccupation.Fits(_b.Wear, d, (byte)a.Slot);
        return d.Cat == ItemCat.Ammo; // ammo for a gun we already carry
    }
}
