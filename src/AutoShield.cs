/*
 * Pairs a one-handed weapon with a hotbar shield for the local player. Equipping the weapon into
 * an empty off-hand also equips the leftmost hotbar shield, and putting the weapon away on its own
 * also puts away a shield held in the other hand. Harmony patches on EquipItem, UnequipItem and
 * EquipInventoryItems drive it. The equipping count lets an unequip that happens inside an equip
 * keep the shield. The equippingSaved flag stops both reactions while saved equipment is restored.
 */
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CoreOverhaul;

/// <summary>
///     One-handed weapons auto-equip a shield from your hotbar when the off-hand is empty, and put it away together:
///     walking into a fight gets a shield up, and holstering the weapon does not leave one raised. Vanilla does neither.
/// </summary>
internal static class AutoShield
{
    private const string Section = "04 - Shields";

    /// <summary> The hotbar row, which is the same thing as the first grid row. </summary>
    private const int HotbarRow = 0;

    /// <summary>
    /// Read on each equip and unequip, so a change applies to the next one.
    /// </summary>
    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<bool> PutAwayTogether;

    /// <summary> True while the inventory is restoring what was saved, so going online with weapon and shield does not change them. </summary>
    private static bool equippingSaved;

    /// <summary> Equips in progress, so an unequip caused by an equip does not put the shield away. </summary>
    private static int equipping;

    internal static void Bind(CoreOverhaulPlugin plugin)
    {
        Enabled = plugin.BindLocal(Section, "AutoEquipShield", true,
            "When you equip a one-handed weapon with nothing in your other hand, the first shield on your hotbar is equipped with it.");
        PutAwayTogether = plugin.BindLocal(Section, "UnequipShieldWithWeapon", true,
            "When you put away a one-handed weapon, the shield in your other hand is put away too. "
            + "Switching straight to another weapon keeps the shield.");
    }

    /// <summary> Called around any equip, so the unequip it causes inside does not put the shield away. </summary>
    internal static void EquipStarted() => equipping++;

    /// <summary>
    /// The patch's finalizer pairs this with EquipStarted, so the count returns to zero even when
    /// an equip throws.
    /// </summary>
    internal static void EquipFinished() => equipping--;

    /// <summary> Puts the shield away too when a one-handed weapon is put away, so nothing is left raised. </summary>
    internal static void AfterUnequip(Humanoid humanoid, ItemDrop.ItemData item)
    {
        // Switching straight from one weapon to another unequips the first inside the second's
        // equip, where equipping is above zero, so the shield stays up.
        if (equipping > 0 || equippingSaved || !PutAwayTogether.Value)
        {
            return;
        }

        if (humanoid is not Player player || player != Player.m_localPlayer)
        {
            return;
        }

        // This also stops the nested call below: unequipping the shield comes back here with a
        // shield, which is not a one-handed weapon.
        if (item?.m_shared.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon)
        {
            return;
        }

        ItemDrop.ItemData left = player.LeftItem;
        if (left is { m_shared.m_itemType: ItemDrop.ItemData.ItemType.Shield })
        {
            player.UnequipItem(left);
        }
    }

    /// <summary>
    /// Set and cleared by the patch around EquipInventoryItems; the finalizer clears it even when
    /// the restore throws.
    /// </summary>
    internal static void LoadingStarted() => equippingSaved = true;

    internal static void LoadingFinished() => equippingSaved = false;

    /// <summary> Equips the shield after a one-handed weapon, unless something is already in the off-hand or this is the save going back on. </summary>
    internal static void AfterEquip(Humanoid humanoid, ItemDrop.ItemData item, bool equipped)
    {
        // A false result means nothing was equipped, so there is nothing to pair a shield with.
        if (!equipped || equippingSaved || !Enabled.Value)
        {
            return;
        }

        // Only for the local player, whose hotbar this is.
        if (humanoid is not Player player || player != Player.m_localPlayer)
        {
            return;
        }

        // This also ends the nested call when the shield is equipped below, since a shield is not
        // a one-handed weapon.
        if (item?.m_shared.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon)
        {
            return;
        }

        // Only when the off-hand is empty.
        if (player.LeftItem != null)
        {
            return;
        }

        // The leftmost shield on the hotbar.
        ItemDrop.ItemData shield = player.GetInventory().GetAllItems()
            .Where(candidate => candidate.m_gridPos.y == HotbarRow && candidate.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
            .OrderBy(candidate => candidate.m_gridPos.x)
            .FirstOrDefault();
        // With no shield on the hotbar, the off-hand stays empty.
        if (shield != null)
        {
            player.EquipItem(shield);
        }
    }
}

/// <summary> Keeps the equip depth across the equip, however it ends. </summary>
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
internal static class AutoShieldEquipPatch
{
    private static void Prefix() => AutoShield.EquipStarted();

    /// <summary>
    /// The postfix runs before the finalizer, so equipping is still raised while AfterEquip equips
    /// the shield.
    /// </summary>
    private static void Postfix(Humanoid __instance, ItemDrop.ItemData __0, bool __result) => AutoShield.AfterEquip(__instance, __0, __result);

    private static void Finalizer() => AutoShield.EquipFinished();
}

/// <summary> Shield with a one-hander: when one is put away, so is the shield in the other hand. </summary>
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
internal static class AutoShieldUnequipPatch
{
    /// <summary>
    /// Runs after every unequip, including the ones an equip causes; AfterUnequip tells those apart
    /// by the equip count.
    /// </summary>
    private static void Postfix(Humanoid __instance, ItemDrop.ItemData __0) => AutoShield.AfterUnequip(__instance, __0);
}

/// <summary> Covers restoring what was saved, so going online with weapon and shield leaves both as they are. </summary>
[HarmonyPatch(typeof(Player), nameof(Player.EquipInventoryItems))]
internal static class AutoShieldLoadPatch
{
    private static void Prefix() => AutoShield.LoadingStarted();

    private static void Finalizer() => AutoShield.LoadingFinished();
}
