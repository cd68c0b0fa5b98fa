using System.Numerics;
using DorviTec.Map;
using DorviTec.Vehicles;

namespace DorviTec.Items;

public static class Shops
{
    /// Offers a vending machine carries. The count MapWorldCache.Save stores,
    /// so the client lists the same ones.
    public const int ProfileOffers = 7;

    /// Matches MapArrange's yaw-0 machine-front ray and the MapDetail spot.
    public const float Reach = 4f;

    /// Item offers, plus aircraft and boats.
    public static Offer[] OffersOf(GameMap map, ShopKind kind, Vector3 shopPos)
    {
        if (kind == ShopKind.MapProfile)
        {
            if (map?.Extras == null)
                return Array.Empty<Offer>();
            MapPrefab m = null;
            // Compared against squared distance, so this is a 1.5 m radius (1.5 × 1.5 = 2.25). A
            // prefab exactly at that distance does not match.
            float nearest = 2.25f;
            foreach (MapPrefab p in map.Prefabs)
            {
                // An empty tag means the prefab is not a vending profile, so it cannot be the
                // match.
                if (MapExtras.ProfileTag(p.Category).Length == 0)
                    continue;
                float d2 = Vector3.DistanceSquared(p.Pos, shopPos);
                if (d2 < nearest) { nearest = d2; m = p; }
            }
            // There are no offers when no tagged prefab is within range or its tag has no vending
            // profile.
            if (m == null
                || !map.Extras.Vending.TryGetValue(MapExtras.ProfileTag(m.Category), out ExtVendProfile p2))
                return Array.Empty<Offer>();

            // Unknown items and blueprint entries are dropped before drawing. A change to ItemDefs
            // therefore shifts which offers a given seed picks.
            var pool = p2.Items
                .Where(i => ItemDefs.Get(i.Sell) != null && ItemDefs.Get(i.Currency) != null
                    && !i.SellBp && !i.CurrencyBp)
                .ToList();
            // The seed comes from the profile name and the position rounded to tenths, so the same
            // machine draws the same offers on every call and on every host. For example, X 123.46
            // and Z 7.04 give "name:1235:70".
            var rng = new Rng(Rng.Hash($"{p2.Name}:{MathF.Round(m.Pos.X * 10)}:{MathF.Round(m.Pos.Z * 10)}"));
            var picked = new List<Offer>();
            // Draws without replacement. The loop stops at ProfileOffers, or earlier if the pool
            // runs out, so a profile with 4 usable items yields only 4 offers.
            while (picked.Count < ProfileOffers && pool.Count > 0)
            {
                int i = rng.Range(0, pool.Count);
                var o = pool[i];
                pool.RemoveAt(i);
                // The price is the profile's CurrencyAmount in the profile's own currency, not
                // scrap.
                picked.Add(new Offer(o.Sell, o.SellAmount, o.CurrencyAmount, Currency: o.Currency));
            }
            return picked.ToArray();
        }

        return Offers(kind);
    }

    /// Price as the server takes it - live settings for the whole fleet, so
    /// the client's chip matches the deal. The founding fallbacks keep a host
    /// predating the rows on their old prices.
    public static int PriceOf(Offer o, int minicopter, int rowboat, int rhib,
        int scrapHeli = int.MinValue)
        => o.Vehicle switch
        {
            VehicleType.Minicopter => Math.Max(0, minicopter),
            VehicleType.ScrapHeli => scrapHeli == int.MinValue ? o.Price : Math.Max(0, scrapHeli),
            VehicleType.Rowboat => Math.Max(0, rowboat),
            VehicleType.RHIB => Math.Max(0, rhib),
            _ => o.Price,
        };

    /// <summary>
    /// Passes all four live prices. A ScrapHeliPrice of int.MinValue falls back to the table price.
    /// </summary>
    public static int PriceOf(Offer o, Net.MatchInfo m)
        => PriceOf(o, m.MinicopterPrice, m.RowboatPrice, m.RhibPrice, m.ScrapHeliPrice);

    /// What a bought ride carries in fuel - the same fill a looted one gets,
    /// over each kind's burn, on both ends so the ammo alert waits with it.
    public static int BoughtFuel(VehicleDef d)
        => d == null || d.FuelSeconds <= 0f ? 0 : d.Class == VehicleClass.Air ? 50 : 30;

    /// <summary>
    /// Seconds of fuel are units times each unit's FuelSeconds. An air vehicle with FuelSeconds 2
    /// gets 50 × 2 = 100. A null def gives 0.
    /// </summary>
    public static float BoughtFuelSeconds(VehicleDef d) => BoughtFuel(d) * (d?.FuelSeconds ?? 0f);

    /// The map-baked vending machines, nearest first (MapArrange's yaw-0
    /// front ray from 4m works out to within 2.25m of the prefab).
    public static IEnumerable<MapPrefab> ProfileMachines(GameMap map)
    {
        // There are no machines when the map has no extras or no vending profiles.
        if (map?.Extras == null || map.Extras.Vending.Count == 0)
            yield break;
        foreach (MapPrefab p in map.Prefabs)
        {
            string tag = MapExtras.ProfileTag(p.Category);
            // A machine needs a known profile tag and a path containing "vending", in any case. A
            // null path counts as empty.
            if (tag != null && tag.Length > 0 && map.Extras.Vending.ContainsKey(tag)
                && (p.Path ?? "").Contains("vending", StringComparison.OrdinalIgnoreCase))
                yield return p;
        }
    }

    /// What one vendor stocks - the same lists each round, so the client
    /// reads its copy of the table rather than being sent another.
    public sealed record Offer(string Item, int Amount, int Price, VehicleType? Vehicle = null,
        string Currency = "scrap");

    /// Offers valid on whatever host this build ships to; a static snapshot,
    /// since the definitions are immutable once Load() has run.
    private static readonly Dictionary<ShopKind, Offer[]> _valid = new();

    public static Offer[] Offers(ShopKind k)
    {
        lock (_valid)
        {
            // The list is built once per kind and never rebuilt. It must first be asked for after
            // item definitions are loaded, or the filtered result stays as it was then.
            if (_valid.TryGetValue(k, out Offer[] cached)) return cached;
            // Filtered lazily: Load() is the only writer, and it may run after
            // a static constructor - an eager build here would read empty.
            var ok = All.TryGetValue(k, out Offer[] list)
                ? list.Where(o => o.Vehicle != null || ItemDefs.Get(o.Item) != null).ToArray()
                : Array.Empty<Offer>();
            // Every caller gets this same array, so changing it changes the cache.
            return _valid[k] = ok;
        }
    }

    /// <summary>
    /// Each entry is item, amount and price, paid in scrap. PriceOf always replaces the minicopter,
    /// rowboat and RHIB prices with match settings. The scrap heli price applies only when no
    /// setting is passed. MapProfile has no entry, so Offers returns it empty.
    /// </summary>
    private static readonly Dictionary<ShopKind, Offer[]> All = new()
    {
        [ShopKind.Shopkeeper] = new[]
        {
            new Offer("bandage",         2, 5),  new Offer("syringe.medical", 1, 15),
            new Offer("largemedkit",     1, 40), new Offer("ammo.pistol",    30, 15),
            new Offer("ammo.rifle",     30, 25), new Offer("ammo.shotgun",  12, 15),
            new Offer("arrow.wooden",   12, 8),  new Offer("can.beans",      1, 10),
            new Offer("smallwaterbottle", 1, 5), new Offer("chocolate",      1,  5),
        },
        [ShopKind.Weapons] = new[]
        {
            new Offer("pistol.revolver",   1, 50),  new Offer("pistol.semiauto",1, 90),
            new Offer("shotgun.waterpipe", 1, 40),  new Offer("shotgun.pump",   1, 150),
            new Offer("crossbow",          1, 50),  new Offer("smg.thompson",   1, 180),
            new Offer("rifle.semiauto",    1, 200), new Offer("pistol.nailgun", 1, 30),
            new Offer("ammo.nailgun.nails", 32, 8), new Offer("ammo.pistol",    30, 15),
            new Offer("ammo.rifle",       30, 25),  new Offer("ammo.shotgun",   12, 15),
            new Offer("arrow.wooden",     12, 8),   new Offer("weapon.mod.simplesight", 1, 25),
            new Offer("weapon.mod.holosight", 1, 125), new Offer("weapon.mod.flashlight", 1, 20),
            new Offer("weapon.mod.muzzlebrake", 1, 100), new Offer("weapon.mod.silencer", 1, 175),
        },
        [ShopKind.Attire] = new[]
        {
            new Offer("hoodie", 1, 15),         new Offer("pants", 1, 15),
            new Offer("shoes.boots", 1, 15),    new Offer("hat.beenie", 1, 5),
            new Offer("coffeecan.helmet", 1, 40), new Offer("roadsign.jacket", 1, 60),
            new Offer("roadsign.kilt", 1, 50),  new Offer("wood.armor.jacket", 1, 25),
            new Offer("wood.armor.pants", 1, 25), new Offer("burlap.gloves", 1, 5),
            new Offer("wood.armor.helmet", 1, 25), new Offer("jacket.snow", 1, 30),
            new Offer("roadsign.gloves", 1, 30),  new Offer("tactical.gloves", 1, 60),
        },
        [ShopKind.Building] = new[]
        {
            new Offer("wood", 500, 20), new Offer("stones", 500, 25),
            new Offer("metal.fragments", 250, 40), new Offer("door.hinged.wood", 1, 15),
            new Offer("door.hinged.metal", 1, 40), new Offer("lock.code", 1, 25),
            new Offer("wall.external.high", 1, 60), new Offer("wall.external.high.stone", 1, 120),
            new Offer("locker", 1, 60), new Offer("sleepingbag", 1, 10),
        },
        [ShopKind.Components] = new[]
        {
            new Offer("metalspring", 1, 30), new Offer("metalpipe", 1, 25),
            new Offer("gears", 1, 25), new Offer("riflebody", 1, 60),
            new Offer("semibody", 1, 40), new Offer("smgbody", 1, 45),
            new Offer("rope", 1, 10), new Offer("tarp", 1, 10),
            new Offer("sewingkit", 1, 10), new Offer("techparts", 1, 30),
            new Offer("sheetmetal", 1, 15),
        },
        [ShopKind.Resources] = new[]
        {
            new Offer("metal.refined", 20, 40),  new Offer("gunpowder", 50, 30),
            new Offer("sulfur", 200, 30),        new Offer("charcoal", 200, 10),
            new Offer("cloth", 50, 10),          new Offer("lowgradefuel", 50, 20),
            new Offer("leather", 50, 15),
        },
        [ShopKind.Tools] = new[]
        {
            new Offer("hatchet", 1, 15), new Offer("pickaxe", 1, 15),
            new Offer("hammer", 1, 5), new Offer("building.planner", 1, 5),
            new Offer("grenade.beancan", 1, 40), new Offer("explosive.satchel", 1, 75),
            new Offer("jackhammer", 1, 150), new Offer("torch", 1, 5),
            new Offer("flashlight.held", 1, 15), new Offer("autoturret", 1, 400),
        },
        [ShopKind.Farming] = new[]
        {
            new Offer("can.beans", 1, 10), new Offer("can.tuna", 1, 8),
            new Offer("apple", 2, 5), new Offer("granolabar", 1, 6),
            new Offer("smallwaterbottle", 1, 5), new Offer("corn", 2, 6),
            new Offer("pumpkin", 1, 6),
        },
        [ShopKind.Airwolf] = new[]
        {
            new Offer("minicopter", 1, 750, VehicleType.Minicopter),
            new Offer("scraptransport", 1, 1250, VehicleType.ScrapHeli),
            new Offer("lowgradefuel", 50, 20),
        },
        [ShopKind.Boats] = new[]
        {
            new Offer("rowboat", 1, 125, VehicleType.Rowboat),
            new Offer("rhib", 1, 300, VehicleType.RHIB),
            new Offer("lowgradefuel", 50, 20),
        },
    };

    /// <summary>
    /// Farming and any kind not listed fall through to "Food".
    /// </summary>
    public static string Name(ShopKind k) => k switch
    {
        ShopKind.Shopkeeper => "Shopkeeper",
        ShopKind.Weapons => "Weapons",
        ShopKind.Attire => "Attire",
        ShopKind.Building => "Building supplies",
        ShopKind.Components => "Components",
        ShopKind.Resources => "Resources",
        ShopKind.Tools => "Tools",
        ShopKind.Airwolf => "Air Wolf",
        ShopKind.Boats => "Boat Vendor",
        ShopKind.MapProfile => "Vending machine",
        _ => "Food",
    };

    /// The non-NPC vendor entities: stock depends on which pad it sits on,
    /// not on its prefab.
    public static ShopKind? PadKindOf(string entity)
        => entity.Equals("AirWolfSpawner", StringComparison.OrdinalIgnoreCase) ? ShopKind.Airwolf
         : entity.Equals("BoatSpawner", StringComparison.OrdinalIgnoreCase) ? ShopKind.Boats
         : null;

    /// Map an entity name to a shopkeeper kind, or null if it isn't one.
    public static ShopKind? KindOf(string entity)
    {
        // Checked before the generic "shopkeeper" match below, which would otherwise claim this
        // name as Shopkeeper.
        if (entity.Equals("boat_shopkeeper", StringComparison.OrdinalIgnoreCase))
            return ShopKind.Boats;
        if (entity.Equals("bandit_conversationalist", StringComparison.OrdinalIgnoreCase))
            return ShopKind.Airwolf;
        if (entity.Contains("shopkeeper", StringComparison.OrdinalIgnoreCase))
            return ShopKind.Shopkeeper;
        if (!entity.StartsWith("NPCVendingMachine_", StringComparison.OrdinalIgnoreCase))
            return null;
        // 18 is the length of "NPCVendingMachine_". An unknown suffix maps to no kind.
        return entity[18..].ToLowerInvariant() switch
        {
            "weapons"   => ShopKind.Weapons,
            "attire"    => ShopKind.Attire,
            "building"  => ShopKind.Building,
            "components" => ShopKind.Components,
            "resources" => ShopKind.Resources,
            "tools"     => ShopKind.Tools,
            "farming"   => ShopKind.Farming,
            _ => null,
        };
    }
}
