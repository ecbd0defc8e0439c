/*
 * Tracks the drone's charge as a double percent, spends it in proportion to value restored, and
 * converts it to battery bars. _published remembers the float last handed to the battery.
 */
namespace RepairDrone;

internal sealed class RepairEnergy
{
    internal double Percent { get; private set; } = 100.0;
    private float _published = 100f;

    internal void Observe(float batteryPercent)
    {
        // An unchanged battery value is ignored, so the more precise double is not overwritten by
        // its float rounding every frame.
        if (batteryPercent == _published)
            return;
        Percent = RepairAmount.IsFinite(batteryPercent) ? System.Math.Clamp(batteryPercent, 0.0, 100.0) : 0.0;
        _published = (float)Percent;
    }

    internal float Budget(float capacity, float pulse)
    {
        if (!RepairAmount.IsFinite(capacity) || !RepairAmount.IsFinite(pulse) || capacity <= 0f || pulse <= 0f)
            return 0f;
        return (float)System.Math.Min(pulse, Percent * capacity / 100.0);
    }

    internal float Consume(float applied, float capacity)
    {
        if (RepairAmount.IsFinite(applied) && applied > 0f && RepairAmount.IsFinite(capacity) && capacity > 0f)
            Percent = System.Math.Max(0.0, Percent - applied * 100.0 / capacity);
        // Charge worth less than about one dollar is zeroed, because Request floors such a budget
        // to 0 and the battery would stall. For example, 0.005% of 12000 is 0.6.
        if (RepairAmount.IsFinite(capacity) && capacity > 0f && Percent * capacity / 100.0 < 0.999999)
            Percent = 0.0;
        if (Percent < 0.0000000001)
            Percent = 0.0;
        _published = (float)Percent;
        return _published;
    }

    internal static int DisplayBars(float percent, int batteryBars)
    {
        if (!RepairAmount.IsFinite(percent) || percent <= 0f || batteryBars <= 0)
            return 0;
        // With 6 bars, 50% gives 50/16.666666 ≈ 3.0000002. The small epsilon keeps the result at 3
        // bars rather than 4, and the clamp makes any positive charge show at least one bar.
        return System.Math.Clamp((int)System.Math.Ceiling(System.Math.Min(percent, 100f) / (100f / batteryBars) - 0.000001f), 1, batteryBars);
    }

    internal static bool NeedsCharge(float percent) => RepairAmount.IsFinite(percent) && percent >= 0f && percent < 100f;
}
