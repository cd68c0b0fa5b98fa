using DorviTec.Items;

namespace DorviTec.Combat;

/// <summary>
/// Server-side recoil-macro tell: measures how much look movement (yaw + pitch) the shooter made during
/// a burst and compares it to the kick the gun's recoil and ADS scale promised. A burst that promised a
/// climb and delivered almost none counts as flat.
/// </summary>
public sealed class RecoilWatch
{
    /// <summary>Bursts shorter than this are not judged.</summary>
    public const int MinBurst = 8;
    /// <summary>Delivered/expected below this is a flat burst.</summary>
    public const float FlatRatio = 0.1f;
    /// <summary>How many flat bursts before a report. Each normal burst pays one off.</summary>
    public const int ReportAfter = 3;
    /// <summary>Minimum seconds between reports.</summary>
    private const double ReportEvery = 60.0;

    private float _yaw, _pitch, _moved, _expected, _lastRatio;
    private double _last = -999, _nextReport;
    private int _shots, _flagged;

    public float LastRatio => _lastRatio;

    /// <summary>Kick a shot should produce: mean pitch plus mean yaw, scaled by ADS.</summary>
    private static float ExpectedKick(RRecoil rc, bool ads)
    {
        float mean = (MathF.Abs(rc.PitchMin) + MathF.Abs(rc.PitchMax)) * .5f;
        // Yaw that only kicks one way uses its mean. Two-sided yaw uses half the larger magnitude.
        float ymean = rc.YawMin >= 0 ? (rc.YawMin + rc.YawMax) * .5f : MathF.Max(MathF.Abs(rc.YawMin), MathF.Abs(rc.YawMax)) * .5f;
        return (mean + ymean) * (ads ? rc.ADSScale : 1f);
    }

    /// <summary>Records a shot; returns true when the burst that just ended should be reported.</summary>
    public bool OnShot(WeaponDef w, bool ads, float yaw, float pitch, double now)
    {
        var rc = w?.Gun?.Recoil;
        // Non-automatic, recoil-less or steep-pitch shots drop the current burst without judging
        // it.
        if (rc == null || !w.Automatic || MathF.Abs(pitch) > 1.3f) { _shots = 0; _last = now; return false; }
        bool report = false;
        // a gap longer than RepeatDelay*2.5 + 0.1s ends the burst
        if (now - _last > w.RepeatDelay * 2.5 + .1) { report = EndBurst(now); _shots = 0; }
        if (_shots > 0)
        {
            // The first shot only sets the baseline, so movement and expectation cover shots-1
            // intervals.
            _moved += MathX.Deg(MathF.Abs(MathX.WrapAngle(yaw - _yaw)) + MathF.Abs(pitch - _pitch));
            _expected += ExpectedKick(rc, ads);
        }
        else { _moved = 0; _expected = 0; }
        _yaw = yaw; _pitch = pitch; _last = now;
        _shots++;
        return report;
    }

    private bool EndBurst(double now)
    {
        if (_shots < MinBurst || _expected <= 0) return false;
        _lastRatio = _moved / _expected;
        // A normal burst pays off one flag, never going below zero.
        if (_lastRatio >= FlatRatio) { _flagged = Math.Max(0, _flagged - 1); return false; }
        // Flags keep counting during the 60 s cooldown. A report clears them.
        if (++_flagged < ReportAfter || now < _nextReport) return false;
        _flagged = 0; _nextReport = now + ReportEvery;
        return true;
    }
}
