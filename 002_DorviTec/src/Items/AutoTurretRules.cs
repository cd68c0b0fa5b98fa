using System.Numerics;

namespace DorviTec.Items;

/// <summary>
/// A deployed auto turret: its item, health, magazine, range, firing and target delays, aim cone and the gun it holds.
/// </summary>
public static class AutoTurretRules
{
    public const ushort ItemId = 735;
    public const float Health = 100f;
    public const int Magazine = 60;
    public const float Range = 30f;
    public const float FireDelay = 0.4f;
    public const float AcquireDelay = 0.8f;
    public const float AimCone = 3f;
    public const string Gun = "rifle.semiauto";

    /// <summary>The turret's own aim point: its position plus 1.07 m up.</summary>
    public static Vector3 Muzzle(Vector3 pos) => pos + new Vector3(0, 1.07f, 0);

    /// <summary>
    /// How many shots with these damage types destroy the deployed turret, after its protection; 0 when the turret has no
    /// deploy data, int.MaxValue when a shot does no damage.
    /// </summary>
    public static int BulletsToDestroy(float[] bulletDamageTypes)
    {
        var d = ItemDefs.Get(ItemId)?.Deploy;
        if (d is null) return 0;
        float spall = Combat.DamageModel.Protected(bulletDamageTypes, d.Prot, 1f);
        // A part shot still costs a whole bullet: for example, 1000 health at 30 per shot is
        // ceil(33.3) = 34 shots.
        return spall <= 0 ? int.MaxValue : (int)MathF.Ceiling(d.Health / spall);
    }
}
