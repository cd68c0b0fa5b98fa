using System.Numerics;

namespace DorviTec.Physics;

/// <summary>Result of a ray against the collider world; default is no hit.</summary>
public struct RayHit
{
    public bool Hit;
    public float Dist;
    public Vector3 Point;
    public Vector3 Normal;
    /// <summary>Entity of the box hit; 0 for map geometry, meshes and terrain.</summary>
    public uint Entity;
    public ColLayer Layer;
    /// <summary>The heightmap stopped the ray.</summary>
    public bool Terrain;
    /// <summary>The water plane stopped the ray.</summary>
    public bool Water;
}
