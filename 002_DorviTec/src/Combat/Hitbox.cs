using System.Numerics;
using DorviTec.Items;

namespace DorviTec.Combat;

/// <summary>Ray-vs-body shapes. Crouched is a shorter upright pill. Prone is a capsule aligned with
/// body yaw+pitch, with the head as a forward sphere and the hit area taken from t along the axis.</summary>
public static class Hitbox
{
    public const float BodyRadius = .30f, HeadRadius = .16f;
    public const float ProneHeadY = .30f, ProneHeadAhead = .28f;
    public const float ProneBodyRadius = .19f;
    private const float ProneChestAhead = .12f, ProneFeetBack = 1.30f, ProneChestY = .20f, ProneFeetY = .16f;

    /// <summary>
    /// Downed overrides crouched. The first value is the head-centre height above the feet, e.g.
    /// 1.6 standing, 1.0 crouched, .35 downed.
    /// </summary>
    public static (float height, float eye) Dims(MoveMode mode, bool crouched) =>
        mode == MoveMode.Downed ? (.35f, .55f) : crouched ? (1f, 1.15f) : (1.6f, 1.75f);

    /// hit distance from `o` along unit `d` (negative if no hit), hit area via `out`.
    /// `yaw`+`pronePitch` enable the prone-capsule shape; `yaw` alone enables arm/hand mapping.
    public static float Ray(Vector3 o, Vector3 d, float maxDist, Vector3 feet, MoveMode mode, bool crouched,
        out HitArea area, float yaw = float.NaN, float pronePitch = float.NaN, float sweep = 0)
    {
        // Prone uses the capsule only when both yaw and pitch are given; otherwise a prone player
        // is tested with the upright shape.
        if (!float.IsNaN(pronePitch) && !float.IsNaN(yaw))
            return RayProne(o, d, maxDist, feet, yaw, pronePitch, out area, sweep);
        area = HitArea.Stomach;
        var (h, eye) = Dims(mode, crouched);
        bool dbno = mode == MoveMode.Downed;
        float best = -1;
        // head sphere centred at feet + height
        var hc = feet + new Vector3(0, h, 0);
        // Sweep widens the head by half as much as the body.
        float t = RaySphere(o, d, hc, HeadRadius + sweep * .5f);
        if (t >= 0 && t <= maxDist) { best = t; area = HitArea.Head; }
        // body capsule from root (+.3) to neck (height - HeadRadius - BodyRadius)
        float ry = feet.Y + BodyRadius, ny = feet.Y + (dbno ? .40f : h - HeadRadius - BodyRadius);
        float tb = RayVerticalCapsule(o, d, feet.X, feet.Z, ry, ny, (dbno ? .45f : BodyRadius) + sweep);
        // The body replaces a head hit only when strictly closer, so equal distances stay Head.
        if (tb >= 0 && tb <= maxDist && (best < 0 || tb < best))
        {
            best = tb;
            var hp = o + d * tb;
            // This is the fraction of height. Standing at 1.6, Chest is above 1.376, Foot below
            // .112 and Leg below .896.
            float fy = (hp.Y - feet.Y) / h;
            area = dbno ? HitArea.Stomach :
                   fy > .86f ? HitArea.Chest :
                   fy < .07f ? HitArea.Foot :
                   fy < .56f ? HitArea.Leg : HitArea.Stomach;
            // Arm and hand only come from the Stomach band and need a yaw. A side offset past .19
            // inside the .30 capsule is a limb.
            if (!dbno && area == HitArea.Stomach && !float.IsNaN(yaw))
            {
                // Horizontal side axis from yaw. Only the size of the offset along it is used, so
                // its sign does not matter.
                var right = new Vector3(MathF.Cos(yaw), 0, -MathF.Sin(yaw));
                float dx = Vector3.Dot(new Vector3(hp.X - feet.X, 0, hp.Z - feet.Z), right);
                // Below .66 of height (1.056 standing) counts as a hand, above as an arm.
                if (MathF.Abs(dx) > ProneBodyRadius)
                    area = fy < .66f ? HitArea.Hand : HitArea.Arm;
            }
        }
        return best;
    }

    /// Prone: body lies along yaw, tilted by pitch. Spine runs from behind the feet
    /// (ProneFeetBack, at feetY) forward to the chest (ProneChestAhead, at chestY).
    /// Head sphere further forward at head height.
    private static float RayProne(Vector3 o, Vector3 d, float maxDist, Vector3 feet, float yaw, float pitch, out HitArea area, float sweep = 0)
    {
        area = HitArea.Stomach;
        float cp = MathF.Cos(pitch), sp = MathF.Sin(pitch);
        var f = MathX.FlatForward(yaw);
        // The flat forward tilted by pitch. The same axis places head, chest and feet, so they
        // stay in one line.
        var axis = new Vector3(f.X * cp, sp, f.Z * cp);
        // head sits at chest end, slightly higher
        float best = -1;
        var chest = feet + axis * ProneHeadAhead + new Vector3(0, ProneHeadY, 0);
        float t = RaySphere(o, d, chest, HeadRadius + sweep * .5f);
        if (t >= 0 && t <= maxDist) { best = t; area = HitArea.Head; }
        // body spine: feet end → chest end
        var c = feet + axis * ProneChestAhead + new Vector3(0, ProneChestY, 0);
        // The spine spans from 1.30 behind to .12 ahead of the feet point along the axis, so 1.42
        // in all.
        var fo = feet - axis * ProneFeetBack + new Vector3(0, ProneFeetY, 0);
        float tb = RayCapsule(o, d, fo, c, ProneBodyRadius + sweep);
        if (tb >= 0 && tb <= maxDist && (best < 0 || tb < best))
        {
            best = tb;
            var seg = c - fo; float span = Vector3.Dot(seg, seg);
            // Cap hits can project past either end, so the fraction is clamped to 0..1 before
            // banding.
            float t01 = MathX.Clamp01(Vector3.Dot(o + d * tb - fo, seg) / span);
            area = t01 > .75f ? HitArea.Chest :
                   t01 > .45f ? HitArea.Stomach :
                   t01 > .10f ? HitArea.Leg : HitArea.Foot;
        }
        return best;
    }

    /// infinite cylinder + two cap spheres. returns min positive t.
    private static float RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r)
    {
        var ba = b - a; var oa = o - a;
        float baba = ba.LengthSquared();
        float baD = Vector3.Dot(ba, d), baOA = Vector3.Dot(ba, oa);
        // The terms are scaled by the squared axis length so the axis never needs normalising.
        float a_ = baba - baD * baD;
        float bb = baba * Vector3.Dot(d, oa) - baOA * baD;
        float cc = baba * Vector3.Dot(oa, oa) - baOA * baOA - r * r * baba;
        float best = -1;
        // A ray parallel to the axis cannot meet the side, so only the caps are tested.
        if (MathF.Abs(a_) > 1e-8f)
        {
            float disc = bb * bb - a_ * cc;
            if (disc >= 0)
            {
                float t = (-bb - MathF.Sqrt(disc)) / a_;
                // Origin inside the infinite cylinder counts as a hit at 0.
                if (t < 0 && cc < 0) t = 0; // inside cylinder
                if (t >= 0)
                {
                    float y = baOA + t * baD;
                    // y is the projection on the axis times its squared length, so 0..baba means
                    // between the two ends.
                    if (y >= 0 && y <= baba) best = t;
                }
            }
        }
        // Both caps are always tested. The nearest non-negative distance wins over the side hit.
        foreach (var cap in new[] { a, b })
        {
            float t = RaySphere(o, d, cap, r);
            if (t >= 0 && (best < 0 || t < best)) best = t;
        }
        return best;
    }

    private static float RaySphere(Vector3 o, Vector3 d, Vector3 c, float r)
    {
        var m = o - c;
        float b = Vector3.Dot(m, d);
        float cc = m.LengthSquared() - r * r;
        // Origin outside and heading away can never hit.
        if (cc > 0 && b > 0) return -1;
        float disc = b * b - cc;
        if (disc < 0) return -1;
        float t = -b - MathF.Sqrt(disc);
        // An origin inside the sphere reports 0, not a negative distance.
        return t < 0 ? 0 : t; // started inside
    }

    private static float RayVerticalCapsule(Vector3 o, Vector3 d, float cx, float cz, float y0, float y1, float r)
    {
        // infinite cylinder
        float ex = o.X - cx, ez = o.Z - cz;
        // Horizontal part of the direction squared. A purely vertical ray skips the side and can
        // only hit the end spheres.
        float a = d.X * d.X + d.Z * d.Z;
        float b = ex * d.X + ez * d.Z;
        float c = ex * ex + ez * ez - r * r;
        float best = -1;
        if (a > 1e-8f)
        {
            float disc = b * b - a * c;
            if (disc >= 0)
            {
                float t = (-b - MathF.Sqrt(disc)) / a;
                if (t < 0 && c < 0) t = 0;
                if (t >= 0)
                {
                    float y = o.Y + d.Y * t;
                    // Side hits count only between the end heights. Beyond them the end spheres
                    // decide.
                    if (y >= y0 && y <= y1) best = t;
                }
            }
        }
        foreach (float y in new[] { y0, y1 })
        {
            float t = RaySphere(o, d, new Vector3(cx, y, cz), r);
            if (t >= 0 && (best < 0 || t < best)) best = t;
        }
        return best;
    }
}
