/*
 * Replaces the vanilla inventory icon generation for objects carrying RepairInventoryIcon: the
 * patch's prefix hands back this component's coroutine instead of the vanilla one. The coroutine
 * renders an icon once through the child icon maker and copies the result into the generated-icon
 * fields. It always deactivates the icon maker afterwards.
 */
namespace RepairDrone;

using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

internal sealed class RepairInventoryIcon : MonoBehaviour
{
    private static readonly MethodInfo CaptureIcon = AccessTools.DeclaredMethod(
        typeof(ItemAttributes), "IconCapture", new[] { typeof(SemiIconMaker), typeof(string), typeof(bool) })!;
    private static readonly AccessTools.FieldRef<ItemAttributes, Sprite?> GeneratedIcon =
        AccessTools.FieldRefAccess<ItemAttributes, Sprite?>("generatedIcon");
    private static readonly AccessTools.FieldRef<ItemAttributes, Texture2D?> GeneratedTexture =
        AccessTools.FieldRefAccess<ItemAttributes, Texture2D?>("generatedIconTexture");

    /// <summary>
    /// The method has no yield return, so the whole capture runs on the coroutine's first step and
    /// the coroutine then ends.
    /// </summary>
    internal IEnumerator Generate(ItemAttributes attributes)
    {
        if (attributes.icon)
            yield break;
        var iconMaker = GetComponentInChildren<SemiIconMaker>(true);
        if (!iconMaker)
            yield break;
        try
        {
            _ = CaptureIcon.Invoke(attributes, new object?[] { iconMaker, null, false });
            if (!attributes.icon)
            {
                RepairService.Instance?.Log.LogError("Repair Drone inventory icon rendering failed.");
                yield break;
            }
            GeneratedIcon(attributes) = attributes.icon;
            GeneratedTexture(attributes) = attributes.icon.texture;
        }
        finally
        {
            // This also runs after the failure exit above, so the icon maker never stays active on
            // the item.
            if (iconMaker)
                iconMaker.gameObject.SetActive(false);
        }
    }
}

[HarmonyPatch(typeof(ItemAttributes), nameof(ItemAttributes.GenerateIconNow))]
internal static class RepairInventoryIconPatch
{
    private static bool Prefix(ItemAttributes __instance, ref IEnumerator __result)
    {
        var custom = __instance.GetComponent<RepairInventoryIcon>();
        if (!custom)
            return true;
        __result = custom.Generate(__instance);
        // Returning false skips the vanilla method, so only the substituted coroutine runs.
        return false;
    }
}
