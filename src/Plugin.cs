/*
 * Boots the add-on once at game start: it builds the settings and the shared repair service,
 * applies the Harmony patches, then registers the shop item. The service must exist before
 * registration, because registration logs through its instance. Any failure removes every patch
 * and disables the plugin, so nothing runs half-installed.
 */
using BepInEx;
using HarmonyLib;
using REPOLib.Modules;
using UnityEngine;

namespace RepairDrone;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInDependency("REPOLib", "4.5.1")]
public sealed class Plugin : BaseUnityPlugin
{
    public const string PluginGuid = "ralvalia.RepairDrone";
    public const string PluginName = "RepairDrone";
    public const string PluginVersion = "0.1.2";

    private readonly Harmony _harmony = new(PluginGuid);

    private void Awake()
    {
        // The object is detached, hidden and kept across scene loads, because destroying it would
        // run OnDestroy and remove every patch.
        transform.SetParent(null);
        gameObject.hideFlags = HideFlags.HideAndDontSave;
        DontDestroyOnLoad(gameObject);
        try
        {
            var settings = new RepairSettings(Config);
            _ = new RepairService(Logger, settings);
            _harmony.PatchAll(typeof(RepairBatteryValuePatch));
            _harmony.PatchAll(typeof(RepairBatteryBarsPatch));
            _harmony.PatchAll(typeof(RepairChargingStationPatch));
            _harmony.PatchAll(typeof(RepairChargeConditionPatch));
            _harmony.PatchAll(typeof(RepairShopStockPatch));
            _harmony.PatchAll(typeof(RepairInventoryIconPatch));
            _harmony.PatchAll(typeof(RepairBatteryRestorePatch));
            _harmony.PatchAll(typeof(RepairBatteryCapturePatch));
            _harmony.PatchAll(typeof(RepairStatsPatch));
            RepairShopRegistration.Register();
            Logger.LogInfo($"{PluginName} v{PluginVersion} loaded.");
        }
        catch (System.Exception error)
        {
            _harmony.UnpatchSelf();
            enabled = false;
            Logger.LogError($"Repair Drone initialization failed: {error}");
        }
    }

    private void OnDestroy() => _harmony.UnpatchSelf();
}
