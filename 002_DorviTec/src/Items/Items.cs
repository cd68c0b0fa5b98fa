/*
 * Declares item enums: categories, shop kinds, weapon and ammo kinds, containers, loot sources,
 * wear slots, body hit areas and deployable kinds.
 */
using System.Numerics;
using LiteNetLib.Utils;

namespace DorviTec.Items;

public enum ItemCat : byte
{
	Weapon, Ammo, Attire, Medical, Resource, Tool, Deployable, Explosive, Food, Attachment,
}

public enum ShopKind : byte
{
	Shopkeeper, Weapons, Attire, Building, Components, Resources, Tools, Farming, Airwolf, Boats, MapProfile,
}

public enum WeaponKind : byte { Melee, Gun, Bow, Launcher, Throwable }
/// <summary>
/// None is 0, the default of an unset field.
/// </summary>
public enum AmmoKind : byte { None, Rifle, Pistol, Shell, Arrow, Rocket, Nail, Grenade }

public enum ContainerId : byte { Main, Belt, Wear, Loot, Pack }

public enum LootKind : byte { Barrel, Crate, Military, Elite, Airdrop, Ground, Corpse, Storage, Recycler, Refinery, PumpJack, Trade, BotInventory }

public enum WearSlot : byte
{
	Head, Face, Torso, ChestArmor, Legs, LegArmor, Feet, Hands, Back,
}

/// <summary>
/// Each value is one bit, but without [Flags] this type is meant to hold a single area.
/// </summary>
public enum HitArea : byte { Head = 1, Chest = 2, Stomach = 4, Arm = 8, Hand = 16, Leg = 32, Foot = 64 }

[Flags]
public enum RArea { None = 0, Head = 1, Chest = 2, Stomach = 4, Arm = 8, Hand = 16, Leg = 32, Foot = 64 }

public enum DeployKind : byte
{
	None, Barricade, Box, Cupboard, Door, Landmine, BearTrap, ShotgunTrap,
	Workbench, RepairBench, Refinery, WindowBars, Campfire, Target, AutoTurret, Decor,
	DoorCloser, Lock,   // door attachments: they ride the door and keep no collider
}
