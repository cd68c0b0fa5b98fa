/*
 * Declares the animal kinds, animation states, temperaments and habitat bit flags, plus
 * AnimalSnap, the per-animal record that AnimalStream sends and receives.
 */
using System.Numerics;

namespace DorviTec.Animals;

public enum AnimalType : byte { None, Boar, Wolf, Bear, PolarBear, Stag, Chicken }

public enum AnimalAnim : byte { Idle, Walk, Run, Attack, Dead }

public enum AnimalTemper : byte { Timid, Defensive, Hunter }

[Flags]
public enum AnimalHabitat : byte
{
    Grass = 1 << 0,
    Forest = 1 << 1,
    Snow = 1 << 2,
    /// <summary>
    /// Any is the union of all three habitat bits.
    /// </summary>
    Any = Grass | Forest | Snow,
}

public struct AnimalSnap
{
    public ushort Id;
    public AnimalType Type;
    public AnimalAnim Anim;
    public Vector3 Pos;
    public float Yaw;
    public byte Hp;
    public ushort Target;
}
