using System;
using System.Numerics;

namespace DorviTec.Items
{
    /// <summary>
    /// What a weapon does - a gun, a bow, a launcher, a melee tool or a throwable.
    /// </summary>
    public sealed class WeaponDef
    {
        public WeaponKind Kind;
        public float Damage;          // projectile damage, or melee power
        public float RepeatDelay;
        public bool Automatic;

        public int MagSize;
        public float ReloadTime;
        public AmmoKind Ammo;

        public float GatherWood, GatherStone;

        public RGun Gun;
        public RMelee RMelee;
        public RAmmo RAmmo;

        public float[] DamageTypes;
        /// <summary>Damage multiplier per body area bit, or null for a plain headshot multiplier.</summary>
        public float[] Bones;

        public float Drag, ProjectileSpread, VelocitySpread, DeployDelay;

        /// <summary>Seconds from squeezing the trigger to the round leaving the barrel.</summary>
        public float SpinUpTime;

        /// <summary>The ITEM, for the weapons that fire one - a crossbow bolt, an arrow, a rock.</summary>
        public ushort AmmoItem;
        public bool Burns;

        public ExplosiveDef Blast;

        /// <summary>
        /// Damage multiplier for a hit on one body area.
        /// </summary>
        public float AreaMul(HitArea a)
        {
            // Without a Bones table only the head is scaled, by HeadMul (2 by default).
            if (Bones == null) return a == HitArea.Head ? HeadMul : 1f;
            // Each HitArea is a single bit, so bit value 4 gives index 2. Indexes past the end of
            // the table count as 1.
            int i = BitOperations.Log2((byte)a);   // every HitArea is one bit
            return i < Bones.Length ? Bones[i] : 1f;
        }

        // Defaults rather than zero - a def that omits a field should still play.
        public int Pellets = 1;
        public float AimCone = 1f;        // of bullet spread
        public float AdsCone = 0.35f;

        public float ProjectileSpeed = 300f;
        public float GravityMul = 1f;
        public float Reach = 1.5f;
        /// <summary>
        /// Start and end both at 1000 with a floor of 1 means no falloff at all.
        /// </summary>
        public float FalloffStart = 1000;
        public float FalloffEnd = 1000;   // metres at which it drops to its floor
        public float FalloffMin = 1f;
        public float RecoilPitch = 1f, RecoilYaw = .5f;   // degrees added per shot, kicking up/sideways
        public float HeadMul = 2f, BuildingMul = .02f;
        public float AdsFov = 55f;

        /// <summary>
        /// The default two-point table gives ×1 at every distance.
        /// </summary>
        public float[] DamageDistances = new float[] { 0, 0 };
        public float[] DamageMultipliers = new float[] { 1, 1 };
        public bool Silenced, Light, Laser;
        public float Zoom;


        /// <summary>
        /// A shallow copy: the arrays and Gun, RMelee, RAmmo and Blast are shared, so writing an
        /// element changes the original too.
        /// </summary>
        public WeaponDef Copy() => (WeaponDef)MemberwiseClone();
    }

    /// <summary>
    /// What a piece of attire protects, and where.
    /// </summary>
    public sealed class AttireDef
    {
        public WearSlot Slot;
        // Projectile and melee protection by body band: head, chest, limbs, elsewhere.
        public float[] Projectile = new float[4], Melee = new float[4]; public float Explosion;
        /// <summary>
        /// When set, this table replaces the band tables entirely in ProtectionFor.
        /// </summary>
        public float[] Prot;   // indexed by DamageType, null if it has no per-type table
        /// <summary>
        /// -1 has every bit set, so it passes any area test.
        /// </summary>
        public int Area = -1;  // body areas it protects, as a bit mask - -1 is everything
    }

    /// <summary>
    /// What a medical item does when used.
    /// </summary>
    public sealed class MedDef   // a bandage, medical syringe, etc.
    {
        public bool Tool = true;
        public float Instant;
        public float OverTime;
        public float UseTime;
        public float BleedChange;
        public float RadChange;
        public float PoisonChange;
        public float Calories, Hydration;
        public bool StopsBleed;
    }

    /// <summary>
    /// What a grenade or charge does where it lands.
    /// </summary>
    public sealed class ExplosiveDef   // sticky grenade and any placed charge
    {
        public float PlayerDamage, Radius, BuildingDamage, Fuse;
        public float ThrowSpeed;
        public bool Sticky;          // lands where it hits instead of falling
        public bool Dud;
        public float[] DamageTypes;
        public float[] PlayerDamageTypes;
        public float Gravity = 1f;
        public float MinRadius, FuseMin, FuseMax, DudChance;
        public float Burn;          // fire grenade
        public bool Signal, Flare;
    }

    /// <summary>
    /// What can be placed in the world.
    /// </summary>
    public sealed class DeployDef
    {
        public DeployKind Kind;
        public float Health;
        /// <summary>Half the size of its box.</summary>
        public Vector3 Half;
        public int Slots;           // only boxes
        public bool OnWallsOnly;
        public float[] Prot;
        public float MeleeMul;

        /// <summary>Whether it can be opened for its contents.</summary>
        public bool Opens => Kind == DeployKind.Box || Kind == DeployKind.Refinery || Kind == DeployKind.RepairBench;
    }

    /// <summary>
    /// One definition per kind of item - shared by everything.
    /// </summary>
    public sealed class ItemDef
    {
        public ushort Id;               // small integer used on the wire instead of the names
        public string Short = "";       // e.g. "metal.refined"
        public string Name = "";
        public ItemCat Cat;
        /// <summary>
        /// With the default of 1 an item does not stack, and each one takes a slot of its own.
        /// </summary>
        public int MaxStack = 1;
        public string Description = "";

        public WeaponDef Weapon;        // not null if this is a gun / melee / bow
        public AttireDef Attire;

        public MedDef Med;
        public ExplosiveDef Explosive;
        public DeployDef Deploy;
        public AmmoKind AmmoType;
        public int Rarity;
        public RItem R;

        public bool Stackable => MaxStack > 1;

        public override string ToString() => Name;
    }
}
