/*
 * Makes the battery bar count of repair drones follow RepairEnergy.DisplayBars, so any remaining
 * charge shows at least one bar.
 */
namespace RepairDrone;

using HarmonyLib;
using UnityEngine;

[HarmonyPatch(typeof(ItemBattery), nameof(ItemBattery.BatteryBarsGet))]
internal static class RepairBatteryBarsPatch
{
    private static void Postfix(ItemBattery __instance, ref int __result)
    {
        if (__instance.GetComponent<RepairDroneController>())
            __result = RepairEnergy.DisplayBars(__instance.batteryLife, __instance.batteryBars);
    }
}
