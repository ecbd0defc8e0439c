/*
 * Value arithmetic for repairs: Request sizes one heal from the gap and the budget, and Applied
 * measures what actually changed.
 */
namespace RepairDrone;

internal static class RepairAmount
{
    internal static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

    internal static float Request(float current, float original, float budget)
    {
        if (!IsFinite(current) || !IsFinite(original) || !IsFinite(budget) || current < 0f || original <= current || budget <= 0f)
            return 0f;
        // The gap is computed in double. With current 700 and original 1000.4 the gap is 300.4,
        // which rounds up to 301 and fits a 500 budget. A 250.7 or 300.7 budget is floored instead.
        var missing = (double)original - current;
        return System.Math.Ceiling(missing) <= budget
            ? (float)System.Math.Ceiling(missing)
            : (float)System.Math.Floor(budget);
    }

    internal static float Applied(float before, float after) =>
        !IsFinite(before) || !IsFinite(after) || before < 0f || after <= before
            ? 0f
            : after - before;
}
