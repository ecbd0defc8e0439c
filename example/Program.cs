/*
 * The host's part: starts the stand-in game, loads the plugin through the BepInEx loader, shows
 * the shop, buys and spawns the Repair Drone, then lets it repair each valuable in turn, printing
 * value, charge and bars. --save loads a save first and writes one last; --charge leaves the drone
 * in a charging station; --multiplayer plays as the host of a multiplayer game.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;

// Each RunFrame call advances the simulated clock by this many seconds, so the 60-second cap in
// the repair loop is about 600 frames for each valuable.
const float Frame = 0.1f;
bool multiplayer = false, charge = false;
string? save = null;
var valuables = new List<(float Original, float Current)>();
var bad = false;
// Arguments are read in order, and the loop stops at the first bad one. A trailing --save with no
// file name is bad. An argument with a colon is parsed with the invariant culture, so "1000:250"
// adds (1000, 250) and "1000,5:250" is rejected.
for (var i = 0; i < args.Length && !bad; i++)
{
    var pair = args[i].Split(':');
    if (args[i] == "--multiplayer")
        multiplayer = true;
    else if (args[i] == "--charge")
        charge = true;
    else if (args[i] == "--save" && i + 1 < args.Length)
        save = args[++i];
    else if (pair.Length == 2 && float.TryParse(pair[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var original) &&
        float.TryParse(pair[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var current))
        valuables.Add((original, current));
    else
        bad = true;
}
// Exit code 2 covers both bad arguments and a command line with no ORIGINAL:CURRENT pair at all.
if (bad || valuables.Count == 0)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- [--multiplayer] [--charge] [--save FILE] ORIGINAL:CURRENT ...");
    return 2;
}

// In multiplayer this process becomes the master client, so IsMasterClientOrSingleplayer is true
// in both modes.
GameManager.multiplayer = PhotonNetwork.IsMasterClient = multiplayer;
RunManager.Boot();
Chainloader.LoadPlugins(typeof(RepairDrone.Plugin).Assembly);
// This first frame delivers Start, and StatsManager's Start registers item and itemsPurchased in
// dictionaryOfDictionaries. LoadGame fills only the dictionaries registered by then, so the save
// is read after this frame.
Engine.RunFrame(Frame);
var stats = StatsManager.instance;
// A save file that does not exist yet is skipped here; it is created by SaveGame at the end.
if (save is not null && File.Exists(save))
{
    stats.LoadGame(save);
    Console.WriteLine($"Loaded {save}.");
}

RunManager.ChangeLevel(LevelKind.Shop);
ShopManager.instance.GetAllItemsFromStatsManager();
Console.WriteLine("Shop: " + string.Join(", ", ShopManager.instance.potentialItems.Select(item => item.itemName)));
// The indexer throws KeyNotFoundException if the plugin did not register an item under this name.
var repairDrone = stats.itemDictionary["Item Drone Repair"];
// Instance names have the form "name/count", as BuyItem builds them. A drone owned through the
// loaded save is reused; otherwise one is bought, e.g. "…/1".
var instanceName = stats.item.Keys.FirstOrDefault(name => name.StartsWith(repairDrone.name + "/")) ?? stats.BuyItem(repairDrone);

RunManager.ChangeLevel(LevelKind.Level);
// SpawnItem looks up the item by the part of the instance name before its last '/'.
var drone = RunManager.SpawnItem(instanceName);
// This frame delivers Start to the spawned components before their state is printed.
Engine.RunFrame(Frame);
var attributes = drone.GetComponent<ItemAttributes>();
var battery = drone.GetComponent<ItemBattery>();
var toggle = drone.GetComponent<ItemToggle>();
// The vanilla prefab is loaded so its material colour can be printed next to the clone's.
var vanilla = Resources.Load<GameObject>("items/Item Drone Indestructible");
Console.WriteLine($"Spawned {attributes.item.itemName} as {instanceName}: icon generated {(bool)attributes.generatedIcon}, " +
    $"icon maker inactive {!drone.GetComponentInChildren<SemiIconMaker>(true).gameObject.activeSelf}.");
Console.WriteLine($"Material {drone.GetComponent<Renderer>().sharedMaterial.color}; vanilla drone {vanilla.GetComponent<Renderer>().sharedMaterial.color}.");
Console.WriteLine(Charge("Battery"));

foreach (var (original, current) in valuables)
{
    var valuable = RunManager.SpawnValuable(original, current);
    toggle.ToggleItem(true, -1);
    // The loop ends as soon as the drone switches itself off, or after about 60 simulated seconds.
    for (var time = 0f; toggle.toggleState && time < 60f; time += Frame)
        Engine.RunFrame(Frame);
    Console.WriteLine(FormattableString.Invariant($"Valuable {original}:{current} -> {valuable.GetComponent<ValuableObject>().dollarValueCurrent}, ") +
        (toggle.toggleState ? "drone still on after 60 s; " : "drone switched itself off; ") + Charge("battery"));
    // The drone is switched off and the valuable destroyed, so the next pass starts with a fresh
    // target.
    toggle.ToggleItem(false, -1);
    Object.Destroy(valuable.gameObject);
}

if (charge)
{
    var station = new GameObject("Charging Station").AddComponent<ChargingStation>();
    station.items.Add(battery);
    // before starts at -1, so at least one frame runs. The loop ends on the first frame that
    // leaves batteryLife unchanged, and would not end while it keeps changing.
    for (var before = -1f; battery.batteryLife != before;)
    {
        before = battery.batteryLife;
        Engine.RunFrame(Frame);
    }
    Console.WriteLine(Charge("Charging station stopped:"));
}

if (save is not null)
{
    stats.SaveGame(save);
    // The charge is stored as an int holding the float's bits, so Int32BitsToSingle gives back the
    // exact float, and the R format prints it so it round-trips. A missing key throws.
    var saved = BitConverter.Int32BitsToSingle(stats.dictionaryOfDictionaries["ralvaliaRepairDroneBatteryV1"][instanceName]);
    Console.WriteLine(FormattableString.Invariant($"Saved {save}: {instanceName} charge {saved:R}%."));
}
return 0;

// Charge reads the battery captured above and prints the percentage with four decimals.
string Charge(string label) => FormattableString.Invariant($"{label} {battery.batteryLife:F4}% with {battery.BatteryBarsGet()} bars.");
