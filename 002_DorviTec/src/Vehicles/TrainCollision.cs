using System;
using System.Collections.Generic;
using System.Numerics;

namespace DorviTec.Vehicles;

/// <summary>
/// Which train hit which. Measured flat, along each train's yaw heading.
/// </summary>
public static class TrainCollision
{
    /// <summary>
    /// How far beyond touching distance a train ahead still counts as being
    /// run into, so two trains closing on each other are caught before they
    /// pass through one another between ticks.
    /// </summary>
    public const float Window = 1.6f;

    /// <summary>
    /// How much short of their combined half lengths two trains count as
    /// touching.
    /// </summary>
    public const float Slack = 0.4f;

    /// <summary>
    /// The along-track distance between two trains' middles at which they
    /// touch.
    /// </summary>
    public static float Touch(VehicleDef a, VehicleDef b) => a.HalfLength + b.HalfLength - Slack;

    /// <summary>
    /// How far ahead of <c>a</c> <c>b</c>'s middle is, along <c>a</c>'s flat
    /// forward — negative when behind, NaN when it is further off to the
    /// side than the two radii together.
    /// </summary>
    public static float Along(in VehicleState a, VehicleDef da, in VehicleState b, VehicleDef db)
    {
        Vector3 forward = MathX.FlatForward(a.Yaw);
        Vector3 delta   = b.Pos - a.Pos;
        float along     = Vector3.Dot(delta, forward);
        // NaN marks a train off to the side. Every comparison with NaN is false, so callers must
        // test for it before any range check.
        return (delta - forward * along).Length() > da.Radius + db.Radius ? float.NaN : along;
    }

    /// <summary>
    /// Did <c>a</c> just move into <c>b</c>?
    ///
    /// Into, not overlapping — what this catches is `a` ending up within
    /// touching distance of `b` and closer than it was a tick ago.
    /// </summary>
    public static bool RanInto(in VehicleState before, in VehicleState after,
                               VehicleDef da, in VehicleState b, VehicleDef db)
    {
        float gap = Along(in after, da, in b, db);
        // Abs lets either end count, so backing into b is caught too. With half lengths 5 and 4,
        // Touch is 8.6.
        if (float.IsNaN(gap) || MathF.Abs(gap) >= Touch(da, db))
            return false;
        float was = Along(in before, da, in b, db);
        // NaN before means b only came into line this tick, which still counts. The 1e-4 margin
        // stops a train resting in contact from registering every tick.
        return float.IsNaN(was) || MathF.Abs(gap) < MathF.Abs(was) - 1e-4f;
    }

    /// <summary>
    /// Nearest thing ahead of <c>a</c> along its <c>way</c>, or -1. Only
    /// counts what lies within <c>Touch</c> plus <see cref="Slack"/> and
    /// <see cref="Window"/>; <paramref name="self"/> is skipped.
    /// </summary>
    public static int Ahead(in VehicleState a, VehicleDef da, int way,
                            IReadOnlyList<VehicleState> others, IReadOnlyList<VehicleDef> defs, int self)
    {
        int hit = -1;
        float nearest = float.MaxValue;
        for (int i = 0; i < others.Count; i++)
        {
            if (i == self) continue;
            // A way of -1 searches behind; NaN stays NaN after the multiply.
            float along = Along(a, da, others[i], defs[i]) * way;
            // Reach is both half lengths plus Window: halves 5 and 4 give 10.6. On a tie the
            // earlier index is kept.
            if (float.IsNaN(along) || along <= 0f || along > Touch(da, defs[i]) + Slack + Window || along >= nearest)
                continue;
            nearest = along;
            hit = i;
        }
        return hit;
    }

    /// <summary>
    /// Along-speed of a train once something shoves it: the shover's speed,
    /// signed by <c>dir</c> against the shoved train's heading.
    /// </summary>
    public static float Pushed(in VehicleState pushedTrain, float speed, Vector3 dir)
        => MathF.Abs(speed) * (Vector3.Dot(MathX.FlatForward(pushedTrain.Yaw), dir) >= 0f ? 1f : -1f);
}
