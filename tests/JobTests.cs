/*
 * One test for each thing the plugin does, run through the plugin as the loader started it.
 */
using System.Linq;
using HarmonyLib;
using RepairDrone;
using UnityEngine;
using Xunit;

public class JobTests
{
    [Fact]
    public void LoadAppliesEveryPatchRegistersTheItemAndLogsTheVersion()
    {
        Host.NewLevel();
        Assert.Contains("[Info:RepairDrone] RepairDrone v0.1.2 loaded.", Host.StartLog);
        // Counts distinct patched methods that carry at least one patch owned by the plugin's
        // Harmony id, so two patches on one method count once.
        Assert.Equal(12, Harmony.GetAllPatchedMethods().Count(method => Harmony.GetPatchInfo(method).Owners.Contains(Plugin.PluginGuid)));
        Assert.NotNull(RepairShopRegistration.Item);
    }

    [Fact]
    public void LoadWithoutTheVanillaDroneRemovesEveryPatchAndDisablesThePlugin()
    {
        // FailedLog holds the console output of the load made before RunManager.Boot, when the
        // vanilla drone template could not yet be found.
        Assert.Contains("[Error:RepairDrone] Repair Drone initialization failed: System.InvalidOperationException: The vanilla drone template is unavailable.", Host.FailedLog);
        Assert.False(Host.FailedPlugin.enabled);
        // PatchedAfterFailure was read right after that load, so any patch applied before the
        // error must already be gone.
        Assert.False(Host.PatchedAfterFailure);
    }

    [Fact]
    public void RegisterClonesTheVanillaDroneIntoTheRepairDroneOnce()
    {
        var item = RepairShopRegistration.Item!;
        var template = RepairShopRegistration.Template!;
        var vanilla = Resources.Load<GameObject>("items/Item Drone Indestructible");
        var vanillaItem = vanilla.GetComponent<ItemAttributes>().item;
        // The template is active itself but not in the hierarchy, so it stays out of the running
        // scene.
        Assert.True(template.activeSelf && !template.activeInHierarchy);
        Assert.False(template.GetComponent<ItemDroneIndestructible>().enabled);
        Assert.True(template.GetComponent<RepairShopItem>() && template.GetComponent<RepairDroneController>());
        Assert.Same(item, template.GetComponent<ItemAttributes>().item);
        Assert.Equal(("Item Drone Repair", "Repair Drone", 3500f, 4500f, 1), (item.name, item.itemName, item.value.valueMin, item.value.valueMax, item.maxAmount));
        // The vanilla item and prefab keep their name, price and behavior, so cloning changed
        // neither.
        Assert.Equal(("Item Drone Indestructible", "Indestructible Drone", 2000f), (vanillaItem.name, vanillaItem.itemName, vanillaItem.value.valueMin));
        Assert.True(vanilla.GetComponent<ItemDroneIndestructible>().enabled && vanilla.GetComponent<ItemBattery>().autoDrain);
        // A second Register call must keep the same item rather than clone again.
        RepairShopRegistration.Register();
        Assert.Same(item, RepairShopRegistration.Item);
    }

    [Fact]
    public void ShopOffersTheRepairDroneOnce()
    {
        Host.NewLevel(LevelKind.Shop);
        ShopManager.instance.GetAllItemsFromStatsManager();
        // Exactly one pool entry may be the item, so a double registration would fail here.
        Assert.Single(ShopManager.instance.potentialItems, item => item == RepairShopRegistration.Item);
    }

    [Fact]
    public void SpawnedDroneIsTintedAndGetsItsOwnIcon()
    {
        Host.NewLevel();
        var drone = Host.Drone();
        var attributes = drone.GetComponent<ItemAttributes>();
        var vanilla = Resources.Load<GameObject>("items/Item Drone Indestructible");
        Assert.True(attributes.generatedIcon && attributes.generatedIcon == attributes.icon);
        Assert.Same(attributes.icon.texture, attributes.generatedIconTexture);
        Assert.False(drone.GetComponentInChildren<SemiIconMaker>(true).gameObject.activeSelf);
        Assert.Equal(RepairVisuals.Tint, drone.GetComponent<Renderer>().sharedMaterial.color);
        Assert.NotEqual(RepairVisuals.Tint, vanilla.GetComponent<Renderer>().sharedMaterial.color);
    }

    [Fact]
    public void DroneHealsOncePerSecondAndPaysForItFromTheBattery()
    {
        Host.NewLevel();
        var drone = Host.Drone();
        var value = RunManager.SpawnValuable(5000f, 3000f).GetComponent<ValuableObject>();
        var frames = 0;
        var log = Host.Capture(() => frames = Host.Repair(drone));
        // The gap 5000 − 3000 = 2000 is healed as four 500 steps, one per second, and the drone
        // switches off after the fourth: 4 s of 0.1 s frames is 40.
        Assert.Equal(40, frames);
        Assert.Equal(5000f, value.dollarValueCurrent);
        // 83.333336 is the float of 100 − 2000·100/12000, the same ratio the energy rule test uses
        // for a single 500 heal.
        Assert.Equal(83.333336f, drone.GetComponent<ItemBattery>().batteryLife);
        Assert.Equal(4, log.Split('\n').Count(line => line.Contains("applied=500 ")));
        Assert.Contains("Repair drone stopped: Target is fully repaired.", log);
    }

    [Fact]
    public void BarsShowAnyRemainingCharge()
    {
        Host.NewLevel();
        var battery = Host.Drone().GetComponent<ItemBattery>();
        battery.batteryLife = 0.5f;
        Engine.RunFrame(0.1f);
        // Half a percent still shows a bar, since partial bars round up.
        Assert.Equal(1, battery.BatteryBarsGet());
    }

    [Fact]
    public void ExactChargeComesBackFromASave()
    {
        Host.NewLevel();
        var drone = Host.Drone();
        var name = drone.GetComponent<ItemAttributes>().instanceName;
        drone.GetComponent<ItemBattery>().batteryLife = 83.333336f;
        Engine.RunFrame(0.1f);
        // Record reads the stored float bits, so the frame has already written the exact value,
        // not a rounded one.
        Assert.Equal(83.333336f, Host.Record(name));
        StatsManager.instance.SaveGame(Host.SaveFile);
        Host.NewLevel();
        // NewLevel cleared every stats dictionary, so the charge can only come back from the
        // loaded save.
        StatsManager.instance.LoadGame(Host.SaveFile);
        var battery = Host.Drone(name).GetComponent<ItemBattery>();
        Assert.Equal(83.333336f, battery.batteryLife);
        Assert.Equal((5, 5), (battery.batteryLifeInt, battery.BatteryBarsGet()));
    }

    [Fact]
    public void ChargingStationChargesTheDroneTo100()
    {
        Host.NewLevel();
        var battery = Host.Drone().GetComponent<ItemBattery>();
        battery.batteryLife = 95.833336f;
        Engine.RunFrame(0.1f);
        // At this charge all six bars show while the percent is still below 100.
        Assert.Equal(6, battery.batteryLifeInt);
        new GameObject("Charging Station").AddComponent<ChargingStation>().items.Add(battery);
        for (var frame = 0; frame < 20; frame++)
            Engine.RunFrame(0.1f);
        Assert.Equal(100f, battery.batteryLife);
    }
}
