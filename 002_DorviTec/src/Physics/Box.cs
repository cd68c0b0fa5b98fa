/*
 * Models an oriented box collider whose only rotation is yaw, caching that yaw's cosine and sine
 * so queries need no trig per call. ToLocal and DirToLocal turn world points and directions into
 * the box frame. Contains and Ray then test against the half-extents there, and DirToWorld turns
 * the found face normal back out.
 */
using System.Numerics;

namespace DorviTec.Physics;

/// <summary>A box collider rotated about the Y axis only.</summary>
public struct Box
{
    public Vector3 Center;
    public Vector3 Half;
    public float Yaw;
    public uint Entity;
    public ColLayer Layer;
    public bool Alive;
    public bool Trunk;
    public bool Round;
    public bool SeeThrough;
    /// <summary>
    /// Cos and Sin are filled only by Make; assigning Yaw directly leaves them as they were, so the
    /// transforms keep the old rotation.
    /// </summary>
    public float Cos;
    public float Sin;

    public float Top => Center.Y + Half.Y;
    public float Bottom => Center.Y - Half.Y;
    /// <summary>
    /// Half-length of the footprint's diagonal, so a circle of this radius covers the box's
    /// footprint at any yaw.
    /// </summary>
    public float Radius2D => MathF.Sqrt(Half.X * Half.X + Half.Z * Half.Z);

    public static Box Make(Vector3 center, Vector3 half, float yaw, uint entity, ColLayer layer) =>
        new Box
        {
            Center = center, Half = half, Yaw = yaw, Entity = entity, Layer = layer, Alive = true,
            Cos = MathF.Cos(yaw), Sin = MathF.Sin(yaw),
        };

    public Vector3 ToLocal(Vector3 p)
    {
        float dx = p.X - Center.X;
        float dz = p.Z - Center.Z;
        return new Vector3(Cos * dx - Sin * dz, p.Y - Center.Y, Sin * dx + Cos * dz);
    }

    /// <summary>
    /// The transpose of the DirToLocal rotation, which undoes it; Y passes through unchanged.
    /// </summary>
    public Vector3 DirToWorld(Vector3 d) => new Vector3(Cos * d.X + Sin * d.Z, d.Y, -Sin * d.X + Cos * d.Z);

    public Vector3 DirToLocal(Vector3 d) => new Vector3(Cos * d.X - Sin * d.Z, d.Y, Sin * d.X + Cos * d.Z);

    public bool Contains(Vector3 p, float pad = 0f)
    {
        Vector3 l = ToLocal(p);
        // pad widens every half-extent by the same amount, so a point up to pad outside a face
        // still counts.
        return MathF.Abs(l.X) <= Half.X + pad && MathF.Abs(l.Y) <= Half.Y + pad && MathF.Abs(l.Z) <= Half.Z + pad;
    }

    /// <summary>Slab test in the box's own frame: entry distance and world normal, -1 for a miss,
    /// 0 (normal = -dir) when the ray starts inside.</summary>
    public float Ray(Vector3 o, Vector3 dir, float maxDist, out Vector3 normal)
    {
        Vector3 lo = ToLocal(o);
        Vector3 ld = DirToLocal(dir);
        float tNear = 0f, tFar = maxDist;
        int hitAxis = -1;
        float hitSign = 0f;
        for (int axis = 0; axis < 3; axis++)
        {
            float p = axis == 0 ? lo.X : axis == 1 ? lo.Y : lo.Z;
            float v = axis == 0 ? ld.X : axis == 1 ? ld.Y : ld.Z;
            float h = axis == 0 ? Half.X : axis == 1 ? Half.Y : Half.Z;
            // Ray parallel to this slab: it can only hit if the origin already lies between the
            // two faces.
            if (MathF.Abs(v) < 1e-8f)
            {
                if (p < -h || p > h) { normal = default; return -1f; }
            }
            else
            {
                float t0 = (-h - p) / v;
                float t1 = (h - p) / v;
                // For v > 0 the ray enters through the -h face, so the normal sign is -1; the swap
                // below means it enters through +h.
                float sign = -1f;
                if (t0 > t1) { (t0, t1) = (t1, t0); sign = 1f; }
                // Example: unit half-extents, yaw 0, o = (-3,0,0), dir = (1,0,0) gives t0 = 2, t1
                // = 4, so tNear = 2 with normal (-1,0,0).
                if (t0 > tNear) { tNear = t0; hitAxis = axis; hitSign = sign; }
                if (t1 < tFar) tFar = t1;
                if (tNear > tFar) { normal = default; return -1f; }
            }
        }
        // No axis pushed the entry past 0, so the origin lies inside or on the box; -dir is
        // returned unnormalised.
        if (hitAxis < 0) { normal = -dir; return 0f; }
        Vector3 n = hitAxis == 0 ? new Vector3(hitSign, 0f, 0f)
                  : hitAxis == 1 ? new Vector3(0f, hitSign, 0f)
                  : new Vector3(0f, 0f, hitSign);
        normal = DirToWorld(n);
        return tNear;
    }
}
