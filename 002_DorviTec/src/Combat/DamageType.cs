using DorviTec.Items;

namespace DorviTec.Combat;

/// <summary>
/// Values follow declaration order, so inserting a kind shifts every later value.
/// </summary>
public enum DamageType : byte
{
    Bullet,
    Arrow,
    Melee,
    Explosion,
    Fall,
    Zone,
    Bleed,
    Trap,
    Drown,
    Suicide,
    Burn,
    Radiation,
    Starvation,         // hunger and thirst at zero (Metabolism.StarveDps)
}
