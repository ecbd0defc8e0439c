/*
 * Gives the cloned drone its own look: every renderer gets a tinted copy of its material, so the
 * vanilla drone's shared materials stay unchanged. The inherited vanilla icon is cleared, so the
 * game renders a new one, and RepairInventoryIcon is added so that rendering goes through
 * RepairInventoryIconPatch.
 */
namespace RepairDrone;

using UnityEngine;

internal static class RepairVisuals
{
    internal static readonly Color Tint = new(1f, 0.55f, 0.15f);

    internal static void Apply(GameObject prefab)
    {
        foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
        {
            var material = Object.Instantiate(renderer.sharedMaterial);
            material.color = Tint;
            renderer.sharedMaterial = material;
        }
        prefab.GetComponent<ItemAttributes>().icon = null;
        prefab.AddComponent<RepairInventoryIcon>();
    }
}
