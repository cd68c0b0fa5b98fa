namespace DorviTec.Server;

/// <summary>The hit material an impact event names (its Def), choosing the sound and smoke; 0 is none.</summary>
public enum EffectMat : ushort
{
    Wood = 1,
    Metal,
    Concrete,
    Stone,
    Flesh,
    Bush,
}
