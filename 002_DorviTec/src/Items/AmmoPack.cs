namespace DorviTec.Items;


/// <summary>The minigun ammo pack: a worn item that holds rifle rounds only and, while worn, feeds a
/// spin-up rifle gun from its own container.</summary>
public static class AmmoPack
{
    public const ushort Id = 712;
    public const string Short = "minigunammopack";
    public const int Slots = 12;
    public const string Prefab = "assets/prefabs/clothes/minigunammopack/minigunammopack.item.prefab";

    /// <summary>Feeds spin-up guns that take rifle ammo.</summary>
    public static bool Feeds(Item gun)
    {
        var w = gun?.Def?.Weapon;
        return w is { Kind: WeaponKind.Gun, SpinUpTime: > 0, Ammo: AmmoKind.Rifle };
    }
    /// <summary>What the pack holds: rifle rounds and nothing else.</summary>
    public static bool Holds(ItemDef d) => d is { Cat: ItemCat.Ammo, AmmoType: AmmoKind.Rifle };
    /// <summary>The pack is worn in the back slot.</summary>
    public static bool Worn(Item[] wear) => wear is { Length: > 8 } && wear[8]?.DefId == Id;
    static int Count(Item[] pack, ushort def)
    {
        int n = 0;
        // A def of 0 means no kind, so it counts nothing.
        if (pack is null || def == 0) return 0;
        foreach (var i in pack) if (i is not null && i.DefId == def) n += i.Amount;
        return n;
    }
    /// <summary>The rounds the pack can actually feed this gun: the loaded kind if any remain, else, with an
    /// empty magazine, the first kind it holds that the gun will take.</summary>
    public static ushort FeedType(Item[] wear, Item[] pack, Item gun)
    {
        if (!Feeds(gun) || !Worn(wear) || pack is null) return 0;
        ushort loaded = AmmoTypes.Loaded(gun);
        // The loaded kind keeps priority while the pack still holds any of it.
        if (Count(pack, loaded) > 0) return loaded;
        // The gun still has rounds of a kind the pack lacks, so nothing is fed and the kind is
        // never switched while rounds are loaded.
        if (gun.Ammo > 0) return 0;
        foreach (var i in pack)
            if (i is not null && i.Amount > 0 && AmmoTypes.Fits(gun.Def, i.Def)) return i.DefId;
        return 0;
    }
    public static int Rounds(Item[] wear, Item[] pack, Item gun)
    {
        ushort t = FeedType(wear, pack, gun);
        return t == 0 ? 0 : Count(pack, t);
    }
    /// <summary>Take one round from the worn pack for the gun, switching the gun's ammo kind if needed.</summary>
    public static bool TakeRound(PlayerInventory inv, Item gun)
    {
        var pack = inv.Pack;
        ushort t = FeedType(inv.Wear.Slots, pack.Slots, gun);
        if (t == 0) return false;
        // The gun's ammo kind switches before the round is taken.
        if (t != AmmoTypes.Loaded(gun)) gun.AmmoDef = AmmoTypes.Field(gun.Def, t);
        return pack.Take(t, 1) == 1;
    }
    /// <summary>The pack's holding rule for a move in either direction. Null = the move is fine.
    /// backDef: the worn back item; moving/target: the item being placed or swapped out.</summary>
    public static string Rule(ushort backDef, ContainerId sc, Item moving, ContainerId dc, Item target)
    {
        // The rule applies only while the pack is the worn back item.
        if (backDef != Id) return null;
        if (dc == ContainerId.Pack && moving is not null && !Holds(moving.Def)) return "The minigun ammo pack only holds 5.56 rifle ammo.";
        // On a swap out of the pack, the item coming in must also be rifle ammo.
        if (sc == ContainerId.Pack && target is not null && !Holds(target.Def)) return "The minigun ammo pack only holds 5.56 rifle ammo.";
        return null;
    }
}
