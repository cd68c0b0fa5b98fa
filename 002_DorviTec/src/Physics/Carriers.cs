using System.Numerics;
using DorviTec.Map;
using DorviTec.Vehicles;

namespace DorviTec.Physics;

/// <summary>
/// Local-space geometry of a rideable (flying) vehicle. The vehicle moves and
/// tilts as the pilot flies, so none of this can be baked into the world collider.
/// Instead the airframe is modelled as a handful of boxes in its own frame and
/// carried to world space through <see cref="CarrierPose"/> every tick.
/// </summary>
public sealed class CarrierDef
{
    public VehicleType Type;

    /// <summary>Height the boxes are raised by inside the local collider world,
    /// well above its flat ground plane.</summary>
    public const float Lift = 100f;

    /// <summary>Deck height in local space.</summary>
    public float Floor;

    /// <summary>Local volume inside which a rider stays aboard.</summary>
    public Vector3 StayLo;
    public Vector3 StayHi;

    /// <summary>Local volume inside which a body may board.</summary>
    public Vector3 BoardLo;
    public Vector3 BoardHi;

    public Vector3[] Spots = Array.Empty<Vector3>();

    /// <summary>(min, max) corners, local space.</summary>
    public (Vector3 Lo, Vector3 Hi)[] Boxes = Array.Empty<(Vector3, Vector3)>();

    private ColliderWorld? _world;

    /// <summary>
    /// The airframe as a <see cref="ColliderWorld"/>, built lazily in the
    /// carrier's <i>local</i> frame.
    /// </summary>
    public ColliderWorld World => _world ??= Build();

    private ColliderWorld Build()
    {
        var m = GameMap.CreateProcedural(64, 0, true);
        // A flat ground plane well below the lifted boxes.
        Array.Fill(m.Heights, (short)18021);
        m.MinHeight = m.MaxHeight = 50f;

        var w = new ColliderWorld(m);
        uint id = 1;
        foreach (var (lo, hi) in Boxes)
            w.Add(Box.Make((lo + hi) * 0.5f + new Vector3(0, Lift, 0), (hi - lo) * 0.5f, 0, id++, ColLayer.World));
        return w;
    }

    public bool Stays(Vector3 local)  => Inside(local, StayLo, StayHi);
    public bool Boards(Vector3 local) => Inside(local, BoardLo, BoardHi);

    /// <summary>
    /// Bounds are inclusive, so a point lying exactly on a face counts as inside.
    /// </summary>
    private static bool Inside(Vector3 p, Vector3 lo, Vector3 hi)
        => p.X >= lo.X && p.X <= hi.X
        && p.Y >= lo.Y && p.Y <= hi.Y
        && p.Z >= lo.Z && p.Z <= hi.Z;

    /// <summary>null for vehicle kinds without a moving rideable body.</summary>
    public static CarrierDef? For(VehicleType t) => t switch
    {
        VehicleType.ScrapHeli => ScrapHeli,
        _ => null,
    };

    // ── Scrap Heli ──────────────────────────────────────────────────────────
    public static readonly CarrierDef ScrapHeli = new()
    {
        Type = VehicleType.ScrapHeli,
        Floor = 0.8f,
        StayLo = new(-1.45f, 0.25f, -1.9f),
        StayHi = new( 1.45f, 2.8f,   3.45f),
        BoardLo = new(-1.05f, -0.9f, -1.4f),
        BoardHi = new( 0.95f, 1.3f,   3f),
        Boxes =
        [
            (new(-1.4f, 0.6f, -3.2f),  new(1.3f,  0.8f, 3.1f)),
            (new(-1.3f, 0.6f, -2.2f),  new(1.2f,  2.9f, -1.7f)),
            (new(-1.3f, 0.7f, -2.2f),  new(-1.2f, 1.8f, 2.1f)),
            (new(-1.3f, 2.4f, -2.2f),  new(-1.2f, 3.1f, 2.1f)),
            (new(1.2f,  1.2f, -1.9f),  new(1.4f,  1.4f, 1.9f)),
            (new(1.1f,  2.4f, -2.2f),  new(1.3f,  3.1f, 2.1f)),
            (new(-1.3f, 0.8f, 2.2f),   new(-1.2f, 1.5f, 3.1f)),
            (new(1.1f,  0.8f, 2.2f),   new(1.2f,  1.5f, 3.1f)),
            (new(-1.1f, 2.8f, -3f),    new(1.1f,  3.1f, 3.1f)),
        ],
        Spots =
        [
            new(-0.6f, 0.8f, -0.9f), new(0.5f, 0.8f, -0.9f),
            new(-0.6f, 0.8f,  0.4f), new(0.5f, 0.8f,  0.4f),
            new(-0.6f, 0.8f,  1.7f), new(0.5f, 0.8f,  1.7f),
        ],
    };
}

/// <summary>Per-tick transform plus the two maps that carry bodies across it.</summary>
public readonly struct CarrierPose
{
    public readonly CarrierDef Def;
    public readonly Vector3 Pos;
    public readonly float Yaw, Pitch, Roll;
    public readonly Matrix4x4 M, Inv;

    public CarrierPose(CarrierDef def, Vector3 pos, float yaw, float pitch, float roll)
    {
        Def = def; Pos = pos; Yaw = yaw; Pitch = pitch; Roll = roll;
        M = Matrix(pos, yaw, pitch, roll);
        // Rotations and a translation are always invertible, so Inv is a valid inverse here and
        // the returned flag can go unchecked.
        Matrix4x4.Invert(M, out Inv);
    }

    /// <summary>
    /// With row vectors the leftmost factor applies first: roll turns about the hull's own Z, then
    /// pitch about X, then yaw about Y. Reordering makes the angles act about different axes.
    /// </summary>
    public static Matrix4x4 Matrix(Vector3 pos, float yaw, float pitch, float roll)
        // local→world, row-vector convention (v * M): roll (Z) · pitch (X) · yaw (Y) · translate
        => Matrix4x4.CreateRotationZ(roll) * Matrix4x4.CreateRotationX(pitch)
         * Matrix4x4.CreateRotationY(yaw)  * Matrix4x4.CreateTranslation(pos);

    public Vector3 ToWorld(Vector3 local) => Vector3.Transform(local, M);
    public Vector3 ToLocal(Vector3 world) => Vector3.Transform(world, Inv);
    /// <summary>
    /// TransformNormal drops the translation, so directions such as velocities are rotated but not
    /// shifted by Pos.
    /// </summary>
    public Vector3 DirToWorld(Vector3 v)  => Vector3.TransformNormal(v, M);
    public Vector3 DirToLocal(Vector3 v)  => Vector3.TransformNormal(v, Inv);
}
