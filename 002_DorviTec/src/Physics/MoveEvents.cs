namespace DorviTec.Physics;

/// <summary>What happened to a body during one movement step.</summary>
public struct MoveEvents
{
    public bool Jumped;
    public bool Landed;
    public bool EnteredWater;
    public bool ChuteOpened;
    public bool ChuteCut;
    /// <summary>Downward speed at touchdown; 0 when the landing can't hurt.</summary>
    public float LandingSpeed;
}
