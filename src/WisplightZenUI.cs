using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CoreOverhaul
{
    // ZenUI's crafting panel: the level recipes without an item are kept out of its recipe
    // list, and the item clone it shows for one of our recipes takes that recipe's level.
    // No hard reference - the panel type is looked up by name.
    internal static class WisplightZenUI
    {
        private const string ZenUIAssembly = "ZenUI";
        private const string CraftingPanel = "ZenUI.Section.CraftingPanel";
        private const string AddRecipeMethod = "InventoryGui_AddRecipeToList";
        private const string CloneMethod = "GetRecipeItemClone";
        private const int NoLevel = 0;

        internal static Harmony Harmony;
        private static bool attempted;

        internal static void TryPatch()
        {
            // Patching is tried once, even when ZenUI is not found. Harmony must be assigned
            // before the first call.
            if (attempted || Harmony == null)
                return;
            attempted = true;

            Type panel = ModTypes.Find(ZenUIAssembly, CraftingPanel);
            if (panel == null)
                return;

            MethodInfo add = AccessTools.Method(panel, AddRecipeMethod);
            if (add != null)
                Harmony.Patch(add, prefix: new HarmonyMethod(
                    AccessTools.Method(typeof(WisplightZenUI), nameof(AddRecipePrefix))));

            MethodInfo clone = AccessTools.Method(panel, CloneMethod);
            if (clone != null)
                Harmony.Patch(clone, postfix: new HarmonyMethod(
                    AccessTools.Method(typeof(WisplightZenUI), nameof(ClonePostfix))));
        }

        // One of our recipes handed in without an item is skipped.
        private static bool AddRecipePrefix(Recipe recipe, ItemDrop.ItemData item)
        {
            // Returning false skips ZenUI's method, so a level recipe with no item never enters
            // its list. Any recipe with an item goes through.
            return item != null || !WisplightUpgrade.IsOwnRecipe(recipe);
        }

        private static void ClonePostfix(Recipe recipe, ItemDrop.ItemData __result)
        {
            // LevelOf returns the quality stored for the recipe, which is index + 1. So
            // Recipe_WisplightUpgrade_3 yields a clone of quality 3.
            int level = WisplightUpgrade.LevelOf(recipe);
            if (level > NoLevel && __result != null)
                __result.m_quality = level;
        }
    }
}
