/*
 * Adds a repair-radius line to the end of the hammer's tooltip, only while the RadiusInTooltip and
 * AreaRepair settings are both on. The target overload is found by reflection among ItemData's
 * static GetTooltip methods, and the postfix reads the item and quality by position.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CoreOverhaul
{
    // Adds the repair radius to the end of the hammer's tooltip.
    //
    // Patches the static GetTooltip on ItemData whose first two parameters are
    // the item and its quality, and only touches it when the item is the hammer.
    [HarmonyPatch]
    internal static class HammerTooltipPatch
    {
        private const string RadiusLine = "\nRepair radius: <color=orange>{0:0.#} m</color>";

        private static MethodBase TargetMethod()
        {
            // First throws when no overload matches, so the patch cannot quietly attach to the
            // wrong method.
            return AccessTools.GetDeclaredMethods(typeof(ItemDrop.ItemData))
                .First(method => method.Name == "GetTooltip"
                    && method.IsStatic
                    && method.GetParameters().Length >= 2
                    && method.GetParameters()[0].ParameterType == typeof(ItemDrop.ItemData)
                    && method.GetParameters()[1].ParameterType == typeof(int));
        }

        /// <summary>
        /// __0 and __1 are the target's first two parameters by position, the item and quality that
        /// TargetMethod checked for.
        /// </summary>
        private static void Postfix(ItemDrop.ItemData __0, int __1, ref string __result)
        {
            if (!HammerRepair.RadiusInTooltip.Value || !HammerRepair.AreaRepair.Value || !HammerRepair.IsHammer(__0))
                return;

            // The 0.# format keeps at most one decimal, so a radius of 6 shows as "6 m" and 7.5 as
            // "7.5 m".
            __result += string.Format(RadiusLine, HammerRepair.Radius(__1));
        }
    }
}
