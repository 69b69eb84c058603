using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine.EventSystems;

namespace CoreOverhaul;

// Swap the shield in and out with one-handed weapons, for the local player only.
internal static class AutoShield
{
    private const string Section = "03 - Shields";
    private const int HotbarRow = 0;

    internal static ConfigEntry<bool> Enabled = null!;
    internal static ConfigEntry<bool> PutAwayTogether = null!;

    internal static void Bind(CoreOverhaulPlugin plugin)
    {
        Enabled = plugin.BindLocal(Section, "AutoEquipShield", true,
            "When you equip a one-handed weapon with nothing in your other hand, the first shield on your hotbar is equipped with it.");
        PutAwayTogether = plugin.BindLocal(Section, "UnequipShieldWithWeapon", true,
            "When you put away a one-handed weapon, the shield in your other hand is put away too. Switching straight to another weapon keeps the shield.");
    }

    // Equipping a weapon unequips the old one, which must keep the shield, so unequips during an equip
    // are ignored. So are those while the saved equipment is being loaded.
    private static bool equippingSaved;
    /// <summary>
    /// This is a counter rather than a flag because equipping the shield from AfterEquip runs a
    /// second EquipItem inside the first.
    /// </summary>
    private static int equipping;

    internal static void EquipStarted()
    {
        equipping++;
    }

    internal static void EquipFinished()
    {
        equipping--;
    }

    internal static void AfterUnequip(Humanoid humanoid, ItemDrop.ItemData item)
    {
        if (equipping > 0 || equippingSaved || !PutAwayTogether.Value)
        {
            return;
        }

        if (humanoid is not Player player || player != Player.m_localPlayer)
        {
            return;
        }

        // Only putting away a one-handed weapon takes the shield with it.
        if (item == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon)
        {
            return;
        }

        // Only a shield is put away, and any other left-hand item stays.
        if (player.LeftItem is { m_shared.m_itemType: ItemDrop.ItemData.ItemType.Shield } shield)
        {
            player.UnequipItem(shield);
        }
    }

    internal static void LoadingStarted()
    {
        equippingSaved = true;
    }

    internal static void LoadingFinished()
    {
        equippingSaved = false;
    }

    internal static void AfterEquip(Humanoid humanoid, ItemDrop.ItemData? item, bool equipped)
    {
        if (!equipped || equippingSaved || !Enabled.Value)
        {
            return;
        }

        if (humanoid is not Player player || player != Player.m_localPlayer)
        {
            return;
        }

        if (item == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon)
        {
            return;
        }

        // Whatever is already in the other hand stays.
        if (player.LeftItem != null)
        {
            return;
        }

        // The leftmost shield on the hotbar row.
        var shield = player.GetInventory().GetAllItems()
            .Where(candidate => candidate.m_gridPos.y == HotbarRow && candidate.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
            .OrderBy(candidate => candidate.m_gridPos.x)
            .FirstOrDefault();
        if (shield != null)
        {
            // This nested equip sees a shield rather than a one-handed weapon, so it does not
            // start another search.
            player.EquipItem(shield);
        }
    }
}
