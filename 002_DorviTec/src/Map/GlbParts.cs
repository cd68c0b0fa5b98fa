using System.Numerics;

namespace DorviTec.Map;

/// <summary>One triangle primitive of a GLB model, in its node's space.</summary>
public sealed class GlbPart
{
    /// <summary>The node's transform to model space.</summary>
    public Matrix4x4 Node = Matrix4x4.Identity;
    /// <summary>Index into GlbModel.Materials; -1 for none.</summary>
    public int Material = -1;
    public Vector3[] Positions = [];
    /// <summary>Triangle list, three per triangle.</summary>
    public int[] Indices = [];
    public Vector3[]? Normals;
    public Vector2[]? Uv;
    /// <summary>Four floats per vertex.</summary>
    public float[]? Tangents;
    /// <summary>RGBA, four floats per vertex.</summary>
    public float[]? Colors;
}

/// <summary>A glTF material with the glTF defaults.</summary>
public sealed class GlbMaterial
{
    public string Name = "";
    public bool DoubleSided;
    /// <summary>OPAQUE, MASK or BLEND.</summary>
    public string AlphaMode = "OPAQUE";
    public float AlphaCutoff = 0.5f;
    public Vector4 BaseColor = Vector4.One;
    public float Metallic;
    public float Roughness = 1f;
    public Vector3 Emissive;
    public float EmissiveStrength = 1f;
    // Texture indices into GlbModel.Textures; -1 for none.
    public int BaseTex = -1, NormalTex = -1, OccTex = -1, EmissiveTex = -1, MrTex = -1;
    public float NormalScale = 1f;
    /// <summary>KHR_texture_transform of the base texture.</summary>
    public float UvOffsetX, UvOffsetY, UvScaleX = 1f, UvScaleY = 1f;
    public bool Unlit;
    public bool VertexColors;
}

/// <summary>A glTF texture: an image and how it is sampled.</summary>
public sealed class GlbTexture
{
    /// <summary>Index into GlbModel.Images; -1 for none.</summary>
    public int Image = -1;
    public bool Nearest;
    public bool Repeat = true;
}

/// <summary>An embedded image: a checked byte range of the GLB file.</summary>
public sealed class GlbImage
{
    public GlbImageKind Kind;
    /// <summary>Offset into the whole file (GlbModel.Bin).</summary>
    public int Offset, Length;
    public int Width, Height;
}
