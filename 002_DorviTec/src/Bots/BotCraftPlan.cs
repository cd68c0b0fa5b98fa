namespace DorviTec.Bots;

/// <summary>What one bot has and needs — everything the planner reads.</summary>
public struct BotCraftSituation
{
	/// <summary>
	/// This is a struct, so the planner works on a copy, and changes to it do not reach the caller.
	/// </summary>
	public float Health;
	/// <summary>Healing already in flight.</summary>
	public float HealPending;
	public bool  Bleeding;
	/// <summary>Nothing close enough to hear.</summary>
	public bool  Quiet;
	public int   Queued;

	public int    Meds;
	public ushort GunAmmo;
	/// <summary>Ammo carried for the kind the gun in hand uses — zero when there is no gun.</summary>
	public int    AmmoCarried;

	public bool  Armed;
	/// <summary>Best raw weapon damage held, any kind including melee.</summary>
	public float BestMelee;
	/// <summary>A barricade or the open within reach — somewhere to be.</summary>
	public bool  HasCover;
}

/// <summary>Why the planner is being asked.</summary>
public enum BotCraftWhy : byte
{
	/// <summary>
	/// None is the zero value, so a default-initialised field asks for nothing.
	/// </summary>
	None, Heal, Weapon, Ammo, Stock, Cover,
}

/// <summary>How smart a bot is.</summary>
public enum BotDifficulty : byte { Easy, Medium, Hard, Mixed }

/// <summary>What a bot's gun check found lacking.</summary>
public enum BotGunNeed : byte
{
	/// <summary>
	/// None is the zero value, so a default check reports no need.
	/// </summary>
	None,
	/// <summary>Holding a weapon worth replacing.</summary>
	Upgrade,
	/// <summary>Holding a gun and running dry.</summary>
	Ammo,
	/// <summary>Barehanded. Any weapon clears the gap.</summary>
	Gun,
}
