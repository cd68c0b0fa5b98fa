namespace DorviTec.Items;

/// <summary>
/// Crafting from Rust's recipes: which items can be crafted, which need a workbench, how long they take and whether the
/// ingredients are there.
/// </summary>
public static class Crafting
{
    /// <summary>The royale crafts in 30% of the recipe's time.</summary>
    public const float TimeScale = 0.3f;
    /// <summary>
    /// The floor applies after scaling: a 30 s recipe takes 9 s, while a 2 s recipe (0.6 s) or an
    /// item with no recipe takes 1 s.
    /// </summary>
    public const float MinTime = 1f;

    /// <summary>The craftable recipe of an item, or null when Rust has none.</summary>
    public static RCraft Recipe(ItemDef d)
        => d is { R.Craft: { Ingredients.Count: > 0 } c } && c.Ingredients.All(i => ItemDefs.Get(i.Item) is not null) ? c : null;

    /// <summary>The user-facing blueprints Rust lists.</summary>
    public static bool CanCraft(ItemDef d) => Recipe(d) is { UserCraftable: true };

    /// <summary>
    /// What only a workbench lets a player craft: guns and launchers, explosives, rockets and grenade launcher rounds, and
    /// attachments whose recipe asks for workbench level 2 or more.
    /// </summary>
    public static bool NeedsWorkbench(ItemDef d)
        => d.Weapon?.Kind is WeaponKind.Gun or WeaponKind.Launcher
        || d.Cat == ItemCat.Explosive || d.Explosive is not null
        || (d.Cat == ItemCat.Ammo && (d.Short.Contains("rocket") || d.Short.Contains("grenadelauncher")))
        || (d.Cat == ItemCat.Attachment && (Recipe(d)?.Workbench ?? 0) >= 2);

    /// <summary>Seconds until the crafted item lands.</summary>
    public static float Time(ItemDef d) => MathF.Max(MinTime, (Recipe(d)?.Time ?? 0) * TimeScale);

    /// <summary>Everything the crafting sheet shows, by item type and name.</summary>
    public static IEnumerable<ItemDef> Craftable()
        => ItemDefs.All.Where(CanCraft).OrderBy(d => d.Cat).ThenBy(d => d.Name);

    /// <summary>The ingredients are there for <paramref name="count"/> items of this recipe.</summary>
    public static bool HasIngredients(PlayerInventory inv, ItemDef d, int count = 1)
    {
        // Every ingredient resolves here, because Recipe returns null otherwise.
        var r = Recipe(d);
        if (r is null) return false;
        foreach (var i in r.Ingredients)
            if (inv.Count(ItemDefs.Get(i.Item).Id) < i.Amount * count) return false;
        return true;
    }
}
