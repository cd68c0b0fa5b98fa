using System;
using System.Numerics;
using DorviTec.Combat;
using DorviTec.Items;
using DorviTec.Map;
using DorviTec.Net;
using DorviTec.Physics;

namespace DorviTec.Vehicles;

/// <summary>
/// Constants and pure functions behind the patrol helicopter.
/// </summary>
public static class PatrolHeliData
{
    public const string Prefab = "assets/prefabs/npc/patrol helicopter/patrolhelicopter.prefab";
    public const string GibsPrefab = "assets/prefabs/npc/patrol helicopter/servergibs_patrolhelicopter.prefab";
    public const string ExplosionFx = "assets/prefabs/npc/patrol helicopter/effects/heli_explosion.prefab";
    public const string GunFx = "assets/prefabs/npc/patrol helicopter/effects/gun_fire.prefab";
    public const string RocketFx = "assets/prefabs/npc/patrol helicopter/effects/rocket_fire.prefab";
    public const string DamageFx = "assets/prefabs/npc/patrol helicopter/effects/component_destroyed.prefab";

    public const float Health = 1500f;
    // Without a player: straight across the map.
    public const float CruiseSpeed = 42f;
    // On a player: a slow orbit, guns between strafe passes.
    public const float OrbitSpeed = 16f;
    // How fast it is allowed to catch up to its goal.
    public const float Accel = 9f;
    // Rad/s.
    public const float TurnRate = 1.6f;

    public const float OrbitRadius = 55f;
    public const float Height = 32f;
    public const float MinClearance = 18f;
    public const float SearchRange = 260f;
    public const float Memory = 12f;
    public const float SightUpdate = 0.7f;

    public const float GunFireRate = 0.11f;
    public const float GunCone = 2.8f;
    public const float GunDamage = 5f;
    public const float GunBurstPause = 6f;
    public const float GunRange = 160f;
    public const int GunBurstLength = 9;

    public const float RocketPause = 24f;
    public const float RocketFireRate = 0.35f;
    public const float RocketSpeed = 34f;
    public const float RocketLife = 8f;
    public const float RocketMinRange = 25f;
    public const float RocketRange = 150f;
    public const float RocketScatter = 5f;
    public const int RocketSalvo = 3;
    public const float RocketWarning = 3f;
    public const float RocketDamage = 28f;
    public const float RocketRadius = 5f;

    public const float FirstShotDelay = 6f;

    public const float FallSeconds = 7f;
    public const float FallSpin = 3.2f;

    public const string CrateName = "Helicopter Crate";
    public const int Crates = 2;
    public const ushort ObjDef = 1;
    public static readonly Vector3 HalfExtent = new(1.9f, 1.7f, 5.4f);

    public const byte EvGun = 4;
    public const byte EvRocket = 5;
    public const byte EvDown = 6;
    public const byte EvCrash = 7;
    public const byte EvWarn = 8;   // rocket arc

    /// <summary>
    /// The boxes under the belly: local (0, 1.6, −0.6).
    /// </summary>
    public const float BoxUp = 1.6f;
    public const float BoxForward = -0.6f;

    /// <summary>
    /// The gun barrel: local (0, −0.2, +3.6).
    /// </summary>
    public const float GunDown = 0.2f;
    public const float GunForward = 3.6f;

    /// <summary>
    /// Damage a bullet does: the sum of its damage types times the falloff,
    /// or the flat damage times the falloff when there is no type vector.
    /// </summary>
    public static float BulletDamage(float[]? types, float flat, float falloff)
    {
        // A null type vector falls back to flat damage, but an empty one sums to 0. Negative
        // totals clamp to 0.
        if (types == null) return MathF.Max(0f, flat * falloff);
        float sum = 0f;
        foreach (var d in types) sum += d;
        return MathF.Max(0f, sum * falloff);
    }

    /// <summary>
    /// Damage an explosion of <paramref name="ex"/> does at <paramref name="dist"/>.
    /// </summary>
    public static float ExplosionDamage(ExplosiveDef? ex, float dist)
    {
        // Returns 0 past Radius. Without a type vector, damage falls linearly to half at the edge:
        // max 100 at half radius gives 75.
        if (ex == null || dist > ex.Radius) return 0f;
        if (ex.DamageTypes != null)
        {
            float sum = 0f;
            foreach (var d in ex.DamageTypes) sum += d;
            return sum * DamageModel.RadiusFalloff(dist, ex.MinRadius, ex.Radius);
        }
        return MathF.Max(ex.BuildingDamage, ex.PlayerDamage) * (1f - dist / MathF.Max(0.01f, ex.Radius) * 0.5f);
    }

    /// <summary>
    /// Where the heli sits on its orbit at a given angle.
    /// </summary>
    public static Vector3 OrbitPoint(Vector3 focus, float angle, float radius, float height)
        => new(focus.X + MathF.Cos(angle) * radius,
               focus.Y + height,
               focus.Z + MathF.Sin(angle) * radius);

    /// <summary>
    /// Desired speed is sqrt(MinClearance·d)·0.85, capped at maxSpeed, so the heli slows on
    /// approach. At d = 10 that is about 11.4 m/s. Within 1 cm of the goal it aims to stop.
    /// Velocity changes by at most Accel·dt, which is 0.9 m/s at dt 0.1.
    /// </summary>
    public static Vector3 Steer(Vector3 pos, Vector3 vel, Vector3 goal, float maxSpeed, float dt)
    {
        Vector3 to = goal - pos;
        float d = to.Length();
        Vector3 want = d < 0.01f ? Vector3.Zero
            : to / d * MathF.Min(maxSpeed, MathF.Sqrt(18f * d) * 0.85f);
        Vector3 diff = want - vel; float len = diff.Length();
        float step = Accel * dt;
        return len <= step ? want : vel + diff / len * step;
    }

    /// <summary>
    /// Only yaw is applied. Pitch and roll do not move the box point.
    /// </summary>
    public static Vector3 BoxCentre(Vector3 pos, float yaw)
        => pos + MathX.FlatForward(yaw) * BoxForward + new Vector3(0, BoxUp, 0);
}
