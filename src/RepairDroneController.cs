/*
 * Drives one repair drone on the host or in singleplayer. Each frame it syncs its energy from the
 * battery and decides whether the drone is switched on and latched to a damaged valuable. On each
 * pulse it asks the repair service to heal, then charges the battery only for the value actually
 * restored. The pulse clock times heals per target, the energy object holds the charge at double
 * precision, and the shop item component restores and records the charge. Every stop condition
 * switches the drone off rather than waiting.
 */
namespace RepairDrone;

using System;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

internal sealed class RepairDroneController : MonoBehaviour, ITargetingCondition
{
    private static readonly AccessTools.FieldRef<ItemDrone, PhysGrabObject> Target =
        AccessTools.FieldRefAccess<ItemDrone, PhysGrabObject>("magnetTargetPhysGrabObject");
    private static readonly AccessTools.FieldRef<ItemEquippable, bool> Equipped =
        AccessTools.FieldRefAccess<ItemEquippable, bool>("isEquipped");
    private static readonly AccessTools.FieldRef<ItemDrone, bool> MagnetActive =
        AccessTools.FieldRefAccess<ItemDrone, bool>("magnetActive");
    private static readonly AccessTools.FieldRef<ItemBattery, int> BatteryBars =
        AccessTools.FieldRefAccess<ItemBattery, int>("batteryLifeInt");

    private readonly RepairPulseClock _clock = new();
    private readonly RepairEnergy _energy = new();
    private RepairService? _owner;
    private ManualLogSource? _log;
    private ItemDrone? _drone;
    private ItemEquippable? _equippable;
    private ItemToggle? _toggle;
    private PhysGrabObject? _body;
    private ItemBattery? _battery;
    private PhysGrabObject? _previousTarget;

    private void Start()
    {
        // The controller initializes itself only on objects that carry a RepairShopItem. Without
        // an owner, Update does nothing.
        if (_owner is null && GetComponent<RepairShopItem>())
        {
            var owner = RepairService.Instance;
            if (owner is not null)
                Initialize(owner, owner.Log);
        }
    }

    internal void Initialize(RepairService owner, ManualLogSource log)
    {
        _owner = owner;
        _log = log;
        _drone = GetComponent<ItemDrone>();
        _equippable = GetComponent<ItemEquippable>();
        _toggle = GetComponent<ItemToggle>();
        _body = GetComponent<PhysGrabObject>();
        _battery = GetComponent<ItemBattery>();
        if (!_drone || !_equippable || !_toggle || !_body || !_battery)
            throw new System.InvalidOperationException("The repair drone is missing a required vanilla component.");

        // Restricts the vanilla magnet to valuables and turns off automatic drain, so the charge
        // falls only through RepairEnergy.Consume.
        _drone.targetValuables = true;
        _drone.targetPlayers = _drone.targetEnemies = _drone.targetNonValuables = false;
        _battery.autoDrain = false;
    }

    /// <summary>
    /// Accepts a candidate only while repair is enabled and the object is a live, active valuable
    /// below its original value.
    /// </summary>
    public bool CustomTargetingCondition(GameObject target)
    {
        return _owner is not null && _owner.DroneEnabled && target &&
            RepairService.NeedsRepair(target.GetComponent<PhysGrabObject>());
    }

    private void Update()
    {
        if (_owner is null || !SemiFunc.IsMasterClientOrSingleplayer())
            return;
        try
        {
            // The battery is observed first, so a charge set elsewhere, such as a save restore, is
            // adopted before this frame's budget is taken.
            _energy.Observe(_battery!.batteryLife);
            var shopItem = GetComponent<RepairShopItem>();
            // Until the saved charge has been restored nothing is spent, so a default full battery
            // is never drained in its place.
            if (shopItem && !shopItem.BatteryReady)
            {
                ResetProgress();
                return;
            }
            if (!_owner.DroneEnabled || Equipped(_equippable!) || !_toggle!.toggleState || _body!.dead)
            {
                ResetProgress();
                if (!_owner.DroneEnabled && _toggle!.toggleState)
                    _toggle.ToggleItem(false, -1);
                return;
            }
            if (_energy.Percent <= 0.0)
            {
                StopRepair("Battery is empty.");
                return;
            }

            _body.OverrideZeroGravity(0.1f);
            _body.OverrideDrag(1f, 0.1f);
            _body.OverrideAngularDrag(10f, 0.1f);
            var target = Target(_drone!);
            // The drone counts as connected only while the target is alive and active, the magnet
            // is on, and the drone is attached or returning.
            var connected = target && !target!.dead &&
                target.gameObject.activeInHierarchy &&
                MagnetActive(_drone!) &&
                (_drone!.currentState == ItemDrone.State.Attached ||
                    _drone.currentState == ItemDrone.State.Return);
            // The clock is keyed by the target's instance ID, so switching valuables restarts the
            // interval; 0 stands for no target.
            var pulse = _clock.AdvanceConnection(target ? target!.GetInstanceID() : 0, connected, UnityEngine.Time.deltaTime, _owner.DroneInterval);
            if (!connected)
            {
                _previousTarget = null;
                return;
            }
            if (_previousTarget != target)
            {
                _previousTarget = target;
                _log!.LogDebug("Repair drone connected to a valuable.");
            }
            // This is checked every frame, not just on pulses, so a valuable healed by other means
            // switches the drone off at once.
            if (!RepairService.NeedsRepair(target))
            {
                StopRepair("Target is fully repaired.");
                return;
            }
            if (!pulse)
                return;
            // With capacity 12000 and a full battery, the budget is min(500, 12000) = 500.
            // Applying 500 leaves 100 − 500·100/12000 ≈ 95.83%.
            var capacity = _owner.FullChargeRepairValue;
            var budget = _energy.Budget(capacity, _owner.DroneAmount);
            var applied = _owner.Repair(target!, budget);
            // The battery is charged for the measured increase, not the request, so a heal that
            // lands short costs less.
            _battery!.batteryLife = _energy.Consume(applied, capacity);
            if (shopItem)
                shopItem.Capture();
            _log!.LogDebug(FormattableString.Invariant($"Repair battery: applied={applied:R} remaining={_energy.Percent:F6}% capacity={capacity:R}."));
            // A pulse that restores nothing stops the drone instead of retrying every interval at
            // no cost.
            if (_energy.Percent <= 0.0)
                StopRepair("Battery is empty.");
            else if (applied <= 0f)
                StopRepair("No repair was observed; stopped without retrying.");
            else if (!RepairService.NeedsRepair(target))
                StopRepair("Target is fully repaired.");
        }
        catch (System.Exception error)
        {
            // After an error the component is disabled and the drone switched off, so the failing
            // frame does not repeat every frame.
            enabled = false;
            _log!.LogError($"Repair drone disabled: {error}");
            _toggle!.ToggleItem(false, -1);
        }
    }

    private void StopRepair(string reason)
    {
        ResetProgress();
        _toggle!.ToggleItem(false, -1);
        _log!.LogDebug("Repair drone stopped: " + reason);
    }

    private void ResetProgress()
    {
        // Clearing the clock makes the next connection wait a full interval before its first heal.
        _clock.Reset();
        _previousTarget = null;
    }
}
