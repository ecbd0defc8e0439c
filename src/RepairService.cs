/*
 * Performs the actual heal of a valuable. It reads the valuable's current and original value
 * through private fields and sizes the request with RepairAmount. It heals through the vanilla RPC
 * in multiplayer, or through the local heal logic in singleplayer, and reports the measured
 * increase. One instance is created at startup and published as Instance for the controllers,
 * patches and registration, which read the tuning through it.
 */
namespace RepairDrone;

using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

internal sealed class RepairService
{
    private static readonly AccessTools.FieldRef<ValuableObject, float> Current =
        AccessTools.FieldRefAccess<ValuableObject, float>("dollarValueCurrent");
    private static readonly AccessTools.FieldRef<ValuableObject, float> Original =
        AccessTools.FieldRefAccess<ValuableObject, float>("dollarValueOriginal");
    private static readonly System.Action<PhysGrabObjectImpactDetector, float, Vector3> HealLocal =
        AccessTools.MethodDelegate<System.Action<PhysGrabObjectImpactDetector, float, Vector3>>(
            AccessTools.DeclaredMethod(typeof(PhysGrabObjectImpactDetector), "HealLogic", new[] { typeof(float), typeof(Vector3) })!);

    internal static RepairService? Instance { get; private set; }
    internal ManualLogSource Log { get; }
    internal RepairSettings Settings { get; }
    internal bool DroneEnabled => true;
    internal float DroneAmount => Settings.AmountPerPulse;
    internal float DroneInterval => Settings.PulseSeconds;
    internal float FullChargeRepairValue => Settings.FullChargeRepairValue;
    internal bool PreferInShop => Settings.PreferInShop;

    internal RepairService(ManualLogSource log, RepairSettings settings)
    {
        // The RPC is checked up front because Repair sends HealRPC by name. An incompatible
        // signature throws before Instance is set, so plugin startup fails.
        var rpc = AccessTools.DeclaredMethod(typeof(PhysGrabObjectImpactDetector), "HealRPC", new[] { typeof(float), typeof(Vector3), typeof(PhotonMessageInfo) });
        if (rpc is null || !rpc.IsDefined(typeof(PunRPC), false))
            throw new System.MissingMethodException("The vanilla HealRPC signature is incompatible.");
        Log = log;
        Settings = settings;
        Instance = this;
    }

    internal static bool NeedsRepair(PhysGrabObject? target)
    {
        if (!target || target!.dead || !target.gameObject.activeInHierarchy)
            return false;
        var value = target.GetComponent<ValuableObject>();
        // A budget of 1 turns any positive gap into a positive request, so even a fraction of a
        // dollar counts as damage.
        return value && RepairAmount.Request(Current(value), Original(value), 1f) > 0f;
    }

    internal static string DescribeValue(PhysGrabObject? target)
    {
        var value = target ? target!.GetComponent<ValuableObject>() : null;
        return value is not null && value
            ? System.FormattableString.Invariant($"current={Current(value):R} original={Original(value):R}")
            : "value=unavailable";
    }

    internal float Repair(PhysGrabObject target, float budget)
    {
        // Only the host or singleplayer may heal; clients get 0 and so are never charged.
        if (!target || target.dead || (GameManager.Multiplayer() && !PhotonNetwork.IsMasterClient))
            return 0f;
        var value = target.GetComponent<ValuableObject>();
        var detector = target.GetComponent<PhysGrabObjectImpactDetector>();
        if (!value || !detector || !detector.isValuable)
            return 0f;

        var before = Current(value);
        var original = Original(value);
        var request = RepairAmount.Request(before, original, budget);
        var view = detector.GetComponent<PhotonView>();
        // A ViewID of 0 means the view is not registered on the network, so the RPC could not be
        // routed.
        if (GameManager.Multiplayer() && (!view || view.ViewID == 0))
        {
            Log.LogWarning("Repair: the target valuable has no registered PhotonView.");
            return 0f;
        }

        if (request > 0f)
        {
            // RpcTarget.All also runs the RPC on this client immediately, so the value read just
            // after already includes the heal.
            if (GameManager.Multiplayer())
                view.RPC("HealRPC", RpcTarget.All, request, target.centerPoint);
            else
                HealLocal(detector, request, target.centerPoint);
        }

        var after = Current(value);
        // The charge is based on this measured difference, so a heal that lands only partly, or
        // not at all, costs only what it restored.
        var applied = RepairAmount.Applied(before, after);
        Log.LogDebug(System.FormattableString.Invariant($"Repair: view={(view ? view!.ViewID : 0)} before={before:R} original={original:R} requested={request:R} after={after:R} applied={applied:R}."));
        if (request > 0f && applied <= 0f)
            Log.LogWarning("Repair: no local increase observed; no success or resource charge recorded.");
        return applied;
    }
}
