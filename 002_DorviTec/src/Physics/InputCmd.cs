/*
 * Holds one tick of player input: movement and look axes, view angles, held buttons, slot, view
 * tick, scale factors and carrier yaw.
 */
namespace DorviTec.Physics;

/// <summary>
/// Per-tick player sim command.
/// </summary>
public struct InputCmd
{
    public uint Seq;
    public float Yaw;
    public float Pitch;
    public sbyte MoveX;
    public sbyte MoveZ;
    public Buttons Buttons;
    public byte Slot;
    public sbyte LookYaw, LookPitch;
    public uint ViewTick;
    public float SpinScale;
    public float SwimScale;
    public float LandScale;
    public float CarrierYaw;
    public bool CarrierYawSet;
    public bool Kicking;
    /// <summary>
    /// True when any bit of b is set, so a mask of several buttons passes if just one is held.
    /// </summary>
    public bool Has(Buttons b) => (Buttons & b) != 0;
}
