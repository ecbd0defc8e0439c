/*
 * Stores each drone's battery percent in an int dictionary keyed by item instance name, writing
 * the float's raw bits so it reads back exactly.
 */
namespace RepairDrone;

using System.Collections.Generic;

internal static class RepairBatterySave
{
    internal const string DictionaryKey = "ralvaliaRepairDroneBatteryV1";

    internal static void Capture(IDictionary<string, int> records, string name, float percent)
    {
        // Invalid or out-of-range input is ignored and leaves any earlier record in place.
        if (string.IsNullOrEmpty(name) || !RepairAmount.IsFinite(percent) || percent is < 0f or > 100f)
            return;
        records[name] = System.BitConverter.SingleToInt32Bits(percent);
    }

    internal static bool TryRestore(IDictionary<string, int> records, string name, out float percent)
    {
        percent = 0f;
        if (string.IsNullOrEmpty(name) || !records.TryGetValue(name, out var bits))
            return false;
        var value = System.BitConverter.Int32BitsToSingle(bits);
        // Bits that decode to NaN, infinity or a value outside 0–100 are treated as no record.
        if (!RepairAmount.IsFinite(value) || value is < 0f or > 100f)
            return false;
        percent = value;
        return true;
    }
}
