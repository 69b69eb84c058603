/*
 * Adds the blocker's block power to body armour while blocking, removes the parry-bonus line from
 * tooltips, and sets parry adrenaline for items that have none of their own. ParryAdrenaline.Apply
 * rewrites the shared adrenaline of every parrying item in ObjectDB, working from the values it
 * saw first. ParryPatch calls For at parry time.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CoreOverhaul;

// While blocking, the blocker's block power is added to the body armour.
[HarmonyPatch(typeof(Player), nameof(Player.GetBodyArmor))]
internal static class ShieldArmorPatch
{
    private static readonly MethodInfo CurrentBlocker = AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker");

    /// <summary>
    /// For example, block power 40 with a multiplier of 0.5 adds 20 armour. Any exception leaves
    /// __result as the game computed it.
    /// </summary>
    private static void Postfix(Player __instance, ref float __result)
    {
        // Fails safe to the vanilla figure.
        try
        {
            if (!__instance.IsBlocking()) return;

            if (CurrentBlocker.Invoke(__instance, null) is not ItemDrop.ItemData blocker) return;

            float multiplier;

            // Shields use the shield settings. Other blockers must also pass WeaponArmor.IsWeapon.
            if (Shields.IsShield(blocker))
            {
                if (!ParryConfig.ShieldArmorWhileBlocking.Value) return;

                multiplier = ParryConfig.ShieldArmorMultiplier.Value;
            }
            else
            {
                if (!ParryConfig.WeaponArmorWhileBlocking.Value || !WeaponArmor.IsWeapon(blocker)) return;

                multiplier = ParryConfig.WeaponArmorMultiplier.Value;
            }

            __result += blocker.GetBlockPower(__instance.GetSkillFactor(Skills.SkillType.Blocking)) * multiplier;
        }
        catch (Exception) { }
    }
}

// Removes the parry bonus line from item tooltips where it no longer applies.
[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new[]
{
    typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool)
})]
internal static class ParryTooltipPatch
{
    // Matches the newline before the parry-bonus token together with the rest of its line, so no
    // blank line is left behind.
    private static readonly Regex ParryLine = new Regex("\\n\\$item_parrybonus:[^\\n]*");

    private static void Postfix(ItemDrop.ItemData item, ref string __result)
    {
        if (item == null || string.IsNullOrEmpty(__result)) return;

        bool removeAll = ParryConfig.AnyBlockerCanParry.Value;
        // Without AnyBlockerCanParry, only shields lose the line, and only when
        // RemoveShieldParryBonus is on.
        bool removeShieldOnly = Shields.IsShield(item) && ParryConfig.RemoveShieldParryBonus.Value;

        if (removeAll || removeShieldOnly) __result = ParryLine.Replace(__result, "");
    }
}

internal static class WeaponArmor
{
    private const float NoBlockPower = 0f;

    /// <summary>
    /// Requires a drop prefab, positive block power and one of the listed item types.
    /// </summary>
    internal static bool IsWeapon(ItemDrop.ItemData item) =>
        item != null
        && item.m_dropPrefab != null
        && item.m_shared.m_blockPower > NoBlockPower
        && item.m_shared.m_itemType is ItemDrop.ItemData.ItemType.OneHandedWeapon
            or ItemDrop.ItemData.ItemType.Bow
            or ItemDrop.ItemData.ItemType.TwoHandedWeapon
            or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
            or ItemDrop.ItemData.ItemType.Torch;
}

// Gives parrying items without adrenaline of their own the average adrenaline of the shields.
internal static class ParryAdrenaline
{
    private const float NoAdrenaline = 0f;
    private const float NoBlockPower = 0f;

    internal static float For(ItemDrop.ItemData blocker)
    {
        float shieldValue = blocker.m_shared.m_perfectBlockAdrenaline;

        // A positive value of the item's own is kept. Otherwise, with AdrenalineFromAnyParry on,
        // the shield average is used.
        return shieldValue <= NoAdrenaline && ParryConfig.AdrenalineFromAnyParry.Value ? shieldAverage : shieldValue;
    }

    /// <summary>
    /// First-seen adrenaline per shared data, so repeated Apply calls never average values they
    /// wrote themselves.
    /// </summary>
    private static readonly Dictionary<ItemDrop.ItemData.SharedData, float> originals = new Dictionary<ItemDrop.ItemData.SharedData, float>();

    // Average shield adrenaline, what a parry with nothing of its own is given. 0 while there is none in the sheet.
    private static float shieldAverage = NoAdrenaline;

    private static bool CanParry(ItemDrop.ItemData item) =>
        Shields.IsShield(item) || item.IsWeapon() && item.m_shared.m_blockPower > NoBlockPower;

    internal static void Apply()
    {
        if (ObjectDB.instance == null || ObjectDB.instance.m_items == null) return;

        List<ItemDrop.ItemData.SharedData> touched = new List<ItemDrop.ItemData.SharedData>();
        float shieldTotal = NoAdrenaline;
        int shieldCount = 0;

        foreach (GameObject prefab in ObjectDB.instance.m_items)
        {
            ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;

            if (item == null || !CanParry(item.m_itemData)) continue;

            ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;

            if (!originals.ContainsKey(shared)) originals[shared] = shared.m_perfectBlockAdrenaline;

            touched.Add(shared);

            float given = originals[shared];

            // Only shields with adrenaline of their own count. For example, shields with 10, 20
            // and 0 average to 15.
            if (!Shields.IsShield(item.m_itemData) || given <= NoAdrenaline) continue;

            shieldTotal += given;
            ++shieldCount;
        }

        shieldAverage = shieldCount > 0 ? shieldTotal / shieldCount : NoAdrenaline;

        // A second pass, because the average is only known after the first. With the setting off,
        // every item gets its original value back.
        foreach (ItemDrop.ItemData.SharedData shared in touched)
        {
            float given = originals[shared];
            bool giveShield = ParryConfig.AdrenalineFromAnyParry.Value && given <= NoAdrenaline;

            shared.m_perfectBlockAdrenaline = giveShield ? shieldAverage : given;
        }
    }
}
