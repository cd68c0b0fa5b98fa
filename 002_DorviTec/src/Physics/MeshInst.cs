using System.Numerics;

namespace DorviTec.Physics;

/// <summary>One placement of a collision mesh in the world.</summary>
public struct MeshInst
{
    /// <summary>Index into ColliderWorld.Meshes.</summary>
    public int Mesh;
    public Matrix4x4 ToWorld;
    public Matrix4x4 ToLocal;
    /// <summary>World-space bounds.</summary>
    public Vector3 Min, Max;
    public ColLayer Layer;
    /// <summary>Bullets and sight pass through it.</summary>
    public bool SeeThrough;
}
