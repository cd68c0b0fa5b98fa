using System.Collections.Concurrent;
using DorviTec.Combat;

namespace DorviTec.Items;

/// <summary>
/// The rounds a gun chambers and what each round changes about the gun: its projectile loadout, whether it burns, and the
/// blast of the explosive rifle round.
/// </summary>
public static class AmmoTypes
{
    // Rust's ammo type bits.
    private const int FPistol = 1, FRifle = 2, FShotgun = 4, FArrow = 8, FHandmade = 16, FRocket = 32, FNail = 64, FGrenade = 128;

    /// <summary>
    /// These two together come to 12 over a full burn: 4 seconds at 3 per second.
    /// </summary>
    public const float BurnSeconds = 4f;
    public const float BurnPerSecond = 3f;

    /// <summary>
    /// Fallback bits for a gun that has no ammo-type bits of its own. A shell gun takes 4 | 16 =
    /// 20, so it accepts both buckshot and handmade shells. Flag gives a shell round without its
    /// own bits only 4.
    /// </summary>
    private static int KindFlags(AmmoKind k) => k switch
    {
        AmmoKind.Pistol => FPistol,
        AmmoKind.Rifle => FRifle,
        AmmoKind.Shell => FShotgun | FHandmade,
        AmmoKind.Arrow => FArrow,
        AmmoKind.Rocket => FRocket,
        AmmoKind.Nail => FNail,
        AmmoKind.Grenade => FGrenade,
        _ => 0,
    };

    /// <summary>The Rust ammo bit a loaded round belongs to.</summary>
    public static int Flag(ItemDef ammo) => ammo == null ? 0
        : ammo.R?.Ammo?.AmmoType is { } a && a != 0 ? a
        : ammo.AmmoType switch
        {
            AmmoKind.Pistol => FPistol,
            AmmoKind.Rifle => FRifle,
            AmmoKind.Shell => FShotgun,
            AmmoKind.Arrow => FArrow,
            AmmoKind.Rocket => FRocket,
            AmmoKind.Nail => FNail,
            AmmoKind.Grenade => FGrenade,
            _ => 0,
        };

    /// <summary>True when the gun chambers this round.</summary>
    public static bool Fits(ItemDef gun, ItemDef ammo)
        => gun?.Weapon is { } w && ammo != null && ammo.AmmoType != AmmoKind.None && ammo.AmmoType == w.Ammo
        && ((w.Gun is { AmmoTypes: var t } && t != 0 ? t : KindFlags(w.Ammo)) & Flag(ammo)) != 0;

    /// <summary>What a gun is chambered with out of the box.</summary>
    public static ushort DefaultFor(ItemDef gun) => gun?.Weapon is { } w ? ItemDefs.AmmoItem(w.Ammo) : (ushort)0;

    /// <summary>Every round a gun can be chambered with, default first.</summary>
    public static ItemDef[] For(ItemDef gun)
        => gun?.Weapon is not { } w || w.Ammo == AmmoKind.None ? []
        : _for.GetOrAdd(gun.Id, _ =>
        {
            // The default is listed first, then the rest by id, so the order is stable. The array
            // is cached per gun id until Reset.
            var def = DefaultFor(gun);
            return ItemDefs.All.Where(b => Fits(gun, b)).OrderBy(c => c.Id == def ? 0 : 1).ThenBy(d => d.Id).ToArray();
        });

    /// <summary>The round in the chamber. An unknown or missing entry falls back to the default.</summary>
    public static ushort Loaded(Item gun)
        => gun == null ? (ushort)0 : gun.AmmoDef != 0 && Fits(gun.Def, ItemDefs.Get(gun.AmmoDef)) ? gun.AmmoDef : DefaultFor(gun.Def);

    /// <summary>How a round is stored: the default is 0.</summary>
    public static ushort Field(ItemDef gun, ushort ammo) => ammo == DefaultFor(gun) ? (ushort)0 : ammo;

    // Rounds without a projectile or explosive of their own, built from the plain rifle round and the wooden arrow.
    private static RAmmo _explosiveRifle, _fireArrow;

    /// <summary>
    /// The loadout of a round. A round with its own projectile or explosive uses it; the explosive rifle round and the fire
    /// arrow get a loadout built from the plain rifle round and the arrow.
    /// </summary>
    public static RAmmo Data(ItemDef ammo)
    {
        // A round's own projectile or explosive always wins over a built variant.
        var shipped = ammo?.R?.Ammo;
        if (shipped?.Projectile is not null || shipped?.Explosive is not null) return shipped;
        var rifle = ItemDefs.Get(ItemDefs.RifleAmmo)?.R?.Ammo;
        var shortbow = ItemDefs.Get(ItemDefs.Arrows)?.R?.Ammo;
        // Built once, on first use, from the plain rifle round's projectile. It stays null until
        // that round has a projectile.
        if (ammo?.Short == "ammo.rifle.explosive" && rifle?.Projectile is { } rifleP)
            return _explosiveRifle ??= Variant(rifle, FRifle, 225f, dmg => dmg[9] = 20f);
        // The fire arrow overrides gravity and drag. It sets damage slot 5, which is what Burns
        // checks.
        if (ammo?.Short == "arrow.fire" && shortbow?.Projectile is { } bowP)
            return _fireArrow ??= Variant(shortbow, FArrow, 40f, dmg => { dmg[21] = 50f; dmg[5] = 6f; }, gravity: 1f, drag: 0.01f);
        // May be null, or data without a projectile; callers must allow for both.
        return shipped;
    }

    /// <summary>
    /// A single-projectile round built from another: its own damage and velocity, and optionally its own gravity and drag.
    /// Thickness, damage falloff, bones, ricochet and penetration come from the original projectile.
    /// </summary>
    private static RAmmo Variant(RAmmo from, int flag, float velocity, Action<float[]> damage, float gravity = -1, float drag = -1)
    {
        // Negative gravity or drag means keep the original's value.
        var p = from.Projectile;
        // Falloff arrays are cloned so a variant never shares them with the round it was built
        // from.
        var q = new RProjectile
        {
            Drag = drag >= 0 ? drag : p.Drag,
            Gravity = gravity >= 0 ? gravity : p.Gravity,
            Thickness = p.Thickness,
            DamageDistances = (float[])p.DamageDistances.Clone(),
            DamageMultipliers = (float[])p.DamageMultipliers.Clone(),
            Damage = new float[28],
            Bones = p.Bones,
            RicochetChance = p.RicochetChance,
            PenetrationPower = p.PenetrationPower,
        };
        // Damage starts as 28 zeros, so only the slots this callback sets deal damage.
        damage(q.Damage);
        // One projectile with no spread; velocity spread and prefab come from the original round.
        return new() { AmmoType = flag, NumProjectiles = 1, Spread = 0f, Velocity = velocity, VelocitySpread = from.VelocitySpread, Projectile = q, ProjectilePrefab = from.ProjectilePrefab };
    }

    /// <summary>True when the round's projectile or explosive deals damage of type 5.</summary>
    public static bool Burns(ItemDef ammo)
    {
        var data = Data(ammo);
        // The length check guards the index; a shorter array counts as not burning.
        if (data?.Projectile?.Damage is { Length: > 5 } p && p[5] > 0f) return true;
        return data?.Explosive?.Damage is { Length: > 5 } e && e[5] > 0f;
    }

    /// <summary>The blast of the explosive rifle round; null for every other round.</summary>
    public static ExplosiveDef Blast(ItemDef ammo)
    {
        if (ammo?.Short != "ammo.rifle.explosive") return null;
        // Built once and kept; it depends on no content data.
        if (_blast is not null) return _blast;
        // 28 slots, the same length as projectile damage arrays.
        var types = new float[28];
        types[16] = 5.5f;
        types[11] = 1.5f;
        var playerTypes = new float[28];
        playerTypes[16] = 20f;
        return _blast = new()
        {
            DamageTypes = types,
            PlayerDamageTypes = playerTypes,
            PlayerDamage = 20f, BuildingDamage = 7f,
            Radius = 1f, MinRadius = 0.4f,
        };
    }
    private static ExplosiveDef _blast;

    /// <summary>A copy of the gun's weapon data with the chambered round applied.</summary>
    public static WeaponDef With(ItemDef gun, ushort ammo)
    {
        var w = gun?.Weapon;
        // No copy for an empty or default round: the gun's own WeaponDef is returned.
        if (w is null || ammo == 0 || ammo == DefaultFor(gun)) return w;
        var b = ItemDefs.Get(ammo);
        // A round the gun can't chamber leaves the gun unchanged.
        if (!Fits(gun, b)) return w;
        // Packs both 16-bit ids into one key, e.g. gun 3 with round 5 gives 3 << 16 | 5 = 196613.
        return _with.GetOrAdd(gun.Id << 16 | ammo, _ =>
        {
            var c = w.Copy();
            c.AmmoItem = ammo;
            var loadout = Data(b);
            // Launchers take speed and gravity from the round's explosive data. Other guns go
            // through RustApply only when both a projectile and gun data exist.
            if (w.Kind == WeaponKind.Launcher)
            {
                if (b.Explosive is { } launcher) { c.ProjectileSpeed = launcher.ThrowSpeed; c.GravityMul = launcher.Gravity; }
            }
            else if (loadout?.Projectile is not null && w.Gun is not null) RustApply.ApplyAmmo(c, w.Gun, loadout);
            c.Burns = Burns(b);
            c.Blast = Blast(b);
            return c;
        });
    }

    /// <summary>Drops the copies when the content file reloads.</summary>
    public static void Reset()
    {
        _with.Clear();
        _for.Clear();
        // The variants are rebuilt from the reloaded content on the next Data call.
        _explosiveRifle = _fireArrow = null;
    }

    private static readonly ConcurrentDictionary<int, WeaponDef> _with = new();
    private static readonly ConcurrentDictionary<ushort, ItemDef[]> _for = new();

    /// <summary>Name shown next to the count; other rounds show their item name.</summary>
    public static string Label(ItemDef ammo) => ammo?.Short switch
    {
        "ammo.rifle" => "5.56",
        "ammo.rifle.hv" => "HV 5.56",
        "ammo.rifle.incendiary" => "Incendiary 5.56",
        "ammo.rifle.explosive" => "Explosive 5.56",
        "ammo.pistol" => "Pistol",
        "ammo.pistol.hv" => "HV pistol",
        "ammo.pistol.fire" => "Incendiary pistol",
        "ammo.shotgun" => "Buckshot",
        "ammo.shotgun.slug" => "Slug",
        "ammo.shotgun.fire" => "Incendiary shell",
        "ammo.handmade.shell" => "Handmade shell",
        "arrow.wooden" => "Wooden arrow",
        "arrow.hv" => "HV arrow",
        "arrow.bone" => "Bone arrow",
        "arrow.fire" => "Fire arrow",
        "ammo.rocket.basic" => "Rocket",
        "ammo.rocket.hv" => "HV rocket",
        "ammo.rocket.fire" => "Incendiary rocket",
        "ammo.nailgun.nails" => "Nails",
        "ammo.grenadelauncher.he" => "40 mm HE",
        _ => ammo?.Name ?? "",
    };
}
