/*
 * Runs DeepNorthGems.Apply on the item database after it wakes and after it copies another
 * database, and lets DeepNorthGems.Amount adjust every requirement amount that
 * Piece.Requirement.GetAmount returns.
 */
using UnityEngine;
using HarmonyLib;

namespace CoreOverhaul
{
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class GemsAwakePatch
    {
        private static void Postfix(ObjectDB __instance)
        {
            DeepNorthGems.Apply(__instance);
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class GemsCopyPatch
    {
        private static void Postfix(ObjectDB __instance)
        {
            DeepNorthGems.Apply(__instance);
        }
    }

    [HarmonyPatch(typeof(Piece.Requirement), "GetAmount")]
    internal static class GemAmountPatch
    {
        /// <summary>
        /// The first argument is the quality being asked for, and the result is changed by
        /// reference after vanilla has worked it out.
        /// </summary>
        private static void Postfix(Piece.Requirement __instance, int __0, ref int __result)
        {
            DeepNorthGems.Amount(__instance, __0, ref __result);
        }
    }
}
