/*
 * Holds constants for a magnet crane, the wrecks it lifts and a shredder. Helpers place a wreck's
 * box collider and find the magnet's position from the crane's pose. Magnet height travels as a
 * single byte through PackHeight and UnpackHeight over MagnetMin–MagnetMax.
 */
using System;
using System.Numerics;
using DorviTec.Map;
using DorviTec.Net;
using DorviTec.Physics;

namespace DorviTec.Vehicles;

public static class JunkData
{
    public const string CranePrefab = "assets/content/vehicles/crane_magnet/magnetcrane.entity.prefab";
    public const string WreckPrefab = "assets/content/vehicles/crane_magnet/shreddable_pickuptruck.prefab";
    public const string ShredderPrefab = "assets/content/structures/carshredder/carshredder.entity.prefab";

    public const float Reach = 6.59f;
    public const float MagnetY = 1.75f;

    /// <summary>
    /// Maps 1.2–12.5 onto 0–255 in steps of about 0.044, clamping heights outside that range.
    /// Example: UnpackHeight(128) = 1.2 + 128/255·11.3 ≈ 6.87.
    /// </summary>
    public static byte PackHeight(float h)
        => (byte)Math.Clamp((int)MathF.Round((h - MagnetMin) / (MagnetMax - MagnetMin) * 255f), 0, 255);
    public static float UnpackHeight(byte b) => MagnetMin + b / 255f * (MagnetMax - MagnetMin);
    public const float MagnetMin = 1.2f;
    public const float MagnetMax = 12.5f;  // MinHeight + range/255 · (Max − Min)
    public const float GrabHeight = 1.3f;
    public const float GrabRadius = 2.6f;
    public const float WreckTall = 1.9f;

    public static readonly Vector3 ShredderAt = new(8.82f, 0.393f, -4.76f);
    public static readonly Quaternion ShredderRot = new(0f, 0.154798f, 0f, 0.987946f);

    public const float LiftSpeed = 2.2f;
    public const float Gravity = 9.81f;

    public const float Speed = 3.2f;
    public const float Reverse = 2.4f;
    public const float Accel = 2.2f;
    public const float Turn = 0.55f;

    public const float ShredRadius = 3.2f;
    public static readonly (string Item, int Min, int Max)[] ShredLoot = {
        ("scrap", 20, 30), ("metal.fragments", 120, 180), ("metal.refined", 2, 5)};

    public const byte EvShred = 20;
    public const byte EvMagnet = 21;
    // The model's own origin sits 95 cm below its collider centre.
    public static readonly Vector3 WreckBoxCentre = new(0, 0.95f, 0.1f);
    public static readonly Vector3 WreckBoxHalf = new(1.2f, 0.95f, 2.9f);
    public static void PlaceWreckCollider(ColliderWorld world, uint id, Vector3 pos, float yaw)
    {
        if (world == null || id == 0) return;
        // Removing the id first means repeated calls move the collider rather than add another.
        world.RemoveEntity(id);
        // The centre offset is rotated by yaw so the box stays over the model.
        world.Add(Box.Make(pos + MathX.RotY(WreckBoxCentre, yaw), WreckBoxHalf, yaw, id, ColLayer.Deployable));
    }

    /// <summary>
    /// The magnet hangs Reach ahead of the crane along FlatForward, height above its origin.
    /// </summary>
    public static Vector3 Magnet(Vector3 cranePos, float yaw, float height)
        => cranePos + MathX.FlatForward(yaw) * Reach + new Vector3(0, height, 0);
}
