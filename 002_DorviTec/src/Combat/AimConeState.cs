using DorviTec.Items;

namespace DorviTec.Combat;

/// <summary>
/// Per-player weapon-penalty state. Each shot adds PenaltyPerShot up to PenaltyMax. Once
/// PenaltyRecoverDelay has passed since the last shot, the penalty loses PenaltyMax/PenaltyRecoverTime
/// per second. Stance is a separate penalty on top.
/// </summary>
public sealed class AimConeState
{
    public float Penalty;
    public float Stance; // 0 standing still, up to .5 moving, 1 airborne
    public double LastShot = -999;
    private double _aimSince = -1; // settle time before aim counts; resets on release
    public const double AdsSettleTime = .2;

    /// <summary>Tracks how long aim has been held; callers pass the aim button once per tick.</summary>
    public void NoteAim(bool held, double now)
    { if (!held) _aimSince = -1; else if (_aimSince < 0) _aimSince = now; }
    /// <summary>
    /// The 1e-6 tolerance lets a hold of exactly .2 s count despite rounding.
    /// </summary>
    public bool AimSettled(double now) => _aimSince >= 0 && now - _aimSince >= AdsSettleTime - 1e-6;

    public void Tick(WeaponDef w, double now, float dt, bool grounded, float speed, bool crouched)
    {
        var rc = w?.Gun; // held items without a Gun have no penalty
        // Airborne is 1. Crouched tops out at .25 from 1.5 speed, standing at .5 from 5.5 speed,
        // e.g. 2.75 gives .25.
        float target = !grounded ? 1f : crouched ? MathF.Min(.5f, speed / 3f) * .5f : MathX.Clamp(speed / 5.5f, 0, 1) * .5f;
        // Moves 6 per second toward the target. A dt of 1/6 s or more snaps straight to it.
        Stance = MathX.Lerp(Stance, target, MathF.Min(1f, dt * 6f));
        // Stance keeps updating without a gun. Only the penalty is cleared.
        if (rc == null) { Penalty = 0; return; }
        if (now - LastShot > rc.PenaltyRecoverDelay && Penalty > 0)
            Penalty = MathF.Max(0, Penalty - dt * (rc.PenaltyMax > 0 ? rc.PenaltyMax : 1f) / MathF.Max(.05f, rc.PenaltyRecoverTime));
    }

    public static bool SpinsUp(WeaponDef w) => w != null && w.SpinUpTime > 0;
    /// <summary>Movement scale while a spin-up weapon is fired or aimed; 0 when it does not apply.</summary>
    public static float SpinMoveScale(WeaponDef w, Buttons b, bool busy)
    {
        if (!SpinsUp(w) || busy || (b & (Buttons.Fire | Buttons.Aim)) == 0) return 0;
        float s = w.Gun?.SpinMoveScale ?? 0;
        // Only a scale strictly between 0 and 1 applies.
        return s > 0 && s < 1 ? w.Gun!.SpinMoveScale : 0;
    }

    public void TickSpin(WeaponDef w, bool held, float dt)
    {
        if (!SpinsUp(w)) { Spin = 0; return; }
        // Fills over SpinUpTime while held and drains at the same rate when released.
        Spin = MathX.Clamp(Spin + (held ? dt : -dt) / w.SpinUpTime, 0, 1);
    }

    /// <summary>
    /// The tolerance lets a spin that float steps leave just under 1 count as ready.
    /// </summary>
    public bool SpinReady(WeaponDef w) => !SpinsUp(w) || Spin >= .9999f;

    public void OnShot(WeaponDef w, double now)
    {
        var rc = w?.Gun; LastShot = now;
        if (rc != null) Penalty = MathF.Min(rc.PenaltyMax, Penalty + rc.PenaltyPerShot);
    }

    public float Spin; // 0..1 spin-up progress

    /// Cone = AimCone + Penalty + stance, plus HipAimCone + Penalty + stance when not aiming.
    /// Spin-up guns always use the hip cone. A gun may scale the cone by its recoil curve over
    /// shot/ShotsUntilMax. Non-gun weapons use AimCone, AdsCone and stance only.
    public float Cone(WeaponDef w, bool aiming, int shot = 0)
    {
        var rc = w?.Gun;
        // Airborne multiplies a non-gun cone by up to 2.5.
        if (rc == null) return w != null ? w.AimCone * (aiming ? w.AdsCone : 1f) * (1 + Stance * 1.5f) : 0;
        // Spin-up guns ignore aiming and always take the hip cone.
        if (rc.SpinUpTime > 0) aiming = false;
        float stance = Stance * rc.StancePenaltyScale;
        float cone = rc.AimCone + Penalty + stance;
        // Hip fire counts Penalty and stance a second time.
        if (!aiming) cone += rc.HipAimCone + Penalty + stance;
        var rc2 = rc.Recoil;
        if (rc2 is { OverrideAimconeWithCurve: true, AimconeCurve.Empty: false, ShotsUntilMax: > 0 })
            cone *= rc2.AimconeCurve!.Eval(MathX.Clamp((float)shot / rc2.ShotsUntilMax, 0, 1), 1f) * rc2.AimconeCurveScale;
        return MathF.Max(0, cone);
    }
}
