/*
 * Stand-in for the game's own classes that the plugin uses: items and their shop data, the drone
 * with its battery, magnet and toggle, valuables and their heal, the charging station, the stats
 * and save manager and the shop. RunManager is the host's part: it boots the game with its vanilla
 * indestructible drone, loads levels of a kind and spawns items and valuables in them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;

public class Item : ScriptableObject
{
    public string itemName;
    public string itemNameLocalized;
    public string description;
    public bool disabled;
    public int maxAmount;
    public int maxAmountInShop;
    public int minPlayerCount;
    public bool maxPurchase;
    public SemiFunc.itemSecretShopType itemSecretShopType;
    public Value value;
    public GameObject prefab;
}

public class Value : ScriptableObject
{
    public float valueMin;
    public float valueMax;
}

public enum LevelKind { Level, Shop, Arena }

public static class GameManager
{
    public static bool multiplayer;

    public static bool Multiplayer() => multiplayer;
}

public static class SemiFunc
{
    public enum itemSecretShopType { none }

    public static bool IsMasterClientOrSingleplayer() => !GameManager.Multiplayer() || PhotonNetwork.IsMasterClient;

    public static bool RunIsShop() => RunManager.level == LevelKind.Shop;

    public static bool RunIsArena() => RunManager.level == LevelKind.Arena;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool BatteryChargeCondition(ItemBattery battery) =>
        !battery.isUnchargable && battery.batteryLifeInt < battery.batteryBars;
}

public interface ITargetingCondition
{
    bool CustomTargetingCondition(GameObject target);
}

public class ItemAttributes : MonoBehaviour
{
    public Item item;
    public Sprite icon;
    public string instanceName;
    public Sprite generatedIcon;
    public Texture2D generatedIconTexture;

    private void Start()
    {
        if (!icon)
            StartCoroutine(GenerateIconNow());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator GenerateIconNow()
    {
        IconCapture(GetComponentInChildren<SemiIconMaker>(true), null, false);
        yield break;
    }

    // The renderer is not rebuilt: a capture gives a blank placeholder.
    private void IconCapture(SemiIconMaker iconMaker, string savePath, bool save) =>
        icon = new Sprite { name = "Icon", texture = new Texture2D() };
}

public class SemiIconMaker : MonoBehaviour
{
}

public class ItemBattery : MonoBehaviour
{
    private const float DrainPerSecond = 1f;
    public float batteryLife = 100f;
    public int batteryBars = 6;
    public int batteryLifeInt = 6;
    public bool autoDrain;
    public bool isUnchargable;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int BatteryBarsGet() => batteryLifeInt;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetBatteryLife(int _batteryLife)
    {
        batteryLife = _batteryLife;
        batteryLifeInt = (int)Math.Round(batteryLife / (100f / batteryBars));
    }

    public void BatteryFullPercentChange(int _batteryLifeInt, bool charge, bool silent) =>
        BatteryFullPercentChangeLogic(_batteryLifeInt, charge, silent);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void BatteryFullPercentChangeLogic(int _batteryLifeInt, bool charge, bool silent)
    {
        batteryLifeInt = _batteryLifeInt;
        batteryLife = _batteryLifeInt * (100f / batteryBars);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (autoDrain)
            batteryLife = Math.Max(0f, batteryLife - DrainPerSecond * Time.deltaTime);
        batteryLifeInt = (int)Math.Round(batteryLife / (100f / batteryBars));
    }
}

public class ItemDroneIndestructible : MonoBehaviour
{
}

public class ItemEquippable : MonoBehaviour
{
    public bool isEquipped;
}

public class ItemToggle : MonoBehaviour
{
    public bool toggleState;

    public void ToggleItem(bool toggle, int player) => toggleState = toggle;
}

public class ItemDrone : MonoBehaviour
{
    public enum State { Idle, Attached, Return }

    public bool targetValuables, targetPlayers, targetEnemies, targetNonValuables;
    public State currentState;
    private PhysGrabObject magnetTargetPhysGrabObject;
    private bool magnetActive;

    // Switched on and free, the drone latches to the first object that its flags and every
    // targeting condition on it accept; switched off, it lets go.
    private void Update()
    {
        if (!GetComponent<ItemToggle>().toggleState)
        {
            magnetTargetPhysGrabObject = null;
            magnetActive = false;
            currentState = State.Idle;
            return;
        }
        if (magnetActive && magnetTargetPhysGrabObject)
            return;
        foreach (var candidate in FindObjectsOfType<PhysGrabObject>(false))
        {
            var detector = candidate.GetComponent<PhysGrabObjectImpactDetector>();
            if (candidate.gameObject == gameObject || candidate.dead ||
                !(detector && detector.isValuable ? targetValuables : targetNonValuables) ||
                gameObject.components.OfType<ITargetingCondition>().Any(condition => !condition.CustomTargetingCondition(candidate.gameObject)))
                continue;
            magnetTargetPhysGrabObject = candidate;
            magnetActive = true;
            currentState = State.Attached;
            return;
        }
    }
}

public class PhysGrabObject : MonoBehaviour
{
    public bool dead;
    public Vector3 centerPoint;

    /// <summary>
    /// These three bodies are empty in this stub, so the calls change nothing; the game's own
    /// methods alter the object's physics for the given time.
    /// </summary>
    public void OverrideZeroGravity(float time)
    {
    }

    public void OverrideDrag(float value, float time)
    {
    }

    public void OverrideAngularDrag(float value, float time)
    {
    }
}

public class ValuableObject : MonoBehaviour
{
    public float dollarValueOriginal;
    public float dollarValueCurrent;
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public bool isValuable;

    private void HealLogic(float healAmount, Vector3 healingPoint)
    {
        var value = GetComponent<ValuableObject>();
        value.dollarValueCurrent = Math.Min(value.dollarValueOriginal, value.dollarValueCurrent + healAmount);
    }

    [PunRPC]
    public void HealRPC(float healAmount, Vector3 healingPoint, PhotonMessageInfo _info) => HealLogic(healAmount, healingPoint);
}

public class ChargingStation : MonoBehaviour
{
    private const float ChargePerSecond = 10f;
    public List<ItemBattery> items = new();
    private readonly List<ItemBattery> itemsCharging = new();

    private void Update()
    {
        UpdateItemsInRange();
        ChargeAreaCheck();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateItemsInRange()
    {
        itemsCharging.Clear();
        foreach (var battery in items)
            if (battery && battery.batteryLifeInt < battery.batteryBars)
                itemsCharging.Add(battery);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ChargeAreaCheck()
    {
        foreach (var battery in itemsCharging)
            if (SemiFunc.BatteryChargeCondition(battery) && battery.batteryLifeInt < battery.batteryBars)
                battery.batteryLife = Math.Min(100f, battery.batteryLife + ChargePerSecond * Time.deltaTime);
    }
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public SortedDictionary<string, Dictionary<string, int>> dictionaryOfDictionaries = new();
    public Dictionary<string, int> item = new();
    public Dictionary<string, int> itemsPurchased = new();
    public Dictionary<string, Item> itemDictionary = new();

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        dictionaryOfDictionaries.Add("item", item);
        dictionaryOfDictionaries.Add("itemsPurchased", itemsPurchased);
    }

    public int GetItemPurchased(Item _item) => itemsPurchased.GetValueOrDefault(_item.name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ItemRemove(string instanceName) => item.Remove(instanceName);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveGame(string fileName) =>
        File.WriteAllLines(fileName, dictionaryOfDictionaries.SelectMany(
            dictionary => dictionary.Value.Select(entry => $"{dictionary.Key}\t{entry.Key}\t{entry.Value}")));

    /// <summary>Host only: fills the registered dictionaries from a save, and no others.</summary>
    public void LoadGame(string fileName)
    {
        foreach (var dictionary in dictionaryOfDictionaries.Values)
            dictionary.Clear();
        foreach (var fields in File.ReadAllLines(fileName).Select(line => line.Split('\t')))
            if (dictionaryOfDictionaries.TryGetValue(fields[0], out var dictionary))
                dictionary[fields[1]] = int.Parse(fields[2], CultureInfo.InvariantCulture);
    }

    /// <summary>Host only: buys one item and returns its instance name.</summary>
    public string BuyItem(Item bought)
    {
        var count = itemsPurchased[bought.name] = GetItemPurchased(bought) + 1;
        var instanceName = $"{bought.name}/{count}";
        item[instanceName] = count;
        return instanceName;
    }
}

public class ShopManager : MonoBehaviour
{
    public static ShopManager instance;
    public List<Item> potentialItems = new();

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAllItemsFromStatsManager()
    {
        potentialItems.Clear();
        foreach (var item in StatsManager.instance.itemDictionary.Values)
            if (!item.disabled && StatsManager.instance.GetItemPurchased(item) < item.maxAmountInShop)
                potentialItems.Add(item);
    }
}

public static class RunManager
{
    public static LevelKind level;
    private static int _lastViewId;

    /// <summary>Host only: the managers, kept across levels, and the vanilla drone in Resources.</summary>
    public static void Boot()
    {
        var managers = new GameObject("Managers");
        Object.DontDestroyOnLoad(managers);
        managers.AddComponent<StatsManager>();
        managers.AddComponent<ShopManager>();

        var drone = new GameObject("Item Drone Indestructible");
        Resources.Put("items/Item Drone Indestructible", drone);
        var item = new Item
        {
            name = drone.name, itemName = "Indestructible Drone", maxAmount = 1, maxAmountInShop = 1, minPlayerCount = 1,
            value = new Value { name = "Drone Value", valueMin = 2000f, valueMax = 3000f }, prefab = drone,
        };
        drone.AddComponent<ItemAttributes>().item = item;
        drone.GetComponent<ItemAttributes>().icon = new Sprite { name = "Drone Icon", texture = new Texture2D() };
        drone.AddComponent<ItemDroneIndestructible>();
        drone.AddComponent<ItemDrone>();
        drone.AddComponent<ItemBattery>().autoDrain = true;
        drone.AddComponent<ItemEquippable>();
        drone.AddComponent<ItemToggle>();
        drone.AddComponent<PhysGrabObject>();
        drone.AddComponent<PhotonView>();
        drone.AddComponent<Renderer>().sharedMaterial = new Material { name = "Drone", color = new Color(0.5f, 0.5f, 0.5f) };
        var iconMaker = new GameObject("Icon Maker");
        iconMaker.transform.SetParent(drone.transform);
        iconMaker.AddComponent<SemiIconMaker>();
        StatsManager.instance.itemDictionary.Add(item.name, item);
    }

    /// <summary>Host only: destroys the level's objects and starts a level of the given kind.</summary>
    public static void ChangeLevel(LevelKind kind)
    {
        Engine.LoadLevel();
        level = kind;
    }

    /// <summary>Host only: spawns a bought item in the level and sets up its battery.</summary>
    public static GameObject SpawnItem(string instanceName)
    {
        var item = StatsManager.instance.itemDictionary[instanceName.Substring(0, instanceName.LastIndexOf('/'))];
        var spawned = Object.Instantiate(item.prefab);
        spawned.GetComponent<ItemAttributes>().instanceName = instanceName;
        spawned.GetComponent<ItemBattery>()?.SetBatteryLife(100);
        return spawned;
    }

    /// <summary>Host only: a valuable in the level; in multiplayer its view is registered.</summary>
    public static PhysGrabObject SpawnValuable(float original, float current)
    {
        var valuable = new GameObject("Valuable");
        var value = valuable.AddComponent<ValuableObject>();
        value.dollarValueOriginal = original;
        value.dollarValueCurrent = current;
        valuable.AddComponent<PhysGrabObjectImpactDetector>().isValuable = true;
        valuable.AddComponent<PhotonView>().ViewID = GameManager.Multiplayer() ? ++_lastViewId : 0;
        return valuable.AddComponent<PhysGrabObject>();
    }
}
