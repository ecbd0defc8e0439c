/*
 * Builds the Repair Drone once from the vanilla indestructible drone and registers it with
 * REPOLib; a separate patch can add it to the shop stock. The clone keeps the vanilla body,
 * battery and magnet. It swaps the indestructible behaviour for the repair controller and the shop
 * item component, and gets its own copied Item data and price.
 */
namespace RepairDrone;

using HarmonyLib;
using UnityEngine;

internal static class RepairShopRegistration
{
    internal const string ItemId = "Item Drone Repair";
    internal const string PrefabId = "Items/" + ItemId;
    private static GameObject? _templates;

    internal static Item? Item { get; private set; }
    internal static GameObject? Template { get; private set; }

    internal static void Register()
    {
        // Once an item is registered, later calls do nothing, so the drone is never registered
        // twice.
        if (Item)
            return;
        var vanilla = Resources.Load<GameObject>("items/Item Drone Indestructible");
        if (!vanilla || !vanilla!.GetComponent<ItemAttributes>() || !vanilla.GetComponent<ItemDroneIndestructible>())
            throw new System.InvalidOperationException("The vanilla drone template is unavailable.");

        _templates = new GameObject("Repair Drone Templates");
        _templates.hideFlags = HideFlags.HideAndDontSave;
        // Cloning under an inactive holder keeps the template's own components from waking in the
        // scene. The template still keeps its own active flag on, so copies made from it start
        // active.
        _templates.SetActive(false);
        Object.DontDestroyOnLoad(_templates);

        var prefab = Object.Instantiate(vanilla!, _templates!.transform);
        prefab.name = ItemId;
        prefab.SetActive(true);
        prefab.GetComponent<ItemDroneIndestructible>().enabled = false;
        prefab.GetComponent<ItemBattery>().autoDrain = false;
        prefab.AddComponent<RepairShopItem>();
        prefab.AddComponent<RepairDroneController>();

        var attributes = prefab.GetComponent<ItemAttributes>();
        // The Item and its value are copied before editing, so the vanilla drone's shop entry and
        // price stay unchanged.
        var item = Object.Instantiate(attributes.item);
        item.name = ItemId;
        item.itemName = "Repair Drone";
        item.itemNameLocalized = null;
        item.description = "Repairs damaged valuables using battery power.";
        item.disabled = false;
        item.maxAmount = item.maxAmountInShop = 1;
        item.minPlayerCount = 1;
        item.maxPurchase = false;
        item.itemSecretShopType = SemiFunc.itemSecretShopType.none;
        item.value = Object.Instantiate(item.value);
        item.value.valueMin = 3500f;
        item.value.valueMax = 4500f;
        attributes.item = item;
        RepairVisuals.Apply(prefab);

        if (REPOLib.Modules.Items.RegisterItem(attributes) is null)
            throw new System.InvalidOperationException("REPOLib rejected the repair drone item.");
        Template = prefab;
        Item = item;
        RepairService.Instance!.Log.LogInfo("Registered Repair Drone: vanilla shop pricing; full-charge repair=$12000 by default; all players require this item.");
    }
}

[HarmonyPatch(typeof(ShopManager), nameof(ShopManager.GetAllItemsFromStatsManager))]
internal static class RepairShopStockPatch
{
    private static void Postfix(ShopManager __instance)
    {
        var item = RepairShopRegistration.Item;
        if (item is null || !item || !SemiFunc.IsMasterClientOrSingleplayer() ||
            RepairService.Instance?.PreferInShop != true ||
            StatsManager.instance.GetItemPurchased(item) >= item.maxAmountInShop)
            return;
        // Removing the item first ensures the drone is listed exactly once, and only while fewer
        // than its shop maximum have been bought.
        __instance.potentialItems.RemoveAll(candidate => candidate == item);
        __instance.potentialItems.Add(item);
    }
}
