/*
 * Builds the program's item catalogue once, on first use of ItemDefs. The static constructor
 * registers each hand-set item through Add, which files it in both ById and ByShort, and attaches
 * weapon, attire, medical, deployable, ammo or explosive data made by the small factory helpers.
 * It then assigns the well-known ids to the static ushort fields. If RustData.Current is present,
 * it adds the remaining items from that data under ids from 2000 up and hands the data to
 * RustApply.Apply. A last step resets the flare's explosive values after that data, and lookups by
 * id or short name read the two shared dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace DorviTec.Items;

/// <summary>
/// The item tables: hand-set items first, then the items of Rust's own data (RustData)
/// that are not hand-set, after which that data's values are applied.
/// </summary>
public static class ItemDefs
{
    /// <summary>
    /// Keyed by numeric id. Add writes here with the indexer, so registering an id a second time
    /// replaces the earlier entry instead of throwing.
    /// </summary>
    public static readonly Dictionary<ushort, ItemDef> ById = new();
    /// <summary>
    /// Holds the same entries keyed by short name, compared without regard to case, so "Rock" and
    /// "rock" find the same item. If a short name is reused under a new id, this map points to the
    /// new entry while ById still keeps the old id as well.
    /// </summary>
    public static readonly Dictionary<string, ItemDef> ByShort = new(StringComparer.OrdinalIgnoreCase);

    // Fixed ids the rest of the program refers to: locks and key, camp fire, reactive target.
    public const ushort LockKey = 550, LockCode = 551, DoorKey = 552;
    /// <summary>
    /// These match the ids the static constructor gives "campfire" (543) and "target.reactive"
    /// (544). If one side changes without the other, Get(Campfire) returns a different item or
    /// null.
    /// </summary>
    public const ushort Campfire = 543, Target = 544;

    /// <summary>
    /// Also used as the deployed prefab in the campfire's RItem descriptor, so the constant and the
    /// descriptor always agree.
    /// </summary>
    public const string CampfirePrefab = "assets/prefabs/deployable/campfire/campfire.prefab";

    /// <summary>
    /// Enumerates ById's values, so each id appears once. An item whose short name was later reused
    /// under another id is still listed here.
    /// </summary>
    public static IEnumerable<ItemDef> All => ById.Values;
    /// <summary>
    /// Both Get overloads return null for an unknown key instead of throwing, so callers have to
    /// check the result.
    /// </summary>
    public static ItemDef Get(ushort id) => ById.TryGetValue(id, out var d) ? d : null;
    public static ItemDef Get(string s) => ByShort.TryGetValue(s, out var d) ? d : null;
    /// <summary>
    /// Unlike Get, this throws KeyNotFoundException with the short name as its message when the
    /// name is not registered. It suits names the code expects to exist.
    /// </summary>
    public static ushort Id(string s) => Get(s)?.Id ?? throw new KeyNotFoundException(s);
    /// <summary>
    /// Gives the extra inventory slots a worn item grants, by id: 712 and the small backpack give
    /// 12, the large backpack 28, anything else 0. The 12 for 712 matches its description: 12
    /// stacks at the 128 stack size set for ammo.rifle make 1536 rounds.
    /// </summary>
    public static int BackpackSlots(ushort def) => def switch
    {
        712 => 12,  // the minigun ammo pack: rifle ammo only
        SmallBackpack => 12,
        LargeBackpack => 28,
        _ => 0
    };

    /// <summary>
    /// Returns a 28-entry array holding amount at index type and zero everywhere else. A type
    /// outside 0..27 throws IndexOutOfRangeException. The kick's damage is built this way.
    /// </summary>
    private static float[] NewDamage(int type, float amount)
    {
        var a = new float[28];
        a[type] = amount;
        return a;
    }

    // ---- the one item list ----

    public static ushort Rock, Hammer, BuildingPlan, Wood, Stones, MetalFrags, HQM, Bandage;
    /// <summary>
    /// Like the line above, these are plain static fields, not constants. They hold 0 until the
    /// static constructor assigns them near its end, so any code inside the constructor that reads
    /// them earlier (AmmoItem included) sees 0.
    /// </summary>
    public static ushort RifleAmmo, PistolAmmo, Shells, Arrows, Rockets;
    /// <summary>
    /// These are constants instead, set to the ids the constructor gives the nailgun nails and the
    /// 40mm HE grenade.
    /// </summary>
    public const ushort Nails = 740, Grenades40 = 741;
    /// <summary>
    /// Passed to Bars as the ids of the wooden and the metal window bars.
    /// </summary>
    public const ushort WoodBars = 523, MetalBars = 524;
    /// <summary>
    /// The same id the constructor uses for skull.human.
    /// </summary>
    public const ushort Skull = 700;
    /// <summary>
    /// Constants, so BackpackSlots can switch on them. They match the ids registered for
    /// smallbackpack and largebackpack.
    /// </summary>
    public const ushort SmallBackpack = 710, LargeBackpack = 711;

    /// <summary>
    /// Settings for bare-handed attacks. It is built in the static constructor but never registered
    /// in ById or ByShort, so no item lookup returns it.
    /// </summary>
    public static readonly WeaponDef Fists;
    /// <summary>
    /// The id under which KickDef is registered as the "kick" item.
    /// </summary>
    public const ushort KickId = 19;
    /// <summary>
    /// The same WeaponDef object is both this field and item 19's Weapon, so a change made through
    /// either reference shows in the other.
    /// </summary>
    public static readonly WeaponDef KickDef;
    /// <summary>
    /// The flare's short name. The constructor registers the flare under this name and keeps its
    /// ItemDef in a local so it can adjust it after Rust's data.
    /// </summary>
    public const string FlareShort = "flare";

    /// <summary>
    /// Maps an ammo kind to its base ammo item id. The first five cases read the static fields, so
    /// they give 0 if called before the constructor assigns them; an unknown kind also gives 0, an
    /// id that none of the items added here uses. Example: AmmoKind.Rocket gives 104, the basic
    /// rocket, never the HV or incendiary rocket.
    /// </summary>
    public static ushort AmmoItem(AmmoKind k) => k switch
    {
        AmmoKind.Rifle => RifleAmmo,
        AmmoKind.Pistol => PistolAmmo,
        AmmoKind.Shell => Shells,
        AmmoKind.Arrow => Arrows,
        AmmoKind.Rocket => Rockets,
        AmmoKind.Nail => Nails,
        AmmoKind.Grenade => Grenades40,
        _ => 0
    };

    /// <summary>Adds the items of Rust's data that are not hand-set yet: attachments, food and
    /// resources, with ids counted up from 2000.</summary>
    private static void AddRustItems(RustData data)
    {
        ushort nextFree = 2000; // the hand-set ids all lie below

        // Entries are walked in ordinal order of their short names, so the same data always yields
        // the same ids whatever order the dictionary holds them in. Example: new short names "b"
        // (Category 7), "a" (Category 3) and "c" (Category 5) become a = 2000 as Resource and b =
        // 2001 as Food, and c is skipped.
        foreach (var (shortName, ri) in data.Items.OrderBy(k => k.Key, StringComparer.Ordinal))
        {
            // A short name that is already registered keeps its hand-set entry; the check goes
            // through ByShort and so ignores case. Hand-set items therefore always win over the
            // data.
            if (ByShort.ContainsKey(shortName)) continue;
            // A non-null Mod makes the item an attachment whatever its Category. Otherwise
            // Category 7 maps to Food, 3, 10 or 13 map to Resource, and every other value yields
            // null.
            ItemCat? c = ri.Mod != null ? ItemCat.Attachment : ri.Category switch
            {
                7 => ItemCat.Food,
                3 or 10 or 13 => ItemCat.Resource,
                _ => null
            };
            // Items with an unmapped category are dropped before an id is taken, so they leave no
            // gap in the numbering.
            if (c is null) continue;
            // Post-increment: the item takes the current value and the counter moves up by one for
            // the next item.
            var id = nextFree++;
            // A missing or empty name falls back to the short name, a stack below 1 is raised to
            // 1, rarity is clamped into 0..4 and a null description becomes empty. Example: Stack
            // 0 and Rarity 7 give MaxStack 1 and Rarity 4.
            var d = Add(id, shortName, string.IsNullOrEmpty(ri.Name) ? shortName : ri.Name,
                        c.Value, Math.Max(1, ri.Stack), Math.Clamp(ri.Rarity, 0, 4), ri.Desc ?? "");
            // Food from the data gets a MedDef with a 1.5 s use time and Tool off. Its calories,
            // hydration and healing are not set here.
            if (c == ItemCat.Food) d.Med = new MedDef { UseTime = 1.5f, Tool = false };
        }
    }

    /// <summary>
    /// The single place where items enter the tables. It builds the ItemDef, writes it into both
    /// dictionaries (overwriting any entry with the same id or the same short name), then returns
    /// it so callers can attach weapon, attire, medical or deploy data.
    /// </summary>
    private static ItemDef Add(ushort id, string sh, string name, ItemCat cat, int stack = 1, int rarity = 0, string desc = "")
    {
        var d = new ItemDef { Id = id, Short = sh, Name = name, Cat = cat, MaxStack = stack, Rarity = rarity, Description = desc };
        ById[id] = d;
        ByShort[sh] = d;
        return d;
    }

    /// <summary>
    /// Builds a gun. The positional order is damage, repeat delay, automatic, magazine size, reload
    /// time, ammo kind, aim cone, projectile speed, recoil pitch, recoil yaw, then falloff start,
    /// falloff end, falloff minimum, pellets, aim-down-sights cone and field of view. BuildingMul
    /// is always 0.01 and Kind is Gun; bows and launchers overwrite Kind after the call.
    /// </summary>
    private static WeaponDef Gun(float dmg, float delay, bool auto, int mag, float reload, AmmoKind ammo, float cone,
                                 float speed, float rp, float ry, float fStart = 1000, float fEnd = 1000, float fMin = 1.0f,
                                 int pellets = 1, float ads = 0.35f, float adsFov = 55f) => new()
    {
        Kind = WeaponKind.Gun, Damage = dmg, RepeatDelay = delay, Automatic = auto, MagSize = mag, ReloadTime = reload,
        Ammo = ammo, AimCone = cone, ProjectileSpeed = speed, RecoilPitch = rp, RecoilYaw = ry,
        FalloffStart = fStart, FalloffEnd = fEnd, FalloffMin = fMin, Pellets = pellets, AdsCone = ads, AdsFov = adsFov,
        BuildingMul = 0.01f
    };

    /// <summary>
    /// Builds a melee weapon from damage, repeat delay, reach, wood and stone gathered per hit, and
    /// a building multiplier that is 0.05 unless given. HeadMul is always 1.5. Example: the
    /// hammer's Melee(10, 0.6f, 4.0f, 0, 0, 0) gets a 4 m reach, gathers nothing and has a building
    /// multiplier of 0.
    /// </summary>
    private static WeaponDef Melee(float dmg, float delay, float reach, float wood, float stone, float bmul = 0.05f) => new()
    {
        Kind = WeaponKind.Melee, Damage = dmg, RepeatDelay = delay, Reach = reach, GatherWood = wood, GatherStone = stone, BuildingMul = bmul,
        HeadMul = 1.5f
    };

    //   head chest gut legs -- protection 0..1; melee protection is that times the melee factor, at most 0.9
    private static AttireDef Wear(WearSlot slot, float head, float chest, float stomach, float legs, float melee = -1, float expl = 0)
    {
        // Writes the four projectile values into indices 0 to 3 of the arrays AttireDef supplies,
        // and the loop below derives the melee values from them.
        var a = new AttireDef { Slot = slot, Explosion = expl };
        a.Projectile[0] = head;
        a.Projectile[1] = chest;
        a.Projectile[2] = stomach;
        a.Projectile[3] = legs;
        // A negative melee factor, including the default -1, means a factor of 1, so melee
        // protection then equals projectile protection.
        float mul = melee < 0 ? 1 : melee;
        for (int i = 0; i < 4; i++)
            a.Melee[i] = MathF.Min(0.9f, a.Projectile[i] * mul);
        return a;
    }

    /// <summary>
    /// Runs once, before the first use of any static member. The field initializers for ById and
    /// ByShort run before this body, so both dictionaries exist when Add is first called. At the
    /// end the order matters: the ushort id fields are set, Rust's data is added and applied, and
    /// only then is the flare corrected.
    /// </summary>
    static ItemDefs()
    {
        // Local shorthand for Add, used by nearly every hand-set entry below.
        ItemDef m(ushort id, string sh, string name, ItemCat cat, int stack = 1, int rarity = 0, string desc = "") =>
            Add(id, sh, name, cat, stack, rarity, desc);

        // Builds food values through FoodMed with no instant health, then adds a poison change.
        MedDef Raw(float cal, float hyd, float poison)
        {
            var med = FoodMed(cal, hyd);
            med.PoisonChange = poison;
            return med;
        }

        // Registers a raw meat as Food with stack 20 and rarity 0. It also gives the meat an RItem
        // descriptor whose Category 7 and Stack 20 mirror those values.
        void Meat(ushort id, string sh, string name, string desc, MedDef med, string prefab, string world)
        {
            var meat = Add(id, sh, name, ItemCat.Food, 20, 0, desc);
            meat.Med = med;
            meat.R = new RItem { Name = name, Desc = desc, Prefab = prefab, World = world, Category = 7, Stack = 20 };
        }

        // Registers window bars as a stack-of-10 deployable that can only go on walls, with the
        // given health, 28-entry protection array and melee multiplier. It also gives them an
        // RItem descriptor whose prefab paths are built from the short name and whose recipe takes
        // one ingredient, craft time 15, at the given workbench level.
        void Bars(ushort id, string sh, string name, int rarity, float hp, float[] prot, string ingredient, int amount, int bench, float meleeMul, string desc)
        {
            var bars = Add(id, sh, name, ItemCat.Deployable, 10, rarity, desc);
            // Both kinds of bars share this same shape vector of (0.05, 0.62, 1.07).
            bars.Deploy = DeployShape(DeployKind.WindowBars, hp, 0.05f, 0.62f, 1.07f);
            bars.Deploy.OnWallsOnly = true;
            bars.Deploy.Prot = prot;
            bars.Deploy.MeleeMul = meleeMul;
            bars.R = new RItem
            {
                Name = name, Desc = desc, Category = 1, Stack = 10, Rarity = rarity,
                Prefab = "assets/prefabs/building/wall.window.bars/" + sh + ".item.prefab",
                Held = "assets/prefabs/tools/planner/building_planner.entity.prefab",
                Deploy = new RDeploy { Prefab = "assets/prefabs/building/wall.window.bars/" + sh + ".prefab", Health = hp, Protection = prot, Class = "SimpleBuildingBlock" },
                Craft = new RCraft { Ingredients = { new RIngredient { Item = ingredient, Amount = amount } }, Time = 15, Amount = 1, Workbench = bench }
            };
        }

        // ---- Melee ----
        // Bare fists: no item behind them.
        Fists = new WeaponDef { Kind = WeaponKind.Melee, Damage = 10, RepeatDelay = 0.55f, Reach = 1.3f, GatherWood = 2, GatherStone = 1, BuildingMul = 0.01f, HeadMul = 1.5f };
        // No item stands behind the kick, but it is still registered below as item 19 with this
        // same object. Its damage array puts all 20 damage at index 11; its gather amounts and
        // building multiplier are left unset.
        KickDef = new WeaponDef
        {
            Kind = WeaponKind.Melee, Damage = 20, RepeatDelay = 1.0f, Reach = 1.35f, HeadMul = 1.0f,
            DamageTypes = NewDamage(11, 20)
        };

        // ---- Melee weapons and tools ----
        m(1, "rock", "Rock", ItemCat.Weapon).Weapon = Melee(10, 1.3f, 1.3f, 5, 6, 0.10f);
        // The melee arguments are damage, repeat delay, reach, wood gathered, stone gathered and
        // building multiplier. The hatchet gathers 12 wood and 3 stone per hit; the pickaxe turns
        // this round with 3 and 15.
        m(2, "hatchet", "Hatchet", ItemCat.Weapon).Weapon = Melee(25, 0.9f, 1.5f, 12, 3, 0.08f);
        m(3, "pickaxe", "Pickaxe", ItemCat.Weapon).Weapon = Melee(30, 1.25f, 1.5f, 3, 15, 0.08f);
        m(4, "machete", "Machete", ItemCat.Weapon, rarity: 1).Weapon = Melee(35, 0.65f, 1.6f, 6, 1, 0.05f);
        m(5, "salvaged.sword", "Salvaged Sword", ItemCat.Weapon, rarity: 1).Weapon = Melee(50, 1.0f, 1.6f, 6, 1, 0.05f);
        // The hammer is a Tool that still carries Melee data, with a 4 m reach and a building
        // multiplier of 0.
        m(6, "hammer", "Hammer", ItemCat.Tool, 1, 0, "LMB repair, RMB upgrade / demolish.").Weapon = Melee(10, 0.6f, 4.0f, 0, 0, 0);
        // The building plan carries no weapon data. Rock, Hammer and BuildingPlan are pointed at
        // ids 1, 6 and 7 near the end of the constructor.
        m(7, "building.planner", "Building Plan", ItemCat.Tool, 1, 0, "RMB to pick a piece, LMB to place, R to rotate.");
        m(8, "icepick.salvaged", "Salvaged Icepick", ItemCat.Weapon, rarity: 1).Weapon = Melee(28, 0.85f, 1.5f, 4, 22, 0.08f);
        m(9, "chainsaw", "Chainsaw", ItemCat.Weapon, rarity: 2).Weapon = Melee(15, 0.2f, 1.5f, 10, 0, 0.10f);
        // Registered out of id order. Both dictionaries are keyed, so the order of these lines has
        // no effect on lookups.
        m(19, "kick", "Kick", ItemCat.Weapon).Weapon = KickDef;
        m(10, "spear.wooden", "Wooden Spear", ItemCat.Weapon).Weapon = Melee(25, 1.5f, 2.6f, 0, 0, 0.05f);
        m(11, "spear.stone", "Stone Spear", ItemCat.Weapon).Weapon = Melee(35, 1.5f, 2.75f, 0, 0, 0.05f);
        m(12, "knife.bone", "Bone Knife", ItemCat.Weapon).Weapon = Melee(16, 0.7f, 1.5f, 0, 0, 0.05f);
        m(13, "knife.combat", "Combat Knife", ItemCat.Weapon, rarity: 1).Weapon = Melee(35, 0.7f, 1.5f, 0, 0, 0.05f);
        m(14, "bone.club", "Bone Club", ItemCat.Weapon).Weapon = Melee(12, 0.7f, 1.5f, 0, 0, 0.05f);
        m(15, "mace", "Mace", ItemCat.Weapon, rarity: 1).Weapon = Melee(60, 2.0f, 1.5f, 0, 0, 0.05f);
        m(16, "longsword", "Longsword", ItemCat.Weapon, rarity: 2).Weapon = Melee(75, 2.0f, 1.5f, 0, 0, 0.05f);
        m(17, "salvaged.cleaver", "Salvaged Cleaver", ItemCat.Weapon, rarity: 1).Weapon = Melee(60, 2.0f, 1.5f, 0, 0, 0.05f);
        m(18, "axe.salvaged", "Salvaged Axe", ItemCat.Weapon, rarity: 1).Weapon = Melee(40, 1.25f, 1.5f, 12, 3, 0.05f);
        m(73, "hammer.salvaged", "Salvaged Hammer", ItemCat.Weapon, rarity: 1).Weapon = Melee(40, 1.0f, 1.5f, 0, 0, 0.05f);
        m(74, "stonehatchet", "Stone Hatchet", ItemCat.Weapon).Weapon = Melee(15, 0.9f, 1.5f, 8, 1, 0.05f);
        m(75, "stone.pickaxe", "Stone Pickaxe", ItemCat.Weapon).Weapon = Melee(17, 0.9f, 1.5f, 1, 8, 0.05f);
        m(76, "paddle", "Paddle", ItemCat.Weapon).Weapon = Melee(30, 1.25f, 2.75f, 0, 0, 0.05f);
        m(77, "knife.skinning", "Skinning Knife", ItemCat.Weapon).Weapon = Melee(20, 0.7f, 1.5f, 0, 0, 0.05f);
        m(78, "boomerang", "Boomerang", ItemCat.Weapon).Weapon = Melee(25, 1.1f, 1.5f, 0, 0, 0.05f);
        // The jackhammer gathers stone only, 25 per hit, at a 0.15 s repeat delay.
        m(726, "jackhammer", "Jackhammer", ItemCat.Weapon, rarity: 2).Weapon = Melee(15, 0.15f, 2.0f, 0, 25, 0.05f);
        m(727, "pitchfork", "Pitchfork", ItemCat.Weapon, rarity: 1).Weapon = Melee(40, 1.5f, 2.75f, 0, 0, 0.05f);
        m(728, "sickle", "Sickle", ItemCat.Weapon).Weapon = Melee(30, 0.9f, 1.5f, 40, 0, 0.05f);
        m(729, "knife.butcher", "Butcher Knife", ItemCat.Weapon).Weapon = Melee(20, 0.7f, 1.5f, 0, 0, 0.05f);
        m(730, "mace.baseballbat", "Baseball Bat", ItemCat.Weapon, rarity: 1).Weapon = Melee(60, 2.0f, 1.5f, 0, 0, 0.05f);
        // The torch and the flashlight rely on Melee's default building multiplier of 0.05.
        m(731, "torch", "Torch", ItemCat.Weapon, 1, 0, "Lights your way at night (T: light / put out) and can be used as a weapon.").Weapon = Melee(5, 1.3f, 1.5f, 0, 0);
        m(732, "flashlight.held", "Flashlight", ItemCat.Weapon, 1, 1, "A beam of light where you look (T: on / off); it can be used as a weapon.").Weapon = Melee(15, 1.0f, 1.5f, 0, 0);

        // ---- Bows (hold RMB to draw) ----
        { var d = m(20, "bow.hunting", "Hunting Bow", ItemCat.Weapon); d.Weapon = Gun(50, 1.0f, false, 1, 0.9f, AmmoKind.Arrow, 2f, 55f, 0f, 0f, ads: 0.25f, adsFov: 55f); d.Weapon.Kind = WeaponKind.Bow; d.Weapon.GravityMul = 1f; d.Weapon.HeadMul = 1.5f; }
        { var d = m(21, "crossbow", "Crossbow", ItemCat.Weapon, rarity: 1); d.Weapon = Gun(60, 1.0f, false, 1, 3.4f, AmmoKind.Arrow, 1.0f, 85f, 3f, 1f, ads: 0.25f, adsFov: 55f); d.Weapon.Kind = WeaponKind.Bow; d.Weapon.HeadMul = 1.5f; }
        { var d = m(22, "bow.compound", "Compound Bow", ItemCat.Weapon, rarity: 2); d.Weapon = Gun(60, 1.1f, false, 1, 0.9f, AmmoKind.Arrow, 0.6f, 90f, 0f, 0f, ads: 0.25f, adsFov: 55f); d.Weapon.Kind = WeaponKind.Bow; d.Weapon.HeadMul = 1.5f; }
        { var d = m(23, "minicrossbow", "Mini Crossbow", ItemCat.Weapon, rarity: 1); d.Weapon = Gun(40, 1.0f, false, 4, 4.0f, AmmoKind.Arrow, 1.5f, 70f, 2f, 1f, ads: 0.3f, adsFov: 55f); d.Weapon.Kind = WeaponKind.Bow; d.Weapon.HeadMul = 1.5f; }

        // ---- Pistols ----
        m(30, "pistol.revolver", "Revolver", ItemCat.Weapon).Weapon = Gun(35, 0.175f, false, 8, 3.4f, AmmoKind.Pistol, 0.75f, 300, 2.2f, 0.8f, 10, 60, 0.8f, adsFov: 55f);
        // The pistol calls pass falloff start, end and minimum after the recoil pair. The
        // semi-auto's 10, 60 and 0.8 replace Gun's defaults of 1000, 1000 and 1.0, which the bows
        // keep.
        m(31, "pistol.semiauto", "Semi-Automatic Pistol", ItemCat.Weapon).Weapon = Gun(40, 0.15f, false, 10, 2.9f, AmmoKind.Pistol, 0.9f, 300, 2.5f, 1.0f, 10, 60, 0.8f, adsFov: 55f);
        m(32, "pistol.python", "Python Revolver", ItemCat.Weapon, rarity: 2).Weapon = Gun(55, 0.15f, false, 6, 3.75f, AmmoKind.Pistol, 0.6f, 300, 5f, 1.4f, 10, 70, 0.8f, adsFov: 55f);
        m(33, "pistol.m92", "M92 Pistol", ItemCat.Weapon, rarity: 3).Weapon = Gun(45, 0.15f, false, 15, 2.2f, AmmoKind.Pistol, 0.6f, 300, 2.6f, 1.0f, 10, 70, 0.8f, adsFov: 55f);
        // The Eoka fires shells as 6 pellets of 12 damage each. Its ads 0.35 and field of view 55
        // are given positionally.
        m(34, "pistol.eoka", "Eoka Pistol", ItemCat.Weapon).Weapon = Gun(12, 0.4f, false, 1, 2.0f, AmmoKind.Shell, 4f, 220, 6f, 2f, 5, 25, 0.4f, 6, 0.35f, 55f);
        // The high caliber revolver draws from rifle ammo, not from pistol ammo.
        m(35, "revolver.hc", "High Caliber Revolver", ItemCat.Weapon, rarity: 2).Weapon = Gun(60, 0.7f, false, 6, 4.5f, AmmoKind.Rifle, 0.8f, 375, 6f, 1.5f, 15, 80, 0.8f, adsFov: 55f);

        // ---- SMGs ----
        m(40, "smg.2", "Custom SMG", ItemCat.Weapon, rarity: 1).Weapon = Gun(30, 0.1f, true, 24, 4.0f, AmmoKind.Pistol, 1.0f, 240, 1.4f, 1.1f, 10, 50, 0.7f, adsFov: 55f);
        // Every SMG in this group is automatic and feeds from pistol ammo.
        m(41, "smg.thompson", "Thompson", ItemCat.Weapon, rarity: 1).Weapon = Gun(37, 0.13f, true, 20, 4.0f, AmmoKind.Pistol, 0.8f, 300, 1.5f, 1.0f, 15, 60, 0.75f, adsFov: 55f);
        m(42, "smg.mp5", "MP5A4", ItemCat.Weapon, rarity: 2).Weapon = Gun(35, 0.1f, true, 30, 4.0f, AmmoKind.Pistol, 0.8f, 300, 1.4f, 1.0f, 15, 60, 0.75f, adsFov: 55f);
        m(43, "t1_smg", "Handmade SMG", ItemCat.Weapon).Weapon = Gun(25, 0.14f, true, 18, 4.0f, AmmoKind.Pistol, 1.2f, 240, 1.6f, 1.2f, 10, 50, 0.7f, adsFov: 55f);
        m(44, "smg.uzi", "Uzi", ItemCat.Weapon, rarity: 2).Weapon = Gun(25, 0.08f, true, 32, 3.5f, AmmoKind.Pistol, 1.5f, 240, 1.3f, 1.1f, 10, 50, 0.7f, adsFov: 55f);

        // ---- Assault rifles ----
        m(50, "rifle.semiauto", "Semi-Automatic Rifle", ItemCat.Weapon, rarity: 1).Weapon = Gun(40, 0.175f, false, 16, 4.0f, AmmoKind.Rifle, 0.4f, 375, 2.5f, 1.0f, 100, 250, 0.85f, ads: 0.3f, adsFov: 55f);
        // The rifles pass ads and adsFov by name. The M39 below narrows its field of view to 40.
        m(51, "rifle.ak", "Assault Rifle", ItemCat.Weapon, rarity: 3).Weapon = Gun(50, 0.1333f, true, 30, 4.4f, AmmoKind.Rifle, 0.2f, 375, 1.9f, 1.4f, 100, 300, 0.85f, ads: 0.4f, adsFov: 55f);
        m(52, "rifle.lr300", "LR-300 Assault Rifle", ItemCat.Weapon, rarity: 3).Weapon = Gun(40, 0.12f, true, 30, 4.0f, AmmoKind.Rifle, 0.2f, 375, 1.2f, 0.8f, 100, 300, 0.85f, ads: 0.4f, adsFov: 55f);
        m(53, "rifle.m39", "M39 Rifle", ItemCat.Weapon, rarity: 3).Weapon = Gun(50, 0.2f, false, 20, 3.5f, AmmoKind.Rifle, 0.1f, 469, 2.0f, 0.7f, 150, 400, 0.85f, ads: 0.3f, adsFov: 40f);
        { var d = m(54, "rifle.bolt", "Bolt Action Rifle", ItemCat.Weapon, rarity: 3); d.Weapon = Gun(80, 1.7f, false, 4, 4.5f, AmmoKind.Rifle, 0.05f, 656, 6f, 1f, ads: 0.1f, adsFov: 20f); d.Weapon.HeadMul = 2.2f; }
        { var d = m(55, "rifle.l96", "L96 Rifle", ItemCat.Weapon, rarity: 4); d.Weapon = Gun(90, 2.6f, false, 5, 5.0f, AmmoKind.Rifle, 0.02f, 1125, 7f, 1f, ads: 0.05f, adsFov: 12f); d.Weapon.HeadMul = 2.5f; }

        // ---- Belt-fed ----
        m(56, "lmg.m249", "M249", ItemCat.Weapon, rarity: 4).Weapon = Gun(65, 0.12f, true, 100, 7.5f, AmmoKind.Rifle, 0.3f, 488, 1.7f, 1.3f, 100, 350, 0.85f, ads: 0.5f, adsFov: 55f);
        // Both belt-fed guns hold 60 or 100 rounds and take 7 s or more to reload.
        m(58, "hmlmg", "HMLMG", ItemCat.Weapon, rarity: 3).Weapon = Gun(40, 0.125f, true, 60, 7.0f, AmmoKind.Rifle, 0.35f, 450, 1.6f, 1.2f, 100, 300, 0.85f, ads: 0.5f, adsFov: 55f);

        // Registered after the belt-fed guns under id 57; its place in the list has no effect.
        m(57, "rifle.sks", "SKS", ItemCat.Weapon, rarity: 2).Weapon = Gun(45, 0.17f, false, 16, 4.0f, AmmoKind.Rifle, 0.3f, 400, 2.2f, 0.9f, 120, 300, 0.85f, ads: 0.3f, adsFov: 55f);
        { var d = m(720, "minigun", "Minigun", ItemCat.Weapon, rarity: 4); d.Weapon = Gun(37.5f, 0.1f, true, 300, 3.5f, AmmoKind.Rifle, 1.6f, 525, 0.75f, 0.0f, 100, 300, 0.85f, ads: 1.0f, adsFov: 55f); d.Weapon.SpinUpTime = 1.5f; }
        // Prototype 17 is not automatic and has a recoil yaw of 0.
        m(721, "pistol.prototype17", "Prototype 17", ItemCat.Weapon, rarity: 3).Weapon = Gun(32, 0.1125f, false, 18, 2.9f, AmmoKind.Pistol, 2.75f, 300, 2.25f, 0.0f, 10, 60, 0.8f, ads: 0.27f, adsFov: 55f);
        // The nailgun feeds from AmmoKind.Nail, which AmmoItem maps to the Nails constant 740.
        m(722, "pistol.nailgun", "Nailgun", ItemCat.Weapon, rarity: 1).Weapon = Gun(18, 0.15f, false, 16, 3.1f, AmmoKind.Nail, 2.75f, 50, 4.5f, 0.0f, 4, 24, 0.8f, ads: 0.27f, adsFov: 55f);

        // ---- Shotguns ----
        m(724, "krieg.shotgun", "Krieg Shotgun", ItemCat.Weapon, rarity: 3).Weapon = Gun(14, 1.1f, false, 8, 6.3f, AmmoKind.Shell, 1.8f, 225, 12f, 6f, 5, 30, 0.3f, 9, 0.01f);
        // Shotguns here fire 9 pellets. This one and the ones below pass ads 0.80 and field of
        // view 55 positionally, while the Krieg above gives ads 0.01 and keeps the default field
        // of view.
        m(60, "shotgun.waterpipe", "Waterpipe Shotgun", ItemCat.Weapon).Weapon = Gun(14, 0.6f, false, 1, 4.5f, AmmoKind.Shell, 2.5f, 225, 6f, 2f, 5, 30, 0.3f, 9, 0.80f, 55f);
        m(61, "shotgun.double", "Double Barrel Shotgun", ItemCat.Weapon, rarity: 1).Weapon = Gun(14, 0.25f, false, 2, 5.5f, AmmoKind.Shell, 2.25f, 225, 6f, 2f, 5, 30, 0.3f, 9, 0.80f, 55f);
        m(62, "shotgun.pump", "Pump Shotgun", ItemCat.Weapon, rarity: 2).Weapon = Gun(14, 1.0f, false, 6, 5.5f, AmmoKind.Shell, 2.0f, 225, 7f, 2f, 5, 30, 0.3f, 9, 0.80f, 55f);
        m(63, "shotgun.spas12", "Spas-12 Shotgun", ItemCat.Weapon, rarity: 3).Weapon = Gun(12, 0.25f, false, 6, 5.5f, AmmoKind.Shell, 2.2f, 225, 5f, 2f, 5, 30, 0.3f, 9, 0.80f, 55f);
        m(64, "shotgun.m4", "M4 Shotgun", ItemCat.Weapon, rarity: 3).Weapon = Gun(12, 0.3f, false, 6, 5.5f, AmmoKind.Shell, 2.2f, 225, 5f, 2f, 5, 30, 0.3f, 9, 0.80f, 55f);
        m(65, "blunderbuss", "Blunderbuss", ItemCat.Weapon, rarity: 1).Weapon = Gun(14, 0.5f, false, 2, 5.5f, AmmoKind.Shell, 2.25f, 225, 6f, 2f, 5, 30, 0.3f, 9, 0.80f, 55f);

        // ---- Launchers (projectile, gravity, explosive) ----
        { var d = m(70, "rocket.launcher", "Rocket Launcher", ItemCat.Weapon, rarity: 4); d.Weapon = Gun(0f, 1.0f, false, 1, 6, AmmoKind.Rocket, 0.5f, 22, 8, 2, 1000, 1000, 1, 1, 0.6f, 55f); d.Weapon.Kind = WeaponKind.Launcher; d.Weapon.GravityMul = 0.25f; }
        { var d = m(723, "multiplegrenadelauncher", "Multiple Grenade Launcher", ItemCat.Weapon, rarity: 4); d.Weapon = Gun(0f, 0.4f, false, 6, 8.8f, AmmoKind.Grenade, 4.0f, 30f, 17, 7, 1000, 1000, 1, 1, 0.55f, 55f); d.Weapon.Kind = WeaponKind.Launcher; d.Weapon.GravityMul = 1.0f; }

        // ---- Ammo ----
        m(100, "ammo.rifle", "5.56 Rifle Ammo", ItemCat.Ammo, 128).AmmoType = AmmoKind.Rifle;
        // Ammo entries pass stack size and rarity positionally after the category. The plain
        // rounds stack to 128; buckshot and arrows stack to 64.
        m(101, "ammo.pistol", "Pistol Bullet", ItemCat.Ammo, 128).AmmoType = AmmoKind.Pistol;
        m(102, "ammo.shotgun", "12 Gauge Buckshot", ItemCat.Ammo, 64).AmmoType = AmmoKind.Shell;
        m(103, "arrow.wooden", "Wooden Arrow", ItemCat.Ammo, 64).AmmoType = AmmoKind.Arrow;
        { var b = m(104, "ammo.rocket.basic", "Rocket", ItemCat.Ammo, 3, 4); b.AmmoType = AmmoKind.Rocket; b.Explosive = new ExplosiveDef { PlayerDamage = 150f, Radius = 5f, BuildingDamage = 137.5f }; }
        // The special 5.56 rounds share AmmoKind.Rifle with the base round, and AmmoItem returns
        // only the base id 100 for that kind.
        m(105, "ammo.rifle.hv", "HV 5.56 Rifle Ammo", ItemCat.Ammo, 128, 1).AmmoType = AmmoKind.Rifle;
        m(106, "ammo.rifle.incendiary", "Incendiary 5.56 Rifle Ammo", ItemCat.Ammo, 128, 2).AmmoType = AmmoKind.Rifle;
        m(107, "ammo.rifle.explosive", "Explosive 5.56 Rifle Ammo", ItemCat.Ammo, 128, 3).AmmoType = AmmoKind.Rifle;
        m(108, "ammo.pistol.hv", "HV Pistol Ammo", ItemCat.Ammo, 128, 1).AmmoType = AmmoKind.Pistol;
        m(109, "ammo.pistol.fire", "Incendiary Pistol Bullet", ItemCat.Ammo, 128, 2).AmmoType = AmmoKind.Pistol;
        m(110, "ammo.shotgun.slug", "12 Gauge Slug", ItemCat.Ammo, 32, 1).AmmoType = AmmoKind.Shell;
        m(111, "ammo.shotgun.fire", "12 Gauge Incendiary Shell", ItemCat.Ammo, 32, 2).AmmoType = AmmoKind.Shell;
        m(112, "ammo.handmade.shell", "Handmade Shell", ItemCat.Ammo, 64).AmmoType = AmmoKind.Shell;
        m(113, "arrow.hv", "High Velocity Arrow", ItemCat.Ammo, 64, 1).AmmoType = AmmoKind.Arrow;
        m(114, "arrow.bone", "Bone Arrow", ItemCat.Ammo, 64).AmmoType = AmmoKind.Arrow;
        m(115, "arrow.fire", "Fire Arrow", ItemCat.Ammo, 64, 1).AmmoType = AmmoKind.Arrow;
        { var b = m(116, "ammo.rocket.hv", "High Velocity Rocket", ItemCat.Ammo, 3, 3); b.AmmoType = AmmoKind.Rocket; b.Explosive = new ExplosiveDef { PlayerDamage = 75f, Radius = 3f, BuildingDamage = 50f }; }
        { var b = m(117, "ammo.rocket.fire", "Incendiary Rocket", ItemCat.Ammo, 3, 4); b.AmmoType = AmmoKind.Rocket; b.Explosive = new ExplosiveDef { PlayerDamage = 40f, Radius = 4f, BuildingDamage = 25f }; }
        // Id 740 is the Nails constant.
        m(740, "ammo.nailgun.nails", "Nailgun Nails", ItemCat.Ammo, 64).AmmoType = AmmoKind.Nail;
        { var b = m(741, "ammo.grenadelauncher.he", "40mm HE Grenade", ItemCat.Ammo, 12, 3); b.AmmoType = AmmoKind.Grenade; b.Explosive = new ExplosiveDef { PlayerDamage = 90f, Radius = 4f, BuildingDamage = 90f, ThrowSpeed = 30 }; }

        // ---- Keycards and fuses ----
        m(118, "keycard_green", "Green Keycard", ItemCat.Tool, 1, 1, "Opens the green card readers of the monuments. Carry it and use the reader.");
        // Keycards are single-item tools whose rarity rises from 1 for green to 3 for red.
        m(119, "keycard_blue", "Blue Keycard", ItemCat.Tool, 1, 2, "Opens the blue card readers of the monuments. Carry it and use the reader.");
        m(120, "keycard_red", "Red Keycard", ItemCat.Tool, 1, 3, "Opens the red card readers of the monuments. Carry it and use the reader.");
        // The fuse is a Resource that stacks to 10.
        m(121, "fuse", "Electric Fuse", ItemCat.Resource, 10, 1, "Put it in a monument's fuse box to power its card reader. It burns out after a few minutes.");

        // ---- Attire and backpacks ----
        m(200, "mask.bandana", "Bandana Mask", ItemCat.Attire).Attire = Wear(WearSlot.Face, 0.1f, 0, 0, 0);
        m(201, "hat.cap", "Baseball Cap", ItemCat.Attire).Attire = Wear(WearSlot.Head, 0.1f, 0, 0, 0);
        // The backpacks carry zero protection. Their slot counts come from BackpackSlots by id,
        // not from this entry.
        m(710, "smallbackpack", "Small Backpack", ItemCat.Attire, 1, 1, "12 more inventory slots while you wear it.").Attire = Wear(WearSlot.Back, 0, 0, 0, 0);
        m(711, "largebackpack", "Large Backpack", ItemCat.Attire, 1, 2, "28 more inventory slots while you wear it.").Attire = Wear(WearSlot.Back, 0, 0, 0, 0);
        {
            // The ammo pack takes id 712, which BackpackSlots lists by number, and it gets an
            // RItem descriptor with its own ItemId.
            var d = m(712, "minigunammopack", "Minigun Ammo Pack", ItemCat.Attire, 1, 3, "Holds 5.56 rifle ammo only (12 stacks: 1536 rounds). While you wear it a minigun fires straight out of it: no reloads, one endless stream until the pack is empty.");
            d.Attire = Wear(WearSlot.Back, 0, 0, 0, 0);
            d.R = new RItem { ItemId = 355877490, Name = d.Name, Desc = d.Description, Category = 4, Stack = 1, Rarity = 3, Prefab = "assets/prefabs/clothes/minigunammopack/minigunammopack.item.prefab" };
        }
        m(202, "bucket.helmet", "Bucket Helmet", ItemCat.Attire).Attire = Wear(WearSlot.Head, 0.25f, 0, 0, 0);
        // A melee factor after the four projectile values raises melee protection, and a sixth
        // value sets Explosion. Example: the coffee can helmet's head gives 0.35 × 1.3 = 0.455.
        m(203, "coffeecan.helmet", "Coffee Can Helmet", ItemCat.Attire, rarity: 1).Attire = Wear(WearSlot.Head, 0.35f, 0, 0, 0, 1.3f);
        m(204, "riot.helmet", "Riot Helmet", ItemCat.Attire, rarity: 1).Attire = Wear(WearSlot.Head, 0.3f, 0, 0, 0, 1.5f);
        m(205, "metal.facemask", "Metal Facemask", ItemCat.Attire, rarity: 3).Attire = Wear(WearSlot.Face, 0.5f, 0, 0, 0, 1.2f, 0.1f);
        m(206, "heavy.plate.helmet", "Heavy Plate Helmet", ItemCat.Attire, rarity: 4).Attire = Wear(WearSlot.Head, 0.45f, 0, 0, 0, 1.2f, 0.3f);
        m(210, "hoodie", "Hoodie", ItemCat.Attire).Attire = Wear(WearSlot.Torso, 0, 0.1f, 0.1f, 0);
        m(211, "jacket", "Jacket", ItemCat.Attire).Attire = Wear(WearSlot.Torso, 0, 0.15f, 0.15f, 0);
        // For the road sign jacket, chest and stomach get 0.25 × 1.2 = 0.3 melee protection, with
        // explosion 0.1.
        m(212, "roadsign.jacket", "Road Sign Jacket", ItemCat.Attire, rarity: 1).Attire = Wear(WearSlot.Torso, 0, 0.25f, 0.25f, 0, 1.2f, 0.1f);
        m(213, "wood.armor.jacket", "Wood Chestplate", ItemCat.Attire).Attire = Wear(WearSlot.ChestArmor, 0, 0.2f, 0.2f, 0, 1.2f);
        m(214, "metal.plate.torso", "Metal Chest Plate", ItemCat.Attire, rarity: 3).Attire = Wear(WearSlot.ChestArmor, 0, 0.35f, 0.3f, 0, 1.2f, 0.15f);
        // For the heavy plate jacket, chest and stomach get 0.45 × 1.2 = 0.54 melee protection.
        m(215, "heavy.plate.jacket", "Heavy Plate Jacket", ItemCat.Attire, rarity: 4).Attire = Wear(WearSlot.ChestArmor, 0, 0.45f, 0.45f, 0, 1.2f, 0.3f);
        m(220, "pants", "Pants", ItemCat.Attire).Attire = Wear(WearSlot.Legs, 0, 0, 0, 0.1f);
        m(221, "roadsign.kilt", "Road Sign Kilt", ItemCat.Attire, rarity: 1).Attire = Wear(WearSlot.LegArmor, 0, 0, 0.1f, 0.25f, 1.2f);
        m(222, "heavy.plate.pants", "Heavy Plate Pants", ItemCat.Attire, rarity: 4).Attire = Wear(WearSlot.LegArmor, 0, 0, 0.15f, 0.45f, 1.2f, 0.2f);
        m(225, "shoes.boots", "Boots", ItemCat.Attire).Attire = Wear(WearSlot.Feet, 0, 0, 0, 0.05f);
        m(226, "burlap.gloves", "Leather Gloves", ItemCat.Attire).Attire = Wear(WearSlot.Hands, 0, 0.03f, 0, 0);
        // The hazmat suit covers the chest, stomach and legs at 0.2 and the head at 0.15. Its
        // factor of 1 keeps melee protection equal to projectile protection.
        m(227, "hazmatsuit", "Hazmat Suit", ItemCat.Attire, rarity: 2).Attire = Wear(WearSlot.Torso, 0.15f, 0.2f, 0.2f, 0.2f, 1f, 0.1f);
        // AddCloth registers attire with zero protection in every zone, giving it only a slot and
        // a rarity.
        AddCloth(750, "hat.wolf", "Wolf Headdress", WearSlot.Head, 1);
        AddCloth(751, "hat.beenie", "Beenie Hat", WearSlot.Head, 0);
        AddCloth(752, "hat.boonie", "Boonie Hat", WearSlot.Head, 0);
        AddCloth(753, "burlap.headwrap", "Burlap Headwrap", WearSlot.Head, 0);
        AddCloth(754, "hat.candle", "Candle Hat", WearSlot.Head, 0);
        AddCloth(755, "hat.miner", "Miners Hat", WearSlot.Head, 0);
        AddCloth(756, "wood.armor.helmet", "Wood Armor Helmet", WearSlot.Head, 0);
        AddCloth(757, "deer.skull.mask", "Bone Helmet", WearSlot.Head, 1);
        AddCloth(758, "mask.balaclava", "Improvised Balaclava", WearSlot.Face, 0);
        AddCloth(759, "sunglasses", "Sunglasses", WearSlot.Face, 0);
        AddCloth(760, "twitch.headset", "Twitch Rivals Trophy", WearSlot.Head, 0);
        AddCloth(761, "roadsign.gloves", "Roadsign Gloves", WearSlot.Hands, 1);
        AddCloth(762, "tactical.gloves", "Tactical Gloves", WearSlot.Hands, 2);
        AddCloth(764, "attire.hide.helterneck", "Hide Halterneck", WearSlot.Torso, 0);
        AddCloth(765, "burlap.shirt", "Burlap Shirt", WearSlot.Torso, 0);
        AddCloth(766, "shirt.collared", "Shirt", WearSlot.Torso, 0);
        AddCloth(767, "attire.hide.vest", "Hide Vest", WearSlot.Torso, 0);
        AddCloth(768, "shirt.tanktop", "Tank Top", WearSlot.Torso, 0);
        AddCloth(769, "tshirt", "T-Shirt", WearSlot.Torso, 0);
        AddCloth(770, "tshirt.long", "Longsleeve T-Shirt", WearSlot.Torso, 0);
        AddCloth(771, "jacket.snow", "Snow Jacket", WearSlot.Torso, 1);
        AddCloth(772, "attire.hide.poncho", "Hide Poncho", WearSlot.ChestArmor, 0);
        AddCloth(773, "burlap.trousers", "Burlap Trousers", WearSlot.Legs, 0);
        AddCloth(774, "attire.hide.pants", "Hide Pants", WearSlot.Legs, 0);
        AddCloth(775, "pants.shorts", "Shorts", WearSlot.Legs, 0);
        AddCloth(776, "attire.hide.skirt", "Hide Skirt", WearSlot.Legs, 0);
        AddCloth(777, "wood.armor.pants", "Wood Armor Pants", WearSlot.LegArmor, 0);
        AddCloth(778, "burlap.shoes", "Burlap Shoes", WearSlot.Feet, 0);
        AddCloth(779, "attire.hide.boots", "Hide Boots", WearSlot.Feet, 0);
        AddCloth(780, "nightvisiongoggles", "Night Vision Goggles", WearSlot.Head, 3);
        // The diving tank goes through m rather than AddCloth so it can carry a description; its
        // protection is still zero.
        m(850, "diving.tank", "Diving Tank", ItemCat.Attire, 1, 2, "Ten minutes of air under water while you wear it. Its bar is the air left; it does not refill.").Attire = Wear(WearSlot.Back, 0, 0, 0, 0);
        AddCloth(851, "diving.mask", "Diving Mask", WearSlot.Face, 1);
        AddCloth(852, "diving.fins", "Diving Fins", WearSlot.Feet, 1);
        AddCloth(853, "diving.wetsuit", "Wetsuit", WearSlot.Torso, 1);
        // The scientist suit repeats the hazmat suit's values under id 228.
        m(228, "hazmatsuit_scientist", "Scientist Suit", ItemCat.Attire, rarity: 2).Attire = Wear(WearSlot.Torso, 0.15f, 0.2f, 0.2f, 0.2f, 1f, 0.1f);

        // ---- Medical ----
        m(300, "bandage", "Bandage", ItemCat.Medical, 3).Med = new MedDef { Instant = 5, OverTime = 0, UseTime = 2.5f, StopsBleed = true };
        // Medical items set instant and over-time healing, use time and whether they stop
        // bleeding. The syringe stacks to 2 and the medkit to 1.
        m(301, "syringe.medical", "Medical Syringe", ItemCat.Medical, 2, 1).Med = new MedDef { Instant = 15, OverTime = 20, UseTime = 1.5f, StopsBleed = true };
        m(302, "largemedkit", "Large Medkit", ItemCat.Medical, 1, 2).Med = new MedDef { Instant = 10, OverTime = 90, UseTime = 5f, StopsBleed = true };

        // ---- Food ----
        m(310, "apple", "Apple", ItemCat.Food, 10).Med = FoodMed(30, 15, 2);
        // The FoodMed arguments are calories, hydration and an optional instant health. The apple
        // above adds 2 health; the beans add none.
        m(311, "can.beans", "Can of Beans", ItemCat.Food, 10).Med = FoodMed(100, 25);
        m(312, "can.tuna", "Can of Tuna", ItemCat.Food, 10).Med = FoodMed(50, 15);
        m(313, "chocolate", "Chocolate Bar", ItemCat.Food, 10).Med = FoodMed(100, 1);
        m(314, "granolabar", "Granola Bar", ItemCat.Food, 10).Med = FoodMed(60, 0);
        m(315, "blueberries", "Blueberries", ItemCat.Food, 20).Med = FoodMed(30, 20, 10);
        m(316, "mushroom", "Mushroom", ItemCat.Food, 10).Med = FoodMed(15, 5, 3);
        // The water bottle gives hydration only (0 calories, 60 water) and stacks to 1.
        m(317, "smallwaterbottle", "Small Water Bottle", ItemCat.Food, 1).Med = FoodMed(0, 60);
        // Raw meats pass Raw(calories, hydration, poison). Example: raw pork gives 60 calories, 0
        // water and a poison change of 5.
        Meat(320, "meat.boar", "Raw Pork", "Raw meat from a boar. Eating it raw can make you sick.", Raw(60, 0, 5),
             "assets/prefabs/food/meat/pig_meat/meat.pork.raw.item.prefab", "assets/prefabs/food/meat/pig_meat/meat.pork.raw.worldmodel.prefab");
        Meat(321, "wolfmeat.raw", "Raw Wolf Meat", "Raw meat from a wolf. Eating it raw can make you sick.", Raw(20, 0, 10),
             "assets/prefabs/food/meat/wolf_meat/meat.wolf.raw.item.prefab", "assets/prefabs/food/meat/wolf_meat/meat.wolf.raw.worldmodel.prefab");
        Meat(322, "bearmeat", "Raw Bear Meat", "Raw meat from a bear. Eating it raw can make you sick.", Raw(10, 3, 5),
             "assets/prefabs/food/meat/bear_meat/meat.bear.raw.item.prefab", "assets/prefabs/food/meat/bear_meat/bearmeat_raw.worldmodel.prefab");
        Meat(323, "deermeat.raw", "Raw Deer Meat", "Raw meat from a stag. Eating it raw can make you sick.", Raw(20, 0, 10),
             "assets/prefabs/food/meat/deer_meat/meat.deer.raw.item.prefab", "assets/prefabs/food/meat/deer_meat/meet.deer.raw.worldmodel.prefab");
        Meat(324, "chicken.raw", "Raw Chicken Breast", "Raw meat from a chicken. Eating it raw can make you sick.", Raw(20, 0, 10),
             "assets/prefabs/food/meat/chicken_meat/chicken_raw.item.prefab", "assets/prefabs/food/meat/chicken_meat/chicken_raw.worldmodel.prefab");

        // ---- Resources ----
        m(400, "wood", "Wood", ItemCat.Resource, 1000);
        // Wood and stones stack to 1000. Their ids 400 and 401 are copied into Wood and Stones
        // later.
        m(401, "stones", "Stones", ItemCat.Resource, 1000);
        m(402, "metal.fragments", "Metal Fragments", ItemCat.Resource, 1000, 1);
        // High quality metal stacks to only 100.
        m(403, "metal.refined", "High Quality Metal", ItemCat.Resource, 100, 2);

        // ---- Deployables ----
        m(500, "barricade.wood", "Wooden Barricade", ItemCat.Deployable, 5).Deploy = DeployShape(DeployKind.Barricade, 250, 1.1f, 0.6f, 0.15f);
        // DeployShape takes the kind, the health and three extents, then an optional slot count.
        m(501, "barricade.sandbags", "Sandbag Barricade", ItemCat.Deployable, 5, 1).Deploy = DeployShape(DeployKind.Barricade, 500, 1.3f, 0.55f, 0.35f);
        m(502, "barricade.metal", "Metal Barricade", ItemCat.Deployable, 5, 2).Deploy = DeployShape(DeployKind.Barricade, 600, 1.1f, 0.65f, 0.1f);
        m(503, "barricade.concrete", "Concrete Barricade", ItemCat.Deployable, 5, 2).Deploy = DeployShape(DeployKind.Barricade, 500, 1f, 0.55f, 0.35f);
        // Boxes pass a slot count: 12 for the small box and 24 for the large one.
        m(510, "box.wooden", "Small Wooden Box", ItemCat.Deployable).Deploy = DeployShape(DeployKind.Box, 150, 0.4f, 0.25f, 0.3f, 12);
        m(511, "box.wooden.large", "Large Wood Box", ItemCat.Deployable, 1, 1).Deploy = DeployShape(DeployKind.Box, 300, 0.75f, 0.4f, 0.4f, 24);
        // The tool cupboard has the lowest health of these deployables, 100.
        m(512, "cupboard.tool", "Tool Cupboard", ItemCat.Deployable, 1, 1, "Grants your team building privilege nearby; enemies can't build or upgrade in range.").Deploy = DeployShape(DeployKind.Cupboard, 100, 0.45f, 0.9f, 0.3f);
        { var d = m(520, "door.hinged.wood", "Wooden Door", ItemCat.Deployable); d.Deploy = DeployShape(DeployKind.Door, 200, 0.05f, 1.1f, 0.5f); d.Deploy.OnWallsOnly = true; }
        { var d = m(521, "door.hinged.metal", "Sheet Metal Door", ItemCat.Deployable, 1, 1); d.Deploy = DeployShape(DeployKind.Door, 250, 0.05f, 1.1f, 0.5f); d.Deploy.OnWallsOnly = true; }
        { var d = m(522, "door.hinged.toptier", "Armored Door", ItemCat.Deployable, 1, 3); d.Deploy = DeployShape(DeployKind.Door, 800, 0.05f, 1.1f, 0.5f); d.Deploy.OnWallsOnly = true; }
        // Protection arrays for the window bars, 28 entries each, the same length NewDamage uses.
        // The refinery below has its own array.
        var woodProt = new float[] { 0.9f, 0f, 0f, 0f, 0f, 0.9f, 0f, 0f, 0f, 0.97f, 0.8f, 0.98f, 0f, 1f, 0.99f, 0.9f, 0.1f, 0f, 0f, 0f, 0f, 1f, 1f, 1f, 0f, 0f, 1f, 1f };
        var metalProt = new float[] { 0.98f, 0f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 0.9999f, 0.99f, 0.99f, 0f, 1f, 0.99f, 0.98f, 0.5f, 0f, 0f, 0f, 0f, 1f, 1f, 1f, 0f, 0f, 1f, 1f };
        // Wooden bars: rarity 1 and 250 health, crafted from 50 wood at workbench 0, with a melee
        // multiplier of 3.
        Bars(WoodBars, "wall.window.bars.wood", "Wooden Window Bars", 1, 250, woodProt, "wood", 50, 0, 3f,
             "Window bars made out of wood. They'll stop people climbing through your window, but probably not for very long.");
        // Metal bars: rarity 2 and 500 health, crafted from 25 metal fragments at workbench 1,
        // with a melee multiplier of 0.
        Bars(MetalBars, "wall.window.bars.metal", "Metal Window Bars", 2, 500, metalProt, "metal.fragments", 25, 1, 0f,
             "Metal window bars made to fit a normal sized window.");
        m(530, "trap.landmine", "Land Mine", ItemCat.Deployable, 5, 2).Deploy = DeployShape(DeployKind.Landmine, 25, 0.25f, 0.05f, 0.25f);
        // Id 544 is the Target constant.
        m(544, "target.reactive", "Reactive Target", ItemCat.Deployable, 1, 1, "A steel target for the range. It takes no damage.").Deploy = DeployShape(DeployKind.Target, 1000, 0.42f, 0.84f, 0.06f);
        m(531, "trap.bear", "Snap Trap", ItemCat.Deployable, 3, 1).Deploy = DeployShape(DeployKind.BearTrap, 50, 0.35f, 0.08f, 0.35f);
        m(532, "guntrap", "Shotgun Trap", ItemCat.Deployable, 1, 2).Deploy = DeployShape(DeployKind.ShotgunTrap, 300, 0.35f, 0.45f, 0.35f);
        // The auto turret's behaviour is set down only in its description; this entry gives it a
        // kind, 100 health and a shape.
        m(735, "autoturret", "Auto Turret", ItemCat.Deployable, 1, 4, "Place it on the ground: it shoots enemies it can see within 30 m, one 5.56 round at a time, until its 60 rounds are gone. About 20 rifle bullets destroy it.").Deploy = DeployShape(DeployKind.AutoTurret, 100, 0.5f, 0.56f, 0.6f);
        // AddDeployable takes the kind, the health and the three extents, then optional slots,
        // rarity and description. The locker has 24 slots and rarity 1.
        AddDeployable(800, "locker", "Locker", DeployKind.Box, 500, 0.9f, 1.1f, 0.36f, 24, 1);
        AddDeployable(801, "fridge", "Fridge", DeployKind.Box, 200, 0.48f, 1f, 0.53f, 24, 1);
        AddDeployable(802, "minifridge", "Mini Fridge", DeployKind.Box, 100, 0.44f, 0.53f, 0.46f, 18);
        // Decor items pass no slot count, so they get 0 slots.
        AddDeployable(803, "rug", "Rug", DeployKind.Decor, 100, 0.89f, 0.03f, 1.64f);
        AddDeployable(804, "rug.bear", "Rug Bear Skin", DeployKind.Decor, 100, 1.4f, 0.05f, 1.4f);
        AddDeployable(805, "table", "Table", DeployKind.Decor, 200, 1.2f, 0.41f, 0.75f);
        AddDeployable(806, "chair", "Chair", DeployKind.Decor, 100, 0.34f, 0.54f, 0.35f, desc: "A chair. It only stands there: you can't sit on it.");
        AddDeployable(807, "shelves", "Salvaged Shelves", DeployKind.Decor, 500, 1.37f, 1.4f, 0.67f);
        AddDeployable(808, "sleepingbag", "Sleeping Bag", DeployKind.Decor, 100, 0.55f, 0.1f, 0.92f, desc: "A sleeping bag. Nobody comes back to life in a battle royale: it only lies there.");
        AddDeployable(809, "bed", "Bed", DeployKind.Decor, 300, 1.18f, 0.46f, 0.74f, desc: "A bed. Nobody comes back to life in a battle royale: it only stands there.");
        AddDeployable(810, "furnace", "Furnace", DeployKind.Decor, 500, 0.5f, 0.8f, 0.52f, desc: "A furnace. There is no ore to smelt here: it only stands there.");
        AddDeployable(811, "bbq", "Barbeque", DeployKind.Decor, 200, 0.46f, 0.74f, 0.55f, desc: "A barbeque. It only stands there.");
        AddDeployable(812, "planter.large", "Large Planter Box", DeployKind.Decor, 250, 1.45f, 0.3f, 1.45f, desc: "A planter box. Nothing grows in it here.");
        AddDeployable(813, "rockingchair", "Rocking Chair", DeployKind.Decor, 100, 0.36f, 0.65f, 0.49f);
        AddDeployable(814, "beachchair", "Beach Chair", DeployKind.Decor, 100, 0.33f, 0.46f, 0.89f);
        AddDeployable(815, "beachparasol", "Beach Parasol", DeployKind.Decor, 100, 0.12f, 1.3f, 0.12f);
        AddDeployable(816, "beachtowel", "Beach Towel", DeployKind.Decor, 200, 0.48f, 0.03f, 0.87f);
        AddDeployable(817, "skullspikes", "Skull Spikes", DeployKind.Decor, 200, 0.1f, 0.85f, 0.13f);
        // The high external walls pass 0 for slots so they can reach the rarity argument: 1 for
        // wood and 2 for stone.
        AddDeployable(818, "wall.external.high", "High External Wooden Wall", DeployKind.Decor, 500, 3.5f, 3.1f, 0.5f, 0, 1);
        AddDeployable(819, "wall.external.high.stone", "High External Stone Wall", DeployKind.Decor, 500, 3.4f, 3.25f, 0.6f, 0, 2);
        m(540, "workbench1", "Workbench Level 1", ItemCat.Deployable, 1, 1, "Guns and explosives are crafted at a workbench in a safe zone.").Deploy = DeployShape(DeployKind.Workbench, 500, 1f, 0.45f, 0.45f);
        // The repair bench gets a single slot.
        m(541, "box.repair.bench", "Repair Bench", ItemCat.Deployable, 1, 1, "Repairs worn weapons and tools for a share of their crafting materials. Found in the safe zones.").Deploy = DeployShape(DeployKind.RepairBench, 500, 0.75f, 0.45f, 0.45f, 1);

        // ---- Oil, fuel and the refinery ----
        {
            // Crude oil and diesel carry RItem descriptors with Category 3, which AddRustItems
            // would map to Resource. Since their short names are registered here, that loop skips
            // them.
            var d = m(404, "crude.oil", "Crude Oil", ItemCat.Resource, 500, 0, "Raw Oil out of the ground, must be refined in a refinery to be used.");
            d.R = new RItem { Name = d.Name, Desc = d.Description, Category = 3, Stack = 500, Prefab = "assets/prefabs/resource/crude oil/crude_oil.item.prefab", World = "assets/prefabs/resource/crude oil/crude_oil.worldmodel.prefab" };
        }
        {
            var d = m(405, "diesel_barrel", "Diesel Fuel", ItemCat.Resource, 20, 0, "Fuel for the pump jacks at the monuments. One barrel runs a pump jack for two minutes.");
            d.R = new RItem { Name = d.Name, Desc = d.Description, Category = 3, Stack = 20, Prefab = "assets/prefabs/resource/diesel barrel/diesel_barrel.item.prefab", World = "assets/prefabs/resource/diesel barrel/diesel_barrel_world.prefab" };
        }
        {
            var d = m(542, "small.oil.refinery", "Small Oil Refinery", ItemCat.Deployable, 1, 2, "A small refinery which can produce Low Grade Fuel from Crude Oil. Wood burns as its fuel.");
            // The deploy shape gets five slots, and the refinery has its own 28-entry protection
            // array.
            d.Deploy = DeployShape(DeployKind.Refinery, 1500, 1f, 1.3f, 1f, 5);
            d.Deploy.Prot = new float[] { 0.9f, 0f, 0f, 0f, 0f, 0.5f, 0f, 0f, 0f, 0.9f, 0.5f, 0.5f, 0f, 1f, 1f, 0.5f, 0f, 0f, 0f, 0f, 0f, 1f, 1f, 1f, 0f, 0f, 1f, 1f };
            // The descriptor's Protection refers to the same array object as d.Deploy.Prot, so
            // both always read the same values.
            d.R = new RItem
            {
                Name = d.Name, Desc = d.Description, Category = 2, Stack = 1, Rarity = 2,
                Prefab = "assets/prefabs/deployable/oil refinery/small_oil_refinery.item.prefab",
                Held = "assets/prefabs/tools/planner/building_planner.entity.prefab",
                Deploy = new RDeploy { Prefab = "assets/prefabs/deployable/oil refinery/refinery_small_deployed.prefab", Health = 1500, Protection = d.Deploy.Prot, Slots = 6, Class = "BaseOven" },
                Craft = new RCraft
                {
                    Ingredients =
                    {
                        new RIngredient { Item = "wood", Amount = 200 },
                        new RIngredient { Item = "metal.fragments", Amount = 500 },
                        new RIngredient { Item = "lowgradefuel", Amount = 250 }
                    },
                    Time = 30, Amount = 1, Workbench = 2
                }
            };
        }
        {
            // Id 543 is the Campfire constant.
            var d = m(543, "campfire", "Camp Fire", ItemCat.Deployable, 1, 0, "Place it on the ground and stand by it: its warmth keeps the cold off in the snow.");
            d.Deploy = DeployShape(DeployKind.Campfire, 200, 0.6f, 0.25f, 0.6f);
            // The deployed prefab comes from CampfirePrefab. The recipe is 100 wood with craft
            // time 5 and no workbench.
            d.R = new RItem
            {
                Name = d.Name, Desc = d.Description, Category = 2, Stack = 1,
                Prefab = "assets/prefabs/deployable/campfire/campfire.item.prefab",
                Held = "assets/prefabs/tools/planner/building_planner.entity.prefab",
                Deploy = new RDeploy { Prefab = CampfirePrefab, Health = 200, Slots = 0, Class = "BaseOven" },
                Craft = new RCraft { Ingredients = { new RIngredient { Item = "wood", Amount = 100 } }, Time = 5, Amount = 1, Workbench = 0 }
            };
        }

        // ---- Locks and keys ----
        m(550, "lock.key", "Key Lock", ItemCat.Deployable, 10, 0, "Place on a door (aim at it, LMB). You and your team open it; anyone else needs its key - you get one with the lock.");
        // Ids 550, 551 and 552 match LockKey, LockCode and DoorKey.
        m(551, "lock.code", "Code Lock", ItemCat.Deployable, 10, 0, "An electronic lock: place it on a door (aim at it, LMB) and set a four-digit code. Your team opens it; anyone else must enter the code, and a wrong one shocks them.");
        m(552, "door.key", "Door Key", ItemCat.Resource, 1, 0, "A key to a door, created from a Key Lock. Keep it safe; whoever carries it can open that door.");
        // Registered here, then fetched again by short name in the next block, so that Get cannot
        // miss. That block creates an RItem only when the item has none and fills in the prefab
        // only when it is empty.
        m(553, "car.key", "Crane Keys", ItemCat.Resource, 1, 2, "The keys to the junkyard's magnet crane (Rust's car key). Whoever carries them can get into its cab.");
        { var d = Get("car.key"); d.R ??= new RItem { Name = d.Name, Desc = d.Description, Category = 5, Stack = 1 }; if (string.IsNullOrEmpty(d.R.Prefab)) d.R.Prefab = "assets/prefabs/locks/keylock/door_key.item.prefab"; }

        // ---- Grenades & explosives ----
        { var d = m(600, "grenade.f1", "F1 Grenade", ItemCat.Explosive, 10, 2); d.Weapon = Throw(); d.Explosive = new ExplosiveDef { PlayerDamage = 75, Radius = 7, BuildingDamage = 10, Fuse = 3, ThrowSpeed = 20 }; }
        { var d = m(601, "grenade.beancan", "Beancan Grenade", ItemCat.Explosive, 10, 1); d.Weapon = Throw(); d.Explosive = new ExplosiveDef { PlayerDamage = 50, Radius = 4.5f, BuildingDamage = 35, Fuse = 3.5f, ThrowSpeed = 16 }; }
        { var d = m(602, "explosive.satchel", "Satchel Charge", ItemCat.Explosive, 10, 2); d.Weapon = Throw(); d.Explosive = new ExplosiveDef { PlayerDamage = 60, Radius = 4, BuildingDamage = 75, Fuse = 6, ThrowSpeed = 12, Sticky = true }; }
        // Supply signal: thrown, its smoke calls a supply drop where it lands.
        { var d = m(604, "supply.signal", "Supply Signal", ItemCat.Explosive, 1, 3, "Throw it: it lets out smoke and calls a supply drop down where it lands."); d.Weapon = Throw(); d.Explosive = new ExplosiveDef { PlayerDamage = 0, Radius = 0, BuildingDamage = 0, Fuse = 4, ThrowSpeed = 14, Signal = true }; }
        // Flare: does no damage, it only burns.
        var flare = m(605, FlareShort, "Flare", ItemCat.Explosive, 5, 1, ""); flare.Weapon = Throw(); flare.Explosive = new ExplosiveDef { PlayerDamage = 0, Radius = 0, BuildingDamage = 0, Fuse = 4, ThrowSpeed = 13, Flare = true, Burn = 115 };
        { var d = m(603, "explosive.timed", "Timed Explosive Charge", ItemCat.Explosive, 10, 4); d.Weapon = Throw(); d.Explosive = new ExplosiveDef { PlayerDamage = 150, Radius = 4, BuildingDamage = 275, Fuse = 10, ThrowSpeed = 12, Sticky = true }; }

        // ---- Skull ----
        m(700, "skull.human", "Human Skull", ItemCat.Resource, 1, 1, "A player's skull. Take a dead player's skull to a shopkeeper in a safe zone to call them back.").R = new RItem { Name = "Human Skull", Prefab = "assets/prefabs/misc/skull/skull_human.item.prefab", World = "assets/prefabs/misc/skull/skull.prefab" };

        // The well-known ids are assigned only now, after every hand-set item exists. Each equals
        // the id used above, for example Rock = 1 for "rock" and Rockets = 104 for the basic
        // rocket.
        Rock = 1;
        Hammer = 6;
        BuildingPlan = 7;
        Wood = 400;
        Stones = 401;
        MetalFrags = 402;
        HQM = 403;
        Bandage = 300;
        // From here on, AmmoItem returns real ids for the first five kinds; before this it
        // returned 0 for them.
        RifleAmmo = 100;
        PistolAmmo = 101;
        Shells = 102;
        Arrows = 103;
        Rockets = 104;

        // Rust's own item data adds what is not hand-set above and applies its values.
        var rust = RustData.Current;
        // Without Rust's data, the tables hold only the hand-set items, and the flare keeps its
        // hand-set values apart from the correction below.
        if (rust != null)
        {
            // Adding first means the tables already hold the items numbered from 2000 up when
            // RustApply.Apply runs.
            AddRustItems(rust);
            RustApply.Apply(rust);
        }

        // The flare after Rust's data: a fuse longer than 10 s is its burn time; thrown, it goes
        // off after 4 s and does no harm.
        var fl = flare.Explosive;
        // This step is skipped when the flare's Explosive is null at this point.
        if (fl != null)
        {
            // A fuse over 10 s is taken as the burn time. At 10 or below, the existing Burn is
            // kept: 115 as set above, unless it was changed since. Example: Fuse 60 gives Burn 60,
            // and then Fuse becomes 4.
            if (fl.Fuse > 10) fl.Burn = fl.Fuse;
            // The chained assignment sets Fuse, FuseMin and FuseMax all to 4.
            fl.Fuse = fl.FuseMin = fl.FuseMax = 4f;
            fl.Radius = fl.MinRadius = 0f;
            // Radius and damage are zeroed so the thrown flare harms nothing, whatever the data
            // set.
            fl.PlayerDamage = fl.BuildingDamage = 0;
            // The dud chance and the sticky flag are reset too, so neither comes from the data.
            fl.DudChance = 0f;
            fl.Sticky = false;
        }
    }

    /// <summary>
    /// Registers a wearable item with zero protection in every zone, a stack of 1 and no
    /// description. Being internal, it lets other code in the assembly add clothing the same way.
    /// </summary>
    internal static void AddCloth(ushort id, string sh, string name, WearSlot slot, int rarity = 0)
    {
        Add(id, sh, name, ItemCat.Attire, rarity: rarity).Attire = Wear(slot, 0, 0, 0, 0);
    }

    /// <summary>
    /// Every throwable shares a 1.2 s repeat delay. Damage, radius and fuse are kept in the item's
    /// ExplosiveDef, which is set beside each Throw call.
    /// </summary>
    private static WeaponDef Throw() => new() { Kind = WeaponKind.Throwable, RepeatDelay = 1.2f };

    // Food: calories, water and instant health.
    internal static MedDef FoodMed(float cal, float hyd, float hp = 0) =>
        new() { Calories = cal, Hydration = hyd, Instant = hp, UseTime = 1.5f, Tool = false };

    /// <summary>
    /// Stores the three extents as the Half vector. Example: the small wooden box gets Half (0.4,
    /// 0.25, 0.3) and 12 slots.
    /// </summary>
    internal static DeployDef DeployShape(DeployKind k, float hp, float hx, float hy, float hz, int slots = 0) =>
        new() { Kind = k, Health = hp, Half = new Vector3(hx, hy, hz), Slots = slots };

    /// <summary>
    /// Shorthand for a Deployable item with stack 1 and a shape; slots, rarity and description are
    /// optional.
    /// </summary>
    internal static void AddDeployable(ushort id, string sh, string name, DeployKind kind, float hp,
                            float hx, float hy, float hz, int slots = 0, int rarity = 0, string desc = "")
    {
        var d = Add(id, sh, name, ItemCat.Deployable, rarity: rarity, desc: desc);
        d.Deploy = DeployShape(kind, hp, hx, hy, hz, slots);
    }
}
