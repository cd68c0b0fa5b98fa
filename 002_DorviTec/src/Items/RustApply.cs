using System.Collections.Generic;
using DorviTec.Building;

namespace DorviTec.Items;

/// <summary>
/// Static state: each call to Apply rebuilds Applied and Missing from scratch, so only the latest
/// run is reported.
/// </summary>
public static class RustApply
{
    /// <summary>
    /// Set by ApplyGun just before it calls ApplyAmmo. It stays null until a gun is applied, so a
    /// direct ApplyAmmo call before that gets null bones for a projectile without its own.
    /// </summary>
    private static float[] _playerBones;

    /// <summary>
    /// Short names of curated items that have no entry in the loaded data. Those items keep their
    /// curated values.
    /// </summary>
    public static readonly List<string> Missing = new();

    public static int Applied { get; private set; }

    /// <summary>Effect slots of a consumable, as numbered in the game's data.</summary>
    private static class StatusType
    {
        public const int Calories = 0, Hydration = 1, Poison = 3, Radiation = 4, Bleeding = 5,
            Health = 6, HealthOverTime = 7;
    }

    /// <summary>
    /// Null stays null. The result is a new array, so the source data is never changed. Example:
    /// [10, 0, 5] scaled by 1.5 gives [15, 0, 7.5].
    /// </summary>
    private static float[] Scaled(float[] a, float s)
    {
        if (a == null) return null;
        var r = new float[a.Length];
        for (int i = 0; i < a.Length; i++) r[i] = a[i] * s;
        return r;
    }

    /// <summary>
    /// Copies the game's item data onto every curated item definition (guns, melee, wear,
    /// consumables, throwables, rockets, deployables), then hands launchers their ammo's
    /// explosive flight and rebuilds the building rules and ammo types.
    /// </summary>
    public static void Apply(RustData d)
    {
        Applied = 0; Missing.Clear();
        foreach (var def in ItemDefs.All)
        {
            if (!d.Items.TryGetValue(def.Short, out var ri)) { Missing.Add(def.Short); continue; }
            def.R = ri;
            Applied++;
            if (!string.IsNullOrEmpty(ri.Name)) def.Name = ri.Name;   // "AK-47" vs the curated "AK"
            if (!string.IsNullOrEmpty(ri.Desc) && string.IsNullOrEmpty(def.Description)) def.Description = ri.Desc;
            // Clamped so a zero or negative stack in the data still allows one item per slot.
            def.MaxStack = System.Math.Max(1, ri.Stack);   // ALL items incl. ammo, as in game

            if (ri.Gun != null && def.Weapon != null) ApplyGun(def.Weapon, ri.Gun, d);
            if (ri.Melee != null && def.Weapon != null) ApplyMelee(def.Weapon, ri.Melee);
            if (ri.Wear != null && def.Attire != null) { def.Attire.Area = ri.Wear.Area; def.Attire.Prot = ri.Wear.Protection; }
            if (ri.Consume != null && def.Med != null) ApplyMed(def.Med, ri.Consume);
            if (ri.Throw != null && def.Explosive != null) ApplyExplosive(def.Explosive, ri.Throw);
            if (ri.Throw != null && def.Weapon != null)
            {
                // A zero throw repeat delay keeps the weapon's existing value.
                def.Weapon.RepeatDelay = ri.Throw.RepeatDelay > 0 ? ri.Throw.RepeatDelay : def.Weapon.RepeatDelay;
                def.Weapon.DeployDelay = ri.Throw.DeployDelay;
            }
            if (ri.Ammo?.Explosive != null && def.Explosive != null)
            {
                ApplyExplosive(def.Explosive, ri.Ammo.Explosive);
                // A zero rocket speed falls back to the ammo's plain velocity.
                def.Explosive.ThrowSpeed = ri.Ammo.RocketSpeed > 0 ? ri.Ammo.RocketSpeed : ri.Ammo.Velocity;
                def.Explosive.Gravity = ri.Ammo.RocketGravity;
            }
            if (ri.Deploy != null && def.Deploy != null)
            {
                // Auto turrets keep their curated health and only take protection from the data.
                if (ri.Deploy.Health > 0 && def.Deploy.Kind != DeployKind.AutoTurret) def.Deploy.Health = ri.Deploy.Health;
                def.Deploy.Prot = ri.Deploy.Protection;
            }
        }

        // Launchers fire their ammo's explosive: speed and gravity come from that item.
        foreach (var def in ItemDefs.All)
        {
            // This is a separate pass because a launcher can come before its ammo in ItemDefs.All.
            // The ammo's ThrowSpeed and Gravity are only final once the first loop is done.
            var w = def.Weapon;
            if (w == null || w.Kind != WeaponKind.Launcher) continue;
            var ammo = ItemDefs.Get(ItemDefs.AmmoItem(w.Ammo));
            if (ammo?.Explosive == null) continue;
            w.ProjectileSpeed = ammo.Explosive.ThrowSpeed;
            w.GravityMul = ammo.Explosive.Gravity;
        }

        BuildRules.UseRust(d);
        AmmoTypes.Reset();   // rebuild with real velocities
    }

    private static void ApplyGun(WeaponDef w, RGun g, RustData d)
    {
        w.Gun = g;
        w.RepeatDelay = g.RepeatDelay;
        w.Automatic = g.Automatic;
        w.SpinUpTime = g.SpinUpTime;
        w.DeployDelay = g.DeployDelay;
        w.MagSize = System.Math.Max(1, g.MagSize);
        // Uses the clamped MagSize, so it must follow the line above. Example: start 1, fraction
        // 0.5, end 0.5 and an 8-round magazine give 1 + 4 + 0.5 = 5.5 s.
        w.ReloadTime = g.FractionalReload && g.ReloadFraction > 0f
               ? g.ReloadStart + g.ReloadFraction * w.MagSize + g.ReloadEnd
               : g.ReloadTime;

        // Aim cone is the sum of the sight and hip parts. AdsCone is the sight share of it.
        // Example: 0.2 + 3 gives 3.2 and 0.0625. A zero total gives 1 to avoid dividing by zero.
        w.AimCone = g.AimCone + g.HipAimCone;
        w.AdsCone = w.AimCone > 0f ? g.AimCone / w.AimCone : 1f;

        // The held ammo's profile if it is known, else the gun's default ammo.
        var ammoItem = ItemDefs.Get(ItemDefs.AmmoItem(w.Ammo))
                    ?? (g.DefaultAmmo != null ? ItemDefs.Get(g.DefaultAmmo) : null);
        RAmmo ra = ammoItem != null && d.Items.TryGetValue(ammoItem.Short, out var ri) ? ri.Ammo : null;
        // If the held ammo has no entry or no ammo profile, the gun's default ammo is tried by
        // name.
        if (ra == null && g.DefaultAmmo != null && d.Items.TryGetValue(g.DefaultAmmo, out var di)) ra = di.Ammo;

        // Must be set before ApplyAmmo, which reads it.
        _playerBones = d.Player.Bones;   // fallback when a projectile has no bone multipliers
        ApplyAmmo(w, g, ra);

        // Pitch is negated; each axis takes the middle of its min/max range.
        var rc = g.Recoil;
        if (rc != null)
        {
            // Example: pitch min 2 and max 3 give -2.5. Yaw -1 and 1 give 0.
            w.RecoilPitch = -(rc.PitchMin + rc.PitchMax) * 0.5f;
            w.RecoilYaw   =  (rc.YawMin + rc.YawMax) * 0.5f;
        }
    }

    /// <summary>
    /// The bullet side of a gun: per-type damage, speed, spread, falloff and bone multipliers
    /// from the ammo's projectile, scaled by the gun.
    /// </summary>
    public static void ApplyAmmo(WeaponDef w, RGun g, RAmmo a)
    {
        w.RAmmo = a;
        var p = a?.Projectile;
        if (p == null) return;     // no profile (custom/unknown caliber): keep item values

        // The scale is applied per type, so Damage, which is their sum, is scaled the same.
        // Example: a total of 50 at scale 1.2 gives 60.
        w.DamageTypes = Scaled(p.Damage, g.DamageScale);   // per taken type, same scale as Damage
        w.Damage = RDmg.Total(w.DamageTypes);
        w.Pellets = System.Math.Max(1, a.NumProjectiles);
        w.ProjectileSpeed = a.Velocity * g.VelocityScale;
        w.VelocitySpread = a.VelocitySpread * g.VelocityScale;
        w.ProjectileSpread = a.Spread;
        w.GravityMul = p.Gravity;
        w.Drag = p.Drag;

        // Expects exactly two distances. Example: 20 and 100 at distance scale 1.5 give 30 and
        // 150.
        w.DamageDistances = new[] { p.DamageDistances[0] * g.DistanceScale, p.DamageDistances[1] * g.DistanceScale };
        // Copied so later edits to the weapon cannot reach the loaded data.
        w.DamageMultipliers = (float[])p.DamageMultipliers.Clone();

        w.Bones = p.Bones ?? _playerBones;
        if (g.NoHeadshots && w.Bones is { Length: > 1 })
        {
            // A head hit counts like the next bone.
            w.Bones = (float[])w.Bones.Clone();
            // The array may be shared with the projectile or the player data, hence the clone
            // above before overwriting.
            w.Bones[0] = w.Bones[1];
        }
        if (w.Bones != null) w.HeadMul = w.Bones[0];

        w.FalloffStart = w.DamageDistances[0];
        w.FalloffEnd = w.DamageDistances[1];
        // Far-end multiplier: the damage fraction left at and beyond FalloffEnd.
        w.FalloffMin = w.DamageMultipliers[1];
    }

    private static void ApplyMelee(WeaponDef w, RMelee m)
    {
        w.RMelee = m;
        w.RepeatDelay = m.RepeatDelay;
        w.Reach = m.MaxDistance;
        w.DeployDelay = m.DeployDelay;
        // The array is assigned, not copied, so it is the same object as the loaded melee data.
        w.DamageTypes = m.Damage;
        w.Damage = RDmg.Total(m.Damage);
        w.Bones = m.Bones;
        if (m.Bones != null) w.HeadMul = m.Bones[0];
        // A missing gather entry means no gathering of that kind.
        w.GatherWood  = m.Tree?.GatherDamage ?? 0f;
        w.GatherStone = m.Ore?.GatherDamage ?? 0f;
        w.BuildingMul = 1f;
    }

    private static void ApplyMed(MedDef med, RConsume c)
    {
        // Read before the reset below clears it.
        float keepHydration = med.Hydration;   // the curated value, kept when no effects load
        // Cleared first because effects add up. Two effects of one type are summed.
        med.Instant = 0; med.OverTime = 0; med.BleedChange = 0;
        med.RadChange = 0; med.PoisonChange = 0; med.Calories = 0; med.Hydration = 0;
        // One effect list: the status type tells which slot an effect belongs in.
        foreach (var e in c.Effects)
            switch (e.Type)
            {
                // Effect types with no case here are ignored.
                case StatusType.Health:        med.Instant       += e.Amount; break;
                case StatusType.HealthOverTime:med.OverTime      += e.Amount; break;
                case StatusType.Bleeding:      med.BleedChange   += e.Amount; break;
                case StatusType.Radiation:     med.RadChange     += e.Amount; break;
                case StatusType.Poison:        med.PoisonChange  += e.Amount; break;
                case StatusType.Calories:      med.Calories      += e.Amount; break;
                case StatusType.Hydration:     med.Hydration     += e.Amount; break;
            }
        if (c.Effects.Count == 0) med.Hydration = keepHydration;   // no loaded effects: keep the curated value

        // Any effect that lowers bleeding counts as a bleed stop.
        med.StopsBleed = med.BleedChange < 0;  // anything that lowers bleeding
        med.Tool = c.Tool;
        // Use time is only replaced for tools with a positive time. Other items keep the curated
        // value.
        if (c.Tool && c.UseTime > 0f) med.UseTime = c.UseTime;
    }

    private static void ApplyExplosive(ExplosiveDef ex, RThrow t)
    {
        ex.DamageTypes = t.Damage;
        ex.PlayerDamageTypes = t.PlayerDamage;          // per-type shape
        // Without a separate player set, players take the primary damage set.
        ex.PlayerDamage = RDmg.Total(t.PlayerDamage ?? t.Damage);
        ex.BuildingDamage = RDmg.Total(t.Damage);       // structures take the primary set
        ex.Radius = t.Radius;
        ex.MinRadius = t.MinRadius;
        ex.FuseMin = t.TimerMin;
        // Max is raised to at least Min. Example: 2 and 4 give a fuse of 3. Min 3 with max 2 gives
        // 3, 3 and 3.
        ex.FuseMax = System.Math.Max(t.TimerMin, t.TimerMax);
        ex.Fuse = (ex.FuseMin + ex.FuseMax) * 0.5f;
        // A zero throw velocity keeps the current speed. For rockets, Apply then overwrites it.
        if (t.MaxThrowVelocity > 0) ex.ThrowSpeed = t.MaxThrowVelocity;
        ex.Sticky = t.CanStick;
        ex.DudChance = t.DudChance;
        // Reset on every apply, so no item starts as a dud.
        ex.Dud = false;
    }

}
