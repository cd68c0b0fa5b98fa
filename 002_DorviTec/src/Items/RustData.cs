using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorviTec.Items;

/// <summary>The game's extracted item, building-grade, building-piece and player data, loaded
/// from the embedded resource or a file.</summary>
public sealed class RustData
{
    private static RustData _cur;

    /// <summary>
    /// Loads on first access. A failed load leaves _cur null, so every later access tries loading
    /// again.
    /// </summary>
    public static RustData Current => _cur ??= LoadEmbedded();

    /// <summary>
    /// Reading this triggers the load.
    /// </summary>
    public static bool Loaded => Current != null;

    /// <summary>
    /// Loaded once on first use and shared by reference.
    /// </summary>
    public int Version = 1;
    public string Source = "";
    public Dictionary<string, RItem> Items = new();
    public RGrade[] Grades = [];

    /// <summary>Building pieces by prefab.</summary>
    public Dictionary<string, RBlock> Blocks = new();
    public RPlayer Player = new();

    /// <summary>
    /// IncludeFields is needed because the data classes use public fields. Named literals let NaN
    /// and infinite values, such as step tangents in curves, round-trip. Null members are left out
    /// when saving.
    /// </summary>
    public static JsonSerializerOptions Json { get; } = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
        IncludeFields = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
    };

    /// <summary>
    /// Any failure becomes null: a missing resource, bad gzip or bad JSON.
    /// </summary>
    private static RustData LoadEmbedded()
    {
        try
        {
            using var s = typeof(RustData).Assembly.GetManifestResourceStream("RoyaleCore.rustdata.json.gz");
            if (s == null) return null;
            using var gz = new GZipStream(s, CompressionMode.Decompress);
            return JsonSerializer.Deserialize<RustData>(gz, Json);
        }
        catch { return null; }
    }

    /// <summary>
    /// A ".gz" ending, in any case, decides decompression. Unlike the embedded load, errors reach
    /// the caller.
    /// </summary>
    public static RustData FromFile(string path)
    {
        using var fs = File.OpenRead(path);
        using Stream src = path.EndsWith(".gz", StringComparison.OrdinalIgnoreCase) ? new GZipStream(fs, CompressionMode.Decompress) : fs;
        return JsonSerializer.Deserialize<RustData>(src, Json);
    }

    public void Save(string path)
    {
        using var fs = File.Create(path);
        using Stream dst = path.EndsWith(".gz", StringComparison.OrdinalIgnoreCase) ? new GZipStream(fs, CompressionLevel.Optimal) : fs;
        JsonSerializer.Serialize(dst, this, Json);
    }

    /// <summary>
    /// Replaces the shared instance. Passing null makes the next Current read reload the embedded
    /// data.
    /// </summary>
    public static void Use(RustData d) => _cur = d;
}

/// <summary>DamageTypeList indices — the array every damage figure rides on, one float
/// per type in this exact order.</summary>
public static class RDmg
{
    /// <summary>
    /// Count is the array length. It is larger than the last named index, so indices 25 to 27 exist
    /// unnamed.
    /// </summary>
    public const int Generic = 0, Hunger = 1, Thirst = 2, Cold = 3, Drowned = 4, Heat = 5, Bleeding = 6,
        Poison = 7, Suicide = 8, Bullet = 9, Slash = 10, Blunt = 11, Fall = 12, Radiation = 13,
        Bite = 14, Stab = 15, Explosion = 16, RadiationExposure = 17, ColdExposure = 18,
        Decay = 19, ElectricShock = 20, Arrow = 21, AntiVehicle = 22, Collision = 23,
        FunWater = 24, Count = 28;

    /// <summary>Sum of every type — "what this weapon deals", pre-armor.</summary>
    public static float Total(float[] a)
    {
        // Null gives 0.
        float t = 0f;
        if (a != null) foreach (var v in a) t += v;
        return t;
    }
}

/// <summary>TOD_Curve: hermite, clamp outside the key range, fallback with no keys.</summary>
public sealed class RCurve
{
    public float[] T = [], V = [], In = [], Out = [];

    [JsonIgnore] public bool Empty => T.Length == 0;

    /// <summary>
    /// Hermite between the bracketing keys, tangents scaled by the segment's time gap.
    /// An infinite tangent makes the segment a step that holds the left key's value.
    /// </summary>
    public float Eval(float t, float fallback = 1f)
    {
        // T, V, In and Out must all have the same length.
        int n = T.Length;
        if (n == 0) return fallback;
        // A single key, or a time at or before the first key, gives the first value.
        if (n == 1 || t <= T[0]) return V[0];
        if (t >= T[n - 1]) return V[n - 1];
        int i = 0;
        while (i < n - 2 && t > T[i + 1]) i++;
        float dt = T[i + 1] - T[i];
        // A near-zero gap jumps to the right key instead of dividing by it.
        if (dt <= 1e-6f) return V[i + 1];
        float u = (t - T[i]) / dt;
        float u2 = u * u, u3 = u2 * u;
        // Tangents are per unit time while u runs from 0 to 1, hence the scaling by dt. Example:
        // keys (0,0) and (2,1) with flat tangents give 0.5 at t = 1.
        float m0 = Out[i] * dt, m1 = In[i + 1] * dt;
        if (float.IsInfinity(m0) || float.IsInfinity(m1))
            return u < 1f ? V[i] : V[i + 1];
        return (2 * u3 - 3 * u2 + 1) * V[i]
             + (u3 - 2 * u2 + u) * m0
             + (-2 * u3 + 3 * u2) * V[i + 1]
             + (u3 - u2) * m1;
    }
}

/// <summary>A strongly-typed slice of the game's item data — the parts DorviTec uses.</summary>
public sealed class RItem
{
    public string Name = "", Desc = "", Prefab = "";
    public int ItemId, Stack = 1, Category, Rarity;
    public float MaxCondition;
    public string Held, World;                // viewmodel / world model paths
    public List<RWorldModel> WorldBy;         // the game's own per-stack models
    public RGun Gun;                          // BaseProjectile firearmProperties
    public RMelee Melee;                      // BaseMelee meleeProperties
    public RAmmo Ammo;                        // ItemModProjectile
    public RWear Wear;                         // ItemModWearable
    public RConsume Consume;                  // ItemModConsumable
    public RThrow Throw;                      // ThrownWeapon / projectileModifiers
    public RDeploy Deploy;                    // ItemModDeployable
    public RCraft Craft;
    public int Slots;                         // ItemModContainer
    public string Bone;                       // world bone of a Held carry mod (flashlight = l_hand_attach)
    public int ModCapacity, ModSlots;         // gun's own attachment slots
    public RMod Mod;                          // attachment flags and modifiers
}

public sealed class RWorldModel
{
    public string Model;
    public int MinStack;                      // smallest stack that shows this model
}

/// <summary>One stat modifier as written by the game (+ .Enabled).</summary>
public sealed class RModifier
{
    /// <summary>
    /// Defaults leave a value unchanged. Example: when enabled, scalar 0.8 and offset 2 turn 10
    /// into 10.
    /// </summary>
    public float Scalar = 1f;
    public float Offset;
    public bool Enabled;

    /// <summary>ProjectileWeaponMod.ModifyStats shape: property∙scalar + offset, or unchanged.</summary>
    public float Apply(float v) => Enabled ? v * Scalar + Offset : v;
}

/// <summary>
/// The attachment side of the game: flags plus one modifier per stat
/// (ProjectileWeaponMod._StatModifyList).
/// </summary>
public sealed class RMod
{
    public bool Silencer, Light, MuzzleBrake, MuzzleBoost, Scope, NeedsOn;
    public float Zoom;

    public RModifier RepeatDelay = new(), Velocity = new(), Damage = new(), Distance = new(),
        AimSway = new(), Recoil = new(), SightAimCone = new(), HipAimCone = new(), MagCapacity = new();
}

/// <summary>
/// The game's crafting recipe: ingredients, crafted amount, time and required workbench level.
/// </summary>
public sealed class RCraft
{
    public List<RIngredient> Ingredients { get; set; } = new();
    public int Amount { get; set; } = 1;
    public float Time { get; set; }
    public int Workbench { get; set; }
    public bool UserCraftable { get; set; } = true;

    public RCraft() { }
}

public sealed class RIngredient
{
    public string Item { get; set; } = "";
    public int Amount { get; set; }

    public RIngredient() { }
}

public sealed class RGun
{
    public float AimCone, HipAimCone, PenaltyPerShot, PenaltyMax, PenaltyRecoverTime, PenaltyRecoverDelay;
    public float AimSway, AimSwaySpeed, RepeatDelay, DeployDelay, ReloadTime;
    public int MagSize, AmmoTypes;
    public string DefaultAmmo;
    public bool Automatic, IsBurst, FractionalReload;
    public bool Launcher;                     // BaseLauncher
    public bool HasADS = true;                // hasADSAnimation
    public float ReloadStart, ReloadFraction, ReloadEnd;
    public float StancePenaltyScale = 1f;
    public float DamageScale = 1f, DistanceScale = 1f, VelocityScale = 1f;   // per-weapon scales
    public float SpinUpTime, SpinMoveScale = 1f;   // barrel wind-up; move speed scale
    public bool NoHeadshots;                  // head hits count like the next bone
    public RRecoil Recoil;

    /// <summary>
    /// Shallow copy: the Recoil object is shared with the source.
    /// </summary>
    public RGun Copy() => (RGun)MemberwiseClone();
}

public sealed class RRecoil
{
    public float YawMin, YawMax, PitchMin, PitchMax, MovementPenalty, TimeToTakeMin;
    public bool UseCurves, CurvesAsScalar, OverrideAimconeWithCurve;
    public float TimeToTakeMax = 0.1f, ADSScale = 0.5f, MaxRecoilRadius = 5f, AimconeCurveScale = 1f;
    public int ShotsUntilMax = 30;
    public RCurve PitchCurve, YawCurve, AimconeCurve, AimconeProbabilityCurve;
}

public sealed class RProjectile
{
    /// <summary>
    /// Sized to RDmg.Count and indexed by the RDmg constants.
    /// </summary>
    public float[] Damage = new float[RDmg.Count];     // full per-type array; armor reads its own type
    public float Drag, Thickness;
    public float Gravity = 1f;
    public float[] DamageDistances = new float[2];   // falloff start and end distances
    public float[] DamageMultipliers = [1f, 1f];     // damage fractions at near then far; default 1,1
    public float[] Bones;
    public float RicochetChance, PenetrationPower;
}

public sealed class RMelee
{
    public float[] Damage = new float[RDmg.Count];     // per-type array, same indices as gun damage
    public float RepeatDelay, DeployDelay, MaxDistance, AttackRadius;
    public bool Automatic;
    public float[] Bones;
    public RGather Tree, Ore, Flesh;
    public bool CanThrow;
    public RAmmo Thrown;
}

/// <summary>Gather figures of one swing against one kind of target.</summary>
public sealed class RGather
{
    public float GatherDamage, DestroyFraction, ConditionLost;
}

/// <summary>
/// ItemModWearable — area bits, protection per damage type, accuracy bonus and weight.
/// </summary>
public sealed class RWear
{
    public int Area;
    public float[] Protection = new float[RDmg.Count];
    public float AccuracyBonus, Weight;
}

/// <summary>ItemModConsumable and its effects.</summary>
public sealed class RConsume
{
    public float UseTime, HealDuration;
    public bool Tool;
    public List<REffect> Effects = new();
}

public sealed class REffect
{
    public int Type;                  // status type of the effect
    public float Amount;
    public float Time;
    public float OnlyIfHealthLessThan = 1f;
}

public sealed class RThrow
{
    public float[] Damage = new float[RDmg.Count];   // Grenade.damageTypes — the primary set
    public float MaxThrowVelocity, TumbleVelocity;
    public bool CanStick, ExplodeOnContact;
    public float TimerMin, TimerMax;
    public float[] PlayerDamage;   // explosionDamageInfo
    public float Radius, MinRadius, DudChance;
    public float RepeatDelay, DeployDelay;
    public string Deployed;
}

public sealed class RDeploy
{
    public float Health;
    public float[] Protection;
    public int Slots;
    public float[] Damage;
    public float Radius, MinRadius;
    /// <summary>Named values of the deployed entity.</summary>
    public Dictionary<string, float> Values;
    public string Class;
    public string Prefab = "";
}

public sealed class RAmmo
{
    /// <summary>
    /// One projectile per shot unless the data says otherwise. Shotgun pellets come from this.
    /// </summary>
    public int AmmoType, NumProjectiles = 1;
    public float Spread, Velocity, VelocitySpread;
    public RProjectile Projectile;
    public string ProjectilePrefab;
    public RThrow Explosive;           // the ammo's own explosive blueprint (rocket/HV/incendiary)
    public float RocketSpeed, RocketGravity;
}

/// <summary>ConstructionGrades: per-material build health, protection, and upgrade cost.</summary>
public sealed class RGrade
{
    public float BaseHealth;
    /// <summary>Protection per damage type.</summary>
    public float[] Protection = new float[RDmg.Count];
    public Dictionary<string, int> Cost = new();
}

/// <summary>
/// Extra building pieces' extracted constants: height offsets, health and cost multipliers
/// and the placement distance.
/// </summary>
public sealed class RBlock
{
    public string Prefab = "";        // registry join key
    public float HealthMultiplier = 1f, CostMultiplier = 1f, MaxPlaceDistance = 4f;
    /// <summary>Height offsets of the piece.</summary>
    public float[] Heights;
    public int HeightsN;
}

/// <summary>The player's metabolism curves, bone multipliers and max health.</summary>
public sealed class RPlayer
{
    public Dictionary<string, float[]> Metabolism = new();
    public float[] Bones;
    public float MaxHealth = 100f;
}
