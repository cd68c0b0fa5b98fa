using System.Numerics;

namespace DorviTec.Map;

/// <summary>
/// One object model: its id, name and file, its model-space bounds, triangle and part counts,
/// and its collision mesh.
/// </summary>
public sealed class ObjectModel
{
    public string Id = "", Name = "";
    /// <summary>File the model was loaded from.</summary>
    public string File = "";

    /// <summary>True when the model did not come from the world file.</summary>
    public bool External;

    /// <summary>Model-space bounding box.</summary>
    public Vector3 Min, Max;
    public long Triangles;

    /// <summary>Number of primitives in the mesh.</summary>
    public int Parts;

    /// <summary>Collision mesh in model space.</summary>
    public Physics.ColMesh Collision;

    /// <summary>
    /// Half the box diagonal, so the sphere at Center encloses the box: Min (0,0,0), Max (2,2,1)
    /// gives 1.5.
    /// </summary>
    public float Radius => System.Numerics.Vector3.Distance(Min, Max) * 0.5f;
    public Vector3 Center => (Min + Max) * 0.5f;
}

/// <summary>
/// One placement of a model: the model's index, its transform to world space and its world AABB.
/// </summary>
public sealed class ObjectInstance
{
    /// <summary>
    /// Index of the model, not its Id.
    /// </summary>
    public int Model;

    /// <summary>Transform from model space to world space.</summary>
    public Matrix4x4 ToWorld = Matrix4x4.Identity;

    /// <summary>World-space bounding box of this placement.</summary>
    public Vector3 WorldMin, WorldMax;
    public Vector3 Center => (WorldMin + WorldMax) * 0.5f;
}
