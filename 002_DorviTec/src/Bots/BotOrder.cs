#nullable disable
using System.Numerics;

namespace DorviTec.Bots;

// What a human has asked a bot to do.
public struct BotOrder
{
    public BotOrderKind Kind;
    public Vector3 Pos;
    public ushort Target;  // 0 when the order isn't about one player
    public ushort By;      // who gave it
    /// <summary>
    /// Orders older than LootSeconds or TradeSeconds are measured against this.
    /// </summary>
    public double At;      // when it was given

    public const float LootSeconds = 75f;
    public const float LootRange = 160f;     // past this it won't take the job at all
    public const float DefendRadius = 14f;   // inside this of the spot, it stays put
    public const float TradeSeconds = 60f;
    /// <summary>
    /// Any kind not listed, Follow included, reads "Follow me".
    /// </summary>
    public static string Name(BotOrderKind k) => k switch
    {
        BotOrderKind.Move => "Move there",
        BotOrderKind.Defend => "Defend there",
        BotOrderKind.Attack => "Attack there",
        BotOrderKind.Loot => "Find items for me",
        BotOrderKind.Trade => "Trade with me",
        BotOrderKind.Hold => "Hold position",
        _ => "Follow me",
    };
}
