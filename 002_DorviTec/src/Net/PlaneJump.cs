namespace DorviTec.Net;

/// <summary>Holding SPACE for 2 s jumps out of the plane; letting go resets the clock. Pure core so the clock is testable without a plane.</summary>
public static class PlaneJump
{
  public const float HoldSeconds = 2f;
  public const string Hint = "Hold SPACE 2 s to jump";

  /// <summary>Epsilon absorbs float32 drift: exactly 2.0 s otherwise fires on one of two frames.</summary>
  public static bool Step(ref float held, bool down, float dt)
  {
    // Time accumulates only while the key is held, and any frame without it resets to zero.
    held = down ? held + dt : 0f;
    return held >= HoldSeconds - 1e-4f;
  }
  /// <summary>
  /// Clamped to 0..1 so a progress bar never overshoots.
  /// </summary>
  public static float Progress(float held) => Math.Clamp(held / HoldSeconds, 0f, 1f);
}
