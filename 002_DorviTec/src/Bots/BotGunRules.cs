#nullable disable

namespace DorviTec.Bots;

public static class BotGunRules
{
    public const float SeekRadius = 150f;
    public const float NormalRadius = 90f;
    public const float SeekPickSeconds = 2f;
    public const float NormalPickSeconds = 1.5f;
    public const float StandAndFightUnarmed = 12f;
    /// <summary>
    /// GoalSeconds never allows less than this. 40 m gives 40 / 4 + 15 = 25, which is raised to 30,
    /// and 100 m gives 40.
    /// </summary>
    public const float StandAndFightArmed = 30f;
    public const float BetterGunRange = 35f;

    // time allowed to reach a goal this far away, never below the armed stand-and-fight time
    public static float GoalSeconds(float distance)
        => System.MathF.Max(StandAndFightArmed, distance / 4f + 15f);

    /// <summary>
    /// A usable gun means no need. A dry gun means Ammo, whether or not there is a bow. With no dry
    /// gun, a bow means Upgrade and no bow means Gun.
    /// </summary>
    public static BotGunNeed Need(bool usableGun, bool usableBow, bool dryGun) =>
        usableGun ? BotGunNeed.None : (!dryGun && !usableBow) ? BotGunNeed.Gun : (!dryGun && usableBow) ? BotGunNeed.Upgrade : BotGunNeed.Ammo;

    // how much a container of this kind is worth for what the bot needs
    public static float ContainerScale(BotGunNeed need, DorviTec.Items.LootKind k) => need switch
    {
        BotGunNeed.Gun => k switch
        {
            DorviTec.Items.LootKind.Barrel => 2f,
            DorviTec.Items.LootKind.Crate or DorviTec.Items.LootKind.Ground => 3f,
            DorviTec.Items.LootKind.Military or DorviTec.Items.LootKind.Elite or DorviTec.Items.LootKind.Airdrop or DorviTec.Items.LootKind.Corpse => 3.5f,
            _ => 1f,
        },
        BotGunNeed.Ammo => k switch
        {
            DorviTec.Items.LootKind.Barrel => 2.5f,
            DorviTec.Items.LootKind.Crate or DorviTec.Items.LootKind.Ground => 2.5f,
            DorviTec.Items.LootKind.Military or DorviTec.Items.LootKind.Elite or DorviTec.Items.LootKind.Airdrop or DorviTec.Items.LootKind.Corpse => 3f,
            _ => 1f,
        },
        BotGunNeed.Upgrade => k is DorviTec.Items.LootKind.Barrel or DorviTec.Items.LootKind.Crate or DorviTec.Items.LootKind.Ground or
                       DorviTec.Items.LootKind.Storage or DorviTec.Items.LootKind.Corpse ? 1.3f : 1f,
        _ => 1f,
    };

    // whether the spot stays clear of the shrinking circle for the time the walk takes
    public static bool StormClears(float insideCircle, float walkDistance, float radiusPerSecond, float margin = 12f)
        => insideCircle > margin + System.MathF.Max(0f, radiusPerSecond) * walkDistance / 5.5f;
}
