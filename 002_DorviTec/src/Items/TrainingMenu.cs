using DorviTec.Vehicles;

namespace DorviTec.Items;

/// <summary>
/// The pages of the spawn picker: equipment (weapons, ammunition, medical, clothing) and vehicles. A vehicle is not an item, so
/// it gets its own pseudo code: <see cref="VehicleCode"/> combined with the vehicle type.
/// </summary>
public static class TrainingMenu
{
    /// <summary>
    /// GroupOf and VehicleGroup return these exact strings, so a rename must be made in every
    /// place.
    /// </summary>
    public static readonly string[] Groups = ["Guns", "Melee and bows", "Attachments", "Explosives", "Ammunition",
        "Medical", "Clothing", "Vehicles"];

    /// <summary>What the vehicle page offers.</summary>
    public static readonly VehicleType[] VehicleTypes =
    [
        VehicleType.PedalBike, VehicleType.Motorbike, VehicleType.Sidecar, VehicleType.Snowmobile, VehicleType.Horse,
        VehicleType.Minicopter, VehicleType.ScrapHeli, VehicleType.Rowboat, VehicleType.RHIB, VehicleType.Kayak,
        VehicleType.Submarine, VehicleType.Workcart,
    ];

    public const string VehicleGroup = "Vehicles";
    public const ushort VehicleCode = 0xF000;                       // the high byte marks a vehicle, the low byte its type
    /// <summary>
    /// A type with value 3 becomes 0xF003. A value above 0xFF would change the high byte, and
    /// IsVehicleCode would then reject the code.
    /// </summary>
    public static ushort CodeOf(VehicleType t) => (ushort)(VehicleCode | (int)t);

    public static bool IsVehicleCode(ushort code, out VehicleType t)
    {
        t = (VehicleType)(code & 0xFF);
        // Both the tag and membership in VehicleTypes must hold, so a tagged code for a type not
        // on the vehicle page is refused. On false, t still holds the low byte.
        return (code & 0xFF00) == VehicleCode && System.Array.IndexOf(VehicleTypes, t) >= 0;
    }

    /// <summary>The category an item goes in, or null when the picker doesn't offer it at all.</summary>
    public static string? GroupOf(ItemDef d)
    {
        if (d == null || d.Id == 0 || d.Id == 700 || d.Id == 19
            || d.Short is "hammer" or "building.planner") return null;
        // This is checked before the weapon test, so an attachment that carries weapon data still
        // goes under Attachments.
        if (WeaponMods.IsMod(d) || d.Cat == ItemCat.Attachment) return "Attachments";
        // Tools and explosives without weapon data fall through to the category switch. Weapon
        // kinds other than gun, launcher and throwable count as melee and bows.
        if (d.Weapon != null && d.Cat is ItemCat.Weapon or ItemCat.Tool or ItemCat.Explosive)
            return d.Weapon.Kind switch
            {
                WeaponKind.Gun or WeaponKind.Launcher => "Guns",
                WeaponKind.Throwable => "Explosives",
                _ => "Melee and bows",
            };
        // Items in any other category are not offered.
        return d.Cat switch
        {
            ItemCat.Explosive => "Explosives",
            ItemCat.Ammo => "Ammunition",
            ItemCat.Medical => "Medical",
            ItemCat.Attire => "Clothing",
            _ => null,
        };
    }

    /// <summary>Whether the picker offers this item at all.</summary>
    public static bool Allowed(ItemDef d) => GroupOf(d) != null;

    /// <summary>How much one picker line gives: a full stack of ammo, medical items, explosives and throwables in fives; one of
    /// everything else.</summary>
    public static int StackOf(ItemDef d) => d.Cat == ItemCat.Ammo ? d.MaxStack
        : d.Cat is ItemCat.Medical or ItemCat.Explosive || (d.Weapon != null && d.Weapon.Kind == WeaponKind.Throwable) ? 5 : 1;
}
