/*
 * Carries each drone's battery charge across saves. After the game sets the battery life, the
 * saved percent is restored and the bars are republished. From then on the charge is recorded
 * every frame, on disable and before saving. BatteryReady gates recording, so the default charge
 * cannot overwrite a save before the restore runs. Only the host or singleplayer reads or writes
 * records, and shop and arena runs are skipped.
 */
namespace RepairDrone;

using HarmonyLib;
using UnityEngine;

internal sealed class RepairShopItem : MonoBehaviour
{
    private static readonly AccessTools.FieldRef<ItemAttributes, string> InstanceName =
        AccessTools.FieldRefAccess<ItemAttributes, string>("instanceName");
    /// <summary>
    /// The game's purchased-items table, keyed by instance name; only drones found there get a
    /// record.
    /// </summary>
    private static readonly AccessTools.FieldRef<StatsManager, System.Collections.Generic.Dictionary<string, int>> OwnedItems =
        AccessTools.FieldRefAccess<StatsManager, System.Collections.Generic.Dictionary<string, int>>("item");
    private static readonly System.Action<ItemBattery, int, bool, bool> PublishBars =
        AccessTools.MethodDelegate<System.Action<ItemBattery, int, bool, bool>>(
            AccessTools.DeclaredMethod(typeof(ItemBattery), "BatteryFullPercentChange", new[] { typeof(int), typeof(bool), typeof(bool) })!);

    private ItemAttributes? _attributes;
    private ItemBattery? _battery;

    internal bool BatteryReady { get; private set; }

    private void Awake()
    {
        _attributes = GetComponent<ItemAttributes>();
        _battery = GetComponent<ItemBattery>();
    }

    internal void Restore()
    {
        BatteryReady = true;
        // Clients still become ready, but leave the records to the host.
        if (!SemiFunc.IsMasterClientOrSingleplayer())
            return;
        var name = InstanceName(_attributes!);
        if (!SemiFunc.RunIsShop() && !SemiFunc.RunIsArena() &&
            RepairBatterySave.TryRestore(RepairStatsPatch.Records(StatsManager.instance), name, out var percent))
        {
            _battery!.batteryLife = percent;
            // Bars are recomputed with the same rounding the bar patch uses, so the display
            // matches the restored percent.
            PublishBars(_battery, RepairEnergy.DisplayBars(percent, _battery.batteryBars), false, false);
            RepairService.Instance!.Log.LogInfo(System.FormattableString.Invariant($"Restored repair battery: item={name} remaining={percent:R}%."));
        }
        // The charge is recorded immediately, so a drone without a saved value starts being
        // tracked at its current charge.
        Capture();
    }

    internal void Capture()
    {
        if (!BatteryReady || !StatsManager.instance || !SemiFunc.IsMasterClientOrSingleplayer() ||
            SemiFunc.RunIsShop() || SemiFunc.RunIsArena())
            return;
        var name = InstanceName(_attributes!);
        // Unnamed items and names missing from the purchased table are not recorded.
        if (string.IsNullOrEmpty(name) || !OwnedItems(StatsManager.instance).ContainsKey(name))
            return;
        RepairBatterySave.Capture(RepairStatsPatch.Records(StatsManager.instance), name, _battery!.batteryLife);
    }

    private void OnDisable() => Capture();
}

[HarmonyPatch(typeof(ItemBattery), nameof(ItemBattery.SetBatteryLife))]
internal static class RepairBatteryRestorePatch
{
    /// <summary>
    /// This is a postfix, so the restore overrides whatever charge the vanilla method just set.
    /// </summary>
    private static void Postfix(ItemBattery __instance)
    {
        var custom = __instance.GetComponent<RepairShopItem>();
        if (custom)
            custom.Restore();
    }
}

[HarmonyPatch(typeof(ItemBattery), "Update")]
internal static class RepairBatteryCapturePatch
{
    private static void Postfix(ItemBattery __instance)
    {
        var custom = __instance.GetComponent<RepairShopItem>();
        if (custom)
            custom.Capture();
    }
}
