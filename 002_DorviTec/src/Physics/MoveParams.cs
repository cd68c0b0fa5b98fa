/*
 * Holds the movement tuning constants and derives a player's body height, eye height and eye
 * offset from a MoveState. The two height helpers check Mode first, then a positive ProneT blended
 * through PlayerMovement.ProneBlend, then the Crouched flag, so prone overrides crouching.
 */
using System;
using System.Numerics;

namespace DorviTec.Physics;

/// <summary>
/// Shared movement parameters.
/// </summary>
public static class MoveParams
{
    public const float Radius = 0.35f;
    public const float Height = 1.8f;
    public const float CrouchHeight = 1.15f;
    public const float DownedHeight = 0.6f;
    public const float ProneHeight = 0.55f;
    public const float StepHeight = 0.45f;
    public const float WalkSpeed = 2.8f;
    public const float RunSpeed = 5.5f;
    public const float CrouchSpeed = 1.7f;
    public const float CrawlSpeed = 1f;
    public const float SwimSpeed = 2.3f;
    public const float DownedSpeed = 0.9f;
    public const float AimMul = 0.6f;
    public const float Gravity = 15f;
    public const float JumpVel = 5.2f;
    public const float GroundAccel = 50f;
    public const float AirAccel = 6f;
    public const float FreefallSpeed = 52f;
    public const float FreefallDive = 66f;
    public const float FreefallGlide = 40f;
    public const float FreefallGlideFall = 34f;
    public const float ChuteFall = 4.5f;
    public const float ChuteDive = 10f;
    public const float ChuteIdle = 7f;
    public const float ChuteFast = 17f;
    public const float ChuteBrake = 4f;
    public const float ChuteAccel = 8f;
    public const float ChuteCoast = 2.5f;
    public const float ChuteDrag = 12f;
    public const float ChuteAutoHeight = 160f;
    public const float ChuteMinHeight = 25f;
    public const float ChuteTurn = 1.8f;
    public const float SwimSprintSpeed = 3.7f;
    public const float SwimSurfaceSlack = 0.3f;
    public const float SwimDepth = 1.3f;
    public const float DiveSpeed = 1.8f;
    public const float VaultMax = 1.9f;
    public const float PlungeDrag = 0.25f;
    public const float PlungeBrake = 30f;
    public const float PlungeMax = 7f;
    public const float LadderSpeed = 2.5f;
    public const float LadderSide = 1.2f;
    public const float LadderTopHop = 3.2f;
    public const float LadderLetGo = 2.5f;
    public const float LadderJump = 5.5f;
    public const float LadderJumpUp = 4.0f;
    public const float SprintStamina = 11f;
    public const float SwimSprintStamina = 9f;
    public const float JumpStamina = 12f;
    public const float StaminaWinded = 25f;
    public const float StaminaRegenDelay = 0.8f;
    /// <summary>
    /// Used in LeanOffset to push the eye along FlatForward(yaw), scaled by ProneBlend(ProneT),
    /// whenever ProneT is positive, even with no lean.
    /// </summary>
    public const float ProneEyeForward = 0.28f;
    public const float KickSpeed = 1f;
    public const int KickTicks = 27;
    /// <summary>
    /// In LeanOffset a Lean of 1 shifts the eye 0.42 along FlatRight(yaw) and 0.07 down; a Lean of
    /// -1 shifts it the other way, but Abs still drops it 0.07.
    /// </summary>
    public const float LeanSide = 0.42f;
    public const float LeanDrop = 0.07f;
    public const float LeanSpeed = 7f;

    /// <summary>
    /// Downed wins over everything; any positive ProneT blends from CrouchHeight toward ProneHeight
    /// and ignores Crouched; otherwise the result is 1.15 when crouched or 1.8 standing.
    /// </summary>
    public static float HeightOf(in MoveState s) => s.Mode switch
    {
        MoveMode.Downed => DownedHeight,
        _ when s.ProneT > 0
            => MathX.Lerp(CrouchHeight, ProneHeight, PlayerMovement.ProneBlend(s.ProneT)),
         _  => s.Crouched ? CrouchHeight : Height,
    };

    /// <summary>
    /// Body-lean lateral offset added to the eye (0 when centred).
    /// </summary>
    public static Vector3 LeanOffset(in MoveState s, float yaw)
        => (s.Lean == 0f ? Vector3.Zero : MathX.FlatRight(yaw) * (s.Lean * LeanSide) - new Vector3(0, MathF.Abs(s.Lean) * LeanDrop, 0))
         + (s.ProneT > 0 ? MathX.FlatForward(yaw) * (ProneEyeForward * PlayerMovement.ProneBlend(s.ProneT)) : Vector3.Zero);

    /// <summary>
    /// Vault is checked first and defers to PlayerMovement.VaultEye; Downed reuses StepHeight
    /// (0.45) as the eye; prone blends from the crouched eye 1.05 toward 0.42 plus ProneLift.
    /// </summary>
    public static float EyeOf(in MoveState s) => s.Mode switch
    {
        MoveMode.Vault => PlayerMovement.VaultEye(s),
        MoveMode.Downed => StepHeight,
        _ when s.ProneT > 0 => MathX.Lerp(1.05f, 0.42f + s.ProneLift, PlayerMovement.ProneBlend(s.ProneT)),
        _ => s.Crouched ? 1.05f : 1.62f,
    };
}
