using System;

namespace DorviTec.Items;

/// <summary>Holster lockout: which items it covers and how its state is packed into one byte.</summary>
public static class SafeHolster
{
    public const float RearmSeconds = 6f;

    /// <summary>Weapons and explosives, except the hammer and the building plan.</summary>
    public static bool Applies(ItemDef d) =>
        d != null && d.Id != ItemDefs.Hammer && d.Id != ItemDefs.BuildingPlan
        && (d.Weapon != null || d.Explosive != null);

    // Byte 255 means in zone indefinitely; 0 means clear. Otherwise the remaining time
    // in tenths of a second.

    public static byte Pack(bool inZone, double left)
        => inZone ? (byte)255 : left <= 0 ? (byte)0 : (byte)Math.Clamp((int)Math.Ceiling(left * 10), 1, 254);

    /// <summary>
    /// Packing rounds up, so positive time never reads as clear. Example: 3.21 s packs to 33 and
    /// unpacks to 3.3 s. More than 25.4 s is stored as 254. 255 gives infinity.
    /// </summary>
    public static float Unpack(byte b) => b == 255 ? float.PositiveInfinity : b / 10f;
}
