/*
 * Decides whether pieces of wear can be worn together by looking up each item's short name in a
 * fixed table of two integer masks, Top and Bottom. CanExistWith is the core test: two items clash
 * when their Top masks share a bit or their Bottom masks share a bit. Fits and Conflict run that
 * test against every occupied wear slot except the target slot. Fits answers yes or no over a
 * plain array, while Conflict returns the first clashing item from a container. Items missing from
 * the table never clash.
 */
using System.Collections.Generic;

namespace DorviTec.Items;

/// <summary>
/// Which body areas each item of wear covers: you can't wear two items that share an area. Each item has two bit masks
/// (top and bottom); two items conflict when either pair of masks overlaps.
/// </summary>
public static class WearOccupation
{
    // short name -> (top, bottom)
    private static readonly Dictionary<string, (int Top, int Bottom)> _rust = new()
    {
        ["alien.costume"] = (524280, 524280),
        ["attire.banditguard"] = (2040, 2040),
        ["attire.bunny.onesie"] = (129528, -394760),
        ["attire.bunnyears"] = (5, 5),
        ["attire.egg.suit"] = (2097151, -1),
        ["attire.hide.boots"] = (393216, 393216),
        ["attire.hide.helterneck"] = (0, 120),
        ["attire.hide.pants"] = (0, 129024),
        ["attire.hide.poncho"] = (120, 0),
        ["attire.hide.skirt"] = (0, 30 << 10),
        ["attire.hide.vest"] = (0, 120),
        ["attire.nesthat"] = (5, 0),
        ["attire.ninja.suit"] = (2097151, -1),
        ["attire.reindeer.headband"] = (0b_101, 0),
        ["attire.snowman.helmet"] = (0b_111, 0),
        ["ballistic.helmet"] = (1048583, 0),
        ["ballistic.legarmor"] = (129024, 0),
        ["ballistic.vest"] = (120, 0),
        ["barrelcostume"] = (511, 0b_011111111111),
        ["bdu.pants"] = (0, 129024),
        ["bdu.shirt"] = (0, 504),
        ["bone.armor.suit"] = (524280, 524280),
        ["boots.frog"] = (393216, 393216),
        ["bucket.helmet"] = (0b_101, 0),
        ["bunny.suit"] = (129024, 0),
        ["burlap.gloves"] = (0, 24 << 6),
        ["burlap.gloves.new"] = (0, 24 << 6),
        ["burlap.headwrap"] = (1048583, 0),
        ["burlap.shirt"] = (0, 504),
        ["burlap.shoes"] = (393216, 393216),
        ["burlap.trousers"] = (0, 129024),
        ["chicken.costume"] = (129024, 0),
        ["clatter.helmet"] = (1048581, 5),
        ["clothing.mannequin"] = (0, 0),
        ["cocoknight.armor.gloves"] = (0, 24 << 6),
        ["cocoknight.armor.helmet"] = (0b_000000000000000001, 0b_000000000000000001),
        ["cocoknight.armor.pants"] = (129024, 0),
        ["cocoknight.armor.torso"] = (504, 0),
        ["coffeecan.helmet"] = (1048583, 0),
        ["cratecostume"] = (511, 0b_011111111111),
        ["deer.skull.mask"] = (1048583, 0b_000000000000000111),
        ["diving.fins"] = (393216, 393216),
        ["diving.mask"] = (1048578, 0),
        ["diving.tank"] = (2097168, 0),
        ["diving.tank.double"] = (2097168, 0),
        ["diving.wetsuit"] = (0, -394760),
        ["draculacape"] = (0b_1111000, 0),
        ["draculamask"] = (0b_111, 0),
        ["frankensteinmask"] = (0b_111, 0),
        ["frankensteins.monster.01.head"] = (0, 0),
        ["frankensteins.monster.01.legs"] = (0, 0),
        ["frankensteins.monster.01.torso"] = (0, 0),
        ["frankensteins.monster.02.head"] = (0, 0),
        ["frankensteins.monster.02.legs"] = (0, 0),
        ["frankensteins.monster.02.torso"] = (0, 0),
        ["frankensteins.monster.03.head"] = (0, 0),
        ["frankensteins.monster.03.legs"] = (0, 0),
        ["frankensteins.monster.03.torso"] = (0, 0),
        ["ghostsheet"] = (6655, 511),
        ["gingerbreadsuit"] = (-1, -1),
        ["gloweyes"] = (0, 0),
        ["halloween.mummysuit"] = (0, -1),
        ["halloween.surgeonsuit"] = (2097151, -1),
        ["hat.beenie"] = (0b_000000000000000101, 0),
        ["hat.boonie"] = (0b_000000000000000001, 0b_000000000000000001),
        ["hat.bunnyhat"] = (0b_000000000000000101, 0),
        ["hat.candle"] = (0b_000000000000000101, 0),
        ["hat.candle.birthday"] = (0b_000000000000000101, 0),
        ["hat.cap"] = (0b_000000000000000101, 0b_000000000000000101),
        ["hat.dragonmask"] = (1048581, 0),
        ["hat.gas.mask"] = (0b_000000000000000101, 0),
        ["hat.horsemask"] = (1048581, 0),
        ["hat.miner"] = (0b_000000000000000101, 0),
        ["hat.oxmask"] = (0b_000000000000000101, 0),
        ["hat.rabbitmask"] = (1048581, 0),
        ["hat.ratmask"] = (1048581, 0),
        ["hat.snakemask"] = (1048581, 0),
        ["hat.tigermask"] = (0b_000000000000000101, 0),
        ["hat.wellipets"] = (0b_000000000000000101, 0),
        ["hat.wolf"] = (0b_000000000000000101, 0),
        ["hazmat.krieg"] = (2097151, -1),
        ["hazmat.plague"] = (2097151, -1),
        ["hazmatsuit"] = (2097151, -1),
        ["hazmatsuit_scientist"] = (-1, -1),
        ["hazmatsuit_scientist_arctic"] = (-1, -1),
        ["hazmatsuit_scientist_naval"] = (-1, -1),
        ["hazmatsuit_scientist_nvgm"] = (-1, -1),
        ["hazmatsuit_scientist_peacekeeper"] = (-1, -1),
        ["hazmatsuit.arcticsuit"] = (2097151, -1),
        ["hazmatsuit.diver"] = (2097151, -1),
        ["hazmatsuit.frontier"] = (2097151, -1),
        ["hazmatsuit.kick"] = (2097151, -1),
        ["hazmatsuit.lumberjack"] = (2097151, -1),
        ["hazmatsuit.nomadsuit"] = (2097151, -1),
        ["hazmatsuit.pilot"] = (2097151, -1),
        ["hazmatsuit.spacesuit"] = (2097151, -1),
        ["hazmatsuittwitch"] = (2097151, -1),
        ["heavy.plate.helmet"] = (1048583, 0),
        ["heavy.plate.jacket"] = (2040, 2040),
        ["heavy.plate.pants"] = (129024, 129024),
        ["hoodie"] = (0, 504),
        ["horse.costume"] = (129024, 0),
        ["improvised.shield"] = (2097152, 0),
        ["jacket"] = (120, 0),
        ["jacket.snow"] = (504, 504),
        ["jumpsuit.suit"] = (0, 129528),
        ["jumpsuit.suit.blue"] = (0, 129528),
        ["jumpsuit.waterwellnpc"] = (0b_000010, 129528),
        ["knightsarmour.helmet"] = (1048583, 0),
        ["knightsarmour.skirt"] = (129024, 0),
        ["knighttorso.armour"] = (120, 0),
        ["kriegbackpack"] = (2097152, 0),
        ["largebackpack"] = (2097152, 0),
        ["lumberjack hoodie"] = (0, 504),
        ["mask.balaclava"] = (1048583, 0b_000000000000000111),
        ["mask.bandana"] = (0b_10, 0b_000000000000000010),
        ["metal.facemask"] = (0b_000000000000000111, 0),
        ["metal.facemask.hockey"] = (0b_000000000000000111, 0),
        ["metal.facemask.icemask"] = (0b_000000000000000111, 0),
        ["metal.plate.torso"] = (120, 0),
        ["metal.plate.torso.icevest"] = (120, 0),
        ["metal.shield"] = (2097152, 0),
        ["minigunammopack"] = (2097152, 0),
        ["movembermoustache"] = (524290, 0),
        ["movembermoustachecard"] = (0b_000000000000000010, 0b_000000000000000010),
        ["mummymask"] = (0b_000000000000000111, 0),
        ["nightvisiongoggles"] = (0b_000000000000000101, 0),
        ["oubreak_scientist"] = (-1, -1),
        ["paintballoveralls.suit"] = (129535, 3799551),
        ["pants"] = (0, 129024),
        ["pants.shorts"] = (0, 1 << 11),
        ["parachute"] = (2097152, 0),
        ["partyhat"] = (0b_000000000000000101, 0),
        ["prisonerhood"] = (1048583, 0),
        ["pumpkin"] = (0b_000000000000000111, 0),
        ["reinforced.wooden.shield"] = (2097152, 0),
        ["riot.helmet"] = (1048581, 0),
        ["roadsign.gloves"] = (0, 24 << 6),
        ["roadsign.jacket"] = (120, 0),
        ["roadsign.kilt"] = (129024, 0),
        ["santabeard"] = (524290, 0),
        ["santahat"] = (0b_000000000000000101, 0b_000000000000000101),
        ["scarecrow.suit"] = (0, -1),
        ["scarecrowhead"] = (0b_111, 0),
        ["scientistsuit_heavy"] = (2097151, -1),
        ["shirt.collared"] = (0, 504),
        ["shirt.tanktop"] = (0, 12 << 1),
        ["shoes.boots"] = (393216, 393216),
        ["silly.horse.mask"] = (0b_000000000000000111, 0b_000000000000000111),
        ["smallbackpack"] = (2097152, 0),
        ["sunglasses"] = ((1 << 20), 0),
        ["sunglasses02black"] = ((1 << 20), 0),
        ["sunglasses02camo"] = ((1 << 20), 0),
        ["sunglasses02red"] = ((1 << 20), 0),
        ["sunglasses03black"] = ((1 << 20), 0),
        ["sunglasses03chrome"] = ((1 << 20), 0),
        ["sunglasses03gold"] = ((1 << 20), 0),
        ["tactical.gloves"] = (0, 24 << 6),
        ["tshirt"] = (0, 504),
        ["tshirt.long"] = (0, 504),
        ["twitch.headset"] = (0b_000000000000000111, 0b_000000000000000111),
        ["twitchrivalsflag"] = ((1 << 21), 0),
        ["twitchsunglasses"] = ((1 << 20), 0),
        ["wood.armor.helmet"] = (0b_000000000000000101, 0),
        ["wood.armor.jacket"] = (120, 0),
        ["wood.armor.pants"] = (129024, 0),
        ["woodarmor.gloves"] = (0, 24 << 6),
        ["wooden.shield"] = (2097152, 0),
    };

    /// <summary>
    /// Lookup is by the definition's Short name, using the dictionary's default string comparer; a
    /// null definition or a name not in the table gives null rather than (0, 0). Entries of -1 have
    /// every bit set, so they overlap any nonzero mask on that side, while (0, 0) entries such as
    /// clothing.mannequin are in the table yet never clash.
    /// </summary>
    public static (int Top, int Bottom)? Of(ItemDef? d) => d != null && _rust.TryGetValue(d.Short, out var o) ? o : null;

    /// <summary>Whether the two pieces can be worn together (they share no body area). Items with no occupation are
    /// compatible with everything.</summary>
    public static bool CanExistWith(ItemDef? a, ItemDef? b)
    {
        // Missing definitions never block, and the very same definition object compared with
        // itself counts as compatible, so this check alone never refuses a second piece of one
        // item.
        if (a == null || b == null || ReferenceEquals(a, b)) return true;
        // When either side has no table entry there is nothing to compare, so the pair is allowed.
        if (Of(a) is not { } oa || Of(b) is not { } ob) return true;
        // Worked example: jacket (120, 0) against ballistic.vest (120, 0) gives 120 & 120 = 120 on
        // Top, so it is refused. Jacket against hoodie (0, 504) gives 120 & 0 = 0 and 0 & 504 = 0,
        // so both can be worn. Hat.cap (5, 5) against mask.bandana (2, 2) gives 5 & 2 = 0 on both
        // sides, so it is allowed. A -1 Bottom, as on hazmatsuit, clashes with every item whose
        // Bottom is nonzero.
        return (oa.Top & ob.Top) == 0 && (oa.Bottom & ob.Bottom) == 0;
    }

    /// <summary>Whether <c>def</c> can occupy <c>slot</c> next to everything already worn.</summary>
    public static bool Fits(Item?[]? wear, ItemDef? def, int slot)
    {
        // With no wear array or no item there is nothing to test, so the answer is yes.
        if (wear == null || def == null) return true;
        // Index slot is skipped because that is where def would go, so whatever sits there now is
        // treated as being replaced; empty entries are skipped too, and the first clash returns
        // false.
        for (int i = 0; i < wear.Length; i++)
            if (i != slot && wear[i] is { } held && !CanExistWith(def, held.Def)) return false;
        // Reached only when no other worn piece clashes.
        return true;
    }

    /// <summary>The first item <c>def</c> would conflict with if worn in <c>except</c>, or null when it's fine.</summary>
    public static Item? Conflict(ItemContainer? wear, ItemDef? def, int except, Item? ignoring = null)
    {
        // A null container or definition means no conflict.
        if (wear == null || def == null) return null;
        // Like Fits, but this works over an ItemContainer's Size and indexer. It also skips one
        // particular Item by reference, passed as ignoring, so a piece being moved from another
        // wear slot does not clash with itself. Slots are scanned in index order, so with several
        // clashes the lowest-indexed one is returned.
        for (int i = 0; i < wear.Size; i++)
            if (i != except && wear[i] is { } held && !ReferenceEquals(held, ignoring) && !CanExistWith(def, held.Def)) return held;
        // Null here means def can go into slot except without clashing.
        return null;
    }
}
