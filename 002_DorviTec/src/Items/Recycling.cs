// Recycling. An item with listed components yields those; otherwise it yields half of its
// recipe's ingredients per crafted unit, the fraction rounded up by chance.
using System;
using System.Collections.Generic;

namespace DorviTec.Items
{
    /// <summary>
    /// Recyclable and Yield use the same two sources in the same order: the fixed component table
    /// first, then the crafting recipe.
    /// </summary>
    public static class Recycling
    {
        /// <summary>
        /// The table is keyed by item short name. Output names are resolved to ids only at yield
        /// time, so a name with no item definition is skipped.
        /// </summary>
        static readonly Dictionary<string, (string Item, int Amount)[]> Components = new()
        {
            ["gears"] = [("scrap", 10), ("metal.fragments", 13)],
            ["metalspring"] = [("scrap", 10), ("metal.refined", 1)],
            ["metalpipe"] = [("scrap", 5), ("metal.refined", 1)],
            ["metalblade"] = [("scrap", 2), ("metal.fragments", 15)],
            ["rope"] = [("cloth", 15)],
            ["tarp"] = [("cloth", 50)],
            ["sewingkit"] = [("cloth", 10), ("rope", 2)],
            ["sheetmetal"] = [("scrap", 8), ("metal.fragments", 100), ("metal.refined", 1)],
            ["roadsigns"] = [("scrap", 5), ("metal.refined", 1)],
            ["semibody"] = [("scrap", 15), ("metal.fragments", 75), ("metal.refined", 2)],
            ["smgbody"] = [("scrap", 15), ("metal.refined", 2)],
            ["riflebody"] = [("scrap", 25), ("metal.refined", 2)],
            ["techparts"] = [("scrap", 20)],
            ["propanetank"] = [("scrap", 1), ("metal.fragments", 50)],
            ["cctv.camera"] = [("techparts", 2), ("metal.refined", 1)],
            ["targeting.computer"] = [("techparts", 3), ("metal.refined", 1), ("metal.fragments", 50)],
            ["weapon.mod.burstmodule"] = [("scrap", 20), ("metal.refined", 3)],
        };

        public static bool Recyclable(ItemDef d) => d != null && (Components.ContainsKey(d.Short) || Crafting.Recipe(d) != null);

        // the fraction is drawn once per recipe line
        public static List<(ushort Def, int Amount)> Yield(ItemDef d, Rng rng)
        {
            // A null definition gives an empty list.
            var r = new List<(ushort, int)>();
            if (d == null) return r;
            if (Components.TryGetValue(d.Short, out var comp))
            {
                foreach (var (name, amt) in comp)
                    if (ItemDefs.Get(name) is { } c) r.Add((c.Id, amt));
                return r;
            }
            if (Crafting.Recipe(d) is { } rc)
            {
                // A recipe amount below one is treated as one, so the division below never divides
                // by zero and never turns negative.
                int perCraft = Math.Max(1, rc.Amount);
                foreach (RIngredient ing in rc.Ingredients)
                {
                    if (ItemDefs.Get(ing.Item) is not { } c) continue;
                    // Worked example: 25 of an ingredient in a recipe that makes 1 gives ex =
                    // 12.5. The result is 12, plus 1 when the roll falls below 0.5. A recipe that
                    // makes 2 from 3 of an ingredient gives 0.75, so the result is 0 or 1.
                    float ex = ing.Amount * 0.5f / perCraft;
                    int a = (int)ex + (rng.Next() < ex - (int)ex ? 1 : 0);
                    // Lines that round down to zero are left out, so a recyclable item can still
                    // yield an empty list.
                    if (a > 0) r.Add((c.Id, a));
                }
            }
            return r;
        }
    }
}
