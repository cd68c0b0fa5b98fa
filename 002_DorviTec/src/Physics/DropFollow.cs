/*
 * Turns the player's position relative to a landing target into one input command. The yaw is
 * aimed at the target. Forward input and pitch come from horizontal distance and height above the
 * target, with separate rules for freefall and for the open canopy.
 */
using System.Numerics;

namespace DorviTec.Physics;

/// <summary>Steers a free-falling or parachuting player toward a landing target.</summary>
public static class DropFollow
{
    public const float JumpDelay = 0.3f;
    public const float FallLevel = 12f;
    public const float FallFull = 50f;
    public const float ChuteLevel = 6f;
    public const float ChuteFull = 40f;
    public const float OpenAbove = 6f;

    public static InputCmd Steer(in MoveState me, Vector3 target, MoveMode targetMode, float keepYaw, bool press)
    {
        var cmd = new InputCmd { Yaw = keepYaw };
        float dx = target.X - me.Pos.X;
        float dz = target.Z - me.Pos.Z;
        float dist = MathF.Sqrt(dx * dx + dz * dz);
        float height = me.Pos.Y - target.Y;
        // Within 2 units horizontally the caller's keepYaw is left in place.
        if (dist > 2f)
            cmd.Yaw = MathF.Atan2(-dx, -dz);
        if (me.Mode == MoveMode.Freefall)
        {
            // Example: height 31 gives (31 − 12) / 38 = 0.5, so pitch is −0.6; at 12 or below
            // there is no dive.
            float dive = MathX.Clamp01((height - FallLevel) / (FallFull - FallLevel));
            // When the target is far and the player is comparatively low, the dive is cut to 30%.
            if (dist > 40f && height < dist * 1.2f)
                dive *= 0.3f;
            cmd.MoveZ = (sbyte)(dist > 6f || dive > 0.05f ? 127 : 0);
            cmd.Pitch = -1.2f * dive;
            // Jump is set only on a press, while a canopy is wanted and the player is within
            // OpenAbove of the target height.
            if (targetMode == MoveMode.Parachute && height <= OpenAbove && !me.ChuteCut && press)
                cmd.Buttons |= Buttons.Jump;
        }
        else if (me.Mode == MoveMode.Parachute)
        {
            float glide = MathX.Clamp01((height - ChuteLevel) / (ChuteFull - ChuteLevel));
            // Forward when far or still high; when low, hold between 8 and 25 units away and back
            // off inside 8.
            cmd.MoveZ = (sbyte)(dist > 25f || glide > 0.3f ? 127 : dist > 8f ? 0 : -127);
            cmd.Pitch = 0f;
        }
        return cmd;
    }
}
