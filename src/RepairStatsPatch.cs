/*
 * Keeps the drone charge records as one extra dictionary inside StatsManager's dictionary of
 * dictionaries, creating it on demand and when the manager starts. Before a save, every drone,
 * including inactive ones, records its charge. Removing an item drops its record.
 */
namespace RepairDrone;

using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

[HarmonyPatch(typeof(StatsManager))]
internal static class RepairStatsPatch
{
    private static readonly AccessTools.FieldRef<StatsManager, SortedDictionary<string, Dictionary<string, int>>> Dictionaries =
        AccessTools.FieldRefAccess<StatsManager, SortedDictionary<string, Dictionary<string, int>>>("dictionaryOfDictionaries");

    internal static Dictionary<string, int> Records(StatsManager stats)
    {
        // Every call returns the same dictionary, so records written from anywhere share one
        // table.
        var all = Dictionaries(stats);
        if (!all.TryGetValue(RepairBatterySave.DictionaryKey, out var records))
        {
            records = new Dictionary<string, int>();
            all.Add(RepairBatterySave.DictionaryKey, records);
        }
        return records;
    }

    [HarmonyPatch("Start")]
    [HarmonyPostfix]
    private static void Initialize(StatsManager __instance) => Records(__instance);

    [HarmonyPatch(nameof(StatsManager.SaveGame))]
    [HarmonyPrefix]
    private static void Flush()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer())
            return;
        foreach (var item in Object.FindObjectsOfType<RepairShopItem>(true))
            item.Capture();
    }

    [HarmonyPatch(nameof(StatsManager.ItemRemove))]
    [HarmonyPostfix]
    private static void Remove(StatsManager __instance, string instanceName)
    {
        if (!SemiFunc.RunIsArena() && SemiFunc.IsMasterClientOrSingleplayer())
            Records(__instance).Remove(instanceName);
    }
}
