/*
 * Stand-in for the two Harmony methods that BepInEx's own Harmony build adds and Lib.Harmony
 * lacks: PatchAll(Type) and UnpatchSelf(). Both hand on to the real Lib.Harmony.
 */
using System;

namespace HarmonyLib
{
    public static class BepInExHarmonyExtras
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();

        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
