/*
 * Fixed tuning values: 500 of value per pulse, one pulse per second, 12000 of value for a full
 * battery, and no forced shop stocking.
 */
namespace RepairDrone;

using BepInEx.Configuration;

internal sealed class RepairSettings
{
    internal float AmountPerPulse => 500f;
    internal float PulseSeconds => 1f;
    internal float FullChargeRepairValue => 12000f;
    internal bool PreferInShop => false;

    internal RepairSettings(ConfigFile config)
    {
    }
}
