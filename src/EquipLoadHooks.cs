using HarmonyLib;
using TMPro;
using UnityEngine;

namespace CoreOverhaul;

// Built once the inventory has made its own player panel.
[HarmonyPatch(typeof(InventoryGui), "Awake")]
internal static class VanillaLoadBarBuildPatch
{
    /// <summary>
    /// Harmony fills these from InventoryGui's private fields m_armor and m_player, matched by
    /// name.
    /// </summary>
    private static void Postfix(TMP_Text ___m_armor, RectTransform ___m_player)
    {
        EquipLoadDisplay.BuildVanilla(___m_armor, ___m_player);
    }
}

// Refreshed whenever the game updates the inventory's character stats.
[HarmonyPatch(typeof(InventoryGui), "UpdateCharacterStats")]
internal static class VanillaLoadBarRefreshPatch
{
    /// <summary>
    /// __0 is UpdateCharacterStats' first argument, matched by position.
    /// </summary>
    private static void Postfix(Player __0)
    {
        EquipLoadDisplay.RefreshVanilla(__0);
    }
}
