/*
 * The rules the jobs rest on: heal sizing, energy, pulse timing and save records, then the
 * controller's stop conditions, repairs in multiplayer, the record rules and the icon's early exits.
 */
using System;
using System.Collections.Generic;
using RepairDrone;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class RuleTests
{
    /// <summary>
    /// Request is the smaller of the gap rounded up and the budget floored: 1000.4 − 700 = 300.4
    /// gives min(301, 500) = 301 but min(301, 300) = 300, a 1000 gap with 250.7 gives 250, and no
    /// gap or NaN gives 0.
    /// </summary>
    [Theory]
    [InlineData(700f, 1000.4f, 500f, 301f)]
    [InlineData(0f, 1000f, 250.7f, 250f)]
    [InlineData(700f, 1000.4f, 300.7f, 300f)]
    [InlineData(1000f, 1000f, 500f, 0f)]
    [InlineData(float.NaN, 1000f, 500f, 0f)]
    public void RequestRoundsAGapWithinTheBudgetUpAndFloorsTheBudget(float current, float original, float budget, float expected) =>
        Assert.Equal(expected, RepairAmount.Request(current, original, budget));

    [Fact]
    public void AppliedCountsOnlyAnIncrease()
    {
        // Applied is after minus before when that is positive: 4000 − 3900.5 = 99.5, and a drop
        // gives 0.
        Assert.Equal(99.5f, RepairAmount.Applied(3900.5f, 4000f));
        Assert.Equal(0f, RepairAmount.Applied(4000f, 3900.5f));
    }

    [Fact]
    public void EnergyKeepsItsPrecisionSpendsItsWorthAndZeroesAWorthlessRemainder()
    {
        var energy = new RepairEnergy();
        // Consume(500, 12000) takes 500·100/12000 points off a full 100, and Percent keeps that
        // double result exactly once observed back.
        energy.Observe(energy.Consume(500f, 12000f));
        Assert.Equal(100.0 - 500.0 * 100.0 / 12000.0, energy.Percent);
        energy.Observe(150f);
        Assert.Equal(100.0, energy.Percent);
        energy.Observe(2f);
        // At 2 % the budget is 2 % of 12000 = 240, below the 500 asked for.
        Assert.Equal(240f, energy.Budget(12000f, 500f));
        energy.Observe(0.005f);
        // 0.005 % of 12000 is 0.6, under one whole unit, and Consume then reports a charge of 0
        // even with nothing spent.
        Assert.Equal(0f, energy.Consume(0f, 12000f));
    }

    [Theory]
    [InlineData(50f, 3)]
    [InlineData(0.1f, 1)]
    [InlineData(0f, 0)]
    [InlineData(150f, 6)]
    public void DisplayBarsRoundPartialBarsUp(float percent, int bars) => Assert.Equal(bars, RepairEnergy.DisplayBars(percent, 6));

    [Fact]
    public void OnlyAChargeBelow100NeedsCharging()
    {
        Assert.True(RepairEnergy.NeedsCharge(99.9f));
        Assert.False(RepairEnergy.NeedsCharge(100f));
        Assert.False(RepairEnergy.NeedsCharge(float.NaN));
    }

    [Fact]
    public void ClockFiresOncePerIntervalAndStartsOverOnAnyChange()
    {
        var clock = new RepairPulseClock();
        // 0.6 alone is short of the 1 s interval; the second 0.6 reaches 1.2 and fires.
        Assert.False(clock.AdvanceConnection(0, true, 0.6f, 1f));
        Assert.True(clock.AdvanceConnection(0, true, 0.6f, 1f));
        // 0.9 after a pulse does not fire, so no leftover 0.2 carries over.
        Assert.False(clock.AdvanceConnection(0, true, 0.9f, 1f));
        // A new connection id starts the count over, dropping the 0.9.
        Assert.False(clock.AdvanceConnection(7, true, 0.6f, 1f));
        // A disconnect resets it too, so the next 0.6 is again short.
        Assert.False(clock.AdvanceConnection(7, false, 0f, 1f));
        Assert.False(clock.AdvanceConnection(7, true, 0.6f, 1f));
        // A NaN step never fires and also clears the count, so a later 0.6 alone stays short.
        Assert.False(clock.Advance(float.NaN, 1f));
        Assert.False(clock.Advance(0.6f, 1f));
    }

    [Fact]
    public void SaveRecordsKeepExactBitsAndIgnoreInvalidValues()
    {
        var records = new Dictionary<string, int>();
        // Records store a float's bits in an int, so 83.333336 comes back bit for bit.
        RepairBatterySave.Capture(records, "drone", 83.333336f);
        // A percent over 100 and an empty name are not recorded, leaving one entry.
        RepairBatterySave.Capture(records, "drone", 150f);
        RepairBatterySave.Capture(records, "", 50f);
        Assert.True(RepairBatterySave.TryRestore(records, "drone", out var percent) && percent == 83.333336f);
        Assert.Single(records);
        records["broken"] = BitConverter.SingleToInt32Bits(float.NaN);
        Assert.False(RepairBatterySave.TryRestore(records, "broken", out _));
        Assert.False(RepairBatterySave.TryRestore(records, "missing", out _));
    }

    [Fact]
    public void DroneStopsWhenTheBatteryRunsOutOrIsEmpty()
    {
        Host.NewLevel();
        var drone = Host.Drone();
        var battery = drone.GetComponent<ItemBattery>();
        battery.batteryLife = 2f;
        var value = RunManager.SpawnValuable(5000f, 3000f).GetComponent<ValuableObject>();
        var log = Host.Capture(() => Host.Repair(drone));
        // At 2 % the budget is 240, so the 2000 gap gets one 240 heal, 3000 to 3240, that spends
        // the whole battery.
        Assert.Equal((3240f, 0f), (value.dollarValueCurrent, battery.batteryLife));
        Assert.Contains("Repair drone stopped: Battery is empty.", log);
        // With an empty battery the drone switches off after a single frame and heals nothing.
        Assert.Equal(1, Host.Repair(drone));
        Assert.Equal(3240f, value.dollarValueCurrent);
    }

    [Fact]
    public void DroneStopsAtOnceWhenTheTargetIsHealedByOtherMeans()
    {
        Host.NewLevel();
        var drone = Host.Drone();
        var value = RunManager.SpawnValuable(5000f, 3000f).GetComponent<ValuableObject>();
        drone.GetComponent<ItemToggle>().ToggleItem(true, -1);
        Engine.RunFrame(0.1f);
        value.dollarValueCurrent = 5000f;
        // The first frame fired no pulse, so the drone stops on this frame without spending any
        // charge.
        var log = Host.Capture(() => Engine.RunFrame(0.1f));
        Assert.False(drone.GetComponent<ItemToggle>().toggleState);
        Assert.Contains("Repair drone stopped: Target is fully repaired.", log);
        Assert.Equal(100f, drone.GetComponent<ItemBattery>().batteryLife);
    }

    [Fact]
    public void MultiplayerHostHealsThroughTheViewAndStopsWithoutARegisteredOne()
    {
        Host.NewLevel(multiplayer: true, master: true);
        var drone = Host.Drone();
        var valuable = RunManager.SpawnValuable(1000f, 500f);
        var log = Host.Capture(() => Host.Repair(drone));
        Assert.Equal(1000f, valuable.GetComponent<ValuableObject>().dollarValueCurrent);
        // The host heals through the valuable's PhotonView and logs its ViewID.
        Assert.Contains($"Repair: view={valuable.GetComponent<Photon.Pun.PhotonView>().ViewID} before=500 ", log);
        Object.Destroy(valuable.gameObject);
        var unregistered = RunManager.SpawnValuable(1000f, 500f);
        unregistered.GetComponent<Photon.Pun.PhotonView>().ViewID = 0;
        log = Host.Capture(() => Host.Repair(drone));
        Assert.Equal(500f, unregistered.GetComponent<ValuableObject>().dollarValueCurrent);
        Assert.Contains("Repair: the target valuable has no registered PhotonView.", log);
        Assert.Contains("Repair drone stopped: No repair was observed; stopped without retrying.", log);
    }

    [Fact]
    public void ClientNeverHealsAndIsNeverCharged()
    {
        Host.NewLevel(multiplayer: true);
        var drone = Host.Drone();
        var valuable = RunManager.SpawnValuable(1000f, 500f);
        Host.Repair(drone);
        // On a client the repair call itself returns 0, so neither the value nor the battery
        // changes.
        Assert.Equal(0f, RepairService.Instance!.Repair(valuable, 500f));
        Assert.Equal((500f, 100f), (valuable.GetComponent<ValuableObject>().dollarValueCurrent, drone.GetComponent<ItemBattery>().batteryLife));
    }

    [Theory]
    [InlineData(LevelKind.Shop, false)]
    [InlineData(LevelKind.Arena, false)]
    [InlineData(LevelKind.Level, true)]
    public void NoRestoreOrRecordInShopOrArenaRunsOrOnAClient(LevelKind kind, bool client)
    {
        Host.NewLevel(kind, multiplayer: client);
        var name = StatsManager.instance.BuyItem(RepairShopRegistration.Item!);
        RepairBatterySave.Capture(RepairStatsPatch.Records(StatsManager.instance), name, 40f);
        // Here the spawn keeps 100 % instead of restoring 40, and leaves the record of 40 in
        // place.
        Assert.Equal(100f, Host.Drone(name).GetComponent<ItemBattery>().batteryLife);
        Assert.Equal(40f, Host.Record(name));
    }

    [Fact]
    public void UnownedDroneGetsNoRecord()
    {
        Host.NewLevel();
        Host.Drone("Item Drone Repair/99");
        Assert.Empty(RepairStatsPatch.Records(StatsManager.instance));
    }

    [Theory]
    [InlineData(LevelKind.Level, -1f)]
    [InlineData(LevelKind.Arena, 40f)]
    public void ItemRemoveDropsTheRecordOutsideArenaRuns(LevelKind kind, float expected)
    {
        Host.NewLevel(kind);
        var name = StatsManager.instance.BuyItem(RepairShopRegistration.Item!);
        RepairBatterySave.Capture(RepairStatsPatch.Records(StatsManager.instance), name, 40f);
        StatsManager.instance.ItemRemove(name);
        // -1 means no record: removing the item drops it in a level but not in an arena run.
        Assert.Equal(expected, Host.Record(name));
    }

    [Fact]
    public void SaveGameRecordsInactiveDronesFirst()
    {
        Host.NewLevel();
        var drone = Host.Drone();
        drone.SetActive(false);
        // The charge changes with no frame run, so only the save itself can record the 50.
        drone.GetComponent<ItemBattery>().batteryLife = 50f;
        StatsManager.instance.SaveGame(Host.SaveFile);
        Assert.Equal(50f, Host.Record(drone.GetComponent<ItemAttributes>().instanceName));
    }

    [Fact]
    public void IconIsNotRenderedOverAnIconOrWithoutAnIconMaker()
    {
        Host.NewLevel();
        var drone = Host.Drone();
        var attributes = drone.GetComponent<ItemAttributes>();
        var maker = drone.GetComponentInChildren<SemiIconMaker>(true).gameObject;
        var icon = attributes.icon;
        maker.SetActive(true);
        // Generate is an iterator driven to its end here; with the maker already active it changes
        // neither maker nor icon.
        for (var routine = drone.GetComponent<RepairInventoryIcon>().Generate(attributes); routine.MoveNext();) { }
        Assert.True(maker.activeSelf);
        Assert.Same(icon, attributes.icon);
        Object.Destroy(maker);
        attributes.icon = null!;
        // With the maker destroyed and the icon cleared, generation ends without setting an icon.
        for (var routine = drone.GetComponent<RepairInventoryIcon>().Generate(attributes); routine.MoveNext();) { }
        Assert.Null(attributes.icon);
    }
}
