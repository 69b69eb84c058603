/*
 * Harmony hooks that feed the game's equip, unequip and saved-equipment loading calls into
 * AutoShield. The EquipItem prefix and finalizer bracket each equip with a counter, so unequips
 * triggered inside it are ignored. The load patch sets a flag for the whole of
 * EquipInventoryItems.
 */
using HarmonyLib;

namespace CoreOverhaul;

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
internal static class AutoShieldEquipPatch
{
    private static void Prefix()
    {
        AutoShield.EquipStarted();
    }

    private static void Postfix(Humanoid __instance, ItemDrop.ItemData? __0, bool __result)
    {
        AutoShield.AfterEquip(__instance, __0, __result);
    }

    /// <summary>
    /// A finalizer runs even when EquipItem throws, so the counter always returns to its previous
    /// value.
    /// </summary>
    private static void Finalizer()
    {
        AutoShield.EquipFinished();
    }
}

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
internal static class AutoShieldUnequipPatch
{
    private static void Postfix(Humanoid __instance, ItemDrop.ItemData? __0)
    {
        AutoShield.AfterUnequip(__instance, __0!);
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.EquipInventoryItems))]
internal static class AutoShieldLoadPatch
{
    private static void Prefix()
    {
        AutoShield.LoadingStarted();
    }

    private static void Finalizer()
    {
        AutoShield.LoadingFinished();
    }
}
