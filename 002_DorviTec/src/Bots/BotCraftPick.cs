using DorviTec.Items;

namespace DorviTec.Bots;

/// <summary>
/// What a bot concluded when it wanted to craft: the item (<see cref="Def"/>), how many,
/// and why (<see cref="Why"/>).
/// </summary>
public readonly record struct BotCraftPick(ItemDef? Def, int Count, BotCraftWhy Why)
{
    /// <summary>
    /// No item or a count of zero or less means nothing to craft.
    /// </summary>
    public bool Any => Def != null && Count > 0;
}
