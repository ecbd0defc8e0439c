/*
 * Turns a vanilla drone item into a host-side repair drone that raises valuables' current dollar
 * value back toward their original value in timed pulses, paid for from the item's battery.
 * Plugin.Awake builds the settings and the RepairService singleton, applies the Harmony patches
 * and registers the shop item, and undoes all patching if any step throws. Each frame on the host,
 * RepairDroneController uses RepairPulseClock to time pulses and RepairEnergy to turn the battery
 * percentage into a dollar budget. It then calls RepairService.Repair, which heals locally or
 * through HealRPC and reports the increase it actually observed. RepairShopItem and the battery
 * patches save and restore each delivered drone's battery percentage by its item instance name,
 * and the bar patch rounds partial bars up for these batteries.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Photon.Pun;
using HarmonyLib;
using REPOLib.Modules;
using UnityEngine;
using Random = System.Random;
namespace RepairDrone;
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInDependency("REPOLib","4.2.0")]
public sealed class Plugin : BaseUnityPlugin
{
    public const string PluginGuid="ralvalia.RepairDrone";
    public const string PluginName="RepairDrone";
    public const string PluginVersion="0.1.1";
    /// <summary>
    /// Harmony id equals the plugin GUID, so UnpatchSelf removes only the patches this plugin
    /// applied.
    /// </summary>
    readonly Harmony _harmony=new(PluginGuid);
    private void Awake()
    {
        // DontDestroyOnLoad only works on root objects, so the plugin object is detached first to
        // survive scene loads.
        transform.SetParent(null);
        gameObject.hideFlags=HideFlags.HideAndDontSave;
        DontDestroyOnLoad(gameObject);
        try
        {
            var settings=new RepairSettings(Config);
            // The constructor stores itself in RepairService.Instance, so the result is discarded;
            // it throws when HealRPC has an incompatible signature, which aborts setup through the
            // catch below.
            _=new RepairService(Logger,settings);
            // The service is created before patching so patched code that reads
            // RepairService.Instance finds it already set.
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
            Logger.LogInfo(PluginName+" v"+PluginVersion+" loaded.");
        }
        catch(Exception exception)
        {
            // Any failure removes every patch applied so far and disables the plugin, so no
            // partial setup stays active.
            _harmony.UnpatchSelf();
            enabled=false;
            Logger.LogError("Repair Drone initialization failed: "+exception);
        }
    }
    private void OnDestroy() => _harmony.UnpatchSelf();
}
// Safely limits the quantity restored by one battery pulse.
// A deficit whose round-up fits the budget is rounded up; otherwise the budget is rounded down.
internal static class RepairAmount
{
    internal static bool IsFinite(float value)=>!float.IsNaN(value)&&!float.IsInfinity(value);
    /// <summary>
    /// Returns the whole-dollar amount to request, or 0 for non-finite input, negative current, no
    /// deficit or a non-positive budget. Example: current 1200.4, original 1500, budget 500 gives
    /// deficit 299.6, ceiling 300 fits, so 300; with budget 250.7 the ceiling does not fit, so
    /// floor gives 250. A positive deficit always has a ceiling of at least 1, so a budget below
    /// one dollar yields 0.
    /// </summary>
    internal static float Request(float current,float original,float budget)
    {
        if(!IsFinite(current)||!IsFinite(original)||!IsFinite(budget)||current<0f||original<=current||budget<=0f)return 0f;
        var deficit=(double)original-current;
        return Math.Ceiling(deficit)<=budget?(float)Math.Ceiling(deficit):(float)Math.Floor(budget);
    }
    /// <summary>
    /// Counts only increases; an unchanged or lower value, or a non-finite or negative starting
    /// value, gives 0.
    /// </summary>
    internal static float Applied(float before,float after)
        =>!IsFinite(before)||!IsFinite(after)||before<0f||after<=before?0f:after-before;
}
[HarmonyPatch]
internal static class RepairBatteryBarsPatch
{
    /// <summary>
    /// Both battery methods get the same rewrite, so the update loop and visual refresh show the
    /// same bars.
    /// </summary>
    static IEnumerable<System.Reflection.MethodBase> TargetMethods(){
        yield return AccessTools.DeclaredMethod(typeof(ItemBattery),"Update");
        yield return AccessTools.DeclaredMethod(typeof(ItemBattery),"TryVisualUpdate");
    }
    // Round partial bars up for repair drone batteries so a small positive remainder still shows a bar.
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        // Each Mathf.Round call is replaced by pushing the ItemBattery instance and calling Round,
        // whose first parameter takes the float already on the stack. Labels and exception blocks
        // move to the new first instruction so branches aimed at the old call still land
        // correctly.
        var round=AccessTools.Method(typeof(Mathf),nameof(Mathf.Round));
        var replacement=AccessTools.Method(typeof(RepairBatteryBarsPatch),nameof(Round));
        var chargeLimit=AccessTools.Method(typeof(RepairBatteryBarsPatch),nameof(ChargeLimit));
        var replacements=0;
        foreach(var instruction in instructions)
        {
            if(instruction.Calls(round))
            {
                yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction).MoveBlocksFrom(instruction);
                yield return new CodeInstruction(OpCodes.Call,replacement);
                replacements++;
                continue;
            }
            yield return instruction;
            // After a 99 constant is pushed, ChargeLimit receives it with the battery and leaves
            // 99 or replaces it with 100.
            if(instruction.opcode==OpCodes.Ldc_R4&&instruction.operand is float value&&value==99f)
            {
                // Raise the 99 threshold to 100 for repair drone batteries.
                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return new CodeInstruction(OpCodes.Call,chargeLimit);
            }
        }
        // Failing when nothing matched makes PatchAll throw, so Awake removes all patches rather
        // than running with the battery methods left unpatched.
        if(replacements==0)throw new MissingMethodException("No battery rounding calls were found.");
    }
    /// <summary>
    /// Example: 2.3 scaled bars shows 3 for a repair drone on the host, while Mathf.Round would
    /// show 2; clients and other batteries keep vanilla rounding.
    /// </summary>
    static float Round(float value,ItemBattery battery)
        =>SemiFunc.IsMasterClientOrSingleplayer()&&battery.GetComponent<RepairDroneController>()
            ?RepairEnergy.DisplayBars(value):Mathf.Round(value);
    static float ChargeLimit(float value,ItemBattery battery)
        =>SemiFunc.IsMasterClientOrSingleplayer()&&battery.GetComponent<RepairDroneController>()?100f:value;
}
internal static class RepairBatterySave
{
    internal const string DictionaryKey="ralvaliaRepairDroneBatteryV1";
    /// <summary>
    /// Stores the float's raw bits in the int dictionary so the exact value survives the round
    /// trip; empty names and values outside 0 to 100 are ignored, and an existing record is
    /// overwritten.
    /// </summary>
    internal static void Capture(IDictionary<string,int> records,string name,float percent)
    {
        if(string.IsNullOrEmpty(name)||!RepairAmount.IsFinite(percent)||percent<0f||percent>100f)return;
        records[name]=BitConverter.SingleToInt32Bits(percent);
    }
    /// <summary>
    /// Returns false and 0 when the name is empty, has no record, or decodes to a non-finite or
    /// out-of-range value.
    /// </summary>
    internal static bool TryRestore(IDictionary<string,int> records,string name,out float percent)
    {
        percent=0f;
        if(string.IsNullOrEmpty(name)||!records.TryGetValue(name,out var bits))return false;
        var value=BitConverter.Int32BitsToSingle(bits);
        if(!RepairAmount.IsFinite(value)||value<0f||value>100f)return false;
        percent=value;
        return true;
    }
}
// Host-side drone controller. Each pulse restores a bounded amount of the target's lost
// dollar value and drains the battery by the amount actually applied.
internal sealed class RepairDroneController:MonoBehaviour,ITargetingCondition
{
    static readonly AccessTools.FieldRef<ItemDrone,PhysGrabObject> Target=AccessTools.FieldRefAccess<ItemDrone,PhysGrabObject>("magnetTargetPhysGrabObject");
    static readonly AccessTools.FieldRef<ItemEquippable,bool> Equipped=AccessTools.FieldRefAccess<ItemEquippable,bool>("isEquipped");
    static readonly AccessTools.FieldRef<ItemDrone,bool> MagnetActive=AccessTools.FieldRefAccess<ItemDrone,bool>("magnetActive");
    static readonly AccessTools.FieldRef<ItemBattery,int> BatteryBars=AccessTools.FieldRefAccess<ItemBattery,int>("batteryLifeInt");
    /// <summary>
    /// _owner stays null until Initialize runs, and Update does nothing while it is null.
    /// </summary>
    RepairService? _owner;ManualLogSource _log=null!;ItemDrone _drone=null!;ItemEquippable _equippable=null!;ItemToggle _toggle=null!;
    PhysGrabObject _body=null!;ItemBattery _battery=null!;PhysGrabObject? _previousTarget;
    readonly RepairPulseClock _clock=new();
    readonly RepairEnergy _energy=new();

    void Start()
    {
        // Self-initializes shop-delivered drones that nothing else has initialized, using the
        // service singleton.
        if(_owner==null&&GetComponent<RepairShopItem>())
        {
            var owner=RepairService.Instance;
            if(owner!=null)Initialize(owner,owner.Log);
        }
    }

    internal void Initialize(RepairService owner,ManualLogSource log)
    {
        _owner=owner;_log=log;_drone=GetComponent<ItemDrone>();_equippable=GetComponent<ItemEquippable>();
        _toggle=GetComponent<ItemToggle>();_body=GetComponent<PhysGrabObject>();_battery=GetComponent<ItemBattery>();
        if(_drone==null||_equippable==null||_toggle==null||_body==null||_battery==null)
            throw new InvalidOperationException("The repair drone is missing a required vanilla component.");
        // Restricts targeting to valuables; automatic drain is off so the battery only drops
        // through Consume after a repair.
        _drone.targetValuables=true;_drone.targetPlayers=_drone.targetEnemies=_drone.targetNonValuables=false;
        _battery.autoDrain=false;
    }
    /// <summary>
    /// Lets the drone lock only onto valuables that still have a positive deficit.
    /// </summary>
    public bool CustomTargetingCondition(GameObject target)
        => _owner!=null&&_owner.DroneEnabled&&target&&RepairService.NeedsRepair(target.GetComponent<PhysGrabObject>());

    void Update()
    {
        if(_owner==null||!SemiFunc.IsMasterClientOrSingleplayer())return;
        try
        {
            // Picks up battery changes made elsewhere before this frame's budget is computed.
            _energy.Observe(_battery.batteryLife);
            // Wait until the delivered item's saved battery level has been restored.
            var ready=GetComponent<RepairShopItem>();
            // Until the saved battery level has been restored, no pulse progress accumulates.
            if(ready&&!ready.BatteryReady)
            {
                ResetProgress();
                return;
            }
            if(!_owner.DroneEnabled||Equipped(_equippable)||!_toggle.toggleState||_body.dead)
            {
                ResetProgress();
                if(!_owner.DroneEnabled&&_toggle.toggleState)_toggle.ToggleItem(false,-1);
                return;
            }
            if(_energy.Percent<=0.0){StopRepair("Battery is empty.");return;}
            // The overrides last 0.1 seconds and are renewed every active frame, so they lapse
            // shortly after the drone stops.
            _body.OverrideZeroGravity(.1f);_body.OverrideDrag(1f,.1f);_body.OverrideAngularDrag(10f,.1f);
            var target=Target(_drone);
            // The drone is connected while its magnet holds a live target in the magnet or psychic state.
            var connected=target&&!target.dead&&target.gameObject.activeInHierarchy&&MagnetActive(_drone)
                &&(_drone.currentState==ItemDrone.State.Magnet||_drone.currentState==ItemDrone.State.Psychic);
            // The clock is advanced before the connection check returns, so losing the target
            // resets the timer; a missing target is passed as id 0.
            var shouldRepair=_clock.AdvanceConnection(target?target.GetInstanceID():0,connected,Time.deltaTime,_owner.DroneInterval);
            if(!connected){_previousTarget=null;return;}
            if(_previousTarget!=target){_previousTarget=target;_log.LogDebug("Repair drone connected to a valuable.");}
            if(!RepairService.NeedsRepair(target)){StopRepair("Target is fully repaired.");return;}
            if(!shouldRepair)return;
            var capacity=_owner.FullChargeRepairValue;
            // Example: 50% battery with 12000 capacity allows 6000, capped at the 500 pulse
            // amount; at 2% the budget is 240.
            var budget=_energy.Budget(capacity,_owner.DroneAmount);
            var applied=_owner.Repair(target,budget);
            // Only the observed increase is charged: 300 applied against 12000 capacity drops the
            // battery by 2.5 percent.
            _battery.batteryLife=_energy.Consume(applied,capacity);
            // Saves the new level after each pulse so the save matches the drained battery.
            if(ready)ready.Capture();
            _log.LogDebug(FormattableString.Invariant($"Repair battery: applied={applied:R} remaining={_energy.Percent:F6}% capacity={capacity:R}."));
            if(_energy.Percent<=0.0)StopRepair("Battery is empty.");
            else if(applied<=0f)StopRepair("No repair was observed; stopped without retrying.");
            else if(!RepairService.NeedsRepair(target))StopRepair("Target is fully repaired.");
        }
        catch(Exception exception)
        {
            // Any exception disables the controller and switches the drone off rather than
            // retrying each frame.
            enabled=false;_log.LogError("Repair drone disabled: "+exception);_toggle.ToggleItem(false,-1);
        }
    }

    void StopRepair(string reason){ResetProgress();_toggle.ToggleItem(false,-1);_log.LogDebug("Repair drone stopped: "+reason);}
    void ResetProgress(){_clock.Reset();_previousTarget=null;}
}
// Double-precision battery state and display bar rounding for repair.
internal sealed class RepairEnergy
{
    /// <summary>
    /// Kept in double so drains as small as one dollar (about 0.0083% of 12000) accumulate without
    /// float rounding loss.
    /// </summary>
    internal double Percent{get;private set;}=100.0;
    /// <summary>
    /// The last float written to or read from the battery, used to tell outside changes from our
    /// own writes.
    /// </summary>
    float _published=100f;

    internal void Observe(float batteryPercent)
    {
        // An unchanged float means nobody else touched the battery, so the more precise double is
        // kept; otherwise the new value is clamped to 0 to 100, with non-finite values becoming 0.
        if(batteryPercent==_published)return;
        Percent=RepairAmount.IsFinite(batteryPercent)?Math.Max(0.0,Math.Min(100.0,batteryPercent)):0.0;
        _published=(float)Percent;
    }

    internal float Budget(float capacity,float pulse)
    {
        // Converts the remaining percentage to dollars and caps it at one pulse; invalid or
        // non-positive inputs give no budget.
        if(!RepairAmount.IsFinite(capacity)||!RepairAmount.IsFinite(pulse)||capacity<=0f||pulse<=0f)return 0f;
        return (float)Math.Min(pulse,Percent*capacity/100.0);
    }

    internal float Consume(float applied,float capacity)
    {
        if(RepairAmount.IsFinite(applied)&&applied>0f&&RepairAmount.IsFinite(capacity)&&capacity>0f)
            Percent=Math.Max(0.0,Percent-applied*100.0/capacity);
        // A remainder worth less than one repairable dollar is exhausted.
        if(RepairAmount.IsFinite(capacity)&&capacity>0f&&Percent*capacity/100.0<0.999999)Percent=0.0;
        // Clears residue so the empty checks in Update compare against exactly zero.
        if(Percent<1e-10)Percent=0.0;
        _published=(float)Percent;
        return _published;
    }

    // Rounds partial bars up so a small positive remainder still shows a bar; whole values stay unchanged.
    internal static float DisplayBars(float scaledBars)
        =>RepairAmount.IsFinite(scaledBars)?(float)Math.Ceiling(Math.Max(0f,scaledBars-1e-6f)):0f;
}
internal sealed class RepairInventoryIcon:MonoBehaviour
{
    static readonly AccessTools.FieldRef<ItemAttributes,bool> HasIcon=
        AccessTools.FieldRefAccess<ItemAttributes,bool>("hasIcon");
    Texture2D? _renderedTexture;

    /// <summary>
    /// Replaces the vanilla icon coroutine; the finally block restores the battery visual and
    /// disables the icon maker whether rendering succeeds, fails or the coroutine ends early.
    /// </summary>
    internal System.Collections.IEnumerator Generate(ItemAttributes attributes)
    {
        // Hide the battery visual while rendering so the inventory icon does not contain
        // a detached oversized battery.
        yield return null; // Allow Awake and child renderer state to settle before the vanilla pose.
        var icon=GetComponentInChildren<SemiIconMaker>(true);
        var battery=GetComponentInChildren<BatteryVisualLogic>(true);
        var wasBatteryVisible=battery&&battery.gameObject.activeSelf;
        try
        {
            if(battery)battery.gameObject.SetActive(false);
            var sprite=icon.CreateIconFromRenderTexture(null);
            if(!sprite){RepairService.Instance?.Log.LogError("Repair Drone inventory icon rendering failed.");yield break;}
            // The texture is kept so OnDestroy can free it; hasIcon is set so the item reports an
            // icon.
            attributes.icon=sprite;_renderedTexture=sprite.texture;HasIcon(attributes)=true;
        }
        finally
        {
            if(battery)battery.gameObject.SetActive(wasBatteryVisible);
            // Leave the icon maker disabled after rendering.
            if(icon)icon.gameObject.SetActive(false);
        }
    }
    void OnDestroy(){if(_renderedTexture)Destroy(_renderedTexture);}
}
[HarmonyPatch(typeof(ItemAttributes),nameof(ItemAttributes.GenerateIcon))]
internal static class RepairInventoryIconPatch
{
    /// <summary>
    /// Returning false skips the vanilla method and hands back this coroutine; items without
    /// RepairInventoryIcon keep the vanilla icon.
    /// </summary>
    static bool Prefix(ItemAttributes __instance,ref System.Collections.IEnumerator __result)
    {
        var icon=__instance.GetComponent<RepairInventoryIcon>();
        if(!icon)return true;
        __result=icon.Generate(__instance);
        return false;
    }
}
// Times repair pulses per connected target on the host's frame clock.
internal sealed class RepairPulseClock
{
    /// <summary>
    /// A null target after Reset makes the next connection always count as new.
    /// </summary>
    float _elapsed;int? _target;
    internal void Reset(){_elapsed=0f;_target=null;}
    /// <summary>
    /// Switching targets restarts the interval, so a new valuable waits a full pulse before its
    /// first repair.
    /// </summary>
    internal bool AdvanceConnection(int target,bool connected,float delta,float interval)
    {
        if(!connected){Reset();return false;}
        if(_target!=target){Reset();_target=target;}
        return Advance(delta,interval);
    }
    /// <summary>
    /// Example: interval 1 with 0.4-second frames reaches 1.2 on the third frame, returns true, and
    /// drops the 0.2 surplus by resetting to zero.
    /// </summary>
    internal bool Advance(float delta,float interval)
    {
        // Invalid timing input resets the clock and never fires.
        if(!RepairAmount.IsFinite(delta)||!RepairAmount.IsFinite(interval)||delta<0f||interval<=0f){Reset();return false;}
        _elapsed+=delta;
        if(_elapsed<interval)return false;
        _elapsed=0f;
        return true;
    }
}
internal sealed class RepairService
{
    internal static RepairService? Instance{get;private set;}
    internal ManualLogSource Log{get;}
    internal RepairSettings Settings{get;}
    static readonly AccessTools.FieldRef<ValuableObject,float> Current=
        AccessTools.FieldRefAccess<ValuableObject,float>("dollarValueCurrent");
    static readonly AccessTools.FieldRef<ValuableObject,float> Original=
        AccessTools.FieldRefAccess<ValuableObject,float>("dollarValueOriginal");
    /// <summary>
    /// Direct delegate to the private heal logic, used in singleplayer where there is no network
    /// view to call through.
    /// </summary>
    static readonly Action<PhysGrabObjectImpactDetector,float,Vector3> HealLocal=
        AccessTools.MethodDelegate<Action<PhysGrabObjectImpactDetector,float,Vector3>>(
            AccessTools.DeclaredMethod(typeof(PhysGrabObjectImpactDetector),"HealLogic",new[]{typeof(float),typeof(Vector3)}));
    internal bool DroneEnabled=>true;
    internal float DroneAmount=>Settings.AmountPerPulse;
    internal float DroneInterval=>Settings.PulseSeconds;
    internal float FullChargeRepairValue=>Settings.FullChargeRepairValue;
    internal bool PreferInShop=>Settings.PreferInShop;
    internal RepairService(ManualLogSource log,RepairSettings settings)
    {
        // Repair invokes HealRPC by name over Photon, so construction fails unless that method
        // exists with a PunRPC attribute.
        var healRpc=AccessTools.DeclaredMethod(typeof(PhysGrabObjectImpactDetector),nameof(PhysGrabObjectImpactDetector.HealRPC),
            [typeof(float),typeof(Vector3),typeof(PhotonMessageInfo)]);
        if(healRpc==null||!healRpc.IsDefined(typeof(PunRPC),false))
            throw new MissingMethodException("The vanilla HealRPC signature is incompatible.");
        Log=log;Settings=settings;Instance=this;
    }
    /// <summary>
    /// Uses a one-dollar budget only as a probe: any positive deficit makes Request return at least
    /// 1.
    /// </summary>
    internal static bool NeedsRepair(PhysGrabObject target)
    {
        if(!target||target.dead||!target.gameObject.activeInHierarchy)return false;
        var value=target.GetComponent<ValuableObject>();
        return value!=null&&RepairAmount.Request(Current(value),Original(value),1f)>0f;
    }
    internal static string DescribeValue(PhysGrabObject target)
    {
        var value=target?target.GetComponent<ValuableObject>():null;
        return value==null||!value? "value=unavailable"
            :FormattableString.Invariant($"current={Current(value):R} original={Original(value):R}");
    }
    // Only the host repairs. Singleplayer heals locally; multiplayer heals through HealRPC on all clients.
    internal float Repair(PhysGrabObject target,float budget)
    {
        // Clients in multiplayer never repair.
        if(!target||target.dead||((GameManager.Multiplayer()&&!PhotonNetwork.IsMasterClient)))return 0f;
        var value=target.GetComponent<ValuableObject>();
        var valuable=target.GetComponent<PhysGrabObjectImpactDetector>();
        if(value==null||valuable==null||!valuable.isValuable)return 0f;
        var before=Current(value);var original=Original(value);
        var request=RepairAmount.Request(before,original,budget);
        var view=valuable.GetComponent<PhotonView>();
        // Multiplayer healing needs a registered view; ViewID 0 means none is assigned.
        if(GameManager.Multiplayer()&&(!view||view.ViewID==0))
        {
            Log.LogWarning("Repair: the target valuable has no registered PhotonView.");
            return 0f;
        }
        if(request>0f)
        {
            if(GameManager.Multiplayer())
                view.RPC(nameof(PhysGrabObjectImpactDetector.HealRPC),RpcTarget.All,request,target.centerPoint);
            else
                HealLocal(valuable,request,target.centerPoint);
        }
        // The host observes the actual valuable state, including clamping.
        var after=Current(value);var applied=RepairAmount.Applied(before,after);
        Log.LogDebug(FormattableString.Invariant($"Repair: view={(view?view.ViewID:0)} before={before:R} original={original:R} requested={request:R} after={after:R} applied={applied:R}."));
        // A requested heal with no observed increase returns 0, so the caller charges no battery
        // and stops.
        if(request>0f&&applied<=0f)
            Log.LogWarning("Repair: no local increase observed; no success or resource charge recorded.");
        return applied;
    }
}
internal sealed class RepairSettings
{
    /// <summary>
    /// Fixed values: 500 dollars per pulse every second, and a full battery covers 12000 dollars,
    /// which is 24 full pulses.
    /// </summary>
    internal float AmountPerPulse=>500f;
    internal float PulseSeconds=>1f;
    internal float FullChargeRepairValue=>12000f;
    internal bool PreferInShop=>false;
    internal RepairSettings(ConfigFile config){}
}
// Keeps the delivered drone's battery level in the vanilla save.
internal sealed class RepairShopItem:MonoBehaviour
{
    /// <summary>
    /// The item's instance name is the key for its saved battery record.
    /// </summary>
    static readonly AccessTools.FieldRef<ItemAttributes,string> InstanceName=
        AccessTools.FieldRefAccess<ItemAttributes,string>("instanceName");
    /// <summary>
    /// Only items listed in the stats manager's owned-item dictionary get a battery record.
    /// </summary>
    static readonly AccessTools.FieldRef<StatsManager,Dictionary<string,int>> OwnedItems=
        AccessTools.FieldRefAccess<StatsManager,Dictionary<string,int>>("item");
    static readonly Action<ItemBattery,int,bool> PublishBars=
        AccessTools.MethodDelegate<Action<ItemBattery,int,bool>>(
            AccessTools.DeclaredMethod(typeof(ItemBattery),nameof(ItemBattery.BatteryFullPercentChange)));
    ItemAttributes _attributes=null!;ItemBattery _battery=null!;
    internal bool BatteryReady{get;private set;}
    void Awake(){_attributes=GetComponent<ItemAttributes>();_battery=GetComponent<ItemBattery>();}
    /// <summary>
    /// Runs after every SetBatteryLife; it marks the battery ready on all machines, but only the
    /// host outside the shop and arena restores a saved level.
    /// </summary>
    internal void Restore()
    {
        BatteryReady=true;
        if(!SemiFunc.IsMasterClientOrSingleplayer())return;
        var name=InstanceName(_attributes);
        if(!SemiFunc.RunIsShop()&&!SemiFunc.RunIsArena()&&RepairBatterySave.TryRestore(RepairStatsPatch.Records(StatsManager.instance),name,out var percent))
        {
            // Replace the default full charge with the saved level.
            _battery.batteryLife=percent;
            // Example: 37.5% with 6 bars is 37.5 divided by about 16.67, which is 2.25 bars, shown
            // as 3.
            PublishBars(_battery,(int)RepairEnergy.DisplayBars(percent/(100f/_battery.batteryBars)),false);
            RepairService.Instance.Log.LogInfo(FormattableString.Invariant($"Restored repair battery: item={name} remaining={percent:R}%."));
        }
        // Writes a record even when none was restored, so a fresh drone's full charge is saved
        // too.
        Capture(); // Persist a normal battery that has no saved record.
    }
    internal void Capture()
    {
        // Skips saving before the restore has run, on clients, and in the shop or arena.
        if(!BatteryReady||!StatsManager.instance||!SemiFunc.IsMasterClientOrSingleplayer()||SemiFunc.RunIsShop()||SemiFunc.RunIsArena())return;
        var name=InstanceName(_attributes);
        if(string.IsNullOrEmpty(name)||!OwnedItems(StatsManager.instance).ContainsKey(name))return;
        RepairBatterySave.Capture(RepairStatsPatch.Records(StatsManager.instance),name,_battery.batteryLife);
    }
    /// <summary>
    /// Records the final level when the item is disabled or destroyed.
    /// </summary>
    void OnDisable() => Capture();
}
// Restores the saved battery level after vanilla sets the battery life.
[HarmonyPatch(typeof(ItemBattery),nameof(ItemBattery.SetBatteryLife))]
internal static class RepairBatteryRestorePatch
{
    /// <summary>
    /// This postfix is what calls Restore and sets BatteryReady.
    /// </summary>
    static void Postfix(ItemBattery __instance)
    {
        var ready=__instance.GetComponent<RepairShopItem>();
        if(ready)ready.Restore();
    }
}
[HarmonyPatch(typeof(ItemBattery),"Update")]
internal static class RepairBatteryCapturePatch
{
    /// <summary>
    /// Saves the battery level every frame for repair drone batteries.
    /// </summary>
    static void Postfix(ItemBattery __instance)
    {
        var ready=__instance.GetComponent<RepairShopItem>();
        if(ready)ready.Capture();
    }
}
