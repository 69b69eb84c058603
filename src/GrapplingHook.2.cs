using HarmonyLib;
using UnityEngine;

namespace CoreOverhaul;

[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetWeaponLoadingTime))]
internal static class GrapplingReloadPatch
{
  /// <summary>
  /// Priority.First runs this postfix ahead of other mods' postfixes, so they see the grappling
  /// reload time rather than the game's.
  /// </summary>
  [HarmonyPriority(Priority.First)]
  private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
  {
    __result = GrapplingHook.ReloadTime(__instance, __result);
  }
}

/// <summary>
/// A grappling hook shot is counted when the attack fires. Attack's own Character is private and its
/// weapon field is the one it fires, so both are read directly rather than trusting the player's
/// current weapon to still be the crossbow when the shot arrives.
/// </summary>
[HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
internal static class GrapplingFirePatch
{
  /// <summary>
  /// Harmony's triple-underscore names read Attack's private fields.
  /// </summary>
  private static void Postfix(Character ___m_character, ItemDrop.ItemData ___m_weapon)
  {
    GrapplingHook.Fired(___m_character, ___m_weapon);
  }
}
