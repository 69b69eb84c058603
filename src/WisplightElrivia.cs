using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace CoreOverhaul
{
    // Elrivia's inventory UI keeps the items in its extra slots outside Inventory.m_equipped,
    // so its own list of worn items is read back by reflection.
    internal static class WisplightElrivia
    {
        private const string ElriviaGuid = "elrivia.ui";
        private const string ElriviaAssembly = "ElriviaUI";
        private const string SlotsType = "Elrivia.UI.ModSlots";
        private const string WornMethod = "Worn";
        private static bool looked;
        private static MethodInfo worn;

        /// <summary>
        /// One shared empty list is returned to every caller, so callers must not add to it.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> none = new List<ItemDrop.ItemData>();

        // Every item in one of Elrivia's extra slots. Empty when Elrivia is not loaded.
        internal static List<ItemDrop.ItemData> Worn(Player player)
        {
            // The lookup runs once. If Elrivia or its type is absent then, the answer stays empty
            // for the session.
            if (!looked)
            {
                looked = true;
                if (Chainloader.PluginInfos.ContainsKey(ElriviaGuid))
                {
                    Type type = ModTypes.Find(ElriviaAssembly, SlotsType);
                    worn = type != null
                        ? AccessTools.Method(type, WornMethod, new Type[] { typeof(Player) })
                        : null;
                }
            }

            // A null or non-list result from Elrivia also falls back to the empty list.
            return worn != null && player != null
                ? worn.Invoke(null, new object[] { player }) as List<ItemDrop.ItemData> ?? none
                : none;
        }
    }
}
