using System;
using System.Numerics;

namespace DorviTec.Map;

/// <summary>
/// Наведение турелей: корпус остаётся под юниткой, yaw=atan2(-dx,-dz), затем pitch к цели —
/// формула дублирована в TurretVis.cs плагина, менять только парой. Костяшки — zero-поза.
/// </summary>
public static class Sentries
{
    /// <summary>Костная геометрия в zero-позе, метры: оси Yaw/Pitch, точки Center/Muzzle и имена узлов.</summary>
    public readonly record struct Rig(
        Vector3 Yaw,
        Vector3 Pitch,
        Vector3 Center,
        Vector3 Muzzle,
        string YawNode,
        string PitchNode);

    /// <summary>Турель учёных: узлы turret_yaw/turret_pitch.</summary>
    public static readonly Rig Scientist = new(
        new Vector3(0f, 1.015f, -0.401f),
        new Vector3(0f, 1.582f, -0.151f),
        new Vector3(0f, 1.531f, -0.204f),
        new Vector3(0.377f, 1.515f, -1.346f),
        "turret_yaw",
        "turret_pitch");

    /// <summary>Бандитская сентри: узлы sentry_yaw/sentry_pitch.</summary>
    public static readonly Rig Bandit = new(
        new Vector3(0f, 0.7f, 0f),
        new Vector3(0f, 0.825f, 0f),
        new Vector3(0f, 1.067f, 0f),
        new Vector3(0.01f, 0.856f, -0.454f),
        "sentry_yaw",
        "sentry_pitch");

    public static Rig Of(bool bandit) => bandit ? Bandit : Scientist;

    /// <summary>atan2 — дубликат <c>TurretVis.Aim</c> плагина, без изменений.
    /// restYaw — yaw корпуса (0 в zero-позе).</summary>
    public static (float Yaw, float Pitch) AimAt(Rig r, Vector3 basePos, float restYaw, Vector3 target)
    {
        // The world yaw pivot is the zero-pose Yaw offset turned by the body's rest yaw around Y.
        var survivor = basePos + Vector3.Transform(r.Yaw, Quaternion.CreateFromAxisAngle(Vector3.UnitY, restYaw));
        var dx = target - survivor;
        // The returned yaw is a world angle, not relative to restYaw. Yaw 0 faces -Z, so a target
        // straight along -Z gives atan2(0, positive) = 0 and one along -X gives π/2.
        var yaw = MathF.Atan2(-dx.X, -dx.Z);
        // Pitch is measured from the pitch pivot after the new yaw is applied, not from the yaw
        // pivot.
        var pitchParent = survivor + Vector3.Transform(r.Pitch - r.Yaw, Quaternion.CreateFromAxisAngle(Vector3.UnitY, yaw));
        var dy = target - pitchParent;
        // Positive pitch means the target is above the pivot; a target straight overhead gives
        // π/2.
        var pitch = MathF.Atan2(dy.Y, MathF.Sqrt(dy.X * dy.X + dy.Z * dy.Z));
        return (yaw, pitch);
    }

    /// <summary>
    /// Позиция точки <c>part</c> в мире по текущим yaw/pitch — математика <c>Point</c>
    /// TurretVis.cs плагина, без изменений: корпус+Yaw, затем (Pitch-Yaw) по yaw и
    /// (part-Pitch) по yaw+pitch.
    /// </summary>
    public static Vector3 Point(Rig r, Vector3 basePos, float restYaw, float yaw, float pitch, Vector3 part)
    {
        var survivor = basePos + Vector3.Transform(r.Yaw, Quaternion.CreateFromAxisAngle(Vector3.UnitY, restYaw));
        // This is the same rotation as the Y axis-angle in AimAt, so both compute the same pitch
        // pivot.
        var yawQ = Quaternion.CreateFromYawPitchRoll(yaw, 0f, 0f);
        var pitchParent = survivor + Vector3.Transform(r.Pitch - r.Yaw, yawQ);
        // The part offset is tilted about X first and then turned by yaw; positive pitch raises
        // the -Z forward axis.
        return pitchParent + Vector3.Transform(part - r.Pitch, Quaternion.CreateFromYawPitchRoll(yaw, pitch, 0f));
    }

    /// <summary>
    /// Мировые <c>center</c>/<c>muzzle</c> турели, наведённой на цель: yaw по плоскости XZ, pitch к цели.
    /// </summary>
    public static (Vector3 Center, Vector3 Muzzle) Aim(
        bool bandit, Vector3 basePos, float restYaw, Vector3 target)
    {
        var r = Of(bandit);
        var (yaw, pitch) = AimAt(r, basePos, restYaw, target);
        return (Point(r, basePos, restYaw, yaw, pitch, r.Center), Point(r, basePos, restYaw, yaw, pitch, r.Muzzle));
    }
}
