/*
 * Adds armor while the player blocks: the current blocker's block power times a configured factor
 * is added to body armor. Shields and the weapons that WeaponArmor accepts have their own switches
 * and multipliers.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CoreOverhaul;
[HarmonyPatch(typeof(Player), nameof(Player.GetBodyArmor))]
internal static class ShieldArmorPatch
{
	private static readonly MethodInfo CurrentBlocker = AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker");

	// While blocking, the blocker's block power adds to body armor.
	private static void Postfix(Player __instance, ref float __result)
	{
		// Any exception leaves the stock armor value unchanged.
		try
		{
			if (!__instance.IsBlocking()) return;
			if (CurrentBlocker.Invoke(__instance, null) is not ItemDrop.ItemData blocker) return;
			float factor;
			if (Shields.IsShield(blocker))
			{
				if (!ParryConfig.ShieldArmorWhileBlocking.Value) return;
				factor = ParryConfig.ShieldArmorMultiplier.Value;
			}
			else if (ParryConfig.WeaponArmorWhileBlocking.Value && WeaponArmor.IsWeapon(blocker))
			{
				factor = ParryConfig.WeaponArmorMultiplier.Value;
			}
			else return;
			// For example, block power 40 with factor 0.5 adds 20 armor.
			__result += blocker.GetBlockPower(__instance.GetSkillFactor(Skills.SkillType.Blocking)) * factor;
		}
		catch (Exception) { }
	}
}

// A weapon that can block: one or two handed, bow or torch, with block power.
internal static class WeaponArmor
{
	private const float NoBlockPower = 0f;

	internal static bool IsWeapon(ItemDrop.ItemData item)
	{
		// An item needs a drop prefab and positive block power before its type is checked.
		if (item == null || item.m_dropPrefab == null || item.m_shared.m_blockPower <= NoBlockPower) return false;

		ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
		return type == ItemDrop.ItemData.ItemType.OneHandedWeapon
			|| type == ItemDrop.ItemData.ItemType.Bow
			|| type == ItemDrop.ItemData.ItemType.TwoHandedWeapon
			|| type == ItemDrop.ItemData.ItemType.Torch
			|| type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
	}
}
