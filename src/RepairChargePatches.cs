/*
 * Keeps a repair drone's exact charge and lets it charge to 100%. Republishing the bars would
 * reset the battery to the bar value, so the value patch puts the exact percent back. The charging
 * station reads the stored bar count, which already looks full near 100%, so the station patch
 * reports one bar less while the drone is below 100%, and the condition patch keeps it eligible.
 */
namespace RepairDrone;

using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;

[HarmonyPatch(typeof(ItemBattery), "BatteryFullPercentChangeLogic")]
internal static class RepairBatteryValuePatch
{
    static void Prefix(ItemBattery __instance, out float? __state)
        => __state = SemiFunc.IsMasterClientOrSingleplayer() && __instance.GetComponent<RepairDroneController>()
            ? __instance.batteryLife : null;
    static void Postfix(ItemBattery __instance, float? __state)
    {
        if (__state is float life)
            __instance.batteryLife = life;
    }
}

// Vanilla chargers read the stored bar integer, so remain charge-eligible while under 100%.
[HarmonyPatch]
internal static class RepairChargingStationPatch
{
    static readonly AccessTools.FieldRef<ItemBattery, int> ReadBars = AccessTools.FieldRefAccess<ItemBattery, int>("batteryLifeInt");

    static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        yield return AccessTools.DeclaredMethod(typeof(ChargingStation), "UpdateItemsInRange");
        yield return AccessTools.DeclaredMethod(typeof(ChargingStation), "ChargeAreaCheck");
    }
    // Both station paths read the battery's stored bar count.
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var field = AccessTools.Field(typeof(ItemBattery), "batteryLifeInt");
        var replacement = AccessTools.Method(typeof(RepairChargingStationPatch), nameof(ChargeBars));
        var replacements = 0;
        foreach (var instruction in instructions)
        {
            if (instruction.LoadsField(field))
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = replacement;
                replacements++;
            }
            yield return instruction;
        }
        if (replacements == 0)
            throw new MissingFieldException("No charging station battery comparisons were found.");
    }
    static int ChargeBars(ItemBattery battery)
        => SemiFunc.IsMasterClientOrSingleplayer() && battery.GetComponent<RepairDroneController>()
            // Report one bar less than full while below 100% so the charger accepts it.
            ? RepairEnergy.NeedsCharge(battery.batteryLife) ? battery.batteryBars - 1 : battery.batteryBars
            : ReadBars(battery);
}

[HarmonyPatch(typeof(SemiFunc), nameof(SemiFunc.BatteryChargeCondition))]
internal static class RepairChargeConditionPatch
{
    static void Postfix(ItemBattery battery, ref bool __result)
    {
        if (battery && SemiFunc.IsMasterClientOrSingleplayer() && battery.GetComponent<RepairDroneController>())
            __result = !battery.isUnchargable && RepairEnergy.NeedsCharge(battery.batteryLife);
    }
}
