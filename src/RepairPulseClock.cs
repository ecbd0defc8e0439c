/*
 * Times repair pulses for one connection. Elapsed time accumulates while the drone stays attached
 * to the same target, and any disconnect, target change or bad input starts the count over.
 */
namespace RepairDrone;

internal sealed class RepairPulseClock
{
    private float _elapsed;
    /// <summary>
    /// The field is nullable so the first connection always registers as a change, even for target
    /// ID 0.
    /// </summary>
    private int? _target;

    internal void Reset()
    {
        _elapsed = 0f;
        _target = null;
    }

    internal bool AdvanceConnection(int target, bool connected, float delta, float interval)
    {
        if (!connected)
        {
            Reset();
            return false;
        }

        if (_target != target)
        {
            Reset();
            _target = target;
        }
        return Advance(delta, interval);
    }

    internal bool Advance(float delta, float interval)
    {
        if (!RepairAmount.IsFinite(delta) || !RepairAmount.IsFinite(interval) || delta < 0f || interval <= 0f)
        {
            Reset();
            return false;
        }
        _elapsed += delta;
        if (_elapsed < interval)
            return false;
        // Leftover time is dropped. With interval 1 and deltas of 0.4, the third frame fires at
        // 1.2, and the next pulse needs another full second.
        _elapsed = 0f;
        return true;
    }
}
