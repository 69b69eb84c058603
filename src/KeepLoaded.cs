/*
 * Keeps a reloading weapon loaded across putting it away by storing a mark in the item's custom
 * data, governed by the Crossbow and Hook settings. Loading a weapon sets the mark. When the local
 * player unequips, the Unequipping flag tells the ResetLoadedWeapon patch that the reset is not a
 * shot, so the mark is kept. When such a weapon is next readied, UpdateWeaponLoading is skipped
 * and the weapon is set loaded directly. Only the local player is handled.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;

namespace CoreOverhaul
{
    // A loaded weapon is marked in its m_customData, which is saved with the item, so the mark survives
    // putting it away and logging out. Putting the weapon away keeps the mark; firing it clears it.
    internal static class KeepLoaded
    {
        private const string LoadedKey = "KeepLoaded_Loaded", LoadedValue = "1";

        internal static ConfigEntry<bool> Crossbow, Hook;

        // True while vanilla is putting the weapon away, as opposed to having just fired it.
        internal static bool Unequipping;

        /// <summary>
        /// Hook-type items follow the Hook setting; every other weapon that requires reloading
        /// follows the Crossbow setting.
        /// </summary>
        internal static bool Applies(ItemDrop.ItemData item)
        {
            if (item?.m_shared?.m_attack == null || !item.m_shared.m_attack.m_requiresReload)
                return false;
            return GrapplingHook.IsHook(item) ? Hook.Value : Crossbow.Value;
        }

        internal static bool IsLoaded(ItemDrop.ItemData item)
            => item?.m_customData != null && item.m_customData.ContainsKey(LoadedKey);

        /// <summary>
        /// Does nothing when the item has no custom data dictionary, so such an item cannot keep
        /// its load.
        /// </summary>
        internal static void MarkLoaded(ItemDrop.ItemData item)
        {
            if (item?.m_customData != null)
                item.m_customData[LoadedKey] = LoadedValue;
        }

        internal static void MarkUnloaded(ItemDrop.ItemData item)
        {
            if (item != null)
                item.m_customData?.Remove(LoadedKey);
        }
    }

    [HarmonyPatch(typeof(Player), "SetWeaponLoaded")]
    internal static class KeepLoadedMarkPatch
    {
        /// <summary>
        /// Runs for every load the local player completes, including the one that
        /// KeepLoadedRestorePatch forces.
        /// </summary>
        private static void Postfix(Player __instance, ItemDrop.ItemData __0)
        {
            if (__instance == Player.m_localPlayer && __0 != null && KeepLoaded.Applies(__0))
                KeepLoaded.MarkLoaded(__0);
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
    internal static class KeepLoadedUnequipPatch
    {
        private static void Prefix(Humanoid __instance, ItemDrop.ItemData __0)
        {
            if (__instance != Player.m_localPlayer)
                return;

            // Set before vanilla runs, since UnequipItem can lead into ResetLoadedWeapon, which
            // checks this flag.
            KeepLoaded.Unequipping = true;

            // A weapon still marked while its option is off loses the mark when it is put away.
            if (KeepLoaded.IsLoaded(__0) && !KeepLoaded.Applies(__0))
                KeepLoaded.MarkUnloaded(__0);
        }
        /// <summary>
        /// A finalizer runs even if UnequipItem throws, so the flag can never be left set.
        /// </summary>
        private static void Finalizer() => KeepLoaded.Unequipping = false;
    }

    // ResetLoadedWeapon runs both when a weapon is put away and when it is fired; only firing clears the mark.
    [HarmonyPatch(typeof(Player), "ResetLoadedWeapon")]
    internal static class KeepLoadedFiredPatch
    {
        /// <summary>
        /// The loaded-weapon field is read in a prefix, before the original clears it.
        /// </summary>
        private static void Prefix(Player __instance, ItemDrop.ItemData ___m_weaponLoaded)
        {
            if (__instance == Player.m_localPlayer && !KeepLoaded.Unequipping)
                KeepLoaded.MarkUnloaded(___m_weaponLoaded);
        }
    }

    // A marked weapon that is not yet the loaded one is set loaded straight away instead of starting a reload.
    [HarmonyPatch(typeof(Player), "UpdateWeaponLoading")]
    internal static class KeepLoadedRestorePatch
    {
        private static readonly Action<Player> cancelReload = AccessTools.MethodDelegate<Action<Player>>(
            AccessTools.Method(typeof(Player), "CancelReloadAction"));
        private static readonly Action<Player, ItemDrop.ItemData> setLoaded = AccessTools.MethodDelegate<Action<Player, ItemDrop.ItemData>>(
            AccessTools.Method(typeof(Player), "SetWeaponLoaded"));

        private static bool Prefix(Player __instance, ItemDrop.ItemData __0, ItemDrop.ItemData ___m_weaponLoaded)
        {
            // Leaves vanilla alone when the weapon is already the loaded one, so it is not set
            // loaded again every update.
            if (__instance != Player.m_localPlayer || __0 == null || ___m_weaponLoaded == __0)
                return true;
            if (!KeepLoaded.Applies(__0) || !KeepLoaded.IsLoaded(__0))
                return true;

            // Cancelling triggers Remember, and the SetWeaponLoaded call that follows goes through
            // its postfixes, which mark the weapon and make ReloadProgress forget that saved
            // progress. Returning false skips vanilla's reload.
            cancelReload(__instance);
            setLoaded(__instance, __0);
            return false;
        }
    }
}
