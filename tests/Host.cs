/*
 * Starts the stand-in game and the plugin once for the whole run, through the loader: first before
 * the game has booted, so there is no vanilla drone and the start fails, then after it. Patches and
 * the plugin's statics live for the whole process, so tests run one at a time, each in a new game
 * and a fresh level.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Photon.Pun;
using RepairDrone;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class Host
{
    internal static readonly BaseUnityPlugin FailedPlugin;
    internal static readonly string FailedLog;
    internal static readonly bool PatchedAfterFailure;
    internal static readonly string StartLog;
    internal static readonly string SaveFile = Path.Combine(Path.GetTempPath(), "RepairDrone.tests.sav");

    static Host()
    {
        BaseUnityPlugin? plugin = null;
        FailedLog = Capture(() => plugin = Chainloader.LoadPlugins(typeof(Plugin).Assembly).Single());
        FailedPlugin = plugin!;
        PatchedAfterFailure = Harmony.HasAnyPatches(Plugin.PluginGuid);
        RunManager.Boot();
        StartLog = Capture(() => Chainloader.LoadPlugins(typeof(Plugin).Assembly));
        Engine.RunFrame(0.1f);
    }

    internal static string Capture(Action action)
    {
        var output = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(output);
        }
        return log.ToString();
    }

    internal static void NewLevel(LevelKind kind = LevelKind.Level, bool multiplayer = false, bool master = false)
    {
        RunManager.ChangeLevel(kind);
        GameManager.multiplayer = multiplayer;
        PhotonNetwork.IsMasterClient = master;
        foreach (var dictionary in StatsManager.instance.dictionaryOfDictionaries.Values)
            dictionary.Clear();
    }

    internal static GameObject Drone(string? instanceName = null)
    {
        var drone = RunManager.SpawnItem(instanceName ?? StatsManager.instance.BuyItem(RepairShopRegistration.Item!));
        Engine.RunFrame(0.1f);
        return drone;
    }

    /// <summary>Switches the drone on and runs 0.1 s frames until it switches itself off or 60 s pass.</summary>
    internal static int Repair(GameObject drone)
    {
        var toggle = drone.GetComponent<ItemToggle>();
        toggle.ToggleItem(true, -1);
        var frames = 0;
        for (; toggle.toggleState && frames < 600; frames++)
            Engine.RunFrame(0.1f);
        return frames;
    }

    internal static float Record(string instanceName) =>
        RepairBatterySave.TryRestore(RepairStatsPatch.Records(StatsManager.instance), instanceName, out var percent) ? percent : -1f;
}
