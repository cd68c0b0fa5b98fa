/*
 * Holds named loot tables, builds the built-in defaults, loads a saved JSON copy from disk and
 * rolls random item lists from a chosen table. Default seeds each table with Pool, then appends
 * more entries through ColorAdd, and stamps the result with CurrentVersion. LoadOrDefault falls
 * back to those defaults whenever the file is missing, unreadable, empty or older than
 * CurrentVersion. Roll maps a LootKind to a table name and RollTier takes a tier key directly.
 * Both go through RollTable, which draws weighted entries, caps counts at stack size and gives
 * guns and launchers a half magazine plus a separate stack of their ammo.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorviTec.Items;


/// <summary>Data-driven loot profiles. Weights are per-table; items resolve by short name.</summary>
public sealed class LootTables
{
    /// <summary>
    /// A saved config is kept only if its version is at least this value, so a config already saved
    /// at this version does not pick up changes to Default until this number is raised.
    /// </summary>
    public const int CurrentVersion = 10;
    /// <summary>
    /// Tier names are plain keys into Tables, just like the spawn-kind names, and RollTier looks
    /// them up directly; a loaded config without these keys rolls nothing for them.
    /// </summary>
    public const string HighestTier = "tier_highest";
    public const string SecondTier = "tier_second";

    [JsonPropertyName("version")] public int Version { get; set; }
    /// <summary>
    /// Keys use the default string comparer, so table names are matched exactly and
    /// case-sensitively by both Roll and RollTier.
    /// </summary>
    [JsonPropertyName("tables")] public Dictionary<string, LootTable> Tables { get; set; } = new();

    // Runtime only (never serialized): set when an older config from disk was replaced by the current defaults.
    [JsonIgnore] public bool Upgraded;

    /// <summary>
    /// Every table that ColorAdd or the RollsMax bumps touch must already be created by Pool above
    /// that call, because both index Tables directly and would throw on a missing key.
    /// </summary>
    public static LootTables Default()
    {
        // Built-in seed: six pools for the spawn kinds plus the two top-tier pools.
        var t = new LootTables();

        // Each tuple is (item short name, relative weight, min count, max count). The first two
        // numbers passed to Pool are the lower and upper bounds of how many picks one roll of the
        // table makes.
        t.Tables["barrel"] = Pool(1, 3,
            ("ammo.pistol", 10, 12, 30), ("ammo.shotgun", 6, 6, 12), ("arrow.wooden", 5, 8, 16),
            ("ammo.rifle", 4, 15, 30), ("bandage", 10, 1, 2), ("syringe.medical", 3, 1, 1),
            ("apple", 6, 1, 3), ("can.beans", 4, 1, 2), ("can.tuna", 4, 1, 2),
            ("smallwaterbottle", 6, 1, 1), ("wood", 8, 100, 300), ("stones", 7, 100, 300),
            ("metal.fragments", 6, 50, 150), ("pistol.revolver", 3, 1, 1), ("pistol.eoka", 2, 1, 1),
            ("shotgun.waterpipe", 3, 1, 1), ("bow.hunting", 3, 1, 1), ("hatchet", 2, 1, 1),
            ("spear.wooden", 3, 1, 1), ("knife.bone", 2, 1, 1), ("bone.club", 2, 1, 1),
            ("stonehatchet", 3, 1, 1), ("stone.pickaxe", 3, 1, 1), ("paddle", 1, 1, 1),
            ("knife.skinning", 1, 1, 1), ("boomerang", 1, 1, 1), ("pickaxe", 2, 1, 1),
            ("machete", 1, 1, 1), ("hoodie", 3, 1, 1), ("pants", 3, 1, 1), ("hat.cap", 2, 1, 1),
            ("mask.bandana", 2, 1, 1), ("bucket.helmet", 2, 1, 1), ("shoes.boots", 2, 1, 1),
            ("barricade.wood", 2, 1, 2), ("grenade.beancan", 2, 1, 2),
            ("trap.bear", 1, 1, 1));

        // Weights only matter relative to the other weights in the same table, so the same number
        // can mean a different chance here than in the barrel table.
        t.Tables["crate"] = Pool(2, 4,
            ("pistol.semiauto", 4, 1, 1), ("pistol.revolver", 3, 1, 1), ("shotgun.double", 3, 1, 1),
            ("smg.2", 3, 1, 1), ("smg.thompson", 3, 1, 1), ("spear.stone", 3, 1, 1),
            ("knife.combat", 2, 1, 1), ("mace", 2, 1, 1), ("longsword", 1, 1, 1),
            ("salvaged.cleaver", 2, 1, 1), ("axe.salvaged", 1, 1, 1), ("hammer.salvaged", 1, 1, 1),
            ("t1_smg", 3, 1, 1), ("blunderbuss", 2, 1, 1), ("minicrossbow", 1, 1, 1),
            ("rifle.semiauto", 3, 1, 1), ("crossbow", 2, 1, 1), ("shotgun.pump", 2, 1, 1),
            ("salvaged.sword", 2, 1, 1), ("icepick.salvaged", 1, 1, 1),
            ("ammo.pistol", 8, 20, 40), ("ammo.rifle", 7, 20, 40), ("ammo.shotgun", 5, 8, 16),
            ("arrow.wooden", 3, 10, 20), ("bandage", 6, 1, 3), ("syringe.medical", 5, 1, 2),
            ("chocolate", 3, 1, 2), ("granolabar", 3, 1, 2), ("smallwaterbottle", 4, 1, 1),
            ("coffeecan.helmet", 3, 1, 1), ("roadsign.jacket", 3, 1, 1), ("roadsign.kilt", 3, 1, 1),
            ("wood.armor.jacket", 2, 1, 1), ("riot.helmet", 2, 1, 1), ("jacket", 2, 1, 1),
            ("burlap.gloves", 2, 1, 1), ("wood", 4, 300, 600), ("stones", 4, 300, 600),
            ("metal.fragments", 4, 150, 300), ("metal.refined", 1, 10, 25),
            ("barricade.sandbags", 2, 1, 2), ("box.wooden", 1, 1, 1), ("cupboard.tool", 1, 1, 1),
            ("door.hinged.wood", 2, 1, 1), ("grenade.f1", 2, 1, 2), ("trap.landmine", 1, 1, 2),
            ("explosive.satchel", 1, 1, 2), ("weapon.mod.simplesight", 2, 1, 1),
            ("weapon.mod.flashlight", 2, 1, 1), ("weapon.mod.sodacansilencer", 1, 1, 1),
            ("weapon.mod.oilfiltersilencer", 1, 1, 1), ("smallbackpack", 2, 1, 1));

        // Ammo entries such as ammo.rifle at weight 10 are the heaviest in this table, so they are
        // the most likely single pick.
        t.Tables["military"] = Pool(3, 5,
            ("rifle.ak", 4, 1, 1), ("rifle.lr300", 3, 1, 1), ("smg.mp5", 4, 1, 1),
            ("pistol.python", 3, 1, 1), ("rifle.bolt", 2, 1, 1), ("rifle.sks", 3, 1, 1),
            ("smg.uzi", 2, 1, 1), ("hmlmg", 1, 1, 1), ("revolver.hc", 1, 1, 1),
            ("shotgun.m4", 1, 1, 1), ("shotgun.spas12", 2, 1, 1), ("pistol.m92", 1, 1, 1),
            ("rifle.m39", 1, 1, 1), ("bow.compound", 1, 1, 1), ("ammo.rifle", 10, 40, 80),
            ("ammo.pistol", 5, 30, 60), ("ammo.shotgun", 3, 12, 24), ("syringe.medical", 6, 1, 2),
            ("largemedkit", 3, 1, 1), ("metal.facemask", 3, 1, 1), ("metal.plate.torso", 3, 1, 1),
            ("roadsign.kilt", 3, 1, 1), ("hazmatsuit", 2, 1, 1), ("grenade.f1", 4, 1, 3),
            ("explosive.satchel", 2, 1, 2), ("explosive.timed", 1, 1, 1),
            ("ammo.rocket.basic", 1, 1, 2), ("metal.refined", 3, 20, 50),
            ("metal.fragments", 3, 300, 600), ("barricade.metal", 2, 1, 2),
            ("door.hinged.metal", 2, 1, 1), ("guntrap", 1, 1, 1), ("box.wooden.large", 1, 1, 1),
            ("weapon.mod.holosight", 3, 1, 1), ("weapon.mod.silencer", 2, 1, 1),
            ("weapon.mod.muzzleboost", 2, 1, 1), ("weapon.mod.muzzlebrake", 2, 1, 1),
            ("weapon.mod.lasersight", 2, 1, 1), ("weapon.mod.extendedmags", 2, 1, 1),
            ("weapon.mod.small.scope", 1, 1, 1), ("smallbackpack", 2, 1, 1),
            ("largebackpack", 1, 1, 1), ("supply.signal", 1, 1, 1));

        // Fractional weights are allowed; for example, a 0.5 entry is half as likely as a weight-1
        // entry in the same table.
        t.Tables["elite"] = Pool(4, 6,
            ("rifle.ak", 4, 1, 1), ("rifle.lr300", 4, 1, 1), ("rifle.m39", 3, 1, 1),
            ("rifle.bolt", 3, 1, 1), ("lmg.m249", 1, 1, 1), ("rifle.l96", 1, 1, 1),
            ("pistol.m92", 2, 1, 1), ("rocket.launcher", 1, 1, 1), ("ammo.rocket.basic", 2, 1, 3),
            ("explosive.timed", 2, 1, 2), ("ammo.rifle", 10, 60, 120), ("largemedkit", 4, 1, 2),
            ("syringe.medical", 4, 2, 2), ("metal.facemask", 4, 1, 1), ("metal.plate.torso", 4, 1, 1),
            ("heavy.plate.helmet", 2, 1, 1), ("heavy.plate.jacket", 2, 1, 1),
            ("heavy.plate.pants", 2, 1, 1), ("metal.refined", 3, 50, 100),
            ("door.hinged.toptier", 1, 1, 1), ("grenade.f1", 3, 2, 4),
            ("weapon.mod.holosight", 3, 1, 1), ("weapon.mod.8x.scope", 2, 1, 1),
            ("weapon.mod.small.scope", 2, 1, 1), ("weapon.mod.silencer", 3, 1, 1),
            ("weapon.mod.extendedmags", 3, 1, 1), ("weapon.mod.lasersight", 2, 1, 1),
            ("weapon.mod.muzzlebrake", 2, 1, 1), ("largebackpack", 2, 1, 1),
            ("supply.signal", 2, 1, 1));

        // This table starts at 6 picks, the highest minimum among the six spawn-kind tables.
        t.Tables["airdrop"] = Pool(6, 8,
            ("lmg.m249", 3, 1, 1), ("rifle.l96", 3, 1, 1), ("rifle.m39", 3, 1, 1),
            ("rifle.ak", 3, 1, 1), ("rocket.launcher", 2, 1, 1), ("ammo.rocket.basic", 3, 2, 3),
            ("explosive.timed", 3, 2, 3), ("ammo.rifle", 10, 100, 128),
            ("heavy.plate.helmet", 3, 1, 1), ("heavy.plate.jacket", 3, 1, 1),
            ("heavy.plate.pants", 3, 1, 1), ("metal.facemask", 3, 1, 1), ("metal.plate.torso", 3, 1, 1),
            ("largemedkit", 6, 1, 2), ("syringe.medical", 4, 2, 2),
            ("metal.refined", 3, 80, 100), ("door.hinged.toptier", 1, 1, 1),
            ("weapon.mod.8x.scope", 3, 1, 1), ("weapon.mod.silencer", 3, 1, 1),
            ("weapon.mod.extendedmags", 3, 1, 1), ("weapon.mod.holosight", 2, 1, 1));

        // Here rifle.ak has weight 0.5, so it is drawn half as often as crossbow or smg.mp5 at
        // weight 1.
        t.Tables["ground"] = Pool(1, 2,
            ("pistol.revolver", 4, 1, 1), ("pistol.semiauto", 3, 1, 1),
            ("shotgun.waterpipe", 3, 1, 1), ("shotgun.double", 2, 1, 1), ("smg.2", 2, 1, 1),
            ("smg.thompson", 2, 1, 1), ("rifle.semiauto", 2, 1, 1), ("bow.hunting", 3, 1, 1),
            ("crossbow", 1, 1, 1), ("smg.mp5", 1, 1, 1), ("rifle.ak", 0.5f, 1, 1),
            ("ammo.pistol", 10, 15, 30), ("ammo.rifle", 7, 15, 30), ("ammo.shotgun", 7, 6, 12),
            ("arrow.wooden", 5, 10, 20), ("bandage", 8, 1, 3), ("syringe.medical", 3, 1, 1),
            ("apple", 5, 1, 2), ("blueberries", 4, 2, 5), ("mushroom", 4, 1, 3),
            ("smallwaterbottle", 5, 1, 1), ("hoodie", 3, 1, 1), ("pants", 3, 1, 1),
            ("coffeecan.helmet", 2, 1, 1), ("roadsign.jacket", 1, 1, 1), ("wood", 5, 200, 400),
            ("stones", 4, 200, 400), ("metal.fragments", 3, 100, 200),
            ("grenade.beancan", 2, 1, 1), ("barricade.wood", 2, 1, 1));

        // components and resources
        ColorAdd("barrel",
            ("rope", 4, 1, 2), ("tarp", 3, 1, 1), ("sewingkit", 3, 1, 2),
            ("gears", 4, 1, 3), ("metalpipe", 4, 1, 3),
            ("metalspring", 3, 1, 2), ("roadsigns", 3, 1, 2), ("sheetmetal", 2, 1, 1),
            ("metalblade", 3, 1, 2), ("propanetank", 2, 1, 1),
            ("scrap", 6, 5, 20), ("cloth", 6, 10, 30), ("sulfur", 4, 30, 100),
            ("charcoal", 4, 30, 100), ("lowgradefuel", 3, 10, 30), ("gunpowder", 2, 10, 40));
        // ColorAdd appends after the Pool entries, and order matters to RollTable: entries are
        // scanned front to back and the last entry is its fallback pick.
        ColorAdd("crate",
            ("gears", 5, 1, 4), ("metalpipe", 5, 1, 4), ("metalspring", 5, 1, 3),
            ("semibody", 3, 1, 1), ("smgbody", 2, 1, 1), ("techparts", 2, 1, 2),
            ("roadsigns", 3, 1, 3), ("sheetmetal", 3, 1, 2), ("rope", 3, 1, 3),
            ("tarp", 3, 1, 2), ("sewingkit", 3, 1, 3), ("scrap", 5, 15, 40),
            ("gunpowder", 4, 20, 60), ("cloth", 4, 20, 50), ("explosives", 1, 5, 10));
        ColorAdd("military",
            ("riflebody", 4, 1, 1), ("smgbody", 3, 1, 1), ("semibody", 3, 1, 2),
            ("metalspring", 5, 2, 4), ("techparts", 4, 1, 3), ("gears", 3, 2, 4),
            ("metalpipe", 3, 2, 4), ("gunpowder", 5, 40, 100), ("explosives", 2, 10, 20),
            ("scrap", 3, 30, 60));
        ColorAdd("elite",
            ("riflebody", 5, 1, 2), ("techparts", 4, 2, 4), ("metalspring", 4, 2, 5),
            ("explosives", 3, 15, 30), ("gunpowder", 4, 60, 150),
            ("targeting.computer", 1, 1, 1), ("cctv.camera", 1, 1, 1));
        ColorAdd("ground",
            ("gears", 2, 1, 1), ("metalpipe", 2, 1, 1), ("metalspring", 1, 1, 1),
            ("rope", 2, 1, 1), ("scrap", 3, 5, 15), ("cloth", 3, 5, 15));

        // special ammo
        ColorAdd("barrel", ("ammo.handmade.shell", 4, 6, 12), ("arrow.bone", 2, 6, 12), ("arrow.hv", 2, 6, 12));
        ColorAdd("ground", ("ammo.handmade.shell", 4, 6, 12), ("arrow.hv", 2, 6, 12), ("arrow.bone", 2, 6, 12), ("ammo.shotgun.slug", 2, 4, 8));
        ColorAdd("crate", ("ammo.pistol.hv", 3, 15, 30), ("ammo.rifle.hv", 3, 15, 30), ("ammo.shotgun.slug", 3, 6, 12),
            ("arrow.hv", 2, 8, 16), ("arrow.fire", 1, 4, 8), ("ammo.pistol.fire", 1, 10, 20));
        ColorAdd("military", ("ammo.rifle.hv", 5, 30, 60), ("ammo.pistol.hv", 3, 30, 60), ("ammo.rifle.incendiary", 3, 20, 40),
            ("ammo.pistol.fire", 2, 20, 40), ("ammo.shotgun.slug", 2, 8, 16), ("ammo.shotgun.fire", 2, 6, 12),
            ("ammo.rifle.explosive", 1, 10, 20), ("ammo.rocket.hv", 0.5f, 1, 2));
        ColorAdd("elite", ("ammo.rifle.hv", 5, 40, 80), ("ammo.rifle.incendiary", 4, 30, 60), ("ammo.rifle.explosive", 3, 20, 40),
            ("ammo.rocket.hv", 1, 1, 3), ("ammo.rocket.fire", 1, 1, 2));
        ColorAdd("airdrop", ("ammo.rifle.hv", 4, 60, 100), ("ammo.rifle.incendiary", 3, 40, 80), ("ammo.rifle.explosive", 3, 30, 60),
            ("ammo.rocket.hv", 2, 2, 3), ("ammo.rocket.fire", 2, 1, 3));

        // nailguns, melee tools and heavy weapons
        ColorAdd("barrel", ("pistol.nailgun", 2, 1, 1), ("ammo.nailgun.nails", 4, 16, 32),
            ("sickle", 1, 1, 1), ("knife.butcher", 1, 1, 1));
        ColorAdd("ground", ("pistol.nailgun", 2, 1, 1), ("ammo.nailgun.nails", 3, 16, 32), ("pitchfork", 1, 1, 1));
        ColorAdd("crate", ("pistol.nailgun", 2, 1, 1), ("ammo.nailgun.nails", 3, 16, 32), ("pitchfork", 1, 1, 1),
            ("mace.baseballbat", 1, 1, 1), ("jackhammer", 1, 1, 1));
        ColorAdd("military", ("pistol.prototype17", 2, 1, 1), ("krieg.shotgun", 1, 1, 1));
        // The same heavy items appear in elite and airdrop with different weights, so airdrop at
        // 1.5 is three times as likely per pick as elite at 0.5, relative to each table's own
        // total.
        ColorAdd("elite", ("pistol.prototype17", 2, 1, 1), ("minigun", 0.5f, 1, 1), ("multiplegrenadelauncher", 0.5f, 1, 1), ("ammo.grenadelauncher.he", 1, 2, 4));
        ColorAdd("airdrop", ("minigun", 1.5f, 1, 1), ("multiplegrenadelauncher", 1.5f, 1, 1), ("ammo.grenadelauncher.he", 2, 3, 6));
        ColorAdd("elite", ("minigunammopack", 0.5f, 1, 1));
        ColorAdd("airdrop", ("minigunammopack", 1.5f, 1, 1));
        ColorAdd("elite", ("autoturret", 1, 1, 1));
        ColorAdd("airdrop", ("autoturret", 2, 1, 1));

        // clothing, furniture and utility
        ColorAdd("barrel", ("torch", 2, 1, 1), ("burlap.shirt", 1, 1, 1), ("burlap.trousers", 1, 1, 1),
            ("burlap.shoes", 1, 1, 1), ("burlap.headwrap", 1, 1, 1), ("tshirt", 1, 1, 1),
            ("pants.shorts", 1, 1, 1), ("hat.beenie", 1, 1, 1), ("hat.boonie", 1, 1, 1),
            ("mask.balaclava", 1, 1, 1), ("shirt.tanktop", 1, 1, 1),
            ("sleepingbag", 0.5f, 1, 1), ("rug", 0.3f, 1, 1), ("chair", 0.3f, 1, 1));
        ColorAdd("ground", ("torch", 2, 1, 1), ("tshirt.long", 1, 1, 1), ("shirt.collared", 1, 1, 1),
            ("attire.hide.vest", 1, 1, 1), ("attire.hide.pants", 1, 1, 1), ("attire.hide.boots", 1, 1, 1),
            ("attire.hide.skirt", 0.5f, 1, 1), ("attire.hide.helterneck", 0.5f, 1, 1), ("attire.hide.poncho", 1, 1, 1),
            ("hat.candle", 0.5f, 1, 1), ("sunglasses", 0.5f, 1, 1));
        ColorAdd("crate", ("wood.armor.helmet", 2, 1, 1), ("wood.armor.pants", 2, 1, 1),
            ("hat.miner", 1, 1, 1), ("hat.wolf", 1, 1, 1), ("deer.skull.mask", 1, 1, 1),
            ("jacket.snow", 1, 1, 1), ("roadsign.gloves", 2, 1, 1), ("minifridge", 0.5f, 1, 1),
            ("table", 0.3f, 1, 1), ("rug.bear", 0.3f, 1, 1), ("shelves", 0.3f, 1, 1),
            ("bed", 0.3f, 1, 1), ("furnace", 0.3f, 1, 1), ("bbq", 0.3f, 1, 1),
            ("planter.large", 0.3f, 1, 1), ("rockingchair", 0.3f, 1, 1), ("beachchair", 0.3f, 1, 1),
            ("beachparasol", 0.3f, 1, 1), ("beachtowel", 0.3f, 1, 1), ("skullspikes", 0.3f, 1, 1),
            ("wall.external.high", 0.5f, 1, 2));

        // lights and night vision
        ColorAdd("barrel", ("flashlight.held", 1, 1, 1));
        ColorAdd("crate", ("flashlight.held", 1.5f, 1, 1), ("hat.candle", 0.5f, 1, 1));
        ColorAdd("military", ("nightvisiongoggles", 0.6f, 1, 1));
        ColorAdd("elite", ("nightvisiongoggles", 1, 1, 1));
        ColorAdd("airdrop", ("nightvisiongoggles", 1, 1, 1));

        // military extras
        ColorAdd("military", ("tactical.gloves", 2, 1, 1), ("locker", 0.5f, 1, 1), ("fridge", 0.5f, 1, 1),
            ("wall.external.high.stone", 0.5f, 1, 2), ("twitch.headset", 0.3f, 1, 1));

        // fuses and keycards
        ColorAdd("barrel", ("fuse", 2, 1, 1));
        ColorAdd("crate", ("fuse", 4, 1, 1), ("keycard_green", 3, 1, 1));
        ColorAdd("military", ("fuse", 3, 1, 2), ("keycard_green", 2, 1, 1), ("keycard_blue", 3, 1, 1));
        ColorAdd("elite", ("fuse", 2, 1, 2), ("keycard_blue", 2, 1, 1), ("keycard_red", 3, 1, 1));

        // One extra roll on barrels, crates and military.
        t.Tables["barrel"].RollsMax += 1;
        // Together with the barrel line, this raises the upper pick bound after seeding, so barrel
        // goes from 1–3 to 1–4, crate from 2–4 to 2–5 and military from 3–5 to 3–6.
        t.Tables["crate"].RollsMax += 1;
        t.Tables["military"].RollsMax += 1;

        // Top-tier pools, rolled by tier name.
        t.Tables[HighestTier] = Pool(7, 9,
            ("lmg.m249", 6, 1, 1), ("rifle.l96", 6, 1, 1), ("rifle.ak", 5, 1, 1), ("rifle.m39", 4, 1, 1),
            ("rifle.lr300", 4, 1, 1), ("rocket.launcher", 3, 1, 1), ("minigun", 4, 1, 1),
            ("minigunammopack", 3, 1, 1), ("multiplegrenadelauncher", 2, 1, 1), ("ammo.grenadelauncher.he", 3, 4, 8),
            ("ammo.rocket.basic", 5, 2, 4), ("explosive.timed", 5, 2, 4), ("grenade.f1", 4, 3, 5),
            ("ammo.rifle", 8, 120, 200), ("heavy.plate.helmet", 5, 1, 1), ("heavy.plate.jacket", 5, 1, 1),
            ("heavy.plate.pants", 5, 1, 1), ("metal.facemask", 3, 1, 1), ("metal.plate.torso", 3, 1, 1),
            ("largemedkit", 7, 2, 3), ("syringe.medical", 5, 2, 4), ("weapon.mod.8x.scope", 4, 1, 1),
            ("weapon.mod.silencer", 3, 1, 1), ("weapon.mod.extendedmags", 3, 1, 1), ("weapon.mod.holosight", 3, 1, 1),
            ("weapon.mod.lasersight", 2, 1, 1), ("largebackpack", 3, 1, 1), ("supply.signal", 3, 1, 1),
            ("metal.refined", 3, 100, 150), ("door.hinged.toptier", 1, 1, 1));
        // The two tier tables are added after the RollsMax bumps and keep their own bounds: 7–9
        // picks for the highest tier and 6–8 for the second.
        t.Tables[SecondTier] = Pool(6, 8,
            ("rifle.ak", 5, 1, 1), ("rifle.lr300", 5, 1, 1), ("rifle.m39", 4, 1, 1), ("rifle.bolt", 4, 1, 1),
            ("rifle.l96", 2, 1, 1), ("lmg.m249", 1.5f, 1, 1), ("rocket.launcher", 1, 1, 1),
            ("minigun", 1, 1, 1), ("minigunammopack", 1, 1, 1), ("multiplegrenadelauncher", 1, 1, 1),
            ("ammo.grenadelauncher.he", 1.5f, 2, 6), ("ammo.rifle", 10, 80, 140),
            ("ammo.rocket.basic", 2, 1, 3), ("explosive.timed", 3, 1, 2), ("grenade.f1", 4, 2, 4),
            ("heavy.plate.helmet", 3, 1, 1), ("heavy.plate.jacket", 3, 1, 1), ("heavy.plate.pants", 3, 1, 1),
            ("metal.facemask", 4, 1, 1), ("metal.plate.torso", 4, 1, 1), ("largemedkit", 5, 1, 2),
            ("syringe.medical", 4, 2, 3), ("weapon.mod.holosight", 3, 1, 1), ("weapon.mod.8x.scope", 2, 1, 1),
            ("weapon.mod.silencer", 3, 1, 1), ("weapon.mod.extendedmags", 3, 1, 1),
            ("largebackpack", 2, 1, 1), ("supply.signal", 2, 1, 1), ("metal.refined", 3, 60, 100));

        // Stamping the current version lets a saved copy of these defaults pass the version check
        // in LoadOrDefault the next time it is loaded.
        t.Version = CurrentVersion;
        return t;

        // Captures t from the enclosing method and adds entries to an existing table. It throws if
        // the table name has not been created yet.
        void ColorAdd(string table, params (string item, float weight, int min, int max)[] extra)
        {
            foreach (var x in extra) t.Tables[table].Entries.Add(new LootEntry { Item = x.item, Weight = x.weight, Min = x.min, Max = x.max });
        }
    }

    /// <summary>
    /// Returns the loaded object only when it has at least one table and a version of at least
    /// CurrentVersion. An older non-empty file yields fresh defaults with Upgraded set. Any other
    /// case gives plain defaults with Upgraded false: a null path, a missing file, a null or
    /// table-less result, or any exception.
    /// </summary>
    public static LootTables LoadOrDefault(string? path)
    {
        // The empty catch turns any read or parse failure into the plain Default fallback below,
        // with Upgraded left false.
        try
        {
            if (path != null && File.Exists(path))
            {
                // Deserialization can return null, for instance for a file holding JSON null. The
                // property patterns below reject that as well as an empty Tables.
                var loaded = JsonSerializer.Deserialize<LootTables>(File.ReadAllText(path));
                // A current config with content is kept as it is.
                if (loaded is { Tables.Count: > 0 } && loaded.Version >= CurrentVersion) return loaded;
                // An older config with content is replaced by the current defaults and flagged as upgraded.
                if (loaded is { Tables.Count: > 0 })
                {
                    // An old config is not merged: every saved entry is dropped and only the flag
                    // records that a replacement happened.
                    var upgraded = Default();
                    upgraded.Upgraded = true;
                    return upgraded;
                }
            }
        }
        catch { }
        // Reached for a null path, a missing file, a null or table-less file, or after an
        // exception.
        return Default();
    }

    /// <summary>
    /// Upgraded is marked JsonIgnore, so a round trip through this method and LoadOrDefault never
    /// carries it.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });

    /// <summary>
    /// Any LootKind value not named here, including values outside the enum, maps to the ground
    /// table.
    /// </summary>
    public static string TableName(LootKind k) => k switch {
        LootKind.Barrel => "barrel", LootKind.Crate => "crate", LootKind.Military => "military",
        LootKind.Elite => "elite", LootKind.Airdrop => "airdrop", _ => "ground"
    };

    /// <summary>
    /// Both entry points share RollTable; they differ only in how the table key is obtained.
    /// </summary>
    public List<Item> Roll(LootKind kind, Rng rng) => RollTable(TableName(kind), rng);
    public List<Item> RollTier(string tier, Rng rng) => RollTable(tier, rng);

    private List<Item> RollTable(string table, Rng rng)
    {
        var result = new List<Item>();
        // An unknown table or a table with no entries yields an empty list rather than an error.
        if (!Tables.TryGetValue(table, out var loot) || loot.Entries.Count == 0) return result;
        // The sum is recomputed on every call, so edits to weights in a loaded config take effect
        // without any cache.
        var total = loot.Entries.Sum(e => e.Weight);
        // Each roll picks an entry by relative weight, then draws its count from the entry's
        // Min–Max range, capped at the item's stack size.
        var rolls = rng.Range(loot.RollsMin, loot.RollsMax + 1);
        for (var r = 0; r < rolls; r++)
        {
            // The pick is scaled by the total weight, so entries do not need to be normalised.
            var pick = rng.Next() * total;
            // Defaults to the last entry so that a pick left slightly above zero by float rounding
            // after subtracting every weight still selects something.
            LootEntry? chosen = loot.Entries[^1];
            // Weights are subtracted in list order until the remainder reaches zero or below. For
            // example, with weights 10, 6 and 5 (total 21), a pick of 12 becomes 2 after the first
            // entry, then −4 after the second, so the second entry is chosen.
            foreach (var e in loot.Entries) { pick -= e.Weight; if (pick <= 0) { chosen = e; break; } }
            var def = ItemDefs.Get(chosen!.Item);
            // An item short name that ItemDefs does not know is skipped, but the roll still counts
            // toward the total, so a table with unknown names yields fewer items.
            if (def == null) continue;
            // The drawn count is clamped to the item's stack size. For example, if MaxStack were
            // 64, a draw of 100 would become 64.
            var qty = Math.Min(rng.Range(chosen.Min, chosen.Max + 1), def.MaxStack);
            var item = new Item(def.Id, qty);
            // Only guns and launchers get preloaded ammo and a bonus ammo stack; other weapon
            // kinds pass through with just the item.
            if (def.Weapon is { Kind: WeaponKind.Gun or WeaponKind.Launcher })
            {
                // Integer division halves the magazine, and Max keeps at least one round. A
                // 30-round magazine loads 15, while a 1-round magazine would give 0 and is raised
                // to 1.
                item.Ammo = Math.Max(1, def.Weapon.MagSize / 2);
                var ammo = ItemDefs.AmmoItem(def.Weapon.Ammo);
                // AmmoItem returning 0 means there is no matching ammo item, so nothing is added.
                // Launchers get 2 rockets or 4 of other ammo. Guns get twice the magazine size but
                // at least 12, so a 30-round magazine gives 60 and a 2-round magazine gives 12.
                // Every count is capped at the ammo's stack size.
                if (ammo != 0) result.Add(new Item(ammo, Math.Min(ItemDefs.Get(ammo)!.MaxStack, def.Weapon.Kind == WeaponKind.Launcher ? (def.Weapon.Ammo == AmmoKind.Rocket ? 2 : 4) : Math.Max(def.Weapon.MagSize * 2, 12))));
            }
            // The weapon is added after its ammo stack, so in the result list each gun or launcher
            // follows its bonus ammo.
            result.Add(item);
        }
        return result;
    }

    /// <summary>
    /// Keeps the tuple order as the entry order, which RollTable's front-to-back scan and its
    /// last-entry fallback depend on.
    /// </summary>
    internal static LootTable Pool(int rollsMin, int rollsMax, params (string item, float weight, int min, int max)[] e) =>
        new() { RollsMin = rollsMin, RollsMax = rollsMax, Entries = e.Select(x => new LootEntry { Item = x.item, Weight = x.weight, Min = x.min, Max = x.max }).ToList() };
}
